/*
 * Keeps a mod manager profile's mod list consistent with a set of string-table folders that this
 * code adopts as its own. EnsureAt reads the profile's modlist.txt and plugins.txt, scans the mods
 * directory for folders whose only content is the three string files with the expected SHA-256
 * hashes, and merges their names into an ownership list kept in a per-user encrypted state file.
 * It enables one adopted folder only when the companion plugin is ticked in plugins.txt and the
 * plugin and archive that win by priority match their hashes. Edit then rewrites the mod list. The
 * profile files are re-read before every write, and the state, a one-off backup and the new list
 * are each written through Atomic.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal static class RfadDismemberingStrings
{
    /// <summary>
    /// Relative paths of the three string tables, paired by index with Hashes; Exact compares
    /// Names[i] against Hashes[i] or against the caller's replacement array.
    /// </summary>
    internal static readonly string[] Names = new string[] {
        "Strings/Dismembering Framework_RUSSIAN.STRINGS",
        "Strings/Dismembering Framework_RUSSIAN.DLSTRINGS",
        "Strings/Dismembering Framework_RUSSIAN.ILSTRINGS" };

    internal static readonly string[] Hashes = new string[] {
        "183455b44cc0c7f06b2e451f06c693662cea0fa9aef6ed6ff8e77cad4f3115a6",
        "8f65b1218a12c6cacddd9863bcdeb5e3cef24a113812a2625afcc52cdac2d18e",
        "af5570f5a1810b7af78caf4bc70a660f0df51e42baf91d4de5b2328de0e83dfc" };

    internal const string Mod = "RFAD - Dismembering Russian Strings Fix";
    internal const string Esm = "Dismembering Framework.esm";
    internal const string Bsa = "Dismembering Framework.bsa";
    /// <summary>
    /// Expected lowercase hex SHA-256 of the plugin and the archive, compared with the output of
    /// Hash in EnsureAt.
    /// </summary>
    internal const string EsmHash = "506e9a37bd07cc51f66f78532d99715b981cfe2b196ce66df348cabe39fe8186";
    internal const string BsaHash = "7438679c44b087e5566240478c1ad1847efda49ed684b1cd19e563876164727f";
    /// <summary>
    /// Relative to the install root; it holds the ownership record encrypted for the current
    /// Windows user.
    /// </summary>
    private const string StatePath = ".rfad-dismembering/ownership.bin";
    /// <summary>
    /// No BOM is emitted and invalid bytes throw DecoderFallbackException, which Text and Load turn
    /// into errors.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    /// <summary>
    /// Extra entropy passed to both Protect and Unprotect, so the state file decrypts only with
    /// these same bytes.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RFAD managed DF strings v1");

    private static IOException Invalid(string message)
    {
        return new IOException("Русские строки Dismembering Framework: " + message);
    }

    private static string Hash(byte[] data)
    {
        using (SHA256 digest = SHA256.Create())
        {
            // Lowercase hex without dashes, the same form as the hash constants.
            return BitConverter.ToString(digest.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }
    }

    private static string Hash(FileStream file)
    {
        using (SHA256 digest = SHA256.Create())
        {
            // Rewinds first so the digest covers the whole file even if the stream was read
            // before.
            file.Position = 0;
            return BitConverter.ToString(digest.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
        }
    }

    private static string Bound(string root, string rel)
    {
        return RfadInstall.Safe(root, rel);
    }

    private static string Native(string path)
    {
        return FileTransaction.NativePath(path);
    }

    private static byte[] Read(string path, int limit)
    {
        CollectionLocations.NoLinks(path);
        // A missing file returns null rather than throwing; callers treat null as "not present".
        if (!File.Exists(Native(path))) return null;
        // The length is checked before reading, so an oversized file is rejected without loading
        // it into memory.
        if (new FileInfo(Native(path)).Length > limit) throw Invalid("слишком большой файл состояния.");
        return File.ReadAllBytes(Native(path));
    }

    private static void Atomic(string path, byte[] data)
    {
        CollectionLocations.NoLinks(path);
        // The directory is created between two NoLinks calls, so the path is checked again after
        // anything new appears on disk.
        Directory.CreateDirectory(Native(Path.GetDirectoryName(path)));
        CollectionLocations.NoLinks(path);
        // A unique temp name combined with CreateNew means a leftover or concurrent temp file is
        // never reused.
        string temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            using (FileStream file = new FileStream(Native(temp), FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                file.Write(data, 0, data.Length);
                // Flush(true) pushes the bytes to disk before the temp file replaces the target,
                // so the target holds either the old or the new content.
                file.Flush(true);
            }
            if (File.Exists(Native(path))) File.Replace(Native(temp), Native(path), null, true);
            else File.Move(Native(temp), Native(path));
        }
        finally
        {
            // Runs only when the replace or move did not consume the temp file, for example after
            // an exception.
            if (File.Exists(Native(temp))) File.Delete(Native(temp));
        }
    }

    private static string Text(byte[] bytes)
    {
        // Strips any number of leading BOM characters; Edit restores a single BOM afterwards when
        // the input began with one.
        try { return Utf8.GetString(bytes).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException) { throw Invalid("неверная кодировка списка модов."); }
    }

    private static string Entry(string row)
    {
        string value = row.Trim();
        // Only "+" and "-" rows name mods; comments and other rows return null and are kept
        // untouched by Edit.
        if (!value.StartsWith("+") && !value.StartsWith("-")) return null;
        return value.Substring(1);
    }

    private static bool ValidName(string name)
    {
        return !string.IsNullOrEmpty(name) && name.Length < 240 && name != "." && name != ".." &&
            !name.EndsWith(".") && !name.EndsWith(" ") &&
            name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
            !name.Contains("/") && !name.Contains("\\");
    }

    /// <summary>
    /// Every named row must be a valid, unique name (compared without case) or the whole list is
    /// rejected. Only "+" rows whose name does not end in "_separator" are returned, in file order;
    /// for "+A", "-B", "+X_separator" the result is just A.
    /// </summary>
    private static string[] Active(byte[] modlist)
    {
        HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        List<string> active = new List<string>();
        foreach (string row in Text(modlist).Split('\n'))
        {
            string name = Entry(row);
            if (name == null) continue;
            if (!ValidName(name) || !names.Add(name)) throw Invalid("неверный или повторяющийся мод в профиле: " + name);
            if (row.TrimStart().StartsWith("+") && !name.EndsWith("_separator", StringComparison.OrdinalIgnoreCase)) active.Add(name);
        }
        return active.ToArray();
    }

    private static string Under(string root, string parent, string rel)
    {
        // Forward slashes become backslashes and the path is normalised, so ".." segments are
        // resolved before the containment check.
        string path = Path.GetFullPath(Path.Combine(parent, rel.Replace('/', '\\')));
        // Needs root plus a separator as the prefix, so the root itself and sibling folders such
        // as root + "2" are rejected; with root C:\R and parent C:\R\mods, "../../x" becomes C:\x
        // and throws.
        if (!path.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)) throw Invalid("путь вне папки RFAD.");
        CollectionLocations.NoLinks(path);
        return path;
    }

    private static string Provider(string root, RfadLaunchPlan plan, string[] active, string file)
    {
        // The first existing match wins, searched in this order: the overwrite folder, active mods
        // in mod-list order, then the install's Data folder.
        foreach (string parent in new[] { plan.OverwriteDirectory }.Concat(active.Select(delegate(string name) { return Under(root, plan.ModsDirectory, name); })).Concat(new[] { Bound(root, "Data") }))
        {
            string path = Under(root, parent, file);
            if (File.Exists(path)) return path;
        }
        return null;
    }

    /// <summary>
    /// True only for an existing folder that holds nothing but the allowed top-level files plus a
    /// "Strings" subfolder holding only the three string tables. Any other folder, nested folder or
    /// unlisted file returns false, as does a count above ten.
    /// </summary>
    private static bool Dedicated(string root, string directory)
    {
        if (!Directory.Exists(directory)) return false;
        HashSet<string> allowed = new HashSet<string>(Names, StringComparer.OrdinalIgnoreCase) { "meta.ini", "manifest.json", "README-RU.txt", "readme.txt", "desktop.ini" };
        int count = 0;
        foreach (string entry in Directory.EnumerateFileSystemEntries(directory))
        {
            CollectionLocations.NoLinks(entry);
            if (Directory.Exists(entry))
            {
                if (!Path.GetFileName(entry).Equals("Strings", StringComparison.OrdinalIgnoreCase)) return false;
                foreach (string child in Directory.EnumerateFileSystemEntries(entry))
                {
                    CollectionLocations.NoLinks(child);
                    if (Directory.Exists(child) || !allowed.Contains("Strings/" + Path.GetFileName(child))) return false;
                    count++;
                }
            }
            else
            {
                if (!allowed.Contains(Path.GetFileName(entry))) return false;
                count++;
            }
            if (count > 10) return false;
        }
        return true;
    }

    private static bool Exact(string root, string folder, string[] hashes)
    {
        if (!Dedicated(root, folder)) return false;
        for (int i = 0; i < Names.Length; i++)
        {
            // Each table is capped at 4 MiB; a missing table or a single hash mismatch fails the
            // whole folder.
            byte[] data = Read(Under(root, folder, Names[i]), 4 * 1024 * 1024);
            if (data == null || Hash(data) != hashes[i]) return false;
        }
        return true;
    }

    private static RfadStringsState Load(string root)
    {
        byte[] protectedState = Read(Bound(root, StatePath), 128 * 1024);
        // With no state file, a fresh record is returned that carries only the current root.
        if (protectedState == null) return new RfadStringsState { Root = root };
        RfadStringsState state;
        try
        {
            state = new JavaScriptSerializer().Deserialize<RfadStringsState>(Utf8.GetString(ProtectedData.Unprotect(protectedState, Entropy, DataProtectionScope.CurrentUser)));
        }
        catch (Exception error)
        {
            // Only decryption, deserialization and decoding failures are turned into the "record
            // unreadable" error; any other exception propagates unchanged.
            if (!(error is CryptographicException) && !(error is ArgumentException) && !(error is InvalidOperationException) && !(error is DecoderFallbackException)) throw;
            throw Invalid("не удалось проверить запись владения; файлы сохранены.");
        }
        // The record is rejected unless format is 1, product and root are set, and the owned list
        // holds at most 128 valid names.
        if (state == null || state.Format != 1 || state.Product != "RFAD" || string.IsNullOrEmpty(state.Root) || state.Owned == null || state.Owned.Length > 128 || state.Owned.Any(delegate(string name) { return !ValidName(name); }))
            throw Invalid("запись относится к другой установке или повреждена.");
        // The stored root is checked only for being non-empty and is then replaced with the
        // current one.
        state.Root = root;
        return state;
    }

    private static void Save(string root, RfadStringsState state)
    {
        Atomic(Bound(root, StatePath), ProtectedData.Protect(Utf8.GetBytes(new JavaScriptSerializer().Serialize(state)), Entropy, DataProtectionScope.CurrentUser));
    }

    /// <summary>
    /// Drops every row for an owned name, inserts "+selected" before the first named row, or after
    /// it when that row names one particular mod, then appends "-name" for each other owned name
    /// that appeared in the original list. Example: "#h\n+A\n+F\n", owned {F, G}, selected F gives
    /// "#h\n+F\n+A\n"; G is not added because it was absent.
    /// </summary>
    internal static byte[] Edit(byte[] before, IEnumerable<string> owned, string selected)
    {
        HashSet<string> names = new HashSet<string>(owned, StringComparer.OrdinalIgnoreCase);
        string text = Text(before);
        // The newline style is taken from the input, so inserted rows match it.
        string newLine = text.Contains("\r\r\n") ? "\r\r\n" : text.Contains("\r\n") ? "\r\n" : "\n";
        // Each row keeps its own terminator, and a final row without one is still captured, so
        // concatenating the rows rebuilds the text exactly.
        List<string> rows = Regex.Matches(text, "[^\\n]*\\n|[^\\n]+$").Cast<Match>().Select(delegate(Match m) { return m.Value; }).ToList();
        rows.RemoveAll(delegate(string row) { return names.Contains(Entry(row) ?? ""); });
        if (selected != null)
        {
            int insertAt = rows.FindIndex(delegate(string row) { return Entry(row) != null; });
            if (insertAt < 0) insertAt = rows.Count;
            if (insertAt < rows.Count && string.Equals(Entry(rows[insertAt]), "Vorlen - RFAD Visual Pack", StringComparison.OrdinalIgnoreCase)) insertAt++;
            // When the new row goes at the end, a missing newline is added to the previous last
            // row first so the two rows do not merge.
            if (insertAt == rows.Count && insertAt > 0 && !rows[insertAt - 1].EndsWith("\n")) rows[insertAt - 1] += newLine;
            rows.Insert(insertAt, "+" + selected + newLine);
        }
        foreach (string name in names.Where(delegate(string n) { return !string.Equals(n, selected, StringComparison.OrdinalIgnoreCase); }).OrderBy(delegate(string n) { return n; }, StringComparer.OrdinalIgnoreCase))
        {
            if (Text(before).Split('\n').Any(delegate(string r) { return string.Equals(Entry(r), name, StringComparison.OrdinalIgnoreCase); }))
            {
                if (rows.Count > 0 && !rows[rows.Count - 1].EndsWith("\n")) rows[rows.Count - 1] += newLine;
                rows.Add("-" + name + newLine);
            }
        }
        byte[] result = Utf8.GetBytes(string.Concat(rows));
        // The BOM that Text removed is put back only when the original began with one.
        if (!before.Take(3).SequenceEqual(new byte[] { 0xEF, 0xBB, 0xBF })) return result;
        return new byte[] { 0xEF, 0xBB, 0xBF }.Concat(result).ToArray();
    }

    internal static string EnsureDuringInstall(string root, Action idle, RfadRelease release = null)
    {
        return EnsureAt(root, idle, release, EsmHash, BsaHash, Hashes, null);
    }

    internal static string EnsureAt(string root, Action idle, RfadRelease release, string esmHash, string bsaHash, string[] hashes, Action<string> checkpoint)
    {
        root = CollectionLocations.ValidateRoot(root);
        if (idle != null) idle();
        RfadLaunchPlan plan = RfadLaunch.InspectProfileForAdoption(root);
        string modlist = Under(root, plan.ProfileDirectory, "modlist.txt");
        string plugins = Under(root, plan.ProfileDirectory, "plugins.txt");
        byte[] modlistBefore = Read(modlist, 4 * 1024 * 1024), pluginsBefore = Read(plugins, 4 * 1024 * 1024);
        if (modlistBefore == null || pluginsBefore == null) throw Invalid("сначала заверши настройку профиля RFAD.");
        string[] active = Active(modlistBefore);
        RfadStringsState priorState = Load(root);
        // A snapshot used later to skip saving when nothing in the record changed.
        string priorStateJson = new JavaScriptSerializer().Serialize(priorState);
        HashSet<string> owned = new HashSet<string>(priorState.Owned, StringComparer.OrdinalIgnoreCase);
        List<string> exact = new List<string>();
        foreach (string folder in Directory.EnumerateDirectories(plan.ModsDirectory))
        {
            string name = Path.GetFileName(folder);
            // Folders are inspected only if they contain the first string table or are already
            // owned.
            if (!File.Exists(Path.Combine(folder, Names[0].Replace('/', '\\'))) && !owned.Contains(name)) continue;
            CollectionLocations.NoLinks(folder);
            // An owned folder that has gained other files stops the run instead of being silently
            // disowned.
            if (owned.Contains(name) && !Dedicated(root, folder)) throw Invalid("в ранее управляемом моде «" + name + "» появились посторонние файлы; мод оставлен без изменений.");
            // An exact match is adopted: it joins the owned set and becomes a candidate for
            // enabling.
            if (Exact(root, folder, hashes)) { exact.Add(name); owned.Add(name); }
        }
        bool retired = false;
        if (release != null)
        {
            string[] expected = Names.Select(delegate(string n) { return "MO2/mods/" + Mod + "/" + n; }).ToArray();
            int found = release.Files.Count(delegate(RfadFile f) { return expected.Contains(f.Path, StringComparer.OrdinalIgnoreCase); });
            // A release must list all of the fix files or none of them.
            if (found != 0 && found != expected.Length) throw Invalid("в каталоге отсутствует часть исправления.");
            retired = found == expected.Length;
            if (retired && release.Files.Where(delegate(RfadFile f) { return expected.Contains(f.Path, StringComparer.OrdinalIgnoreCase); }).Any(delegate(RfadFile f) { return f.Policy != "managed"; })) throw Invalid("каталог не управляет файлами исправления.");
            if (retired && !exact.Contains(Mod, StringComparer.OrdinalIgnoreCase)) throw Invalid("файлы исправления не прошли проверку. Повтори восстановление RFAD.");
            // Retired is stored as true when the release lists none of the fix files and false
            // when it lists all of them.
            priorState.Retired = !retired;
        }
        // Returns before anything is written when no folder is owned.
        if (owned.Count == 0) return "not-installed";
        string esm = Provider(root, plan, active, Esm);
        string bsa = Provider(root, plan, active, Bsa);
        // The plugin counts as selected only when its line in plugins.txt carries the leading
        // asterisk.
        bool optionalSelected = Text(pluginsBefore).Split('\n').Any(delegate(string r) { return r.Trim().Equals("*" + Esm, StringComparison.OrdinalIgnoreCase); });
        using (FileStream esmFile = esm == null ? null : new FileStream(Native(esm), FileMode.Open, FileAccess.Read, FileShare.Read))
        using (FileStream bsaFile = bsa == null ? null : new FileStream(Native(bsa), FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            // The streams are opened with read sharing only and stay open until the end, so the
            // hashed plugin and archive cannot be rewritten during the run.
            bool dependency = optionalSelected && esmFile != null && bsaFile != null && Hash(esmFile) == esmHash && Hash(bsaFile) == bsaHash;
            // The candidate that ranks highest among the active mods wins; otherwise the folder
            // named Mod, then the first exact folder found.
            string include = dependency && !priorState.Retired ? active.FirstOrDefault(delegate(string n) { return exact.Contains(n, StringComparer.OrdinalIgnoreCase); }) : null;
            if (include == null && dependency && !priorState.Retired) include = exact.FirstOrDefault(delegate(string n) { return n.Equals(Mod, StringComparison.OrdinalIgnoreCase); }) ?? exact.FirstOrDefault();
            byte[] modlistAfter = Edit(modlistBefore, owned, include);
            if (checkpoint != null) checkpoint("planned");
            if (idle != null) idle();
            // All three profile inputs must still match their earlier snapshots, or the run aborts
            // before any write.
            if (!File.ReadAllBytes(Native(modlist)).SequenceEqual(modlistBefore) || !File.ReadAllBytes(Native(plugins)).SequenceEqual(pluginsBefore) || !File.ReadAllBytes(Native(plan.ConfigPath)).SequenceEqual(plan.Before))
                throw Invalid("профиль изменился в другой программе. Повтори действие.");
            priorState.Owned = owned.OrderBy(delegate(string n) { return n; }, StringComparer.OrdinalIgnoreCase).ToArray();
            if (priorStateJson != new JavaScriptSerializer().Serialize(priorState)) Save(root, priorState);
            if (!modlistBefore.SequenceEqual(modlistAfter))
            {
                // The backup is named by the hash of the old list, so repeated runs reuse it; an
                // existing backup with different content aborts the run.
                string backup = Bound(root, ".rfad-dismembering/backups/" + Hash(modlistBefore) + ".modlist.txt");
                byte[] old = Read(backup, 4 * 1024 * 1024);
                if (old == null) Atomic(backup, modlistBefore);
                else if (!old.SequenceEqual(modlistBefore)) throw Invalid("изменена резервная копия списка модов.");
                if (checkpoint != null) checkpoint("before-commit");
                if (idle != null) idle();
                if (!File.ReadAllBytes(Native(modlist)).SequenceEqual(modlistBefore) || !File.ReadAllBytes(Native(plugins)).SequenceEqual(pluginsBefore)) throw Invalid("профиль изменился перед сохранением.");
                // The chosen folder is hashed again right before the commit, in case it changed
                // after the scan.
                if (include != null && !Exact(root, Under(root, plan.ModsDirectory, include), hashes)) throw Invalid("таблицы изменились перед включением.");
                Atomic(modlist, modlistAfter);
            }
            // Result: "enabled:" plus the folder name, "retired", or "incompatible-disabled" when
            // nothing was enabled.
            return include != null ? "enabled:" + include : priorState.Retired ? "retired" : "incompatible-disabled";
        }
    }
}
