/*
 * Runs an end-to-end check of how official profile lists take a core update, and records each
 * stage as a PASS line. A pure list-merge check runs first over every combination of four game
 * choices. The later scenarios each build a fresh fixture with three profiles, stage an in-memory
 * release through Plan, and then apply, tamper with, restore, roll back, fail or race that update.
 * A failed Check or Reject throws, so the remaining stages are skipped and the catch records FAIL.
 * The results file is written either way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
static class OfficialProfileUpdateTests
{
    /// <summary>
    /// Order matters: Lists returns arrays in this order, so index 0 is modlist, 1 is plugins and 2
    /// is loadorder, and later code relies on Files[0] and before[0] being the modlist.
    /// </summary>
    static readonly string[] Files = new[] { "modlist.txt", "plugins.txt", "loadorder.txt" };
    /// <summary>
    /// Hero is written as the launcher profile and stays the current one; Sibling is the
    /// nonselected official profile, and Custom is the one given an enabled personal mod in
    /// Fixture.
    /// </summary>
    static string Hero = "IxleZo - Official-policy-test";
    static string Sibling = "IxleZo - Other official";
    static string Custom = "IxleZo - Changed retained";
    static void Check(bool ok, string why) { if (!ok) throw new Exception(why); }
    /// <summary>
    /// Passes only when the action throws IOException. Other exception types escape unchanged, and
    /// a normal return fails with an "Accepted:" message.
    /// </summary>
    static void Reject(Action action, string why) { try { action(); } catch (IOException) { return; } throw new Exception("Accepted: " + why); }
    /// <summary>
    /// Every helper below resolves its root-relative path through this call, so no helper touches a
    /// raw path.
    /// </summary>
    static string At(string root, string path) { return DistributionProtocol.SafePath(root, path, true); }
    static void Put(string root, string path, string text) { FileTransaction.Write(At(root, path), FileTransaction.Bytes(text)); }
    static string Text(string root, string path) { return File.ReadAllText(At(root, path)); }
    static string Prefix(string name) { return "MO2/profiles/" + name + "/"; }
    static string[] Lists(string root, string prefix) { return Files.Select(f => Text(root, prefix + f)).ToArray(); }
    /// <summary>
    /// Decodes a base64 list, swaps the order of two adjacent enabled core rows and re-encodes it.
    /// For example, "+New gameplay" followed by "+RaceCompatibility with fixes for SSE" becomes the
    /// reverse order. The check fails the test if the pair is not present in that exact order,
    /// since then nothing would be swapped.
    /// </summary>
    static string ReverseCore(string encoded)
    {
        string before = FileTransaction.Decode(Convert.FromBase64String(encoded));
        string reversed = before.Replace("+New gameplay\r\n+RaceCompatibility with fixes for SSE", "+RaceCompatibility with fixes for SSE\r\n+New gameplay");
        Check(before != reversed, "Attack fixture core rows absent");
        return Convert.ToBase64String(FileTransaction.Bytes(reversed));
    }
    static Dictionary<string, string> Snapshot(string root)
    {
        // Keys are root-relative with forward slashes; Substring(root.Length + 1) assumes every
        // returned path begins with root plus one separator.
        return Directory.GetFiles(At(root, "MO2/profiles"), "*", SearchOption.AllDirectories)
            .ToDictionary(p => p.Substring(root.Length + 1).Replace('\\', '/'), DistributionProtocol.FileHash);
    }
    static void Same(string root, Dictionary<string, string> original)
    {
        // Only the recorded paths are checked, so files added after the snapshot are not detected
        // here.
        Check(original.All(p => DistributionProtocol.FileHash(At(root, p.Key)) == p.Value), "Original profile data changed");
    }
    /// <summary>
    /// Copies the default lists into all three profiles, then appends a disabled personal mod and
    /// plugin rows. It also adds a JSON marker, ESS/SKSE saves and an INI, which must survive the
    /// update byte-for-byte.
    /// </summary>
    static string Fixture(string scope, string name)
    {
        string root = AutomaticProfilePolicyTests.Fixture(scope, name, false);
        Put(root, "_CodexNotes/launcher-profile.txt", Hero);
        foreach (string profile in new[] { Hero, Sibling, Custom })
        {
            foreach (string file in Files)
            {
                Put(root, Prefix(profile) + file, Text(root, "IxleZo/Defaults/Profile/" + file));
            }
            Put(root, Prefix(profile) + "modlist.txt", Text(root, Prefix(profile) + "modlist.txt") + "-My race\r\n-Unlisted personal mod\r\n");
            Put(root, Prefix(profile) + "plugins.txt", Text(root, Prefix(profile) + "plugins.txt") + "MyRace.esp\r\nUnlisted.esp\r\n");
            Put(root, Prefix(profile) + "loadorder.txt", Text(root, Prefix(profile) + "loadorder.txt") + "MyRace.esp\r\nUnlisted.esp\r\n");
            Put(root, Prefix(profile) + "ixlezo-profile.json", "{\"format\":1,\"customName\":\"keep " + profile + "\"}");
            Put(root, Prefix(profile) + "saves/Progress.ess", "ESS " + profile);
            Put(root, Prefix(profile) + "saves/Progress.skse", "SKSE " + profile);
            Put(root, Prefix(profile) + "SkyrimPrefs.ini", "[Display]\r\niSize W=2560\r\nfShadowDistance=4321\r\n");
        }
        // Only Custom enables the personal mod and stars its plugin; its loadorder is left alone.
        // This divergence from defaults is why only two official profiles are expected at capture.
        Put(root, Prefix(Custom) + "modlist.txt", Text(root, Prefix(Custom) + "modlist.txt").Replace("-My race", "+My race"));
        Put(root, Prefix(Custom) + "plugins.txt", Text(root, Prefix(Custom) + "plugins.txt").Replace("\r\nMyRace.esp", "\r\n*MyRace.esp"));
        return root;
    }
    static DistributionPlan Plan(string root)
    {
        // Builds a four-file release in memory, runs Scan, stages every payload under its content
        // hash, and only then captures the profiles. Later checks depend on this order.
        var source = new Dictionary<string, byte[]>();
        string prefix = "IxleZo/Defaults/Profile/";
        // The modlist addition is prepended. For plugins and loadorder, TrimEnd drops the trailing
        // line break before appending, so "A.esp\r\n" becomes "A.esp\r\n*ReleasedAddition.esp\r\n"
        // without a blank row.
        source[prefix + "modlist.txt"] = FileTransaction.Bytes("+Released addition\r\n" + Text(root, prefix + "modlist.txt"));
        source[prefix + "plugins.txt"] = FileTransaction.Bytes(Text(root, prefix + "plugins.txt").TrimEnd() + "\r\n*ReleasedAddition.esp\r\n");
        source[prefix + "loadorder.txt"] = FileTransaction.Bytes(Text(root, prefix + "loadorder.txt").TrimEnd() + "\r\nReleasedAddition.esp\r\n");
        // The new plugin reuses the bytes of an existing .esp, so the payload is a real file
        // rather than placeholder text.
        source["MO2/mods/Released addition/ReleasedAddition.esp"] = FileTransaction.Read(At(root, "MO2/mods/New gameplay/NewGameplay.esp"));
        // Each file is a single chunk whose hash equals the file hash. Grouping by hash lets
        // identical payloads share one chunk entry.
        var release = new DistributionRelease {
            Format = 1, Product = "WELBELIO",
            Channel = "preview", Version = "2.3-core-update", Sequence = 9,
            Files = source.Select(p => new DistributionFile { Path = p.Key, Hash = DistributionProtocol.Hash(p.Value), Size = p.Value.Length, Policy = "replace", Chunks = new[] { DistributionProtocol.Hash(p.Value) } }).ToArray(),
            Chunks = source.Values.GroupBy(DistributionProtocol.Hash).Select(g => new DistributionChunk { Hash = g.Key, StoredHash = g.Key, Size = g.First().Length, StoredSize = g.First().Length, Offset = 0, Pack = "packs/" + g.Key + ".pack" }).ToArray()
        };
        var plan = DistributionUpdate.Scan(root, release, CancellationToken.None, null, false);
        foreach (var payload in source) FileTransaction.Write(At(root, ".velrelix-update/staged/" + DistributionProtocol.Hash(payload.Value)), payload.Value);
        DistributionInstallation.CaptureProfile(plan);
        return plan;
    }
    public static void Run(string directory)
    {
        Directory.CreateDirectory(directory);
        // The random 8-character suffix gives each run its own scope, so fixtures from earlier
        // runs cannot collide.
        string scope = Path.Combine(directory, "official-update-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(scope);
        var lines = new List<string>();
        try
        {
            OfficialProfileChoiceTests.Run(Path.Combine(scope, "choice-list-regressions"));
            string fixture = AutomaticProfilePolicyTests.Fixture(scope, "choices", true);
            string hero = Prefix(Hero);
            // Bits 1, 2, 4 and 8 of mask feed the four boolean arguments of Choices, covering all
            // 16 combinations.
            for (int mask = 0; mask < 16; mask++)
            {
                AutomaticProfilePolicyTests.Choices(fixture, (mask & 1) != 0, (mask & 2) != 0, (mask & 4) != 0, (mask & 8) != 0);
                string[] before = Lists(fixture, hero);
                // Switches the hero's personal graphics rows to non-default picks. Matching
                // "-GRAPHICS_512\r\n" with its line break limits that replacement to a row ending
                // exactly there.
                before[0] = before[0].Replace("-GRAPHICS_512\r\n", "+GRAPHICS_512\r\n").Replace("+GRAPHICS_1K-2K", "-GRAPHICS_1K-2K")
                    .Replace("+NordenUI 16x9", "-NordenUI 16x9").Replace("-NordenUI 21x9", "+NordenUI 21x9")
                    .Replace("-IxleZo - FullGrass", "+IxleZo - FullGrass");
                string[] defaults = Lists(fixture, "IxleZo/Defaults/Profile/");
                // Simulates a release that adds an asset at the top of the modlist and a new
                // plugin at the end of plugins and loadorder.
                defaults[0] = "+New official asset\r\n" + defaults[0]; defaults[1] += "*NewOfficial.esp\r\n"; defaults[2] += "NewOfficial.esp\r\n";
                string[] after = LegacyStandardProfile.UpdateOfficialLists(defaults, before);
                Check(LegacyStandardProfile.OfficialLists(defaults, after), "Canonical next identity lost for choices " + mask);
                // The merged lists must match the new defaults' canonical identity while keeping
                // the combat summary, content mode and personal graphics picks from before.
                Check(CombatChoices.Summary(before[0], before[1]) == CombatChoices.Summary(after[0], after[1]) && ContentMode.Enabled(before[0]) == ContentMode.Enabled(after[0]), "Game choices reset " + mask);
                Check(SettingsStore.Active(after[0], "GRAPHICS_512") && SettingsStore.Active(after[0], "NordenUI 21x9") && SettingsStore.Active(after[0], "IxleZo - FullGrass"), "Personal graphics reset during core update");
            }
            lines.Add("PASS core addition keeps all 16 Ordinator/CultCombat/Experience/content combinations in a canonical official profile");

            string root = Fixture(scope, "transaction");
            var original = Snapshot(root);
            string[] originalDefaults = Lists(root, "IxleZo/Defaults/Profile/");
            DistributionPlan plan = Plan(root);
            // Custom, with its enabled personal mod, is expected to be left out, so only Hero and
            // Sibling are captured as official targets.
            Check(plan.StandardProfile == null && !plan.NewGame && plan.ProfileSnapshot.OfficialProfiles.Profiles.Length == 2, "Healthy targets not captured separately from changed retained hero");
            // The fifth argument is a callback run during apply; here it does nothing, and the
            // failed-setup scenario makes it throw.
            DistributionInstallation.ApplyAndConfigure(plan, null, null, null, () => { }, null);
            Check(Playthroughs.Current(root) == Hero, "Core update switched current hero");
            foreach (string official in new[] { Hero, Sibling })
            {
                Check(LegacyStandardProfile.Official(root, official) && Text(root, Prefix(official) + "plugins.txt").Contains("*ReleasedAddition.esp"), "Current/nonselected official did not receive new core lists");
                // The release plugin must be enabled while the disabled personal row stays
                // disabled and its plugin stays unstarred.
                Check(Text(root, Prefix(official) + "modlist.txt").Contains("-My race") && !Text(root, Prefix(official) + "plugins.txt").Contains("*MyRace.esp"), "Disabled personal addition activated");
            }
            // Every profile file except the three lists of Hero and Sibling must be unchanged,
            // including all of Custom, the markers, saves and INIs.
            Same(root, original.Where(p => !new[] { Hero, Sibling }.Any(n => Files.Any(f => p.Key.Replace('\\', '/') == Prefix(n) + f))).ToDictionary(p => p.Key, p => p.Value));
            // A plan built from only the root recaptures the profiles as a later check would.
            // Planning again must yield no targets and no evidence.
            var second = new DistributionPlan { Root = root };
            DistributionInstallation.CaptureProfile(second);
            Check(second.StandardProfile == null && !second.NewGame, "Second check asks for a new official profile");
            OfficialProfileUpdateEvidence evidence;
            Check(OfficialProfileUpdate.Plan(root, second.ProfileSnapshot, out evidence, false).Count == 0 && evidence == null, "Unchanged canonical profiles rewritten again");
            lines.Add("PASS real signed-shaped payload adds a core plugin in place to selected and nonselected healthy officials, preserving disabled extras, custom old profile, all INIs/markers/ESS/SKSE; next check is byte-for-byte no-op");

            string setupPath = At(root, DistributionUpdate.Latest(root) + "/setup.json");
            string setup = File.ReadAllText(setupPath);
            DistributionSetupLog log = DistributionProtocol.Json.Deserialize<DistributionSetupLog>(setup);
            DistributionSetupEntry candidate = log.Files.First(e => e.Path == Prefix(Hero) + "plugins.txt");
            // First tamper: adds a row to the recorded after-image of the hero plugins list.
            // Restore must throw IOException and leave every profile file as it was.
            candidate.After = Convert.ToBase64String(FileTransaction.Bytes(FileTransaction.Decode(Convert.FromBase64String(candidate.After)) + "*Injected.esp\r\n"));
            File.WriteAllText(setupPath, DistributionProtocol.Json.Serialize(log));
            var beforeTamper = Snapshot(root);
            Reject(() => DistributionSetupJournal.Restore(root), "tampered profile after-image");
            Same(root, beforeTamper);
            // The original setup text is put back after each tamper, so each attack starts from a
            // valid log.
            File.WriteAllText(setupPath, setup);
            log = DistributionProtocol.Json.Deserialize<DistributionSetupLog>(setup);
            // Second tamper: alters the current-defaults witness while the payload files
            // themselves stay untouched.
            log.OfficialUpdate.CurrentDefaults[0] = Convert.ToBase64String(FileTransaction.Bytes("+Injected\r\n" + FileTransaction.Decode(Convert.FromBase64String(log.OfficialUpdate.CurrentDefaults[0]))));
            File.WriteAllText(setupPath, DistributionProtocol.Json.Serialize(log));
            Reject(() => DistributionSetupJournal.Restore(root), "tampered defaults witness outside payload");
            Same(root, beforeTamper);
            File.WriteAllText(setupPath, setup);
            string journalPath = Path.Combine(Path.GetDirectoryName(setupPath), "journal.json");
            string journalText = File.ReadAllText(journalPath);
            DistributionJournal journal = DistributionProtocol.Json.Deserialize<DistributionJournal>(journalText);
            log = DistributionProtocol.Json.Deserialize<DistributionSetupLog>(setup);
            // Third tamper rewrites, with the same core-row swap, the previous defaults, each
            // target's before-image, the matching setup entries and the journal hash of the
            // defaults modlist. Restore must still reject this internally consistent forgery.
            log.OfficialUpdate.PreviousDefaults[0] = ReverseCore(log.OfficialUpdate.PreviousDefaults[0]);
            foreach (OfficialProfileUpdateTarget target in log.OfficialUpdate.Profiles)
            {
                target.Before[0] = ReverseCore(target.Before[0]);
                log.Files.Single(e => e.Path == Prefix(target.Name) + Files[0]).Before = target.Before[0];
            }
            journal.Files.Single(e => e.Path == "IxleZo/Defaults/Profile/modlist.txt").Before = DistributionProtocol.Hash(Convert.FromBase64String(log.OfficialUpdate.PreviousDefaults[0]));
            File.WriteAllText(setupPath, DistributionProtocol.Json.Serialize(log));
            File.WriteAllText(journalPath, DistributionProtocol.Json.Serialize(journal));
            Reject(() => DistributionSetupJournal.Restore(root), "coordinated previous-default witness and payload-before tampering");
            Same(root, beforeTamper);
            File.WriteAllText(setupPath, setup);
            File.WriteAllText(journalPath, journalText);
            // With both files restored, Restore must succeed, and Rollback must return profiles
            // and default lists to their state before the update.
            DistributionSetupJournal.Restore(root);
            DistributionUpdate.Rollback(root, null);
            Same(root, original);
            Check(originalDefaults.SequenceEqual(Lists(root, "IxleZo/Defaults/Profile/")), "Explicit rollback lost defaults");
            lines.Add("PASS after-image, release-default witness and coordinated payload-before/witness tampering rejected before writes; exact multi-profile list/payload rollback");

            root = Fixture(scope, "failed-setup");
            original = Snapshot(root); plan = Plan(root);
            // Throwing IOException from the callback makes apply fail. Every official profile and
            // default must then be back to the original snapshot.
            Reject(() => DistributionInstallation.ApplyAndConfigure(plan, null, null, null, () => { throw new IOException("injected after lists"); }, null), "injected final verification");
            Same(root, original);
            // Verifying the failed plan must not throw, and a freshly staged plan must then apply
            // to the same profiles.
            DistributionInstallation.VerifyProfile(plan);
            plan = Plan(root);
            DistributionInstallation.ApplyAndConfigure(plan, null, null, null, () => { }, null);
            Check(Playthroughs.Current(root) == Hero && LegacyStandardProfile.Official(root, Sibling), "Retry failed to update same profiles");
            lines.Add("PASS failed setup restores all official profiles and defaults, clears installed snapshot expectations, and retries without creating profiles");

            root = Fixture(scope, "concurrent-sibling");
            // The plan is captured before the sibling edit, and the snapshot is taken after it.
            // Same therefore proves that the player's edit survives the rejected apply.
            plan = Plan(root);
            Put(root, Prefix(Sibling) + "modlist.txt", Text(root, Prefix(Sibling) + "modlist.txt") + "; edit while updating\r\n");
            original = Snapshot(root);
            Reject(() => DistributionInstallation.ApplyAndConfigure(plan, null, null, null, () => { }, null), "nonselected captured profile changed");
            Same(root, original);
            // The release mod folder must not exist, showing the rejection happened before any
            // payload was written.
            Check(!Directory.Exists(At(root, "MO2/mods/Released addition")), "Payload started despite sibling edit");
            lines.Add("PASS nonselected official source mutation is rejected before payload writes without overwriting player changes");
            lines.Add("ALL PASS");
        }
        catch (Exception ex) { lines.Add("FAIL " + ex); Environment.ExitCode = 1; }
        // Runs whether or not a stage failed; the file is UTF-8 with a byte-order mark.
        File.WriteAllLines(Path.Combine(directory, "official-profile-update-results.txt"), lines, new UTF8Encoding(true));
    }
}
