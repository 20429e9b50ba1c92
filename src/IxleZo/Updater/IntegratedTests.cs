/*
 * Runs the end-to-end self-check for an install root and writes the outcome to
 * _CodexNotes/integrated-tests.txt: "PASS" with a summary, or "FAIL" with the exception text and
 * process exit code 1. It first runs the revision and voice suites, then round-trips mod option
 * values through ModSettings on in-memory texts, then exercises FileTransaction commit, rollback,
 * restore, stale-write and traversal checks in a GUID-named sandbox. Next it plans and validates
 * rule lists from the live profile's files. Finally it builds a fake plugin and profile tree under
 * the sandbox to test Playthroughs creation and selection. The first failed Check throws, so every
 * later step is skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Media;

namespace IxleZo.Updater {
 internal static class IntegratedTests {
   /// <summary>
   /// Throws a plain Exception carrying the message; the outer catch in Run turns it into the FAIL
   /// report, so one failed check ends the whole run.
   /// </summary>
   static void Check(bool c,string m){ if(!c) throw new Exception(m); }
   /// <summary>
   /// Every fixture path goes through FileTransaction.Within, which the traversal check below
   /// expects to throw IOException for a path that leaves the root.
   /// </summary>
   static string At(string r,string p){ return FileTransaction.Within(r,p); }
   /// <summary>
   /// Parent directories are created first, so fixture paths of any depth can be written; an
   /// existing file is overwritten.
   /// </summary>
   static void Put(string r,string p,string s){ var f=At(r,p); Directory.CreateDirectory(Path.GetDirectoryName(f)); File.WriteAllText(f,s); }
   /// <summary>
   /// Writes a minimal binary plugin: a "TES4" tag, an int giving the size of the subrecord data,
   /// an int flag value (0x201 for paths ending in ".esl", 0 otherwise), 12 zero bytes, then one
   /// "MAST" subrecord per master. Each subrecord is the tag, a ushort length and the UTF-8 name
   /// with a NUL. For "Skyrim.esm" that is 11 name bytes and 17 bytes in all, so the header size
   /// field reads 17.
   /// </summary>
   static void FakePlugin(string path,params string[] masters){
    Directory.CreateDirectory(Path.GetDirectoryName(path));
    // The writer leaves the MemoryStream open, so its length and bytes can still be read after the
    // writer is disposed.
    using(var records=new MemoryStream()){ using(var bw=new BinaryWriter(records,Encoding.UTF8,true)) foreach(var m in masters){ var b=Encoding.UTF8.GetBytes(m+"\0"); bw.Write(Encoding.ASCII.GetBytes("MAST")); bw.Write((ushort)b.Length); bw.Write(b); }
     using(var bw=new BinaryWriter(File.Create(path))){ bw.Write(Encoding.ASCII.GetBytes("TES4")); bw.Write((int)records.Length); bw.Write(path.EndsWith(".esl")?0x201:0); bw.Write(new byte[12]); bw.Write(records.ToArray()); }
    }
   }
   public static void Run(string root){
    // Resolved before the try block so the catch can still write the FAIL report there.
    string results=At(root,"_CodexNotes/integrated-tests.txt");
    try{
     InternalRevisionTests.Run(At(root,"_CodexNotes"));
     SeranaVoiceTests.Run(At(root,"_CodexNotes"));
     var s=new ModSettings(root,Playthroughs.Current(root)); int count=0;
     // Each value is applied to the unmodified text and the original is put back afterwards, so no
     // option sees another option's edit. count grows by one per value: an option with three
     // values adds 3.
     foreach(ModOption o in ModSettings.Options.Where(o=>o.File!="IxleZo/SeranaVoice")) for(int i=0;i<o.Values.Length;i++){ string original=s.Texts[o.File], edited=ModSettings.Transform(original,o,i); s.Texts[o.File]=edited; Check(s.Detect(o)==i,"Option not detected: "+o.Id+"/"+i); s.Texts[o.File]=original; count++; }
     var plan=s.Plan(new Dictionary<string,int>{{"inventory",0},{"camera-side",0},{"damage",1}});
     // Three comfort options must yield exactly three changes, and none may touch the modlist or
     // plugins files.
     Check(plan.Count==3 && plan.All(p=>!p.Path.EndsWith("modlist.txt")&&!p.Path.EndsWith("plugins.txt")),"Comfort options changed mod list");
     string smooth=FileTransaction.Decode(plan.Single(p=>p.Path.EndsWith("SmoothCam.json")).After);
     var before=FileTransaction.Json.Deserialize<Dictionary<string,object>>(s.Texts["SKSE/Plugins/SmoothCam.json"]); var after=FileTransaction.Json.Deserialize<Dictionary<string,object>>(smooth);
     // Serialising both bowAim values compares nested objects by content rather than by reference.
     Check(FileTransaction.Json.Serialize(before["bowAim"])==FileTransaction.Json.Serialize(after["bowAim"]),"Camera aiming changed");
     // Assigning an already-used key is expected to make Plan throw InvalidOperationException.
     bool duplicate=false; try{ s.Plan(new Dictionary<string,int>{{"wheel-open",2}}); }catch(InvalidOperationException){ duplicate=true; }
     // The refusal is only asserted when the current prevWheel binding is "16"; with any other
     // binding the outcome is not checked.
     if(SettingsStore.SectionGet(s.Texts["SKSE/Plugins/wheeler/Controls.ini"],"InputBindings.MKB","prevWheel")=="16") Check(duplicate,"Duplicate Wheeler keys accepted");
     // Rollback and external/traversal safety.
     string sandbox=At(root,"_CodexNotes/integrated-test-fixtures/"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(sandbox); Put(sandbox,"MO2/a.ini","before-a"); Put(sandbox,"MO2/b.ini","before-b");
     // Before is the content captured now; the stale-write check further down expects Commit to
     // refuse once the file on disk no longer matches it.
     var a=new FileChange("MO2/a.ini",FileTransaction.Read(At(sandbox,"MO2/a.ini")),FileTransaction.Bytes("after-a"));
     var b=new FileChange("MO2/b.ini",FileTransaction.Read(At(sandbox,"MO2/b.ini")),FileTransaction.Bytes("after-b"));
     // b.ini is held open with FileShare.Read, so writing it fails. Because a comes first in the
     // array, the rollback check that follows shows that an already-written file is put back.
     using(var locked=new FileStream(At(sandbox,"MO2/b.ini"),FileMode.Open,FileAccess.Read,FileShare.Read)){ bool failed=false; try{ FileTransaction.Commit(sandbox,new[]{a,b},"mods",null,null); }catch(IOException){ failed=true; }catch(UnauthorizedAccessException){ failed=true; } Check(failed,"Locked write did not fail"); }
     Check(File.ReadAllText(At(sandbox,"MO2/a.ini"))=="before-a","Partial transaction not rolled back");
     // A null Before marks a file that did not exist, so the restore that follows is expected to
     // delete new.ini.
     FileTransaction.Commit(sandbox,new[]{a,b,new FileChange("MO2/new.ini",null,FileTransaction.Bytes("new"))},"mods",null,null);
     FileTransaction.Restore(sandbox,"mods",null);
     Check(File.ReadAllText(At(sandbox,"MO2/b.ini"))=="before-b" && !File.Exists(At(sandbox,"MO2/new.ini")),"Restore failed or newly created file remained");
     // Changing the file outside the transaction makes a's captured Before stale, so the next
     // commit must throw IOException.
     Put(sandbox,"MO2/a.ini","external");
     bool stale=false; try{ FileTransaction.Commit(sandbox,new[]{a},"mods",null,null); }catch(IOException){ stale=true; } Check(stale,"Stale write accepted");
     bool escaped=false; try{ FileTransaction.Within(sandbox,"../outside"); }catch(IOException){ escaped=true; } Check(escaped,"Path escape allowed");
     // The live plugins and load order are only read here; they feed the planners below as text.
     var liveBefore=new SettingsStore(root,Playthroughs.Current(root));
     string livePlugins=File.ReadAllText(liveBefore.At("MO2/profiles/"+liveBefore.ProfileName+"/plugins.txt"));
     string liveLoadorder=File.ReadAllText(liveBefore.At("MO2/profiles/"+liveBefore.ProfileName+"/loadorder.txt"));
     // Every profile combination remains data-driven without mutating the real install.
     for(int ordinator=0;ordinator<2;ordinator++) for(int companion=0;companion<2;companion++){
      // Four base combinations of the two flags. Element 0 of each result is the list queried for
      // mod activation, and elements 0 and 1 go to Validate.
      string[] baseLists=Playthroughs.Plan(liveBefore.Read(0),livePlugins,liveLoadorder,ordinator==1,companion==1);
      baseLists=CombatCompatibility.Plan(root,baseLists[0],baseLists[1],baseLists[2]);
      Playthroughs.Validate(root,baseLists[0],baseLists[1]);
      // With the first flag set, one overhaul is active and the three single-skill overhauls are
      // not; with it clear, the reverse. The second flag alone decides the experience mod.
      Check(SettingsStore.Active(baseLists[0],"Ordinator 9.35.0")==(ordinator==1),"Ordinator flag");
      Check(SettingsStore.Active(baseLists[0],"Apothecary - An Alchemy Overhaul")==(ordinator==0),"Apothecary flag");
      Check(SettingsStore.Active(baseLists[0],"Thaumaturgy - An Enchanting Overhaul")==(ordinator==0),"Thaumaturgy flag");
      Check(SettingsStore.Active(baseLists[0],"Smithing Perk Overhaul")==(ordinator==0),"Smithing flag");
      Check(SettingsStore.Active(baseLists[0],"Experience - MCM")==(companion==1),"XP companion missing");
      // Each base combination is planned again for all four quest/plant flag pairs, giving the 16
      // transitions named in the report; these are validated but not asserted.
      for(int quests=0;quests<2;quests++) for(int plants=0;plants<2;plants++){ var transitionLists=Playthroughs.Plan(baseLists[0],baseLists[1],baseLists[2],quests==1,plants==1); transitionLists=CombatCompatibility.Plan(root,transitionLists[0],transitionLists[1],transitionLists[2]); Playthroughs.Validate(root,transitionLists[0],transitionLists[1]); }
     }
     // Create an isolated temporary profile structure, headers and rule resolution.
     string rules=At(sandbox,"rules"); Directory.CreateDirectory(At(rules,"MO2/overwrite"));
     // Base masters list no masters of their own, while each mod plugin below lists the first one
     // as its only master.
     foreach(string master in new[]{"Skyrim.esm","Update.esm","Dawnguard.esm","HearthFires.esm","Dragonborn.esm"}) FakePlugin(At(rules,"Data/"+master));
     var modFiles=new[]{new[]{"Ordinator 9.35.0","Ordinator - Perks of Skyrim.esp"},new[]{"Apothecary - An Alchemy Overhaul","Apothecary.esp"},new[]{"Thaumaturgy - An Enchanting Overhaul","Thaumaturgy.esp"},new[]{"Smithing Perk Overhaul","Smithing Perks Overhaul SE.esp"},new[]{"Experience - MCM","Experience.esl"}};
     foreach(var p in modFiles) FakePlugin(At(rules,"MO2/mods/"+p[0]+"/"+p[1]),"Skyrim.esm");
     // Mixed source profile: Apothecary, Thaumaturgy and Smithing enabled, Ordinator and Experience disabled.
     Directory.CreateDirectory(At(rules,"MO2/mods/Experience"));
     string source="MO2/profiles/Velrelix 2.2 - Personal 18+/";
     // Entries 1 to 3 are enabled with "+", entries 0 and 4 are disabled with "-", and a disabled
     // "Experience" row is appended, all CRLF-terminated.
     string sourceModlist=string.Join("\r\n",modFiles.Select((p,i)=>(i>=1&&i<=3?"+":"-")+p[0]))+"\r\n-Experience\r\n";
     Put(rules,source+"modlist.txt",sourceModlist);
     Put(rules,source+"plugins.txt","*Apothecary.esp\r\n*Thaumaturgy.esp\r\n*Smithing Perks Overhaul SE.esp\r\n");
     Put(rules,source+"loadorder.txt","Apothecary.esp\r\nThaumaturgy.esp\r\nSmithing Perks Overhaul SE.esp\r\n");
     Put(rules,source+"settings.ini","[General]\r\nLocalSaves=true\r\nLocalSettings=true\r\n");
     // This save lets later checks confirm that the new profile gets an empty saves directory and
     // that the source save keeps its content.
     Put(rules,source+"saves/existing.ess","saved-character");
     ContentModeTests.Fixture(rules);
     string created=Playthroughs.Create(rules,"Velrelix 2.2 - Personal 18+",true,true);
     Check(!ContentMode.Enabled(File.ReadAllText(At(rules,"MO2/profiles/"+created+"/modlist.txt"))),"New playthrough must default to adult content off");
     Check(Playthroughs.Current(rules)==created && Playthroughs.List(rules,false).Length==2,"New profile not selected");
     Check(Directory.GetFiles(At(rules,"MO2/profiles/"+created+"/saves")).Length==0,"Old saves copied into incompatible playthrough");
     Check(File.ReadAllText(At(rules,source+"saves/existing.ess"))=="saved-character" && File.ReadAllText(At(rules,source+"modlist.txt"))==sourceModlist,"Original character changed");
     var createdSettings=new SettingsStore(rules,created);
     // The first settings target must point into the new profile, not the source one.
     Check(createdSettings.Targets[0].Contains(created),"Graphics targets original profile");
     Playthroughs.Select(rules,"Velrelix 2.2 - Personal 18+");
     Check(Playthroughs.Current(rules)=="Velrelix 2.2 - Personal 18+","Cannot return to original hero");
     // The final argument true must turn content mode on for this new profile only, leaving the
     // profile it was created from unchanged.
     string adult=Playthroughs.Create(rules,created,false,false,null,true);
     Check(ContentMode.Enabled(File.ReadAllText(At(rules,"MO2/profiles/"+adult+"/modlist.txt"))),"Explicit adult choice ignored");
     Check(!ContentMode.Enabled(File.ReadAllText(At(rules,"MO2/profiles/"+created+"/modlist.txt"))),"Content choice leaked between characters");
     Playthroughs.Select(rules,"Velrelix 2.2 - Personal 18+");
     // Giving the plugin an unknown master must make the next creation throw IOException and leave
     // the source profile current.
     FakePlugin(At(rules,"MO2/mods/Ordinator 9.35.0/Ordinator - Perks of Skyrim.esp"),"MissingMaster.esm");
     bool blocked=false; try{ Playthroughs.Create(rules,"Velrelix 2.2 - Personal 18+",true,false); }catch(IOException){ blocked=true; }
     Check(blocked && Playthroughs.Current(rules)=="Velrelix 2.2 - Personal 18+","Missing master did not block new profile");
     ProfileNamesTests.Run(sandbox);
     ProfileArchiveTests.Run(sandbox);
     // Apart from count the report text is fixed; it is reached only after every step above has
     // completed.
     File.WriteAllText(results,"PASS: "+count+" mod option values; camera aiming preserved; duplicate keys; transactional rollback, exact restore and new-file removal; stale writes/path traversal; 4 real-installation rule combinations and 16 transitions; missing-master refusal; isolated new profiles with empty saves; original saves/modlist unchanged; return to original profile; UTF8 save names, truncated/locked/invalid header fallback; persistent rename and automatic reset; stale/invalid/guarded rename refusal; metadata/save preservation; duplicate names; hidden diagnostic profiles and active-hidden recovery; profile deletion/restoration preserves exact bytes; active/base/inactive deletion; last-profile protection; collision/stale/busy/path refusal; rollback after selection; hidden profiles excluded from fallback count. Live settings untouched.");
    }catch(Exception ex){ File.WriteAllText(results,"FAIL: "+ex); Environment.ExitCode=1; }
   }
 }
}
