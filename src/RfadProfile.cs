/*
 * Creates the Pelvarix MO2 profile inside an RFAD folder by staging a copy beside the final
 * folder, re-hashing and validating it, then renaming it into place. Ensure copies an existing
 * profile under the install lock. The adoption path captures the active profile's files, and the
 * global INIs and saves when the profile does not keep its own. It then re-checks every hash,
 * writes release-verified mod lists and forces LocalSaves and LocalSettings on. PrepareFreshResume
 * snapshots the profiles tree against the release's seed entries, and CheckFreshResume later
 * rebuilds that snapshot and compares the two.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Threading;
static internal class RfadProfile
{
public const string Name="RFAD - Pelvarix pack";
/// <summary>
/// Preferred source for the copy in EnsureCore; PrepareFreshResume matches it case-sensitively
/// against the active profile name.
/// </summary>
const string Original="RFAD Graphics + gameplay mods";
/// <summary>
/// Yields paths such as "MO2/profiles/RFAD Graphics + gameplay mods/modlist.txt"; CompleteAdoption
/// requires a verified seed copy of each one.
/// </summary>
static internal readonly string[] AdoptionTemplatePaths=new[]{"modlist.txt","plugins.txt","loadorder.txt"}.Select(n=>"MO2/profiles/"+Original+"/"+n).ToArray();
static string Native(string path)
{
return FileTransaction.NativePath(path);
}
/// <summary>
/// Opens install.lock with FileShare.None, so a second opener fails while the action runs; the lock
/// is released when the action returns or throws. idle runs before and again after the lock is
/// taken.
/// </summary>
static internal T WithIdleLock<T>(string root,Action idle,Func<T> action)
{
root=CollectionLocations.ValidateRoot(root);
if(idle!=null)idle();
string stateDirectory=RfadInstall.Safe(root,".rfad-update");
Directory.CreateDirectory(stateDirectory);CollectionLocations.NoLinks(stateDirectory);
using(var gate=new FileStream(RfadInstall.Safe(root,".rfad-update/install.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
{
// While pending.json exists no profile work runs under this lock; EnsureDuringInstall is the path
// that skips this check.
if(File.Exists(RfadInstall.Safe(root,".rfad-update/pending.json")))throw new IOException("Сначала заверши установку RFAD.");
if(idle!=null)idle();
return action();
}
}
public static string Ensure(string root)
{
CollectionLocations.EnsureSeparate("rfad",root);
return EnsureAt(root,RfadLaunch.EnsureIdle);
}
static internal string EnsureAt(string root,Action idle)
{
return WithIdleLock(root,idle,()=>EnsureCore(root,idle));
}
/// <summary>
/// Unlike EnsureAt, this takes no lock, does not check pending.json and does not call ValidateRoot.
/// </summary>
static internal string EnsureDuringInstall(string root,Action idle)
{
CollectionLocations.EnsureSeparate("rfad",root);
if(idle!=null)idle();
return EnsureCore(root,idle);
}
/// <summary>
/// Returns null whenever resuming cannot be proven: the target profile exists, there is no proof,
/// the active profile is not Original, a seed entry is missing, or the profiles tree holds anything
/// the release did not seed.
/// </summary>
static internal RfadFreshProfileResume PrepareFreshResume(string root,RfadRelease release)
{
root=CollectionLocations.ValidateRoot(root);CollectionLocations.EnsureSeparate("rfad",root);
string profile=RfadInstall.Safe(root,"MO2/profiles/"+Name),target=Native(profile);
if(Directory.Exists(target)||File.Exists(target))return null;
string proof=RfadInstall.FreshResumeProof(root,release);if(proof==null)return null;
var plan=RfadLaunch.InspectProfileForAdoption(root);RequireStandardLayout(plan);
if(!plan.Profile.Equals(Original,StringComparison.Ordinal))return null;
var policies=release.Files.Where(f=>f.Path.StartsWith("MO2/profiles/",StringComparison.OrdinalIgnoreCase)&&f.Policy=="seed").ToDictionary(f=>f.Path,f=>f,StringComparer.OrdinalIgnoreCase);
foreach(var required in new[]{"settings.ini","modlist.txt","plugins.txt"})if(!policies.ContainsKey("MO2/profiles/"+Original+"/"+required))return null;
var parents=new HashSet<string>(new[]{"MO2/profiles"},StringComparer.OrdinalIgnoreCase);
// Collects every ancestor folder of each seeded file. For "MO2/profiles/X/sub/a.txt" it adds
// ".../X/sub" and ".../X", then stops at "MO2/profiles" (12 characters, under the 13 of the
// prefix).
foreach(var policy in policies.Keys)
{
string p=policy;
while((p=p.Substring(0,p.LastIndexOf('/'))).Length>="MO2/profiles/".Length)parents.Add(p);
}
var result=new RfadFreshProfileResume{Root=root,Release=release,Proof=proof};
result.Files.Add("MO2/ModOrganizer.ini",RfadCodec.HashFile(Native(plan.ConfigPath),CancellationToken.None));
string profilesPath=RfadInstall.Safe(root,"MO2/profiles"),native=Native(profilesPath);
if(File.Exists(native))return null;
var stack=new Stack<string>();if(Directory.Exists(native))stack.Push(profilesPath);
// limit is a 64 MiB budget shared by all files; seen counts folders and files together up to 8192.
long limit=64L*1024*1024;int seen=0;
while(stack.Count>0)
{
string current=stack.Pop();
CollectionLocations.NoLinks(current);
string relative=current.Substring(root.Length+1).Replace('\\','/');
// A folder that is not an ancestor of a seeded file, such as an extra user profile, makes the tree
// unresumable.
if(++seen>8192||!parents.Contains(relative))return null;
result.Directories.Add(relative);
foreach(var child in Directory.EnumerateDirectories(Native(current)))
{
// Children can come back with the \\?\ prefix; stripping it keeps the Substring(root.Length+1)
// arithmetic aligned with root.
string actual=child.StartsWith(@"\\?\",StringComparison.Ordinal)?child.Substring(4):child;
if(stack.Count>=8192)return null;
CollectionLocations.NoLinks(actual);
stack.Push(actual);
}
foreach(var item in Directory.EnumerateFiles(Native(current)))
{
string actual=item.StartsWith(@"\\?\",StringComparison.Ordinal)?item.Substring(4):item;
CollectionLocations.NoLinks(actual);
string rel=actual.Substring(root.Length+1).Replace('\\','/');
// Rejects private catalog paths, saves, unseeded files, files over 8 MiB, an overrun of the total
// budget, and a size mismatch, all before any hashing work.
if(++seen>8192||RfadCatalog.Private(rel)||rel.IndexOf("/saves/",StringComparison.OrdinalIgnoreCase)>=0||rel.EndsWith(".ess",StringComparison.OrdinalIgnoreCase)||rel.EndsWith(".skse",StringComparison.OrdinalIgnoreCase)||!policies.TryGetValue(rel,out RfadFile policy)||policy.Size>8388608||(limit-=policy.Size)<0||new FileInfo(Native(actual)).Length!=policy.Size)return null;
string hash=RfadCodec.HashFile(Native(actual),CancellationToken.None);
// Each file must be byte-identical to its seeded release copy.
if(hash!=policy.Hash)return null;
result.Files.Add(rel,hash);
}
}
return result;
}
/// <summary>
/// With defaultsInstalled, the proof, file count and folder set are not compared, but every
/// recorded file must still be present with the same hash.
/// </summary>
static internal void CheckFreshResume(RfadFreshProfileResume plan,bool defaultsInstalled=false)
{
if(plan==null)throw new ArgumentNullException("plan");
var current=PrepareFreshResume(plan.Root,plan.Release);
if(current==null||(!defaultsInstalled&&(
current.Proof!=plan.Proof||current.Files.Count!=plan.Files.Count||
!current.Directories.SetEquals(plan.Directories))||plan.Files.Any(p=>!current.Files.ContainsKey(p.Key)||current.Files[p.Key]!=p.Value)))
throw new IOException("Файлы начатой установки RFAD изменились. Профили и сохранения оставлены без изменений; повтори проверку.");
}
/// <summary>
/// If the target already exists it is only validated. Otherwise every source file is hashed, copied
/// without overwrite, and compared against both the copy and a second read of the source. After
/// idle, all sources are hashed again before the rename.
/// </summary>
static string EnsureCore(string root,Action idle)
{
var launch=RfadLaunch.Inspect(root);RequireStandardLayout(launch);
string parent=Path.GetDirectoryName(launch.ProfileDirectory),main=Path.Combine(parent,Name);
CollectionLocations.NoLinks(main);
if(Directory.Exists(main)){Validate(main);return main;}
// Falls back to the launch's active profile when Original is absent.
string source=Path.Combine(parent,Original);if(!Directory.Exists(source))source=launch.ProfileDirectory;Validate(source);
string staging=Path.Combine(parent,".pelvarix-profile-"+Guid.NewGuid().ToString("N"));
// Both paths must lie inside the profiles parent before anything is created.
if(!staging.StartsWith(parent+@"\",StringComparison.OrdinalIgnoreCase)||!main.StartsWith(parent+@"\",StringComparison.OrdinalIgnoreCase))throw new IOException("Неверный путь профиля RFAD.");
Directory.CreateDirectory(staging);
var stack=new Stack<string>();stack.Push(source);
var hashes=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
while(stack.Count>0)
{string current=stack.Pop();CollectionLocations.NoLinks(current);string rel=current.Substring(source.Length).TrimStart('\\');string target=Path.Combine(staging,rel);Directory.CreateDirectory(target);foreach(var d in Directory.GetDirectories(current)){CollectionLocations.NoLinks(d);stack.Push(d);}foreach(var f in Directory.GetFiles(current)){CollectionLocations.NoLinks(f);string file=f.Substring(source.Length+1);string targetFile=Path.Combine(staging,file);string h=Hash(f);File.Copy(f,targetFile,false);if(h!=Hash(targetFile)||h!=Hash(f))throw new IOException("Профиль RFAD изменился во время копирования. Исходные файлы сохранены.");hashes.Add(f,h);}}
if(idle!=null)idle();
// This pass catches source changes made between copying and now, for example by a running game.
foreach(var item in hashes)if(item.Value!=Hash(item.Key))throw new IOException("Профиль RFAD изменился. Повтори подготовку после закрытия игры.");
Validate(staging);CollectionLocations.NoLinks(parent);CollectionLocations.NoLinks(main);CollectionLocations.NoLinks(staging);
// The profile only appears under its final name once fully copied and validated, so a failed run
// leaves at most a hidden .pelvarix-profile-* folder behind.
Directory.Move(staging,main);
return main;
}
static internal RfadProfileAdoption PrepareAdoption(string root)
{
string global=Environment.GetFolderPath(Environment.SpecialFolder.Personal);
// The global folder is Documents\My Games\Skyrim Special Edition.
return PrepareAdoptionAt(root,Path.Combine(global,"My Games","Skyrim Special Edition"));
}
static internal RfadProfileAdoption PrepareAdoptionAt(string root,string globalDirectory)
{
root=CollectionLocations.ValidateRoot(root);
CollectionLocations.EnsureSeparate("rfad",root);
string config=Path.Combine(root,"MO2","ModOrganizer.ini");
string main=Path.Combine(root,"MO2","profiles",Name);
CollectionLocations.NoLinks(config);CollectionLocations.NoLinks(main);
// Null means there is nothing to adopt: the target already exists, or MO2 has no config.
if(Directory.Exists(main))return null;
if(!File.Exists(config))return null;
var plan=RfadLaunch.InspectProfileForAdoption(root);
RequireStandardLayout(plan);
string source=plan.ProfileDirectory;CollectionLocations.NoLinks(source);
if(!Directory.Exists(Native(source))) throw new IOException("Не найдена папка выбранного профиля RFAD: "+plan.Profile+".");
string settings=Path.Combine(source,"settings.ini");CollectionLocations.NoLinks(settings);
// A missing settings.ini reads as "[General]\n", so both Local flags come out false.
string text=File.Exists(Native(settings))?File.ReadAllText(Native(settings)):"[General]\n";
// For Original during an unfinished install, both keys must be written explicitly as true or
// false.
if(plan.Profile.Equals(Original,StringComparison.OrdinalIgnoreCase)&&File.Exists(Native(RfadInstall.Safe(root,@".rfad-update/pending.json")))&&!File.Exists(Native(RfadInstall.Safe(root,@".rfad-update/installed.json"))))
{if(new[]{"LocalSaves","LocalSettings"}.Any(key=>!Regex.IsMatch(text,@"(?im)^\s*"+key+@"\s*=\s*(true|false)\s*$")))throw new IOException("Не удалось подтвердить незавершённый профиль RFAD. Настройки и сохранения оставлены без изменений; сохрани отчёт в разделе «Обслуживание».");}
var adoption=new RfadProfileAdoption{Root=root,SourceDirectory=source,TargetDirectory=main,ConfigPath=config,ConfigHash=Hash(config),
LocalSaves=Local(text,"LocalSaves"),LocalSettings=Local(text,"LocalSettings"),GlobalDirectory=Path.GetFullPath(globalDirectory)};
Capture(adoption,source,"");
// When settings are global, the profile's three INIs are replaced by the global ones, keyed by the
// same names; those absent globally are simply dropped.
if(!adoption.LocalSettings)foreach(string n in new[]{"Skyrim.ini","SkyrimPrefs.ini","SkyrimCustom.ini"}){adoption.Files.Remove(n);adoption.Hashes.Remove(n);string file=Path.Combine(adoption.GlobalDirectory,n);CollectionLocations.NoLinks(file);if(File.Exists(Native(file)))CaptureFile(adoption,n,file);}
// When saves are global, the profile's saves/ entries are replaced by the global Saves folder
// under the "saves/" prefix.
if(!adoption.LocalSaves){foreach(string n in adoption.Files.Keys.Where(n=>n.StartsWith("saves/",StringComparison.OrdinalIgnoreCase)).ToArray()){adoption.Files.Remove(n);adoption.Hashes.Remove(n);}string directory=Path.Combine(adoption.GlobalDirectory,"Saves");CollectionLocations.NoLinks(directory);if(Directory.Exists(Native(directory)))Capture(adoption,directory,"saves/");}
return adoption;
}
/// <summary>
/// A missing key gives false and a repeated key throws; the value match ignores case, so
/// "LocalSaves = TRUE" gives true.
/// </summary>
static bool Local(string text,string key)
{
var matches=Regex.Matches(text,@"(?im)^\s*"+key+@"\s*=\s*(true|false)\s*$");
if(matches.Count>1)throw new IOException("Повторяется настройка профиля RFAD: "+key+".");
return matches.Count==1&&matches[0].Groups[1].Value.Equals("true",StringComparison.OrdinalIgnoreCase);
}
/// <summary>
/// Performs a depth-first walk that records files under '/'-separated keys built from the prefix
/// and the path relative to the directory.
/// </summary>
static void Capture(RfadProfileAdoption plan,string directory,string prefix)
{
var stack=new Stack<string>();stack.Push(directory);
while(stack.Count>0)
{
string current=stack.Pop();CollectionLocations.NoLinks(current);
foreach(var child in Directory.GetDirectories(Native(current))){string actual=child.StartsWith(@"\\?\",StringComparison.Ordinal)?child.Substring(4):child;CollectionLocations.NoLinks(actual);stack.Push(actual);}
foreach(var item in Directory.GetFiles(Native(current))){string actual=item.StartsWith(@"\\?\",StringComparison.Ordinal)?item.Substring(4):item;string rel=prefix+actual.Substring(directory.Length+1).Replace('\\','/');CaptureFile(plan,rel,actual);}
}
}
static void CaptureFile(RfadProfileAdoption plan,string relative,string file)
{
if(plan.Files.Count>=100000)throw new IOException("В выбранном профиле RFAD слишком много файлов.");
// The Safe result is discarded; the call only checks the future target path. A later file with the
// same key replaces the earlier one.
RfadInstall.Safe(plan.Root,"MO2/profiles/"+Name+"/"+relative);CollectionLocations.NoLinks(file);
plan.Files[relative]=file;plan.Hashes[relative]=Hash(file);
}
/// <summary>
/// Deleted or changed files fail the hash pass; a save that did not exist at capture time fails the
/// rescan of the live saves folder.
/// </summary>
static void CheckAdoption(RfadProfileAdoption plan)
{
if(Hash(plan.ConfigPath)!=plan.ConfigHash)
throw new IOException("Выбранный профиль RFAD изменился во время обновления. Повтори операцию.");
if(plan.Hashes.Any(p=>!File.Exists(Native(plan.Files[p.Key]))||Hash(plan.Files[p.Key])!=p.Value))
throw new IOException("Настройки или сохранения исходного профиля RFAD изменились. Исходные файлы сохранены; повтори обновление.");
string live=plan.LocalSaves?Path.Combine(plan.SourceDirectory,"saves"):Path.Combine(plan.GlobalDirectory,"Saves");
CollectionLocations.NoLinks(live);
if(Directory.Exists(Native(live)))
{
var later=new RfadProfileAdoption{Root=plan.Root};
Capture(later,live,"saves/");
if(later.Files.Keys.Any(p=>!plan.Hashes.ContainsKey(p)))
throw new IOException("Во время обновления появилось новое сохранение RFAD. Повтори операцию после закрытия игры.");
}
}
static internal string CompleteAdoption(RfadProfileAdoption plan,RfadRelease release,IDictionary<string,byte[]> defaults,Action idle)
{
if(plan==null)throw new ArgumentNullException("plan");
var templates=new Dictionary<string,byte[]>(StringComparer.OrdinalIgnoreCase);
foreach(string path in AdoptionTemplatePaths)
{
var found=release.Files.SingleOrDefault(f=>f.Path.Equals(path,StringComparison.OrdinalIgnoreCase));
byte[] bytes;
// Each template must be a seed entry whose bytes are present, non-empty, at most 8 MiB, and match
// the release size and hash.
if(found==null||found.Policy!="seed"||defaults==null||!defaults.TryGetValue(path,out bytes)||bytes==null||bytes.Length==0||bytes.LongLength!=found.Size||bytes.Length>8388608||RfadCodec.Hash(bytes)!=found.Hash)
throw new IOException("Не подтверждены списки модов основного профиля RFAD: "+path+".");
// Keyed by file name alone, so each template lands at the staging root over the copied list of the
// same name.
templates[Path.GetFileName(path)]=bytes;
}
if(idle!=null)idle();
// Checks before the copy and again after staging; copying also re-hashes both ends of each file.
CheckAdoption(plan);
string parent=Path.GetDirectoryName(plan.TargetDirectory);
string staging=Path.Combine(parent,".pelvarix-adoption-"+Guid.NewGuid().ToString("N"));
CollectionLocations.NoLinks(parent);CollectionLocations.NoLinks(staging);CollectionLocations.NoLinks(plan.TargetDirectory);
Directory.CreateDirectory(Native(staging));
foreach(var file in plan.Files)
{
string target=staging+"\\"+file.Key.Replace('/','\\');
CollectionLocations.NoLinks(file.Value);CollectionLocations.NoLinks(target);
Directory.CreateDirectory(Native(Path.GetDirectoryName(target)));
File.Copy(Native(file.Value),Native(target),false);
if(Hash(target)!=plan.Hashes[file.Key]||Hash(file.Value)!=plan.Hashes[file.Key])
throw new IOException("Профиль RFAD изменился во время копирования. Исходные файлы сохранены.");
}
foreach(var item in templates)File.WriteAllBytes(Native(Path.Combine(staging,item.Key)),item.Value);
// After global INIs and saves are copied in, both flags are set true so the new profile uses its
// own copies; Validate requires both.
if(!plan.LocalSettings||!plan.LocalSaves)
{
string settings=Path.Combine(staging,"settings.ini");
string text=File.Exists(Native(settings))?File.ReadAllText(Native(settings)):"[General]\n";
text=SettingsStore.SectionSetOrAdd(text,"General","LocalSaves","true",true);
text=SettingsStore.SectionSetOrAdd(text,"General","LocalSettings","true",true);
// Writes UTF-8 without a byte-order mark.
File.WriteAllText(Native(settings),text,new UTF8Encoding(false));
}
if(idle!=null)idle();
CheckAdoption(plan);
Validate(staging);
CollectionLocations.NoLinks(parent);CollectionLocations.NoLinks(staging);CollectionLocations.NoLinks(plan.TargetDirectory);
// Another process may have created the profile since preparation; the rename happens only if the
// name is still free.
if(Directory.Exists(Native(plan.TargetDirectory))||File.Exists(Native(plan.TargetDirectory)))throw new IOException("Основной профиль RFAD уже появился в другом окне. Исходные файлы сохранены.");
Directory.Move(Native(staging),Native(plan.TargetDirectory));
return plan.TargetDirectory;
}
internal static void RequireStandardLayout(RfadLaunchPlan plan)
{
// Profiles, mods and overwrite must sit at Root\MO2\profiles, \mods and \overwrite, compared
// without regard to case.
if(!string.Equals(Path.GetDirectoryName(plan.ProfileDirectory),Path.Combine(plan.Root,"MO2","profiles"),StringComparison.OrdinalIgnoreCase)||!string.Equals(plan.ModsDirectory,Path.Combine(plan.Root,"MO2","mods"),StringComparison.OrdinalIgnoreCase)||!string.Equals(plan.OverwriteDirectory,Path.Combine(plan.Root,"MO2","overwrite"),StringComparison.OrdinalIgnoreCase))throw new IOException("Настройки Pelvarix pack требуют стандартные папки MO2: mods, profiles и overwrite внутри RFAD.");
}
static void Validate(string directory)
{
CollectionLocations.NoLinks(directory);
// Each file must exist and be non-empty; an empty modlist.txt fails too.
foreach(string file in new[]{"modlist.txt","plugins.txt","settings.ini"}){string path=Path.Combine(directory,file);CollectionLocations.NoLinks(path);if(!File.Exists(Native(path))||new FileInfo(Native(path)).Length==0)throw new IOException("В профиле RFAD отсутствует "+file+".");}
string settings=File.ReadAllText(Native(Path.Combine(directory,"settings.ini")));
// Both lines must read true, ignoring case and surrounding spaces, on separate lines.
if(!Regex.IsMatch(settings,@"(?im)^\s*LocalSaves\s*=\s*true\s*$")||!Regex.IsMatch(settings,@"(?im)^\s*LocalSettings\s*=\s*true\s*$"))throw new IOException("Профиль RFAD должен использовать собственные настройки и сохранения. Включи их в Mod Organizer.");
}
static string Hash(string path)
{
CollectionLocations.NoLinks(path);
// Produces SHA-256 as dash-separated hex such as "AB-01-…"; it is only compared with other results
// of this method.
using(var sha=SHA256.Create())using(var stream=File.OpenRead(Native(path))){return BitConverter.ToString(sha.ComputeHash(stream));}
}
}
sealed class RfadProfileAdoption
{
/// <summary>
/// ConfigHash is taken from Hash and re-checked by CheckAdoption; GlobalDirectory is stored as a
/// full path.
/// </summary>
public string Root,SourceDirectory,TargetDirectory,ConfigPath,ConfigHash,GlobalDirectory;
public bool LocalSettings,LocalSaves;
/// <summary>
/// Returns a new array on each read, so callers cannot alter the shared list.
/// </summary>
public string[] RequiredTemplatePaths{get{return RfadProfile.AdoptionTemplatePaths.ToArray();}}
/// <summary>
/// Files maps a profile-relative key to its source path; Hashes maps the same keys to the hash
/// taken at capture.
/// </summary>
public readonly Dictionary<string,string> Files=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
public readonly Dictionary<string,string> Hashes=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
}
sealed class RfadFreshProfileResume
{
internal string Root,Proof;internal RfadRelease Release;
/// <summary>
/// Maps root-relative paths to release-format hashes, ModOrganizer.ini included.
/// </summary>
internal readonly Dictionary<string,string> Files=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
/// <summary>
/// Holds every visited folder under MO2/profiles, compared as a set on resume.
/// </summary>
internal readonly HashSet<string> Directories=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
}
