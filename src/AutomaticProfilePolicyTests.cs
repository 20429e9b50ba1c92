/*
 * Runs a self-checking scenario suite against the profile classification, profile capture and
 * distribution install code, using throwaway game directories built from fixtures. Run creates one
 * uniquely named root and gives each scenario its own subfolder. Each scenario seeds that
 * subfolder with Fixture, edits the profile list files directly or through Choices, then asserts
 * what the classifier, capture, verify or apply step does. Check and Reject turn expectations into
 * exceptions, so the first failed expectation ends the run. The catch in Run records that failure
 * and sets a nonzero exit code, and the collected result lines are written to a text file either
 * way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
internal static class AutomaticProfilePolicyTests
{
    /// <summary>
    /// Profile directory name used by most fixtures; Prefix and every Fixture call depend on it, so
    /// changing it moves all hero profile paths.
    /// </summary>
    private static string Hero = "IxleZo - Official-policy-test";
    /// <summary>
    /// Minimal assertion: throws a plain Exception carrying the message when the condition is
    /// false.
    /// </summary>
    private static void Check(bool value, string message) { if (!value) throw new Exception(message); }
    /// <summary>
    /// Passes only when the action throws IOException. Any other exception type escapes uncaught
    /// and fails the run with that exception. If the action returns normally, an "Accepted:"
    /// exception is thrown instead.
    /// </summary>
    private static void Reject(Action action, string message)
    {
        try { action(); }
        catch (IOException) { return; }
        throw new Exception("Accepted: " + message);
    }
    /// <summary>
    /// Every file helper resolves its relative path through DistributionProtocol.SafePath with the
    /// third argument true, so test paths go through the same resolver as the code under test.
    /// </summary>
    private static string At(string root, string relative)
    {
        return DistributionProtocol.SafePath(root, relative, true);
    }
    private static void Write(string root, string relative, string text)
    {
        // Bytes come from FileTransaction.Bytes, so the text encoding of fixture files is whatever
        // that helper produces.
        FileTransaction.Write(At(root, relative), FileTransaction.Bytes(text));
    }
    private static string Read(string root, string relative)
    {
        // Reads back through At, so a path written with Write is found at the same resolved
        // location.
        return File.ReadAllText(At(root, relative));
    }
    /// <summary>
    /// Relative directory of the hero profile; the trailing slash lets a file name be appended
    /// directly.
    /// </summary>
    private static string Prefix { get { return "MO2/profiles/" + Hero + "/"; } }
    /// <summary>
    /// The default lists are extended first and only then copied into the hero profile, so the
    /// profile starts identical to the defaults. With choices false, the base fixture's defaults
    /// are copied unchanged.
    /// </summary>
    internal static string Fixture(string directory, string name, bool choices = false)
    {
        string root = LegacyStandardProfileTests.Fixture(directory, name, Hero);
        if (choices)
        {
            // A leading "-" marks a disabled row and "+" an enabled one. For the rows Choices
            // rewrites, these appended rows match the state Choices produces when every flag is
            // false.
            var modlist = Read(root, "IxleZo/Defaults/Profile/modlist.txt") + "-Ordinator 9.35.0\r\n+Apothecary - An Alchemy Overhaul\r\n+Thaumaturgy - An Enchanting Overhaul\r\n+Smithing Perk Overhaul\r\n-Experience\r\n-Experience - MCM\r\n-Cult Combat MCO_BFCO\r\n+Pandora OutPut\r\n+IxleZo - Content Filter\r\n-IxleZo - Ordinator Cult Combat Compatibility\r\n";
            Write(root, "IxleZo/Defaults/Profile/modlist.txt", modlist);
            // A leading "*" marks an active plugin. The combat plugins are appended in
            // CombatChoices.Plugins order without a star, and the compatibility plugin comes last.
            var plugins = Read(root, "IxleZo/Defaults/Profile/plugins.txt") + "Ordinator - Perks of Skyrim.esp\r\n*Apothecary.esp\r\n*Thaumaturgy.esp\r\n*Smithing Perks Overhaul SE.esp\r\nExperience.esl\r\n" + String.Join("\r\n", CombatChoices.Plugins) + "\r\nIxleZo - Ordinator Cult Combat.esp\r\n";
            Write(root, "IxleZo/Defaults/Profile/plugins.txt", plugins);
            // The load order is derived from the plugin text, so it names the same plugins in the
            // same order without stars.
            Write(root, "IxleZo/Defaults/Profile/loadorder.txt", Order(plugins));
        }
        foreach (var listFile in new[] { "modlist.txt", "plugins.txt", "loadorder.txt" })
            Write(root, Prefix + listFile, Read(root, "IxleZo/Defaults/Profile/" + listFile));
        // Writes the ownership marker into the profile after the lists, giving a fixture the
        // classifier is expected to treat as official.
        Write(root, Prefix + "ixlezo-profile.json", "{\"format\":1,\"standardSeries\":\"2.3\"}");
        return root;
    }
    /// <summary>
    /// Normalizes CRLF to LF, splits, drops empty lines, strips every leading '*' and rejoins with
    /// CRLF plus a final CRLF. Example: "*A.esp\r\nB.esp\r\n" becomes "A.esp\r\nB.esp\r\n".
    /// </summary>
    private static string Order(string plugins)
    {
        var line = "\r\n";
        return String.Join(line, plugins.Replace("\r\n", "\n").Split('\n')
            .Where(s => s.Length > 0).Select(s => s.TrimStart('*'))) + "\r\n";
    }
    /// <summary>
    /// Builds a one-file release whose single file uses the "seed" policy and is stored as one
    /// uncompressed chunk. It scans the root against that release, stages the bytes under the chunk
    /// hash, and then captures the profile. The rollback scenario later rewrites this same staged
    /// path before retrying the plan.
    /// </summary>
    private static DistributionPlan SeedPlan(string root, string relative, string value)
    {
        var bytes = FileTransaction.Bytes(value); var hash = DistributionProtocol.Hash(bytes);
        // Stored hash and size equal the raw ones at offset 0, so the chunk is the file itself;
        // the pack path is named by the hash.
        var release = new DistributionRelease { Format = 1, Product = "WELBELIO", Channel = "preview",
            Version = "2.3-policy-test", Sequence = 1, Files = new[] { new DistributionFile { Path = relative, Hash = hash,
                Size = bytes.Length, Policy = "seed", Chunks = new[] { hash } } },
            Chunks = new[] { new DistributionChunk { Hash = hash, StoredHash = hash, Size = bytes.Length,
                StoredSize = bytes.Length, Offset = 0, Pack = "packs/" + hash + ".pack" } } };
        var plan = DistributionUpdate.Scan(root, release, System.Threading.CancellationToken.None, null, false);
        FileTransaction.Write(At(root, ".velrelix-update/staged/" + hash), bytes);
        DistributionInstallation.CaptureProfile(plan);
        return plan;
    }
    /// <summary>
    /// Always rebuilds the hero profile lists from the default lists, so earlier edits to those
    /// three profile files are discarded. The ordinator flag and the three alternative overhaul
    /// rows are mutually exclusive. The compatibility row and plugin are enabled only when both
    /// ordinator and cult are true.
    /// </summary>
    internal static void Choices(string root, bool ordinator, bool cult, bool experience, bool adult)
    {
        var modlist = Read(root, "IxleZo/Defaults/Profile/modlist.txt");
        var plugins = Read(root, "IxleZo/Defaults/Profile/plugins.txt");
        foreach (var item in new[] { new[] { "Ordinator 9.35.0", "Ordinator - Perks of Skyrim.esp" }, new[] { "Apothecary - An Alchemy Overhaul", "Apothecary.esp" }, new[] { "Thaumaturgy - An Enchanting Overhaul", "Thaumaturgy.esp" }, new[] { "Smithing Perk Overhaul", "Smithing Perks Overhaul SE.esp" } })
        {
            // Example: with ordinator false, the first row is disabled and the other three rows
            // with their plugins are enabled.
            bool enabled = item[0] == "Ordinator 9.35.0" ? ordinator : !ordinator;
            modlist = Playthroughs.SetMod(modlist, item[0], enabled);
            plugins = Playthroughs.Plugin(plugins, item[1], enabled, false);
        }
        // The experience flag drives both its mod rows and its plugin together, keeping mod and
        // plugin flags coherent.
        modlist = Playthroughs.SetMod(Playthroughs.SetMod(modlist, "Experience", experience), "Experience - MCM", experience);
        plugins = Playthroughs.Plugin(plugins, "Experience.esl", experience, true);
        modlist = Playthroughs.SetMod(modlist, "Cult Combat MCO_BFCO", cult);
        foreach (var p in CombatChoices.Plugins) plugins = Playthroughs.Plugin(plugins, p, cult, false);
        modlist = Playthroughs.SetMod(modlist, "IxleZo - Ordinator Cult Combat Compatibility", ordinator && cult);
        plugins = Playthroughs.Plugin(plugins, "IxleZo - Ordinator Cult Combat.esp", ordinator && cult, false);
        // ContentMode.Plan is applied to the modlist only; the plugin text is not passed to it.
        modlist = ContentMode.Plan(modlist, adult);
        Write(root, Prefix + "modlist.txt", modlist); Write(root, Prefix + "plugins.txt", plugins);
        // Load order is regenerated from the final plugin text, so the three lists stay consistent
        // with each other.
        Write(root, Prefix + "loadorder.txt", Order(plugins));
    }
    public static void Run(string directory)
    {
        var results = new List<string>();
        directory = Path.GetFullPath(directory); Directory.CreateDirectory(directory);
        // The first eight hex digits of a hyphen-free GUID give each run its own root, so repeated
        // runs in the same directory do not collide.
        var root = Path.Combine(directory, "automatic-policy-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(root);
        try
        {
            var healthy = Fixture(root, "healthy", true);
            // Bits of i select the flags: bit 0 ordinator, bit 1 cult, bit 2 experience, bit 3
            // adult. Example: i = 5 (binary 0101) gives ordinator and experience true, cult and
            // adult false.
            for (int i = 0; i < 16; i++)
            {
                Choices(healthy, (i & 1) != 0, (i & 2) != 0, (i & 4) != 0, (i & 8) != 0);
                Check(LegacyStandardProfile.Official(healthy, Hero), "Legitimate game choices rejected: " + i);
                // A plan with only Root set is enough for CaptureProfile. No new game and no
                // standard profile is read as the in-place update the result line reports.
                var plan = new DistributionPlan { Root = healthy }; DistributionInstallation.CaptureProfile(plan);
                Check(!plan.NewGame && plan.StandardProfile == null, "Healthy official hero replaced: " + i);
            }
            results.Add("PASS all 16 Ordinator/CultCombat/Experience/content combinations update existing official profile in place");
            // Missing official mod choice and inconsistent official flags require repair; no user mods exist.
            Choices(healthy, false, false, false, false);
            // Each pass removes exactly one row from this saved copy, so only one choice row is
            // missing at a time. The complete list is restored afterwards.
            var original = Read(healthy, Prefix + "modlist.txt");
            foreach (var one in new[] { "-Ordinator 9.35.0", "+Apothecary - An Alchemy Overhaul", "+Thaumaturgy - An Enchanting Overhaul", "+Smithing Perk Overhaul", "-Experience", "-Experience - MCM" })
            {
                // The row is removed together with its CRLF. If a row text were absent, Replace
                // would leave the list whole and the Check would fail.
                Write(healthy, Prefix + "modlist.txt", original.Replace(one + "\r\n", ""));
                Check(!LegacyStandardProfile.Official(healthy, Hero), "Missing choice row accepted: " + one);
            }
            Write(healthy, Prefix + "modlist.txt", original);
            // Official modlist says Ordinator, official plugins disagree: incoherent hidden identity, not legacy.
            Choices(healthy, true, false, false, false);
            // Removing the star makes the plugin inactive while the modlist still enables its mod,
            // producing the mismatch under test.
            Write(healthy, Prefix + "plugins.txt", Read(healthy, Prefix + "plugins.txt").Replace("*Ordinator - Perks of Skyrim.esp", "Ordinator - Perks of Skyrim.esp"));
            Check(!LegacyStandardProfile.Official(healthy, Hero), "Mismatched Ordinator plugin accepted");
            results.Add("PASS missing official choice rows and incoherent mod/plugin flags require automatic isolated repair");

            // Flips the texture, aspect-ratio and grass rows and appends two disabled personal
            // rows. The classifier is expected to keep this profile official.
            var graphicsRoot = Fixture(root, "graphics"); var definition = Read(graphicsRoot, Prefix + "modlist.txt").Replace("-GRAPHICS_512\r\n", "+GRAPHICS_512\r\n").Replace("+GRAPHICS_1K-2K", "-GRAPHICS_1K-2K").Replace("+NordenUI 16x9", "-NordenUI 16x9").Replace("-NordenUI 21x9", "+NordenUI 21x9").Replace("-IxleZo - FullGrass", "+IxleZo - FullGrass") + "-My race\r\n-Unknown personal resource\r\n";
            Write(graphicsRoot, Prefix + "modlist.txt", definition);
            // The personal plugin is added without a star, so it is inactive, and it is also
            // appended to the load order.
            Write(graphicsRoot, Prefix + "plugins.txt", Read(graphicsRoot, Prefix + "plugins.txt") + "MyRace.esp\r\n");
            Write(graphicsRoot, Prefix + "loadorder.txt", Read(graphicsRoot, Prefix + "loadorder.txt") + "MyRace.esp\r\n");
            Check(LegacyStandardProfile.Official(graphicsRoot, Hero), "Graphics/disabled additions classified as changed gameplay");
            // The configuration is captured before the edit. VerifyProfile must then throw
            // IOException because the modlist changed after capture.
            var frozen = new DistributionPlan { Root = graphicsRoot }; DistributionInstallation.CaptureProfile(frozen);
            Write(graphicsRoot, Prefix + "modlist.txt", definition + "; later edit\r\n");
            Reject(() => DistributionInstallation.VerifyProfile(frozen), "in-place source changed after check");
            results.Add("PASS textures, aspect ratio, FullGrass and disabled personal additions retain official identity; in-place update freezes source configuration");

            var changed = Fixture(root, "changed");
            // An enabled personal row appended to an otherwise official profile must yield a
            // non-null Preview, meaning a new profile candidate.
            Write(changed, Prefix + "modlist.txt", Read(changed, Prefix + "modlist.txt") + "+My race\r\n");
            Check(LegacyStandardProfile.Preview(changed) != null, "Active personal addition accepted as official");
            // Each later case rebuilds the modlist from defaults, so only one deviation is present
            // at a time.
            Write(changed, Prefix + "modlist.txt", Read(changed, "IxleZo/Defaults/Profile/modlist.txt").Replace("+New gameplay", "-New gameplay"));
            Check(LegacyStandardProfile.Preview(changed) != null, "Disabled required official mod ignored");
            // Swaps two rows that must be adjacent in the defaults in this order; otherwise
            // Replace leaves the text unchanged.
            Write(changed, Prefix + "modlist.txt", Read(changed, "IxleZo/Defaults/Profile/modlist.txt").Replace("+New gameplay\r\n+RaceCompatibility with fixes for SSE", "+RaceCompatibility with fixes for SSE\r\n+New gameplay"));
            Check(LegacyStandardProfile.Preview(changed) != null, "Changed official priority ignored");
            results.Add("PASS active extra mods, disabled required mods and changed gameplay priority create new standard profile even with an ownership marker");

            // Deletes plugins.txt and writes a modlist with an unparsable row, a duplicated row
            // and a disabled personal row.
            var partial = Fixture(root, "partial"); File.Delete(At(partial, Prefix + "plugins.txt")); Write(partial, Prefix + "modlist.txt", "broken row\r\n+GRAPHICS_512\r\n+GRAPHICS_512\r\n-My race\r\n");
            var broken = Read(partial, Prefix + "modlist.txt");
            var selected = new DistributionPlan { Root = partial }; DistributionInstallation.CaptureProfile(selected);
            Check(!selected.NewGame && selected.StandardProfile != null, "Partial selected profile lost as source");
            // Create returns the new profile name. The source must stay byte-identical with
            // plugins.txt still absent, the new saves folder must be empty, and the required
            // gameplay mod must be active.
            var migrated = LegacyStandardProfile.Create(partial, selected.StandardProfile);
            Check(Read(partial, Prefix + "modlist.txt") == broken && !File.Exists(At(partial, Prefix + "plugins.txt")), "Broken source was overwritten");
            Check(Directory.GetFiles(At(partial, "MO2/profiles/" + migrated + "/saves")).Length == 0, "Repair automatically copied old saves");
            Check(SettingsStore.Active(Read(partial, "MO2/profiles/" + migrated + "/modlist.txt"), "New gameplay"), "Repair retained broken gameplay");
            results.Add("PASS missing/invalid selected lists rebuild from official defaults without changing original profile or copying saves");

            // The launcher selection names a profile that does not exist. Capture must start a new
            // game instead of adopting the hero, and ValidateTarget must not throw.
            var rename = Fixture(root, "missing-selection"); Write(rename, "_CodexNotes/launcher-profile.txt", "Missing selected hero");
            var preserve = new DistributionPlan { Root = rename }; DistributionInstallation.CaptureProfile(preserve);
            Check(preserve.NewGame && preserve.StandardProfile == null, "Missing selected hero adopted another character");
            DistributionSetup.ValidateTarget(rename, false);
            // Changing the selection after capture must make VerifyProfile throw IOException.
            Write(rename, "_CodexNotes/launcher-profile.txt", "Different missing hero");
            Reject(() => DistributionInstallation.VerifyProfile(preserve), "missing selection changed during update");
            results.Add("PASS missing selection creates fresh official profile while retaining other characters; raw selection mutation is guarded");

            var retryRoot = Fixture(root, "retry");
            Write(retryRoot, Prefix + "modlist.txt", Read(retryRoot, Prefix + "modlist.txt") + "+My race\r\n");
            // The first candidate is created from a source with an active personal mod.
            var preview = LegacyStandardProfile.Preview(retryRoot); string firstPrepared = LegacyStandardProfile.Create(retryRoot, preview);
            // Changing the source again must give the next Preview a different name, while the
            // earlier candidate directory stays on disk.
            Write(retryRoot, Prefix + "plugins.txt", Read(retryRoot, Prefix + "plugins.txt") + "MyRace.esp\r\n");
            var preview2 = LegacyStandardProfile.Preview(retryRoot);
            Check(preview2.Name != firstPrepared, "Changed source overwrites previous prepared profile");
            LegacyStandardProfile.Create(retryRoot, preview2);
            Check(Directory.Exists(At(retryRoot, "MO2/profiles/" + firstPrepared)), "Old prepared profile lost");
            results.Add("PASS changed source after interrupted migration gets a distinct deterministic destination; earlier prepared profile retained");
            // The name is saved before the defaults change, so it can later be compared with the
            // rebuilt candidate.
            string reusedCandidate = preview2.Name;
            // Disables the gameplay mod in the defaults, in both the modlist row and the plugin
            // star, so the saved candidate no longer matches current defaults.
            Write(retryRoot, "IxleZo/Defaults/Profile/modlist.txt", Read(retryRoot, "IxleZo/Defaults/Profile/modlist.txt").Replace("+New gameplay", "-New gameplay"));
            Write(retryRoot, "IxleZo/Defaults/Profile/plugins.txt", Read(retryRoot, "IxleZo/Defaults/Profile/plugins.txt").Replace("*NewGameplay.esp", "NewGameplay.esp"));
            var preview3 = LegacyStandardProfile.Preview(retryRoot);
            var rebuilt = LegacyStandardProfile.Create(retryRoot, preview3);
            Check(rebuilt != reusedCandidate && !SettingsStore.Active(Read(retryRoot, "MO2/profiles/" + rebuilt + "/modlist.txt"), "New gameplay"), "Retry reused obsolete prepared gameplay");
            Check(Directory.Exists(At(retryRoot, "MO2/profiles/" + reusedCandidate)), "Obsolete candidate was deleted");
            results.Add("PASS stale prepared suffix profile after release-default change is retained, not reused as new official gameplay");
            // A save is written into the rebuilt profile and the profile directories are counted.
            string progress = "MO2/profiles/" + rebuilt + "/saves/Progress.ess";
            Write(retryRoot, progress, "progress after prepared profile");
            int count = Directory.GetDirectories(At(retryRoot, "MO2/profiles")).Length;
            // Repeating Preview and Create must return the same name, add no directory and leave
            // the save text unchanged.
            var preview4 = LegacyStandardProfile.Preview(retryRoot);
            Check(LegacyStandardProfile.Create(retryRoot, preview4) == rebuilt && Directory.GetDirectories(At(retryRoot, "MO2/profiles")).Length == count && Read(retryRoot, progress) == "progress after prepared profile", "Repeated stale-suffix setup created another profile or reset progress");
            results.Add("PASS retry reuses the matching current-defaults candidate after a stale suffix, without multiplying profiles or changing progress");

            // Selects the hero, deletes the ini and plans a seed that recreates it with its
            // original bytes.
            var organizerSeed = LegacyStandardProfileTests.Fixture(root, "seed-organizer", Hero);
            Write(organizerSeed, "_CodexNotes/launcher-profile.txt", Hero);
            var organizerValue = Read(organizerSeed, "MO2/ModOrganizer.ini");
            File.Delete(At(organizerSeed, "MO2/ModOrganizer.ini"));
            var seedPlan = SeedPlan(organizerSeed, "MO2/ModOrganizer.ini", organizerValue);
            Check(seedPlan.StandardProfile != null, "Missing MO2 seed fixture not a transition");
            // With a no-op callback, the current profile must move off the hero while the hero
            // save still reads "original ESS".
            DistributionInstallation.ApplyAndConfigure(seedPlan, null, null, null, () => { }, null);
            Check(Playthroughs.Current(organizerSeed) != Hero && Read(organizerSeed, Prefix + "saves/Hero.ess") == "original ESS", "Signed MO2 seed failed migration or damaged old saves");

            // Same seed flow, but the missing file is a list inside a differently named profile
            // and the seed bytes are the default load order.
            var profileSeed = LegacyStandardProfileTests.Fixture(root, "seed-profile", "Velrelix 2.2 - Personal 18+");
            var removedSeed = "MO2/profiles/Velrelix 2.2 - Personal 18+/loadorder.txt";
            File.Delete(At(profileSeed, removedSeed));
            var profilePlan = SeedPlan(profileSeed, removedSeed, Read(profileSeed, "IxleZo/Defaults/Profile/loadorder.txt"));
            Check(profilePlan.StandardProfile != null, "Partial default fixture not captured");
            DistributionInstallation.ApplyAndConfigure(profilePlan, null, null, null, () => { }, null);
            Check(Playthroughs.Current(profileSeed) != "Velrelix 2.2 - Personal 18+", "Signed missing profile seed blocked isolated repair");
            results.Add("PASS actual ApplyAndConfigure accepts only planned signed seed creation of missing ModOrganizer.ini and default-profile list, preserving source saves");
            var changedSeed = LegacyStandardProfileTests.Fixture(root, "seed-race", Hero); Write(changedSeed, "_CodexNotes/launcher-profile.txt", Hero);
            var changedValue = Read(changedSeed, "MO2/ModOrganizer.ini"); File.Delete(At(changedSeed, "MO2/ModOrganizer.ini"));
            var racedPlan = SeedPlan(changedSeed, "MO2/ModOrganizer.ini", changedValue);
            // A write after planning adds bytes the plan never signed, so AcceptInstalled must
            // throw IOException.
            Write(changedSeed, "MO2/ModOrganizer.ini", changedValue + "; unrelated writer\r\n");
            Reject(() => racedPlan.StandardProfile.AcceptInstalled(racedPlan), "Arbitrary post-apply bytes adopted as signed seed");
            results.Add("PASS post-payload source reconciliation rejects any bytes outside the exact planned signed changes");
            var rollbackSeed = LegacyStandardProfileTests.Fixture(root, "seed-rollback", Hero); Write(rollbackSeed, "_CodexNotes/launcher-profile.txt", Hero);
            var rollbackValue = Read(rollbackSeed, "MO2/ModOrganizer.ini"); File.Delete(At(rollbackSeed, "MO2/ModOrganizer.ini"));
            var samePlan = SeedPlan(rollbackSeed, "MO2/ModOrganizer.ini", rollbackValue);
            // The callback throws IOException after setup. ApplyAndConfigure must surface it and
            // leave the seeded ini absent, and VerifyProfile must still pass.
            Reject(() => DistributionInstallation.ApplyAndConfigure(samePlan, null, null, null, () => { throw new IOException("injected after setup"); }, null), "injected seed rollback");
            Check(!File.Exists(At(rollbackSeed, "MO2/ModOrganizer.ini")), "Rollback retained seed unexpectedly");
            DistributionInstallation.VerifyProfile(samePlan);
            // A caller may correctly retain payload payloads after rollback. The next applier retry must
            // revalidate the fresh disk state and only use an input hash expected for the target file.
            FileTransaction.Write(At(rollbackSeed, ".velrelix-update/staged/" + samePlan.Release.Files[0].Hash), FileTransaction.Bytes(rollbackValue));
            DistributionInstallation.ApplyAndConfigure(samePlan, null, null, null, () => { }, null);
            // After the retry, the current profile must have moved off the hero, showing the
            // rolled-back seed expectation did not block the same plan.
            Check(Playthroughs.Current(rollbackSeed) != Hero, "Same-plan retry retained stale signed seed expectation");
            results.Add("PASS rollback clears installed source expectations; same plan can retry missing signed seeds without another scan");
            // A profile with an arbitrary name gets canonical lists and a marker lacking
            // standardSeries. Preview must still return a candidate.
            var copied = LegacyStandardProfileTests.Fixture(root, "renamed-marker", "My copied hero");
            foreach (var file in new[] { "modlist.txt", "plugins.txt", "loadorder.txt" })
                Write(copied, "MO2/profiles/My copied hero/" + file, Read(copied, "IxleZo/Defaults/Profile/" + file));
            Write(copied, "MO2/profiles/My copied hero/ixlezo-profile.json", "{\"format\":1}");
            Check(LegacyStandardProfile.Preview(copied) != null, "Copied marker classified unselectable arbitrary name as managed");
            results.Add("PASS arbitrary MO2 copy with canonical lists and copied marker becomes launcher-selectable official profile automatically");
            // Reached only when no Check or Reject threw.
            results.Add("ALL PASS");
        }
        catch (Exception ex) { results.Add("FAIL: " + ex); Environment.ExitCode = 1; }
        // Written after the try/catch, so a results file exists for both pass and fail.
        // UTF8Encoding(true) emits a byte order mark, and any earlier results file is overwritten.
        File.WriteAllLines(Path.Combine(directory, "automatic-profile-policy-results.txt"), results, new UTF8Encoding(true));
    }
}
