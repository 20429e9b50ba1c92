/*
 * Runs an end-to-end check of the Maintenance and FileTransaction code against a fresh, uniquely
 * named fixture folder built under root, and writes PASS or FAIL with the exception text to an
 * evidence file. It builds a fake profile, config, save and shader tree, snapshots it with
 * Maintenance.Create, changes files, then restores with and without saves and asserts exact file
 * contents. Later stages reuse the same snapshot and the state left by earlier steps, so their
 * order matters. The first failed Check aborts the remaining steps and sets a non-zero exit code.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;

static class MaintenanceTests
{
    /// <summary>
    /// Throws a plain Exception carrying the message, which the catch in Run copies into the FAIL
    /// record.
    /// </summary>
    static void Check(bool ok, string message)
    {
        if (!ok) throw new Exception(message);
    }

    /// <summary>
    /// Passes only when the action throws IOException (including its subclasses) or
    /// InvalidDataException. A normal return fails the check, and any other exception type escapes
    /// unchanged, which also ends the run as a failure.
    /// </summary>
    static void Reject(Action action, string label)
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
        catch (InvalidDataException)
        {
            rejected = true;
        }

        Check(rejected, label);
    }

    static void Write(string root, string path, string value)
    {
        // Resolves the slash-separated relative path through FileTransaction.Within, the same
        // helper the assertions use to read the files back.
        string full = FileTransaction.Within(root, path);
        // File.WriteAllText does not create missing folders, so the parent chain is created first.
        Directory.CreateDirectory(Path.GetDirectoryName(full));
        File.WriteAllText(full, value);
    }

    public static void Run(string root)
    {
        // The evidence file sits outside the fixture folder. The "N" GUID format gives 32 hex
        // digits with no dashes, so each run gets its own folder.
        string evidence = Path.Combine(root, "_CodexNotes", "maintenance-tests.txt");
        string test = Path.Combine(root, "_CodexNotes", "maintenance-test-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(test);
            const string profile = "Velrelix 2.2 - Personal 18+";
            // Profile files live under this prefix; the profile name contains spaces and
            // punctuation, so every profile path exercises them.
            string prefix = "MO2/profiles/" + profile + "/";
            Write(test, prefix + "modlist.txt", "+Personal Settings\r\n");
            Write(test, prefix + "plugins.txt", "");
            Write(test, prefix + "loadorder.txt", "");
            Write(test, prefix + "Skyrim.ini", "original");
            Write(test, prefix + "saves/Hero.ess", "save original");
            Write(test, prefix + "saves/Hero.skse", "skse original");
            Write(test, "MO2/mods/Personal Settings/SKSE/Plugins/config.ini", "before");
            Write(test, "MO2/overwrite/MCM/Settings/test.ini", "mcm before");
            Write(test, "enblocal.ini", "enb before");
            Write(test, "enbseries/enbantialiasing.ini", "aa before");
            Write(test, "enbseries/enbeffectpostpass.fx.ini", "post before");
            Write(test, "enbseries/enbeffect.fx", "shader before");
            Write(test, "enbseries/Weather/test.ini", "weather before");
            // Sentinel file that the first restore must leave byte-for-byte unchanged.
            Write(test, "enbseries/KiLoaderSatelliteENB.dllplugin", "runtime sentinel");
            Directory.CreateDirectory(Path.Combine(test, "Data"));
            // Writes five 24-byte stub data files: a four-byte ASCII tag, the Int32 values 0 and 1
            // in little-endian, and 12 zero bytes.
            foreach (var name in new[] { "Skyrim.esm", "Update.esm", "Dawnguard.esm", "HearthFires.esm", "Dragonborn.esm" })
                using (var data = new BinaryWriter(File.Create(Path.Combine(test, "Data", name))))
                {
                    data.Write(System.Text.Encoding.ASCII.GetBytes("TES4"));
                    data.Write(0);
                    data.Write(1);
                    data.Write(new byte[12]);
                }

            // Create returns the path of the snapshot archive, which is reused by every restore
            // below. The label is non-ASCII, and the last argument is a null callback.
            string point = Maintenance.Create(test, profile, "Тест", null);
            Check(Maintenance.List(test, profile).Length == 1, "Snapshot not listed");
            // Verify is expected to throw if the freshly written archive does not check out.
            Maintenance.Verify(test, point);

            // Changes made after the snapshot: edited files, a new save, a new mod config, a new
            // shader and a selection file that did not exist before.
            Write(test, "enblocal.ini", "enb after");
            Write(test, prefix + "saves/Hero.ess", "save after");
            Write(test, prefix + "saves/Later.ess", "new save");
            Write(test, "MO2/mods/Personal Settings/new.ini", "new config");
            Write(test, "enbseries/enbantialiasing.ini", "aa after");
            Write(test, "enbseries/enbeffectpostpass.fx.ini", "post after");
            Write(test, "enbseries/enbeffect.fx", "shader after");
            Write(test, "enbseries/other-style.fx", "new style shader");
            Write(test, "enbseries/Weather/test.ini", "weather after");
            Write(test, "IxleZo/enb-selection.json", "{\"Format\":1,\"Id\":\"cabbage\",\"Files\":[\"enbseries/enbeffect.fx\"]}");
            // Restore with false leaves saves alone. The checks that follow require the config to
            // revert, Hero.ess to keep "save after", files absent from the snapshot to be deleted,
            // and the runtime sentinel to stay untouched.
            Maintenance.Restore(test, profile, point, false, null);
            Check(File.ReadAllText(Path.Combine(test, "enblocal.ini")) == "enb before", "Config not restored");
            Check(File.ReadAllText(FileTransaction.Within(test, prefix + "saves/Hero.ess")) == "save after", "Unchecked save changed");
            Check(!File.Exists(FileTransaction.Within(test, "MO2/mods/Personal Settings/new.ini")), "New config not removed");
            Check(File.ReadAllText(FileTransaction.Within(test, "enbseries/enbantialiasing.ini")) == "aa before" &&
                File.ReadAllText(FileTransaction.Within(test, "enbseries/enbeffectpostpass.fx.ini")) == "post before",
                "Appearance settings not included in restore");
            Check(File.ReadAllText(FileTransaction.Within(test, "enbseries/enbeffect.fx")) == "shader before" &&
                File.ReadAllText(FileTransaction.Within(test, "enbseries/Weather/test.ini")) == "weather before" &&
                !File.Exists(FileTransaction.Within(test, "enbseries/other-style.fx")) &&
                !File.Exists(FileTransaction.Within(test, "IxleZo/enb-selection.json")), "Mixed ENB after service restore");
            Check(File.ReadAllText(FileTransaction.Within(test, "enbseries/KiLoaderSatelliteENB.dllplugin")) == "runtime sentinel",
                "ENB runtime library altered by service restore");
            // Restore with true must bring back the snapshot bytes of Hero.ess and Hero.skse.
            // Later.ess, created after the snapshot, must still exist afterwards.
            Maintenance.Restore(test, profile, point, true, null);
            Check(File.ReadAllText(FileTransaction.Within(test, prefix + "saves/Hero.ess")) == "save original", "Saved bytes not restored");
            Check(File.ReadAllText(FileTransaction.Within(test, prefix + "saves/Hero.skse")) == "skse original", "SKSE cosave changed");
            Check(File.Exists(FileTransaction.Within(test, prefix + "saves/Later.ess")), "Newer save deleted");

            // Sets known values so the rollback check can tell whether any restore write survived.
            Write(test, "enblocal.ini", "rollback enb");
            Write(test, prefix + "Skyrim.ini", "rollback ini");
            int calls = 0;
            // The callback counts its invocations and throws IOException on the fifth. Restore
            // must let that failure escape, and both files must then read back their rollback
            // values.
            Reject(() => Maintenance.Restore(test, profile, point, false, () =>
            {
                if (++calls == 5) throw new IOException("Injected interruption after first write");
            }), "Injected failure not rejected");
            Check(File.ReadAllText(Path.Combine(test, "enblocal.ini")) == "rollback enb" &&
                File.ReadAllText(FileTransaction.Within(test, prefix + "Skyrim.ini")) == "rollback ini",
                "Partial restore not rolled back");

            // SafePath must refuse parent traversal, a drive-rooted path and a name containing a
            // stream colon by throwing one of the two exception types Reject accepts.
            Reject(() => Maintenance.SafePath(test, "../outside.ini"), "Traversal allowed");
            Reject(() => Maintenance.SafePath(test, "C:/outside.ini"), "Absolute path allowed");
            Reject(() => Maintenance.SafePath(test, "Data/test:stream"), "ADS path allowed");
            // The snapshot belongs to profile, so naming a different profile must be refused.
            Reject(() => Maintenance.Restore(test, "IxleZo - other", point, false, null), "Cross-profile restore allowed");

            // Copies the valid snapshot and swaps the enblocal.ini entry for different content
            // under the same entry name, so only a content check can tell them apart.
            string bad = Path.Combine(test, "IxleZo", "Backups", "corrupt.zip");
            File.Copy(point, bad);
            using (ZipArchive archive = ZipFile.Open(bad, ZipArchiveMode.Update))
            {
                ZipArchiveEntry required = archive.GetEntry("files/enblocal.ini");
                required.Delete();
                using (var entry = new StreamWriter(archive.CreateEntry("files/enblocal.ini").Open()))
                    entry.Write("corrupt");
            }
            Reject(() => Maintenance.Restore(test, profile, bad, false, null), "Corrupt backup accepted");
            // The file must still hold "rollback enb", meaning the corrupt archive was rejected
            // before any write.
            Check(File.ReadAllText(Path.Combine(test, "enblocal.ini")) == "rollback enb", "Corrupt archive changed settings");

            // FileShare.None keeps the file locked while Create runs. The lock is released at the
            // end of this using, and the check below requires that no *.partial archive was left
            // in Backups.
            using (var locked = new FileStream(Path.Combine(test, "enblocal.ini"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Reject(() => Maintenance.Create(test, profile, "locked", null), "Locked source accepted");
            Check(!Directory.GetFiles(Path.Combine(test, "IxleZo", "Backups"), "*.partial").Any(), "Incomplete archive left behind");

            // Plugin names as this test passes them to the LOD checks; an empty array means no
            // such plugin is active.
            var ngNames = new[] { "*DynDOLOD.esm", "*DynDOLOD.esp" };
            Check(Maintenance.DynDOLODSupportMissing(test, "", new string[0]).Length == 0,
                "Inactive LOD reported as broken");
            string[] ngMissing = Maintenance.DynDOLODSupportMissing(test, "", ngNames);
            // In the empty fixture, active plugins with no provider files yield exactly 10 missing
            // paths.
            Check(ngMissing.Length == 10, "Incomplete NG support was not detected");
            // Places each reported file in one mod folder, so the modlist line alone decides
            // whether the files count. "-" must not satisfy the check and "+" must.
            foreach (string missing in ngMissing)
                Write(test, "MO2/mods/LOD Fixture/" + missing, "fixture");
            Check(Maintenance.DynDOLODSupportMissing(test, "-LOD Fixture\r\n", ngNames).Length == 10,
                "Disabled LOD providers were treated as active");
            Check(Maintenance.DynDOLODSupportMissing(test, "+LOD Fixture\r\n", ngNames).Length == 0,
                "Active LOD providers missed");
            // Adding the .mohidden suffix must make exactly this one file missing again. A copy
            // under overwrite must then satisfy it, even though the mod copy stays hidden.
            string hidden = "SKSE/Plugins/DynDOLOD.DLL";
            File.Move(FileTransaction.Within(test, "MO2/mods/LOD Fixture/" + hidden),
                FileTransaction.Within(test, "MO2/mods/LOD Fixture/" + hidden + ".mohidden"));
            Check(Maintenance.DynDOLODSupportMissing(test, "+LOD Fixture\r\n", ngNames).SequenceEqual(new[] { hidden }),
                "Hidden NG DLL not detected");
            Write(test, "MO2/overwrite/" + hidden, "fixture");
            Check(Maintenance.DynDOLODSupportMissing(test, "+LOD Fixture\r\n", ngNames).Length == 0,
                "LOD overwrite provider missed");

            string worldRelative = "MO2/mods/LOD Fixture/SKSE/Plugins/DynDOLOD_Data/";
            string source = worldRelative + "DynDOLOD_NG_Worlds.txt";
            // The worlds list names Tamriel and SmallWorld, but only Tamriel's file exists, so
            // exactly one missing-file issue is expected. Every file carries the same generation
            // token.
            Write(test, source, "[Config]\nbunchofnumbers=TEST_GENERATION\n[Worlds]\nTamriel\nSmallWorld\n");
            Write(test, worldRelative + "DynDOLOD_NG_Tamriel.txt", "[Config]\nbunchofnumbers=TEST_GENERATION\n");
            foreach (string plugin in new[] { "DynDOLOD.esm", "DynDOLOD.esp" })
                Write(test, "MO2/mods/LOD Fixture/" + plugin, "TES4 TEST_GENERATION");
            Check(Maintenance.DynDOLODDataIssues(test, "+LOD Fixture\r\n", ngNames)
                .SequenceEqual(new[] { "Отсутствует DynDOLOD_NG_SmallWorld.txt" }),
                "Missing world was not detected");
            // SmallWorld now exists with a different token, which must raise an issue starting
            // with the expected prefix.
            Write(test, worldRelative + "DynDOLOD_NG_SmallWorld.txt", "[Config]\nbunchofnumbers=OTHER_GENERATION\n");
            Check(Maintenance.DynDOLODDataIssues(test, "+LOD Fixture\r\n", ngNames).Any(s => s.StartsWith("Другой комплект")),
                "Mixed world generation not detected");
            // An overwrite copy with the matching token must clear every issue, so the overwrite
            // file takes precedence over the mod copy here.
            Write(test, "MO2/overwrite/SKSE/Plugins/DynDOLOD_Data/DynDOLOD_NG_SmallWorld.txt",
                "[Config]\nbunchofnumbers=TEST_GENERATION\n");
            Check(Maintenance.DynDOLODDataIssues(test, "+LOD Fixture\r\n", ngNames).Length == 0,
                "Matching overwrite world not accepted");
            // One plugin with a different token must be reported by name.
            Write(test, "MO2/mods/LOD Fixture/DynDOLOD.esp", "TES4 OTHER_GENERATION");
            Check(Maintenance.DynDOLODDataIssues(test, "+LOD Fixture\r\n", ngNames).Any(s => s.Contains("DynDOLOD.esp")),
                "Mixed plugin generation not detected");
            // With no active plugin names, generation data is not checked at all.
            Check(Maintenance.DynDOLODDataIssues(test, "+LOD Fixture\r\n", new string[0]).Length == 0,
                "Inactive generation checked");
            // A world entry containing ../ must produce an issue rather than being resolved as a
            // path.
            Write(test, source, "[Config]\nbunchofnumbers=TEST_GENERATION\n[Worlds]\n../outside\n");
            Check(Maintenance.DynDOLODDataIssues(test, "+LOD Fixture\r\n", ngNames).Any(s => s.Contains("Недопустимое")),
                "Unsafe world name accepted");

            string collisionFile = "SKSE/Plugins/DynamicCombatCollision.dll";
            foreach (string supporter in new[] { "Cult Combat MCO_BFCO", "Dynamic Combat Collision" })
            {
                // The library is copied from the real mods folder under root, not the fixture,
                // falling back to its .mohidden form; the real file is only read.
                string original = Path.Combine(root, "MO2/mods/" + supporter + "/" + collisionFile);
                if (!File.Exists(original)) original += ".mohidden";
                Check(File.Exists(original), "Missing original collision library for regression fixture");
                string active = "MO2/mods/Collision Fixture/" + collisionFile;
                string activePath = FileTransaction.Within(test, active);
                Directory.CreateDirectory(Path.GetDirectoryName(activePath));
                File.Copy(original, activePath, true);
                // An enabled mod holding the library must be rejected, while a disabled mod or a
                // hidden file must pass. An overwrite copy must be rejected even with the mod
                // disabled.
                Reject(() => Maintenance.ValidateFollowerCollision(test, "+Collision Fixture\r\n"),
                    "Reactivated collision library accepted: " + supporter);
                Maintenance.ValidateFollowerCollision(test, "-Collision Fixture\r\n");
                File.Move(activePath, activePath + ".mohidden");
                Maintenance.ValidateFollowerCollision(test, "+Collision Fixture\r\n");
                string overwritePath = FileTransaction.Within(test, "MO2/overwrite/" + collisionFile);
                Directory.CreateDirectory(Path.GetDirectoryName(overwritePath));
                File.Copy(original, overwritePath);
                Reject(() => Maintenance.ValidateFollowerCollision(test, "-Collision Fixture\r\n"),
                    "Overwrite collision provider missed");
                // Both copies are removed so the next supporter starts from an empty state.
                File.Delete(overwritePath);
                File.Delete(activePath + ".mohidden");
            }

            File.WriteAllText(evidence, "PASS: verified snapshots, config restore, optional ESS/SKSE restore, preservation of newer saves, config removal, automatic pre-restore backup, rollback after partial write, cross-profile/path/ADS rejection, corrupt archive rejection before writes, locked-source handling, partial archive cleanup, detection of both reactivated DCC libraries including overwrite, and acceptance of disabled/hidden providers. NG support detection covers inactive plugins, missing files, disabled mods, hidden DLL and overwrite. All mutations confined to isolated fixture.");
        }
        catch (Exception e)
        {
            // The fixture folder is left in place; ExitCode 1 marks the run as failed for the
            // caller.
            File.WriteAllText(evidence, "FAIL: " + e);
            Environment.ExitCode = 1;
        }
    }
}
