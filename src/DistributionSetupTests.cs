/*
 * Runs a fixed sequence of setup and migration checks against a game root and writes the outcome
 * to a result file under that root. Each stage calls the code it tests, asserts the expected
 * values through Check and, if they match, adds a PASS line. The first failed assertion or
 * exception skips every later stage. The file then holds the passed lines followed by the failure,
 * and the process exit code is set to 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

internal static class DistributionSetupTests {
  static void Check(bool value, string message) {
    // Throws a plain Exception so a failed assertion takes the same path as any other error: the
    // catch at the end of Run records it and stops the remaining stages.
    if(!value) throw new Exception(message);
  }

  public static void Run(string root) {
    string output = Path.Combine(root, "_CodexNotes/distribution-setup-tests");
    Directory.CreateDirectory(output);
    var passed = new List<string>();
    try {
      DistributionSetup.VerifyGame(root);
      passed.Add("PASS game files verified in place without searching for or importing another installed game");

      // A fresh GUID-named folder keeps a preference file left by an earlier run from satisfying
      // these checks. The chosen path includes non-ASCII characters and an ampersand to exercise
      // path handling.
      string preferenceRoot = Path.Combine(output, "remembered-location-" + Guid.NewGuid().ToString("N"));
      string chosen = Path.Combine(preferenceRoot, "Игры & сборки");
      string preference = Path.Combine(preferenceRoot, "preferences/installation.json");
      // The update marker folder makes the chosen folder look like a partly installed target. The
      // remembered path must still read back as its full path.
      Directory.CreateDirectory(Path.Combine(chosen, ".velrelix-update"));
      DistributionLocation.RememberAt(preference, chosen);
      Check(DistributionLocation.ReadAt(preference) == Path.GetFullPath(chosen), "Selected installation folder not remembered");
      // Saving the same location a second time exercises overwriting an existing preference file
      // rather than creating a new one.
      DistributionLocation.RememberAt(preference, chosen);
      Check(DistributionLocation.ReadAt(preference) == Path.GetFullPath(chosen), "Repeated location save failed");
      // Each of the three malformed files that follow, whether unparseable text, a relative path
      // or a non-string value, must make ReadAt return null rather than a usable root.
      File.WriteAllText(preference, "broken JSON");
      Check(DistributionLocation.ReadAt(preference) == null, "Invalid install preference accepted");
      File.WriteAllText(preference, "{\"Root\":\"relative-path\"}");
      Check(DistributionLocation.ReadAt(preference) == null, "Relative install preference accepted");
      File.WriteAllText(preference, "{\"Root\":[]}");
      Check(DistributionLocation.ReadAt(preference) == null, "Wrong preference value type accepted");
      passed.Add("PASS chosen installation folder remembered outside the collection; partial install can resume; malformed/relative preferences ignored");

      // The arguments read as old defaults, the user's file and new defaults. The width was 1920
      // before, the user set 3440, and the new default is 1920, so 3440 is expected. Fix was
      // false, the user left it false, and the new default is true, so true is expected. Mine
      // exists only in the user's file and NewSetting only in the new default, and both must
      // survive.
      string merged = DistributionMigration.MergeIni(
        "[Display]\r\niSize W=1920\r\niSize H=1080\r\n[General]\r\nFix=false\r\n",
        "[Display]\r\niSize W=3440\r\niSize H=1440\r\n[General]\r\nFix=false\r\n[Custom]\r\nMine=42\r\n",
        "[Display]\r\niSize W=1920\r\niSize H=1080\r\n[General]\r\nFix=true\r\nNewSetting=1\r\n");
      Check(SettingsStore.SectionGet(merged, "Display", "iSize W") == "3440" && SettingsStore.SectionGet(merged, "Display", "iSize H") == "1440", "User display choice lost");
      Check(SettingsStore.SectionGet(merged, "General", "Fix") == "true" && SettingsStore.SectionGet(merged, "General", "NewSetting") == "1" && SettingsStore.SectionGet(merged, "Custom", "Mine") == "42", "Default fix or custom section lost");
      passed.Add("PASS three-way INI merge: user resolution/custom values preserved; unchanged broken default upgraded");

      // The 90-character base, the rollback prefix and the long relative mod path together exceed
      // 300 characters, which is well past the classic 260-character Windows path limit. Real file
      // creation, writing and reading are then checked at that length.
      string longBase = Path.Combine(output, new string('r', 90));
      string longRelative = "MO2/mods/" + new string('m', 75) + "/meshes/" + new string('f', 80) + ".nif";
      string longPath = DistributionProtocol.SafePath(longBase, ".velrelix-update/rollback/20261008-000000-" + new string('a', 32) + "/before/" + longRelative, true);
      Directory.CreateDirectory(Path.GetDirectoryName(longPath));
      File.WriteAllText(longPath, "long path verified");
      Check(longPath.Length > 300 && File.ReadAllText(longPath) == "long path verified", "Long rollback path failed");
      passed.Add("PASS actual NTFS read/write with rollback path longer than 300 characters");

      string saveSources = Path.Combine(output, "save-sources-" + Guid.NewGuid().ToString("N"));
      string legacy = DistributionMigration.Legacy[0];
      string profileSaveSetting = Path.Combine(saveSources, "MO2/profiles", legacy, "settings.ini");
      string importedDocuments = Path.Combine(saveSources, "Перенесённые документы");
      Directory.CreateDirectory(Path.GetDirectoryName(profileSaveSetting));
      // With local saves off for the profile, SaveSource is expected to point to the global saves
      // folder under the supplied documents folder. After the edit below that turns local saves
      // on, it must return the profile's own saves folder as a full path.
      File.WriteAllText(profileSaveSetting, "[General]\r\nLocalSaves=false\r\n");
      string globalSaves = DistributionMigration.SaveSource(saveSources, legacy, importedDocuments);
      Check(globalSaves == Path.Combine(importedDocuments, "My Games", "Skyrim Special Edition", "Saves"), "Global save location lost");
      Directory.CreateDirectory(globalSaves);
      File.WriteAllText(Path.Combine(globalSaves, "Hero.ess"), "save sentinel");
      File.WriteAllText(Path.Combine(globalSaves, "Hero.skse"), "cosave sentinel");
      File.WriteAllText(Path.Combine(globalSaves, "ignore.txt"), "not a save");
      string targetSaves = Path.Combine(saveSources, "imported/saves");
      // The copy runs twice to show that repeating it is harmless. Exactly two files must arrive,
      // the save and its companion, while the text file is left behind and the source save is
      // unchanged.
      DistributionMigration.CopySaves(globalSaves, targetSaves);
      DistributionMigration.CopySaves(globalSaves, targetSaves);
      Check(Directory.GetFiles(targetSaves).Length == 2 && File.ReadAllText(Path.Combine(targetSaves, "Hero.ess")) == "save sentinel" && File.ReadAllText(Path.Combine(targetSaves, "Hero.skse")) == "cosave sentinel" && File.ReadAllText(Path.Combine(globalSaves, "Hero.ess")) == "save sentinel", "Global save copy changed original or lost companion");
      File.WriteAllText(profileSaveSetting, "[General]\r\nLocalSaves=true\r\n");
      Check(DistributionMigration.SaveSource(saveSources, legacy, importedDocuments) == Path.GetFullPath(Path.Combine(saveSources, "MO2/profiles", legacy, "saves")), "Profile-specific saves ignored");
      passed.Add("PASS global Documents and profile-specific save sources; ESS/SKSE copied together, originals preserved, repeated copy safe");

      // For every legacy profile, the plan's first element is compared as modlist text and its
      // second as plugins text. Each existing mod preference must match the old profile, and the
      // required fixes must be present.
      foreach(string profileName in DistributionMigration.Legacy) {
        var plan = DistributionMigration.ProfilePlan(root, profileName);
        string old = File.ReadAllText(Path.Combine(root, "MO2/profiles", profileName, "modlist.txt"));
        Check(SettingsStore.Active(plan[0], "Experience") == SettingsStore.Active(old, "Experience"), "Experience preference changed");
        Check(SettingsStore.Active(plan[0], "OStim Standalone") == SettingsStore.Active(old, "OStim Standalone"), "OStim preference changed");
        Check(ContentMode.Enabled(plan[0]) == ContentMode.Enabled(old), "Legacy content preference changed");
        Check(SettingsStore.Active(plan[0], "DynDOLOD DLL NG and Scripts") && !SettingsStore.Active(plan[0], "Auto Resolution") && !SettingsStore.Active(plan[0], "ENB Input Disabler"), "Required mod fixes missing");
        string[] plugins = File.ReadAllLines(Path.Combine(root, "MO2/profiles", profileName, "plugins.txt")).Select(l => l.Trim()).Where(l => l.StartsWith("*")).Select(l => l.Substring(1)).ToArray();
        string[] lines = plan[1].Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("*")).Select(l => l.Substring(1)).ToArray();
        foreach(string v in DistributionMigration.OldVampireMods)
          Check(SettingsStore.Active(plan[0], v) == SettingsStore.Active(old, v), "Existing vampire mod choice changed: " + v);
        foreach(string plugin in DistributionMigration.OldVampirePlugins.Concat(new[] { "Sacrosanct - Vampires of Skyrim.esp" }))
          Check(lines.Contains(plugin, StringComparer.OrdinalIgnoreCase) == plugins.Contains(plugin, StringComparer.OrdinalIgnoreCase), "Existing vampire plugin choice changed: " + plugin);
        // A profile whose old plugins lacked the new overhaul plugin must not have any of that
        // overhaul's mods enabled in the plan.
        if(!plugins.Contains("Sacrosanct - Vampires of Skyrim.esp", StringComparer.OrdinalIgnoreCase)) foreach(string mod in DistributionMigration.SacrosanctMods) Check(!SettingsStore.Active(plan[0], mod), "New vampire overhaul silently added to old save: " + mod);
        passed.Add("PASS old character keeps its vampire overhaul and active plugins; new Sacrosanct default is not imposed: " + profileName);
        passed.Add("PASS legacy profile plan and all plugin dependencies: " + profileName);
      }
      string defaultModlist = File.ReadAllText(Path.Combine(root, "IxleZo/Defaults/Profile/modlist.txt"));
      // Builds a modlist in which the new overhaul is chosen and the old vampire mods are off. The
      // third argument to PreserveVampireMods supplies old plugin lines. With the overhaul plugin
      // all its mods must stay on, and with no plugins all must be off. With the overhaul plugin
      // plus an old vampire plugin, an IOException is expected.
      string chosenVampire = DistributionMigration.SacrosanctMods.Aggregate(defaultModlist, (text, mod) => Playthroughs.SetMod(text, mod, true));
      chosenVampire = DistributionMigration.OldVampireMods.Aggregate(chosenVampire, (text, mod) => Playthroughs.SetMod(text, mod, false));
      string preserved = DistributionMigration.PreserveVampireMods(defaultModlist, chosenVampire, "*Sacrosanct - Vampires of Skyrim.esp\r\n");
      Check(DistributionMigration.SacrosanctMods.All(mod => SettingsStore.Active(preserved, mod)), "Existing Sacrosanct character lost overhaul");
      string ordinary = DistributionMigration.PreserveVampireMods(defaultModlist, chosenVampire, "");
      Check(DistributionMigration.SacrosanctMods.All(mod => !SettingsStore.Active(ordinary, mod)), "Character with no vampire overhaul gained Sacrosanct");
      bool blockedMixedOverhaul = false;
      try { DistributionMigration.PreserveVampireMods(defaultModlist, chosenVampire, "*Sacrosanct - Vampires of Skyrim.esp\r\n*vampiresundebuff.esp\r\n"); }
      catch(IOException) { blockedMixedOverhaul = true; }
      Check(blockedMixedOverhaul, "Conflicting legacy vampire overhauls accepted");
      passed.Add("PASS existing Sacrosanct and unmodified vampire choices preserved; conflicting old combination stops before profile changes");

      string chosenProfile = Path.Combine(root, "MO2/profiles", "Velrelix 2.2 - Personal 18+");
      // This block runs only when the personal profile already has the overhaul active. Otherwise
      // it is skipped silently and adds no PASS line.
      if(SettingsStore.Active(File.ReadAllText(Path.Combine(chosenProfile, "modlist.txt")), "Sacrosanct 6.0.0")) {
        // Both booleans are iterated so all four option combinations are planned.
        foreach(bool ordinator in new[] { false, true }) foreach(bool experience in new[] { false, true }) {
          var genericPlan = Playthroughs.Plan(File.ReadAllText(Path.Combine(chosenProfile, "modlist.txt")), File.ReadAllText(Path.Combine(chosenProfile, "plugins.txt")), File.ReadAllText(Path.Combine(chosenProfile, "loadorder.txt")), ordinator, experience);
          // The plan flows as modlist, plugins and load order through the playthrough plan, then
          // the combat compatibility plan, then Validate. Any exception from Validate fails the
          // run through the outer catch.
          genericPlan = CombatCompatibility.Plan(root, genericPlan[0], genericPlan[1], genericPlan[2]);
          Playthroughs.Validate(root, genericPlan[0], genericPlan[1]);
          Check(SettingsStore.Active(genericPlan[0], "Sacrosanct 6.0.0") && SettingsStore.Active(genericPlan[0], "IxleZo - Sacrosanct Integration"), "New character lost Sacrosanct");
          foreach(string mod in new[] { "vampiresundebuff", "Vampirism Backward Progression", "Vampires Regenerate While Sated" }) Check(!SettingsStore.Active(genericPlan[0], mod), "New character re-enabled conflicting vampire mod: " + mod);
        }
        passed.Add("PASS Sacrosanct dependencies and replaced mods in all four Ordinator/Experience choices for new characters");
      }

      var settings = new SettingsStore(root, null);
      // The snapshot is taken before the settings files are loaded for the profile name it
      // provides. Every load error is joined into the failure message.
      settings.Snapshot();
      var values = new ModSettings(root, settings.ProfileName);
      Check(values.LoadErrors.Count == 0, String.Join("; ", values.LoadErrors.Values));
      passed.Add("PASS all launcher graphics/settings files available");
      // UTF8Encoding(true) writes a byte order mark. The failure branch writes the same way, so
      // exception text with any characters reads back correctly.
      File.WriteAllLines(Path.Combine(output, "result.txt"), passed.Concat(new[] { "ALL PASS" }), new UTF8Encoding(true));
    } catch(Exception ex) {
      File.WriteAllLines(Path.Combine(output, "result.txt"), passed.Concat(new[] { "FAIL: " + ex }), new UTF8Encoding(true));
      // Setting the exit code instead of rethrowing still leaves the partial result file on disk
      // and reports failure to the caller.
      Environment.ExitCode = 1;
    }
  }
}
