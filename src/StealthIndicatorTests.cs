/*
 * Builds a fixture profile, copies the three real HUD layout files into a unique directory and
 * drives ModSettings for the "sneak-indicator" option through validate, plan, commit and aspect
 * switches. It then tests rollback, stale-source detection and conflict reporting, writing PASS or
 * FAIL to a report. Later steps depend on earlier state: the loop ends with choice 0 committed,
 * and Restore is expected to bring back the choice 1 state from the first pass. Each stale-source
 * check builds its context before the disk changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

// Self-contained MO2 scenario fixture. It copies the real HUD layouts,
// writes only under this unique directory, and checks rollback and
// concurrent-change detection without any live mutation.
internal static class StealthIndicatorTests
{
    static void Check(bool value, string message) { if (!value) throw new Exception(message); }
    static string At(string root, string path) { return FileTransaction.Within(root, path); }
    /// <summary>
    /// Creates missing parent folders so any nested path can be written.
    /// </summary>
    static void Put(string root, string path, string value) { string file = At(root, path); Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllText(file, value); }

    public static void Run(string root)
    {
        string report = At(root, "_CodexNotes/stealth-indicator-20261008/tests.txt");
        try
        {
            string fixture = At(root, "_CodexNotes/stealth-indicator-20261008/fixture-" + Guid.NewGuid().ToString("N"));
            // '+' entries are enabled and '-' entries disabled, so the 21x9 layout and the dot-aim
            // HUD start inactive.
            const string list = "+Personal Settings\r\n-NordenUI 21x9\r\n+NordenUI 16x9\r\n+SkyHUD\r\n-Smaller HUD with Dot Aim\r\n";
            Put(fixture, "MO2/profiles/Test/modlist.txt", list);
            string personal = "MO2/mods/Personal Settings";
            var originals = new Dictionary<string, string>();
            foreach (string mod in new[] { "SkyHUD", "NordenUI 16x9", "NordenUI 21x9" })
            {
                string layout = "MO2/mods/" + mod + "/Interface/skyhud/skyhud.txt";
                string content = File.ReadAllText(At(root, layout));
                // Kept so the overwrite written later starts from the real 21x9 layout.
                originals[layout] = content;
                Put(fixture, layout, content);
            }
            // Single throws unless exactly one option has this Id.
            ModOption option = ModSettings.Options.Single(o => o.Id == "sneak-indicator");
            foreach (int choice in new[] { 1, 0 })
            {
                // Both choices are checked against all three layouts.
                var reloaded = new ModSettings(fixture, "Test");
                var choices = new Dictionary<string, int> { { option.Id, choice } };
                reloaded.ValidateSources(choices);
                List<FileChange> plan = reloaded.Plan(choices);
                // The plan must cover all three layouts, including the disabled 21x9 one, so an
                // aspect switch keeps the choice.
                Check(plan.Count == 3, "All three HUD layouts must be covered");
                foreach (FileChange change in plan)
                {
                    string after = FileTransaction.Decode(change.After), before = FileTransaction.Decode(change.Before);
                    // Choice 1 must write bHideStealthMeter=0 (meter shown) and choice 0 must
                    // write 1.
                    Check(SettingsStore.SectionGet(after, "Gameplay", "bHideStealthMeter") == (choice == 1 ? "0" : "1"), "Wrong visibility");
                    Check(SettingsStore.SectionGet(after, "Scale", "fStealthMeter") == SettingsStore.SectionGet(before, "Scale", "fStealthMeter"), "Meter scale changed");
                    Check(SettingsStore.SectionGet(after, "Interface", "bDotCrosshair") == SettingsStore.SectionGet(before, "Interface", "bDotCrosshair"), "Crosshair changed");
                    // Everything from [Position] to the end must be unchanged. A file without that
                    // section makes IndexOf return -1, Substring throws, and the run fails.
                    Check(after.Substring(after.IndexOf("[Position]")) == before.Substring(before.IndexOf("[Position]")), "Layout positions changed");
                }
                FileTransaction.Commit(fixture, plan, "mods", null, null);
                // The setting must be written into each layout, not as a full-file copy under
                // Personal Settings that would hide the aspect-specific files.
                Check(!File.Exists(At(fixture, personal + "/Interface/skyhud/skyhud.txt")), "A common override masks the aspect-specific layout");
                foreach (string aspect in new[] { "1920x1080", "3440x1440", "2560x1440", "5120x1440" })
                {
                    Put(fixture, "MO2/profiles/Test/modlist.txt", DisplayModes.InterfaceFor(aspect, list));
                    var formatContext = new ModSettings(fixture, "Test");
                    Check(formatContext.Detect(option) == choice, "Choice lost on aspect change");
                    // A ratio above 2.05 expects the 21x9 layout to supply the file; otherwise
                    // 16x9 must.
                    Check(formatContext.Sources["Interface/skyhud/skyhud.txt"].Contains(DisplayModes.Ratio(aspect) > 2.05 ? "21x9" : "16x9"), "Wrong layout winner");
                }
                // Puts the base list back so the next choice starts from the same profile.
                Put(fixture, "MO2/profiles/Test/modlist.txt", list);
            }

            // Rolls back the last "mods" commit, which was choice 0, so choice 1 is expected.
            FileTransaction.Restore(fixture, "mods", null);
            Check(new ModSettings(fixture, "Test").Detect(option) == 1, "Rollback did not restore enabled state");
            // An edit to an inactive layout and a new overwrite priority
            // must both be detected before writing.
            var context = new ModSettings(fixture, "Test");
            string inactive = "MO2/mods/NordenUI 21x9/Interface/skyhud/skyhud.txt";
            File.AppendAllText(At(fixture, inactive), "\r\n; concurrent edit\r\n");
            // The context was built before the append, so validation must throw IOException
            // instead of accepting the changed inactive layout.
            bool changed = false; try { context.ValidateSources(new Dictionary<string, int> { { option.Id, 0 } }); } catch (IOException) { changed = true; }
            Check(changed, "Concurrent edit to inactive layout was overwritten");
            var refreshed = new ModSettings(fixture, "Test");
            string overwrite = "MO2/overwrite/Interface/skyhud/skyhud.txt";
            Put(fixture, overwrite, originals[inactive] + "\r\n; custom layout\r\n");
            // A file newly placed in overwrite takes priority over the mods, so a context built
            // before it existed must refuse.
            changed = false; try { refreshed.ValidateSources(new Dictionary<string, int> { { option.Id, 0 } }); } catch (IOException) { changed = true; }
            Check(changed, "New overwrite priority not detected");
            var offline = new ModSettings(fixture, "Test"); var choiceNow = new Dictionary<string, int> { { option.Id, 0 } };
            // A fresh context sees the overwrite file as the winning source, so the plan updates
            // it instead of the mod layouts.
            offline.ValidateSources(choiceNow); FileTransaction.Commit(fixture, offline.Plan(choiceNow), "mods", null, null);
            Check(new ModSettings(fixture, "Test").Detect(option) == 0, "Overwrite not updated");
            // Only the setting may change; the user's added line must survive.
            Check(File.ReadAllText(At(fixture, overwrite)).Contains("; custom layout"), "Custom override lost");
            // A conflicting third-party HUD must be reported as unavailable.
            File.WriteAllText(At(fixture, "MO2/profiles/Test/modlist.txt"), list.Replace("-Smaller HUD with Dot Aim", "+Smaller HUD with Dot Aim"));
            // Enabling the other HUD mod must make the option report unavailable.
            Check(!new ModSettings(fixture, "Test").Available(option), "Legacy HUD conflict not surfaced");

            File.WriteAllText(report, "PASS: on/off + reload; three independent layouts; four screen formats; no full-file Personal Settings override; position/scale/crosshair preserved; rollback; stale inactive layout and new overwrite guarded; custom overwrite preserved; legacy HUD conflict reported. Live files unchanged.");
        }
        catch (Exception ex) { File.WriteAllText(report, "FAIL: " + ex); Environment.ExitCode = 1; }
    }
}
