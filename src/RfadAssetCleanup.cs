/*
 * Removes outdated texture and mesh files from mod folders once other mods are shown to override
 * them, and keeps a compressed backup of each one. An embedded JSON policy lists the candidate
 * files, their hashes and the replacements allowed for them. Policy validates that list and
 * Profiles takes a snapshot of every profile's mod list. ApplyAt then walks the list and deletes a
 * file only when the release does not ship it, its content matches, and in every profile that
 * enables its mod the winning copy is a listed replacement with a matching hash. The profile
 * snapshots are compared again between steps, and a receipt records each file as prepared and then
 * retired.
 */
using System; using System.Collections.Generic; using System.Collections.ObjectModel; using System.Globalization; using System.IO; using System.IO.Compression; using System.Linq; using System.Security.Cryptography; using System.Text; using System.Text.RegularExpressions; using System.Web.Script.Serialization;
internal static class RfadAssetCleanup{
/// <summary>
/// Relative folder under the root that holds the backups, the receipts and the last-run report.
/// </summary>
const string State=".rfad-update/graphics-retired/";
/// <summary>
/// UTF-8 without a byte order mark that throws on invalid bytes; ApplyAt treats a
/// DecoderFallbackException from reading profiles as a reason to skip the cleanup.
/// </summary>
static readonly UTF8Encoding Utf8=new UTF8Encoding(false,true);
static JavaScriptSerializer Json(){return new JavaScriptSerializer{MaxJsonLength=16*1024*1024,RecursionLimit=16};}
/// <summary>
/// Adds the extended-length prefix \\?\ to paths of 240 or more characters that lack it, so a
/// 250-character path gains the prefix and a 100-character path is returned unchanged.
/// </summary>
static string Native(string p){return !p.StartsWith("\\\\?\\",StringComparison.Ordinal)&&p.Length>=240?"\\\\?\\"+p:p;}
static string Safe(string root,string rel){return RfadInstall.Safe(root,rel);}
/// <summary>
/// Produces 64 lowercase hex characters, the same form that Digest accepts and the policy stores.
/// </summary>
static string Hash(byte[] b){using(SHA256 a=SHA256.Create())return BitConverter.ToString(a.ComputeHash(b)).Replace("-","").ToLowerInvariant();}
static string StreamHash(Stream s){using(SHA256 a=SHA256.Create())return BitConverter.ToString(a.ComputeHash(s)).Replace("-","").ToLowerInvariant();}
static bool Digest(string s){return Regex.IsMatch(s??"","\\A[0-9a-f]{64}\\z");}
/// <summary>
/// Needs at least five segments under MO2/mods, so "MO2/mods/A/textures/x.dds" gives "A"; other
/// paths give null, which matches no allowed mod.
/// </summary>
static string Mod(string path){var a=path.Split('/');return a.Length<5||a[0]!="MO2"||a[1]!="mods"?null:a[2];}
static bool AssetPath(string p){return p!=null&&Regex.IsMatch(p,"\\AMO2/mods/[^/]+/(?:textures/.+\\.dds|meshes/.+\\.nif)\\z",RegexOptions.IgnoreCase);}
static byte[] Embedded(string name){using(Stream s=Assets.Open(name))using(var m=new MemoryStream()){s.CopyTo(m);return m.ToArray();}}
static RfadCleanupPolicy Policy(byte[] bytes,string root){ var a=Json().Deserialize<RfadCleanupPolicy>(Utf8.GetString(bytes));
// Rejects the policy unless its format, product, revision, sequence floor and list bounds are all
// present and in range; a policy with no protected mods is refused.
if(a==null||a.Format!=1||a.Product!="RFAD-Pelvarix-AssetCleanup"||String.IsNullOrWhiteSpace(a.Revision)||a.MinimumSequence<6||a.Files==null||a.Files.Length>10000||a.AllowedMods==null||a.ProtectedMods==null||a.ProtectedMods.Length==0)throw new IOException("Неизвестное описание очистки графики RFAD.");
// Allowed mods must be unique and must not overlap the protected mods, and file paths must be
// unique ignoring case.
if(a.AllowedMods.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=a.AllowedMods.Length||a.AllowedMods.Intersect(a.ProtectedMods,StringComparer.OrdinalIgnoreCase).Any()||a.Files.Select(f=>f==null?null:f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=a.Files.Length)throw new IOException("Некорректные границы очистки RFAD.");
// Each file must be a .dds file under textures or a .nif file under meshes in an allowed mod, with
// both digests well formed, a size from 1 byte to 1 GiB, and 1 to 128 winners.
foreach(RfadCleanupFile f in a.Files){ if(f==null||!AssetPath(f.Path)||!a.AllowedMods.Contains(Mod(f.Path),StringComparer.OrdinalIgnoreCase)||a.ProtectedMods.Contains(Mod(f.Path),StringComparer.OrdinalIgnoreCase)||!Digest(f.Sha256)||!Digest(f.Blake3)||f.Size<1||f.Size>1073741824||f.Winners==null||f.Winners.Length==0||f.Winners.Length>128)throw new IOException("Недопустимый файл очистки RFAD.");
// A winner must carry the same path after MO2/mods/<mod>/ but be a different path, so for
// MO2/mods/A/textures/x.dds a valid winner is MO2/mods/B/textures/x.dds; the results of Safe are
// discarded here.
Safe(root,f.Path);string rel=String.Join("/",f.Path.Split('/').Skip(3));foreach(RfadCleanupWinner w in f.Winners){ if(w==null||!AssetPath(w.Path)||!Digest(w.Sha256)||w.Size<1||w.Size>1073741824||w.Path.Equals(f.Path,StringComparison.OrdinalIgnoreCase)||!String.Join("/",w.Path.Split('/').Skip(3)).Equals(rel,StringComparison.OrdinalIgnoreCase))throw new IOException("Некорректная замена устаревшего ресурса RFAD.");Safe(root,w.Path);}}
return a;}
static string[] ProfilePaths(string root){ string dir=Safe(root,"MO2/profiles");if(!Directory.Exists(Native(dir)))throw new IOException("Нет профилей RFAD.");
// A modlist larger than 2 MiB, or a 129th profile, aborts the run instead of checking only some of
// the profiles.
var paths=new List<string>();foreach(string item in Directory.GetDirectories(Native(dir))){ string name=Path.GetFileName(item),rel="MO2/profiles/"+name+"/modlist.txt",full=Safe(root,rel);if(File.Exists(Native(full))){ if(new FileInfo(Native(full)).Length>2097152||paths.Count>=128)throw new IOException("Не удалось проверить все профили перед очисткой.");paths.Add(rel);}}
// The sorted order lets CheckProfiles compare the profile lists as sequences.
if(paths.Count==0)throw new IOException("Нет проверяемых профилей RFAD.");return paths.OrderBy(s=>s,StringComparer.OrdinalIgnoreCase).ToArray();}
/// <summary>
/// Snapshot of one profile: its raw bytes for later comparison, and the names of its enabled mods
/// in file order.
/// </summary>
sealed class Profile{public string Path;public byte[] Bytes;public string[] Mods;}
static Profile[] Profiles(string root){ var list=new List<Profile>();
foreach(string rel in ProfilePaths(root)){ string profile=rel.Split('/')[2],full=Safe(root,rel);byte[] bytes=File.ReadAllBytes(Native(full));
string text=Utf8.GetString(bytes).TrimStart('\uFEFF');
// Blank lines and lines starting with # or ; are ignored.
string[] lines=text.Split('\n').Select(v=>v.Trim()).Where(v=>v.Length>0&&!v.StartsWith("#")&&!v.StartsWith(";")).ToArray();
string[] dlc={"*DLC: Dawnguard","*DLC: HearthFires","*DLC: Dragonborn"};
// Every remaining line must be an enabled (+) or disabled (-) entry, or one of the three exact DLC
// lines.
if(lines.Length>5000||lines.Any(v=>v.Length<2||(v[0]!='+'&&v[0]!='-'&&!dlc.Contains(v,StringComparer.Ordinal))))throw new IOException("Неизвестный список модов: "+profile);
string[] exceptional=lines.Where(v=>v[0]=='*').ToArray();
if(exceptional.Distinct(StringComparer.Ordinal).Count()!=exceptional.Length)throw new IOException("Повтор DLC в профиле: "+profile);
string[] entries=lines.Where(v=>v[0]=='+'||v[0]=='-').ToArray();
string[] mods=entries.Select(v=>v.Substring(1)).ToArray();
if(mods.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=mods.Length)throw new IOException("Повтор мода в профиле: "+profile);
// A mod name that is not a valid single file name is rejected.
foreach(string m in mods){if(m.IndexOfAny(Path.GetInvalidFileNameChars())>=0||m=="."||m=="..")throw new IOException("Недопустимое имя мода.");Safe(root,"MO2/mods/"+m);}
// Only + entries are kept, in file order, because WinnersSafe takes the first mod in this order
// that holds the file.
list.Add(new Profile{Path=rel,Bytes=bytes,Mods=entries.Where(v=>v[0]=='+').Select(v=>v.Substring(1)).ToArray()});}
return list.ToArray();}
/// <summary>
/// Any change in the set of profiles or in their bytes throws; ApplyAt does not catch this, so the
/// run stops and earlier deletions and backups stay as they are.
/// </summary>
static void CheckProfiles(string root,Profile[] expected){ var now=ProfilePaths(root);if(!now.SequenceEqual(expected.Select(p=>p.Path),StringComparer.OrdinalIgnoreCase)||expected.Any(p=>!File.ReadAllBytes(Native(Safe(root,p.Path))).SequenceEqual(p.Bytes)))throw new IOException("Профили изменились. Очистка остановлена, резервные копии сохранены.");}
/// <summary>
/// Records the timestamps before hashing and compares them again afterward, so a file that was
/// rewritten during the hash counts as not matching.
/// </summary>
static bool Exact(string root,string path,long size,string hash){ string full=Safe(root,path);var fi=new FileInfo(Native(full));if(!fi.Exists||fi.Length!=size)return false;long ticks=fi.LastWriteTimeUtc.Ticks,created=fi.CreationTimeUtc.Ticks;using(FileStream s=new FileStream(Native(full),FileMode.Open,FileAccess.Read,FileShare.Read))if(StreamHash(s)!=hash)return false;fi.Refresh();return fi.Exists&&fi.Length==size&&fi.LastWriteTimeUtc.Ticks==ticks&&fi.CreationTimeUtc.Ticks==created;}
static bool WinnersSafe(string root,RfadCleanupFile file,Profile[] profiles){
string mod=Mod(file.Path),rel=String.Join("/",file.Path.Split('/').Skip(3));bool anyUsers=false;var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
// Looks in the overwrite folder first, then in each enabled mod in list order; the first existing
// copy is the winner.
foreach(Profile p in profiles){ if(!p.Mods.Contains(mod,StringComparer.OrdinalIgnoreCase))continue;anyUsers=true;string winner=null;foreach(string prefix in new[]{"MO2/overwrite/"}.Concat(p.Mods.Select(n=>"MO2/mods/"+n+"/"))){string candidate=prefix+rel;if(File.Exists(Native(Safe(root,candidate)))){winner=candidate;break;}}
// The winner must not be the retired file itself and must be a listed replacement; each distinct
// winner is hashed only the first time it is seen.
if(winner==null||winner.Equals(file.Path,StringComparison.OrdinalIgnoreCase))return false;var w=file.Winners.FirstOrDefault(x=>x.Path.Equals(winner,StringComparison.OrdinalIgnoreCase));if(w==null||(seen.Add(winner)&&!Exact(root,winner,w.Size,w.Sha256)))return false;}
// Returns false when no profile enables the mod, so files that no profile uses are kept.
return anyUsers;}
/// <summary>
/// Writes and flushes a uniquely named temporary file next to the target, then replaces or moves it
/// into place; the finally block removes any leftover temporary file.
/// </summary>
static void Atomic(string root,string relative,byte[] bytes){string full=Safe(root,relative),dir=Path.GetDirectoryName(full);Directory.CreateDirectory(Native(dir));CollectionLocations.NoLinks(dir);string temp=full+".tmp-"+Guid.NewGuid().ToString("N");try{using(FileStream s=new FileStream(Native(temp),FileMode.CreateNew,FileAccess.Write,FileShare.None)){s.Write(bytes,0,bytes.Length);s.Flush(true);}CollectionLocations.NoLinks(full);if(File.Exists(Native(full)))File.Replace(Native(temp),Native(full),null,true);else File.Move(Native(temp),Native(full));}finally{if(File.Exists(Native(temp)))File.Delete(Native(temp));}}
static void Write(string root,string rel,object value){Atomic(root,rel,Utf8.GetBytes(Json().Serialize(value)));}
static FileStream OpenVerifiedArchive(string root,string relative,RfadCleanupFile f){
string archive=Safe(root,relative);
var opened=new FileStream(Native(archive),FileMode.Open,FileAccess.Read,FileShare.Read);
try{
 // leaveOpen is true so the returned stream remains usable after the zip reader is disposed.
 using(ZipArchive z=new ZipArchive(opened,ZipArchiveMode.Read,true)){
  // A valid backup holds exactly one entry, named "payload", whose length equals the policy size.
  if(z.Entries.Count!=1||z.Entries[0].FullName!="payload"||z.Entries[0].Length!=f.Size)throw new IOException("Повреждена резервная копия графики; оригинал сохранён.");
  using(Stream e=z.Entries[0].Open())if(StreamHash(e)!=f.Sha256)throw new IOException("Резервная копия графики не прошла проверку; оригинал сохранён.");
 }
 // Returned still open with FileShare.Read, which blocks writers while the caller holds it; the
 // caller must dispose it.
 return opened;
}catch(InvalidDataException){opened.Dispose();throw new IOException("Повреждён архив резервной копии графики; оригинал сохранён.");}
catch{opened.Dispose();throw;}
}
static void VerifyArchive(string root,string relative,RfadCleanupFile f){
 using(OpenVerifiedArchive(root,relative,f)){}
}
/// <summary>
/// Backups are named by content hash, so identical files share one archive, and an existing archive
/// is verified before it is reused.
/// </summary>
static string Backup(string root,RfadCleanupFile f){string rel=State+"backups/"+f.Sha256+".zip",full=Safe(root,rel);if(File.Exists(Native(full))){VerifyArchive(root,rel,f);return rel;}
string dir=Path.GetDirectoryName(full);Directory.CreateDirectory(Native(dir));CollectionLocations.NoLinks(dir);string temp=rel+".tmp-"+Guid.NewGuid().ToString("N"),tfull=Safe(root,temp);
// Builds the zip under a temporary name, flushes it and verifies it, then moves it to its final
// name.
try{using(FileStream z=new FileStream(Native(tfull),FileMode.CreateNew,FileAccess.Write,FileShare.None)){using(ZipArchive a=new ZipArchive(z,ZipArchiveMode.Create,true))using(Stream e=a.CreateEntry("payload",CompressionLevel.Fastest).Open())using(FileStream src=new FileStream(Native(Safe(root,f.Path)),FileMode.Open,FileAccess.Read,FileShare.Read))src.CopyTo(e);z.Flush(true);}VerifyArchive(root,temp,f);CollectionLocations.NoLinks(full);File.Move(Native(tfull),Native(full));}finally{if(File.Exists(Native(tfull)))File.Delete(Native(tfull));}return rel;}
/// <summary>
/// The production entry point reads policy assets from embedded resources and passes no checkpoint
/// callback.
/// </summary>
public static RfadCleanupReport ApplyDuringInstall(string root,RfadRelease release,Action idle,Action<int,int> progress=null){return ApplyAt(root,release,idle,Embedded,null,progress);}
internal static RfadCleanupReport ApplyAt(string root,RfadRelease release,Action idle,Func<string,byte[]> assets,Action<string> checkpoint,Action<int,int> progress=null){root=CollectionLocations.ValidateRoot(root);if(idle!=null)idle();
var report=new RfadCleanupReport{BackupDirectory=State+"backups"};
RfadCleanupPolicy policy=Policy(assets("RfadCleanup.json"),root);
// Any other release, or one below the policy's minimum sequence, gets a notice and no changes.
if(release==null||release.Product!="RFAD"||release.BuildId!="rfad-se-by-immersive-chicken-n-2"||release.Sequence<policy.MinimumSequence||release.Files==null){report.Notice="Этот каталог не требует очистки.";return report;}
// Files that the release itself ships are never removed.
var shipped=new HashSet<string>(release.Files.Select(f=>f.Path),StringComparer.OrdinalIgnoreCase);
int processed=0,total=policy.Files.Length;
if(progress!=null)progress(0,total);
Action complete=delegate(){processed++;if(progress!=null)progress(processed,total);};
// Only IO, access and decoding failures turn into a skip notice, and progress then jumps to
// complete; any other exception propagates.
Profile[] profiles;try{profiles=Profiles(root);}catch(Exception e){if(!(e is IOException||e is UnauthorizedAccessException||e is DecoderFallbackException))throw;report.Notice="Очистка пропущена: "+e.Message;
if(progress!=null)progress(total,total);return report;}
foreach(RfadCleanupFile file in policy.Files){ if(idle!=null)idle();string path=Safe(root,file.Path);
// Both shortcuts still count toward progress.
if(shipped.Contains(file.Path)){report.Preserved++;complete();continue;} if(!File.Exists(Native(path))){report.AlreadyAbsent++;complete();continue;}
CheckProfiles(root,profiles);
if(!Exact(root,file.Path,file.Size,file.Sha256)||!WinnersSafe(root,file,profiles)){report.Preserved++;complete();continue;}
if(idle!=null)idle();
// The receipt is named by the hash of the lowercased path, so paths that differ only in case share
// one receipt.
string backup=Backup(root,file);string receipt=State+"receipts/"+Hash(Utf8.GetBytes(file.Path.ToLowerInvariant()))+".json";
var r=new RfadCleanupReceipt{Path=file.Path,Sha256=file.Sha256,Size=file.Size,Backup=backup,Stage="prepared"};Write(root,receipt,r);
if(checkpoint!=null)checkpoint("backed-up:"+file.Path);
if(idle!=null)idle();
CheckProfiles(root,profiles);
// Holds the verified backup open during the final checks and the delete; a file that is preserved
// here leaves its receipt at "prepared".
using(FileStream verified=OpenVerifiedArchive(root,backup,file)){if(!Exact(root,file.Path,file.Size,file.Sha256)||!WinnersSafe(root,file,profiles)){report.Preserved++;complete();continue;}
if(idle!=null)idle();
CheckProfiles(root,profiles);
CollectionLocations.NoLinks(path);File.Delete(Native(path));report.Removed++;report.RemovedActiveBytes+=file.Size;}
if(checkpoint!=null)checkpoint("retired:"+file.Path);r.Stage="retired";Write(root,receipt,r);complete();}
// The report is saved only when every file has been processed without a thrown error.
report.Notice="Убраны только проверенные перекрытые ресурсы. Сжатые резервные копии сохранены.";Write(root,State+"last-run.json",report);return report;}
}
