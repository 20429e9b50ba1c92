/*
 * Runs a self-contained test of collection release identity. It builds an index whose content
 * identity maps several consecutive releases onto one content fingerprint, then checks how
 * CollectionRelease.Assess classifies installs and how the Validate methods refuse malformed data.
 * It also checks how CollectionRelease.Fingerprint reacts to manifest edits and how signed index
 * acceptance, caching and release decoding behave. Check and Reject append passing labels to the
 * shared checks list, which Run must reset first, and the first failed check throws out to Run's
 * catch. Either way the outcome is written as JSON to results.json, and a failure sets the exit
 * code to 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using static DistributionProtocol;
static class CollectionReleaseTests
{
 /// <summary>
 /// Content fingerprint carried by the Index fixture as data; nothing in this class recomputes it
 /// from a manifest.
 /// </summary>
 const string Fingerprint="46f4ef687a737eedd54e939d10bfcee9d63ba7c3c0632aa2b446c02b2f79c837";
 /// <summary>
 /// Shared by Check and Reject and null until Run assigns it, so those helpers only work inside
 /// Run; its Count also numbers labels produced in loops.
 /// </summary>
 static List<string> checks;
 /// <summary>
 /// Throws with the label as message, so the first failing condition ends the whole run; passing
 /// labels are kept in order.
 /// </summary>
 static void Check(bool condition,string label){if(!condition)throw new Exception(label);checks.Add(label);}
 /// <summary>
 /// Passes only when the action throws IOException; any other exception type escapes and fails the
 /// run, and a normal return fails as "Accepted: " plus the label.
 /// </summary>
 static void Reject(Action action,string label){try{action();}catch(IOException){checks.Add(label);return;}throw new Exception("Accepted: "+label);}
 static byte[] Bytes(string text){return System.Text.Encoding.UTF8.GetBytes(text);}
 /// <summary>
 /// Deep copy by JSON round trip, so later mutations on the copy leave the shared fixture
 /// untouched; only members that Json serializes survive the copy.
 /// </summary>
 static T Clone<T>(T value){return Json.Deserialize<T>(Json.Serialize(value));}
 /// <summary>
 /// State defaults to complete; the other states are passed explicitly to test installs that must
 /// not count as current.
 /// </summary>
 static InstalledRelease Installed(string version,long sequence,string state="complete"){return new InstalledRelease{Version=version,Sequence=sequence,State=state};}
 static DistributionIndex Index()
 {
  // The transport index is for 2.4.9, while its content identity names 2.4.6 as the content
  // version and lists 2.4.6 to 2.4.9 with consecutive sequences ending at the index sequence.
  DistributionIndex i=new DistributionIndex{Format=1,Product="WELBELIO",Channel="preview",Version="2.4.9",Sequence=2026102205,Manifest="releases/2.4.9/manifest.json.gz",ManifestHash=new string('a',64),ManifestSignature="unused",CompressedBytes=1,PlainBytes=1};
  // The last listed release repeats the index ManifestHash; the badIdentity case that breaks this
  // pairing expects Validate to refuse it.
  i.CollectionContent=new CollectionContentIdentity{Format=1,Product="WELBELIO",Version="2.4.6",Sequence=2026102202,Fingerprint=Fingerprint,Releases=new CollectionContentRelease[]{
   new CollectionContentRelease{Version="2.4.6",Sequence=2026102202,ManifestHash="e62f049dcdc3ca67d03c1e768dd0e8f33c4fd447128bad55a9aef090a9a746bf"},
   new CollectionContentRelease{Version="2.4.7",Sequence=2026102203,ManifestHash="dc9976c861f9f2f39ea28ba97bf49281828c95eefe434d0d931d401dbda94a04"},
   new CollectionContentRelease{Version="2.4.8",Sequence=2026102204,ManifestHash="976c05c9225f27895e86b56a09602041080f3708850f57277dc443fb58630dea"},
   new CollectionContentRelease{Version="2.4.9",Sequence=2026102205,ManifestHash=new string('a',64)}}};
  return i;
 }
 /// <summary>
 /// Signs the exact UTF-8 JSON bytes of the index with RSA over SHA-256 and wraps payload and
 /// signature as base64 in an envelope, so the index must be fully mutated before this call.
 /// </summary>
 static byte[] Signed(DistributionIndex index,RSACryptoServiceProvider key)
 {
  byte[] payload=Bytes(Json.Serialize(index));
  return Bytes(Json.Serialize(new DistributionEnvelope{Payload=Convert.ToBase64String(payload),Signature=Convert.ToBase64String(key.SignData(payload,CryptoConfig.MapNameToOID("SHA256")))}));
 }
 /// <summary>
 /// Only version, sequence and scopes vary between notes; the other fields are fixed filler.
 /// </summary>
 static ReleaseNote Note(string version,long sequence,string[] scopes){return new ReleaseNote{Version=version,Sequence=sequence,Date="2026-10-22",Title="Тестовая запись",Changes=new[]{"Описание проверяемой записи."},Scopes=scopes};}
 static void Write(string root,string relative,string value)
 {
  // Resolves the relative path through SafePath with the create flag set, creates the parent
  // folder, then writes UTF-8 without a byte order mark.
  string path=DistributionProtocol.SafePath(root,relative,true);Directory.CreateDirectory(Path.GetDirectoryName(path));File.WriteAllText(path,value,new System.Text.UTF8Encoding(false));
 }
 /// <summary>
 /// Simulates a completed legacy install: latest.json holds the JSON string of a rollback folder
 /// path, and that folder's journal.json records version, complete state, sequence and no files.
 /// Returns the journal's relative path so callers can re-read its bytes.
 /// </summary>
 static string Journal(string root,string version,long sequence)
 {
  string stamp=".velrelix-update/rollback/20261022-120000-"+new string('a',32);
  Write(root,".velrelix-update/latest.json",Json.Serialize(stamp));
  Write(root,stamp+"/journal.json","{\"Version\":\""+version+"\",\"State\":\"complete\",\"Sequence\":"+sequence+",\"Files\":[]}");
  return stamp+"/journal.json";
 }
 /// <summary>
 /// Files 1 to 3 are the rows the fingerprint test expects to be excluded; file 0, the retired
 /// entry and IncludesGame are the content that must affect the digest.
 /// </summary>
 static DistributionRelease Manifest()
 {
  return new DistributionRelease{Format=1,IncludesGame=true,Product="WELBELIO",Channel="preview",Version="2.4.9",Sequence=2026102205,Files=new[]{
   new DistributionFile{Path="MO2/mods/Fixture/textures/ground.dds",Hash=new string('a',64),Size=0,Policy="replace",Chunks=new string[0]},
   new DistributionFile{Path="WELBELIO.exe",Hash=new string('b',64),Size=0,Policy="replace",Chunks=new string[0]},
   new DistributionFile{Path="IxleZo/Releases/current-release.json",Hash=new string('c',64),Size=0,Policy="replace",Chunks=new string[0]},
   new DistributionFile{Path="IxleZo/Releases/2.3-critical.json",Hash=new string('d',64),Size=0,Policy="replace",Chunks=new string[0]}},
   Chunks=new DistributionChunk[0],Retired=new[]{new DistributionRetired{Path="old-file.dll",Hashes=new[]{new string('e',64)}}}};
 }
 static byte[] Compressed(DistributionRelease release,DistributionIndex index,RSACryptoServiceProvider key)
 {
  // Signs the uncompressed manifest bytes and records that signature and plain size in the index,
  // so the index is changed in place and must be signed with Signed only afterwards.
  byte[] plain=Bytes(Json.Serialize(release));index.ManifestSignature=Convert.ToBase64String(key.SignData(plain,CryptoConfig.MapNameToOID("SHA256")));index.PlainBytes=plain.Length;
  // The leaveOpen flag keeps the MemoryStream usable after the GZipStream is disposed, and
  // disposing first flushes the gzip trailer so ToArray returns the complete stream.
  byte[] compressed;using(MemoryStream memory=new MemoryStream()){using(GZipStream gz=new GZipStream(memory,CompressionMode.Compress,true))gz.Write(plain,0,plain.Length);compressed=memory.ToArray();}
  // Copies the compressed hash into the last content release as well, keeping the pairing that
  // Validate requires.
  index.CompressedBytes=compressed.Length;index.ManifestHash=DistributionProtocol.Hash(compressed);index.CollectionContent.Releases.Last().ManifestHash=index.ManifestHash;
  return compressed;
 }
 public static void Run(string root)
 {
  // A fresh GUID-named fixture folder keeps runs from sharing files; this method never deletes it.
  checks=new List<string>();string evidence=Path.Combine(root,"_CodexNotes","collection-release-test");string work=Path.Combine(evidence,"fixture-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(work);
  try
  {
   DistributionIndex index=Index();
   CollectionRelease.Validate(index);
   // Every listed release installed complete with its exact version and sequence must read as
   // current, with both versions shown as the shared content version 2.4.6.
   foreach(var content in index.CollectionContent.Releases)
   {
    var verified=CollectionRelease.Assess(Installed(content.Version,content.Sequence),index);
    Check(verified.Current&&!verified.NeedsUpdate&&verified.InstalledVersion=="2.4.6"&&verified.AvailableVersion=="2.4.6",
       "Exact complete "+content.Version+" maps to unchanged VASYAN content");
   }
   Check(CollectionRelease.Assess(Installed("2.4.5",2026102201),index).NeedsUpdate,"2.4.5 still receives real horse content fix");
   // Version 2.4.7 is listed, but with sequence 2026102203; a match needs both, so 2026102201
   // still needs an update.
   Check(CollectionRelease.Assess(Installed("2.4.7",2026102201),index).NeedsUpdate,"Version without exact sequence never hides update");
   // Non-complete states are neither current nor comparable, yet the labels still report the
   // installed version and the server's content version.
   string[] states={"local","unknown","incomplete","rollback"};foreach(string state in states){var local=CollectionRelease.Assess(Installed("2.4.7",2026102203,state),index);Check(!local.Current&&!local.Comparable&&local.InstalledVersion=="2.4.7"
    &&local.AvailableVersion=="2.4.6","State "+state+" not advertised as current content; server content label stays correct");}
   Check(!CollectionRelease.Assess(Installed("2.4.7",2026102203),null).Current,"Missing online/cache pointer never claims current");
   // Sequence 2026102300 is above the index's 2026102205, so the install is neither current nor
   // offered an update, and Status contains the word "новее" ("newer").
   var extension=CollectionRelease.Assess(Installed("2.5.0",2026102300),index);Check(!extension.Current&&!extension.NeedsUpdate&&extension.Status.Contains("новее"),"Newer unknown installation is not downgraded");
   Check(!CollectionRelease.Assess(Installed("different",index.Sequence),index).Current,"Unknown same-sequence version stays unconfirmed");

   // Without a content identity, an index pointing at 2.4.8 with the hash that the identity list
   // gives 2.4.8 lets 2.4.7 read as current; the next check shows any other hash withdraws that.
   DistributionIndex legacy=Clone(index);legacy.CollectionContent=null;legacy.Version="2.4.8";legacy.Sequence=2026102204;
   legacy.ManifestHash="976c05c9225f27895e86b56a09602041080f3708850f57277dc443fb58630dea";
   Check(CollectionRelease.Assess(Installed("2.4.7",2026102203),legacy).Current,"Authenticated exact legacy 2.4.8 cache recognizes 2.4.7 equivalence");
   legacy.ManifestHash=new string('f',64);Check(CollectionRelease.Assess(Installed("2.4.7",2026102203),legacy).NeedsUpdate,"Legacy hash mismatch does not grant content equivalence");

   // The future index lists only itself under a new fingerprint, so 2.4.9's content differs and an
   // update is offered.
   DistributionIndex future=Clone(index);future.Version="2.4.10";future.Sequence=2026102206;future.CollectionContent.Version=future.Version;future.CollectionContent.Sequence=future.Sequence;
   future.CollectionContent.Fingerprint=new string('f',64);future.CollectionContent.Releases=new[]{new CollectionContentRelease{Version=future.Version,Sequence=future.Sequence,ManifestHash=future.ManifestHash}};
   CollectionRelease.Validate(future);Check(CollectionRelease.Assess(Installed("2.4.9",2026102205),future).NeedsUpdate,"Future signed gameplay revision still offered to 2.4.9");
   DistributionIndex unknown=Clone(index);unknown.CollectionContent=null;Check(CollectionRelease.Assess(Installed("2.4.7",2026102203),unknown).NeedsUpdate,"Unknown future index without identity uses conservative transport comparison");

   // Six corruptions that Validate must refuse: malformed fingerprint, other product, last hash
   // not matching the index, first release dropped, a duplicate release appended, and an identity
   // sequence above the index sequence.
   Action<DistributionIndex>[] badIdentity={x=>x.CollectionContent.Fingerprint="bad",x=>x.CollectionContent.Product="RFAD",
    x=>x.CollectionContent.Releases.Last().ManifestHash=new string('b',64),x=>x.CollectionContent.Releases=x.CollectionContent.Releases.Skip(1).ToArray(),
    x=>x.CollectionContent.Releases=x.CollectionContent.Releases.Concat(new[]{x.CollectionContent.Releases[0]}).ToArray(),x=>x.CollectionContent.Sequence=x.Sequence+1};
   foreach(Action<DistributionIndex> change in badIdentity)
   {
    DistributionIndex broken=Clone(index);change(broken);Reject(()=>CollectionRelease.Validate(broken),"Malformed signed content identity refused "+checks.Count);
   }

   // Bytes are captured before assessment so the next checks can prove that reading the install
   // rewrites neither journal nor latest.json.
   string journal=Journal(work,"2.4.7",2026102203);byte[] oldJournal=File.ReadAllBytes(DistributionProtocol.SafePath(work,journal,true));
   byte[] oldLatest=File.ReadAllBytes(DistributionProtocol.SafePath(work,".velrelix-update/latest.json",true));
   Check(CollectionRelease.Assess(ReleaseNews.Installed(work),index).Current,"Real completed legacy journal reads as equivalent without mutation");
   Check(oldJournal.SequenceEqual(File.ReadAllBytes(DistributionProtocol.SafePath(work,journal,true)))&&oldLatest.SequenceEqual(File.ReadAllBytes(DistributionProtocol.SafePath(work,".velrelix-update/latest.json",true))),"Assessment preserves exact old journal and latest receipt bytes");
   // A pending or setup-pending marker with any content blocks current status; each marker is
   // deleted so the second case is tested alone.
   foreach(string pending in new[]{".velrelix-update/pending.json",".velrelix-update/setup-pending.json"})
   {
    Write(work,pending,"pending");Check(!CollectionRelease.Assess(ReleaseNews.Installed(work),index).Current,"Pending transaction blocks current status "+pending);
    File.Delete(DistributionProtocol.SafePath(work,pending,true));
   }

   DistributionRelease manifest=Manifest();string fingerprint=CollectionRelease.Fingerprint(manifest);
   // Changing the hashes of files 1 to 3 leaves the fingerprint equal, so exactly those paths are
   // outside the digest.
   DistributionRelease loadUpdate=Clone(manifest);loadUpdate.Files[1].Hash=new string('f',64);loadUpdate.Files[2].Hash=new string('f',64);loadUpdate.Files[3].Hash=new string('f',64);
   Check(CollectionRelease.Fingerprint(loadUpdate)==fingerprint,"Only exact three service rows excluded from content digest");
   DistributionRelease reordered=Clone(manifest);reordered.Files=reordered.Files.Reverse().ToArray();Check(CollectionRelease.Fingerprint(reordered)==fingerprint,"Fingerprint independent of file ordering");
   // Ten edits to file 0, the file list, the retired entries or IncludesGame, each of which must
   // change the fingerprint.
   Action<DistributionRelease>[] contentChanges={x=>x.Files[0].Hash=new string('f',64),x=>x.Files[0].Size=1,x=>x.Files[0].Policy="seed",x=>x.Files[0].ReplaceHashes=new[]{new string('f',64)},
    x=>x.Files[0].Path="MO2/mods/Fixture/textures/other.dds",x=>x.Files=x.Files.Skip(1).ToArray(),x=>x.Retired[0].Hashes=new[]{new string('f',64)},
    x=>x.Retired[0].ArchiveUnknown=true,x=>x.Retired=new DistributionRetired[0],x=>x.IncludesGame=false};
   for(int i=0;i<contentChanges.Length;i++){DistributionRelease changed=Clone(manifest);contentChanges[i](changed);Check(CollectionRelease.Fingerprint(changed)!=fingerprint,"Gameplay/policy change alters fingerprint "+checks.Count);}

   // Only the notes scoped "velrelix" (2.4.6 and 2.4.4) are expected in the feed, in History
   // order; the next line shows a note with that scope among others is included too.
   DistributionIndex news=Clone(index);news.History=new[]{Note("2.4.9",2026102205,new[]{"launcher"}),Note("2.4.8",2026102204,new[]{"rfad"}),
    Note("2.4.7",2026102203,new[]{"rfad"}),Note("2.4.6",2026102202,new[]{"velrelix"}),Note("2.4.4",2026102105,new[]{"velrelix"})};
   ReleaseNews.Validate(news);Check(ReleaseNews.Latest(news).Select(n=>n.Version).SequenceEqual(new[]{"2.4.6","2.4.4"}),"VASYAN feed excludes explicit launcher and RFAD scopes");
   news.History[1].Scopes=new[]{"rfad","velrelix"};Check(ReleaseNews.Latest(news).First().Version=="2.4.8","Explicit multi-product scope is supported without title guessing");
   // Duplicate and unknown scopes must make ReleaseNews.Validate throw IOException.
   news.History[1].Scopes=new[]{"velrelix","velrelix"};Reject(()=>ReleaseNews.Validate(news),"Duplicate news scope refused");
   news.History[1].Scopes=new[]{"unknown"};Reject(()=>ReleaseNews.Validate(news),"Unknown news scope refused");

   // Throwaway 2048-bit key that is not persisted; its public XML is what Accept and the decode
   // calls verify against.
   using(var key=new RSACryptoServiceProvider(2048)){key.PersistKeyInCsp=false;string publicKey=key.ToXmlString(false);
    // Accepting with no previous snapshot makes this index the baseline for the same-sequence
    // checks below.
    byte[] signedIndex=Signed(index,key);var snapshot=ReleaseNews.Accept(signedIndex,publicKey,null,DateTime.UtcNow);
    Check(ReleaseNews.Accept(Signed(Clone(index),key),publicKey,snapshot,DateTime.UtcNow).Index.Version=="2.4.9","Identical signed repeated index accepted");
    // Each altered index keeps the baseline sequence and is validly signed, yet a changed
    // manifest, fingerprint or history must still be refused against the snapshot.
    DistributionIndex altered=Clone(index);altered.ManifestHash=new string('b',64);altered.CollectionContent.Releases.Last().ManifestHash=altered.ManifestHash;
    Reject(()=>ReleaseNews.Accept(Signed(altered,key),publicKey,snapshot,DateTime.UtcNow),"Same-sequence changed manifest rejected");
    altered=Clone(index);altered.CollectionContent.Fingerprint=new string('b',64);
    Reject(()=>ReleaseNews.Accept(Signed(altered,key),publicKey,snapshot,DateTime.UtcNow),"Same-sequence content change rejected");
    altered=Clone(index);altered.History=new[]{Note("2.4.9",2026102205,new[]{"velrelix"})};
    Reject(()=>ReleaseNews.Accept(Signed(altered,key),publicKey,snapshot,DateTime.UtcNow),"Same-sequence scope/history rewrite rejected");
    // Higher sequence, but the old releases stay listed under a new fingerprint, which would
    // reassign content identity to releases already accepted; this must be refused.
    altered=Clone(index);altered.Version="2.4.10";altered.Sequence++;altered.CollectionContent.Fingerprint=new string('b',64);
    altered.CollectionContent.Releases=altered.CollectionContent.Releases.Concat(new[]{new CollectionContentRelease{Version=altered.Version,Sequence=altered.Sequence,ManifestHash=altered.ManifestHash}}).ToArray();
    Reject(()=>ReleaseNews.Accept(Signed(altered,key),publicKey,snapshot,DateTime.UtcNow),"New transport cannot silently redefine existing content identity");
    Check(ReleaseNews.Accept(Signed(future,key),publicKey,snapshot,DateTime.UtcNow).Index.Version==future.Version,"New real content revision accepted");
    // Round trip through the on-disk cache with the same base address; the loaded index must still
    // support content comparison offline.
    ReleaseNews.SaveCache(work,Signed(index,key),DateTime.UtcNow,"https://fixture.invalid/");
    var offline=ReleaseNews.LoadCache(work,publicKey,"https://fixture.invalid/");
    Check(offline!=null&&CollectionRelease.Assess(Installed("2.4.7",2026102203),offline.Index).Current,"Offline exact signed cache retains content comparison");

    // Identity narrowed to 2.4.9 alone and given the fingerprint computed from the manifest, so
    // DecodeRelease can compare it with the decompressed catalogue.
    DistributionIndex decodeIndex=Index();decodeIndex.CollectionContent.Version=decodeIndex.Version;decodeIndex.CollectionContent.Sequence=decodeIndex.Sequence;
    decodeIndex.CollectionContent.Releases=new[]{decodeIndex.CollectionContent.Releases.Last()};decodeIndex.CollectionContent.Fingerprint=fingerprint;
    // Compressed must run before Signed because it writes the hash, sizes and manifest signature
    // into decodeIndex.
    byte[] decodeCompressed=Compressed(manifest,decodeIndex,key);string decodeRoot=Path.Combine(work,"decode");Directory.CreateDirectory(decodeRoot);
    DistributionIndex verified=DistributionChannel.DecodeIndex(Signed(decodeIndex,key),publicKey);
    Check(DistributionChannel.DecodeRelease(verified,decodeCompressed,publicKey,decodeRoot,System.Threading.CancellationToken.None).Version=="2.4.9",
       "Actual signed catalogue verified against advertised content fingerprint");
    // The manifest is re-signed and re-hashed correctly but keeps the old advertised fingerprint,
    // so only the fingerprint comparison can refuse it.
    DistributionRelease falseClaim=Clone(manifest);falseClaim.Files[0].Hash=new string('f',64);decodeCompressed=Compressed(falseClaim,decodeIndex,key);
    verified=DistributionChannel.DecodeIndex(Signed(decodeIndex,key),publicKey);
    Reject(()=>DistributionChannel.DecodeRelease(verified,decodeCompressed,publicKey,decodeRoot,System.Threading.CancellationToken.None),
       "Signed catalogue with false unchanged-content claim refused before installation");
   }
   // ClientFile and RemoteMutation are written as fixed false flags beside the check count and
   // labels.
   File.WriteAllText(Path.Combine(evidence,"results.json"),Json.Serialize(new{Status="PASS",Checks=checks.Count,Names=checks.ToArray(),ClientFile=false,RemoteMutation=false}));
  }
  catch(Exception error)
  {
   // Names holds the checks passed before the failure, and Error the full exception text.
   File.WriteAllText(Path.Combine(evidence,"results.json"),Json.Serialize(new{Status="FAIL",Checks=checks.Count,Names=checks.ToArray(),Error=error.ToString()}));
   Environment.ExitCode=1;
  }
 }
}
