/*
 * Builds throwaway install trees on disk and runs the graphics activation step against them,
 * asserting both its result and the files it leaves behind. New makes each tree from the base
 * fixture, applies that fixture once, then adds a catalogued graphics package and a user-edited
 * profile list. Run then changes one thing per tree, applies, and compares the profile list and
 * the activation receipt with snapshots taken beforehand. Check counts the assertions that pass
 * and throws on the first one that fails. Run writes PASS with that count, or FAIL with the
 * exception, to a report file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

internal static class RfadVisualsTests {
 /// <summary>
 /// UTF-8 without a byte order mark, so fixture bytes and the report start with no preamble; the
 /// BOM case builds its own prefix by hand.
 /// </summary>
 static readonly UTF8Encoding Utf8=new UTF8Encoding(false);
 /// <summary>
 /// Count of passed assertions, shared by every scenario and reset at the start of Run.
 /// </summary>
 static int checks;
 /// <summary>
 /// Wraps the base fixture and adds the release record plus the root-relative path of the first
 /// payload file, which the scenarios overwrite or delete.
 /// </summary>
 sealed class Fixture {
  public RfadPelvarixTests.Fixture Base;
  public RfadRelease Release;
  public string First;
  public string Root{get{return Base.Root;}}
  public byte[] Read(string p){return Base.Read(p);}
  public void Text(string p,string b){Base.Text(p,b);}
  public RfadPelvarixReport Apply(Action<int> fault=null){return Base.Apply(fault);}
 }
 static void Check(bool value,string text){if(!value)throw new Exception(text);checks++;}
 /// <summary>
 /// Only an IOException counts as a rejection; any other exception escapes to Run's catch and fails
 /// the run, and finishing without an exception fails this Check.
 /// </summary>
 static void Reject(Action action,string text){bool ok=false;try{action();}catch(IOException){ok=true;}Check(ok,text);}
 static Fixture New(string area,string name) {
  var f=new Fixture{Base=RfadPelvarixTests.New(area,name)};
  // The base fixture is applied before any graphics files exist, so every later Apply starts from
  // that settled state.
  f.Base.Apply();
  var manifest=new RfadVisualManifest{Format=1,Product="RFAD-Pelvarix-Visuals",Mod="VELRELIX Visuals - RFAD",Revision="20261021-r1",MinimumSequence=5,PriorityAnchors=new[]{"Lux","RfaD - Graphics","Rudy HQ - Nordic Ruins SE version","Skyrim Landscape and Water Fixes","Unofficial Skyrim Special Edition Patch","Medieval Candlehorns and Sconces","Tomato's Complex Material Landscape AIO - 4K","Vanaheimr - Landscapes - AIO - CPM"}};
  var assets=new List<RfadVisualAsset>();var files=new List<RfadFile>();
  // Indexes 0–49 become meshes, 50–80 textures and 81 meta.ini, giving 82 files whose contents
  // differ by index. The catalogue keeps paths relative to the mod folder with two hashes; the
  // release keeps root-relative paths.
  for(int i=0;i<82;i++){string p=i<50?"meshes/test/"+i+".nif":i<81?"textures/test/"+i+".dds":"meta.ini";byte[]b=Utf8.GetBytes("integrity fixture "+i);f.Base.Write("MO2/mods/VELRELIX Visuals - RFAD/"+p,b);assets.Add(new RfadVisualAsset{Path=p,Size=b.Length,Sha256=RfadPelvarix.Hash(b),Blake3=RfadCodec.Hash(b)});files.Add(new RfadFile{Path="MO2/mods/VELRELIX Visuals - RFAD/"+p,Size=b.Length,Hash=RfadCodec.Hash(b),Policy="managed",Chunks=new string[0]});}
  manifest.Files=assets.ToArray();byte[]catalog=Utf8.GetBytes(new JavaScriptSerializer().Serialize(manifest));f.Base.Assets["RfadVisuals.json"]=catalog;f.Base.Write("MO2/mods/VELRELIX Visuals - RFAD/visuals.json",catalog);
  files.Add(new RfadFile{Path="MO2/mods/VELRELIX Visuals - RFAD/visuals.json",Size=catalog.Length,Hash=RfadCodec.Hash(catalog),Policy="managed",Chunks=new string[0]});
  // Sequence 5 equals the catalogue's MinimumSequence; the old-release case lowers the installed
  // sequence to 4.
  f.Release=new RfadRelease{Format=1,Product="RFAD",BuildId="rfad-se-by-example-builder-n-2",Version="1.0.5",Sequence=5,Files=files.ToArray(),Chunks=new RfadChunk[0]};
  f.Text(".rfad-update/installed.json","{\"Format\":1,\"Product\":\"RFAD\",\"Version\":\"1.0.5\",\"Sequence\":5}");
  // Appends an enabled row, a comment, the anchor row and a disabled row, so the tests can see
  // that the new entry goes just above the anchor and nothing else moves.
  f.Text("MO2/profiles/RFAD - Pelvarix pack/modlist.txt",Utf8.GetString(f.Read("MO2/profiles/RFAD - Pelvarix pack/modlist.txt"))+"+Personal Preferred\r\n# keep priority\r\n+Lux\r\n-Personal Disabled\r\n");
  f.First="MO2/mods/VELRELIX Visuals - RFAD/"+assets[0].Path;return f;
 }
 static string List(Fixture f){return Utf8.GetString(f.Read("MO2/profiles/RFAD - Pelvarix pack/modlist.txt"));}
 /// <summary>
 /// The presence of the activation receipt file is the scenarios' sign that activation completed.
 /// </summary>
 static bool Marker(Fixture f){return File.Exists(RfadInstall.Safe(f.Root,".rfad-update/visuals-activation.json"));}
 internal static void Run(string output) {
  checks=0;Directory.CreateDirectory(output);var report=Path.Combine(output,"rfad-visuals-tests.txt");
  try{
   // A GUID-named root keeps repeated runs from sharing fixture directories.
   string root=Path.Combine(output,"rfad-visuals-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(root);
   Fixture ordinary=New(root,"old-client-complete");string before=List(ordinary);byte[]global=ordinary.Read("MO2/profiles/RFAD Graphics + gameplay mods/modlist.txt");
   var report1=ordinary.Apply();Check(report1.Changed&&report1.Files.Length==2&&Marker(ordinary),"completed old-client install was not activated transactionally");
   // The only allowed edit is the new entry placed directly above "+Lux"; the other profile's list
   // must stay byte-identical.
   string after=List(ordinary);Check(after==before.Replace("+Lux\r\n","+VELRELIX Visuals - RFAD\r\n+Lux\r\n"),"personal order/comments or signs changed");Check(Enumerable.SequenceEqual(global,ordinary.Read("MO2/profiles/RFAD Graphics + gameplay mods/modlist.txt")),"original profile changed");
   Check(!ordinary.Apply().Changed,"repeat applied again");ordinary.Text(ordinary.First,"player replacement after successful activation");
   // Once the receipt exists, a changed payload file must not cause another activation.
   Check(!ordinary.Apply().Changed,"valid receipt rescanned graphics on Play");
   ordinary.Text("MO2/profiles/RFAD - Pelvarix pack/modlist.txt",List(ordinary).Replace("+VELRELIX Visuals - RFAD\r\n",""));
   // After the user deletes the entry, the receipt must keep it from being added back, even though
   // the payload no longer matches.
   Check(!ordinary.Apply().Changed&&!List(ordinary).Contains("VELRELIX Visuals - RFAD"),"receipt blindly re-enabled removed entry with modified payload");
   Fixture disabled=New(root,"disabled");disabled.Text("MO2/profiles/RFAD - Pelvarix pack/modlist.txt",List(disabled)+"-VELRELIX Visuals - RFAD\r\n");before=List(disabled);
   // An existing "-" row counts as a user choice: the receipt is written (Changed) but the list
   // bytes stay the same.
   var dr=disabled.Apply();Check(dr.Changed&&List(disabled)==before&&Marker(disabled),"explicit disabled preference not retained");Check(!disabled.Apply().Changed,"disabled receipt not stable");
   // An entry already enabled below the anchor keeps its position.
   Fixture reordered=New(root,"reordered");reordered.Text("MO2/profiles/RFAD - Pelvarix pack/modlist.txt",List(reordered)+"+VELRELIX Visuals - RFAD\r\n");before=List(reordered);reordered.Apply();Check(List(reordered)==before,"existing user priority changed");
   // Installed sequence 4 is below MinimumSequence 5, so a package copied in by hand stays
   // inactive.
   Fixture old=New(root,"old-release");old.Text(".rfad-update/installed.json","{\"Format\":1,\"Product\":\"RFAD\",\"Version\":\"1.0.4\",\"Sequence\":4}");Check(!old.Apply().Changed&&!Marker(old)&&!List(old).Contains("VELRELIX Visuals - RFAD"),"old release activated manually copied package");
   Fixture partial=New(root,"missing");File.Delete(RfadInstall.Safe(partial.Root,partial.First));before=List(partial);Reject(()=>partial.Apply(),"partial package activated");Check(List(partial)==before&&!Marker(partial),"partial package wrote profile");
   Fixture changed=New(root,"changed");changed.Text(changed.First,"tampered");before=List(changed);Reject(()=>changed.Apply(),"wrong hash accepted");Check(List(changed)==before&&!Marker(changed),"wrong hash changed state");
   Fixture extra=New(root,"extra-dll");extra.Text("MO2/mods/VELRELIX Visuals - RFAD/SKSE/Plugins/Unexpected.dll","third party");Reject(()=>extra.Apply(),"unrelated DLL activated with graphics");Check(!Marker(extra),"unexpected file receipt written");
   // Conflicting "-" and "+" rows for the same entry must be refused rather than resolved.
   Fixture duplicate=New(root,"duplicate");duplicate.Text("MO2/profiles/RFAD - Pelvarix pack/modlist.txt",List(duplicate)+"-VELRELIX Visuals - RFAD\r\n+VELRELIX Visuals - RFAD\r\n");Reject(()=>duplicate.Apply(),"duplicate rows accepted");Check(!Marker(duplicate),"duplicate receipt written");
   Fixture noAnchor=New(root,"no-anchor");noAnchor.Text("MO2/profiles/RFAD - Pelvarix pack/modlist.txt",List(noAnchor).Replace("+Lux\r\n","")); Reject(()=>noAnchor.Apply(),"missing known asset priority silently guessed");
   // The injected fault fires at step 1; the list and receipt must return to their prior state,
   // and a later clean Apply must succeed.
   Fixture fault=New(root,"fault");before=List(fault);Reject(()=>fault.Apply(n=>{if(n==1)throw new IOException("injected");}),"fault missing");Check(List(fault)==before&&!Marker(fault),"failed transaction not restored");Check(fault.Apply().Changed&&Marker(fault),"retry did not converge");
   // The backup directory named in the report is enough to undo the list edit and delete the
   // receipt.
   Fixture rollback=New(root,"rollback");before=List(rollback);var rr=rollback.Apply();RfadPelvarix.RollbackAt(rollback.Root,rr.BackupDirectory,()=>{});Check(List(rollback)==before&&!Marker(rollback),"explicit rollback failed");
   Fixture concurrent=New(root,"concurrent");before=List(concurrent);Reject(()=>concurrent.Apply(n=>{if(n==1)concurrent.Text(concurrent.First,"concurrent payload edit");}),"concurrent source edit not caught");Check(List(concurrent)==before&&!Marker(concurrent),"concurrent payload edit did not roll profile back");
   // The user rewrites the list and then the fault fires; the restore must keep "USER LIST" rather
   // than the snapshot.
   Fixture userWrite=New(root,"user-write");Reject(()=>userWrite.Apply(n=>{if(n==1){userWrite.Text("MO2/profiles/RFAD - Pelvarix pack/modlist.txt","USER LIST");throw new IOException("injected");}}),"concurrent list error not surfaced");Check(List(userWrite)=="USER LIST","rollback overwrote concurrent user edit");
   Fixture fresh=New(root,"fresh-seed");fresh.Text("MO2/profiles/RFAD - Pelvarix pack/modlist.txt",List(fresh).Replace("+Lux\r\n","+VELRELIX Visuals - RFAD\r\n+Lux\r\n"));before=List(fresh);
   fresh.Text(".rfad-update/pending.json","{\"Format\":1,\"Product\":\"RFAD\",\"Version\":\"1.0.5\",\"Sequence\":5}");
   // Holds the install lock exclusively, so the in-install finaliser has to work without taking
   // that lock; the seeded list already contains the entry.
   using(var held=new FileStream(RfadInstall.Safe(fresh.Root,".rfad-update/install.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){
    var fr=RfadPelvarix.ApplyDuringInstallAt(fresh.Root,()=>{},fresh.Base.Asset,null,fresh.Release);
    Check(fr.Changed&&fr.Files.Length==1&&List(fresh)==before&&Marker(fresh),"fresh/adopted signed seed duplicated or changed");Check(File.Exists(RfadInstall.Safe(fresh.Root,".rfad-update/pending.json")),"finalizer cleared pending itself");
   }
   // Dropping the first release entry leaves a catalogued payload file with no release record.
   Fixture badCatalog=New(root,"bad-catalog");badCatalog.Release.Files=badCatalog.Release.Files.Skip(1).ToArray();Reject(()=>RfadPelvarix.ApplyDuringInstallAt(badCatalog.Root,()=>{},badCatalog.Base.Asset,null,badCatalog.Release),"unsigned/missing catalogue entry accepted");Check(!Marker(badCatalog),"bad catalogue wrote receipt");
   // The busy callback throws before any work, and no receipt may appear.
   Fixture busy=New(root,"busy");Reject(()=>RfadPelvarix.ApplyAt(busy.Root,()=>{throw new IOException("busy");},busy.Base.Asset,null),"busy game ignored");Check(!Marker(busy),"busy game state changed");
   // BOM, CRLF lines, a disabled anchor and a last line without a newline; the entry must still go
   // above "-Lux".
   byte[] bom=new byte[]{0xef,0xbb,0xbf}.Concat(Utf8.GetBytes("# header\r\n+Personal\r\n-Lux\r\n+Tail")).ToArray();byte[] raw=RfadVisuals.EnableOnce(bom,new[]{"Lux"});
   Check(Enumerable.SequenceEqual(raw.Take(3),bom.Take(3))&&Utf8.GetString(raw.Skip(3).ToArray())=="# header\r\n+Personal\r\n+VELRELIX Visuals - RFAD\r\n-Lux\r\n+Tail","BOM/CRLF/tail preservation failed");
   // Running the edit on its own output must return identical bytes.
   Check(Enumerable.SequenceEqual(raw,RfadVisuals.EnableOnce(raw,new[]{"Lux"})),"raw line operation not stable");
   File.WriteAllText(report,"PASS "+checks+" graphics activation checks. Synthetic fixtures only; no live game/profile changes.",Utf8);
  }catch(Exception exception){File.WriteAllText(report,"FAIL\n"+exception,Utf8);throw;}
 }
}
