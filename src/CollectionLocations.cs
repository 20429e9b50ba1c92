/*
 * Keeps a small JSON list in the local application-data folder that maps each of the two ids,
 * "velrelix" and "rfad", to one root folder on a local drive. The public methods pass that file
 * and the legacy root from DistributionLocation.Read to the matching *At methods. Every root,
 * whether supplied or stored, goes through Canonical, which normalizes it and rejects drive roots,
 * system folders and reparse points. Separate keeps the two roots apart. ReadAt turns failures
 * into null, while RememberAt writes under a lock file through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal static class CollectionLocations
{
    /// <summary>
    /// Limit caps three things: the file size Load accepts, the serializer's MaxJsonLength, and the
    /// encoded size RememberAt will write.
    /// </summary>
    const int Limit = 16384;
    static string FileName { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelbeLio", "collections.json"); } }
    static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = Limit, RecursionLimit = 8 }; }
    /// <summary>
    /// Lower-cases the id before checking it, so "RFAD" becomes "rfad". A null id becomes an empty
    /// string and is rejected with ArgumentException.
    /// </summary>
    static string Id(string id) { id = (id ?? "").ToLowerInvariant(); if (id != "velrelix" && id != "rfad") throw new ArgumentException("Неизвестная сборка."); return id; }
    public static string Read(string id)
    {
        return ReadAt(FileName, id, DistributionLocation.Read());
    }
    public static void Remember(string id, string root)
    {
        RememberAt(FileName, id, root, DistributionLocation.Read());
    }
    public static string ValidateRoot(string root)
    {
        return Canonical(root, true);
    }
    public static void EnsureSeparate(string id, string root)
    {
        EnsureSeparateAt(FileName, id, root, DistributionLocation.Read());
    }
    /// <summary>
    /// Expects canonical paths without a trailing backslash. Appending "\\" to the prefix stops
    /// "D:\Games\RFAD" from counting as overlapping "D:\Games\RFAD2".
    /// </summary>
    internal static bool Overlap(string first, string second) { return first.Equals(second, StringComparison.OrdinalIgnoreCase) || first.StartsWith(second + "\\", StringComparison.OrdinalIgnoreCase) || second.StartsWith(first + "\\", StringComparison.OrdinalIgnoreCase); }
    internal static string Canonical(string root, bool rejectCritical)
    {
        // These checks run on the raw text before GetFullPath can resolve anything. The path must
        // start with a drive letter and a slash, and must not start with a UNC prefix.
        if (string.IsNullOrWhiteSpace(root) || root.Length > 220 || !Regex.IsMatch(root, @"^[A-Za-z]:[\\/]") || root.StartsWith(@"\\", StringComparison.Ordinal) || root.IndexOfAny(new[] { '\0', '\r', '\n', '"' }) >= 0) throw new IOException("Выбери отдельную папку сборки на локальном диске.");
        root = root.Replace('/', '\\');
        // Skips the three characters of "X:\" so the drive prefix is not tested as a segment.
        string bodyText = root.Substring(3);
        // Rejects "." and ".." segments, segments ending in a dot or space, and reserved device
        // names with or without an extension, such as "nul" or "COM1.txt".
        foreach (string part in bodyText.Split('\\')) if (part == "." || part == ".." || part.EndsWith(".", StringComparison.Ordinal) || part.EndsWith(" ", StringComparison.Ordinal) || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Regex.IsMatch(part, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\.|$)", RegexOptions.IgnoreCase)) throw new IOException("В пути сборки есть недопустимые части. Выбери обычную папку.");
        root = Path.GetFullPath(root).TrimEnd('\\');
        // After the trim, "D:\" becomes "D:" with length 2, so a whole drive is rejected here.
        if (root.Length <= 3) throw new IOException("Нельзя использовать весь диск как папку сборки.");
        if (File.Exists(root)) throw new IOException("Вместо папки сборки выбран файл.");
        if (Regex.IsMatch(root, @"^[A-Za-z]:\\(\$Recycle\.Bin|System Volume Information)(\\|$)", RegexOptions.IgnoreCase)) throw new IOException("Служебная папка диска не подходит для сборки.");
        if (rejectCritical)
        {
            // A root equal to or inside any of these folders is rejected. Folders the system
            // reports as blank are skipped.
            string[] criticals = { Environment.GetFolderPath(Environment.SpecialFolder.Windows), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) };
            foreach (string critical in criticals.Where(p => !string.IsNullOrWhiteSpace(p))) { string cr = Path.GetFullPath(critical).TrimEnd('\\'); if (root.Equals(cr, StringComparison.OrdinalIgnoreCase) || root.StartsWith(cr + "\\", StringComparison.OrdinalIgnoreCase)) throw new IOException("Системная папка не подходит для сборки. Выбери, например, D:\\Games\\RFAD."); }
            // The profile folder itself and any ancestor of it are rejected. A subfolder of the
            // profile is still allowed.
            string user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); if (!string.IsNullOrEmpty(user)) { user = Path.GetFullPath(user).TrimEnd('\\'); if (root.Equals(user, StringComparison.OrdinalIgnoreCase) || user.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)) throw new IOException("Нельзя использовать папку пользователя целиком. Создай отдельную папку сборки."); }
        }
        // Runs last, on the normalized path, so the links check covers exactly the folder that is
        // returned.
        NoLinks(root);
        return root;
    }
    /// <summary>
    /// Walks from the path up to its drive root and checks each existing component. A component
    /// that does not exist is skipped, so a path that is not yet created passes. For example,
    /// "D:\A\B" is checked, then "D:\A", then "D:\", and the walk stops once the length reaches 3.
    /// </summary>
    internal static void NoLinks(string path)
    {
        string full = path.Replace('/', '\\'); if (!Regex.IsMatch(full, @"^[A-Za-z]:\\")) full = Path.GetFullPath(full);
        for (string current = full; !string.IsNullOrEmpty(current); current = current.Length <= 3 ? null : (current.LastIndexOf('\\') == 2 ? current.Substring(0, 3) : (current.LastIndexOf('\\') < 0 ? null : current.Substring(0, current.LastIndexOf('\\')))))
        {
            try
            {
                // Paths of 240 characters or more get the \\?\ prefix so the attribute query is
                // not limited by path length.
                FileAttributes attrs = File.GetAttributes(current.Length >= 240 ? @"\\?\" + current : current);
                if ((attrs & FileAttributes.ReparsePoint) != 0) throw new IOException("Папка сборки или её родитель является ссылкой. Выбери обычную папку.");
                // Only the starting path may be a file; every ancestor must be a directory.
                if (current != full && (attrs & FileAttributes.Directory) == 0) throw new IOException("Вместо папки найден файл.");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }
    /// <summary>
    /// A missing file yields an empty map. Anything unexpected throws IOException, and the file is
    /// left untouched.
    /// </summary>
    static Dictionary<string, string> Load(string file)
    {
        NoLinks(file);
        Dictionary<string, string> loaded = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); if (!File.Exists(file)) return loaded;
        if (new FileInfo(file).Length > Limit) throw new IOException("Повреждён список папок сборок: файл слишком большой.");
        Dictionary<string, object> root;
        try
        {
            // The decoder throws on invalid UTF-8 instead of substituting characters, which
            // surfaces as DecoderFallbackException below.
            string text = File.ReadAllText(file, new UTF8Encoding(false, true));
            root = Json().Deserialize<Dictionary<string, object>>(text);
        }
        catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is DecoderFallbackException)
        {
            throw new IOException("Не удалось прочитать список папок сборок. Исходный файл сохранён.", ex);
        }
        // The document must contain exactly the two keys Format and Roots, with Format equal to
        // the integer 1 and Roots an object.
        if (root == null || root.Count != 2 || !root.TryGetValue("Format", out object format) || !(format is int) || (int)format != 1 || !root.TryGetValue("Roots", out object rootsValue) || !(rootsValue is Dictionary<string, object> roots)) throw new IOException("Неизвестный формат списка папок сборок. Исходный файл сохранён.");
        if (roots.Count > 2) throw new IOException("Повреждён список папок сборок.");
        // Stored roots are validated again, so an edited file that points at a drive root or a
        // system folder fails to load.
        foreach (var pair in roots) { if ((pair.Key != "velrelix" && pair.Key != "rfad") || !(pair.Value is string)) throw new IOException("Повреждён список папок сборок."); loaded.Add(pair.Key, ValidateRoot((string)pair.Value)); }
        if (loaded.Count == 2 && Overlap(loaded["velrelix"], loaded["rfad"])) throw new IOException("Папки VELRELIX и RFAD пересекаются. Укажи отдельную папку для каждой сборки.");
        return loaded;
    }
    /// <summary>
    /// Returns the validated legacy root, or null when it is blank or fails validation.
    /// </summary>
    static string Legacy(string root)
    {
        if (string.IsNullOrWhiteSpace(root)) return null;
        try { return ValidateRoot(root); }
        catch (IOException) { return null; }
        catch (ArgumentException) { return null; }
        catch (NotSupportedException) { return null; }
    }
    /// <summary>
    /// Returns true only when both marker files exist and are non-empty. A link along a marker path
    /// throws from NoLinks rather than returning false.
    /// </summary>
    internal static bool NativeRfad(string root)
    {
        foreach (string marker in new[] { "MO2/mods/6_2_Base/RfaD SSE.esp", "MO2/mods/RFAD_PATCH/Rfad_Runes.esp" })
        {
            string path = Path.Combine(root, marker.Replace('/', Path.DirectorySeparatorChar));
            NoLinks(path);
            string native = FileTransaction.NativePath(path);
            if (!File.Exists(native) || new FileInfo(native).Length == 0) return false;
        }
        return true;
    }
    internal static bool NativeVelrelix(string root)
    {
        foreach (string marker in new[] { "IxleZo/Assets/ModAudit.html", "MO2/mods/Pelvarix_patch_fix/McmRecorder/Vasyanka by Pelvarix MCM.json" })
        {
            string path = Path.Combine(root, marker.Replace('/', Path.DirectorySeparatorChar));
            NoLinks(path);
            string native = FileTransaction.NativePath(path);
            if (!File.Exists(native) || new FileInfo(native).Length == 0) return false;
        }
        return true;
    }
    /// <summary>
    /// Applies the checks in this order: the other collection's update-state entry inside root, the
    /// other collection's marker files, overlap with the other stored root, and finally overlap of
    /// an RFAD root with the legacy root.
    /// </summary>
    static void Separate(Dictionary<string, string> locations, string id, string root, string legacy)
    {
        string updateState = Path.Combine(root, id == "rfad" ? ".velrelix-update" : ".rfad-update");
        NoLinks(updateState);
        if (Directory.Exists(updateState) || File.Exists(updateState)) throw new IOException("В этой папке находятся данные другой сборки. Выбери отдельную папку.");
        if (id == "velrelix" && NativeRfad(root)) throw new IOException("В этой папке найдена сборка RFAD. Открой RFAD в выборе сборок и укажи эту папку там. Для WELBELIO нужна отдельная папка. Файлы сборки не изменены.");
        if (id == "rfad" && NativeVelrelix(root)) throw new IOException("В этой папке найдена сборка WELBELIO. Открой WELBELIO в выборе сборок и укажи эту папку там. Для RFAD нужна отдельная папка. Файлы сборки не изменены.");
        string other; if (locations.TryGetValue(id == "velrelix" ? "rfad" : "velrelix", out other) && Overlap(root, other)) throw new IOException("VELRELIX и RFAD должны находиться в разных папках, не внутри друг друга.");
        // When RFAD is chosen it may not overlap the legacy VELRELIX folder even if VELRELIX is not
        // yet stored in the list.
        string legacyRoot = Legacy(legacy); if (id == "rfad" && legacyRoot != null && Overlap(root, legacyRoot)) throw new IOException("Эта папка относится к VELRELIX. Для RFAD выбери другую папку.");
    }
    /// <summary>
    /// Id is checked outside the try, so an unknown id still throws ArgumentException. Every other
    /// failure, and a stored folder that no longer exists, returns null.
    /// </summary>
    internal static string ReadAt(string file, string id, string legacyRoot = null)
    {
        id = Id(id);
        try
        {
            // When nothing is stored, VELRELIX falls back to the legacy location; RFAD has no
            // fallback.
            Dictionary<string, string> loaded = Load(file); string value; if (!loaded.TryGetValue(id, out value)) value = id == "velrelix" ? Legacy(legacyRoot) : null; if (value == null) return null;
            // A stored root is re-checked against the current contents of the disk on every read.
            Separate(loaded, id, value, legacyRoot); return Directory.Exists(value) ? value : null;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        catch (ArgumentException) { return null; }
        catch (NotSupportedException) { return null; }
        catch (System.Security.SecurityException) { return null; }
    }
    /// <summary>
    /// Unlike ReadAt, this throws on failure and does not require the folder to exist.
    /// </summary>
    internal static void EnsureSeparateAt(string file, string id, string root, string legacyRoot = null)
    {
        id = Id(id); root = ValidateRoot(root);
        Separate(Load(file), id, root, legacyRoot);
    }
    internal static void RememberAt(string file, string id, string root, string legacyRoot = null)
    {
        id = Id(id); root = ValidateRoot(root);
        // Only an existing folder may be stored, although the checks themselves also accept
        // missing paths.
        if (!Directory.Exists(root)) throw new IOException("Сначала выбери существующую папку сборки.");
        string target = Path.GetFullPath(file); NoLinks(target);
        string parent = Path.GetDirectoryName(target);
        Directory.CreateDirectory(parent);
        NoLinks(parent);
        string lockPath = target + ".lock";
        NoLinks(lockPath);
        // The exclusive lock file serializes RememberAt calls. The read-modify-write below happens
        // entirely while it is held.
        using (var locked = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            Dictionary<string, string> loaded = Load(target); Separate(loaded, id, root, legacyRoot);
            // Snapshot of the raw bytes, compared against the file again just before the swap.
            byte[] before = File.Exists(target) ? File.ReadAllBytes(target) : null;
            loaded[id] = root;
            string jsonText = Json().Serialize(new { Format = 1, Roots = loaded });
            byte[] json = new UTF8Encoding(false).GetBytes(jsonText);
            if (json.Length > Limit) throw new IOException("Список папок сборок слишком большой.");
            // The random suffix keeps concurrent or leftover temporary files from clashing with
            // FileMode.CreateNew.
            string temporary = target + ".new-" + Guid.NewGuid().ToString("N");
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(json, 0, json.Length); stream.Flush(true); }
                // Repeats the link and root checks after the slow write, just before the swap.
                NoLinks(target); ValidateRoot(root);
                byte[] now = File.Exists(target) ? File.ReadAllBytes(target) : null;
                // The swap is refused if the file appeared, disappeared, or changed its bytes
                // since the snapshot. The case where both snapshots are null passes.
                if (before == null ? now != null : now == null || !before.SequenceEqual(now)) throw new IOException("Список папок изменился в другой программе. Повтори выбор папки.");
                // File.Move is used when there was no target and File.Replace otherwise, with no
                // backup file kept. The finally block removes the temporary file whenever the swap
                // did not happen.
                if (before == null) File.Move(temporary, target);
                else File.Replace(temporary, target, null, true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }
}
