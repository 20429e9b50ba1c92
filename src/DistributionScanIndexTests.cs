/*
 * Runs end-to-end scenarios against the persisted scan index. Each scenario builds a fixture
 * release, writes files under its own directory and drives DistributionUpdate.Scan, Stage, commit,
 * Rollback and Recover. It then checks the plan counters (FastFiles, HashedFiles, HashedBytes,
 * Personal, Changes, Local) and whether the index file exists. A failed check throws an exception
 * carrying its label, and each passing group appends one PASS line to results. Scenarios that
 * expect trust call Warm first, because the index is written only by a successful commit and never
 * by Scan alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

internal static class DistributionScanIndexTests
{
    /// <summary>
    /// Every failed expectation surfaces as a plain Exception whose message starts with the
    /// scenario's label, which stops Run at the first failure.
    /// </summary>
    private static void Check(bool value, string label)
    {
        if (!value) throw new Exception("Scan index: " + label);
    }

    /// <summary>
    /// Counts as a rejection only when the action throws IOException or OperationCanceledException.
    /// Any other exception type propagates to the caller unchanged, and finishing without an
    /// exception throws the "accepted" failure.
    /// </summary>
    private static void Reject(Action action, string label)
    {
        try { action(); }
        catch (IOException) { return; }
        catch (OperationCanceledException) { return; }
        throw new Exception("Scan index accepted: " + label);
    }

    /// <summary>
    /// Describes one file of a fixture release. Policy defaults to "replace", and ReplaceHashes
    /// stays null unless it is assigned after construction.
    /// </summary>
    private sealed class Asset
    {
        public string Path;
        public string Policy;
        public byte[] Bytes;
        public string[] ReplaceHashes;
        public Asset(string path, byte[] bytes, string policy = "replace") { Path = path; Bytes = bytes; Policy = policy; }
    }

    /// <summary>
    /// Bodies maps a request path of the form "/preview/&lt;pack&gt;" to the bytes the range server
    /// returns for it, so Stage can download the chunks of every asset.
    /// </summary>
    private sealed class FixtureRelease
    {
        public DistributionRelease Release;
        public Asset[] Assets;
        public Dictionary<string, byte[]> Bodies = new Dictionary<string, byte[]>();
    }

    /// <summary>
    /// The same seed always yields the same bytes, so two releases built from one seed share
    /// content. The default size of 32768 is why the HashedBytes expectations come in multiples of
    /// 32768.
    /// </summary>
    private static byte[] Payload(int seed, int size = 32768)
    {
        byte[] value = new byte[size];
        new Random(seed).NextBytes(value);
        return value;
    }

    private static byte[] Bytes(string text) { return System.Text.Encoding.UTF8.GetBytes(text); }
    private static string At(string root, string path) { return DistributionProtocol.SafePath(root, path, true); }
    /// <summary>
    /// Fixed location of the scan index inside the hidden update folder under the installation
    /// root; the tests use its existence to tell whether trust was persisted.
    /// </summary>
    private static string Index(string root) { return At(root, ".velrelix-update/scan-index.bin"); }

    private static void Write(string root, string path, byte[] bytes)
    {
        FileTransaction.Write(At(root, path), bytes);
    }

    /// <summary>
    /// Each asset is turned into its own single-file release by DistributionTests.Release, and its
    /// file entry and chunks are merged into one release. Chunks are deduplicated by hash, so an
    /// asset repeated under two paths lists its chunks only once. Its body is registered under the
    /// first chunk's pack only when the asset has chunks.
    /// </summary>
    private static FixtureRelease Release(int version, params Asset[] assets)
    {
        FixtureRelease fixture = new FixtureRelease { Assets = assets };
        List<DistributionFile> files = new List<DistributionFile>();
        List<DistributionChunk> chunks = new List<DistributionChunk>();
        foreach (Asset asset in assets)
        {
            byte[] body;
            DistributionRelease single = DistributionTests.Release(asset.Bytes, asset.Path, out body);
            DistributionFile file = single.Files[0];
            file.Policy = asset.Policy;
            file.ReplaceHashes = asset.ReplaceHashes;
            files.Add(file);
            chunks.AddRange(single.Chunks);
            if (single.Chunks.Length > 0) fixture.Bodies["/preview/" + single.Chunks[0].Pack] = body;
        }
        fixture.Release = new DistributionRelease
        {
            Format = 1,
            Product = "WELBELIO",
            Version = "scan-index-" + version,
            Sequence = version,
            Channel = "preview",
            Files = files.ToArray(),
            Chunks = chunks.GroupBy(c => c.Hash).Select(g => g.First()).ToArray(),
        };
        return fixture;
    }

    /// <summary>
    /// Writes the exact release bytes, as if the installation were already up to date.
    /// </summary>
    private static void Existing(string root, FixtureRelease fixture)
    {
        foreach (Asset asset in fixture.Assets) Write(root, asset.Path, asset.Bytes);
    }

    private static DistributionPlan Scan(string root, FixtureRelease fixture, bool full = false)
    {
        return DistributionUpdate.Scan(root, fixture.Release, CancellationToken.None, null, full);
    }

    /// <summary>
    /// Returns how many range requests the server saw. Zero means every chunk came from local donor
    /// files rather than from HTTP.
    /// </summary>
    private static int Stage(DistributionPlan plan, FixtureRelease fixture, bool prepareTree = false)
    {
        using (DistributionTests.RangeServer server = new DistributionTests.RangeServer(new byte[0], false))
        {
            server.Bodies = fixture.Bodies;
            DistributionUpdate.Stage(plan, server.Url, CancellationToken.None, null, true, null, prepareTree, null);
            return server.Starts.Count;
        }
    }

    private static void Commit(DistributionPlan plan)
    {
        // Applies the plan and runs setup with do-nothing callbacks. A successful call is what
        // writes the scan index.
        DistributionInstallation.ApplyAndConfigure(plan, null, null, delegate { }, delegate { }, null);
    }

    /// <summary>
    /// Precondition: the files on disk must match the release exactly, so the scan has no changes
    /// and the commit can persist the index that later fast scans rely on.
    /// </summary>
    private static DistributionPlan Warm(string root, FixtureRelease fixture)
    {
        Existing(root, fixture);
        DistributionPlan plan = Scan(root, fixture);
        Check(plan.Changes.Count == 0, "warm fixture differs from signed release");
        Commit(plan);
        Check(File.Exists(Index(root)), "successful verification did not persist index");
        return plan;
    }

    private static void Installed(string root, FixtureRelease fixture)
    {
        foreach (Asset asset in fixture.Assets)
            Check(DistributionProtocol.FileHash(At(root, asset.Path)) == DistributionProtocol.Hash(asset.Bytes), "unexpected installed content: " + asset.Path);
    }

    /// <summary>
    /// Flips the low bit of the middle byte. With restoreTimes set, the original write and creation
    /// times are put back, so only hashing can notice the damage. Otherwise the write time moves
    /// forward one minute, a metadata change the index can detect.
    /// </summary>
    private static void Mutate(string root, string path, bool restoreTimes)
    {
        string file = At(root, path);
        DateTime write = File.GetLastWriteTimeUtc(file);
        DateTime creation = File.GetCreationTimeUtc(file);
        byte[] bytes = File.ReadAllBytes(file);
        bytes[bytes.Length / 2] ^= 1;
        File.WriteAllBytes(file, bytes);
        File.SetLastWriteTimeUtc(file, restoreTimes ? write : write.AddMinutes(1));
        if (restoreTimes) File.SetCreationTimeUtc(file, creation);
    }

    public static void Run(string fixture, List<string> results)
    {
        string work = Path.Combine(fixture, "Scan index");
        Directory.CreateDirectory(work);
        const int bulkVersion = 1;
        const int personalVersion = 1;
        FixtureRelease release = Release(bulkVersion,
            new Asset("Data/textures/fixture.dds", Payload(101)),
            new Asset("Data/SKSE/Plugins/fixture.dll", Payload(102)),
            new Asset("MO2/profiles/Test/SkyrimPrefs.ini", Bytes("factory"), "seed"));
        string root = Path.Combine(work, "Baseline");
        // The third asset uses the "seed" policy, and the next line overwrites it with personal
        // content that the scan should count as Personal and leave alone.
        Existing(root, release);
        Write(root, release.Assets[2].Path, Bytes("my personal settings"));

        DistributionPlan first = Scan(root, release);
        // The first scan has no index, so both 32768-byte managed payloads are hashed (2 × 32768 =
        // 65536). The seed file counts only as personal and is not repaired.
        Check(first.HashedFiles == 2 && first.HashedBytes == 65536 && first.FastFiles == 0 &&
            first.Personal == 1 && first.Changes.Count == 0,
            "first scan did not fully verify existing payload while preserving seed");
        Check(!File.Exists(Index(root)), "scan alone published installation state");
        Commit(first);
        DistributionPlan repeat = Scan(root, release);
        // With the index present, the texture is trusted by its metadata (one fast file), while
        // the plugin library is still hashed (one file, 32768 bytes).
        Check(repeat.FastFiles == 1 && repeat.HashedFiles == 1 && repeat.HashedBytes == 32768 && repeat.Personal == 1 && repeat.Changes.Count == 0,
            "repeat scan reread texture or skipped critical library");
        Check(File.ReadAllText(At(root, release.Assets[2].Path)) == "my personal settings", "seed was changed");
        // The full flag ignores the index, so both payloads are read again.
        DistributionPlan full = Scan(root, release, true);
        Check(full.FastFiles == 0 && full.HashedFiles == 2 && full.HashedBytes == 65536, "full verification trusted index");
        results.Add("PASS incremental scan: first verified baseline is persisted only after successful setup; repeat skips bulk texture reads, still hashes library, preserves personal seed; explicit full check reads all managed payload");

        string metadata = Path.Combine(work, "Metadata changes");
        FixtureRelease one = Release(bulkVersion, new Asset("Data/textures/a.dds", Payload(103)));
        Warm(metadata, one);
        string file = At(metadata, one.Assets[0].Path);
        DateTime oldTime = File.GetLastWriteTimeUtc(file);
        // Only the timestamp changes and the bytes stay the same, so the scan should rehash the
        // file but find no change.
        File.SetLastWriteTimeUtc(file, oldTime.AddMinutes(1));
        DistributionPlan touched = Scan(metadata, one);
        Check(touched.FastFiles == 0 && touched.HashedFiles == 1 && touched.Changes.Count == 0, "metadata-only modification not reverified");
        Commit(touched);
        Mutate(metadata, one.Assets[0].Path, false);
        DistributionPlan changed = Scan(metadata, one);
        Check(changed.FastFiles == 0 && changed.HashedFiles == 1 && changed.Changes.Count == 1, "changed bulk data trusted by index");
        // Restores the correct bytes and commits so the index is valid again before the deletion
        // case.
        Write(metadata, one.Assets[0].Path, one.Assets[0].Bytes);
        Commit(Scan(metadata, one));
        File.Delete(file);
        DistributionPlan missing = Scan(metadata, one);
        // A null Before marks a change for a file that is absent on disk.
        Check(missing.FastFiles == 0 && missing.Changes.Count == 1 && missing.Changes[0].Before == null, "missing indexed file was skipped");
        results.Add("PASS incremental metadata checks: touched file is rehashed, changed bytes are scheduled for repair, missing indexed file is downloaded");

        string cache = Path.Combine(work, "Cache fallback");
        Warm(cache, one);
        // Keeps a valid index so it can later be planted into a different installation root.
        byte[] goodIndex = File.ReadAllBytes(Index(cache));
        File.Delete(Index(cache));
        DistributionPlan missingCache = Scan(cache, one);
        Check(missingCache.FastFiles == 0 && missingCache.HashedFiles == 1, "absent cache did not fall back to hashing");
        Commit(missingCache);
        byte[] corrupt = File.ReadAllBytes(Index(cache));
        // Corrupting one byte in the middle of the index must make the scan ignore the whole
        // index, not trust part of it.
        corrupt[corrupt.Length / 2] ^= 1;
        File.WriteAllBytes(Index(cache), corrupt);
        DistributionPlan corruptCache = Scan(cache, one);
        Check(corruptCache.FastFiles == 0 && corruptCache.HashedFiles == 1 && corruptCache.Changes.Count == 0, "corrupt cache trusted or prevented repair");
        Commit(corruptCache);
        string otherRoot = Path.Combine(work, "Copied cache");
        Existing(otherRoot, one);     // identical bytes in another installation
        string otherFile = At(otherRoot, one.Assets[0].Path);
        // Copies both timestamps from the warm installation, so the files match in bytes and
        // metadata and only the root differs.
        File.SetCreationTimeUtc(otherFile, File.GetCreationTimeUtc(At(cache, one.Assets[0].Path)));
        File.SetLastWriteTimeUtc(otherFile, File.GetLastWriteTimeUtc(At(cache, one.Assets[0].Path)));
        Write(otherRoot, ".velrelix-update/scan-index.bin", goodIndex);
        DistributionPlan copied = Scan(otherRoot, one);
        Check(copied.FastFiles == 0 && copied.HashedFiles == 1, "index transplanted to a different root was trusted");
        // A setup-pending marker in the update folder disables the fast path even though the index
        // itself is valid.
        Write(cache, ".velrelix-update/setup-pending.json", Bytes("interrupted"));
        DistributionPlan interrupted = Scan(cache, one);
        Check(interrupted.FastFiles == 0 && interrupted.HashedFiles == 1, "pending setup allowed cache trust");
        File.Delete(At(cache, ".velrelix-update/setup-pending.json"));
        results.Add("PASS index recovery: missing/corrupted cache falls back to full hashing; authenticated index cannot be reused in another installation; pending setup disables fast path");

        // Library, script, plugin, JSON and unknown-extension files are expected to be hashed on
        // every scan, so damage under restored timestamps must still show up as five changes.
        FixtureRelease critical = Release(personalVersion,
            new Asset("Data/SKSE/Plugins/check.dll", Payload(111)),
            new Asset("Data/Scripts/check.pex", Payload(112)),
            new Asset("Data/check.esp", Payload(113)),
            new Asset("IxleZo/Releases/check.json", Payload(114)),
            new Asset("Data/check.unknown", Payload(115)));
        string same = Path.Combine(work, "Critical same metadata");
        Warm(same, critical);
        foreach (Asset asset in critical.Assets) Mutate(same, asset.Path, true);
        DistributionPlan sameMetadata = Scan(same, critical);
        Check(sameMetadata.FastFiles == 0 && sameMetadata.HashedFiles == critical.Assets.Length &&
            sameMetadata.Changes.Count == critical.Assets.Length, "critical or unknown-extension damage hidden by restored metadata");

        string fullRepair = Path.Combine(work, "Full repair");
        Warm(fullRepair, one);
        Mutate(fullRepair, one.Assets[0].Path, true);
        // Texture damage with restored metadata would pass a fast scan, so the full flag is needed
        // to find it; the repair then rebuilds the index.
        DistributionPlan repairPlan = Scan(fullRepair, one, true);
        Check(repairPlan.FastFiles == 0 && repairPlan.HashedFiles == 1 && repairPlan.Changes.Count == 1,
            "full check missed texture damage with restored metadata");
        Stage(repairPlan, one);
        Commit(repairPlan);
        Installed(fullRepair, one);
        Check(Scan(fullRepair, one).FastFiles == 1, "successful full repair did not rebuild valid index");
        results.Add("PASS verification depth: library, script, plugin, JSON and unknown types detect damage even with restored timestamps; explicit full check repairs bulk corruption with unchanged metadata");

        string skip = Path.Combine(work, "Skipped versions");
        FixtureRelease v1 = Release(1,
            new Asset("Data/textures/unchanged.dds", Payload(121)),
            new Asset("Data/meshes/changed.nif", Payload(122)));
        Warm(skip, v1);
        // The version-4 release keeps the first asset as it is, replaces the mesh bytes at the
        // same path and adds a new texture.
        FixtureRelease v4 = Release(4,
            v1.Assets[0],
            new Asset(v1.Assets[1].Path, Payload(123)),
            new Asset("Data/textures/new.dds", Payload(124)));
        DistributionPlan skipPlan = Scan(skip, v4);
        // The unchanged texture is fast. The changed mesh is hashed and scheduled, and the new
        // texture is missing (Before null), giving 2 changes from 1 fast and 1 hashed file.
        Check(skipPlan.FastFiles == 1 && skipPlan.HashedFiles == 1 && skipPlan.Changes.Count == 2 &&
            skipPlan.Changes.Any(c => c.File.Path == v1.Assets[1].Path) &&
            skipPlan.Changes.Any(c => c.Before == null), "cross-version scan did not isolate changed/new files");
        Stage(skipPlan, v4);
        Commit(skipPlan);
        Installed(skip, v4);
        DistributionPlan after = Scan(skip, v4);
        // After the commit, all three files, including the newly installed one, are trusted
        // without any reads.
        Check(after.FastFiles == 3 && after.HashedFiles == 0 && after.HashedBytes == 0 && after.Changes.Count == 0,
            "updated installation did not retain verified unchanged and new entries");
        results.Add("PASS skipped-version update: unchanged asset keeps fast verification, changed/new signed payload is installed directly from target release, next scan performs zero bulk reads");

        string reuse = Path.Combine(work, "Cached chunk donor");
        FixtureRelease current = Release(personalVersion, new Asset("Data/textures/donor.dds", Payload(131)));
        Warm(reuse, current);
        // The second file has the same bytes as the installed donor, so its chunks dedupe to the
        // donor's and Local can supply them with DownloadBytes 0.
        FixtureRelease copy = Release(2, current.Assets[0], new Asset("Data/textures/copy.dds", current.Assets[0].Bytes));
        DistributionPlan reusePlan = Scan(reuse, copy);
        Check(reusePlan.FastFiles == 1 && reusePlan.HashedFiles == 0 && reusePlan.Changes.Count == 1 &&
            reusePlan.Local.Count == 1 && reusePlan.DownloadBytes == 0,
            "fast file did not supply signed local chunk locations");
        // With a valid donor, staging must not open a single range request.
        Check(Stage(reusePlan, copy) == 0, "validated cached donor unexpectedly downloaded");
        Commit(reusePlan);
        Installed(reuse, copy);

        string corruptedDonor = Path.Combine(work, "Donor changes after scan");
        Warm(corruptedDonor, current);
        DistributionPlan donorPlan = Scan(corruptedDonor, copy);
        // The donor is damaged after the scan but before staging, with its timestamps restored.
        // Stage must hash the reused bytes, notice the mismatch and fetch over HTTP instead.
        Mutate(corruptedDonor, current.Assets[0].Path, true);
        Check(Stage(donorPlan, copy) > 0, "changed donor was trusted without reading and hashing chunk");
        // Staged files are named by their content hash, so the staged file's hash must equal that
        // name.
        Check(DistributionProtocol.FileHash(At(corruptedDonor, ".velrelix-update/staged/" + copy.Release.Files[1].Hash)) == copy.Release.Files[1].Hash,
            "fallback download did not produce verified target");

        string unsafePlanRoot = Path.Combine(work, "Unsafe local source");
        Warm(unsafePlanRoot, current);
        DistributionPlan unsafePlan = Scan(unsafePlanRoot, copy);
        // Rewrites one local chunk source to a path outside the root; staging must reject it with
        // an IO or cancellation exception.
        unsafePlan.Local.Values.First().Path = "../outside.dds";
        Reject(delegate { Stage(unsafePlan, copy); }, "unsafe cached chunk source path");
        results.Add("PASS cached chunk reuse: unchanged file supplies a no-download donor; Stage hashes reused bytes and falls back to verified HTTP after donor corruption; escaped local source path is rejected");

        string invalidation = Path.Combine(work, "Rollback invalidation");
        FixtureRelease invalidPrior = Release(1, new Asset("Data/textures/update.dds", Payload(141)));
        FixtureRelease invalidCurrent = Release(2, new Asset(invalidPrior.Assets[0].Path, Payload(142)));
        Warm(invalidation, invalidPrior);
        DistributionPlan update = Scan(invalidation, invalidCurrent);
        Stage(update, invalidCurrent);
        Commit(update);
        Check(Scan(invalidation, invalidCurrent).FastFiles == 1, "update failed to establish index before rollback");
        // Rolling back restores the prior payload and must delete the index built for the newer
        // release.
        DistributionUpdate.Rollback(invalidation, null);
        Installed(invalidation, invalidPrior);
        Check(!File.Exists(Index(invalidation)), "rollback retained obsolete index");
        DistributionPlan postRollback = Scan(invalidation, invalidPrior);
        Check(postRollback.FastFiles == 0 && postRollback.HashedFiles == 1 && postRollback.Changes.Count == 0,
            "rollback did not force reverification");

        string failedSetup = Path.Combine(work, "Setup failure invalidation");
        Warm(failedSetup, invalidPrior);
        DistributionPlan failed = Scan(failedSetup, invalidCurrent);
        Stage(failed, invalidCurrent);
        Reject(delegate
        {
            // The setup callback throws after the payload is applied, so the whole update must be
            // undone and no index left behind.
            DistributionInstallation.ApplyAndConfigure(failed, null, null, delegate { throw new IOException("injected setup failure"); }, delegate { }, null);
        }, "setup failure");
        Installed(failedSetup, invalidPrior);
        Check(!File.Exists(Index(failedSetup)) && Scan(failedSetup, invalidPrior).HashedFiles == 1,
            "setup failure retained trusted index");

        string crashed = Path.Combine(work, "Interrupted apply invalidation");
        FixtureRelease priorWithStable = Release(1,
            new Asset("Data/textures/update.dds", Payload(141)),
            new Asset("Data/textures/stable.dds", Payload(143)));
        FixtureRelease currentWithStable = Release(2,
            new Asset("Data/textures/update.dds", Payload(142)),
            new Asset("Data/textures/stable.dds", Payload(143)));
        Warm(crashed, priorWithStable);
        byte[] priorIndex = File.ReadAllBytes(Index(crashed));
        DistributionPlan crash = Scan(crashed, currentWithStable);
        Stage(crash, currentWithStable);
        // The int-taking callback sets this flag and throws, simulating a stop during replacement;
        // the other callback throws only once the flag is set, so later calls to it also fail.
        bool syntheticCrash = false;
        Reject(delegate
        {
            DistributionUpdate.Apply(crash,
                delegate { if (syntheticCrash) throw new IOException("simulated process stop"); },
                delegate(int i) { syntheticCrash = true; throw new IOException("simulated process stop"); },
                null, null, null, null);
        }, "interrupted replacement");
        // The apply journal must remain for recovery, and the index must already be gone.
        Check(File.Exists(At(crashed, ".velrelix-update/pending.json")) && !File.Exists(Index(crashed)),
            "interrupted apply lost journal or retained index");
        // Puts the pre-update index back to check that a pending journal overrides even a
        // valid-looking index.
        Write(crashed, ".velrelix-update/scan-index.bin", priorIndex);
        DistributionPlan duringCrash = Scan(crashed, currentWithStable);
        Check(duringCrash.FastFiles == 0 && duringCrash.HashedFiles == 2,
            "durable pending transaction trusted replayed cache");
        // Recovery replays the journal back to the prior release and must leave no index, so the
        // next scan hashes both files.
        DistributionUpdate.Recover(crashed, null);
        Installed(crashed, priorWithStable);
        Check(!File.Exists(Index(crashed)) && Scan(crashed, priorWithStable).HashedFiles == 2,
            "recovery did not invalidate stale cache");
        results.Add("PASS transaction safety: explicit rollback, failed setup, interrupted replacement and restart recovery invalidate prior trust; even replayed cache is ignored while durable transaction is pending");

        string indexFailure = Path.Combine(work, "Index save failure");
        Warm(indexFailure, invalidPrior);
        DistributionPlan save = Scan(indexFailure, invalidCurrent);
        Stage(save, invalidCurrent);
        // Creating a directory at the index path makes writing the index fail after the payload
        // and setup have succeeded.
        DistributionInstallation.ApplyAndConfigure(save, null, null,
            delegate { Directory.CreateDirectory(Index(indexFailure)); }, delegate { }, null);
        Installed(indexFailure, invalidCurrent);
        // The update must stay installed with both journals cleared, and the next scan must fall
        // back to hashing.
        Check(!File.Exists(At(indexFailure, ".velrelix-update/pending.json")) &&
            !File.Exists(At(indexFailure, ".velrelix-update/setup-pending.json")) &&
            Scan(indexFailure, invalidCurrent).HashedFiles == 1,
            "index save failure rolled back successful payload or retained unusable trust");
        // Removes the blocking directory; the non-recursive delete relies on it being empty.
        Directory.Delete(Index(indexFailure), false);
        results.Add("PASS index write failure: unwritable cache destination does not undo a verified installation; next inspection safely returns to hashing");

        string stampRace = Path.Combine(work, "Changed after scan");
        // Only writes the files without committing, so no index exists before this scan.
        Existing(stampRace, one);
        DistributionPlan staleWindow = Scan(stampRace, one);
        // The file is changed during setup, after the scan verified it. The index written at
        // commit must not vouch for the new bytes, so the next scan hashes the file and finds one
        // change.
        DistributionInstallation.ApplyAndConfigure(staleWindow, null, null,
            delegate { Mutate(stampRace, one.Assets[0].Path, false); }, delegate { }, null);
        DistributionPlan afterStaleWindow = Scan(stampRace, one);
        Check(afterStaleWindow.FastFiles == 0 && afterStaleWindow.HashedFiles == 1 &&
            afterStaleWindow.Changes.Count == 1,
            "index blessed bytes modified after verification");

        string freshTree = Path.Combine(work, "Prepared fresh index");
        // The root is empty here, so the scan finds the file missing and schedules it for
        // download.
        DistributionPlan fresh = Scan(freshTree, one);
        // Passing prepareTree true makes Stage build a prepared tree; the checks below expect the
        // commit to publish it.
        Stage(fresh, one, true);
        Check(fresh.PreparedTree != null, "fresh index fixture did not use prepared tree");
        Commit(fresh);
        // The index for a freshly prepared tree should be built from the hashes already verified
        // during staging, so the commit rehashes nothing.
        Check(fresh.PreparedTree.RehashedAtCommit == 0,
            "index initialization rehashed fresh prepared payload");
        Installed(freshTree, one);
        DistributionPlan postFresh = Scan(freshTree, one);
        Check(postFresh.FastFiles == 1 && postFresh.HashedFiles == 0 && postFresh.HashedBytes == 0,
            "fresh verified directory publication did not initialize index");
        results.Add("PASS index handoff: files changed after scan are not blessed; verified fresh prepared-tree installation initializes fast scan without another full payload pass");
    }
}
