/*
 * Adds a fixed set of fix plugins to MO2 profile lists. A fix is added only when its payload files
 * match their recorded size and hash and the plugins it depends on are active. Planning reads
 * modlist.txt, plugins.txt and loadorder.txt, or the versions already queued as pending changes,
 * and rewrites only the rows each fix owns. It returns FileChange records whose Before is the
 * state prior to any queued edit. PlanProfile layers these over the legacy preset changes,
 * ApplyInstalled commits them through the setup journal, and VerifyPending and
 * AllowedProfileChange recheck queued edits just before writing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using IxleZo.Updater;

internal static class CollectionFixes {
    /// <summary>
    /// Each fix has a mod folder name, a plugin named after it, and a payload path relative to the
    /// root. Available checks each hash together with the matching size.
    /// </summary>
    internal const string Mod = "Velrelix - Ivarstead Terrace Material Fix";
    internal const string Plugin = Mod + ".esp";
    internal const string Payload = "MO2/mods/" + Mod + "/" + Plugin;
    internal const string PayloadHash = "913e2fc06c2fcb44c8736c5ef713f4d045ce2549f823508d7c74da95dfc77835";
    internal const int PayloadSize = 81370;
    internal const string LegacyPayloadHash = PayloadHash;
    /// <summary>
    /// Alternative hash accepted only for the Ivarstead payload, and only together with a size of
    /// 82363 bytes; see Available.
    /// </summary>
    internal const string LocalV3PayloadHash = "9d1efe6481df0a8af8db562b9e202b4e33fa17069b78e7dd10f09bf6127e5755";
    internal const string BlendMod = "Velrelix - Ivarstead Terrace Blend";
    internal const string BlendPlugin = BlendMod + ".esp";
    internal const string BlendPayload = "MO2/mods/" + BlendMod + "/" + BlendPlugin;
    internal const string BlendPayloadHash = "8ad8cd07831b04f881669a81d33b18c253892e28770c97fc43891376fc1b8eec";
    internal const int BlendPayloadSize = 72707;
    internal const string WhiterunMod = "Velrelix - Whiterun Local Fixes";
    internal const string WhiterunPlugin = WhiterunMod + ".esp";
    internal const string WhiterunPayload = "MO2/mods/" + WhiterunMod + "/" + WhiterunPlugin;
    internal const string WhiterunPayloadHash = "3568ce331dcc66fde07439a87d8327a3ccd7bdafbcbdf330eb7a61e21b6e0ddf";
    internal const int WhiterunPayloadSize = 79712;
    internal const string BloodchillMod = "Velrelix - Bloodchill Entrance Fix";
    internal const string BloodchillPlugin = BloodchillMod + ".esp";
    internal const string BloodchillPayload = "MO2/mods/" + BloodchillMod + "/" + BloodchillPlugin;
    internal const string BloodchillPayloadHash = "399b6000174adc3adcd32441fa69feda8a285bc335a64d6e070cbdc9a0f1c976";
    internal const int BloodchillPayloadSize = 12623;
    internal const string SnowMod = "Velrelix - Pine Forest Snow Seam Fix";
    internal const string SnowPlugin = SnowMod + ".esp";
    internal const string SnowPayload = "MO2/mods/" + SnowMod + "/" + SnowPlugin;
    internal const string SnowPayloadHash = "60b5943120c480d1ec24edbee21a050408d402a9046314950df5046326c1f7aa";
    internal const int SnowPayloadSize = 55263;
    internal const string ArcheryMod = "Velrelix - Whiterun Archery Collision QA";
    internal const string ArcheryPlugin = ArcheryMod + ".esp";
    internal const string ArcheryPayload = "MO2/mods/" + ArcheryMod + "/" + ArcheryPlugin;
    internal const string ArcheryPayloadHash = "56ea1aa4af3886f9c29022ceb1fadeae1ae69d2b086859de600d674422e22671";
    internal const int ArcheryPayloadSize = 48315;
    /// <summary>
    /// Second file verified with the archery plugin. If it is missing or differs, Available throws
    /// for that fix.
    /// </summary>
    internal const string ArcheryMesh = "MO2/mods/" + ArcheryMod + "/meshes/Velrelix/WhiterunArcheryQA/WRWallCurve60.nif";
    internal const string ArcheryMeshHash = "81a075d3fdc3cd2a29ec79581889359d0b4e79fa787e601056bc728e2b688ff2";
    internal const int ArcheryMeshSize = 14587;
    internal const string BoundaryMod = "Velrelix - Whiterun Honningbrew Boundary QA";
    internal const string BoundaryPlugin = BoundaryMod + ".esp";
    internal const string BoundaryPayload = "MO2/mods/" + BoundaryMod + "/" + BoundaryPlugin;
    internal const string BoundaryPayloadHash = "a9b6c1f9f0d7e0482f91b4d20fa269d501a65a51e2c6607710e749a2236bfd46";
    internal const int BoundaryPayloadSize = 84169;
    internal const string StendarrMod = "Velrelix - Stendarr Workshop Passage QA";
    internal const string StendarrPlugin = StendarrMod + ".esp";
    internal const string StendarrPayload = "MO2/mods/" + StendarrMod + "/" + StendarrPlugin;
    internal const string StendarrPayloadHash = "30251a06e32cd5c0e1a54108326129c467d1522a4a33e62e8b71a2db8cdaefcb";
    internal const int StendarrPayloadSize = 53419;
    /// <summary>
    /// All required plugin lists are compared case-insensitively with active plugins.txt rows, so
    /// the lower-case spellings still match.
    /// </summary>
    internal static readonly string[] StendarrRequiredPlugins = new[] { "Stendarr Rising.esp", "Vanilla Landscape Corrections.esp" };
    internal static readonly string[] ArcheryRequiredPlugins = new[] { "unofficial skyrim special edition patch.esp", "Skyrim Reborn - Whiterun Hold.esp", "RynsWhiterunCityLimits.esp" };
    internal static readonly string[] BoundaryRequiredPlugins = new[] {
        "Northern Roads.esp",
        "pelvarix_whiterun_fix.esp",
        "whiterun_fix_honing.esp"
    };
    internal static readonly string[] SnowRequiredPlugins = new[] {
        "MajesticMountains_Landscape.esm",
        "MajesticMountains_Moss.esp",
        "Landscape and Water Fixes - Patch - LFfGM.esp",
        "Northern Roads.esp",
        "Northern Roads - Landscape Fixes for Grass Mods patch.esp"
    };
    /// <summary>
    /// Every entry must exist under Data/. Missing and VerifyOrder also take the last entry as the
    /// cave master, which must be listed in Skyrim.ccc or be active, so it has to stay last.
    /// </summary>
    internal static readonly string[] BloodchillDataMasters = new[] {
        "Skyrim.esm",
        "Update.esm",
        "Dawnguard.esm",
        "HearthFires.esm",
        "Dragonborn.esm",
        "ccEEJSSE005-Cave.esm"
    };
    internal static readonly string[] RequiredPlugins = new[] {
        "Resources - The Great Cities.esp",
        "The Great Town of Ivarstead.esp",
        "Landscape Fixes For Grass Mods.esp",
        "Northern Roads.esp"
    };
    internal static readonly string[] WhiterunRequiredPlugins = new[] {
        "RynsWhiterunCityLimits.esp",
        "Northern Roads.esp",
        "pelvarix_whiterun_fix.esp",
        "whiterun_fix_honing.esp"
    };
    /// <summary>
    /// Describes one fix. Plugin and Payload are derived from the mod name, so a fix's folder and
    /// plugin file always share that name.
    /// </summary>
    private sealed class Repair {
        internal string Mod;
        internal string Plugin;
        internal string Payload;
        internal string Hash;
        internal string Label;
        /// <summary>
        /// Plugin this fix must directly follow in plugins.txt and loadorder.txt. When null, the
        /// fix row is appended at the end and VerifyOrder does nothing.
        /// </summary>
        internal string After;
        /// <summary>
        /// Optional second file checked by path, size and hash together with the plugin.
        /// </summary>
        internal string ExtraPayload;
        internal string ExtraHash;
        internal int Size;
        internal int ExtraSize;
        internal string[] Required;
        internal Repair(string mod, string hash, int size, string label, string[] required) {
            Mod = mod;
            Plugin = mod + ".esp";
            Payload = "MO2/mods/" + mod + "/" + Plugin;
            Hash = hash;
            Size = size;
            Label = label;
            Required = required;
        }
    }
    /// <summary>
    /// Processed in this order during planning. Each fix enabled in a pass joins the active set, so
    /// later entries may depend on earlier ones.
    /// </summary>
    private static readonly Repair[] Repairs = new[] {
        new Repair(Mod, PayloadHash, PayloadSize, "Айварстеда", RequiredPlugins),
        new Repair(WhiterunMod, WhiterunPayloadHash, WhiterunPayloadSize, "Вайтрана", WhiterunRequiredPlugins),
        new Repair(BlendMod, BlendPayloadHash, BlendPayloadSize, "перехода земли Айварстеда", RequiredPlugins.Concat(new[] { Plugin }).ToArray()),
        new Repair(BloodchillMod, BloodchillPayloadHash, BloodchillPayloadSize, "входа в пещеру Стынущая Кровь", new[] { "Inigo.esp" }) { After = "Inigo.esp" },
        new Repair(SnowMod, SnowPayloadHash, SnowPayloadSize, "стыка снега в сосновом лесу", SnowRequiredPlugins),
        new Repair(ArcheryMod, ArcheryPayloadHash, ArcheryPayloadSize, "прохода у мишеней Вайтрана", ArcheryRequiredPlugins) {
            ExtraPayload = ArcheryMesh,
            ExtraHash = ArcheryMeshHash,
            ExtraSize = ArcheryMeshSize
        },
        new Repair(BoundaryMod, BoundaryPayloadHash, BoundaryPayloadSize, "стыка земли у Хоннингбрю", BoundaryRequiredPlugins),
        new Repair(StendarrMod, StendarrPayloadHash, StendarrPayloadSize, "прохода в мастерскую Стендарра", StendarrRequiredPlugins)
    };
    /// <summary>
    /// Index order matters: PlanTerrainProfile treats slot 0 as modlist.txt, slot 1 as plugins.txt
    /// and slot 2 as loadorder.txt.
    /// </summary>
    private static readonly string[] Files = new[] { "modlist.txt", "plugins.txt", "loadorder.txt" };
    /// <summary>
    /// Emits no byte order mark and throws on invalid bytes; Decode turns that exception into an
    /// IOException.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

    private static string At(string root, string path) { return DistributionProtocol.SafePath(root, path, true); }
    private static string Decode(byte[] bytes) {
        try { return Utf8.GetString(bytes); } catch (DecoderFallbackException ex) { throw new IOException("Не удалось прочитать UTF-8 настройки героя.", ex); }
    }
    /// <summary>
    /// Chooses CRLF if any CRLF occurs anywhere in the text, otherwise LF, so inserted rows follow
    /// the file's existing style.
    /// </summary>
    private static string Newline(string text) { return text.Contains("\r\n") ? "\r\n" : "\n"; }

    /// <summary>
    /// Matches a fix's own row in a whole line. For modlist.txt that is + or - followed by the mod
    /// name; for the plugin lists it is the plugin name with an optional leading *. The match
    /// ignores case and allows a BOM before the row. The lookahead requires line end, so
    /// "Mod.esp.bak" does not match, and leading spaces are not allowed.
    /// </summary>
    private static Regex Owned(string file, Repair repair) {
        string token = file == "modlist.txt" ? "[+-]" + Regex.Escape(repair.Mod) : @"\*?" + Regex.Escape(repair.Plugin);
        return new Regex(@"(?im)^(?:\uFEFF)?" + token + @"(?=\r?$)");
    }
    /// <summary>
    /// The BOM is split off first and put back afterwards, so removing a fix row on the first line
    /// never drops the file's BOM.
    /// </summary>
    private static string RemoveOwned(string text, string file, Repair repair) {
        string bom = text.StartsWith("\uFEFF", StringComparison.Ordinal) ? "\uFEFF" : "";
        string body = bom.Length == 0 ? text : text.Substring(1);
        // Concatenating the Regex uses its pattern text, inline (?im) included. Each match also
        // consumes its line break; a last row without one leaves the preceding break in place.
        return bom + Regex.Replace(body, Owned(file, repair) + @"(?:\r?\n|$)", "", RegexOptions.IgnoreCase | RegexOptions.Multiline);
    }
    private static string RemoveAllOwned(string text, string file) {
        // Strips the rows of every fix, leaving only text that belongs to the user or to other
        // tools.
        foreach (Repair r in Repairs) text = RemoveOwned(text, file, r);
        return text;
    }
    /// <summary>
    /// Rejects a file that already holds two rows for this fix. Otherwise it removes any existing
    /// row and inserts the canonical one: "+Mod" in modlist.txt, "*Plugin.esp" in plugins.txt, or
    /// the bare name in loadorder.txt.
    /// </summary>
    private static string PutOwned(string text, string file, Repair repair) {
        if (Owned(file, repair).Matches(text).Count > 1) throw new IOException("Исправление " + repair.Label + " повторяется в " + file + ".");
        string nl = Newline(text);
        string normalized = RemoveOwned(text, file, repair);
        string row = file == "modlist.txt" ? "+" + repair.Mod : file == "plugins.txt" ? "*" + repair.Plugin : repair.Plugin;
        if (file == "modlist.txt") {
            // Finds the first + or - row. The lookbehind alternative catches such a row right
            // after a leading BOM, where ^ would sit before the BOM. Inserting there keeps the BOM
            // first.
            Match firstSeparator = Regex.Match(normalized, @"(?m)^[+-]|(?<=\uFEFF)[+-]");
            int insertion = firstSeparator.Success ? firstSeparator.Index : normalized.Length;
            // For example, "+A" with no final newline becomes "+A\n+Mod\n" rather than "+A+Mod".
            if (insertion == normalized.Length && insertion > 0 && normalized[insertion - 1] != '\n') normalized += nl;
            return firstSeparator.Success ? normalized.Insert(insertion, row + nl) : normalized + row + nl;
        }
        // Places the row right after the single After row. Zero or several matching rows abort,
        // since the position would be ambiguous.
        if (repair.After != null) {
            MatchCollection rows = Regex.Matches(normalized,
                @"(?im)^(?:\uFEFF)?[ \t]*\*?" + Regex.Escape(repair.After) + @"[ \t]*(?:\r?\n|$)");
            if (rows.Count != 1) throw new IOException("Не найден однозначный порядок для исправления " + repair.Label + " в " + file + ".");
            int insertion = rows[0].Index + rows[0].Length;
            // The match already includes its line break, except when the After row is the last
            // line. For example, "*Inigo.esp" at the end becomes "*Inigo.esp\n*Velrelix -
            // Bloodchill Entrance Fix.esp\n".
            string sep = insertion > 0 && normalized[insertion - 1] != '\n' ? nl : "";
            return normalized.Insert(insertion, sep + row + nl);
        }
        // Appends at the end, adding a line break first when the text does not end with one.
        return normalized + (normalized.Length > 0 && !normalized.EndsWith("\n") ? nl : "") + row + nl;
    }

    /// <summary>
    /// Lists required plugins that are not active. For the cave entrance fix, it also adds each
    /// data master missing from Data/, and adds the cave master when it is neither in Skyrim.ccc
    /// nor active.
    /// </summary>
    private static string[] Missing(string root, Repair repair, HashSet<string> active) {
        List<string> missing = repair.Required.Where(p => !active.Contains(p)).ToList();
        if (repair.Mod == BloodchillMod) {
            foreach (string path in BloodchillDataMasters)
                if (!File.Exists(At(root, "Data/" + path))) missing.Add(path);
            string cave = BloodchillDataMasters.Last();
            string ccc = At(root, "Skyrim.ccc");
            bool present = File.Exists(ccc) && File.ReadAllLines(ccc).Any(l => l.Trim().Equals(cave, StringComparison.OrdinalIgnoreCase));
            if (!present && !active.Contains(cave)) missing.Add(cave);
        }
        // Distinct drops the cave master when it was added twice, once as a missing file and once
        // as neither listed nor active.
        return missing.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private static void VerifyOrder(string root, Repair repair, string plugins, string order) {
        if (repair.After == null) return;
        foreach (string load in new[] { plugins, order }) {
            // Checks both plugins.txt and loadorder.txt with stars stripped. In each, After and
            // the fix plugin must each appear exactly once, with the fix immediately after After.
            string[] rows = PluginRows(load).Select(s => s.TrimStart('*')).ToArray();
            int after = Array.FindIndex(rows, s => s.Equals(repair.After, StringComparison.OrdinalIgnoreCase));
            if (!(after >= 0 && after + 1 < rows.Length && rows[after + 1].Equals(repair.Plugin, StringComparison.OrdinalIgnoreCase)
                && rows.Count(s => s.Equals(repair.After, StringComparison.OrdinalIgnoreCase)) == 1
                && rows.Count(s => s.Equals(repair.Plugin, StringComparison.OrdinalIgnoreCase)) == 1))
                throw new IOException("Изменился порядок исправления " + repair.Label + ". Повтори действие.");
        }
        // When Skyrim.ccc does not list the cave master, it must be active in plugins.txt and come
        // before the fix. If the fix is not active, entranceIndex is -1 and this check fails.
        string cave = BloodchillDataMasters.Last();
        string ccc = At(root, "Skyrim.ccc");
        bool skyrimCave = File.Exists(ccc)
            && File.ReadAllLines(ccc).Any(l => l.Trim().Equals(cave, StringComparison.OrdinalIgnoreCase));
        if (!skyrimCave) {
            string[] active = PluginRows(plugins).Where(s => s.StartsWith("*")).Select(s => s.Substring(1)).ToArray();
            int caveIndex = Array.FindIndex(active, s => s.Equals(cave, StringComparison.OrdinalIgnoreCase));
            int entranceIndex = Array.FindIndex(active, s => s.Equals(repair.Plugin, StringComparison.OrdinalIgnoreCase));
            if (caveIndex < 0 || caveIndex >= entranceIndex)
                throw new IOException("Нарушен порядок мастер-файла " + cave + " для исправления входа в пещеру.");
        }
    }
    /// <summary>
    /// Drops leading BOMs, normalizes CRLF, trims every row, and skips blank rows and rows starting
    /// with # or ;.
    /// </summary>
    private static string[] PluginRows(string text) {
        return text.TrimStart('\uFEFF').Replace("\r\n","\n")
            .Split(new[] { '\n' }).Select(s => s.Trim())
            .Where(s => s.Length > 0 && !s.StartsWith("#") && !s.StartsWith(";")).ToArray();
    }
    /// <summary>
    /// Builds a load order from plugins.txt, keeping inactive rows too and stripping the stars. It
    /// uses the same line ending as plugins.txt and adds a final one.
    /// </summary>
    private static string OrderFromPlugins(string plugins) {
        return string.Join(Newline(plugins), PluginRows(plugins).Select(s => s.TrimStart('*'))) + Newline(plugins);
    }

    /// <summary>
    /// Managed means either named in the policy, the fixed personal profile, or a "IxleZo -
    /// " profile whose descriptor is 16 KiB or smaller and is not flagged diagnostic. Invalid names
    /// and missing folders are not managed.
    /// </summary>
    internal static bool Managed(string root, string name) {
        // Rejected names and absent profile folders return false before any policy lookup.
        if (!DistributionProfiles.ValidName(name)) return false;
        string dir = "MO2/profiles/" + name;
        if (!Directory.Exists(At(root, dir))) return false;
        if (ProfilePolicy.IsManaged(root, name) || name == "Velrelix 2.2 - Personal 18+") return true;
        if (!name.StartsWith("IxleZo - ", StringComparison.Ordinal)) return false;
        string descriptor = At(root, dir + "/ixlezo-profile.json");
        if (!File.Exists(descriptor)) return false;
        // An oversized descriptor raises an IOException instead of returning false, so planning
        // stops rather than skipping the profile.
        if (new FileInfo(descriptor).Length > 16384) throw new IOException("Слишком большое описание героя: " + name);
        Dictionary<string, object> data;
        // A JSON ArgumentException, or a null result, is reported as a damaged descriptor.
        try { data = FileTransaction.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(descriptor)); }
        catch (ArgumentException e) { throw new IOException("Повреждено описание героя: " + name, e); }
        if (data == null) throw new IOException("Повреждено описание героя: " + name);
        return !ProfileNames.Flag(data, "diagnostic");
    }

    /// <summary>
    /// Returns false only when the plugin payload is absent. A payload that is present but differs
    /// throws, as does a missing or differing extra file, so a damaged install stops planning
    /// instead of being skipped.
    /// </summary>
    private static bool Available(string root, Repair repair) {
        string path = At(root, repair.Payload);
        if (!File.Exists(path)) return false;
        long size = new FileInfo(path).Length;
        string hash = DistributionProtocol.FileHash(path);
        // The earlier local Ivarstead build passes only when both its size and its hash match.
        bool previousLocal = repair.Mod == Mod && size == 82363 && hash == LocalV3PayloadHash;
        if (!previousLocal && (size != repair.Size || hash != repair.Hash))
            throw new IOException("Исправление " + repair.Label + " изменено или повреждено. Выполни проверку файлов сборки.");
        if (repair.ExtraPayload != null) {
            string extra = At(root, repair.ExtraPayload);
            if (!File.Exists(extra) || new FileInfo(extra).Length != repair.ExtraSize
                || DistributionProtocol.FileHash(extra) != repair.ExtraHash)
                throw new IOException("Не найдена или изменена модель для исправления " + repair.Label + ". Выполни проверку файлов сборки.");
        }
        return true;
    }
    /// <summary>
    /// ToArray checks every fix before Any runs, so a damaged payload throws even when an earlier
    /// fix is available.
    /// </summary>
    internal static bool Available(string root) { return Repairs.Select(r => Available(root, r)).ToArray().Any(v => v); }

    /// <summary>
    /// Returns nothing if no fix payload is present or the profile is not managed. Pending changes
    /// win over disk: input takes their After, and original keeps their Before. The resulting
    /// change therefore spans from the state before any queued edit.
    /// </summary>
    private static FileChange[] PlanTerrainProfile(string root, string profile, IEnumerable<FileChange> pending = null) {
        Repair[] available = Repairs.Where(r => Available(root, r)).ToArray();
        if (available.Length == 0 || !Managed(root, profile)) return new FileChange[0];
        // ToDictionary throws if two pending changes share a path, compared case-insensitively.
        Dictionary<string, FileChange> pendingMap = (pending ?? new FileChange[0])
            .ToDictionary(c => c.Path, StringComparer.OrdinalIgnoreCase);
        string prefix = "MO2/profiles/" + profile + "/";
        byte[][] original = new byte[3][], input = new byte[3][];
        for (int i = 0; i < Files.Length; i++) {
            string path = prefix + Files[i];
            FileChange previous;
            if (pendingMap.TryGetValue(path, out previous)) {
                original[i] = previous.Before;
                input[i] = previous.After;
            } else {
                original[i] = input[i] = FileTransaction.Read(At(root, path));
            }
            // Files over 1 MiB are refused before decoding; loadorder.txt may be absent and is
            // rebuilt later.
            if (input[i] != null && input[i].Length > 1048576) throw new IOException("Слишком большой список модов героя: " + profile);
        }
        if (input[0] == null || input[1] == null) throw new IOException("Не найдены списки модов героя: " + profile);
        string modlist = Decode(input[0]), plugins = Decode(input[1]);
        string[] rows = PluginRows(plugins);
        // Two rows naming the same plugin, active or not, make the plugin list unusable for
        // ordering.
        if (rows.Select(s => s.TrimStart('*')).Distinct(StringComparer.OrdinalIgnoreCase).Count() != rows.Length)
            throw new IOException("В списке плагинов героя есть повторения: " + profile);
        HashSet<string> active = new HashSet<string>(rows.Where(s => s.StartsWith("*")).Select(s => s.Substring(1)), StringComparer.OrdinalIgnoreCase);
        string[] values = new[] { modlist, plugins, null };
        bool changed = false;
        foreach (Repair repair in available) {
            string[] missing = Missing(root, repair, active);
            // A fix whose dependencies are missing is skipped, unless its plugin is already
            // active. In that case the profile is inconsistent and planning aborts.
            if (missing.Length != 0) {
                if (active.Contains(repair.Plugin)) throw new IOException("Исправлению " + repair.Label + " у героя «" + profile + "» не хватает: " + string.Join(", ", missing));
                continue;
            }
            // Built only once a fix applies. When loadorder.txt is missing, it is derived from
            // plugins.txt. That creates a change with a null Before, which AllowedProfileChange
            // accepts only for loadorder.txt.
            if (values[2] == null) values[2] = input[2] == null ? OrderFromPlugins(plugins) : Decode(input[2]);
            for (int i = 0; i < Files.Length; i++) values[i] = PutOwned(values[i], Files[i], repair);
            // Checked after all three lists are rewritten, so a misplaced After row aborts the
            // whole plan.
            VerifyOrder(root, repair, values[1], values[2]);
            // Makes this plugin count as active for later fixes in the table, such as the blend
            // fix depending on Ivarstead.
            active.Add(repair.Plugin);
            changed = true;
        }
        if (!changed) return new FileChange[0];
        // Emits a change only for files whose new bytes differ from the current input.
        return Enumerable.Range(0, 3).Where(i => !FileTransaction.Equal(input[i], Utf8.GetBytes(values[i])))
            .Select(i => new FileChange(prefix + Files[i], original[i], Utf8.GetBytes(values[i]))).ToArray();
    }
    /// <summary>
    /// Builds on the pending list: legacy preset changes replace pending entries with the same
    /// path, then terrain changes are planned over that merged list. Only entries that are new, or
    /// whose After differs from the matching pending entry, are returned.
    /// </summary>
    internal static FileChange[] PlanProfile(string root, string profile, IEnumerable<FileChange> pending = null) {
        if (!ProfilePolicy.IsManagedConfiguration(root, profile)) return new FileChange[0];
        FileChange[] original = (pending ?? new FileChange[0]).ToArray();
        List<FileChange> changes = original.ToList();
        foreach (FileChange change in LegacyPresetCompatibility.PlanProfile(root, profile, changes)) {
            changes.RemoveAll(p => p.Path.Equals(change.Path, StringComparison.OrdinalIgnoreCase));
            changes.Add(change);
        }
        foreach (FileChange change in PlanTerrainProfile(root, profile, changes)) {
            changes.RemoveAll(p => p.Path.Equals(change.Path, StringComparison.OrdinalIgnoreCase));
            changes.Add(change);
        }
        // SingleOrDefault throws if the caller's pending list holds two entries for the same path.
        return changes.Where(c => { FileChange before = original.SingleOrDefault(p => p.Path.Equals(c.Path, StringComparison.OrdinalIgnoreCase));
            return before == null || !FileTransaction.Equal(before.After, c.After); }).ToArray();
    }
    /// <summary>
    /// Replaces entries in the caller's list in place, and reports whether any change was planned.
    /// </summary>
    internal static bool OverlayProfile(string root, string profile, List<FileChange> changes) {
        FileChange[] fixedChanges = PlanProfile(root, profile, changes);
        foreach (FileChange change in fixedChanges) {
            changes.RemoveAll(c => c.Path.Equals(change.Path, StringComparison.OrdinalIgnoreCase));
            changes.Add(change);
        }
        return fixedChanges.Length != 0;
    }
    /// <summary>
    /// Rechecks queued profile edits against the current disk just before writing. Profiles are
    /// taken from paths shaped MO2/profiles/&lt;name&gt;/&lt;list file&gt;.
    /// </summary>
    internal static void VerifyPending(string root, IEnumerable<FileChange> source, bool mergedRepair = false) {
        FileChange[] changes = source.ToArray();
        string[] profiles = changes.Select(c => c.Path.Split('/')).Where(p => p.Length == 4 && p[0] == "MO2" && p[1] == "profiles" && Files.Contains(p[3])).Select(p => p[2]).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (profiles.Length == 0) return;
        foreach (string profile in profiles) {
            string prefix = "MO2/profiles/" + profile + "/";
            FileChange[] relevant = changes.Where(c => c.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToArray();
            // Unless mergedRepair is set, a profile is skipped when none of its queued changes
            // passes AllowedProfileChange.
            if (!mergedRepair && !relevant.Any(c => AllowedProfileChange(root, c.Path, c.Before, c.After))) continue;
            if (!Managed(root, profile)) throw new IOException("Изменилось описание героя. Повтори действие.");
            FileChange planned = relevant.SingleOrDefault(c => c.Path.Equals(prefix + "plugins.txt", StringComparison.OrdinalIgnoreCase));
            // Reads the queued plugins.txt when present, otherwise the one on disk, so the active
            // set matches what will be written.
            byte[] plugins = planned == null ? FileTransaction.Read(At(root, prefix + "plugins.txt")) : planned.After;
            if (plugins == null) throw new IOException("Не найден список плагинов героя: " + profile);
            HashSet<string> active = new HashSet<string>(PluginRows(Decode(plugins)).Where(s => s.StartsWith("*")).Select(s => s.Substring(1)), StringComparer.OrdinalIgnoreCase);
            bool verified = LegacyPresetCompatibility.VerifyPending(root, profile, relevant);
            // For each fix whose plugin will be active, the payload, dependencies and, when After
            // is set, the order must still hold.
            foreach (Repair repair in Repairs.Where(r => active.Contains(r.Plugin))) {
                if (!Available(root, repair) || Missing(root, repair, active).Length != 0) throw new IOException("Файлы или зависимости исправления " + repair.Label + " изменились перед записью: " + profile);
                if (repair.After != null) {
                    FileChange c = relevant.SingleOrDefault(p => p.Path.Equals(prefix + "loadorder.txt", StringComparison.OrdinalIgnoreCase));
                    byte[] order = c == null ? FileTransaction.Read(At(root, prefix + "loadorder.txt")) : c.After;
                    if (order == null) throw new IOException("Не найден порядок плагинов героя: " + profile);
                    VerifyOrder(root, repair, Decode(plugins), Decode(order));
                }
                verified = true;
            }
            // Passes when the legacy check succeeded or at least one fix is active; otherwise the
            // profile's edits no longer carry any fix.
            if (!verified) throw new IOException("Плагины исправлений изменились перед записью: " + profile);
        }
    }
    internal static FileChange[] PlanAll(string root) {
        string profile = ProfilePolicy.ManagedName(root);
        // ManagedName returns an empty string when there is no managed profile, and nothing is
        // planned in that case.
        return profile.Length == 0 || !ProfilePolicy.IsManagedConfiguration(root, profile) ? new FileChange[0] : PlanProfile(root, profile);
    }
    internal static void ApplyInstalled(string root) {
        // A journaled post step left pending is recovered first, after the settings store is idle,
        // so new plans read recovered files.
        if (DistributionSetupJournal.HasPendingPost(root)) {
            SettingsStore.EnsureIdle();
            DistributionSetupJournal.RecoverPost(root);
        }
        // Changes from the other compatibility planners are combined and committed as one
        // journaled post step.
        FileChange[] changes = PlanAll(root).Concat(KreateMigration.Plan(root)).Concat(DisplayBufferCompatibility.Plan(root, null))
            .Concat(ModexCompatibility.Plan(root, null)).ToArray();
        if (changes.Length == 0) return;
        SettingsStore.EnsureIdle();
        DistributionSetupJournal.CommitPost(root, changes);
    }
    /// <summary>
    /// Accepts a profile list change only for a managed profile's list file, with non-null After
    /// and both sides at most 1 MiB. The text must be unchanged apart from fix rows, and legacy
    /// rows when the legacy check accepts them.
    /// </summary>
    internal static bool AllowedProfileChange(string root, string path, byte[] before, byte[] after) {
        string[] parts = path.Split('/');
        if (parts.Length != 4 || parts[0] != "MO2" || parts[1] != "profiles" || !Files.Contains(parts[3]) || !Managed(root, parts[2]) || after == null || after.Length > 1048576 || (before != null && before.Length > 1048576)) return false;
        string file = parts[3];
        string proposed = Decode(after);
        bool legacyChanged = false;
        // With fix rows removed, the legacy check decides. If it rejects while either side still
        // holds legacy rows and the texts differ, the change is refused. Both sides are then
        // compared without legacy rows.
        if (file == "modlist.txt" && before != null) {
            string beforeText = RemoveAllOwned(Decode(before), file);
            string afterText = RemoveAllOwned(proposed, file);
            legacyChanged = LegacyPresetCompatibility.AllowedProfileChange(root, path, Utf8.GetBytes(beforeText), Utf8.GetBytes(afterText));
            if (!legacyChanged && LegacyPresetCompatibility.Strip(beforeText) != beforeText && beforeText != afterText) return false;
            if (!legacyChanged && LegacyPresetCompatibility.Strip(afterText) != afterText && beforeText != afterText) return false;
            before = Utf8.GetBytes(LegacyPresetCompatibility.Strip(Decode(before)));
            proposed = LegacyPresetCompatibility.Strip(proposed);
        }
        bool changed = legacyChanged;
        foreach (Repair repair in Repairs) {
            MatchCollection now = Owned(file, repair).Matches(proposed);
            MatchCollection allowedBefore = Owned(file, repair).Matches(before == null ? "" : Decode(before));
            // A fix row may not appear twice on either side, and an existing row may not
            // disappear.
            if (now.Count > 1 || allowedBefore.Count > 1 || (now.Count == 0 && allowedBefore.Count > 0)) return false;
            // A new or altered row must equal the canonical row for that file, ignoring case and a
            // leading BOM. Carrying over the earlier text unchanged is always allowed.
            if (now.Count == 1 && (allowedBefore.Count == 0 || allowedBefore[0].Value != now[0].Value) && !now[0].Value.TrimStart('\uFEFF').Equals(file == "modlist.txt" ? "+" + repair.Mod : file == "plugins.txt" ? "*" + repair.Plugin : repair.Plugin, StringComparison.OrdinalIgnoreCase)) return false;
            // Any fix row present in the proposed text counts, even one that was already there.
            changed |= now.Count == 1;
        }
        if (!changed) return false;
        // A file created from nothing must be loadorder.txt and must equal the order derived from
        // plugins.txt on disk, ignoring fix rows and trailing line breaks.
        if (before == null) {
            if (file != "loadorder.txt") return false;
            byte[] plugins = FileTransaction.Read(At(root, "MO2/profiles/" + parts[2] + "/plugins.txt"));
            return plugins != null && RemoveAllOwned(proposed, file).TrimEnd('\r', '\n') == RemoveAllOwned(OrderFromPlugins(Decode(plugins)), file).TrimEnd('\r', '\n');
        }
        // Otherwise, before and after must match once fix rows and trailing line breaks are
        // removed.
        return RemoveAllOwned(Decode(before), file).TrimEnd('\r', '\n') == RemoveAllOwned(proposed, file).TrimEnd('\r', '\n');
    }
}
