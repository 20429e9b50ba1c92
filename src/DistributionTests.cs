/*
 * Drives an end-to-end self-test of the signed, chunked update distribution. It builds small
 * releases in memory, serves their packs from a loopback HTTP range server, and runs scan, stage,
 * apply, recovery and rollback against throwaway installation folders. Run is the entry point: it
 * calls other test groups first, then walks its own scenarios in order. Many scenarios reuse the
 * same install folder, release object and pack, so later steps depend on state left by earlier
 * ones. Each step either passes silently or throws; Run turns the first failure into a FAIL line
 * and exit code 1, and records every outcome in a marker text file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

/// <summary>
/// Runs as one sequential script; its helpers turn expected outcomes and expected refusals into
/// exceptions that Run catches at the top level.
/// </summary>
internal static class DistributionTests
{
    /// <summary>
    /// Turns a false expectation into a plain Exception carrying the label. That type is not one
    /// Reject tolerates, so a failed Check inside a Reject action still propagates as a test
    /// failure.
    /// </summary>
    private static void Check(bool value, string label)
    {
        if (!value) throw new Exception(label);
    }

    /// <summary>
    /// Passes only when the action throws one of four kinds that count as a deliberate refusal:
    /// IOException (subclasses such as FileNotFoundException included), InvalidDataException,
    /// WebException or OperationCanceledException (subclasses included). Any other exception
    /// escapes unchanged and fails the run.
    /// </summary>
    private static void Reject(Action action, string label)
    {
        try { action(); }
        catch (IOException) { return; }
        catch (InvalidDataException) { return; }
        catch (WebException) { return; }
        catch (OperationCanceledException) { return; }
        // Reached only when the action returned normally, meaning the operation accepted input it
        // was expected to refuse.
        throw new Exception("Accepted: " + label);
    }

    /// <summary>
    /// Writes fixture bytes through the same relative-path check the product applies to release
    /// paths, so fixture paths are validated exactly as release paths are.
    /// </summary>
    private static void Write(string root, string relative, byte[] bytes)
    {
        FileTransaction.Write(DistributionProtocol.SafePath(root, relative, true), bytes);
    }

    private static byte[] Bytes(string s)
    {
        return Encoding.UTF8.GetBytes(s);
    }

    /// <summary>
    /// Produces gzip data in the same form used for stored chunks and compressed manifests.
    /// </summary>
    private static byte[] Gzip(byte[] b)
    {
        using (MemoryStream s = new MemoryStream())
        {
            // leaveOpen is true so the memory stream survives disposing the gzip stream. That
            // disposal flushes the gzip trailer, which is why ToArray runs only after the inner
            // using block ends.
            using (GZipStream z = new GZipStream(s, CompressionMode.Compress, true))
                z.Write(b, 0, b.Length);
            return s.ToArray();
        }
    }

    /// <summary>
    /// Builds a single-file release and its pack. Content is cut into 4194304-byte (4 MiB) pieces,
    /// each piece is gzipped, and identical pieces are stored once. The 4210688-byte fixture in Run
    /// gives two chunks: one of 4194304 bytes and one of 16384 bytes. Empty content yields no
    /// chunks, an empty pack and a file with an empty chunk list.
    /// </summary>
    internal static DistributionRelease Release(byte[] content, string path, out byte[] pack)
    {
        List<DistributionChunk> chunks = new List<DistributionChunk>();
        // Keeps every piece's hash in file order, duplicates included. The file can therefore list
        // a shared chunk more than once, while the chunk table and pack hold it once.
        List<string> ids = new List<string>();
        using (MemoryStream tmp = new MemoryStream())
        {
            for (int offset = 0; offset < content.Length; offset += 4194304)
            {
                // Take returns fewer bytes for the last piece, so the final chunk's Size can be
                // smaller than 4194304.
                byte[] plain = content.Skip(offset).Take(4194304).ToArray();
                byte[] stored = Gzip(plain);
                // A chunk's identity is the hash of the uncompressed piece; StoredHash and
                // StoredSize describe the gzipped bytes actually sent over the wire.
                string hash = DistributionProtocol.Hash(plain);
                ids.Add(hash);
                if (!chunks.Any(c => c.Hash == hash))
                {
                    // Offset is the pack position before the write, so each chunk can be fetched
                    // as a byte range starting at Offset with length StoredSize.
                    chunks.Add(new DistributionChunk { Hash = hash, Size = plain.Length, StoredSize = stored.Length, StoredHash = DistributionProtocol.Hash(stored), Offset = tmp.Position });
                    tmp.Write(stored, 0, stored.Length);
                }
            }
            pack = tmp.ToArray();
            // The pack name depends on the hash of the finished pack, so it can only be assigned
            // after every chunk is written; all chunks then point at that one pack file.
            string packPath="packs/"+DistributionProtocol.Hash(pack)+".pack";
            foreach(DistributionChunk chunk in chunks)chunk.Pack=packPath;
        }
        // Describes one file with the replace policy on the preview channel. Tests later mutate
        // Files, Policy, Channel and Retired on the returned object to probe validation.
        return new DistributionRelease { Format = 1, Product = "WELBELIO", Version = "2.3-test", Channel = "preview", Sequence = 1, Files = new[] { new DistributionFile { Path = path, Size = content.Length, Hash = DistributionProtocol.Hash(content), Policy = "replace", Chunks = ids.ToArray() } }, Chunks = chunks.ToArray() };
    }

    public static void Run(string root)
    {
        string marker = Path.Combine(root, "_CodexNotes/distribution-tests.txt");
        // The Guid N format gives a fresh 32-hex-digit folder name, so repeated runs never share
        // state. The folder is not removed afterwards, and its path is appended to every marker
        // write for inspection.
        string fixture = Path.Combine(root, "_CodexNotes/distribution-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(fixture);
        List<string> results = new List<string>();
        try
        {
            // When the final-release mode handles the run, only its results are recorded and every
            // remaining group is skipped.
            if (FinalReleaseTests.RunIfRequested(root, results))
            {
                // The marker is rewritten whole each time, with a UTF-8 byte order mark, so it
                // always holds the results gathered so far plus the fixture path.
                File.WriteAllLines(marker, results.Concat(new[] { "ALL PASS: final signed release QA mode", fixture }), new UTF8Encoding(true));
                return;
            }
            DistributionCommitCacheTests.Run(fixture, results);
            DistributionResumeCacheTests.Run(fixture, results);
            // Interim marker: if the process dies later without reaching the catch block, the file
            // still shows that these groups passed.
            File.WriteAllLines(marker, results.Concat(new[] { "Resume cache group complete; continuing existing distribution checks", fixture }), new UTF8Encoding(true));
            DistributionInstalledTests.Run(fixture, results);
            DistributionInplaceTests.Run(root, fixture, results);
            DistributionLegacyRetirementTests.Run(fixture, results);
            DistributionPreparedTreeTests.Run(fixture, results);
            DistributionScanIndexTests.Run(fixture, results);
            string install = Path.Combine(fixture, "Existing installation");
            string path = "MO2/mods/Fixture/meshes/asset.nif";
            Directory.CreateDirectory(install);
            // 4210688 is 4194304 + 16384, so Release splits this buffer into a full 4 MiB chunk
            // and a 16384-byte tail chunk.
            byte[] original = new byte[4210688], updated;
            // A fixed seed keeps the content reproducible. Flipping only the last byte makes the
            // tail chunk the sole difference, so the update should need only release.Chunks[1].
            new Random(42).NextBytes(original); updated = (byte[])original.Clone(); updated[updated.Length - 1] ^= 1;
            byte[] pack; DistributionRelease release = Release(updated, path, out pack);
            byte[] metadata = Bytes(DistributionProtocol.Json.Serialize(release));
            using (RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048))
            {
                // Keeps the throwaway 2048-bit key out of the persistent key store.
                key.PersistKeyInCsp = false;
                byte[] signature = key.SignData(metadata, CryptoConfig.MapNameToOID("SHA256"));
                // Verifying the untampered manifest must succeed; any exception here fails the
                // run.
                DistributionProtocol.Verify(metadata, signature, key.ToXmlString(false), install);
                // Flipping one bit near the end of the serialized JSON changes the signed data but
                // not the signature, so verification must refuse it.
                metadata[metadata.Length - 2] ^= 1;
                Reject(() => DistributionProtocol.Verify(metadata, signature, key.ToXmlString(false), install), "tampered signature");
            }
            results.Add("PASS signed manifest accepts original and rejects modified data");
            using (RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048))
            {
                key.PersistKeyInCsp = false;
                // Serializes the release again for a new key, independent of the buffer tampered
                // above.
                byte[] metadataPlain = Bytes(DistributionProtocol.Json.Serialize(release));
                byte[] metadataCompressed = Gzip(metadataPlain);
                // ManifestHash covers the gzipped bytes while ManifestSignature covers the plain
                // JSON, so the download and the content are checked separately.
                DistributionIndex index = new DistributionIndex { Format=1, Product="WELBELIO", Channel="preview", Version=release.Version, Sequence=release.Sequence, Manifest="releases/2.3-test/manifest.json.gz", ManifestHash=DistributionProtocol.Hash(metadataCompressed), ManifestSignature=Convert.ToBase64String(key.SignData(metadataPlain,CryptoConfig.MapNameToOID("SHA256"))), CompressedBytes=metadataCompressed.Length, PlainBytes=metadataPlain.Length };
                byte[] indexBytes = Bytes(DistributionProtocol.Json.Serialize(index));
                // The envelope carries the index as base64 together with its own signature over
                // the exact index bytes.
                DistributionEnvelope envelope = new DistributionEnvelope { Payload = Convert.ToBase64String(indexBytes), Signature = Convert.ToBase64String(key.SignData(indexBytes, CryptoConfig.MapNameToOID("SHA256"))) };
                // The decoded index, rather than the local object, is what the compressed manifest
                // is then checked against.
                DistributionIndex indexVerified = DistributionChannel.DecodeIndex(Bytes(DistributionProtocol.Json.Serialize(envelope)), key.ToXmlString(false));
                DistributionChannel.DecodeRelease(indexVerified, metadataCompressed, key.ToXmlString(false), install, CancellationToken.None);
                // Byte 5 lies in the gzip header's modification-time field, so decompression still
                // yields the same JSON, which the signature still matches. Only the hash of the
                // downloaded bytes changes, and DecodeRelease must reject on that alone.
                metadataCompressed[5] ^= 1;
                Reject(() => DistributionChannel.DecodeRelease(indexVerified, metadataCompressed, key.ToXmlString(false), install, CancellationToken.None), "damaged manifest download");
                // Changing an index byte and re-encoding the payload keeps the old signature, so
                // the envelope must fail verification.
                indexBytes[2] ^= 1; envelope.Payload = Convert.ToBase64String(indexBytes);
                Reject(() => DistributionChannel.DecodeIndex(Bytes(DistributionProtocol.Json.Serialize(envelope)), key.ToXmlString(false)), "tampered index");
            }
            results.Add("PASS signed release pointer and compressed catalogue validation");
            // Each path breaks a different rule: parent traversal, a drive letter, a rooted path,
            // an alternate data stream colon, an embedded '..', a reserved device name, a trailing
            // dot, a trailing space, a backslash separator and an empty segment from a double
            // slash.
            string[] bad = { "../outside", "C:/outside", "/outside", "Data/test:stream", "Data/../outside", "Data/CON.txt", "Data/test.", "Data/test ", "Data\\outside", "Data//outside" };
            foreach (string p in bad) Reject(() => DistributionProtocol.SafePath(install, p, true), p);
            // Well-formed paths into save files, user data, the updater's own work folder or the
            // notes folder must be refused at release validation.
            string[] denied = { "MO2/profiles/Hero/saves/hero.ess", "IxleZo/UserData/hero.json", ".velrelix-update/pending.json", "_CodexNotes/private.txt" };
            // The shared release object is mutated in place; its path is restored right after the
            // loop.
            foreach (string p in denied) { release.Files[0].Path = p; Reject(() => DistributionProtocol.Validate(release, install), p); }
            release.Files[0].Path = path; string goodChannel = release.Channel;
            // A stable-channel manifest must be refused, and the original preview value is
            // restored for the steps that follow.
            release.Channel = "stable";
            Reject(() => DistributionProtocol.Validate(release, install), "legacy/live channel");
            release.Channel = goodChannel;
            results.Add("PASS paths, private saves, reserved names and live channel protected");

            // Lays down the pre-update file plus a save and a settings file that the update must
            // never touch.
            Write(install, path, original);
            Write(install, "MO2/profiles/Hero/saves/hero.ess", Bytes("save sentinel"));
            Write(install, "MO2/profiles/Hero/SkyrimPrefs.ini", Bytes("my settings"));
            // Expected plan: one changed file, with the first 4 MiB chunk matching the local copy
            // and reused (one Local entry). Only the tail chunk's gzipped size is downloaded.
            DistributionPlan plan = DistributionUpdate.Scan(install, release, CancellationToken.None, null, false);
            Check(plan.Changes.Count == 1 && plan.Local.Count == 1 && plan.DownloadBytes == release.Chunks[1].StoredSize, "incremental chunk plan");
            // A second lock on the same install while the first is held must be refused.
            using (DistributionUpdate.Lock(install)) Reject(() => { using (DistributionUpdate.Lock(install)) { } }, "concurrent update");

            List<DistributionProgress> events = new List<DistributionProgress>();
            // drop-once makes the server advertise the full range length but send only the first
            // 512 bytes before closing. It then switches to normal mode for later requests.
            using (RangeServer http = new RangeServer(pack) { Mode = "drop-once" })
            {
                DistributionUpdate.Stage(plan, http.Url, CancellationToken.None, events.Add, true, null, false, null);
                // Two requests are expected: the first at the tail chunk's offset and the retry at
                // offset + 512. This proves the 512 bytes already received were kept rather than
                // fetched again.
                Check(http.Starts.Count == 2 && http.Starts[0] == release.Chunks[1].Offset && http.Starts[1] == release.Chunks[1].Offset + 512, "resume range after dropped connection");
            }
            // Keeps only download-phase events, selected by the exact phase label the updater
            // reports.
            DistributionProgress[] down=events.Where(e=>e.Phase=="Загрузка и подготовка").ToArray();
            // Progress must never go negative or past its total, and must end exactly at the
            // planned download size even though the bytes arrived in two requests.
            Check(down.Length>1 && down.All(e=>e.DownloadDone>=0 && e.DownloadDone<=e.DownloadTotal) && down.Last().DownloadDone==plan.DownloadBytes,"resumed progress double counts bytes or misses completion");
            // NetworkBytes must equal the planned size, so the 512 resumed bytes are counted once,
            // not again on the retry.
            Check(down.Last().NetworkBytes==plan.DownloadBytes,"actual network reads missing or duplicated after range resume");
            Check(events.Last().PrepareDone==plan.StageBytes && down.All(e=>e.PrepareDone<=e.PrepareTotal),"preparation progress missing");
            events.Clear();
            // A fresh server with no fault mode: staging the same plan again must be served
            // entirely from what the first stage left behind.
            using (RangeServer http = new RangeServer(pack))
            {
                DistributionUpdate.Stage(plan, http.Url, CancellationToken.None, events.Add, true, null, false, null);
                Check(http.Starts.Count == 0, "resume downloads validated cache again");
            }
            // Cache credit must not show up as network traffic, and a fully staged plan reports no
            // transfer total while preparation still completes.
            Check(events.Last().NetworkBytes==0,"cache/staging credit incorrectly counted as network speed");
            Check(events.Last().DownloadTotal==0 && events.Last().PrepareDone==plan.StageBytes,"already staged files must not need transfers");
            // Staging must leave the live file at its original content; only Apply may replace it.
            Check(DistributionProtocol.FileHash(DistributionProtocol.SafePath(install, path, true)) == DistributionProtocol.Hash(original), "staging modified live file");
            events.Clear();
            // Apply returns a backup location relative to the install, whose before subfolder must
            // hold the replaced file.
            string backup=DistributionUpdate.Apply(plan,null,null,events.Add,null,null,null);
            Check(DistributionProtocol.FileHash(DistributionProtocol.SafePath(install,path,true))==DistributionProtocol.Hash(updated),"installed content");
            // Apply must report completed file counters for its pre-check, install and post-check
            // phases, identified by the exact labels it emits.
            foreach(string phase in new[]{"Проверка подготовленных файлов","Установка файлов","Проверка установленных файлов"})
                Check(events.Any(e=>e.Phase==phase && e.Unit=="files" && e.Done==e.Total),"apply phase completion missing: "+phase);
            results.Add("PASS network byte counter excludes caches/staging, counts real resumed range reads exactly");
            results.Add("PASS progress: resumed bytes counted once; verified cache completes without HTTP; staged files counted; preflight/install/post-check file counters");
            // The save and settings files written earlier must be byte-identical after Apply.
            Check(File.ReadAllText(DistributionProtocol.SafePath(install, "MO2/profiles/Hero/saves/hero.ess", true)) == "save sentinel" && File.ReadAllText(DistributionProtocol.SafePath(install, "MO2/profiles/Hero/SkyrimPrefs.ini", true)) == "my settings", "personal data changed");
            Check(DistributionProtocol.FileHash(DistributionProtocol.SafePath(install, backup + "/before/" + path, true)) == DistributionProtocol.Hash(original), "verified rollback file");
            // Rescanning an up-to-date install must find nothing to change or download.
            DistributionPlan current = DistributionUpdate.Scan(install, release, CancellationToken.None, null, false);
            Check(current.Changes.Count == 0 && current.DownloadBytes == 0, "unchanged update redownload");
            results.Add("PASS one changed block downloaded; interruption resumes at byte 512; original remains until apply; no redownload when current");

            // Resets the live file to the old content so the same update can be replayed for the
            // failure tests.
            Write(install, path, original);
            plan = DistributionUpdate.Scan(install, release, CancellationToken.None, null, false);
            using (RangeServer http=new RangeServer(pack)) DistributionUpdate.Stage(plan, http.Url, CancellationToken.None, null, true, null, false, null);
            // The third Apply argument is a per-step hook. Throwing an IOException from it
            // simulates a failure mid-apply, and afterwards the live file must be back at its
            // original hash.
            Reject(() => DistributionUpdate.Apply(plan, null, delegate (int i) { throw new IOException("test interruption"); }, null, null, null, null), "injected failure");
            Check(DistributionProtocol.FileHash(DistributionProtocol.SafePath(install, path, true)) == DistributionProtocol.Hash(original), "failure rollback");
            // Editing the live file after Scan makes the plan stale; Apply must refuse rather than
            // overwrite, and the user's bytes must survive.
            Write(install, path, Bytes("user edit"));
            Reject(() => DistributionUpdate.Apply(plan, null, null, null, null, null, null), "concurrent local change");
            Check(File.ReadAllText(DistributionProtocol.SafePath(install, path, true)) == "user edit", "local change overwritten");
            results.Add("PASS failed replacement rolls back; files edited after inspection are not overwritten");

            Write(install, path, original);
            plan = DistributionUpdate.Scan(install, release, CancellationToken.None, null, false);
            bool interrupted = false;
            using (RangeServer http = new RangeServer(pack)) DistributionUpdate.Stage(plan, http.Url, CancellationToken.None, null, true, null, false, null);
            // Simulates a process crash: the step hook sets interrupted and throws, and from then
            // on the second-argument hook throws too. Whatever Apply runs after the failure is
            // therefore interrupted as well. The journal must remain, launching must be refused
            // until Recover runs, and recovery must restore the original content.
            Reject(() => DistributionUpdate.Apply(plan, delegate {
                if (interrupted)
                    throw new IOException("process interruption");
            }, delegate (int i) {
                interrupted = true;
                throw new IOException("process interruption");
            }, null, null, null, null), "interrupted recovery");
            Check(File.Exists(DistributionProtocol.SafePath(install, ".velrelix-update/pending.json", true)), "durable journal missing");
            Reject(() => DistributionUpdate.EnsureReady(install), "launch during interrupted update");
            DistributionUpdate.Recover(install, null);
            DistributionUpdate.EnsureReady(install);
            Check(DistributionProtocol.FileHash(DistributionProtocol.SafePath(install, path, true)) == DistributionProtocol.Hash(original), "restart recovery");
            results.Add("PASS unfinished transaction recovers from durable journal");

            // Each fault mode must make Download throw and leave no file at the destination.
            // ignore answers 200 without a Content-Range, wrong-range claims bytes 0-0/1, and
            // corrupt flips the first body byte.
            string[] modes = { "ignore", "wrong-range", "corrupt" };
            foreach (string mode in modes)
            {
                using (RangeServer http = new RangeServer(pack) { Mode = mode })
                {
                    string destination = Path.Combine(fixture, mode, "chunk");
                    Reject(() => DistributionUpdate.Download(http.Url, release.Chunks[1], destination, CancellationToken.None, null, true, null), mode);
                    Check(!File.Exists(destination), "invalid download accepted: " + mode);
                }
            }
            using (RangeServer http = new RangeServer(pack) { Mode = "corrupt" })
            {
                // Collects every position the progress callback reports during a corrupt transfer;
                // reaching StoredSize would mean the bad chunk was announced as complete.
                List<long> positions=new List<long>();
                Reject(() => DistributionUpdate.Download(http.Url,release.Chunks[1],Path.Combine(fixture,"bad-progress","chunk"),CancellationToken.None,null,true,positions.Add),"bad progress download");
                Check(!positions.Contains(release.Chunks[1].StoredSize),"corrupt download reported complete");
            }
            // An already cancelled token must stop Scan before it produces a plan.
            CancellationTokenSource cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            Reject(() => DistributionUpdate.Scan(install, release, cancelled.Token, null, false), "cancellation");
            results.Add("PASS ignored ranges, wrong ranges, corrupted blocks and cancellation stop safely");

            // A fresh install has nothing local, so the whole pack is needed, and the test
            // requires it to arrive in a single HTTP request.
            string fresh=Path.Combine(fixture,"Fresh install"); Directory.CreateDirectory(fresh);
            DistributionPlan freshPlan=DistributionUpdate.Scan(fresh,release,CancellationToken.None,null,false);
            using(RangeServer http=new RangeServer(pack))
            {
                DistributionUpdate.Stage(freshPlan,http.Url,CancellationToken.None,null,true,null,false,null);
                Check(http.Starts.Count==1,"full installation should batch pack requests");
            }
            DistributionUpdate.Apply(freshPlan,null,null,null,null,null,null);
            Check(DistributionProtocol.FileHash(DistributionProtocol.SafePath(fresh,path,true))==release.Files[0].Hash,"fresh installation");
            // After Cleanup, the staged copy named by the file hash must be gone.
            DistributionUpdate.Cleanup(freshPlan);Check(!File.Exists(DistributionProtocol.SafePath(fresh,".velrelix-update/staged/"+release.Files[0].Hash,true)),"staging cache not cleaned");
            // Rolling back a fresh install must delete files that did not exist before it.
            DistributionUpdate.Rollback(fresh,null);Check(!File.Exists(DistributionProtocol.SafePath(fresh,path,true)),"explicit rollback did not remove newly installed file");
            byte[] settingsPack;
            // A release that replaces a profile settings file must be refused. Switched to seed,
            // an existing file with different content counts as personal and gets no change.
            DistributionRelease personal=Release(Bytes("factory settings"),"MO2/profiles/Hero/SkyrimPrefs.ini",out settingsPack);
            Reject(()=>DistributionProtocol.Validate(personal,install),"replace mutable settings");
            personal.Files[0].Policy="seed";
            DistributionPlan keep=DistributionUpdate.Scan(install,personal,CancellationToken.None,null,false);
            Check(keep.Personal==1 && keep.Changes.Count==0,"personal config not preserved");
            results.Add("PASS fresh installation; existing personal settings remain unchanged");

            byte[] aPack,bPack;
            // Two single-file releases, each with its own pack whose chunk starts at offset 0, are
            // merged into one release, so staging needs two separate pack downloads.
            DistributionRelease a=Release(Bytes("first mesh"),"MO2/mods/Stream/a.nif",out aPack);
            DistributionRelease b=Release(Bytes("second mesh"),"MO2/mods/Stream/b.nif",out bPack);
            DistributionRelease streamRelease=new DistributionRelease{Format=1,Product="WELBELIO",Version="2.3-test",Channel="preview",Sequence=1,Files=a.Files.Concat(b.Files).ToArray(),Chunks=a.Chunks.Concat(b.Chunks).ToArray()};
            string streamRoot=Path.Combine(fixture,"Streaming fresh");
            DistributionProtocol.SafePath(streamRoot,".velrelix-update/staged/"+a.Files[0].Hash,true);
            DistributionPlan streamPlan=DistributionUpdate.Scan(streamRoot,streamRelease,CancellationToken.None,null,false);
            // Two events coordinate the overlap proof between the staging progress callback and
            // the server's request hook.
            using(ManualResetEvent secondRequested=new ManualResetEvent(false),firstPrepared=new ManualResetEvent(false))
            {
                bool overlapping=false;events.Clear();
                // Concurrent mode gives each connection its own thread, so the hook can block one
                // request without stalling the accept loop.
                using(RangeServer http=new RangeServer(aPack,true))
                {
                    // Bodies are keyed by request path: the server's /preview/ prefix followed by
                    // the pack path.
                    http.Bodies=new Dictionary<string,byte[]>{{"/preview/"+a.Chunks[0].Pack,aPack},{"/preview/"+b.Chunks[0].Pack,bPack}};
                    // When the second pack is requested, the hook signals it and then holds the
                    // response until the first file is prepared. It throws after 5 seconds
                    // otherwise, and a throwing hook only closes that connection.
                    http.OnRequest=delegate(string requestPath){
                        if(requestPath.EndsWith(b.Chunks[0].Pack)){secondRequested.Set();if(!firstPrepared.WaitOne(5000))throw new IOException("disk did not prepare while next transfer was waiting");}
                    };
                    // While the first file is only partly prepared, the callback waits for the
                    // second request, proving the network transfer started during disk
                    // preparation. Reaching the first file's full size releases the held response.
                    DistributionUpdate.Stage(streamPlan,http.Url,CancellationToken.None,delegate(DistributionProgress e){
                        events.Add(e);
                        if(e.PrepareDone>0 && e.PrepareDone<a.Files[0].Size){
                            Check(secondRequested.WaitOne(5000),"next transfer did not start while disk was preparing");
                            overlapping=true;
                        }
                        if(e.PrepareDone==a.Files[0].Size)firstPrepared.Set();
                    },true,null,false,null);
                    // Starts is recorded before the hook runs, so both pack requests are counted,
                    // including the one that was held.
                    Check(http.Starts.Count==2,"each full pack fetched once");
                }
                Check(overlapping && events.Any(e=>e.PrepareDone>0 && e.DownloadDone<e.DownloadTotal),"network and preparation did not overlap");
                Check(events.Where(e=>e.Phase=="Загрузка и подготовка").All(e=>e.DownloadDone<=e.DownloadTotal && e.PrepareDone<=e.PrepareTotal) && events.Last().DownloadDone==events.Last().DownloadTotal,"parallel counters exceeded measured work");
                // Before Apply, no release file may exist in the live tree.
                Check(streamRelease.Files.All(f=>!File.Exists(DistributionProtocol.SafePath(streamRoot,f.Path,true))),"streaming altered live files");
                DistributionUpdate.Apply(streamPlan,null,null,null,null,null,null);
                Check(streamRelease.Files.All(f=>DistributionProtocol.FileHash(DistributionProtocol.SafePath(streamRoot,f.Path,true))==f.Hash),"streaming fresh install");
            }
            results.Add("PASS true overlap: second HTTP transfer starts before first file is prepared, and first file finishes before second transfer; measured counters; live files unchanged until apply");

            string pausedRoot=Path.Combine(fixture,"Streaming paused");
            // Pause scenario: progress cancels the token once the first file is fully prepared.
            // Meanwhile the server holds the second pack's request until the token is cancelled or
            // 5 seconds pass.
            DistributionPlan pausedPlan=DistributionUpdate.Scan(pausedRoot,streamRelease,CancellationToken.None,null,false);
            CancellationTokenSource pause=new CancellationTokenSource();
            using(RangeServer http=new RangeServer(aPack,true))
            {
                http.Bodies=new Dictionary<string,byte[]>{{"/preview/"+a.Chunks[0].Pack,aPack},{"/preview/"+b.Chunks[0].Pack,bPack}};
                http.OnRequest=delegate(string requestPath){if(requestPath.EndsWith(b.Chunks[0].Pack)) pause.Token.WaitHandle.WaitOne(5000);};
                Reject(()=>DistributionUpdate.Stage(pausedPlan,http.Url,pause.Token,delegate(DistributionProgress e){if(e.PrepareDone==a.Files[0].Size)pause.Cancel();},true,null,false,null),"pause after first prepared file");
                // At most two requests may have started, one per pack.
                Check(http.Starts.Count<=2,"more than the bounded in-flight transfer started");
            }
            // Deletes the first pack's cached download, cached under the pack file name without
            // extension, so resuming must rely on the verified prepared file alone.
            File.Delete(DistributionProtocol.SafePath(pausedRoot,".velrelix-update/packs/"+Path.GetFileNameWithoutExtension(a.Chunks[0].Pack),true));
            events.Clear();
            // This server holds only the second pack; a request for the first would receive the
            // wrong bytes.
            using(RangeServer http=new RangeServer(bPack))
            {
                DistributionUpdate.Stage(pausedPlan,http.Url,CancellationToken.None,events.Add,true,null,false,null);
                Check(http.Starts.Count<=1,"resume repeated completed first pack");
            }
            // The resumed run's download budget must be exactly the second pack, while preparation
            // still reaches the plan's full staging size.
            Check(events.Last().DownloadDone==bPack.Length && events.Last().DownloadTotal==bPack.Length && events.Last().PrepareDone==pausedPlan.StageBytes,"resume remaining budget or preparation wrong");
            DistributionUpdate.Apply(pausedPlan,null,null,null,null,null,null);
            Check(streamRelease.Files.All(f=>DistributionProtocol.FileHash(DistributionProtocol.SafePath(pausedRoot,f.Path,true))==f.Hash),"paused streaming install");
            results.Add("PASS pause/resume: verified prepared file survives missing cache, only remaining pack fetched, accurate remaining byte budget, apply passes");

            // Network-failure scenario: the second pack is served corrupted, but only after the
            // first file is prepared, so the failure hits mid-stream.
            string failedRoot=Path.Combine(fixture,"Streaming network failure");
            DistributionPlan failedPlan=DistributionUpdate.Scan(failedRoot,streamRelease,CancellationToken.None,null,false);
            using(ManualResetEvent preparedBeforeFailure=new ManualResetEvent(false))
            using(RangeServer http=new RangeServer(aPack,true))
            {
                http.Bodies=new Dictionary<string,byte[]>{{"/preview/"+a.Chunks[0].Pack,aPack},{"/preview/"+b.Chunks[0].Pack,bPack}};
                http.OnRequest=delegate(string requestPath){if(requestPath.EndsWith(b.Chunks[0].Pack) && !preparedBeforeFailure.WaitOne(5000))throw new IOException("first preparation did not finish before injected later failure");};
                http.ModeFor=delegate(string requestPath){return requestPath.EndsWith(b.Chunks[0].Pack)?"corrupt":"normal";};
                Reject(()=>DistributionUpdate.Stage(failedPlan,http.Url,CancellationToken.None,delegate(DistributionProgress e){if(e.PrepareDone==a.Files[0].Size)preparedBeforeFailure.Set();},true,null,false,null),"corrupt later pack");
            }
            // The first file's prepared copy must survive the failure with its correct hash, and
            // no live file may exist.
            Check(DistributionProtocol.FileHash(DistributionProtocol.SafePath(failedRoot,".velrelix-update/staged/"+a.Files[0].Hash,true))==a.Files[0].Hash && streamRelease.Files.All(f=>!File.Exists(DistributionProtocol.SafePath(failedRoot,f.Path,true))),"failure lost preparation or changed live files");
            using(RangeServer http=new RangeServer(bPack))
            {
                DistributionUpdate.Stage(failedPlan,http.Url,CancellationToken.None,null,true,null,false,null);
                Check(http.Starts.Count==1,"failed streaming retry redownloaded valid first pack");
            }
            // Overwrites the prepared copy with wrong bytes. With a server holding the first pack,
            // staging must rebuild it from the cached pack without any HTTP request.
            Write(failedRoot,".velrelix-update/staged/"+a.Files[0].Hash,Bytes("bad staging"));
            using(RangeServer http=new RangeServer(aPack))
            {
                DistributionUpdate.Stage(failedPlan,http.Url,CancellationToken.None,null,true,null,false,null);
                Check(http.Starts.Count==0,"repair ignored verified first pack cache");
            }
            DistributionUpdate.Apply(failedPlan,null,null,null,null,null,null);
            Check(streamRelease.Files.All(f=>DistributionProtocol.FileHash(DistributionProtocol.SafePath(failedRoot,f.Path,true))==f.Hash),"stream failure recovery");
            results.Add("PASS later pack failure retains earlier prepared file; retry skips it; corrupted staging rebuilt from verified cache before apply");

            // The donor holds matching content when scanned, then changes before staging. The
            // plan's local source is then stale, so staging must fetch the data instead.
            string changedDonor=Path.Combine(fixture,"Changed donor"),fallback=Path.Combine(fixture,"Donor fallback");
            Write(changedDonor,a.Files[0].Path,Bytes("first mesh"));
            DistributionPlan donorPlan=DistributionUpdate.ScanWithSource(fallback,a,changedDonor,CancellationToken.None,null,false);
            Write(changedDonor,a.Files[0].Path,Bytes("changed"));
            events.Clear();
            using(RangeServer http=new RangeServer(aPack))
            {
                DistributionUpdate.Stage(donorPlan,http.Url,CancellationToken.None,events.Add,true,null,false,null);
                Check(http.Starts.Count==1,"changed donor did not fetch replacement");
            }
            // The fetched bytes must be counted once in both the done and total counters.
            Check(events.Last().DownloadDone==aPack.Length && events.Last().DownloadTotal==aPack.Length,"changed donor transfer not counted once");
            results.Add("PASS donor changed after scan: missing data downloaded and counted once");

            ParallelCompatibility(root,fixture,results,a,b,aPack,bPack,streamRelease);

            // Seed policy with ReplaceHashes: an existing file whose hash is listed as a known old
            // default gets upgraded, while any other content counts as personal.
            string setupFile="MO2/mods/Fixture/SKSE/Plugins/Fix.ini";
            byte[] configPack;
            DistributionRelease config=Release(Bytes("[Fix]\nEnabled=true\n"),setupFile,out configPack);
            config.Files[0].Policy="seed";config.Files[0].ReplaceHashes=new[]{DistributionProtocol.Hash(Bytes("[Fix]\nEnabled=false\n"))};
            Write(install,setupFile,Bytes("[Fix]\nEnabled=false\n"));
            DistributionPlan setup=DistributionUpdate.Scan(install,config,CancellationToken.None,null,false);
            Check(setup.Changes.Count==1,"known old default not upgraded");
            using(RangeServer http=new RangeServer(configPack))
                DistributionUpdate.Stage(setup,http.Url,CancellationToken.None,null,true,null,false,null);
            DistributionUpdate.Apply(setup,null,null,null,null,null,null);
            byte[] oldConfig = File.ReadAllBytes(DistributionProtocol.SafePath(install, setupFile, true));
            // The journal entry records the file's current bytes and a new value; Restore must put
            // the recorded old bytes back.
            DistributionSetupJournal.Commit(install,new[]{new FileChange(setupFile,oldConfig,Bytes("[Fix]\nEnabled=true\nPath=NewFolder\n"))},null);
            DistributionSetupJournal.Restore(install);
            Check(File.ReadAllBytes(DistributionProtocol.SafePath(install,setupFile,true)).SequenceEqual(oldConfig),"setup rollback failed");
            // Rolling back the update afterwards must return the file to its pre-update default
            // with Enabled=false.
            DistributionUpdate.Rollback(install,null);
            Check(File.ReadAllText(DistributionProtocol.SafePath(install,setupFile,true)).Contains("false"),"default rollback failed");
            Write(install,setupFile,Bytes("[Fix]\nMyValue=17\n"));
            DistributionPlan preserved=DistributionUpdate.Scan(install,config,CancellationToken.None,null,false);
            Check(preserved.Changes.Count==0 && preserved.Personal==1,"custom setting overwritten");
            results.Add("PASS known default upgrade, custom configuration preservation, setup journal and combined rollback");

            string duplicateRoot=Path.Combine(fixture,"Shared content");
            byte[] sharedPack;
            // Two release files share one hash and chunk list, and so one staged copy. Both must
            // install, and the staged copy must be gone afterwards.
            DistributionRelease firstCopy=Release(Bytes("shared mesh content"),"MO2/mods/A/mesh.nif",out sharedPack);
            DistributionFile first=firstCopy.Files[0];
            firstCopy.Files=new[]{first,new DistributionFile{Path="MO2/mods/B/mesh.nif",Hash=first.Hash,Size=first.Size,Chunks=first.Chunks,Policy="replace"}};
            DistributionPlan duplicate=DistributionUpdate.Scan(duplicateRoot,firstCopy,CancellationToken.None,null,false);
            using(RangeServer http=new RangeServer(sharedPack))DistributionUpdate.Stage(duplicate,http.Url,CancellationToken.None,null,true,null,false,null);
            DistributionUpdate.Apply(duplicate,null,null,null,null,null,null);
            Check(firstCopy.Files.All(f=>DistributionProtocol.FileHash(DistributionProtocol.SafePath(duplicateRoot,f.Path,true))==first.Hash),"shared staging file consumed too early");
            Check(!File.Exists(DistributionProtocol.SafePath(duplicateRoot,".velrelix-update/staged/"+first.Hash,true)),"last staging copy not moved");
            DistributionUpdate.Rollback(duplicateRoot,null);
            results.Add("PASS duplicate files install from shared staging; last copy moves without doubling space; rollback succeeds");

            string oldLibrary="MO2/mods/Fixture/SKSE/Plugins/obsolete.dll";
            byte[] oldLibraryBytes=Bytes("known old library");Write(install,oldLibrary,oldLibraryBytes);
            // cleanup is the same object as release, so setting Retired here also affects the
            // release scanned next. Retired is cleared again before the donor tests.
            DistributionRelease cleanup=release;
            cleanup.Retired=new[]{new DistributionRetired{Path=oldLibrary,Hashes=new[]{DistributionProtocol.Hash(oldLibraryBytes)}}};
            DistributionPlan retirePlan=DistributionUpdate.Scan(install,release,CancellationToken.None,null,false);
            using(RangeServer http=new RangeServer(pack))DistributionUpdate.Stage(retirePlan,http.Url,CancellationToken.None,null,true,null,false,null);
            // The hook fails at step 2, after retirement, and rollback must restore the retired
            // library's content.
            Reject(()=>DistributionUpdate.Apply(retirePlan,null,delegate(int i){if(i==2)throw new IOException("after retirement");},null,null,null,null),"retirement interruption");
            Check(File.ReadAllText(DistributionProtocol.SafePath(install,oldLibrary,true))=="known old library","retired file rollback");
            // A retired path whose content no longer matches a listed hash must make Scan refuse
            // the release and leave the file untouched.
            Write(install,oldLibrary,Bytes("my modified library"));
            Reject(()=>DistributionUpdate.Scan(install,release,CancellationToken.None,null,false),"unknown retired file");
            Check(File.ReadAllText(DistributionProtocol.SafePath(install,oldLibrary,true))=="my modified library","modified retired file lost");
            results.Add("PASS obsolete libraries retire only with a known checksum; rollback restores them; modified copies are protected");

            string donor=Path.Combine(fixture,"Old 2.1 untouched"),fromDonor=Path.Combine(fixture,"New collection from old files");
            // The donor tree holds the updated file plus a save and manager settings that must
            // stay untouched.
            Write(donor,path,updated);Write(donor,"MO2/profiles/Old/saves/Hero.ess",Bytes("donor save"));Write(donor,"MO2/ModOrganizer.ini",Bytes("old manager"));
            release.Retired=null;
            DistributionPlan reuse=DistributionUpdate.ScanWithSource(fromDonor,release,donor,CancellationToken.None,null,false);
            // With a donor holding the exact content, nothing is downloaded and every local chunk
            // is sourced from the donor's full path.
            Check(reuse.DownloadBytes==0 && reuse.Local.Values.All(c=>c.Root==Path.GetFullPath(donor)),"donor files not reused");
            using(RangeServer http=new RangeServer(pack))
            {
                DistributionUpdate.Stage(reuse,http.Url,CancellationToken.None,null,true,null,false,null);
                Check(http.Starts.Count==0,"matching donor files downloaded again");
            }
            Check(!File.Exists(DistributionProtocol.SafePath(fromDonor,path,true)),"donor stage applied too early");
            DistributionUpdate.Apply(reuse,null,null,null,null,null,null);
            Check(DistributionProtocol.FileHash(DistributionProtocol.SafePath(fromDonor,path,true))==release.Files[0].Hash && File.ReadAllBytes(DistributionProtocol.SafePath(donor,path,true)).SequenceEqual(updated),"donor copy or original changed");
            DistributionUpdate.Rollback(fromDonor,null);
            Check(File.ReadAllText(DistributionProtocol.SafePath(donor,"MO2/profiles/Old/saves/Hero.ess",true))=="donor save" &&
                File.ReadAllText(DistributionProtocol.SafePath(donor,"MO2/ModOrganizer.ini",true))=="old manager","donor settings or saves changed");
            // The pre-cancelled token must also stop a donor-sourced scan.
            Reject(()=>DistributionUpdate.ScanWithSource(fromDonor,release,donor,cancelled.Token,null,false),"donor scan cancellation");
            // With the donor reverted to the old content, only the tail chunk differs. The plan
            // must then download just Chunks[1], in one request at its offset.
            Write(donor,path,original);string partial=Path.Combine(fixture,"Partial old source");
            DistributionPlan partialPlan=DistributionUpdate.ScanWithSource(partial,release,donor,CancellationToken.None,null,false);
            Check(partialPlan.DownloadBytes==release.Chunks[1].StoredSize,"partial donor did not reduce download");
            using(RangeServer http=new RangeServer(pack))
            {
                DistributionUpdate.Stage(partialPlan,http.Url,CancellationToken.None,null,true,null,false,null);
                Check(http.Starts.Count==1 && http.Starts[0]==release.Chunks[1].Offset,"partial donor fetched wrong block");
            }
            DistributionUpdate.Apply(partialPlan,null,null,null,null,null,null);
            Check(DistributionProtocol.FileHash(DistributionProtocol.SafePath(partial,path,true))==release.Files[0].Hash,"partial donor installation corrupt");
            results.Add("PASS old collection reused read-only in a separate installation; matching blocks skip download; changed block downloads; saves/settings/source intact after rollback and cancellation");

            // Game-file tests use a release flagged as including the game.
            byte[] gamePack;DistributionRelease game=Release(Bytes("game fixture"),"SkyrimSE.exe",out gamePack);game.IncludesGame=true;
            string hubRoot=Path.Combine(fixture,"Preserved launch method");
            // Writes recognized launch variant 0 as the executable, which Scan must keep; an empty
            // executable must instead be scheduled for repair.
            Write(hubRoot,"SkyrimSE.exe",LaunchSetup.ReadVariant(root,0));
            Check(DistributionUpdate.Scan(hubRoot,game,CancellationToken.None,null,false).Changes.Count==0,"recognized Steam launch method replaced");
            Write(hubRoot,"SkyrimSE.exe",new byte[0]);
            Check(DistributionUpdate.Scan(hubRoot,game,CancellationToken.None,null,false).Changes.Count==1,"empty executable not repaired");
            results.Add("PASS recognized launch variant retained; empty/corrupted game file scheduled for repair");
            // A complete game catalogue: each known game file with its expected hash and size,
            // plus one path-only entry for each launch variant file.
            DistributionRelease completeGame=new DistributionRelease{IncludesGame=true,Files=DistributionSetup.GameFiles().Select(g=>new DistributionFile{Path=g.Path,Hash=g.Hash,Size=g.Size,Policy="replace"}).Concat(LaunchSetup.Variants.Select(v=>new DistributionFile{Path=v.File})).ToArray()};
            DistributionSetup.ValidateRelease(completeGame);
            completeGame.IncludesGame=false;
            Reject(()=>DistributionSetup.ValidateRelease(completeGame),"old mod-only release");
            // A hash of 64 'a' characters differs from the expected game file hash, so validation
            // must refuse it.
            completeGame.IncludesGame=true;completeGame.Files[0].Hash=new string('a',64);
            Reject(()=>DistributionSetup.ValidateRelease(completeGame),"incorrect game package checksum");
            DistributionSetup.ValidateTarget(fromDonor,false);
            // A manager settings file naming a profile absent from the donor must make
            // NeedsNewProfile report that a new profile is needed.
            Write(donor,"MO2/ModOrganizer.ini",Bytes("[General]\nselected_profile=@ByteArray(Old 2.1)\ngamePath=@ByteArray(C:/Old/Skyrim)\n"));
            DistributionSetup.ValidateTarget(donor,false);
            Check(DistributionSetup.NeedsNewProfile(donor),"Incomplete profile not scheduled for repair");
            results.Add("PASS complete game catalogue required; mod-only package and wrong game checksum refused; incomplete MO2 profiles can be repaired without deleting saves");
            File.WriteAllLines(marker, results.Concat(new[] { "ALL PASS", fixture }), new UTF8Encoding(true));
        }
        catch (Exception ex)
        {
            // Records the failure after the results gathered so far; the nonzero exit code marks
            // the whole run as failed.
            File.WriteAllLines(marker, results.Concat(new[] { "FAIL: " + ex, fixture }), new UTF8Encoding(true));
            Environment.ExitCode = 1;
        }
    }

    /// <summary>
    /// First checks bounded prefetching in DistributionDownloads. Then checks interoperability with
    /// a launcher assembly loaded from disk, whose updater types are reached only through
    /// reflection and JSON round-trips.
    /// </summary>
    private static void ParallelCompatibility(string root,string fixture,List<string> results,DistributionRelease a,DistributionRelease b,byte[] aPack,byte[] bPack,DistributionRelease release)
    {
        byte[] thirdPack,fourthPack,fifthPack;DistributionRelease c=Release(Bytes("third package"),"MO2/mods/Stream/c.nif",out thirdPack),d=Release(Bytes("fourth package"),"MO2/mods/Stream/d.nif",out fourthPack),e=Release(Bytes("fifth package"),"MO2/mods/Stream/e.nif",out fifthPack);
        // Five transfer jobs, one per pack, each starting at offset 0 with its own cache path and
        // numeric label.
        DistributionTransfer[] transfers=new[]{a.Chunks[0],b.Chunks[0],c.Chunks[0],d.Chunks[0],e.Chunks[0]}.Select((chunk,i)=>new DistributionTransfer{Chunk=new DistributionChunk{Pack=chunk.Pack,Offset=0,StoredSize=chunk.StoredSize,StoredHash=chunk.StoredHash},Cache=Path.Combine(fixture,"Bounded",i.ToString()),Label=i.ToString()}).ToArray();
        using(ManualResetEvent four=new ManualResetEvent(false),fifth=new ManualResetEvent(false))
        using(RangeServer http=new RangeServer(aPack))
        {
            http.Bodies=new Dictionary<string,byte[]>{{"/preview/"+a.Chunks[0].Pack,aPack},{"/preview/"+b.Chunks[0].Pack,bPack},{"/preview/"+c.Chunks[0].Pack,thirdPack},{"/preview/"+d.Chunks[0].Pack,fourthPack},{"/preview/"+e.Chunks[0].Pack,fifthPack}};
            // Signals when the fourth and fifth packs are requested.
            http.OnRequest=delegate(string path){if(path.EndsWith(d.Chunks[0].Pack))four.Set();if(path.EndsWith(e.Chunks[0].Pack))fifth.Set();};
            using(DistributionDownloads downloads=new DistributionDownloads(http.Url,transfers,CancellationToken.None,delegate(DistributionTransfer job,long n){},true,null,null,null))
            {
                // The fourth request must arrive with nothing consumed, and the fifth must not
                // start within 200 ms, so at most four transfers run ahead of the consumer.
                Check(four.WaitOne(5000),"prefetch failed");Check(!fifth.WaitOne(200),"queue exceeded four transfers ahead");
                // Consuming the first transfer frees one slot, which must let the fifth request
                // start.
                downloads.Fetch(transfers[0].Chunk,transfers[0].Cache,"A");
                Check(fifth.WaitOne(5000),"consuming did not release queue capacity");
                // Fetching every job, including the one already consumed, must not trigger new
                // requests; five in total means each cache was fetched once.
                foreach(DistributionTransfer queued in transfers)downloads.Fetch(queued.Chunk,queued.Cache,queued.Label);
            }
            Check(http.Starts.Count==5,"deduplication failed");
        }
        results.Add("PASS bounded prefetch: at most four unconsumed transfers; consuming releases capacity; each cache fetched once");

        string original=Path.Combine(root,"_CodexNotes/parallel-install-20261009/before/working-launcher.exe");
        // Loads the assembly from a file under the root and finds its updater type by name.
        Assembly legacy=Assembly.LoadFile(original);Type updater=legacy.GetType("DistributionUpdate");
        // Converts the current release into the loaded assembly's release type by a JSON
        // serialize-deserialize round-trip.
        object upgradedRelease=DistributionProtocol.Json.Deserialize(DistributionProtocol.Json.Serialize(release),legacy.GetType("DistributionRelease"));
        BindingFlags flags=BindingFlags.Public|BindingFlags.Static|BindingFlags.NonPublic;
        string resumed=Path.Combine(fixture,"Old launcher paused");
        // Invokes the loaded Scan with four arguments and its Stage with five, matching the
        // parameter lists that assembly exposes.
        object plan=updater.GetMethod("Scan",flags).Invoke(null,new object[]{resumed,upgradedRelease,CancellationToken.None,null});
        CancellationTokenSource pause=new CancellationTokenSource();
        LegacyPause.Stop=pause;
        LegacyPause.Size=a.Files[0].Size;
        // Binds LegacyPause.Report as an Action of the loaded progress type. This works because
        // Report takes object, and a reference-type argument can bind to a broader parameter type.
        Delegate signal=Delegate.CreateDelegate(typeof(Action<>).MakeGenericType(legacy.GetType("DistributionProgress")), typeof(LegacyPause).GetMethod("Report"));
        using(RangeServer http=new RangeServer(aPack))
        {
            http.Bodies=new Dictionary<string,byte[]>{{"/preview/"+a.Chunks[0].Pack,aPack},{"/preview/"+b.Chunks[0].Pack,bPack}};
            bool stopped=false;try{updater.GetMethod("Stage",flags).Invoke(null,new object[]{plan,http.Url,pause.Token,signal,true});}
            catch(TargetInvocationException ex){if(!(ex.InnerException is OperationCanceledException))throw;stopped=true;}
            // Exactly one request means the loaded updater stopped after the first pack.
            Check(stopped && http.Starts.Count==1,"old launcher did not pause after first file");
        }
        string oldPrepared=DistributionProtocol.SafePath(resumed,".velrelix-update/staged/"+a.Files[0].Hash,true);
        // Records the prepared file's write time, because the current Stage must reuse it as is
        // and fetch only the second pack.
        DateTime before=File.GetLastWriteTimeUtc(oldPrepared);
        DistributionPlan resume=DistributionUpdate.Scan(resumed,release,CancellationToken.None,null,false);
        using(RangeServer http=new RangeServer(bPack)){DistributionUpdate.Stage(resume,http.Url,CancellationToken.None,null,true,null,false,null);Check(http.Starts.Count==1,"new launcher redownloaded old prepared file");}
        Check(File.GetLastWriteTimeUtc(oldPrepared)==before,"old prepared file rebuilt");
        DistributionUpdate.Apply(resume,null,null,null,null,null,null);
        Check(release.Files.All(f=>DistributionProtocol.FileHash(DistributionProtocol.SafePath(resumed,f.Path,true))==f.Hash),"old-to-new installation invalid");

        // 2097152 random bytes barely compress, so the pack is large enough for a transfer to be
        // cut off partway.
        byte[] largeChunk=new byte[2097152];new Random(555).NextBytes(largeChunk);
        byte[] partialPack;DistributionRelease partialRelease=Release(largeChunk,"MO2/mods/Stream/partial.nif",out partialPack);
        string partialRoot=Path.Combine(fixture,"Old partial transfer");
        string partialFile=DistributionProtocol.SafePath(partialRoot,".velrelix-update/packs/"+Path.GetFileNameWithoutExtension(partialRelease.Chunks[0].Pack),true);
        object transfer=DistributionProtocol.Json.Deserialize(DistributionProtocol.Json.Serialize(partialRelease.Chunks[0]),legacy.GetType("DistributionChunk"));
        CancellationTokenSource cancel=new CancellationTokenSource();
        using(RangeServer http=new RangeServer(partialPack))
        {
            bool interrupted=false;
            // Cancels on the first progress report, so the loaded Download stops after receiving
            // only part of the pack.
            try{updater.GetMethod("Download",flags).Invoke(null,new object[]{http.Url,transfer,partialFile,cancel.Token,(Action<long>)(delegate(long n){cancel.Cancel();}),true,null});}
            catch(TargetInvocationException ex){if(!(ex.InnerException is OperationCanceledException))throw;interrupted=true;}
            Check(interrupted && !File.Exists(partialFile),"old partial transfer was not interrupted");
        }
        // The partial bytes are read from a .part file next to the cache path, since the preceding
        // check requires the final file to be absent.
        long resumePosition=File.Exists(partialFile)?new FileInfo(partialFile).Length:new FileInfo(partialFile+".part").Length;
        Check(resumePosition>0 && resumePosition<partialPack.Length,"old launcher did not leave partial downloaded bytes");
        using(RangeServer http=new RangeServer(partialPack))
        {
            DistributionUpdate.Stage(DistributionUpdate.Scan(partialRoot,partialRelease,CancellationToken.None,null,false),http.Url,CancellationToken.None,null,true,null,false,null);
            // If the partial file already held the whole pack, no request is expected; otherwise
            // exactly one, starting at the partial length.
            Check(resumePosition==partialPack.Length?http.Starts.Count==0:http.Starts.Count==1 && http.Starts[0]==resumePosition,"old .part progress not reused");
        }
        results.Add("PASS actual 2.3.3 to new launcher: prepared files retain timestamp and are not downloaded/rebuilt; cached bytes resume; resulting installation hashes match");
    }
    /// <summary>
    /// Minimal HTTP/1.1 server on a loopback port that answers single byte-range requests from an
    /// in-memory body. It records each requested start offset and can inject transfer faults.
    /// </summary>
    internal sealed class RangeServer:IDisposable
    {
        private readonly List<TcpClient> clients=new List<TcpClient>();private readonly TcpListener listener;private readonly Thread thread;private readonly byte[] body;private readonly List<Thread> handlers=new List<Thread>();
        /// <summary>
        /// ModeFor, when set, overrides Mode per request path, and Bodies, when set, replaces body
        /// by lookup on request path. OnRequest runs after the start offset is recorded and before
        /// any response bytes are written.
        /// </summary>
        private readonly bool concurrent;private bool stopping;public Uri Url;public readonly List<long> Starts=new List<long>();public string Mode="normal";public Dictionary<string,byte[]> Bodies;public Action<string> OnRequest;public Func<string,string> ModeFor;
        /// <summary>
        /// Port 0 lets the system choose a free port. Url ends with /preview/, so every request
        /// path begins with that prefix.
        /// </summary>
        public RangeServer(byte[] bytes,bool concurrent=false){body=bytes;this.concurrent=concurrent;listener=new TcpListener(IPAddress.Loopback,0);listener.Start();Url=new Uri("http://127.0.0.1:"+((IPEndPoint)listener.LocalEndpoint).Port+"/preview/");thread=new Thread(Run);thread.IsBackground=true;thread.Start();}
        /// <summary>
        /// Accepts clients until Dispose; in sequential mode each request is served to completion
        /// before the next is accepted. Accept errors end the loop once stopping is set and are
        /// ignored otherwise.
        /// </summary>
        private void Run(){while(!stopping){try{TcpClient client=listener.AcceptTcpClient();lock(clients)clients.Add(client);if(concurrent){Thread handler=new Thread(delegate(){Serve(client);});handler.IsBackground=true;lock(handlers)handlers.Add(handler);handler.Start();}else Serve(client);}catch(Exception){if(stopping)break;}}}
        /// <summary>
        /// Reads the request head byte by byte up to the blank line, capped at 16384 bytes. A Range
        /// header with both start and end is required; without it parsing throws and the connection
        /// closes unanswered. The slice covers start to end inclusive, so bytes=0-511 returns 512
        /// bytes. All exceptions are swallowed, so faults reach the client only as closed or
        /// malformed responses.
        /// </summary>
        private void Serve(TcpClient client){try{using(client)using(NetworkStream stream=client.GetStream()){client.ReceiveTimeout=3000;client.SendTimeout=3000;var req=new System.Collections.Generic.List<byte>();int b;while((b=stream.ReadByte())>=0){req.Add((byte)b);if(req.Count>16384)throw new IOException();if(req.Count>=4 && Encoding.ASCII.GetString(req.Skip(req.Count-4).ToArray())=="\r\n\r\n")break;}string text=Encoding.ASCII.GetString(req.ToArray());Match match=Regex.Match(text,@"Range:\s*bytes=(\d+)-(\d+)",RegexOptions.IgnoreCase);long start=long.Parse(match.Groups[1].Value),end=long.Parse(match.Groups[2].Value);lock(Starts)Starts.Add(start);string path=text.Split(' ')[1];if(OnRequest!=null)OnRequest(path);string serverMode=ModeFor==null?Mode:ModeFor(path);byte[] full=Bodies==null?body:Bodies[path];byte[] slice=full.Skip((int)start).Take((int)(end-start+1)).ToArray();string status="206 Partial Content",range="Content-Range: bytes "+start+"-"+end+"/"+full.Length+"\r\n";if(serverMode=="ignore"){status="200 OK";range="";}if(serverMode=="wrong-range")range="Content-Range: bytes 0-0/1\r\n";if(serverMode=="corrupt")slice[0]^=1;byte[] head=Encoding.ASCII.GetBytes("HTTP/1.1 "+status+"\r\nContent-Length: "+slice.Length+"\r\n"+range+"Connection: close\r\n\r\n");stream.Write(head,0,head.Length);int send=serverMode=="drop-once"?Math.Min(512,slice.Length):slice.Length; if(serverMode=="drop-once")Mode="normal"; stream.Write(slice,0,send);stream.Flush();}}catch(Exception){}finally{lock(clients)clients.Remove(client);}}
        /// <summary>
        /// Closing the listener and open clients unblocks the accept loop and pending reads. The
        /// joins have time limits, so Dispose returns even if a handler stays stuck.
        /// </summary>
        public void Dispose(){stopping=true;listener.Stop();lock(clients)foreach(TcpClient client in clients)client.Close();thread.Join(4000);lock(handlers)foreach(Thread handler in handlers)handler.Join(6000);}
    }

    /// <summary>
    /// Static bridge for the loaded assembly's progress callback, which cannot take this test's
    /// types directly.
    /// </summary>
    public static class LegacyPause
    {
        public static CancellationTokenSource Stop;public static long Size;
        /// <summary>
        /// Reads PrepareDone by reflection and unboxes it as long. When it equals Size, the first
        /// file is fully prepared and Stop is cancelled.
        /// </summary>
        public static void Report(object p)
        {
            Type t=p.GetType();
            if((long)t.GetField("PrepareDone").GetValue(p)==Size)Stop.Cancel();
        }
    }
}
