/*
 * Applies batches of file edits, each held as a pair of before and after bytes, under a root
 * folder, with backup, verification and rollback; null bytes mean the file is absent. Commit drops
 * changes that alter nothing and confirms each file still matches Before. It then copies the old
 * contents and a manifest into a timestamped backup folder, writes each file through a temp-file
 * swap, and undoes any written files if a later step fails. A per-kind marker file names the
 * latest backup. Restore reads that marker and manifest, builds reverse changes and sends them
 * back through Commit.
 */
using System;using System.Collections.Generic;using System.IO;using System.Linq;using System.Text;using System.Web.Script.Serialization;
/// <summary>
/// A null Before means the file did not exist, and a null After means the file is to be deleted.
/// </summary>
sealed class FileChange{public string Path;public byte[] Before,After;public FileChange(string path,byte[] before,byte[] after){Path=path;Before=before;After=after;}}
static class FileTransaction{
 /// <summary>
 /// Two nulls count as equal; a null and any array, even an empty one, do not.
 /// </summary>
 public static bool Equal(byte[] a,byte[] b){return a!=null?b!=null&&a.SequenceEqual(b):b==null;}
 public static byte[] Bytes(string text){return new UTF8Encoding(false).GetBytes(text);}
 /// <summary>
 /// Full paths of 240 or more characters get the long-path prefix, for example \\server\share\x
 /// becomes \\?\UNC\server\share\x; shorter paths are returned unchanged.
 /// </summary>
 internal static string NativePath(string path){string full=Path.GetFullPath(path);return full.Length>=240&&!full.StartsWith(@"\\?\")?(full.StartsWith(@"\\")?@"\\?\UNC\"+full.Substring(2):@"\\?\"+full):full;}
 public static byte[] Read(string path){path=NativePath(path);return File.Exists(path)?File.ReadAllBytes(path):null;}
 /// <summary>
 /// GetString keeps a leading BOM character, so it is trimmed here before any text comparison.
 /// </summary>
 public static string Decode(byte[] b){return Encoding.UTF8.GetString(b).TrimStart('\uFEFF');}
 public static string Within(string root,string relative){
  // The trailing separator stops a sibling folder such as "C:\rootOther" from passing as inside
  // "C:\root".
  string base_=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
  string full=Path.GetFullPath(Path.Combine(base_,relative.Replace('/',Path.DirectorySeparatorChar)));
  if(!full.StartsWith(base_,StringComparison.OrdinalIgnoreCase))throw new IOException("Путь вне папки сборки.");return full;
 }
 internal static void Write(string path,byte[] data){
  path=NativePath(path);
  // Null data deletes the file, and a file that is already missing is left as is.
  if(data==null){if(File.Exists(path))File.Delete(path);return;}
  Directory.CreateDirectory(Path.GetDirectoryName(path));
  // The temp file sits beside the target, so Replace or Move stays on one volume, and the GUID
  // suffix avoids clashes.
  string temp=NativePath(path+".nr-"+Guid.NewGuid().ToString("N"));
  // The finally block removes the temp file only when the swap did not consume it.
  try{File.WriteAllBytes(temp,data);if(File.Exists(path))File.Replace(temp,path,null,true);else File.Move(temp,path);}
  finally{if(File.Exists(temp))File.Delete(temp);}
 }
 public static string Commit(string root,IEnumerable<FileChange> source,string kind,Action guard=null,string profile=null){
  // An empty string means nothing differed, and no backup or marker is written.
  FileChange[] changes=source.Where(c=>!Equal(c.Before,c.After)).ToArray();if(changes.Length==0)return "";
  // Paths are compared case-insensitively, so "a.ini" and "A.INI" count as a repeat.
  if(changes.Select(c=>c.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=changes.Length)throw new IOException("Повтор файла в операции.");
  if(kind!="mods"&&kind!="profile"&&kind!="launch"&&kind!="character"&&kind!="controls"&&kind!="graphics")throw new ArgumentException("Unknown transaction type");
  // A launch may only replace an existing SkyrimSE.exe with new bytes; it can never create or
  // delete one.
  if(kind=="launch"&&changes.Any(c=>c.Path!="SkyrimSE.exe"||c.Before==null||c.After==null))throw new IOException("Операция запуска может заменять только SkyrimSE.exe.");
  if(guard!=null)guard();
  // Each file must still hold exactly Before; otherwise another program changed it after the plan
  // was made, and the commit stops before any backup.
  foreach(FileChange change in changes){Within(root,change.Path);if(!Equal(Read(Within(root,change.Path)),change.Before))throw new IOException("Настройки изменились в другой программе. Обнови страницу перед сохранением.");}
  string relative="_CodexNotes/"+kind+"-backups/"+DateTime.Now.ToString("yyyyMMdd-HHmmss-fff")+"-"+Guid.NewGuid().ToString("N").Substring(0,6);
  string backupRoot=Within(root,relative);Directory.CreateDirectory(NativePath(backupRoot));
  var manifest=new List<Dictionary<string,object>>();
  foreach(FileChange change in changes){
   // The manifest records whether each file existed, plus a hash of its old bytes, which is left
   // empty for new files.
   manifest.Add(new Dictionary<string,object>{{"path",change.Path},{"existed",change.Before!=null},{"hash",change.Before==null?"":Maintenance.Hash(change.Before)}});
   // Each backup copy is read back and compared before anything live is touched.
   if(change.Before!=null){string target=NativePath(Within(backupRoot,change.Path));Directory.CreateDirectory(Path.GetDirectoryName(target));File.WriteAllBytes(target,change.Before);if(!Equal(Read(target),change.Before))throw new IOException("Ошибка проверки резервной копии.");}
  }
  File.WriteAllText(NativePath(Path.Combine(backupRoot,"manifest.json")),Json.Serialize(manifest));
  if(profile!=null)File.WriteAllText(NativePath(Path.Combine(backupRoot,"profile.txt")),profile,new UTF8Encoding(false));
  List<FileChange> written=new List<FileChange>();
  try{
   // The guard runs a second time just before writing, after the backup work.
   if(guard!=null)guard();
   foreach(FileChange change in changes){
    // Rechecking right before each write narrows the gap in which another program could edit the
    // file.
    if(!Equal(Read(Within(root,change.Path)),change.Before))throw new IOException("Файл изменён во время записи.");
    Write(Within(root,change.Path),change.After);written.Add(change);
    if(!Equal(Read(Within(root,change.Path)),change.After))throw new IOException("Не удалось проверить запись файла.");
   }
   // The marker is written only after every file succeeded, so it never names a backup whose
   // commit failed.
   Write(Within(root,"_CodexNotes/"+kind+"-last-backup.txt"),Bytes(relative));
  }catch{foreach(FileChange change in written.AsEnumerable().Reverse())Write(Within(root,change.Path),change.Before);throw;}
  return relative;
 }
 public static void Restore(string root,string kind,Action guard=null){
  string marker=Within(root,"_CodexNotes/"+kind+"-last-backup.txt");
  string relative=File.ReadAllText(NativePath(marker)).Trim();
  // The marker must point into this kind's backup folder, so one kind cannot restore another
  // kind's backup.
  if(!relative.StartsWith("_CodexNotes/"+kind+"-backups/",StringComparison.Ordinal))throw new IOException("Неверная резервная копия.");
  string backupRoot=Within(root,relative);
  var manifest=Json.Deserialize<List<Dictionary<string,object>>>(File.ReadAllText(NativePath(Path.Combine(backupRoot,"manifest.json"))));
  List<FileChange> reverse=new List<FileChange>();
  foreach(Dictionary<string,object> item in manifest){
   // Only manifest paths starting with "MO2/" and containing no ".." are accepted.
   string path=(string)item["path"];if(!path.StartsWith("MO2/",StringComparison.Ordinal)||path.Contains(".."))throw new IOException("Неверный файл восстановления.");
   // Before is what is on disk now, and After is the backed-up copy, or null so that a file
   // created by the commit gets deleted.
   reverse.Add(new FileChange(path,Read(Within(root,path)),(bool)item["existed"]?File.ReadAllBytes(NativePath(Within(backupRoot,path))):null));
  }
  // Going through Commit re-validates the files and, when anything differs, makes a new backup and
  // moves the marker, so the restore can itself be undone.
  Commit(root,reverse,kind,guard);
 }
 /// <summary>
 /// MaxJsonLength is raised to 16,000,000 characters so that large manifests still serialize.
 /// </summary>
 internal static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=16000000};
}
