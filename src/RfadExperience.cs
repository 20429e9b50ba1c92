/*
 * Switches one fixed profile between two experience modes, "base" and "alternative", by editing
 * its mod list, plugin list and load order and recording the mode in a JSON choice file. Inspect
 * reads the four files in Paths, works out the mode, builds the target bytes with Plan and checks
 * them with Validate against a manifest embedded as an asset. Apply and EnsureDuringInstall both
 * run SetCore, which first finishes any interrupted switch, then backs up the current files and
 * writes a DPAPI-protected journal to pending.bin. Complete then writes each file atomically and
 * deletes the journal only after every file is confirmed. Failures are reported as IOException
 * carrying a user-facing message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

/// <summary>
/// One manifest entry. Spec accepts it only if Path is NewXP.esp or scripts/&lt;name&gt;.pex, Size
/// is between 1 byte and 1 MiB, and Sha256 is 64 lowercase hex digits.
/// </summary>
internal sealed class RfadExperienceFile
{
    public string Path;
    public string Sha256;
    public long Size;
}

/// <summary>
/// Manifest decoded from JSON. Spec accepts only format 1 with exactly 18 files and 63 masters, and
/// the masters must be unique and include BasePlugin.
/// </summary>
internal sealed class RfadExperienceSpec
{
    public int Format;
    public string Product;
    public string Mod;
    public string Plugin;
    public string[] Masters;
    public RfadExperienceFile[] Files;
}

/// <summary>
/// Serialized into choice.json. Choice rejects it unless Format, Product and the profile name match
/// and Root equals the install root, ignoring case.
/// </summary>
internal sealed class RfadExperienceChoice
{
    public string Product;
    public string Root;
    public string Profile;
    public string Mode;
    public int Format = 1;
}

/// <summary>
/// Result of InspectCore. Files holds the raw bytes of the four Paths in the same order, with null
/// for a missing file. Same compares Files and PendingBytes to detect edits made between inspecting
/// and applying.
/// </summary>
internal sealed class RfadExperienceSnapshot
{
    public string Root;
    public string Mode;
    public string Status;
    public bool Ready;
    public bool HasChoice;
    public bool Pending;
    public bool NeedsReconcile;
    public bool Ambiguous;
    internal byte[][] Files;
    internal byte[] PendingBytes;
}

/// <summary>
/// Before and After each hold four entries in Paths order. Complete rejects the journal unless
/// every After entry equals what Plan produces from Before for the same Mode.
/// </summary>
internal sealed class RfadExperienceJournal
{
    public string Root;
    public string Mode;
    public byte[][] Before;
    public byte[][] After;
    public int Format = 1;
}

internal static class RfadExperience
{
    internal const string Product = "RFAD-Pelvarix-Experience";
    internal const string Mod = "Exp";
    internal const string Plugin = "NewXP.esp";
    internal const string BasePlugin = "Requiem for a Dream - Experience.esp";
    internal const string State = ".rfad-experience/";
    internal const string ChoicePath = State + "choice.json";
    internal const string PendingPath = State + "pending.bin";
    internal const string ProfilePath = "MO2/profiles/RFAD - Pelvarix pack/";
    internal const string OrderAnchor = "Landscape Fixes For Grass Mods.esp";
    /// <summary>
    /// The order of these entries matters. Plan treats index 0 as the mod list, 1 as the plugin
    /// list, 2 as the load order and 3 as the choice file, and backups are named by this index.
    /// </summary>
    internal static readonly string[] Paths = new[]
    {
        ProfilePath + "modlist.txt",
        ProfilePath + "plugins.txt",
        ProfilePath + "loadorder.txt",
        ChoicePath
    };
    /// <summary>
    /// Writes no BOM and throws on invalid byte sequences; Text turns that exception into an
    /// IOException.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

    private static JavaScriptSerializer Json()
    {
        return new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024, RecursionLimit = 12 };
    }

    private static IOException Invalid(string text)
    {
        return new IOException("Опыт RFAD: " + text);
    }

    private static bool Equal(byte[] a, byte[] b)
    {
        return FileTransaction.Equal(a, b);
    }

    internal static string Hash(byte[] bytes)
    {
        // Produces lowercase hex without dashes, the same form the manifest regex requires, so
        // Validate can compare the result to Sha256 with plain equality.
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    private static byte[] Encode(object value)
    {
        return Utf8.GetBytes(Json().Serialize(value));
    }

    /// <summary>
    /// A null argument means the file is missing. Leading BOM characters are removed so that the
    /// first row compares equal to a plain name.
    /// </summary>
    private static string Text(byte[] bytes)
    {
        if (bytes == null) throw Invalid("отсутствует файл профиля.");
        try { return Utf8.GetString(bytes).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException) { throw Invalid("неверная кодировка файла профиля."); }
    }

    private static T Decode<T>(byte[] bytes)
    {
        try { return Json().Deserialize<T>(Text(bytes)); }
        catch (ArgumentException) { throw Invalid("повреждены настройки."); }
        catch (InvalidOperationException) { throw Invalid("повреждены настройки."); }
    }

    private static string Native(string path)
    {
        return FileTransaction.NativePath(path);
    }

    private static string Safe(string root, string relative)
    {
        return RfadInstall.Safe(root, relative);
    }

    /// <summary>
    /// Returns null when the file is missing and throws for a directory or a file over the limit.
    /// The default limit is 4 MiB; the journal and the confirming reread use 32 MiB.
    /// </summary>
    private static byte[] Read(string root, string relative, int limit = 4 * 1024 * 1024)
    {
        string path = Native(Safe(root, relative));
        if (Directory.Exists(path)) throw Invalid("вместо файла найдена папка.");
        if (!File.Exists(path)) return null;
        if (new FileInfo(path).Length > limit) throw Invalid("слишком большой файл настроек.");
        return File.ReadAllBytes(path);
    }

    /// <summary>
    /// Writes to a sibling temp file, flushes it to disk, then swaps it in with Replace or Move and
    /// rereads the target to confirm the bytes. Null data deletes the target instead. The link
    /// check runs both before and after the directory is created, and finally removes the temp file
    /// if any step fails.
    /// </summary>
    private static void Atomic(string root, string relative, byte[] data)
    {
        string path = Safe(root, relative), parent = Path.GetDirectoryName(path);
        CollectionLocations.NoLinks(parent);
        if (data == null) { File.Delete(Native(path)); return; }
        Directory.CreateDirectory(Native(parent));
        CollectionLocations.NoLinks(parent);
        // The random suffix and FileMode.CreateNew mean an existing file is never opened as the
        // temp file.
        string temp = path + ".new-" + Guid.NewGuid().ToString("N");
        try
        {
            using (FileStream stream = new FileStream(Native(temp), FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(data, 0, data.Length);
                stream.Flush(true);
            }
            // The path check is repeated immediately before the swap, after the temp file has been
            // written.
            Safe(root, relative);
            if (File.Exists(Native(path))) File.Replace(Native(temp), Native(path), null, true);
            else File.Move(Native(temp), Native(path));
            if (!Equal(Read(root, relative, 32 * 1024 * 1024), data)) throw Invalid("не удалось подтвердить запись.");
        }
        finally { if (File.Exists(Native(temp))) File.Delete(Native(temp)); }
    }

    private static byte[] Embedded()
    {
        using (Stream input = Assets.Open("RfadExperience.json"))
        using (MemoryStream result = new MemoryStream())
        {
            input.CopyTo(result);
            return result.ToArray();
        }
    }

    /// <summary>
    /// Rejects any manifest that differs in product, mod, plugin or entry counts, so only the one
    /// expected package description passes.
    /// </summary>
    internal static RfadExperienceSpec Spec(byte[] bytes)
    {
        RfadExperienceSpec spec = Decode<RfadExperienceSpec>(bytes);
        if (spec == null || spec.Format != 1 || spec.Product != Product || spec.Mod != Mod || spec.Plugin != Plugin ||
            spec.Files == null || spec.Files.Length != 18 || spec.Masters == null || spec.Masters.Length != 63 ||
            spec.Masters.Distinct(StringComparer.OrdinalIgnoreCase).Count() != spec.Masters.Length ||
            !Array.Exists(spec.Masters, delegate(string name) { return name == BasePlugin; }))
            throw Invalid("неизвестное описание пакета опыта.");
        foreach (string master in spec.Masters)
        {
            // Each master must be a bare file name with no directory part.
            if (string.IsNullOrEmpty(master) || master != Path.GetFileName(master) || master.Contains("/") || master.Contains("\\")) throw Invalid("неверное имя зависимости.");
        }
        foreach (RfadExperienceFile file in spec.Files)
        {
            if (file == null || !Regex.IsMatch(file.Path ?? "", @"\A(?:NewXP\.esp|scripts/[A-Za-z0-9_]+\.pex)\z") || file.Size < 1 || file.Size > 1048576 || !Regex.IsMatch(file.Sha256 ?? "", "\\A[a-f0-9]{64}\\z")) throw Invalid("неверный файл пакета опыта.");
        }
        // File paths must be unique ignoring case, and the plugin itself must be among them.
        if (spec.Files.Select(delegate(RfadExperienceFile f) { return f.Path; }).Distinct(StringComparer.OrdinalIgnoreCase).Count() != spec.Files.Length ||
            !Array.Exists(spec.Files, delegate(RfadExperienceFile file) { return file.Path == Plugin; })) throw Invalid("неполное описание пакета опыта.");
        return spec;
    }

    private static bool Mode(string value)
    {
        return value == "base" || value == "alternative";
    }

    public static string Label(string mode)
    {
        return mode == "alternative" ? "Альтернативный опыт" : "Базовый опыт RFAD";
    }

    /// <summary>
    /// A missing choice file gives null, meaning no mode has been recorded. A choice written for
    /// another root or profile throws instead of being ignored.
    /// </summary>
    private static RfadExperienceChoice Choice(string root, byte[] bytes)
    {
        if (bytes == null) return null;
        RfadExperienceChoice choice = Decode<RfadExperienceChoice>(bytes);
        if (choice == null || choice.Format != 1 || choice.Product != Product || choice.Profile != "RFAD - Pelvarix pack" ||
            !string.Equals(choice.Root, root, StringComparison.OrdinalIgnoreCase) || !Mode(choice.Mode)) throw Invalid("выбор относится к другой сборке или повреждён.");
        return choice;
    }

    private static string[] Lines(byte[] bytes)
    {
        return Text(bytes).Replace("\r\n", "\n").Split('\n');
    }

    /// <summary>
    /// For plugin rows, leading '*' enable markers are stripped, so "*NewXP.esp" gives "NewXP.esp".
    /// For mod rows a '+' or '-' prefix is required, so "+Exp" gives "Exp" and any other row gives
    /// null and never matches.
    /// </summary>
    private static string Name(string row, bool mods)
    {
        string text = row.Trim();
        if (!mods) return text.TrimStart('*');
        if (!text.StartsWith("+") && !text.StartsWith("-")) return null;
        return text.Substring(1);
    }

    /// <summary>
    /// Returns the index of the single matching row, or -1 if there is none. Two matches throw, so
    /// an edit can never target an ambiguous row.
    /// </summary>
    private static int Find(string[] rows, string name, bool mods)
    {
        int index = -1;
        for (int i = 0; i < rows.Length; i++)
        {
            if (!string.Equals(Name(rows[i], mods), name, StringComparison.OrdinalIgnoreCase)) continue;
            if (index >= 0) throw Invalid("повторяющаяся строка: " + name);
            index = i;
        }
        return index;
    }

    /// <summary>
    /// Finds the start of row index by counting '\n' characters. Insert places the row and a
    /// newline before that row; replace swaps only the row's content. The file's existing newline
    /// style and any leading BOM are kept. Example: inserting at index 2 into "a\nb", which has no
    /// final newline, first appends "\n" and then gives "a\nb\nrow\n".
    /// </summary>
    private static byte[] EditRow(byte[] before, int index, string row, bool insert)
    {
        string text = Text(before);
        string nl = text.Contains("\r\n") ? "\r\n" : "\n";
        int start = 0;
        for (int i = 0; i < index; i++)
        {
            int next = text.IndexOf('\n', start);
            if (next < 0) { if (insert && i == index - 1) { start = text.Length; text += nl; start = text.Length; break; } throw Invalid("неверная строка профиля."); }
            start = next + 1;
        }
        string edited;
        if (insert) edited = text.Insert(start, row + nl);
        else
        {
            int end = text.IndexOf('\n', start);
            if (end < 0) end = text.Length;
            // Leaves a trailing '\r' outside the replaced span so CRLF line endings stay intact.
            if (end > start && text[end - 1] == '\r') end--;
            edited = text.Substring(0, start) + row + text.Substring(end);
        }
        byte[] result = Utf8.GetBytes(edited);
        return before.Length >= 3 && before[0] == 0xEF && before[1] == 0xBB && before[2] == 0xBF
            ? new byte[] { 0xEF, 0xBB, 0xBF }.Concat(result).ToArray() : result;
    }

    /// <summary>
    /// When the row exists, only its prefix is rewritten, keeping surrounding whitespace: "  +Exp "
    /// disabled becomes "  -Exp ". When the row is missing, it is inserted only if add is set: at
    /// the anchor's index for mods, or just after the anchor for plugins. Unchanged input is
    /// returned as the same bytes, which is what the equality checks in InspectCore and SetCore
    /// rely on.
    /// </summary>
    private static byte[] Toggle(byte[] before, string name, bool mods, bool enabled, string anchor, bool add)
    {
        string[] rows = Lines(before);
        int index = Find(rows, name, mods);
        if (index < 0)
        {
            if (!add) return before;
            int position = Find(rows, anchor, mods);
            if (position < 0) throw Invalid("не найден порядок штатного профиля: " + anchor);
            return EditRow(before, mods ? position : position + 1, (mods ? (enabled ? "+" : "-") : (enabled ? "*" : "")) + name, true);
        }
        string row = rows[index], trim = row.Trim();
        string prefix = mods ? (enabled ? "+" : "-") : (enabled ? "*" : "");
        string target = prefix + Name(row, mods);
        if (trim == target) return before;
        int leading = row.Length - row.TrimStart().Length;
        return EditRow(before, index, row.Substring(0, leading) + target + row.Substring(row.TrimEnd().Length), false);
    }

    /// <summary>
    /// Only adds NewXP after the anchor; switching to base never removes it from the load order.
    /// </summary>
    private static byte[] Order(byte[] before, bool add)
    {
        string[] rows = Lines(before);
        int index = Find(rows, Plugin, false);
        if (index >= 0 || !add) return before;
        int position = Find(rows, OrderAnchor, false);
        if (position < 0) throw Invalid("не найден порядок загрузки RFAD.");
        return EditRow(before, position + 1, Plugin, true);
    }

    /// <summary>
    /// Needs the three list files to be present, while the choice file may be missing; a new choice
    /// is always encoded. For base mode, add is false, so existing Exp and NewXP rows are disabled
    /// but missing rows are not created.
    /// </summary>
    private static byte[][] Plan(string root, byte[][] before, string mode)
    {
        if (!Mode(mode) || before == null || before.Length != 4 || before.Take(3).Any(delegate(byte[] x) { return x == null; })) throw Invalid("профиль RFAD не готов.");
        bool alt = mode == "alternative";
        return new[]
        {
            Toggle(before[0], Mod, true, alt, "RFAD_PATCH", alt),
            Toggle(before[1], Plugin, false, alt, OrderAnchor, alt),
            Order(before[2], alt),
            Encode(new RfadExperienceChoice { Product = Product, Root = root, Profile = "RFAD - Pelvarix pack", Mode = mode })
        };
    }

    /// <summary>
    /// Returns the '+' rows that are not separators, in file order, and Provider uses that order as
    /// search priority. Names must be bare, and a name repeated anywhere in the list throws, even
    /// on a disabled row.
    /// </summary>
    private static string[] ActiveMods(byte[] data)
    {
        string[] rows = Lines(data);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();
        foreach (string raw in rows)
        {
            string text = raw.Trim();
            if (!text.StartsWith("+") && !text.StartsWith("-")) continue;
            string name = text.Substring(1);
            if (name.Length == 0 || name != Path.GetFileName(name) || name.Contains("/") || name.Contains("\\") || !seen.Add(name)) throw Invalid("неверный или повторяющийся мод в профиле.");
            if (text.StartsWith("+") && !name.EndsWith("_separator", StringComparison.OrdinalIgnoreCase)) result.Add(name);
        }
        return result.ToArray();
    }

    /// <summary>
    /// Searches the overwrite folder first, then each active mod in list order, then Data. It
    /// returns the first relative path that exists, or null if none does.
    /// </summary>
    private static string Provider(string root, string[] mods, string rel)
    {
        foreach (string prefix in new[] { "MO2/overwrite/" }.Concat(mods.Select(delegate(string m) { return "MO2/mods/" + m + "/"; })).Concat(new[] { "Data/" }))
        {
            string path = Path.Combine(root, (prefix + rel).Replace('/', '\\'));
            if (File.Exists(Native(path))) { Safe(root, prefix + rel); return prefix + rel; }
        }
        return null;
    }

    /// <summary>
    /// Checks the target lists before they are written. The base plugin must be enabled and
    /// provided, and the two required mods must be active. NewXP must be enabled exactly when the
    /// mode is alternative, and the Exp mod must be active exactly when NewXP is enabled. In
    /// alternative mode NewXP must come after the anchor in both lists, every master must load
    /// before it, and each manifest file must match its hash and be supplied by Exp rather than
    /// another mod.
    /// </summary>
    private static void Validate(string root, byte[][] lists, string mode, RfadExperienceSpec spec)
    {
        string[] mods = ActiveMods(lists[0]), rows = Lines(lists[1]), order = Lines(lists[2]);
        int baseIndex = Find(rows, BasePlugin, false);
        if (baseIndex < 0 || !rows[baseIndex].Trim().StartsWith("*")) throw Invalid("базовая система RFAD отключена. Восстанови профиль RFAD.");
        if (!mods.Contains("[RfaD] Experience", StringComparer.OrdinalIgnoreCase) ||
            !mods.Contains("6_2_Base", StringComparer.OrdinalIgnoreCase) || Provider(root, mods, BasePlugin) == null)
            throw Invalid("не найдена базовая система RFAD.");
        int newXp = Find(rows, Plugin, false); bool enabled = newXp >= 0 && rows[newXp].Trim().StartsWith("*");
        bool activeMod = mods.Contains(Mod, StringComparer.OrdinalIgnoreCase);
        if (enabled != (mode == "alternative") || activeMod != enabled) throw Invalid("режим опыта применён не полностью.");
        if (!enabled) return;
        int orderPlugin = Find(order, Plugin, false), anchor = Find(rows, OrderAnchor, false), orderAnchor = Find(order, OrderAnchor, false);
        if (orderPlugin < 0 || anchor < 0 || orderAnchor < 0 || newXp <= anchor || orderPlugin <= orderAnchor) throw Invalid("NewXP находится выше штатного места загрузки. Сохрани свой порядок и восстанови профиль.");
        // These five masters may be absent from the plugin list, but if they appear in the load
        // order they must still come before NewXP, and a provider must exist.
        string[] skyrim = { "Skyrim.esm", "Update.esm", "Dawnguard.esm", "HearthFires.esm", "Dragonborn.esm" };
        foreach (string name in spec.Masters)
        {
            int index = Find(rows, name, false), orderIndex = Find(order, name, false);
            bool sky = Array.Exists(skyrim, delegate(string v) { return string.Equals(v, name, StringComparison.OrdinalIgnoreCase); });
            if ((!sky && (index < 0 || index >= newXp || orderIndex < 0 || !rows[index].Trim().StartsWith("*"))) ||
                (orderIndex >= 0 && orderIndex >= orderPlugin) || Provider(root, mods, name) == null) throw Invalid("не включена зависимость перед NewXP: " + name);
        }
        foreach (RfadExperienceFile file in spec.Files)
        {
            string rel = "MO2/mods/Exp/" + file.Path;
            byte[] data = Read(root, rel, 1024 * 1024);
            if (data == null || data.Length != file.Size || Hash(data) != file.Sha256) throw Invalid("файлы альтернативного опыта изменены или отсутствуют. Сначала проверь файлы сборки: " + file.Path);
            if (!string.Equals(Provider(root, mods, file.Path), rel, StringComparison.OrdinalIgnoreCase)) throw Invalid("другой мод перекрывает альтернативный опыт: " + file.Path + ". Личные моды оставлены без изменений.");
        }
    }

    /// <summary>
    /// Validation problems do not escape: an IOException becomes the Status text with
    /// NeedsReconcile set, and the base plan is then tried so that base can still be offered.
    /// Errors from root validation, from reading files or from Choice happen before the try block
    /// and do propagate.
    /// </summary>
    private static RfadExperienceSnapshot InspectCore(string root, RfadExperienceSpec spec)
    {
        root = CollectionLocations.ValidateRoot(root);
        byte[][] files = Paths.Select(delegate(string p) { return Read(root, p); }).ToArray();
        RfadExperienceChoice choice = Choice(root, files[3]);
        RfadExperienceSnapshot snapshot = new RfadExperienceSnapshot
        {
            Root = root,
            Mode = choice == null ? "base" : choice.Mode,
            HasChoice = choice != null,
            Files = files,
            PendingBytes = Read(root, PendingPath, 32 * 1024 * 1024),
        };
        snapshot.Pending = snapshot.PendingBytes != null;
        try
        {
            // With no recorded choice, the mode is alternative only when Exp is active and NewXP
            // is enabled. If only one of them is on, the snapshot is marked Ambiguous and treated
            // as base.
            if (choice == null && files[0] != null && files[1] != null)
            {
                bool modAlt = ActiveMods(files[0]).Contains(Mod, StringComparer.OrdinalIgnoreCase);
                string[] rows = Lines(files[1]);
                int index = Find(rows, Plugin, false);
                bool pluginAlt = index >= 0 && rows[index].Trim().StartsWith("*");
                snapshot.Ambiguous = modAlt != pluginAlt;
                snapshot.Mode = modAlt && pluginAlt ? "alternative" : "base";
            }
            byte[][] plan = Plan(root, files, snapshot.Mode);
            Validate(root, plan, snapshot.Mode, spec);
            snapshot.Ready = true;
            // Compares only the three list files; the choice file is left out, so a missing choice
            // alone does not require reconciling.
            snapshot.NeedsReconcile = snapshot.Ambiguous || Enumerable.Range(0, 3).Any(delegate(int i) { return !Equal(files[i], plan[i]); });
            snapshot.Status = snapshot.Pending
                ? "Прерванное переключение будет завершено перед запуском."
                : snapshot.Ambiguous
                    ? "Exp и NewXP включены по-разному. Выбери режим и нажми «Применить»."
                    : snapshot.NeedsReconcile
                        ? "Сохранённый режим будет восстановлен перед запуском."
                        : "Выбрано: " + Label(snapshot.Mode) + ".";
        }
        catch (IOException ex)
        {
            snapshot.Status = ex.Message;
            snapshot.NeedsReconcile = true;
            try
            {
                Validate(root, Plan(root, files, "base"), "base", spec);
                snapshot.Ready = true;
                snapshot.Status += " Можно выбрать базовый режим.";
            }
            catch (IOException) { }
        }
        return snapshot;
    }

    internal static RfadExperienceSnapshot InspectAt(string root, byte[] manifest)
    {
        return InspectCore(root, Spec(manifest));
    }

    public static RfadExperienceSnapshot Inspect(string root)
    {
        CollectionLocations.EnsureSeparate("rfad", root);
        return InspectAt(root, Embedded());
    }

    /// <summary>
    /// Throws if the root, the journal bytes or any of the four files differ between the two
    /// snapshots.
    /// </summary>
    private static void Same(RfadExperienceSnapshot expected, RfadExperienceSnapshot actual)
    {
        if (expected.Root != actual.Root || !Equal(expected.PendingBytes, actual.PendingBytes) || Enumerable.Range(0, 4).Any(delegate(int i) { return !Equal(expected.Files[i], actual.Files[i]); })) throw Invalid("профиль изменился. Открой «Опыт» ещё раз.");
    }

    /// <summary>
    /// Uses DPAPI for the current user, with the product name and the uppercased root as entropy,
    /// so the journal decrypts only for the same user and the same root, ignoring case.
    /// </summary>
    private static byte[] Protect(string root, byte[] data, bool decrypt)
    {
        byte[] entropy = Utf8.GetBytes(Product + "|" + root.ToUpperInvariant());
        return decrypt ? ProtectedData.Unprotect(data, entropy, DataProtectionScope.CurrentUser) : ProtectedData.Protect(data, entropy, DataProtectionScope.CurrentUser);
    }

    /// <summary>
    /// Backups are named by content hash plus file index, so identical content is stored once. An
    /// existing backup with different bytes throws, and a missing source file is skipped.
    /// </summary>
    private static void Backup(string root, string name, byte[] bytes)
    {
        if (bytes == null) return;
        string backup = State + "backups/" + Hash(bytes) + "." + name;
        byte[] existing = Read(root, backup);
        if (existing == null) Atomic(root, backup, bytes);
        else if (!Equal(existing, bytes)) throw Invalid("изменена резервная копия.");
    }

    /// <summary>
    /// The journal is decrypted and accepted only if After is exactly Plan(Before), so only bytes
    /// Plan would produce can be written. Before every step, checkpointIdle confirms that the
    /// journal is unchanged, each file is still in its Before or After state, and the backups are
    /// intact. Only files not yet at After are written, so rerunning after a crash resumes the
    /// switch. The journal is deleted last, so an interruption leaves it in place for the next run.
    /// </summary>
    private static void Complete(string root, RfadExperienceSpec spec, byte[] source, Action idle, Action<string> checkpoint)
    {
        RfadExperienceJournal journal = Decode<RfadExperienceJournal>(Protect(root, source, true));
        if (journal == null || journal.Format != 1 || journal.Root != root || !Mode(journal.Mode) || journal.Before == null || journal.After == null || journal.Before.Length != 4 || journal.After.Length != 4 ||
            Enumerable.Range(0, 4).Any(delegate(int i) { return !Equal(journal.After[i], Plan(root, journal.Before, journal.Mode)[i]); })) throw Invalid("неверная запись переключения.");
        Choice(root, journal.Before[3]); Choice(root, journal.After[3]);
        Action checkpointIdle = delegate
        {
            if (idle != null) idle();
            if (!Equal(Read(root, PendingPath, 32 * 1024 * 1024), source)) throw Invalid("запись переключения изменена.");
            for (int i = 0; i < 4; i++)
            {
                byte[] current = Read(root, Paths[i]);
                // A file in neither state was changed by something else; the run stops before
                // overwriting it, and its backup remains.
                if (!Equal(current, journal.Before[i]) && !Equal(current, journal.After[i])) throw Invalid("файл изменён извне; исходная копия сохранена: " + Paths[i]);
                if (journal.Before[i] != null && !Equal(Read(root, State + "backups/" + Hash(journal.Before[i]) + "." + i), journal.Before[i])) throw Invalid("неверная резервная копия.");
            }
        };
        checkpointIdle();
        Validate(root, journal.After, journal.Mode, spec);
        for (int i = 0; i < 4; i++)
        {
            checkpointIdle();
            if (!Equal(Read(root, Paths[i]), journal.After[i])) Atomic(root, Paths[i], journal.After[i]);
            if (checkpoint != null) checkpoint("file-" + i);
        }
        checkpointIdle();
        Validate(root, journal.After, journal.Mode, spec);
        if (Enumerable.Range(0, 4).Any(delegate(int i) { return !Equal(Read(root, Paths[i]), journal.After[i]); })) throw Invalid("не удалось подтвердить переключение.");
        Atomic(root, PendingPath, null);
    }

    /// <summary>
    /// A pending journal is finished first. A caller holding a snapshot then gets an error, because
    /// that snapshot no longer matches the disk. With mode null, the recorded or inferred mode is
    /// reapplied: ambiguous state with no choice throws, and an unready base state with no choice
    /// is returned untouched. Backups are taken before the journal, and the disk is inspected again
    /// after them so that no change slips in before the journal is written.
    /// </summary>
    private static RfadExperienceSnapshot SetCore(string root, string mode, RfadExperienceSnapshot expected, Action idle, byte[] manifest, Action<string> checkpoint)
    {
        root = CollectionLocations.ValidateRoot(root);
        RfadExperienceSpec spec = Spec(manifest);
        if (idle != null) idle();
        byte[] pending = Read(root, PendingPath, 32 * 1024 * 1024);
        if (pending != null) { Complete(root, spec, pending, idle, checkpoint); if (expected != null) throw Invalid("прерванное переключение завершено. Открой «Опыт» ещё раз."); }
        RfadExperienceSnapshot current = InspectCore(root, spec);
        if (expected != null) Same(expected, current);
        if (mode == null)
        {
            if (!current.HasChoice && current.Ambiguous) throw Invalid("Exp и NewXP включены по-разному. Открой «Опыт» и выбери режим.");
            if (!current.HasChoice && current.Mode == "base" && !current.Ready) return current;
            mode = current.Mode;
        }
        byte[][] target = Plan(root, current.Files, mode);
        Validate(root, target, mode, spec);
        if (Enumerable.Range(0, 4).All(delegate(int i) { return Equal(current.Files[i], target[i]); })) return current;
        // On the install path with no choice in base mode, lists that are already correct are left
        // alone, and choice.json is not created just to record base.
        if (expected == null && !current.HasChoice && mode == "base" && Enumerable.Range(0, 3).All(delegate(int i) { return Equal(current.Files[i], target[i]); })) return current;
        for (int i = 0; i < 4; i++) Backup(root, i.ToString(), current.Files[i]);
        if (idle != null) idle();
        Same(current, InspectCore(root, spec));
        RfadExperienceJournal journal = new RfadExperienceJournal { Root = root, Mode = mode, Before = current.Files, After = target };
        byte[] encoded = Protect(root, Encode(journal), false);
        Atomic(root, PendingPath, encoded);
        if (checkpoint != null) checkpoint("journal");
        Complete(root, spec, encoded, idle, checkpoint);
        return InspectCore(root, spec);
    }

    /// <summary>
    /// Requires a snapshot taken earlier and runs the switch inside RfadProfile.WithIdleLock.
    /// </summary>
    internal static RfadExperienceSnapshot ApplyAt(string root, string mode, RfadExperienceSnapshot expected, Action idle, byte[] manifest, Action<string> checkpoint = null)
    {
        if (expected == null) throw new ArgumentNullException("expected");
        return RfadProfile.WithIdleLock(root, idle, delegate { return SetCore(root, mode, expected, idle, manifest, checkpoint); });
    }

    public static RfadExperienceSnapshot Apply(string root, string mode, RfadExperienceSnapshot expected)
    {
        CollectionLocations.EnsureSeparate("rfad", root);
        return ApplyAt(root, mode, expected, delegate { RfadLaunch.EnsureIdle(); }, Embedded(), null);
    }

    /// <summary>
    /// Passes no mode and no snapshot, so SetCore reapplies the current mode or leaves the profile
    /// unchanged.
    /// </summary>
    internal static RfadExperienceSnapshot EnsureDuringInstallAt(string root, Action idle, byte[] manifest, Action<string> checkpoint = null)
    {
        return SetCore(root, null, null, idle, manifest, checkpoint);
    }

    public static RfadExperienceSnapshot EnsureDuringInstall(string root, Action idle)
    {
        CollectionLocations.EnsureSeparate("rfad", root);
        return EnsureDuringInstallAt(root, idle, Embedded(), null);
    }
}
