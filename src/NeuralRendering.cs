/*
 * Decides whether an experimental neural-rendering mod can run, and switches it on or off by
 * editing the mod list, a user ini and a JSON state file. Availability and VerifyPackage gate
 * enabling; Conflicts scans plugin folders and enabled mods. Overlay stages every edit into a
 * shared dictionary of FileChange entries, which ApplyLevel then commits. The state file records
 * the pre-enable values so that disabling, and WithoutNeural, can put them back. ValidateLaunch
 * checks before start that the files still match what the launcher wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

static class NeuralRendering {
    internal const int DefaultLevel = 1;
    internal const string Mod = "VELRELIX DLSS 5";
    internal const string BasePath = "MO2/mods/VELRELIX DLSS 5/";
    internal const string UserPath = "MO2/mods/VELRELIX DLSS 5/SKSE/Plugins/TheosRenderPipeline.User.ini";
    internal const string StatePath = "IxleZo/neural-rendering.json";
    /// <summary>
    /// LevelNames, Passes, Intensities and LevelDescriptions are indexed by the same level, 0 to 3;
    /// CheckLevel uses LevelNames.Length as the bound.
    /// </summary>
    internal static readonly string[] LevelNames = {"Низкий", "Средний", "Высокий", "Максимальный"};
    internal static readonly int[] Passes = {1, 1, 2, 5};
    internal static readonly string[] Intensities = {"0.5", "1", "1", "1"};
    internal static readonly string[] LevelDescriptions = {
        "1 проход, сила 50%. Мягкий эффект; снижение силы само по себе не ускоряет обработку.",
        "1 проход, сила 100%. Стандартная сила нейронной обработки.",
        "2 прохода, сила 100%. Повторная обработка усиливает эффект и нагрузку на видеокарту.",
        "5 проходов, сила 100%. Для сравнения: очень высокая нагрузка и риск артефактов. Больше не всегда лучше."
    };
    internal const string Support = "NVIDIA GeForce RTX 50 · экспериментально. Улучшает освещение и материалы; увеличивает нагрузку и может снижать FPS.";
    /// <summary>
    /// Files named here count as conflicts in Data, in overwrite, or in any other enabled mod. The
    /// list includes the pipeline's own plugin, so another mod carrying a second copy also
    /// conflicts.
    /// </summary>
    static readonly string[] ConflictDlls = {"TheosRenderPipeline.dll","SkyrimUpscaler.dll","PDPerfPlugin.dll","SSEReShadeHelper.dll","CommunityShaders.dll","SkyrimReflex.dll","ENBFrameGeneration.dll","ENBAntiAliasing.dll"};
    internal static readonly string[] SharedPaths = {
        "MO2/mods/VELRELIX DLSS 5/SKSE/Plugins/TheosRenderPipeline.User.ini",
        "IxleZo/neural-rendering.json"
    };
    static void CheckLevel(int level) {
        if (level < 0 || level >= LevelNames.Length) throw new ArgumentOutOfRangeException("level");
    }
    /// <summary>
    /// Returns DefaultLevel (1, the second entry) when there is no state file or it stores no
    /// level.
    /// </summary>
    internal static int SelectedLevel(SettingsStore s) {
        var state = State(s);
        return state == null || state.Level == null ? DefaultLevel : state.Level.Value;
    }
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
    [return:System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)]
    static extern bool EnumDisplayDevices(string device,uint number,ref DisplayDevice value,uint flags);
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential,CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
    struct DisplayDevice {
        /// <summary>
        /// Must be set to the marshalled struct size before each EnumDisplayDevices call, as
        /// PrimaryGpu does.
        /// </summary>
        public int cb;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr,SizeConst=32)]public string Name;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr,SizeConst=128)]public string Description;
        public int Flags;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr,SizeConst=128)]public string Id, Key;
    }
    /// <summary>
    /// Case-insensitive; wants a whole-word four-digit model 5050 to 5099. A name ending "RTX 5090"
    /// matches, "RTX 5040" does not, and null is treated as empty.
    /// </summary>
    internal static bool SupportedGpu(string name){return Regex.IsMatch(name??"","\\bNVIDIA\\s+GeForce\\s+RTX\\s+50[5-9]\\d\\b",RegexOptions.IgnoreCase);}
    internal static string PrimaryGpu() {
        // Enumerates at most 64 adapters and stops at the first failed call. Flags 1 and 4 are the
        // attached-to-desktop and primary-device bits, so only the primary desktop adapter's
        // description is returned.
        for(uint i=0;i<64;i++){var d=new DisplayDevice{cb=System.Runtime.InteropServices.Marshal.SizeOf(typeof(DisplayDevice))};if(!EnumDisplayDevices(null,i,ref d,0))break;if((d.Flags&5)==5)return d.Description;}
        return "Видеокарта не определена";
    }
    internal static bool HagsDisabled() {
        // True only when HwSchMode reads as the string "1". A missing key or value gives false, so
        // the scheduling check passes.
        using(var key=Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\GraphicsDrivers")) return key!=null && Convert.ToString(key.GetValue("HwSchMode",""))=="1";
    }
    static NeuralRenderingState State(SettingsStore s) {
        // A missing file means the mod was never enabled through this code. A file over 300000
        // bytes, a wrong format or an out-of-range level throws instead of being ignored.
        string p = s.At(StatePath); if(!File.Exists(p)) return null;
        if(new FileInfo(p).Length>300000) throw new IOException("Повреждены настройки DLSS 5.");
        var state=FileTransaction.Json.Deserialize<NeuralRenderingState>(File.ReadAllText(p));
        if(state==null||state.Format!=1) throw new IOException("Неизвестный формат настроек DLSS 5.");
        if(state.Level!=null) CheckLevel(state.Level.Value);
        return state;
    }
    internal static bool Enabled(SettingsStore s) { return SettingsStore.Active(s.Read(0), Mod); }
    /// <summary>
    /// Returns null when every check passes, otherwise the first failing reason in this order:
    /// adapter, executable version prefix, scheduling setting, plugin presence. Any exception, such
    /// as an executable with no version info, turns into a generic message.
    /// </summary>
    internal static string Availability(SettingsStore s) {
        try {
            string gpu=PrimaryGpu();
            if(!SupportedGpu(gpu)) return "Доступно на основном графическом адаптере NVIDIA GeForce RTX 50. Сейчас: "+gpu+".";
            string exe=s.At("SkyrimSE.exe");
            if(!File.Exists(exe) || !System.Diagnostics.FileVersionInfo.GetVersionInfo(exe).FileVersion.StartsWith("1.6.1170.")) return "Для этой версии Skyrim совместимость пока не подтверждена. Подготовлено для VELRELIX 1.6.1170.";
            if(HagsDisabled()) return "Включи аппаратное планирование GPU в параметрах графики Windows и перезагрузи ПК.";
            if(!File.Exists(s.At("MO2/mods/VELRELIX DLSS 5/SKSE/Plugins/TheosRenderPipeline.dll"))) return "Нужен пакет Theo’s Render Pipeline Standard 0.5.4 для сборки.";
        } catch(Exception) { return "Не удалось проверить совместимость DLSS 5. Настройка не изменена."; }
        return null;
    }
    internal static string Select(string text, bool enabled) {
        // Matches only a whole line holding +/− and the exact mod name, allowing a trailing \r. A
        // line with extra text after the name is not counted.
        const string rx=@"(?m)^[+-]VELRELIX DLSS 5(?=\r?$)";
        int n=Regex.Matches(text,rx).Count; if(n>1) throw new IOException("Повтор DLSS 5 в списке модов.");
        // A list without the entry gets it prepended with CRLF when enabling. Disabling leaves
        // such a list untouched.
        if(n==0) return enabled ? "+VELRELIX DLSS 5\r\n"+text : text;
        return Regex.Replace(text,rx,(enabled?"+":"-")+Mod);
    }
    /// <summary>
    /// Copies only this mod's on/off flag from the saved list into the current one; other lines
    /// stay as they are.
    /// </summary>
    internal static string RestoreSelection(string current, string saved){return Select(current,SettingsStore.Active(saved,Mod));}
    static void Conflicts(SettingsStore s, string mods) {
        foreach(string root in new[]{"Data","MO2/overwrite"}) foreach(string dll in ConflictDlls) if(File.Exists(s.At(root+"/SKSE/Plugins/"+dll))) throw new IOException("DLSS 5: конфликтующий файл "+root+"/SKSE/Plugins/"+dll+". Нужна проверка установки.");
        if(File.Exists(s.At("MO2/overwrite/SKSE/Plugins/TheosRenderPipeline.User.ini"))) throw new IOException("Настройки Theo сохранены в overwrite. Перенеси их в мод VELRELIX DLSS 5 перед переключением.");
        // Only lines starting with "+" and longer than one character are enabled mods; this mod's
        // own folder is skipped.
        foreach(string line in mods.Split('\n').Select(x=>x.Trim()).Where(x=>x.StartsWith("+")&&x.Length>1)){var name=line.Substring(1); if(name==Mod)continue; foreach(string dll in ConflictDlls) if(File.Exists(s.At("MO2/mods/"+name+"/SKSE/Plugins/"+dll))) throw new IOException("DLSS 5 конфликтует с модом «"+name+"». Сначала отключи его.");}
    }
    internal static void VerifyPackage(SettingsStore s) {
        var files=FileTransaction.Json.Deserialize<Dictionary<string,string>>(Assets.Text("NeuralRenderingPackage.json"));
        // The embedded manifest maps paths relative to BasePath to expected hashes; fewer than
        // five entries is rejected. Hashes are compared case-insensitively.
        if(files==null || files.Count<5) throw new IOException("Нет проверенного описания пакета DLSS 5.");
        foreach(var f in files){string p=Maintenance.SafePath(s.Root, BasePath+f.Key);if(!File.Exists(p)||!string.Equals(DistributionProtocol.FileHash(p),f.Value,StringComparison.OrdinalIgnoreCase))throw new IOException("Отсутствует или изменён компонент DLSS 5: "+f.Key+". Восстанови пакет Standard 0.5.4.");}
    }
    internal static string ConfigureCore(string ini) {
        ini=SettingsStore.SectionSetOrAdd(ini,"Settings","UpscaleType","3",true);ini=SettingsStore.SectionSetOrAdd(ini,"Settings","NativeUI","true",true);
        ini=SettingsStore.SectionSetOrAdd(ini,"FrameGeneration","Enabled","false",true);ini=SettingsStore.SectionSetOrAdd(ini,"FrameGeneration","Provider","0",true);
        ini=SettingsStore.SectionSetOrAdd(ini,"Experimental","SourceDLSSGMFGUnlock","false",true);
        ini=SettingsStore.SectionSetOrAdd(ini,"Experimental","NeuralRenderingRuntimeExplicit","true",true);
        ini=SettingsStore.SectionSetOrAdd(ini,"Experimental","NeuralRenderingRuntimePath","TheosRenderPipeline/NVIDIA/nvngx_dlssnr_310.9.16.dll",true);
        ini=SettingsStore.SectionSetOrAdd(ini,"SourceDLSSG","NeuralRenderingEnabled","true",true);
        // Set to 1 here; Configure later overwrites NRPasses for the chosen level.
        ini=SettingsStore.SectionSetOrAdd(ini,"SourceDLSSG","NRPasses","1",true);
        ini=SettingsStore.SectionSetOrAdd(ini,"SourceDLSSG","NRBeforeUpscaling","true",true);
        ini=SettingsStore.SectionSetOrAdd(ini,"Appearance","Enabled","false",true);ini=SettingsStore.SectionSetOrAdd(ini,"Hotkeys","EnableNRHotkeys","false",true);
        return ini;
    }
    /// <summary>
    /// For level 2: NRPasses becomes "2" and NRIntensity "1", with the fixed values below. Passes 2
    /// to 5 are always marked to reuse the same settings.
    /// </summary>
    internal static string Configure(string ini,int level=DefaultLevel) {
        CheckLevel(level);
        ini=ConfigureCore(ini);
        var values=new Dictionary<string,string>{
            {"NRPasses",Passes[level].ToString(System.Globalization.CultureInfo.InvariantCulture)},
            {"NRIntensity",Intensities[level]},{"NRStyle","0"},{"NRLocalTone","1"},{"NRLocalStructure","1"},
            {"NRSkinStructure","1"},{"NRAutoSkinMask","false"},{"NRUICorrection","false"},{"NRInputScale","1"},
            {"NRPreset","0"},{"NRModelRate","0"},{"NRPeripheralCompression","false"},
            {"NROnePassInCombat","false"},{"NROnePassWeaponsDrawn","false"}};
        for(int i=2;i<=5;i++) values["NRPass"+i+"UseSameSettings"]="true";
        foreach(var v in values) ini=SettingsStore.SectionSetOrAdd(ini,"SourceDLSSG",v.Key,v.Value,true);
        return ini;
    }
    internal static string ApplyLevel(SettingsStore s,int level) {
        CheckLevel(level);
        // The idle check runs before profile activation and is handed to both Activate and Commit
        // so it can be repeated at those points.
        SettingsStore.EnsureIdle();
        GraphicsProfileSync.Activate(s,SettingsStore.EnsureIdle);
        var changes=new Dictionary<string,FileChange>();
        // Requests enabled, so validation and the level are applied and any saved level is
        // replaced.
        Overlay(s,true,changes,delegate{RequireCompatible(s);},level);
        return GraphicsBackups.Commit(s,changes.Values.ToArray(),SettingsStore.EnsureIdle);
    }
    internal static void Overlay(SettingsStore s,bool? requested,Dictionary<string,FileChange> changes,Action validate,int? level=null) {
        if(level!=null) CheckLevel(level.Value);
        bool active=Enabled(s),enabled=requested??active; var state=State(s);
        // Disabling when neither the mod list nor a state file shows the mod is a no-op.
        if(!enabled&&!active&&state==null) return;
        // The mod entry and the state file must agree; one without the other means edits outside
        // this code, and nothing is staged.
        if(active!=(state!=null)) throw new IOException("Состояние DLSS 5 изменено вне лаунчера. Восстанови настройки графики из резервной копии.");
        // Reads the mod list from a change already staged for it, if any, so calls that share one
        // dictionary build on each other's edits.
        var p=s.Targets[0]; string c=changes.ContainsKey(p)?FileTransaction.Decode(changes[p].After):s.Read(0); var user=FileTransaction.Read(s.At(UserPath));
        // Keeps the first recorded Before bytes when a path is staged again, so the commit still
        // sees the original file.
        Action<string,byte[]> set=delegate(string path,byte[] bytes){ if(changes.ContainsKey(path)) changes[path]=new FileChange(path,changes[path].Before,bytes); else changes[path]=new FileChange(path,FileTransaction.Read(s.At(path)),bytes); };
        if(enabled){ if(validate!=null)validate(); c=Select(SettingsStore.Mod(SettingsStore.Mod(c,"ENB Frame Generation",false),"ENB Anti-Aliasing",false),true); Conflicts(s,c);
            // State is captured only on first enable. Later level changes keep the ENB flags,
            // frame-generation mode and user ini bytes from before the very first enable.
            if(state==null) state=new NeuralRenderingState{Generation=SettingsStore.Active(s.Read(0),"ENB Frame Generation"),AntiAliasing=SettingsStore.Active(s.Read(0),"ENB Anti-Aliasing"),GenerationMode=SettingsStore.SectionGet(s.Read(11),"FRAME GENERATION","FrameGenerationMode"),UserBefore=user==null?null:Convert.ToBase64String(user)};
            // Level precedence: explicit argument, then stored level, then DefaultLevel.
            state.Level=level??state.Level??DefaultLevel; set(UserPath,FileTransaction.Bytes(Configure(user==null?"":FileTransaction.Decode(user),state.Level.Value))); set(StatePath,FileTransaction.Bytes(FileTransaction.Json.Serialize(state)));
        } else { c=Select(SettingsStore.Mod(SettingsStore.Mod(c,"ENB Frame Generation",state.Generation),"ENB Anti-Aliasing",state.AntiAliasing),false);
            set(UserPath,state.UserBefore==null?null:Convert.FromBase64String(state.UserBefore)); set(StatePath,null); var generationPath=s.Targets[11]; string g=changes.ContainsKey(generationPath)?FileTransaction.Decode(changes[generationPath].After):s.Read(11); set(generationPath,FileTransaction.Bytes(SettingsStore.SectionSet(g,"FRAME GENERATION","FrameGenerationMode",state.GenerationMode))); }
        set(p,FileTransaction.Bytes(c));
    }
    internal static void RequireCompatible(SettingsStore s){string reason=Availability(s);if(reason!=null)throw new IOException(reason);VerifyPackage(s);}
    /// <summary>
    /// Works on an in-memory snapshot keyed case-insensitively. It restores the user ini and
    /// frame-generation mode from any stored state and always clears the state entry, even when no
    /// state was present.
    /// </summary>
    internal static Dictionary<string,byte[]> WithoutNeural(Dictionary<string,byte[]> current){
        var finalState=new Dictionary<string,byte[]>(current,StringComparer.OrdinalIgnoreCase);
        byte[] raw;NeuralRenderingState state=null;
        if(current.TryGetValue(StatePath,out raw)&&raw!=null)state=FileTransaction.Json.Deserialize<NeuralRenderingState>(FileTransaction.Decode(raw));
        if(state!=null){if(state.Format!=1)throw new IOException("Неизвестный формат настроек DLSS 5.");finalState[UserPath]=state.UserBefore==null?null:Convert.FromBase64String(state.UserBefore);if(current.TryGetValue("enbseries/enbframegeneration.ini",out raw)&&raw!=null)finalState["enbseries/enbframegeneration.ini"]=FileTransaction.Bytes(SettingsStore.SectionSet(FileTransaction.Decode(raw),"FRAME GENERATION","FrameGenerationMode",state.GenerationMode));}
        finalState[StatePath]=null;return finalState;
    }
    /// <summary>
    /// Rebuilding the ini from the stored level must reproduce the file unchanged; any difference
    /// means in-game edits. State without a level is compared against ConfigureCore alone. A
    /// missing user ini makes ReadAllText throw.
    /// </summary>
    internal static void ValidateLaunch(SettingsStore s){if(!Enabled(s))return;var state=State(s);if(state==null)throw new IOException("DLSS 5 включён вручную. Включи его через настройки лаунчера.");string reason=Availability(s);if(reason!=null)throw new IOException(reason);Conflicts(s,s.Read(0));string u=File.ReadAllText(s.At(UserPath));if((state.Level!=null?Configure(u,state.Level.Value):ConfigureCore(u))!=u)throw new IOException("Настройки DLSS 5 изменены в игре. Повторно примени настройки в лаунчере.");}
}
