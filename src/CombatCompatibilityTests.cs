/*
 * Self-test that builds a fresh mod-manager tree of minimal binary plugin files under the notes
 * folder and drives CombatCompatibility through it. It covers every on/off combination of the two
 * parents, idempotence, switching a parent off, writing through Synchronize with a backup, and
 * creating a new playthrough from a source profile. It also covers load order and the shadowed and
 * missing patch errors. A last pass plans against the real installation's current profile. Any
 * failure ends in a FAIL report and exit code 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

internal static class CombatCompatibilityTests
{
    /// <summary>
    /// Failures surface as plain exceptions, which the catch in Run turns into the report.
    /// </summary>
    private static void Check(bool ok, string why) { if (!ok) throw new Exception(why); }
    private static string At(string root, string rel) { return FileTransaction.Within(root, rel); }
    private static void Put(string root, string rel, string text) { string p = At(root, rel); Directory.CreateDirectory(Path.GetDirectoryName(p)); File.WriteAllText(p, text); }
    /// <summary>
    /// Writes a minimal plugin: a header tag, the body length, a flag word that is nonzero only for
    /// the patch file, twelve zero bytes, and then one MAST subrecord per master. Creating the
    /// parent folders means a mod folder exists as soon as a plugin is added to it.
    /// </summary>
    private static void Plugin(string root, string rel, params string[] masters)
    {
        string path = At(root, rel); Directory.CreateDirectory(Path.GetDirectoryName(path));
        using (var body = new MemoryStream())
        {
            // The body is built in memory first so its length can go into the header. leaveOpen
            // keeps the stream readable after this writer is disposed.
            using (var w = new BinaryWriter(body, Encoding.UTF8, true))
                foreach (string master in masters) { byte[] name = Encoding.UTF8.GetBytes(master + "\0"); w.Write(Encoding.ASCII.GetBytes("MAST")); w.Write((ushort)name.Length); w.Write(name); }
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write(Encoding.ASCII.GetBytes("TES4")); w.Write((int)body.Length); w.Write(rel.EndsWith("IxleZo - Ordinator Cult Combat.esp") ? 0x200 : 0); w.Write(new byte[12]); w.Write(body.ToArray());
            }
        }
    }
    /// <summary>
    /// Unlike CombatCompatibility's check, this one is case-sensitive. It splits on LF only and
    /// relies on Trim to remove the CR.
    /// </summary>
    private static bool Active(string text, string name) { return text.Split('\n').Any(l => l.Trim() == "*" + name); }
    public static void Run(string root)
    {
        string report = At(root, "_CodexNotes/combat-compatibility-tests.txt");
        try
        {
            // A new GUID folder keeps each run's fixture apart from earlier runs.
            string fixture = At(root, "_CodexNotes/combat-compatibility-test-fixtures/" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(At(fixture, "MO2/overwrite"));
            foreach (string master in new[] { "Skyrim.esm", "Update.esm", "Dawnguard.esm", "HearthFires.esm", "Dragonborn.esm" }) Plugin(fixture, "Data/" + master);
            const string patch = "MO2/mods/IxleZo - Ordinator Cult Combat Compatibility/IxleZo - Ordinator Cult Combat.esp";
            Plugin(fixture, "MO2/mods/Ord/Ordinator - Perks of Skyrim.esp", "Skyrim.esm");
            Plugin(fixture, "MO2/mods/Cult/CultCombat.esp", "Skyrim.esm");
            Plugin(fixture, patch, "Ordinator - Perks of Skyrim.esp", "CultCombat.esp");

            // 2×2 provider matrix, disable-orphan, idempotence, file write/read.
            for (int a = 0; a < 2; a++) for (int b = 0; b < 2; b++)
            {
                // a and b switch each parent on or off consistently in both modlist and plugins.
                // The folders Ord and Cult exist because Plugin created them.
                string modlist = "# profile\r\n" + (a == 1 ? "+" : "-") + "Ord\r\n" + (b == 1 ? "+" : "-") + "Cult\r\n";
                string plugins = "# plugins\r\n" + (a == 1 ? "*" : "") + "Ordinator - Perks of Skyrim.esp\r\n" + (b == 1 ? "*" : "") + "CultCombat.esp\r\n";
                string order = "Ordinator - Perks of Skyrim.esp\r\nCultCombat.esp\r\n";
                string[] result = CombatCompatibility.Plan(fixture, modlist, plugins, order);
                bool expected = a == 1 && b == 1;
                Check(Active(result[1], CombatCompatibility.Patch) == expected, "Conditional activation failed");
                Check(SettingsStore.Active(result[0], CombatCompatibility.Mod) == expected, "Mod and ESP disagree");
                Check(Active(result[1], CombatCompatibility.Ordinator) == (a == 1) && Active(result[1], CombatCompatibility.Cult) == (b == 1), "Parent choice changed");
                Playthroughs.Validate(fixture, result[0], result[1]);
                // Feeding the output back in must reproduce identical text for all three files.
                Check(result.SequenceEqual(CombatCompatibility.Plan(fixture, result[0], result[1], result[2])), "Plan is not idempotent");
                // With Cult no longer starred, Enabled fails for it, so providers is false and the
                // patch must come back unstarred.
                string[] disabled = CombatCompatibility.Plan(fixture, result[0], Playthroughs.Plugin(result[1], CombatCompatibility.Cult, false, false), result[2]);
                Check(!Active(disabled[1], CombatCompatibility.Patch), "Orphan patch after disabling parent");
                // Each iteration rewrites the profile with the original inputs, so Synchronize
                // always starts from unplanned text.
                string profile = "MO2/profiles/P/"; Put(fixture, profile + "modlist.txt", modlist); Put(fixture, profile + "plugins.txt", plugins); Put(fixture, profile + "loadorder.txt", order);
                Put(fixture, profile + "saves/hero.ess", "unchanged save");
                string backup = CombatCompatibility.Synchronize(fixture, "P", null);
                // Even with both parents off, the patch file exists, so Plan inserts a '-' mod
                // entry and moves the plugin line. Every iteration therefore changes the profile
                // and must leave a backup.
                Check(backup.Length > 0, "No rollback copy");
                Check(File.ReadAllText(At(fixture, backup + "/" + profile + "modlist.txt")) == modlist, "Bad backup");
                // The second run reads already-planned files, finds identical text and must report
                // no change.
                Check(CombatCompatibility.Synchronize(fixture, "P", null) == "", "Repeated launch rewrites settings");
                Check(File.ReadAllText(At(fixture, profile + "saves/hero.ess")) == "unchanged save", "Save changed");
            }

            // Exact installed masters, source-profile copy, and real installation.
            foreach (string[] w in new[] { new[] { "Ordinator 9.35.0", "Ordinator - Perks of Skyrim.esp" }, new[] { "Apothecary - An Alchemy Overhaul", "Apothecary.esp" }, new[] { "Thaumaturgy - An Enchanting Overhaul", "Thaumaturgy.esp" }, new[] { "Smithing Perk Overhaul", "Smithing Perks Overhaul SE.esp" }, new[] { "Experience - MCM", "Experience.esl" } })
                Plugin(fixture, "MO2/mods/" + w[0] + "/" + w[1], "Skyrim.esm");
            Directory.CreateDirectory(At(fixture, "MO2/mods/Experience"));
            const string src = "MO2/profiles/Velrelix 2.2 - Personal 18+/";
            // Entries 1 to 3 of the table are '+'. Entries 0 and 4 (Ordinator and the MCM entry)
            // are '-', as is Experience. The source plugins list has no Ordinator line.
            Put(fixture, src + "modlist.txt", "+Cult\r\n-Experience\r\n" + String.Join("\r\n", new[] { new[] { "Ordinator 9.35.0", "Ordinator - Perks of Skyrim.esp" }, new[] { "Apothecary - An Alchemy Overhaul", "Apothecary.esp" }, new[] { "Thaumaturgy - An Enchanting Overhaul", "Thaumaturgy.esp" }, new[] { "Smithing Perk Overhaul", "Smithing Perks Overhaul SE.esp" }, new[] { "Experience - MCM", "Experience.esl" } }.Select((r, i) => ((i > 0 && i < 4 ? "+" : "-") + r[0])).ToArray()) + "\r\n");
            string postLauncher = "*CultCombat.esp\r\n*Apothecary.esp\r\n*Thaumaturgy.esp\r\n*Smithing Perks Overhaul SE.esp\r\n";
            Put(fixture, src + "plugins.txt", postLauncher); Put(fixture, src + "loadorder.txt", postLauncher.Replace("*", ""));
            Put(fixture, src + "saves/original.ess", "original save"); ContentModeTests.Fixture(fixture);
            // The created profile must get the patch active even though the source had Ordinator
            // off.
            string created = Playthroughs.Create(fixture, "Velrelix 2.2 - Personal 18+", true, false);
            string createdPlugins = File.ReadAllText(At(fixture, "MO2/profiles/" + created + "/plugins.txt"));
            Check(Active(createdPlugins, CombatCompatibility.Patch), "New Ordinator playthrough missed patch");
            Check(File.ReadAllText(At(fixture, src + "plugins.txt")) == postLauncher && File.ReadAllText(At(fixture, src + "saves/original.ess")) == "original save", "Source playthrough changed");
            Check(Directory.GetFiles(At(fixture, "MO2/profiles/" + created + "/saves")).Length == 0, "New playthrough inherited old saves");
            // Observed disabled case and load-order correction.
            string disabledParents = "*Ordinator - Perks of Skyrim.esp\r\n*CultCombat.esp\r\n";
            // Both parents are starred, but the Cult mod is '-', so Provider cannot find
            // CultCombat.esp and providers is false.
            string[] partial = CombatCompatibility.Plan(fixture, "+Ord\r\n-Cult\r\n", disabledParents, "");
            Check(!Active(partial[1], CombatCompatibility.Patch), "Disabled provider accepted");
            // The patch starts first in both lists, and Plan must move it below both parents.
            string[] ordered = CombatCompatibility.Plan(fixture, "+Ord\r\n+Cult\r\n", "*IxleZo - Ordinator Cult Combat.esp\r\n" + disabledParents, "IxleZo - Ordinator Cult Combat.esp\r\nCultCombat.esp");
            Check(ordered[1].TrimEnd().EndsWith("*" + CombatCompatibility.Patch) && ordered[2].TrimEnd().EndsWith(CombatCompatibility.Patch), "Patch must win after both parents");
            // Shadowed patch and missing patch.
            Plugin(fixture, "MO2/overwrite/IxleZo - Ordinator Cult Combat.esp", "Skyrim.esm");
            bool shadow = false;
            try { CombatCompatibility.Plan(fixture, "+Ord\r\n+Cult\r\n", disabledParents, ""); } catch (IOException) { shadow = true; }
            Check(shadow, "Shadowed patch accepted");
            // hasPatch looks only at the mod-folder path, so the rename raises the missing-patch
            // error even though the overwrite copy remains.
            File.Move(At(fixture, patch), At(fixture, patch) + ".test-disabled");
            bool missing = false;
            try { CombatCompatibility.Plan(fixture, "+Ord\r\n+Cult\r\n", disabledParents, ""); } catch (IOException) { missing = true; }
            Check(missing, "Missing patch accepted");
            // Selected installation, real profile and owned masters.
            SettingsStore store = new SettingsStore(root, Playthroughs.Current(root)); string realProfile = "MO2/profiles/" + store.ProfileName + "/";
            for (int enabled = 0; enabled < 2; enabled++) for (int parent = 0; parent < 2; parent++)
            {
                // enabled goes to Playthroughs.Plan and parent sets the Cult mod and plugin
                // together. The patch must be active only when both are 1.
                string[] profile = Playthroughs.Plan(store.Read(0), File.ReadAllText(store.At(realProfile + "plugins.txt")), File.ReadAllText(store.At(realProfile + "loadorder.txt")), enabled == 1, false);
                profile[0] = Playthroughs.SetMod(profile[0], "Cult Combat MCO_BFCO", parent == 1);
                profile[1] = Playthroughs.Plugin(profile[1], CombatCompatibility.Cult, parent == 1, false);
                profile = CombatCompatibility.Plan(root, profile[0], profile[1], profile[2]);
                Check(Active(profile[1], CombatCompatibility.Patch) == (enabled == 1 && parent == 1), "Real-installation activation");
                if (parent == 1) Playthroughs.Validate(root, profile[0], profile[1]);
            }
            File.WriteAllText(report, "PASS: four parent combinations; provider availability; ESP/mod agreement; load order; idempotence; disable transitions; missing/shadowed patch refusal; transactional backup; new Ordinator playthrough enables patch and starts with empty saves; source profile/saves unchanged; actual installed masters validated. No live profiles or saves modified by tests.");
        }
        catch (Exception e) { File.WriteAllText(report, "FAIL: " + e); Environment.ExitCode = 1; }
    }
}
