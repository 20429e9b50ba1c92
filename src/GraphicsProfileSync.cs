/*
 * Keeps a zip snapshot of the shared graphics files inside each profile folder and swaps those
 * files on disk when another profile becomes active. Capture reads the current files, Encode and
 * Decode turn a path-to-bytes map into a checked zip and back, and Plan compares disk, the
 * previous profile's snapshot and the destination's snapshot to produce a list of FileChange
 * records. Activate commits that list, and Remember adds a snapshot refresh to changes made
 * elsewhere. Rebase carries an update of the shared files into every saved snapshot. A null value
 * in any map means that the file is recorded as absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

// A profile is the selected player's local graphics truth. Keep validated copies
// of the proven VELRELIX/ENB files with that profile and exchange them atomically
// when it is activated. Unknown mod files stay outside this synchronization.
internal static class GraphicsProfileSync {
 /// <summary>
 /// Marker file that holds the name of the profile whose graphics are on disk; readers reject a
 /// marker larger than 4096 bytes.
 /// </summary>
 internal const string ActivePath = "IxleZo/graphics-active-profile.txt";
 internal const string SnapshotName = "IxleZo-graphics.zip";
 /// <summary>
 /// 512 MiB (536,870,912 bytes), the cap on a captured set, an encoded zip and a decoded snapshot.
 /// </summary>
 private const long MaxBytes = 512L << 20;
 /// <summary>
 /// Texture mods from SettingsStore followed by eight further mod names.
 /// </summary>
 internal static readonly string[] Mods = SettingsStore.TextureMods.Concat(new[] {
  "Personal Settings", "Auto Resolution", "ENB Frame Generation", "ENB Anti-Aliasing",
  "NordenUI 16x9", "NordenUI 21x9", "Smaller HUD with Dot Aim", "VELRELIX DLSS 5" }).ToArray();
 /// <summary>
 /// A store rooted at "." is built only to read its Targets list; per-profile files are dropped and
 /// three state files and the neural rendering paths are added, de-duplicated case-insensitively.
 /// </summary>
 private static readonly string[] SharedTargets = new SettingsStore(".", null).Targets
  .Where(p => !p.StartsWith("MO2/profiles/", StringComparison.OrdinalIgnoreCase))
  .Concat(new[] { "IxleZo/enb-selection.json", "IxleZo/night-lighting.json", "IxleZo/graphics-options.json" })
  .Concat(NeuralRendering.SharedPaths).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

 /// <summary>
 /// Invalid names throw before any path is built; profile "A" gives
 /// "MO2/profiles/A/IxleZo-graphics.zip".
 /// </summary>
 internal static string PathFor(string profile) {
  if (!DistributionProfiles.ValidName(profile)) throw new IOException("Недопустимое имя профиля графики.");
  return "MO2/profiles/" + profile + "/" + SnapshotName;
 }

 /// <summary>
 /// The prefix match ignores case but the file name must match SnapshotName exactly;
 /// "MO2/profiles/A/x/IxleZo-graphics.zip" splits into five parts and is rejected.
 /// </summary>
 internal static bool IsSnapshotPath(string path) {
  if (string.IsNullOrWhiteSpace(path) || !path.StartsWith("MO2/profiles/", StringComparison.OrdinalIgnoreCase)) return false;
  var parts = path.Split('/');
  return parts.Length == 4 && DistributionProfiles.ValidName(parts[2]) && parts[3] == SnapshotName;
 }

 internal static void RequireProfile(string root, string profile) {
  // Called only for its name check; the result is discarded.
  PathFor(profile);
  string folder = Maintenance.SafePath(root, "MO2/profiles/" + profile);
  if (!Directory.Exists(folder)) throw new IOException("Профиль больше не существует. Обнови список профилей.");
 }

 /// <summary>
 /// Checks only membership. IsSharedPath adds the syntax checks for paths that come from outside,
 /// such as change lists.
 /// </summary>
 private static bool Allowed(string p) { return SharedTargets.Contains(p, StringComparer.OrdinalIgnoreCase) || EnbStyles.Asset(p); }
 internal static bool IsSharedPath(string path) {
  // Backslashes, colons and empty, "." or ".." segments are refused, so "enbseries//a.fx" fails
  // before the membership test.
  if (string.IsNullOrWhiteSpace(path) || path.Contains('\\') || path.Contains(':') ||
   path.Split('/').Any(p => p.Length == 0 || p == "." || p == "..")) return false;
  return Allowed(path);
 }

 /// <summary>
 /// Depth-first walk that lists files before subfolders and yields only paths EnbStyles.Asset
 /// accepts, joined with "/" relative to root.
 /// </summary>
 private static IEnumerable<string> Walk(string root, string relative) {
  string folder = Maintenance.SafePath(root, relative);
  if (!Directory.Exists(folder)) yield break;
  foreach (string file in Directory.GetFiles(folder)) {
   string path = relative + "/" + Path.GetFileName(file);
   // The result is discarded; the call runs only for its checks on each file path.
   Maintenance.SafePath(root, path);
   if (EnbStyles.Asset(path)) yield return path;
  }
  foreach (string child in Directory.GetDirectories(folder))
   foreach (string path in Walk(root, relative + "/" + Path.GetFileName(child))) yield return path;
 }

 /// <summary>
 /// Reads every shared target and every ENB asset on disk into a case-insensitive map. A null from
 /// FileTransaction.Read is stored as is, so missing targets stay in the map as absences.
 /// </summary>
 internal static Dictionary<string, byte[]> Capture(string root) {
  var paths = SharedTargets.Concat(Walk(root, "enbseries")).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
  // 7000 paths at most, matching the manifest limit in Decode.
  if (paths.Length > 7000) throw new IOException("Слишком много файлов графики профиля.");
  var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase); long total = 0;
  foreach (string relative in paths) {
   string path = Maintenance.SafePath(root, relative);
   // Each file is limited to 64 MiB (67,108,864 bytes) before it is read; the running total is
   // then checked against MaxBytes.
   if (File.Exists(path) && new FileInfo(path).Length > (64L << 20)) throw new IOException("Слишком большой файл графики: " + relative);
   var data = FileTransaction.Read(path); total += data == null ? 0 : data.Length;
   if (total > MaxBytes) throw new IOException("Слишком большой набор графики профиля.");
   files[relative] = data;
  }
  return files;
 }

 /// <summary>
 /// A key missing on one side compares as null there, so an explicit null entry and a missing key
 /// count as the same state.
 /// </summary>
 internal static bool Same(Dictionary<string, byte[]> a, Dictionary<string, byte[]> b) {
  return a.Keys.Union(b.Keys, StringComparer.OrdinalIgnoreCase).All(p =>
   FileTransaction.Equal(a.ContainsKey(p) ? a[p] : null, b.ContainsKey(p) ? b[p] : null));
 }

 // A profile zip predates a directory introduced later. Preserve that explicit
 // absence unless the named asset now has concrete files; never delete an
 // existing source that this profile did not own.
 private static void KeepAbsences(Dictionary<string, byte[]> current, Dictionary<string, byte[]> previous) {
  if (previous == null) return;
  // Only null entries for valid asset paths are copied, and a key that current already has is
  // never overwritten.
  foreach (var file in previous.Where(f => f.Value == null && IsSharedPath(f.Key) && EnbStyles.Asset(f.Key)))
   if (!current.ContainsKey(file.Key)) current[file.Key] = null;
 }

 /// <summary>
 /// Reads one zip entry fully into memory. A missing entry, or a declared length that is negative
 /// or above limit, throws before reading.
 /// </summary>
 private static byte[] Entry(ZipArchiveEntry entry, long limit) {
  if (entry == null || entry.Length < 0 || entry.Length > limit) throw new IOException("Неверный размер сохранённой графики профиля.");
  using (var input = entry.Open()) using (var result = new MemoryStream()) {
   var buffer = new byte[64 * 1024]; int count;
   while ((count = input.Read(buffer, 0, buffer.Length)) > 0) {
    // Stops as soon as the data would exceed the declared length, so an entry that lies about its
    // size cannot grow the buffer past limit.
    if (result.Length + count > entry.Length) throw new IOException("Повреждён снимок графики профиля.");
    result.Write(buffer, 0, count);
   }
   if (result.Length != entry.Length) throw new IOException("Неполный снимок графики профиля.");
   return result.ToArray();
  }
 }

 /// <summary>
 /// Validates a snapshot zip and returns its path-to-bytes map. Each step throws IOException on the
 /// first failure.
 /// </summary>
 internal static Dictionary<string, byte[]> Decode(string root, byte[] data) {
  if (data == null || data.LongLength > MaxBytes) throw new IOException("Неверный снимок графики профиля.");
  using (var input = new MemoryStream(data))
  using (var zip = new ZipArchive(input, ZipArchiveMode.Read)) {
   // 7001 allows the manifest plus 7000 files; names that differ only in case count as duplicates.
   if (zip.Entries.Count > 7001 || zip.Entries.Select(e => e.FullName).Distinct(StringComparer.OrdinalIgnoreCase).Count() != zip.Entries.Count) throw new IOException("Повтор файлов в снимке графики.");
   var manifest = FileTransaction.Json.Deserialize<ProfileGraphicsManifest>(FileTransaction.Decode(Entry(zip.GetEntry("manifest.json"), 4000000)));
   // Only format 1 is accepted.
   if (manifest == null || manifest.Format != 1 || manifest.Files == null || manifest.Files.Length > 7000) throw new IOException("Неизвестный формат графики профиля.");
   var result = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase); long total = 0;
   foreach (var entry in manifest.Files) {
    // An absent file must have size 0 and an empty hash. A path must be allowed and not repeated,
    // and a present file may be at most 64 MiB.
    if (entry == null || string.IsNullOrWhiteSpace(entry.Path) || !Allowed(entry.Path) || result.ContainsKey(entry.Path) ||
     entry.Size < 0 || entry.Size > (64L << 20) || (!entry.Exists && (entry.Size != 0 || entry.Hash != ""))) throw new IOException("Недопустимый файл графики профиля.");
    // The total is summed from declared sizes before any file data is read.
    Maintenance.SafePath(root, entry.Path); total += entry.Size; if (total > MaxBytes) throw new IOException("Слишком большой снимок графики.");
    var bytes = entry.Exists ? Entry(zip.GetEntry("files/" + entry.Path), entry.Size) : null;
    if (bytes != null && (bytes.LongLength != entry.Size || Maintenance.Hash(bytes) != entry.Hash)) throw new IOException("Повреждён файл графики профиля: " + entry.Path);
    result.Add(entry.Path, bytes);
   }
   // Every shared target except the neural paths must appear in the manifest. The zip must hold
   // exactly the manifest plus one entry per present file; with three present and two absent files
   // that is four entries.
   if (SharedTargets.Except(NeuralRendering.SharedPaths).Any(p => !result.ContainsKey(p)) || zip.Entries.Count != 1 + manifest.Files.Count(f => f.Exists)) throw new IOException("Неполный снимок графики профиля.");
   // An older distributed snapshot predates the optional shared family. Keep
   // its explicit absence; never infer those files from current disk state.
   foreach (string path in NeuralRendering.SharedPaths) if (!result.ContainsKey(path)) result[path] = null;
   return result;
  }
 }

 /// <summary>
 /// Builds the zip that Decode accepts. Input limits are checked first, and the result is checked
 /// again after compression.
 /// </summary>
 internal static byte[] Encode(Dictionary<string, byte[]> files) {
  if (files.Count > 7000 || files.Any(f => !IsSharedPath(f.Key) || (f.Value != null && f.Value.LongLength > (64L << 20))) ||
   files.Sum(f => f.Value == null ? 0L : f.Value.LongLength) > MaxBytes) throw new IOException("Недопустимый набор сохранённой графики профиля.");
  using (var result = new MemoryStream()) {
   Action<string, byte[]> write = null;
   using (var zip = new ZipArchive(result, ZipArchiveMode.Create, true)) {
    // Entries are sorted by path, ignoring case, so equal maps produce the same manifest order.
    var manifest = new ProfileGraphicsManifest { Files = files.OrderBy(f => f.Key, StringComparer.OrdinalIgnoreCase).Select(f => new ProfileGraphicsEntry { Path = f.Key,
     Exists = f.Value != null, Size = f.Value == null ? 0 : f.Value.Length, Hash = f.Value == null ? "" : Maintenance.Hash(f.Value) }).ToArray() };
    // A fixed 1980-01-01 timestamp keeps entry metadata the same across runs.
    write = (path, bytes) => { var e = zip.CreateEntry(path, CompressionLevel.Optimal); e.LastWriteTime = new DateTimeOffset(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);
     using (var stream = e.Open()) stream.Write(bytes, 0, bytes.Length); };
    foreach (var entry in manifest.Files.Where(f => f.Exists)) write("files/" + entry.Path, files[entry.Path]);
    // The manifest is written after the file entries.
    write("manifest.json", FileTransaction.Bytes(FileTransaction.Json.Serialize(manifest)));
   }
   // The archive is disposed first, so its directory is written before the bytes are copied out;
   // the leaveOpen flag keeps the stream readable.
   var packed = result.ToArray(); if (packed.LongLength > MaxBytes) throw new IOException("Слишком большой снимок графики профиля.");
   return packed;
  }
 }

 /// <summary>
 /// Refuses a snapshot over MaxBytes before reading it. Callers treat null as no snapshot saved.
 /// </summary>
 private static byte[] Snapshot(string root, string profile) {
  string path = Maintenance.SafePath(root, PathFor(profile)); if (File.Exists(path) && new FileInfo(path).Length > MaxBytes) throw new IOException("Слишком большой снимок графики профиля.");
  return FileTransaction.Read(path);
 }

 private static string Active(byte[] data) {
  if (data == null) return null;
  if (data.Length > 4096) throw new IOException("Повреждено имя активного профиля графики.");
  // Surrounding whitespace is trimmed before the name check, so a trailing newline is tolerated.
  string name = FileTransaction.Decode(data).Trim();
  if (!DistributionProfiles.ValidName(name)) throw new IOException("Повреждено имя активного профиля графики.");
  return name;
 }

 /// <summary>
 /// Builds the exchange to destination without writing anything. The current disk state is saved
 /// into the previously active profile's snapshot, and disk is moved to the destination snapshot.
 /// Example: marker "A" and destination "B" save disk into A's zip, diff disk against B's zip, and
 /// set the marker to "B".
 /// </summary>
 public static GraphicsProfilePlan Plan(string root, string source, string destination) {
  RequireProfile(root, destination);
  string active = Maintenance.SafePath(root, ActivePath);
  if (File.Exists(active) && new FileInfo(active).Length > 4096) throw new IOException("Повреждено имя активного профиля графики.");
  var plan = new GraphicsProfilePlan(); var oldActive = FileTransaction.Read(active);
  // Without an active profile marker the source profile is taken as the
  // previously selected one.
  string previous = Active(oldActive) ?? source;
  // Sources holds the bytes that each planned change was based on; Verify receives the plan with
  // them.
  plan.Sources[ActivePath] = oldActive; plan.Profiles = new[] { destination };
  var changes = new List<FileChange>();
  // When previous already equals destination, no files move and only the marker is written.
  if (!string.Equals(previous, destination, StringComparison.OrdinalIgnoreCase)) {
   var current = Capture(root); plan.Shared = current;
   if (DistributionProfiles.ValidName(previous) && Directory.Exists(Maintenance.SafePath(root, "MO2/profiles/" + previous))) {
    // The old marker may be present even after its local profile was deleted or
    // renamed. Only a still existing previous profile receives the globally
    // current files.
    RequireProfile(root, previous); plan.Profiles = new[] { previous, destination };
    var oldBytes = Snapshot(root, previous); string oldPath = PathFor(previous);
    plan.Sources[oldPath] = oldBytes;
    var oldFiles = oldBytes == null ? null : Decode(root, oldBytes);
    KeepAbsences(current, oldFiles);
    // A snapshot is written when none existed or when its content differs from disk.
    if (oldBytes == null || !Same(oldFiles, current)) changes.Add(new FileChange(oldPath, oldBytes, Encode(current)));
   }
   var destinationBytes = Snapshot(root, destination);
   plan.Sources[PathFor(destination)] = destinationBytes;
   var destinationFiles = destinationBytes == null ? null : Decode(root, destinationBytes);
   // A destination with no snapshot and a mod list that enables "VELRELIX DLSS 5" keeps
   // destinationFiles null, so disk files stay untouched.
   if (destinationFiles == null) {
    // Only an empty data slot may be filled from the current managed state, and
    // only when the destination's mod list does not enable neural rendering;
    // then the shared neural rendering files are removed.
    string modlist = "MO2/profiles/" + destination + "/modlist.txt";
    var modlistBytes = FileTransaction.Read(Maintenance.SafePath(root, modlist));
    plan.Sources[modlist] = modlistBytes;
    if (modlistBytes == null) throw new IOException("Отсутствует список модов профиля.");
    if (!SettingsStore.Active(FileTransaction.Decode(modlistBytes), "VELRELIX DLSS 5"))
     destinationFiles = NeuralRendering.WithoutNeural(current);
   }
   if (destinationFiles != null) {
    // One change for every path whose bytes differ between disk and the destination set, including
    // null on either side.
    foreach (string path in current.Keys.Union(destinationFiles.Keys, StringComparer.OrdinalIgnoreCase)) {
     byte[] from = current.ContainsKey(path) ? current[path] : null, to = destinationFiles.ContainsKey(path) ? destinationFiles[path] : null;
     if (!FileTransaction.Equal(from, to)) changes.Add(new FileChange(path, from, to));
    }
   }
  }
  // The marker change is always queued; the filter below drops it and every other no-op change.
  changes.Add(new FileChange(ActivePath, oldActive, FileTransaction.Bytes(destination)));
  plan.Changes = changes.Where(c => !FileTransaction.Equal(c.Before, c.After)).ToArray();
  plan.Verify(root); return plan;
 }

 /// <summary>
 /// Source and destination are both the store's profile, so the previous profile comes from the
 /// marker. Without a marker only the marker is written.
 /// </summary>
 public static void Activate(SettingsStore store, Action guard) {
  if (guard != null) guard(); var plan = Plan(store.Root, store.ProfileName, store.ProfileName);
  if (plan.Changes.Length == 0) return;
  // The guard and Verify run again inside the commit callback; the guard is also called before
  // planning.
  FileTransaction.Commit(store.Root, plan.Changes, "profile", () => { if (guard != null) guard(); plan.Verify(store.Root); }, store.ProfileName);
 }

 /// <summary>
 /// Adds to a pending change list a refresh of the current profile's snapshot, built from disk with
 /// the allowed changes applied over it.
 /// </summary>
 internal static GraphicsProfilePlan Remember(SettingsStore store, IEnumerable<FileChange> source) {
  RequireProfile(store.Root, store.ProfileName);
  var changes = source.ToList(); var before = Capture(store.Root);
  var after = new Dictionary<string, byte[]>(before, StringComparer.OrdinalIgnoreCase); string path = PathFor(store.ProfileName);
  var oldBytes = Snapshot(store.Root, store.ProfileName);
  var oldFiles = oldBytes == null ? null : Decode(store.Root, oldBytes);
  KeepAbsences(after, oldFiles);
  foreach (var change in changes.Where(c => Allowed(c.Path))) after[change.Path] = change.After;
  // The refresh is added only if the caller did not already change the snapshot, at least one
  // change is real, and the new set differs from the saved one.
  if (!changes.Any(c => c.Path.Equals(path, StringComparison.OrdinalIgnoreCase)) &&
   changes.Any(c => !FileTransaction.Equal(c.Before, c.After)) && (oldBytes == null || !Same(oldFiles, after)))
   changes.Add(new FileChange(path, oldBytes, Encode(after)));
  return new GraphicsProfilePlan { Changes = changes.ToArray(), Shared = before, Profiles = new[] { store.ProfileName }, Sources = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase) { { path, oldBytes } } };
 }

 /// <summary>
 /// Maps each personal ENB asset path to its hash, or to null for an explicit absence. Files equal
 /// to the first style's package are left out. Any failure becomes a warning and the map gathered
 /// so far is returned.
 /// </summary>
 internal static Dictionary<string, string> PersonalAssets(string root, List<string> warnings = null) {
  var assets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
  try {
   if (!Directory.Exists(Maintenance.SafePath(root, "MO2/profiles"))) return assets;
   string marker = Maintenance.SafePath(root, ActivePath);
   if (File.Exists(marker) && new FileInfo(marker).Length > 4096) throw new IOException("Повреждено имя активного профиля графики.");
   // The profile comes from the marker, then from DistributionProfiles.Selected, then from a fixed
   // default name.
   string profile = Active(FileTransaction.Read(marker)) ?? DistributionProfiles.Selected(root);
   if (string.IsNullOrWhiteSpace(profile)) profile = "Velrelix 2.2 - Personal 18+";
   RequireProfile(root, profile);
   var bytes = Snapshot(root, profile); bool personal = bytes == null;
   Dictionary<string, byte[]> chosen;
   if (bytes != null) chosen = Decode(root, bytes);
   else {
    string selectionPath = Maintenance.SafePath(root, "IxleZo/enb-selection.json");
    if (File.Exists(selectionPath) && new FileInfo(selectionPath).Length > 4000000) throw new IOException("Слишком большое описание выбранного ENB.");
    EnbSelection selection = EnbStyles.Selection(root);
    // With no snapshot and no selection, or with the first style selected, there is nothing
    // personal to report.
    if (selection == null || selection.Id == EnbStyles.All[0].Id) return assets;
    chosen = EnbStyles.Package(root, EnbStyles.All.Single(s => s.Id == selection.Id));
   }
   Dictionary<string, byte[]> original = null;
   try {
    original = EnbStyles.Package(root, EnbStyles.All[0]);
   } catch (IOException e) { if (warnings != null) warnings.Add("Исходный ENB недоступен; подтверждённые личным снимком файлы сохранены: " + e.Message);
   } catch (InvalidDataException e) { if (warnings != null) warnings.Add("Исходный ENB повреждён; подтверждённые личным снимком файлы сохранены: " + e.Message);
   } catch (ArgumentException e) { if (warnings != null) warnings.Add("Исходный ENB повреждён; подтверждённые личным снимком файлы сохранены: " + e.Message);
   }
   foreach (var file in chosen.Where(f => IsSharedPath(f.Key) && EnbStyles.Asset(f.Key))) {
    byte[] originalBytes = null; if (original != null) original.TryGetValue(file.Key, out originalBytes);
    if (file.Value == null) assets[file.Key] = null;
    else if (original == null || !FileTransaction.Equal(file.Value, originalBytes)) assets[file.Key] = Maintenance.Hash(file.Value);
   }
   // Only without a snapshot are files of the original package missing from the chosen package
   // recorded as absences.
   if (personal && original != null)
    foreach (var file in original.Where(f => IsSharedPath(f.Key) && EnbStyles.Asset(f.Key) && !chosen.ContainsKey(f.Key))) assets[file.Key] = null;
  } catch (IOException e) { if (warnings != null) warnings.Add("Не удалось подтвердить личные файлы ENB: " + e.Message);
  } catch (InvalidDataException e) { if (warnings != null) warnings.Add("Не удалось подтвердить личные файлы ENB: " + e.Message);
  } catch (ArgumentException e) { if (warnings != null) warnings.Add("Не удалось подтвердить личные файлы ENB: " + e.Message); }
  return assets;
 }

 /// <summary>
 /// Applies an update only where the snapshot still holds the value the update replaces. A snapshot
 /// with X=v1 and a change of v1 to v2 gets v2, while a customised X is kept. Returns the same
 /// array when nothing changes.
 /// </summary>
 internal static byte[] RebaseSnapshot(string root, byte[] before, IEnumerable<FileChange> source) {
  var files = Decode(root, before); bool changed = false;
  foreach (var change in source) {
   // Any path that is not a shared path fails the whole snapshot.
   if (!IsSharedPath(change.Path)) throw new IOException("Недопустимый файл обновления графики.");
   if (FileTransaction.Equal(change.Before, change.After)) continue;
   byte[] current; bool known = files.TryGetValue(change.Path, out current);
   // An explicitly absent asset that the update also treats as absent stays
   // absent in the snapshot.
   if (known && current == null && change.Before == null && EnbStyles.Asset(change.Path)) continue;
   if (!FileTransaction.Equal(current, change.Before)) continue;
   files[change.Path] = change.After; changed = true;
  }
  return changed ? Encode(files) : before;
 }

 // Migrates every saved local graphics profile snapshot to an update of the
 // shared graphics files. A snapshot that cannot be read is left unchanged.
 internal static FileChange[] Rebase(string root, IEnumerable<FileChange> source, List<string> warnings = null) {
  // Only real changes to shared paths are carried into snapshots.
  var changes = source.Where(c => IsSharedPath(c.Path) && !FileTransaction.Equal(c.Before, c.After)).ToArray();
  if (changes.Length == 0) return new FileChange[0];
  // One path may appear only once, so each update has a single before and after value.
  if (changes.Select(c => c.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != changes.Length)
   throw new IOException("Повтор файлов обновления графики.");
  foreach (var change in changes) Maintenance.SafePath(root, change.Path);
  string profilesRoot = Maintenance.SafePath(root, "MO2/profiles");
  if (!Directory.Exists(profilesRoot)) return new FileChange[0];
  var result = new List<FileChange>();
  string[] profiles = Directory.GetDirectories(profilesRoot);
  // Up to 2500 profile folders are scanned.
  if (profiles.Length > 2500) throw new IOException("Слишком много профилей для обновления графики.");
  foreach (string folder in profiles) {
   string name = Path.GetFileName(folder);
   // Folders with invalid names are skipped without a warning.
   if (!DistributionProfiles.ValidName(name)) continue;
   string path = PathFor(name);
   try {
    var before = Snapshot(root, name);
    // Profiles that never saved a snapshot need no update.
    if (before == null) continue;
    byte[] after = RebaseSnapshot(root, before, changes);
    if (!FileTransaction.Equal(before, after)) result.Add(new FileChange(path, before, after));
   } catch (IOException e) {
    if (warnings != null) warnings.Add("Графика профиля «" + name + "» оставлена без изменений: " + e.Message);
   } catch (InvalidDataException e) {
    if (warnings != null) warnings.Add("Графика профиля «" + name + "» оставлена без изменений: " + e.Message);
   } catch (ArgumentException e) {
    if (warnings != null) warnings.Add("Графика профиля «" + name + "» оставлена без изменений: " + e.Message);
   }
  }
  return result.ToArray();
 }
}
