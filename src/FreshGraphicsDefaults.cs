/*
 * Provides the fixed defaults for a fresh graphics plan and captures a source character's graphics
 * files so they can be carried to a new profile. CharacterGraphics reads the listed profile files
 * once in its constructor and keeps their bytes. Verify checks those bytes against disk. Mods
 * merges the source's mod toggles into a new mod list. Overlay calls Verify first, then copies
 * quality and display INI values and the LOD file into a staged profile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
static class FreshGraphicsDefaults {
  internal const string Resolution = "1920x1080";
  internal const string Limit = "120";
  internal const int Preset = 0;
  internal const int Texture = 0;
  internal static string[] Plan(SettingsStore source) {
    // The plan is built from the constants above, and its first entry is then passed through
    // FullGrass.Select with false before it is returned.
    string[] plan = source.PlanAdvanced(Resolution, Limit, Preset, true, Texture, -1, -1, null);
    plan[0] = FullGrass.Select(plan[0], false);
    return plan;
  }
  internal static CharacterGraphics CaptureCharacter(string root, string profile) { return new CharacterGraphics(root, profile); }
}
sealed class CharacterGraphics {
  /// <summary>
  /// File names are dictionary keys compared case-insensitively; a file that could not be read is
  /// stored as null and treated as absent later on.
  /// </summary>
  static readonly string[] Files = new[] { "modlist.txt", "SkyrimPrefs.ini", "Skyrim.ini", "SkyrimCustom.ini", "IxleZo-lod.json" };
  readonly string root, prefix;
  readonly Dictionary<string, byte[]> source = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
  internal CharacterGraphics(string root, string profile) {
    this.root = root; prefix = "MO2/profiles/" + profile + "/";
    foreach (string file in Files) source[file] = FileTransaction.Read(Maintenance.SafePath(root, prefix + file));
    // A missing mod list stops the capture; a LOD file is optional but must validate when present.
    if (source["modlist.txt"] == null) throw new IOException("Не найден список модов исходного героя.");
    byte[] lod = source["IxleZo-lod.json"]; if (lod != null) LodSettings.Validate(FileTransaction.Json.Deserialize<LodPreferences>(FileTransaction.Decode(lod)));
  }
  internal void Verify() {
    foreach (var pair in source) if (!FileTransaction.Equal(pair.Value, FileTransaction.Read(Maintenance.SafePath(root, prefix + pair.Key)))) throw new IOException("Графика исходного героя изменилась. Повтори создание героя.");
  }
  internal string Mods(string next) {
    string previous = FileTransaction.Decode(source["modlist.txt"]);
    // Only trimmed lines of at least two characters that start with + or - count as entries; blank
    // and comment lines are dropped.
    string[] entries = previous.Replace("\r\n", "\n").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 1 && (l[0] == '+' || l[0] == '-')).ToArray();
    foreach (string mod in GraphicsProfileSync.Mods) {
      // The name after the sign is matched case-insensitively; two rows for one mod throw, one row
      // copies its on or off state, and no row leaves next unchanged.
      var rows = entries.Where(l => l.Substring(1).Equals(mod, StringComparison.OrdinalIgnoreCase)).ToArray();
      if (rows.Length > 1) throw new IOException("В исходном профиле повторяется настройка графики: " + mod);
      if (rows.Length == 1) next = SettingsStore.Mod(next, mod, rows[0][0] == '+');
    }
    // Each group is exclusive: only when exactly one member is active in the source is it switched
    // on and the rest off; zero or several active leaves next as is.
    foreach (string[] group in new[] { SettingsStore.TextureMods, new[] { "NordenUI 16x9", "NordenUI 21x9" } }) {
      string[] selected = group.Where(n => SettingsStore.Active(previous, n)).ToArray();
      if (selected.Length == 1) foreach (string mod in group) next = SettingsStore.Mod(next, mod, mod == selected[0]);
    }
    return FullGrass.RestoreSelection(next, previous);
  }
  /// <summary>
  /// Returns the trimmed text after the first = for a key in the given section, or null if absent;
  /// keys before any header belong to section "". For example, "[Display]" then "iSize W = 1920"
  /// gives "1920" for Display and iSize W.
  /// </summary>
  static string Value(string text, string section, string key) {
    string current = "", found = null; bool seen = false;
    foreach (string raw in text.TrimStart('\uFEFF').Replace("\r\n", "\n").Split('\n')) {
      string line = raw.Trim();
      if (line.StartsWith(";") || line.StartsWith("#")) continue;
      if (line.StartsWith("[") && line.EndsWith("]")) current = line.Substring(1, line.Length - 2);
      else {
        int i = line.IndexOf('=');
        if (i > 0 && current.Equals(section, StringComparison.OrdinalIgnoreCase) && line.Substring(0, i).Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) {
          // A key that appears twice in one section is rejected rather than picking either value.
          if (seen) throw new IOException("В исходном профиле повторяется настройка графики: " + section + " / " + key);
          seen = true; found = line.Substring(i + 1).Trim();
        }
      }
    }
    return found;
  }
  internal void Overlay(string stage) {
    // Verify runs first, so the overlay stops if the source files changed after capture.
    Verify();
    // The number paired with each INI file matches the File field of SettingsStore.Quality
    // entries.
    var bindings = new[] { Tuple.Create("SkyrimPrefs.ini", 2), Tuple.Create("Skyrim.ini", 5), Tuple.Create("SkyrimCustom.ini", 6) };
    foreach (var pair in bindings) {
      byte[] bytes = source[pair.Item1]; string path = Path.Combine(stage, pair.Item1);
      // Nothing is copied unless the source had the file and the stage already has it.
      if (bytes == null || !File.Exists(path)) continue;
      string text = FileTransaction.Decode(bytes), next = File.ReadAllText(path);
      var keys = SettingsStore.Quality.Where(q => q.File == pair.Item2).Select(q => Tuple.Create(q.Section, q.Key)).ToList();
      // The prefs file also carries resolution and window mode, which Quality does not list there.
      if (pair.Item2 == 2) foreach (string key in new[] { "iSize W", "iSize H", "bFull Screen", "bBorderless" }) keys.Add(Tuple.Create("Display", key));
      foreach (var key in keys.Distinct()) {
        // Only keys found in the source are written; other keys keep the staged value.
        string value = Value(text, key.Item1, key.Item2); if (value != null) next = ModSettings.IniSet(next, key.Item1 + "/" + key.Item2, value);
      }
      FileTransaction.Write(path, FileTransaction.Bytes(next));
    }
    byte[] lod = source["IxleZo-lod.json"]; if (lod != null) FileTransaction.Write(Path.Combine(stage, "IxleZo-lod.json"), lod);
  }
}
