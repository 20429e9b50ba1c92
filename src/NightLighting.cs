/*
 * Adds a fixed exposure lift to the night exposure key in ENB ini files and records each change in
 * a JSON state file so it can be undone. Read loads that state and rejects anything inconsistent.
 * Overlay adds file edits to a shared dictionary of FileChange entries: it first restores the
 * values recorded in the old state, then, when the feature is on, lifts every matching ini and
 * writes a new state. Plan runs Overlay for the selected style and drops edits that change
 * nothing, and Apply commits the result. With styleChanged set, Overlay works on top of edits
 * already queued for a style switch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// One file's record: the raw key text before the edit and the formatted text written. Parsed, the
/// two must differ by exactly Lift.
/// </summary>
internal sealed class NightValue
{
    public string Path;
    public string Original;
    public string Applied;
}
internal sealed class NightState
{
    public int Format = 1;
    public string Style;
    public NightValue[] Values;
}
internal static class NightLighting
{
    public const string StatePath = "IxleZo/night-lighting.json";
    public const string EffectPath = "enbseries/enbeffect.fx.ini";
    public const string Section = "ENBEFFECT.FX";
    public const string Key = "CG.HDR.|- Night - Exposure (in EVs)";
    // Incompatible ENB files must remain unmodified instead of receiving a guessed edit.
    private const string ShaderHash = "da233006809991d7abdfce920afca8ef75368afe8fbbaccf4c85dd17c055f097";
    /// <summary>
    /// An integer part of 75 at scale 2 gives 0.75 EV, the amount added to every night exposure
    /// value.
    /// </summary>
    private static readonly decimal Lift = new decimal(75, 0, 0, false, 2);

    /// <summary>
    /// True only for paths under enbseries/ that end in .ini and that EnbStyles.Asset also accepts;
    /// both prefix and suffix checks ignore case.
    /// </summary>
    private static bool IsEnbIni(string p){return p.StartsWith("enbseries/", StringComparison.OrdinalIgnoreCase) && p.EndsWith(".ini", StringComparison.OrdinalIgnoreCase) && EnbStyles.Asset(p);}
    private static decimal Number(string value)
    {
        decimal result;
        // Accepts text of up to 48 characters, parsed in the invariant culture with exponents
        // allowed, in the range -16 to 16 inclusive. Null, unparsable or out-of-range text throws
        // IOException.
        if(value==null || value.Length>48 || !decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result) || result<-16 || result>16)
            throw new IOException("Не удалось прочитать яркость ночи ENB.");
        return result;
    }
    internal static NightState Read(string root)
    {
        string path=Maintenance.SafePath(root, StatePath); if(!File.Exists(path)) return null;
        if(new FileInfo(path).Length>1048576) throw new IOException("Повреждена настройка светлых ночей.");
        NightState state;
        try { state=FileTransaction.Json.Deserialize<NightState>(File.ReadAllText(path)); }
        catch(ArgumentException ex) { throw new IOException("Повреждена настройка светлых ночей.", ex); }
        if(state==null || state.Format!=1 || !EnbStyles.All.Any(s=>s.Id==state.Style) || state.Values==null || state.Values.Length<1 || state.Values.Length>2000)
            throw new IOException("Повреждена настройка светлых ночей.");
        HashSet<string> paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(NightValue v in state.Values)
        {
            if(v==null || v.Path==null || !IsEnbIni(v.Path) || !paths.Add(v.Path))
                throw new IOException("Некорректные файлы настройки ночи.");
            Maintenance.SafePath(root, v.Path);
            // Each entry must differ by exactly 0.75, for example Original "-2" and Applied
            // "-1.25". Decimal arithmetic keeps this comparison exact.
            if(Number(v.Applied)-Number(v.Original)!=Lift) throw new IOException("Некорректные значения настройки ночи.");
        }
        if(!paths.Contains(EffectPath)) throw new IOException("Нет основной настройки ночи.");
        return state;
    }
    public static bool Enabled(string root){return Read(root)!=null;}
    internal static FileChange[] Plan(SettingsStore s,bool enabled)
    {
        Dictionary<string,FileChange> changes=new Dictionary<string,FileChange>(StringComparer.OrdinalIgnoreCase);
        Overlay(s, EnbStyles.Selected(s.Root), false, enabled, changes);
        // Drops entries whose bytes are the same before and after, so a request that changes
        // nothing yields an empty plan.
        return changes.Values.Where(c=>!FileTransaction.Equal(c.Before,c.After)).ToArray();
    }
    public static string Apply(SettingsStore s, bool enabled)
    {
        SettingsStore.EnsureIdle(); GraphicsProfileSync.Activate(s, SettingsStore.EnsureIdle);
        return EnbStyles.Commit(s, Plan(s,enabled), SettingsStore.EnsureIdle);
    }
    /// <summary>
    /// Yields ini paths under relative, recursively and with forward slashes, listing a folder's
    /// files before its subfolders. A missing folder yields nothing.
    /// </summary>
    private static IEnumerable<string> Walk(string root, string relative)
    {
        string path=Maintenance.SafePath(root,relative);
        if(Directory.Exists(path))
        {
            foreach(string file in Directory.GetFiles(path,"*.ini"))
            {
                string p=relative+"/"+Path.GetFileName(file);
                // The result of SafePath is discarded; it is called only for the checks it makes
                // on the built path.
                Maintenance.SafePath(root,p); if(IsEnbIni(p)) yield return p;
            }
            foreach(string child in Directory.GetDirectories(path))
                foreach(string p in Walk(root,relative+"/"+Path.GetFileName(child))) yield return p;
        }
    }
    private static byte[] Replace(byte[] bytes,string value)
    {
        Encoding encoding; string text;
        // Strict UTF-8 throws on invalid bytes, which switches decoding to code page 1252. The
        // text is encoded back with whichever encoding decoded it.
        try{encoding=new UTF8Encoding(false,true);text=encoding.GetString(bytes);}
        catch(System.Text.DecoderFallbackException) {encoding=Encoding.GetEncoding(1252);text=encoding.GetString(bytes);}
        // A BOM decoded as U+FEFF is removed so section parsing sees the first line, then put back
        // on output.
        bool bom=text.StartsWith("\uFEFF",StringComparison.Ordinal); if(bom) text=text.Substring(1);
        string result=SettingsStore.SectionSet(text,Section,Key,value);
        // Finds the first line starting with the key and keeps only its trailing spaces and tabs.
        // For a line ending in "0.5" plus two spaces, ending is those two spaces, and the second
        // SectionSet appends them to the new value.
        string found=Regex.Match(text,"(?m)^"+Regex.Escape(Key)+"[^\\r\\n]*").Value;
        string ending=found.Substring(found.TrimEnd(' ','\t').Length);
        if(ending.Length>0) result=SettingsStore.SectionSet(result,Section,Key,value+ending);
        return encoding.GetBytes((bom?"\uFEFF":"")+result);
    }
    internal static void Overlay(SettingsStore s, int style, bool styleChanged, System.Nullable<bool> requested, Dictionary<string,FileChange> changes)
    {
        byte[] oldState=FileTransaction.Read(Maintenance.SafePath(s.Root,StatePath));
        NightState old=Read(s.Root);
        // A null request keeps the current on or off state, which is what happens when only the
        // style changes.
        bool next=requested ?? old!=null;
        // Returns early when the style is unchanged and the on or off state would stay the same.
        if(!styleChanged && next==(old!=null)) return;
        if(!next && old==null) return;

        Dictionary<string,byte[]> read=new Dictionary<string,byte[]>(StringComparer.OrdinalIgnoreCase);
        // Caches each file's bytes as read from disk, so FileChange.Before always holds the disk
        // content rather than an earlier edit. Files larger than 4 MiB throw.
        Func<string,byte[]> original=p=>{
            byte[] result;
            if(!read.TryGetValue(p,out result))
            {
                string path=Maintenance.SafePath(s.Root,p);
                if(File.Exists(path) && new FileInfo(path).Length>4194304)
                    throw new IOException("Слишком большой файл настройки ночи: "+p);
                result=FileTransaction.Read(path); read[p]=result;
            }
            return result;
        };
        // Queued edits take priority over disk, so later steps see earlier edits made in this same
        // batch.
        Func<string,byte[]> current=p=>changes.ContainsKey(p)?changes[p].After:original(p);
        Action<string,byte[]> put=(p,value)=>{FileChange c; if(changes.TryGetValue(p,out c))c.After=value;else changes[p]=new FileChange(p,original(p),value);};
        // On a style switch, files already queued hold the new style's content and are skipped.
        if(old!=null)foreach(NightValue v in old.Values)if(!styleChanged||!changes.ContainsKey(v.Path))
        {
            byte[] bytes=current(v.Path);
            if(bytes!=null)
            {
                string text=EnbStyles.Ini(bytes);
                // Restores Original only while the file still holds the recorded Applied value, so
                // a value edited since then is left alone.
                if(text.Contains(Key) && SettingsStore.SameValue(SettingsStore.SectionGet(text,Section,Key),v.Applied)) put(v.Path,Replace(bytes,v.Original));
            }
        }
        byte[] newState=null;
        if(next)
        {
            byte[] shader=current("enbseries/enbeffect.fx");
            if(shader==null || Maintenance.Hash(shader)!=ShaderHash) throw new IOException("Светлые ночи доступны для пяти ENB из сборки. Выбери один из них.");
            // Candidates are every ini found on disk plus queued ini edits, which may not exist on
            // disk yet. The list is deduplicated and sorted, both ignoring case.
            string[] files=Walk(s.Root,"enbseries").Concat(changes.Keys.Where(IsEnbIni)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p=>p,StringComparer.OrdinalIgnoreCase).ToArray();
            if(files.Length>6000) throw new IOException("Слишком много файлов ENB.");
            List<NightValue> values=new List<NightValue>();
            foreach(string p in files)
            {
                byte[] bytes=current(p); if(bytes==null) continue; string text=EnbStyles.Ini(bytes);
                if(!text.Contains(Key)) continue;
                // The lifted value is checked against the range again, so an original of 15.5
                // becomes 16.25 and throws.
                string raw=SettingsStore.SectionGet(text,Section,Key); decimal result=Number(raw)+Lift; Number(result.ToString(CultureInfo.InvariantCulture));
                // Formats with at most eight decimals and no trailing zeros, so -2.0 plus 0.75
                // gives "-1.25".
                string applied=result.ToString("0.########",CultureInfo.InvariantCulture);
                values.Add(new NightValue{Path=p,Original=raw,Applied=applied}); put(p,Replace(bytes,applied));
            }
            // Throws when the main effect ini has no key, or when more entries were found than
            // Read would accept.
            if(!values.Any(v=>v.Path.Equals(EffectPath,StringComparison.OrdinalIgnoreCase))||values.Count>2000)
                throw new IOException("В ENB не найдена поддерживаемая настройка HDR Night.");
            newState=FileTransaction.Bytes(FileTransaction.Json.Serialize(new NightState{Style=EnbStyles.All[style].Id,Values=values.ToArray()}));
        }
        // Always queued, with newState left null when turning off. Plan drops this change when the
        // state bytes are the same before and after.
        changes[StatePath]=new FileChange(StatePath,oldState,newState);
    }
}
