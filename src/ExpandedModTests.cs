/*
 * Runs ModSettings in two phases and writes a single PASS or FAIL line to a result file under
 * root. The first phase works on the installed setup. It plans each choice of each option one at a
 * time and checks that the plan touches only that option's file, with the requested values. The
 * second phase builds a throwaway sandbox profile whose MCM defaults are copied from the live
 * install, adds partial overrides, and runs detect, validate, plan, commit, reload and restore
 * against it. Any failed Check throws, and the outer catch turns it into the FAIL text and exit
 * code 1.
 */
using System;using System.Collections.Generic;using System.IO;using System.Linq;using System.Reflection;
static class ExpandedModTests{
 /// <summary>
 /// Throwing rather than recording stops at the first failure, and its text becomes the FAIL
 /// report.
 /// </summary>
 static void Check(bool condition,string text){if(!condition)throw new Exception(text);}
 /// <summary>
 /// Going through FileTransaction.Within means a relative path that climbs out of root throws
 /// IOException instead of reaching outside files.
 /// </summary>
 static string At(string root,string relative){return FileTransaction.Within(root,relative);}
 static void Put(string root,string relative,string text){string p=At(root,relative);Directory.CreateDirectory(Path.GetDirectoryName(p));File.WriteAllText(p,text);}
 /// <summary>
 /// Single throws when an id is absent or repeated, so a renamed option fails the run instead of
 /// silently matching nothing.
 /// </summary>
 static ModOption Option(string id){return ModSettings.Options.Single(o=>o.Id==id);}
 public static void Run(string root){
  string result=At(root,"_CodexNotes/expanded-mod-tests.txt");
  try{
   ModSettings settings=new ModSettings(root,Playthroughs.Current(root));
   // A load error fails the run if its key is anything other than the voice file, or if that key's
   // json file exists; the voice error is tolerated only while its json is absent.
   Check(!settings.LoadErrors.Any(e=>e.Key!="IxleZo/SeranaVoice"||File.Exists(At(root,"MO2/mods/IxleZo - Serana Original Voice/serana-voice.json"))),"Installed mod settings did not load: "+string.Join("; ",settings.LoadErrors.Values));
   // Ids must be unique because Option and the request dictionaries look options up by id.
   Check(ModSettings.Options.Select(o=>o.Id).Distinct().Count()==ModSettings.Options.Length,"Duplicate option IDs");
   // combinations counts only the choices whose plan was actually checked, and it is reported in
   // the PASS line.
   int combinations=0;foreach(ModOption option in ModSettings.Options.Where(o=>o.File!="IxleZo/SeranaVoice")){
    Check(settings.Available(option),"Installed mod option unavailable: "+option.Id);
    for(int choice=0;choice<option.Values.Length;choice++){
     Dictionary<string,int> request=new Dictionary<string,int>{{option.Id,choice}};
     // Choices for the keybinding file are never planned or counted, although its availability was
     // still checked above.
     if(option.File=="SKSE/Plugins/wheeler/Controls.ini")continue;
     settings.ValidateSources(request);
     List<FileChange> plan=settings.Plan(request);
     // The HUD text option may yield several changes, as long as every one ends with that path;
     // every other option must yield exactly one change.
     Check(option.File=="Interface/skyhud/skyhud.txt"?(plan.Count>=1&&plan.All(p=>p.Path.EndsWith("Interface/skyhud/skyhud.txt"))):plan.Count==1,"Single option wrote unrelated file: "+option.Id);
     // Only the first change is decoded and compared, so extra HUD changes are covered by the path
     // check alone.
     string text=FileTransaction.Decode(plan[0].After);
     // Value keys are "Section/Key" pairs, compared through SectionGet and SameValue rather than
     // raw string equality; values for the .json target are not compared here.
     foreach(KeyValuePair<string,string> pair in option.Values[choice])if(option.File!="SKSE/Plugins/SmoothCam.json"){string[] parts=pair.Key.Split('/');Check(SettingsStore.SameValue(SettingsStore.SectionGet(text,parts[0],parts[1]),pair.Value),"Incorrect output: "+option.Id);}
     // For MCM-backed files the write must land outside MCM/Config, the folder holding the
     // author's defaults.
     if(ModSettings.IsMcm(option.File))Check(!plan[0].Path.Contains("MCM/Config"),"Edited author defaults");
     combinations++;
    }
   }
   // A fresh GUID folder per run keeps fixtures from colliding and keeps every write away from the
   // live configuration.
   string sandbox=At(root,"_CodexNotes/expanded-mod-test-fixtures/"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(sandbox);
   const string profile="Test";
   // The mod that owns the "noise" option is left out of this list, which the availability check
   // below relies on.
   const string modlist="+Personal Settings\r\n+True Directional Movement\r\n+TrueHUD\r\n+Precision\r\n+Show Player In Menus\r\n";
   const string modlistPath="MO2/profiles/Test/modlist.txt";
   Put(sandbox,modlistPath,modlist);Put(sandbox,"MO2/profiles/Test/plugins.txt","*Unchanged.esm\r\n");
   foreach(string file in new[]{"MCM/Settings/TrueDirectionalMovement.ini","MCM/Settings/TrueHUD.ini","MCM/Settings/Precision.ini","MCM/Settings/ShowPlayerInMenus.ini"}){
    string mod=ModSettings.Options.First(o=>o.File==file).Mod;string defaultFile=ModSettings.DefaultFile(file);
    // Each default file is read from the live install, resolved through the live profile's
    // modlist, so sandbox defaults match the real ones.
    Put(sandbox,"MO2/mods/"+mod+"/"+defaultFile,File.ReadAllText(At(root,ModSettings.Resolve(root,File.ReadAllText(At(root,"MO2/profiles/"+settings.Profile+"/modlist.txt")),defaultFile))));
   }
   // This partial override holds a comment, an unrelated value and an unknown section that must
   // survive, plus a head-tracking value that tdm-head must detect as choice 0.
   Put(sandbox,"MO2/overwrite/MCM/Settings/TrueDirectionalMovement.ini","; user's unrelated values\r\n[DirectionalMovement]\r\nfAttackEndRotationSpeedMult=4\r\n[Headtracking]\r\nbHeadtracking=0\r\n[Unknown]\r\nKeepMe=42\r\n");
   Put(sandbox,"MO2/mods/TrueHUD/MCM/Settings/TrueHUD.ini","[PlayerWidget]\r\nfPlayerWidgetScale=0.8\r\n[Colors]\r\nsHealthColor=5a251e\r\n");
   ModSettings concrete=new ModSettings(sandbox,profile);
   // tdm-next has no key in the override, so Detect must fall back to the copied default and
   // return 1.
   Check(concrete.Detect(Option("tdm-head"))==0,"Overwrite ignored");Check(concrete.Detect(Option("tdm-next"))==1,"Missing override did not inherit default");Check(!concrete.Available(Option("noise"))&&concrete.Available(Option("tdm-head")),"Missing mod disabled the whole screen");
   // The request spans four different MCM files; the same pairs are read back after the commit.
   Dictionary<string,int> persistentRequest=new Dictionary<string,int>{{"tdm-next",0},{"hud-bosses",0},{"precision-shake",0},{"player-magic",1}};
   concrete.ValidateSources(persistentRequest);
   List<FileChange> changes=concrete.Plan(persistentRequest);
   string initDoc=FileTransaction.Decode(changes.Single(p=>p.Path.EndsWith("MCM/Settings/TrueDirectionalMovement.ini")).After);
   Check(initDoc.Contains("KeepMe=42")&&initDoc.Contains("fAttackEndRotationSpeedMult=4")&&initDoc.Contains("; user's unrelated values"),"Existing MCM values/comments lost");
   // Only the keys that changed may be written; copying the whole default into a partial override
   // would add keys such as this one.
   Check(!initDoc.Contains("fCameraAutoAdjustSpeedMult"),"Defaults copied into partial user override");
   string hudDoc=FileTransaction.Decode(changes.Single(p=>p.Path.EndsWith("MCM/Settings/TrueHUD.ini")).After);
   Check(hudDoc.Contains("fPlayerWidgetScale=0.8")&&hudDoc.Contains("sHealthColor=5a251e"),"HUD layout/colors lost");
   string preciseDoc=FileTransaction.Decode(changes.Single(p=>p.Path.EndsWith("MCM/Settings/Precision.ini")).After);
   Check(!preciseDoc.Contains("AttackCollisions"),"Combat mechanics written by camera option");
   // Commit with kind "mods" stores the backup and the marker that the later Restore reads.
   FileTransaction.Commit(sandbox,changes,"mods");
   ModSettings persistent=new ModSettings(sandbox,profile);
   // A new ModSettings instance reads everything back from disk, so this proves the values were
   // persisted.
   foreach(KeyValuePair<string,int> saved in persistentRequest)Check(persistent.Detect(Option(saved.Key))==saved.Value,"Saved setting not reloaded: "+saved.Key);
   FileTransaction.Restore(sandbox,"mods",null);
   // The Precision override did not exist before the commit, so the rollback must delete it rather
   // than empty it.
   Check(!File.Exists(At(sandbox,"MO2/mods/Personal Settings/MCM/Settings/Precision.ini")),"Rollback did not remove newly created override");
   Check(File.ReadAllText(At(sandbox,"MO2/profiles/Test/plugins.txt"))=="*Unchanged.esm\r\n","Plugin list changed");
   // The override appears after the ModSettings was built, so ValidateSources has to notice the
   // changed source and throw IOException.
   concrete=new ModSettings(sandbox,profile);Put(sandbox,"MO2/overwrite/MCM/Settings/TrueHUD.ini","[General]\r\nbEnableBossBars=0\r\n");bool staleRejected=false;
   try{concrete.ValidateSources(new Dictionary<string,int>{{"hud-bosses",1}});}catch(IOException){staleRejected=true;}
   Check(staleRejected,"New higher-priority override not detected");
   // Appending to the default file after loading must also be rejected before any plan is made.
   ModSettings defaultChange=new ModSettings(sandbox,profile);File.AppendAllText(At(sandbox,"MO2/mods/True Directional Movement/"+ModSettings.DefaultFile("MCM/Settings/TrueDirectionalMovement.ini")),"\r\n; updated by another program");
   bool defaultRejected=false;try{defaultChange.ValidateSources(new Dictionary<string,int>{{"tdm-next",0}});}catch(IOException){defaultRejected=true;}Check(defaultRejected,"Changed MCM default not detected");
   // An anonymous projection keeps only the display fields of each option for the JSON export.
   string options=FileTransaction.Json.Serialize(ModSettings.Options.Select(o=>new{o.Id,o.Mod,o.Group,o.Title,o.File,o.Labels}).ToArray());
   File.WriteAllText(At(root,"_CodexNotes/launcher-mod-options.json"),options);
   File.WriteAllText(result,"PASS: "+ModSettings.Options.Length+" options across "+ModSettings.Options.Select(o=>o.Mod).Distinct().Count()+" mods; "+combinations+" non-keybinding write choices; effective defaults + partial MCM overrides; overwrite priority; disabled/missing mod isolation; unrelated values/comments and HUD layout preserved; no collision or plugin edits; transactional save/reload/rollback; newly appearing override and changed default detection. Live configuration untouched.");
  }catch(Exception error){File.WriteAllText(result,"FAIL: "+error);Environment.ExitCode=1;}
 }
}
