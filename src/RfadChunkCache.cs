/*
 * Exercises the release catalog's signing, validation and path rules against in-memory fixtures,
 * and provides a file store for cached chunks that retries when Windows reports the file as
 * locked. Run builds a sample release and signs it with a throwaway RSA key, then feeds valid and
 * altered variants through RfadCatalog.DecodeIndex, DecodeRelease and Validate. It writes a single
 * PASS or FAIL line to a report file and sets a nonzero exit code on failure. Audit applies the
 * same decoding and validation to a manifest on disk. The cache writes to a uniquely named
 * temporary file, then renames it over the target, so readers see either the old file or the
 * complete new one.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Threading;
using System.Web.Script.Serialization;

static class RfadCatalogTests {
 /// <summary>
 /// Number of checks passed in the current Run; reset at its start and written into the PASS line.
 /// </summary>
 static int count;
 static void Check(bool value,string label){if(!value)throw new Exception(label);count++;}
 /// <summary>
 /// Passes only when the action throws one of the five listed exception types; any other exception
 /// is rethrown and ends Run as FAIL, and no exception at all fails the check.
 /// </summary>
 static void Reject(Action action,string label){bool failed=false;try{action();}
  catch(Exception e){if(e is IOException||e is ArgumentException||e is InvalidOperationException||e is FormatException||e is CryptographicException)failed=true;else throw;}
  Check(failed,label);}
 static byte[] Bytes(object value){return Encoding.UTF8.GetBytes(RfadCatalog.Json.Serialize(value));}
 /// <summary>
 /// Produces an RSA PKCS#1 v1.5 signature over the SHA-256 of the given bytes, Base64-encoded as
 /// the envelope and index fields expect.
 /// </summary>
 static string Sign(RSACryptoServiceProvider rsa,byte[] data){return Convert.ToBase64String(rsa.SignData(data,CryptoConfig.MapNameToOID("SHA256")));}
 /// <summary>
 /// The GZipStream is left open on the MemoryStream and disposed before ToArray, so the gzip footer
 /// is written before the bytes are copied.
 /// </summary>
 static byte[] Compress(byte[] plain){using(MemoryStream s=new MemoryStream()){using(GZipStream g=new GZipStream(s,CompressionMode.Compress,true))g.Write(plain,0,plain.Length);return s.ToArray();}}
 /// <summary>
 /// Deep copy by JSON round trip, so each test can mutate its copy without disturbing the shared
 /// fixture.
 /// </summary>
 static RfadIndex Copy(RfadIndex index){return RfadCatalog.Json.Deserialize<RfadIndex>(RfadCatalog.Json.Serialize(index));}
 /// <summary>
 /// Signs the serialized index, wraps it in an envelope and decodes it through DecodeIndex, so
 /// every index built here must pass the same checks a client applies to a downloaded pointer.
 /// </summary>
 static RfadIndex SignedIndex(RSACryptoServiceProvider rsa,RfadIndex index){byte[] raw=Bytes(index);return RfadCatalog.DecodeIndex(Bytes(new DistributionEnvelope{Payload=Convert.ToBase64String(raw),Signature=Sign(rsa,raw)}),rsa.ToXmlString(false));}
 /// <summary>
 /// Baseline release: one 3-byte seed file whose single chunk and whole-file hash are both the hash
 /// of the same three bytes, stored in a pack at offset 0.
 /// </summary>
 static RfadRelease Release(){return new RfadRelease{Format=1,Product="RFAD",BuildId="rfad-se-by-sample-author-n-2",Version="1.0.2",Sequence=1,
  Files=new[]{new RfadFile{Path="MO2/profiles/RFAD/modlist.txt",Policy="seed",Size=3,Hash=RfadCodec.Hash(Encoding.UTF8.GetBytes("abc")),Chunks=new[]{RfadCodec.Hash(Encoding.UTF8.GetBytes("abc"))}}},
  Chunks=new[]{new RfadChunk{Hash=RfadCodec.Hash(Encoding.UTF8.GetBytes("abc")),Size=3,StoredSize=12,Offset=0,Pack="packs/aa/aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa.pack"}}};}
 static RfadRelease CopyRelease(RfadRelease release){return RfadCatalog.Json.Deserialize<RfadRelease>(RfadCatalog.Json.Serialize(release));}
 /// <summary>
 /// The manifest hash is taken over the compressed bytes, while the manifest signature covers the
 /// plain bytes. The path embeds both version and hash, for example
 /// releases/1.0.6/&lt;hash&gt;/manifest.json.gz.
 /// </summary>
 static RfadIndex IndexFor(RSACryptoServiceProvider rsa,RfadRelease release,byte[] plain,byte[] gz){
  string hash=DistributionProtocol.Hash(gz);
  return new RfadIndex{Format=release.Format,Product="RFAD",BuildId="rfad-se-by-sample-author-n-2",Channel="stable",Version=release.Version,Sequence=release.Sequence,Manifest="releases/"+release.Version+"/"+hash+"/manifest.json.gz",ManifestHash=hash,ManifestSignature=Sign(rsa,plain),CompressedBytes=gz.Length,PlainBytes=plain.Length,MinimumLauncherVersion=release.MinimumLauncherVersion,RequiredFeatures=release.RequiredFeatures==null?null:release.RequiredFeatures.ToArray()};}
 static void ProtocolTests(string root,RSACryptoServiceProvider rsa){
  string xml=rsa.ToXmlString(false);
  // Format 2 fixture at sequence 6; it carries the launcher's own version as minimum and the full
  // layer feature set, so it must be accepted.
  RfadRelease format2=Release();format2.Format=2;format2.Sequence=6;format2.Version="1.0.6";
  format2.MinimumLauncherVersion=RfadCatalog.LauncherFileVersion;format2.RequiredFeatures=RfadCatalog.LayerFeatures.ToArray();
  byte[] format2Plain=Bytes(format2),format2Compressed=Compress(format2Plain);
  RfadIndex format2Index=IndexFor(rsa,format2,format2Plain,format2Compressed);
  RfadIndex format2Envelope=SignedIndex(rsa,format2Index);
  Check(format2Envelope.Format==2&&format2Envelope.MinimumLauncherVersion==RfadCatalog.LauncherFileVersion,"format2 current actual fileversion accepted");
  Check(RfadCatalog.DecodeRelease(format2Envelope,format2Compressed,xml,root,CancellationToken.None).Format==2,"signed format2 payload accepted");
  // A signed index may name an older minimum launcher version than the manifest; it is accepted
  // here and rejected later, in DecodeRelease, where the two must agree.
  RfadIndex olderFormat2=Copy(format2Index);olderFormat2.MinimumLauncherVersion="1.0.0.0";SignedIndex(rsa,olderFormat2);count++;
  RfadIndex legacyBase=Copy(format2Index);legacyBase.Format=1;legacyBase.MinimumLauncherVersion=null;legacyBase.RequiredFeatures=null;
  // At sequence 6 a format 1 index is refused, while the same index at sequence 5 just below is
  // accepted.
  Reject(()=>SignedIndex(rsa,legacyBase),"sequence6 cannot publish format1 metadata");
  RfadIndex seq5=Copy(legacyBase);seq5.Sequence=5;SignedIndex(rsa,seq5);count++;
  RfadIndex seq5Minimum=Copy(seq5);seq5Minimum.MinimumLauncherVersion=RfadCatalog.LauncherFileVersion;
  Reject(()=>SignedIndex(rsa,seq5Minimum),"format1 minimum is not a client gate");
  // Covers a missing value, a three-part version, a leading zero, trailing whitespace, a suffix,
  // all zeros, a part above 65535, and a version newer than this launcher. Each must fail in both
  // the index and the release.
  foreach(string bad in new string[]{null,"","2.4.8","02.4.7.0","2.4.7.0\n","2.4.7.0-beta","0.0.0.0","1.0.0.65536","65535.0.0.0"}){
   RfadIndex malformed=Copy(format2Index);malformed.MinimumLauncherVersion=bad;
   Reject(()=>SignedIndex(rsa,malformed),"format2 missing malformed or too-new index minimum "+bad);
   RfadRelease badRelease=CopyRelease(format2);badRelease.MinimumLauncherVersion=bad;
   Reject(()=>RfadCatalog.Validate(badRelease,root),"format2 release minimum "+bad);
  }
  // Feature lists rejected: absent, empty, incomplete, containing an unknown name, containing a
  // duplicate, and the full set plus an unknown name.
  foreach(string[] bad in new string[][]{
   null,new string[]{},new[]{"rfad-appearance-v1"},new[]{"rfad-appearance-v1","rfad-asset-cleanup-v1","future-capability"},
   new[]{"rfad-appearance-v1","rfad-appearance-v1","rfad-asset-cleanup-v1"},
   RfadCatalog.LayerFeatures.Concat(new[]{"future-capability"}).ToArray()}){
   RfadIndex malformed=Copy(format2Index);malformed.RequiredFeatures=bad;
   Reject(()=>SignedIndex(rsa,malformed),"format2 required features index gate");
   RfadRelease badRelease=CopyRelease(format2);badRelease.RequiredFeatures=bad;
   Reject(()=>RfadCatalog.Validate(badRelease,root),"format2 required features release gate");}
  RfadIndex future=Copy(format2Index);future.Format=3;
  Reject(()=>SignedIndex(rsa,future),"unknown signed format rejected");
  // The list is reversed but keeps the same members, so capability matching must treat it as a
  // set.
  RfadIndex feature=Copy(format2Index);feature.RequiredFeatures=feature.RequiredFeatures.Reverse().ToArray();
  Check(RfadCatalog.DecodeRelease(SignedIndex(rsa,feature),format2Compressed,xml,root,CancellationToken.None).Format==2,"feature order does not change capability agreement");
  Reject(()=>RfadCatalog.DecodeRelease(SignedIndex(rsa,olderFormat2),format2Compressed,xml,root,CancellationToken.None),"signed minimum must agree across pointer and manifest");
  RfadRelease seq5Release=CopyRelease(format2);seq5Release.Format=1;seq5Release.MinimumLauncherVersion=null;seq5Release.RequiredFeatures=null;
  byte[] seq5Plain=Bytes(seq5Release),seq5Compressed=Compress(seq5Plain);
  // The pointer describes format 2 but hashes and signs a format 1 manifest, so the mismatch can
  // only be caught after decompression.
  RfadIndex crossFormat=IndexFor(rsa,format2,seq5Plain,seq5Compressed);
  Reject(()=>RfadCatalog.DecodeRelease(SignedIndex(rsa,crossFormat),seq5Compressed,xml,root,CancellationToken.None),"format2 pointer cannot wrap a format1 manifest");
  // Keeps the original signature and swaps only the payload, proving that both the minimum version
  // and the feature list are covered by the signature.
  byte[] rawIndex=Bytes(format2Index);DistributionEnvelope signature=new DistributionEnvelope{Payload=Convert.ToBase64String(rawIndex),Signature=Sign(rsa,rawIndex)};
  RfadIndex changedMinimum=Copy(format2Index);changedMinimum.MinimumLauncherVersion="1.0.0.0";
  signature.Payload=Convert.ToBase64String(Bytes(changedMinimum));
  Reject(()=>RfadCatalog.DecodeIndex(Bytes(signature),xml),"minimum-version field is signed");
  RfadIndex changedFeatures=Copy(format2Index);changedFeatures.RequiredFeatures=changedFeatures.RequiredFeatures.Reverse().ToArray();
  signature.Payload=Convert.ToBase64String(Bytes(changedFeatures));
  Reject(()=>RfadCatalog.DecodeIndex(Bytes(signature),xml),"required-features field is signed");
  {string restoreRoot=Path.Combine(root,"format2-gate");Directory.CreateDirectory(restoreRoot);
   File.WriteAllBytes(Path.Combine(restoreRoot,"index-envelope.json"),Bytes(new DistributionEnvelope{Payload=Convert.ToBase64String(rawIndex),Signature=Sign(rsa,rawIndex)}));
   File.WriteAllBytes(Path.Combine(restoreRoot,"index.json"),rawIndex);File.WriteAllBytes(Path.Combine(restoreRoot,"manifest.json.gz"),format2Compressed);
   File.WriteAllText(Path.Combine(restoreRoot,"test-public-key.xml"),xml,Encoding.UTF8);}
 }
 /// <summary>
 /// Every failure, including an unexpected exception type, is caught here. It is written as FAIL
 /// followed by the exception text, and the process exit code is set to 1.
 /// </summary>
 internal static void Run(string root){Directory.CreateDirectory(root);string o=Path.Combine(root,"rfad-catalog-tests.txt");try{
  count=0;RfadRelease r=Release();RfadCatalog.Validate(r,root);count++;
  // 2048-bit key that exists only for this run; PersistKeyInCsp=false keeps it out of the machine
  // key container.
  using(RSACryptoServiceProvider rsa=new RSACryptoServiceProvider(2048)){rsa.PersistKeyInCsp=false;string xml=rsa.ToXmlString(false);
   byte[] raw=Bytes(r),gz;using(MemoryStream m=new MemoryStream()){using(GZipStream g=new GZipStream(m,CompressionMode.Compress,true))g.Write(raw,0,raw.Length);gz=m.ToArray();}
   RfadIndex index=new RfadIndex{Format=1,Product="RFAD",BuildId="rfad-se-by-sample-author-n-2",Channel="stable",Version=r.Version,Sequence=1,Manifest="releases/1.0.2/manifest.json.gz",ManifestHash=DistributionProtocol.Hash(gz),ManifestSignature=Sign(rsa,raw),CompressedBytes=gz.Length,PlainBytes=raw.Length};
   byte[] iraw=Bytes(index);DistributionEnvelope e=new DistributionEnvelope{Payload=Convert.ToBase64String(iraw),Signature=Sign(rsa,iraw)};
   RfadIndex decodedIndex=RfadCatalog.DecodeIndex(Bytes(e),xml);Check(decodedIndex.Version=="1.0.2","valid signed index");
   Check(RfadCatalog.DecodeRelease(decodedIndex,gz,xml,root,CancellationToken.None).Files.Length==1,"valid signed manifest");
   // Flipping one bit in the middle of the gzip data must make DecodeRelease reject the manifest,
   // whether through the hash check or through decompression.
   byte[] bad=(byte[])gz.Clone();bad[bad.Length/2]^=1;Reject(()=>RfadCatalog.DecodeRelease(decodedIndex,bad,xml,root,CancellationToken.None),"damaged compressed payload");
   e.Payload=Convert.ToBase64String(Encoding.UTF8.GetBytes("{}"));Reject(()=>RfadCatalog.DecodeIndex(Bytes(e),xml),"unsigned pointer change");
   // Correctly signed, but for a different product name, so the signature alone does not make an
   // index acceptable.
   index.Product="WELBELIO";iraw=Bytes(index);e.Payload=Convert.ToBase64String(iraw);e.Signature=Sign(rsa,iraw);Reject(()=>RfadCatalog.DecodeIndex(Bytes(e),xml),"valid signature wrong collection");
   index.Product="RFAD";index.Manifest="../manifest.json.gz";iraw=Bytes(index);e.Payload=Convert.ToBase64String(iraw);e.Signature=Sign(rsa,iraw);Reject(()=>RfadCatalog.DecodeIndex(Bytes(e),xml),"signed path traversal");
   // Declaring one byte fewer than the real plain length must stop decompression, so the declared
   // size acts as a hard ceiling.
   decodedIndex.PlainBytes=raw.Length-1;Reject(()=>RfadCatalog.DecodeRelease(decodedIndex,gz,xml,root,CancellationToken.None),"bounded decompression");

   RfadRelease r2=Release();r2.Sequence=2;byte[] raw2=Bytes(r2),gz2;
   using(MemoryStream m=new MemoryStream()){using(GZipStream g=new GZipStream(m,CompressionMode.Compress,true))g.Write(raw2,0,raw2.Length);gz2=m.ToArray();}
   // Same version 1.0.2 published again as sequence 2, with the hash-addressed path set on the
   // next line.
   RfadIndex i2=new RfadIndex{Format=1,Product="RFAD",BuildId="rfad-se-by-sample-author-n-2",Channel="stable",Version="1.0.2",Sequence=2,ManifestHash=DistributionProtocol.Hash(gz2),ManifestSignature=Sign(rsa,raw2),CompressedBytes=gz2.Length,PlainBytes=raw2.Length};
   i2.Manifest="releases/"+i2.Version+"/"+i2.ManifestHash+"/manifest.json.gz";
   RfadIndex decoded2=SignedIndex(rsa,i2);Check(decoded2.Sequence==2&&decoded2.Version=="1.0.2","immutable same-version sequence revision");
   Check(RfadCatalog.DecodeRelease(decoded2,gz2,xml,root,CancellationToken.None).Sequence==2,"immutable revision manifest");

   // The older path without a hash segment is still accepted when the sequence is positive.
   RfadIndex legacy=Copy(i2);legacy.Manifest="releases/1.0.2/manifest.json.gz";Check(SignedIndex(rsa,legacy).Sequence==2,"legacy path remains valid for positive sequence");
   // Each path must be rejected. The cases are: wrong digest, wrong version, an extra folder, a
   // dot-dot segment, a query, a fragment, backslashes, a leading slash, and an absolute URL.
   foreach(string path in new[]{"releases/1.0.2/"+new string('0',64)+"/manifest.json.gz","releases/1.0.3/"+i2.ManifestHash+"/manifest.json.gz",
    "releases/1.0.2/"+i2.ManifestHash+"/extra/manifest.json.gz","releases/1.0.2/"+i2.ManifestHash+"/../manifest.json.gz",
    i2.Manifest+"?download=1",i2.Manifest+"#fragment",i2.Manifest.Replace('/','\\'),"/"+i2.Manifest,
    "https://updates.example/release/rfad/"+i2.Manifest}){
    RfadIndex each=Copy(i2);each.Manifest=path;Reject(()=>SignedIndex(rsa,each),"signed immutable path mismatch "+path);}
   // Digests rejected: 63 or 65 characters, uppercase, non-hex, and trailing newline, so only
   // exactly 64 lowercase hex characters pass.
   foreach(string digest in new[]{new string('a',63),new string('b',65),new string('A',64),new string('g',64),new string('a',64)+"\n"}){
    RfadIndex each=Copy(i2);each.ManifestHash=digest;each.Manifest="releases/1.0.2/"+digest+"/manifest.json.gz";Reject(()=>SignedIndex(rsa,each),"invalid immutable digest");}
   // The digest is well-formed and consistent with the path but does not match the bytes, so the
   // index decodes but DecodeRelease must fail.
   RfadIndex wrongContent=Copy(i2);wrongContent.ManifestHash=new string('c',64);wrongContent.Manifest="releases/1.0.2/"+wrongContent.ManifestHash+"/manifest.json.gz";
   RfadIndex wrongContentIndex=SignedIndex(rsa,wrongContent);
   Reject(()=>RfadCatalog.DecodeRelease(wrongContentIndex,gz2,xml,root,CancellationToken.None),"matching path cannot bypass content digest");
   RfadIndex wrongVersion=Copy(i2);wrongVersion.Version="1.0.3";wrongVersion.Manifest="releases/1.0.3/"+wrongVersion.ManifestHash+"/manifest.json.gz";
   RfadIndex wrongVersionIndex=SignedIndex(rsa,wrongVersion);
   Reject(()=>RfadCatalog.DecodeRelease(wrongVersionIndex,gz2,xml,root,CancellationToken.None),"signed pointer/manifest version mismatch");
   RfadIndex unsafeVersion=Copy(i2);unsafeVersion.Version="1.0.2/../1.0.3";
   unsafeVersion.Manifest="releases/"+unsafeVersion.Version+"/"+unsafeVersion.ManifestHash+"/manifest.json.gz";
   Reject(()=>SignedIndex(rsa,unsafeVersion),"unsafe version cannot alter immutable path");
   RfadIndex newlineVersion=Copy(i2);newlineVersion.Version="1.0.2\n";
   newlineVersion.Manifest="releases/"+newlineVersion.Version+"/"+newlineVersion.ManifestHash+"/manifest.json.gz";
   Reject(()=>SignedIndex(rsa,newlineVersion),"version trailing newline rejected");
   // Sequence must be at least 1; zero and negative values fail.
   foreach(long sequence in new long[]{0,-1}){RfadIndex each=Copy(i2);each.Sequence=sequence;Reject(()=>SignedIndex(rsa,each),"invalid sequence");}
   RfadIndex wrongSequence=Copy(i2);wrongSequence.Sequence=3;RfadIndex wrongSequenceIndex=SignedIndex(rsa,wrongSequence);
   Reject(()=>RfadCatalog.DecodeRelease(wrongSequenceIndex,gz2,xml,root,CancellationToken.None),"signed pointer/manifest sequence mismatch");
   ProtocolTests(root,rsa);}
  // Paths that escape the root, or point at saves, updater state, caches, logs or appearance
  // files, or use reserved device names, stream colons, absolute forms or trailing dot-space, must
  // all fail validation, including an upper-case appearance path.
  foreach(string p in new[]{"../game.exe","MO2/profiles/RFAD/saves/test.ess",".rfad-update/state.json","MO2/cache/a.dat","Data/CON.txt",
   "Data/file:stream","/absolute","Data/../file","Data/end. ","MO2/logs/a.txt",".rfad-appearance/choice.json",
   ".rfad-appearance/verified.bin",".rfad-appearance/pending.bin",".rfad-appearance/backups/example.modlist",
   ".rfad-appearance/backups/example.choice",".RFAD-APPEARANCE/CHOICE.JSON"}){
   RfadRelease x=Release();x.Files[0].Path=p;Reject(()=>RfadCatalog.Validate(x,root),"private/unsafe "+p);}
  // A sibling folder whose name only begins with the same text is not treated as private.
  Check(!RfadCatalog.Private(".rfad-appearance-extra/resource.dds"),"appearance private guard uses exact root prefix");
  Check(!RfadCatalog.Private("MO2/mods/Example Artist - RFAD Visual Pack/appearance.json"),"deployed appearance description remains distributable");
  r=Release();r.Files[0].Policy="managed";Reject(()=>RfadCatalog.Validate(r,root),"preserve profile settings");
  r=Release();r.Files=new[]{r.Files[0],r.Files[0]};Reject(()=>RfadCatalog.Validate(r,root),"duplicate destination");
  r=Release();r.Files[0].Size=4;Reject(()=>RfadCatalog.Validate(r,root),"invalid file length");
  // One byte over 4 MiB for a chunk's declared plain size must fail.
  r=Release();r.Chunks[0].Size=4*1024*1024+1;Reject(()=>RfadCatalog.Validate(r,root),"chunk decompression bound");
  // Offset near long.MaxValue must be rejected rather than wrap when added to the stored size.
  r=Release();r.Chunks[0].Offset=long.MaxValue;Reject(()=>RfadCatalog.Validate(r,root),"overflowing pack offset");
  r=Release();r.Chunks[0].Pack="https://attacker.invalid/a";Reject(()=>RfadCatalog.Validate(r,root),"foreign pack URL");
  // The folder segment bb no longer matches the pack name's leading characters, which the
  // validator is expected to require.
  r=Release();r.Chunks[0].Pack="packs/bb/aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa.pack";Reject(()=>RfadCatalog.Validate(r,root),"mismatched pack prefix");
  // Loose object form objects/<first 2>/<next 2>/<hash>.zst is accepted at offset 0; the next
  // check shows any other offset is refused.
  r=Release();r.Chunks[0].Pack="objects/"+r.Chunks[0].Hash.Substring(0,2)+"/"+r.Chunks[0].Hash.Substring(2,2)+"/"+r.Chunks[0].Hash+".zst";
  RfadCatalog.Validate(r,root);count++;
  r.Chunks[0].Offset=1;Reject(()=>RfadCatalog.Validate(r,root),"loose object nonzero range");
  File.WriteAllText(o,"PASS "+count+" RFAD catalog checks.\r\n",Encoding.UTF8);}catch(Exception e){File.WriteAllText(o,"FAIL\r\n"+e,Encoding.UTF8);Environment.ExitCode=1;}}
 /// <summary>
 /// Decompresses through RfadCatalog.Read with a 128 MiB ceiling, then decodes as strict UTF-8 so
 /// invalid bytes throw instead of being replaced.
 /// </summary>
 internal static void Audit(string manifest,string root,string output){try{byte[] raw;using(FileStream f=File.OpenRead(manifest))using(GZipStream g=new GZipStream(f,CompressionMode.Decompress))raw=RfadCatalog.Read(g,128*1024*1024,CancellationToken.None);
  RfadRelease r=RfadCatalog.Json.Deserialize<RfadRelease>(new UTF8Encoding(false,true).GetString(raw));RfadCatalog.Validate(r,root);
  File.WriteAllText(output,"PASS RFAD "+r.Version+": "+r.Files.Length+" files, "+r.Chunks.Length+" chunks.",Encoding.UTF8);}catch(Exception e){File.WriteAllText(output,"FAIL\r\n"+e,Encoding.UTF8);Environment.ExitCode=1;}}}
static class RfadChunkCache {
 const int WinSharingViolation=0x20;
 const int WinLockViolation=0x21;
 /// <summary>
 /// Paths of 240 characters or more get the \\?\ prefix so Win32 calls are not cut off at the
 /// classic path length limit; already prefixed paths pass through unchanged.
 /// </summary>
 static string Native(string path){return path.StartsWith(@"\\?\",StringComparison.Ordinal)||path.Length<240?path:@"\\?\"+path;}
 /// <summary>
 /// The low 16 bits of an HRESULT built from a Win32 error hold that error code, so only sharing
 /// and lock violations count as busy.
 /// </summary>
 static bool Busy(IOException error){int code=Marshal.GetHRForException(error)&0xffff;
  return code==WinSharingViolation||code==WinLockViolation;}
 /// <summary>
 /// Tries up to four times and sleeps 250, 500 and 1000 ms between tries (250&lt;&lt;attempt). It
 /// calls waiting once after the first busy failure. It returns false when the file is still busy,
 /// rethrows other IO errors, and throws if cancelled while sleeping.
 /// </summary>
 static bool TryBusy(Action action,CancellationToken stop,Action waiting){
  for(int attempt=0;;attempt++){stop.ThrowIfCancellationRequested();
   try{action();return true;}catch(IOException error){if(!Busy(error))throw;if(attempt==3)return false;
    if(attempt==0&&waiting!=null)waiting();
    if(stop.WaitHandle.WaitOne(250<<attempt))stop.ThrowIfCancellationRequested();}}}
 /// <summary>
 /// Returns null when the file is missing, still locked after retries, or longer than maxBytes;
 /// otherwise returns the full contents.
 /// </summary>
 internal static byte[] Read(string path,int maxBytes,CancellationToken stop,Action waiting){try{byte[] bytes=null;
  if(!TryBusy(()=>{CollectionLocations.NoLinks(path);using(FileStream f=new FileStream(Native(path),FileMode.Open,FileAccess.Read,FileShare.Read)){
   // Oversized file leaves bytes null, so the caller sees the same result as a missing entry; this
   // also keeps the int cast below in range.
   if(f.Length>maxBytes)return;
   bytes=new byte[(int)f.Length];int offset=0;
   while(offset<bytes.Length){stop.ThrowIfCancellationRequested();
    // A zero-byte read before the expected length means the file shrank while being read, which is
    // reported rather than returning a short buffer.
    int read=f.Read(bytes,offset,bytes.Length-offset);if(read==0)throw new EndOfStreamException("Неполный файл кэша RFAD.");offset+=read;}}},stop,waiting))return null;
  return bytes;}catch(FileNotFoundException){return null;}catch(DirectoryNotFoundException){return null;}}
 /// <summary>
 /// Replaces an existing target in place, without a backup copy, or moves the temporary file when
 /// no target exists. The whole step is retried while either file is busy.
 /// </summary>
 internal static bool Commit(string temporary,string path,CancellationToken stop,Action waiting){return TryBusy(()=>{
  CollectionLocations.NoLinks(temporary);CollectionLocations.NoLinks(path);
  if(File.Exists(Native(path)))File.Replace(Native(temporary),Native(path),null,true);else File.Move(Native(temporary),Native(path));
 },stop,waiting);}
 /// <summary>
 /// Busy errors are swallowed so a locked leftover does not fail the caller; any other IO error is
 /// rethrown.
 /// </summary>
 internal static void CleanupTemporary(string temporary){try{CollectionLocations.NoLinks(temporary);File.Delete(Native(temporary));}catch(IOException error){if(!Busy(error))throw;}}
 /// <summary>
 /// The path must contain a backslash; the folder is everything before the last one. The temporary
 /// name adds a new GUID, so concurrent writers never share a temporary file.
 /// </summary>
 internal static bool Store(string path,byte[] bytes,CancellationToken stop,Action waiting){CollectionLocations.NoLinks(path);string folder=path.Substring(0,path.LastIndexOf('\\'));Directory.CreateDirectory(Native(folder));CollectionLocations.NoLinks(folder);string tmp=path+".tmp-"+Guid.NewGuid().ToString("N");
  // CreateNew refuses an existing file, and Flush(true) forces the bytes to disk before the rename
  // exposes them under the final name.
  try{try{CollectionLocations.NoLinks(tmp);using(FileStream f=new FileStream(Native(tmp),FileMode.CreateNew,FileAccess.Write,FileShare.None)){f.Write(bytes,0,bytes.Length);f.Flush(true);}}
   catch(IOException error){if(!Busy(error))throw;return false;}
   // Returns false when the temporary file could not be created or the target stayed locked. The
   // finally block then deletes any temporary file left behind; after a successful commit it is
   // already gone.
   return Commit(tmp,path,stop,waiting);}
  finally{CleanupTemporary(tmp);}}
}
