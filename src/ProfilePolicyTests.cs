/*
 * Runs scenario tests of the official-profile policy against throwaway installation fixtures and
 * writes one PASS line per scenario, or a FAIL line, to a results file. Each scenario builds a
 * fixture holding a personal profile and gets a release plan from Plan, which scans, stages the
 * payload bytes locally and captures the profile state. The scenario then applies or rejects the
 * plan. It checks that hash snapshots of personal profiles still match and that the official
 * profile is valid and selected. Rollback is always done by restoring the setup journal first and
 * then rolling back the update. The first failed Check throws, which skips every later scenario,
 * sets exit code 1 and still writes the results file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal static class ProfilePolicyTests
{
    /// <summary>
    /// The thrown Exception is caught only by the outer handler of Run or RunRepairs, so one
    /// failure ends that whole run instead of just the current scenario.
    /// </summary>
    private static void Check(bool value, string message)
    {
        if (!value) throw new Exception(message);
    }

    /// <summary>
    /// Every fixture path in these tests goes through SafePath, so relative paths written with '/'
    /// resolve under root the same way for reads, writes and hashes.
    /// </summary>
    private static string At(string root, string path)
    {
        return DistributionProtocol.SafePath(root, path, true);
    }

    /// <summary>
    /// The text is converted with FileTransaction.Bytes and written through FileTransaction, the
    /// same write path the tests use for binary payloads.
    /// </summary>
    private static void Put(string root, string path, string text)
    {
        FileTransaction.Write(At(root, path), FileTransaction.Bytes(text));
    }

    private static string Read(string root, string path)
    {
        return File.ReadAllText(At(root, path));
    }

    /// <summary>
    /// The personal profile name contains non-ASCII (Cyrillic) characters, so each scenario also
    /// exercises path handling and snapshot keys with such names.
    /// </summary>
    private const string Custom = "Мой профиль с модами";
    /// <summary>
    /// Index 0 is the mod list, 1 the plugin list and 2 the load order. Plan and RunRepairs address
    /// the default lists by these positions.
    /// </summary>
    private static readonly string[] Lists = new[] {
        "modlist.txt", "plugins.txt", "loadorder.txt"
    };

    /// <summary>
    /// Adds two decoys on top of the legacy fixture: a launcher pointer file with stale text and a
    /// copied marker claiming collection management inside the personal profile. Run checks that
    /// neither one wins selection or grants ownership.
    /// </summary>
    private static string Fixture(string scope, string name)
    {
        string root = LegacyStandardProfileTests.Fixture(scope, name, Custom);
        Put(root, "_CodexNotes/launcher-profile.txt", "stale launcher selection");
        Put(root, "MO2/profiles/Мой профиль с модами/ixlezo-profile.json",
            "{\"format\":1,\"collectionManaged\":true}");
        return root;
    }

    /// <summary>
    /// Hashes every file under the profile folder recursively, keyed by the path relative to root
    /// with '/' separators. For example, root\MO2\profiles\A\modlist.txt becomes
    /// "MO2/profiles/A/modlist.txt". The +1 skips the separator after root.
    /// </summary>
    private static Dictionary<string,string> Snapshot(string root, string name)
    {
        string dir = At(root, "MO2/profiles/" + name);
        return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).ToDictionary(
            p => p.Substring(root.Length + 1).Replace('\\', '/'), DistributionProtocol.FileHash);
    }

    /// <summary>
    /// Compares only the files recorded in the snapshot, so files added to the profile later are
    /// not detected. A changed hash fails with the path in the message.
    /// </summary>
    private static void Same(string root, Dictionary<string,string> files)
    {
        foreach (var item in files)
            Check(DistributionProtocol.FileHash(At(root, item.Key)) == item.Value,
                "Player file changed: " + item.Key);
    }

    /// <summary>
    /// Builds an in-memory release in which each distinct file content is one chunk stored whole in
    /// its own pack named by its hash. It scans that release, then writes the raw bytes under
    /// staged/&lt;hash&gt; so that applying needs no download, and finally captures the profile
    /// state. Scanning happens before staging and capture, so the plan reflects the installation as
    /// it was.
    /// </summary>
    private static DistributionPlan Plan(string root, int sequence, bool addition = false)
    {
        var files = new Dictionary<string,byte[]>();
        // The version file depends only on sequence. A second plan with a sequence that is already
        // applied therefore has identical bytes, and the zero-payload scenarios rely on that to
        // get a plan with no changes.
        files["Data/policy-version.bin"] = FileTransaction.Bytes("version " + sequence);
        string prefix = "IxleZo/Defaults/Profile/";
        if (addition)
        {
            // The new mod row goes at the top of the default mod list, while the plugin and
            // load-order rows are appended after trimming trailing whitespace. The '*' prefix is
            // the activation flag that the "unchecked" scenario later strips.
            files[prefix + Lists[0]] = FileTransaction.Bytes("+Policy addition\r\n" + Read(root, prefix + Lists[0]));
            files[prefix + Lists[1]] = FileTransaction.Bytes(Read(root, prefix + Lists[1]).TrimEnd() + "\r\n*PolicyAddition.esp\r\n");
            files[prefix + Lists[2]] = FileTransaction.Bytes(Read(root, prefix + Lists[2]).TrimEnd() + "\r\nPolicyAddition.esp\r\n");
            // The added plugin's content is a byte copy of the fixture's existing gameplay plugin.
            files["MO2/mods/Policy addition/PolicyAddition.esp"] = FileTransaction.Read(
                At(root, "MO2/mods/New gameplay/NewGameplay.esp"));
        }
        // Every file uses the replace policy. Chunks are grouped by hash so identical contents
        // share one entry, and stored size and hash equal the raw ones with offset 0.
        var release = new DistributionRelease {
            Format = 1, Product = "WELBELIO", Channel = "preview",
            Version = "2.3-policy-" + sequence, Sequence = sequence,
            Files = files.Select(p => new DistributionFile {
                Path = p.Key, Hash = DistributionProtocol.Hash(p.Value),
                Size = p.Value.Length, Policy = "replace",
                Chunks = new[] { DistributionProtocol.Hash(p.Value) }
            }).ToArray(),
            Chunks = files.Values.GroupBy(DistributionProtocol.Hash).Select(g => new DistributionChunk {
                Hash = g.Key, StoredHash = g.Key, Size = g.First().Length,
                StoredSize = g.First().Length, Offset = 0,
                Pack = "packs/" + g.Key + ".pack"
            }).ToArray()
        };
        DistributionPlan plan = DistributionUpdate.Scan(root, release,
            System.Threading.CancellationToken.None, null, false);
        // Staged files are named by content hash, so two files with the same bytes share one
        // staged file.
        foreach (var item in files)
            FileTransaction.Write(At(root, ".velrelix-update/staged/" +
                DistributionProtocol.Hash(item.Value)), item.Value);
        // The captured profile state is what the selection-race scenario depends on: applying a
        // plan after the selection has changed must be refused.
        DistributionInstallation.CaptureProfile(plan);
        return plan;
    }

    private static void Apply(DistributionPlan plan)
    {
        // The fifth argument is a callback. Here it does nothing, while the failed-setup scenario
        // passes one that throws IOException to force the whole apply to fail.
        DistributionInstallation.ApplyAndConfigure(plan, null, null, null, delegate { }, null);
    }

    /// <summary>
    /// Passes only when the action throws IOException. Any other exception escapes and fails the
    /// run, and a normal return fails with "Accepted" plus the label.
    /// </summary>
    private static void Reject(Action action, string label)
    {
        try { action(); }
        catch (IOException) { return; }
        throw new Exception("Accepted " + label);
    }

    /// <summary>
    /// Requires the registered official name to pass the managed-configuration check and to match
    /// the playthrough selector, the distribution selector and the launcher pointer file. It then
    /// validates that profile's mod and plugin lists together.
    /// </summary>
    private static void SelectedOfficial(string root)
    {
        string official = ProfilePolicy.ManagedName(root);
        Check(ProfilePolicy.IsManagedConfiguration(root, official),
            "Selected official lists are not valid");
        Check(Playthroughs.Current(root) == official &&
            DistributionProfiles.Selected(root) == official &&
            Read(root, "_CodexNotes/launcher-profile.txt") == official,
            "Update did not select official profile in both selectors");
        Playthroughs.Validate(root, Read(root, "MO2/profiles/" + official + "/modlist.txt"),
            Read(root, "MO2/profiles/" + official + "/plugins.txt"));
    }

    /// <summary>
    /// A separate entry point with its own results file. pinnedPayload must point to the exact
    /// pinned plugin, or the length and hash check fails before any fixture is built.
    /// </summary>
    public static void RunRepairs(string directory, string pinnedPayload)
    {
        Directory.CreateDirectory(directory);
        var results = new List<string>();
        try
        {
            // Both the byte length and the hash must match the pinned values, so any other file is
            // rejected as a fixture mismatch.
            byte[] terrain = File.ReadAllBytes(pinnedPayload);
            Check(terrain.Length == 81370 && DistributionProtocol.Hash(terrain) ==
                "913e2fc06c2fcb44c8736c5ef713f4d045ce2549f823508d7c74da95dfc77835",
                "Pinned terrain fixture differs");
            string root = Fixture(directory, "initial-repairs-" + Guid.NewGuid().ToString("N").Substring(0,8));
            // The pinned repair plugin goes into its mod folder, but no row for it is added to the
            // default plugin list. That absence is what this test depends on.
            FileTransaction.Write(At(root, "MO2/mods/Velrelix - Ivarstead Terrace Material Fix/Velrelix - Ivarstead Terrace Material Fix.esp"), terrain);
            string prefix = "IxleZo/Defaults/Profile/";
            // A repair mod row is prepended to the default mod list. For each required plugin, the
            // loop then copies the gameplay plugin bytes into that mod and appends active rows to
            // the default plugin and load-order lists.
            Put(root, prefix + Lists[0], "+Repair Dependencies\r\n" + Read(root, prefix + Lists[0]));
            byte[] source = FileTransaction.Read(At(root, "MO2/mods/New gameplay/NewGameplay.esp"));
            foreach (string plugin in CollectionFixes.RequiredPlugins)
            {
                FileTransaction.Write(At(root, "MO2/mods/Repair Dependencies/" + plugin), source);
                Put(root, prefix + Lists[1], Read(root, prefix + Lists[1]) + "*" + plugin + "\r\n");
                Put(root, prefix + Lists[2], Read(root, prefix + Lists[2]) + plugin + "\r\n");
            }
            var before = Snapshot(root, Custom);
            Apply(Plan(root, 1, false));
            string good = ProfilePolicy.ManagedName(root);
            // The newly created official plugin list must already contain the active terrain
            // repair row after this single apply, even though the defaults never listed it.
            Check(Read(root, "MO2/profiles/" + good + "/plugins.txt").Contains("*Velrelix - Ivarstead Terrace Material Fix.esp"), "New canonical omitted owned repair until another launch");
            Same(root, before);
            // The setup journal is restored before the update rollback. Afterwards the registry
            // must be empty and the official plugin list gone, while the personal snapshot still
            // matches.
            DistributionSetupJournal.Restore(root);
            DistributionUpdate.Rollback(root, null);
            Same(root, before);
            Check(ProfilePolicy.ManagedName(root) == "" && !File.Exists(At(root, "MO2/profiles/" + good + "/plugins.txt")), "Post-setup repair and initial seeds did not roll back together");
            results.Add("PASS newly created canonical receives pinned owned repair in same setup before verification, despite absent default row; post/main/payload rollback retains personal profiles");
            results.Add("ALL PASS");
        }
        catch (Exception ex)
        {
            results.Add("FAIL " + ex);
            Environment.ExitCode = 1;
        }
        // The results are written with a UTF-8 byte order mark whether the run passed or failed.
        File.WriteAllLines(Path.Combine(directory, "profile-policy-repairs-results.txt"), results,
            new System.Text.UTF8Encoding(true));
    }

    public static void Run(string directory)
    {
        Directory.CreateDirectory(directory);
        // Each run gets a fresh directory with an 8-character random suffix, so repeated runs
        // never share fixtures.
        string root = Path.Combine(directory, "policy-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(root);
        var results = new List<string>();
        try
        {
            string scoped = Fixture(root, "custom");
            Dictionary<string,string> personal = Snapshot(scoped, Custom);
            // The result is unused. The read only makes the scenario fail early if the ini file is
            // absent.
            Read(scoped, "MO2/ModOrganizer.ini");
            // The source profile must come from the ini selection and not from the stale launcher
            // pointer written by Fixture.
            Check(LegacyStandardProfile.SourceProfile(scoped) == Custom,
                "Stale launcher pointer overrode MO2 selection");
            Check(LegacyStandardProfile.Preview(scoped) == null &&
                CollectionFixes.PlanProfile(scoped, Custom, null).Length == 0,
                "Custom profile requested migration or automatic fixes");
            // A custom profile must lead to official-profile setup, with no standard-profile
            // migration and no new-game flag.
            DistributionPlan first = Plan(scoped, 1, false);
            Check(first.ManagedProfileSetup && first.StandardProfile == null && !first.NewGame,
                "Custom profile incorrectly replaced before update");
            Apply(first);
            string managed = ProfilePolicy.ManagedName(scoped);
            // The first official name is "WELBELIO". The personal profile's copied marker file must
            // not make it managed.
            Check(managed == "WELBELIO" && ProfilePolicy.IsManaged(scoped, managed) &&
                !ProfilePolicy.IsManaged(scoped, Custom), "Ownership did not stay outside copied marker");
            SelectedOfficial(scoped);
            Same(scoped, personal);
            // The official profile must have local saves enabled in the General section of its
            // settings.ini.
            Check(SettingsStore.SectionGet(Read(scoped, "MO2/profiles/" + managed + "/settings.ini"),
                "General", "LocalSaves") == "true", "Managed profile lacks local saves");
            Check(Playthroughs.List(scoped, false).Any(p => p.Name == Custom),
                "Previous profile disappeared from selector");
            // After the update, the personal profile must still be listed and selectable in both
            // selectors, with its files unchanged.
            Playthroughs.Select(scoped, Custom, null);
            Check(Playthroughs.Current(scoped) == Custom &&
                DistributionProfiles.Selected(scoped) == Custom, "Cannot select previous profile after update");
            Same(scoped, personal);
            results.Add("PASS first explicit update selects verified WELBELIO; previous Cyrillic profile can be selected again with lists, settings and ESS/SKSE unchanged; copied marker grants no ownership");

            // Copies only the top-level files of the official profile (GetFiles is not recursive)
            // plus a save, producing a copy that carries the official marker and lists.
            string copy = "Копия официального";
            foreach (string file in Directory.GetFiles(At(scoped, "MO2/profiles/" + managed)))
                FileTransaction.Write(At(scoped, "MO2/profiles/" + copy + "/" + Path.GetFileName(file)),
                    File.ReadAllBytes(file));
            Put(scoped, "MO2/profiles/" + copy + "/saves/Copied.ess", "copy progress");
            Dictionary<string,string> copied = Snapshot(scoped, copy);
            // The personal mod list now names a missing mod. The next update must neither be
            // blocked by this nor repair it.
            Put(scoped, "MO2/profiles/Мой профиль с модами/modlist.txt", "+Missing personal mod\r\n");
            personal = Snapshot(scoped, Custom);
            // This update adds a mod. The captured official set must hold exactly the registered
            // profile and not the copy.
            DistributionPlan update = Plan(scoped, 2, true);
            Check(update.ProfileSnapshot.OfficialProfiles.Profiles.Length == 1 &&
                update.ProfileSnapshot.OfficialProfiles.Profiles[0].Name == managed,
                "Copied profile became an update target");
            // Taken before the update so the rollback below can be checked against the official
            // profile's prior bytes.
            Dictionary<string,string> oldOfficial = Snapshot(scoped, managed);
            Apply(update);
            Check(Read(scoped, "MO2/profiles/" + managed + "/plugins.txt").Contains("*PolicyAddition.esp"),
                "Official profile missed new plugin");
            Same(scoped, personal);
            Same(scoped, copied);
            SelectedOfficial(scoped);
            Check(CollectionFixes.PlanProfile(scoped, copy, null).Length == 0,
                "Copied profile became owned");
            results.Add("PASS next payload updates only registered official lists; copied marker, custom missing mod and selected user list do not block update or receive changes");

            // Rolling back must restore the official bytes from before the second update, keep the
            // registered name, and return both the selector and the pointer to the personal
            // profile chosen before it.
            DistributionSetupJournal.Restore(scoped);
            DistributionUpdate.Rollback(scoped, null);
            Same(scoped, oldOfficial);
            Same(scoped, personal);
            Same(scoped, copied);
            Check(ProfilePolicy.ManagedName(scoped) == managed &&
                Playthroughs.Current(scoped) == Custom &&
                Read(scoped, "_CodexNotes/launcher-profile.txt") == Custom,
                "Rollback lost managed identity or previous selection");
            results.Add("PASS official-list and payload rollback restores exact bytes while every personal profile remains unchanged");

            // A personal folder with the canonical official name already exists, so the official
            // profile must get the "(2)" suffix and leave that folder's file untouched.
            string collision = Fixture(root, "collision");
            // A personal folder already holds the canonical name, so the official profile must
            // take "WELBELIO (2)" and leave this file untouched.
            Put(collision, "MO2/profiles/WELBELIO/modlist.txt", "personal directory sentinel");
            Apply(Plan(collision, 1, false));
            Check(ProfilePolicy.ManagedName(collision) == "WELBELIO (2)" &&
                Read(collision, "MO2/profiles/WELBELIO/modlist.txt") == "personal directory sentinel",
                "Name collision overwrote user directory");
            SelectedOfficial(collision);
            results.Add("PASS occupied canonical name is retained and receives a separate safe official destination");

            // Appending a personal row to the registered official mod list turns it into a
            // customized profile. It must then fail the managed check, get no automatic fixes, and
            // survive the next update while a new official profile is created.
            string changed = Fixture(root, "changed-managed");
            Apply(Plan(changed, 1, false));
            string one = ProfilePolicy.ManagedName(changed);
            Put(changed, "MO2/profiles/" + one + "/modlist.txt",
                Read(changed, "MO2/profiles/" + one + "/modlist.txt") + "+My race\r\n");
            Dictionary<string,string> personalOne = Snapshot(changed, one);
            Check(!ProfilePolicy.IsManagedConfiguration(changed, one) &&
                CollectionFixes.PlanProfile(changed, one, null).Length == 0,
                "Customized registered profile still received automatic managed actions");
            Apply(Plan(changed, 2, false));
            Check(ProfilePolicy.ManagedName(changed) != one,
                "Customized official profile was silently reset");
            Same(changed, personalOne);
            SelectedOfficial(changed);
            results.Add("PASS manually customized former official is retained as personal; explicit update creates separate official without resetting it");

            // The injected callback throws IOException near the end of the apply. Afterwards no
            // registry entry, official files or selector changes may remain, and a retry with
            // sequence 2 must succeed.
            string rollback = Fixture(root, "rollback-new");
            personal = Snapshot(rollback, Custom);
            DistributionPlan failed = Plan(rollback, 1, false);
            string beforeIni = Read(rollback, "MO2/ModOrganizer.ini");
            string beforePointer = Read(rollback, "_CodexNotes/launcher-profile.txt");
            Reject(delegate {
                DistributionInstallation.ApplyAndConfigure(failed, null, null, null, delegate { throw new IOException("injected final failure"); }, null);
            }, "failed final verification");
            Same(rollback, personal);
            Check(ProfilePolicy.ManagedName(rollback) == "" &&
                !File.Exists(At(rollback, "MO2/profiles/WELBELIO/modlist.txt")),
                "Failed setup retained registry or official files");
            Check(Read(rollback, "MO2/ModOrganizer.ini") == beforeIni &&
                Read(rollback, "_CodexNotes/launcher-profile.txt") == beforePointer, "Failed update changed original selectors");
            Apply(Plan(rollback, 2, false));
            Same(rollback, personal);
            SelectedOfficial(rollback);
            results.Add("PASS failed setup reverses new files and registry; retry succeeds without touching user data");

            // After sequence 1 is applied, the registry file is deleted, so replanning sequence 1
            // yields no file changes but still requests profile setup. The latest journal must
            // differ after the apply, which shows the earlier completed journal was not reused.
            string optional = Fixture(root, "zero-payload");
            Apply(Plan(optional, 1, false));
            File.Delete(At(optional, "_CodexNotes/managed-profile.json"));
            DistributionPlan zero = Plan(optional, 1, false);
            Check(zero.Changes.Count == 0 && zero.ManagedProfileSetup,
                "No-op payload fixture incorrect");
            string latest = DistributionUpdate.Latest(optional);
            Apply(zero);
            Check(DistributionUpdate.Latest(optional) != latest &&
                ProfilePolicy.ManagedName(optional).Length > 0,
                "Completed old journal swallowed profile-only setup");
            results.Add("PASS unchanged payload still creates a distinct journal for explicit official-profile setup");

            // Here the official profile is healthy but the personal one is selected. Replanning
            // sequence 1 must only reselect the official profile under a new journal. A repeat
            // must not add profile folders, and rollback must return the selection to the personal
            // profile.
            string nochange = Fixture(root, "selection-only");
            Apply(Plan(nochange, 1, false));
            string official = ProfilePolicy.ManagedName(nochange);
            Playthroughs.Select(nochange, Custom, null);
            var previous = Snapshot(nochange, Custom);
            var before = Snapshot(nochange, official);
            DistributionPlan redundant = Plan(nochange, 1, false);
            Check(redundant.Changes.Count == 0 && redundant.ManagedProfileSetup,
                "Existing healthy official selection did not request setup-only transaction");
            string firstJournal = DistributionUpdate.Latest(nochange);
            Apply(redundant);
            SelectedOfficial(nochange);
            Same(nochange, previous);
            Same(nochange, before);
            Check(DistributionUpdate.Latest(nochange) != firstJournal &&
                ProfilePolicy.ManagedName(nochange) == official,
                "Selection-only update reused stale journal or made another official profile");
            int countAfter = Directory.GetDirectories(At(nochange, "MO2/profiles")).Length;
            Apply(Plan(nochange, 1, false));
            SelectedOfficial(nochange);
            Check(Directory.GetDirectories(At(nochange, "MO2/profiles")).Length == countAfter,
                "Repeated update creates redundant profiles");
            DistributionSetupJournal.Restore(nochange);
            DistributionUpdate.Rollback(nochange, null);
            Check(Playthroughs.Current(nochange) == Custom &&
                Read(nochange, "_CodexNotes/launcher-profile.txt") == Custom, "Selection-only rollback failed");
            Same(nochange, previous);
            Same(nochange, before);
            results.Add("PASS zero-payload update selects existing healthy official under a fresh journal; repeat creates no extra profiles; rollback restores previous selection");

            // Breaks the registered official plugin list in three ways after adding save files. A
            // same-sequence plan must then be a setup-only repair that creates a different
            // official profile whose plugin list equals the defaults, leaving the damaged profile
            // byte-identical.
            foreach (string damage in new[] { "unchecked", "empty", "missing" })
            {
                string row = Fixture(root, "plugins-" + damage);
                Apply(Plan(row, 1, false));
                string previousOfficial = ProfilePolicy.ManagedName(row);
                string old = "MO2/profiles/" + previousOfficial + "/";
                Put(row, old + "saves/Progress.ess", "existing player progress");
                Put(row, old + "saves/Progress.skse", "existing SKSE co-save");
                if (damage == "missing")
                    File.Delete(At(row, old + "plugins.txt"));
                else
                    Put(row, old + "plugins.txt", damage == "empty" ? "" :
                        Read(row, old + "plugins.txt").Replace("*", ""));
                Dictionary<string,string> oldBytes = Snapshot(row, previousOfficial);
                DistributionPlan repair = Plan(row, 1, false);
                Check(repair.Changes.Count == 0 && repair.ManagedProfileSetup,
                    "Damaged plugin list was not repairable without a new download");
                Apply(repair);
                SelectedOfficial(row);
                Same(row, oldBytes);
                string next = ProfilePolicy.ManagedName(row);
                Check(next != previousOfficial && Read(row, "MO2/profiles/" + next + "/plugins.txt") ==
                    Read(row, "IxleZo/Defaults/Profile/plugins.txt"),
                    "Repair omitted default activation flags or overwrote old profile");
                // A damaged profile that still has a plugin list must stay selectable. One whose
                // list was deleted must still lack it, which shows the repair did not write into
                // it.
                if (damage != "missing")
                {
                    var entries = Playthroughs.List(row, false);
                    Check(entries.Any(p => p.Name == previousOfficial), "Previous unchecked/empty profile missing from selector");
                    Playthroughs.Select(row, previousOfficial, null);
                    Check(Playthroughs.Current(row) == previousOfficial, "Cannot return to previous profile");
                    Same(row, oldBytes);
                }
                else
                    Check(!File.Exists(At(row, old + "plugins.txt")), "Repair wrote into damaged previous profile");
                results.Add("PASS " + damage + " plugin list: explicit update selects verified default flags, retains old files and ESS/SKSE");
            }

            // The plan is captured while the personal profile is selected, and the selection then
            // switches to the official one. Applying the stale plan must throw IOException before
            // changing the ini, the pointer or the latest journal, or leaving a setup-pending
            // marker.
            string racing = Fixture(root, "selection-race");
            Apply(Plan(racing, 1, false));
            Playthroughs.Select(racing, Custom, null);
            DistributionPlan stale = Plan(racing, 2, false);
            Playthroughs.Select(racing, ProfilePolicy.ManagedName(racing), null);
            string rootBefore = Read(racing, "MO2/ModOrganizer.ini");
            string pointerBefore = Read(racing, "_CodexNotes/launcher-profile.txt");
            string journalBefore = DistributionUpdate.Latest(racing);
            Reject(delegate { Apply(stale); }, "profile changed after scan");
            Check(Read(racing, "MO2/ModOrganizer.ini") == rootBefore &&
                Read(racing, "_CodexNotes/launcher-profile.txt") == pointerBefore &&
                DistributionUpdate.Latest(racing) == journalBefore &&
                !File.Exists(At(racing, ".velrelix-update/setup-pending.json")),
                "Rejected stale update changed selection or journal");
            results.Add("PASS changing profile after scan rejects stale update before selector, setup marker or journal changes");

            // Builds a one-file release with the seed policy aimed at a file missing from the
            // personal profile. These are scans only, run on the first scenario's fixture.
            byte[] seed = FileTransaction.Bytes("old catalogue profile seed");
            string seedHash = DistributionProtocol.Hash(seed);
            var seedRelease = new DistributionRelease {
                Format = 1, Product = "WELBELIO", Channel = "preview",
                Version = "2.3-seed", Sequence = 5, Files = new[] { new DistributionFile {
                    Path = "MO2/profiles/Мой профиль с модами/missing-settings.ini",
                    Policy = "seed", Hash = seedHash, Size = seed.Length,
                    Chunks = new[] { seedHash }
                } }, Chunks = new[] { new DistributionChunk {
                    Hash = seedHash, StoredHash = seedHash, Size = seed.Length,
                    StoredSize = seed.Length, Offset = 0, Pack = "packs/" + seedHash + ".pack"
                } }
            };
            DistributionPlan missingCustom = DistributionUpdate.Scan(scoped, seedRelease,
                System.Threading.CancellationToken.None, null, false);
            // The scan must count the file as personal, plan no change and not create it.
            Check(missingCustom.Changes.Count == 0 && missingCustom.Personal == 1 &&
                !File.Exists(At(scoped, seedRelease.Files[0].Path)),
                "Catalogue seeded a missing personal profile file");
            // Retargeting the seed at a profile folder that does not exist must not plan a change
            // or create that folder.
            seedRelease.Files[0].Path = "MO2/profiles/Obsolete default/modlist.txt";
            missingCustom = DistributionUpdate.Scan(scoped, seedRelease,
                System.Threading.CancellationToken.None, null, false);
            Check(missingCustom.Changes.Count == 0 &&
                !Directory.Exists(At(scoped, "MO2/profiles/Obsolete default")),
                "Catalogue resurrected obsolete profile");
            results.Add("PASS catalogue scan neither hashes/seeds missing personal profile files nor creates obsolete hard-coded default profiles");

            // Gives the personal profile an invalid marker and holds it open with FileShare.None,
            // so other opens of it fail while the handle lives.
            string locked = Fixture(root, "locked-personal");
            Put(locked, "MO2/profiles/Мой профиль с модами/ixlezo-profile.json",
                "invalid optional JSON");
            FileStream held = new FileStream(At(locked, "MO2/profiles/Мой профиль с модами/ixlezo-profile.json"),
                FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            try
            {
                DistributionPlan lockedPersonal = Plan(locked, 1, false);
                // No captured source path may fall under the personal profile, so its files take
                // no part in verifying the release.
                Check(!lockedPersonal.ProfileSnapshot.Sources.Keys.Any(k =>
                    k.StartsWith("MO2/profiles/Мой профиль с модами/", StringComparison.Ordinal)),
                    "Custom files entered release verification");
                // The personal settings file is edited after the scan. The apply must keep that
                // edit, since personal files are outside the plan.
                Put(locked, "MO2/profiles/Мой профиль с модами/SkyrimPrefs.ini",
                    "personal settings edited after update scan");
                Apply(lockedPersonal);
                Check(Read(locked, "MO2/profiles/Мой профиль с модами/SkyrimPrefs.ini") ==
                    "personal settings edited after update scan",
                    "Update overwrote late personal edit");
            }
            finally { if (held != null) held.Dispose(); }
            results.Add("PASS locked/malformed optional custom metadata and late personal settings edits do not block or enter official release verification");
            results.Add("ALL PASS");
        }
        catch (Exception ex)
        {
            results.Add("FAIL " + ex);
            Environment.ExitCode = 1;
        }
        File.WriteAllLines(Path.Combine(directory, "profile-policy-results.txt"), results,
            new System.Text.UTF8Encoding(true));
    }
}
