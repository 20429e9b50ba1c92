/*
 * Keeps a profile's plugins.txt and loadorder.txt in step with the world plugins that a manifest
 * describes, and declares the data types used by save import. Validate checks the manifest. Plan
 * rewrites a list's bytes: it removes the owned plugin lines and, in "pelvarix" mode, appends them
 * again with masters first. Prepare stores the before and after bytes in a journal,
 * ValidateJournal recomputes them, and Write applies them with Atomic. Guard throws if anything
 * else edits the lists during a switch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Web.Script.Serialization;
using System.Collections;
using System.Windows.Interop;
using Microsoft.Win32;
internal static class RfadWorldPlugins
{
    /// <summary>
    /// Both paths are relative to the root given to Read, Atomic and Safe. In plugins.txt a leading
    /// "*" marks an active entry, while Plan writes loadorder.txt names without it.
    /// </summary>
    internal const string Plugins = "MO2/profiles/RFAD - Pelvarix pack/plugins.txt";
    internal const string Order = "MO2/profiles/RFAD - Pelvarix pack/loadorder.txt";
    const string Pattern = "Pelvarix RFAD World (?:Visuals|Objects|Materials) [0-9]{2}";
    /// <summary>
    /// The second argument makes invalid UTF-8 throw DecoderFallbackException, which Txt turns into
    /// an IOException. The first makes GetBytes emit no BOM, so Plan adds one back only when the
    /// input had it.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    static IOException Error(string s) { return new IOException("Окружение RFAD: " + s); }
    /// <summary>
    /// Two nulls compare equal, so an absent file matches an absent journal value.
    /// </summary>
    static bool Eq(byte[] a, byte[] b) { return a == null ? b == null : b != null && a.SequenceEqual(b); }
    /// <summary>
    /// A null buffer counts as a missing list. A leading BOM character is trimmed so the first
    /// plugin name compares as written.
    /// </summary>
    static string Txt(byte[] b) {
        if (b == null) throw Error("не найден список плагинов профиля.");
        try { return Utf8.GetString(b).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException) { throw Error("повреждён список плагинов."); }
    }
    /// <summary>
    /// Only these two revisions carry world plugins. Validate, Matches, Prepare, ValidateJournal,
    /// Guard and Write each return early, or require empty plugin data, for any other revision.
    /// </summary>
    internal static bool Enabled(RfadAppearanceManifest m) {
        return m.Revision == "20261101-r3" || m.Revision == "20261104-r4";
    }
    /// <summary>
    /// The match is anchored and case-insensitive, and the lookahead ignores case too, so
    /// "meshes/Actors/x.hkx" fails while "meshes/fx/x.kf" and "a_swap.ini" match.
    /// </summary>
    internal static bool Resource(string p) {
        return Regex.IsMatch(p,
            @"\A(?:Pelvarix RFAD World (?:Visuals|Objects|Materials) [0-9]{2}\.esp" +
            @"|strings/Pelvarix RFAD World (?:Visuals|Objects|Materials) [0-9]{2}_[a-z]+\.(?:strings|dlstrings|ilstrings)" +
            @"|Pelvarix RFAD World (?:Visuals|Objects|Materials) [0-9]{2}(?: - Textures)?\.bsa" +
            @"|meshes/(?!actors/).+\.(?:hkx|kf)" +
            @"|[^/\\]+_swap\.ini)\z", RegexOptions.IgnoreCase);
    }
    /// <summary>
    /// Each pass takes the first remaining plugin whose masters are all either external or already
    /// emitted. Example: A has master B and B has master Skyrim.esm, giving B, then A. If A and B
    /// name each other, no candidate is found and it throws. Ties keep manifest order.
    /// </summary>
    static RfadWorldPlugin[] Sorted(RfadAppearanceManifest m) {
        var left = m.WorldPlugins.ToList();
        var done = new List<RfadWorldPlugin>();
        var owned = new HashSet<string>(left.Select(x => x.Name), StringComparer.OrdinalIgnoreCase);
        while (left.Count > 0) {
            var p = left.FirstOrDefault(q => q.Masters.All(x =>
                !owned.Contains(x) || done.Any(d => d.Name.Equals(x, StringComparison.OrdinalIgnoreCase))));
            if (p == null) throw Error("циклическая зависимость графических плагинов.");
            done.Add(p); left.Remove(p);
        }
        return done.ToArray();
    }
    internal static void Validate(RfadAppearanceManifest m) {
        if (!Enabled(m)) {
            if (m.WorldPlugins != null && m.WorldPlugins.Length > 0)
                throw Error("неожиданные графические плагины.");
            return;
        }
        var items = m.WorldPlugins;
        // Allows 1 to 128 entries. Each master list must hold 1 to 253 distinct bare file names
        // ending in .esm, .esp or .esl, so any name with a path part fails.
        if (items == null || items.Length < 1 || items.Length > 128 || items.Any(x => {
            if (x == null || !Regex.IsMatch(x.Name ?? "", @"\APelvarix RFAD World (?:Visuals|Objects|Materials) [0-9]{2}\.esp\z")
                || x.Masters == null || x.Masters.Length < 1 || x.Masters.Length > 253 || x.Masters.Distinct(StringComparer.OrdinalIgnoreCase).Count() != x.Masters.Length) return true;
            return x.Masters.Any(s => string.IsNullOrEmpty(s) || s != Path.GetFileName(s) || s.Contains("/") || s.Contains("\\")
                || !Regex.IsMatch(s, @"\.(esm|esp|esl)\z", RegexOptions.IgnoreCase));
        })) throw Error("неверное описание графических плагинов.");
        // The names must be unique and equal, as a case-insensitive sorted set, the plugin files
        // in m.Files, so every described plugin ships and no undescribed one does.
        if (items.Select(x => x.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != items.Length
            || !items.Select(x => x.Name).OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
               .SequenceEqual(m.Files.Where(x => Regex.IsMatch(x.Path, @"\.(esp|esm|esl)\z", RegexOptions.IgnoreCase))
               .Select(x => x.Path).OrderBy(x => x, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase))
            throw Error("состав графических плагинов не совпадает с файлами.");
        // This call is made only for its exception on a master cycle.
        Sorted(m);
        foreach (var bsa in m.Files.Where(x => x.Path.EndsWith(".bsa", StringComparison.OrdinalIgnoreCase))) {
            string stem = Path.GetFileNameWithoutExtension(bsa.Path);
            // 11 is the length of " - Textures". For example, "Pelvarix RFAD World Visuals 01 -
            // Textures.bsa" gives the stem "Pelvarix RFAD World Visuals 01", which requires that
            // stem plus ".esp".
            if (stem.EndsWith(" - Textures", StringComparison.OrdinalIgnoreCase)) stem = stem.Substring(0, stem.Length - 11);
            if (!items.Any(x => x.Name.Equals(stem + ".esp", StringComparison.OrdinalIgnoreCase)))
                throw Error("архив не связан с графическим плагином.");
        }
        if (m.SupportFiles.Any(x => Resource(x.Path)))
            throw Error("графические плагины и правила должны находиться в основном пакете.");
    }
    /// <summary>
    /// "before" is the list being rewritten, and "plugins" is the plugins.txt that supplies the
    /// active set. With order true the appended lines have no "*" marker.
    /// </summary>
    internal static byte[] Plan(byte[] before, RfadAppearanceManifest m, string mode, bool order, byte[] plugins) {
        if (mode != "pelvarix" && mode != "rfad") throw Error("неизвестный режим графики.");
        string text = Txt(before);
        // "\r\r\n" is tested first because it also contains "\r\n".
        string newline = text.Contains("\r\r\n") ? "\r\r\n" : text.Contains("\r\n") ? "\r\n" : "\n";
        var owned = new HashSet<string>(m.WorldPlugins.Select(x => x.Name), StringComparer.OrdinalIgnoreCase);
        // The active set is the names on lines starting with "*", plus five base master files that
        // are added regardless.
        var active = new HashSet<string>(Txt(plugins).Split('\n').Select(x => x.Trim()).Where(x => x.StartsWith("*")).Select(x => x.Substring(1)), StringComparer.OrdinalIgnoreCase);
        foreach (string g in new[] { "Skyrim.esm", "Update.esm", "Dawnguard.esm", "HearthFires.esm", "Dragonborn.esm" }) active.Add(g);
        if (mode == "pelvarix") {
            // Masters that are owned plugins themselves are satisfied by the appended block. Only
            // external masters must be active.
            foreach (var p in Sorted(m)) foreach (string master in p.Masters)
                if (!active.Contains(master) && !owned.Contains(master)) throw Error("для графики не включён «" + master + "». Восстанови состав профиля.");
            // Counts the plugins after the switch: the active non-owned names plus every owned
            // plugin, with a cap of 4096.
            if (active.Except(owned, StringComparer.OrdinalIgnoreCase).Count() + owned.Count > 4096) throw Error("недостаточно места для графических плагинов.");
        }
        // Each line keeps its own terminator, so untouched lines are written back byte for byte.
        // The second alternative captures a final line that has no newline.
        var lines = Regex.Matches(text, @"[^\n]*\n|[^\n]+$").Cast<Match>().Select(x => x.Value).ToArray();
        // Owned plugins are always taken out first, whether or not they carry the "*" marker. So
        // "rfad" mode removes them and "pelvarix" mode appends them again without duplicates.
        string kept = string.Concat(lines.Where(x => !owned.Contains(x.Trim().TrimStart('*'))));
        if (mode == "pelvarix") {
            // Makes the appended block start on its own line when the last kept line had no
            // terminator.
            if (kept.Length > 0 && !kept.EndsWith("\n") && !kept.EndsWith("\r")) kept += newline;
            kept += string.Join(newline, Sorted(m).Select(x => (order ? "" : "*") + x.Name)) + newline;
        }
        byte[] result = Utf8.GetBytes(kept);
        // The BOM is restored when the original began with one, so a file that is already in
        // target form reproduces its exact bytes.
        return before.Take(3).SequenceEqual(new byte[] { 0xef, 0xbb, 0xbf }) ? new byte[] { 0xef, 0xbb, 0xbf }.Concat(result).ToArray() : result;
    }
    internal static bool Matches(string root, RfadAppearanceManifest m, string mode) {
        if (!Enabled(m)) return true;
        try {
            byte[] a = RfadAppearance.Read(root, Plugins, 4 * 1024 * 1024);
            byte[] o = RfadAppearance.Read(root, Order, 4 * 1024 * 1024);
            // Plan strips and re-appends the owned block, so a list already in target form plans
            // to itself. The load order is planned against the current plugins.txt. Any
            // IOException, including a missing list, counts as no match.
            return Eq(a, Plan(a, m, mode, false, a)) && Eq(o, Plan(o, m, mode, true, a));
        } catch (IOException) { return false; }
    }
    internal static void Prepare(string root, RfadAppearanceManifest m, RfadAppearanceJournal j) {
        if (!Enabled(m)) return;
        j.BeforePlugins = RfadAppearance.Read(root, Plugins, 4 * 1024 * 1024);
        j.BeforeOrder = RfadAppearance.Read(root, Order, 4 * 1024 * 1024);
        // Both targets use the original plugins.txt as the active set, matching what
        // ValidateJournal and Matches compute.
        j.AfterPlugins = Plan(j.BeforePlugins, m, j.Mode, false, j.BeforePlugins);
        j.AfterOrder = Plan(j.BeforeOrder, m, j.Mode, true, j.BeforePlugins);
        if (j.Mode == "pelvarix") foreach (var p in m.WorldPlugins) {
            string src = RfadInstall.Safe(root, "MO2/mods/Pelvarix - RFAD Visual Pack/" + p.Name);
            using (FileStream f = File.OpenRead(FileTransaction.NativePath(src))) {
                // The first 24 bytes are read. Only the "TES4" tag and bit 0x200 of the UInt32 at
                // offset 8 are checked, and a shorter read fails.
                byte[] h = new byte[24];
                if (f.Read(h, 0, h.Length) != 24 || Encoding.ASCII.GetString(h, 0, 4) != "TES4"
                    || (BitConverter.ToUInt32(h, 8) & 0x200) == 0) throw Error("не подтверждён лёгкий формат графического плагина.");
            }
        }
    }
    internal static void ValidateJournal(RfadAppearanceManifest m, RfadAppearanceJournal j) {
        if (!Enabled(m)) {
            if (j.BeforePlugins != null || j.AfterPlugins != null || j.BeforeOrder != null || j.AfterOrder != null)
                throw Error("неожиданные плагины в прежней записи.");
            return;
        }
        // The after bytes are recomputed from the stored before bytes and mode, so the journal
        // must agree with the current manifest.
        if (j.BeforePlugins == null || j.BeforeOrder == null
            || !Eq(j.AfterPlugins, Plan(j.BeforePlugins, m, j.Mode, false, j.BeforePlugins))
            || !Eq(j.AfterOrder, Plan(j.BeforeOrder, m, j.Mode, true, j.BeforePlugins))) throw Error("неверная запись восстановления графических плагинов.");
    }
    internal static void Guard(string root, RfadAppearanceManifest m, RfadAppearanceJournal j, bool finished = false) {
        if (!Enabled(m)) return;
        byte[] p = RfadAppearance.Read(root, Plugins, 4 * 1024 * 1024), o = RfadAppearance.Read(root, Order, 4 * 1024 * 1024);
        // While a switch runs, each list may be in its before or after state. With finished set,
        // only the after state passes.
        if ((!Eq(p, j.AfterPlugins) && (finished || !Eq(p, j.BeforePlugins))) || (!Eq(o, j.AfterOrder) && (finished || !Eq(o, j.BeforeOrder))))
            throw Error("список плагинов изменён во время переключения; правки сохранены.");
    }
    /// <summary>
    /// plugins.txt is written first, then loadorder.txt. A list that already holds its target bytes
    /// is not rewritten, so a resumed run repeats no write. The guard callback runs before each
    /// step, and checkpoint receives a step name after each.
    /// </summary>
    internal static void Write(string root, RfadAppearanceManifest m, RfadAppearanceJournal j, Action guard, Action<string> checkpoint) {
        if (!Enabled(m)) return;
        guard();
        if (!Eq(RfadAppearance.Read(root, Plugins, 4 * 1024 * 1024), j.AfterPlugins)) {
            RfadAppearance.Atomic(root, Plugins, j.AfterPlugins, true);
        }
        if (checkpoint != null) checkpoint("world-plugins");
        guard();
        if (!Eq(RfadAppearance.Read(root, Order, 4 * 1024 * 1024), j.AfterOrder)) {
            RfadAppearance.Atomic(root, Order, j.AfterOrder, true);
        }
        if (checkpoint != null) checkpoint("world-order");
        guard();
        // The final check requires both lists to end in their after state.
        Guard(root, m, j, true);
    }
}
sealed class SaveImportEntry {
    public string FileName, SourceLabel;
    public DateTime LastWriteUtc;
    public long Bytes;
    public bool HasCosave;
    /// <summary>
    /// The internal fields hold the location, hash, size and timestamp of the save and of its
    /// optional cosave.
    /// </summary>
    internal string Path, Hash, CosaveHash, CosavePath;
    internal long EssBytes, CosaveBytes, EssTicks, CosaveTicks;
}
sealed class SaveImportSource {
    public string Name, Label, Directory;
    public SaveImportEntry[] Saves;
    /// <summary>
    /// Shows the label and the save count, for example "Main · 3". A null Saves array makes this
    /// throw.
    /// </summary>
    public override string ToString() { return Label + " · " + Saves.Length; }
}
sealed class SaveImportScan {
    public string TargetProfile, TargetLabel;
    public SaveImportSource[] Sources;
    public string[] Warnings;
    internal string Root, Documents;
    internal Dictionary<string, byte[]> TargetState;
}
sealed class SaveImportResult {
    public int Copied;
    public int Skipped;
    public int Renamed;
    public string JournalPath;
}
sealed class SaveImportJournalItem {
    public string Target;
    public string Ready;
    public string Backup;
    public string Hash;
    public long Bytes;
    public long Ticks;
}
sealed class SaveImportJournal {
    public string State;
    public string Profile;
    public SaveImportJournalItem[] Items;
}
