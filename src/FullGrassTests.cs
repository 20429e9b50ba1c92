/*
 * Runs an end-to-end check of FullGrass selection and validation against a throwaway copy of the
 * live settings, then writes PASS or FAIL with a summary to a text file. Settings files are copied
 * into a fixture folder, while large assets are hard-linked so the fixture shares their content
 * with the live tree. The run times Validate, checks selection round-trips and rejections, and
 * walks a 40-case preset matrix through EnbStyles.Plan. It also commits and restores a backup,
 * checks that a locked file aborts a commit without partial writes, and finally confirms the live
 * settings are byte-identical to the starting snapshot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

internal static class FullGrassTests
{
    /// <summary>
    /// Windows API used by Link to make a second name for an existing file.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLink(string name, string existing,
        IntPtr reserved);

    private static void Check(bool ok, string why)
    {
        if (!ok)
        {
            throw new Exception(why);
        }
    }

    /// <summary>
    /// Passes only if the action throws an IOException. Any other exception escapes to Run's catch
    /// and fails the run, and a normal return fails through Check.
    /// </summary>
    private static void Reject(Action action, string why)
    {
        bool rejected = false;
        try
        {
            action();
        }
        catch (IOException)
        {
            rejected = true;
        }
        Check(rejected, why);
    }

    /// <summary>
    /// Skips files that already exist, so a path reached twice is linked once. Because a hard link
    /// shares content, writing into it would change the live file as well.
    /// </summary>
    private static void Link(SettingsStore from, SettingsStore to,
        string relative)
    {
        string destination = Maintenance.SafePath(to.Root, relative);
        if (File.Exists(destination))
        {
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(destination));
        Check(CreateHardLink(destination,
            Maintenance.SafePath(from.Root, relative), IntPtr.Zero),
            "Fixture hard link failed: " + relative);
    }

    public static void Run(string root)
    {
        string result = Path.Combine(root,
            "_CodexNotes/fullgrass-tests.txt");
        try
        {
            SettingsStore live = new SettingsStore(root, null);
            // Byte snapshot of the live targets, compared at the very end to show the run left
            // them untouched.
            byte[][] original = live.Snapshot();
            // A fresh GUID folder keeps each run's fixture separate.
            SettingsStore fixture = new SettingsStore(live.At(
                "_CodexNotes/control-test-fixtures/fullgrass-" +
                Guid.NewGuid().ToString("N")), null);
            foreach (string relative in live.Targets)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(
                    fixture.At(relative)));
                File.Copy(live.At(relative), fixture.At(relative));
            }
            // Target 0 is the mod list. Stripping any FullGrass row gives a baseline, mods, with
            // no row, which the restore and reorder checks below rely on.
            File.WriteAllText(fixture.At(fixture.Targets[0]),
                Regex.Replace(fixture.Read(0), "(?m)^[+-]"
                    + Regex.Escape(FullGrass.Mod) + @"\r?\n?", ""));
            string mods = fixture.Read(0);
            string profile = "MO2/profiles/" + fixture.ProfileName + "/plugins.txt";
            Directory.CreateDirectory(Path.GetDirectoryName(fixture.At(profile)));
            File.Copy(live.At(profile), fixture.At(profile));

            // The manifest is read from the live tree, so its hash check runs there before
            // anything is linked.
            FullGrassManifest manifest = FullGrass.Read(root);
            Link(live, fixture, "MO2/mods/" + FullGrass.Mod
                + "/fullgrass-manifest.json");
            foreach (FullGrassFile file in manifest.Files)
            {
                Link(live, fixture, "MO2/mods/" + FullGrass.Mod
                    + "/" + file.Path);
                if (file.BaseHash != null)
                {
                    Link(live, fixture, "MO2/mods/"
                        + FullGrass.BaseMod + "/" + file.Path);
                }
            }
            // Plugins and DynDOLOD support files are resolved through the baseline mod list, and
            // whichever path wins is linked, so Validate resolves them to the same places in the
            // fixture.
            foreach (FullGrassFile file in manifest.Plugins)
            {
                Link(live, fixture, ModSettings.ResolveOptional(
                    root, mods, file.Path));
            }
            foreach (string suffix in new[]
            {
                "Alias", "Master", "MCM", "ObjectActivator", "ObjectEnabler",
                "Plugin", "Quest"
            })
            {
                Link(live, fixture, ModSettings.ResolveOptional(
                    root, mods, "Scripts/SHESON_DynDOLOD_" + suffix + ".pex"));
            }
            foreach (string support in new[] { "SKSE/Plugins/DynDOLOD.DLL",
                "Meshes/DynDOLOD/lod/version.ini",
                "SKSE/Plugins/DynDOLOD_Data/DynDOLOD_NG_Worlds.txt" })
            {
                Link(live, fixture, ModSettings.ResolveOptional(
                    root, mods, support));
            }
            // Every DynDOLOD_NG_*.txt file of the base mod is linked, plus one fixed name;
            // Distinct drops that name if the base mod already has it.
            string ngRoot = "SKSE/Plugins/DynDOLOD_Data/";
            IEnumerable<string> ngNames = Directory.GetFiles(live.At(
                "MO2/mods/" + FullGrass.BaseMod + "/" + ngRoot),
                "DynDOLOD_NG_*.txt").Select(Path.GetFileName);
            foreach (string ngName in ngNames.Concat(new[]
                { "DynDOLOD_NG_0WHMiniBearQuestWorld.txt" }).Distinct())
            {
                Link(live, fixture, ModSettings.ResolveOptional(
                    root, mods, ngRoot + ngName));
            }

            string on = FullGrass.Select(mods, true);
            // Only the Validate call is timed, and the figure goes into the PASS line.
            Stopwatch timer = Stopwatch.StartNew();
            FullGrass.Validate(fixture, on);
            timer.Stop();
            Check(FullGrass.Select(on, true) == on, "On selection is not idempotent");
            // Since mods has no row, RestoreSelection must remove the one Select added and give
            // back the exact text.
            Check(FullGrass.RestoreSelection(on, mods) == mods,
                "Old backup did not remove added FullGrass row");
            // Removing the added row must yield mods again, which shows every other line kept its
            // order.
            Check(Regex.Replace(on, @"(?m)^\+" + Regex.Escape(FullGrass.Mod)
                + @"\r?\n", "") == mods, "Other mods reordered");
            Reject(() => FullGrass.Validate(fixture,
                SettingsStore.Mod(on, "DynDOLOD_FullGrass", true)),
                "Legacy package overlap accepted");
            Reject(() => FullGrass.Validate(fixture,
                SettingsStore.Mod(on, FullGrass.BaseMod, false)),
                "Missing base accepted");
            Reject(() => FullGrass.Validate(fixture,
                SettingsStore.Mod(on, "NGIO - NG (1.6.3)", true)),
                "Competing extended grass accepted");
            // Appending the row after the base line must fail the ordering check, because the base
            // line then comes first.
            Reject(() => FullGrass.Validate(fixture,
                mods + "+" + FullGrass.Mod + "\n"),
                "Lower priority than base accepted");
            Reject(() => FullGrass.Select(on + "+" + FullGrass.Mod + "\n", true),
                "Duplicate row accepted");

            // 4 art presets × 5 quality values (-1 to 3) × 2 grass flags give the 40 combinations
            // counted here.
            int combinations = 0;
            for (int art = 0; art < 4; art++)
            {
                for (int quality = -1; quality < 4; quality++)
                {
                    foreach (bool grass in new[] { false, true })
                    {
                        LodPreferences preview = new LodPreferences();
                        preview.Choices[art] = quality;
                        preview.Grass[art] = grass;
                        FileChange[] plan = EnbStyles.Plan(fixture, 0,
                            "2560x1440", "120", art, true, 1, 1, 0, preview);
                        // before holds the expected contents of each target for the same settings,
                        // planned without the LodPreferences argument.
                        string[] before = fixture.PlanAdvanced("2560x1440", "120",
                            art, true, 1, 1, 0);
                        // Each planned text, or the current file when a target is not in the plan,
                        // has its allowed FullGrass differences undone: the mod-list row for
                        // target 0 and the TerrainManager grass keys for target 2. After that it
                        // must equal before exactly.
                        for (int index = 0; index < fixture.Targets.Length; index++)
                        {
                            FileChange change = plan.SingleOrDefault(
                                c => c.Path == fixture.Targets[index]);
                            string observed = change == null ? fixture.Read(index)
                                : FileTransaction.Decode(change.After);
                            if (index == 0)
                            {
                                observed = FullGrass.RestoreSelection(observed,
                                    before[0]);
                            }
                            if (index == 2)
                            {
                                foreach (string grassKey in LodSettings.Keys)
                                {
                                    observed = SettingsStore.SectionSet(observed,
                                        "TerrainManager", grassKey,
                                        SettingsStore.SectionGet(before[2],
                                        "TerrainManager", grassKey));
                                }
                            }
                            Check(observed == before[index],
                                "FullGrass changed another graphics option");
                        }
                        FileChange changedMods = plan.SingleOrDefault(
                            c => c.Path == fixture.Targets[0]);
                        string matrixMods = changedMods == null
                            ? fixture.Read(0)
                            : FileTransaction.Decode(changedMods.After);
                        // The planned mod list must enable FullGrass exactly when this art
                        // preset's grass flag is set.
                        Check(FullGrass.Enabled(matrixMods) == grass,
                            "Wrong FullGrass selection");
                        // Applying a choice may change settings text only; plugin lists, plugins,
                        // meshes and textures must never appear in the plan.
                        Check(!plan.Any(c =>
                            c.Path.EndsWith("plugins.txt")
                            || c.Path.EndsWith(".esp")
                            || c.Path.EndsWith(".esm")
                            || c.Path.EndsWith(".bto")
                            || c.Path.EndsWith(".dds")),
                            "Apply changes plugins/assets instead of selection");
                        combinations++;
                    }
                }
            }

            // Art preset 2 is committed, and its Grass flag is true. The list must therefore show
            // FullGrass enabled, and the stored per-preset flags must match all four values.
            LodPreferences state = new LodPreferences();
            state.Grass = new[] { true, false, true, false };
            state.Choices = new[] { 0, 1, 2, 3 };
            byte[][] backupOriginal = fixture.Snapshot();
            string backup = EnbStyles.Commit(fixture,
                EnbStyles.Plan(fixture, 0, "2560x1440", "120", 2, true,
                1, 1, 0, state), () => { });
            Check(FullGrass.Enabled(fixture.Read(0))
                && LodSettings.ForCurrent(fixture, 2).Grass.SequenceEqual(
                state.Grass), "Per-preset FullGrass persistence failed");
            // Restoring the returned backup must bring every target back to backupOriginal byte
            // for byte and remove the preference file written by the commit.
            EnbStyles.Commit(fixture,
                GraphicsBackups.RestorePlan(fixture, backup), () => { });
            Check(backupOriginal.Zip(fixture.Snapshot(), (a, b) =>
                a.SequenceEqual(b)).All(v => v),
                "FullGrass rollback changed settings");
            Check(!File.Exists(fixture.At(LodSettings.PathFor(
                fixture.ProfileName))), "Rollback retained preference state");

            Dictionary<string, byte[]> captured = GraphicsBackups.Capture(fixture);
            // Holding target 4 open with FileShare.Read blocks writers, so the commit must fail
            // with an IOException. The captures taken before and after must then match, showing
            // nothing was partly applied.
            using (FileStream locked = new FileStream(fixture.At(
                fixture.Targets[4]), FileMode.Open, FileAccess.Read,
                FileShare.Read))
            {
                Reject(() => EnbStyles.Commit(fixture, EnbStyles.Plan(
                    fixture, 0, "2560x1440", "120", 2, true, 1, 1, 0, state),
                    () => { }), "Locked-file commit succeeded");
            }
            Dictionary<string, byte[]> after = GraphicsBackups.Capture(fixture);
            Check(captured.All(x => FileTransaction.Equal(
                x.Value, after[x.Key])), "Failed FullGrass commit partly applied");

            // A file in overwrite at a replaced terrain path must be rejected even though the
            // mod's own copies are intact. It is deleted afterwards so the next check starts
            // clean.
            string tamper = fixture.At("MO2/overwrite/" +
                manifest.Files.First(f => f.BaseHash != null).Path);
            Directory.CreateDirectory(Path.GetDirectoryName(tamper));
            File.WriteAllText(tamper, "override");
            Reject(() => FullGrass.Validate(fixture, on),
                "Overwritten terrain accepted");
            File.Delete(tamper);
            string corrupted = fixture.At("MO2/mods/" + FullGrass.Mod
                + "/" + manifest.Files[0].Path);
            // Deleting first breaks the hard link, so the "bad" content lands only in the fixture
            // and not in the live mod.
            File.Delete(corrupted);
            File.WriteAllText(corrupted, "bad");
            Reject(() => FullGrass.Validate(fixture, on),
                "Corrupt mesh accepted");

            // Checked after all fixture work, this shows that no step wrote through to the live
            // files.
            Check(original.Zip(live.Snapshot(), (a, b) => a.SequenceEqual(b))
                .All(v => v), "Tests changed live settings");
            File.WriteAllText(result, "PASS: " + combinations + " quality/distance/"
                + "FullGrass combinations; unchanged ordinary grass/ENB/textures/"
                + "AA/FG/resolution; no plugin or model writes on apply; per-preset "
                + "state; original mod order; idempotence; legacy FullGrass/NGIO/"
                + "base conflicts; terrain override and corrupt model rejection; "
                + "exact backup restore; locked-file rollback. Validation "
                + timer.ElapsedMilliseconds + " ms. All test writes confined to "
                + "fixture; live settings unchanged.");
        }
        catch (Exception error)
        {
            // Any failure, including an unexpected exception type, writes its full text and sets a
            // non-zero exit code.
            File.WriteAllText(result, "FAIL: " + error);
            Environment.ExitCode = 1;
        }
    }
}
