/*
 * Keeps a per-graphics-preset choice for three terrain distance keys and turns it into settings
 * values. LodPreferences has four slots, one per preset. A choice of -1 follows that preset's own
 * values, 0 to 3 borrow another preset's values, and -2 uses the three strings stored in Custom.
 * Read loads and validates the profile's JSON file, ForCurrent reconciles it with what the
 * settings file holds now, and Apply writes the effective values. Remember turns the preferences
 * into a FileChange for the JSON file.
 */
using System;
using System.IO;
using System.Linq;

internal sealed class LodPreferences {
    /// <summary>
    /// Validate rejects any Format other than 1.
    /// </summary>
    public int Format = 1;
    public int[] Choices = new int[] { -1, -1, -1, -1 };
    public string[][] Custom = new string[4][];
    public bool[] Grass = new bool[4];
    /// <summary>
    /// Gives the copy its own arrays, so editing it leaves the original untouched; Format keeps its
    /// default.
    /// </summary>
    public LodPreferences Copy() {
        return new LodPreferences { Choices = Choices.ToArray(), Custom = Custom.Select(v => v == null ? null : v.ToArray()).ToArray(), Grass = Grass.ToArray() };
    }
}
internal static class LodSettings {
    public static readonly string[] Keys = new[] { "fBlockLevel0Distance", "fBlockLevel1Distance", "fTreeLoadDistance" };
    /// <summary>
    /// Index maps a choice onto these labels: -1 to 0, 0 through 3 to 1 through 4, and -2 to 5.
    /// </summary>
    public static readonly string[] Names = new[] { "Базовая дальность", "Экономная", "Сбалансированная", "Дальняя",
        "Максимальная", "Свои значения · сохранить" };
    public static readonly string[] Hints = new[] {
        "Детальные дальние объекты уступают упрощённым ближе к герою. Меньше нагрузка на открытой местности.",
        "Умеренная дальность деталей и деревьев. Баланс вида и нагрузки.",
        "Детальные объекты и деревья видны дальше. Нагрузка на открытой местности выше.",
        "Наибольшая дальность деталей из готовых вариантов. Самый требовательный режим." };
    public static string PathFor(string profile) { return "MO2/profiles/" + profile + "/IxleZo-lod.json"; }
    /// <summary>
    /// File index 2 is the one read for TerrainManager values elsewhere, as in s.Read(2).
    /// </summary>
    public static bool IsDistance(Setting s) { return s.File == 2 && s.Section == "TerrainManager" && Keys.Contains(s.Key); }
    public static string[] Values(int tier) {
        if (tier < 0 || tier > 3) throw new InvalidDataException("Выбери дальность DynDOLOD.");
        // Each key takes the tier's entry from its single matching Quality setting; Single throws
        // if a key has no match or several.
        return Keys.Select(key => SettingsStore.Quality.Single(s => IsDistance(s) && s.Key == key).Values[tier]).ToArray();
    }
    public static string[] Current(string prefs) { return Keys.Select(k => SettingsStore.SectionGet(prefs, "TerrainManager", k)).ToArray(); }
    static bool Same(string[] a, string[] b) {
        // Element-wise comparison with SettingsStore.SameValue; a null array or a length mismatch
        // gives false.
        return a != null && b != null && a.Length == b.Length && a.Zip(b, SettingsStore.SameValue).All(v => v);
    }
    public static void Validate(LodPreferences p) {
        if (p == null || p.Format != 1 || p.Choices == null || p.Choices.Length != 4 || p.Custom == null ||
            p.Custom.Length != 4 || p.Grass == null || p.Grass.Length != 4) throw new InvalidDataException("Повреждены сохранённые настройки DynDOLOD.");
        for (int i = 0; i < 4; i++) {
            if (p.Choices[i] < -2 || p.Choices[i] > 3) throw new InvalidDataException("Неизвестная дальность DynDOLOD.");
            string[] v = p.Custom[i];
            // A -2 choice must have custom values, and custom values present under any choice must
            // be exactly three valid numbers.
            if ((v == null && p.Choices[i] == -2) || (v != null && (v.Length != 3 || v.Any(s => !ValidNumber(s))))) throw new InvalidDataException("Некорректные свои значения дальности DynDOLOD.");
        }
    }
    static bool ValidNumber(string s) {
        double v;
        // Accepts invariant-culture numbers from 0 to 10,000,000, rejecting NaN and infinity;
        // "1e5" passes, while "1,5" fails because thousands separators aren't allowed.
        return double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v)
            && !double.IsNaN(v) && !double.IsInfinity(v) && v >= 0 && v <= 10000000;
    }
    public static LodPreferences Read(SettingsStore s) {
        string path = Maintenance.SafePath(s.Root, PathFor(s.ProfileName));
        // A missing file gives defaults: every choice -1, no custom values, grass off.
        if (!File.Exists(path)) return new LodPreferences();
        // Size is capped before deserializing, and the result is validated before use.
        if (new FileInfo(path).Length > 16384) throw new InvalidDataException("Слишком большой файл настроек DynDOLOD.");
        var preferences = FileTransaction.Json.Deserialize<LodPreferences>(File.ReadAllText(path)); Validate(preferences);
        return preferences;
    }
    public static string[] Effective(LodPreferences p, int quality) {
        Validate(p);
        if (quality < 0 || quality > 3) throw new InvalidDataException("Выбери пресет графики.");
        int choice = p.Choices[quality];
        if (choice == -2) return p.Custom[quality]; // validated above for persisted files
        // A negative choice falls back to the preset itself: quality 2 with choice -1 gives
        // Values(2), while choice 0 gives Values(0).
        return Values(choice < 0 ? quality : choice);
    }
    public static LodPreferences ForCurrent(SettingsStore s, int quality) {
        LodPreferences p = Read(s);
        // Negative quality means no preset is selected; the legacy detector guesses one, and if it
        // can't, the stored preferences come back unchanged.
        if (quality < 0) {
            int detected = LegacyGraphics.Detect(s);
            if (detected < 0) return p;
            p.Grass[detected] = FullGrass.Enabled(s.Read(0));
            string[] ls = Current(s.Read(2));
            // One historical preset already matching the former combined truth is just a recommendation.
            if (p.Choices[detected] == -1 && Same(ls, LegacyGraphics.Values(detected))) return p;
            // Otherwise the settings file's current distances are pinned as custom values for the
            // detected preset.
            p.Choices[detected] = -2; p.Custom[detected] = ls; Validate(p); return p;
        }
        p.Grass[quality] = FullGrass.Enabled(s.Read(0));
        string[] current = Current(s.Read(2));
        // If the file already holds the effective values, only the grass flag is updated.
        if (Same(current, Effective(p, quality))) return p;
        // Example for quality 2: values equal to Values(0) give choice 0, values equal to
        // Values(2) reset the choice to -1, and no match stores them as custom with -2.
        int match = Array.FindIndex(Enumerable.Range(0, 4).Select(Values).ToArray(), v => Same(v, current));
        p.Choices[quality] = match < 0 ? -2 : match == quality ? -1 : match;
        p.Custom[quality] = match < 0 ? current : null;
        Validate(p); return p;
    }
    public static string Apply(string prefs, LodPreferences p, int quality) {
        string[] values = Effective(p, quality);
        // Only the three distance keys are rewritten; the rest of the text is whatever SectionSet
        // leaves.
        for (int i = 0; i < Keys.Length; i++) prefs = SettingsStore.SectionSet(prefs, "TerrainManager", Keys[i], values[i]);
        return prefs;
    }
    public static FileChange Remember(SettingsStore s, LodPreferences p) {
        Validate(p); string rel = PathFor(s.ProfileName);
        byte[] before = FileTransaction.Read(Maintenance.SafePath(s.Root, rel));
        // With no existing file and all-default preferences, after stays null so that no file gets
        // created.
        byte[] after = before == null && p.Choices.All(c => c == -1) && p.Grass.All(v => !v) ?
            null : FileTransaction.Bytes(FileTransaction.Json.Serialize(p));
        return new FileChange(rel, before, after);
    }
    /// <summary>
    /// Compares by serialized JSON, so every serialized field counts.
    /// </summary>
    public static bool Equal(LodPreferences a, LodPreferences b) { return FileTransaction.Json.Serialize(a) == FileTransaction.Json.Serialize(b); }
    public static int Index(int choice) { return choice == -2 ? 5 : choice + 1; }
}
