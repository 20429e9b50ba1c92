/*
 * Tests separator merging for profile mod lists and the post-setup journal inside a GUID-named
 * sandbox under the given directory. Check counts every assertion in a static counter that Run
 * resets. On success the count is written to internal-revision-tests.txt and returned; on failure
 * the exception propagates to the caller. The steps run in order: pure Merge and Allowed checks,
 * then plan, commit and repeat, then restore, interrupted-apply recovery and a concurrent edit.
 */
using System;
using System.IO;
using System.Linq;

namespace IxleZo.Updater {
 internal static class InternalRevisionTests {
  static int count;
  /// <summary>
  /// The counter is incremented before the test, so a failing check is counted too.
  /// </summary>
  static void Check(bool value,string message){ count++; if(!value) throw new Exception(message); }
  static byte[] B(string value){ return FileTransaction.Bytes(value); }
  static void Put(string root,string path,string value){ FileTransaction.Write(DistributionProtocol.SafePath(root,path,true),B(value)); }

  internal static int Run(string directory){
   count=0; Directory.CreateDirectory(directory);

   string sandbox=Path.Combine(directory,"separator-fixture-"+Guid.NewGuid().ToString("N"));
   Directory.CreateDirectory(sandbox);
   string b=ProfileSeparators.Names[0],s=ProfileSeparators.Names[1];
   // Template order is First, Second, separator b, Third, separator s; the user list has different
   // activations, a leading BOM and a separator of its own.
   string template="# template\r\n+First\r\n-Second\r\n-"+b+"\r\n+Third\r\n-"+s+"\r\n";
   string user="\uFEFF# personal\r\n+User mod\r\n-First\r\n+Second\r\n-Third\r\n-Custom_separator\r\n";
   string merged=ProfileSeparators.Merge(user,template);
   // Each missing separator goes in disabled, right after the user row that precedes it in the
   // template, and every user row and activation is kept. So b follows "+Second" and s follows
   // "-Third".
   Check(merged==user.Replace("+Second\r\n","+Second\r\n-"+b+"\r\n").Replace("-Third\r\n","-Third\r\n-"+s+"\r\n"),"Exact profile preservation");
   Check(ProfileSeparators.Merge(merged,template)==merged,"Repeat is not idempotent");
   Check(ProfileSeparators.Merge("+Unrelated\n",template)=="+Unrelated\n","Unrelated sections inserted");
   // A final row without a line ending is left alone.
   Check(ProfileSeparators.Merge("+First",template)=="+First","Unterminated row changed");
   // Allowed must accept exactly the merge result and reject a changed activation, an enabled or
   // duplicate separator, traversal, another file, an unknown marker directory, an overwritten
   // custom marker and undecodable old bytes.
   Check(ProfileSeparators.Allowed("MO2/profiles/Hero/modlist.txt",B(user),B(merged)),"Valid migration rejected");
   Check(!ProfileSeparators.Allowed("MO2/profiles/Hero/modlist.txt",B(user),B(merged.Replace("-First","+First"))),"Changed activation allowed");
   Check(!ProfileSeparators.Allowed("MO2/profiles/Hero/modlist.txt",B(user),B(merged.Replace("-"+b,"+"+b))),"New enabled separator allowed");
   Check(!ProfileSeparators.Allowed("MO2/profiles/../modlist.txt",B(user),B(merged)),"Traversal accepted");
   Check(!ProfileSeparators.Allowed("MO2/profiles/Hero/plugins.txt",B(user),B(merged)),"Plugin changes accepted");
   Check(!ProfileSeparators.Allowed("MO2/profiles/Hero/modlist.txt",B(user),B(merged+"-"+b+"\r\n")),"Duplicate accepted");
   Check(!ProfileSeparators.Allowed("MO2/mods/Other_separator/separator.marker",null,B("VELRELIX MO2 separator\n")),"Unknown directory accepted");
   Check(!ProfileSeparators.Allowed("MO2/mods/"+b+"/separator.marker",B("custom"),B("VELRELIX MO2 separator\n")),"Custom marker overwritten");
   Check(!ProfileSeparators.Allowed("MO2/profiles/Hero/modlist.txt",new byte[]{0xff},B("�\n-"+b+"\n")),"Invalid UTF8 accepted");
   string partial="+Third\n-"+s+"\n-First\n+User\n";
   // With Second absent, b is anchored to First, the nearest earlier template row present. s
   // already exists, and the LF endings and reordered rows stay as they are.
   Check(ProfileSeparators.Merge(partial,template)==partial.Replace("-First\n","-First\n-"+b+"\n"),"Partial/reordered LF profile changed");
   Check(!ModSettings.Options.Any(o=>o.Id=="serana-voice" || o.File=="IxleZo/SeranaVoice"),"Retired voice selector exposed");

   Put(sandbox,"IxleZo/Defaults/Profile/modlist.txt",template);
   Put(sandbox,"MO2/profiles/Hero/modlist.txt",user);
   Put(sandbox,"MO2/profiles/Other/modlist.txt","+Unrelated\n");
   Put(sandbox,"MO2/profiles/Hero/plugins.txt","*Keep.esp\n");
   Put(sandbox,"MO2/profiles/Hero/saves/Hero.ess","SAVE");
   var plan=ProfileSeparators.Plan(sandbox);
   // The plan must hold exactly 21 changes, each of them accepted by Allowed.
   Check(plan.Count==21,"Missing directory seeds/profile repair");
   Check(plan.All(c=>ProfileSeparators.Allowed(c.Path,c.Before,c.After)),"Unapproved plan paths");
   DistributionSetupJournal.CommitPost(sandbox,plan);
   // The committed modlist must equal the merge result without its leading BOM.
   Check(File.ReadAllText(DistributionProtocol.SafePath(sandbox,"MO2/profiles/Hero/modlist.txt",true))==merged.TrimStart('\uFEFF'),"Commit did not preserve expected profile");
   // Planning again after the commit must find nothing to write, and the plugins and save files
   // must keep their content.
   Check(ProfileSeparators.Plan(sandbox).Count==0,"Repeat has writes");
   Check(File.ReadAllText(DistributionProtocol.SafePath(sandbox,"MO2/profiles/Hero/plugins.txt",true))=="*Keep.esp\n","Plugins changed");
   Check(File.ReadAllText(DistributionProtocol.SafePath(sandbox,"MO2/profiles/Hero/saves/Hero.ess",true))=="SAVE","Save changed");

   // Restore removes absent seed paths and preserves bytes; an interrupted
   // apply is recovered by its exact persisted plan, not by a pattern guess.
   DistributionSetupJournal.Restore(sandbox);
   // Restore must bring back the original bytes, BOM included, and remove what the commit created,
   // so planning yields 21 changes again.
   Check(FileTransaction.Equal(File.ReadAllBytes(DistributionProtocol.SafePath(sandbox,"MO2/profiles/Hero/modlist.txt",true)),B(user)),"Rollback byte preservation");
   Check(ProfileSeparators.Plan(sandbox).Count==21,"Rollback did not restore absent markers");
   var interrupted=ProfileSeparators.Plan(sandbox);
   string intent=".velrelix-update/post-setup/9999-interrupted.json";
   // The journal stores the whole plan in the "applying" state, with base64 contents and null kept
   // for absent files. Only the first change is then written, simulating a stop mid-apply, and
   // RecoverPost must return the sandbox to its pre-apply state.
   var log=new DistributionSetupLog{State="applying",Files=interrupted.Select(c=>new DistributionSetupEntry{Path=c.Path,Before=c.Before==null?null:Convert.ToBase64String(c.Before),After=c.After==null?null:Convert.ToBase64String(c.After)}).ToArray()};
   Put(sandbox,intent,DistributionProtocol.Json.Serialize(log));
   FileTransaction.Write(DistributionProtocol.SafePath(sandbox,interrupted[0].Path,true),interrupted[0].After);
   DistributionSetupJournal.RecoverPost(sandbox);
   Check(ProfileSeparators.Plan(sandbox).Count==21,"Interrupted repair not rolled back");

   // A concurrent edit between planning and commit is refused before any
   // writer changes the file the user edited.
   var stale=ProfileSeparators.Plan(sandbox);
   // Editing the file after planning leaves the stale plan's Before out of date, so CommitPost
   // must throw IOException and keep the late edit.
   Put(sandbox,"MO2/profiles/Hero/modlist.txt",user+"+Late edit\r\n");
   bool concurrent=false; try{ DistributionSetupJournal.CommitPost(sandbox,stale); }catch(IOException){ concurrent=true; }
   Check(concurrent,"Concurrent profile edit accepted");
   Check(File.ReadAllText(DistributionProtocol.SafePath(sandbox,"MO2/profiles/Hero/modlist.txt",true)).Contains("+Late edit"),"Concurrent edit lost");

   File.WriteAllText(Path.Combine(directory,"internal-revision-tests.txt"),"PASS "+count+" checks; cosmetic profiles, durable rollback, concurrent edit protection, retired UI. No game run.");
   return count;
  }
 }
}
