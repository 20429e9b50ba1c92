/*
 * Plans and commits compatibility edits to a fixed profile. These cover a race-fix plugin and its
 * metadata, the dodge button binding, a parry key conflict, the courier plugin's load order, input
 * repairs and visual activation. Inspect runs each step over one Plan. Every file read is kept as
 * exact bytes, and scanned plugins are kept as stamps and winning paths. Each step adds or amends
 * FileChange entries, and a handled exception turns the plan into a not-ready report with no
 * changes. Commit checks the inputs again, writes verified backup copies and a manifest, and
 * writes each change atomically with a read-back check. If anything fails it restores the files it
 * wrote, except those changed by someone else in the meantime. Rollback replays a manifest through
 * the same Commit, so undoing is itself backed up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

static class RfadPelvarix {
    internal const string Mod = "Pelvarix - RFAD Race Compatibility";
    internal const string Plugin = Mod + ".esp";
    /// <summary>
    /// Folder of the patch mod. Allowed only permits writes to MetadataPath and to the plugin
    /// inside it.
    /// </summary>
    internal const string ModPrefix = "MO2/mods/" + Mod + "/";
    internal const string MetadataPath = ModPrefix + "compatibility.json";
    /// <summary>
    /// Profile whose modlist, plugins and loadorder files are the only profile files Commit may
    /// write.
    /// </summary>
    internal const string ProfilePrefix = "MO2/profiles/RFAD - Pelvarix pack/";
    internal const string DodgePath = "MO2/overwrite/SKSE/Plugins/DodgeAll/Settings.json";
    const string DodgeActionPath = "MO2/overwrite/SKSE/Plugins/Input Manager/Inputs/Dodge.json";
    internal const string ParryPath = "MO2/overwrite/SKSE/Plugins/DualWieldParryingSKSE.ini";
    const string BackupPrefix = ".rfad-update/pelvarix-backups/";
    const string VisualActivationPath = ".rfad-update/visuals-activation.json";
    const string Courier = "DapperDeliveries_CourierOverhaul_PCS.esp";
    const string MasterRequiredByCourier = "Requiem for the Indifferent.esp";
    /// <summary>
    /// Strict UTF-8 with throwOnInvalidBytes, so Text rejects undecodable bytes instead of
    /// substituting characters. No BOM is emitted, and Encode restores one only when the original
    /// had it.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    /// <summary>
    /// Race records the patch must override, written as lowercase-file:six-uppercase-hex keys. That
    /// is the form ParsePlugin and RaceKeysInFile produce.
    /// </summary>
    static readonly string[] RaceKeys = {
        "skyrim.esm:08883A",
        "skyrim.esm:088845",
        "the path of transcendence.esp:24F486",
        "the path of transcendence.esp:24F487"
    };
    /// <summary>
    /// Plugins treated as active even when plugins.txt does not list them.
    /// </summary>
    static readonly string[] Implicit = {
        "Skyrim.esm",
        "Update.esm",
        "Dawnguard.esm",
        "HearthFires.esm",
        "Dragonborn.esm"
    };
    /// <summary>
    /// Mutable state shared by the Inspect steps. Inputs maps each path read to its bytes, or null
    /// when the file was absent, so CheckInputs can detect edits made by others. PluginStamps and
    /// Providers serve the same purpose for plugins that are scanned rather than held in memory.
    /// Changes must hold at most one entry per path, so later steps amend an existing entry's
    /// After.
    /// </summary>
    sealed class Plan {
        public string[] Mods;
        public RfadVisualPlan Visuals;
        public readonly List<FileChange> Changes = new List<FileChange>();
        public readonly Dictionary<string, byte[]> Inputs = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, long[]> PluginStamps = new Dictionary<string, long[]>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string> Providers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public RfadPelvarixReport Report = new RfadPelvarixReport();
    }
    sealed class PluginInfo {
        public string[] Masters;
        public string[] Keys;
        public uint Flags;
    }
    /// <summary>
    /// A new serializer for each call. The 4 MiB limit and a nesting depth of 12 bound what
    /// untrusted JSON can make it allocate.
    /// </summary>
    static JavaScriptSerializer Json() {
        return new JavaScriptSerializer { MaxJsonLength = 4194304, RecursionLimit = 12 };
    }
    static IOException Invalid(string message) {
        return new IOException("Совместимость Pelvarix: " + message);
    }
    /// <summary>
    /// Lowercase hex SHA-256, 64 characters: the form Digest accepts and that metadata and
    /// manifests store.
    /// </summary>
    internal static string Hash(byte[] bytes) {
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }
    static bool Digest(string value) {
        // \A and \z anchor the whole string, so a trailing newline is rejected where $ would allow
        // it.
        return Regex.IsMatch(value ?? "", @"\A[0-9a-f]{64}\z");
    }
    /// <summary>
    /// The default asset source. The *At entry points take any Func&lt;string, byte[]&gt; in its
    /// place.
    /// </summary>
    static byte[] Embedded(string name) {
        using (Stream source = Assets.Open(name))
        using (MemoryStream target = new MemoryStream()) {
            source.CopyTo(target);
            return target.ToArray();
        }
    }
    static string Text(byte[] b) {
        // Also strips a leading BOM character, so callers compare text without one.
        try { return Utf8.GetString(b).TrimStart('\uFEFF'); } catch (DecoderFallbackException exception) { throw Invalid("неверная кодировка файла: " + exception.Message); }
    }
    static byte[] Encode(string text, byte[] original) {
        // Puts back the BOM only if the original began with EF BB BF. An original with a BOM gives
        // 3 BOM bytes followed by the new text. One without a BOM gives the bare text.
        return (original.Length >= 3 && original[0] == 0xEF && original[1] == 0xBB && original[2] == 0xBF ? new byte[] { 0xEF, 0xBB, 0xBF } : new byte[0]).Concat(Utf8.GetBytes(text)).ToArray();
    }
    /// <summary>
    /// Returns null when the file is absent. Otherwise it resolves the path through
    /// RfadInstall.Safe, refuses links and rejects files over limit (4 MiB by default) before
    /// reading.
    /// </summary>
    static byte[] Read(string root, string relative, int limit = 4194304) {
        string path = RfadInstall.Safe(root, relative);
        CollectionLocations.NoLinks(path);
        if (!File.Exists(path)) return null;
        if (new FileInfo(path).Length > limit) throw Invalid("слишком большой файл " + relative + ".");
        return File.ReadAllBytes(path);
    }
    /// <summary>
    /// Records null results as well, so a file that appears before commit is caught by CheckInputs.
    /// </summary>
    static byte[] Input(Plan p, string root, string path, bool required = true, int limit = 4194304) {
        byte[] bytes = Read(root, path, limit);
        if (required && bytes == null) throw Invalid("не найден " + path + ".");
        p.Inputs[path] = bytes;
        return bytes;
    }
    static bool Equal(byte[] a, byte[] b) { return FileTransaction.Equal(a, b); }
    /// <summary>
    /// Edits that change nothing are not recorded, so Report.Changed false means nothing will be
    /// written.
    /// </summary>
    static void Change(Plan p, string path, byte[] before, byte[] after) {
        if (!Equal(before, after)) p.Changes.Add(new FileChange(path, before, after));
    }
    static string[] Rows(string text) {
        // Splits on \n and trims each line, which also removes \r. It then drops blank lines and
        // lines starting with # or ;.
        return text.Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0 && !s.StartsWith("#") && !s.StartsWith(";")).ToArray();
    }
    static bool Name(string s) {
        // Accepts a single valid file name. It rejects blanks, . and .., invalid file-name
        // characters, and a trailing dot or space.
        return !string.IsNullOrWhiteSpace(s) && s != "." && s != ".." && s.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !s.EndsWith(".") && !s.EndsWith(" ");
    }
    static string[] Mods(string text) {
        // Enabled mods are the '+' lines, kept in file order. Winner and PluginProviders search in
        // that order. A duplicate name (ignoring case) or an invalid name rejects the profile.
        string[] mods = Rows(text).Where(s => s.StartsWith("+")).Select(s => s.Substring(1)).ToArray();
        if (mods.Any(m => !Name(m)) || mods.Distinct(StringComparer.OrdinalIgnoreCase).Count() != mods.Length) throw Invalid("повтор или неверное имя активного мода.");
        return mods;
    }
    /// <summary>
    /// Returns the first existing candidate in this order: the overwrite folder, each mod in
    /// modlist order, then Data. For mods [A, B] and relative x it tries MO2/overwrite/x,
    /// MO2/mods/A/x, MO2/mods/B/x and Data/x. It returns null if none exists.
    /// </summary>
    static string Winner(string root, string[] mods, string relative) {
        if (relative.Contains("..") || Path.IsPathRooted(relative)) throw Invalid("неверный относительный путь.");
        foreach (string prefix in new[] { "MO2/overwrite/" }.Concat(mods.Select(m => "MO2/mods/" + m + "/")).Concat(new[] { "Data/" })) {
            string candidate = prefix + relative;
            if (File.Exists(RfadInstall.Safe(root, candidate))) return candidate;
        }
        return null;
    }
    /// <summary>
    /// Maps each plugin file name to its first provider, using the same folder order as Winner.
    /// Only top-level .esp, .esm and .esl files count. The scan stops with an error after 100,000
    /// files across all folders.
    /// </summary>
    static Dictionary<string, string> PluginProviders(string root, string[] mods) {
        Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int files = 0;
        foreach (string prefix in new[] { "MO2/overwrite/" }.Concat(mods.Select(m => "MO2/mods/" + m + "/")).Concat(new[] { "Data/" })) {
            string directory = RfadInstall.Safe(root, prefix.TrimEnd('/'));
            if (!Directory.Exists(directory)) continue;
            foreach (string file in Directory.GetFiles(directory)) {
                if (++files > 100000) throw Invalid("слишком много файлов в папках модов.");
                string extension = Path.GetExtension(file);
                if (!extension.Equals(".esp", StringComparison.OrdinalIgnoreCase) && !extension.Equals(".esm", StringComparison.OrdinalIgnoreCase) && !extension.Equals(".esl", StringComparison.OrdinalIgnoreCase)) continue;
                string name = Path.GetFileName(file);
                if (!result.ContainsKey(name)) result.Add(name, prefix + name);
            }
        }
        return result;
    }
    /// <summary>
    /// Accepts only format 1 with this product name, a valid digest, a patch size from 24 bytes to
    /// 4 MiB, and a RaceKeys set equal to the built-in list. It also needs exactly two distinct
    /// sources, namely the fixed appearance plugin and the fixed donor plugin.
    /// </summary>
    static RfadPelvarixMetadata Metadata(byte[] bytes) {
        RfadPelvarixMetadata metadata;
        try { metadata = Json().Deserialize<RfadPelvarixMetadata>(Text(bytes)); } catch (Exception exception) when (exception is ArgumentException || exception is InvalidOperationException) { throw Invalid("повреждён compatibility.json."); }
        if (metadata == null || metadata.Format != 1 || metadata.Product != "RFAD-Pelvarix" || !Digest(metadata.PatchHash) || metadata.PatchSize < 24 || metadata.PatchSize > 4194304
            || metadata.Sources == null || metadata.Sources.Length != 2 || metadata.RaceKeys == null || !metadata.RaceKeys.OrderBy(x => x).SequenceEqual(RaceKeys.OrderBy(x => x))
            || metadata.AppearancePlugin != "HPHead_Nerury_fixes_for_RfaD_Chicken.esp" || metadata.DonorPlugin != "devFixes.esp") throw Invalid("неизвестный формат описания расового патча.");
        if (metadata.Sources.Select(s => s.Plugin).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 2 || !metadata.Sources.Any(s => s.Plugin == metadata.AppearancePlugin) || !metadata.Sources.Any(s => s.Plugin == metadata.DonorPlugin)) throw Invalid("неверные исходные плагины патча.");
        // Each source path must be exactly MO2/mods/<mod>/<plugin>, four segments with a valid mod
        // name, such as MO2/mods/Some Mod/devFixes.esp.
        foreach (RfadPelvarixSource source in metadata.Sources)
            if (!Digest(source.Hash) || source.Path == null || !source.Path.StartsWith("MO2/mods/", StringComparison.Ordinal) || source.Path.Contains("..") || !source.Path.EndsWith("/" + source.Plugin, StringComparison.Ordinal) || source.Path.Split('/').Length != 4 || !Name(source.Path.Split('/')[2])) throw Invalid("неверный путь источника патча.");
        return metadata;
    }
    /// <summary>
    /// Makes item appear exactly once, with marker, either first (prepend) or last. It returns the
    /// original bytes unchanged when the single matching line already equals the record and only
    /// blank or comment lines lie beyond it. Otherwise it removes every line naming the item, with
    /// +, *, - or no marker, and adds the record. For example, "*A.esp\n*X.esp\n*B.esp" with item
    /// X.esp, marker * and append becomes "*A.esp\n*B.esp\n*X.esp\n".
    /// </summary>
    static byte[] Place(byte[] original, string item, bool prepend, char marker) {
        string text = Text(original);
        string newline = text.Contains("\r\n") ? "\r\n" : "\n";
        string pattern = @"(?m)^[ \t]*[+*-]?" + Regex.Escape(item) + @"[ \t]*\r?(?:\n|\z)";
        MatchCollection matches = Regex.Matches(text, pattern);
        string record = (marker == '\0' ? "" : marker.ToString()) + item;
        if (matches.Count == 1 && matches[0].Value.Trim() == record) {
            string remainder = prepend ? text.Substring(0, matches[0].Index) : text.Substring(matches[0].Index + matches[0].Length);
            if (Rows(remainder).Length == 0) return original;
        }
        text = Regex.Replace(text, pattern, "");
        // The newline style follows the file. When appending, a newline is added first if the last
        // line had none.
        return Encode(prepend ? record + newline + text : text + (text.Length > 0 && !text.EndsWith("\n") ? newline : "") + record + newline, original);
    }
    /// <summary>
    /// Reads the TES4 header record (a 24-byte header plus dataSize bytes of subrecords) to collect
    /// MAST names, then walks the top-level records to collect race keys. With patch set it also
    /// checks the patch's shape: only top-level RACE groups, only RACE records that override a
    /// master, header flags exactly 0x200, and a key set equal to RaceKeys.
    /// </summary>
    static PluginInfo ParsePlugin(byte[] data, string filename, bool patch) {
        if (data.Length < 24 || Encoding.ASCII.GetString(data, 0, 4) != "TES4") throw Invalid("повреждён плагин " + filename + ".");
        uint dataSize = BitConverter.ToUInt32(data, 4), flags = BitConverter.ToUInt32(data, 8);
        if (dataSize > 1048576 || (long)24 + dataSize > data.Length) throw Invalid("повреждён заголовок плагина.");
        // header is the offset where the TES4 subrecords end. Each subrecord is a 4-byte tag
        // followed by a 2-byte size.
        int header = 24 + (int)dataSize, cursor = 24, extended = -1;
        List<string> masters = new List<string>();
        while (cursor < header) {
            if (cursor + 6 > header) throw Invalid("повреждён заголовок MAST.");
            string tag = Encoding.ASCII.GetString(data, cursor, 4);
            int size = BitConverter.ToUInt16(data, cursor + 4);
            cursor += 6;
            // An XXXX subrecord carries a 32-bit size that replaces the 16-bit size of the next
            // subrecord. A second XXXX before that subrecord, or an XXXX at the end, is rejected.
            if (tag == "XXXX") {
                if (size != 4 || cursor + 4 > header || extended != -1) throw Invalid("повреждён расширенный заголовок.");
                uint xSize = BitConverter.ToUInt32(data, cursor);
                if (xSize > 1048576) throw Invalid("слишком большой подзаголовок.");
                extended = (int)xSize;
                cursor += 4;
                continue;
            }
            if (extended >= 0) {
                size = extended;
                extended = -1;
            }
            if (cursor + size > header) throw Invalid("повреждён заголовок MAST.");
            if (tag == "MAST") {
                string master = Encoding.UTF8.GetString(data, cursor, size).TrimEnd('\0');
                if (!Name(master)) throw Invalid("неверный master.");
                masters.Add(master);
            }
            cursor += size;
        }
        if (extended != -1) throw Invalid("незавершённый расширенный заголовок.");
        List<string> keys = new List<string>();
        cursor = header;
        while (cursor < data.Length) {
            if (cursor + 24 > data.Length) throw Invalid("повреждена граница записей.");
            string tag = Encoding.ASCII.GetString(data, cursor, 4);
            uint size = BitConverter.ToUInt32(data, cursor + 4);
            if (tag == "GRUP") {
                if (size < 24 || cursor + size > data.Length) throw Invalid("повреждена группа записей.");
                // A top-level RACE group (type 0 at offset 12, label at offset 8) has only its
                // 24-byte header skipped, so the loop goes on to read its records. Any other group
                // is skipped whole.
                bool raceGroup = BitConverter.ToInt32(data, cursor + 12) == 0 && Encoding.ASCII.GetString(data, cursor + 8, 4) == "RACE";
                if (patch && !raceGroup) throw Invalid("патч содержит постороннюю группу.");
                cursor += (int)(raceGroup ? 24 : size);
                continue;
            }
            if (cursor + 24L + size > data.Length) throw Invalid("повреждена запись.");
            if (tag == "RACE") {
                uint id = BitConverter.ToUInt32(data, cursor + 12);
                // The high byte of the FormID indexes the masters. An index equal to the master
                // count means the record is defined by this file itself. With masters [Base.esm],
                // id 0x0008883A gives "base.esm:08883A".
                int master = (int)(id >> 24);
                if (master > masters.Count) throw Invalid("неверная ссылка FormID.");
                keys.Add((master == masters.Count ? filename : masters[master]).ToLowerInvariant() + ":" + (id & 0xffffff).ToString("X6"));
                // For a patch, a record defined by the patch itself, or one with bit 0x20 set in
                // its record flags, fails as stated in the message.
                if (patch && (master == masters.Count || (BitConverter.ToUInt32(data, cursor + 8) & 0x20) != 0)) throw Invalid("патч создаёт или удаляет расу.");
            } else if (patch) throw Invalid("патч содержит посторонние записи.");
            cursor += 24 + (int)size;
        }
        if (patch && (flags != 0x200 || keys.Count != RaceKeys.Length || !keys.OrderBy(k => k).SequenceEqual(RaceKeys.OrderBy(k => k)))) throw Invalid("неверный набор расовых исправлений.");
        return new PluginInfo { Masters = masters.ToArray(), Keys = keys.ToArray(), Flags = flags };
    }
    /// <summary>
    /// Checks and plans the race patch. It takes the patch and metadata from the mod folder, or
    /// from assets when no metadata exists (fresh), and checks the size and hash. Both source
    /// plugins must be active and byte-identical to the metadata, and every patch master must be
    /// active and present. It then walks the load order, and the appearance plugin must be the last
    /// definer of all four race keys. Finally it plans the file writes (fresh only) and the list
    /// placements.
    /// </summary>
    static void Race(Plan p, string root, string[] mods, byte[] modlist, byte[] plugins, byte[] order, Func<string, byte[]> assets) {
        byte[] metadataBytes = Input(p, root, MetadataPath, false, 4194304);
        byte[] bytes = Input(p, root, ModPrefix + Plugin, false, 4194304);
        bool fresh = metadataBytes == null;
        // A patch without metadata is refused rather than overwritten.
        if (fresh && bytes != null) throw Invalid("расовый патч существует без описания; файл сохранён.");
        byte[] metadataBytesToUse = fresh ? assets("PelvarixRace.json") : metadataBytes;
        RfadPelvarixMetadata metadata = Metadata(metadataBytesToUse);
        if (fresh) bytes = assets("PelvarixRace.esp");
        if (bytes == null || bytes.Length != metadata.PatchSize || Hash(bytes) != metadata.PatchHash) throw Invalid("расовый патч не соответствует своему описанию.");
        PluginInfo pluginInfo = ParsePlugin(bytes, Plugin, true);
        // Active means the '*' lines of plugins.txt plus Implicit, without duplicates.
        string[] active = Rows(Text(plugins)).Where(s => s.StartsWith("*")).Select(s => s.Substring(1)).Concat(Implicit).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        Dictionary<string, string> paths = PluginProviders(root, mods);
        if (active.Any(n => !Name(n))) throw Invalid("неверное имя плагина.");
        foreach (RfadPelvarixSource source in metadata.Sources) {
            paths.TryGetValue(source.Plugin, out string actual);
            RfadPelvarixSourceCheck check = new RfadPelvarixSourceCheck { Plugin = source.Plugin, ExpectedPath = source.Path, ActualPath = actual, ExpectedHash = source.Hash, Status = "Unread" };
            // The check is added before validation, so a failing source still appears in the
            // report with its status after Inspect turns the failure into a not-ready result.
            p.Report.SourceChecks = p.Report.SourceChecks.Concat(new[] { check }).ToArray();
            if (!active.Contains(source.Plugin, StringComparer.OrdinalIgnoreCase)) { check.Status = "Disabled"; throw Invalid("исходный плагин отключён: " + source.Plugin + "."); }
            if (actual == null) { check.Status = "Missing"; throw Invalid("не найден активный источник " + source.Plugin + ". Ожидается " + source.Path + ". Выполни полную проверку файлов и проверь, включён ли этот мод в MO2."); }
            // Sources may be up to 64 MiB. Their bytes are kept as inputs for the re-checks made
            // before writing.
            check.ActualHash = Hash(Input(p, root, actual, true, 67108864));
            // The same hash at a different winning path is accepted as IdenticalCopy. A different
            // hash fails, and the message depends on whether the expected file itself or an
            // override differs.
            bool exact = actual.Equals(source.Path, StringComparison.OrdinalIgnoreCase);
            if (check.ActualHash != source.Hash) {
                check.Status = exact ? "ContentMismatch" : "ConflictingOverride";
                if (exact) throw Invalid("файл " + actual + " отличается от версии, совместимой с патчем рас. Выполни полную проверку файлов. Если ошибка останется, сохрани отчёт: нужна сверка файла и патча.");
                throw Invalid("для " + source.Plugin + " MO2 использует другую версию: " + actual + ". Ожидается версия из " + source.Path + ". Проверь источник и приоритет в MO2; полная проверка не удаляет перекрывающие пользовательские файлы.");
            }
            check.Status = exact ? "Verified" : "IdenticalCopy";
        }
        foreach (string master in pluginInfo.Masters)
            if (!active.Contains(master, StringComparer.OrdinalIgnoreCase) || !paths.ContainsKey(master)) throw Invalid("не найден активный master расового патча: " + master + ".");
        Dictionary<string, string> chain = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The load order must list each active plugin except the patch exactly once. Inactive
        // lines are ignored, and a duplicate or a missing active plugin fails.
        string[] ordered = Rows(Text(order)).Where(n => active.Contains(n, StringComparer.OrdinalIgnoreCase) && !n.Equals(Plugin, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (ordered.Distinct(StringComparer.OrdinalIgnoreCase).Count() != ordered.Length || active.Where(n => !n.Equals(Plugin, StringComparison.OrdinalIgnoreCase)).Except(ordered, StringComparer.OrdinalIgnoreCase).Any()) throw Invalid("список порядка плагинов неполон или повторяется.");
        foreach (string name in ordered) {
            if (!paths.TryGetValue(name, out string relative)) throw Invalid("не найден активный плагин " + name + ".");
            // Stamps taken before and after the scan catch edits made while reading. The stamp and
            // the winning path are kept so CheckPlugins can detect later edits or re-routing.
            long[] before = Stamp(root, relative);
            foreach (string key in RaceKeysInFile(root, relative, name))
                if (RaceKeys.Contains(key, StringComparer.OrdinalIgnoreCase)) chain[key] = name;
            long[] after = Stamp(root, relative);
            if (!before.SequenceEqual(after)) throw Invalid("плагин изменён во время чтения.");
            p.PluginStamps[relative] = after;
            p.Providers[name] = relative;
        }
        if (RaceKeys.Any(k => !chain.ContainsKey(k) || !chain[k].Equals(metadata.AppearancePlugin, StringComparison.OrdinalIgnoreCase))) throw Invalid("расовые записи перекрывает другой плагин. Нужна новая проверка совместимости.");
        if (fresh) {
            Change(p, ModPrefix + Plugin, null, bytes);
            Change(p, MetadataPath, null, metadataBytesToUse);
        }
        // Puts the mod first in modlist with +, and the plugin last in plugins with * and in
        // loadorder with no marker.
        Change(p, ProfilePrefix + "modlist.txt", modlist, Place(modlist, Mod, true, '+'));
        Change(p, ProfilePrefix + "plugins.txt", plugins, Place(plugins, Plugin, false, '*'));
        Change(p, ProfilePrefix + "loadorder.txt", order, Place(order, Plugin, false, '\0'));
        p.Report.RaceStatus = fresh ? "Prepared" : "Verified";
    }
    /// <summary>
    /// Streaming form of ParsePlugin for large plugins. It reads the header with ParsePlugin in
    /// non-patch mode, then walks records by seeking. Non-RACE groups are skipped whole, while a
    /// RACE group at type 0 is entered. The walk stops with an error after 200,000 records.
    /// </summary>
    static string[] RaceKeysInFile(string root, string relative, string name) {
        string path = RfadInstall.Safe(root, relative);
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true)) {
            byte[] header = reader.ReadBytes(24);
            if (header.Length != 24 || Encoding.ASCII.GetString(header, 0, 4) != "TES4") throw Invalid("повреждён " + name + ".");
            uint size = BitConverter.ToUInt32(header, 4);
            if (size > 1048576 || (long)24 + size > stream.Length) throw Invalid("слишком большой заголовок " + name + ".");
            PluginInfo info = ParsePlugin(header.Concat(reader.ReadBytes((int)size)).ToArray(), name, false);
            List<string> keys = new List<string>();
            for (int count = 0; stream.Position < stream.Length;) {
                if (++count > 200000) throw Invalid("слишком много записей рас.");
                header = reader.ReadBytes(24);
                if (header.Length != 24) throw Invalid("повреждён " + name + ".");
                string tag = Encoding.ASCII.GetString(header, 0, 4);
                size = BitConverter.ToUInt32(header, 4);
                if (tag == "GRUP") {
                    if (size < 24 || stream.Position - 24 + size > stream.Length) throw Invalid("повреждена группа " + name + ".");
                    if (BitConverter.ToInt32(header, 12) != 0 || Encoding.ASCII.GetString(header, 8, 4) != "RACE") stream.Seek(size - 24, SeekOrigin.Current);
                } else {
                    if (stream.Position + size > stream.Length) throw Invalid("повреждена запись " + name + ".");
                    if (tag == "RACE") {
                        uint id = BitConverter.ToUInt32(header, 12);
                        int master = (int)(id >> 24);
                        if (master > info.Masters.Length) throw Invalid("неверный FormID.");
                        keys.Add((master == info.Masters.Length ? name : info.Masters[master]).ToLowerInvariant() + ":" + (id & 0xffffff).ToString("X6"));
                    }
                    stream.Seek(size, SeekOrigin.Current);
                }
            }
            return keys.ToArray();
        }
    }
    /// <summary>
    /// Fills an empty DodgeRollActionIDs list with 14 only when everything matches known values.
    /// The settings must equal the baseline hash, the winning DLL must match its hash, the Dodge
    /// action must have the expected fields, and exactly one action in the Inputs folder may use
    /// order 14. In every other case the user's state is left alone, and the status gives the
    /// reason.
    /// </summary>
    static void Dodge(Plan p, string root, string[] mods, Func<string, byte[]> assets) {
        byte[] original = Input(p, root, DodgePath, false, 4194304);
        if (original == null) { p.Report.DodgeStatus = "NoExistingSettings"; return; }
        string text = Text(original);
        // Edited with a regex rather than a JSON round trip, so the rest of the file keeps its
        // formatting. The key must occur exactly once.
        MatchCollection buttons = Regex.Matches(text, "\"DodgeRollActionIDs\"\\s*:\\s*\\[(?<value>[^\\]]*)\\]");
        if (buttons.Count != 1) throw Invalid("повреждён список кнопок уклонения.");
        string value = buttons[0].Groups["value"].Value.Trim();
        // A non-empty list is never replaced. "14" reports Configured, and any other value, such
        // as "3", is preserved.
        if (value.Length > 0) { p.Report.DodgeStatus = value == "14" ? "Configured" : "UserBindingPreserved"; return; }
        RfadPelvarixDodge tool = Json().Deserialize<RfadPelvarixDodge>(Text(assets("PelvarixDodge.json")));
        if (tool == null || tool.Format != 1 || tool.ActionId != 14 || tool.ActionName != "Dodge" || tool.MainKey != 259 || tool.MainAction != 1 || !Digest(tool.DllHash) || !Digest(tool.BaselineSettingsHash)) throw Invalid("повреждено описание уклонения.");
        if (Hash(original) != tool.BaselineSettingsHash) { p.Report.DodgeStatus = "CustomEmptyBindingPreserved"; return; }
        string dll = Winner(root, mods, "SKSE/Plugins/DodgeAll.dll");
        if (dll == null || Hash(Input(p, root, dll, true, 8388608)) != tool.DllHash) { p.Report.DodgeStatus = "DifferentDodgeVersionPreserved"; return; }
        byte[] actionBytes = Input(p, root, DodgeActionPath, false, 4194304);
        if (actionBytes == null) { p.Report.DodgeStatus = "MissingActionPreserved"; return; }
        Dictionary<string, object>[] actions;
        try { actions = Json().Deserialize<Dictionary<string, object>[]>(Text(actionBytes)); } catch (ArgumentException) { throw Invalid("повреждено действие Dodge."); }
        if (actions == null || actions.Length != 1 || !Binding(actions[0], "order", 14) || !Binding(actions[0], "pcMainKey", 259) || !Binding(actions[0], "pcMainAction", 1) || !actions[0].ContainsKey("name") || Convert.ToString(actions[0]["name"]) != "Dodge") { p.Report.DodgeStatus = "CustomActionPreserved"; return; }
        string inputDirectory = RfadInstall.Safe(root, "MO2/overwrite/SKSE/Plugins/Input Manager/Inputs");
        string[] files = Directory.GetFiles(inputDirectory, "*.json");
        if (files.Length > 2048) throw Invalid("слишком много действий ввода.");
        int ownership = 0;
        foreach (string file in files) {
            // Turns the absolute path back into a root-relative forward-slash path by dropping
            // root and its separator.
            string path = file.Substring(root.Length + 1).Replace('\\', '/');
            byte[] bytes = Input(p, root, path, true, 1048576);
            Dictionary<string, object>[] items;
            try { items = Json().Deserialize<Dictionary<string, object>[]>(Text(bytes)); } catch (ArgumentException) { throw Invalid("повреждён список действий ввода."); }
            if (items == null) throw Invalid("повреждён список действий ввода.");
            // Counts order-14 actions across all files. A second action with order 14 makes the
            // total 2 and fails.
            ownership += items.Count(e => e != null && Binding(e, "order", 14));
        }
        if (ownership != 1) throw Invalid("номер действия уклонения повторяется.");
        int position = buttons[0].Groups["value"].Index;
        // Only the captured list contents are replaced, so "[ ]" becomes "[14]".
        string updated = text.Substring(0, position) + "14" + text.Substring(position + buttons[0].Groups["value"].Length);
        Change(p, DodgePath, original, Encode(updated, original));
        p.Report.DodgeStatus = "Prepared";
    }
    static bool Binding(Dictionary<string, object> d, string name, int value) {
        object item;
        // Requires a boxed int of the exact value. A string or another numeric type does not
        // match.
        return d.TryGetValue(name, out item) && item is int && (int)item == value;
    }
    /// <summary>
    /// Runs only when dodge already uses 14 or is about to. The winning DLL and INI must match
    /// fixed hashes, and the Dodge action must have the expected keys and no modifier. The single
    /// matching ParryKey2 line is then changed from 260 to 1000000.
    /// </summary>
    static void Parry(Plan p, string root, string[] mods) {
        p.Report.ParryStatus = "Preserved";
        if (p.Report.DodgeStatus != "Configured" && p.Report.DodgeStatus != "Prepared") return;
        string dll = Winner(root, mods, "SKSE/Plugins/DualWieldParryingSKSE.dll");
        string ini = Winner(root, mods, "SKSE/Plugins/DualWieldParryingSKSE.ini");
        if (dll == null || ini == null) return;
        byte[] iniBytes = Input(p, root, ini, true, 4194304);
        byte[] actionBytes = Input(p, root, DodgeActionPath, false, 4194304);
        if (Hash(iniBytes) != "b24a4cfe2a069258eb95415217467e6a1f431f597db2c170aa872a8dae4b5412" || Hash(Input(p, root, dll, true, 2097152)) != "584f6f32d5a8bc941220486c5d64653cd1a193d2903b04e9ba6e40506289964a" || actionBytes == null) return;
        Dictionary<string, object>[] actions;
        try { actions = Json().Deserialize<Dictionary<string, object>[]>(Text(actionBytes)); } catch (ArgumentException) { return; }
        if (actions == null || actions.Length != 1 || actions[0] == null || !Binding(actions[0], "order", 14) || !Binding(actions[0], "pcMainKey", 259) || !Binding(actions[0], "pcMainAction", 1) || !Binding(actions[0], "pcModifierKey", 0) || !actions[0].ContainsKey("name") || Convert.ToString(actions[0]["name"]) != "Dodge") return;
        string before = Text(iniBytes);
        if (Regex.Matches(before, @"(?m)^ParryKey2 = 260\r?$").Count != 1) return;
        // The edit always goes to the overwrite copy. Its before state is the existing overwrite
        // file, or null so it gets created, even when the winning INI came from a mod. Encode
        // takes the BOM from the winning INI.
        byte[] output = ini == ParryPath ? iniBytes : Input(p, root, ParryPath, false, 4194304);
        Change(p, ParryPath, output, Encode(before.Replace("ParryKey2 = 260", "ParryKey2 = 1000000"), iniBytes));
        p.Report.ParryStatus = "Mouse4ConflictRemovedBlockOnB";
    }
    /// <summary>
    /// If both plugins are active and the dependent one lists the courier as a master, the courier
    /// line is moved above it in plugins and loadorder. It builds on any pending After from Race,
    /// so the placement done there is kept.
    /// </summary>
    static void CourierOrder(Plan p, string root, string[] mods, byte[] plugins) {
        string[] loaded = Rows(Text(plugins));
        if (!loaded.Contains("*" + Courier, StringComparer.OrdinalIgnoreCase) || !loaded.Contains("*" + MasterRequiredByCourier, StringComparer.OrdinalIgnoreCase)) { p.Report.CourierStatus = "NotBothActive"; return; }
        string rftiPath = Winner(root, mods, MasterRequiredByCourier);
        if (rftiPath == null) throw Invalid("не найден Requiem for the Indifferent.esp.");
        using (FileStream stream = new FileStream(RfadInstall.Safe(root, rftiPath), FileMode.Open, FileAccess.Read, FileShare.Read))
        using (BinaryReader reader = new BinaryReader(stream)) {
            byte[] header = reader.ReadBytes(24);
            if (header.Length != 24) throw Invalid("повреждён заголовок RFTI.");
            uint size = BitConverter.ToUInt32(header, 4);
            if (size > 1048576 || (long)24 + size > stream.Length) throw Invalid("повреждён заголовок RFTI.");
            string[] masters = ParsePlugin(header.Concat(reader.ReadBytes((int)size)).ToArray(), MasterRequiredByCourier, false).Masters;
            if (!masters.Contains(Courier, StringComparer.OrdinalIgnoreCase)) { p.Report.CourierStatus = "NoDependency"; return; }
        }
        bool moved = false;
        foreach (string file in new[] { "plugins.txt", "loadorder.txt" }) {
            string path = ProfilePrefix + file;
            FileChange pending = p.Changes.SingleOrDefault(c => c.Path == path);
            // Inspect read both profile files, so this lookup cannot miss.
            byte[] original = p.Inputs[path];
            byte[] before = pending == null ? original : pending.After;
            byte[] after = BeforeLine(before, Courier, MasterRequiredByCourier);
            if (Equal(before, after)) continue;
            moved = true;
            if (pending != null) pending.After = after; else Change(p, path, original, after);
        }
        p.Report.CourierStatus = moved ? "MovedBeforeDependent" : "Verified";
    }
    /// <summary>
    /// Each name must match exactly one line, with an optional '*' and ignoring case. If item
    /// already comes before target, the same bytes are returned. Otherwise item's line moves to
    /// just above target. Removing the later line does not shift target's index. For example,
    /// "*R.esp\n*C.esp" with item C.esp becomes "*C.esp\n*R.esp\n".
    /// </summary>
    internal static byte[] BeforeLine(byte[] bytes, string item, string target) {
        string text = Text(bytes);
        Func<string, Match> find = name => {
            MatchCollection matches = Regex.Matches(text, @"(?m)^[ \t]*\*?" + Regex.Escape(name) + @"[ \t]*\r?(?:\n|\z)", RegexOptions.IgnoreCase);
            if (matches.Count != 1) throw Invalid("неверное число строк " + name + ".");
            return matches[0];
        };
        Match line = find(item), dependent = find(target);
        if (line.Index < dependent.Index) return bytes;
        string value = line.Value;
        string newline = text.Contains("\r\n") ? "\r\n" : "\n";
        if (!value.EndsWith("\n")) value += newline;
        text = text.Remove(line.Index, line.Length).Insert(dependent.Index, value);
        return Encode(text, bytes);
    }
    /// <summary>
    /// The step order matters. Race records the three profile files and plans their changes first,
    /// and CourierOrder and Visuals then amend those pending entries. installing skips the
    /// pending-install guard, which only applies outside installation.
    /// </summary>
    static Plan Inspect(string root, Func<string, byte[]> assets, bool installing = false, RfadRelease release = null) {
        root = CollectionLocations.ValidateRoot(root);
        Plan p = new Plan();
        try {
            if (!installing && File.Exists(RfadInstall.Safe(root, ".rfad-update/pending.json"))) throw Invalid("сначала заверши установку RFAD.");
            byte[] modlist = Input(p, root, ProfilePrefix + "modlist.txt", true, 4194304);
            byte[] plugins = Input(p, root, ProfilePrefix + "plugins.txt", true, 4194304);
            byte[] order = Input(p, root, ProfilePrefix + "loadorder.txt", true, 4194304);
            string[] mods = Mods(Text(modlist));
            p.Mods = mods;
            Race(p, root, mods, modlist, plugins, order, assets);
            Dodge(p, root, mods, assets);
            Parry(p, root, mods);
            CourierOrder(p, root, mods, plugins);
            NemesisInputs(p, root);
            Visuals(p, root, modlist, installing, release, assets);
            p.Report.Ready = true;
            p.Report.Changed = p.Changes.Count > 0;
            p.Report.Files = p.Changes.Select(c => c.Path).ToArray();
        } catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is ArgumentException || exception is InvalidOperationException) {
            p.Report.Ready = false; p.Report.Changed = false; p.Report.Problems = new[] { exception.Message }; p.Changes.Clear();
        }
        return p;
    }
    static void Visuals(Plan p, string root, byte[] original, bool installing, RfadRelease release, Func<string, byte[]> assets) {
        string path = ProfilePrefix + "modlist.txt";
        FileChange pending = p.Changes.SingleOrDefault(c => c.Path == path);
        // RfadVisuals works on the modlist as already edited by Race. Its Modlist output replaces
        // that pending After.
        p.Visuals = RfadVisuals.Inspect(root, pending == null ? original : pending.After, installing, release, assets);
        if (p.Visuals == null) return;
        // The marker's prior bytes become an input, so an edit to the marker before commit is
        // caught.
        p.Inputs[VisualActivationPath] = p.Visuals.BeforeMarker;
        if (pending != null) pending.After = p.Visuals.Modlist; else Change(p, path, original, p.Visuals.Modlist);
        Change(p, VisualActivationPath, p.Visuals.BeforeMarker, p.Visuals.Marker);
    }
    static void CheckInputs(string root, Plan p) {
        // Reads each input again with a 64 MiB cap. Null matches only when the file is still
        // absent.
        foreach (KeyValuePair<string, byte[]> item in p.Inputs)
            if (!Equal(Read(root, item.Key, 67108864), item.Value)) throw Invalid("файлы изменились во время подготовки. Повтори после закрытия других программ.");
        CheckPlugins(root, p);
    }
    static long[] Stamp(string root, string relative) {
        string path = RfadInstall.Safe(root, relative);
        CollectionLocations.NoLinks(path);
        FileInfo file = new FileInfo(path);
        if (!file.Exists) throw Invalid("плагин исчез во время проверки.");
        // Length, last-write ticks and creation ticks. A difference in any of them counts as a
        // modification.
        return new[] { file.Length, file.LastWriteTimeUtc.Ticks, file.CreationTimeUtc.Ticks };
    }
    /// <summary>
    /// Besides the stamps, it resolves the winners again, so a plugin newly shadowed by another
    /// folder fails even when the stamps still match.
    /// </summary>
    static void CheckPlugins(string root, Plan p) {
        RfadVisuals.Check(root, p.Visuals);
        foreach (KeyValuePair<string, long[]> stamp in p.PluginStamps)
            if (!Stamp(root, stamp.Key).SequenceEqual(stamp.Value)) throw Invalid("плагин изменён после проверки совместимости.");
        if (p.Providers.Count == 0) return;
        Dictionary<string, string> paths = PluginProviders(root, p.Mods);
        foreach (KeyValuePair<string, string> provider in p.Providers)
            if (!paths.TryGetValue(provider.Key, out string path) || !path.Equals(provider.Value, StringComparison.OrdinalIgnoreCase)) throw Invalid("победивший файл плагина изменён после проверки.");
    }
    static void NemesisInputs(Plan p, string root) {
        RfadNemesisInputRepairPlan repair = RfadNemesisInputRepair.Inspect(root);
        // The engine executable is recorded only as an input and is never changed.
        if (repair.EngineBytes != null) p.Inputs["MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/Nemesis_Engine/Nemesis Unlimited Behavior Engine.exe"] = repair.EngineBytes;
        foreach (FileChange change in repair.Changes) {
            p.Inputs[change.Path] = change.Before;
            Change(p, change.Path, change.Before, change.After);
        }
        p.Report.NemesisWarnings = repair.Warnings.ToArray();
    }
    /// <summary>
    /// The whitelist of writable paths, shared by Commit and RollbackAt.
    /// </summary>
    static bool Allowed(string path) {
        return path == VisualActivationPath || path == DodgePath || path == ParryPath || path == MetadataPath || path == ModPrefix + Plugin || RfadNemesisInputRepair.Allowed(path)
            || new[] { "modlist.txt", "plugins.txt", "loadorder.txt" }.Any(n => path == ProfilePrefix + n);
    }
    /// <summary>
    /// Null bytes mean delete. Otherwise the bytes go to a random temp file in the same folder,
    /// flushed to disk, which then replaces or becomes the target. finally removes the temp file if
    /// Replace or Move did not use it.
    /// </summary>
    static void Atomic(string path, byte[] bytes) {
        CollectionLocations.NoLinks(path);
        if (bytes == null) {
            if (File.Exists(path)) File.Delete(path);
            return;
        }
        string directory = Path.GetDirectoryName(path);
        Directory.CreateDirectory(directory);
        CollectionLocations.NoLinks(directory);
        string temporary = Path.Combine(directory, "nm-" + Guid.NewGuid().ToString("N").Substring(0, 12) + ".tmp");
        try {
            using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            CollectionLocations.NoLinks(path); CollectionLocations.NoLinks(temporary);
            if (File.Exists(path)) File.Replace(temporary, path, null, true); else File.Move(temporary, path);
        } finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// Returns "" when there is nothing to change. Otherwise it checks the whitelist and unique
    /// paths, waits for idle, and checks the inputs again. It then writes verified backup copies
    /// and a manifest, writes the changes, and returns the backup path.
    /// </summary>
    static string Commit(string root, Plan p, Action idle, Action<int> afterWrite) {
        if (p.Changes.Count == 0) return "";
        if (p.Changes.Any(c => !Allowed(c.Path)) || p.Changes.Select(c => c.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != p.Changes.Count) throw Invalid("неверный набор изменений.");
        if (idle != null) idle();
        CheckInputs(root, p);
        // The name yyyyMMdd-HHmmss plus 12 hex characters matches the pattern RollbackAt accepts.
        string backup = BackupPrefix + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 12);
        RfadPelvarixBackup manifest = new RfadPelvarixBackup { Format = 1, Product = "RFAD-Pelvarix", Files = p.Changes.Select(c => new RfadPelvarixBackupEntry { Path = c.Path, Existed = c.Before != null, BeforeHash = c.Before == null ? "" : Hash(c.Before), AfterHash = c.After == null ? "" : Hash(c.After) }).ToArray() };
        for (int count = 0; count < p.Changes.Count; count++) {
            FileChange change = p.Changes[count];
            // A file that did not exist has no copy. Existed=false in the manifest tells rollback
            // to delete it.
            if (change.Before == null) continue;
            // Copies are named by change index (00.bin, 01.bin and so on), the same index the
            // manifest entries use.
            string copyPath = backup + "/" + count.ToString("D2") + ".bin";
            Atomic(RfadInstall.Safe(root, copyPath), change.Before);
            if (!Equal(Read(root, copyPath, 67108864), change.Before)) throw Invalid("не проверена резервная копия.");
        }
        Atomic(RfadInstall.Safe(root, backup + "/manifest.json"), Utf8.GetBytes(Json().Serialize(manifest)));
        List<FileChange> written = new List<FileChange>();
        try {
            // Idle and input checks run again after the backup is written, just before the first
            // write.
            if (idle != null) idle();
            CheckInputs(root, p);
            foreach (FileChange change in p.Changes) {
                string path = RfadInstall.Safe(root, change.Path);
                // Each file is compared with its planned before state immediately before it is
                // overwritten.
                if (!Equal(Read(root, change.Path, 4194304), change.Before)) throw Invalid("файл изменился перед записью.");
                Atomic(path, change.After);
                written.Add(change);
                if (!Equal(Read(root, change.Path, 4194304), change.After)) throw Invalid("не удалось проверить запись.");
                if (afterWrite != null) afterWrite(written.Count);
            }
            // Inputs that are not being written must still be unchanged after all the writes.
            foreach (KeyValuePair<string, byte[]> input in p.Inputs.Where(x => !p.Changes.Any(c => c.Path.Equals(x.Key, StringComparison.OrdinalIgnoreCase))))
                if (!Equal(Read(root, input.Key, 67108864), input.Value)) throw Invalid("источник изменился во время записи.");
            CheckPlugins(root, p);
        } catch (Exception exception) {
            List<string> keep = new List<string>();
            foreach (FileChange change in written.AsEnumerable().Reverse())
                try {
                    byte[] current = Read(root, change.Path, 4194304);
                    if (Equal(current, change.After)) Atomic(RfadInstall.Safe(root, change.Path), change.Before);
                    else if (!Equal(current, change.Before)) keep.Add(change.Path);
                } catch (Exception) { keep.Add(change.Path); }
            if (keep.Count > 0) throw Invalid("откат сохранил последующие изменения: " + string.Join(", ", keep) + ". Копия: " + backup + ". " + exception.Message);
            throw;
        }
        return backup;
    }
    public static RfadPelvarixReport Audit(string root) {
        // Read-only check: builds the plan and returns its report without writing.
        CollectionLocations.EnsureSeparate("rfad", root);
        return Inspect(root, Embedded).Report;
    }
    /// <summary>
    /// Public apply. It requires a separate root and uses RfadLaunch.EnsureIdle and embedded assets
    /// inside the profile lock of ApplyAt.
    /// </summary>
    public static RfadPelvarixReport Apply(string root) { CollectionLocations.EnsureSeparate("rfad", root); return ApplyAt(root, RfadLaunch.EnsureIdle, Embedded, null); }
    internal static RfadPelvarixReport ApplyDuringInstall(string root, Action idle, RfadRelease release = null) { return ApplyDuringInstallAt(root, idle, Embedded, null, release); }
    /// <summary>
    /// Install-time variant. It takes no profile lock, and Inspect skips the pending-install guard.
    /// </summary>
    internal static RfadPelvarixReport ApplyDuringInstallAt(string root, Action idle, Func<string, byte[]> assets, Action<int> afterWrite = null, RfadRelease release = null) {
        CollectionLocations.EnsureSeparate("rfad", root);
        Plan p = Inspect(root, assets, true, release);
        if (!p.Report.Ready) throw new IOException(string.Join(" ", p.Report.Problems));
        p.Report.BackupDirectory = Commit(root, p, idle, afterWrite);
        return p.Report;
    }
    internal static RfadPelvarixReport AuditAt(string root, Func<string, byte[]> assets) { return Inspect(root, assets, false).Report; }
    internal static RfadPelvarixReport ApplyAt(string root, Action idle, Func<string, byte[]> assets, Action<int> afterWrite) {
        return RfadProfile.WithIdleLock(root, idle, () => {
            Plan p = Inspect(root, assets);
            if (!p.Report.Ready) throw new IOException(string.Join(" ", p.Report.Problems));
            p.Report.BackupDirectory = Commit(root, p, idle, afterWrite);
            return p.Report;
        });
    }
    /// <summary>
    /// Commits only the input repair. Any warning aborts before writing.
    /// </summary>
    internal static RfadPelvarixReport RepairNemesisInputsLocked(string root, Action idle, Action<int> afterWrite) {
        Plan p = new Plan();
        NemesisInputs(p, root);
        if (p.Report.NemesisWarnings.Length > 0) throw new IOException(string.Join("\n", p.Report.NemesisWarnings));
        p.Report.Ready = true;
        p.Report.Changed = p.Changes.Count > 0;
        p.Report.Files = p.Changes.Select(c => c.Path).ToArray();
        p.Report.BackupDirectory = Commit(root, p, idle, afterWrite);
        return p.Report;
    }
    public static RfadPelvarixReport Rollback(string root, string backup) { CollectionLocations.EnsureSeparate("rfad", root); return RollbackAt(root, backup, RfadLaunch.EnsureIdle); }
    /// <summary>
    /// Validates the backup path and the manifest: at most 10 entries, unique paths, all of them
    /// allowed. Each current file must match AfterHash, or be absent when AfterHash is empty, and
    /// each saved copy must match BeforeHash. The planned change goes from current back to the
    /// saved copy, and Commit backs up the current state first, so a rollback can itself be undone.
    /// </summary>
    internal static RfadPelvarixReport RollbackAt(string root, string backup, Action idle) {
        return RfadProfile.WithIdleLock(root, idle, () => {
            if (!Regex.IsMatch(backup ?? "", @"\A\.rfad-update/pelvarix-backups/\d{8}-\d{6}-[0-9a-f]{12}\z")) throw Invalid("неверный путь копии.");
            RfadPelvarixBackup manifest = Json().Deserialize<RfadPelvarixBackup>(Text(Read(root, backup + "/manifest.json", 4194304)));
            if (manifest == null || manifest.Format != 1 || manifest.Product != "RFAD-Pelvarix" || manifest.Files == null || manifest.Files.Length > 10 || manifest.Files.Select(e => e.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != manifest.Files.Length) throw Invalid("повреждена резервная копия.");
            Plan p = new Plan();
            for (int count = 0; count < manifest.Files.Length; count++) {
                RfadPelvarixBackupEntry entry = manifest.Files[count];
                if (!Allowed(entry.Path) || (!Digest(entry.AfterHash) && entry.AfterHash != "") || (entry.Existed && !Digest(entry.BeforeHash))) throw Invalid("неверная запись копии.");
                byte[] current = Input(p, root, entry.Path, false, 4194304);
                byte[] original = entry.Existed ? Read(root, backup + "/" + count.ToString("D2") + ".bin", 4194304) : null;
                if (entry.Existed && (original == null || Hash(original) != entry.BeforeHash)) throw Invalid("повреждены исходные байты копии.");
                // A file edited after integration stops the whole rollback, so the user's edit is
                // kept.
                if (current == null ? entry.AfterHash != "" : Hash(current) != entry.AfterHash) throw Invalid("после интеграции файл изменён: " + entry.Path + ". Отмена сохранит его.");
                Change(p, entry.Path, current, original);
            }
            p.Report.Ready = true; p.Report.Changed = p.Changes.Count > 0; p.Report.Files = p.Changes.Select(c => c.Path).ToArray();
            p.Report.BackupDirectory = Commit(root, p, idle, null);
            return p.Report;
        });
    }
}
