/*
 * Runs a self-checking test suite for a profile repair that adds the "Velrelix - Pine Forest Snow
 * Seam Fix" rows to the modlist, plugins and loadorder lists of managed profiles. Each scenario
 * builds an isolated fixture tree under a fresh work folder. It snapshots the relevant files and
 * drives CollectionFixes planning plus DistributionSetupJournal commit, recovery and rollback. It
 * then compares bytes against the snapshot. The helpers share the hero name, the list names and
 * the personal-file names, so every snapshot and check covers the same paths. Passing scenarios
 * are collected in order and written to a report file. Any exception stops the run, records a FAIL
 * line and sets a nonzero exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

static class CollectionFixesSnowTests {
    static readonly string Hero = "IxleZo - Snow";
    static readonly string Prefix = "MO2/profiles/" + Hero + "/";
    /// <summary>
    /// The three profile lists the repair may edit; Snapshot, VerifyRows and the strip comparison
    /// each loop over exactly these.
    /// </summary>
    static readonly string[] Lists = { "modlist.txt", "plugins.txt", "loadorder.txt" };
    /// <summary>
    /// Per-hero files outside the lists that must never change; AddHero fills each with sentinel
    /// text so that any write to one shows up as a byte difference.
    /// </summary>
    static readonly string[] Personal = {
        "Skyrim.ini", "SkyrimPrefs.ini", "SkyrimCustom.ini",
        "ixlezo-profile.json", "saves/Hero.ess", "saves/Hero.skse"
    };

    /// <summary>
    /// Every fixture path goes through DistributionProtocol.SafePath relative to the fixture root,
    /// so helpers take forward-slash relative paths.
    /// </summary>
    static string At(string root, string path) {
        return DistributionProtocol.SafePath(root, path, true);
    }

    static byte[] Read(string root, string path) {
        return FileTransaction.Read(At(root, path));
    }

    static string Text(string root, string path) {
        return FileTransaction.Decode(Read(root, path));
    }

    static void Put(string root, string path, string text) {
        FileTransaction.Write(At(root, path), FileTransaction.Bytes(text));
    }

    static void Check(bool ok, string why) {
        if (!ok) throw new Exception(why);
    }

    /// <summary>
    /// Passes only when the action throws IOException. Any other exception type is not caught,
    /// propagates to Run's handler and fails the whole run, so refusals must surface as
    /// IOException.
    /// </summary>
    static void Reject(Action action, string why) {
        bool rejected = false;
        try { action(); }
        catch (IOException) { rejected = true; }
        Check(rejected, why);
    }

    /// <summary>
    /// Maps each path to its current bytes, covering every list and personal file of each given
    /// hero plus three shared files. Distinct keeps ToDictionary from throwing when a hero name is
    /// passed twice.
    /// </summary>
    static Dictionary<string, byte[]> Snapshot(string root, params string[] heroes) {
        var paths = heroes.SelectMany(
            h => Lists.Concat(Personal).Select(f => "MO2/profiles/" + h + "/" + f))
            .Concat(new[] { "_CodexNotes/launcher-profile.txt", "enbseries.ini",
                "IxleZo/graphics-options.json" }).Distinct();
        return paths.ToDictionary(p => p, p => Read(root, p));
    }

    static void Same(string root, Dictionary<string, byte[]> before, string why) {
        // Re-reads every snapshotted path and requires byte equality with the stored image; one
        // differing file fails the whole check.
        Check(before.All(p => FileTransaction.Equal(Read(root, p.Key), p.Value)), why);
    }

    /// <summary>
    /// Removes the repair row so the rest of a list can be compared with its pre-commit text. For
    /// modlist.txt the row may start with + or -, and for the other lists with an optional
    /// asterisk. For example, "+A\r\n+Velrelix - Pine Forest Snow Seam Fix\r\n" becomes "+A\r\n".
    /// </summary>
    static string Strip(string text, string file) {
        string row = file == "modlist.txt" ? "[+-]" + Regex.Escape("Velrelix - Pine Forest Snow Seam Fix")
            : "\\*?" + Regex.Escape("Velrelix - Pine Forest Snow Seam Fix.esp");
        // The (?m) flag lets ^ match at every line start, and \r?\n matches both CRLF and LF
        // endings, so one pattern serves both fixture newline styles.
        return Regex.Replace(text, "(?m)^" + row + "\\r?\\n", "");
    }

    /// <summary>
    /// Writes a complete profile under MO2/profiles/&lt;name&gt;. The lists start with a BOM and a
    /// comment line, and grass decides whether the FullGrass row is enabled (+) or disabled (-).
    /// </summary>
    static void AddHero(string root, string name, string newline = "\r\n",
                        bool grass = false) {
        string prefix = "MO2/profiles/" + name + "/";
        Put(root, prefix + "modlist.txt", "\uFEFF# retained personal choices" + newline +
            "+Personal Textures" + newline +
            (grass ? "+" : "-") + "IxleZo - FullGrass" + newline +
            "+GRAPHICS_512K-2K" + newline + "-Optional Gameplay" + newline);
        // Plugins lists every snow prerequisite as active (asterisk), then one more active plugin
        // and one inactive personal plugin, so the repair row must land after all of them.
        string plugins = "\uFEFF# retained plugin order" + newline +
            string.Join(newline, CollectionFixes.SnowRequiredPlugins.Select(p => "*" + p)) +
            newline + "*Occlusion.esp" + newline + "DisabledPersonal.esp" + newline;
        Put(root, prefix + "plugins.txt", plugins);
        // Loadorder gets the same rows with every asterisk removed, matching the no-marker format
        // VerifyRows expects for that file.
        Put(root, prefix + "loadorder.txt", plugins.Replace("*", ""));
        foreach (string file in Personal)
            Put(root, prefix + file, file == "ixlezo-profile.json"
                    ? "{\"label\":\"Snow hero\",\"diagnostic\":false}"
                    : "Personal sentinel " + file);
    }

    /// <summary>
    /// A null payload leaves the mod file absent, which the absent-payload scenario relies on. The
    /// shared files written afterwards record the selected hero and personal graphics settings that
    /// must survive every commit and rollback.
    /// </summary>
    static string Fixture(string work, string name, byte[] payload,
                          string newline = "\r\n", bool grass = false) {
        string root = Path.Combine(work, name);
        if (payload != null) FileTransaction.Write(At(root,
            "MO2/mods/Velrelix - Pine Forest Snow Seam Fix/Velrelix - Pine Forest Snow Seam Fix.esp"), payload);
        AddHero(root, Hero, newline, grass);
        Put(root, "_CodexNotes/launcher-profile.txt", Hero);
        Put(root, "enbseries.ini", "[EFFECT]\r\nPersonal=keep\r\n");
        Put(root, "IxleZo/graphics-options.json", "{\"personal\":true}");
        return root;
    }

    /// <summary>
    /// hero defaults to the main fixture hero when null.
    /// </summary>
    static void VerifyRows(string root, string hero = null) {
        string prefix = "MO2/profiles/" + (hero ?? Hero) + "/";
        foreach (string file in Lists) {
            string text = Text(root, prefix + file);
            string row = file == "modlist.txt" ? "+Velrelix - Pine Forest Snow Seam Fix"
                : file == "plugins.txt" ? "*Velrelix - Pine Forest Snow Seam Fix.esp"
                : "Velrelix - Pine Forest Snow Seam Fix.esp";
            // Normalises CRLF to LF and strips a leading BOM before counting, so the row must
            // occur exactly once whatever the newline style or position.
            Check(text.Replace("\r\n", "\n").Split('\n').Count(s => s.TrimStart('\uFEFF') == row) == 1,
                "Snow repair row missing or repeated: " + file);
            // In modlist.txt the repair row must precede "+Personal Textures"; in the other two
            // lists it must be the final non-empty line.
            if (file == "modlist.txt") Check(text.IndexOf(row, StringComparison.Ordinal) <
                text.IndexOf("+Personal Textures", StringComparison.Ordinal),
                "Snow payload does not win MO2 priority");
            else Check(text.TrimEnd('\r', '\n').EndsWith(row, StringComparison.Ordinal),
                "Snow repair is not last: " + file);
        }
    }

    /// <summary>
    /// Extends a fixture so that four further repairs become eligible beside the snow one, by
    /// copying their real payloads from the input tree; a missing payload stops the run.
    /// </summary>
    static void AddAllRepairs(string fixture, string input) {
        string[] sources = {
            "MO2/mods/Velrelix - Ivarstead Terrace Material Fix/Velrelix - Ivarstead Terrace Material Fix.esp",
            "MO2/mods/Velrelix - Whiterun Local Fixes/Velrelix - Whiterun Local Fixes.esp",
            "MO2/mods/Velrelix - Ivarstead Terrace Blend/Velrelix - Ivarstead Terrace Blend.esp",
            "MO2/mods/Velrelix - Bloodchill Entrance Fix/Velrelix - Bloodchill Entrance Fix.esp"
        };
        foreach (string source in sources) {
            byte[] payload = Read(input, source);
            Check(payload != null, "Missing combined repair input: " + source);
            FileTransaction.Write(At(fixture, source), payload);
        }
        string newline = "\r\n";
        // Prerequisites of the other repairs plus Inigo.esp, deduplicated case-insensitively. Snow
        // prerequisites are excluded because AddHero already listed them, and repeating them would
        // create duplicate rows.
        IEnumerable<string> activeRequired = CollectionFixes.RequiredPlugins
            .Concat(CollectionFixes.WhiterunRequiredPlugins)
            .Concat(new[] { "Inigo.esp" })
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Except(CollectionFixes.SnowRequiredPlugins, StringComparer.OrdinalIgnoreCase);
        // Joined with CRLF, which matches the default fixture newline this helper is used with.
        string enabled = string.Join(newline, activeRequired.Select(p => "*" + p)) + "\r\n";
        // Appends the same rows to both lists, with asterisks in plugins.txt and without them in
        // loadorder.txt.
        foreach (string file in new[] { "plugins.txt", "loadorder.txt" })
            Put(fixture, Prefix + file, Text(fixture, Prefix + file) +
                (file == "plugins.txt" ? enabled : enabled.Replace("*", "")));
        // Master files only need to exist, so each gets placeholder text.
        foreach (string source in CollectionFixes.BloodchillDataMasters)
            Put(fixture, "Data/" + source, "Synthetic existence-only master");
        Put(fixture, "Skyrim.ccc", "ccEEJSSE005-Cave.esm\r\n");
    }

    public static void Run(string root) {
        string cap = root;
        string cat = "_CodexNotes/snow-fixes-";
        // A random GUID in "N" format gives each run its own work folder beside the report, so
        // fixtures from earlier runs are never reused.
        string work = At(cap, cat + Guid.NewGuid().ToString("N"));
        string output = At(root, "_CodexNotes/collection-fixes-snow-tests.txt");
        Directory.CreateDirectory(work);
        // Holds pass lines in order; the failure handler writes them too, so the report shows how
        // far the run got.
        List<string> passes = new List<string>();
        try {
            byte[] payload = Read(root, "MO2/mods/Velrelix - Pine Forest Snow Seam Fix/Velrelix - Pine Forest Snow Seam Fix.esp");
            // Length and hash together pin the payload bytes; the later corruption case keeps the
            // length and changes one byte, so only the hash can catch it.
            Check(payload != null && payload.Length == 55263 &&
                DistributionProtocol.Hash(payload) == "60b5943120c480d1ec24edbee21a050408d402a9046314950df5046326c1f7aa",
                "Exact reviewed snow016 payload missing");
            // Requires exactly five named prerequisites and no "Skyrim.esm" entry among them.
            Check(CollectionFixes.SnowRequiredPlugins.Length == 5 &&
                !CollectionFixes.SnowRequiredPlugins.Contains("Skyrim.esm"),
                "Five explicit masters plus implicit Skyrim contract changed");
            // Four round trips over FullGrass off/on and CRLF/LF; the folder name uses the bool
            // text and newline length, for example "roundtrip-False-2" for CRLF and
            // "roundtrip-True-1" for LF.
            foreach (bool grass in new[] { false, true }) foreach (string newline in new[] { "\r\n", "\n" }) {
                string test = Fixture(work, "roundtrip-" + grass + "-" + newline.Length,
                                      payload, newline, grass);
                var before = Snapshot(test, Hero);
                var plan = CollectionFixes.PlanAll(test);
                // Exactly one change per list, and each must pass the same allow-list check the
                // journal applies.
                Check(plan.Length == 3 && plan.All(c => CollectionFixes.AllowedProfileChange(test,
                    c.Path, c.Before, c.After)), "Owned-only three-list plan absent");
                Same(test, before, "Planning writes files");
                DistributionSetupJournal.CommitPost(test, plan);
                VerifyRows(test);
                // After a commit, planning again must yield nothing, and committing that empty
                // plan must not add a journal file to post-setup.
                Check(CollectionFixes.PlanAll(test).Length == 0, "Repeat is not a no-op");
                int journals = Directory.GetFiles(At(test, ".velrelix-update/post-setup"), "*.json").Length;
                DistributionSetupJournal.CommitPost(test, CollectionFixes.PlanAll(test));
                Check(Directory.GetFiles(At(test,
                    ".velrelix-update/post-setup"), "*.json").Length == journals, "Empty repeat creates a journal");
                // Removing the repair row must restore the original decoded text exactly, so other
                // rows, the BOM and the newline style stay as they were.
                foreach (string file in Lists) Check(Strip(Text(test,
                    Prefix + file), file) == FileTransaction.Decode(before[Prefix + file]),
                    "Personal rows, BOM or newlines changed");
                // Every snapshotted path except the three lists must be byte-identical after
                // commit.
                Same(test, before.Where(p => !Lists.Any(f => p.Key == Prefix + f))
                    .ToDictionary(p => p.Key, p => p.Value), "Personal settings/saves/selected hero changed");
                DistributionSetupJournal.Restore(test);
                Same(test, before, "Exact rollback failed");
                // A second Restore must also leave the original bytes, so rollback is idempotent.
                DistributionSetupJournal.Restore(test);
                Same(test, before, "Repeated rollback failed");
            }
            passes.Add("PASS 1: exact snow016 payload, both FullGrass choices, LF/CRLF/BOM retained, read-only planning, end priority, no-op repeat/no extra journal, exact repeated rollback and personal saves/settings unchanged");

            // For each of the five parents, the parent is first removed (removed true) or disabled
            // (removed false). The repair must then do nothing. Once the repair row is already
            // active, planning must refuse instead of quietly passing.
            foreach (string parent in CollectionFixes.SnowRequiredPlugins) foreach (bool removed in new[] { false, true }) {
                // Folder names use the prerequisite's index and the removal flag, for example
                // "parent-2-True".
                string test = Fixture(work, "parent-" + Array.IndexOf(CollectionFixes.SnowRequiredPlugins, parent) + "-" + removed, payload);
                // Matches the CRLF row of the prerequisite and either deletes it or drops its
                // asterisk to make it inactive.
                Put(test, Prefix + "plugins.txt", Text(test, Prefix + "plugins.txt")
                    .Replace("*" + parent + "\r\n", removed ? "" : parent + "\r\n"));
                var before = Snapshot(test, Hero);
                Check(CollectionFixes.PlanAll(test).Length == 0, "Disabled/missing dependency was silently enabled: " + parent);
                Same(test, before, "Ineligible repair changed files");
                // Adding an active repair row over a broken prerequisite must make planning throw
                // rather than return an empty plan.
                Put(test, Prefix + "plugins.txt", Text(test, Prefix + "plugins.txt") + "*Velrelix - Pine Forest Snow Seam Fix.esp\r\n");
                Reject(() => CollectionFixes.PlanAll(test), "Already-active repair accepted disabled/missing dependency");
            }
            string absent = Fixture(work, "absent", null);
            var beforeAbsent = Snapshot(absent, Hero);
            Check(CollectionFixes.PlanAll(absent).Length == 0, "Absent payload is not harmless");
            Same(absent, beforeAbsent, "Absent payload wrote profile");
            // Flipping the low bit of the last byte keeps the size and changes the hash.
            byte[] badHash = (byte[])payload.Clone(); badHash[badHash.Length - 1] ^= 0x01;
            string corrupt = Fixture(work, "same-size-corruption", badHash);
            var beforeCorrupt = Snapshot(corrupt, Hero);
            Reject(() => CollectionFixes.PlanAll(corrupt), "Same-size corrupt payload accepted");
            Same(corrupt, beforeCorrupt, "Corrupt payload changed files");
            passes.Add("PASS 2: all five disabled/missing parents preserved, invalid active repair refused, absent payload harmless and same-size wrong hash refused");

            string combined = Fixture(work, "all-five-repairs", payload);
            AddAllRepairs(combined, root);
            var combinedBefore = Snapshot(combined, Hero);
            var combinedPlan = CollectionFixes.PlanAll(combined);
            // Five repairs together still yield one change per list, for three in total.
            Check(combinedPlan.Length == 3, "Five repairs must share three-list transaction");
            DistributionSetupJournal.CommitPost(combined, combinedPlan);
            VerifyRows(combined);
            string combinedPlugins = Text(combined, Prefix + "plugins.txt");
            // The Bloodchill row must come directly after Inigo.esp.
            Check(combinedPlugins.Contains("*Inigo.esp\r\n*Velrelix - Bloodchill Entrance Fix.esp\r\n"),
                "Existing Bloodchill anchor semantics changed");
            // The other repairs keep their order at the end of plugins.txt, with the snow row
            // last.
            Check(combinedPlugins.EndsWith("*Velrelix - Ivarstead Terrace Material Fix.esp\r\n*Velrelix - Whiterun Local Fixes.esp\r\n*Velrelix - Ivarstead Terrace Blend.esp\r\n*Velrelix - Pine Forest Snow Seam Fix.esp\r\n"),
                "Terrain repairs are not stable with snow last");
            Check(CollectionFixes.PlanAll(combined).Length == 0, "Combined repeat changes rows");
            DistributionSetupJournal.Restore(combined);
            Same(combined, combinedBefore, "Five-repair rollback failed");
            passes.Add("PASS 3: all five repairs merge into one transaction; existing Ivarstead/Whiterun/blend order and Bloodchill after-Inigo placement preserved, snow last, repeat and rollback exact");

            string profiles = Fixture(work, "additional-restored", payload);
            string additional = "IxleZo - Snow extra", restored = "IxleZo - Snow restored";
            string foreign = "Foreign profile", diagnostic = "IxleZo - Snow diagnostic";
            // Adds three more profiles set up like the main hero; the diagnostic one is then
            // flagged true in its profile JSON.
            AddHero(profiles, additional); AddHero(profiles, foreign); AddHero(profiles, diagnostic);
            Put(profiles, "MO2/profiles/" + diagnostic + "/ixlezo-profile.json", "{\"diagnostic\":true}");
            // Writes the main hero's planned after-images into the defaults folder, so the
            // defaults already contain the snow row while the additional profile still lacks it
            // and must still count as official.
            var pending = CollectionFixes.PlanProfile(profiles, Hero, null);
            foreach (var change in pending) FileTransaction.Write(At(profiles,
                "IxleZo/Defaults/Profile/" + Path.GetFileName(change.Path)), change.After);
            Check(LegacyStandardProfile.Official(profiles, additional), "Old official profile missing newly added snow repair lost official identity");
            var beforeProfiles = Snapshot(profiles, Hero, additional, foreign, diagnostic);
            var profilesPlan = CollectionFixes.PlanAll(profiles);
            // Six changes means three lists for each of two heroes, the main and the additional
            // profile, with the foreign and diagnostic profiles left out.
            Check(profilesPlan.Length == 6, "Additional official profile omitted or foreign/diagnostic included");
            DistributionSetupJournal.CommitPost(profiles, profilesPlan);
            VerifyRows(profiles, additional);
            // A profile added after the first commit must get its own three-change plan limited to
            // its own folder.
            AddHero(profiles, restored);
            var beforeRestored = Snapshot(profiles, restored);
            var restoredPlan = CollectionFixes.PlanAll(profiles);
            Check(restoredPlan.Length == 3 && restoredPlan.All(c => c.Path.Contains("/" + restored + "/")),
                "Restored old official profile not repaired separately");
            DistributionSetupJournal.CommitPost(profiles, restoredPlan);
            VerifyRows(profiles, restored);
            // The second commit must add a separate journal, giving two files in post-setup.
            Check(Directory.GetFiles(At(profiles, ".velrelix-update/post-setup"), "*.json").Length == 2,
                "Restored hero overwrote first journal");
            Same(profiles, beforeProfiles.Where(x => x.Key.Contains("/" + foreign + "/") ||
                x.Key.Contains("/" + diagnostic + "/")).ToDictionary(x => x.Key, x => x.Value), "Foreign/diagnostic profile changed");
            // One Restore call must undo both journals, so both the first snapshot and the
            // restored hero's snapshot match again.
            DistributionSetupJournal.Restore(profiles);
            Same(profiles, beforeProfiles, "Original heroes rollback failed");
            Same(profiles, beforeRestored, "Restored hero rollback failed");
            passes.Add("PASS 4: existing/additional/restored official profile lists recognized before snow activation; foreign/diagnostic profiles ignored; selected hero retained; separate journals roll back all heroes exactly");

            // The allow-list cannot be bypassed by modifying an unrelated unmanaged row.
            string allow = Fixture(work, "allowlist", payload);
            var allowPlan = CollectionFixes.PlanAll(allow);
            FileChange modsChange = allowPlan.Single(c => c.Path == Prefix + "modlist.txt");
            var beforeAllow = Snapshot(allow, Hero);
            // Takes the genuine planned modlist after-image and also enables FullGrass, which the
            // default fixture leaves disabled.
            byte[] intrusion = FileTransaction.Bytes(FileTransaction.Decode(modsChange.After).Replace(
                "-IxleZo - FullGrass", "+IxleZo - FullGrass"));
            Check(!CollectionFixes.AllowedProfileChange(allow, modsChange.Path, modsChange.Before, intrusion),
                "Owned allowlist permits unrelated graphics toggle");
            // The journal must refuse the same tampered change with IOException, and Same then
            // confirms that nothing was written.
            Reject(() => DistributionSetupJournal.CommitPost(allow, new[] {
                new FileChange(modsChange.Path, modsChange.Before, intrusion) }),
                "Journal accepted unrelated graphics toggle");
            Same(allow, beforeAllow, "Rejected unrelated mutation wrote profile");
            DistributionSetupJournal.CommitPost(allow, allowPlan);
            string authorized = Text(allow, Prefix + "modlist.txt");
            // Against the committed modlist, both deleting the repair row and switching it to "-"
            // must fail the allow-list check.
            foreach (string removed in new[] {
                authorized.Replace("+Velrelix - Pine Forest Snow Seam Fix\r\n", ""),
                authorized.Replace("+Velrelix - Pine Forest Snow Seam Fix", "-Velrelix - Pine Forest Snow Seam Fix") })
                Check(!CollectionFixes.AllowedProfileChange(allow, Prefix + "modlist.txt", Read(allow,
                    Prefix + "modlist.txt"), FileTransaction.Bytes(removed)), "Owned removal/disable allowed");
            // A second copy of the repair row must make planning throw.
            Put(allow, Prefix + "modlist.txt", authorized + "+Velrelix - Pine Forest Snow Seam Fix\r\n");
            Reject(() => CollectionFixes.PlanAll(allow), "Duplicate own row accepted");
            passes.Add("PASS 5: narrow journal allowlist rejects unrelated graphics edits and owned removal/disable; duplicate own rows rejected");

            foreach (string race in new[] { "dependency", "payload", "profile" }) {
                string test = Fixture(work, "race-" + race, payload);
                DistributionSetupJournal.CommitPost(test, CollectionFixes.PlanAll(test));
                // Disabling the committed repair row leaves a stale state whose replan is a single
                // modlist change.
                Put(test, Prefix + "modlist.txt", Text(test, Prefix + "modlist.txt")
                    .Replace("+Velrelix - Pine Forest Snow Seam Fix", "-Velrelix - Pine Forest Snow Seam Fix"));
                var planned = CollectionFixes.PlanAll(test);
                Check(planned.Length == 1, "Expected modlist-only source race fixture");
                // Between planning and commit, one source is altered: the first prerequisite is
                // deactivated, the corrupted payload is written, or the profile is marked
                // diagnostic. Commit must recheck it and throw without writing anything.
                if (race == "dependency") Put(test, Prefix + "plugins.txt", Text(test,
                    Prefix + "plugins.txt").Replace("*" + CollectionFixes.SnowRequiredPlugins[0],
                    CollectionFixes.SnowRequiredPlugins[0]));
                if (race == "payload") FileTransaction.Write(At(test,
                    "MO2/mods/Velrelix - Pine Forest Snow Seam Fix/Velrelix - Pine Forest Snow Seam Fix.esp"), badHash);
                if (race == "profile") Put(test, Prefix + "ixlezo-profile.json", "{\"diagnostic\":true}");
                var before = Snapshot(test, Hero);
                Reject(() => DistributionSetupJournal.CommitPost(test, planned),
                    "Commit did not recheck unchanged source: " + race);
                Same(test, before, "Rejected source race wrote profile");
            }
            passes.Add("PASS 6: modlist-only transaction rechecks unchanged active dependencies, exact payload hash and managed-profile metadata before commit");

            // A saved before-image journal is restored before retry. A later player edit
            // is not overwritten by recovery or rollback.
            string interrupted = Fixture(work, "interrupted", payload);
            var beforeInterrupted = Snapshot(interrupted, Hero);
            var changes = CollectionFixes.PlanAll(interrupted);
            // Builds by hand a journal in state "applying" with base64 before and after images,
            // then applies only the first change, as if a commit stopped midway.
            DistributionSetupLog log = new DistributionSetupLog { State = "applying",
                Files = changes.Select(c => new DistributionSetupEntry {
                    Path = c.Path,
                    Before = Convert.ToBase64String(c.Before),
                    After = Convert.ToBase64String(c.After) }).ToArray() };
            Put(interrupted, ".velrelix-update/post-setup/0001.json", DistributionProtocol.Json.Serialize(log));
            FileTransaction.Write(At(interrupted, changes[0].Path), changes[0].After);
            // Recovery must write the before-images back, so every snapshotted file matches its
            // state before the interrupted commit.
            DistributionSetupJournal.RecoverPost(interrupted);
            Same(interrupted, beforeInterrupted, "Interrupted write recovery lost bytes");
            DistributionSetupJournal.CommitPost(interrupted, CollectionFixes.PlanAll(interrupted));
            VerifyRows(interrupted);
            // A player edit after the commit makes the journal's after-image for plugins.txt
            // stale.
            Put(interrupted, Prefix + "plugins.txt", Text(interrupted, Prefix + "plugins.txt")
                + "*LaterPlayerPlugin.esp\r\n");
            var beforeSecond = Snapshot(interrupted, Hero);
            // Rollback must refuse, and must also leave the still-matching modlist and loadorder
            // unchanged rather than restoring them.
            Reject(() => DistributionSetupJournal.Restore(interrupted), "Rollback overwrote later user edit");
            Same(interrupted, beforeSecond, "Rejected rollback partially changed another file");
            passes.Add("PASS 7: interrupted journal recovers exact before-images then retries; later player edits block rollback without partial overwrite");

            string overlay = Fixture(work, "pending-overlay", payload);
            var beforeOverlay = Snapshot(overlay, Hero);
            string modsPath = Prefix + "modlist.txt";
            // Starts with a pending user change that disables the GRAPHICS row; the overlay must
            // merge the repair on top of it.
            var accepted = new List<FileChange> { new FileChange(modsPath, Read(overlay, modsPath),
                FileTransaction.Bytes(Text(overlay, modsPath).Replace("+GRAPHICS_512K-2K", "-GRAPHICS_512K-2K"))) };
            Check(CollectionFixes.OverlayProfile(overlay, Hero, accepted), "Overlay absent");
            // The overlay must grow the list to three changes while keeping the pending modlist
            // change's original before-image and its disabled GRAPHICS row.
            Check(accepted.Count == 3 && FileTransaction.Equal(accepted.Single(c => c.Path == modsPath).Before,
                beforeOverlay[modsPath]) && FileTransaction.Decode(accepted.Single(c => c.Path == modsPath)
                .After).Contains("-GRAPHICS_512K-2K"), "Overlay lost authorized pending choice or before-image");
            // VerifyPending throwing here would propagate and fail the run; the later Same check
            // confirms that nothing was written.
            CollectionFixes.VerifyPending(overlay, accepted, true);
            Same(overlay, beforeOverlay, "Overlay planning wrote files");

            string missingOrder = Fixture(work, "missing-order", payload);
            // With loadorder.txt deleted, commit must create it, and rollback must delete it again
            // to match the snapshot taken while it was absent.
            File.Delete(At(missingOrder, Prefix + "loadorder.txt"));
            var beforeMissing = Snapshot(missingOrder, Hero);
            DistributionSetupJournal.CommitPost(missingOrder, CollectionFixes.PlanAll(missingOrder));
            VerifyRows(missingOrder);
            DistributionSetupJournal.Restore(missingOrder);
            Same(missingOrder, beforeMissing, "Synthesized optional loadorder not removed on rollback");
            passes.Add("PASS 8: pending authorized graphics choice and original before-image retained; read-only overlay validates; absent optional loadorder synthesized then removed on rollback");

            // On success the report lists every pass, then ALL PASS and the work folder path; the
            // work folder is not deleted.
            File.WriteAllLines(output, passes.Concat(new[] { "ALL PASS", work,
                "Exact reviewed plugin bytes; synthetic isolated profile/master fixtures. " +
                "No game execution or full installer/hero-backup restore UI tested." }));
        } catch (Exception fail) {
            // On failure the report keeps the passes so far, followed by the exception text and
            // the work folder path.
            File.WriteAllLines(output, passes.Concat(new[] { "FAIL: " + fail, work }));
            Environment.ExitCode = 1;
        }
    }
}
