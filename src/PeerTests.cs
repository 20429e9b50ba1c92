/*
 * Self-test for the peer transfer path that writes a PASS or FAIL line to a report file under root
 * instead of throwing. It first checks that PeerChunks.Decode accepts a compressed 4 MiB random
 * payload only when both hash and size match. It then wires two PeerWire instances together in one
 * process by hand-passing offer and answer descriptions. Over that link it fetches a piece, a
 * missing piece and the piece again, and checks byte counters and how often the serving side's
 * lookup ran. Any failed check throws, which lands in the catch that sets a nonzero exit code.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
/// <summary>
/// Check turns a false condition into an exception carrying the given label. Wait polls the
/// predicate with SpinWait.SpinUntil for up to 15 seconds by default and fails through Check with
/// the label if it never turns true.
/// </summary>
internal static class PeerTests{static void Check(bool value,string text){if(!value)throw new Exception(text);} static void Wait(Func<bool> predicate,string text,int milliseconds=15000){Check(SpinWait.SpinUntil(predicate,milliseconds),text);}
internal static void Run(string root){string report=Path.Combine(root,"_CodexNotes/peer-tests.txt");Directory.CreateDirectory(Path.GetDirectoryName(report));try{
// The fixed seed makes the 4 MiB (4194304-byte) payload identical on every run. The chunk
// descriptor holds the payload's hash and its uncompressed length, which Decode checks against.
var payload=new byte[4194304];new Random(5342).NextBytes(payload);var hash=DistributionProtocol.Hash(payload);var compressed=PeerChunks.Compress(payload);var chunk=new DistributionChunk{Hash=hash,Size=payload.Length};
// Two negative cases must each raise InvalidDataException. One is an all-zero 64-character hash.
// The other is a declared size one byte short of what the data decompresses to.
Check(PeerChunks.Decode(compressed,chunk).SequenceEqual(payload),"compressed integrity");bool bad=false;try{PeerChunks.Decode(compressed,new DistributionChunk{Hash=new string('0',64),Size=payload.Length});}catch(InvalidDataException){bad=true;}Check(bad,"bad hash rejected");bad=false;try{PeerChunks.Decode(compressed,new DistributionChunk{Hash=hash,Size=payload.Length-1});}catch(InvalidDataException){bad=true;}Check(bad,"overlong decompression rejected");
long uploaded=0,downloaded=0;int originReads=0;
// The serving side counts every lookup call and returns the compressed bytes only for the known
// hash, null otherwise. Its cancellation callback throws if the token is cancelled, and its upload
// counter is added to with Interlocked.
using(var server=new PeerWire("client",null,id=>{Interlocked.Increment(ref originReads);return id==hash?compressed:null;},()=>true,(_,token)=>token.ThrowIfCancellationRequested(),n=>Interlocked.Add(ref uploaded,n),null))
using(var client=new PeerWire("server",null,id=>null,()=>false,(_,__)=>{},null,null)){
// Handshake order matters. The client makes an offer and must finish gathering before its
// description is handed over. The server then answers and must gather before its answer goes back.
// Only after both report Ready can a fetch succeed.
client.Offer();Wait(()=>client.Gathered,"offer ICE gathering");server.RemoteDescription(client.Description(),"offer");Wait(()=>server.Gathered,"answer ICE gathering");client.RemoteDescription(server.Description(),"answer");Wait(()=>client.Ready&&server.Ready,"encrypted direct connection");
// Both counters must equal the compressed length, not the 4 MiB payload size, so accounting is
// measured on the wire form.
var fetched=client.Fetch(hash,CancellationToken.None,n=>Interlocked.Add(ref downloaded,n),30);Check(fetched!=null&&PeerChunks.Decode(fetched,chunk).SequenceEqual(payload),"two-client 4 MiB verified transfer");Check(downloaded==compressed.Length&&uploaded==compressed.Length,"network byte accounting");
// Three lookups are expected: the first fetch, the unknown hash that returns null, and the repeat
// fetch. This also proves the link still works after an unavailable piece.
Check(client.Fetch(new string('0',64),CancellationToken.None,null,30)==null,"missing piece fallback");Check(client.Fetch(hash,CancellationToken.None,null,30)!=null,"reuse connection after unavailable piece");Check(originReads==3,"seeder served exactly requested pieces");
}
File.WriteAllText(report,"PASS: native ICE/DTLS/SCTP direct transfer between two clients; 4 MiB content verification; wrong hash and size rejected; unknown piece and next request; exact wire accounting.\n");
}catch(Exception error){File.WriteAllText(report,"FAIL: "+error);Environment.ExitCode=1;}}}
