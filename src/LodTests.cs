/*
 * Checks the per-preset distance override against a throwaway copy of the live settings files.
 * Each preset and choice pair is planned with EnbStyles.Plan and compared with PlanAdvanced
 * output, after the expected distances are patched in, so only the three distance keys may differ.
 * Later steps commit a mixed selection and verify persistence, profile isolation, idempotent
 * reapply and exact rollback through GraphicsBackups. They also check that a manual distance
 * survives an FPS change and that a commit blocked by a locked file leaves every captured file
 * unchanged. Pass or fail, the outcome goes into a note file; failure also sets the exit code to
 * 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal static class LodTests {
    static void Check(bool v, string why) { if (!v) throw new Exception(why); }
    public static void Run(string root) {
        string note = Path.Combine(root, "_CodexNotes/lod-choice-tests.txt");
        try {
            var live = new SettingsStore(root, null);
            // A GUID-named folder keeps each run's fixtures separate; the live files are only
            // copied from.
            var s = new SettingsStore(live.At("_CodexNotes/control-test-fixtures/lod-" + Guid.NewGuid().ToString("N")), null);
            foreach (string rel in live.Targets) {
                Directory.CreateDirectory(Path.GetDirectoryName(s.At(rel)));
                File.Copy(live.At(rel), s.At(rel));
            }
            // The baseline is taken before any plan; PlanAdvanced derives expected text from it,
            // and rollback is compared against it.
            byte[][] baseline = s.Snapshot(); int checks = 0;
            for (int tier = 0; tier < 4; tier++) {
                // Choices -1 through 3 for each of four tiers give 20 combinations, each counted
                // in checks.
                for (int choice = -1; choice < 4; choice++) {
                    var p = new LodPreferences();
                    p.Choices[tier] = choice;
                    string[] expected = s.PlanAdvanced("2560x1440", "120", tier, true, 1, 1, 0, baseline);
                    var ch = EnbStyles.Plan(s, 0, "2560x1440", "120", tier, true, 1, 1, 0, p);
                    // Targets without a planned change keep their on-disk text.
                    string[] changed = s.Targets.Select(t => { var c = ch.SingleOrDefault(x => x.Path == t); return c == null ? File.ReadAllText(s.At(t)) : FileTransaction.Decode(c.After); }).ToArray();
                    for (int i = 0; i < changed.Length; i++) {
                        string v = changed[i];
                        // Copying the expected distances into the actual text makes this
                        // comparison catch changes to anything except the three distance keys,
                        // which the next check verifies separately.
                        if (i == 2) foreach (string k in LodSettings.Keys) v = SettingsStore.SectionSet(v, "TerrainManager", k, SettingsStore.SectionGet(expected[i], "TerrainManager", k));
                        Check(v == expected[i], "Distance changed another option or mod list");
                    }
                    Check(LodSettings.Current(changed[2]).SequenceEqual(LodSettings.Values(choice < 0 ? tier : choice)), "Wrong LOD distance");
                    checks++;
                }
            }
            // Tier 2 stays at -1, so one preset follows its own values while the others borrow or
            // keep theirs.
            var selected = new LodPreferences { Choices = new[] { 2, 0, -1, 1 } };
            FileChange[] selChanges = EnbStyles.Plan(s, 0, "2560x1440", "120", 3, true, 1, 1, 0, selected);
            string selBackup = EnbStyles.Commit(s, selChanges, () => {});
            Check(LodSettings.Read(s).Choices.SequenceEqual(selected.Choices), "Per-preset choices not persisted");
            Check(s.DetectPreset() == 3, "LOD override hides graphics preset");
            // Planning the same selection after committing it must produce no changes.
            Check(EnbStyles.Plan(s, 0, "2560x1440", "120", 3, true, 1, 1, 0, selected).Length == 0, "Reapply not idempotent");
            // A different profile name has no preferences file, so Read must return defaults.
            Check(LodSettings.Read(new SettingsStore(s.Root, "IxleZo - other")).Choices.All(x => x == -1), "Choices leak across profiles");
            // Returning to a quality preset must follow that preset's saved data.
            for (int t = 0; t < 4; t++) {
                // With null preferences, each preset's distances must match what the saved
                // selection gives for it.
                FileChange[] back = EnbStyles.Plan(s, 0, "2560x1440", "120", t, true, 1, 1, 0, null);
                FileChange c = back.SingleOrDefault(v => v.Path == s.Targets[2]);
                string actual = c == null ? s.Read(2) : FileTransaction.Decode(c.After);
                Check(LodSettings.Current(actual).SequenceEqual(LodSettings.Effective(selected, t)), "Saved preset choice not used");
            }
            var rb = GraphicsBackups.RestorePlan(s, selBackup); EnbStyles.Commit(s, rb, () => {});
            // The preferences file didn't exist before the selection was committed, so rollback
            // must delete it.
            Check(!File.Exists(s.At(LodSettings.PathFor(s.ProfileName))), "Rollback left new preferences");
            Check(baseline.Zip(s.Snapshot(), (a, b) => a.SequenceEqual(b)).All(x => x), "Rollback changed existing settings");
            EnbStyles.Commit(s, EnbStyles.Plan(s, 0, "2560x1440", "120", 2, true, 1, 1, 0, null), () => {});
            // Hand-sets one distance key to 60000, a value no preset produces here, so ForCurrent
            // must record a custom -2 choice.
            File.WriteAllText(s.At(s.Targets[2]), SettingsStore.SectionSet(s.Read(2), "TerrainManager", LodSettings.Keys[0], "60000"));
            var manual = LodSettings.ForCurrent(s, 2);
            Check(manual.Choices[2] == -2, "Manual distance not recognized");
            FileChange[] fpsOnly = EnbStyles.Plan(s, 0, "2560x1440", "60", 2, true, 1, 1, 0, manual);
            FileChange fpsChange = fpsOnly.SingleOrDefault(c => c.Path == s.Targets[2]);
            Check(SettingsStore.SectionGet(fpsChange == null ? s.Read(2) : FileTransaction.Decode(fpsChange.After), "TerrainManager", LodSettings.Keys[0]) == "60000", "FPS edit reset manual distance");
            Dictionary<string, byte[]> before = GraphicsBackups.Capture(s);
            FileChange[] pending = EnbStyles.Plan(s, 0, "2560x1440", "120", 3, true, 1, 1, 0, selected);
            // Holding target 4 open with read-only sharing denies writers, so the commit must fail
            // with IOException.
            var lock4 = new FileStream(s.At(s.Targets[4]), FileMode.Open, FileAccess.Read, FileShare.Read);
            try {
                bool locked = false;
                try { EnbStyles.Commit(s, pending, () => {}); }
                catch (IOException) { locked = true; }
                Check(locked, "Locked-file operation was not rejected");
            } finally { lock4.Dispose(); }
            Dictionary<string, byte[]> afterFail = GraphicsBackups.Capture(s);
            // Every file captured before the failed commit must be byte-equal afterwards.
            Check(before.All(x => FileTransaction.Equal(x.Value, afterFail[x.Key])), "Failed commit left partial settings");
            // Choice 99 is outside the allowed range of -2 to 3.
            try { var bad = new LodPreferences(); bad.Choices = new[] { 99, 0, 0, 0 }; LodSettings.Validate(bad); Check(false, "Invalid choice accepted"); }
            catch (InvalidDataException) {}
            File.WriteAllText(note, "PASS: " + checks + " preset/distance combinations; ordinary grass and all other settings untouched by distance override; preset detection; per-preset persistence; profile isolation; manual distance preservation; idempotence; exact rollback including absent preference file; transactional failure rollback. Live game settings not modified.");
        } catch (Exception ex) { File.WriteAllText(note, "FAIL: " + ex); Environment.ExitCode = 1; }
    }
}
