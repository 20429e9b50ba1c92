/*
 * Runs regression scenarios for the update commit path. Each scenario breaks prepared staged files
 * before Apply, by deleting, corrupting, locking or replacing them with a directory. The opt-in
 * repair callback must then rebuild them with RepairStaged from the seeded compressed-chunk cache
 * or from exact HTTP ranges. Run builds each scenario under an isolated scope: destination
 * baselines and personal files, a Scan, cache seeding, staging without network, fault injection,
 * then Apply or ApplyAndConfigure. It asserts hashes, repair counts, network use, pending markers
 * and rollback. MultipleHashes repeats this with two bad hashes and a duplicate, and also checks
 * the exported diagnostics.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO.Compression;

/// <summary>
/// All fixture writes go through Bound-checked roots and SafePath, and every check failure throws,
/// which stops the whole run.
/// </summary>
internal static class DistributionCommitCacheTests {
    /// <summary>
    /// Fixed timestamp stamped onto staged files, so a later equality check on the last-write time
    /// proves that a file was not rewritten.
    /// </summary>
    private static readonly DateTime SavedTime = new DateTime(2020, 2, 3, 4, 5, 6, DateTimeKind.Utc);
    /// <summary>
    /// Every fixture path must resolve under this boundary (see Bound), and Check turns a false
    /// condition into an exception with a common prefix.
    /// </summary>
    private const string Boundary = @"F:\VelrelixWorkspace\TestInstallations\"; private static void Check(bool ok, string message) { if (!ok) throw new Exception("commit cache: " + message); }
    /// <summary>
    /// Resolves a release-relative path under root through DistributionProtocol.SafePath, so
    /// fixture paths use the same resolution as the updater.
    /// </summary>
    private static string At(string root, string path) { return DistributionProtocol.SafePath(root, path, true); }
    /// <summary>
    /// Writes fixture bytes with FileTransaction.Write, the same writer the product uses, instead
    /// of a raw File.WriteAllBytes.
    /// </summary>
    private static void Put(string root, string path, byte[] bytes) { FileTransaction.Write(At(root, path), bytes); }
    private static byte[] Bytes(string text) { return Encoding.UTF8.GetBytes(text); }
    /// <summary>
    /// The staged path is keyed by content hash alone, so two release files with equal hashes share
    /// one staged file; the duplicate scenarios depend on this.
    /// </summary>
    private static string Staged(DistributionPlan p, DistributionFile f) { return At(p.Root, ".velrelix-update/staged/" + f.Hash); }
    /// <summary>
    /// Refuses fixtures outside the boundary, and refuses any existing ancestor that is a reparse
    /// point, so a link cannot redirect writes elsewhere.
    /// </summary>
    private static void Bound(string path) {
        path = Path.GetFullPath(path);
        Check(path.StartsWith(Boundary, StringComparison.OrdinalIgnoreCase), "fixture outside physical test boundary");
        // Walks from the full path up to the volume root, where GetDirectoryName returns null;
        // ancestors that do not exist yet are skipped by the catches.
        for (string item = path; !String.IsNullOrEmpty(item); item = Path.GetDirectoryName(item)) {
            try { Check((File.GetAttributes(item) & FileAttributes.ReparsePoint) == 0, "reparse fixture ancestor"); }
            catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
        }
    }
    /// <summary>
    /// Both the update pending marker and the setup pending marker must be gone after every
    /// outcome, whether success, failure or rollback.
    /// </summary>
    private static void NoPending(string root) { Check(!File.Exists(At(root, ".velrelix-update/pending.json")) && !File.Exists(At(root, ".velrelix-update/setup-pending.json")), "pending marker left behind"); }
    /// <summary>
    /// Writes ten player-owned files that no release lists, covering profile lists, saves, an ini,
    /// user data and an overwrite file. It returns path-to-hash pairs so Preserved can prove that
    /// none of them changed.
    /// </summary>
    private static Dictionary<string, string> Personal(string root) {
        var expected = new[] {
            new KeyValuePair<string, string>("MO2/ModOrganizer.ini", "[General]\r\nselected_profile=Personal\r\n"),
            new KeyValuePair<string, string>("_CodexNotes/launcher-profile.txt", "Personal"),
            new KeyValuePair<string, string>("MO2/profiles/Personal/modlist.txt", "+Private mod\r\n"),
            new KeyValuePair<string, string>("MO2/profiles/Personal/plugins.txt", "*Private.esp\r\n"),
            new KeyValuePair<string, string>("MO2/profiles/Personal/loadorder.txt", "Private.esp\r\n"),
            new KeyValuePair<string, string>("MO2/profiles/Personal/SkyrimPrefs.ini", "[Display]\r\niSize W=1234\r\n"),
            new KeyValuePair<string, string>("MO2/profiles/Personal/saves/Hero.ess", "synthetic save sentinel"),
            new KeyValuePair<string, string>("MO2/profiles/Personal/saves/Hero.skse", "synthetic co-save sentinel"),
            new KeyValuePair<string, string>("IxleZo/UserData/private.json", "{\"private\":true}"),
            new KeyValuePair<string, string>("MO2/overwrite/private.txt", "unlisted player file")
        }; foreach (var item in expected) Put(root, item.Key, Bytes(item.Value)); return expected.ToDictionary(x => x.Key, x => DistributionProtocol.Hash(Bytes(x.Value))); }
    /// <summary>
    /// Compares current on-disk hashes against the map from Personal; a missing file makes FileHash
    /// fail, which also fails the test.
    /// </summary>
    private static void Preserved(string root, Dictionary<string, string> expected) { foreach (var item in expected) Check(DistributionProtocol.FileHash(At(root, item.Key)) == item.Value, "personal file changed: " + item.Key); }
    /// <summary>
    /// Runs the action and returns its exception, or null if it completed, so a test can assert on
    /// a failure without a try block.
    /// </summary>
    private static Exception Failure(Action action) { try { action(); return null; } catch (Exception ex) { return ex; } }
    /// <summary>
    /// Searches the InnerException chain by reference, so an original failure still counts when
    /// rollback or the configure chain wraps it.
    /// </summary>
    private static bool Has(Exception ex, Exception expected) { for (; ex != null; ex = ex.InnerException) if (Object.ReferenceEquals(ex, expected)) return true; return false; }
    /// <summary>
    /// Checks that the first two release paths hold the pre-update bytes a and b, which holds both
    /// before commit and after rollback.
    /// </summary>
    private static void Original(DistributionPlan p, byte[] a, byte[] b) { Check(DistributionProtocol.FileHash(At(p.Root, p.Release.Files[0].Path)) == DistributionProtocol.Hash(a) && DistributionProtocol.FileHash(At(p.Root, p.Release.Files[1].Path)) == DistributionProtocol.Hash(b), "destination baseline not retained/restored"); }
    /// <summary>
    /// Checks that every release file on disk has exactly its catalogue hash.
    /// </summary>
    private static void Installed(DistributionPlan p) { foreach (var f in p.Release.Files) Check(DistributionProtocol.FileHash(At(p.Root, f.Path)) == f.Hash, "installed hash differs: " + f.Path); }
    /// <summary>
    /// Fills the local caches so that staging and repair need no HTTP. Each chunk's stored bytes
    /// are sliced out of its pack by Offset and StoredSize and verified against StoredHash. They
    /// are written under cache/ named by that hash, and each whole pack is written under packs/
    /// without its extension.
    /// </summary>
    private static void SeedCaches(string root, DistributionRelease release, Dictionary<string, byte[]> packs) {
        foreach (var chunk in release.Chunks) { byte[] stored = packs[chunk.Pack].Skip((int)chunk.Offset).Take(chunk.StoredSize).ToArray(); Check(DistributionProtocol.Hash(stored) == chunk.StoredHash, "invalid synthetic compressed chunk"); Put(root, ".velrelix-update/cache/" + chunk.StoredHash, stored); }
        foreach (var item in packs) Put(root, ".velrelix-update/packs/" + Path.GetFileNameWithoutExtension(item.Key), item.Value); }
    /// <summary>
    /// Stages from the seeded caches. server.Starts must still be empty, so any range request made
    /// during initial staging fails the test before a fault is injected.
    /// </summary>
    private static void Stage(DistributionPlan p, DistributionTests.RangeServer server, bool tree = false) { DistributionUpdate.Stage(p, server.Url, CancellationToken.None, null, true, null, tree, null); Check(server.Starts.Count == 0, "initial cached Stage unexpectedly used HTTP"); }
    /// <summary>
    /// Exports diagnostics after a recovery and checks that the archive carries exactly the plan's
    /// recovery evidence. It compares the in-memory evidence before export and again afterwards, to
    /// prove that exporting does not change it.
    /// </summary>
    private static void RecoveryExport(DistributionPlan plan, string destination, int attempts, int completed, string lastHash, string state, Exception error, string phase) {
        // The export destination must be a fresh path inside the boundary, so an earlier run's
        // archive is never overwritten.
        Bound(destination); Check(!File.Exists(destination) && !Directory.Exists(destination), "diagnostic export would replace existing evidence");
        Check(plan.StagedRepairAttempts == attempts && plan.StagedRepairCompleted == completed && plan.StagedRepairLastHash == lastHash && plan.StagedRepairState == state, "in-memory recovery evidence differs from actual outcome");
        // A failure record is built only when the scenario ended in an error; successful scenarios
        // export with a null failure.
        DistributionFailure failure = error == null ? null : DistributionDiagnostics.Failure(plan.Root, phase, error);
        DistributionDiagnostics.Export(plan.Root, plan, "synthetic native commit-cache QA", destination, failure);
        using (ZipArchive archive = ZipFile.OpenRead(destination)) {
            // Exactly five entries are allowed: report.json, README.txt and the three profile list
            // files under profile/; any other entry fails the whitelist.
            Check(archive.Entries.Count == 5 && archive.Entries.All(e => e.FullName == "report.json" || e.FullName == "README.txt" || new[] { "modlist.txt", "plugins.txt", "loadorder.txt" }.Any(name => e.FullName == "profile/" + name)), "recovery diagnostics escaped metadata/profile-list whitelist");
            var entry = archive.GetEntry("report.json"); Check(entry != null, "recovery diagnostic report absent");
            Dictionary<string, object> report;
            // The report is parsed with the product's own JSON serializer into a loose dictionary,
            // so the schema check below sees the raw keys.
            using (var reader = new StreamReader(entry.Open(), Encoding.UTF8)) report = DistributionProtocol.Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
            Check(report != null && report.ContainsKey("StagedRecovery"), "native diagnostic JSON omitted recovery evidence");
            var recovery = report["StagedRecovery"] as Dictionary<string, object>;
            // StagedRecovery must have exactly the four keys Attempts, Completed, LastHash and
            // State, with no extras.
            Check(recovery != null && recovery.Count == 4 && new[] { "Attempts", "Completed", "LastHash", "State" }.All(recovery.ContainsKey), "recovery JSON schema mismatch");
            Check(Convert.ToInt32(recovery["Attempts"]) == attempts && Convert.ToInt32(recovery["Completed"]) == completed && Convert.ToString(recovery["LastHash"]) == lastHash && Convert.ToString(recovery["State"]) == state, "exported recovery counts/hash/state differ from actual outcome");
        }
        // Same comparison as before the export; a difference here means Export changed the plan's
        // recovery fields.
        Check(plan.StagedRepairAttempts == attempts && plan.StagedRepairCompleted == completed && plan.StagedRepairLastHash == lastHash && plan.StagedRepairState == state, "diagnostic export mutated recovery evidence");
    }
    /// <summary>
    /// Scenarios with two distinct bad hashes among three healthy neighbours, plus a duplicate path
    /// sharing the first bad hash. Each scenario uses its own root m00 to m09 and reports through
    /// pass.
    /// </summary>
    private static void MultipleHashes(string scope, Action<string> pass) {
        // Payloads just over 4 MiB, filled from fixed seeds so that runs repeat exactly; each
        // release splits them into at least two chunks, since Chunks[1] is used below.
        var a = new byte[4 * 1048576 + 263]; var b = new byte[4 * 1048576 + 509]; new Random(17440).NextBytes(a); new Random(17441).NextBytes(b);
        // The baselines differ from the payloads only in the final byte, so Scan can reuse the
        // leading chunk from the existing destination, which is asserted through p.Local.
        byte[] orgA = (byte[])a.Clone(), orgB = (byte[])b.Clone(); orgA[orgA.Length - 1] ^= 1; orgB[orgB.Length - 1] ^= 1;
        var r1 = DistributionTests.Release(a, "Data/multi-a.bin", out byte[] p1); var r2 = DistributionTests.Release(b, "Data/multi-b.bin", out byte[] p2);
        var parts = new List<DistributionRelease>(); var packs = new Dictionary<string, byte[]> { { r1.Chunks[0].Pack, p1 }, { r2.Chunks[0].Pack, p2 } };
        // Three small single-chunk releases act as healthy neighbours whose staged files must
        // survive the repairs untouched.
        for (int index = 0; index < 3; index++) { var release = DistributionTests.Release(Bytes("healthy prepared neighbour " + index), "Data/valid-" + index + ".bin", out byte[] pack); parts.Add(release); packs.Add(release.Chunks[0].Pack, pack); }
        // Catalogue order is neighbour0, primary, neighbour1, secondary, neighbour2, so the two
        // bad hashes sit at preflight indices 1 and 3.
        var primary = r1.Files[0]; var secondary = r2.Files[0]; var files = new DistributionFile[] { parts[0].Files[0], primary, parts[1].Files[0], secondary, parts[2].Files[0] };
        var chunks = parts.SelectMany(x => x.Chunks).Concat(r1.Chunks).Concat(r2.Chunks).ToArray();
        string[] scenarios = { "two-corrupt", "mixed", "valid-neighbours", "network-two", "duplicate-missing", "duplicate-corrupt", "duplicate-healthy", "cancel-second", "write-failure-two", "configure-two" };
        for (int index = 0; index < scenarios.Length; index++) {
            string scenario = scenarios[index], root = Path.Combine(scope, "m" + index.ToString("D2")); Bound(root);
            var personal = Personal(root); List<DistributionFile> distinct = files.ToList(); DistributionFile duplicate = null;
            // The duplicate copies primary's hash, size, policy and chunks under a new path,
            // appended sixth, so it shares primary's staged file.
            if (scenario.StartsWith("duplicate-", StringComparison.Ordinal)) { duplicate = new DistributionFile { Path = "Data/multi-a-copy.bin", Hash = primary.Hash, Size = primary.Size, Policy = primary.Policy, Chunks = primary.Chunks }; distinct.Add(duplicate); }
            var release = new DistributionRelease { Format = 1, Product = "WELBELIO", Version = "2.3-multi-cache-test", Channel = "preview", Sequence = 1, Files = distinct.ToArray(), Chunks = chunks };
            // Primary and secondary get the near-identical baselines (local donors); other paths
            // get distinct text. The recorded hashes let original() prove that nothing was
            // overwritten before commit.
            var baseline = new Dictionary<string, string>(); foreach (var file in distinct) { byte[] org = Object.ReferenceEquals(file, primary) ? orgA : Object.ReferenceEquals(file, secondary) ? orgB : Bytes("original destination " + file.Path); Put(root, file.Path, org); baseline.Add(file.Path, DistributionProtocol.Hash(org)); }
            Action original = () => { foreach (var item in baseline) Check(DistributionProtocol.FileHash(At(root, item.Key)) == item.Value, "multi-hash destination changed before commit or not restored: " + item.Key); };
            // Every distinct file must be a change. Both bad hashes must have a local first chunk,
            // and neither pack may be planned for a full download.
            var p = DistributionUpdate.Scan(root, release, CancellationToken.None); Check(p.Changes.Count == distinct.Count && p.Local.ContainsKey(primary.Chunks[0]) && p.Local.ContainsKey(secondary.Chunks[0]) && !p.FullPacks.ContainsKey(r1.Chunks[0].Pack) && !p.FullPacks.ContainsKey(r2.Chunks[0].Pack), "multi-hash local-prefix/range fixture incorrect");
            SeedCaches(root, release, packs);
            var calls = new List<string>(); var requests = new List<string>(); var preflights = new List<string>(); var network = new List<long>();
            int configured = 0, verified = 0, protectedChecks = 0; bool duplicateFault = false, cancelledDuringSecond = false;
            Exception error = null; var writeFailure = new IOException("fixture write interruption after two different repairs");
            using (var locked = DistributionUpdate.Lock(root)) using (var cancel = new CancellationTokenSource())
            using (var http = new DistributionTests.RangeServer(p1, false)) {
                // The range server answers by pack path from Bodies. Every request path is logged,
                // so cached scenarios can assert that requests stayed empty.
                http.Bodies = packs.ToDictionary(x => "/preview/" + x.Key, x => x.Value); http.OnRequest = requests.Add; Stage(p, http);
                Check(p.PreparedTree == null, "multi-hash test did not exercise ordinary staging");
                // Stamps one staged file per unique hash. Grouping by hash avoids stamping the
                // duplicate's shared file twice.
                foreach (var file in distinct.GroupBy(x => x.Hash).Select(g => g.First())) File.SetLastWriteTimeUtc(Staged(p, file), SavedTime);
                string first = Staged(p, primary), second = Staged(p, secondary);
                // two-corrupt flips the first byte of primary's staged bytes and keeps the
                // timestamp; every other scenario deletes it.
                if (scenario == "two-corrupt") { byte[] corrupt = (byte[])a.Clone(); corrupt[0] ^= 1; File.WriteAllBytes(first, corrupt); File.SetLastWriteTimeUtc(first, SavedTime); } else File.Delete(first);
                // Secondary is corrupted in two-corrupt and mixed, and deleted otherwise, so mixed
                // pairs a missing first hash with a corrupt second one.
                if (scenario == "two-corrupt" || scenario == "mixed") { byte[] corrupt = (byte[])b.Clone(); corrupt[0] ^= 1; File.WriteAllBytes(second, corrupt); File.SetLastWriteTimeUtc(second, SavedTime); } else File.Delete(second);
                // Deleting the cached second chunk of each bad file forces repair to fetch exactly
                // those two ranges; the first chunks still come from the local baselines.
                if (scenario == "network-two") foreach (var chunk in new[] { r1.Chunks[1], r2.Chunks[1] }) { string cached = At(root, ".velrelix-update/cache/" + chunk.StoredHash); Check(File.Exists(cached), "network-two missing compressed cache fixture"); File.Delete(cached); }
                Action<DistributionFile> repair = file => {
                    // The callback must be called first for primary, then for secondary, and never
                    // a third time.
                    calls.Add(file.Hash); Check(calls.Count <= 2 && Object.ReferenceEquals(file, calls.Count == 1 ? primary : secondary), "wrong hash/order or repeated recovery attempt");
                    // The plan must record the attempt before the callback runs. On call n,
                    // Attempts is n, Completed is n-1, LastHash is the file's hash and State is
                    // running.
                    Check(p.StagedRepairAttempts == calls.Count && p.StagedRepairCompleted == calls.Count - 1 && p.StagedRepairLastHash == file.Hash && p.StagedRepairState == "running", "recovery attempt not recorded before callback");
                    // Snapshots the other unique hashes whose staged bytes are currently valid,
                    // with their timestamps, to prove afterwards that repair left them alone.
                    original(); Preserved(root, personal); var others = distinct.GroupBy(x => x.Hash).Select(g => g.First()).Where(f => f.Hash != file.Hash && DistributionProtocol.FileHash(Staged(p, f)) == f.Hash).Select(f => new { Path = Staged(p, f), f.Hash, Time = File.GetLastWriteTimeUtc(Staged(p, f)) }).ToArray();
                    // On the first call the valid others are the 3 neighbours, since secondary is
                    // still bad. On the second call repaired primary joins them, giving 4.
                    Check(others.Length == (calls.Count == 1 ? 3 : 4), "valid-neighbour preservation fixture incomplete"); foreach (var neighbour in parts.Select(x => x.Files[0])) Check(File.GetLastWriteTimeUtc(Staged(p, neighbour)) == SavedTime, "valid neighbour was rewritten before repair");
                    var events = new List<DistributionProgress>();
                    DistributionUpdate.RepairStaged(p, file, http.Url, cancel.Token, e => {
                        // In cancel-second, cancels once the second repair has made partial
                        // progress, strictly between 0 and the file size, so it stops mid-file.
                        events.Add(e); if (scenario == "cancel-second" && Object.ReferenceEquals(file, secondary) && e.PrepareDone > 0 && e.PrepareDone < file.Size) { cancelledDuringSecond = true; cancel.Cancel(); }
                    }, true);
                    Check(DistributionProtocol.FileHash(Staged(p, file)) == file.Hash, "multi-hash repair accepted wrong bytes");
                    // Each snapshotted neighbour must keep both its hash and its timestamp, so
                    // repair neither damaged nor rewrote it.
                    foreach (var other in others) Check(DistributionProtocol.FileHash(other.Path) == other.Hash && File.GetLastWriteTimeUtc(other.Path) == other.Time, "repair changed another valid staged file");
                    // Counts repairs that finished and were checked, and keeps the final
                    // NetworkBytes figure for the per-range byte comparison below.
                    protectedChecks++; original(); Preserved(root, personal); Check(events.Count > 0, "multi-hash recovery progress missing"); network.Add(events[events.Count - 1].NetworkBytes);
                };
                Action<DistributionProgress> progress = e => {
                    // Counts only preflight events whose Done index names the file at that
                    // catalogue position, so preflights records the visiting order.
                    if (e.Phase == "Проверка подготовленных файлов" && e.Done >= 0 && e.Done < distinct.Count && e.Path == distinct[(int)e.Done].Path) {
                        preflights.Add(e.Path);
                        // When preflight reaches the duplicate, which is after both repairs, the
                        // shared primary staged file is deleted or corrupted. The updater must
                        // then reject the file rather than repair the same hash again.
                        if (duplicate != null && e.Path == duplicate.Path && scenario != "duplicate-healthy") { Check(calls.SequenceEqual(new[] { primary.Hash, secondary.Hash }) && DistributionProtocol.FileHash(first) == primary.Hash, "duplicate fault did not follow successful first-hash repair"); if (scenario == "duplicate-missing") File.Delete(first); else { byte[] bad = (byte[])a.Clone(); bad[0] ^= 1; File.WriteAllBytes(first, bad); } duplicateFault = true; }
                    }
                };
                try {
                    // configure-two runs the install-and-configure chain; inside configure, the
                    // setup marker must exist and files must already be installed.
                    // write-failure-two throws from the per-file write callback at index 2.
                    if (scenario == "configure-two") DistributionInstallation.ApplyAndConfigure(p, null, progress, () => { configured++; Check(File.Exists(At(root, ".velrelix-update/setup-pending.json")), "multi-hash configure lacks pending setup marker"); Installed(p); }, () => { verified++; Installed(p); }, repair);
                    else DistributionUpdate.Apply(p, null, scenario == "write-failure-two" ? (Action<int>)(i => { if (i == 2) throw writeFailure; }) : null, progress, repair);
                } catch (Exception ex) { error = ex; }
                // Every scenario, including the failing ones, must attempt exactly primary and
                // then secondary; calls is recorded before RepairStaged can throw.
                Check(calls.SequenceEqual(new[] { primary.Hash, secondary.Hash }), "each unique bad hash was not repaired exactly once");
                // cancel-second stops during secondary's repair at index 3, so preflight saw
                // indices 0 to 3, giving 4 entries. Other scenarios visit all distinct files once.
                int expectedPreflight = scenario == "cancel-second" ? 4 : distinct.Count;
                Check(preflights.SequenceEqual(distinct.Take(expectedPreflight).Select(f => f.Path)), "preflight restarted, skipped, reordered or revisited a destination");
                NoPending(root); Preserved(root, personal);
                bool duplicateRejected = scenario == "duplicate-missing" || scenario == "duplicate-corrupt";
                // State expected in the recovery evidence: repeated-file when the duplicate was
                // rejected, failed after the cancellation, and verified otherwise.
                string state = duplicateRejected ? "repeated-file" : scenario == "cancel-second" ? "failed" : "verified";
                // Two attempts are always expected. Only cancel-second has one completion, and the
                // duplicate rejections report primary's hash as the last hash. write-failure-two
                // attributes the failure to the install phase, the others to preflight.
                RecoveryExport(p, Path.Combine(scope, "d" + index.ToString("D2") + ".zip"), 2, scenario == "cancel-second" ? 1 : 2, duplicateRejected ? primary.Hash : secondary.Hash, state, error, scenario == "write-failure-two" ? "Установка файлов" : "Проверка подготовленных файлов");
                Preserved(root, personal); NoPending(root);
                // Expects exactly two requests, one per pack, starting at each chunk's Offset. The
                // reported network bytes must equal each chunk's StoredSize, with no whole-pack
                // download.
                if (scenario == "network-two") { Check(requests.SequenceEqual(new[] { "/preview/" + r1.Chunks[1].Pack, "/preview/" + r2.Chunks[1].Pack }) && http.Starts.SequenceEqual(new[] { r1.Chunks[1].Offset, r2.Chunks[1].Offset }), "multi-hash recovery fetched extra/whole-pack/wrong ranges"); Check(network.SequenceEqual(new[] { (long)r1.Chunks[1].StoredSize, (long)r2.Chunks[1].StoredSize }), "two-range byte accounting differs from exact compressed chunks"); }
                else Check(requests.Count == 0 && http.Starts.Count == 0, "cached multi-hash recovery used network");
                // cancel-second throws from inside the second RepairStaged before the increment,
                // so only one completed repair is checked.
                bool rejected = scenario == "duplicate-missing" || scenario == "duplicate-corrupt" || scenario == "cancel-second" || scenario == "write-failure-two"; Check(protectedChecks == (scenario == "cancel-second" ? 1 : 2), "completed repair did not verify untouched staged neighbours");
                if (rejected) {
                    Check(error != null, "unsafe multi-hash case accepted"); original();
                    // The conflict must name the shared staged path of primary, not the
                    // duplicate's destination path.
                    if (scenario.StartsWith("duplicate-", StringComparison.Ordinal)) { var duplicateConflict = error as DistributionFileConflictException; Check(duplicateFault && duplicateConflict != null && duplicateConflict.FilePath == first, "same hash later disappeared/corrupted without rejection at its staged path"); }
                    else if (scenario == "cancel-second") { Check(cancelledDuringSecond && error is OperationCanceledException, "second repair cancellation was not reached or propagated"); Check(DistributionProtocol.FileHash(first) == primary.Hash && !File.Exists(second), "cancelled second repair damaged first hash or published incomplete second hash"); }
                    else Check(Has(error, writeFailure), "post-write original failure lost during rollback");
                } else {
                    // Success scenarios must finish without error, leave every file installed and,
                    // for configure-two, run configure and verify once each.
                    if (error != null) throw new Exception("multi-hash scenario failed: " + scenario, error); Installed(p); Check(scenario != "configure-two" || configured == 1 && verified == 1, "two-repair configure chain incomplete");
                    // After a full commit, a fresh Scan must find no changes and nothing to
                    // download.
                    var repeat = DistributionUpdate.Scan(root, release, CancellationToken.None); Check(repeat.Changes.Count == 0 && repeat.DownloadBytes == 0, "multi-hash repeat not zero changes/download");
                    // Apply on an empty plan must return an empty string, which the check treats
                    // as no journal, and must never call repair.
                    Check(DistributionUpdate.Apply(repeat, null, null, null, file => { throw new Exception("repair during multi-hash no-op"); }, null, null) == "", "multi-hash no-op created a journal");
                    // Rollback after success must restore every baseline, including the two
                    // near-identical donors.
                    DistributionUpdate.Rollback(root, null); original(); NoPending(root); Preserved(root, personal);
                }
            }
            // The pass label is written to the report immediately, so a later failure still leaves
            // earlier passes recorded.
            pass("multi/" + scenario + "; one recovery per unique hash, ordered preflight, valid neighbours, exact destinations/personal data and native diagnostic export");
        }
    }
/// <summary>
/// Entry point that runs every commit-cache scenario under fixture/cc and keeps a UTF-8 report
/// beside it. Any check failure rethrows after the report records FAIL.
/// </summary>
internal static void Run(string fixture, List<string> results) {
        // Refuses to run if the scope or report already exists, so evidence from an earlier run is
        // never mixed in or overwritten.
        Bound(fixture); string scope = Path.Combine(fixture, "cc"); string report = Path.Combine(fixture, "commit-cache-tests.txt"); Check(!Directory.Exists(scope) && !File.Exists(report), "refusing existing fixture/report"); Directory.CreateDirectory(scope); var checks = new List<string>(); File.WriteAllText(report, "RUNNING native commit-cache recovery checks\r\n", new UTF8Encoding(true));
        // Each pass rewrites the whole report with all passes so far, so the file stays complete
        // if the process stops midway.
        Action<string> pass = label => { string result = "PASS commit cache: " + label; checks.Add(result); results.Add(result); File.WriteAllLines(report, checks, new UTF8Encoding(true)); };
        try {
            // a is 4 MiB plus 257 bytes, so it has a full leading chunk and a small trailing one.
            // orgA differs only in its last byte, so the leading chunk is found locally.
            var a = new byte[4 * 1048576 + 257]; new Random(17355).NextBytes(a); byte[] orgA = (byte[])a.Clone(); orgA[orgA.Length - 1] ^= 1;
            // b is small and its baseline is unrelated text, so the second file has no local
            // donor.
            var b = new byte[65553]; new Random(17356).NextBytes(b); var orgB = Bytes("previous second file");
            var r1 = DistributionTests.Release(a, "Data/a.bin", out byte[] p1); var r2 = DistributionTests.Release(b, "Data/b.bin", out byte[] p2);
            var release = new DistributionRelease { Format = 1, Product = "WELBELIO", Version = "2.3-commit-test", Channel = "preview", Sequence = 1, Files = r1.Files.Concat(r2.Files).ToArray(), Chunks = r1.Chunks.Concat(r2.Chunks).ToArray() };
            var packs = new Dictionary<string, byte[]> { { r1.Chunks[0].Pack, p1 }, { r2.Chunks[0].Pack, p2 } };
            // Twenty single-hash scenarios, each in its own root numbered 00 to 19.
            string[] scenarios = { "healthy", "missing", "corrupt", "network", "two-missing", "after-repair", "late-missing", "destination-drift", "during-repair-drift", "sharing", "directory-collision", "cancel", "callback-io", "callback-missing", "without-callback", "write-interruption", "configure-success", "configure-repair-failure", "configure-verify-failure", "profile-drift" };
            for (int index = 0; index < scenarios.Length; index++) {
                string scenario = scenarios[index], root = Path.Combine(scope, index.ToString("D2")); Bound(root); Dictionary<string, string> personal = Personal(root);
                // Installs the pre-update baselines that Original checks after failures and
                // rollbacks.
                Put(root, release.Files[0].Path, orgA); Put(root, release.Files[1].Path, orgB);
                var p = DistributionUpdate.Scan(root, release, CancellationToken.None); var first = release.Files[0]; var second = release.Files[1];
                // Two changes are expected, with a's first chunk reused locally and p1 not planned
                // as a whole-pack download.
                Check(p.Changes.Count == 2 && p.Local.ContainsKey(first.Chunks[0]) && !p.FullPacks.ContainsKey(r1.Chunks[0].Pack), "expected local donor plus small missing range");
                SeedCaches(root, release, packs);
                int calls = 0, configured = 0, verified = 0; bool late = false, survivorChecked = false; var repairProgress = new List<DistributionProgress>(); var requests = new List<string>();
                var sentinel = new IOException("fixture repair callback failure");
                var missingSentinel = new FileNotFoundException("fixture callback missing is not a cache retry");
                var verifySentinel = new IOException("fixture final verification failure");
                FileStream handle = null; Exception failure = null;
                using (var locked = DistributionUpdate.Lock(root))
                using (var cancel = new CancellationTokenSource())
                using (var http = new DistributionTests.RangeServer(p1, false)) {
                    http.Bodies = packs.ToDictionary(x => "/preview/" + x.Key, x => x.Value); http.OnRequest = requests.Add;
                    Stage(p, http);
                    Check(p.PreparedTree == null, "ordinary transaction unexpectedly used prepared tree");
                    // Stamps both staged files so that healthy and survivor checks can detect
                    // rewrites through the timestamp.
                    var staged = Staged(p, first); var other = Staged(p, second); File.SetLastWriteTimeUtc(staged, SavedTime); File.SetLastWriteTimeUtc(other, SavedTime);
                    // corrupt flips one byte; sharing holds an exclusive handle; all remaining
                    // non-healthy scenarios delete the staged file, and directory-collision puts a
                    // directory in its place.
                    if (scenario == "corrupt") { byte[] bytes = (byte[])a.Clone(); bytes[0] ^= 1; File.WriteAllBytes(staged, bytes); File.SetLastWriteTimeUtc(staged, SavedTime); }
                    else if (scenario == "sharing") { handle = new FileStream(staged, FileMode.Open, FileAccess.ReadWrite, FileShare.None); }
                    else if (scenario != "healthy") { File.Delete(staged); if (scenario == "directory-collision") Directory.CreateDirectory(staged); }
                    // two-missing also deletes the second staged file, so two separate repairs are
                    // needed in catalogue order.
                    if (scenario == "two-missing") File.Delete(other);
                    // destination-drift edits the destination before commit, so the baseline no
                    // longer matches and Apply must refuse it.
                    if (scenario == "destination-drift") Put(root, first.Path, Bytes("concurrent destination edit"));
                    if (scenario == "network") { string cached = At(root, ".velrelix-update/cache/" + r1.Chunks[1].StoredHash); Check(File.Exists(cached), "missing target chunk fixture"); File.Delete(cached); }
                    // Captures the current profile selection before Apply, so that the callback's
                    // later change can be detected as drift.
                    if (scenario == "profile-drift") DistributionInstallation.CaptureProfile(p);
                    // Control run: without a repair callback, a missing staged file must be a
                    // conflict that changes nothing and does not restore staging. The real run
                    // with the callback follows.
                    if (scenario == "missing") {
                        var control = Failure(() => DistributionUpdate.Apply(p, null, null, null, null, null, null));
                        Check(control is DistributionFileConflictException, "missing cache did not fail without opt-in callback");
                        Original(p, orgA, orgB); Preserved(root, personal); NoPending(root); Check(!File.Exists(staged), "control unexpectedly restored staging");
                    }
                    Action<DistributionFile> repair = file => {
                        calls++;
                        // two-missing must repair first, then second; every other repairing
                        // scenario allows exactly one call, for the first file.
                        if (scenario == "two-missing") Check(calls <= 2 && Object.ReferenceEquals(file, calls == 1 ? first : second), "two missing hashes not repaired exactly once in catalogue order");
                        else Check(calls == 1 && Object.ReferenceEquals(file, first), "single-file repair repeated or chose wrong file");
                        // These scenarios fail inside the callback before any repair, to check
                        // that the original exception reaches the caller unchanged.
                        if (scenario == "callback-io" || scenario == "configure-repair-failure") throw sentinel;
                        if (scenario == "callback-missing") throw missingSentinel;
                        // Cancelling before RepairStaged makes the repair observe a cancelled
                        // token, and the cancellation must propagate.
                        if (scenario == "cancel") cancel.Cancel();
                        DistributionUpdate.RepairStaged(p, file, http.Url, cancel.Token, repairProgress.Add, true);
                        Check(DistributionProtocol.FileHash(Staged(p, file)) == file.Hash, "RepairStaged returned without exact staged hash");
                        // The untouched second staged file must keep its hash and timestamp after
                        // repair.
                        if (scenario != "two-missing") { Check(DistributionProtocol.FileHash(other) == second.Hash && File.GetLastWriteTimeUtc(other) == SavedTime, "unrelated prepared file changed during repair"); survivorChecked = true; }
                        // after-repair deletes the staged file right after a successful repair;
                        // the test expects a failure with no second callback.
                        if (scenario == "after-repair") File.Delete(staged);
                        if (scenario == "during-repair-drift") Put(root, first.Path, Bytes("concurrent destination edit"));
                        // Switches the selected profile to Other during repair, so that
                        // ApplyAndConfigure must later notice the selection changed.
                        if (scenario == "profile-drift") {
                            Put(root, "MO2/profiles/Other/modlist.txt", Bytes("+Other\r\n")); Put(root, "MO2/profiles/Other/plugins.txt", Bytes("*Other.esp\r\n"));
                            Put(root, "MO2/ModOrganizer.ini", Bytes("[General]\r\nselected_profile=Other\r\n"));
                        }
                    };
                    Action<DistributionProgress> progress = e => {
                        // The first event of the install phase is the last point before
                        // destinations are written.
                        if (e.Phase == "Установка файлов" && e.Done == 0) {
                            if (scenario == "healthy") Check(File.GetLastWriteTimeUtc(staged) == SavedTime && File.GetLastWriteTimeUtc(other) == SavedTime, "healthy staging rewritten");
                            // late-missing deletes the repaired staged file just before
                            // installation; the updater must fail instead of repairing again.
                            if (scenario == "late-missing") { Check(calls == 1, "late fault did not follow one completed repair"); File.Delete(staged); late = true; }
                        }
                    };
                    // The finally releases the sharing handle, so the assertions and rollback
                    // below can open the staged file again.
                    try {
                        try {
                            // configure scenarios use ApplyAndConfigure with a configure callback
                            // that expects the setup marker and installed files. profile-drift
                            // passes no configure callback, and the rest use plain Apply.
                            // write-interruption throws at write index 1.
                            if (scenario.StartsWith("configure-", StringComparison.Ordinal)) DistributionInstallation.ApplyAndConfigure(p, null, progress, () => { configured++; Check(File.Exists(At(root, ".velrelix-update/setup-pending.json")), "setup marker missing during configure"); Installed(p); }, () => { verified++; if (scenario == "configure-verify-failure") throw verifySentinel; }, repair);
                            else if (scenario == "profile-drift") DistributionInstallation.ApplyAndConfigure(p, null, progress, null, () => { verified++; }, repair);
                            else DistributionUpdate.Apply(p, null, scenario == "write-interruption" ? (Action<int>)(i => { if (i == 1) throw sentinel; }) : null, progress, scenario == "without-callback" ? null : repair);
                        } catch (Exception ex) { failure = ex; }
                    } finally { if (handle != null) { handle.Dispose(); handle = null; } }
                    // Only these six scenarios may complete; every other scenario must end in an
                    // exception.
                    bool success = new[] { "healthy", "missing", "corrupt", "network", "two-missing", "configure-success" }.Contains(scenario);
                    // Healthy staging, pre-commit conflicts, the locked or directory-blocked
                    // staged file and the missing callback must never invoke repair. two-missing
                    // repairs twice and the rest exactly once.
                    int expectedRepairs = scenario == "two-missing" ? 2 : new[] { "healthy", "destination-drift", "sharing", "directory-collision", "without-callback" }.Contains(scenario) ? 0 : 1;
                    Check(calls == expectedRepairs, "wrong repair count for " + scenario); NoPending(root);
                    // Only the network scenario may use HTTP: one request for a's second chunk at
                    // its Offset. The final progress must count exactly that chunk's StoredSize.
                    if (scenario == "network") { Check(requests.Count == 1 && requests[0] == "/preview/" + r1.Chunks[1].Pack && http.Starts.Count == 1 && http.Starts[0] == r1.Chunks[1].Offset, "repair fetched anything except the missing range"); Check(repairProgress.Count > 0 && repairProgress[repairProgress.Count - 1].NetworkBytes == r1.Chunks[1].StoredSize, "repair network counter differs from one compressed chunk"); }
                    else Check(http.Starts.Count == 0 && requests.Count == 0, "cached/failed path used network: " + scenario);
                    if (success) {
                        if (failure != null) throw new Exception("unexpected failure for " + scenario, failure);
                        Check(scenario == "healthy" || scenario == "two-missing" || survivorChecked, "other staged file preservation untested"); Installed(p); Preserved(root, personal);
                        var repeat = DistributionUpdate.Scan(root, release, CancellationToken.None); Check(repeat.Changes.Count == 0 && repeat.DownloadBytes == 0, "repeat is not zero changes/download");
                        // A no-op Apply must return an empty string and must not call repair.
                        Check(DistributionUpdate.Apply(repeat, null, null, null, file => { throw new Exception("repair during no-op"); }, null, null) == "", "no-op Apply created transaction");
                        Check(scenario != "configure-success" || configured == 1 && verified == 1, "configure/verify success chain incomplete");
                        DistributionUpdate.Rollback(root, null); Original(p, orgA, orgB); Preserved(root, personal); NoPending(root);
                    } else {
                        Check(failure != null, "expected failure accepted: " + scenario);
                        // The low 16 bits of HResult must be the Win32 sharing-violation code 32,
                        // and the error must not be turned into a repairable conflict.
                        if (scenario == "sharing") Check(failure is IOException && !(failure is DistributionFileConflictException) && (failure.HResult & 0xFFFF) == 32, "sharing error was converted into repairable absence");
                        if (scenario == "directory-collision") Check(failure is UnauthorizedAccessException, "directory access collision was treated as missing cache");
                        if (scenario == "cancel") Check(failure is OperationCanceledException, "cancelled repair did not propagate cancellation");
                        if (scenario == "callback-io" || scenario == "write-interruption" || scenario == "configure-repair-failure") Check(Has(failure, sentinel), "original failure was lost/retried");
                        if (scenario == "callback-missing") Check(Object.ReferenceEquals(failure, missingSentinel), "callback missing exception was swallowed/retried");
                        if (scenario == "configure-verify-failure") Check(configured == 1 && verified == 1 && Has(failure, verifySentinel), "post-configure failure chain incorrect");
                        if (scenario == "configure-repair-failure") Check(configured == 0 && verified == 0, "configure ran after failed repair");
                        if (scenario == "late-missing") Check(late, "late disappearance injection not reached");
                        // Drift scenarios must leave the concurrent edit in place and the second
                        // destination at its baseline; all other failures must restore both
                        // baselines.
                        if (scenario == "destination-drift" || scenario == "during-repair-drift") { Check(failure is DistributionFileConflictException && DistributionProtocol.FileHash(At(root, first.Path)) == DistributionProtocol.Hash(Bytes("concurrent destination edit")), "destination drift overwritten or misclassified"); Check(DistributionProtocol.FileHash(At(root, second.Path)) == DistributionProtocol.Hash(orgB), "second destination changed after drift"); }
                        else Original(p, orgA, orgB);
                        // Expects one repair, no verification and a failure message containing the
                        // drift phrase. Every personal file except the selection ini must be
                        // unchanged, and the ini must keep the concurrent Other selection.
                        if (scenario == "profile-drift") {
                            Check(calls == 1 && verified == 0 && failure.Message.Contains("профиль изменился"), "default configure did not reject changed selection after recovery");
                            var allowed = personal.Where(x => x.Key != "MO2/ModOrganizer.ini").ToDictionary(x => x.Key, x => x.Value); Preserved(root, allowed);
                            Check(File.ReadAllText(At(root, "MO2/ModOrganizer.ini")).Contains("selected_profile=Other"), "concurrent selection was overwritten");
                        }
                        else Preserved(root, personal);
                    }
                }
                pass(scenario + "; bounded callback, hashes, transaction and personal-data checks");
            }
            // Two identical 4 MiB halves followed by a four-byte tail.
            string repeated = Path.Combine(scope, "repeat"); var huge = new byte[4 * 1048576]; new Random(17888).NextBytes(huge); byte[] flat = huge.Concat(huge).Concat(Bytes("tail")).ToArray();
            var tailRelease = DistributionTests.Release(flat, "Data/repeated.bin", out byte[] tailPack); var orgTail = (byte[])flat.Clone(); orgTail[orgTail.Length - 1] ^= 1; Put(repeated, tailRelease.Files[0].Path, orgTail);
            // The file lists three chunks but the catalogue holds only two, because both halves
            // are the same chunk.
            var tailPlan = DistributionUpdate.Scan(repeated, tailRelease, CancellationToken.None); Check(tailRelease.Files[0].Chunks.Length == 3 && tailRelease.Chunks.Length == 2, "repeated chunk fixture incorrect"); SeedCaches(repeated, tailRelease, new Dictionary<string, byte[]> { { tailRelease.Chunks[0].Pack, tailPack } }); int tailCalls = 0;
            // Deletes the staged file and commits. One repair from cache must rebuild both copies
            // of the repeated chunk without any HTTP, and rollback must restore orgTail.
            using (var locked = DistributionUpdate.Lock(repeated)) using (var http = new DistributionTests.RangeServer(tailPack, false)) { Stage(tailPlan, http); File.Delete(Staged(tailPlan, tailRelease.Files[0])); DistributionUpdate.Apply(tailPlan, null, null, null, file => { tailCalls++; DistributionUpdate.RepairStaged(tailPlan, file, http.Url, CancellationToken.None, null, true); }); Check(tailCalls == 1 && http.Starts.Count == 0, "repeated chunks redownloaded or repaired repeatedly"); Installed(tailPlan); DistributionUpdate.Rollback(repeated, null); Check(DistributionProtocol.FileHash(At(repeated, tailRelease.Files[0].Path)) == DistributionProtocol.Hash(orgTail), "repeated-chunk rollback"); NoPending(repeated); }
            pass("repeated chunk IDs; one cached repair, exact ordered bytes, rollback");
            // The prepared-tree path, run once healthy and once with the tree's file deleted.
            // Neither run may use the ordinary repair callback.
            foreach (bool bad in new[] { false, true }) {
                string root = Path.Combine(scope, bad ? "tree-bad" : "tree-ok"); var c = Bytes("small tree payload"); var treeRelease = DistributionTests.Release(c, "Data/tree.bin", out byte[] pack);
                var p = DistributionUpdate.Scan(root, treeRelease, CancellationToken.None); SeedCaches(root, treeRelease, new Dictionary<string, byte[]> { { treeRelease.Chunks[0].Pack, pack } });
                int calls = 0;
                using (var locked = DistributionUpdate.Lock(root)) using (var http = new DistributionTests.RangeServer(pack, false)) {
                    // Staging with tree set must produce a PreparedTree; the bad run removes the
                    // file the tree holds for the release file.
                    Stage(p, http, true); Check(p.PreparedTree != null, "prepared-tree path was not active"); if (bad) File.Delete(p.PreparedTree.FilePath(treeRelease.Files[0]));
                    Action apply = () => DistributionUpdate.Apply(p, null, null, null, file => { calls++; throw new Exception("ordinary repair called for prepared tree"); });
                    // Any callback call fails the test. The damaged tree must fail with
                    // IOException and publish nothing; the healthy tree installs, and rollback
                    // removes the fresh file because no baseline existed.
                    var tex = Failure(apply); Check(calls == 0, "tree used ordinary repair callback"); NoPending(root);
                    if (bad) Check(tex is IOException && !File.Exists(At(root, treeRelease.Files[0].Path)), "damaged tree published");
                    else { if (tex != null) throw tex; Installed(p); DistributionUpdate.Rollback(root, null); Check(!File.Exists(At(root, treeRelease.Files[0].Path)), "fresh tree rollback retained payload"); }
                }
                pass(bad ? "damaged active prepared tree rejects without ordinary repair" : "healthy active prepared tree installs and rolls back without repair");
            }
            // 20 single-hash scenarios, 1 repeated-chunk scenario, 2 tree scenarios and 10
            // multi-hash scenarios make the 33 counted in the final line.
            MultipleHashes(scope, pass); checks.Add("ALL PASS: 33 native commit-cache scenarios"); File.WriteAllLines(report, checks, new UTF8Encoding(true));
        } catch (Exception ex) { File.WriteAllLines(report, checks.Concat(new[] { "FAIL: " + ex }), new UTF8Encoding(true)); throw; }
    }
}
