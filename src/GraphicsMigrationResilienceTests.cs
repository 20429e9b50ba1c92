/*
 * Runs a self-checking suite of scenarios against graphics snapshot migration, the setup journal
 * and a real install-and-replay cycle, then writes one PASS line per scenario group (or a single
 * FAIL line) to a results file. Fixture builds a throwaway root with an official file, a stock
 * snapshot of its old bytes, a personal snapshot holding a custom variant, save and plugin
 * sentinels, and two chained rollback journals; optionally it also adds a cached payload and a
 * staged copy of the new bytes. Each scenario then edits, deletes, locks or corrupts these sources
 * before calling Plan, Commit or Restore. Check counts assertions and throws on the first failure,
 * so Run stops there and reports it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

static class GraphicsMigrationResilienceTests
{
 /// <summary>
 /// Number of assertions evaluated so far; Run resets it, and the final ALL PASS line reports it.
 /// </summary>
 static int checks;
 /// <summary>
 /// The counter is incremented before the test, so a failing assertion is counted too.
 /// </summary>
 static void Check(bool ok, string why){checks++;if(!ok)throw new Exception(why);}
 /// <summary>
 /// Every file access in these tests resolves its relative path under the fixture root through
 /// SafePath.
 /// </summary>
 static string At(string root,string path){return DistributionProtocol.SafePath(root,path,true);}
 static void Put(string root,string path,byte[]bytes){FileTransaction.Write(At(root,path),bytes);}
 static byte[] Bytes(string text){return FileTransaction.Bytes(text);}
 /// <summary>
 /// Passes only when the action throws an IOException or a subclass such as InvalidDataException.
 /// Any other exception type escapes and ends the run as FAIL, and completing normally fails the
 /// check.
 /// </summary>
 static void Reject(Action action,string why)
 {
  bool failed=false;
  try{action();}catch(IOException){failed=true;}
  Check(failed,why);
 }
 sealed class Fixture
 {
  /// <summary>
  /// Latest is the relative path of the newest rollback directory. BeforePath is its before-image
  /// backup of the file, and Cache is the graphics-payload copy named by the hash of After.
  /// </summary>
  internal string Root,Latest,Path,Cache,BeforePath;
  internal byte[]Before,After,Custom,OldSnapshot,PersonalSnapshot;
  /// <summary>
  /// The cache flag adds the after-image as a cached payload, and the stage flag adds it as a
  /// staged copy keyed by its hash. With both false, no stored copy of After exists.
  /// </summary>
  internal Fixture(string directory,string path,bool cache,bool stage)
  {
   Root=System.IO.Path.Combine(directory,Guid.NewGuid().ToString("N").Substring(0,8));Path=path;
   Before=Bytes("old official "+path);After=Bytes("new official "+path);Custom=Bytes("personal "+path);
   // The capture runs while the file still holds Before, so the stock snapshot records the old
   // official bytes.
   Put(Root,path,Before);var snapshot=GraphicsProfileSync.Capture(Root);OldSnapshot=GraphicsProfileSync.Encode(snapshot);Put(Root,GraphicsProfileSync.PathFor("Stock"),OldSnapshot);
   // The personal snapshot is the same capture with this file swapped to Custom; PersonalIntact
   // later compares it byte for byte.
   snapshot[path]=Custom;PersonalSnapshot=GraphicsProfileSync.Encode(snapshot);Put(Root,GraphicsProfileSync.PathFor("Personal"),PersonalSnapshot);
   Put(Root,"MO2/profiles/Personal/saves/Hero.ess",Bytes("save sentinel"));
   Put(Root,"MO2/profiles/Personal/plugins.txt",Bytes("plugin sentinel"));
   string older=".velrelix-update/rollback/20261122-120000-"+Guid.NewGuid().ToString("N"),latest=".velrelix-update/rollback/20261123-120000-"+Guid.NewGuid().ToString("N");
   // The older journal only records Before as this file's after-hash. The latest one records the
   // Before-to-After transition and links back to the older journal through Previous.
   Put(Root,older+"/journal.json",Bytes(DistributionProtocol.Json.Serialize(new DistributionJournal{Version="old",Sequence=1,State="complete",Files=new[]{new DistributionJournalEntry{Path=path,After=DistributionProtocol.Hash(Before)}}})));
   Put(Root,latest+"/journal.json",Bytes(DistributionProtocol.Json.Serialize(new DistributionJournal{Version="new",Sequence=2,State="complete",Previous=older,Files=new[]{new DistributionJournalEntry{Path=path,Before=DistributionProtocol.Hash(Before),After=DistributionProtocol.Hash(After)}}})));
   // latest.json holds the latest rollback directory's relative path as a serialized string.
   Put(Root,".velrelix-update/latest.json",Bytes(DistributionProtocol.Json.Serialize(latest)));Latest=latest;
   BeforePath=latest+"/before/"+path;Put(Root,BeforePath,Before);
   Cache=latest+"/graphics-payload/"+DistributionProtocol.Hash(After);
   if(cache)Put(Root,Cache,After);
   if(stage)Put(Root,".velrelix-update/staged/"+DistributionProtocol.Hash(After),After);
   // The live file ends up holding Custom, which matches neither journal hash, so it cannot serve
   // as proof of the official bytes.
   Put(Root,path,Custom);
  }
  /// <summary>
  /// Plans with an empty setup change list, so only historical sources can supply the after-image.
  /// </summary>
  internal FileChange[]Plan(){return GraphicsUpdateMigration.Plan(Root,new FileChange[0]);}
  internal void PersonalIntact(){
   Check(FileTransaction.Equal(File.ReadAllBytes(At(Root,GraphicsProfileSync.PathFor("Personal"))),PersonalSnapshot),"Personal snapshot changed");
   Check(File.ReadAllText(At(Root,"MO2/profiles/Personal/saves/Hero.ess")).Contains("save sentinel"),"Save changed");
   Check(File.ReadAllText(At(Root,"MO2/profiles/Personal/plugins.txt")).Contains("plugin sentinel"),"Plugins changed");
  }
  /// <summary>
  /// A valid plan has exactly one change, to the stock snapshot, and its decoded entry for Path
  /// holds After. Allowed must accept that change, and the personal snapshot, save and plugins must
  /// stay untouched.
  /// </summary>
  internal void VerifyPlan(FileChange[]plan){
   Check(plan.Length==1&&plan[0].Path==GraphicsProfileSync.PathFor("Stock"),"Unexpected snapshot plan");
   Check(FileTransaction.Equal(GraphicsProfileSync.Decode(Root,plan[0].After)[Path],After),"Wrong official after-image");
   Check(GraphicsUpdateMigration.Allowed(Root,plan[0].Path,plan[0].Before,plan[0].After,new FileChange[0]),"Valid snapshot plan rejected");PersonalIntact();
  }
 }
 /// <summary>
 /// Installs a one-file release from a staged payload, then overwrites the live file to imitate a
 /// personal frame-generation edit. When retainCache is false, both the cached payload and the
 /// staged copy are deleted afterwards, so the replays have no historical source.
 /// </summary>
 static void NoDownloadSetup(string directory,bool retainCache)
 {
  var root=LegacyStandardProfileTests.Fixture(directory,"repeat-"+Guid.NewGuid().ToString("N").Substring(0,8),"Player A");
  var before=Bytes("[FRAMEGENERATION]\r\nFrameGenerationMode=1\r\n");
  var after=Bytes("[FRAMEGENERATION]\r\nFrameGenerationMode=0\r\n");
  Put(root,GraphicsProfileSync.PathFor("Player A"),GraphicsProfileSync.Encode(GraphicsProfileSync.Capture(root)));
  string hash=DistributionProtocol.Hash(before);
  // The single chunk covers the whole file at offset 0, and its stored hash and size equal the raw
  // ones.
  var release=new DistributionRelease{Format=1,Product="WELBELIO",Channel="preview",Version="graphics-repeat-test",Sequence=2,Files=new[]{new DistributionFile{Path="enbseries/enbframegeneration.ini",Policy="seed",Hash=hash,Size=before.Length,Chunks=new[]{hash}}},Chunks=new[]{new DistributionChunk{Hash=hash,StoredHash=hash,Size=before.Length,StoredSize=before.Length,Offset=0,Pack="packs/"+hash+".pack"}}};
  var plan=DistributionUpdate.Scan(root,release,CancellationToken.None,null,false);
  // The payload is put at the staged path keyed by its hash after Scan and before installing, so
  // the install downloads nothing.
  Put(root,".velrelix-update/staged/"+hash,before);
  DistributionInstallation.CaptureProfile(plan);
  DistributionInstallation.ApplyAndConfigure(plan,null,null,null,()=>{},null);
  string latest=DistributionUpdate.Latest(root);
  Put(root,"enbseries/enbframegeneration.ini",after);
  if(!retainCache){File.Delete(At(root,latest+"/graphics-payload/"+hash));File.Delete(At(root,".velrelix-update/staged/"+hash));}
  // Bytes of every file under the profiles folder, keyed by full path, taken after the personal
  // edit; each replay is compared against it.
  var profiles=Directory.GetFiles(At(root,"MO2/profiles"),"*",SearchOption.AllDirectories).ToDictionary(p=>p,File.ReadAllBytes);
  // Two replays show that repeating is idempotent. Each must plan no changes and stage nothing,
  // keep the same latest journal, leave no setup-pending marker, and keep the edited file and all
  // profile files.
  for(int repeat=0;repeat<2;repeat++){
   var noop=DistributionUpdate.Scan(root,release,CancellationToken.None,null,false);
   Check(noop.Changes.Count==0&&noop.StageBytes==0,"Repeat unexpectedly requires payload");
   DistributionInstallation.CaptureProfile(noop);
   DistributionInstallation.ApplyAndConfigure(noop,null,null,null,()=>{},null);
   Check(DistributionUpdate.Latest(root)==latest,"No-op replay replaced payload journal");
   Check(!File.Exists(At(root,".velrelix-update/setup-pending.json")),"Successful repeat left setup pending");
   Check(FileTransaction.Equal(File.ReadAllBytes(At(root,"enbseries/enbframegeneration.ini")),after),"Real no-op setup changed personal FG");
   Check(profiles.All(p=>FileTransaction.Equal(p.Value,File.ReadAllBytes(p.Key))),"Real no-op setup changed profile or save");
  }
  var failure=DistributionUpdate.Scan(root,release,CancellationToken.None,null,false);
  DistributionInstallation.CaptureProfile(failure);
  // The verification callback throws an IOException, and the test requires ApplyAndConfigure to
  // let an IOException escape. User files must be unchanged afterwards, and the pending marker
  // must be cleared.
  Reject(()=>DistributionInstallation.ApplyAndConfigure(failure,null,null,null,()=>{throw new IOException("injected final verification failure");},null),"Injected verification did not fail");
  Check(FileTransaction.Equal(File.ReadAllBytes(At(root,"enbseries/enbframegeneration.ini")),after)&&profiles.All(p=>FileTransaction.Equal(p.Value,File.ReadAllBytes(p.Key))),"Failed no-op replay modified user files");
  Check(!File.Exists(At(root,".velrelix-update/setup-pending.json")),"Failed no-op setup left orphan marker");
 }
 public static void Run(string directory)
 {
  Directory.CreateDirectory(directory);checks=0;var passes=new List<string>();
  try
  {
   // Six file families: several ini files, a shader setting, an effect file and a texture.
   string[] paths={"enbseries/enbframegeneration.ini","enbseries/enbantialiasing.ini","enblocal.ini","enbseries/enbeffect.fx.ini","enbseries/personal.fx","enbseries/texture.dds"};
   foreach(string path in paths)
   {
    // With a cached after-image, the stock snapshot is updated while the live Custom file is left
    // as is.
    var cached=new Fixture(directory,path,true,false);var plan=cached.Plan();cached.VerifyPlan(plan);
    Check(FileTransaction.Equal(File.ReadAllBytes(At(cached.Root,path)),cached.Custom),"Live custom file overwritten");
    // After the live file is deleted, planning must still update the snapshot without recreating
    // the file.
    File.Delete(At(cached.Root,path));plan=cached.Plan();cached.VerifyPlan(plan);Check(!File.Exists(At(cached.Root,path)),"Deleted choice recreated");
    // The live file is held with FileShare.None during planning, so the after-image must come from
    // the cache rather than from reading the live file.
    Put(cached.Root,path,cached.Custom);using(var locked=new FileStream(At(cached.Root,path),FileMode.Open,FileAccess.ReadWrite,FileShare.None))cached.VerifyPlan(cached.Plan());
   }
   passes.Add("PASS cached official images cover six shared file families with edited, deleted and exclusively locked live files");
   // With only a staged copy available, planning must also write that image into the cache and
   // leave the live setting alone.
   var staged=new Fixture(directory,"enbseries/enbframegeneration.ini",false,true);staged.VerifyPlan(staged.Plan());
   Check(FileTransaction.Equal(File.ReadAllBytes(At(staged.Root,staged.Cache)),staged.After),"Staged image not cached");
   Check(FileTransaction.Equal(File.ReadAllBytes(At(staged.Root,staged.Path)),staged.Custom),"Staged recovery replaced personal setting");
   // With no cache or stage, the live file is set to After so its bytes match the journal hash.
   var journalSource=new Fixture(directory,"enbseries/new.fx",false,false);Put(journalSource.Root,journalSource.Path,journalSource.After);journalSource.VerifyPlan(journalSource.Plan());
   // A setup change whose before- and after-images are both After supplies the source.
   var setupSource=new Fixture(directory,"enbseries/overlay.fx",false,false);var change=new[]{new FileChange(setupSource.Path,setupSource.After,setupSource.After)};var setupPlan=GraphicsUpdateMigration.Plan(setupSource.Root,change);setupSource.VerifyPlan(setupPlan);
   passes.Add("PASS verified staging, live official bytes and setup before-image can recreate the immutable source");
   // With no source at all, the plan is empty, a warning is recorded and no cache file is created.
   var unavailable=new Fixture(directory,"enbseries/unavailable.fx",false,false);Check(unavailable.Plan().Length==0,"Unknown live edit was adopted as official");Check(GraphicsUpdateMigration.LastWarning!=null,"Unavailable historical source was not reported");Check(!File.Exists(At(unavailable.Root,unavailable.Cache)),"Fabricated official cache");unavailable.PersonalIntact();
   // A staged copy whose bytes do not match its hash name must not be used.
   Put(unavailable.Root,".velrelix-update/staged/"+DistributionProtocol.Hash(unavailable.After),Bytes("invalid disposable stage"));Check(unavailable.Plan().Length==0,"Invalid stage accepted");
   // A locked or missing live file must yield an empty plan rather than an exception, and the
   // stock snapshot stays at its old bytes.
   using(var locked=new FileStream(At(unavailable.Root,unavailable.Path),FileMode.Open,FileAccess.ReadWrite,FileShare.None))Check(unavailable.Plan().Length==0,"Busy optional source aborted setup");
   File.Delete(At(unavailable.Root,unavailable.Path));Check(unavailable.Plan().Length==0,"Absent optional source aborted setup");Check(FileTransaction.Equal(File.ReadAllBytes(At(unavailable.Root,GraphicsProfileSync.PathFor("Stock"))),unavailable.OldSnapshot),"Unproven source changed stock snapshot");
   passes.Add("PASS unavailable, missing, busy and invalid optional sources preserve snapshots without blocking planning");
   // Adds a journal entry for a file with no stored history, so one source is available and one is
   // not.
   var mixed=new Fixture(directory,"enbseries/mixed.fx",true,false);var journal=DistributionProtocol.Json.Deserialize<DistributionJournal>(File.ReadAllText(At(mixed.Root,mixed.Latest+"/journal.json")));journal.Files=journal.Files.Concat(new[]{new DistributionJournalEntry{Path="enbseries/missing-history.fx",After=DistributionProtocol.Hash(Bytes("absent official"))}}).ToArray();Put(mixed.Root,mixed.Latest+"/journal.json",Bytes(DistributionProtocol.Json.Serialize(journal)));
   // After Commit, a second Plan must find nothing left to do.
   var mixedPlan=mixed.Plan();mixed.VerifyPlan(mixedPlan);DistributionSetupJournal.Commit(mixed.Root,mixedPlan,null);Check(mixed.Plan().Length==0,"Repeat migration changed already updated snapshot");
   // Setting the setup log state to "applying" simulates an interrupted setup, and the live file
   // is edited after the commit. Restore must bring the stock snapshot back to OldSnapshot while
   // keeping the later live edit.
   string setup=mixed.Latest+"/setup.json";var log=DistributionProtocol.Json.Deserialize<DistributionSetupLog>(File.ReadAllText(At(mixed.Root,setup)));log.State="applying";Put(mixed.Root,setup,Bytes(DistributionProtocol.Json.Serialize(log)));Put(mixed.Root,mixed.Path,Bytes("later personal setting"));
   DistributionSetupJournal.Restore(mixed.Root);Check(FileTransaction.Equal(File.ReadAllBytes(At(mixed.Root,GraphicsProfileSync.PathFor("Stock"))),mixed.OldSnapshot),"Interrupted restore failed");Check(File.ReadAllText(At(mixed.Root,mixed.Path)).Contains("later personal setting"),"Restore changed live setting");mixed.PersonalIntact();
   passes.Add("PASS mixed available/unavailable sources commit, repeat and interrupted restore without overwriting live edits");
   // The corrupt cache must make Plan throw even though the live file holds the correct After
   // bytes.
   var corrupt=new Fixture(directory,"enbseries/integrity.fx",true,true);Put(corrupt.Root,corrupt.Cache,Bytes("corrupt immutable source"));Put(corrupt.Root,corrupt.Path,corrupt.After);Reject(()=>corrupt.Plan(),"Corrupt immutable cache was ignored");
   // With the cache repaired but the before backup corrupted, Plan must still throw.
   Put(corrupt.Root,corrupt.Cache,corrupt.After);Put(corrupt.Root,corrupt.BeforePath,Bytes("corrupt backup"));Reject(()=>corrupt.Plan(),"Corrupt before backup was ignored");corrupt.PersonalIntact();
   // Deleting the cache after Commit must make Restore throw even though the live file holds
   // After. The stock snapshot must stay at the committed after-image, meaning nothing was
   // written.
   var missing=new Fixture(directory,"enbseries/required.fx",true,true);var missingPlan=missing.Plan();missing.VerifyPlan(missingPlan);DistributionSetupJournal.Commit(missing.Root,missingPlan,null);File.Delete(At(missing.Root,missing.Cache));Put(missing.Root,missing.Path,missing.After);Reject(()=>DistributionSetupJournal.Restore(missing.Root),"Restore rebuilt required proof from mutable files");Check(FileTransaction.Equal(File.ReadAllBytes(At(missing.Root,GraphicsProfileSync.PathFor("Stock"))),missingPlan[0].After),"Rejected recovery performed partial writes");
   // Once the cache is put back, the same Restore succeeds.
   Put(missing.Root,missing.Cache,missing.After);DistributionSetupJournal.Restore(missing.Root);missing.PersonalIntact();
   passes.Add("PASS corrupt immutable sources/backups and missing required recovery evidence still reject before writes");
   NoDownloadSetup(directory,true);
   NoDownloadSetup(directory,false);
   passes.Add("PASS real zero-download ApplyAndConfigure repeats and injected verification failure with/without historical cache preserve FG, profiles and saves and clear pending markers");
   passes.Add("ALL PASS "+checks+" checks");
  }catch(Exception e){passes.Add("FAIL "+e);Environment.ExitCode=1;}
  // UTF8Encoding(true) writes a byte-order mark.
  File.WriteAllLines(Path.Combine(directory,"graphics-migration-resilience-results.txt"),passes,new UTF8Encoding(true));
 }
}
