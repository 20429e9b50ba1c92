/*
 * Builds throwaway installation folders on disk and drives the legacy-to-standard profile
 * transition through preview, list building, creation, selection, rollback and full update
 * installs. Throughout, it checks that original profiles, saves and mods keep their file hashes.
 * Run makes one randomly named scope folder, builds a fresh fixture for each scenario and collects
 * PASS, SKIP or FAIL lines in a shared list, which it writes to a results file at the end. Check
 * throws on a false condition and Reject demands an IOException. Any other exception, or an action
 * that Reject sees succeed, ends the run with a FAIL line and exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

internal static class LegacyStandardProfileTests {
    static void Check(bool ok, string message) { if (!ok) throw new Exception(message); }
    /// <summary>
    /// Only an IOException counts as a refusal and ends quietly; any other exception type escapes
    /// as a test failure, and an action that completes normally raises an "Accepted:" failure.
    /// </summary>
    static void Reject(Action action, string message) { try { action(); } catch (IOException) { return; } throw new Exception("Accepted: " + message); }
    /// <summary>
    /// Relative paths use forward slashes and are resolved through SafePath with the flag set to
    /// true before the transactional write, exactly as Read resolves them.
    /// </summary>
    static void Write(string root, string relative, string text) { FileTransaction.Write(DistributionProtocol.SafePath(root, relative, true), FileTransaction.Bytes(text)); }
    static string Read(string root, string relative) { return File.ReadAllText(DistributionProtocol.SafePath(root, relative, true)); }
    /// <summary>
    /// Writes a minimal plugin file: a four-character tag, the body length as an int, an int zero,
    /// twelve zero bytes, then the body. When a master is given, the body is one "MAST" record
    /// holding a ushort length that counts the trailing NUL, then the ASCII name and NUL. For
    /// "Skyrim.esm" (10 chars) the length field is 11 and the body is 4 + 2 + 11 = 17 bytes.
    /// </summary>
    static void Plugin(string root, string relative, string master = null) {
        using (var body = new MemoryStream()) {
            // The writer is built with leaveOpen true, so disposing it leaves the body stream open
            // for the length and ToArray calls below.
            if (master != null) using (var writer = new BinaryWriter(body, System.Text.Encoding.ASCII, true)) {
                writer.Write(System.Text.Encoding.ASCII.GetBytes("MAST"));
                writer.Write((ushort)(master.Length + 1));
                writer.Write(System.Text.Encoding.ASCII.GetBytes(master + "\0"));
            }
            using (var output = new MemoryStream())
            using (var writer = new BinaryWriter(output)) {
                writer.Write(System.Text.Encoding.ASCII.GetBytes("TES4"));
                // The length is taken from the finished body stream, so a plugin without a master
                // gets length 0 and no body bytes.
                writer.Write((int)body.Length);
                writer.Write((int)0);
                writer.Write(new byte[12]);
                writer.Write(body.ToArray());
                FileTransaction.Write(DistributionProtocol.SafePath(root, relative, true), output.ToArray());
            }
        }
    }
    /// <summary>
    /// Creates one installation under directory/name: a default profile, a mod folder for every
    /// listed row, master and plugin files, and a personalised legacy profile. That profile
    /// defaults to the second legacy name and is the selected profile in ModOrganizer.ini.
    /// </summary>
    internal static string Fixture(string directory, string name, string profile = null) {
        string root = Path.Combine(directory, name);
        profile = profile ?? DistributionMigration.Legacy[1];
        Directory.CreateDirectory(root);
        // Default modlist: each row starts with "+" or "-" followed by a mod folder name, CRLF
        // separated.
        string modlist = "+New gameplay\r\n+RaceCompatibility with fixes for SSE\r\n-GRAPHICS_512\r\n-GRAPHICS_512K-2K\r\n+GRAPHICS_1K-2K\r\n+Personal Settings\r\n-Auto Resolution\r\n-ENB Frame Generation\r\n-ENB Anti-Aliasing\r\n+NordenUI 16x9\r\n-NordenUI 21x9\r\n+Smaller HUD with Dot Aim\r\n-IxleZo - FullGrass\r\n";
        Write(root, "IxleZo/Defaults/Profile/modlist.txt", modlist);
        Write(root, "IxleZo/Defaults/Profile/plugins.txt", "*RaceCompatibility.esm\r\n*RaceCompatibilityUSKPOverride.esp\r\n*NewGameplay.esp\r\n");
        Write(root, "IxleZo/Defaults/Profile/loadorder.txt", "RaceCompatibility.esm\r\nRaceCompatibilityUSKPOverride.esp\r\nNewGameplay.esp\r\n");
        // Splitting on '\n' leaves a trailing '\r' that Trim removes, and the empty final piece
        // fails the prefix test. As a result, every listed folder, enabled or not, exists under
        // MO2/mods.
        foreach (string folder in modlist.Split('\n').Select(s => s.Trim()).Where(s => s.StartsWith("+") || s.StartsWith("-")).Select(s => s.Substring(1))) Directory.CreateDirectory(DistributionProtocol.SafePath(root, "MO2/mods/" + folder, true));
        Directory.CreateDirectory(Path.Combine(root, "MO2/overwrite"));
        // Base masters in Data have no master record, so each is 24 header bytes only.
        foreach (string master in new[] { "Skyrim.esm", "Update.esm", "Dawnguard.esm", "HearthFires.esm", "Dragonborn.esm" }) Plugin(root, "Data/" + master, null);
        // Official plugins form a dependency chain: RaceCompatibility.esm needs Skyrim.esm, and
        // the override plugin below needs RaceCompatibility.esm.
        Plugin(root, "MO2/mods/RaceCompatibility with fixes for SSE/RaceCompatibility.esm", "Skyrim.esm");
        Plugin(root, "MO2/mods/RaceCompatibility with fixes for SSE/RaceCompatibilityUSKPOverride.esp", "RaceCompatibility.esm");
        Plugin(root, "MO2/mods/New gameplay/NewGameplay.esp", "Skyrim.esm");
        foreach (string file in new[] { "Skyrim.ini", "SkyrimPrefs.ini", "SkyrimCustom.ini" }) Write(root, "IxleZo/Defaults/Profile/" + file, "[Display]\r\niSize W=1920\r\niSize H=1080\r\nfShadowDistance=3072\r\n[General]\r\nOfficialGameplay=enabled\r\n");
        Write(root, "IxleZo/Defaults/Profile/settings.ini", "[General]\r\nLocalSaves=false\r\nLocalSettings=false\r\n");
        // The personal modlist turns both official gameplay rows off and swaps the texture choice
        // from 1K-2K to 512. It then appends three personal folders. The "-GRAPHICS_512\r\n"
        // pattern includes the line ending so that "-GRAPHICS_512K-2K" is left untouched.
        string custom = modlist.Replace("+New gameplay", "-New gameplay").Replace("+RaceCompatibility with fixes for SSE", "-RaceCompatibility with fixes for SSE").Replace("-GRAPHICS_512\r\n", "+GRAPHICS_512\r\n").Replace("+GRAPHICS_1K-2K", "-GRAPHICS_1K-2K") + "+RaceCompatibility with fixes for SSE 1\r\n+Stances_No_Perk_Lock_MO\r\n+My race\r\n";
        string source = "MO2/profiles/" + profile + "/";
        Write(root, source + "modlist.txt", custom);
        // Personal plugin list: Stances_No_Perk_Lock.esp has no leading '*', and MyRace.esp is a
        // personal plugin that the transition must leave inactive.
        Write(root, source + "plugins.txt", "*RaceCompatibility.esm\r\n*RaceCompatibilityUSKPOverride.esp\r\nStances_No_Perk_Lock.esp\r\n*MyRace.esp\r\n");
        Write(root, source + "loadorder.txt", "RaceCompatibility.esm\r\nRaceCompatibilityUSKPOverride.esp\r\nStances_No_Perk_Lock.esp\r\nMyRace.esp\r\n");
        // Personal prefs mix graphics values (3440, 4321) with gameplay keys and an extra section;
        // Run expects only the graphics keys to reach the new profile.
        Write(root, source + "SkyrimPrefs.ini", "[Display]\r\niSize W=3440\r\niSize H=1440\r\nfShadowDistance=4321\r\n[General]\r\nOfficialGameplay=disabled\r\n[PersonalGameplay]\r\nUnsafe=1\r\n");
        // This settings.ini sets LocalSaves false and omits LocalSettings; the generated profile
        // is expected to set both to true.
        Write(root, source + "settings.ini", "[General]\r\nLocalSaves=false\r\n");
        // Existing saves in the legacy profile, which a transition must neither copy nor change.
        Write(root, source + "saves/Hero.ess", "original ESS"); Write(root, source + "saves/Hero.skse", "original SKSE");
        // A renamed copy of the official RaceCompatibility folder; Run expects it present in the
        // new list but disabled.
        Plugin(root, "MO2/mods/RaceCompatibility with fixes for SSE 1/RaceCompatibility.esm", "Skyrim.esm");
        Plugin(root, "MO2/mods/Stances_No_Perk_Lock_MO/Stances_No_Perk_Lock.esp", null);
        Plugin(root, "MO2/mods/My race/MyRace.esp", null);
        // A mod folder that no modlist mentions; the transition still has to list it as disabled.
        Plugin(root, "MO2/mods/Unlisted personal mod/Unlisted.esp", null);
        Write(root, "MO2/mods/My race/private sentinel.ini", "do not modify");
        // Global files outside any profile, checked later to prove the transition leaves personal
        // graphics configuration alone.
        Write(root, "enblocal.ini", "personal ENB"); Write(root, "IxleZo/graphics-options.json", "personal graphics sentinel");
        // Selects the legacy profile, so selection changes and rollbacks are observable by reading
        // this file back.
        Write(root, "MO2/ModOrganizer.ini", "[General]\r\nselected_profile=@ByteArray(" + profile + ")\r\ngamePath=@ByteArray(C:/Old Skyrim)\r\n");
        return root;
    }
    /// <summary>
    /// Maps each file under the folder to its hash, keyed by the path relative to root with
    /// case-insensitive comparison. Unchanged only rechecks captured keys, so a newly added file
    /// goes unnoticed; that is why the preview case also compares file counts.
    /// </summary>
    static Dictionary<string, string> Snapshot(string root, string relative) {
        string path = DistributionProtocol.SafePath(root, relative, true);
        return Directory.GetFiles(path, "*", SearchOption.AllDirectories).ToDictionary(p => p.Substring(root.Length + 1), DistributionProtocol.FileHash, StringComparer.OrdinalIgnoreCase);
    }
    static void Unchanged(string root, Dictionary<string, string> expected) {
        foreach (KeyValuePair<string, string> pair in expected) Check(DistributionProtocol.FileHash(Path.Combine(root, pair.Key)) == pair.Value, "Original changed: " + pair.Key);
    }
    /// <summary>
    /// Builds a release with a single replace-policy file, Data/version.bin, holding "official
    /// update N". It has one chunk whose stored and plain hash and size are equal. Scan runs before
    /// the chunk is staged under .velrelix-update/staged/&lt;hash&gt;, and CaptureProfile runs
    /// last. The captured profile state therefore reflects disk at plan time, and later edits to
    /// the source count as changes.
    /// </summary>
    static DistributionPlan UpdatePlan(string root, int sequence) {
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes("official update " + sequence);
        string hash = DistributionProtocol.Hash(bytes);
        var release = new DistributionRelease { Format = 1, Product = "WELBELIO", Channel = "preview", Version = "2.3-fixture-" + sequence, Sequence = sequence,
            Files = new[] { new DistributionFile { Path = "Data/version.bin", Hash = hash, Size = bytes.Length, Policy = "replace", Chunks = new[] { hash } } },
            Chunks = new[] { new DistributionChunk { Hash = hash, StoredHash = hash, Size = bytes.Length, StoredSize = bytes.Length, Offset = 0, Pack = "packs/" + hash + ".pack" } } };
        DistributionPlan plan = DistributionUpdate.Scan(root, release, System.Threading.CancellationToken.None, null, false);
        FileTransaction.Write(DistributionProtocol.SafePath(root, ".velrelix-update/staged/" + hash, true), bytes);
        DistributionInstallation.CaptureProfile(plan);
        return plan;
    }
    static void TransactionCases(string scope, List<string> results) {
        string root = Fixture(scope, "transaction", null), profile = DistributionMigration.Legacy[1], standard = "MO2/profiles/" + profile + "/";
        // An older payload file gives rollback something concrete to restore.
        Write(root, "Data/version.bin", "old official file");
        Dictionary<string, string> beforeProfile = Snapshot(root, standard.TrimEnd('/')); string initialSelection = Read(root, "MO2/ModOrganizer.ini");
        DistributionPlan first = UpdatePlan(root, 1);
        // Editing the legacy modlist after CaptureProfile must make ApplyAndConfigure refuse with
        // an IOException before it writes anything.
        string raceModlist = Read(root, standard + "modlist.txt"); Write(root, standard + "modlist.txt", raceModlist + "\r\n; changed while update was open\r\n");
        Dictionary<string, string> beforeRace = Snapshot(root, "MO2"); Reject(() => DistributionInstallation.ApplyAndConfigure(first, null, null, null, () => { }, null), "frozen source changed before apply");
        // After the refusal, the MO2 tree hashes, the old payload and the absence of
        // setup-pending.json together show nothing was written.
        Unchanged(root, beforeRace); Check(Read(root, "Data/version.bin") == "old official file" && !File.Exists(DistributionProtocol.SafePath(root, ".velrelix-update/setup-pending.json", true)), "Source race began update");
        // Restoring the original text lets the next plan capture a source that still matches.
        Write(root, standard + "modlist.txt", raceModlist);
        // The fifth delegate throws after setup, so every earlier step has to be undone.
        DistributionPlan failed = UpdatePlan(root, 1); Reject(() => DistributionInstallation.ApplyAndConfigure(failed, null, null, null, () => { throw new IOException("injected post-setup verification failure"); }, null), "post-setup failure");
        // Rollback must bring back the old payload and the original ModOrganizer.ini, and leave no
        // launcher-profile note.
        Check(Read(root, "Data/version.bin") == "old official file" && Read(root, "MO2/ModOrganizer.ini") == initialSelection && !File.Exists(DistributionProtocol.SafePath(root, "_CodexNotes/launcher-profile.txt", true)), "Real update rollback lost old files or selection");
        Unchanged(root, beforeProfile); Check(!File.Exists(DistributionProtocol.SafePath(root, ".velrelix-update/setup-pending.json", true)), "Rollback left pending setup");

        // Sequence 2 with a no-op final delegate is the successful install that performs the
        // transition.
        DistributionPlan second = UpdatePlan(root, 2); DistributionInstallation.ApplyAndConfigure(second, null, null, null, () => { }, null);
        string hero = Playthroughs.Current(root); Check(hero == LegacyStandardProfile.NameFor(profile) && Read(root, "Data/version.bin") == "official update 2", "Successful update did not select standard profile");
        // Progress and a personal edit in the new profile must survive the next patch update.
        string heroProfile = "MO2/profiles/" + hero + "/"; Write(root, heroProfile + "saves/Progress.ess", "later progress");
        Write(root, heroProfile + "modlist.txt", Read(root, heroProfile + "modlist.txt") + "\r\n; personal comment after transition\r\n");
        Dictionary<string, string> beforeLater = Snapshot(root, heroProfile.TrimEnd('/')); DistributionPlan later = UpdatePlan(root, 3);
        // Once the standard profile exists, a later plan must not carry a StandardProfile, so
        // applying it leaves the hero profile alone.
        Check(later.StandardProfile == null, "2.3 patch plans another major transition"); DistributionInstallation.ApplyAndConfigure(later, null, null, null, () => { }, null);
        Unchanged(root, beforeLater); Unchanged(root, beforeProfile); Check(Playthroughs.Current(root) == hero, "Patch update switched hero");
        results.Add("PASS real ApplyAndConfigure: source-race refusal before writes, injected post-verify failure restores payload/selection, successful retry selects standard once, later 2.3 update preserves hero/preferences/saves");

        // Second fixture: the first install passes a fourth delegate that commits an empty setup
        // journal. The second plan must therefore still carry a StandardProfile.
        string zero = Fixture(scope, "zero-delta", null); Write(zero, "Data/version.bin", "old official file");
        DistributionPlan firstZero = UpdatePlan(zero, 1);
        DistributionInstallation.ApplyAndConfigure(firstZero, null, null, () => DistributionSetupJournal.Commit(zero, new FileChange[0], null), () => { }, null);
        // The journal identity is recorded so the profile-only install can be shown to create a
        // different one.
        string oldJournal = DistributionUpdate.Latest(zero);
        // Data/version.bin already holds "official update 1", so the same sequence yields zero
        // file changes while the profile transition is still pending.
        DistributionPlan secondZero = UpdatePlan(zero, 1); Check(secondZero.Changes.Count == 0 && secondZero.StandardProfile != null, "Zero-file transition fixture incorrect");
        DistributionInstallation.ApplyAndConfigure(secondZero, null, null, null, () => { }, null);
        Check(DistributionProfiles.Selected(zero) == LegacyStandardProfile.NameFor(profile) && Playthroughs.Current(zero) == LegacyStandardProfile.NameFor(profile), "Completed old journal swallowed profile-only transition");
        Check(DistributionUpdate.Latest(zero) != oldJournal, "Profile-only transition did not get fresh setup journal");
        results.Add("PASS zero-download/zero-file transition gets new setup journal after earlier completed installation and selects standard profile");

        // A profile name outside the legacy list, with non-ASCII characters, is still expected to
        // get a standard profile plan.
        string strange = Fixture(scope, "transaction21", "Мой герой 2.1"); string strangeProfile = "MO2/profiles/Мой герой 2.1/";
        Dictionary<string, string> beforeStrange = Snapshot(strange, strangeProfile.TrimEnd('/')); DistributionPlan strangePlan = UpdatePlan(strange, 1);
        Check(strangePlan.StandardProfile != null, "Unknown old profile was not repaired automatically");
        // Setting ForceStandardProfile only takes effect in the plan after CaptureProfile runs
        // again.
        strangePlan.ForceStandardProfile = true; DistributionInstallation.CaptureProfile(strangePlan);
        Check(strangePlan.StandardProfile != null, "Explicit 2.1 mode not captured");
        DistributionInstallation.ApplyAndConfigure(strangePlan, null, null, null, () => { }, null);
        // The generated profile is named by NameFor on the old name, and its saves folder must
        // start empty.
        Check(Playthroughs.Current(strange) == LegacyStandardProfile.NameFor("Мой герой 2.1") && Directory.GetFiles(DistributionProtocol.SafePath(strange, "MO2/profiles/" + Playthroughs.Current(strange) + "/saves", true)).Length == 0, "Explicit 2.1 update failed or copied old saves");
        Unchanged(strange, beforeStrange);
        results.Add("PASS explicit unknown 2.1 transition through real ApplyAndConfigure selects standard 2.3, starts with empty local saves and preserves original profile");
    }
    public static void Run(string directory) {
        List<string> results = new List<string>(); directory = Path.GetFullPath(directory); Directory.CreateDirectory(directory);
        // The first eight hex digits of a fresh GUID in "N" format give each run its own scope
        // folder inside the results directory.
        string scope = Path.Combine(directory, "legacy-standard-" + Guid.NewGuid().ToString("N").Substring(0, 8)); Directory.CreateDirectory(scope);
        try {
            string root = Fixture(scope, "transition", null); string profile = DistributionMigration.Legacy[1]; string source = "MO2/profiles/" + profile + "/";
            // Three baselines are taken: the legacy profile, all mod folders and the whole MO2
            // tree; the last one proves Preview writes nothing.
            var beforeProfile = Snapshot(root, source.TrimEnd('/')); var beforeMods = Snapshot(root, "MO2/mods"); var beforeMeta = Snapshot(root, "MO2");
            LegacyStandardProfilePlan plan = LegacyStandardProfile.Preview(root);
            Check(plan != null && plan.Source == profile && plan.Label == "VELRELIX 2.3", "Modified named legacy not recognized");
            Unchanged(root, beforeMeta); Check(Snapshot(root, "MO2").Count == beforeMeta.Count, "Preview created files");
            // SaveSpace returning 0 shows the transition plans no copy of old saves.
            Check(DistributionMigration.SaveSpace(root) == 0, "Major transition still reserves or reads automatic save copies");
            // Lists returns the generated modlist text at index 0 and the plugin list text at
            // index 1.
            string[] result = LegacyStandardProfile.Lists(root, plan);
            Check(SettingsStore.Active(result[0], "New gameplay") && SettingsStore.Active(result[0], "RaceCompatibility with fixes for SSE"), "Official flags not restored");
            // Each personal folder, including the renamed official copy and the unlisted one, must
            // appear as a "-" row and test as inactive.
            foreach (string mod in new[] { "RaceCompatibility with fixes for SSE 1", "Stances_No_Perk_Lock_MO", "My race", "Unlisted personal mod" }) Check(result[0].Contains("-" + mod) && !SettingsStore.Active(result[0], mod), "Personal folder enabled: " + mod);
            foreach (string plugin in new[] { "MyRace.esp", "Unlisted.esp", "Stances_No_Perk_Lock.esp" }) Check(result[1].Contains(plugin) && !CombatChoices.Active(result[1], plugin), "Personal plugin enabled: " + plugin);
            // The generated plugin list must begin with the default plugins.txt text byte for
            // byte, with personal plugins only after it.
            Check(result[1].StartsWith(Read(root, "IxleZo/Defaults/Profile/plugins.txt")), "Official plugin order changed");
            // The texture choice comes from the personal profile (512 on, 1K-2K off), not from the
            // defaults.
            Check(SettingsStore.Active(result[0], "GRAPHICS_512") && !SettingsStore.Active(result[0], "GRAPHICS_1K-2K"), "Personal texture choice lost");
            results.Add("PASS read-only preview; official 2.3 gameplay/order, renamed RaceCompatibility folder and unlisted extras disabled, personal graphics retained");

            // Create returns the new profile id, which also names its folder under MO2/profiles.
            string id = LegacyStandardProfile.Create(root, plan); string folder = "MO2/profiles/" + id + "/";
            Check(Directory.GetFiles(DistributionProtocol.SafePath(root, folder + "saves", true)).Length == 0, "Old saves copied automatically");
            string settings = Read(root, folder + "settings.ini"), prefs = Read(root, folder + "SkyrimPrefs.ini");
            // Both flags must read "true" even though the source set LocalSaves to false.
            Check(SettingsStore.SectionGet(settings, "General", "LocalSaves") == "true" && SettingsStore.SectionGet(settings, "General", "LocalSettings") == "true", "New saves/settings are not local");
            Check(SettingsStore.SectionGet(prefs, "Display", "iSize W") == "3440" && SettingsStore.SectionGet(prefs, "Display", "fShadowDistance") == "4321", "Graphics values lost");
            // General values come from the defaults ("enabled"), and the source's PersonalGameplay
            // section is dropped entirely.
            Check(SettingsStore.SectionGet(prefs, "General", "OfficialGameplay") == "enabled" && !prefs.Contains("Unsafe"), "Old gameplay INI imported");
            Check(ProfileNames.Describe(DistributionProtocol.SafePath(root, folder.TrimEnd('/'), true)).Label == "VELRELIX 2.3", "Profile display name incorrect");
            Check(Read(root, "enblocal.ini") == "personal ENB" && Read(root, "IxleZo/graphics-options.json") == "personal graphics sentinel", "Global personal graphics changed");
            Unchanged(root, beforeProfile); Unchanged(root, beforeMods);
            // Progress and a preference edit are added before Create is called again with the same
            // plan.
            Write(root, folder + "saves/New.ess", "new progress"); Write(root, folder + "SkyrimPrefs.ini", prefs + "\r\n; changed after creation\r\n");
            // The repeat must return the same id and keep both changes instead of regenerating the
            // folder.
            Check(LegacyStandardProfile.Create(root, plan) == id && Read(root, folder + "saves/New.ess") == "new progress" && Read(root, folder + "SkyrimPrefs.ini").EndsWith("; changed after creation\r\n"), "Repeat overwrote new progress/preferences");
            results.Add("PASS empty local saves; exact original profile/saves/personal mods preserved; graphics-only allowlist; stable idempotent profile and later progress preserved");

            string metaBefore = Read(root, "MO2/ModOrganizer.ini");
            // Completing with the standard plan selects the new profile; Restore then replays the
            // setup journal.
            DistributionMigration.CompleteWithStandard(root, plan, null);
            Check(Playthroughs.Current(root) == id && DistributionProfiles.Selected(root) == id, "New profile not selected");
            Check(LegacyStandardProfile.Preview(root) == null, "Managed 2.3 requests another reset");
            Unchanged(root, beforeProfile);
            DistributionSetupJournal.Restore(root);
            // Restore must put back the previous ModOrganizer.ini text and remove the
            // launcher-profile note, while the generated profile and its new save remain.
            Check(Read(root, "MO2/ModOrganizer.ini") == metaBefore && !File.Exists(DistributionProtocol.SafePath(root, "_CodexNotes/launcher-profile.txt", true)), "Rollback did not restore original selection");
            Check(Read(root, folder + "saves/New.ess") == "new progress", "Rollback removed new progress");
            Unchanged(root, beforeProfile); Unchanged(root, beforeMods);
            results.Add("PASS setup selection journal and rollback; generated profile retained without selection; no repeated 2.3 reset; original profile and saves untouched");

            string listBefore = Read(root, source + "plugins.txt"); Write(root, source + "plugins.txt", listBefore + "Another.esp\r\n");
            // Verify must reject a plan once its source plugins list has changed; the original
            // text is then written back.
            Reject(() => plan.Verify(root, false), "source edit after scan"); Write(root, source + "plugins.txt", listBefore);

            string invalid = Fixture(scope, "invalid", null); LegacyStandardProfilePlan p2 = LegacyStandardProfile.Preview(invalid);
            // A file the plan did not create now occupies the destination folder named by the
            // plan.
            Write(invalid, "MO2/profiles/" + p2.Name + "/unowned.txt", "do not touch");
            Reject(() => LegacyStandardProfile.Create(invalid, p2), "occupied destination");
            Check(Read(invalid, "MO2/profiles/" + p2.Name + "/unowned.txt") == "do not touch", "Destination overwritten");
            string missingRoot = Fixture(scope, "missing", null); LegacyStandardProfilePlan missing = LegacyStandardProfile.Preview(missingRoot);
            // The official plugin now needs a master that no folder provides, so Create must
            // refuse and leave no profile folder behind.
            Plugin(missingRoot, "MO2/mods/New gameplay/NewGameplay.esp", "MissingMaster.esm");
            Reject(() => LegacyStandardProfile.Create(missingRoot, missing), "missing official master");
            Check(!Directory.Exists(DistributionProtocol.SafePath(missingRoot, "MO2/profiles/" + missing.Name, true)), "Invalid official plan created profile");
            string arbitrary = Fixture(scope, "arbitrary", "Random personal 2.2 profile");
            Check(LegacyStandardProfile.Preview(arbitrary) != null, "Unknown personal inventory was not isolated automatically");
            // This overload takes the source profile name and a true flag and must return a plan
            // even for an unrecognised inventory.
            LegacyStandardProfilePlan p3 = LegacyStandardProfile.Preview(arbitrary, "Random personal 2.2 profile", true); Check(p3 != null, "Explicit standard transition rejected unsupported old inventory");
            LegacyStandardProfile.Create(arbitrary, p3); Check(Directory.GetFiles(DistributionProtocol.SafePath(arbitrary, "MO2/profiles/" + p3.Name + "/saves", true)).Length == 0, "Explicit transition copied saves");
            // A format marker placed in the changed legacy profile must not stop Preview from
            // offering the transition.
            string forged = Fixture(scope, "owned", null); Write(forged, "MO2/profiles/" + profile + "/ixlezo-profile.json", "{\"format\":1}");
            Check(LegacyStandardProfile.Preview(forged) != null, "A marker alone trusted changed gameplay");
            results.Add("PASS source races, occupied destination and missing official master rejected; unknown/changed inventories use isolated standard profile");

            // The first baseline's modlist and plugins are copied into a profile with a different
            // name, so only the list contents can identify it.
            string renamed = Fixture(scope, "renamed", "Мой герой"); DistributionProfileBaseline baseline = DistributionProfiles.Baselines.First();
            Write(renamed, "MO2/profiles/Мой герой/modlist.txt", baseline.Modlist); Write(renamed, "MO2/profiles/Мой герой/plugins.txt", baseline.Plugins);
            Check(LegacyStandardProfile.Preview(renamed) != null, "Proven renamed legacy not recognized");
            Write(renamed, "MO2/profiles/Мой герой/modlist.txt", baseline.Modlist + "\r\n+Unknown personal inventory\r\n");
            Check(LegacyStandardProfile.Preview(renamed) != null, "Unknown renamed inventory was not isolated");
            // A file in the shared overwrite folder must produce a non-empty Warning without being
            // touched.
            Write(renamed, "MO2/overwrite/generated.txt", "personal output"); Write(renamed, "MO2/profiles/Мой герой/modlist.txt", baseline.Modlist);
            Check(!String.IsNullOrEmpty(LegacyStandardProfile.Preview(renamed).Warning) && Read(renamed, "MO2/overwrite/generated.txt") == "personal output", "Overwrite warning missing or modified files");
            results.Add("PASS renamed legacy and unknown personal inventory repaired automatically; nonempty shared overwrite reported and preserved");

            string grass = Fixture(scope, "optional-graphics", null); source = "MO2/profiles/" + profile + "/";
            // The default list loses its FullGrass row and gains another row, whose folder is
            // created below so the default stays consistent.
            Write(grass, "IxleZo/Defaults/Profile/modlist.txt", Read(grass, "IxleZo/Defaults/Profile/modlist.txt").Replace("-IxleZo - FullGrass\r\n", "") + "+DynDOLOD_NoDrass\r\n");
            Directory.CreateDirectory(DistributionProtocol.SafePath(grass, "MO2/mods/DynDOLOD_NoDrass", true));
            LegacyStandardProfilePlan grassPlan = LegacyStandardProfile.Preview(grass); string[] grassLists = LegacyStandardProfile.Lists(grass, grassPlan);
            // The personal profile still has "-IxleZo - FullGrass", so the generated list keeps
            // that row and reports it off.
            Check(!FullGrass.Enabled(grassLists[0]) && grassLists[0].Contains("-IxleZo - FullGrass"), "Explicit FullGrass OFF lost when default omits optional row");
            // Turning the row on in the personal profile must carry through as an enabled official
            // choice.
            Write(grass, source + "modlist.txt", Read(grass, source + "modlist.txt").Replace("-IxleZo - FullGrass", "+IxleZo - FullGrass"));
            LegacyStandardProfilePlan grassOnPlan = LegacyStandardProfile.Preview(grass); string[] grassOnLists = LegacyStandardProfile.Lists(grass, grassOnPlan);
            Check(FullGrass.Enabled(grassOnLists[0]) && !grassOnLists[0].Contains("-IxleZo - FullGrass"), "Explicit official FullGrass ON treated as unknown disabled mod");
            // The fixture provides no package for FullGrass, so Create refuses and the selection
            // stays on the old profile.
            Reject(() => LegacyStandardProfile.Create(grass, grassOnPlan), "FullGrass without pinned resource package");
            Check(DistributionProfiles.Selected(grass) == profile, "Invalid FullGrass selected new profile");
            results.Add("PASS official optional FullGrass choice survives absent default row (ON and OFF); missing/incompatible resource package prevents selection instead of silently switching choice");

            string gameVersion = Fixture(scope, "old21", "Мой профиль 2.1");
            Check(LegacyStandardProfile.Preview(gameVersion) != null, "Unknown 2.1 inventory was not handled automatically");
            // The explicit overload is used for a profile name ending in 2.1, and the old modlist
            // text is kept for comparison after Create.
            LegacyStandardProfilePlan plan21 = LegacyStandardProfile.Preview(gameVersion, "Мой профиль 2.1", true); string ini = Read(gameVersion, "MO2/profiles/Мой профиль 2.1/modlist.txt");
            LegacyStandardProfile.Create(gameVersion, plan21); Check(Read(gameVersion, "MO2/profiles/Мой профиль 2.1/modlist.txt") == ini, "2.1 automatic transition changed old profile");
            results.Add("PASS automatic standard-profile mode supports unknown/renamed 2.1 inventories without guessing from names, copying saves or changing originals");
            // The install-level cases reuse the same scope and append to the same result list.
            TransactionCases(scope, results);

            // Runs only when an archive exists at this fixed local path; otherwise a SKIP line is
            // recorded and the run continues.
            string player = @"C:\Users\tester\Downloads\Telegram Desktop\VELRELIX-проверка 6.zip";
            if (File.Exists(player)) {
                // The archive must match a fixed hash before it is used, and it is hashed again
                // after Create to show it stayed read-only.
                string archiveHash = DistributionProtocol.FileHash(player); Check(archiveHash == "f0f8de99c4c112c2f404c28d256d77633f31b27e227b4d8b45b1a9e92ad6b763", "Player fixture archive changed");
                string caseRoot = Fixture(scope, "player-zip6", null);
                // Each list file is read from the archive entry "profile/<name>" and written over
                // the fixture's legacy profile list.
                using (ZipArchive zip = ZipFile.OpenRead(player)) foreach (string item in new[] { "modlist.txt", "plugins.txt", "loadorder.txt" }) using (var input = new StreamReader(zip.GetEntry("profile/" + item).Open())) Write(caseRoot, "MO2/profiles/" + profile + "/" + item, input.ReadToEnd());
                var originals = Snapshot(caseRoot, "MO2/profiles/" + profile);
                LegacyStandardProfilePlan playerPlan = LegacyStandardProfile.Preview(caseRoot);
                string[] lists = LegacyStandardProfile.Lists(caseRoot, playerPlan);
                Check(SettingsStore.Active(lists[0], "RaceCompatibility with fixes for SSE") && !SettingsStore.Active(lists[0], "RaceCompatibility with fixes for SSE 1") && !SettingsStore.Active(lists[0], "Stances_No_Perk_Lock_MO"), "Reported player variant not handled");
                LegacyStandardProfile.Create(caseRoot, playerPlan); Unchanged(caseRoot, originals); Check(DistributionProtocol.FileHash(player) == archiveHash, "Read-only archive modified");
                results.Add("PASS exact diagnostic ZIP6 profile inventory using synthetic official asset providers: transition succeeds, extras inactive and original lists/archive untouched");
            } else results.Add("SKIP optional local player ZIP6 unavailable; synthetic reported case passed");
            results.Add("ALL PASS");
        } catch (Exception error) { results.Add("FAIL: " + error); Environment.ExitCode = 1; }
        // Written outside the try, so results are saved on failure as well; UTF8Encoding(true)
        // writes a byte order mark.
        File.WriteAllLines(Path.Combine(directory, "legacy-standard-profile-results.txt"), results, new System.Text.UTF8Encoding(true));
    }
}
