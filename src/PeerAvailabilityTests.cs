/*
 * Runs a release gate for peer chunk sharing against temporary fixture folders under the given
 * root. Run calls SourceAvailability, CacheOnlyWire and LateEnableStage in that order and rewrites
 * the report after each, and a failed Check throws, so later stages are skipped.
 * SourceAvailability probes a PeerChunks reader directly as donor files appear, change and become
 * corrupt. The other two stages pair PeerSession objects through the in-memory Hub and
 * Coordinator, with DistributionTests.RangeServer as the HTTP source. The static checks counter is
 * shared by every helper and also seeds the privacy fixtures, so adding checks changes their
 * folder names and data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

// Release-gate for peer availability, asymmetric directions and actual cache-only transfer
// that starts after the donor is already constructed.  All paths are isolated fixture folders.
internal static class PeerAvailabilityTests
{
    /// <summary>
    /// Counts every Check call plus the count returned by PeerDuplicateSourceTests.Run. Run resets
    /// it to zero. It is read in the pass and fail lines and in the privacy loop's folder names and
    /// seeds.
    /// </summary>
    static int checks;
    /// <summary>
    /// Catalogue identifier passed to every PeerSession here. Coordinator.Join throws IOException
    /// for any other value, so a session built with another catalogue never joins the hub.
    /// </summary>
    const string Catalog = "cccccccccccccccccccccccccccccccccccccccccccccccccccccccccccccccc";

    /// <summary>
    /// Increments checks before testing, so a failing check is included in the "FAIL after N
    /// checks" line. Failure is reported by throwing, which aborts the current stage; only Run
    /// catches it.
    /// </summary>
    static void Check(bool value, string message)
    {
        checks++;
        if (!value) throw new Exception(message);
    }

    /// <summary>
    /// Polls predicate until it returns true or the timeout passes (24000 ms by default), then
    /// fails through Check with message. Used for connection, lease and transfer states that change
    /// asynchronously.
    /// </summary>
    static void Wait(Func<bool> predicate, string message, int milliseconds = 24000)
    {
        Check(SpinWait.SpinUntil(predicate, milliseconds), message);
    }

    static string At(string root, string relative)
    {
        // Every fixture path is resolved through DistributionProtocol.SafePath, the same resolver
        // the product code uses, so fixture writes follow its path rules.
        return DistributionProtocol.SafePath(root, relative, true);
    }

    static void Put(string root, string relative, byte[] bytes)
    {
        string path = At(root, relative);
        // Parent folders are created first because cache, pack, staged and prepared paths sit
        // several levels below the root.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, bytes);
    }

    static byte[] RandomData(int seed, int size = 131072)
    {
        // A given seed gives the same bytes on the same runtime, so fixture data is reproducible.
        // The default size of 131072 bytes is 128 KiB.
        byte[] data = new byte[size];
        new Random(seed).NextBytes(data);
        return data;
    }

    static string Cache(DistributionChunk chunk)
    {
        // HTTP cache blocks are keyed by StoredHash, the hash of the stored bytes, not by the raw
        // chunk hash. Callers append ".peer" or ".part" to this path for the other cache forms.
        return ".velrelix-update/cache/" + chunk.StoredHash;
    }

    static void Same(byte[] packed, DistributionChunk chunk, byte[] expected, string message)
    {
        // packed is tested for null before decoding, so a refused read fails with message instead
        // of an exception inside PeerChunks.Decode. The decoded bytes must equal expected exactly.
        Check(packed != null && PeerChunks.Decode(packed, chunk).SequenceEqual(expected), message);
    }

    static void SourceAvailability(string fixture, List<string> results)
    {
        // Adds the duplicate-source suite's own check count so the final total includes it.
        checks += PeerDuplicateSourceTests.Run(Path.Combine(fixture, "duplicate-sources"));
        results.Add("PASS all authorized duplicate chunk locations are available across installed, staged and prepared files; missing/corrupt copies and private/mutable/seed paths remain excluded.");
        string local = Path.Combine(fixture, "sources");
        Directory.CreateDirectory(local);
        byte[] cached, data = RandomData(310, 131072);
        DistributionRelease release = DistributionTests.Release(data, "Data/available.bsa", out cached);
        DistributionChunk chunk = release.Chunks[0];
        DistributionFile file = release.Files[0];
        // The reader is created while the folder is empty and reused for every read below. Each
        // success therefore shows that files written after construction are still found.
        PeerChunks reader = new PeerChunks(local, release);
        Check(reader.Read(chunk.Hash) == null, "empty source leaked a block");
        // Each source is written, read back through the same reader and removed before the next
        // one. That way each successful Read can only come from the source under test.
        Put(local, Cache(chunk), cached);
        Same(reader.Read(chunk.Hash), chunk, data, "new HTTP cache block unavailable to existing donor");
        Remove(local, Cache(chunk));
        // The whole-pack cache file is named after the pack's file name without its extension, and
        // is filled with the same cached bytes.
        string pack = ".velrelix-update/packs/" + Path.GetFileNameWithoutExtension(chunk.Pack);
        Put(local, pack, cached);
        Same(reader.Read(chunk.Hash), chunk, data, "whole-pack cache unavailable");
        Remove(local, pack);
        // The .peer copy holds PeerChunks.Compress output of the raw data, not the HTTP cache
        // bytes.
        Put(local, Cache(chunk) + ".peer", PeerChunks.Compress(data));
        Same(reader.Read(chunk.Hash), chunk, data, "new peer cache block unavailable");
        Remove(local, Cache(chunk) + ".peer");
        Put(local, ".velrelix-update/staged/" + file.Hash, data);
        Same(reader.Read(chunk.Hash), chunk, data, "staged complete file unavailable");
        Remove(local, ".velrelix-update/staged/" + file.Hash);
        // Scanning the still-empty folder gives a plan from which DistributionPreparedTree.Create
        // derives the prepared-tree folder. Only its Relative path is used below.
        DistributionPlan plan = DistributionUpdate.Scan(local, release, System.Threading.CancellationToken.None, null, false);
        DistributionPreparedTree prepared = DistributionPreparedTree.Create(plan);
        Check(prepared != null, "empty source fixture cannot create prepared tree");
        string preparedPath = prepared.Relative + "/" + file.Path;
        Put(local, preparedPath, data);
        Same(reader.Read(chunk.Hash), chunk, data, "exact prepared-tree file unavailable");
        Remove(local, preparedPath);
        Put(local, file.Path, data);
        Same(reader.Read(chunk.Hash), chunk, data, "final installed file unavailable");
        // From here on, sources are no longer removed. The final file is zeroed while a valid
        // cache block is restored, so Read must skip the bad copy and use the cache.
        Put(local, file.Path, new byte[data.Length]);
        Put(local, Cache(chunk), cached);
        Same(reader.Read(chunk.Hash), chunk, data, "corrupt final file blocked verified HTTP-cache fallback");
        // Every remaining source is then overwritten with zeros of the correct length. Length
        // alone cannot reject them, so Read has to verify content and return null.
        Put(local, Cache(chunk), new byte[cached.Length]);
        Put(local, Cache(chunk) + ".peer", new byte[cached.Length]);
        Put(local, ".velrelix-update/staged/" + file.Hash, new byte[data.Length]);
        Put(local, preparedPath, new byte[data.Length]);
        Check(reader.Read(chunk.Hash) == null, "corrupt donor bytes were released");
        // A 64-character hash that is not in the release and a parent-relative path must both be
        // refused.
        Check(reader.Read(new string('a', 64)) == null && reader.Read("../outside") == null, "unknown hash or path request accepted");
        results.Add("PASS donor constructed before data arrives serves verified HTTP/peer/whole-pack caches, staged file, exact prepared tree and final file; corrupt source falls back; all corrupt and unknown requests refused.");

        string multiOffset = Path.Combine(fixture, "chunk-offsets");
        Directory.CreateDirectory(multiOffset);
        // 4 MiB plus 128 KiB yields at least two chunks, so the second chunk sits at a nonzero
        // offset of 4 << 20 bytes; `expected` holds exactly the bytes past that offset.
        byte[] multiCached, multiData = RandomData(315, (4 << 20) + (128 << 10));
        DistributionRelease multi = DistributionTests.Release(multiData, "Data/multi.bsa", out multiCached);
        // Chunks[1] is the chunk that starts at offset 4 << 20, as described above.
        DistributionChunk emitted = multi.Chunks[1];
        PeerChunks multiReader = new PeerChunks(multiOffset, multi);
        byte[] expected = multiData.Skip(4 << 20).ToArray();
        // The cached pack holds every chunk, so Read must slice the second chunk at its stored
        // offset rather than return the start of the pack.
        Put(multiOffset, ".velrelix-update/packs/" + Path.GetFileNameWithoutExtension(emitted.Pack), multiCached);
        Same(multiReader.Read(emitted.Hash), emitted, expected, "nonzero whole-pack offset wrong");
        Remove(multiOffset, ".velrelix-update/packs/" + Path.GetFileNameWithoutExtension(emitted.Pack));
        // The staged file is the complete raw file named by its file hash, so the same chunk must
        // be taken at its raw offset.
        Put(multiOffset, ".velrelix-update/staged/" + multi.Files[0].Hash, multiData);
        Same(multiReader.Read(emitted.Hash), emitted, expected, "nonzero staged-file offset wrong");
        results.Add("PASS nonzero offsets select correct chunk bytes from both whole-pack cache and complete staged file.");

        // Seed/private cache entries do not become leechable even with matching download bytes.
        string[] privatePaths = { "MO2/mods/Private/SKSE/Plugins/choices.ini", "MO2/profiles/Hero/saves/save.ess", "IxleZo/UserData/private.json" };
        // The Check at the end of each iteration raises checks by one, so each path gets a
        // distinct folder name and random seed.
        for (int i = 0; i < privatePaths.Length; i++)
        {
            string path = privatePaths[i];
            string privateRoot = Path.Combine(fixture, "privacy-" + checks);
            Directory.CreateDirectory(privateRoot);
            byte[] privateCached, secret = RandomData(700 + checks, 131072);
            DistributionRelease privateRelease = DistributionTests.Release(secret, path, out privateCached);
            // Only the .ini path is marked "seed"; the save and user-data paths keep "replace".
            // Those two must be refused by their path alone.
            privateRelease.Files[0].Policy = path.EndsWith(".ini") ? "seed" : "replace";
            DistributionChunk privateChunk = privateRelease.Chunks[0];
            // The installed file, HTTP cache and staged file all hold matching bytes. A null read
            // must therefore come from the path or policy, not from missing data.
            Put(privateRoot, path, secret);
            Put(privateRoot, Cache(privateChunk), privateCached);
            Put(privateRoot, Cache(privateChunk) + ".peer", privateCached);
            Put(privateRoot, ".velrelix-update/staged/" + privateRelease.Files[0].Hash, secret);
            Check(new PeerChunks(privateRoot, privateRelease).Read(privateChunk.Hash) == null, "seed/private data exposed from cache: " + path);
        }
        results.Add("PASS personal seed INI, save and private user-data paths cannot be served even with matching donor caches.");
    }

    static void CacheOnlyWire(string fixture, List<string> results)
    {
        string donor = Path.Combine(fixture, "wire-donor");
        string receiver = Path.Combine(fixture, "wire-receiver");
        Directory.CreateDirectory(donor);
        Directory.CreateDirectory(receiver);
        byte[] cached, data = RandomData(900, 131072);
        DistributionRelease release = DistributionTests.Release(data, "Data/wire.bsa", out cached);
        DistributionChunk chunk = release.Chunks[0];
        // Both sessions' coordinators share this hub as their meeting point. Each Coordinator has
        // its own owner id, so neither can poll or leave the other's session.
        Hub hub = new Hub();
        // Distinct upload and download preferences, as in normal use, prove separate
        // asymmetric direction routing.
        PeerPreferences sendLimits = new PeerPreferences { Share = true, Download = false, UploadKiB = 16 * 1024 };
        PeerPreferences receiveLimits = new PeerPreferences { Download = true, Share = false, UploadKiB = 16 * 1024 };
        // The sender only shares and the receiver only downloads. Preferences are read through
        // lambdas, so later changes to these objects' fields reach the running sessions.
        using (PeerSession sender = new PeerSession(donor, release, Catalog, () => sendLimits, new Coordinator(hub), null, null))
        using (PeerSession receive = new PeerSession(receiver, release, Catalog, () => receiveLimits, new Coordinator(hub), null, null))
        {
            // The connection is established before any cache file exists on the donor.
            Wait(() => sender.Connected > 0 && receive.Connected > 0, "cache-only encrypted peer connection");
            // No installed destination file and no staged file exists yet.  Even bytes simulating a
            // completed HTTP block are visible immediately, with no donor reconstruction or wait.
            Put(donor, Cache(chunk), cached);
            Payload(receive.Fetch(chunk, System.Threading.CancellationToken.None, null), data, "real peer could not download from cache-only donor");
            Check(!File.Exists(At(donor, release.Files[0].Path)), "cache-only fixture unexpectedly has installed payload");
            Check(sender.Sent > 0 && receive.Received > 0, "actual wire accounting stayed zero");
            // The upload count after the good transfer is kept to compare against the refused and
            // fallback transfers below.
            long sent = sender.Sent;

            // Corrupt source negotiates only as missing.
            Put(donor, Cache(chunk), new byte[cached.Length]);
            Check(receive.Fetch(chunk, System.Threading.CancellationToken.None, null) == null, "corrupt cache was transferred");
            Check(sender.Sent == sent, "corrupt cache increased payload upload bytes");

            long receivedBeforeFallback = receive.Received;
            // The receiver folder holds no data, so the plan covers every chunk of the release.
            DistributionPlan plan = DistributionUpdate.Scan(receiver, release, System.Threading.CancellationToken.None, null, false);
            using (DistributionTests.RangeServer server = new DistributionTests.RangeServer(cached, false))
            {
                // Actual unchanged Stage code, not a simulated reader, gets the corrupt-cache miss
                // and downloads the real verified HTTP block.
                DistributionUpdate.Stage(plan, server.Url, System.Threading.CancellationToken.None, null, true, receive, false, null);
                // A start count equal to the chunk count means every block came over HTTP and the
                // peer supplied none.
                Check(server.Starts.Count == release.Chunks.Length, "corrupt cache donor failed to fall back to HTTP");
            }
            // Neither counter moved, so no payload bytes crossed the peer link during Stage.
            Check(receive.Received == receivedBeforeFallback && sender.Sent == sent, "HTTP fallback counted corrupt peer payload");
            Check(DistributionProtocol.FileHash(At(receiver, ".velrelix-update/staged/" + release.Files[0].Hash)) == release.Files[0].Hash, "HTTP fallback content incorrect");

            // Restore a verified donated cache, then turn its upload direction off.
            Put(donor, Cache(chunk), cached);
            // Changing the captured preferences object turns sharing off without rebuilding the
            // session. The next Fetch is checked at once, not polled, so refusal must be
            // immediate.
            sendLimits.Share = false;
            Check(receive.Fetch(chunk, System.Threading.CancellationToken.None, null) == null, "share off still served a new request");
            // Available is polled because the sender gives up its coordinator lease asynchronously
            // after sharing is turned off.
            Wait(() => !sender.Available, "fully disabled sender kept its coordinator lease");
            // Turning sharing back on makes it reconnect and serve again; no reinstall is required.
            sendLimits.Share = true;
            Wait(() => sender.Connected > 0 && receive.Connected > 0, "share re-enable did not reconnect");
            // Fetch is retried inside Wait; a null return while the peers reconnect counts as not
            // yet. Success requires the exact original bytes.
            Wait(() => { byte[] again = receive.Fetch(chunk, System.Threading.CancellationToken.None, null); return again != null && again.SequenceEqual(data); }, "share re-enable transfer failed");

            // Conversely, downloading off/on does not change this non-downloading donor.
            receiveLimits.Download = false;
            Check(receive.Fetch(chunk, System.Threading.CancellationToken.None, null) == null, "download off still accepted a new request");
            Wait(() => !receive.Available, "fully disabled receiver kept its coordinator lease");
            receiveLimits.Download = true;
            Wait(() => sender.Connected > 0 && receive.Connected > 0, "download re-enable did not reconnect");
            Wait(() => { byte[] again = receive.Fetch(chunk, System.Threading.CancellationToken.None, null); return again != null && again.SequenceEqual(data); }, "download re-enable transfer failed");
        }
        results.Add("PASS actual encrypted PeerSession transfer from newly arrived cache-only donor; corrupt cache transmitted no payload and actual Stage fell back to HTTP; explicit upload/download off then on resumes transfer.");
    }

    /// <summary>
    /// Builds a 16-file release in memory, one 512 KiB random file per chunk. Every compressed
    /// chunk is appended to one pack, returned in pack, and each raw file is returned in contents
    /// under its path.
    /// </summary>
    static DistributionRelease MultiFileRelease(out byte[] pack, out Dictionary<string, byte[]> contents)
    {
        // Many compressed chunks make the one actual Stage call long enough for HTTP first,
        // then adoption of a late peer session.
        DistributionRelease release = new DistributionRelease { Format = 1, Product = "WELBELIO", Version = "2.3-test", Channel = "preview", Sequence = 1 };
        List<DistributionFile> files = new List<DistributionFile>();
        List<DistributionChunk> chunks = new List<DistributionChunk>();
        contents = new Dictionary<string, byte[]>();
        using (MemoryStream combined = new MemoryStream())
        {
            for (int i = 0; i < 16; i++)
            {
                // Each file is a single chunk, so the file hash and the chunk hash are the same
                // hash of the raw bytes. StoredHash is the hash of the compressed bytes.
                byte[] raw = RandomData(1200 + i, 512 << 10), stored = PeerChunks.Compress(raw);
                string path = "Data/late-" + i + ".bsa", hash = DistributionProtocol.Hash(raw);
                contents.Add(path, raw);
                files.Add(new DistributionFile { Path = path, Hash = hash, Size = raw.Length, Policy = "replace", Chunks = new[] { hash } });
                // Offset is the position in the combined pack before this chunk is written, so
                // stored chunks lie end to end; the loop below slices each one back out with Offset and
                // StoredSize.
                chunks.Add(new DistributionChunk { Hash = hash, Size = raw.Length, StoredHash = DistributionProtocol.Hash(stored), StoredSize = stored.Length, Offset = combined.Position });
                combined.Write(stored, 0, stored.Length);
            }
            pack = combined.ToArray();
        }
        // The pack path depends on the hash of the finished pack, so it can only be assigned after
        // every chunk has been written.
        string relative = "packs/" + DistributionProtocol.Hash(pack) + ".pack";
        foreach (DistributionChunk chunk in chunks) chunk.Pack = relative;
        release.Files = files.ToArray();
        release.Chunks = chunks.ToArray();
        return release;
    }

    static void LateEnableStage(string fixture, List<string> results)
    {
        string donor = Path.Combine(fixture, "late-donor"), target = Path.Combine(fixture, "late-target");
        Directory.CreateDirectory(donor);
        Directory.CreateDirectory(target);
        byte[] pack; Dictionary<string, byte[]> contents;
        DistributionRelease release = MultiFileRelease(out pack, out contents);
        // The donor gets every chunk's cache block, sliced from the pack by Offset and StoredSize,
        // so it can serve the whole release. The int cast holds because the 16-chunk pack is about
        // 8 MiB.
        foreach (DistributionChunk chunk in release.Chunks)
            Put(donor, Cache(chunk), pack.Skip((int)chunk.Offset).Take(chunk.StoredSize).ToArray());
        // A partial (not complete-chunk cache) .part exercises the download ledger while proving
        // that progress never exceeds its total.
        Put(target, Cache(release.Chunks[0]) + ".part", pack.Take(37).ToArray());
        DistributionPlan plan = DistributionUpdate.Scan(target, release, System.Threading.CancellationToken.None, null, false);

        Hub hub = new Hub();
        // current is the session handed to Stage by the provider delegate. It stays null until the
        // late receiver exists, and uses Volatile reads and writes because the updater thread
        // reads it.
        PeerSession current = null, receiver = null;
        Exception failure = null;
        bool stageFinished = false;
        // Counts provider calls. More than one shows Stage asks for a session repeatedly rather
        // than keeping the first null it got.
        int providerCalls = 0;
        List<DistributionProgress> progress = new List<DistributionProgress>();
        // entered signals that the first HTTP request has arrived, and proceed releases it. The
        // token source cancels Stage after at most 70000 ms.
        using (ManualResetEvent entered = new ManualResetEvent(false), proceed = new ManualResetEvent(false))
        using (CancellationTokenSource cancel = new CancellationTokenSource(70000))
        using (PeerSession sender = new PeerSession(donor, release, Catalog, () => new PeerPreferences { Share = true, Download = false, UploadKiB = 16 * 1024 }, new Coordinator(hub), null, null))
        using (DistributionTests.RangeServer server = new DistributionTests.RangeServer(pack, false))
        {
            int serverCalls = 0;
            // Only the first HTTP request blocks, holding Stage inside an active HTTP transfer
            // until the peer session has connected and received data. Later requests pass straight
            // through. If proceed is not set within 35000 ms, the request throws IOException.
            server.OnRequest = path =>
            {
                if (Interlocked.Increment(ref serverCalls) == 1)
                {
                    entered.Set();
                    if (!proceed.WaitOne(35000)) throw new IOException("Late-enable fixture barrier timeout");
                }
            };
            // This is the actual updater entry point.
            Thread updater = new Thread(delegate()
            {
                try
                {
                    // Passes null as the session argument and a provider that reads current, so
                    // any peer use must come through the provider. The progress callback locks the
                    // list because it runs on the updater thread.
                    DistributionUpdate.Stage(plan, server.Url, cancel.Token,
                        delegate(DistributionProgress e) { lock (progress) progress.Add(e); }, true, null, false, delegate() { Interlocked.Increment(ref providerCalls); return Volatile.Read(ref current); });
                }
                catch (Exception error) { failure = error; }
                finally { Volatile.Write(ref stageFinished, true); }
            });
            updater.IsBackground = true;
            updater.Start();
            try
            {
                // Stage must have reached HTTP with no session available, and must still be
                // running, before the receiver is created.
                Check(entered.WaitOne(15000), "Stage did not start HTTP while peers were unavailable");
                Check(!Volatile.Read(ref stageFinished), "Stage completed before late enable");
                PeerPreferences download = new PeerPreferences { Download = true, Share = false, UploadKiB = 16 * 1024 };
                receiver = new PeerSession(target, release, Catalog, () => download, new Coordinator(hub), null, null);
                Volatile.Write(ref current, receiver);
                Wait(() => sender.Connected > 0 && receiver.Connected > 0, "session enabled during active Stage never connected");
                // Receiving bytes while the first HTTP request is still held shows Stage took up
                // the new session mid-run. The timeout is 10000 ms instead of the default.
                Wait(() => receiver.Received > 0, "active Stage did not adopt newly available peer session", 10000);
                proceed.Set();
                Check(updater.Join(25000), "late-enable Stage failed to finish");
                if (failure != null) throw new Exception("late-enable Stage threw", failure);
                Check(providerCalls > 1, "peer provider was captured only once");
                Check(receiver.Received > 0 && sender.Sent > 0, "late connected session did not transfer bytes");
                // At least one chunk, but fewer than all, over HTTP shows the staged result mixes
                // HTTP and peer blocks.
                Check(server.Starts.Count > 0 && server.Starts.Count < release.Chunks.Length, "late-enable update did not combine HTTP and peer blocks");
                foreach (DistributionFile file in release.Files)
                    Check(DistributionProtocol.FileHash(At(target, ".velrelix-update/staged/" + file.Hash)) == file.Hash, "late-enable Stage wrote wrong content: " + file.Path);
                // Entries with a negative DownloadTotal are exempt. For all others, DownloadDone
                // must not exceed DownloadTotal, including progress from the partial .part file.
                lock (progress) Check(progress.All(e => e.DownloadTotal < 0 || e.DownloadDone <= e.DownloadTotal), "late-enable progress exceeds total");
                // Stage writes only staged files, so the final installed paths must not exist yet.
                Check(release.Files.All(f => !File.Exists(At(target, f.Path))), "Stage published final game data prematurely");

                // A prepared, hash-verified tree makes the next complete Stage a true no-op.
                using (DistributionTests.RangeServer noNetwork = new DistributionTests.RangeServer(pack, false))
                {
                    // Uses the same plan with no session and a provider that returns null, so any
                    // missing data would have to come from noNetwork. Zero starts shows nothing
                    // was fetched.
                    DistributionUpdate.Stage(plan, noNetwork.Url, System.Threading.CancellationToken.None, null, true, null, false, delegate() { return null; });
                    Check(noNetwork.Starts.Count == 0, "repeat Stage redownloaded verified prepared files");
                }
            }
            finally
            {
                // Cleanup runs even when a check fails. Setting proceed and cancelling unblock the
                // updater before Join. current is cleared before the receiver is disposed, so
                // later provider calls return null rather than a disposed session.
                proceed.Set();
                cancel.Cancel();
                updater.Join(15000);
                Volatile.Write(ref current, null);
                if (receiver != null) receiver.Dispose();
            }
        }
        results.Add("PASS actual Stage starts on HTTP, adopts a newly enabled/connected peer session while the first HTTP transfer is still active, finishes exact staged hashes with hybrid traffic and bounded progress, repeats without network.");
    }

    static void Remove(string root, string relative)
    {
        string path = At(root, relative);
        // A missing file is ignored, so removing an absent source does nothing.
        if (File.Exists(path)) File.Delete(path);
    }

    static void Payload(byte[] actual, byte[] expected, string message)
    {
        Check(actual != null && actual.SequenceEqual(expected), message);
    }

    internal static void Run(string root)
    {
        string notes = Path.Combine(root, "_CodexNotes");
        // Each run uses a new GUID-named fixture folder, so runs never share data. The report file
        // beside it is overwritten.
        string fixture = Path.Combine(notes, "peer-availability-" + Guid.NewGuid().ToString("N"));
        string report = Path.Combine(notes, "peer-availability-tests.txt");
        Directory.CreateDirectory(fixture);
        List<string> results = new List<string>();
        checks = 0;
        try
        {
            SourceAvailability(fixture, results);
            // The report is rewritten after each stage, so results already passed survive a later
            // failure or crash.
            File.WriteAllLines(report, results);
            CacheOnlyWire(fixture, results);
            File.WriteAllLines(report, results);
            LateEnableStage(fixture, results);
            results.Add("ALL PASS: " + checks + " checks; isolated fixture " + fixture);
            File.WriteAllLines(report, results);
        }
        catch (Exception error)
        {
            // Keep the failed fixture for direct inspection; it is not a release input.
            results.Add("FAIL after " + checks + " checks: " + error);
            results.Add("Fixture: " + fixture);
            File.WriteAllLines(report, results);
            // Failure is signalled through the process exit code instead of an exception escaping
            // Run.
            Environment.ExitCode = 1;
        }
    }

    /// <summary>
    /// In-memory coordination state shared by the Coordinators of one test. Gate must be held for
    /// every access to Nodes.
    /// </summary>
    sealed class Hub
    {
        internal readonly object Gate = new object();
        internal readonly Dictionary<string, Node> Nodes = new Dictionary<string, Node>();
        internal int Joins, Leaves;
        internal void Expire()
        {
            // Drops nodes whose lease end Until is earlier than PeerSession.Now. Ids are copied to
            // an array first, because the dictionary cannot be changed while it is being
            // enumerated.
            foreach (string id in Nodes.Where(p => p.Value.Until < PeerSession.Now).Select(p => p.Key).ToArray()) Nodes.Remove(id);
        }
        /// <summary>
        /// Until is a lease end measured on the PeerSession.Now clock. Signals queues messages for
        /// the node until its next Poll.
        /// </summary>
        internal sealed class Node { internal string Owner; internal bool Share; internal double Until; internal readonly List<PeerSignal> Signals = new List<PeerSignal>(); }
    }

    /// <summary>
    /// Test coordinator over a Hub. Each instance has a random owner id, and a session it joined
    /// can be polled, signalled from or left only through that same instance.
    /// </summary>
    sealed class Coordinator : IPeerCoordinator
    {
        readonly Hub hub;
        readonly string owner = Guid.NewGuid().ToString("N");
        internal Coordinator(Hub hub) { this.hub = hub; }
        Hub.Node Mine(string session)
        {
            Hub.Node node;
            // A session id that was never issued, has expired, or belongs to another Coordinator
            // throws IOException.
            if (!hub.Nodes.TryGetValue(session, out node) || node.Owner != owner) throw new IOException("Unauthenticated fixture session");
            return node;
        }
        public PeerJoin Join(string catalog, bool share, CancellationToken stop)
        {
            stop.ThrowIfCancellationRequested();
            if (catalog != Catalog) throw new IOException("Unadmitted fixture catalogue");
            lock (hub.Gate)
            {
                hub.Expire();
                string id = Guid.NewGuid().ToString("N");
                // New nodes get a lease of 25 on the PeerSession.Now clock, and each Poll renews
                // it.
                hub.Nodes.Add(id, new Hub.Node { Owner = owner, Share = share, Until = PeerSession.Now + 25d });
                hub.Joins++;
                return new PeerJoin { session = id, lease = 25 };
            }
        }
        public PeerPoll Poll(string session, bool share, string[] connected, CancellationToken stop)
        {
            stop.ThrowIfCancellationRequested();
            lock (hub.Gate)
            {
                hub.Expire();
                Hub.Node node = Mine(session);
                // The share flag from each poll replaces the stored one, so a node that stops
                // sharing drops out of other nodes' peer lists at their next poll.
                node.Share = share;
                node.Until = PeerSession.Now + 25d;
                // Pending signals are copied out and cleared, so each is delivered once. The reply
                // lists up to 4 other sharing nodes as peers, and keeps at most 8 of the caller's
                // connected ids that still exist in the hub.
                PeerSignal[] signals = node.Signals.ToArray(); node.Signals.Clear();
                // Deliberately obey the current share state instead of a boolean shortcut.
                return new PeerPoll
                {
                    lease = 25,
                    peers = hub.Nodes.Where(p => p.Key != session && p.Value.Share).Take(4).Select(p => new PeerMember { id = p.Key, share = true }).ToArray(),
                    connected = connected.Where(id => hub.Nodes.ContainsKey(id)).Take(8).ToArray(),
                    signals = signals
                };
            }
        }
        public void Signal(string session, string target, string kind, string sdp, CancellationToken stop)
        {
            stop.ThrowIfCancellationRequested();
            // The sender must be a live session of this coordinator. A signal to an unknown or
            // expired target is dropped without error.
            lock (hub.Gate) { hub.Expire(); Mine(session); Hub.Node peer; if (hub.Nodes.TryGetValue(target, out peer)) peer.Signals.Add(new PeerSignal { sender = session, kind = kind, sdp = sdp }); }
        }
        public void Leave(string session, CancellationToken stop)
        {
            // Checks ownership and removes the node at once, without waiting for its lease to
            // expire. An unknown session throws IOException.
            lock (hub.Gate) { Mine(session); hub.Nodes.Remove(session); hub.Leaves++; }
        }
    }
}
