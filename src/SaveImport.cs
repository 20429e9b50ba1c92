/*
 * Finds Skyrim save files (.ess, each with an optional same-named .skse cosave) in every Mod
 * Organizer profile's saves folder and in the Windows Documents save folder, and copies chosen
 * ones into the saves folder of the currently selected profile. Scan records a byte snapshot of
 * the target profile's settings files and the size, write time and SHA-256 of each save. Import
 * rechecks that snapshot with VerifyTarget at many checkpoints and stops on any mismatch. Copies
 * are staged in a per-import history folder and described by a journal written before anything
 * enters the saves folder. Files are then moved in one by one; a failure, or an interrupted
 * earlier run found by RecoverLocked, deletes the moved copies again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal static class SaveImport {
    /// <summary>
    /// Root-relative folder holding the import lock file and one GUID-named folder per import, each
    /// with its staged copies and its journal.json.
    /// </summary>
    private const string History = "_CodexNotes/save-import";
    /// <summary>
    /// Files whose bytes form a profile's snapshot in TargetState, together with the launcher
    /// marker and ModOrganizer.ini; a change to them between scan and import aborts the import.
    /// </summary>
    private static readonly string[] ProfileFiles = new string[] {
        "settings.ini", "modlist.txt", "plugins.txt", "loadorder.txt",
        "ixlezo-profile.json"
    };
    /// <summary>
    /// Produces an absolute path without the \\?\ or \\?\UNC\ long-path prefix and without a
    /// trailing separator, so paths from different sources compare equal in Same and in the HashSet
    /// lookups. For example, \\?\UNC\srv\share\x\ becomes \\srv\share\x.
    /// </summary>
    private static string Full(string path) { string value = Path.GetFullPath(path); if (value.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) value = @"\\" + value.Substring(8); else if (value.StartsWith(@"\\?\", StringComparison.Ordinal)) value = value.Substring(4); return value.TrimEnd(Path.DirectorySeparatorChar); }
    private static string Io(string path) { return FileTransaction.NativePath(path); }
    /// <summary>
    /// Listing results are mapped back through Full so they match the normalized form used for
    /// comparisons.
    /// </summary>
    private static string[] Files(string path) { return Directory.GetFiles(Io(path)).Select(Full).ToArray(); }
    private static string[] Directories(string path) { return Directory.GetDirectories(Io(path)).Select(Full).ToArray(); }
    private static bool Same(string a, string b) { return string.Equals(Full(a), Full(b), StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Throws IOException when the path or any existing ancestor, up to the drive root, carries the
    /// ReparsePoint attribute (a symbolic link or junction). Components that do not exist are
    /// passed over, so a file can be checked before it is created. The loop ends when
    /// Path.GetDirectoryName returns null at the root.
    /// </summary>
    internal static void Safe(string path) {
        string current = Full(path);
        while (!string.IsNullOrEmpty(current)) {
            if ((File.Exists(Io(current)) || Directory.Exists(Io(current))) && (File.GetAttributes(Io(current)) & FileAttributes.ReparsePoint) != 0) throw new IOException("Папки и файлы-ссылки не поддерживаются при переносе сохранений.");
            current = Path.GetDirectoryName(current);
        }
    }
    /// <summary>
    /// Resolves a relative path under root through FileTransaction.Within, then applies the
    /// reparse-point check to the result.
    /// </summary>
    private static string At(string root, string relative) { string path = FileTransaction.Within(root, relative); Safe(path); return path; }
    /// <summary>
    /// Accepts only one plain file or folder name: not blank, equal to its own GetFileName (so it
    /// has no separators), free of invalid characters, and neither "." nor "..". Profile names,
    /// save names and journal entries all go through this check.
    /// </summary>
    private static bool SafeName(string name) { return !String.IsNullOrWhiteSpace(name) && name == Path.GetFileName(name) && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && name != "." && name != ".."; }
    /// <summary>
    /// The name is rejected before a path is built, so a value like "..\x" never reaches
    /// FileTransaction.Within.
    /// </summary>
    private static string ProfileDir(string root, string profile) {
        if (!SafeName(profile)) throw new IOException("Недопустимое имя профиля.");
        return At(root, "MO2/profiles/" + profile);
    }
    /// <summary>
    /// A profile is usable when its name passes both validators and does not start with a dot, and
    /// its folder exists. It must also meet one of three conditions: it has both modlist.txt and
    /// plugins.txt, it is the single profile named below, or it is an "IxleZo - " profile whose
    /// ixlezo-profile.json is present.
    /// </summary>
    private static bool AvailableProfile(string root, string name) {
        if (!DistributionProfiles.ValidName(name) || !SafeName(name) || name.StartsWith(".", StringComparison.Ordinal)) return false;
        string directory = ProfileDir(root, name);
        if (!Directory.Exists(Io(directory))) return false;
        string metadata = At(root, "MO2/profiles/" + name + "/ixlezo-profile.json");
        return new string[] { "modlist.txt", "plugins.txt" }.All(
            delegate(string file) { return File.Exists(Io(At(root, "MO2/profiles/" + name + "/" + file))); })
            || name.Equals("Velrelix 2.2 - Personal 18+", StringComparison.OrdinalIgnoreCase)
            || (name.StartsWith("IxleZo - ", StringComparison.Ordinal)
            && File.Exists(Io(metadata)));
    }
    /// <summary>
    /// Decides which profile receives imported saves. A selection from
    /// DistributionProfiles.Selected overrides the launcher marker file. When either one is
    /// present, the named folder must exist (matched case-insensitively) and be usable, and the
    /// folder's on-disk casing is returned. With neither, the first usable profile in sorted order
    /// that is not flagged "diagnostic" is chosen.
    /// </summary>
    private static string CurrentProfile(string root) {
        string marker = At(root, "_CodexNotes/launcher-profile.txt");
        string organizer = At(root, "MO2/ModOrganizer.ini");
        bool markerExists = File.Exists(Io(marker));
        string requested = markerExists ? File.ReadAllText(Io(marker)).Trim() : "";
        string distribution = DistributionProfiles.Selected(root);
        // ModOrganizer.ini records a selection, but DistributionProfiles could not resolve it;
        // stopping here keeps the import from falling back to some other profile.
        if (distribution.Length == 0 && File.Exists(Io(organizer))
            && OrganizerLaunchConfig.HasSelection(File.ReadAllText(Io(organizer)))) {
            throw new IOException("Не удалось прочитать выбранный профиль Mod Organizer. Выбери профиль в Mod Organizer и повтори поиск сохранений.");
        }
        if (distribution.Length > 0) requested = distribution;
        string profiles = At(root, "MO2/profiles");
        // Folder names are sorted with the named profile first and the rest case-insensitively,
        // which fixes the fallback order used below.
        string[] available = Directory.Exists(Io(profiles))
            ? Directories(profiles).Select(delegate(string path) { return Path.GetFileName(path); })
                .OrderBy(delegate(string n) { return n.Equals("Velrelix 2.2 - Personal 18+", StringComparison.OrdinalIgnoreCase) ? 0 : 1; })
                .ThenBy(delegate(string n) { return n; }, StringComparer.OrdinalIgnoreCase).ToArray()
            : new string[0];
        // An empty marker file still takes this branch with an empty request, which matches no
        // folder and throws.
        if (markerExists || distribution.Length > 0) {
            string exact = available.FirstOrDefault(delegate(string n) { return n.Equals(requested, StringComparison.OrdinalIgnoreCase); });
            if (exact == null || !AvailableProfile(root, exact)) throw new IOException("Выбранный профиль отсутствует или недоступен. Выбери существующий профиль в Mod Organizer и повтори поиск сохранений.");
            return exact;
        }
        // A candidate whose files cannot be read is skipped instead of ending the search.
        foreach (string candidate in available) {
            try {
                if (AvailableProfile(root, candidate) && !ProfileNames.Flag(
                        ProfileNames.Metadata(Io(At(root,
                        "MO2/profiles/" + candidate + "/ixlezo-profile.json"))),
                        "diagnostic")) return candidate;
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
        }
        throw new IOException("Нет доступного профиля для сохранений.");
    }
    /// <summary>
    /// The display name is the trimmed customName from the profile's metadata, or the folder name
    /// when that is empty.
    /// </summary>
    private static string ProfileLabel(string root, string name) {
        Dictionary<string, object> metadata = ProfileNames.Metadata(Io(At(root, "MO2/profiles/" + name + "/ixlezo-profile.json")));
        string custom = ProfileNames.Text(metadata, "customName").Trim();
        return custom.Length > 0 ? custom : name;
    }
    /// <summary>
    /// Hashes from the start of the stream and rewinds afterwards, so a locked stream can be hashed
    /// and then copied without being reopened. The result is 64 lowercase hex characters, the form
    /// ValidateJournal expects.
    /// </summary>
    private static string Digest(Stream stream) { stream.Position = 0; using (SHA256 sha = SHA256.Create()) { string result = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); stream.Position = 0; return result; } }
    private static string Digest(string path) { Safe(path); using (FileStream stream = new FileStream(Io(path), FileMode.Open, FileAccess.Read, FileShare.Read)) return Digest(stream); }
    /// <summary>
    /// Minimal INI scan that returns true only when a LocalSaves line set to true or 1 appears
    /// inside the [General] section; names are compared case-insensitively.
    /// "[General]\nLocalSaves=1" gives true, while the same line under another section, or
    /// LocalSaves=false, gives false.
    /// </summary>
    private static bool LocalSaves(string text) { string section = ""; foreach (string raw in text.Replace("\r", "").Split('\n')) { string line = raw.Trim(); if (line.StartsWith("[")) section = line.Trim('[', ']').Trim(); else if (section.Equals("General", StringComparison.OrdinalIgnoreCase) && Regex.Match(line, @"^LocalSaves\s*=\s*(true|1)\s*$", RegexOptions.IgnoreCase).Success) return true; } return false; }
    /// <summary>
    /// Snapshots the raw bytes of the launcher marker, ModOrganizer.ini and each file in
    /// ProfileFiles, keyed by root-relative path with case-insensitive keys. A settings.ini that is
    /// null or has local saves off stops the scan. The saves path is checked for reparse points
    /// even before it exists.
    /// </summary>
    private static Dictionary<string, byte[]> TargetState(string root, string profile) {
        string profileDir = ProfileDir(root, profile);
        if (!Directory.Exists(Io(profileDir))) throw new IOException("Выбранный профиль не найден.");
        Dictionary<string, byte[]> state = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        state.Add("_CodexNotes/launcher-profile.txt", FileTransaction.Read(At(root, "_CodexNotes/launcher-profile.txt")));
        state.Add("MO2/ModOrganizer.ini", FileTransaction.Read(At(root, "MO2/ModOrganizer.ini")));
        foreach (string file in ProfileFiles) { string relative = "MO2/profiles/" + profile + "/" + file; state.Add(relative, FileTransaction.Read(At(root, relative))); }
        byte[] settings = state["MO2/profiles/" + profile + "/settings.ini"];
        if (settings == null || !LocalSaves(FileTransaction.Decode(settings))) throw new IOException("У выбранного профиля отключены отдельные сохранения. Включи «Локальные сохранения» в MO2 и повтори поиск.");
        Safe(Path.Combine(profileDir, "saves"));
        return state;
    }
    /// <summary>
    /// Confirms that the scan still describes the live state: the same root, the same current
    /// profile (ordinal comparison), and snapshot files whose bytes match the ones recorded by
    /// Scan.
    /// </summary>
    private static void VerifyTarget(string root, SaveImportScan scan) {
        if (!Same(root, scan.Root) || CurrentProfile(root) != scan.TargetProfile) throw new IOException("Выбран другой профиль. Выполни поиск сохранений заново.");
        Dictionary<string, byte[]> current = TargetState(root, scan.TargetProfile);
        if (current.Any(delegate(KeyValuePair<string, byte[]> pair) { return !scan.TargetState.ContainsKey(pair.Key) || !FileTransaction.Equal(pair.Value, scan.TargetState[pair.Key]); })) throw new IOException("Настройки профиля изменились. Выполни поиск сохранений заново.");
    }
    public static SaveImportScan Scan(string root) { return Scan(root, Environment.GetFolderPath(Environment.SpecialFolder.Personal)); }
    /// <summary>
    /// A blank documents value skips the Documents source; root is normalized first so that
    /// scan.Root compares equal later in VerifyTarget.
    /// </summary>
    internal static SaveImportScan Scan(string root, string documents) {
        root = Full(root); Safe(root); string profile = CurrentProfile(root);
        SaveImportScan scan = new SaveImportScan { Root = root, Documents = documents, TargetProfile = profile, TargetLabel = ProfileLabel(root, profile), TargetState = TargetState(root, profile) };
        List<SaveImportSource> groups = new List<SaveImportSource>();
        List<string> warnings = new List<string>();
        HashSet<string> dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string destination = Path.Combine(ProfileDir(root, profile), "saves");
        string profilesDir = At(root, "MO2/profiles");
        // Every profile's saves folder becomes a candidate source, including unusable or
        // diagnostic profiles. Names starting with a dot or failing SafeName are ignored, and
        // AddSource excludes the target's own folder.
        foreach (string profileDir in Directories(profilesDir).OrderBy(delegate(string p) { return p; }, StringComparer.OrdinalIgnoreCase)) { string name = Path.GetFileName(profileDir); if (!name.StartsWith(".", StringComparison.Ordinal) && SafeName(name)) AddSource(groups, warnings, dirs, Path.Combine(profileDir, "saves"), name, "Профиль MO2: " + name, destination); }
        // The game's own save folder under Documents\My Games, outside MO2.
        if (!String.IsNullOrWhiteSpace(documents)) AddSource(groups, warnings, dirs, Path.Combine(documents, "My Games", "Skyrim Special Edition", "Saves"), "documents", "Документы Windows", destination);
        // A final VerifyTarget reports any settings change made while the sources were being read
        // now, instead of at import time.
        scan.Sources = groups.ToArray(); scan.Warnings = warnings.ToArray(); VerifyTarget(root, scan); return scan;
    }
    /// <summary>
    /// Adds one source folder. A folder equal to the destination, or already seen (dirs holds
    /// normalized paths), is skipped, and so is a missing one. A failure on one save becomes a
    /// per-file warning that drops only that save. A failure on the folder itself becomes a folder
    /// warning that drops the whole source.
    /// </summary>
    private static void AddSource(List<SaveImportSource> groups, List<string> warnings, HashSet<string> dirs, string dir, string name, string label, string destination) {
        try {
            dir = Full(dir);
            if (Same(dir, destination) || !dirs.Add(dir)) return;
            Safe(dir);
            if (!Directory.Exists(Io(dir))) return;
            var entries = new List<SaveImportEntry>();
            string[] paths = Files(dir);
            foreach (string path in paths.Where(delegate(string p) { return Path.GetExtension(p).Equals(".ess", StringComparison.OrdinalIgnoreCase); }).OrderBy(delegate(string p) { return p; }, StringComparer.OrdinalIgnoreCase)) {
                try {
                Safe(path); string stem = Path.GetFileNameWithoutExtension(path);
                // The cosave is the .skse file with the same stem, matched case-insensitively
                // within the same listing.
                string[] companions = paths.Where(delegate(string p) { return Path.GetFileNameWithoutExtension(p).Equals(stem, StringComparison.OrdinalIgnoreCase) && Path.GetExtension(p).Equals(".skse", StringComparison.OrdinalIgnoreCase); }).ToArray();
                // This only happens when the folder holds names that differ just by case; the
                // pairing is ambiguous, so the save is skipped with a warning.
                if (companions.Length > 1) throw new IOException("Найдено несколько SKSE-файлов с одинаковым именем.");
                FileInfo ess = new FileInfo(Io(path));
                // Size, write time and hash are recorded for each part so that LockSave can detect
                // any later change. Bytes is the combined size of the .ess and .skse files and
                // feeds the free-space check.
                SaveImportEntry entry = new SaveImportEntry { Path = path, FileName = ess.Name, SourceLabel = label, LastWriteUtc = ess.LastWriteTimeUtc, EssTicks = ess.LastWriteTimeUtc.Ticks, EssBytes = ess.Length, Bytes = ess.Length, Hash = Digest(path), HasCosave = companions.Length == 1 };
                if (entry.HasCosave) {
                    Safe(companions[0]);
                    FileInfo cosave = new FileInfo(Io(companions[0]));
                    entry.CosavePath = Full(cosave.FullName);
                    entry.CosaveBytes = cosave.Length;
                    entry.CosaveTicks = cosave.LastWriteTimeUtc.Ticks;
                    entry.Bytes += cosave.Length;
                    entry.CosaveHash = Digest(cosave.FullName);
                }
                entries.Add(entry);
            } catch (IOException) {
                warnings.Add(label + ": не удалось прочитать «" + Path.GetFileName(path) + "». Этот файл пропущен.");
            } catch (UnauthorizedAccessException) {
                warnings.Add(label + ": нет доступа к «" + Path.GetFileName(path) + "». Этот файл пропущен.");
            }
            }
            // Saves are listed newest first, and a folder with no readable saves adds no source.
            if (entries.Count > 0) groups.Add(new SaveImportSource { Name = name, Label = label, Directory = dir, Saves = entries.OrderByDescending(delegate(SaveImportEntry s) { return s.LastWriteUtc; }).ToArray() });
        } catch (IOException) {
            warnings.Add(label + ": папка недоступна или является ссылкой.");
        } catch (UnauthorizedAccessException) {
            warnings.Add(label + ": нет доступа к папке сохранений.");
        }
    }
    /// <summary>
    /// Holds read handles on a chosen save's .ess and optional .skse, shared only for reading, so
    /// neither file can be written, deleted or renamed until disposal. PlanTargets fills in Skip,
    /// Destination and Renamed.
    /// </summary>
    private sealed class LockedSave : IDisposable {
        public SaveImportEntry Entry; public FileStream Ess, Cosave; public string Destination; public bool Skip, Renamed;
        public void Dispose() { if (Ess != null) Ess.Dispose(); if (Cosave != null) Cosave.Dispose(); }
    }
    /// <summary>
    /// The file is opened first and compared afterwards, so the length, write time and hash being
    /// checked belong to the content now held by this handle. On a mismatch or error, the handle is
    /// closed before the exception is rethrown.
    /// </summary>
    private static FileStream LockFile(string path, long length, long ticks, string hash) { Safe(path); FileStream stream = new FileStream(Io(path), FileMode.Open, FileAccess.Read, FileShare.Read); try { FileInfo info = new FileInfo(Io(path)); if (stream.Length != length || info.LastWriteTimeUtc.Ticks != ticks || Digest(stream) != hash) throw new IOException("Сохранение изменилось после поиска. Повтори поиск и выбор файлов."); return stream; } catch { stream.Dispose(); throw; } }
    /// <summary>
    /// Accepts only an entry object that came from this scan (reference comparison), then rechecks
    /// its file name and owning folder before locking it. A cosave that appeared after the scan
    /// also fails, since it would be left behind.
    /// </summary>
    private static LockedSave LockSave(SaveImportScan scan, SaveImportEntry entry) {
        if (!scan.Sources.SelectMany(delegate(SaveImportSource s) { return s.Saves; }).Any(delegate(SaveImportEntry e) { return ReferenceEquals(e, entry); })) throw new IOException("Сохранение отсутствует в результатах поиска.");
        if (!SafeName(entry.FileName) || entry.FileName != Path.GetFileName(entry.Path) || !Path.GetExtension(entry.FileName).Equals(".ess", StringComparison.OrdinalIgnoreCase)) throw new IOException("Недопустимое имя сохранения. Повтори поиск.");
        SaveImportSource owner = scan.Sources.Single(delegate(SaveImportSource s) { return s.Saves.Any(delegate(SaveImportEntry e) { return ReferenceEquals(e, entry); }); });
        if (!Same(Path.GetDirectoryName(entry.Path), owner.Directory) || entry.HasCosave != !String.IsNullOrEmpty(entry.CosavePath)) throw new IOException("Источник сохранения изменился. Повтори поиск.");
        LockedSave locked = new LockedSave { Entry = entry };
        try {
            locked.Ess = LockFile(entry.Path, entry.EssBytes, entry.EssTicks, entry.Hash);
            string expectedCosave = Path.ChangeExtension(entry.Path, ".skse");
            Safe(expectedCosave);
            if (entry.HasCosave) locked.Cosave = LockFile(entry.CosavePath, entry.CosaveBytes, entry.CosaveTicks, entry.CosaveHash);
            else if (File.Exists(Io(expectedCosave))) throw new IOException("У сохранения появился файл SKSE. Повтори поиск.");
            return locked;
        } catch { locked.Dispose(); throw; }
    }
    /// <summary>
    /// Identifies a save by content: the .ess hash plus the .skse hash, or a fixed marker when
    /// there is no cosave, so a save with a cosave never matches one without.
    /// </summary>
    private static string PairKey(string hash, string cosaveHash) { return hash + "|" + (cosaveHash ?? "без-skse"); }
    /// <summary>
    /// Builds a replacement name from the stem (cut to 150 characters), "_import_", the first 12
    /// hex characters of the SHA-256 of PairKey, and a counter when n is above 0. For "Save5.ess"
    /// the first attempt gives "Save5_import_&lt;12 hex&gt;.ess" and the next gives
    /// "Save5_import_&lt;12 hex&gt;_1.ess".
    /// </summary>
    private static string CollisionName(SaveImportEntry e, int n) {
        string stem = Path.GetFileNameWithoutExtension(e.FileName);
        if (stem.Length > 150) stem = stem.Substring(0, 150);
        string hash; using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(FileTransaction.Bytes(PairKey(e.Hash, e.CosaveHash)))).Replace("-", "").Substring(0, 12).ToLowerInvariant();
        return stem + "_import_" + hash + (n == 0 ? "" : "_" + n.ToString()) + ".ess";
    }
    /// <summary>
    /// Chooses the outcome for each locked save. Existing .ess files in the destination are hashed
    /// only when their size equals some selected .ess size, since no other file can match. A save
    /// keeps its name unless its .ess or .skse name is taken; otherwise CollisionName is tried
    /// until both names are free, and both are then reserved.
    /// </summary>
    private static void PlanTargets(string destination, List<LockedSave> saves) {
        HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase), pairs = new HashSet<string>(StringComparer.Ordinal);
        HashSet<long> essSizes = new HashSet<long>(saves.Select(delegate(LockedSave s) { return s.Entry.EssBytes; }));
        if (Directory.Exists(Io(destination))) {
            Safe(destination);
            foreach (string path in Files(destination)) names.Add(Path.GetFileName(path));
            foreach (string ess in Files(destination).Where(delegate(string p) { return Path.GetExtension(p).Equals(".ess", StringComparison.OrdinalIgnoreCase); })) {
                Safe(ess);
                if (!essSizes.Contains(new FileInfo(Io(ess)).Length)) continue;
                string cosave = Path.ChangeExtension(ess, ".skse");
                Safe(cosave);
                pairs.Add(PairKey(Digest(ess), File.Exists(Io(cosave)) ? Digest(cosave) : null));
            }
        }
        foreach (LockedSave item in saves) {
            string key = PairKey(item.Entry.Hash, item.Entry.CosaveHash);
            // Add returns false both for a save whose identical pair is already in the folder and
            // for a selected save equal to an earlier selected one; either way it is skipped.
            if (!pairs.Add(key)) { item.Skip = true; continue; }
            string candidate = item.Entry.FileName; int n = 0;
            while (names.Contains(candidate) || names.Contains(Path.ChangeExtension(candidate, ".skse"))) candidate = CollisionName(item.Entry, n++);
            names.Add(candidate); names.Add(Path.ChangeExtension(candidate, ".skse"));
            item.Destination = candidate; item.Renamed = !candidate.Equals(item.Entry.FileName, StringComparison.OrdinalIgnoreCase);
        }
    }
    /// <summary>
    /// Writes a new file (CreateNew fails if one exists), flushes it to disk and rewinds the input.
    /// It then re-reads the written file to confirm its SHA-256 equals the expected hash.
    /// </summary>
    private static void Stage(Stream input, string path, string hash) { Safe(path); using (FileStream output = new FileStream(Io(path), FileMode.CreateNew, FileAccess.Write, FileShare.None)) { input.Position = 0; input.CopyTo(output); output.Flush(true); input.Position = 0; } if (Digest(path) != hash) throw new IOException("Не удалось проверить резервную копию сохранения."); }
    /// <summary>
    /// Writes to a .tmp sibling and flushes it to disk. It then swaps the file in with
    /// File.Replace, or with File.Move on the first write, so the journal is replaced whole instead
    /// of being rewritten in place.
    /// </summary>
    private static void WriteJournal(string path, SaveImportJournal journal) { Safe(path); string temp = path + ".tmp"; Safe(temp); using (FileStream stream = new FileStream(Io(temp), FileMode.Create, FileAccess.Write, FileShare.None)) { byte[] data = FileTransaction.Bytes(FileTransaction.Json.Serialize(journal)); stream.Write(data, 0, data.Length); stream.Flush(true); } if (File.Exists(Io(path))) File.Replace(Io(temp), Io(path), null, true); else File.Move(Io(temp), Io(path)); }
    /// <summary>
    /// Checks a journal before anything acts on it. The profile must have a plain name, and there
    /// can be at most 200000 items. Each item must target a plain .ess or .skse name directly in
    /// that profile's saves folder, with a lowercase 64-hex hash, a non-negative size and a
    /// matching pair such as "3.ready" and "3.backup". All paths get the reparse-point check, and
    /// duplicate targets (compared case-insensitively) are rejected.
    /// </summary>
    private static void ValidateJournal(string root, string dir, SaveImportJournal journal) {
        if (journal == null || journal.Items == null || !SafeName(journal.Profile) || journal.Items.Length > 200000) throw new IOException("Повреждён журнал переноса сохранений.");
        string prefix = "MO2/profiles/" + journal.Profile + "/saves/";
        foreach (SaveImportJournalItem item in journal.Items) {
            if (item == null || item.Target == null || !item.Target.StartsWith(prefix, StringComparison.Ordinal) || !SafeName(item.Target.Substring(prefix.Length)) || !SafeName(item.Ready) || !SafeName(item.Backup) || !Regex.IsMatch(item.Hash ?? "", "^[a-f0-9]{64}$") || item.Bytes < 0) throw new IOException("Недопустимый файл в журнале переноса.");
            if (!Regex.IsMatch(item.Ready, @"^\d+\.ready$") || item.Backup != Path.ChangeExtension(item.Ready, ".backup")) throw new IOException("Недопустимая резервная копия в журнале переноса.");
            string ext = Path.GetExtension(item.Target);
            if (ext != ".ess" && ext != ".skse") throw new IOException("Недопустимый тип сохранения в журнале.");
            At(root, item.Target); Safe(Path.Combine(dir, item.Ready)); Safe(Path.Combine(dir, item.Backup));
        }
        if (journal.Items.Select(delegate(SaveImportJournalItem i) { return i.Target; }).Distinct(StringComparer.OrdinalIgnoreCase).Count() != journal.Items.Length) throw new IOException("Повтор файла в журнале переноса.");
    }
    /// <summary>
    /// Undoes a Prepared import. An item whose ready file is gone but whose target exists was moved
    /// in, so its target must be deleted; items still in ready form never reached the saves folder.
    /// Every such target is verified first, against both the backup and the recorded hash, and only
    /// then deleted. One altered file therefore stops the rollback before anything is removed, and
    /// source saves are not touched.
    /// </summary>
    private static void Rollback(string root, string dir, SaveImportJournal journal) {
        ValidateJournal(root, dir, journal);
        List<Tuple<SaveImportJournalItem, string, FileStream>> opened = new List<Tuple<SaveImportJournalItem, string, FileStream>>();
        try {
            foreach (SaveImportJournalItem item in journal.Items.Reverse()) {
                string ready = Path.Combine(dir, item.Ready), destination = At(root, item.Target);
                if (!File.Exists(Io(ready)) && File.Exists(Io(destination))) {
                    string backup = Path.Combine(dir, item.Backup);
                    if (!File.Exists(Io(backup)) || new FileInfo(Io(backup)).Length != item.Bytes || Digest(backup) != item.Hash)
                        throw new IOException("Повреждена резервная копия прерванного переноса. Исходные сохранения не изменены.");
                    // The file is shared for reading and deletion: other writers are kept out
                    // between the check and the deletion, while File.Delete below can still remove
                    // it.
                    FileStream copy = new FileStream(Io(destination), FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
                    opened.Add(Tuple.Create(item, destination, copy));
                    if (copy.Length != item.Bytes || Digest(copy) != item.Hash)
                        throw new IOException("Прерванный перенос: скопированный файл изменён другой программой. Автоматический откат остановлен; исходные сохранения сохранены.");
                }
            }
            foreach (Tuple<SaveImportJournalItem, string, FileStream> pair in opened) {
                Safe(pair.Item2);
                // A target that is already gone is passed over; one that changed since the first
                // pass stops the rollback.
                if (File.Exists(Io(pair.Item2))) {
                    if (Digest(pair.Item2) != pair.Item1.Hash) throw new IOException("Файл изменился во время восстановления. Автоматический откат остановлен.");
                    File.Delete(Io(pair.Item2));
                }
            }
        } finally { foreach (Tuple<SaveImportJournalItem, string, FileStream> pair in opened) pair.Item3.Dispose(); }
        // RolledBack is written only after all deletions, so an interrupted rollback stays
        // Prepared and is retried by the next recovery.
        journal.State = "RolledBack";
        WriteJournal(Path.Combine(dir, "journal.json"), journal);
    }
    /// <summary>
    /// Rolls back each unfinished import in the history folder, in folder-name order; both callers
    /// hold ImportLock while it runs. Folders not named as a 32-digit GUID, or lacking
    /// journal.json, are ignored. A journal that is unreadable, invalid or in an unknown state
    /// throws, which stops recovery and leaves later folders for the next attempt.
    /// </summary>
    private static void RecoverLocked(string root, Action guard) {
        string history = At(root, History);
        if (!Directory.Exists(Io(history))) return;
        foreach (string dir in Directories(history).OrderBy(delegate(string p) { return p; }, StringComparer.OrdinalIgnoreCase)) {
            Safe(dir); Guid id; if (!Guid.TryParseExact(Path.GetFileName(dir), "N", out id)) continue;
            string journalPath = Path.Combine(dir, "journal.json"); Safe(journalPath); if (!File.Exists(Io(journalPath))) continue;
            SaveImportJournal journal;
            // Serializer errors are turned into IOException so callers handle a single exception
            // type.
            try { journal = FileTransaction.Json.Deserialize<SaveImportJournal>(File.ReadAllText(Io(journalPath))); }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException) { throw new IOException("Не удалось прочитать журнал переноса сохранений.", ex); }
            ValidateJournal(root, dir, journal);
            if (journal.State == "Committed" || journal.State == "RolledBack") continue;
            if (journal.State != "Prepared") throw new IOException("Неизвестное состояние переноса сохранений.");
            // guard runs before each rollback and can abort recovery by throwing.
            if (guard != null) guard(); Rollback(root, dir, journal);
        }
    }
    /// <summary>
    /// Opens operation.lock with FileShare.None and returns the handle. While the handle is open,
    /// no second import or recovery can open the file, so only one runs at a time. Any IOException
    /// on opening is reported as a concurrent import.
    /// </summary>
    private static FileStream ImportLock(string root) {
        string history = At(root, History);
        Directory.CreateDirectory(Io(history));
        string path = At(root, History + "/operation.lock");
        try { return new FileStream(Io(path), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { throw new IOException("Другой перенос сохранений уже выполняется."); }
    }
    /// <summary>
    /// A check made without taking the lock. It returns true when some GUID folder's journal
    /// deserializes to null, fails to parse, or is neither Committed nor RolledBack.
    /// ValidateJournal is not run here.
    /// </summary>
    public static bool HasPendingRecovery(string root) {
        string history = At(root, History);
        if (!Directory.Exists(Io(history))) return false;
        foreach (string dir in Directories(history)) {
            Safe(dir); Guid id; if (!Guid.TryParseExact(Path.GetFileName(dir), "N", out id)) continue;
            string journalPath = Path.Combine(dir, "journal.json"); Safe(journalPath);
            if (!File.Exists(Io(journalPath))) continue;
            try {
                SaveImportJournal journal = FileTransaction.Json.Deserialize<SaveImportJournal>(File.ReadAllText(Io(journalPath)));
                if (journal == null || (journal.State != "Committed" && journal.State != "RolledBack")) return true;
            } catch (ArgumentException) { return true;
            } catch (InvalidOperationException) { return true; }
        }
        return false;
    }
    /// <summary>
    /// guard is checked before the lock is taken and again before each rollback.
    /// </summary>
    public static void Recover(string root, Action guard) { if (guard != null) guard(); using (ImportLock(root)) RecoverLocked(root, guard); }
    public static SaveImportResult Import(string root, SaveImportScan scan, IEnumerable<SaveImportEntry> selected, Action guard) { return ImportCore(root, scan, selected, guard, null); }
    /// <summary>
    /// Copies the chosen saves and returns counts of copied, skipped and renamed saves. The steps
    /// run in order: recover old imports, pin settings, lock sources, plan names, check space,
    /// stage and write the journal, move, then commit. When afterMove is given, it receives the
    /// number of files moved so far, after each move and before that file is verified.
    /// </summary>
    internal static SaveImportResult ImportCore(string root, SaveImportScan scan, IEnumerable<SaveImportEntry> selected, Action guard, Action<int> afterMove) {
        if (scan == null || selected == null) throw new IOException("Сначала выполни поиск сохранений.");
        if (guard != null) guard(); VerifyTarget(root, scan);
        // Repeated entries are dropped here; LockSave later rejects any entry that is not from
        // this scan.
        SaveImportEntry[] chosen = selected.Distinct().ToArray();
        if (chosen.Length == 0) throw new IOException("Выбери хотя бы одно сохранение.");
        SaveImportResult result = new SaveImportResult();
        List<LockedSave> locked = new List<LockedSave>(); List<FileStream> statePins = new List<FileStream>();
        using (FileStream importLock = ImportLock(root)) {
            try {
                // An interrupted earlier import is rolled back first, so its partial files do not
                // affect the names and duplicates that PlanTargets sees; the target is then
                // rechecked.
                RecoverLocked(root, guard);
                VerifyTarget(root, scan);
                // Each snapshot file that existed is opened shared only for reading, so no writer
                // can change it until the import ends. The VerifyTarget that follows proves the
                // pinned bytes are the scanned ones.
                foreach (KeyValuePair<string, byte[]> item in scan.TargetState.Where(
                        delegate(KeyValuePair<string, byte[]> p) { return p.Value != null; })) statePins.Add(new FileStream(Io(
                    At(root, item.Key)), FileMode.Open, FileAccess.Read, FileShare.Read));
                VerifyTarget(root, scan);
                // Lock sources before destination checks. Locked files cannot become
                // absent or change between the checks and the final copy/write step.
                foreach (SaveImportEntry entry in chosen) locked.Add(LockSave(scan, entry));
                // Names are planned only after the sources are locked; Skipped counts the
                // duplicates found by PlanTargets.
                string destination = At(root, "MO2/profiles/" + scan.TargetProfile + "/saves"); PlanTargets(destination, locked); result.Skipped = locked.Count(delegate(LockedSave s) { return s.Skip; });
                LockedSave[] actual = locked.Where(delegate(LockedSave s) { return !s.Skip; }).ToArray();
                // With nothing new to copy, the result reports only skips and no history folder is
                // created.
                if (actual.Length == 0) return result;
                // Checked arithmetic turns an overflowing total into an OverflowException instead
                // of a wrong free-space figure.
                long bytes = 0; foreach (LockedSave item in actual) bytes = checked(bytes + item.Entry.Bytes);
                // Each byte is needed twice on disk, once as the backup and once as the ready
                // copy, plus 16 MiB of headroom. Saves totalling 20 MB need 40 MB plus 16 MiB free
                // on the drive holding root.
                bytes = checked(bytes * 2 + 16L * 1024 * 1024);
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(Full(root)));
                if (!drive.IsReady || drive.AvailableFreeSpace < bytes) throw new IOException("Недостаточно места для сохранений и проверенной резервной копии.");
                if (guard != null) guard(); VerifyTarget(root, scan);
                // Each import gets its own GUID-named folder, the format that RecoverLocked looks
                // for.
                string id = Guid.NewGuid().ToString("N"), historyRelative = History + "/" + id, dir = At(root, historyRelative); Directory.CreateDirectory(Io(dir));
                SaveImportJournal journal = new SaveImportJournal { State = "Prepared", Profile = scan.TargetProfile };
                List<SaveImportJournalItem> items = new List<SaveImportJournalItem>(); int serial = 0;
                // For each save, the .ess item comes before its .skse item, and serial numbers the
                // staged files 0, 1, 2 and so on across all saves.
                foreach (LockedSave save in actual) foreach (bool component in save.Entry.HasCosave ? new bool[] { false, true } : new bool[] { false }) {
                    string ext = component ? ".skse" : ".ess", destName = Path.ChangeExtension(save.Destination, ext), hash = component ? save.Entry.CosaveHash : save.Entry.Hash;
                    SaveImportJournalItem item = new SaveImportJournalItem { Target = "MO2/profiles/" + scan.TargetProfile + "/saves/" + destName, Ready = serial + ".ready", Backup = serial + ".backup", Hash = hash, Bytes = component ? save.Entry.CosaveBytes : save.Entry.EssBytes, Ticks = component ? save.Entry.CosaveTicks : save.Entry.EssTicks }; serial++;
                    // The locked stream is copied to the backup and verified, then the backup is
                    // copied to the ready file and verified. The ready file is later moved into
                    // place, and the backup stays behind for rollback checks.
                    Stage(component ? save.Cosave : save.Ess, Path.Combine(dir, item.Backup), hash);
                    using (FileStream backup = File.OpenRead(Io(Path.Combine(dir, item.Backup)))) Stage(backup, Path.Combine(dir, item.Ready), hash);
                    items.Add(item);
                }
                // The journal is written in the Prepared state before any file enters the saves
                // folder, so a crash from here on is found and undone by RecoverLocked.
                journal.Items = items.ToArray(); string journalPath = Path.Combine(dir, "journal.json"); WriteJournal(journalPath, journal); result.JournalPath = historyRelative + "/journal.json";
                // Any exception in this block, including one from guard or from a failed
                // verification, runs Rollback on the journal before being rethrown.
                try {
                    if (guard != null) guard();
                    VerifyTarget(root, scan);
                    // A cosave that appeared beside a source scanned without one would be left
                    // behind, so the import stops here.
                    foreach (LockedSave save in actual) if (!save.Entry.HasCosave && File.Exists(Io(Path.ChangeExtension(save.Entry.Path, ".skse")))) throw new IOException("Исходное сохранение изменилось. Повтори поиск.");
                    Directory.CreateDirectory(Io(destination));
                    serial = 0; foreach (SaveImportJournalItem item in items) {
                        if (guard != null) guard();
                        VerifyTarget(root, scan);
                        // File.Move fails if the target exists and removes the ready file, which
                        // is how Rollback tells moved items from unmoved ones. The target's write
                        // time is then reset to the source's recorded time.
                        string target = At(root, item.Target); File.Move(Io(Path.Combine(dir, item.Ready)), Io(target)); File.SetLastWriteTimeUtc(Io(target), new DateTime(item.Ticks, DateTimeKind.Utc));
                        if (afterMove != null) afterMove(++serial);
                        // Verification runs after the move, on the file as it now sits in the
                        // saves folder.
                        if (new FileInfo(Io(target)).Length != item.Bytes || Digest(target) != item.Hash) throw new IOException("Проверка скопированного сохранения не пройдена.");
                    }
                    if (guard != null) guard();
                    VerifyTarget(root, scan);
                    // Committed is written only after every file is verified, so later recovery
                    // leaves this import alone; Copied counts saves, not files.
                    journal.State = "Committed"; WriteJournal(journalPath, journal); result.Copied = actual.Length; result.Renamed = actual.Count(delegate(LockedSave s) { return s.Renamed; }); return result;
                } catch { Rollback(root, dir, journal); throw; }
            } finally { foreach (LockedSave save in locked) save.Dispose(); foreach (FileStream pin in statePins) pin.Dispose(); }
        }
    }
}
