/*
 * Runs an end-to-end self-check of player data, outfit requests, preferences and keybinding edits,
 * and writes PASS, or FAIL with the exception, to a report file under root. Read-only checks run
 * first against the installed catalog, face presets and live controls of the current playthrough.
 * Every writing check then runs inside a new GUID-named directory, seeded with a hand-built mod
 * list, plugin list and inventory JSON. The checks share the mutable hero card and recipe, so
 * later steps rely on state left by earlier ones. The first failed Check or Reject ends the run
 * and sets exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WelbeLio;

static class PlayerTests
{
 /// <summary>
 /// Signals a failed expectation by throwing, so the first failure aborts Run and lands in its
 /// catch.
 /// </summary>
 static void Check(bool value,string message){if(!value)throw new Exception(message);}
 /// <summary>
 /// Passes only when the action throws one of the three exception types caught here. Any other
 /// exception propagates and fails the whole run, and a normal return fails with the message.
 /// </summary>
 static void Reject(Action action,string message)
 {
  bool rejected=false;
  try{action();}catch(InvalidDataException){rejected=true;}catch(InvalidOperationException){rejected=true;}catch(IOException){rejected=true;}
  Check(rejected,message);
 }
 /// <summary>
 /// Resolves the relative file name through FileTransaction.Within and creates its parent
 /// directories before writing, so nested paths built from data.Base can be written directly.
 /// </summary>
 static void Put(string root,string file,string text){string p=FileTransaction.Within(root,file);Directory.CreateDirectory(Path.GetDirectoryName(p));File.WriteAllText(p,text);}
 public static void Run(string root)
 {
  // The report is written on both success and failure, so the outcome is read from this file
  // together with the exit code.
  string report=Path.Combine(root,"_CodexNotes/player-tests.txt");
  try
  {
   PlayerData roster=new PlayerData(root,Playthroughs.Current(root));
   // Treats a catalog of 15000 items or fewer as incomplete.
   Check(roster.Items.Count>15000,"Incomplete catalog");
   // For both sex values of this race, each recipe with a family must report no problem, every
   // armor key must exist in the catalog, and no two armors may share a slot bit. For example,
   // slots 4 and 128 accumulate to 132 without overlap, but a second item with slot 4 makes
   // used&slot nonzero.
   foreach(int sex in new[]{0,1})foreach(LookRecipe reference in roster.Recipes(new PlayerCard{race="Skyrim.esm|013746",sex=sex},0))if(reference.family!=null){Check(reference.problem==null,"Curated outfit unavailable: "+reference.problem);uint used=0;foreach(string key in reference.armors){Check(roster.Items.ContainsKey(key),"Curated item not found");uint slot=roster.Items[key].slots;Check((used&slot)==0,"Curated outfit slot overlap");used|=slot;}}
   FacePreset[] presets=roster.Faces();
   Check(presets.Length>=11,"Missing real presets");
   Check(Array.Exists(presets,f=>f.problem==null),"No usable presets found");
   // Codes and Names are parallel arrays, so equal lengths plus all-distinct codes rule out
   // duplicate key codes.
   Check(ControlSettings.Codes.Length==ControlSettings.Names.Length&&System.Linq.Enumerable.Count(System.Linq.Enumerable.Distinct(ControlSettings.Codes))==ControlSettings.Codes.Length,"Duplicate key codes");
   ControlSettings liveControls=new ControlSettings(root,Playthroughs.Current(root));
   // Every binding in the two core groups must resolve in the live install. Other groups may be
   // missing, which is why only available bindings are read next.
   Check(System.Linq.Enumerable.All(System.Linq.Enumerable.Where(ControlSettings.Bindings,b=>b.group=="Действия"||b.group=="Колесо"),liveControls.Available),"Installed core keybinding not resolved");
   foreach(ControlBinding binding in System.Linq.Enumerable.Where(ControlSettings.Bindings,liveControls.Available))liveControls.Read(binding);
   // A fresh GUID in N format keeps each run's writes in a directory of its own.
   string disposable=Path.Combine(root,"_CodexNotes/player-tests-"+Guid.NewGuid().ToString("N"));
   string profile="Hero A";
   Put(disposable,"MO2/profiles/"+profile+"/modlist.txt","+IxleZo - Launcher Bridge 2.3\n+Gear\n");
   Put(disposable,"MO2/profiles/"+profile+"/plugins.txt","*IxleZo - Launcher Bridge.esp\n*Gear.esp\n*QuickLootIE.esp\n*VioLens SE.esp\n");
   Put(disposable,"MO2/mods/Gear/Gear.esp","fixture v1");
   // Coat and Other coat share slot 4 so overlap can be provoked, Boots use bit 7 (128), and the
   // hair part carries sex 1 and a single race.
   var inventory=new WardrobeItem[]{
    new WardrobeItem{key="Gear.esp|000800",plugin="Gear.esp",id=2048,name="Coat",source="Gear.esp",kind="ARMO",slots=4},
    new WardrobeItem{key="Gear.esp|000801",plugin="Gear.esp",id=2049,name="Other coat",source="Gear.esp",kind="ARMO",slots=4},
    new WardrobeItem{key="Gear.esp|000802",plugin="Gear.esp",id=2050,name="Boots",source="Gear.esp",kind="ARMO",slots=1<<7},
    new WardrobeItem{key="Gear.esp|000803",plugin="Gear.esp",id=2051,name="Hair",source="Gear.esp",kind="HDPT",partType=3,playable=true,sex=1,races=new[]{"Skyrim.esm|013746"}}
   };
   // The recorded plugin hash comes from the Gear.esp just written, so rewriting that file later
   // makes the catalog stale.
   string inventoryText=FileTransaction.Json.Serialize(new{items=inventory,plugins=new Dictionary<string,string>{{"Gear.esp",Maintenance.HashFile(Path.Combine(disposable,"MO2/mods/Gear/Gear.esp"))}}});
   PlayerData data=new PlayerData(disposable,profile,inventoryText);
   Check(data.Connected,"Bridge not recognized");
   PlayerCard hero=new PlayerCard{schema=1,id="hero_1",name="Test",profile=data.Token,race="Skyrim.esm|013746",raceName="Nord",sex=0,inventory=new[]{inventory[0].key,inventory[2].key},worn=new[]{inventory[0].key}};
   Put(disposable,data.Base+"characters/hero_1.json",FileTransaction.Json.Serialize(hero));
   // invalid.json has an id that climbs out of its directory, badsex uses sex 3 and norace omits
   // race. Together with hero_1 that makes four files, and only the valid one may load.
   Put(disposable,data.Base+"characters/invalid.json","{\"schema\":1,\"id\":\"../escape\",\"profile\":\""+data.Token+"\",\"name\":\"Bad\"}");
   Put(disposable,data.Base+"characters/badsex.json",FileTransaction.Json.Serialize(new{schema=1,id="badsex",name="Invalid sex",profile=data.Token,race=hero.race,sex=3}));
   Put(disposable,data.Base+"characters/norace.json",FileTransaction.Json.Serialize(new{schema=1,id="norace",name="Missing race",profile=data.Token,sex=0}));
   Check(data.Characters().Length==1,"Unsafe identity accepted");
   // Traced through Hair: with hero.sex 0 the one part is returned, and with hero.sex 1 nothing
   // is.
   Check(System.Linq.Enumerable.Count(data.Hair(hero,""))==1,"Male hair filtered out");
   hero.sex=1;
   Check(!System.Linq.Enumerable.Any(data.Hair(hero,"")),"Wrong sex hair accepted");
   hero.sex=0;
   LookRecipe recipe=new LookRecipe{name="Travel",armors=new[]{inventory[0].key,inventory[2].key},hair=inventory[3].key};
   // The returned id is the request id that receipts are matched against further down.
   string id=data.Queue(hero,recipe,null,true,true,false,null);
   Check(data.RequestStatus(hero).Contains("ждёт"),"Queued request reported applied");
   // A recipe with sex 1 must be refused for a sex 0 hero. The value -1 is set before the checks
   // that follow.
   recipe.sex=1;Reject(()=>data.Queue(hero,recipe,null,true,true,false,null),"Female preview queued for male hero");
   recipe.sex=-1;
   var request=FileTransaction.Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(disposable,(data.Base+"requests/hero_1.json").Replace('/',Path.DirectorySeparatorChar))));
   Check(Convert.ToString(request["character"])==hero.id&&Convert.ToString(request["profile"])==data.Token,"Queue not scoped");
   // Each rejection below changes one thing: two armors sharing slot 4, the same key twice, a key
   // from a plugin absent from the inventory, and, with mode 1, an item outside hero.inventory,
   // which lists only Coat and Boots.
   recipe.armors=new[]{inventory[0].key,inventory[1].key};
   Reject(()=>data.Queue(hero,recipe,null,true,false,false,null),"Overlapping armor accepted");
   recipe.armors=new[]{inventory[0].key,inventory[0].key};
   Reject(()=>data.Queue(hero,recipe,null,true,false,false,null),"Duplicate armor accepted");
   recipe.armors=new[]{"Gone.esp|000800"};
   Reject(()=>data.Queue(hero,recipe,null,true,false,false,null),"Unavailable armor accepted");
   recipe.mode=1;recipe.armors=new[]{inventory[1].key};
   Reject(()=>data.Queue(hero,recipe,null,true,false,false,null),"Unowned item accepted");
   recipe.mode=0;recipe.armors=new[]{inventory[0].key};recipe.hair=null;
   // With the first flag false and hair cleared, the request has nothing to apply and must be
   // refused.
   Reject(()=>data.Queue(hero,recipe,null,false,true,false,null),"Empty appearance accepted");
   // Same character id, but a profile token that does not match data.Token.
   PlayerCard wrong=new PlayerCard{schema=1,id=hero.id,profile="wrong"};
   Reject(()=>data.Queue(wrong,recipe,null,true,false,false,null),"Other profile accepted");
   // FaceProblem must return a reason both for a mismatched sex and for a race list that lacks the
   // hero's race.
   FacePreset preset=new FacePreset{sex=2,races=new[]{hero.race}};
   Check(PlayerData.FaceProblem(preset,hero)!=null,"Wrong sex preset accepted");
   preset.sex=1;preset.races=new[]{"OtherRace"};
   Check(PlayerData.FaceProblem(preset,hero)!=null,"Wrong race preset accepted");
   // A curated recipe is edited and saved as a copy. It must come back with sex 0 and no family,
   // stay out of the sex 1 library, and leave all four curated recipes in place.
   recipe.sex=0;recipe.family="knight";
   data.SaveRecipe(recipe,null);
   LookRecipe saved=System.Linq.Enumerable.Single(data.Recipes(hero,0),r=>r.name==recipe.name);
   Check(saved.sex==0&&saved.family==null,"Edited copy not persisted independently");
   Check(!System.Linq.Enumerable.Any(data.Recipes(new PlayerCard{sex=1,race=hero.race},0),r=>r.id==saved.id),"Male saved copy appears in female library");
   Check(System.Linq.Enumerable.Count(data.Recipes(hero,0),r=>r.family!=null)==4,"Saving copy replaced curated originals");
   // Undo is available only once an undo file with matching profile and character exists.
   Check(!data.CanUndo(hero),"Undo available without snapshot");
   Put(disposable,data.Base+"undo/hero_1.json",FileTransaction.Json.Serialize(new{schema=1,profile=data.Token,character=hero.id}));
   Check(data.CanUndo(hero),"Valid undo not recognized");
   // A receipt with the queued id counts as applied only when hero.lastRequest holds that id.
   // Until then the status reports the save as older than the request.
   Put(disposable,data.Base+"receipts/hero_1.json",FileTransaction.Json.Serialize(new{id=id,status="applied",detail=""}));
   Check(data.RequestStatus(hero).Contains("не подтверждает"),"Old save reported applied");
   hero.lastRequest=id;
   Check(data.RequestStatus(hero).Contains("применён"),"Receipt ignored");
   // This unparsable undo file must disable undo, and it stays in place so the reset below can be
   // shown to leave it untouched.
   Put(disposable,data.Base+"undo/hero_1.json","{invalid");
   Check(!data.CanUndo(hero),"Corrupt undo metadata accepted");
   data.Cancel(hero,null);
   Check(!File.Exists(Path.Combine(disposable,(data.Base+"requests/hero_1.json").Replace('/',Path.DirectorySeparatorChar))),"Cancel retained request");
   // The first save succeeds. Saving the same object a second time must be refused as stale.
   BridgePreferences prefs=new BridgePreferences();prefs.values["ql-lines"]=10;prefs.values["vl-chance"]=25;
   data.SavePreferences(prefs,null,null);
   Check(data.Preferences().values["ql-lines"]==10,"Preference roundtrip failed");
   Reject(()=>data.SavePreferences(prefs,null,null),"Stale preference save accepted");
   // Range check: 999 lines is refused, while 5 lines with take and all set to 18 pass without
   // throwing.
   prefs.values["ql-lines"]=999;Reject(()=>data.ValidatePreferences(prefs),"Unbounded lines accepted");
   prefs.values["ql-lines"]=5;prefs.values["ql-take"]=18;prefs.values["ql-all"]=18;data.ValidatePreferences(prefs);
   // The rewritten Gear.esp no longer matches the hash stored in the inventory text, so queuing
   // must fail.
   Put(disposable,"MO2/mods/Gear/Gear.esp","fixture v2");Reject(()=>data.Queue(hero,recipe,null,true,false,false,null),"Stale catalog accepted");
   // ForSettings yields an instance whose Items is empty, and ClearOutfit must still work with
   // hero.inventory set to null.
   PlayerData recovery=PlayerData.ForSettings(disposable,profile);
   hero.inventory=null;var clearLook=recovery.ClearOutfit(hero,null);
   string requestFile=Path.Combine(disposable,(data.Base+"requests/hero_1.json").Replace('/',Path.DirectorySeparatorChar));
   string clearText=File.ReadAllText(requestFile);var clearRequest=FileTransaction.Json.Deserialize<Dictionary<string,object>>(clearText);
   // The reset request names the clearOutfit action with appearance 0 and carries neither armors
   // nor preset.
   Check(Convert.ToString(clearRequest["action"])=="clearOutfit"&&Convert.ToInt32(clearRequest["appearance"])==0&&!clearRequest.ContainsKey("armors")&&!clearRequest.ContainsKey("preset"),"Reset changes equipment or face");
   Check(recovery.Items.Count==0&&recovery.ClearOutfitStatus(hero).Contains("ждёт"),"Reset incorrectly depends on catalog or reports applied");
   Reject(()=>recovery.ClearOutfit(wrong,null),"Reset accepted another profile");
   // A write guard that throws IOException must stop the reset before the request file changes,
   // which the next check proves by comparing the text.
   Reject(()=>recovery.ClearOutfit(hero,()=>{throw new IOException("busy");}),"Reset ignored write guard");
   Check(File.ReadAllText(requestFile)==clearText,"Rejected reset modified request");
   // The reset receipt follows the same rule as ordinary receipts and is honoured only once
   // lastRequest matches.
   Put(disposable,data.Base+"receipts/hero_1.json",FileTransaction.Json.Serialize(new{id=clearLook,status="outfitCleared",detail=""}));
   Check(recovery.RequestStatus(hero).Contains("не подтверждает"),"Reset acknowledged on an older save");
   hero.lastRequest=clearLook;
   Check(recovery.RequestStatus(hero).Contains("наряд отключён"),"Reset receipt ignored");
   // With bridgeVersion 2, OutfitStatus must reflect outfitActive 1 and 0 differently.
   hero.bridgeVersion=2;hero.outfitActive=1;Check(recovery.OutfitStatus(hero).Contains("включён"),"Active outfit state lost");
   hero.outfitActive=0;Check(recovery.OutfitStatus(hero).Contains("Обычная экипировка"),"Ordinary equipment state lost");
   Check(System.Linq.Enumerable.Any(data.Recipes(hero,0),r=>r.id==saved.id)&&File.ReadAllText(Path.Combine(disposable,(data.Base+"undo/hero_1.json").Replace('/',Path.DirectorySeparatorChar)))=="{invalid","Reset touched library or undo");
   recovery.Cancel(hero,null);Check(recovery.ClearOutfitStatus(hero)==null,"Cancelled reset still pending");
   string keyTest="Keys";
   // Copies the live mod list and every control file it resolves into a new profile in the scratch
   // directory, adding the default file paired with each MCM file. Sources that ResolveOptional
   // cannot find come back null and are skipped.
   string existingModlist=File.ReadAllText(Path.Combine(root,"MO2/profiles/"+Playthroughs.Current(root)+"/modlist.txt"));
   Put(disposable,"MO2/profiles/"+keyTest+"/modlist.txt",existingModlist);
   foreach(string source in System.Linq.Enumerable.SelectMany(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(ControlSettings.Bindings,b=>b.file)),f=>ModSettings.IsMcm(f)?new[]{f,ModSettings.DefaultFile(f)}:new[]{f}))
   {
    string logical=ModSettings.ResolveOptional(root,existingModlist,source);
    if(logical!=null)
    {
     string livePath=Path.Combine(root,logical.Replace('/',Path.DirectorySeparatorChar));
     Put(disposable,logical,File.ReadAllText(livePath));
    }
   }
   ControlSettings editor=new ControlSettings(disposable,keyTest);
   // Planning a single binding must touch exactly one file. Its before and after JSON lists must
   // differ only in the Dodge entry's pcMainKey, shown by patching the old list and comparing
   // serializations.
   var plan=editor.Plan(new Dictionary<string,int>{{"dodge",60}});
   Check(plan.Count==1,"Keybinding touched extra files");
   string oldText=FileTransaction.Decode(plan[0].Before),newText=FileTransaction.Decode(plan[0].After);
   List<Dictionary<string,object>> old=FileTransaction.Json.Deserialize<List<Dictionary<string,object>>>(oldText),edited=FileTransaction.Json.Deserialize<List<Dictionary<string,object>>>(newText);
   System.Linq.Enumerable.Single(old,x=>Convert.ToString(x["name"])=="Dodge")["pcMainKey"]=60;
   Check(FileTransaction.Json.Serialize(old)==FileTransaction.Json.Serialize(edited),"Dodge metadata altered");
   // After Apply, a fresh reader must see 60. Applying 61 through the same editor must then be
   // refused as stale.
   editor.Apply(new Dictionary<string,int>{{"dodge",60}},null);
   Check(new ControlSettings(disposable,keyTest).Read(System.Linq.Enumerable.Single(ControlSettings.Bindings,b=>b.id=="dodge"))==60,"Keybinding not applied");
   Reject(()=>editor.Apply(new Dictionary<string,int>{{"dodge",61}},null),"Stale keybinding accepted");
   // Restoring "controls" must bring dodge back to the value read from the live install.
   FileTransaction.Restore(disposable,"controls",null);
   Check(new ControlSettings(disposable,keyTest).Read(System.Linq.Enumerable.Single(ControlSettings.Bindings,b=>b.id=="dodge"))==
         liveControls.Read(System.Linq.Enumerable.Single(ControlSettings.Bindings,b=>b.id=="dodge")),"Keyboard restore failed");
   // PrepareLaunch must create the requests directory.
   PlayerData.PrepareLaunch(disposable,profile);
   Check(Directory.Exists(Path.Combine(disposable,(data.Base+"requests").Replace('/',Path.DirectorySeparatorChar))),"Launch directories missing");
   File.WriteAllText(report,"PASS: real catalog unique IDs, starter outfits and slot masks, installed hotkeys and presets; character/profile isolation; race/sex and slot validation; owned inventory; queued/applied state and undo metadata; recipe roundtrip; preference bounds, duplicate keys, stale writes; stale catalog refusal; outfit reset without catalog/inventory/undo, scoped guarded request, older-save receipt, preserved library; keyboard editing preserves other JSON fields; exact restore; launch handoff. All writes in isolated fixtures; no game or live save edited.");
  }
  catch(Exception error){File.WriteAllText(report,"FAIL: "+error);Environment.ExitCode=1;}
 }
}
