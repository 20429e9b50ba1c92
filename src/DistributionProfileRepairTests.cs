/*
 * Runs six installation scenarios, each in its own copy of a fixture game tree under a fresh
 * temporary folder, and checks how profile setup, migration and rollback treat the organizer
 * selection, the launcher pointer and saves. Each mode first seeds a different starting state,
 * then snapshots the organizer ini and launcher pointer. It then installs through
 * DistributionInstallation or DistributionUpdate and verifies the resulting profile. Finally it
 * repeats setup, restores the setup journal and rolls the update back, expecting the original
 * selection to return while new saves survive. Results go to a text file, and any thrown failure
 * sets the process exit code to 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal static class DistributionProfileRepairTests
{
    /// <summary>
    /// Any unmet expectation throws, and the catch in Run turns it into the FAIL report.
    /// </summary>
    static void Check(bool ok, string message)
    {
        if (!ok)
        {
            throw new Exception(message);
        }
    }
    /// <summary>
    /// Resolves relative paths with DistributionProtocol.SafePath, the same helper
    /// DistributionProfiles uses for its own reads.
    /// </summary>
    static string At(string root, string path)
    {
        return DistributionProtocol.SafePath(root, path, true);
    }
    static void Put(string root, string path, string text)
    {
        FileTransaction.Write(At(root, path), FileTransaction.Bytes(text));
    }
    /// <summary>
    /// Recursive copy; File.Copy without an overwrite flag throws if the destination file exists,
    /// so the target must be new, which each mode's fresh folder guarantees.
    /// </summary>
    static void CopyTree(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (string file in Directory.GetFiles(source))
        {
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
        }
        foreach (string folder in Directory.GetDirectories(source))
        {
            CopyTree(folder, Path.Combine(target, Path.GetFileName(folder)));
        }
    }
    /// <summary>
    /// Requires that the organizer selects the current playthrough and that its lists pass the
    /// playthrough, combat and content validators. The profile must also use local saves and have
    /// an empty saves folder, and no update may be left pending. Directory.GetFiles also throws if
    /// the saves folder does not exist.
    /// </summary>
    static void VerifyProfile(string root)
    {
        string expected = Playthroughs.Current(root);
        string profile = "MO2/profiles/" + expected + "/";
        Check(DistributionProfiles.Selected(root) == expected, "MO2 selection differs from launcher selection");
        string modlist = File.ReadAllText(At(root, profile + "modlist.txt"));
        string plugins = File.ReadAllText(At(root, profile + "plugins.txt"));
        Playthroughs.Validate(root, modlist, plugins);
        CombatChoices.Validate(root, modlist, plugins, false);
        ContentMode.Validate(root, modlist, plugins);
        Check(SettingsStore.SectionGet(File.ReadAllText(At(root, profile + "settings.ini")), "General", "LocalSaves") == "true",
            "New profile uses shared saves");
        Check(Directory.GetFiles(At(root, profile + "saves")).Length == 0, "Old save leaked into new profile");
        Check(!File.Exists(At(root, ".velrelix-update/pending.json")), "Payload left pending");
    }
    public static void Run(string root)
    {
        // A Guid in "N" format gives each run a distinct folder, so copies never collide with an
        // earlier run's files.
        string temporary = At(root, "_CodexNotes/profile-repair-tests/" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temporary);
        List<string> output = new List<string>();
        try
        {
            string templateRoot = At(root, "_CodexNotes/combat-choice-20261009/fixtures/798a00fa0ab14f939990d615dd4d1979");
            // Modes differ only in starting state: whether the ini exists and selects a profile,
            // whether a launcher pointer exists, which extra profiles are present, and how
            // installation is driven.
            foreach (string mode in new string[] { "missing-profiles", "explicit-new-game", "fresh-install", "seeded-fresh-install", "legacy-completion", "failed-setup" })
            {
                string test = Path.Combine(temporary, mode);
                Directory.CreateDirectory(test);
                foreach (string folder in new string[] { "Data", "MO2/mods", "MO2/overwrite" })
                {
                    CopyTree(At(templateRoot, folder), At(test, folder));
                }
                File.Copy(At(templateRoot, "Skyrim.ccc"), At(test, "Skyrim.ccc"));
                CopyTree(At(root, "IxleZo/Defaults/Profile"), At(test, "IxleZo/Defaults/Profile"));
                // By default the ini selects a profile that is never created in the test tree.
                // fresh-install keeps the ini without a selection line, and seeded-fresh-install
                // writes no ini at all.
                string oldOrganizer = "[General]\r\nselected_profile=@ByteArray(IxleZo - 20261006-161853-c563)\r\ngamePath=@ByteArray(C:/Old/Skyrim)\r\n";
                if (mode == "fresh-install")
                {
                    oldOrganizer = "[General]\r\ngamePath=@ByteArray(C:/Old/Skyrim)\r\n";
                }
                if (mode != "seeded-fresh-install")
                {
                    Put(test, "MO2/ModOrganizer.ini", oldOrganizer);
                }
                // Except in the two fresh-install modes, the launcher pointer names a character
                // with no matching profile.
                if (mode != "fresh-install" && mode != "seeded-fresh-install")
                {
                    Put(test, "_CodexNotes/launcher-profile.txt", "IxleZo - missing character");
                }
                if (mode == "explicit-new-game")
                {
                    // A broken old profile with sentinel lists and a save/co-save pair; after
                    // setup it must be byte-for-byte unchanged.
                    foreach (string name in new string[] { "modlist.txt", "plugins.txt", "loadorder.txt" })
                    {
                        Put(test, "MO2/profiles/Broken old/" + name, "old profile sentinel");
                    }
                    Put(test, "MO2/profiles/Broken old/saves/Hero.ess", "original save");
                    Put(test, "MO2/profiles/Broken old/saves/Hero.skse", "original co-save");
                }
                else if (mode == "missing-profiles")
                {
                    // A save in a profile without lists, which must survive setup.
                    Put(test, "MO2/profiles/Orphan/saves/Hero.ess", "orphaned save");
                }
                // Snapshots taken before any setup; a null launcher value stands for an absent
                // file and is compared the same way after rollback.
                string oldLauncher = File.Exists(At(test, "_CodexNotes/launcher-profile.txt"))
                    ? File.ReadAllText(At(test, "_CodexNotes/launcher-profile.txt")) : null;
                byte[] oldOrganizerBytes = FileTransaction.Read(At(test, "MO2/ModOrganizer.ini"));
                // The release carries no files or chunks, so in most modes installation only
                // configures profiles; the seeded and legacy modes replace these arrays.
                DistributionRelease release = new DistributionRelease { Format = 1, Product = "WELBELIO",
                    Channel = "preview", Version = "profile-repair-test", Sequence = 1, Files = new DistributionFile[] { }, Chunks = new DistributionChunk[] { } };
                // NewGame is set by hand only for explicit-new-game, yet the check after setup
                // expects it true in every mode except legacy-completion.
                DistributionPlan plan = new DistributionPlan { Root = test, Release = release, NewGame = mode == "explicit-new-game" };
                if (mode == "seeded-fresh-install")
                {
                    // The release itself supplies an ini that selects a new profile and copies of
                    // the default profile lists, all with policy "seed".
                    Dictionary<string, byte[]> seeded = new Dictionary<string, byte[]>();
                    seeded.Add("MO2/ModOrganizer.ini", FileTransaction.Bytes(
                        "[General]\r\nselected_profile=@ByteArray(Velrelix 2.2 - Personal 18+)\r\ngamePath=@ByteArray(C:/Old/Skyrim)\r\n"));
                    foreach (string name in new string[] { "modlist.txt", "plugins.txt", "loadorder.txt" })
                    {
                        seeded.Add("MO2/profiles/Velrelix 2.2 - Personal 18+/" + name,
                            FileTransaction.Read(At(test, "IxleZo/Defaults/Profile/" + name)));
                    }
                    // Each seeded file is a single chunk whose hash equals the file's own hash.
                    release.Files = seeded.Select(x => new DistributionFile { Path = x.Key,
                        Hash = DistributionProtocol.Hash(x.Value), Size = x.Value.Length, Policy = "seed",
                        Chunks = new string[] { DistributionProtocol.Hash(x.Value) } }).ToArray();
                    // Grouping by hash yields one chunk entry per distinct content, so identical
                    // files never produce duplicate chunk hashes.
                    release.Chunks = seeded.Values.GroupBy(x => DistributionProtocol.Hash(x)).Select(x => new DistributionChunk
                    {
                        Hash = x.Key, StoredHash = x.Key, Size = x.First().Length, StoredSize = x.First().Length,
                        Offset = 0, Pack = "packs/" + x.Key + ".pack"
                    }).ToArray();
                    // Scan rebuilds the plan from the release and the tree, replacing the
                    // hand-built plan.
                    plan = DistributionUpdate.Scan(test, release, System.Threading.CancellationToken.None, null, false);
                    foreach (byte[] content in seeded.Values)
                    {
                        // Each content is staged under its hash before the profile is captured and
                        // installation runs.
                        FileTransaction.Write(At(test, ".velrelix-update/staged/" + DistributionProtocol.Hash(content)), content);
                    }
                    DistributionInstallation.CaptureProfile(plan);
                    // With only seeded files and no prior ini, the scan and capture must mark the
                    // plan as a new game.
                    Check(plan.NewGame, "Empty target was not classified for isolated official profile creation");
                }
                if (mode == "failed-setup")
                {
                    bool failed = false;
                    try
                    {
                        // The delegate in the verification slot throws, so setup fails after
                        // changing the selection.
                        DistributionInstallation.ApplyAndConfigure(plan, null, null, null,
                            delegate { throw new IOException("injected final verification error"); }, null);
                    }
                    catch (IOException)
                    {
                        failed = true;
                    }
                    // The ini and pointer must match their original text exactly, and no setup
                    // marker may remain.
                    Check(failed && File.ReadAllText(At(test, "MO2/ModOrganizer.ini")) == oldOrganizer
                        && File.ReadAllText(At(test, "_CodexNotes/launcher-profile.txt")) == oldLauncher,
                        "Failed setup did not restore original selection");
                    Check(!File.Exists(At(test, ".velrelix-update/setup-pending.json")), "Failed setup left pending marker");
                    output.Add("PASS actual new-profile setup failure rolls back organizer and launcher selection");
                    // The later steps assume a successful setup, so this mode stops here.
                    continue;
                }
                if (mode == "legacy-completion")
                {
                    // One Data file with policy "replace" is staged and applied as an ordinary
                    // update. Migration is then completed, with a documents folder that is never
                    // created, and the profile is verified directly.
                    byte[] legacy = FileTransaction.Bytes("official release marker");
                    string hash = DistributionProtocol.Hash(legacy);
                    release.Files = new DistributionFile[]{new DistributionFile{Path="Data/profile-repair-test.bin",Hash=hash,Size=legacy.Length,Policy="replace",Chunks=new string[]{hash}}};
                    release.Chunks = new DistributionChunk[]{new DistributionChunk{Hash=hash,StoredHash=hash,Size=legacy.Length,StoredSize=legacy.Length,Offset=0,Pack="packs/"+hash+".pack"}};
                    plan=DistributionUpdate.Scan(test,release,System.Threading.CancellationToken.None,null,false);
                    FileTransaction.Write(At(test,".velrelix-update/staged/"+hash),legacy);
                    DistributionUpdate.Apply(plan,null,null,null,null,null,null);
                    DistributionMigration.CompleteWithDocuments(test,Path.Combine(temporary,"unused documents"));
                    VerifyProfile(test);
                }
                else
                {
                    // VerifyProfile is passed as the final verification step, so it runs inside
                    // installation while the new profile is active.
                    DistributionInstallation.ApplyAndConfigure(plan, null, null, null, delegate { VerifyProfile(test); }, null);
                }
                Check((plan.NewGame || mode=="legacy-completion") && !File.Exists(At(test, ".velrelix-update/setup-pending.json")),
                    "Repair mode or completion marker incorrect");
                // Progress written after setup must survive a second CompleteNewGame with the same
                // profile still selected.
                string chosen = Playthroughs.Current(test);
                string save = "MO2/profiles/" + chosen + "/saves/NewHero.ess";
                Put(test, save, "new progress after installation");
                DistributionMigration.CompleteNewGame(test);
                Check(Playthroughs.Current(test) == chosen && File.ReadAllText(At(test, save)) == "new progress after installation", "Repeated setup reset character progress");
                if (mode == "explicit-new-game")
                {
                    Check(File.ReadAllText(At(test, "MO2/profiles/Broken old/modlist.txt")) == "old profile sentinel"
                        && File.ReadAllText(At(test, "MO2/profiles/Broken old/saves/Hero.ess")) == "original save"
                        && File.ReadAllText(At(test, "MO2/profiles/Broken old/saves/Hero.skse")) == "original co-save",
                        "Old profile/save pair changed");
                }
                if (mode == "missing-profiles")
                {
                    Check(File.ReadAllText(At(test, "MO2/profiles/Orphan/saves/Hero.ess")) == "orphaned save", "Orphaned save lost");
                }
                // The setup journal is restored before the update rollback, and afterwards the ini
                // must equal the snapshot byte for byte.
                DistributionSetupJournal.Restore(test);
                DistributionUpdate.Rollback(test, null);
                byte[] restoredBytes = FileTransaction.Read(At(test, "MO2/ModOrganizer.ini"));
                Check(oldOrganizerBytes == null ? restoredBytes == null : restoredBytes != null
                    && oldOrganizerBytes.SequenceEqual(restoredBytes),
                    "Rollback lost original MO2 selection");
                Check((File.Exists(At(test, "_CodexNotes/launcher-profile.txt")) ? File.ReadAllText(At(test, "_CodexNotes/launcher-profile.txt")) : null) == oldLauncher,
                    "Rollback lost original launcher pointer");
                // Rollback restores selection only; saves made after installation stay in place.
                Check(File.ReadAllText(At(test, save)) == "new progress after installation", "Rollback removed new saves");
                output.Add("PASS " + mode + ": real migration creates and selects current profile, validates plugin dependencies/combat/filter, isolates saves, repeats safely and rolls back selection");
            }
            // The temporary folder is kept, and its path is the last line of the report so the
            // trees can be inspected.
            File.WriteAllLines(At(root, "_CodexNotes/profile-repair-tests.txt"), output.Concat(new string[] { "ALL PASS", temporary }));
        }
        catch (Exception exception)
        {
            // Passes gathered so far are kept, followed by the exception text and the folder path.
            File.WriteAllLines(At(root, "_CodexNotes/profile-repair-tests.txt"), output.Concat(new string[] { "FAIL " + exception, temporary }));
            Environment.ExitCode = 1;
        }
    }
}
