/*
 * Runs an end-to-end self-check of the collection-fixes profile repair against throwaway copies of
 * a mod setup and writes a pass/fail report. Each scenario builds its own fixture root under one
 * shared work folder and seeds MO2 profiles with Hero. It snapshots their bytes, then drives
 * CollectionFixes.PlanAll and the DistributionSetupJournal commit, recover and restore calls.
 * Results are checked with Same for byte equality or with Reject for an expected IOException. The
 * first failing Check throws into the outer catch, which writes the passes gathered so far and
 * sets exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal static class CollectionFixesTests {
 /// <summary>
 /// Relative path used twice: to read the plugin from the real root, and to place a copy of it
 /// inside every fixture.
 /// </summary>
 const string PatchEsp="MO2/mods/Velrelix - Ivarstead Terrace Material Fix/Velrelix - Ivarstead Terrace Material Fix.esp";
 static void Check(bool ok,string why){if(!ok)throw new Exception(why);}
 /// <summary>
 /// Every fixture path is resolved under its root by DistributionProtocol.SafePath before any read
 /// or write.
 /// </summary>
 static string At(string root,string path){return DistributionProtocol.SafePath(root,path,true);}
 static void Put(string root,string path,string text){FileTransaction.Write(At(root,path),FileTransaction.Bytes(text));}
 static byte[] Read(string root,string path){return FileTransaction.Read(At(root,path));}
 /// <summary>
 /// Passes only when the action throws IOException; any other exception type escapes and fails the
 /// whole run, and a normal return fails with why.
 /// </summary>
 static void Reject(Action action,string why){bool rejected=false;try{action();}catch(IOException){rejected=true;}Check(rejected,why);}
 /// <summary>
 /// With "\n" this yields "# hero plugin choices\n*&lt;each required
 /// plugin&gt;\n*UnrelatedQuest.esp\nOptionalPlayerChoice.esp\n": every master is enabled, one
 /// unrelated plugin stays disabled, and the patch is absent so the repair has something to append.
 /// </summary>
 static string Plugins(string newline){return "# hero plugin choices"+newline+string.Join(newline,CollectionFixes.RequiredPlugins.Select(p=>"*"+p))+newline+"*UnrelatedQuest.esp"+newline+"OptionalPlayerChoice.esp"+newline;}
 /// <summary>
 /// The newline parameter lets CRLF and LF profiles be tested. The marker flag decides whether
 /// ixlezo-profile.json is written; the personal profile has none yet must still be planned.
 /// </summary>
 static void Hero(string root,string name,string newline="\r\n",bool marker=true){
  string prefix="MO2/profiles/"+name+"/";
  // The leading BOM and comment must survive the repair, and the disabled OptionalPlayerChoice
  // must stay disabled.
  Put(root,prefix+"modlist.txt","\uFEFF# preserve comments"+newline+"+UnrelatedHighPriority"+newline+"-OptionalPlayerChoice"+newline+"+UnrelatedLowPriority"+newline);
  Put(root,prefix+"plugins.txt",Plugins(newline));
  Put(root,prefix+"loadorder.txt",Plugins(newline).Replace("*",""));
  // The ini and save sentinels are never meant to change and are compared byte for byte after
  // every stage.
  Put(root,prefix+"Skyrim.ini","[Gameplay]\r\nKeep=hero-specific\r\n");
  Put(root,prefix+"saves/Hero.ess","save sentinel");
  Put(root,prefix+"saves/Hero.skse","cosave sentinel");
  if(marker)Put(root,prefix+"ixlezo-profile.json","{\"label\":\"Player name\",\"ordinator\":true}");
  // Only the first hero seeded in a fixture fills the default profile copies, because each file is
  // copied only when missing.
  foreach(string file in new string[]{"modlist.txt","plugins.txt","loadorder.txt"}){
   if(Read(root,"IxleZo/Defaults/Profile/"+file)==null)FileTransaction.Write(At(root,"IxleZo/Defaults/Profile/"+file),Read(root,prefix+file));
  }
  // The first hero becomes the selected launcher profile unless a test overwrites this file.
  if(Read(root,"_CodexNotes/launcher-profile.txt")==null)Put(root,"_CodexNotes/launcher-profile.txt",name);
 }
 /// <summary>
 /// Keys are relative paths for seven files per hero. A missing file is stored as Read's null, so a
 /// rollback must delete files the repair created.
 /// </summary>
 static Dictionary<string,byte[]> Snapshot(string root,params string[] heroes){
  return heroes.SelectMany(h=>new string[]{"modlist.txt","plugins.txt","loadorder.txt","Skyrim.ini","saves/Hero.ess","saves/Hero.skse","ixlezo-profile.json"}.Select(f=>"MO2/profiles/"+h+"/"+f)).ToDictionary(p=>p,p=>Read(root,p));
 }
 static void Same(string root,Dictionary<string,byte[]> expected,string why){Check(expected.All(p=>FileTransaction.Equal(Read(root,p.Key),p.Value)),why);}
 /// <summary>
 /// Gives each scenario an isolated root containing only the pinned plugin, so scenarios cannot see
 /// each other's profiles.
 /// </summary>
 static string Fixture(string work,string name,byte[] plugin){string dir=Path.Combine(work,name);FileTransaction.Write(At(dir,PatchEsp),plugin);return dir;}
 public static void Run(string root){
  // The GUID makes a new work folder per run; the folder is kept and its path is written to the
  // report.
  string work=At(root,"_CodexNotes/collection-fixes-"+Guid.NewGuid().ToString("N"));
  string report=At(root,"_CodexNotes/collection-fixes-tests.txt");
  List<string> results=new List<string>();
  Directory.CreateDirectory(work);
  try{
   byte[] plugin=Read(root,PatchEsp);
   // The fixture plugin must match a pinned length and hash before any scenario runs.
   Check(plugin!=null&&plugin.Length==81370&&DistributionProtocol.Hash(plugin)=="913e2fc06c2fcb44c8736c5ef713f4d045ce2549f823508d7c74da95dfc77835","Reviewed terrain ESP fixture missing");
   string existing="IxleZo - Existing";
   string restored="IxleZo - Restored";
   string personal="Velrelix 2.2 - Personal 18+";
   string foreign="Unmanaged foreign";
   string diagnostic="IxleZo - Diagnostic";
   string test=Fixture(work,"managed",plugin);
   Hero(test,existing,"\r\n",true);
   Hero(test,personal,"\n",false);
   Hero(test,foreign,"\r\n",true);
   Hero(test,diagnostic,"\r\n",true);
   // Replaces the diagnostic hero's marker with a diagnostic flag, which must exclude that profile
   // from planning.
   Put(test,"MO2/profiles/"+diagnostic+"/ixlezo-profile.json","{\"diagnostic\":true}");
   Put(test,"_CodexNotes/launcher-profile.txt",existing);
   Dictionary<string,byte[]> before=Snapshot(test,existing,personal,foreign,diagnostic);
   byte[] launcher=Read(test,"_CodexNotes/launcher-profile.txt");
   // An ordinary setup stage that creates ModOrganizer.ini is committed first. Later checks can
   // then prove the post-setup stage keeps setup.json and that Restore unwinds both stages.
   DistributionSetupJournal.Commit(test,new FileChange[]{new FileChange("MO2/ModOrganizer.ini",null,FileTransaction.Bytes("[General]\r\nKeep=original setup\r\n"))},null);
   byte[] setupJournal=Read(test,".velrelix-update/setup.json");
   FileChange[] plan=CollectionFixes.PlanAll(test);
   // Six changes are three list files for each of the two managed profiles, existing and personal;
   // foreign and diagnostic contribute none.
   Check(plan.Length==6,"Managed/default profiles were not both planned, or foreign/diagnostic profile was included");
   Check(plan.All(c=>CollectionFixes.AllowedProfileChange(test,c.Path,c.Before,c.After)),"Generated repair escaped narrow journal allowlist");
   DistributionSetupJournal.CommitPost(test,plan);
   Check(FileTransaction.Equal(setupJournal,Read(test,".velrelix-update/setup.json")),"Post-setup repair overwrote old updater journal");
   foreach(string hero in new string[]{existing,personal}){
    string prefix="MO2/profiles/"+hero+"/";
    string newline=hero==existing?"\r\n":"\n";
    string modlist=FileTransaction.Decode(Read(test,prefix+"modlist.txt"));
    string plugins=FileTransaction.Decode(Read(test,prefix+"plugins.txt"));
    // In modlist.txt a line higher up wins priority, so the patch mod must appear above the first
    // unrelated entry.
    Check(modlist.IndexOf("+Velrelix - Ivarstead Terrace Material Fix",StringComparison.Ordinal)<modlist.IndexOf("+UnrelatedHighPriority",StringComparison.Ordinal),"Technical mod does not win priority");
    Check(plugins.EndsWith("*Velrelix - Ivarstead Terrace Material Fix.esp"+newline),"Patch is not after its masters");
    // The whole file must equal the seeded text plus one appended line in the profile's own
    // newline style, with no BOM added.
    Check(FileTransaction.Equal(Read(test,prefix+"plugins.txt"),FileTransaction.Bytes(Plugins(newline)+"*Velrelix - Ivarstead Terrace Material Fix.esp"+newline)),"Repair changed existing plugin text or added an unwanted BOM");
    foreach(string kept in new string[]{"Skyrim.ini","saves/Hero.ess","saves/Hero.skse","ixlezo-profile.json"})
     Check(FileTransaction.Equal(Read(test,prefix+kept),before[prefix+kept]),"Hero settings/save/metadata changed");
   }
   Same(test,before.Where(p=>p.Key.Contains("/"+foreign+"/")||p.Key.Contains("/"+diagnostic+"/")).ToDictionary(p=>p.Key,p=>p.Value),"Unmanaged/diagnostic hero changed");
   // A second PlanAll after commit must return nothing, and the selected launcher profile must be
   // untouched.
   Check(FileTransaction.Equal(launcher,Read(test,"_CodexNotes/launcher-profile.txt"))&&CollectionFixes.PlanAll(test).Length==0,"Repair changed selected hero or is not idempotent");
   Hero(test,restored,"\r\n",true);
   Dictionary<string,byte[]> later=Snapshot(test,restored);
   DistributionSetupJournal.CommitPost(test,CollectionFixes.PlanAll(test));
   // The later commit must add a second journal file under post-setup rather than replace the
   // first.
   Check(Directory.GetFiles(At(test,".velrelix-update/post-setup"),"*.json").Length==2,"Later restored hero overwrote the first post-setup backup");
   // One Restore must undo both post-setup stages and then the original setup stage, deleting the
   // ModOrganizer.ini it created.
   DistributionSetupJournal.Restore(test);
   Same(test,before,"Combined post-setup rollback lost original profile bytes");
   Same(test,later,"Later hero rollback lost bytes");
   Check(Read(test,"MO2/ModOrganizer.ini")==null,"Original setup rollback did not follow post-setup rollback");
   // A second Restore on the rolled-back fixture must not throw, since any exception fails the
   // run.
   DistributionSetupJournal.Restore(test);
   results.Add("PASS existing/default/restored heroes; CRLF/LF/BOM and unrelated choices/settings/saves preserved; old updater journal retained; repeat and append-only multi-stage exact rollback");

   test=Fixture(work,"retained-broken",plugin);
   Hero(test,existing,"\r\n",true);
   Hero(test,restored,"\r\n",true);
   // The restored profile is made invalid, with a duplicated mod line and the patch active without
   // its masters.
   Put(test,"MO2/profiles/"+restored+"/modlist.txt","+Broken retained\r\n+Broken retained\r\n");
   Put(test,"MO2/profiles/"+restored+"/plugins.txt","*Velrelix - Ivarstead Terrace Material Fix.esp\r\n");
   Dictionary<string,byte[]> retained=Snapshot(test,restored);
   plan=CollectionFixes.PlanAll(test);
   // Left unselected, that broken profile is skipped, so only the three files of the existing
   // profile are planned.
   Check(plan.Length==3&&plan.All(c=>c.Path.StartsWith("MO2/profiles/"+existing+"/",StringComparison.Ordinal)),"Retained broken profile entered automatic maintenance");
   DistributionSetupJournal.CommitPost(test,plan);
   Same(test,retained,"Retained broken profile changed");
   // Selecting the broken profile forces validation, which must throw.
   Put(test,"_CodexNotes/launcher-profile.txt",restored);
   Reject(()=>CollectionFixes.PlanAll(test),"Selected broken profile bypassed dependency validation");
   results.Add("PASS retained broken profiles are untouched; explicitly selected broken profile still rejects invalid active dependencies");

   test=Fixture(work,"missing-order",plugin);
   Hero(test,existing,"\r\n",true);
   // Deleting loadorder.txt makes the snapshot record null for it, so the rollback check at the
   // end needs the rebuilt file removed again.
   File.Delete(At(test,"MO2/profiles/"+existing+"/loadorder.txt"));
   before=Snapshot(test,existing);
   DistributionSetupJournal.CommitPost(test,CollectionFixes.PlanAll(test));
   Check(File.ReadAllText(At(test,"MO2/profiles/"+existing+"/loadorder.txt")).StartsWith(CollectionFixes.RequiredPlugins[0]+"\r\n",StringComparison.Ordinal),"Missing loadorder lost the first master name or acquired a BOM");
   DistributionSetupJournal.Restore(test);
   Same(test,before,"Missing loadorder was not removed on exact rollback");
   results.Add("PASS absent optional loadorder rebuilt from existing plugin order and removed on rollback");

   test=Fixture(work,"dependency-and-integrity",plugin);
   Hero(test,existing,"\r\n",true);
   string pluginsPath="MO2/profiles/"+existing+"/plugins.txt";
   string modlistPath="MO2/profiles/"+existing+"/modlist.txt";
   // Disables the second required plugin by dropping its star; the repair must plan nothing rather
   // than re-enable it.
   Put(test,pluginsPath,Plugins("\r\n").Replace("*"+CollectionFixes.RequiredPlugins[1],CollectionFixes.RequiredPlugins[1]));
   before=Snapshot(test,existing);
   Check(CollectionFixes.PlanAll(test).Length==0,"Repair enabled a disabled town/roads dependency");
   Same(test,before,"Dependency choice changed");
   // The patch is now active while a master is disabled, which must be rejected.
   Put(test,pluginsPath,File.ReadAllText(At(test,pluginsPath))+"*Velrelix - Ivarstead Terrace Material Fix.esp\r\n");
   Reject(()=>CollectionFixes.PlanAll(test),"Active patch accepted with disabled master");
   Put(test,pluginsPath,Plugins("\r\n"));
   // The patch mod listed twice, once enabled and once disabled, must be rejected.
   Put(test,modlistPath,"+Velrelix - Ivarstead Terrace Material Fix\r\n-Velrelix - Ivarstead Terrace Material Fix\r\n");
   Reject(()=>CollectionFixes.PlanAll(test),"Duplicate patch mods accepted");
   // Reseeding restores valid profiles so that only the corrupted payload can cause the next
   // rejection.
   Hero(test,existing,"\r\n",true);
   FileTransaction.Write(At(test,PatchEsp),FileTransaction.Bytes("wrong ESP"));
   before=Snapshot(test,existing);
   Reject(()=>CollectionFixes.PlanAll(test),"Wrong payload hash accepted");
   Same(test,before,"Wrong payload modified profiles");
   // With the payload absent, PlanAll must return an empty plan without throwing.
   File.Delete(At(test,PatchEsp));
   Check(CollectionFixes.PlanAll(test).Length==0,"Old install without patch payload cannot open");
   results.Add("PASS disabled parent gameplay choice retained; active patch with missing master and duplicate patch rejected; payload exact-hash enforcement; absent old-install payload is read-only no-op");

   test=Fixture(work,"journal-guards",plugin);
   Hero(test,existing,"\r\n",true);
   plan=CollectionFixes.PlanAll(test);
   before=Snapshot(test,existing);
   // plan[0] is taken as the modlist change; also enabling OptionalPlayerChoice must fall outside
   // the journal allowlist.
   FileChange bad=new FileChange(plan[0].Path,plan[0].Before,FileTransaction.Bytes(FileTransaction.Decode(plan[0].After).Replace("-OptionalPlayerChoice","+OptionalPlayerChoice")));
   Reject(()=>DistributionSetupJournal.CommitPost(test,new FileChange[]{bad}),"Profile journal allowed unrelated gameplay toggle");
   string save="MO2/profiles/"+existing+"/saves/Hero.ess";
   Reject(()=>DistributionSetupJournal.CommitPost(test,new FileChange[]{new FileChange(save,Read(test,save),FileTransaction.Bytes("overwrite save"))}),"Profile journal allowed save write");
   Same(test,before,"Rejected journal changed profiles");
   // A user edit made after planning makes the plan's Before bytes stale, so the commit must fail
   // with nothing written.
   Put(test,pluginsPath,Plugins("\r\n")+"*NewUserChoice.esp\r\n");
   Dictionary<string,byte[]> current=Snapshot(test,existing);
   Reject(()=>DistributionSetupJournal.CommitPost(test,plan),"Stale profile plan overwrote concurrent edit");
   Same(test,current,"Stale plan partially applied");
   Hero(test,existing,"\r\n",true);
   plan=CollectionFixes.PlanAll(test);
   before=Snapshot(test,existing);
   // Holding plugins.txt open with FileShare.Read blocks writes; the commit must fail and undo the
   // modlist write that precedes it.
   using(FileStream busy=new FileStream(At(test,pluginsPath),FileMode.Open,FileAccess.Read,FileShare.Read)){
    Reject(()=>DistributionSetupJournal.CommitPost(test,plan),"Locked plugin file accepted");
   }
   Same(test,before,"Failed post-setup write did not roll back preceding modlist write");
   results.Add("PASS narrow profile journal rejects unrelated gameplay and save writes; stale plans and locked-file partial-write rollback preserve exact prior bytes");

   test=Fixture(work,"unchanged-source-guards",plugin);
   Hero(test,existing,"\r\n",true);
   DistributionSetupJournal.CommitPost(test,CollectionFixes.PlanAll(test));
   // Disabling the patch mod after a commit makes the next plan touch only modlist.txt.
   Put(test,modlistPath,File.ReadAllText(At(test,modlistPath)).Replace("+Velrelix - Ivarstead Terrace Material Fix","-Velrelix - Ivarstead Terrace Material Fix"));
   plan=CollectionFixes.PlanAll(test);
   Check(plan.Length==1&&plan[0].Path==modlistPath,"Prerequisite-source fixture should change only modlist");
   // The plugin prerequisite is broken after planning, so the commit must recheck files it does
   // not itself write.
   Put(test,pluginsPath,File.ReadAllText(At(test,pluginsPath)).Replace("*"+CollectionFixes.RequiredPlugins[0],CollectionFixes.RequiredPlugins[0]));
   current=Snapshot(test,existing);
   Reject(()=>DistributionSetupJournal.CommitPost(test,plan),"Unchanged plugin prerequisite was not rechecked");
   Same(test,current,"Prerequisite source race wrote modlist");
   Put(test,pluginsPath,Plugins("\r\n")+"*Velrelix - Ivarstead Terrace Material Fix.esp\r\n");
   plan=CollectionFixes.PlanAll(test);
   // Changing the payload after planning must also be caught at commit time.
   FileTransaction.Write(At(test,PatchEsp),FileTransaction.Bytes("changed after planning"));
   current=Snapshot(test,existing);
   Reject(()=>DistributionSetupJournal.CommitPost(test,plan),"Payload identity changed after planning without rejection");
   Same(test,current,"Changed payload wrote a profile");
   results.Add("PASS unchanged prerequisite plugins and pinned ESP are revalidated before committing a modlist-only plan");

   test=Fixture(work,"interruption",plugin);
   Hero(test,existing,"\r\n",true);
   plan=CollectionFixes.PlanAll(test);
   before=Snapshot(test,existing);
   // Hand-builds a journal in the applying state and applies only the first planned file. This
   // simulates an interrupted commit that RecoverPost must return to the before bytes.
   DistributionSetupLog interrupted=new DistributionSetupLog{State="applying",Files=plan.Select(c=>new DistributionSetupEntry{Path=c.Path,Before=c.Before==null?null:Convert.ToBase64String(c.Before),After=Convert.ToBase64String(c.After)}).ToArray()};
   Put(test,".velrelix-update/post-setup/0001.json",DistributionProtocol.Json.Serialize(interrupted));
   FileTransaction.Write(At(test,plan[0].Path),plan[0].After);
   DistributionSetupJournal.RecoverPost(test);
   Same(test,before,"Interrupted post-setup operation was not recovered");
   DistributionSetupJournal.CommitPost(test,CollectionFixes.PlanAll(test));
   // A player edit made after the commit must block Restore, leaving every profile file as edited.
   Put(test,pluginsPath,File.ReadAllText(At(test,pluginsPath))+"*LaterPlayerEdit.esp\r\n");
   current=Snapshot(test,existing);
   Reject(()=>DistributionSetupJournal.Restore(test),"Rollback overwrote later player edit");
   Same(test,current,"Rejected rollback partially changed another profile file");
   results.Add("PASS interrupted durable journal recovery and retry; later player edit blocks rollback without overwriting it");
   File.WriteAllLines(report,results.Concat(new string[]{"ALL PASS",work,"No live game files, saves or rendered gameplay tested."}));
  }catch(Exception x){
   File.WriteAllLines(report,results.Concat(new string[]{"FAIL: "+x,work}));
   Environment.ExitCode=1;
  }
 }
}
