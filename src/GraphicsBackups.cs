/*
 * Keeps per-profile zip snapshots of the graphics files and applies graphics edits as a checked
 * transaction. Commit and Restore both take the lock file and go through CommitInside.
 * CommitInside captures the live files, makes sure a baseline exists, and writes a full snapshot
 * under a pending name. It then rechecks the live state, writes and reads back each change,
 * renames the snapshot and updates a pointer file; on failure it rewrites the earlier contents in
 * reverse order. Read validates every archive before its contents are used. Legacy backup
 * directories are turned into delta zips by MigrateInside. The static Warning is cleared by the
 * public operations and set when pruning or migration fails without aborting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;

static class GraphicsBackups {
 const string RootDir = "_CodexNotes/graphics-history";
 /// <summary>
 /// Matches names produced by Stamp: eight digits, dash, six digits, dash, three digits, dash, six
 /// lowercase hex characters. Only zips and legacy directories with such names count as automatic
 /// backups.
 /// </summary>
 const string StampPattern = @"^\d{8}-\d{6}-\d{3}-[a-f0-9]{6}$";
 /// <summary>
 /// Caps the total uncompressed size at 512 MiB. Capture, Read and Import each check it.
 /// </summary>
 const long MaxBytes = 512L * 1024 * 1024;
 public static string Warning = "";
 /// <summary>
 /// Fixed-width fields, most significant first, make ordinal order match time order, which
 /// Automatic relies on. The GUID suffix separates two stamps taken in the same millisecond.
 /// </summary>
 static string Stamp() { return DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6); }
 /// <summary>
 /// The first 24 characters of the profile-name hash give a fixed-length folder name whatever
 /// characters the profile name contains.
 /// </summary>
 internal static string Folder(SettingsStore s) { return RootDir + "/" + Maintenance.Hash(FileTransaction.Bytes(s.ProfileName)).Substring(0, 24); }
 internal static string Baseline(SettingsStore s) { return Folder(s) + "/baseline.zip"; }
 static string PathAt(SettingsStore s, string p) { return Maintenance.SafePath(s.Root, p); }
 /// <summary>
 /// FileShare.None makes any second open of the lock file fail while the returned stream is held.
 /// Callers keep it in a using block for the whole operation.
 /// </summary>
 static FileStream Lock(SettingsStore s) {
  string p = PathAt(s, RootDir + "/history.lock"); Directory.CreateDirectory(Path.GetDirectoryName(p));
  return new FileStream(p, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
 }
 /// <summary>
 /// Yields slash-separated relative paths, listing a directory's files before recursing into its
 /// subdirectories. SafePath is called on each file only for its effect; its result is dropped. A
 /// missing directory yields nothing.
 /// </summary>
 static IEnumerable<string> Walk(string root, string dir) {
  string full = Maintenance.SafePath(root, dir);
  if (!Directory.Exists(full)) yield break;
  foreach (string f in Directory.GetFiles(full)) { string rel = dir + "/" + Path.GetFileName(f); Maintenance.SafePath(root, rel); yield return rel; }
  foreach (string d in Directory.GetDirectories(full)) foreach (string rel in Walk(root, dir + "/" + Path.GetFileName(d))) yield return rel;
 }
 /// <summary>
 /// Maps each graphics path to its current bytes. The key set is the targets, three fixed JSON
 /// files, the LOD file, the shared neural paths and ENB assets, de-duplicated case-insensitively.
 /// A null value counts as zero bytes and is what Create records as a missing file.
 /// </summary>
 internal static Dictionary<string, byte[]> Capture(SettingsStore s) {
  string[] files = s.Targets.Concat(new[] { "IxleZo/enb-selection.json", "IxleZo/night-lighting.json", "IxleZo/graphics-options.json", LodSettings.PathFor(s.ProfileName) }).Concat(NeuralRendering.SharedPaths).Concat(Walk(s.Root, "enbseries").Where(EnbStyles.Asset)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
  // The 7000-path cap matches Read's manifest limit, so any capture can be written and read back.
  if (files.Length > 7000) throw new IOException("Слишком много файлов графики для резервной копии.");
  var r = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase); long total = 0;
  foreach (string rel in files) {
   // The 64 MiB per-file limit is checked from FileInfo before reading, and it equals the
   // per-entry limit in Read.
   string p = PathAt(s, rel); if (File.Exists(p) && new FileInfo(p).Length > 64L * 1024 * 1024) throw new IOException("Слишком большой файл графики: " + rel);
   byte[] b = FileTransaction.Read(p); total += b == null ? 0 : b.Length; if (total > MaxBytes) throw new IOException("Слишком большая резервная копия графики."); r.Add(rel, b);
  }
  return r;
 }
 /// <summary>
 /// Compares the union of both key sets, so a file that appeared or vanished also counts as a
 /// change; a missing key is compared as null.
 /// </summary>
 static void SameLive(SettingsStore s, Dictionary<string, byte[]> expected) {
  Dictionary<string, byte[]> current = Capture(s);
  if (!current.Keys.Union(expected.Keys, StringComparer.OrdinalIgnoreCase).All(p => FileTransaction.Equal(current.ContainsKey(p) ? current[p] : null, expected.ContainsKey(p) ? expected[p] : null))) throw new IOException("Графика изменилась во время подготовки. Повтори действие.");
 }
 /// <summary>
 /// Trusts neither the declared length nor the stream. A null entry fails, so an absent manifest or
 /// file entry is rejected. Extra bytes are caught before they are written, and a short stream
 /// fails the final length check.
 /// </summary>
 static byte[] ReadEntry(ZipArchiveEntry e, long limit) {
  if (e == null || e.Length < 0 || e.Length > limit) throw new IOException("Неверный размер файла резервной копии.");
  using (Stream s = e.Open()) using (var mem = new MemoryStream()) {
   byte[] buf = new byte[65536]; int read;
   while ((read = s.Read(buf, 0, buf.Length)) > 0) { if (mem.Length + read > e.Length) throw new IOException("Повреждена резервная копия."); mem.Write(buf, 0, read); }
   if (mem.Length != e.Length) throw new IOException("Неполная резервная копия.");
   return mem.ToArray();
  }
 }
 internal static Dictionary<string, byte[]> Read(SettingsStore s, string relative, out GraphicsBackupManifest manifest) {
  using (FileStream fs = File.OpenRead(PathAt(s, relative)))
  using (var zip = new ZipArchive(fs, ZipArchiveMode.Read)) {
   // 7001 allows 7000 files plus the manifest. Names differing only in case are rejected because
   // the result dictionary ignores case.
   if (zip.Entries.Count > 7001 || zip.Entries.Select(e => e.FullName).Distinct(StringComparer.OrdinalIgnoreCase).Count() != zip.Entries.Count) throw new IOException("Неверное содержимое копии графики.");
   // An ArgumentException raised while decoding the manifest is rewrapped, so callers only deal
   // with IOException.
   try { manifest = FileTransaction.Json.Deserialize<GraphicsBackupManifest>(FileTransaction.Decode(ReadEntry(zip.GetEntry("manifest.json"), 4000000))); }
   catch (ArgumentException x) { throw new IOException("Повреждено описание копии графики.", x); }
   if (manifest == null || manifest.Format != 1 || manifest.Profile != s.ProfileName || manifest.Kind != "full" && manifest.Kind != "delta" || manifest.Files == null || manifest.Files.Count > 7000) throw new IOException("Копия не подходит выбранному герою.");
   var result = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase); long total = 0;
   foreach (GraphicsBackupEntry f in manifest.Files) {
    // A missing file must be recorded with size 0 and an empty hash. Paths must pass AllowedChange
    // and appear only once.
    if (f == null || string.IsNullOrWhiteSpace(f.Path) || !EnbStyles.AllowedChange(s.Root, s.ProfileName, f.Path) || result.ContainsKey(f.Path) || f.Size < 0 || f.Size > 64L * 1024 * 1024 || !f.Exists && (f.Size != 0 || f.Hash != "")) throw new IOException("Недопустимый файл копии графики.");
    // Declared sizes are summed before any entry is read, so an oversized archive is rejected
    // early.
    total += f.Size; if (total > MaxBytes) throw new IOException("Слишком большая копия графики.");
    byte[] b = f.Exists ? ReadEntry(zip.GetEntry("files/" + f.Path), f.Size) : null;
    if (b != null && (b.Length != f.Size || Maintenance.Hash(b) != f.Hash)) throw new IOException("Не прошла проверка копии: " + f.Path);
    result.Add(f.Path, b);
   }
   // Each existing file's entry was found by name and names are unique, so any extra entry makes
   // this count differ.
   if (zip.Entries.Count != 1 + manifest.Files.Count(e => e.Exists)) throw new IOException("Лишние файлы в копии графики.");
   // A full snapshot must list every target and the selection file, although a listed value may be
   // null.
   if (manifest.Kind == "full" && (s.Targets.Concat(new[] { "IxleZo/enb-selection.json" }).Any(p => !result.ContainsKey(p)))) throw new IOException("Неполный снимок графики.");
   return result;
  }
 }
 /// <summary>
 /// Writes to a ".writing" name, reads it back through Read, then moves it to the final name.
 /// CreateNew fails on a leftover temp file, and File.Move fails if the final file exists. The
 /// finally removes the temp file whenever it was not moved.
 /// </summary>
 static void Create(SettingsStore s, string relative, Dictionary<string, byte[]> files, string kind, string legacy = null) {
  string final = PathAt(s, relative); Directory.CreateDirectory(Path.GetDirectoryName(final));
  string temp = relative + ".writing";
  var manifest = new GraphicsBackupManifest { Profile = s.ProfileName, Created = DateTime.Now.ToString("o"), Kind = kind, Legacy = legacy };
  try {
   using (FileStream fs = new FileStream(PathAt(s, temp), FileMode.CreateNew, FileAccess.Write, FileShare.None))
   using (var z = new ZipArchive(fs, ZipArchiveMode.Create)) {
    // Entries are sorted so the same input gives the same layout. Null values get a manifest
    // record but no zip entry.
    foreach (var file in files.OrderBy(f => f.Key, StringComparer.OrdinalIgnoreCase)) { manifest.Files.Add(new GraphicsBackupEntry { Path = file.Key, Exists = file.Value != null, Size = file.Value == null ? 0 : file.Value.Length, Hash = file.Value == null ? "" : Maintenance.Hash(file.Value) }); if (file.Value != null) using (Stream dst = z.CreateEntry("files/" + file.Key, CompressionLevel.Optimal).Open()) dst.Write(file.Value, 0, file.Value.Length); }
    byte[] m = FileTransaction.Bytes(FileTransaction.Json.Serialize(manifest));
    using (Stream dst = z.CreateEntry("manifest.json", CompressionLevel.Optimal).Open()) dst.Write(m, 0, m.Length);
   }
   GraphicsBackupManifest ignored; Read(s, temp, out ignored);
   File.Move(PathAt(s, temp), final);
  } finally { if (File.Exists(PathAt(s, temp))) File.Delete(PathAt(s, temp)); }
 }
 /// <summary>
 /// Lists only stamped zips in the profile folder, newest first. The stamp check on the name
 /// without extension drops baseline.zip and any ".pending" or ".writing" file.
 /// </summary>
 internal static string[] Automatic(SettingsStore s) {
  string dir = PathAt(s, Folder(s));
  if (!Directory.Exists(dir)) return new string[0];
  return Directory.GetFiles(dir, "*.zip").Where(p => Regex.IsMatch(Path.GetFileNameWithoutExtension(p), StampPattern)).Select(p => Path.GetFileName(p)).OrderByDescending(p => p, StringComparer.Ordinal).Select(p => Folder(s) + "/" + p).ToArray();
 }
 public static bool CanRestore(SettingsStore s) { return Automatic(s).Length > 0; }
 /// <summary>
 /// Reads only the manifests of the three newest automatic zips. The first is shown whatever its
 /// kind; later ones are shown only if full. The baseline is appended last.
 /// </summary>
 public static GraphicsBackupPoint[] List(SettingsStore s) {
  var list = new List<GraphicsBackupPoint>();
  int count = 0;
  foreach (string rel in Automatic(s).Take(3)) {
   using (ZipArchive zip = ZipFile.OpenRead(PathAt(s, rel))) {
    GraphicsBackupManifest m = FileTransaction.Json.Deserialize<GraphicsBackupManifest>(FileTransaction.Decode(ReadEntry(zip.GetEntry("manifest.json"), 4000000)));
    if (m == null || m.Profile != s.ProfileName) throw new IOException("Неверный профиль резервной копии.");
    // count is 0 on the first pass, so only the first backup may be a delta. A skipped delta still
    // counts toward the three.
    if (count++ > 0 && m.Kind != "full") continue;
    // The first 19 characters are exactly the date-time part of a stamp.
    string name = Path.GetFileName(rel); DateTime dt = DateTime.ParseExact(name.Substring(0, 19), "yyyyMMdd-HHmmss-fff", System.Globalization.CultureInfo.InvariantCulture);
    list.Add(new GraphicsBackupPoint { File = rel, Label = dt.ToString("dd.MM HH:mm:ss") + " · " + (list.Count == 0 ? "Предыдущая графика" : "Графика до изменения") });
   }
  }
  if (File.Exists(PathAt(s, Baseline(s)))) list.Add(new GraphicsBackupPoint { File = Baseline(s), Label = "Исходная точка · хранится отдельно" });
  return list.ToArray();
 }
 /// <summary>
 /// The baseline is written once from the given capture and never replaced. An existing baseline is
 /// re-read, so a damaged one throws and stops the commit.
 /// </summary>
 static void BaselineOnce(SettingsStore s, Dictionary<string, byte[]> current) {
  string rel = Baseline(s); if (!File.Exists(PathAt(s, rel))) { Create(s, rel, current, "full"); return; }
  GraphicsBackupManifest ignored; Read(s, rel, out ignored);
 }
 /// <summary>
 /// Copies only the listed toggles from the saved modlist into the current one and keeps every
 /// other line. Example: saved "-Personal Settings", current "+Personal Settings" gives "-Personal
 /// Settings". Returns the original array when nothing changed.
 /// </summary>
 internal static byte[] MergeModlist(byte[] current, byte[] saved) {
  if (current == null || saved == null) throw new IOException("В копии отсутствует список графических модов.");
  string before = FileTransaction.Decode(current), saveText = FileTransaction.Decode(saved), after = before;
  foreach (string name in SettingsStore.TextureMods.Concat(new[] { "Personal Settings", "Auto Resolution", "ENB Frame Generation", "ENB Anti-Aliasing" })) {
   // Multiline mode plus the (?=\r?$) lookahead require the whole line to be the sign plus the
   // name, so "Foo" does not match "Foo Extra".
   string pattern = "(?m)^[+-]" + Regex.Escape(name) + "(?=\\r?$)";
   MatchCollection matches = Regex.Matches(saveText, pattern); if (matches.Count != 1 || Regex.Matches(after, pattern).Count != 1) throw new IOException("Не удалось восстановить переключатель: " + name);
   // A delegate inserts the match literally, so "$" in the text is not read as a substitution.
   after = Regex.Replace(after, pattern, delegate { return matches[0].Value; });
  }
  after = FullGrass.RestoreSelection(after, saveText);
  after = NeuralRendering.RestoreSelection(after, saveText);
  return after == FileTransaction.Decode(current) ? current : FileTransaction.Bytes(after);
 }
 /// <summary>
 /// Builds restore changes from a snapshot. The profile sync file is dropped. For full snapshots,
 /// live files the snapshot lacks are set to null, the value Capture uses for a missing file. The
 /// modlist is merged, not replaced. Before is reread from disk, and no-op changes are removed.
 /// </summary>
 internal static FileChange[] RestorePlan(SettingsStore s, string point) {
  GraphicsBackupManifest manifest;
  var selected = Read(s, point, out manifest);
  selected.Remove(GraphicsProfileSync.PathFor(s.ProfileName));
  Dictionary<string, byte[]> current = Capture(s);
  if (manifest.Kind == "full") foreach (string p in current.Keys.Where(EnbStyles.Asset).ToArray()) if (!selected.ContainsKey(p)) selected[p] = null;
  if (manifest.Kind == "full" && !selected.ContainsKey(LodSettings.PathFor(s.ProfileName))) selected[LodSettings.PathFor(s.ProfileName)] = null;
  if (manifest.Kind == "full" && !selected.ContainsKey("IxleZo/graphics-options.json")) selected["IxleZo/graphics-options.json"] = null;
  if (manifest.Kind == "full") foreach (string p in NeuralRendering.SharedPaths) if (!selected.ContainsKey(p)) selected[p] = null;
  if (selected.ContainsKey(s.Targets[0])) selected[s.Targets[0]] = MergeModlist(current[s.Targets[0]], selected[s.Targets[0]]);
  return selected.Select(f => new FileChange(f.Key, FileTransaction.Read(PathAt(s, f.Key)), f.Value)).Where(c => !FileTransaction.Equal(c.Before, c.After)).ToArray();
 }
 /// <summary>
 /// A null point means the newest automatic zip; otherwise it must be the baseline or still be
 /// listed. Migration runs first so imported legacy copies are listable. Because CommitInside
 /// snapshots the live state, the restore itself can be undone.
 /// </summary>
 public static bool Restore(SettingsStore s, string point = null) {
  SettingsStore.EnsureIdle(); GraphicsProfileSync.Activate(s, SettingsStore.EnsureIdle);
  using (Lock(s)) { Warning = ""; MigrateInside(s, SettingsStore.EnsureIdle); point = point ?? Automatic(s).FirstOrDefault(); if (point == null) return false; if (point != Baseline(s) && !Automatic(s).Contains(point)) throw new IOException("Копия больше недоступна. Обнови список."); CommitInside(s, RestorePlan(s, point), SettingsStore.EnsureIdle); return true; }
 }
 /// <summary>
 /// No-op changes are filtered out before locking, and an empty set returns "" without creating a
 /// backup. Otherwise it returns the new snapshot's path.
 /// </summary>
 public static string Commit(SettingsStore s, FileChange[] source, Action guard) {
  Warning = ""; FileChange[] changes = source.Where(c => !FileTransaction.Equal(c.Before, c.After)).ToArray(); if (changes.Length == 0) return "";
  string backup; using (Lock(s)) backup = CommitInside(s, changes, guard); return backup;
 }
 static string CommitInside(SettingsStore s, FileChange[] changes, Action guard) {
  if (changes.Length == 0) return "";
  // Remember can replace the change set, and its Verify is chained after the caller's guard on
  // every later guard call.
  GraphicsProfilePlan snapshot = GraphicsProfileSync.Remember(s, changes);
  changes = snapshot.Changes;
  Action originalGuard = guard;
  guard = delegate { if (originalGuard != null) originalGuard(); snapshot.Verify(s.Root); };
  if (changes.Select(c => c.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != changes.Length || changes.Any(c => !EnbStyles.AllowedChange(s.Root, s.ProfileName, c.Path))) throw new IOException("Неверный набор изменений графики.");
  if (guard != null) guard();
  FileChange selectionChange = changes.SingleOrDefault(c => c.Path == s.Targets[0]);
  // FullGrass validates the modlist as it will be after the commit.
  string modlist = selectionChange == null ? s.Read(0) : FileTransaction.Decode(selectionChange.After);
  FullGrass.Validate(s, modlist);
  Dictionary<string, byte[]> live = Capture(s);
  // This first check runs before any backup file is created.
  foreach (FileChange c in changes) if (!FileTransaction.Equal(FileTransaction.Read(PathAt(s, c.Path)), c.Before)) throw new IOException("Настройки изменились во время подготовки.");
  BaselineOnce(s, live);
  MigrateInside(s, null);
  // The ".pending" name keeps the snapshot out of Automatic until all writes succeed.
  string rel = Folder(s) + "/" + Stamp() + ".zip", temp = rel + ".pending";
  Create(s, temp, live, "full");
  var written = new List<FileChange>();
  string pointer = "_CodexNotes/graphics-last-backup.txt";
  // The old pointer is kept so a failure can restore it.
  byte[] oldPointer = FileTransaction.Read(PathAt(s, pointer));
  bool renamed = false;
  try {
   // The checks are repeated after the snapshot was written, because the files may have changed in
   // the meantime.
   if (guard != null) guard();
   SameLive(s, live);
   FullGrass.Validate(s, modlist);
   foreach (FileChange c in changes) {
    if (!FileTransaction.Equal(FileTransaction.Read(PathAt(s, c.Path)), c.Before)) throw new IOException("Файл графики изменился: " + c.Path);
    FileTransaction.Write(PathAt(s, c.Path), c.After); written.Add(c);
    // Each write is read back before the next file is touched.
    if (!FileTransaction.Equal(FileTransaction.Read(PathAt(s, c.Path)), c.After)) throw new IOException("Не удалось проверить записанную графику.");
   }
   File.Move(PathAt(s, temp), PathAt(s, rel)); renamed = true;
   FileTransaction.Write(PathAt(s, pointer), FileTransaction.Bytes(rel));
  } catch {
   bool recovered = false;
   try {
    foreach (FileChange c in ((IEnumerable<FileChange>)written).Reverse()) FileTransaction.Write(PathAt(s, c.Path), c.Before);
    FileTransaction.Write(PathAt(s, pointer), oldPointer); recovered = true;
   } finally { if (recovered) { if (File.Exists(PathAt(s, temp))) File.Delete(PathAt(s, temp)); if (renamed) File.Delete(PathAt(s, rel)); } }
   throw;
  }
  // A pruning failure only sets Warning; the commit has already succeeded.
  try { Prune(s); } catch (Exception x) { Warning = " Настройки сохранены, но старые копии пока оставлены: " + x.Message; }
  return rel;
 }
 /// <summary>
 /// Validates the baseline and the three newest zips before deleting anything. Each older zip is
 /// read before it is deleted, so a damaged one throws and stops pruning.
 /// </summary>
 internal static void Prune(SettingsStore s) {
  string[] autos = Automatic(s);
  GraphicsBackupManifest ignored;
  Read(s, Baseline(s), out ignored);
  foreach (string keep in autos.Take(3)) Read(s, keep, out ignored);
  foreach (string old in autos.Skip(3)) { Read(s, old, out ignored); File.Delete(PathAt(s, old)); }
 }
 public static void Migrate(SettingsStore s, Action guard) {
  Warning = "";
  // The baseline is captured from the current files before any legacy copy is imported.
  using (Lock(s)) { if (guard != null) guard(); BaselineOnce(s, Capture(s)); MigrateInside(s, guard); }
 }
 /// <summary>
 /// Walks stamp-named legacy directories in ordinal order. A failed directory stays in place and
 /// Warning keeps only the last error.
 /// </summary>
 static void MigrateInside(SettingsStore s, Action guard) {
  foreach (string kind in new[] { "graphics", "control" }) {
   string folder = "_CodexNotes/" + kind + "-backups", full = PathAt(s, folder);
   if (!Directory.Exists(full)) continue;
   foreach (string d in Directory.GetDirectories(full).OrderBy(p => p, StringComparer.Ordinal)) {
    if (!Regex.IsMatch(Path.GetFileName(d), StampPattern)) continue;
    string relative = folder + "/" + Path.GetFileName(d);
    try { Import(s, relative, kind, guard); }
    catch (Exception x) { Warning = " Старые копии, которые не удалось проверить, оставлены на месте: " + x.Message; }
   }
  }
 }
 static void Import(SettingsStore s, string relative, string kind, Action guard) {
  string abs = PathAt(s, relative);
  // Take(7003) bounds the walk, so more than 7002 files (7000 plus profile.txt and manifest.json)
  // is detected without listing everything.
  string[] paths = Walk(s.Root, relative).Take(7003).ToArray();
  if (paths.Length > 7002 || paths.Sum(p => new FileInfo(PathAt(s, p)).Length) > MaxBytes) throw new IOException("Слишком большая старая копия графики.");
  var all = paths.ToDictionary(p => p.Substring(relative.Length + 1), p => File.ReadAllBytes(PathAt(s, p)), StringComparer.OrdinalIgnoreCase);
  var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
  if (kind == "graphics") {
   // A copy from another profile is skipped silently and left in place.
   if (!all.ContainsKey("profile.txt") || FileTransaction.Decode(all["profile.txt"]) != s.ProfileName) return;
   List<Dictionary<string, object>> manifest = FileTransaction.Json.Deserialize<List<Dictionary<string, object>>>(FileTransaction.Decode(all["manifest.json"]));
   if (manifest == null || manifest.Count > 7000) throw new IOException("Неверная старая копия.");
   foreach (var entry in manifest) {
    string path = (string)entry["path"];
    if (!EnbStyles.AllowedChange(s.Root, s.ProfileName, path) || files.ContainsKey(path)) throw new IOException("Неверный файл старой копии.");
    byte[] bytes = (bool)entry["existed"] ? all[path] : null;
    if (bytes != null && Maintenance.Hash(bytes) != (string)entry["hash"]) throw new IOException("Повреждена старая копия.");
    files.Add(path, bytes);
   }
   // Two metadata files plus one file per existing entry; anything else is extra.
   if (all.Count != 2 + files.Count(f => f.Value != null)) throw new IOException("В старой копии есть дополнительные файлы.");
  } else {
   // A control copy without the first target is skipped. Every file must be a target, and no
   // hashes are checked.
   if (!all.ContainsKey(s.Targets[0])) return;
   foreach (var f in all) { if (!s.Targets.Contains(f.Key)) throw new IOException("В старой копии есть дополнительные файлы."); files.Add(f.Key, f.Value); }
  }
  // The delta zip is named from the stamped directory, so it sorts among the automatic zips. One
  // left by an earlier run is reused but still compared below.
  string delta = Folder(s) + "/" + Path.GetFileName(abs) + ".zip";
  if (!File.Exists(PathAt(s, delta))) Create(s, delta, files, "delta", relative);
  GraphicsBackupManifest deltaManifest;
  var verified = Read(s, delta, out deltaManifest);
  if (deltaManifest.Legacy != relative || verified.Count != files.Count || files.Any(f => !verified.ContainsKey(f.Key) || !FileTransaction.Equal(f.Value, verified[f.Key]))) throw new IOException("Архив отличается от старой копии.");
  if (guard != null) guard();
  string[] current = Walk(s.Root, relative).ToArray();
  // The directory is walked again so nothing is deleted if the legacy copy changed during packing.
  if (current.Length != all.Count || current.Any(p => !all.ContainsKey(p.Substring(relative.Length + 1)) || !FileTransaction.Equal(File.ReadAllBytes(PathAt(s, p)), all[p.Substring(relative.Length + 1)]))) throw new IOException("Старая копия изменилась во время упаковки.");
  foreach (string p in current) File.Delete(PathAt(s, p));
  RemoveEmpty(s.Root, relative);
 }
 /// <summary>
 /// Works depth-first and deletes a directory only once it is empty; non-recursive Delete never
 /// removes content.
 /// </summary>
 static void RemoveEmpty(string root, string relative) {
  string p = Maintenance.SafePath(root, relative);
  foreach (string d in Directory.GetDirectories(p)) RemoveEmpty(root, relative + "/" + Path.GetFileName(d));
  if (!Directory.EnumerateFileSystemEntries(p).Any()) Directory.Delete(p, false);
 }
}
