/*
 * Reads, plans and applies graphics settings for one Mod Organizer profile. Inspect resolves the
 * effective values into an RfadGraphicsOptions snapshot. It reads the profile INIs, the Display
 * Tweaks INIs picked by MO2 priority, and the ENB files. Plan, PlanQuick and PlanEnb build an
 * RfadGraphicsPlan: Observed records the bytes of every input read, and Files pairs each target's
 * before and after bytes. Commit rechecks those bytes, writes a verified backup, records
 * pending.txt, writes the targets and then records last.txt. Restore puts a backup back in reverse
 * order. A plan is committed only against the root and profile it was built for.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

/// <summary>
/// Carries settings between Inspect and Build. On read, a level of -1 means the current values
/// match no single level. On write, it means the category is left alone unless Preset supplies a
/// level.
/// </summary>
internal sealed class RfadGraphicsOptions {
    /// <summary>
    /// Levels 0–3 index PresetNames and every Tier's Values array.
    /// </summary>
    public int Preset = -1;
    /// <summary>
    /// Build accepts 0, meaning unlimited, or 30 to 240.
    /// </summary>
    public int FpsLimit = 60;
    public bool FrameGeneration;
    public bool VSync;
    public int Shadows = -1;
    public int Grass = -1;
    public int ViewDistance = -1;
    /// <summary>
    /// Build requires "WxH" with 1 to 5 digits per side and no leading zero, width at most 7680 and
    /// height at most 4320.
    /// </summary>
    public string Resolution = "1920x1080";
    /// <summary>
    /// Build checks this against "fullscreen", "borderless" and "windowed" only when the whole
    /// option set is written.
    /// </summary>
    public string DisplayMode = "borderless";
    public bool EnbEnabled = true;
    /// <summary>
    /// EnbStyle and BrightNights are handed to RfadEnbStyles.Overlay when a full plan is built.
    /// </summary>
    public string EnbStyle;
    public bool? BrightNights;

    /// <summary>
    /// Every field is a value type or a string, so this shallow copy is independent of later edits
    /// to the source object.
    /// </summary>
    public RfadGraphicsOptions Clone() { return (RfadGraphicsOptions)MemberwiseClone(); }
}

/// <summary>
/// Filled by Load. DisplayTweaks means the Display Tweaks DLL was found in MO2 order, and Enb means
/// d3d11.dll sits in the root.
/// </summary>
internal sealed class RfadGraphicsCapabilities {
    public bool DisplayTweaks;
    public bool Enb;
    public bool FrameGeneration;
    public string FrameGenerationNote;
    public string DisplayProvider;
}

internal sealed class RfadGraphicsSnapshot {
    public string Profile;
    public string Summary;
    public RfadGraphicsOptions Options;
    public RfadGraphicsCapabilities Capabilities;
    /// <summary>
    /// True when last.txt or pending.txt exists in the profile's state folder.
    /// </summary>
    public bool CanRestore;
}

/// <summary>
/// A null Before or After stands for an absent file. Hash and the backup manifest treat null the
/// same way.
/// </summary>
internal sealed class RfadGraphicsFile {
    public string Path;
    public byte[] Before;
    public byte[] After;
}

internal sealed class RfadGraphicsPlan {
    public string Root, Profile;
    public RfadGraphicsOptions Options;
    public RfadGraphicsCapabilities Capabilities;
    /// <summary>
    /// At most one entry per path, compared case-insensitively, because Put updates an existing
    /// entry instead of adding a second one.
    /// </summary>
    public List<RfadGraphicsFile> Files = new List<RfadGraphicsFile>();
    /// <summary>
    /// Every path read while planning, with the bytes seen or null if the file was absent. Verify
    /// demands the same bytes at commit time.
    /// </summary>
    internal Dictionary<string, byte[]> Observed = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Built up by Track. Each call wraps the previous delegate, so all provider checks run.
    /// </summary>
    internal Action ValidateEnvironment;
}

/// <summary>
/// One row per changed file. When Existed is true, the original bytes are stored next to the
/// manifest as a three-digit index plus ".bin".
/// </summary>
internal sealed class RfadGraphicsBackupRow {
    public string Path, BeforeHash, AfterHash;
    public bool Existed, AfterExists;
    public int Bytes;
}

internal sealed class RfadGraphicsBackup {
    /// <summary>
    /// Restore rejects any manifest whose Format is not 1.
    /// </summary>
    public int Format = 1;
    public string Profile, Created;
    public List<RfadGraphicsBackupRow> Files = new List<RfadGraphicsBackupRow>();
}

/// <summary>
/// Graphics settings of one RFAD profile: reads the effective values through the MO2 priority
/// order, plans edits that keep comments and encodings, and commits them with a backup journal
/// in .rfad-graphics/&lt;profile&gt;/ that rolls back byte for byte.
/// </summary>
internal sealed class RfadGraphics {
    /// <summary>
    /// Index order matches the Tier value columns, so PresetNames[level] names the level Inspect
    /// detects.
    /// </summary>
    public static readonly string[] PresetNames = { "Низкие", "Средние", "Высокие", "Ультра" };
    public static readonly string[] PresetDescriptions = {
        "Для слабых видеокарт: тени 1024, редкая трава, ближняя прорисовка.",
        "Баланс качества и скорости: тени 2048, объёмный свет.",
        "Для мощных видеокарт: тени 4096, отражения, густая трава.",
        "Максимум: дальние тени, самая густая трава и дальняя прорисовка." };
    /// <summary>Zero means no limit.</summary>
    public static readonly int[] FpsLimits = { 30, 60, 90, 120, 144, 0 };
    /// <summary>
    /// Paths are relative to the root with forward slashes. The marker JSON inside the owned mod
    /// folder binds that folder to one profile.
    /// </summary>
    const string OwnedMod = "RFAD - Pelvarix Graphics", Owned = "MO2/mods/" + OwnedMod + "/", Marker = Owned + "rfad-graphics-owner.json";
    const string Tweaks = "SKSE/Plugins/SSEDisplayTweaks.ini", Custom = "SKSE/Plugins/SSEDisplayTweaks_Custom.ini";
    const string FgMod = "ENB Frame Generation", FgIni = "enbseries/enbframegeneration.ini", FgSection = "FRAME GENERATION";
    static readonly StringComparer Ignore = StringComparer.OrdinalIgnoreCase;
    /// <summary>
    /// The second argument makes GetString throw DecoderFallbackException on invalid bytes, which
    /// Decode uses to tell UTF-8 apart. The first suppresses a BOM.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

    /// <summary>One INI key per quality level 0–3; Game keys live in Skyrim.ini (and SkyrimCustom.ini where it sets them), the rest in SkyrimPrefs.ini.</summary>
    sealed class Tier {
        public readonly bool Game; public readonly string Section, Key; public readonly string[] Values;
        public Tier(bool game, string section, string key, params string[] values) { Game = game; Section = section; Key = key; Values = values; }
    }
    static readonly Tier[] Shadow = {
        new Tier(false, "Display", "iShadowMapResolution", "1024", "2048", "4096", "4096"),
        new Tier(false, "Display", "fShadowDistance", "3000", "5000", "8000", "12000") };
    /// <summary>
    /// Grass mixes Skyrim.ini keys with one SkyrimPrefs.ini key. Build also uses Grass[0],
    /// iMinGrassSize, to patch grass INIs shipped in mods.
    /// </summary>
    static readonly Tier[] Grass = {
        new Tier(true, "Grass", "iMinGrassSize", "120", "80", "60", "40"),
        new Tier(true, "Grass", "fGrassMaxStartFadeDistance", "3000", "5000", "7000", "9000"),
        new Tier(false, "Grass", "fGrassStartFadeDistance", "3000", "5000", "7000", "9000") };
    static readonly Tier[] View = {
        new Tier(false, "LOD", "fLODFadeOutMultObjects", "8", "15", "25", "40"),
        new Tier(false, "LOD", "fLODFadeOutMultActors", "6", "10", "15", "20"),
        new Tier(false, "LOD", "fLODFadeOutMultItems", "4", "8", "12", "20"),
        new Tier(false, "TerrainManager", "fBlockLevel0Distance", "35000", "50000", "60000", "75000"),
        new Tier(false, "TerrainManager", "fBlockLevel1Distance", "70000", "90000", "110000", "140000"),
        new Tier(false, "TerrainManager", "fTreeLoadDistance", "25000", "40000", "60000", "75000") };
    /// <summary>Written only with a whole preset; together with the three levels they identify it.</summary>
    static readonly Tier[] Quality = {
        new Tier(false, "Display", "bScreenSpaceReflectionEnabled", "0", "0", "1", "1"),
        new Tier(false, "Display", "bVolumetricLightingEnable", "0", "1", "1", "1"),
        new Tier(false, "Display", "iVolumetricLightingQuality", "0", "0", "1", "2") };

    /// <summary>
    /// Result of Load for one plan. Rows are the signed modlist lines and Mods the enabled names in
    /// file order, the highest priority first. Tweaks and Custom hold the winning Display Tweaks
    /// texts.
    /// </summary>
    sealed class Scan {
        public string[] Rows, Mods;
        public string Tweaks, Custom;
        public bool OwnedOn;
        public RfadGraphicsCapabilities Caps;
        /// <summary>
        /// Each Find result, keyed by "+" or "-" (for skipOwned) plus the relative path. Track
        /// replays these at commit.
        /// </summary>
        public readonly Dictionary<string, string> Seen = new Dictionary<string, string>();
    }

    public string Root { get; private set; }
    public string Profile { get; private set; }
    /// <summary>
    /// State, Pending and Last live under the root and are separated per profile by name.
    /// </summary>
    string Prefix { get { return "MO2/profiles/" + Profile + "/"; } }
    string State { get { return ".rfad-graphics/" + Profile + "/"; } }
    string Pending { get { return State + "pending.txt"; } }
    string Last { get { return State + "last.txt"; } }

    /// <summary>
    /// An empty profile name or one containing a slash is refused, so the name names exactly one
    /// folder under MO2/profiles. RfadInstall.Safe is applied to that folder before the name is
    /// stored.
    /// </summary>
    public RfadGraphics(string root, string profile) {
        Root = CollectionLocations.ValidateRoot(root);
        if (string.IsNullOrEmpty(profile) || profile.IndexOfAny(new[] { '/', '\\' }) >= 0) throw Invalid("неверное имя профиля.");
        RfadInstall.Safe(Root, "MO2/profiles/" + profile);
        Profile = profile;
    }

    static IOException Invalid(string text) { return new IOException("Графика RFAD: " + text); }
    /// <summary>
    /// 4 &lt;&lt; 20 allows JSON of up to 4,194,304 characters.
    /// </summary>
    static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 4 << 20, RecursionLimit = 16 }; }
    static bool Equal(byte[] a, byte[] b) { return FileTransaction.Equal(a, b); }

    /// <summary>Lowercase SHA-256; an absent file (null) hashes to "".</summary>
    public static string Hash(byte[] bytes) { return bytes == null ? "" : Maintenance.Hash(bytes); }

    /// <summary>
    /// Returns the text without its BOM and reports the encoding and BOM length that Rewrite needs
    /// to reproduce the bytes. For example, EF BB BF 41 gives "A", preamble 3 and UTF-8 without BOM
    /// emission. FF FE selects little-endian UTF-16, and FE FF selects big-endian UTF-16.
    /// </summary>
    static string Decode(byte[] b, out Encoding encoding, out int preamble) {
        preamble = 0;
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) { encoding = new UTF8Encoding(false); preamble = 3; }
        else if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) { encoding = new UnicodeEncoding(false, false); preamble = 2; }
        else if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) { encoding = new UnicodeEncoding(true, false); preamble = 2; }
        else {
            // Without a BOM the bytes must be valid UTF-8; anything else is the legacy Cyrillic code page.
            encoding = Utf8;
            // On success this returns at once with preamble 0. On failure the fallback encoding
            // decodes the whole array at the return below.
            try { return Utf8.GetString(b); } catch (DecoderFallbackException) { encoding = Encoding.GetEncoding(1251); }
        }
        return encoding.GetString(b, preamble, b.Length - preamble);
    }

    /// <summary>
    /// Null stays null, which callers use to mean the file is absent.
    /// </summary>
    public static string Text(byte[] bytes) {
        Encoding encoding; int preamble;
        return bytes == null ? null : Decode(bytes, out encoding, out preamble);
    }

    /// <summary>Edits the text and writes it back in the original encoding and preamble; unchanged text returns the same array.</summary>
    static byte[] Rewrite(byte[] bytes, Func<string, string> edit) {
        // A null input is treated as empty UTF-8 text. If the edit leaves it empty, the same null
        // comes back, so an absent file stays absent.
        Encoding encoding = Utf8; int preamble = 0;
        string text = bytes == null ? "" : Decode(bytes, out encoding, out preamble), next = edit(text);
        // The original preamble bytes are copied before the re-encoded text. A file starting FF FE
        // therefore keeps its BOM and its UTF-16 encoding.
        return next == text ? bytes : (bytes ?? new byte[0]).Take(preamble).Concat(encoding.GetBytes(next)).ToArray();
    }

    public static byte[] Patch(byte[] bytes, Action<Action<string, string, string>> edit) { return Patch(bytes, edit, false); }

    internal static byte[] Patch(byte[] bytes, Action<Action<string, string, string>> edit, bool raw) {
        // The setter replaces the captured text on each call. A later set therefore sees what an
        // earlier one inserted, for example a section the first set created.
        return Rewrite(bytes, text => { edit((section, key, value) => text = Set(text, section, key, value, raw)); return text; });
    }

    /// <summary>Splits into [body, line ending] pairs so that every ending, even \r\r\n, is written back as it was.</summary>
    static List<string[]> Lines(string text) {
        var lines = new List<string[]>();
        for (int i = 0; i < text.Length;) {
            int n = text.IndexOf('\n', i);
            string line = n < 0 ? text.Substring(i) : text.Substring(i, n - i + 1), body = line.TrimEnd('\r', '\n');
            lines.Add(new[] { body, line.Substring(body.Length) });
            i = n < 0 ? text.Length : n + 1;
        }
        return lines;
    }
    static string Join(List<string[]> lines) { return string.Concat(lines.Select(l => l[0] + l[1])); }
    /// <summary>
    /// Uses the first non-empty ending in the file, or "\r\n" when no line has one.
    /// </summary>
    static string Newline(List<string[]> lines) { var l = lines.FirstOrDefault(x => x[1].Length > 0); return l == null ? "\r\n" : l[1]; }
    static bool Comment(string t) { return t.Length == 0 || t[0] == ';' || t[0] == '#'; }

    /// <summary>
    /// Returns the line of the key (or -1); last is the section header or its last setting, -1 when
    /// the section is missing. A repeated section or key is refused instead of guessed.
    /// </summary>
    static int Locate(List<string[]> lines, string section, string key, out int last) {
        int found = -1, count = 0; bool inside = false; last = -1;
        for (int i = 0; i < lines.Count; i++) {
            string t = lines[i][0].Trim();
            if (t.StartsWith("[")) {
                int close = t.IndexOf(']');
                inside = close > 0 && t.Substring(1, close - 1).Trim().Equals(section, StringComparison.OrdinalIgnoreCase);
                if (inside && ++count > 1) throw Invalid("повторяется раздел [" + section + "].");
                if (inside) last = i;
                continue;
            }
            if (!inside || Comment(t)) continue;
            last = i;
            int eq = t.IndexOf('=');
            if (eq > 0 && t.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) {
                if (found >= 0) throw Invalid("повторяется параметр " + key + " в разделе [" + section + "].");
                found = i;
            }
        }
        return found;
    }

    /// <summary>Raw values (Qt INI) run to the line end; otherwise " ;" or " #" starts an inline comment that is kept.</summary>
    static Match Parts(string body, bool raw) {
        // Head runs through the first "=" and any following spaces. For example, "fX = 5 ; note"
        // gives head "fX = ", value "5" and tail " ; note". In raw mode the same line keeps "5 ;
        // note" as its value. A ";" with no space or tab before it stays part of the value.
        return Regex.Match(body, raw ? @"^(?<head>[^=]*=[ \t]*)(?<value>.*?)(?<tail>[ \t]*)$" : @"^(?<head>[^=]*=[ \t]*)(?<value>.*?)(?<tail>[ \t]+[;#].*|[ \t]*)$");
    }

    public static string Get(string text, string section, string key) { return Get(text, section, key, false); }

    internal static string Get(string text, string section, string key, bool raw) {
        if (text == null) return null;
        var lines = Lines(text); int last, index = Locate(lines, section, key, out last);
        // Null means the text, section or key is missing. A present key with nothing after "="
        // gives "".
        return index < 0 ? null : Parts(lines[index][0], raw).Groups["value"].Value;
    }

    public static string Set(string text, string section, string key, string value) { return Set(text, section, key, value, false); }

    /// <summary>
    /// An existing key keeps its head and inline comment, and an equal value returns the text
    /// unchanged. A missing section is appended at the end, and a missing key goes after the
    /// section's last setting. For example, setting B=2 in "[Display]\r\nA=1\r\n; c\r\n" gives
    /// "[Display]\r\nA=1\r\nB=2\r\n; c\r\n".
    /// </summary>
    internal static string Set(string text, string section, string key, string value, bool raw) {
        text = text ?? "";
        var lines = Lines(text); int last, index = Locate(lines, section, key, out last);
        string nl = Newline(lines);
        if (index >= 0) {
            Match m = Parts(lines[index][0], raw);
            if (m.Groups["value"].Value == value) return text;
            lines[index][0] = m.Groups["head"].Value + value + m.Groups["tail"].Value;
            return Join(lines);
        }
        if (last < 0) {
            // Ends an unterminated final line first, so the new header does not join it.
            if (lines.Count > 0 && lines[lines.Count - 1][1].Length == 0) lines[lines.Count - 1][1] = nl;
            lines.Add(new[] { "[" + section + "]", nl });
            last = lines.Count - 1;
        }
        // The section's last line may be the file's unterminated final line; it needs an ending
        // before the insert.
        if (lines[last][1].Length == 0) lines[last][1] = nl;
        lines.Insert(last + 1, new[] { key + "=" + value, nl });
        return Join(lines);
    }

    /// <summary>
    /// Accepts true, false, 1 and 0, trimmed and in any case. Anything else, null included, gives
    /// null so callers can fall back with "??".
    /// </summary>
    static bool? Flag(string value) {
        value = (value ?? "").Trim().ToLowerInvariant();
        return value == "true" || value == "1" ? true : value == "false" || value == "0" ? (bool?)false : null;
    }
    static string Bool(bool value) { return value ? "true" : "false"; }
    /// <summary>
    /// Values outside 0 to 100000, or ones that cannot be parsed, give 0, which Inspect treats as
    /// no limit. For example, "59.6" becomes 60.
    /// </summary>
    static int Number(string value) {
        double n;
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out n) && n > 0 && n < 100000 ? (int)Math.Round(n) : 0;
    }
    /// <summary>
    /// The numeric tolerance lets "3000.0000" match "3000". A missing key yields null, fails to
    /// parse, and so makes the whole level fail.
    /// </summary>
    static bool Matches(Tier[] tiers, int level, Func<Tier, string> value) {
        double a, b;
        return tiers.All(t => double.TryParse(value(t), NumberStyles.Float, CultureInfo.InvariantCulture, out a)
            && double.TryParse(t.Values[level], NumberStyles.Float, CultureInfo.InvariantCulture, out b) && Math.Abs(a - b) < 0.001);
    }
    /// <summary>
    /// Returns the lowest level at which every key matches, or -1.
    /// </summary>
    static int Level(Tier[] tiers, Func<Tier, string> value) {
        for (int level = 0; level < 4; level++) if (Matches(tiers, level, value)) return level;
        return -1;
    }

    RfadGraphicsPlan NewPlan() { return new RfadGraphicsPlan { Root = Root, Profile = Profile }; }
    string Safe(string path) { return RfadInstall.Safe(Root, path); }
    byte[] Read(string path) { return RfadEnbStyles.Read(Root, path); }
    /// <summary>
    /// A null path, meaning Find found no provider, yields null without an Observed entry.
    /// </summary>
    byte[] Read(RfadGraphicsPlan plan, string path) { return path == null ? null : Observe(plan, path); }
    void Write(string path, byte[] bytes) { FileTransaction.Write(Safe(path), bytes); }
    /// <summary>
    /// Reads straight from disk, outside any plan, and trims the text.
    /// </summary>
    string Note(string path) { byte[] bytes = Read(path); return bytes == null ? null : Text(bytes).Trim(); }

    /// <summary>Reads a file once per plan and records it, so the commit can prove it is unchanged.</summary>
    public byte[] Observe(RfadGraphicsPlan plan, string path) {
        byte[] bytes;
        // Absent files are cached as null too, so their absence is also checked at commit.
        if (plan.Observed.TryGetValue(path, out bytes)) return bytes;
        bytes = Read(path);
        plan.Observed[path] = bytes;
        return bytes;
    }

    /// <summary>
    /// Returns the planned bytes once the plan targets the path, so successive edits in one plan
    /// build on each other.
    /// </summary>
    public byte[] Current(RfadGraphicsPlan plan, string path) {
        var file = plan.Files.FirstOrDefault(f => f.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
        return file != null ? file.After : Observe(plan, path);
    }

    /// <summary>
    /// Before comes from Observe on the first Put only, so it stays the disk state at planning time
    /// however often the file is replaced.
    /// </summary>
    public void Put(RfadGraphicsPlan plan, string path, byte[] bytes) {
        var file = plan.Files.FirstOrDefault(f => f.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
        if (file != null) file.After = bytes;
        else plan.Files.Add(new RfadGraphicsFile { Path = path, Before = Observe(plan, path), After = bytes });
    }

    /// <summary>
    /// A later edit that returns a file to its Before bytes still leaves an entry. Commit drops it
    /// because Before equals After.
    /// </summary>
    void Change(RfadGraphicsPlan plan, string path, byte[] bytes) { if (!Equal(Current(plan, path), bytes)) Put(plan, path, bytes); }

    string[] Rows(RfadGraphicsPlan plan) {
        byte[] bytes = Observe(plan, Prefix + "modlist.txt");
        if (bytes == null) throw Invalid("не найден modlist.txt профиля " + Profile + ".");
        // Only lines starting with "+" or "-" followed by a name are kept; other lines are
        // ignored. Trim also removes the "\r" left by splitting on "\n".
        string[] rows = Text(bytes).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 1 && (l[0] == '+' || l[0] == '-')).ToArray();
        if (rows.Select(r => r.Substring(1)).Distinct(Ignore).Count() != rows.Length) throw Invalid("в modlist.txt повторяются моды.");
        return rows;
    }

    /// <summary>First existing file in MO2 order: overwrite, enabled mods from the top of modlist.txt, then Data.</summary>
    string Find(string[] mods, string relative, bool skipOwned, Dictionary<string, string> seen) {
        string found = null;
        foreach (string layer in new[] { "MO2/overwrite/" }.Concat(mods.Where(m => !skipOwned || !m.Equals(OwnedMod, StringComparison.OrdinalIgnoreCase))
            .Select(m => "MO2/mods/" + m + "/")).Concat(new[] { "Data/" }))
            if (File.Exists(Safe(layer + relative))) { found = layer + relative; break; }
        // The prefix keeps the two lookups of one relative path apart.
        if (seen != null) seen[(skipOwned ? "-" : "+") + relative] = found;
        return found;
    }
    string Find(Scan s, string relative, bool skipOwned) { return Find(s.Mods, relative, skipOwned, s.Seen); }

    /// <summary>Chains a check that every provider chosen while planning still wins at commit time.</summary>
    void Track(RfadGraphicsPlan plan, string[] mods, Dictionary<string, string> seen) {
        var prior = plan.ValidateEnvironment; var copy = new Dictionary<string, string>(seen);
        plan.ValidateEnvironment = delegate {
            if (prior != null) prior();
            foreach (var item in copy)
                if (Find(mods, item.Key.Substring(1), item.Key[0] == '-', null) != item.Value) throw Invalid("файлы модов изменились после подготовки: " + item.Key.Substring(1) + ". Открой настройки заново.");
        };
    }

    /// <summary>
    /// Accepts only a JSON object whose Format converts to "1" and whose Profile equals this
    /// profile exactly, case included. Text that is not JSON counts as not ours.
    /// </summary>
    bool Mine(byte[] bytes) {
        if (bytes == null) return false;
        try {
            var marker = Json().DeserializeObject(Text(bytes)) as Dictionary<string, object>; object format, profile;
            return marker != null && marker.TryGetValue("Format", out format) && Convert.ToString(format, CultureInfo.InvariantCulture) == "1"
                && marker.TryGetValue("Profile", out profile) && profile as string == Profile;
        } catch (ArgumentException) { return false; } catch (InvalidOperationException) { return false; }
    }

    Scan Load(RfadGraphicsPlan plan) {
        // Reading settings.ini through the plan also makes it part of what Commit rechecks.
        if (Flag(Get(Text(Observe(plan, Prefix + "settings.ini")), "General", "LocalSettings")) != true)
            throw Invalid("профиль должен использовать собственные INI. Включи «Локальные настройки» (LocalSettings) в Mod Organizer.");
        var s = new Scan { Rows = Rows(plan) };
        s.Mods = s.Rows.Where(r => r[0] == '+').Select(r => r.Substring(1)).ToArray();
        string folder = Safe(Owned.TrimEnd('/'));
        // A folder with no files in any subfolder counts as absent and needs no marker.
        bool owned = Directory.Exists(folder) && Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Any();
        // Any file in the owned folder without this profile's marker belongs to someone else.
        if (owned && !Mine(Observe(plan, Marker))) throw Invalid("папка «" + OwnedMod + "» создана не лаунчером или для другого профиля. Перенеси из неё свои файлы и повтори.");
        // Owned copies are live only when the folder holds files and the mod is enabled. Only then
        // does Build edit them instead of rebuilding them from their source.
        s.OwnedOn = owned && s.Mods.Contains(OwnedMod, Ignore);
        var caps = s.Caps = new RfadGraphicsCapabilities { FrameGenerationNote = "Нужны ENB, режим без рамки и совместимая видеокарта." };
        string dll = Find(s, "SKSE/Plugins/SSEDisplayTweaks.dll", false);
        caps.DisplayTweaks = dll != null;
        // The provider is the mod name for "MO2/mods/<mod>/…", "overwrite" for "MO2/overwrite/…",
        // and "Data" for "Data/…".
        if (dll != null) caps.DisplayProvider = dll.Split('/')[dll.StartsWith("MO2/mods/", StringComparison.Ordinal) ? 2 : dll.StartsWith("MO2/", StringComparison.Ordinal) ? 1 : 0];
        caps.Enb = File.Exists(Safe("d3d11.dll"));
        // The FgMod row may be enabled or disabled. Its DLL must exist in its own folder, and no
        // SSEReShadeHelper.dll may be found in any layer.
        caps.FrameGeneration = caps.Enb && s.Rows.Any(r => r.Substring(1).Equals(FgMod, StringComparison.OrdinalIgnoreCase))
            && File.Exists(Safe("MO2/mods/" + FgMod + "/SKSE/Plugins/ENBFrameGeneration.dll"))
            && Find(s, "SKSE/Plugins/SSEReShadeHelper.dll", false) == null;
        // The effective Display Tweaks settings: the winning ini, overridden by the winning custom ini.
        if (caps.DisplayTweaks) { s.Tweaks = Text(Read(plan, Find(s, Tweaks, false))); s.Custom = Text(Read(plan, Find(s, Custom, false))); }
        return s;
    }

    /// <summary>
    /// Builds a plan only to read through it; Inspect writes nothing.
    /// </summary>
    public RfadGraphicsSnapshot Inspect() {
        var plan = NewPlan(); var s = Load(plan); var caps = s.Caps;
        // A key in the custom Display Tweaks ini wins over the base ini.
        Func<string, string> dt = key => Get(s.Custom, "Render", key) ?? Get(s.Tweaks, "Render", key);
        string prefs = Text(Observe(plan, Prefix + "SkyrimPrefs.ini")), game = Text(Observe(plan, Prefix + "Skyrim.ini")), gameCustom = Text(Observe(plan, Prefix + "SkyrimCustom.ini"));
        string enblocal = Text(Observe(plan, "enblocal.ini"));
        var o = new RfadGraphicsOptions();
        string resolution = dt("Resolution"), width = Get(prefs, "Display", "iSize W"), height = Get(prefs, "Display", "iSize H");
        // Precedence: the Display Tweaks Resolution, then iSize W and iSize H when both exist,
        // otherwise the default in RfadGraphicsOptions.
        if (!string.IsNullOrEmpty(resolution)) o.Resolution = resolution; else if (width != null && height != null) o.Resolution = width + "x" + height;
        bool? full = Flag(dt("Fullscreen")) ?? Flag(Get(prefs, "Display", "bFull Screen")), borderless = Flag(dt("Borderless")) ?? Flag(Get(prefs, "Display", "bBorderless"));
        // Windowed is reported only when borderless is explicitly false. An unknown borderless
        // flag counts as borderless.
        o.DisplayMode = full == true ? "fullscreen" : borderless == false ? "windowed" : "borderless";
        // Only 0 and 1 map through Flag, so an interval such as 2 reads as VSync off.
        o.VSync = (Flag(dt("EnableVSync")) ?? Flag(Get(prefs, "Display", "iVSyncPresentInterval"))) == true;
        // The tighter of the Display Tweaks limit and an enabled ENB limiter is what the game gets.
        int limit = Number(dt("FramerateLimit")), enb = caps.Enb && Flag(Get(enblocal, "LIMITER", "EnableFPSLimit")) == true ? Number(Get(enblocal, "LIMITER", "FPSLimit")) : 0;
        // Examples: Display Tweaks 60 and ENB 45 give 45; 0 and 45 give 45; 0 and 0 give 0, which
        // means unlimited.
        o.FpsLimit = limit > 0 && enb > 0 ? Math.Min(limit, enb) : Math.Max(limit, enb);
        // ENB counts as on unless UseEffect is explicitly false, including when enbseries.ini is
        // missing.
        o.EnbEnabled = caps.Enb && Flag(Get(Text(Observe(plan, "enbseries.ini")), "GLOBAL", "UseEffect")) != false;
        // The mode must be exactly "1", and the frame generation mod must be enabled, not just
        // listed.
        o.FrameGeneration = caps.FrameGeneration && s.Mods.Contains(FgMod, Ignore) && Get(Text(Observe(plan, FgIni)), FgSection, "FrameGenerationMode") == "1";
        Func<Tier, string> value = t => t.Game ? Get(gameCustom, t.Section, t.Key) ?? Get(game, t.Section, t.Key) : Get(prefs, t.Section, t.Key);
        o.Shadows = Level(Shadow, value); o.Grass = Level(Grass, value); o.ViewDistance = Level(View, value);
        // For example, all three levels at 2, with the Quality keys at 1, 1 and 1, give Preset 2.
        // A single differing key gives -1.
        o.Preset = o.Shadows >= 0 && o.Shadows == o.Grass && o.Grass == o.ViewDistance && Matches(Quality, o.Shadows, value) ? o.Shadows : -1;
        o.EnbStyle = RfadEnbStyles.Selected(Root);
        o.BrightNights = RfadEnbStyles.Nights(Root) != null;
        // The summary shows "2560x1440" as "2560 × 1440".
        return new RfadGraphicsSnapshot {
            Profile = Profile, Options = o, Capabilities = caps, CanRestore = Read(Last) != null || Read(Pending) != null,
            Summary = (o.Preset >= 0 ? PresetNames[o.Preset] : "Свои настройки") + " · " + o.Resolution.Replace("x", " × ") + " · "
                + (o.FpsLimit == 0 ? "без ограничения FPS" : o.FpsLimit + " FPS") + (o.EnbEnabled ? " · ENB" : " · без ENB") + (o.FrameGeneration ? " · генерация кадров" : "")
        };
    }

    /// <summary>
    /// A null scope makes Build write every category.
    /// </summary>
    public RfadGraphicsPlan Plan(RfadGraphicsOptions options) { return Build(options, null); }

    /// <summary>Plans one quick menu choice; only the files and keys of that setting are written.</summary>
    public RfadGraphicsPlan PlanQuick(string key, string value) { return Build(RfadQuickSettings.Change(Inspect(), key, value), key); }

    /// <summary>
    /// Only the ENB style is planned; RfadEnbStyles.Overlay fills the plan through this instance.
    /// </summary>
    public RfadGraphicsPlan PlanEnb(string id, bool? bright) {
        var plan = NewPlan();
        RfadEnbStyles.Overlay(this, plan, id, bright);
        return plan;
    }

    /// <summary>
    /// Steps: validation, the owned Display Tweaks ini, owned grass INIs, the marker, the profile
    /// INIs, the ENB INIs, modlist.txt, the ENB overlay, then Track. Files keeps the order of first
    /// change, which is the order Commit writes in.
    /// </summary>
    RfadGraphicsPlan Build(RfadGraphicsOptions o, string scope) {
        if (o == null) throw Invalid("не выбраны настройки.");
        bool all = scope == null, fps = all || scope == "fps", resolution = all || scope == "resolution", fg = all || scope == "fg", quality = all || scope == "preset";
        var plan = NewPlan(); var s = Load(plan); var caps = s.Caps; bool dt = caps.DisplayTweaks;
        // The plan keeps its own copy of the options it was built from.
        plan.Options = o.Clone(); plan.Capabilities = caps;
        // Levels are range-checked even when the quality scope is off.
        if (new[] { o.Preset, o.Shadows, o.Grass, o.ViewDistance }.Any(v => v < -1 || v > 3)) throw Invalid("неизвестный уровень качества.");
        string[] size = null;
        if (resolution) {
            Match m = Regex.Match(o.Resolution ?? "", @"\A([1-9][0-9]{0,4})x([1-9][0-9]{0,4})\z");
            // For example, "3840x2160" passes, while "0800x600" fails the leading-digit rule and
            // "8000x4000" fails the width limit.
            if (!m.Success || int.Parse(m.Groups[1].Value) > 7680 || int.Parse(m.Groups[2].Value) > 4320) throw Invalid("разрешение должно быть вида 1920x1080 и не шире 7680.");
            size = new[] { m.Groups[1].Value, m.Groups[2].Value };
        }
        // Zero passes as unlimited, while 25 or 300 is refused.
        if (fps && o.FpsLimit != 0 && (o.FpsLimit < 30 || o.FpsLimit > 240)) throw Invalid("ограничение FPS должно быть от 30 до 240 или без ограничения.");
        if (all && !new[] { "fullscreen", "borderless", "windowed" }.Contains(o.DisplayMode)) throw Invalid("неизвестный режим экрана.");
        if (fg && o.FrameGeneration && !caps.FrameGeneration) throw Invalid("генерация кадров недоступна: компонент не установлен или с ним конфликтует SSEReShadeHelper.dll.");
        // Checked only when frame generation is being switched on within scope.
        if (fg && o.FrameGeneration && (!o.EnbEnabled || o.DisplayMode == "fullscreen")) throw Invalid("генерации кадров нужны включённый ENB и режим без рамки.");
        // An explicit category level wins, and Preset fills only the -1 ones. For example, Preset
        // 1 with Shadows 3 gives shadows 3, grass 1 and view 1, plus the Quality keys of level 1.
        // Outside the preset scope all four stay -1.
        int shadows = quality ? (o.Shadows >= 0 ? o.Shadows : o.Preset) : -1, grass = quality ? (o.Grass >= 0 ? o.Grass : o.Preset) : -1,
            view = quality ? (o.ViewDistance >= 0 ? o.ViewDistance : o.Preset) : -1, preset = quality ? o.Preset : -1;
        // Refuses when an enabled mod named "No Grass In Objects" is present.
        if (grass >= 0 && s.Mods.Contains("No Grass In Objects", Ignore)) throw Invalid("включён кэш травы No Grass In Objects: густота травы из кэша не изменится. Оставь траву без изменений или пересоздай кэш.");
        var picks = new List<KeyValuePair<Tier, string>>();
        // Each tier is paired with its value at the chosen level. Quality keys are picked only
        // when Preset itself is set.
        foreach (var item in new[] { Tuple.Create(Shadow, shadows), Tuple.Create(Grass, grass), Tuple.Create(View, view), Tuple.Create(Quality, preset) })
            if (item.Item2 >= 0) picks.AddRange(item.Item1.Select(t => new KeyValuePair<Tier, string>(t, t.Values[item.Item2])));

        // The owned override mod: each file is rebuilt from the winning source unless the owned copy
        // is live, and is written only when it already exists or this plan changes it.
        var owned = new List<KeyValuePair<string, byte[]>>();
        if (dt) {
            // The basis is the owned copy when live. Otherwise it is the custom ini from the
            // highest-priority provider other than the owned mod.
            byte[] mine = Observe(plan, Owned + Custom), basis = s.OwnedOn && mine != null ? mine : Read(plan, Find(s, Custom, true));
            // Display mode and VSync changes need no separate condition here, because the whole
            // set also sets fps and resolution.
            if (mine != null || fps || resolution) {
                byte[] next = Patch(basis, set => {
                    if (fps) {
                        // For example, a limit of 60 gives "false" for both keys, while 144 or 0
                        // gives "true".
                        string havok = Bool(o.FpsLimit == 0 || o.FpsLimit > 60);
                        set("Render", "FramerateLimit", o.FpsLimit.ToString(CultureInfo.InvariantCulture)); set("HAVOK", "Enabled", havok); set("HAVOK", "DynamicMaxTimeScaling", havok);
                    }
                    if (resolution) { set("Render", "Resolution", o.Resolution); set("Render", "ResolutionScale", "1"); }
                    if (all) { set("Render", "Fullscreen", Bool(o.DisplayMode == "fullscreen")); set("Render", "Borderless", Bool(o.DisplayMode == "borderless")); set("Render", "EnableVSync", Bool(o.VSync)); }
                });
                // A different overwrite copy would win over the owned mod in MO2 order, so the
                // change is refused while that copy exists.
                if (!Equal(next, mine) && File.Exists(Safe("MO2/overwrite/" + Custom)))
                    throw Invalid("MO2\\overwrite\\SKSE\\Plugins\\SSEDisplayTweaks_Custom.ini перекрывает настройки лаунчера. Перенеси его в отдельный мод и повтори.");
                // Added even when unchanged; Change skips it if the bytes already match.
                owned.Add(new KeyValuePair<string, byte[]>(Owned + Custom, next));
            }
        }
        // Plugin grass INIs at the top of enabled mods override Skyrim.ini, so they get owned copies.
        var sources = new Dictionary<string, byte[]>(Ignore);
        // Enabled mods are scanned from the top. The first mod holding a given file name claims
        // it, even when that file has no grass key.
        foreach (string mod in s.Mods.Where(m => !m.Equals(OwnedMod, StringComparison.OrdinalIgnoreCase))) {
            string folder = Safe("MO2/mods/" + mod);
            if (!Directory.Exists(folder)) continue;
            // Only the top folder of each mod is scanned. The EndsWith check keeps only names
            // ending in ".ini", since the search pattern can also match longer extensions.
            foreach (string name in Directory.GetFiles(folder, "*.ini").Select(Path.GetFileName).Where(n => n.EndsWith(".ini", StringComparison.OrdinalIgnoreCase))) {
                if (sources.ContainsKey(name)) continue;
                byte[] bytes = Observe(plan, "MO2/mods/" + mod + "/" + name);
                // A null value marks a name as seen without a grass key.
                sources[name] = Get(Text(bytes), "Grass", "iMinGrassSize") != null ? bytes : null;
            }
        }
        // Sorting makes the order of the owned files stable across plans. INIs already in the
        // owned folder are included so they are refreshed or dropped.
        var names = new SortedSet<string>(sources.Where(x => x.Value != null).Select(x => x.Key), Ignore);
        string ownedFolder = Safe(Owned.TrimEnd('/'));
        if (Directory.Exists(ownedFolder)) foreach (string file in Directory.GetFiles(ownedFolder, "*.ini")) names.Add(Path.GetFileName(file));
        foreach (string name in names) {
            byte[] mine = Observe(plan, Owned + name), source; sources.TryGetValue(name, out source);
            byte[] basis = s.OwnedOn && mine != null ? mine : source;
            // Only iMinGrassSize is set. If no live copy and no source remain, next is null and
            // the owned copy is planned as absent.
            byte[] next = basis != null && grass >= 0 ? Patch(basis, set => set("Grass", "iMinGrassSize", Grass[0].Values[grass])) : basis;
            if (mine != null || (grass >= 0 && next != null)) owned.Add(new KeyValuePair<string, byte[]>(Owned + name, next));
        }
        // The marker is needed only when at least one owned file will exist.
        bool raise = owned.Any(f => f.Value != null);
        // The marker goes first, so a half-written folder is never taken for a foreign one.
        if (raise) Change(plan, Marker, Utf8.GetBytes(Json().Serialize(new Dictionary<string, object> { { "Format", "1" }, { "Profile", Profile } })));
        foreach (var file in owned) Change(plan, file.Key, file.Value);

        // Edits start from Current, so they stack on earlier planned changes. With create false,
        // an absent file is left absent.
        Action<string, bool, Action<Action<string, string, string>>> ini = (path, create, edit) => {
            byte[] now = Current(plan, path);
            if (now != null || create) Change(plan, path, Patch(now, edit));
        };
        // SkyrimPrefs.ini is created when missing, with each set adding its section.
        ini(Prefix + "SkyrimPrefs.ini", true, set => {
            if (resolution) { set("Display", "iSize W", size[0]); set("Display", "iSize H", size[1]); }
            if (all) { set("Display", "bFull Screen", o.DisplayMode == "fullscreen" ? "1" : "0"); set("Display", "bBorderless", o.DisplayMode == "borderless" ? "1" : "0"); set("Display", "iVSyncPresentInterval", o.VSync ? "1" : "0"); }
            foreach (var pick in picks.Where(p => !p.Key.Game)) set(pick.Key.Section, pick.Key.Key, pick.Value);
        });
        // Display Tweaks owns the frame cap, so the game's own lock is turned off; SkyrimCustom.ini
        // is edited only where it already overrides Skyrim.ini.
        string gameCustom = Text(Current(plan, Prefix + "SkyrimCustom.ini"));
        foreach (string name in new[] { "Skyrim.ini", "SkyrimCustom.ini" }) {
            bool main = name == "Skyrim.ini";
            ini(Prefix + name, main, set => {
                // Skyrim.ini always gets the key. SkyrimCustom.ini gets it only where it already
                // sets bLockFrameRate.
                if (fps && dt && (main || Get(gameCustom, "Display", "bLockFrameRate") != null)) set("Display", "bLockFrameRate", "0");
                foreach (var pick in picks.Where(p => p.Key.Game && (main || Get(gameCustom, p.Key.Section, p.Key.Key) != null))) set(pick.Key.Section, pick.Key.Key, pick.Value);
            });
        }
        // The ENB limiter is only ever switched off, and only when it is currently enabled.
        if (fps && dt) ini("enblocal.ini", false, set => { if (Flag(Get(Text(Current(plan, "enblocal.ini")), "LIMITER", "EnableFPSLimit")) == true) set("LIMITER", "EnableFPSLimit", "false"); });
        if (all && caps.Enb) ini("enbseries.ini", false, set => set("GLOBAL", "UseEffect", Bool(o.EnbEnabled)));
        // The frame generation ini is created only when switching frame generation on.
        if (fg) ini(FgIni, o.FrameGeneration, set => {
            set(FgSection, "FrameGenerationMode", o.FrameGeneration ? "1" : "0");
            // ForceEnable is zeroed only when it is present and frame generation is being turned
            // off.
            if (!o.FrameGeneration && Get(Text(Current(plan, FgIni)), FgSection, "ForceEnable") != null) set(FgSection, "ForceEnable", "0");
        });
        // Raising the owned mod to the top lets its files win. Display Tweaks Auto Resolution is
        // disabled when Display Tweaks receives a resolution. The frame generation mod's sign
        // follows the option.
        Change(plan, Prefix + "modlist.txt", Rewrite(Current(plan, Prefix + "modlist.txt"), text => {
            if (raise) text = Raise(text, OwnedMod);
            if (resolution && dt) text = Mark(text, "SSE Display Tweaks - Auto Resolution", '-');
            if (fg) text = Mark(text, FgMod, o.FrameGeneration ? '+' : '-');
            return text;
        }));
        if (all) RfadEnbStyles.Overlay(this, plan, o.EnbStyle, o.BrightNights);
        // Runs last, so Seen holds every lookup made by Load and Build.
        Track(plan, s.Mods, s.Seen);
        return plan;
    }

    /// <summary>
    /// Lines starting with "*" count as entries for placement, but Mark never changes them.
    /// </summary>
    static bool Entry(string body) { string t = body.Trim(); return t.Length > 1 && (t[0] == '+' || t[0] == '-' || t[0] == '*'); }
    static bool Named(string body, string mod) { return Entry(body) && body.Trim().Substring(1).Equals(mod, StringComparison.OrdinalIgnoreCase); }

    /// <summary>Makes "+mod" the first entry of modlist.txt, the highest MO2 priority, dropping any other line of it.</summary>
    static string Raise(string text, string mod) {
        var lines = Lines(text); int first = lines.FindIndex(l => Entry(l[0]));
        if (first >= 0 && lines[first][0].Trim() == "+" + mod && lines.Count(l => Named(l[0], mod)) == 1) return text;
        string nl = Newline(lines);
        lines.RemoveAll(l => Named(l[0], mod));
        first = lines.FindIndex(l => Entry(l[0]));
        if (first >= 0) lines.Insert(first, new[] { "+" + mod, nl });
        else {
            if (lines.Count > 0 && lines[lines.Count - 1][1].Length == 0) lines[lines.Count - 1][1] = nl;
            lines.Add(new[] { "+" + mod, nl });
        }
        return Join(lines);
    }

    static string Mark(string text, string mod, char marker) {
        var lines = Lines(text); bool changed = false;
        // A changed line is rewritten trimmed, with the new sign in front.
        foreach (var line in lines.Where(l => Named(l[0], mod) && l[0].Trim()[0] != '*' && l[0].Trim()[0] != marker)) { line[0] = marker + line[0].Trim().Substring(1); changed = true; }
        // Unchanged text is returned as the same string, so Rewrite keeps the same bytes.
        return changed ? Join(lines) : text;
    }

    /// <summary>An ENB preset needs KiLoader, ENBHelperSE, KiENBExtender and KreatE, an active NAT-ENB.esp and no personal KreatE preset.</summary>
    public void RequireEnbDependencies(RfadGraphicsPlan plan) {
        // Uses this plan's modlist bytes, so they are verified at commit as well.
        string[] mods = Rows(plan).Where(r => r[0] == '+').Select(r => r.Substring(1)).ToArray();
        var seen = new Dictionary<string, string>();
        foreach (string path in new[] { "KiLoader/KiLoader.dll", "SKSE/Plugins/ENBHelperSE.dll", "KiLoader/Plugins/KiENBExtender.dll", "SKSE/Plugins/KreatE.dll" })
            if (Find(mods, path, false, seen) == null) throw Invalid("для ENB-пресета нужен " + Path.GetFileName(path) + ". Проверь файлы сборки.");
        // Needs a line exactly "*NAT-ENB.esp" after trimming; a missing plugins.txt counts as
        // empty.
        if (!(Text(Observe(plan, Prefix + "plugins.txt")) ?? "").Split('\n').Any(l => l.Trim().Equals("*NAT-ENB.esp", StringComparison.OrdinalIgnoreCase)))
            throw Invalid("для ENB-пресета нужен включённый плагин NAT-ENB.esp.");
        string kreate = Find(mods, "KreatE/UserSettings.ini", false, seen);
        // Quotes and spaces are trimmed. A missing file or key gives "", which passes.
        if ((Get(Text(Read(plan, kreate)), "Preset", "ActivePreset") ?? "").Trim('"', ' ').Length > 0)
            throw Invalid("в KreatE выбран личный пресет (ActivePreset). Сбрось его перед сменой ENB.");
        // Commit time then confirms the same providers still supply the four DLLs and the settings
        // file.
        Track(plan, mods, seen);
    }

    /// <summary>
    /// Safe is called for its path check before the list of permitted targets is tested.
    /// </summary>
    bool Allowed(string path) {
        Safe(path);
        return new[] { "Skyrim.ini", "SkyrimCustom.ini", "SkyrimPrefs.ini", "modlist.txt" }.Any(n => path.Equals(Prefix + n, StringComparison.OrdinalIgnoreCase))
            || path.StartsWith(Owned, StringComparison.OrdinalIgnoreCase) || new[] { "enblocal.ini", "enbseries.ini", FgIni }.Contains(path, Ignore) || RfadEnbStyles.Writable(path);
    }

    /// <summary>Every input read while planning, and every target, must still hold the bytes the plan saw.</summary>
    void Verify(RfadGraphicsPlan plan, List<RfadGraphicsFile> changes, bool written) {
        if (!written && plan.ValidateEnvironment != null) plan.ValidateEnvironment();
        foreach (var input in plan.Observed) {
            var change = changes.FirstOrDefault(f => f.Path.Equals(input.Key, StringComparison.OrdinalIgnoreCase));
            if (!Equal(Read(input.Key), change == null ? input.Value : written ? change.After : change.Before)) throw Invalid("файл изменился после подготовки: " + input.Key + ". Открой настройки заново.");
        }
        if (!written) foreach (var change in changes) if (!Equal(Read(change.Path), change.Before)) throw Invalid("файл изменился после подготовки: " + change.Path + ". Открой настройки заново.");
    }

    /// <summary>
    /// afterWrite receives the count of files written so far.
    /// </summary>
    public string CommitAt(RfadGraphicsPlan plan, Action idle, Action<int> afterWrite = null) {
        return RfadProfile.WithIdleLock(Root, idle, () => Commit(plan, idle, afterWrite));
    }

    /// <summary>The installer already holds install.lock, so this commits without taking it.</summary>
    public string CommitEnbDuringInstall(RfadGraphicsPlan plan, Action idle) {
        // No lock is taken here, so idle runs once before the commit.
        if (idle != null) idle();
        return Commit(plan, idle, null);
    }

    /// <summary>
    /// Backs up every original, writes pending.txt, then the files; last.txt names the backup once
    /// all writes are proven. Returns "" when nothing changes. Any failure puts the written files
    /// back; an interruption leaves pending.txt for RestoreAt.
    /// </summary>
    string Commit(RfadGraphicsPlan plan, Action idle, Action<int> afterWrite) {
        // The root is compared ignoring case and the profile exactly.
        if (plan == null || plan.Profile != Profile || !string.Equals(CollectionLocations.ValidateRoot(plan.Root), Root, StringComparison.OrdinalIgnoreCase)) throw Invalid("план относится к другой папке или профилю.");
        RfadEnbStyles.RequireSettled(Root, Pending);
        // A pending.txt left by an earlier commit or restore blocks new commits until RestoreAt
        // settles it.
        if (Read(Pending) != null) throw Invalid("прошлое сохранение не завершено. Нажми «Вернуть предыдущие».");
        if (plan.Files.Select(f => f.Path).Distinct(Ignore).Count() != plan.Files.Count || plan.Files.Any(f => !Allowed(f.Path))) throw Invalid("план меняет файлы вне настроек графики.");
        // Entries whose Before and After are equal are neither backed up nor written.
        var changes = plan.Files.Where(f => !Equal(f.Before, f.After)).ToList();
        if (changes.Count == 0) return "";
        if (idle != null) idle();
        Verify(plan, changes, false);
        // The id has 8 digits, "-", 6 digits, "-" and 12 lowercase hex digits, the form Restore's
        // pattern accepts.
        string id = State + "backups/" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0, 12) + "/";
        var manifest = new RfadGraphicsBackup { Profile = Profile, Created = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) };
        for (int i = 0; i < changes.Count; i++) {
            var f = changes[i];
            manifest.Files.Add(new RfadGraphicsBackupRow { Path = f.Path, BeforeHash = Hash(f.Before), AfterHash = Hash(f.After), Existed = f.Before != null, AfterExists = f.After != null, Bytes = f.Before == null ? 0 : f.Before.Length });
            if (f.Before == null) continue;
            // Each backup file is read back and compared before the next step.
            Write(id + i.ToString("D3") + ".bin", f.Before);
            if (!Equal(Read(id + i.ToString("D3") + ".bin"), f.Before)) throw Invalid("не удалось проверить резервную копию.");
        }
        Write(id + "manifest.json", Utf8.GetBytes(Json().Serialize(manifest)));
        if (idle != null) idle();
        // Checked again because writing the backup took time and called idle.
        Verify(plan, changes, false);
        // From here on, an interruption leaves pending.txt pointing at this backup.
        Write(Pending, Utf8.GetBytes(id));
        var written = new List<RfadGraphicsFile>();
        try {
            foreach (var f in changes) {
                if (idle != null) idle();
                if (!Equal(Read(f.Path), f.Before)) throw Invalid("файл изменился перед записью: " + f.Path);
                Write(f.Path, f.After);
                // The file is recorded as written before the read-back check, so a failed check
                // still rolls it back.
                written.Add(f);
                if (!Equal(Read(f.Path), f.After)) throw Invalid("не удалось проверить запись " + f.Path);
                if (afterWrite != null) afterWrite(written.Count);
            }
            if (idle != null) idle();
            Verify(plan, changes, true);
            // last.txt is written before pending.txt is cleared, so the backup stays named at
            // every moment.
            Write(Last, Utf8.GetBytes(id));
            Write(Pending, null);
        } catch (Exception error) {
            var kept = new List<string>();
            // Rolls back in reverse. A file still holding After gets Before back, a file already
            // at Before is left alone, and a file holding neither is kept and reported.
            foreach (var f in Enumerable.Reverse(written))
                try {
                    byte[] now = Read(f.Path);
                    if (Equal(now, f.After)) Write(f.Path, f.Before); else if (!Equal(now, f.Before)) kept.Add(f.Path);
                } catch (Exception) { kept.Add(f.Path); }
            // This throw comes before pending.txt is cleared, so the journal stays in place.
            if (kept.Count > 0) throw Invalid("откат сохранил более поздние изменения: " + string.Join(", ", kept) + ". " + error.Message);
            Write(Pending, null);
            throw;
        }
        return id;
    }

    public void RestoreAt(Action idle) { RfadProfile.WithIdleLock(Root, idle, () => { Restore(idle); return true; }); }

    /// <summary>
    /// Puts back the backup named by pending.txt (an interrupted commit, files may hold either side)
    /// or else by last.txt (files must still hold what the commit wrote). Everything is checked
    /// before the first write.
    /// </summary>
    void Restore(Action idle) {
        RfadEnbStyles.RequireSettled(Root, Pending);
        // pending.txt wins over last.txt.
        string pending = Note(Pending), id = pending ?? Note(Last);
        if (id == null) throw Invalid("нет сохранённых настроек, которые можно вернуть.");
        // The pattern keeps the id inside this profile's backups folder.
        if (!Regex.IsMatch(id, @"\A" + Regex.Escape(State) + @"backups/[0-9]{8}-[0-9]{6}-[0-9a-f]{12}/\z")) throw Invalid("неверная запись резервной копии.");
        RfadGraphicsBackup manifest;
        try { manifest = Json().Deserialize<RfadGraphicsBackup>(Text(Read(id + "manifest.json")) ?? ""); }
        catch (Exception e) when (e is ArgumentException || e is InvalidOperationException) { throw Invalid("повреждена резервная копия."); }
        // Requires 1 to 20000 rows with distinct permitted paths for this profile.
        if (manifest == null || manifest.Format != 1 || manifest.Profile != Profile || manifest.Files == null || manifest.Files.Count == 0 || manifest.Files.Count > 20000
            || manifest.Files.Any(r => r == null || r.Path == null || !Allowed(r.Path)) || manifest.Files.Select(r => r.Path).Distinct(Ignore).Count() != manifest.Files.Count)
            throw Invalid("повреждена резервная копия.");
        var originals = new List<byte[]>();
        for (int i = 0; i < manifest.Files.Count; i++) {
            var row = manifest.Files[i];
            byte[] original = row.Existed ? Read(id + i.ToString("D3") + ".bin") : null, now = Read(row.Path);
            // Each stored original must match its recorded length and hash.
            if (row.Existed && (original == null || original.Length != row.Bytes || Hash(original) != row.BeforeHash)) throw Invalid("повреждена резервная копия " + row.Path + ".");
            // An absent file hashes to "", which matches an AfterHash of "" for a file the commit
            // made absent.
            if (Hash(now) != row.AfterHash && (pending == null || Hash(now) != row.BeforeHash))
                throw Invalid("после сохранения изменён файл " + row.Path + ". Он оставлен как есть; сохрани настройки заново.");
            originals.Add(original);
        }
        if (idle != null) idle();
        // Naming the backup in pending.txt lets an interrupted restore resume from the same
        // backup.
        if (pending == null) Write(Pending, Utf8.GetBytes(id));
        for (int i = manifest.Files.Count - 1; i >= 0; i--) {
            if (idle != null) idle();
            string path = manifest.Files[i].Path;
            // Files already at their original are skipped, so resuming writes only what remains.
            if (Equal(Read(path), originals[i])) continue;
            Write(path, originals[i]);
            if (!Equal(Read(path), originals[i])) throw Invalid("не удалось вернуть " + path);
        }
        // last.txt is cleared only when it names this backup; one naming another backup stays.
        if (Note(Last) == id) Write(Last, null);
        Write(Pending, null);
    }

    public string Apply(RfadGraphicsOptions options) {
        // EnsureSeparate runs before planning. RfadLaunch.EnsureIdle is the idle check used
        // throughout the commit.
        CollectionLocations.EnsureSeparate("rfad", Root);
        return CommitAt(Plan(options), RfadLaunch.EnsureIdle);
    }

    public string ApplyQuick(string key, string value) {
        CollectionLocations.EnsureSeparate("rfad", Root);
        return CommitAt(PlanQuick(key, value), RfadLaunch.EnsureIdle);
    }

    public void RestoreLatest() {
        CollectionLocations.EnsureSeparate("rfad", Root);
        RestoreAt(RfadLaunch.EnsureIdle);
    }
}
