/*
 * Checks an RSA-signed JSON release catalog before any of it is used. Verify caps the body size,
 * checks the SHA-256 signature and deserializes; Validate then checks the client version, header
 * fields, chunk bounds, per-file paths, policies and size sums. SafePath resolves relative names
 * under root, refusing unsafe names and reparse points. Private and Mutable classify paths for
 * those rules. DistributionRate separately turns (time, bytes) observations into a speed and a
 * remaining-time estimate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

internal static class DistributionProtocol {
    /// <summary>
    /// BlockSize bounds each chunk's unpacked size, and stored size may exceed it by up to 65536;
    /// MaxManifest caps the signed body and equals the serializer's MaxJsonLength.
    /// </summary>
    public const int BlockSize = 4194304,MaxManifest=192*1024*1024;
    /// <summary>
    /// Does nothing when no minimum is named; without a passed version it reads the executing
    /// assembly's file version, and a lower one throws, e.g. 1.2.0 against a needed 1.3.0.
    /// </summary>
    internal static void RequireClient(DistributionRelease release, Version current = null) {
        if (string.IsNullOrEmpty(release.MinimumLauncherVersion)) return;
        Version needed = LauncherSelfUpdate.ParseVersion(release.MinimumLauncherVersion);
        if (current == null) {
            AssemblyFileVersionAttribute a=(AssemblyFileVersionAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyFileVersionAttribute),false)[0];
            current=Version.Parse(a.Version);
        }
        if (current < needed) throw new IOException("Для этой сборки нужен лаунчер "+needed.ToString(3)+" или новее. Не удалось обновить его автоматически; скачай актуальный лаунчер с сайта и выбери ту же папку. Уже скачанные файлы сохранены.");
    }
    public static readonly System.Web.Script.Serialization.JavaScriptSerializer Json=new System.Web.Script.Serialization.JavaScriptSerializer(){MaxJsonLength=192*1024*1024,RecursionLimit=24};
    /// <summary>
    /// Accepts exactly 64 lowercase hex characters; uppercase or null fail.
    /// </summary>
    public static bool Digest(string s){return s!=null&&System.Text.RegularExpressions.Regex.IsMatch(s,"^[0-9a-f]{64}$");}
    public static string Hash(byte[] b){return Maintenance.Hash(b);}
    public static string FileHash(string p){return System.IO.File.Exists(p)?Maintenance.HashFile(p):null;}
    public static string Hex(byte[] b){return BitConverter.ToString(b).Replace("-","").ToLowerInvariant();}
    public static string SafePath(string root,string relative,bool inspectExisting=true){ return SafePath(root,relative,inspectExisting,null); }
    /// <summary>
    /// Name rules run on every call; the walk over existing items runs only when inspectExisting is
    /// true, and checkedAncestors lets a batch of calls skip directories already inspected.
    /// </summary>
    static string SafePath(string root,string relative,bool inspectExisting,HashSet<string> checkedAncestors) {
        // Only forward slashes may separate parts, with none leading or trailing, so rooted and
        // backslash forms fail before resolving.
        if(string.IsNullOrWhiteSpace(relative)||relative.Length>1024||relative.Contains('\\')||relative.StartsWith("/")||relative.EndsWith("/")) throw new IOException("Недопустимый путь обновления.");
        foreach(string part in relative.Split('/')) {
            bool reserved=System.Text.RegularExpressions.Regex.IsMatch(part,@"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|$)",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Trailing spaces or dots are refused because Windows drops them, which would let two
            // names reach one file.
            if(part.Length==0||part=="."||part==".."||part.TrimEnd(' ','.')!=part||part.IndexOfAny(Path.GetInvalidFileNameChars())>=0||reserved) throw new IOException("Недопустимое имя файла обновления: "+relative);
        }
        string final=FileTransaction.Within(root,relative),rootFull=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        // Walks from the target up through each parent to root; any existing reparse point (link
        // or junction) throws, so a write cannot be redirected out of root.
        for(string current=inspectExisting?final:null;current!=null;current=Path.GetDirectoryName(current)) {
            bool isAncestor=!current.Equals(final,StringComparison.OrdinalIgnoreCase);
            // An ancestor recorded earlier had its own parents walked up to root then, so the walk
            // can stop here.
            if(isAncestor&&checkedAncestors!=null&&checkedAncestors.Contains(current)) break;
            string native=FileTransaction.NativePath(current);
            if(File.Exists(native)||Directory.Exists(native)) {
                FileAttributes attributes=File.GetAttributes(native);
                if((attributes&FileAttributes.ReparsePoint)!=0) throw new IOException("Ссылка на другую папку в пути обновления: "+relative);
            }
            if(isAncestor&&checkedAncestors!=null) checkedAncestors.Add(current);
            if(current.Equals(rootFull,StringComparison.OrdinalIgnoreCase)) break;
        }
        // At 240 characters or more the extended-length prefix is added, with UNC paths rewritten,
        // e.g. \\host\share\x becomes \\?\UNC\host\share\x.
        if(final.Length>=240&&!final.StartsWith(@"\\?\"))return final.StartsWith(@"\\")?@"\\?\UNC\"+final.Substring(2):@"\\?\"+final;
        return final;
    }
    /// <summary>
    /// Matches user data, saves, logs, caches and key files; Validate fails a catalog that lists
    /// any of them as a file or as retired.
    /// </summary>
    public static bool Private(string p) { string l=p.ToLowerInvariant(); return l=="ixlezo/graphics-active-profile.txt"||(l.StartsWith("mo2/profiles/")&&l.EndsWith("/ixlezo-graphics.zip"))||l.StartsWith("_codexnotes/")||l.StartsWith(".velrelix-update/")||l.StartsWith("ixlezo/userdata/")||l.StartsWith("ixlezo/backups/")||l.StartsWith("ixlezo/runtime/")||l.StartsWith("ixlezo/cache/")||l.StartsWith("ixlezo/reports/")||l.StartsWith("mo2/webcache/")||l.StartsWith("mo2/logs/")||l.StartsWith("mo2/downloads/")||l.Contains("/saves/")||l.EndsWith(".ess")||l.EndsWith(".skse")||l.EndsWith("/nxmhandler.ini")||l.Contains("/authorized_keys")||l.EndsWith(".pem")||l.EndsWith(".key")||l.Contains("/storageutildata/ixlezo/")||l.Contains("/storageutildata/racemenumorphscbbe/presets/")||l.EndsWith("/outfitsystemdata.json"); }
    /// <summary>
    /// Matches user-editable settings, which Validate allows only under the "seed" policy. The
    /// first term groups as (mods prefix and skyhud suffix) because &amp;&amp; binds tighter than
    /// ||.
    /// </summary>
    public static bool Mutable(string p) { string l=p.ToLowerInvariant(),extension=Path.GetExtension(l); return l.StartsWith("mo2/mods/")&&l.EndsWith("/interface/skyhud/skyhud.txt")||l=="mo2/modorganizer.ini"||l.StartsWith("mo2/profiles/")||l.StartsWith("mo2/overwrite/")||l=="enblocal.ini"||l=="enbseries.ini"||l=="controlmap_custom.txt"||l=="ixlezo/enb-selection.json"||l=="ixlezo/night-lighting.json"||l=="bethini standalone/bethini.ini"||l.EndsWith("/bodyslide/config.xml")||l.Contains("/mcm/settings/")||(l.Contains("/mcm/config/")&&extension==".json")||(l.Contains("/skse/plugins/")&&(extension==".ini"||extension==".toml"||extension==".json"))||(l.StartsWith("enbseries/")&&extension==".ini"); }
    /// <summary>
    /// The size cap runs before any crypto, and the body is parsed only after the signature
    /// matches; the key provider is not persisted.
    /// </summary>
    public static DistributionRelease Verify(byte[] body,byte[] signature,string publicKey,string root) {
        if(body.Length>MaxManifest)throw new IOException("Слишком большой каталог обновления.");
        using(RSACryptoServiceProvider provider=new RSACryptoServiceProvider()) {
            provider.PersistKeyInCsp=false; provider.FromXmlString(publicKey);
            if(!provider.VerifyData(body,CryptoConfig.MapNameToOID("SHA256"),signature))throw new IOException("Подпись обновления не прошла проверку.");
        }
        DistributionRelease release=Json.Deserialize<DistributionRelease>(System.Text.Encoding.UTF8.GetString(body));Validate(release,root);return release;
    }
    /// <summary>
    /// Chunks are indexed first so each file's chunk list can be resolved and summed; all file
    /// paths are then collected to find file and folder clashes, and retired entries are checked
    /// last against those paths.
    /// </summary>
    public static void Validate(DistributionRelease r,string root) {
        if(r!=null)RequireClient(r);
        // Format, product and channel must equal fixed values; Sequence is at least 1; Version is
        // 1 to 64 letters, digits, dots, underscores or hyphens.
        if(r==null||r.Format!=1||r.Product!="WELBELIO"||r.Channel!="preview"||r.Sequence<1||!System.Text.RegularExpressions.Regex.IsMatch(r.Version??"","^[A-Za-z0-9._-]{1,64}$")||r.Files==null||r.Chunks==null||r.Files.Length>600000||r.Chunks.Length>1000000)throw new IOException("Неподдерживаемый каталог обновления.");
        Dictionary<string,DistributionChunk> chunks=new Dictionary<string,DistributionChunk>(StringComparer.Ordinal);
        // The offset test is written as a subtraction so Offset plus StoredSize, capped at
        // 2147483648, cannot overflow; a repeated chunk hash throws.
        foreach(DistributionChunk c in r.Chunks) { if(!Digest(c.Hash)||!Digest(c.StoredHash)||!System.Text.RegularExpressions.Regex.IsMatch(c.Pack??"","^packs/[0-9a-f]{64}\\.pack$")||c.Size<1||c.Size>BlockSize||c.StoredSize<1||c.StoredSize>BlockSize+65536||c.Offset<0||c.Offset>2147483648-c.StoredSize||chunks.ContainsKey(c.Hash))throw new IOException("Повреждён список частей обновления.");chunks.Add(c.Hash,c); }
        HashSet<string> paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total=0;
        HashSet<string> filePaths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(DistributionFile f in r.Files) {
            // Paths under MO2/profiles/ get the name rules but no reparse-point walk; a null path
            // keeps inspection on and fails in SafePath.
            SafePath(root,f.Path,f.Path==null||!f.Path.StartsWith("MO2/profiles/",StringComparison.OrdinalIgnoreCase),filePaths);
            // paths is case-insensitive, so names differing only in case count as duplicates, as
            // on Windows.
            if(f.Path.Length>220||Private(f.Path)||(Mutable(f.Path)&&f.Policy!="seed")||!Digest(f.Hash)||f.Size<0||f.Size>64L*1024*1024*1024||f.Chunks==null||(f.Policy!="replace"&&f.Policy!="seed")||!paths.Add(f.Path))throw new IOException("Недопустимый файл в обновлении: "+f.Path);
            if(f.ReplaceHashes!=null&&(f.Policy!="seed"||f.ReplaceHashes.Length>32||f.ReplaceHashes.Any(h=>!Digest(h))))throw new IOException("Недопустимое правило переноса настройки.");
            // Checked sum of chunk sizes must equal Size, e.g. chunks of 4194304 and 10 bytes need
            // Size 4194314; an empty list fits only a zero-size file.
            long bytes=0; foreach(string h in f.Chunks){DistributionChunk c;if(!chunks.TryGetValue(h,out c))throw new IOException("Часть файла отсутствует в каталоге.");bytes=checked(bytes+c.Size);} if(bytes!=f.Size)throw new IOException("Размер файла не совпадает с каталогом: "+f.Path);
            total=checked(total+bytes);if(total>2199023255552L)throw new IOException("Недопустимый размер сборки.");
        }
        // Each prefix ending before a slash is looked up, so "a/b" beside "a/b/c" throws.
        foreach(string path in paths) { int slash=path.LastIndexOf('/'); while(slash>0) { if(paths.Contains(path.Substring(0,slash)))throw new IOException("Файл совпадает с именем папки: "+path); slash=path.LastIndexOf('/',slash-1); } }
        // Retired entries reuse the SafePath and Private checks, may not be Mutable, need at least
        // one valid digest, and join paths so they cannot repeat a file or each other.
        if(r.Retired!=null) foreach(DistributionRetired x in r.Retired) {
            SafePath(root,x.Path,true,filePaths);
            if(x.Path.Length>220||Private(x.Path)||Mutable(x.Path)||x.Hashes==null||x.Hashes.Length==0||x.Hashes.Any(h=>!Digest(h))||!paths.Add(x.Path))throw new IOException("Недопустимый список устаревших файлов: "+x.Path);
            // ArchiveUnknown is allowed only for root-level winhttp.dll and only when the release
            // includes the game.
            if(x.ArchiveUnknown&&(!r.IncludesGame||!x.Path.Equals("winhttp.dll",StringComparison.OrdinalIgnoreCase)))throw new IOException("Недопустимое правило резервного переноса: "+x.Path);
        }
    }
}
/// <summary>
/// Samples more than 12 seconds older than the newest are dropped, keeping at least one; a counter
/// or clock that goes backwards clears the history.
/// </summary>
internal sealed class DistributionRate {
    struct Sample{public double Time;public long Bytes;}
    readonly Queue<Sample>samples=new Queue<Sample>(); long last=-1; double lastTime,lastChange;
    internal void Reset(){samples.Clear();last=-1;lastTime=lastChange=0;}
    internal void Observe(double now,long bytes){
        if(bytes<0||double.IsNaN(now)||double.IsInfinity(now))return;
        if(last>=0&&(bytes<last||now<lastTime))Reset();
        if(last<0||bytes>last)lastChange=now; last=bytes;lastTime=now;samples.Enqueue(new Sample{Time=now,Bytes=bytes});
        while(samples.Count>1&&now-samples.Peek().Time>12)samples.Dequeue();
    }
    /// <summary>
    /// -1 until samples span 3 seconds, 0 after 6 seconds without growth, else the gain since the
    /// oldest sample over elapsed time, e.g. 0 at t=0 and 30000000 at t=10 gives 3000000 per
    /// second.
    /// </summary>
    internal double BytesPerSecond(double now){
        if(samples.Count<2||now<lastTime)return -1;
        Sample first=samples.Peek(); double seconds=now-first.Time; if(seconds<3)return -1;
        if(now-lastChange>=6)return 0; return Math.Max(0,(last-first.Bytes)/seconds);
    }
    /// <summary>
    /// -1 means unknown; e.g. 9000000 bytes left at 3000000 per second gives 3.
    /// </summary>
    internal double RemainingSeconds(double now,long remaining){double rate=BytesPerSecond(now);return remaining<=0||rate<=0?-1:remaining/rate;}
}
