using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static Xunit.Assert;
using F = FileTransaction;
using I = SaveImport;

// Launcher page jobs through the calls the pages make, on self-made profiles.
public class LauncherLogicTests {
  const string V = "Velrelix 2.2 - Personal 18+", Pr = "MO2/profiles/" + V + "/";
  static readonly Action Idle = SettingsStore.EnsureIdle;
  static string A(string r, string p) => F.Within(r, p);
  static void P(string r, string p, string t) => F.Write(A(r, p), F.Bytes(t));
  static string T(string r, string p) => File.ReadAllText(A(r, p));
  /// <summary>
  /// Stub plugin: a "TES4" header followed by 20 zero bytes.
  /// </summary>
  static void H(string r, string f) => F.Write(A(r, "Data/" + f), F.Bytes("TES4").Concat(new byte[20]).ToArray());
  /// <summary>
  /// Builds a profile with local saves on, an empty overwrite folder and the five base plugins.
  /// </summary>
  static string Root(string mods, string plugins = "") {
    string r = Path.Combine(Path.GetTempPath(), "t9-" + Guid.NewGuid().ToString("N"));
    P(r, Pr + "modlist.txt", mods); P(r, Pr + "plugins.txt", plugins); P(r, Pr + "loadorder.txt", "");
    P(r, Pr + "settings.ini", "[General]\r\nLocalSaves=true\r\n"); Directory.CreateDirectory(A(r, "MO2/overwrite"));
    foreach (var f in "Skyrim.esm Update.esm Dawnguard.esm HearthFires.esm Dragonborn.esm".Split(' ')) H(r, f);
    return r;
  }

  [Fact]
  public void ControlsAndGameplayWriteOnlyTheirValues() {
    string r = Root("+Dodge For All\r\n+dMenuu\r\n+" + PlayerData.Mod, "*" + PlayerData.Plugin + "\r\n*QuickLootIE.esp"), dodge = "SKSE/Plugins/Input Manager/Inputs/Dodge.json";
    P(r, "MO2/mods/Dodge For All/" + dodge, "[{\"name\":\"Dodge\",\"pcMainKey\":56,\"x\":1}]");
    P(r, "MO2/mods/dMenuu/SKSE/Plugins/dmenu/dmenu.ini", "[UI]\r\nkey_toggle_dmenu=62\r\n");
    var c = new ControlSettings(r, V); var d = PlayerData.ForSettings(r, V);
    // Key code 256 is out of range and rejected at planning.
    Throws<InvalidDataException>(() => c.Plan(new Dictionary<string, int> { { "dmenu", 256 } }));
    var ch = c.Plan(new Dictionary<string, int> { { "dodge", 60 }, { "dmenu", 62 } });
    var p = d.Preferences(); p.values["ql-lines"] = 7; d.ValidatePreferences(p);
    // The preference change goes into the same commit as the control changes.
    ch.Add(new FileChange(d.Base + "preferences.json", d.PreferenceBytes(), F.Bytes(F.Json.Serialize(p))));
    F.Commit(r, ch, "controls", () => { Idle(); c.Validate(); });
    // Only pcMainKey changes, and the result goes to overwrite. The other fields keep their order
    // and values.
    Equal("[{\"name\":\"Dodge\",\"pcMainKey\":60,\"x\":1}]", T(r, "MO2/overwrite/" + dodge));
    Equal(2, Directory.GetFiles(A(r, "MO2/overwrite"), "*", SearchOption.AllDirectories).Length);
    Equal(7, PlayerData.ForSettings(r, V).Preferences().values["ql-lines"]);
    // After the commit, the plan's recorded state no longer matches, so Validate throws.
    Throws<IOException>(() => c.Validate());
    // 7 lines is accepted; 8 is refused.
    p.values["ql-lines"] = 8; Throws<InvalidDataException>(() => d.ValidatePreferences(p));
  }

  [Fact]
  public void NewProfileStagedSelectedRenamed() {
    var on = new[] { "Apothecary - An Alchemy Overhaul", "Thaumaturgy - An Enchanting Overhaul", "Smithing Perk Overhaul", CombatChoices.Mod };
    string r = Root(string.Join("\r\n", on.Select(m => "+" + m)) + "\r\n-Ordinator 9.35.0\r\n-Experience\r\n-Experience - MCM");
    foreach (var m in on) Directory.CreateDirectory(A(r, "MO2/mods/" + m));
    foreach (var f in new[] { "Apothecary.esp", "Thaumaturgy.esp", "Smithing Perks Overhaul SE.esp" }.Concat(CombatChoices.Plugins)) H(r, f);
    int n = 0;
    // Failing on the second guard call aborts creation and leaves only the original profile
    // folder.
    Throws<IOException>(() => Playthroughs.Create(r, V, false, false, () => { if (++n == 2) throw new IOException(); }, true, true));
    Single(Directory.GetDirectories(A(r, "MO2/profiles")));
    Throws<IOException>(() => Playthroughs.Create(r, "Nobody", false, false));
    string made = Playthroughs.Create(r, V, false, false, Idle, true, true);
    Equal(made, Playthroughs.Current(r));
    Contains("*CultCombat.esp", T(r, "MO2/profiles/" + made + "/plugins.txt"));
    byte[] mark = F.Read(A(r, "MO2/profiles/" + made + "/" + Playthroughs.Marker));
    // A 65-character label is refused.
    Throws<IOException>(() => Playthroughs.Rename(r, made, new string('x', 65), mark, null));
    // Surrounding spaces are trimmed from the label.
    Playthroughs.Rename(r, made, " Маг ", mark, Idle);
    Equal("Маг", Playthroughs.List(r).Single(p => p.Name == made).Label);
    // The marker bytes read before the rename are stale now, so a second rename with them is
    // refused.
    Throws<IOException>(() => Playthroughs.Rename(r, made, "Вор", mark, null));
  }

  [Fact]
  public void SnapshotRestoresSettingsAndKeepsSaves() {
    string r = Root("");
    P(r, Pr + "Skyrim.ini", "before"); P(r, Pr + "saves/Hero.ess", "save");
    string point = Maintenance.Create(r, V, "Ручная копия", Idle);
    Single(Maintenance.List(r, V));
    P(r, Pr + "Skyrim.ini", "after"); P(r, Pr + "saves/Hero.ess", "later");
    // Restore reverts the settings files but leaves the saves at their later content.
    Maintenance.Restore(r, V, point, false, Idle);
    Equal("before", T(r, Pr + "Skyrim.ini")); Equal("later", T(r, Pr + "saves/Hero.ess"));
    // A point made for one profile cannot be restored into another.
    Throws<IOException>(() => Maintenance.Restore(r, "IxleZo - other", point, false, null));
  }

  [Fact]
  public void SaveImportCopiesAndRecovers() {
    string r = Root(""), o = "MO2/profiles/Old/";
    P(r, o + "modlist.txt", ""); P(r, o + "saves/Hero.ess", "ess"); P(r, o + "saves/Hero.skse", "co");
    var scan = I.Scan(r);
    Equal(V, scan.TargetProfile);
    var res = I.Import(r, scan, scan.Sources.SelectMany(s => s.Saves), Idle);
    Equal(1, res.Copied); Equal("co", T(r, Pr + "saves/Hero.skse"));
    // A second import of the same save skips it instead of copying again.
    scan = I.Scan(r); Equal(1, I.Import(r, scan, scan.Sources[0].Saves, null).Skipped);
    // Setting the journal back to Prepared simulates an interrupted import. Recover then removes
    // the copied save.
    P(r, res.JournalPath, T(r, res.JournalPath).Replace("Committed", "Prepared"));
    True(I.HasPendingRecovery(r));
    I.Recover(r, Idle);
    False(I.HasPendingRecovery(r) || File.Exists(A(r, Pr + "saves/Hero.ess")));
    P(r, Pr + "settings.ini", "[General]\r\nLocalSaves=false\r\n");
    // With local saves off there is no target to import into, so Scan throws.
    Throws<IOException>(() => I.Scan(r));
  }
}
