/*
 * Runs black-box checks of the ModexCompatibility theme repair against throwaway mod-manager
 * layouts built under a unique work folder. Each scenario copies the real DLL into a fresh fixture
 * and snapshots the bytes on disk. It then drives Plan, AllowedChange, Overlay and the
 * DistributionSetupJournal commit, recover and restore calls, and checks that only the expected
 * theme file changed. A failing Check, or a Reject whose action does not throw IOException,
 * throws. The catch in Run turns that into a FAIL line in the log file and exit code 1. Passing
 * groups append PASS lines in order, so the log also shows how far a failed run got.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>Black-box fixtures for the exact Modex theme bridge.</summary>
internal static class ModexCompatibilityTests
{
    /// <summary>
    /// Mod folder holding the pinned DLL and the canonical theme location; Output and Overwrite are
    /// the other two providers a theme can come from.
    /// </summary>
    private const string Base = "MO2/mods/Modex - A Mod Explorer Menu -/";
    private const string Output = "MO2/mods/Player Output/";
    private const string Overwrite = "MO2/overwrite/";
    /// <summary>
    /// Every fixture path goes through SafePath with the scenario root, so relative paths like Base
    /// + "..." resolve inside that root.
    /// </summary>
    private static string At(string root, string path)
    { return DistributionProtocol.SafePath(root, path, true); }
    private static void Put(string root, string path, string text)
    { FileTransaction.Write(At(root, path), FileTransaction.Bytes(text)); }
    private static byte[] Read(string root, string path)
    { return FileTransaction.Read(At(root, path)); }
    private static void Check(bool ok, string why)
    { if (!ok) throw new Exception(why); }
    /// <summary>
    /// Counts as rejected only when the action throws IOException. Any other exception escapes to
    /// Run's catch and fails the run. A normal return also fails, with an "Accepted" message.
    /// </summary>
    private static void Reject(Action action, string why)
    {
        try { action(); }
        catch (IOException) { return; }
        throw new Exception("Accepted: " + why);
    }
    /// <summary>
    /// Builds one scenario: the DLL under Base and an ini selecting profile Player. Player's
    /// modlist puts Player Output above Modex and lists a disabled mod. It also writes a save, user
    /// data and blacklist files in Overwrite, and a frame-generation ini, which later checks must
    /// find untouched.
    /// </summary>
    private static string Fixture(string work, string name, byte[] dll)
    {
        string root = Path.Combine(work, name);
        Directory.CreateDirectory(root);
        FileTransaction.Write(At(root, Base + "SKSE/Plugins/Modex.dll"), dll);
        Put(root, "MO2/ModOrganizer.ini", "[General]\r\nselected_profile=Player\r\n");
        Put(root, "MO2/profiles/Player/modlist.txt",
            "# High priority first\r\n+Player Output\r\n+Modex - A Mod Explorer Menu -\r\n-Personal Disabled\r\n");
        Put(root, "MO2/profiles/Player/saves/Personal.ess", "ESS sentinel");
        Put(root, Overwrite + "Interface/Modex/user/userdata.json", "{\"favorite\":\"keep\"}");
        Put(root, Overwrite + "Interface/Modex/user/blacklist.json", "{\"keep\":true}");
        Put(root, "enbseries/enbframegeneration.ini", "[FRAME GENERATION]\r\nFrameGenerationMode=1\r\n");
        return root;
    }
    /// <summary>
    /// Maps every file path to its bytes, excluding anything under the update journal folder, so
    /// journal files written by commits do not count as personal changes.
    /// </summary>
    private static Dictionary<string, byte[]> Snapshot(string root)
    {
        return Directory.GetFiles(root, "*", SearchOption.AllDirectories)
            .Where(p => p.IndexOf("\\.velrelix-update\\", StringComparison.OrdinalIgnoreCase) < 0)
            .ToDictionary(p => p, File.ReadAllBytes);
    }
    /// <summary>
    /// Only compares files present in the snapshot, so newly created files go unnoticed; scenarios
    /// that care compare snapshot counts separately.
    /// </summary>
    private static void Same(Dictionary<string, byte[]> snapshot)
    {
        Check(snapshot.All(p => FileTransaction.Equal(p.Value, FileTransaction.Read(p.Key))),
            "Personal bytes changed");
    }
    /// <summary>
    /// Builds a journal record in the "applying" state from a plan; Before is null when the target
    /// did not exist, so recovery must delete rather than restore it.
    /// </summary>
    private static DistributionSetupLog Log(FileChange[] plan)
    {
        return new DistributionSetupLog { State = "applying", Files = plan.Select(c => new DistributionSetupEntry {
            Path = c.Path, Before = c.Before == null ? null : Convert.ToBase64String(c.Before),
            After = Convert.ToBase64String(c.After) }).ToArray() };
    }
    public static void Run(string root)
    {
        string workRoot = root;
        // The six hex characters from a new GUID keep each run's scenarios in a separate work
        // folder.
        string dir = "_CodexNotes/modex-"; string work = At(workRoot, dir + Guid.NewGuid().ToString("N").Substring(0, 6));
        string log = At(root, "_CodexNotes/modex-compatibility-tests.txt");
        Directory.CreateDirectory(work);
        var results = new List<string>();
        try
        {
            // The DLL comes from the real install under root, not from a fixture, and must match
            // the pinned digest before any scenario uses it.
            byte[] legacy = Read(root, Base + "SKSE/Plugins/Modex.dll");
            Check(legacy != null && DistributionProtocol.Hash(legacy) ==
                "22ba9ebe8b2f800cdce54f9277d4d6e02bc01e7f52ea867558c28d4642e1fead",
                "Exact published Modex 2.0 DLL fixture missing");
            // The built-in theme must be exactly 1889 bytes with the pinned digest, since every
            // applied change is compared against these bytes.
            byte[] officialTheme = ModexCompatibility.DefaultTheme();
            Check(officialTheme.Length == 1889 && DistributionProtocol.Hash(officialTheme) ==
                "7a5b8629ca94ccf5eccfcc6af9155e51f64af6c3ff74a3a50805d7461f33d4db", "Wrong official theme");
            // Empty accepts a bare object, one padded with whitespace and line breaks, and one led
            // by a byte order mark.
            foreach (string text in new[] { "{}", " { \r\n\t } ", "\uFEFF{}" })
                Check(ModexCompatibility.Empty(FileTransaction.Bytes(text)), "Empty object unrecognized");
            // Text that is not exactly one empty object, including two concatenated objects,
            // counts as custom and must be kept.
            foreach (string text in new[] { "", "null", "[]", "{broken}", "{\"FRAME\":[]}", "{} {}" })
                Check(!ModexCompatibility.Empty(FileTransaction.Bytes(text)), "Custom/malformed theme classified empty");
            Check(!ModexCompatibility.Empty(new byte[] { 0xff, 0xff }), "Invalid encoding classified empty");

            // For "missing" no theme is written, so the change is expected at the canonical Base
            // path; otherwise it goes where the empty theme was placed.
            foreach (string location in new[] { "missing", "canonical", "output", "overwrite" })
            {
                string scenario = Fixture(work, location, legacy);
                string target = (location == "output" ? Output :
                    location == "overwrite" ? Overwrite : Base) + "Interface/Modex/user/themes/default.json";
                // The empty theme carries a BOM and mixed whitespace, so provider detection has to
                // use Empty rather than a byte comparison.
                if (location != "missing") Put(scenario, target, "\uFEFF { \r\n }\t");
                var before = Snapshot(scenario);
                // Planning must yield exactly one change, and the Same call that follows confirms
                // planning itself wrote nothing.
                FileChange[] plan = ModexCompatibility.Plan(scenario, null);
                Check(plan.Length == 1 && plan[0].Path.Equals(target, StringComparison.OrdinalIgnoreCase),
                    "Wrong effective provider: " + location);
                Check(ModexCompatibility.AllowedChange(scenario, plan[0].Path, plan[0].Before, plan[0].After, null),
                    "Valid change denied");
                Same(before);
                DistributionSetupJournal.CommitPost(scenario, plan);
                Check(FileTransaction.Equal(Read(scenario, target), officialTheme), "Incorrect applied bytes");
                // After commit the theme equals the template, so a second plan must find nothing
                // to do.
                Check(ModexCompatibility.Plan(scenario, null).Length == 0, "Repeat writes");
                // Every file except the target must keep its bytes, including saves and the
                // frame-generation ini.
                Same(before.Where(p => !p.Key.Equals(At(scenario, target), StringComparison.OrdinalIgnoreCase))
                    .ToDictionary(p => p.Key, p => p.Value));
                DistributionSetupJournal.Restore(scenario);
                Same(before);
                // When the theme did not exist before, restore has to delete it rather than leave
                // the template behind.
                if (location == "missing") Check(Read(scenario, target) == null, "Rollback did not remove new theme");
                // Restoring a second time must finish without throwing, since any exception ends
                // the run as FAIL.
                DistributionSetupJournal.Restore(scenario);
            }
            results.Add("PASS exact upstream theme, empty object/BOM/whitespace, missing/canonical/enabled " +
                "output/overwrite providers, original bytes backed up, no-op repeat, exact rollback, personal " +
                "settings/saves/FG unchanged");
            // Each of these bodies was shown above not to be empty, so a theme in Overwrite
            // holding them must produce no change.
            foreach (string nonEmpty in new[] { "{\"custom\":true}", "{broken}", "[]", "null", "" })
            {
                string scenario = Fixture(work, "custom-" + Guid.NewGuid().ToString("N").Substring(0, 6), legacy);
                Put(scenario, Overwrite + "Interface/Modex/user/themes/default.json", nonEmpty);
                var before = Snapshot(scenario);
                Check(ModexCompatibility.Plan(scenario, null).Length == 0, "Replaced personal/malformed file");
                Same(before);
            }
            {
                string scenario = Fixture(work, "custom-selection", legacy);
                // Settings naming a different theme make default.json unused, so even an empty
                // default is left alone; an empty settings object falls back to default.
                Put(scenario, Overwrite + "Interface/Modex/user/settings.json", "{\"Modex Theme\":\"personal\"}");
                Put(scenario, Overwrite + "Interface/Modex/user/themes/default.json", "{}");
                Check(ModexCompatibility.Plan(scenario, null).Length == 0, "Changed unselected default theme");
                Put(scenario, Overwrite + "Interface/Modex/user/settings.json", "{}");
                Check(ModexCompatibility.Plan(scenario, null).Length == 1,
                    "Fallback default selection ignored");
                Put(scenario, "MO2/profiles/Player/modlist.txt", "-Modex - A Mod Explorer Menu -\n");
                Check(ModexCompatibility.Plan(scenario, null).Length == 0, "Changed disabled Modex");
                Put(scenario, "MO2/profiles/Player/modlist.txt", "+Modex - A Mod Explorer Menu -\n");
                // Flipping one bit of the last DLL byte breaks the digest match, which must stop
                // any plan.
                var other = (byte[])legacy.Clone(); other[other.Length - 1] ^= 0x01;
                FileTransaction.Write(At(scenario, Base + "SKSE/Plugins/Modex.dll"), other);
                Check(ModexCompatibility.Plan(scenario, null).Length == 0, "Changed unknown Modex DLL version");
                // Player's Output holds a personal theme while profile Other uses Empty Output
                // with an empty theme. The one change must target Empty Output, because writing to
                // the shared Overwrite folder would also mask Player's theme.
                string two = Fixture(work, "two-profiles", legacy);
                Put(two, Output + "Interface/Modex/user/themes/default.json", "{\"personal\":true}");
                Put(two, "MO2/profiles/Other/modlist.txt", "+Empty Output\n+Modex - A Mod Explorer Menu -\n");
                Put(two, "MO2/mods/Empty Output/Interface/Modex/user/themes/default.json", "{}");
                var unsafePlan = ModexCompatibility.Plan(two, null);
                Check(unsafePlan.Length == 1 && unsafePlan[0].Path.StartsWith("MO2/mods/Empty Output/"),
                    "Global overwrite masked another hero's custom theme");
                // A third profile sharing Empty Output must not produce a second change for the
                // same file.
                Put(two, "MO2/profiles/Third/modlist.txt", "+Empty Output\n+Modex - A Mod Explorer Menu -\n");
                Check(ModexCompatibility.Plan(two, null).Length == 1, "Shared provider duplicated");
            }
            results.Add("PASS nonempty/malformed/personal themes and alternate selected theme retained; " +
                "disabled/unknown DLL skipped; multiple heroes and shared providers do not mask custom themes");
            {
                string scenario = Fixture(work, "retained-ambiguous-profiles", legacy);
                // Player's list starts with a BOM and lists Modex before Player Output; the theme
                // still lives only in Player Output.
                Put(scenario, "MO2/profiles/Player/modlist.txt",
                    "\uFEFF+Modex - A Mod Explorer Menu -\r\n+Player Output\r\n");
                Put(scenario, Output + "Interface/Modex/user/themes/default.json", "{}");
                // The Unrelated profile has Modex disabled, so its repeated and escaping rows must
                // not be validated or named in the skip reason.
                Put(scenario, "MO2/profiles/Unrelated/modlist.txt",
                    "-Modex - A Mod Explorer Menu -\n+Unrelated Output\n+Repeated\n+Repeated\n+../Unrelated\n");
                Put(scenario, "MO2/profiles/Duplicate/modlist.txt",
                    "+Duplicate Output\n+Modex - A Mod Explorer Menu -\n+Modex - A Mod Explorer Menu -\n");
                Put(scenario, "MO2/profiles/Malformed/modlist.txt",
                    "+Malformed Output\n+Modex - A Mod Explorer Menu -\n+../Escape\n");
                Put(scenario, "MO2/profiles/Contradictory/modlist.txt",
                    "+Contradictory Output\n+Modex - A Mod Explorer Menu -\n-Modex - A Mod Explorer Menu -\n");
                // Each invalid profile's own output gets an empty theme, so any write to them
                // would show in the snapshot comparison.
                foreach (string invalidOutput in new[] {
                    "Unrelated Output", "Duplicate Output", "Malformed Output", "Contradictory Output"
                })
                    Put(scenario, "MO2/mods/" + invalidOutput + "/Interface/Modex/user/themes/default.json", "{}");
                var protectedFiles = Snapshot(scenario);
                FileChange[] retained = ModexCompatibility.Plan(scenario, null);
                Check(retained.Length == 1 && retained[0].Path.Equals(
                    Output + "Interface/Modex/user/themes/default.json", StringComparison.OrdinalIgnoreCase),
                    "Retained ambiguous profile blocked or redirected valid selected profile repair");
                // The skip reason must name the Duplicate, Malformed and Contradictory profiles,
                // while leaving Unrelated out.
                Check(ModexCompatibility.LastSkipReason != null && new[] { "Duplicate", "Malformed", "Contradictory" }
                    .All(n => ModexCompatibility.LastSkipReason.Contains(n)) &&
                    !ModexCompatibility.LastSkipReason.Contains("Unrelated"),
                    "Ambiguous participating profiles were not individually reported, or unrelated profile was validated");
                Same(protectedFiles);
                DistributionSetupJournal.CommitPost(scenario, retained);
                Check(FileTransaction.Equal(Read(scenario, Output + "Interface/Modex/user/themes/default.json"), officialTheme),
                    "Valid BOM selected profile was not repaired");
                Same(protectedFiles.Where(p => !p.Key.Equals(
                    At(scenario, Output + "Interface/Modex/user/themes/default.json"), StringComparison.OrdinalIgnoreCase))
                    .ToDictionary(p => p.Key, p => p.Value));
                // Same cannot see new files, so the count check catches files created while the
                // profiles were skipped.
                Check(Snapshot(scenario).Count == protectedFiles.Count, "Unrelated files added while skipping retained profiles");
                Check(ModexCompatibility.Plan(scenario, null).Length == 0, "Skipped profile produced a change on repeat");
                DistributionSetupJournal.Restore(scenario);
                Same(protectedFiles);
            }
            results.Add("PASS valid BOM selected profile repaired alongside unrelated duplicate/invalid rows without Modex; " +
                "duplicate, malformed and contradictory active Modex profiles individually skipped and reported; no unrelated " +
                "writes; repeat and rollback exact");
            {
                string scenario = Fixture(work, "alternative-paths", legacy);
                // The ini moves the base directory under Storage and derives the mod, profile and
                // overwrite folders through the %BASE_DIR% placeholder, using forward slashes.
                string other = "[Settings]\nbase_directory=" + Path.Combine(scenario, "Storage").Replace('\\', '/') +
                    "\nmod_directory=%BASE_DIR%/Mods\nprofiles_directory=%BASE_DIR%/Profiles\noverwrite_directory=%BASE_DIR%/Output\n";
                Put(scenario, "MO2/ModOrganizer.ini", other);
                FileTransaction.Write(At(scenario, "Storage/Mods/Modex - A Mod Explorer Menu -/SKSE/Plugins/Modex.dll"), legacy);
                Put(scenario, "Storage/Profiles/Player/modlist.txt", "+Modex - A Mod Explorer Menu -\n");
                Put(scenario, "Storage/Output/Interface/Modex/user/themes/default.json", "{}");
                FileChange[] alt = ModexCompatibility.Plan(scenario, null);
                Check(alt.Length == 1 && alt[0].Path.StartsWith("Storage/Output/"), "Alternate directories unresolved");
                DistributionSetupJournal.CommitPost(scenario, alt);
                DistributionSetupJournal.Restore(scenario);
                Check(FileTransaction.Decode(Read(scenario, "Storage/Output/Interface/Modex/user/themes/default.json")) == "{}",
                    "Alternate rollback incorrect");
                // The base path is given in the @ByteArray(...) form with each backslash doubled.
                // With no other keys, the remaining folders must still resolve under Storage.
                Put(scenario, "MO2/ModOrganizer.ini", "[Settings]\nbase_directory=@ByteArray(" +
                    Path.Combine(scenario, "Storage").Replace("\\", "\\\\") + ")\n");
                Check(ModexCompatibility.Plan(scenario, null).Length == 1, "ByteArray base path unresolved");
                // An overwrite folder outside the scenario root, holding a lower-case theme path,
                // is a layout Plan must skip with a reason rather than write into.
                string external = Path.Combine(work, "external-player-output");
                Directory.CreateDirectory(external);
                string embedded = Path.Combine(external, "interface/modex/user/themes/default.json");
                Directory.CreateDirectory(Path.GetDirectoryName(embedded));
                File.WriteAllText(embedded, "{}");
                var beforeExternal = Snapshot(external);
                Put(scenario, "MO2/ModOrganizer.ini", "[Settings]\noverwrite_directory=" + external + "\n");
                var beforeScenario = Snapshot(scenario);
                Check(ModexCompatibility.Plan(scenario, null).Length == 0 &&
                    !string.IsNullOrEmpty(ModexCompatibility.LastSkipReason),
                    "Unsupported external layout did not produce an explicit skip state");
                // The startup hook must also leave both trees unchanged in this layout.
                CollectionFixes.ApplyInstalled(scenario);
                Same(beforeScenario);
                Same(beforeExternal);
                // A hand-built change to the canonical theme path must still be refused by
                // CommitPost while the layout is unsupported.
                var forged = new[] { new FileChange(Base + "Interface/Modex/user/themes/default.json",
                    Read(scenario, Base + "Interface/Modex/user/themes/default.json"), officialTheme) };
                Reject(() => DistributionSetupJournal.CommitPost(scenario, forged),
                    "External-layout forged theme commit accepted");
                Same(beforeScenario); Same(beforeExternal);
                Put(scenario, "MO2/profiles/Player/modlist.txt", "-Modex - A Mod Explorer Menu -\n");
                beforeScenario = Snapshot(scenario);
                CollectionFixes.ApplyInstalled(scenario);
                Same(beforeScenario); Same(beforeExternal);
                // A repeated overwrite_directory key is ambiguous, so Plan has to throw
                // IOException instead of choosing one.
                Put(scenario, "MO2/ModOrganizer.ini", "[Settings]\noverwrite_directory=x\noverwrite_directory=y\n");
                Reject(() => ModexCompatibility.Plan(scenario, null), "Ambiguous directory accepted");
            }
            {
                string scenario = Fixture(work, "setup-overlay-paths", legacy);
                // The planned ini change points the overwrite folder at OtherOutput but is not yet
                // written to disk.
                string config = "[Settings]\noverwrite_directory=" + Path.Combine(scenario, "OtherOutput").Replace('\\', '/') + "\n";
                Put(scenario, "OtherOutput/Interface/Modex/user/themes/default.json", "{}");
                var changes = new List<FileChange> { new FileChange("MO2/ModOrganizer.ini",
                    Read(scenario, "MO2/ModOrganizer.ini"), FileTransaction.Bytes(config)) };
                // Overlay plans against the pending ini and appends the theme change after it,
                // giving two changes with the theme in OtherOutput.
                ModexCompatibility.Overlay(scenario, changes);
                Check(changes.Count == 2 && changes[1].Path.StartsWith("OtherOutput/"), "Planned MO2 configuration ignored");
                var before = Snapshot(scenario);
                // Commit applies the ini and theme changes together, and one Restore must bring
                // every snapshot file back.
                DistributionSetupJournal.Commit(scenario, changes, null);
                Check(FileTransaction.Equal(Read(scenario, "OtherOutput/Interface/Modex/user/themes/default.json"), officialTheme),
                    "Setup overlay not applied");
                DistributionSetupJournal.Restore(scenario); Same(before);
            }
            results.Add("PASS bounded alternative base/mod/profile/overwrite paths, Qt ByteArray and BASE_DIR, pending " +
                "portable layout, setup/rollback, external layouts explicitly skipped without writes or blocking startup " +
                "(including disabled Modex), forged external-layout writes rejected, ambiguous paths refused");
            {
                string scenario = Fixture(work, "source-race", legacy);
                Put(scenario, Overwrite + "Interface/Modex/user/themes/default.json", "{}");
                // Plan is taken first, then the profile disables Modex before commit; CommitPost
                // must re-check and refuse, leaving the raced state as it is.
                var plan = ModexCompatibility.Plan(scenario, null);
                Put(scenario, "MO2/profiles/Player/modlist.txt", "-Modex - A Mod Explorer Menu -\n");
                var after = Snapshot(scenario);
                Reject(() => DistributionSetupJournal.CommitPost(scenario, plan), "Profile race accepted");
                Same(after);
                Put(scenario, "MO2/profiles/Player/modlist.txt", "+Modex - A Mod Explorer Menu -\n");
                plan = ModexCompatibility.Plan(scenario, null);
                // The same holds when the theme itself is edited between plan and commit.
                Put(scenario, Overwrite + "Interface/Modex/user/themes/default.json", "{\"later\":true}");
                after = Snapshot(scenario);
                Reject(() => DistributionSetupJournal.CommitPost(scenario, plan), "Theme race accepted");
                Same(after);
            }
            foreach (string ambiguous in new[] {
                "+Modex - A Mod Explorer Menu -\n", "+../Escape\n", "-Modex - A Mod Explorer Menu -\n"
            })
            {
                string scenario = Fixture(work, "ambiguous-race-" + Guid.NewGuid().ToString("N").Substring(0, 6), legacy);
                Put(scenario, Overwrite + "Interface/Modex/user/themes/default.json", "{}");
                var validPlan = ModexCompatibility.Plan(scenario, null);
                Check(validPlan.Length == 1, "Race fixture did not prepare a theme");
                // A valid plan is taken, then the list gains a duplicate, an escaping or a
                // contradicting row; the commit must fail and create no files.
                Put(scenario, "MO2/profiles/Player/modlist.txt", "+Modex - A Mod Explorer Menu -\n" + ambiguous);
                var racedScenario = Snapshot(scenario);
                Reject(() => DistributionSetupJournal.CommitPost(scenario, validPlan),
                    "Profile became ambiguous after plan but theme commit was accepted");
                Same(racedScenario);
                Check(Snapshot(scenario).Count == racedScenario.Count,
                    "Ambiguous pending commit created unrelated files");
            }
            {
                string scenario = Fixture(work, "interrupt", legacy);
                Put(scenario, Overwrite + "Interface/Modex/user/themes/default.json", "{}");
                var before = Snapshot(scenario);
                FileChange[] plan = ModexCompatibility.Plan(scenario, null);
                // An "applying" journal written by hand, plus the target written with the new
                // bytes, mimics a commit cut off mid-way.
                Put(scenario, ".velrelix-update/post-setup/0001.json",
                    DistributionProtocol.Json.Serialize(Log(plan)));
                FileTransaction.Write(At(scenario, plan[0].Path), plan[0].After);
                Check(DistributionSetupJournal.HasPendingPost(scenario), "Interrupted journal not found");
                // Recovery must put back the original empty theme, after which the startup hook
                // applies the template again.
                DistributionSetupJournal.RecoverPost(scenario); Same(before);
                CollectionFixes.ApplyInstalled(scenario);
                Check(FileTransaction.Equal(Read(scenario, plan[0].Path), officialTheme),
                    "Startup hook/retry missing");
                // Running the startup hook again must add no journal file, since the theme already
                // matches.
                int journals = Directory.GetFiles(At(scenario, ".velrelix-update/post-setup"), "*.json").Length;
                CollectionFixes.ApplyInstalled(scenario);
                Check(Directory.GetFiles(At(scenario, ".velrelix-update/post-setup"), "*.json").Length == journals,
                    "Startup repeat writes");
                // Once the user edits the theme after commit, restore must refuse rather than
                // overwrite the newer bytes.
                Put(scenario, plan[0].Path, "{\"later\":true}");
                var later = Snapshot(scenario);
                Reject(() => DistributionSetupJournal.Restore(scenario), "Rollback overwrote later personal theme");
                Same(later);
            }
            {
                string scenario = Fixture(work, "tamper", legacy);
                Put(scenario, Overwrite + "Interface/Modex/user/themes/default.json", "{}");
                // After bytes that differ from the template must be refused even for a valid
                // target.
                Reject(() => DistributionSetupJournal.CommitPost(scenario, new[] {
                    new FileChange(Overwrite + "Interface/Modex/user/themes/default.json",
                        Read(scenario, Overwrite + "Interface/Modex/user/themes/default.json"),
                        FileTransaction.Bytes("{\"not_the_template\":true}")) }), "Unpinned theme accepted");
                // A path outside every known provider must be refused by AllowedChange.
                Check(!ModexCompatibility.AllowedChange(scenario, "IxleZo/Unrelated/Interface/Modex/user/themes/default.json",
                    null, officialTheme, null), "Unrelated target accepted");
            }
            results.Add("PASS profile/theme race rejection including lists becoming duplicate/malformed/contradictory after planning; interrupted recovery/retry, startup bridge and no-op repeat, later personal edit " +
                "rollback protection, pinned after bytes and narrow target allowlist");
            // The work folder path is logged after the verdict, and the scenarios are left on
            // disk.
            File.WriteAllLines(log, results.Concat(new[] { "ALL PASS", work }));
        }
        catch (Exception ex)
        {
            // The failure line records the exception with the PASS lines reached so far. Setting
            // the exit code instead of rethrowing lets the log write finish.
            File.WriteAllLines(log, results.Concat(new[] { "FAIL: " + ex, work }));
            Environment.ExitCode = 1;
        }
    }
}
