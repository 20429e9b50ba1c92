/*
 * Exercises peer-to-peer sharing of release chunks end to end and writes a PASS or FAIL report
 * under the root. It builds a four-chunk release in memory, then checks which donor files can
 * serve chunk bytes: download cache, verified peer cache, staged block and installed file. It also
 * checks that private, runtime and seed paths never serve. Two peer sessions then meet through an
 * in-memory coordinator, and the installer is run against them to check peer delivery, resume,
 * corruption fallback, failure fallback, cancellation and share opt-out. The checks share one
 * donor directory in sequence, so each step relies on the files left by the steps before it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

internal static class RfadPeerTests
{
    private static int checks;
    /// <summary>
    /// Throws on the first failed condition, which ends Run in its catch block; the counter records
    /// how many checks passed for the report.
    /// </summary>
    static void Check(bool ok, string message) { if (!ok) throw new Exception(message); checks++; }
    static void Put(string root, string relative, byte[] data) { var p = Path.Combine(root, relative); Directory.CreateDirectory(Path.GetDirectoryName(p)); File.WriteAllBytes(p, data); }

    /// <summary>
    /// Wraps bytes in a Zstandard frame made only of raw blocks, so the payload is stored without
    /// compression but still decodes as a .zst object.
    /// </summary>
    static byte[] Frame(byte[] bytes)
    {
        using(var ms = new MemoryStream())
        using(var writer = new BinaryWriter(ms))
        {
            // Fixed frame header bytes, followed by the 32-bit content size.
            writer.Write(new byte[] { 0x28, 0xB5, 0x2F, 0xFD, 0xA0 });
            writer.Write((uint)bytes.Length);
            int offset = 0;
            while(offset < bytes.Length)
            {
                // Splits the payload into blocks of at most 0x20000 bytes; each fixture chunk is
                // exactly that size, so each frame holds a single block.
                int length = Math.Min(0x20000, bytes.Length - offset);
                // The block size goes in bits 3 and up with the type bits left at zero (raw), and
                // bit 0 marks the last block. For 0x20000 bytes the header is 0x100001, written
                // little-endian as 01 00 10.
                int header = length << 3;
                if(offset + length == bytes.Length) header |= 1;
                writer.Write((byte)header);
                writer.Write((byte)(header >> 8));
                writer.Write((byte)(header >> 16));
                writer.Write(bytes, offset, length);
                offset += length;
            }
            return ms.ToArray();
        }
    }

    internal static void Run(string root)
    {
        // Each run gets a unique scratch directory, so leftovers from earlier runs cannot satisfy
        // a check.
        var temp = Path.Combine(Path.GetFullPath(root), "rfad-peer-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        var report = Path.Combine(root, "rfad-peer-tests.txt"); checks = 0;
        try
        {
            var fixture = new Fixture();
            var release = fixture.Release; var raw = fixture.Raw; var stored = fixture.Stored; var whole = fixture.Whole;
            var donor = Path.Combine(temp, "donor"); var target = Path.Combine(temp, "target");
            Directory.CreateDirectory(donor); Directory.CreateDirectory(target);
            RfadCatalog.Validate(release, donor);
            // The chunk service reads from the donor root using the signed release, so each Read
            // below reflects the donor files present at that moment.
            var chunk = release.Chunks[0]; var service = new RfadPeerChunks(donor, release);
            Check(service.Read(chunk.Hash) == null, "Missing data must not be served");
            Put(donor, ".rfad-update/cache/" + chunk.Hash + ".zst", stored[chunk.Hash]);
            Check(RfadPeerChunks.Decode(service.Read(chunk.Hash), chunk).SequenceEqual(raw[chunk.Hash]), "Completed Zstd download cache cannot seed before install");
            // Replaces the good .zst with zeros of the same stored size, so the next successful
            // read has to come from the .peer file.
            Put(donor, ".rfad-update/cache/" + chunk.Hash + ".zst", new byte[chunk.StoredSize]);
            Put(donor, ".rfad-update/cache/" + chunk.Hash + ".peer", PeerChunks.Compress(raw[chunk.Hash]));
            Check(RfadPeerChunks.Decode(service.Read(chunk.Hash), chunk).SequenceEqual(raw[chunk.Hash]), "Verified peer cache cannot seed");
            // The .peer cache is now corrupted too, leaving the staged part as the only valid
            // source of chunk 0.
            Put(donor, ".rfad-update/cache/" + chunk.Hash + ".peer", PeerChunks.Compress(new byte[chunk.Size]));
            // The stage file is named by the hash of the lower-case relative path and holds only
            // the first chunk's bytes, so chunk 0 is complete and chunk 1 is not.
            var staged = RfadCodec.Hash(Encoding.UTF8.GetBytes("data/example.bsa")); Put(donor, ".rfad-update/stage/" + staged + ".part", raw[chunk.Hash]);
            Check(RfadPeerChunks.Decode(service.Read(chunk.Hash), chunk).SequenceEqual(raw[chunk.Hash]), "Completed staged block cannot seed");
            Check(service.Read(release.Chunks[1].Hash) == null, "Incomplete staged block was served");
            Put(donor, "Data/example.bsa", whole);
            // With the whole file installed, every chunk must be served from its offset within
            // that file.
            foreach(var c in release.Chunks) Check(RfadPeerChunks.Decode(service.Read(c.Hash), c).SequenceEqual(raw[c.Hash]), "Installed offset content differs");
            Check(service.Read(new string('0', 64)) == null, "Unknown hash disclosed data");
            bool shaRejected = false;
            // A chunk identity computed with the other hash function must be rejected even though
            // the payload itself is correct.
            try { RfadPeerChunks.Decode(PeerChunks.Compress(raw[chunk.Hash]), new RfadChunk{Hash=DistributionProtocol.Hash(raw[chunk.Hash]),Size=chunk.Size}); }
            catch(InvalidDataException) { shaRejected=true; }
            Check(shaRejected, "SHA identity accepted for BLAKE3 RFAD");
            bool expansionRejected = false;
            // Declaring one byte less than the real size must make the decompressed payload fail
            // the size check.
            try { RfadPeerChunks.Decode(PeerChunks.Compress(raw[chunk.Hash]), new RfadChunk{Hash=chunk.Hash,Size=chunk.Size-1}); }
            catch(InvalidDataException) { expansionRejected=true; }
            Check(expansionRejected, "Expanded payload exceeds signed size");
            foreach(var path in new[]{"MO2/profiles/Private/saves/hero.ess","MO2/overwrite/private.bin","MO2/mods/6_2_Base/Interface/MetaSkillsMenu/MSMData.json","MO2/mods/Test/settings.ini"})
            {
                // A release that places the same content at a private, overwrite, runtime or
                // seed-policy path must not make the donor serve its chunk.
                var adversarial = new RfadRelease{Chunks=release.Chunks,Files=new[]{new RfadFile{Path=path,Policy=path.EndsWith("settings.ini")?"seed":"managed",Size=whole.Length,Hash=RfadCodec.Hash(whole),Chunks=release.Chunks.Select(c=>c.Hash).ToArray()}}};
                Check(new RfadPeerChunks(donor,adversarial).Read(chunk.Hash) == null, "Private/runtime/seed bytes shared: "+path);
            }

            var hub = new Hub(); int fallback = 0;
            // The sender only uploads; the reader of its preferences sees later changes such as
            // the share opt-out below.
            PeerPreferences senderPrefs = new PeerPreferences { Download = false, Share = true, UploadKiB = 10 * 1024 };
            Put(target, "MO2/profiles/Private/saves/hero.ess", Encoding.UTF8.GetBytes("untouched save"));
            Put(target, "MO2/overwrite/private.bin", Encoding.UTF8.GetBytes("untouched overwrite"));
            PeerSession sender = null; PeerSession receiver = null;
            try
            {
                sender = new PeerSession(donor, release, new string('c', 64), () => senderPrefs, new Coordinator(hub), null, null);
                // Both sessions use the same catalog string, so the coordinator offers each one to
                // the other.
                receiver = new PeerSession(target, release, new string('c', 64), () => new PeerPreferences{Download=true,Share=false}, new Coordinator(hub), null, null);
                Check(System.Threading.SpinWait.SpinUntil(() => receiver.Connected>0 && sender.Connected>0, 20000), "Actual native RFAD peers did not connect");
                int http = 0;
                // Counts HTTP fallbacks; the direct source returns the stored frame for the chunk.
                Func<RfadChunk,CancellationToken,byte[]> direct = (c,t)=>{Interlocked.Increment(ref http);return stored[c.Hash];};
                // The peer fetch delegate comes from the receiver session, so every chunk should
                // arrive from the sender.
                RfadInstall.RunAt(target,release,true,CancellationToken.None,null,direct,()=>{},null,false,null,null,false,receiver.Fetch,null);
                Check(http==0 && receiver.Received>0 && sender.Sent>0, "RFAD installer did not consume native peer payload");
                Check(File.ReadAllBytes(Path.Combine(target,"Data/example.bsa")).SequenceEqual(whole), "RFAD peer installed bytes differ");
                Check(File.ReadAllText(Path.Combine(target,"MO2/profiles/Private/saves/hero.ess"))=="untouched save" && File.ReadAllText(Path.Combine(target,"MO2/overwrite/private.bin"))=="untouched overwrite", "Peer install changed private data");

                File.Delete(Path.Combine(target,"Data/example.bsa"));
                // Runs with no peer fetch after deleting the output, so every chunk has to come
                // from the receiver's own peer cache for the HTTP count to stay at zero.
                RfadInstall.RunAt(target,release,true,CancellationToken.None,null,direct,()=>{},null,false,null,null,false,null,null);
                Check(http==0 && File.ReadAllBytes(Path.Combine(target,"Data/example.bsa")).SequenceEqual(whole), "Peer cache did not resume with exchange off");

                File.Delete(Path.Combine(target,"Data/example.bsa"));
                // A 33-byte .peer file corrupts one chunk's cache, so exactly one HTTP request is
                // expected while the other three chunks resume from cache.
                Put(target,".rfad-update/cache/"+chunk.Hash+".peer",new byte[33]);
                RfadInstall.RunAt(target,release,true,CancellationToken.None,null,direct,()=>{},null,false,null,null,false,null,null);
                Check(http==1 && File.ReadAllBytes(Path.Combine(target,"Data/example.bsa")).SequenceEqual(whole), "Corrupt peer cache did not refetch only bad chunk");

                // The pause gives the sender's polling loop time to notice the opt-out before the
                // fetch is attempted.
                senderPrefs.Share = false; Thread.Sleep(120);
                Check(receiver.Fetch(chunk,CancellationToken.None,null)==null, "RFAD upload opt-out still serves");
                // After the opt-out only the receiver should remain registered, which means the
                // sender left the coordinator.
                Check(System.Threading.SpinWait.SpinUntil(()=>{lock(hub.Gate) return hub.Nodes.Count==1;},4000),"Opt-out left stale registered donor session");
            }
            finally
            {
                if(receiver!=null) receiver.Dispose();
                if(sender!=null) sender.Dispose();
            }

            var invalidPeer=Path.Combine(temp,"invalid-peer"); Directory.CreateDirectory(invalidPeer);
            // The peer returns zero-filled bytes of the right length, so verification must reject
            // all four chunks and fetch them over HTTP.
            RfadInstall.RunAt(invalidPeer,release,true,CancellationToken.None,null,(c,t)=>{Interlocked.Increment(ref fallback);return stored[c.Hash];},()=>{},null,false,null,null,false,(c,t,n)=>new byte[c.Size],null);
            Check(fallback==4 && File.ReadAllBytes(Path.Combine(invalidPeer,"Data/example.bsa")).SequenceEqual(whole),"Installer boundary accepted bad peer bytes");
            int detached=0;
            // Peer-side cancellation, disposal and I/O failures, none tied to the install token,
            // must each fall back to HTTP for all four chunks.
            foreach(var failure in new Exception[]{new OperationCanceledException(),new ObjectDisposedException("retired peer"),new IOException("peer unavailable")})
            {
                var detachedPath=Path.Combine(temp,"detached-"+detached++); Directory.CreateDirectory(detachedPath); int requests=0;
                RfadInstall.RunAt(detachedPath,release,true,CancellationToken.None,null,(c,t)=>{requests++;return stored[c.Hash];},()=>{},null,false,null,null,false,(c,t,n)=>{throw failure;},null);
                Check(requests==4 && File.ReadAllBytes(Path.Combine(detachedPath,"Data/example.bsa")).SequenceEqual(whole),"Retired/failed peer cancelled HTTP fallback: "+failure.GetType().Name);
            }
            using(var cancel=new CancellationTokenSource()) {
                var cancelled=Path.Combine(temp,"cancelled"); Directory.CreateDirectory(cancelled); int requests=0;
                // The peer cancels the install token itself, so the installer must stop with
                // OperationCanceledException instead of treating it as a peer failure and falling
                // back.
                bool stopped=false; try { RfadInstall.RunAt(cancelled,release,true,cancel.Token,null,(c,t)=>{requests++;return stored[c.Hash];},()=>{},null,false,null,null,false,(c,t,n)=>{cancel.Cancel();t.ThrowIfCancellationRequested();return null;},null); }
                catch(OperationCanceledException) { stopped=true; }
                Check(stopped && requests==0 && !File.Exists(Path.Combine(cancelled,"Data/example.bsa")),"User cancellation was swallowed as peer failure");
            }
            // The first listed location now holds zeros and the staged part is removed, so chunk 0
            // can only come from the duplicate path added to the release below.
            Put(donor, "Data/duplicate.bsa", whole); Put(donor, "Data/example.bsa", new byte[whole.Length]);
            File.Delete(Path.Combine(donor,".rfad-update/stage/"+staged+".part"));
            var subset=new RfadRelease{Chunks=release.Chunks,Files=release.Files.Concat(new[]{new RfadFile{Path="Data/duplicate.bsa",Policy="managed",Hash=release.Files[0].Hash,Size=whole.Length,Chunks=release.Files[0].Chunks}}).ToArray()};
            Check(RfadPeerChunks.Decode(new RfadPeerChunks(donor,subset).Read(chunk.Hash),chunk).SequenceEqual(raw[chunk.Hash]),"Missing/corrupt first location blocked healthy duplicate");
            File.WriteAllText(report, "PASS: " + checks + " checks; actual native encrypted RFAD transfer, BLAKE3 verification, installer application, cache/stage seeding, opt-out, disabled-exchange resume, corruption fallback, private/runtime/seed exclusion.\nALL PASS\n");
        }
        catch(Exception failure) { File.WriteAllText(report, "FAIL after " + checks + " checks: " + failure); Environment.ExitCode=1; }
    }

    /// <summary>
    /// Builds a deterministic release of four 0x20000-byte chunks, 0x80000 bytes in all, with raw
    /// and framed bytes indexed by chunk hash.
    /// </summary>
    sealed class Fixture
    {
        internal RfadRelease Release; internal byte[] Whole; internal System.Collections.Generic.Dictionary<string,byte[]> Raw=new System.Collections.Generic.Dictionary<string,byte[]>(); internal System.Collections.Generic.Dictionary<string,byte[]> Stored=new System.Collections.Generic.Dictionary<string,byte[]>();
        internal Fixture()
        {
            var chunks = new System.Collections.Generic.List<RfadChunk>(); var whole = new System.Collections.Generic.List<byte>();
            for(int i = 0; i < 4; i++)
            {
                // A distinct fixed seed per chunk keeps the content reproducible and gives each
                // chunk a different hash.
                var bytes = new byte[0x20000]; new Random(9617 + i).NextBytes(bytes); var hash = RfadCodec.Hash(bytes);
                var frame = Frame(bytes);
                Raw.Add(hash, bytes);
                Stored.Add(hash, frame);
                whole.AddRange(bytes);
                // Pack path nests the object under its first two and next two hash characters.
                chunks.Add(new RfadChunk { Hash = hash, Size = bytes.Length, StoredSize = frame.Length, Pack = "objects/" + hash.Substring(0, 2) + "/" + hash.Substring(2, 2) + "/" + hash + ".zst" });
            }
            Whole = whole.ToArray();
            Release = new RfadRelease{Format=1, Product="RFAD", BuildId="rfad-se-by-sample-builder-n-2", Version="1.0.1", Sequence=1, Chunks=chunks.ToArray(), Files=new[]{new RfadFile{Path="Data/example.bsa", Policy="managed", Hash=RfadCodec.Hash(Whole), Size=Whole.Length, Chunks=chunks.Select(c=>c.Hash).ToArray()}}};
        }
    }
    /// <summary>
    /// Shared in-memory registry of sessions, each with its catalog, share flag and queue of
    /// pending signals; Gate guards every access.
    /// </summary>
    sealed class Hub { internal readonly object Gate=new object(); internal readonly System.Collections.Generic.Dictionary<string,Node> Nodes=new System.Collections.Generic.Dictionary<string,Node>(); internal sealed class Node { internal string Catalog; internal bool Share; internal System.Collections.Generic.List<PeerSignal> Signals=new System.Collections.Generic.List<PeerSignal>(); } }
    /// <summary>
    /// Join registers a new session; Poll updates its share flag and drains its signals. Poll lists
    /// up to four other sharing sessions in the same catalog and keeps only connected ids still
    /// registered in that catalog. Signal requires both sessions to share a catalog, and Leave
    /// unregisters the session.
    /// </summary>
    sealed class Coordinator:IPeerCoordinator { private readonly Hub hub; internal Coordinator(Hub hub){this.hub=hub;} public PeerJoin Join(string catalog,bool share,CancellationToken stop){lock(hub.Gate){string session=Guid.NewGuid().ToString("N");hub.Nodes.Add(session,new Hub.Node{Catalog=catalog,Share=share});return new PeerJoin{session=session,lease=25};}} public PeerPoll Poll(string session,bool share,string[] connected,CancellationToken stop){lock(hub.Gate){var me=hub.Nodes[session];me.Share=share;var signals=me.Signals.ToArray();me.Signals.Clear();return new PeerPoll{lease=25,peers=hub.Nodes.Where(p=>p.Key!=session&&p.Value.Share&&p.Value.Catalog==me.Catalog).Select(p=>new PeerMember{id=p.Key,share=true}).Take(4).ToArray(),connected=connected.Where(id=>hub.Nodes.ContainsKey(id)&&hub.Nodes[id].Catalog==me.Catalog).ToArray(),signals=signals};}} public void Signal(string session,string target,string kind,string sdp,CancellationToken stop){lock(hub.Gate){Check(hub.Nodes[session].Catalog==hub.Nodes[target].Catalog,"Cross-catalog signal");hub.Nodes[target].Signals.Add(new PeerSignal{sender=session,kind=kind,sdp=sdp});}} public void Leave(string session,CancellationToken stop){lock(hub.Gate) hub.Nodes.Remove(session);} }
}
