/*
 * Creates, lists, checks and restores zip backups of one playthrough's settings and saves, and
 * writes diagnostic reports on the game folder. Every relative path passes through SafePath, which
 * rejects unusual segments and reparse points before a file is touched. Create writes a .partial
 * archive, checks it with Verify, rescans the files and only then renames it into place. Restore
 * runs the same Verify, then computes per-file changes, takes a pre-restore backup through Create
 * and applies the changes one by one, rolling back the applied ones in reverse order on any
 * failure. Diagnose gathers the checks into text lines, and Report adds log tails to that text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

static class Maintenance {
  public const string BackupDir = "IxleZo/Backups";
  public const string ReportDir = "IxleZo/Reports";
  /// <summary>
  /// Cap shared by single entries, manifest totals and whole backups: 512 MiB, which is 536,870,912
  /// bytes.
  /// </summary>
  const long MaxBytes = 512L * 1024 * 1024;
  /// <summary>
  /// Matched exactly and case-sensitively by Allowed, Scope and Restore, because Contains on a
  /// string array uses default equality.
  /// </summary>
  static readonly string[] VisualConfigs = new[] {
    "enblocal.ini", "enbseries.ini", "enbseries/enbframegeneration.ini",
    "enbseries/enbantialiasing.ini", "enbseries/enbeffectpostpass.fx.ini"
  };

  /// <summary>
  /// A fresh serializer each call, with the JSON length limit raised to 16,000,000 characters.
  /// </summary>
  static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 16000000 }; }
  /// <summary>
  /// Returns the SHA-256 digest as 64 lowercase hex characters with no dashes, the form stored in
  /// manifests and baseline lists.
  /// </summary>
  public static string Hash(byte[] bytes) {
    using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
  }
  /// <summary>
  /// Streams the file into the hash instead of loading it whole, giving the same string format as
  /// Hash.
  /// </summary>
  public static string HashFile(string path) {
    using (var sha = SHA256.Create()) using (var s = File.OpenRead(path))
      return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
  }

  /// <summary>
  /// Does nothing when the DLL does not resolve through the modlist, and throws only when the
  /// resolved file's SHA-256 equals one of the two listed digests. A copy with any other content
  /// passes.
  /// </summary>
  internal static void ValidateFollowerCollision(string root, string modlist) {
    string dll = ModSettings.ResolveOptional(root, modlist, "SKSE/Plugins/DynamicCombatCollision.dll");
    if (dll == null) return;
    string h = HashFile(SafePath(root, dll));
    if (h == "859f0ebde35929061d7a3eff1ba570d7bc1a13ecff278a34c88a32967fb84f17" ||
        h == "12a0932a9622c92c0f44912a5f334312248629d454681192db348d6ed1dc9f6b")
      throw new IOException("Снова активна библиотека Dynamic Combat Collision, отключённая при исправлении найма спутников: " + dll + ". Инструкция восстановления: Reports / Спутники 2.3 — исправление найма.txt.");
  }

  /// <summary>
  /// Only runs when plugins.txt holds the exact line "*DynDOLOD.esp", asterisk included and
  /// ignoring case. It returns those of the ten expected paths (seven scripts and three data files)
  /// that the modlist does not resolve. An empty result means all ten resolve or the plugin line is
  /// absent.
  /// </summary>
  internal static string[] DynDOLODSupportMissing(string root, string modlist, string[] plugins) {
    if (!plugins.Any(p => p.Trim().Equals("*DynDOLOD.esp", StringComparison.OrdinalIgnoreCase))) return new string[0];
    string[] names = { "Alias", "Master", "MCM", "ObjectActivator", "ObjectEnabler", "Plugin", "Quest" };
    var paths = names.Select(n => "Scripts/SHESON_DynDOLOD_" + n + ".pex")
      .Concat(new[] { "SKSE/Plugins/DynDOLOD.DLL", "SKSE/Plugins/DynDOLOD_Data/DynDOLOD_NG_Worlds.txt",
                      "Meshes/DynDOLOD/lod/version.ini" });
    return paths.Where(p => ModSettings.ResolveOptional(root, modlist, p) == null).ToArray();
  }
  /// <summary>
  /// Reads an INI-like file and returns the trimmed non-comment lines of one section. Lines before
  /// any header belong to the section named "", so they match only when wanted is "". The 16 MiB
  /// cap is checked before reading.
  /// </summary>
  static string[] LODSection(string path, string wanted) {
    if (new FileInfo(path).Length > 16L * 1048576L) throw new IOException("Слишком большой файл данных: " + Path.GetFileName(path));
    var rows = new List<string>(); string section = "";
    foreach (string raw in File.ReadLines(path)) {
      string line = raw.Trim();
      if (line.Length == 0 || line.StartsWith(";")) continue;
      if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
      if (section.Equals(wanted, StringComparison.OrdinalIgnoreCase)) rows.Add(line);
    }
    return rows.ToArray();
  }
  /// <summary>
  /// Yields a value only when the [Config] section has exactly one such key. With zero keys, or
  /// with two keys even if they are equal, it returns "". Callers treat "" as a missing token.
  /// </summary>
  static string LODToken(string path) {
    string[] rows = LODSection(path, "Config").Where(l => l.StartsWith("bunchofnumbers=", StringComparison.OrdinalIgnoreCase)).ToArray();
    return rows.Length == 1 ? rows[0].Substring(rows[0].IndexOf('=') + 1).Trim() : "";
  }
  /// <summary>
  /// Collects readable problem lines instead of throwing. IO and access errors become one final
  /// issue line, and the issues found before that point are kept.
  /// </summary>
  internal static string[] DynDOLODDataIssues(string root, string modlist, string[] plugins) {
    var issues = new List<string>();
    if (!plugins.Any(p => p.Trim().Equals("*DynDOLOD.esp", StringComparison.OrdinalIgnoreCase))) return issues.ToArray();
    string wp = ModSettings.ResolveOptional(root, modlist, "SKSE/Plugins/DynDOLOD_Data/DynDOLOD_NG_Worlds.txt");
    if (wp == null) return issues.ToArray();
    try {
      string worlds = SafePath(root, wp), token = LODToken(worlds);
      string[] names = LODSection(worlds, "Worlds");
      // Returning here keeps an empty token away from the comparisons below. An empty token would
      // match every world file token and every plugin, because IndexOf("") is 0.
      if (token.Length == 0) { issues.Add("В списке миров нет единственного идентификатора генерации."); return issues.ToArray(); }
      if (names.Length == 0) issues.Add("Список миров DynDOLOD пуст или повреждён.");
      // Duplicate world names, compared without regard to case, are checked once, and names that
      // cannot be one file-name segment are reported instead of being built into a path.
      foreach (string n in names.Distinct(StringComparer.OrdinalIgnoreCase)) {
        if (n == "." || n == ".." || n.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) { issues.Add("Недопустимое имя мира в данных DynDOLOD."); continue; }
        string item = "DynDOLOD_NG_" + n + ".txt", rel = "SKSE/Plugins/DynDOLOD_Data/" + item;
        string p = ModSettings.ResolveOptional(root, modlist, rel);
        if (p == null) issues.Add("Отсутствует " + item);
        else if (!LODToken(SafePath(root, p)).Equals(token, StringComparison.OrdinalIgnoreCase)) issues.Add("Другой комплект генерации: " + item);
      }
      // Each plugin is read whole as ASCII and searched for the token text, ignoring case. Files
      // over 128 MiB are reported as unverifiable rather than loaded.
      foreach (string item in new[] { "DynDOLOD.esm", "DynDOLOD.esp" }) {
        string p = ModSettings.ResolveOptional(root, modlist, item);
        if (p == null) { issues.Add("Отсутствует " + item); continue; }
        string full = SafePath(root, p);
        if (new FileInfo(full).Length > 128L * 1048576L) { issues.Add("Не удалось сверить идентификатор: " + item); continue; }
        string blob = Encoding.ASCII.GetString(File.ReadAllBytes(full));
        if (blob.IndexOf(token, StringComparison.OrdinalIgnoreCase) < 0) issues.Add("Идентификатор генерации не совпадает с " + item);
      }
    } catch (IOException e) { issues.Add("Не удалось прочитать данные DynDOLOD: " + e.Message); }
    catch (UnauthorizedAccessException e) { issues.Add("Нет доступа к данным DynDOLOD: " + e.Message); }
    return issues.ToArray();
  }

  /// <summary>
  /// Accepts only forward-slash relative paths with no empty, "." or ".." segment, no backslash and
  /// no colon. For example, "a//b" and "../x" both throw. It then checks the root and each existing
  /// prefix (root/a, then root/a/b) for the reparse-point attribute. Segments that do not exist yet
  /// are allowed, so callers can create new files.
  /// </summary>
  public static string SafePath(string root, string relative) {
    if (string.IsNullOrWhiteSpace(relative) || relative.Contains('\\') || relative.Contains(':') ||
        relative.Split('/').Any(x => x == ".." || x == "." || x.Length == 0)) throw new IOException("Неверный путь файла обслуживания.");
    string full = FileTransaction.Within(root, relative);
    string cur = Path.GetFullPath(root);
    if ((File.GetAttributes(cur) & FileAttributes.ReparsePoint) != 0) throw new IOException("Папка сборки является ссылкой.");
    foreach (string part in relative.Split('/')) {
      cur = Path.Combine(cur, part);
      if ((File.Exists(cur) || Directory.Exists(cur)) &&
          (File.GetAttributes(cur) & FileAttributes.ReparsePoint) != 0)
        throw new IOException("Обслуживание не проходит через ссылки: " + relative);
    }
    return full;
  }
  /// <summary>
  /// Settings files are recognised by extension alone, ignoring case: .ini, .json or .toml.
  /// </summary>
  static bool Config(string p) { return new[] { ".ini", ".json", ".toml" }.Contains(Path.GetExtension(p).ToLowerInvariant()); }
  /// <summary>
  /// Matches any path with a "/saves/" segment, ignoring case. A path beginning with "saves/" has
  /// no leading slash, so it does not match.
  /// </summary>
  static bool Save(string p) { return p.IndexOf("/saves/", StringComparison.OrdinalIgnoreCase) >= 0; }
  /// <summary>
  /// The profile must be the one named exception or start with "IxleZo - ". It also can't
  /// contain invalid file-name characters, so it is safe as one path segment.
  /// </summary>
  static void ProfileName(string name) {
    if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
        name == "." || name == ".." || (name != "Velrelix 2.2 - Personal 18+" && !name.StartsWith("IxleZo - ", StringComparison.Ordinal)))
      throw new IOException("Неизвестное прохождение в резервной копии.");
  }
  // Save-relative whitelist: no arbitrary drive tree is included.
  internal static bool Allowed(string path, string profile) {
    string pf = "MO2/profiles/" + profile + "/";
    if (path.StartsWith(pf, StringComparison.OrdinalIgnoreCase)) {
      string rel = path.Substring(pf.Length);
      if (rel.StartsWith("saves/", StringComparison.OrdinalIgnoreCase))
        return new[] { ".ess", ".skse" }.Contains(Path.GetExtension(path).ToLowerInvariant()) && rel.Split('/').Length == 2;
      return (!rel.Contains('/') && Config(rel)) ||
        new[] { "modlist.txt", "plugins.txt", "loadorder.txt", "archives.txt" }.Contains(rel.ToLowerInvariant());
    }
    return ((path.StartsWith("MO2/mods/Personal Settings/", StringComparison.OrdinalIgnoreCase) ||
             path.StartsWith("MO2/overwrite/", StringComparison.OrdinalIgnoreCase)) && Config(path)) ||
      VisualConfigs.Contains(path) || EnbStyles.Asset(path) || path == "IxleZo/enb-selection.json" ||
      path == "IxleZo/night-lighting.json";
  }
  /// <summary>
  /// Lazily yields forward-slash relative paths, files before subfolders, depth first. Each file
  /// path goes through SafePath, so a reparse point found during enumeration throws in the middle
  /// of iteration. A missing folder yields nothing.
  /// </summary>
  static IEnumerable<string> Walk(string root, string relative) {
    string dir = SafePath(root, relative);
    if (!Directory.Exists(dir)) yield break;
    foreach (string file in Directory.GetFiles(dir)) {
      string rel = relative + "/" + Path.GetFileName(file);
      SafePath(root, rel); yield return rel;
    }
    foreach (string child in Directory.GetDirectories(dir))
      foreach (string rel in Walk(root, relative + "/" + Path.GetFileName(child))) yield return rel;
  }
  /// <summary>
  /// Builds the file set a backup covers, after validating the profile name. The result is
  /// deduplicated and sorted without regard to case, so Create can compare two scans with
  /// SequenceEqual to detect additions or removals during copying.
  /// </summary>
  static string[] Scope(string root, string profile) {
    ProfileName(profile);
    var paths = new List<string>();
    foreach (string dir in new[] { "MO2/profiles/" + profile, "MO2/mods/Personal Settings", "MO2/overwrite" })
      paths.AddRange(Walk(root, dir).Where(p => Allowed(p, profile)));
    paths.AddRange(VisualConfigs.Where(p => File.Exists(SafePath(root, p))));
    paths.AddRange(Walk(root, "enbseries").Where(EnbStyles.Asset));
    if (File.Exists(SafePath(root, "IxleZo/enb-selection.json"))) paths.Add("IxleZo/enb-selection.json");
    if (File.Exists(SafePath(root, "IxleZo/night-lighting.json"))) paths.Add("IxleZo/night-lighting.json");
    return paths.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray();
  }

  /// <summary>
  /// Copies the entry into memory in 64 KiB reads and never holds more bytes than the declared
  /// length. For example, with a declared length of 100, a stream that yields 120 bytes throws
  /// during the read that would pass 100.
  /// </summary>
  static byte[] ReadEntry(ZipArchiveEntry e) {
    if (e.Length < 0 || e.Length > MaxBytes) throw new IOException("Слишком большой файл резервной копии.");
    using (Stream s = e.Open()) using (var ms = new MemoryStream()) {
      var buffer = new byte[1 << 16]; int n;
      while ((n = s.Read(buffer, 0, buffer.Length)) > 0) {
        if (ms.Length + n > e.Length) throw new IOException("Неверный размер файла в архиве.");
        ms.Write(buffer, 0, n);
      }
      // Zip32 stores an exact uncompressed size. A compressed-stream cap alone
      // does not prevent a short member (especially manifest.json) from being
      // silently truncated or expanded. Reject every size mismatch.
      if (ms.Length != e.Length) throw new IOException("Неверный размер файла в архиве.");
      return ms.ToArray();
    }
  }
  /// <summary>
  /// Rejects a manifest that is missing or over 8,000,000 bytes, has the wrong format or release,
  /// or lists more than 10,000 files. Entries must be non-empty, sized within the cap, unique
  /// without regard to case and no larger than 512 MiB in total. The manifest must also list the
  /// profile's modlist.txt and plugins.txt, which Restore later reads by key.
  /// </summary>
  static SnapshotManifest Manifest(ZipArchive z) {
    ZipArchiveEntry me = z.GetEntry("manifest.json");
    if (me == null || me.Length > 8000000) throw new IOException("Нет корректного описания резервной копии.");
    SnapshotManifest m = Json().Deserialize<SnapshotManifest>(Encoding.UTF8.GetString(ReadEntry(me)));
    if (m == null || m.Format != 1 || m.Release != "2.3" || m.Files == null || m.Files.Count > 10000)
      throw new IOException("Неподдерживаемая резервная копия.");
    ProfileName(m.Profile);
    if (m.Files.Any(f => f == null || string.IsNullOrEmpty(f.Path) || string.IsNullOrEmpty(f.Hash) || f.Size < 0 || f.Size > MaxBytes) ||
        m.Files.Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != m.Files.Count ||
        m.Files.Sum(f => f.Size) > MaxBytes) throw new IOException("Неверный список файлов резервной копии.");
    if (!m.Files.Any(f => f.Path == "MO2/profiles/" + m.Profile + "/modlist.txt") ||
        !m.Files.Any(f => f.Path == "MO2/profiles/" + m.Profile + "/plugins.txt"))
      throw new IOException("В копии отсутствует состав прохождения.");
    return m;
  }
  /// <summary>
  /// Opens the archive read-only and checks the manifest against the entries. Each listed path must
  /// pass SafePath and Allowed and have a files/ entry of the listed size and hash. The manifest
  /// object is returned only after every entry checks out.
  /// </summary>
  internal static SnapshotManifest Verify(string root, string archive) {
    using (ZipArchive z = ZipFile.OpenRead(archive)) {
      SnapshotManifest m = Manifest(z);
      // Exact closure: no extra member and no duplicate case-insensitive path.
      if (z.Entries.Count != m.Files.Count + 1 ||
          z.Entries.Select(e => e.FullName).Distinct(StringComparer.OrdinalIgnoreCase).Count() != z.Entries.Count)
        throw new IOException("Лишние или повторяющиеся файлы в архиве.");
      foreach (SnapshotEntry f in m.Files) {
        SafePath(root, f.Path);
        if (!Allowed(f.Path, m.Profile)) throw new IOException("Запрещённый файл в резервной копии.");
        ZipArchiveEntry ze = z.GetEntry("files/" + f.Path);
        if (ze == null || ze.Length != f.Size || Hash(ReadEntry(ze)) != f.Hash) throw new IOException("Повреждена резервная копия: " + f.Path);
      }
      return m;
    }
  }

  /// <summary>
  /// The guard runs before scanning and again after verification, so the caller can abort at either
  /// point. The returned path is the final .zip, which exists only after every check has passed.
  /// </summary>
  public static string Create(string root, string profile, string label, Action guard) {
    if (guard != null) guard();
    string[] paths = Scope(root, profile);
    long total = paths.Sum(p => new FileInfo(SafePath(root, p)).Length);
    if (total > MaxBytes) throw new IOException("Копия превышает 512 МБ. Перенеси старые сохранения в отдельный архив.");
    string dir = SafePath(root, BackupDir); Directory.CreateDirectory(dir);
    // Needs at least twice the source size plus 64 MiB free on the backup drive. For example, 100
    // MiB of files needs 264 MiB free.
    if (new DriveInfo(Path.GetPathRoot(dir)).AvailableFreeSpace < total * 2 + 64L * 1048576)
      throw new IOException("Недостаточно свободного места для проверенной копии.");
    // The name starts with a local timestamp down to milliseconds and ends with six hex characters
    // from a new GUID. Sorting by name then follows creation time, which List relies on.
    string full = Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".zip");
    string partial = full + ".partial";
    SnapshotManifest manifest = new SnapshotManifest { Profile = profile, Created = DateTime.Now.ToString("o"), Label = label };
    try {
      using (ZipArchive z = ZipFile.Open(partial, ZipArchiveMode.Create)) {
        foreach (string rel in paths) {
          byte[] data = File.ReadAllBytes(SafePath(root, rel));
          ZipArchiveEntry e = z.CreateEntry("files/" + rel, System.IO.Compression.CompressionLevel.Optimal);
          using (Stream s = e.Open()) s.Write(data, 0, data.Length);
          manifest.Files.Add(new SnapshotEntry { Path = rel, Size = data.Length, Hash = Hash(data) });
        }
        ZipArchiveEntry me = z.CreateEntry("manifest.json");
        // The manifest is written last and without a BOM, after every file entry has filled in its
        // size and hash.
        using (var w = new StreamWriter(me.Open(), new UTF8Encoding(false))) w.Write(Json().Serialize(manifest));
      }
      // Verify reopens the finished partial file, so the check reads what was actually written to
      // disk rather than the in-memory data.
      Verify(root, partial);
      if (guard != null) guard();
      // A second scan and a full rehash confirm that no settings file was added, removed or edited
      // while the archive was being written.
      if (!Scope(root, profile).SequenceEqual(paths))
        throw new IOException("Список настроек изменился во время копирования. Повтори создание копии.");
      foreach (SnapshotEntry f in manifest.Files) {
        string cur = SafePath(root, f.Path);
        if (HashFile(cur) != f.Hash) throw new IOException("Файл изменился во время копирования: " + f.Path);
      }
      File.Move(partial, full);
      return full;
    } finally {
      // After a successful Move the partial file no longer exists, so this deletes leftovers only
      // when a step before the rename failed.
      if (File.Exists(partial)) File.Delete(partial);
    }
  }
  /// <summary>
  /// Returns restore points for one profile only. Archives that fail to open or that have a bad
  /// manifest are skipped silently instead of failing the listing. With the timestamp names Create
  /// writes, descending name order puts the newest first, and Diagnose relies on that through
  /// points[0].
  /// </summary>
  public static RestorePoint[] List(string root, string profile) {
    string dir = SafePath(root, BackupDir);
    if (!Directory.Exists(dir)) return new RestorePoint[0];
    var result = new List<RestorePoint>();
    foreach (string file in Directory.GetFiles(dir, "*.zip").OrderByDescending(p => p)) {
      try {
        SafePath(root, BackupDir + "/" + Path.GetFileName(file));
        using (ZipArchive z = ZipFile.OpenRead(file)) {
          SnapshotManifest m = Manifest(z);
          if (m.Profile == profile) result.Add(new RestorePoint { File = file, Profile = m.Profile, Created = m.Created, Label = m.Label });
        }
      } catch (IOException) { // skip unreadable/foreign archive in list
      } catch (InvalidDataException) {
      } catch (ArgumentException) {
      } catch (InvalidOperationException) {
      }
    }
    return result.ToArray();
  }
  /// <summary>
  /// A null value means the file should not exist, so the target is deleted. Otherwise the data is
  /// written to a uniquely named sibling and swapped in with Replace, or with Move when there is no
  /// target. Leftover temp files are removed in every case.
  /// </summary>
  static void Atomic(string path, byte[] data) {
    if (data == null) { if (File.Exists(path)) File.Delete(path); return; }
    Directory.CreateDirectory(Path.GetDirectoryName(path));
    string temp = path + ".nr-maintenance-" + Guid.NewGuid().ToString("N");
    try {
      File.WriteAllBytes(temp, data);
      if (File.Exists(path)) File.Replace(temp, path, null, true);
      else File.Move(temp, path);
    } finally { if (File.Exists(temp)) File.Delete(temp); }
  }
  /// <summary>
  /// Returns the pre-restore backup path, or "" when the backup already matches the current files
  /// and nothing is written.
  /// </summary>
  public static string Restore(string root, string profile, string archive, bool saves, Action guard) {
    if (guard != null) guard();
    ProfileName(profile);
    // The archive must be the file of the same name inside the backup folder after full-path
    // resolution. A copy stored elsewhere is refused even if its content is valid.
    string resolved = SafePath(root, "IxleZo/Backups/" + Path.GetFileName(archive));
    if (!string.Equals(Path.GetFullPath(archive), resolved, StringComparison.OrdinalIgnoreCase))
      throw new IOException("Выбери копию из папки обслуживания.");
    SnapshotManifest m = Verify(root, archive);
    if (m.Profile != profile) throw new IOException("Копия относится к другому прохождению. Сначала выбери его в разделе модов.");
    // Backups without this shader file are treated as lacking graphics. Restoring one is allowed
    // only while the selected ENB style is 0.
    bool hasGraphics = m.Files.Any(f => f.Path == "enbseries/enbeffect.fx");
    if (!hasGraphics && EnbStyles.Selected(root) != 0)
      throw new IOException("В этой старой копии нет шейдеров ENB. Сначала выбери стиль «WELBELIO» или используй новую полную копию.");
    var data = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
    // The archive is reopened here, so every entry is rehashed against the manifest that Verify
    // accepted. Saves are included only when the saves flag is set.
    using (ZipArchive z = ZipFile.OpenRead(archive))
      foreach (SnapshotEntry f in m.Files.Where(f => saves || !Save(f.Path))) {
        var ze = z.GetEntry("files/" + f.Path);
        if (ze == null) throw new IOException("Архив изменился во время чтения.");
        byte[] b = ReadEntry(ze);
        if (b.LongLength != f.Size || Hash(b) != f.Hash) throw new IOException("Архив изменился во время чтения.");
        data.Add(f.Path, b);
      }
    // Both keys always exist here: Manifest requires them, and they have no "/saves/" segment, so
    // the saves filter never drops them.
    Playthroughs.Validate(root, FileTransaction.Decode(data["MO2/profiles/" + profile + "/modlist.txt"]),
      FileTransaction.Decode(data["MO2/profiles/" + profile + "/plugins.txt"]));
    // Current non-save files missing from the backup are queued for deletion. For a backup without
    // graphics, ENB assets and the two selection JSON files are kept, while the visual config
    // files are still removed.
    foreach (string rel in Scope(root, profile).Where(p => !Save(p)))
      if (!data.ContainsKey(rel) && (hasGraphics ||
          (!EnbStyles.Asset(rel) && rel != "IxleZo/enb-selection.json" &&
           rel != "IxleZo/night-lighting.json") || VisualConfigs.Contains(rel)))
        data.Add(rel, null);
    // Each change pairs the current bytes with the target bytes. Files whose content already
    // matches are dropped.
    FileChange[] changes = data.Select(p => new FileChange(p.Key, FileTransaction.Read(SafePath(root, p.Key)), p.Value))
      .Where(c => !FileTransaction.Equal(c.Before, c.After)).ToArray();
    if (changes.Length == 0) return "";
    // The current state is backed up with the same guard before the first write, so even a failed
    // restore leaves a restore point behind.
    string preRestore = Create(root, profile, "Перед восстановлением", guard);
    var applied = new List<FileChange>();
    try {
      foreach (FileChange c in changes) {
        if (guard != null) guard();
        string path = SafePath(root, c.Path);
        byte[] current = FileTransaction.Read(path);
        // Preserve every raced external edit and stop instead of overwriting it.
        if (!FileTransaction.Equal(current, c.Before)) throw new IOException("Настройки изменились в другой программе.");
        Atomic(path, c.After); applied.Add(c);
        // The written file is read back and compared, so a write that did not land is treated like
        // any other failure and triggers rollback.
        if (!FileTransaction.Equal(FileTransaction.Read(path), c.After)) throw new IOException("Ошибка проверки записанного файла.");
      }
      return preRestore;
    } catch (Exception ex) {
      var rollbackErrors = new List<string>();
      // Rollback runs newest first and writes each original value back, deleting files that did
      // not exist before. Errors are collected so one failed file does not stop the rest.
      foreach (FileChange c in applied.AsEnumerable().Reverse()) {
        try { Atomic(SafePath(root, c.Path), c.Before); }
        catch (Exception rollbackError) { rollbackErrors.Add(c.Path + ": " + rollbackError.Message); }
      }
      if (rollbackErrors.Count > 0)
        throw new IOException("Восстановление прервано. Копия текущего состояния: " + preRestore +
          ". Не удалось вернуть: " + string.Join("; ", rollbackErrors), ex);
      // When every rollback succeeds, the original exception is rethrown unchanged.
      throw;
    }
  }
  /// <summary>
  /// Errors counts failed checks and Warnings counts advisory findings. Text holds every line
  /// joined by the platform newline.
  /// </summary>
  public static DiagnosticResult Diagnose(string root, string profile) {
    var result = new DiagnosticResult(); var lines = new List<string>();
    // The named exception profile is shown by a fixed label instead of its name.
    lines.Add("WELBELIO 2.3 · SydaNia"); lines.Add(DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
    lines.Add("Прохождение: " + (profile == "Velrelix 2.2 - Personal 18+" ? "Основное" : profile)); lines.Add("");
    // Each check records where its output starts and inserts its status line there, above any
    // detail lines it added. For example, with 5 lines so far, a check that adds "  Графика: ..."
    // ends with "ОК · name" at index 5 and the detail at 6. A check that adds an "ИЗМЕНЕНО ·" line
    // gets no OK line. An exception adds an error line and increments Errors.
    Action<string, Action> check = delegate(string name, Action action) {
      int mark = lines.Count;
      try { action(); if (!lines.Skip(mark).Any(s => s.StartsWith("ИЗМЕНЕНО ·"))) lines.Insert(mark, "ОК · " + name); }
      catch (Exception e) { result.Errors++; lines.Insert(mark, "ОШИБКА · " + name + ": " + e.Message); }
    };
    check("Файлы запуска", delegate { string[] m = GameLaunch.Missing(root, profile); if (m.Length > 0) throw new IOException(string.Join(", ", m)); });
    string modpath = SafePath(root, "MO2/profiles/" + profile + "/modlist.txt");
    string pluginpath = SafePath(root, "MO2/profiles/" + profile + "/plugins.txt");
    check("Моды, обязательные плагины и порядок зависимостей", delegate { Playthroughs.Validate(root, File.ReadAllText(modpath), File.ReadAllText(pluginpath)); });
    check("Защита исправления найма спутников", delegate { ValidateFollowerCollision(root, File.ReadAllText(modpath)); });
    // This check runs only when plugins.txt has the exact bridge plugin line with its asterisk.
    if (File.ReadAllLines(pluginpath).Any(p => p.Equals("*IxleZo - Launcher Bridge.esp", StringComparison.OrdinalIgnoreCase)))
      check("Связь персонажа с лаунчером", delegate {
        string modlist = File.ReadAllText(modpath);
        string origin = "MO2/mods/IxleZo - Launcher Bridge 2.3/";
        foreach (string id in new[] { "Scripts/NRCharacterBridge.pex", "Scripts/NRCharacterAlias.pex", "Scripts/vl_configmenu.pex", "SEQ/IxleZo - Launcher Bridge.seq" }) {
          string p = ModSettings.ResolveOptional(root, modlist, id);
          // Each bridge file must resolve to the bridge mod's own folder. A copy from any other
          // mod counts as overridden and fails the check.
          if (p == null || !p.Equals(origin + id, StringComparison.OrdinalIgnoreCase)) throw new IOException("Не найден или перекрыт файл связи: " + id);
        }
        foreach (string id in new[] { "SKSE/Plugins/PapyrusUtil.dll", "SKSE/Plugins/SkyrimOutfitSystemSE.dll", "SKSE/Plugins/skee64.dll" })
          if (ModSettings.ResolveOptional(root, modlist, id) == null) throw new IOException("Нет зависимости: " + id);
      });
    // A negative index from Identify means the executable matched none of the known variants.
    check("Версия файла запуска", delegate { int v = LaunchSetup.Identify(File.ReadAllBytes(SafePath(root, "SkyrimSE.exe"))); if (v < 0) throw new IOException("Неизвестный файл игры"); lines.Add("  Skyrim 1.6.1170 · " + LaunchSetup.Variants[v].Label); });
    check("Настройки лаунчера", delegate {
      var g = new SettingsStore(root, profile);
      foreach (string id in g.Targets) if (!File.Exists(SafePath(root, id))) throw new IOException("Нет файла: " + id);
      var mods = new ModSettings(root, profile); if (mods.LoadErrors.Count > 0) throw new IOException(string.Join("; ", mods.LoadErrors.Values));
      // A negative preset index is shown as a custom setting instead of being used as an array
      // index.
      lines.Add("  Графика: " + (g.DetectPreset() < 0 ? "своя" : SettingsStore.Names[g.DetectPreset()]));
    });
    if (FullGrass.Enabled(File.ReadAllText(modpath))) check("Совместимость FullGrass и DynDOLOD", delegate {
      FullGrass.Validate(new SettingsStore(root, profile), File.ReadAllText(modpath)); });
    // Without the baseline list the integrity check is skipped and a warning is counted instead.
    // With it, each listed file is checked for existence, size and hash, in that order.
    string baseline = SafePath(root, "IxleZo/Releases/2.3-critical.json");
    if (File.Exists(baseline)) check("Целостность критических файлов версии 2.3", delegate {
      var expected = Json().Deserialize<List<SnapshotEntry>>(File.ReadAllText(baseline));
      var changed = new List<string>();
      foreach (SnapshotEntry e in expected) { string p = SafePath(root, e.Path); if (!File.Exists(p) || new FileInfo(p).Length != e.Size || HashFile(p) != e.Hash) changed.Add(e.Path); }
      // Changed files count as one warning, not as an error, and the "ИЗМЕНЕНО ·" line stops check
      // from adding its OK line.
      if (changed.Count > 0) { result.Warnings++; lines.Add("ИЗМЕНЕНО · файлов относительно 2.3: " + changed.Count); lines.AddRange(changed.Select(p => "  " + p)); }
      else lines.Add("  Совпадает файлов: " + expected.Count);
    });
    else { result.Warnings++; lines.Add("ЗАМЕЧАНИЕ · Нет перечня контрольных сумм 2.3."); }
    RestorePoint[] points = List(root, profile);
    lines.Add("Копии текущего прохождения: " + points.Length);
    // Only the newest backup is fully verified. Older ones are just counted.
    if (points.Length > 0) check("Последняя резервная копия", delegate { Verify(root, points[0].File); });
    else { result.Warnings++; lines.Add("ЗАМЕЧАНИЕ · Создай первую точку восстановления."); }
    string savedir = SafePath(root, "MO2/profiles/" + profile + "/saves");
    // Only top-level .ess files are counted. A save counts as paired when a .skse file with the
    // same base name sits beside it.
    if (Directory.Exists(savedir)) { string[] ess = Directory.GetFiles(savedir, "*.ess"); int pairs = ess.Count(p => File.Exists(Path.ChangeExtension(p, ".skse"))); lines.Add("Сохранения: " + ess.Length + " · с парным файлом SKSE: " + pairs); if (pairs < ess.Length) { result.Warnings++; lines.Add("ЗАМЕЧАНИЕ · У части сохранений нет парного файла SKSE."); } }
    // Missing list files give an empty plugin list and an empty modlist, so the two checks below
    // return no findings instead of throwing.
    string[] plugins = File.Exists(pluginpath) ? File.ReadAllLines(pluginpath).Select(l => l.Trim()).ToArray() : new string[0];
    string[] missingSupport = DynDOLODSupportMissing(root, File.Exists(modpath) ? File.ReadAllText(modpath) : "", plugins);
    if (missingSupport.Length > 0) {
      result.Warnings++;
      lines.Add("DYNDОLOD · Не хватает активных служебных файлов. Проверь включение Resources SE и DLL NG and Scripts. Подробности: Reports / DynDOLOD 2.3 — восстановление.txt.");
      lines.AddRange(missingSupport.Select(p => "  " + p));
    }
    string[] dynIssues = DynDOLODDataIssues(root, File.Exists(modpath) ? File.ReadAllText(modpath) : "", plugins);
    // The consistency line is added only when both checks are clean and the plugin is listed, so
    // an inactive plugin produces no line at all.
    if (dynIssues.Length > 0) { result.Warnings++; lines.Add("DYNDОLOD · Комплект данных требует внимания:"); lines.AddRange(dynIssues.Select(s => "  " + s)); }
    else if (missingSupport.Length == 0 && plugins.Any(p => p.Equals("*DynDOLOD.esp", StringComparison.OrdinalIgnoreCase)))
      lines.Add("DYNDОLOD · Служебные файлы доступны; файлы миров и идентификаторы генерации согласованы. Это проверка файлов, а не работы в игре.");
    // FrozenLands always adds a warning. The patch plugin only changes which message is shown.
    if (plugins.Any(l => l.Equals("*FrozenLands.esm", StringComparison.OrdinalIgnoreCase))) {
      result.Warnings++;
      if (plugins.Any(l => l.Equals("*IxleZo - FrozenLands Routes.esp", StringComparison.OrdinalIgnoreCase)))
        lines.Add("ЧАСТИЧНО ИСПРАВЛЕНО · Патч маршрутов FrozenLands включён. Проверены отдельные проходы; оставшиеся конфликты навигации и полная совместимость ещё не закрыты. Подробности: Reports / FrozenLands 2.3 — фиксация текущего патча.txt.");
      else lines.Add("ИЗВЕСТНЫЙ КОНФЛИКТ · FrozenLands включён без патча IxleZo - FrozenLands Routes. Аудит выявил несовместимые связи навигации с соседними модами. Подробности: Reports / Навигация 2.3 — седьмой этап.txt.");
    }
    if (plugins.Any(l => l.Equals("*RavenRockReborn.esp", StringComparison.OrdinalIgnoreCase))) {
      result.Warnings++;
      lines.Add("ИЗВЕСТНЫЙ ВОПРОС · В связях с RavenRockReborn остаются неверные номера треугольников навигации. Используемых внешних ссылок на удалённые NAVM числовая проверка не нашла; проходимость NPC ещё требует проверки. Подробности: Reports / Навигация 2.3 — седьмой этап.txt.");
    }
    // These fixed absolute paths produce information lines only. They never change Errors or
    // Warnings.
    string[] tools = { @"C:/DynDOLOD/TexGenx64.exe", @"C:/DynDOLOD/DynDOLODx64.exe", @"D:/PGPatcher/PGPatcher.exe" };
    foreach (string tool in tools) if (!File.Exists(tool)) lines.Add("СПРАВОЧНО · Внешний инструмент не установлен: " + Path.GetFileName(tool));
    // At most one audit line is added, and the first report file found takes precedence.
    if (File.Exists(SafePath(root, "IxleZo/Reports/DynDOLOD 2.3 — восстановление.txt")))
      lines.Add("ПОСЛЕДНИЙ АУДИТ · Восстановлена служебная часть DynDOLOD текущего профиля и исправлены удаления крупных объектов. Работа после изменения в игре ещё не проверена. Остальные вопросы навигации, Conditional Expressions и моделей остаются в отчётах.");
    else if (File.Exists(SafePath(root, "IxleZo/Reports/Скрипты и ресурсы 2.3 — обслуживание.txt")))
      lines.Add("ПОСЛЕДНИЙ АУДИТ · Исправлен вызов скрипта Коллегии. В отчёте отдельно отмечены открытые вопросы DynDOLOD, Conditional Expressions и моделей. Исчезновение сообщений в игре после этого обслуживания ещё не проверялось.");
    lines.Add(""); lines.Add("Проверка файлов не заменяет проверку всех квестов и записей в игре. Обычные замены текстур и переводов не считаются ошибками.");
    result.Text = string.Join(Environment.NewLine, lines); return result;
  }
  /// <summary>
  /// Writes the diagnosis to a new timestamped file in the reports folder and returns its path.
  /// </summary>
  public static string Report(string root, string profile) {
    DiagnosticResult r = Diagnose(root, profile);
    string dir = SafePath(root, ReportDir); Directory.CreateDirectory(dir);
    string full = Path.Combine(dir, "Отчёт-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".txt");
    var sb = new StringBuilder(r.Summary + "\r\n\r\n" + r.Text);
    var logs = new List<string> {
      SafePath(root, "_CodexNotes/ixlezo-errors.log"), SafePath(root, "_CodexNotes/video-background-errors.log")
    };
    string skse = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "My Games", "Skyrim Special Edition", "SKSE");
    logs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "My Games", "Skyrim Special Edition", "Logs", "Script", "Papyrus.0.log"));
    if (Directory.Exists(skse)) {
      logs.AddRange(new[] { "skse64.log", "EngineFixes.log", "CrashLogger.log" }.Select(n => Path.Combine(skse, n)));
      // Only the two crash logs with the latest write times are included.
      logs.AddRange(Directory.GetFiles(skse, "crash-*.log").OrderByDescending(File.GetLastWriteTimeUtc).Take(2));
    }
    foreach (string source in logs.Where(File.Exists)) {
      try { FileInfo fi = new FileInfo(source); sb.AppendLine("\r\n--- " + Path.GetFileName(source) + " · " + fi.LastWriteTime.ToString("s") + " ---");
        // ReadWrite sharing lets logs that other programs hold open still be read. Only the last
        // 64,000 bytes of each log are kept.
        using (var fs = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
          fs.Seek(Math.Max(0, fs.Length - 64000), SeekOrigin.Begin);
          using (var sr = new StreamReader(fs, Encoding.UTF8)) sb.AppendLine(sr.ReadToEnd());
        }
      } catch (IOException e) { sb.AppendLine("Журнал недоступен: " + e.Message); }
    }
    // The user-profile path is replaced before the game root. A root inside the profile therefore
    // appears with the %USERPROFILE% prefix, and the second replacement no longer matches it.
    string text = sb.ToString().Replace(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "%USERPROFILE%").Replace(root, "%SKYRIM%");
    // The report is written as UTF-8 with a byte-order mark.
    File.WriteAllText(full, text, new UTF8Encoding(true)); return full;
  }
}
