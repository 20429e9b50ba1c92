/*
 * Checks that a bundled visuals package (one settings file, mesh and texture files, and a JSON
 * description) sits on disk exactly as its description says, then prepares an edited profile mod
 * list and an activation receipt. Inspect drives the work. It loads the bundled description,
 * validates it with Manifest, and skips when a matching receipt exists. When installing, it
 * matches the package against the release catalog. It then lists the folder with Files, hashes
 * each file and records Stamp fingerprints, and builds the mod list with EnableOnce. Check must
 * run afterwards to confirm the recorded listing and stamps still match before anything is
 * written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal static class RfadVisuals
{
    /// <summary>
    /// Prefix and Marker are relative to the install root; Description is the copy of the
    /// description inside the mod folder.
    /// </summary>
    internal const string Mod = "VELRELIX Visuals - RFAD", Prefix = "MO2/mods/" + Mod + "/", Description = Prefix + "visuals.json", Marker = ".rfad-update/visuals-activation.json";
    const string Product = "RFAD-Pelvarix-Visuals";
    /// <summary>
    /// The second argument makes malformed UTF-8 throw DecoderFallbackException, which Text turns
    /// into a readable error; the first stops GetBytes from emitting a BOM.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new UTF8Encoding(false,true);
    static JavaScriptSerializer Json(){ return new JavaScriptSerializer{MaxJsonLength=131072,RecursionLimit=8}; }
    static IOException Invalid(string text){ return new IOException("Графика RFAD: "+text); }
    static string Native(string p){ return FileTransaction.NativePath(p); }
    static string Safe(string root,string p){ return RfadInstall.Safe(root,p); }
    static string Text(byte[] b)
    {
        // GetString keeps a leading U+FEFF, so it is trimmed here; EnableOnce restores the BOM
        // separately.
        try{ return Utf8.GetString(b).TrimStart('\uFEFF'); }
        catch(DecoderFallbackException){ throw Invalid("неверная кодировка списка."); }
    }
    /// <summary>
    /// Accepts exactly 64 lowercase hex digits, the same form Hash produces; null is treated as
    /// empty and fails.
    /// </summary>
    static bool Digest(string s){ return System.Text.RegularExpressions.Regex.IsMatch(s??"", @"\A[0-9a-f]{64}\z"); }
    static byte[] Read(string root,string path,int limit)
    {
        // Returns null for a missing file, and callers treat that as "absent"; the link check runs
        // before the existence check.
        string file=Safe(root,path); CollectionLocations.NoLinks(file); if(!File.Exists(Native(file))) return null;
        // The size is checked before reading so an oversized file is never loaded into memory.
        if(new FileInfo(Native(file)).Length>limit) throw Invalid("слишком большой служебный файл.");
        return File.ReadAllBytes(Native(file));
    }
    static string Hash(byte[] bytes){ using(SHA256 sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-",""). ToLowerInvariant(); }
    static string HashFile(string file){ using(SHA256 sha=SHA256.Create()) using(FileStream stream=File.OpenRead(Native(file))) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-",""). ToLowerInvariant(); }
    /// <summary>
    /// Length, last write time and creation time serve as a cheap fingerprint, compared later to
    /// detect changes without rehashing.
    /// </summary>
    static long[] Stamp(string root,string path)
    {
        string file=Safe(root,path); CollectionLocations.NoLinks(file); var info=new FileInfo(Native(file));
        if(!info.Exists) throw Invalid("не найден файл пакета. Нажми «Проверить файлы».");
        return new[]{info.Length,info.LastWriteTimeUtc.Ticks,info.CreationTimeUtc.Ticks};
    }
    static RfadVisualManifest Manifest(byte[] bytes)
    {
        RfadVisualManifest manifest; try{ manifest=Json().Deserialize<RfadVisualManifest>(Text(bytes)); }
        catch(ArgumentException){ throw Invalid("неверное описание пакета."); }
        catch(InvalidOperationException){ throw Invalid("неверное описание пакета."); }
        // The description must match fixed values exactly, including 82 files and 8
        // case-insensitively distinct anchor names.
        if(manifest==null || manifest.Format!=1 || manifest.Product!=Product || manifest.Mod!=Mod || manifest.Revision!="20261021-r1" || manifest.MinimumSequence!=5 || manifest.Files==null || manifest.Files.Length!=82 || manifest.PriorityAnchors==null || manifest.PriorityAnchors.Length!=8 || manifest.PriorityAnchors.Any(s=>string.IsNullOrWhiteSpace(s) || s.IndexOfAny(Path.GetInvalidFileNameChars())>=0) || manifest.PriorityAnchors.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=8) throw Invalid("неизвестный пакет графики.");
        foreach(var f in manifest.Files)
        {
            // An entry reaches continue only if every field check passes and no path segment is
            // bad; every other case falls through to the throw. For example, "textures/a/b.dds"
            // passes, while "meshes/../x.nif" fails on the ".." segment.
            if(f!=null && f.Path!=null && f.Path.Length<=180 && f.Size>=1 && f.Size<=96*1024*1024 && Digest(f.Sha256) && Digest(f.Blake3) && (f.Path=="meta.ini" || Regex.IsMatch(f.Path,@"\A(?:meshes/.+\.nif|textures/.+\.dds)\z",RegexOptions.CultureInvariant)))
            {
                string[] parts=f.Path.Split('/'); if(!parts.Any(s=>s=="." || s==".." || s.Length==0 || s.IndexOfAny(Path.GetInvalidFileNameChars())>=0 || s.EndsWith(".") || s.EndsWith(" "))) continue;
            }
            throw Invalid("недопустимый файл в описании пакета.");
        }
        // 50 meshes, 31 textures and one meta.ini add up to 82, so each unique path must be one of
        // these three kinds.
        if(manifest.Files.Select(f=>f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=82 || manifest.Files.Count(f=>f.Path.StartsWith("meshes/"))!=50 || manifest.Files.Count(f=>f.Path.StartsWith("textures/"))!=31 || manifest.Files.Count(f=>f.Path=="meta.ini")!=1) throw Invalid("неполное описание пакета.");
        return manifest;
    }
    static bool Installed(string root)
    {
        // A missing record means "not installed" rather than an error.
        byte[] bytes=Read(root,".rfad-update/installed.json",16*1024); if(bytes==null) return false;
        try{ var state=Json().Deserialize<RfadInstallState>(Text(bytes)); return state!=null && state.Format==1 && state.Product=="RFAD" && state.Sequence>=5; }
        catch(ArgumentException){ throw Invalid("неверная запись установленной версии."); }
        catch(InvalidOperationException){ throw Invalid("неверная запись установленной версии."); }
    }
    static string[] Files(string root)
    {
        string modRoot=Safe(root,Prefix.TrimEnd('/')); CollectionLocations.NoLinks(modRoot);
        if(!Directory.Exists(Native(modRoot))) throw Invalid("пакет не установлен полностью. Нажми «Проверить файлы».");
        var files=new List<string>(); var stack=new Stack<string>(); stack.Push(modRoot); int dirs=0;
        while(stack.Count>0)
        {
            // The directory count includes the mod root itself, and more than 200 directories
            // aborts the walk.
            string current=stack.Pop(); CollectionLocations.NoLinks(current); if(++dirs>200) throw Invalid("в папке пакета найдены посторонние каталоги.");
            // The \\?\ prefix is stripped so that child paths share modRoot's form, which the
            // Substring on the next line relies on.
            foreach(string d in Directory.GetDirectories(Native(current))) { string child=d.StartsWith(@"\\?\")?d.Substring(4):d; CollectionLocations.NoLinks(child); stack.Push(child); }
            // Paths are rebuilt relative to the install root with forward slashes. More than 100
            // files aborts, while 83 are expected.
            foreach(string f in Directory.GetFiles(Native(current))) { string file=f.StartsWith(@"\\?\")?f.Substring(4):f; CollectionLocations.NoLinks(file); files.Add(Prefix+file.Substring(modRoot.Length+1).Replace('\\','/')); if(files.Count>100) throw Invalid("в папке пакета найдены посторонние файлы."); }
        }
        // Sorting case-insensitively lets SequenceEqual against ExpectedFiles act as an order-free
        // set comparison.
        return files.OrderBy(x=>x,StringComparer.OrdinalIgnoreCase).ToArray();
    }
    internal static byte[] EnableOnce(byte[] before,string[] anchors)
    {
        // Finds whole lines naming this mod, with an optional +/- prefix, case-insensitively on
        // any line.
        string text=Text(before); var matches=Regex.Matches(text,@"(?im)^[ \t]*[+-]?"+Regex.Escape(Mod)+@"[ \t]*\r?(?:\n|\z)");
        if(matches.Count>1) throw Invalid("повторяется запись мода в профиле. Удали дубликат в Mod Organizer.");
        // An existing +/- entry is left untouched, so an enabled or disabled state is kept as is;
        // a bare name without a prefix is rejected.
        if(matches.Count==1){ string v=matches[0].Value.Trim(); if(v.Equals("+"+Mod,StringComparison.OrdinalIgnoreCase)||v.Equals("-"+Mod,StringComparison.OrdinalIgnoreCase)) return before; throw Invalid("неверная запись мода в профиле."); }
        var entries=Regex.Matches(text,@"(?m)^[ \t]*[+-]([^\r\n]+)\r?(?:\n|\z)");
        // Picks the first list entry, in file order, whose name is any anchor. The new line is
        // inserted directly above it; for example, "+A\n-B\n" with anchor B becomes
        // "+A\n+Mod\n-B\n".
        Match anchor=entries.Cast<Match>().FirstOrDefault(r=>anchors.Contains(r.Groups[1].Value.Trim(),StringComparer.OrdinalIgnoreCase));
        if(anchor==null) throw Invalid("не найдена позиция графики в профиле. Нажми «Проверить файлы».");
        // If the text contains any CRLF, the inserted line uses CRLF.
        string nl=text.Contains("\r\n")?"\r\n":"\n"; string next=text.Insert(anchor.Index,"+"+Mod+nl);
        // Prepends the three BOM bytes only when the original bytes began with them.
        return new[]{(byte)239,(byte)187,(byte)191}.Take(before.Length>=3 && before[0]==239 && before[1]==187 && before[2]==191?3:0).Concat(Utf8.GetBytes(next)).ToArray();
    }
    internal static RfadVisualPlan Inspect(string root,byte[] modlist,bool installing,RfadRelease release,Func<string,byte[]> assets)
    {
        // A null result means there is nothing to do: the release is too old when installing, or
        // no qualifying install exists otherwise.
        if(installing) { if(release==null || release.Sequence<5) return null; } else if(!Installed(root)) return null;
        byte[] manifestBytes=assets("RfadVisuals.json"); var manifest=Manifest(manifestBytes); string manifestHash=Hash(manifestBytes);
        // A receipt is honoured only outside installation. If its JSON fails to parse, it is
        // ignored and the full check proceeds.
        byte[] old=Read(root,Marker,16*1024); if(!installing && old!=null)
        {
            try{ var receipt=Json().Deserialize<RfadVisualReceipt>(Text(old)); if(receipt!=null && receipt.Format==1 && receipt.Product==Product && receipt.ManifestHash==manifestHash && receipt.Profile=="RFAD - Pelvarix pack") return null; }
            catch(ArgumentException){} catch(InvalidOperationException){}
        }
        if(installing)
        {
            if(release.Product!="RFAD" || release.BuildId!="rfad-se-by-immersive-chicken-n-2" || release.Files==null) throw Invalid("не подтверждён каталог сборки.");
            // 83 is the 82 described files plus the description itself.
            RfadFile[] catalog=release.Files.Where(f=>f.Path.StartsWith(Prefix,StringComparison.OrdinalIgnoreCase)).ToArray(); if(catalog.Length!=83) throw Invalid("в каталоге отсутствует полный пакет графики.");
            foreach(RfadVisualAsset f in manifest.Files)
            {
                // The catalog is compared by Blake3 digest, while the files on disk are compared
                // by Sha256 below.
                RfadFile r=catalog.SingleOrDefault(x=>x.Path==Prefix+f.Path); if(r==null || r.Policy!="managed" || r.Size!=f.Size || r.Hash!=f.Blake3) throw Invalid("пакет отличается от проверенного состава.");
            }
            RfadFile desc=catalog.SingleOrDefault(r=>r.Path==Description); if(desc==null || desc.Policy!="managed" || desc.Size!=manifestBytes.LongLength || desc.Hash!=RfadCodec.Hash(manifestBytes)) throw Invalid("не подтверждено описание графики.");
        }
        var plan=new RfadVisualPlan{BeforeMarker=old,ExpectedFiles=manifest.Files.Select(f=>Prefix+f.Path).Concat(new[]{Description}).OrderBy(x=>x,StringComparer.OrdinalIgnoreCase).ToArray()};
        string[] current=Files(root); if(!current.SequenceEqual(plan.ExpectedFiles,StringComparer.OrdinalIgnoreCase)) throw Invalid("в папке «"+Mod+"» есть лишние или отсутствующие файлы. Сохрани свои изменения отдельно и проверь файлы сборки.");
        foreach(RfadVisualAsset f in manifest.Files)
        {
            // A size mismatch throws before hashing. The stamp is retaken after hashing, so a file
            // that changed while it was read is rejected.
            string p=Prefix+f.Path; long[] stamp=Stamp(root,p); if(stamp[0]!=f.Size || HashFile(Safe(root,p))!=f.Sha256 || !stamp.SequenceEqual(Stamp(root,p))) throw Invalid("изменён или не докачан "+f.Path+". Нажми «Проверить файлы».");
            plan.Stamps[p]=stamp;
        }
        // The description copy on disk must be byte-identical to the bundled asset and unchanged
        // while it was read.
        long[] descStamp=Stamp(root,Description); byte[] descBytes=Read(root,Description,128*1024); if(descBytes==null || !manifestBytes.SequenceEqual(descBytes) || !descStamp.SequenceEqual(Stamp(root,Description))) throw Invalid("описание графики отличается от проверенного. Нажми «Проверить файлы».");
        plan.Stamps[Description]=descStamp; plan.Modlist=EnableOnce(modlist,manifest.PriorityAnchors);
        // On a later non-installing run, a receipt with this manifest hash makes Inspect return
        // null.
        plan.Marker=Utf8.GetBytes(Json().Serialize(new RfadVisualReceipt{Format=1,Product=Product,ManifestHash=manifestHash,Profile="RFAD - Pelvarix pack"}));
        return plan;
    }
    internal static void Check(string root,RfadVisualPlan plan)
    {
        if(plan==null) return;
        // Rechecks the listing and every recorded stamp against disk; file contents are not
        // rehashed.
        if(!Files(root).SequenceEqual(plan.ExpectedFiles,StringComparer.OrdinalIgnoreCase) || plan.Stamps.Any(p=>!p.Value.SequenceEqual(Stamp(root,p.Key)))) throw Invalid("файлы пакета изменились во время подготовки. Повтори после закрытия других программ.");
    }
}
