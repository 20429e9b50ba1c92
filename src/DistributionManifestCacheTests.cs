/*
 * Tests a bounded cache of manifest bytes that checks fetched bytes against an index's hash and
 * compressed size. The tests run in three stages: single-threaded unit checks, two threads sharing
 * one fetch with cancellation, and end-to-end catalog refreshes through DistributionChannel with a
 * counting fake transport. Helpers build seeded random buffers, gzip them, and sign index payloads
 * with an in-memory RSA key, so the fake transport can serve envelopes shaped like real pointers.
 * Every Check bumps the shared checks counter and throws on failure, so the first failing
 * assertion aborts the run. Run resets the counter, runs the stages in order and reports the
 * total.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

internal static partial class DistributionManifestCacheTests {
    /// <summary>
    /// Counts assertions evaluated across all stages; Run resets it and puts it in its summary
    /// line.
    /// </summary>
    private static int checks;

    /// <summary>
    /// The counter increments before the test, so a failing check is counted too.
    /// </summary>
    private static void Check(bool value, string message) { checks++; if (!value) throw new Exception("Manifest cache: " + message); }
    /// <summary>
    /// Fills only the hash and length, which is all the cache's Read is tested against in Unit and
    /// Concurrent.
    /// </summary>
    private static DistributionIndex BytesIndex(byte[] bytes) { return new DistributionIndex { ManifestHash=DistributionProtocol.Hash(bytes), CompressedBytes=bytes.Length }; }
    /// <summary>
    /// A fixed seed makes each buffer reproducible, and different seeds (11, 12, 13, 41) give
    /// different contents.
    /// </summary>
    private static byte[] Bytes(int n, int seed) { byte[] b=new byte[n]; new Random(seed).NextBytes(b); return b; }
    private static byte[] Compress(byte[] plain) {
        // leaveOpen is true so outStream survives closing the gzip stream; Close writes the gzip
        // trailer before ToArray, without which the output would be cut short.
        using (var outStream=new MemoryStream()) using (var g=new GZipStream(outStream,CompressionMode.Compress,true)) { g.Write(plain,0,plain.Length); g.Close(); return outStream.ToArray(); }
    }
    /// <summary>
    /// Signs the serialized index with SHA256 and wraps the base64 payload and signature as the
    /// JSON the fake transport returns for pointer requests.
    /// </summary>
    private static byte[] Envelope(DistributionIndex index, RSACryptoServiceProvider rsa) {
        var payload=Encoding.UTF8.GetBytes(DistributionProtocol.Json.Serialize(index));
        return Encoding.UTF8.GetBytes(DistributionProtocol.Json.Serialize(new DistributionEnvelope { Payload=Convert.ToBase64String(payload), Signature=Convert.ToBase64String(rsa.SignData(payload,CryptoConfig.MapNameToOID("SHA256"))) }));
    }
    /// <summary>
    /// Builds a release with no files or chunks and passes its gzip bytes out through compressed.
    /// The signature covers the plain JSON, while ManifestHash and CompressedBytes describe the
    /// compressed bytes that are actually transferred.
    /// </summary>
    private static DistributionIndex Catalog(RSACryptoServiceProvider rsa, string version, long sequence, string minimum, out byte[] compressed) {
        var release=new DistributionRelease { Format=1, Product="WELBELIO", Channel="preview", Version=version, Sequence=sequence, MinimumLauncherVersion=minimum, Files=new DistributionFile[0], Chunks=new DistributionChunk[0] };
        var payload=Encoding.UTF8.GetBytes(DistributionProtocol.Json.Serialize(release)); compressed=Compress(payload);
        return new DistributionIndex { Format=1, Product="WELBELIO", Channel="preview", Version=version, Sequence=sequence, Manifest="releases/fixture/manifest.json.gz", ManifestHash=DistributionProtocol.Hash(compressed), ManifestSignature=Convert.ToBase64String(rsa.SignData(payload,CryptoConfig.MapNameToOID("SHA256"))), CompressedBytes=compressed.Length, PlainBytes=payload.Length };
    }

    /// <summary>
    /// A budget of 8 holds exactly one 8-byte buffer, so the second insert must evict the first.
    /// </summary>
    private static void Unit() {
        byte[] first=Bytes(8,11), second=Bytes(8,12), mutable; var index=BytesIndex(first); var nextIndex=BytesIndex(second);
        int calls=0; var cache=new DistributionManifestCache(8);
        Func<byte[]> read=delegate(){calls++;return (byte[])first.Clone();};
        // Flipping a bit in the returned array checks that callers get a copy rather than the
        // retained buffer.
        mutable=cache.Read(index,CancellationToken.None,read); mutable[0]^=1;
        Check(cache.Read(index,CancellationToken.None,read).SequenceEqual(first),"caller mutation cannot poison retained entry");
        // calls stays at 1 across three reads, so the last two reads were cache hits.
        Check(cache.Read(index,CancellationToken.None,read).SequenceEqual(first) && calls==1,"three reads fetch once");
        // second is returned without cloning and then mutated, which checks that the cache copies
        // on insert.
        cache.Read(nextIndex,CancellationToken.None,delegate(){calls++;return second;}); second[0]^=1;
        Check(cache.Read(nextIndex,CancellationToken.None,delegate(){throw new Exception("must cache");})[0]!=second[0],"source buffer mutation cannot poison cache");
        // Reading second evicted first, so reading index fetches again: one fetch for first, one
        // for second, one refetch, giving 3.
        second[0]^=1; cache.Read(index,CancellationToken.None,read); Check(calls==3,"only one entry retained and old hash refetches");

        // 67108864 is the largest budget the constructor accepts (see the check below). corrupt
        // flips a bit so the bytes no longer match the hash.
        int invalid=0; var bad=new DistributionManifestCache(67108864); Func<byte[]> corrupt=delegate(){invalid++;byte[] b=(byte[])first.Clone();b[0]^=1;return b;};
        Reject<IOException>(delegate(){bad.Read(index,CancellationToken.None,corrupt);},"corrupt compressed bytes rejected");
        Reject<IOException>(delegate(){bad.Read(index,CancellationToken.None,corrupt);},"corrupt compressed bytes rejected");
        // Each rejection called the source again, so failed validation leaves nothing cached.
        Check(invalid==2,"corruption not cached");
        // Returns 7 of the 8 bytes, so the length no longer matches CompressedBytes.
        Func<byte[]> truncated=delegate(){invalid++;return first.Take(7).ToArray();};
        Reject<IOException>(delegate(){bad.Read(index,CancellationToken.None,truncated);},"truncated bytes rejected");
        Reject<IOException>(delegate(){bad.Read(index,CancellationToken.None,truncated);},"truncated bytes rejected");
        Check(invalid==4,"truncation not cached");
        Reject<IOException>(delegate(){bad.Read(index,CancellationToken.None,delegate(){throw new IOException("transport failed");});},"transport failure propagates");
        Check(bad.Read(index,CancellationToken.None,delegate(){return first;}).SequenceEqual(first),"successful retry after failures");

        // The retry above cached first under this hash, and the index now claims 9 bytes, so a
        // hash hit must still check the signed size.
        DistributionIndex mismatched=BytesIndex(first); mismatched.CompressedBytes++;
        Reject<IOException>(delegate(){bad.Read(mismatched,CancellationToken.None,delegate(){return first;});},"hash hit cannot bypass signed size");
        // large is 9 bytes, one over the budget of 8.
        var bounded=new DistributionManifestCache(8); int largeFetch=0; byte[] large=Bytes(9,13); DistributionIndex largeIndex=BytesIndex(large);
        bounded.Read(index,CancellationToken.None,delegate(){return first;});
        // Each of the three reads fetches, so oversize data is passed through and never retained.
        for (int i=0;i<3;i++) bounded.Read(largeIndex,CancellationToken.None,delegate(){largeFetch++;return large;});
        Check(largeFetch==3,"above boundary bypasses retained cache");
        // The throwing source proves the 8-byte entry survived the oversize reads.
        Check(bounded.Read(index,CancellationToken.None,delegate(){throw new Exception("small entry evicted");}).SequenceEqual(first),"oversize reads retain prior bounded entry");
        // One byte above the 64 MiB budget must be refused at construction.
        Reject<ArgumentOutOfRangeException>(delegate(){new DistributionManifestCache(67108865);},"64MiB maximum retained budget");

        // index is already cached in bounded, so this shows that an already-cancelled token makes
        // even a hit throw.
        using (var cancelled=new CancellationTokenSource()) { cancelled.Cancel(); Reject<OperationCanceledException>(delegate(){bounded.Read(index,cancelled.Token,delegate(){return first;});},"cancelled cache hit refuses result"); }
    }

    /// <summary>
    /// A leader thread blocks inside its fetch while a second reader asks for the same index.
    /// </summary>
    private static void Concurrent() {
        var data=Bytes(32,41); var index=BytesIndex(data); var cache=new DistributionManifestCache(67108864);
        int calls=0; Exception leaderError=null, waiterError=null; byte[] leader=null,waiter=null; Thread lt=null,wt=null;
        using (var entered=new ManualResetEvent(false)) using (var release=new ManualResetEvent(false)) {
            // entered signals that the fetch is running; the 5000 ms waits stop a broken cache
            // from hanging the test.
            lt=new Thread(delegate(){ try{leader=cache.Read(index,CancellationToken.None,delegate(){Interlocked.Increment(ref calls);entered.Set();if(!release.WaitOne(5000))throw new Exception("release timeout");return data;});}catch(Exception e){leaderError=e;}});
            wt=new Thread(delegate(){ try{waiter=cache.Read(index,CancellationToken.None,delegate(){Interlocked.Increment(ref calls);return data;});}catch(Exception e){waiterError=e;}});
            // The waiter starts only after the leader is inside its fetch. Whether it joins that
            // fetch or arrives after it completes, calls must stay at 1.
            lt.Start(); Check(entered.WaitOne(5000),"leader entered fetch"); wt.Start(); release.Set();
            Check(lt.Join(5000)&&wt.Join(5000),"parallel readers finish");
            Check(leaderError==null&&waiterError==null&&calls==1&&leader.SequenceEqual(waiter),"parallel same hash single fetch");
        }
        // Waiter cancellation must not cancel a fetch owned by a different caller.
        cache=new DistributionManifestCache(67108864); calls=0; leaderError=waiterError=null;
        using (var entered=new ManualResetEvent(false)) using (var waiting=new ManualResetEvent(false)) using (var release=new ManualResetEvent(false)) using (var cancel=new CancellationTokenSource()) {
            lt=new Thread(delegate(){ try{leader=cache.Read(index,CancellationToken.None,delegate(){Interlocked.Increment(ref calls);entered.Set();if(!release.WaitOne(5000))throw new Exception("release timeout");return data;});}catch(Exception e){leaderError=e;}});
            // waiting is set just before Read, so the cancel may land before or during the wait;
            // either way an OperationCanceledException is expected.
            wt=new Thread(delegate(){ try{waiting.Set();waiter=cache.Read(index,cancel.Token,delegate(){Interlocked.Increment(ref calls);return data;});}catch(Exception e){waiterError=e;}});
            lt.Start(); Check(entered.WaitOne(5000),"uncancelled leader starts"); wt.Start(); Check(waiting.WaitOne(5000),"waiter starts"); cancel.Cancel();
            // lt.IsAlive shows the leader is still blocked on release after the waiter was
            // cancelled.
            Check(wt.Join(5000),"waiter cancellation is prompt"); Check(waiterError is OperationCanceledException&&lt.IsAlive&&calls==1,"cancelled waiter does not cancel leader");
            release.Set(); Check(lt.Join(5000)&&leaderError==null,"leader completes independently");
            // The throwing source proves the leader's result was served from the cache.
            Check(cache.Read(index,CancellationToken.None,delegate(){throw new Exception("leader not cached");}).SequenceEqual(data),"completed leader remains cached");
        }
        cache=new DistributionManifestCache(67108864);
        using (var cancel=new CancellationTokenSource()) {
            // The fetch cancels its own caller's token before returning, so its bytes must not be
            // cached.
            Reject<OperationCanceledException>(delegate(){cache.Read(index,cancel.Token,delegate(){cancel.Cancel();return data;});},"cancelled leader result not published");
            // retry of 1 shows the cancelled result left no entry and no stuck in-flight fetch.
            int retry=0; cache.Read(index,CancellationToken.None,delegate(){retry++;return data;}); Check(retry==1,"next caller retries after leader cancellation");
        }
    }

    /// <summary>
    /// One cache is shared across refreshes. The fake transport counts pointer and manifest
    /// requests separately, so each check can tell reuse from refetch.
    /// </summary>
    private static void Integration(string root) {
        Directory.CreateDirectory(root);
        using (var rsa=new RSACryptoServiceProvider(2048)) {
            // PersistKeyInCsp false keeps the generated key out of the key store; FetchCatalog
            // receives only the public key XML.
            rsa.PersistKeyInCsp=false; var key=rsa.ToXmlString(false);
            byte[] compressed; var index=Catalog(rsa,"2.4.18",8,null,out compressed); var envelope=Envelope(index,rsa);
            var cache=new DistributionManifestCache(67108864); int pointers=0,manifests=0; bool denied=false;
            // Pointer requests are recognised by path suffix and anything else counts as a
            // manifest request. The clone stops the caller from mutating the fixture's compressed
            // bytes.
            Func<Uri,int,CancellationToken,byte[]> get=delegate(Uri uri,int maximum,CancellationToken stop){stop.ThrowIfCancellationRequested();if(uri.AbsolutePath.EndsWith("/preview-v2.json")){pointers++;if(denied)throw new WebException("fixture fresh pointer denied",WebExceptionStatus.ProtocolError);return envelope;}manifests++;return (byte[])compressed.Clone();};
            var address=new Uri("https://fixture.invalid/velrelix/");
            Func<PeerCatalog> refresh=delegate(){return DistributionChannel.FetchCatalog(address,key,root,CancellationToken.None,get,cache);};
            for (int i=0;i<3;i++) Check(refresh().Release.Sequence==8,"fresh refresh release decoded");
            Check(pointers==3&&manifests==1,"three fresh pointers, one manifest fetch");
            // With denied set, the pointer fetch fails, and the refresh must fail instead of
            // falling back to cached data.
            denied=true; Reject<WebException>(delegate(){refresh();},"fresh authorization failure cannot return cache"); denied=false;
            Check(pointers==4&&manifests==1,"denied pointer does not reuse or refetch manifest");
            // Only the manifest path changes; the hash and bytes stay the same, so the cached
            // bytes should be reused.
            index.Manifest="releases/other/manifest.json.gz"; envelope=Envelope(index,rsa);
            Check(refresh().Release.Sequence==8&&manifests==1,"same signed bytes at new URI reuse");
            // A new catalog at sequence 9 changes the hash at the same path, forcing a second
            // transfer.
            index=Catalog(rsa,"2.4.19",9,null,out compressed); index.Manifest="releases/other/manifest.json.gz"; envelope=Envelope(index,rsa);
            Check(refresh().Release.Sequence==9&&manifests==2,"same URI with changed hash refetches");
            // The signature is replaced with a buffer that is not a signature of the payload,
            // while the bytes stay cached.
            string old=index.ManifestSignature; index.ManifestSignature=Convert.ToBase64String(new byte[256]); envelope=Envelope(index,rsa);
            Reject<IOException>(delegate(){refresh();},"signature always rechecked on byte-cache hit");
            Check(manifests==2,"invalid signature did not bypass decode or refetch");
            index.ManifestSignature=old; envelope=Envelope(index,rsa); Check(refresh().Release.Sequence==9,"signature restored without cached error");
            // Writes a completed journal at sequence 10 and points latest.json at it; 10 exceeds
            // the catalog's 9, so the refresh must be refused even on a cache hit.
            string rollback=".velrelix-update/rollback/20261026-000000-"+new string('a',32); string rollbackRoot=Path.Combine(root,rollback.Replace('/',Path.DirectorySeparatorChar)); Directory.CreateDirectory(rollbackRoot);
            File.WriteAllText(Path.Combine(rollbackRoot,"journal.json"),DistributionProtocol.Json.Serialize(new DistributionJournal{State="complete",Sequence=10}));
            File.WriteAllText(Path.Combine(root,".velrelix-update","latest.json"),DistributionProtocol.Json.Serialize(rollback));
            Reject<IOException>(delegate(){refresh();},"new installed sequence rechecked on cache hit");
            Check(manifests==2,"rollback check cannot skip or cause refetch");
            // secondRoot has no journal, so the same cached bytes must validate there.
            string secondRoot=Path.Combine(root,"other-root"); Directory.CreateDirectory(secondRoot);
            Check(DistributionChannel.FetchCatalog(address,key,secondRoot,CancellationToken.None,get,cache).Release.Sequence==9,"same bytes validated for different root");
            // The minimum launcher version is one the test expects the running launcher not to
            // meet.
            index=Catalog(rsa,"2.4.20",11,"999.0.0",out compressed); envelope=Envelope(index,rsa);
            int transfers=manifests; for (int i=0;i<3;i++) Reject<IOException>(delegate(){refresh();},"minimum launcher version always enforced");
            // Three rejections cost one transfer, so the bytes stay cached even though the version
            // check fails.
            Check(manifests==transfers+1,"minimum version failure does not repeatedly transfer unchanged bytes");
            // "{}" lacks a payload and signature, so pointer decoding must fail before the
            // manifest is requested.
            byte[] valid=envelope; envelope=Encoding.UTF8.GetBytes("{}"); transfers=manifests;
            Reject<IOException>(delegate(){refresh();},"malformed fresh pointer refused before cache"); Check(manifests==transfers,"bad pointer never reaches manifest cache");
            envelope=valid;
        }
    }

    /// <summary>
    /// fixture is the directory under which the integration stage writes its files.
    /// </summary>
    internal static void Run(string fixture, List<string> results) {
        checks=0;
        Unit(); Concurrent(); Integration(Path.Combine(fixture,"manifest-cache"));
        results.Add("PASS manifest cache: "+checks+" checks; fresh authenticated pointer, bounded immutable bytes, cancellation, signatures and per-root validation");
    }
}
