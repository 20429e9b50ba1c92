/*
 * Works out and applies graphics settings for one game profile by editing fourteen text config
 * files found by relative path under a root folder. Reading helpers find INI sections and keys by
 * regex and insist that each is unique. The Detect methods rebuild the current choices from the
 * files. PlanAdvanced turns a choice into new file texts. ApplyAdvanced checks that the listed
 * programs are closed, snapshots the files, plans, re-encodes only the texts that changed and
 * hands them to GraphicsBackups. RestoreContents rebuilds file contents from a zip or a folder
 * backup, falling back to stored defaults for some files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

public sealed class SettingsStore
{
    /// <summary>
    /// Default profile folder name. The constructor swaps it out of Targets for the chosen profile,
    /// and ReadDefault swaps it back when looking up defaults.
    /// </summary>
    public const string Profile="Velrelix 2.2 - Personal 18+";
    public readonly string Root,ProfileName;
    public static int DefaultTexture(int preset){if(preset<0||preset>3)throw new ArgumentOutOfRangeException("preset");return Math.Min(preset,2);}
    /// <summary>
    /// Order matters: PlanAdvanced, RestoreContents and the Detect methods address files by index
    /// (0 is the mod list, 12 and 13 are the antialiasing and post-pass files), and each Setting's
    /// file number indexes this array. It is per instance because the constructor rewrites the
    /// profile folder in place.
    /// </summary>
    public readonly string[] Targets=new string[]{"MO2/profiles/Velrelix 2.2 - Personal 18+/modlist.txt","MO2/mods/Personal Settings/SKSE/Plugins/SSEDisplayTweaks.ini","MO2/profiles/Velrelix 2.2 - Personal 18+/SkyrimPrefs.ini","enblocal.ini","enbseries.ini","MO2/profiles/Velrelix 2.2 - Personal 18+/Skyrim.ini","MO2/profiles/Velrelix 2.2 - Personal 18+/SkyrimCustom.ini","MO2/mods/Personal Settings/Cathedral - 3D Pine & Reach Grass.ini","MO2/mods/Personal Settings/DrJacopo's - 3D Vanilla Eastmarch Grass.ini","MO2/mods/Personal Settings/Freak's Floral Fields.ini","MO2/mods/Personal Settings/Freak's Floral Solstheim.ini","enbseries/enbframegeneration.ini","enbseries/enbantialiasing.ini","enbseries/enbeffectpostpass.fx.ini"};
    /// <summary>
    /// Names and Descriptions have four entries, one per preset index 0–3, matching the four values
    /// of each Setting. TextureMods order is the texture choice index, and the Limits entries are
    /// the only frame limits PlanAdvanced accepts.
    /// </summary>
    public static readonly string[] Resolutions=new string[]{"1920x1080","2560x1440"},Limits=new string[]{"60","120","0"},Names=new string[]{"Низкий","Средний","Высокий","Ультра"},TextureMods=new string[]{"GRAPHICS_512","GRAPHICS_512K-2K","GRAPHICS_1K-2K"},Descriptions=new string[]
    {
        "Редкая трава, короткие тени 2048 и облегчённое затенение. Сохранены материалы, цветовой стиль ENB и свет магии; дополнительные тени и отражения отключены.",
        "Умеренная трава, тени 2048, мягкий свет и отражения. Вода и дальние эффекты упрощены. Отправная точка для подбора качества.",
        "Тени 4096, более густая трава, непрямой свет и рельеф материалов. Без дальних LOD-теней, теней от частиц и тесселяции воды.",
        "Более дальние тени 4096, густая трава и дополнительные эффекты света, воды и мокрых поверхностей. Текстуры 1–2К; исходные выбираются отдельно."
    };
    /// <summary>
    /// Built once on first use. Each entry holds a Targets index (the leading integer), a section,
    /// a key and four values; PlanAdvanced writes Values[preset] and DetectPreset compares against
    /// it.
    /// </summary>
    public static readonly Setting[] Quality=BuildQuality();
    static Setting[] BuildQuality(){var q=new List<Setting>
    {
        new Setting(2,"Display","iShadowMapResolution","2048","2048","4096","4096"),
        new Setting(2,"Display","fShadowDistance","2048","3072","4096","6144"),
        new Setting(2,"Display","bVolumetricLightingEnable","0","1","1","1"),
        new Setting(2,"Display","iVolumetricLightingQuality","0","1","1","2"),
        new Setting(2,"Display","bSAOEnable","0","0","0","0"),
        new Setting(2,"Display","bScreenSpaceReflectionEnabled","0","1","1","1"),
        new Setting(2,"LOD","fLODFadeOutMultObjects","5","8","12","16"),
        new Setting(2,"LOD","fLODFadeOutMultActors","6","8","10","12"),
        new Setting(2,"LOD","fLODFadeOutMultItems","3","4","6","8"),
        new Setting(2,"TerrainManager","fBlockLevel0Distance","32768","49152","65536","98304"),
        new Setting(2,"TerrainManager","fBlockLevel1Distance","65536","98304","131072","163840"),
        new Setting(2,"TerrainManager","fTreeLoadDistance","24576","32768","49152","65536"),
        new Setting(4,"EFFECT","EnableAmbientOcclusion","true","true","true","true"),
        new Setting(4,"EFFECT","EnableSkylighting","false","true","true","true"),
        new Setting(4,"EFFECT","EnableDetailedShadow","false","true","true","true"),
        new Setting(4,"EFFECT","EnableLODShadow","false","false","false","true"),
        new Setting(4,"EFFECT","EnableCloudShadows","false","true","true","true"),
        new Setting(4,"EFFECT","EnableNormalMappingShadows","false","false","false","true"),
        new Setting(4,"EFFECT","EnableComplexParallaxShadows","false","false","true","true"),
        new Setting(4,"EFFECT","EnableComplexTerrainParallaxShadows","false","false","false","true"),
        new Setting(4,"EFFECT","EnableComplexParticleLights","true","true","true","true"),
        new Setting(4,"EFFECT","EnableComplexFireLights",true,"false","false","false","true"),
        new Setting(4,"EFFECT","EnableWetSurfaces",true,"false","false","false","true"),
        new Setting(4,"EFFECT","EnableRainWetSurfaces",true,"false","false","false","true"),
        new Setting(4,"EFFECT","EnableComplexGrassCollisions",true,"false","false","true","true"),
        new Setting(4,"EFFECT","EnableDynamicCubemap",true,"true","true","true","true"),
        new Setting(4,"RAIN","EnableSupersampling",true,"false","false","false","true"),
        new Setting(4,"EFFECT","EnableSunRays","false","false","true","true"),
        new Setting(4,"EFFECT","EnableMoonRays","false","false","true","true"),
        new Setting(4,"EFFECT","EnableVolumetricRays","false","false","false","true"),
        new Setting(4,"EFFECT","EnableReflection","false","true","true","true"),
        new Setting(4,"SSAO_SSIL","ResolutionScale","0.3","0.35","0.4","0.5"),
        new Setting(4,"SSAO_SSIL","SourceTexturesScale","0.3","0.35","0.4","0.5"),
        new Setting(4,"SSAO_SSIL","SamplingQuality","2","2","1","0"),
        new Setting(4,"SSAO_SSIL","UseIndirectLighting","false","false","true","true"),
        new Setting(4,"SSAO_SSIL","UseSelfIntersecting","false","false","true","true"),
        new Setting(4,"SKYLIGHTING","Quality","2","2","1","0"),
        new Setting(4,"VOLUMETRICRAYS","Quality","2","2","1","0"),
        new Setting(4,"REFLECTION","Quality","2","2","1","0"),
        new Setting(4,"REFLECTION","QualityInterior","2","2","1","0"),
        new Setting(4,"SHADOW","DetailedShadowQuality","2","2","1","0"),
        new Setting(4,"SHADOW","DetailedShadowInteriorQuality","2","2","1","0"),
        new Setting(4,"WATER","EnableTessellation","false","false","false","true"),
        new Setting(4,"WATER","EnableDisplacement","false","false","true","true"),
        new Setting(4,"WATER","EnableCaustics","false","true","true","true"),
        new Setting(4,"WATER","EnableVolumetricShadow","false","false","false","true"),
        new Setting(4,"WATER","TessellationQuality","2","2","2","1"),
        new Setting(4,"WATER","DisplacementQuality","2","2","2","1"),
        new Setting(4,"WATER","VolumetricShadowQuality","2","2","2","1"),
        new Setting(4,"SSAO_SSIL","UseComplexAmbientOcclusion","false","false","true","true"),
        new Setting(4,"SSAO_SSIL","EnableComplexFilter","true","true","true","true"),
        new Setting(4,"SSAO_SSIL","EnableDenoiser","true","true","true","true"),
        new Setting(4,"COMPLEXPARTICLELIGHTS","EnableShadow","false","false","false","true"),
        new Setting(4,"COMPLEXPARTICLELIGHTS","ShadowQuality","2","2","1","0"),
        new Setting(4,"COMPLEXPARTICLELIGHTS","OptimizeSmallRange","true","true","true","true"),
        new Setting(4,"SHADOW","ShadowQuality",true,"1","1","1","0"),
        new Setting(4,"LODSHADOW","ShadowPerformance",true,true,"1","1","1","1"),
        new Setting(4,"NORMALMAPPINGSHADOWS","Quality","2","2","1","0"),
        new Setting(4,"WATER","EnableShadow","false","true","true","true"),
        new Setting(4,"WATER","EnableCloudsShadow","false","true","true","true"),
        new Setting(4,"WATER","EnableSelfReflection","false","false","false","true"),
        new Setting(4,"UNDERWATER","EnableCaustics","false","true","true","true"),
        new Setting(4,"UNDERWATER","HighQualityCaustics","false","false","true","true")
    };
    // Both parallax sections get the same nine keys: three Quality levels plus Near/Middle/Far for
    // each of the two shadow kinds.
    foreach(string p in new string[]{"COMPLEXPARALLAX","COMPLEXTERRAINPARALLAX"})
    {
        q.Add(new Setting(4,p,"QualityNear","2","1","1","0"));
        q.Add(new Setting(4,p,"QualityMiddle","2","2","1","0"));
        q.Add(new Setting(4,p,"QualityFar","2","2","2","1"));
        foreach(string d in new string[]{"DirectShadowsQuality","PointShadowsQuality"})
        {
            q.Add(new Setting(4,p,d+"Near","2","2","1","0"));
            q.Add(new Setting(4,p,d+"Middle","2","2","2","1"));
            q.Add(new Setting(4,p,d+"Far","2","2","2","1"));
        }
    }
    // Grass fade distances in the prefs file (index 2) follow the same per-preset steps as the
    // grass files.
    foreach(string g in new string[]{"fGrassStartFadeDistance","fGrassMaxStartFadeDistance"})q.Add(new Setting(2,"Grass",g,"2500","3500","4500","6000"));
    // Files 5 and 6 get size and fade keys. Files 7–10 get only iMinGrassSize, at the same
    // per-preset values.
    foreach(int f in new int[]{5,6})
    {
        q.Add(new Setting(f,"Grass","iMinGrassSize","140","110","85","65"));
        q.Add(new Setting(f,"Grass","fGrassMaxStartFadeDistance","2500","3500","4500","6000"));
        q.Add(new Setting(f,"Grass","fGrassFadeRange","1500","2000","3000","4000"));
    }
    foreach(int f in new int[]{7,8,9,10})q.Add(new Setting(f,"Grass","iMinGrassSize","140","110","85","65"));
    return q.ToArray();
    }
    public static readonly string[] SharpnessValues=new string[]{"0.2","0.35","0.5"};
    /// <summary>
    /// These three keys are switched together by the cinema option. DetectCinema reports a state
    /// only when all three agree.
    /// </summary>
    static readonly string[] CinemaKeys=new string[]{"KiGrain.|- Enable","Vignette.|- Enable","LensDist.|- Enable"};
    public SettingsStore(string root,string profile=null)
    {
        // Root is made absolute so RestoreContents can cut it off a backup path by its length.
        Root=Path.GetFullPath(root);ProfileName=profile??Profile;
        for(int i=0;i<Targets.Length;i++)Targets[i]=Targets[i].Replace("profiles/Velrelix 2.2 - Personal 18+/","profiles/"+ProfileName+"/");
    }
    /// <summary>
    /// Targets use forward slashes, so they are turned into the platform separator before
    /// combining.
    /// </summary>
    public string At(string relative){return Path.Combine(Root,relative.Replace('/',Path.DirectorySeparatorChar));}
    public string Read(int i){return File.ReadAllText(At(Targets[i]),Encoding.UTF8);}
    /// <summary>
    /// Raw bytes for every target in Targets order. A missing file throws, so no partial snapshot
    /// is returned.
    /// </summary>
    public byte[][] Snapshot(){return Targets.Select(t=>File.ReadAllBytes(At(t))).ToArray();}
    /// <summary>
    /// Drops a leading byte-order mark so regex anchors at the start of the text match the first
    /// line.
    /// </summary>
    static string Decode(byte[] bytes){return Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');}
    public static string Get(string text,string key)
    {
        // Multiline, so the key must start a line. Whitespace around '=' is allowed and the value
        // runs to the line end, then is trimmed. For example, "fShadowDistance = 3072\r" yields
        // "3072".
        var m=Regex.Matches(text,"(?m)^"+Regex.Escape(key)+@"\s*=\s*([^\r\n]*)");
        if(m.Count!=1)throw new InvalidDataException("Настройка отсутствует или повторяется: "+key);
        return m[0].Groups[1].Value.Trim();
    }
    static Match Section(string text,string section)
    {
        // Matches the header at a line start and its line break, then lazily takes everything up
        // to the next line starting with '[' or the end of the text. The Match keeps Index and
        // Length so callers can splice the block back.
        var m=Regex.Matches(text,@"(?ms)^\["+Regex.Escape(section)+@"\][^\r\n]*\r?\n.*?(?=^\[|\z)");
        if(m.Count!=1)throw new InvalidDataException("Раздел отсутствует или повторяется: "+section);
        return m[0];
    }
    public static string SectionGet(string text,string section,string key)
    {
        return Get(Section(text,section).Value,key);
    }
    public static string SectionSet(string text,string section,string key,string value)
    {
        // Group 1 keeps the key and the original spacing around '=', so "iSize W = 1920" set to
        // "2560" becomes "iSize W = 2560". Only the matched section is searched, so the same key
        // in other sections is left alone.
        var sec=Section(text,section);var line=new Regex("(?m)^("+Regex.Escape(key)+@"\s*=\s*)[^\r\n]*");
        if(line.Matches(sec.Value).Count!=1)throw new InvalidDataException("Настройка отсутствует или повторяется: "+section+" / "+key);
        var nv=line.Replace(sec.Value,m=>m.Groups[1].Value+value);
        return text.Substring(0,sec.Index)+nv+text.Substring(sec.Index+sec.Length);
    }
    public static string SectionSetOrAdd(string text,string section,string key,string value,bool addSectionIfMissing=false)
    {
        // New lines follow the file's existing line ending style: CRLF if any CRLF is present.
        string nl=text.Contains("\r\n")?"\r\n":"\n";
        // A missing section is appended only when the flag is set, after a blank line. Otherwise
        // Section throws below.
        if(addSectionIfMissing&&!Regex.IsMatch(text,@"(?m)^\["+Regex.Escape(section)+@"\][^\r\n]*(?:\r?\n|$)"))return text+(text.EndsWith("\n")?"":nl)+nl+"["+section+"]"+nl+key+"="+value+nl;
        var sec=Section(text,section);var line=new Regex("(?m)^("+Regex.Escape(key)+@"\s*=\s*)[^\r\n]*");
        int n=line.Matches(sec.Value).Count;
        if(n>1)throw new InvalidDataException("Настройка повторяется: "+section+" / "+key);
        if(n==1)return SectionSet(text,section,key,value);
        // A missing key is appended at the end of the section block, so after any blank lines that
        // sit before the next header.
        string block=sec.Value+(sec.Value.EndsWith("\n")?"":nl)+key+"="+value+nl;
        return text.Substring(0,sec.Index)+block+text.Substring(sec.Index+sec.Length);
    }
    public static bool SameValue(string a,string b)
    {
        double x,y;
        var inv=System.Globalization.CultureInfo.InvariantCulture;
        // Numbers are compared as invariant-culture doubles, so "2048" equals "2048.0" and "0.50"
        // equals "0.5". Any other pair is compared as text without regard to case, so "True"
        // equals "true".
        if(double.TryParse(a,System.Globalization.NumberStyles.Float,inv,out x)&&double.TryParse(b,System.Globalization.NumberStyles.Float,inv,out y))return x==y;
        return string.Equals(a,b,StringComparison.OrdinalIgnoreCase);
    }
    public static bool Active(string text,string mod)
    {
        // A mod counts as enabled only when its whole line is "+name", optionally ending in a
        // carriage return.
        return Regex.IsMatch(text,"(?m)^\\+"+Regex.Escape(mod)+"\\r?$");
    }
    internal static string Mod(string text,string mod,bool enabled)
    {
        // The lookahead keeps a trailing carriage return out of the match, so Replace rewrites
        // only the prefix and name. The name must appear exactly once with either prefix.
        var line=new Regex("(?m)^[+-]"+Regex.Escape(mod)+@"(?=\r?$)");
        if(line.Matches(text).Count!=1)throw new InvalidDataException("Мод отсутствует или повторяется: "+mod);
        return line.Replace(text,(enabled?"+":"-")+mod);
    }
    public int DetectPreset()
    {
        // Read failures here are outside the try, so a missing file propagates instead of giving
        // -1.
        string[] t=Targets.Select((p,i)=>Read(i)).ToArray();
        try
        {
            for(int p=0;p<4;p++)
            {
                bool matches=true;
                // Settings that LodSettings.IsDistance selects are left out of the comparison. The
                // first preset whose values all match wins, and a missing or repeated key anywhere
                // gives -1.
                foreach(var k in Quality.Where(k=>!LodSettings.IsDistance(k)))matches&=SameValue(SectionGet(t[k.File],k.Section,k.Key),k.Values[p]);
                if(matches)return p;
            }
        }
        catch(InvalidDataException)
        {
            return -1;
        }
        return -1;
    }
    public string[] Plan(string resolution,string limit,int preset,bool generation,byte[][] input=null)
    {
        // Passing -1 uses the preset's default texture pack and leaves sharpness and cinema as
        // they are.
        return PlanAdvanced(resolution,limit,preset,generation,-1,-1,-1,input);
    }
    public int DetectTexture()
    {
        string mods=Read(0);
        // Returns the index of the single enabled texture pack, 3 when none is enabled, and -1
        // when several are.
        int[] active=Enumerable.Range(0,3).Where(t=>Active(mods,TextureMods[t])).ToArray();
        return active.Length==0?3:(active.Length==1?active[0]:-1);
    }
    /// <summary>
    /// Returns -1 when the current sharpness equals none of the three values.
    /// </summary>
    public int DetectSharpness(){return Array.FindIndex(SharpnessValues,v=>SameValue(v,SectionGet(Read(12),"ANTIALIASING","Sharpness")));}
    public int DetectCinema()
    {
        string text=Read(13);bool[] flags=CinemaKeys.Select(k=>SameValue(SectionGet(text,"ENBEFFECTPOSTPASS.FX",k),"true")).ToArray();
        if(flags.All(b=>b))return 1;
        if(flags.All(b=>!b))return 0;
        return -1;
    }
    public string[] PlanAdvanced(string resolution,string limit,int preset,bool generation,int texture,int sharpness,int cinema,byte[][] input=null)
    {
        // The same checks guard Plan, since it calls this method.
        if(!DisplayModes.Valid(resolution)||!Limits.Contains(limit)||preset<0||preset>3)throw new InvalidDataException("Выбери разрешение, лимит FPS и один из четырёх пресетов.");
        if(texture<-1||texture>3||sharpness<-1||sharpness>2||cinema<-1||cinema>1)throw new InvalidDataException("Некорректные дополнительные настройки изображения.");
        // A given input must hold one byte array per target in Targets order. Otherwise the files
        // are read now.
        string[] t=(input??Snapshot()).Select(Decode).ToArray();
        // Enables exactly one texture pack. With preset 3 and texture -1, DefaultTexture gives 2,
        // so only the third pack is on. Texture 3 matches no index, so all three are turned off.
        for(int i=0;i<3;i++)t[0]=Mod(t[0],TextureMods[i],i==(texture<0?DefaultTexture(preset):texture));
        t[0]=Mod(t[0],"Personal Settings",true);
        t[0]=Mod(t[0],"Auto Resolution",false);
        t[0]=Mod(t[0],"ENB Frame Generation",generation);
        t[0]=Mod(t[0],"ENB Anti-Aliasing",true);
        t[0]=DisplayModes.InterfaceFor(resolution,t[0]);
        // Entries marked AddIfMissing may create the key, and possibly the section. All other
        // entries throw when the key is absent, which aborts the whole plan.
        foreach(var q in Quality)t[q.File]=q.AddIfMissing?SectionSetOrAdd(t[q.File],q.Section,q.Key,q.Values[preset],q.AddSectionIfMissing):SectionSet(t[q.File],q.Section,q.Key,q.Values[preset]);
        t[12]=SectionSet(SectionSet(t[12],"ANTIALIASING","Method","2"),"ANTIALIASING","MethodNoDLAA","1");
        if(sharpness>=0)t[12]=SectionSet(t[12],"ANTIALIASING","Sharpness",SharpnessValues[sharpness]);
        // These post-pass effects are always switched off, whatever the other options are.
        foreach(string k in new[]{"KiSharp.|- Enable","AA.|- SMAA Enable","AA.|- FXAA Enable"})t[13]=SectionSet(t[13],"ENBEFFECTPOSTPASS.FX",k,"false");
        if(cinema>=0)foreach(string k in CinemaKeys)t[13]=SectionSet(t[13],"ENBEFFECTPOSTPASS.FX",k,cinema==1?"true":"false");
        // Each pair is written into the [Render] section of target 1. Every key must already
        // exist.
        foreach(var edit in new[]{new[]{"Resolution",resolution},new[]{"FramerateLimit",limit},new[]{"Fullscreen","false"},new[]{"Borderless","true"},new[]{"BorderlessUpscale","true"},new[]{"EnableVSync","false"},new[]{"EnableTearing","true"}})t[1]=SectionSet(t[1],"Render",edit[0],edit[1]);
        t[1]=DisplayBufferCompatibility.RepairText(t[1],false);
        t[1]=SectionSet(t[1],"HAVOK","Enabled","true");
        t[1]=SectionSet(t[1],"HAVOK","DynamicMaxTimeScaling","true");
        t[1]=SectionSet(t[1],"HAVOK","MaximumFramerate","1000");
        // For example, "2560x1440" gives width "2560" and height "1440" for the prefs file.
        string[] wh=resolution.Split('x');
        t[2]=SectionSet(SectionSet(t[2],"Display","iSize W",wh[0]),"Display","iSize H",wh[1]);
        t[3]=SectionSet(SectionSet(t[3],"LIMITER","EnableFPSLimit","false"),"ENGINE","ForceVSync","false");
        t[11]=SectionSet(SectionSet(t[11],"FRAME GENERATION","FrameLimitMode","0"),"FRAME GENERATION","FrameGenerationMode",generation?"1":"0");
        return t;
    }
    public static void EnsureIdle()
    {
        // Any running process with one of these names makes the call throw. The Process objects
        // are disposed first either way.
        foreach(string n in new[]{"SkyrimSE","skse64_loader","ModOrganizer","BodySlide","OutfitStudio","Pandora Behaviour Engine+","BethINI"})
        {
            Process[] ps=Process.GetProcessesByName(n);
            bool live=ps.Length>0;
            foreach(var p in ps)p.Dispose();
            if(live)throw new InvalidOperationException("Сначала закрой игру, Mod Organizer и инструменты настройки. Затем повтори действие.");
        }
    }
    static void Atomic(string path,byte[] data)
    {
        // A GUID-named temp file beside the target keeps File.Replace on the same volume. The
        // finally clause removes the temp file if the replace failed.
        string tmp=path+".personal-"+Guid.NewGuid().ToString("N")+".tmp";
        try{File.WriteAllBytes(tmp,data);File.Replace(tmp,path,null,true);}
        finally{if(File.Exists(tmp))File.Delete(tmp);}
    }
    public string Commit(byte[][] before,byte[][] after)
    {
        // Both arrays must line up with Targets by index.
        if(before.Length!=Targets.Length||after.Length!=Targets.Length)throw new ArgumentException("Неполный набор настроек");
        string backup=GraphicsBackups.Commit(this,Targets.Select((p,i)=>new FileChange(p,before[i],after[i])).ToArray(),EnsureIdle);
        // An empty name from GraphicsBackups means no backup was made, so an empty string is
        // passed on; otherwise the path is made absolute.
        return backup.Length==0?"":At(backup);
    }
    public string Apply(string resolution,string limit,int preset,bool generation){return ApplyAdvanced(resolution,limit,preset,generation,-1,-1,-1);}
    public string ApplyAdvanced(string resolution,string limit,int preset,bool generation,int texture,int sharpness,int cinema)
    {
        // Programs are checked before the profile sync, the snapshot and the write, so one that
        // starts during planning is still caught.
        EnsureIdle();
        GraphicsProfileSync.Activate(this,EnsureIdle);
        byte[][] before=Snapshot();
        string[] text=PlanAdvanced(resolution,limit,preset,generation,texture,sharpness,cinema,before);
        // Unchanged files stay byte-for-byte untouched.
        byte[][] after=text.Select((s,i)=>s==Decode(before[i])?before[i]:new UTF8Encoding(false).GetBytes(s)).ToArray();
        EnsureIdle();
        // When every file is byte-identical, nothing is committed and an empty string is returned.
        if(before.Zip(after,(a,b)=>a.SequenceEqual(b)).All(same=>same))return "";
        return Commit(before,after);
    }
    public byte[][] RestoreContents(string backup)
    {
        if(backup.EndsWith(".zip",StringComparison.OrdinalIgnoreCase))
        {
            // Assumes the zip sits under Root: the root and one separator are cut off to get the
            // relative name that GraphicsBackups.Read expects.
            string relative=backup.Substring(Root.Length+1).Replace('\\','/');GraphicsBackupManifest manifest;var files=GraphicsBackups.Read(this,relative,out manifest);
            return Targets.Select(p=>files[p]).ToArray();
        }
        return Targets.Select((t,i)=>{
            string p=Path.Combine(backup,t);
            if(File.Exists(p))return File.ReadAllBytes(p);
            // Folder backups may lack later files. Indexes 5–10 fall back to grass defaults, 11 to
            // preset defaults and 12–13 to graphics defaults. Indexes 0–4 must be present.
            if(i>=5&&i<=10)return ReadDefault("grass-baseline",t);
            if(i==11)return ReadDefault("preset-baseline",t);
            if(i>=12)return ReadDefault("graphics-v2-baseline",t);
            throw new FileNotFoundException("В резервной копии отсутствует файл",p);
        }).ToArray();
    }
    byte[] ReadDefault(string group,string target)
    {
        // Defaults are stored under the built-in profile name, so the chosen profile folder is
        // mapped back before lookup.
        target=target.Replace("profiles/"+ProfileName+"/","profiles/Velrelix 2.2 - Personal 18+/");
        string path=At("IxleZo/Defaults/"+group+"/"+target);
        if(File.Exists(path))return File.ReadAllBytes(path);
        // When the first defaults folder lacks the file, a second folder is tried. If it is
        // missing there too, ReadAllBytes throws.
        return File.ReadAllBytes(At("_CodexNotes/" + group + "/" + target));
    }
    /// <summary>
    /// Turns a false result from GraphicsBackups.Restore into an IOException.
    /// </summary>
    public void Restore(){if(!GraphicsBackups.Restore(this,null))throw new IOException("Нет резервной копии графики.");}
}
