/*
 * Runs end-to-end checks of the experience mode feature against throwaway copies of a frozen
 * fixture tree, each copy built by Fixture and seeded with sentinel files that the feature must
 * never touch. Every scenario drives RfadExperience through the Inspect, Apply and Ensure wrappers
 * with one shared manifest, then asserts on returned snapshots, profile file bytes and the hashes
 * of unowned files. Check and Reject keep a shared running count, and the count or the first
 * failure is written to result.txt. Run must be called with a directory that does not exist yet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;

internal static class RfadExperienceTests
{
    /// <summary>
    /// Static state shared by all helpers: the check counter, the fixture area, the fixture-source
    /// directory and the manifest bytes, all set at the start of Run.
    /// </summary>
    static int checks; static string area, inputs; static byte[] manifest;
    static void Check(bool ok, string message) { if(!ok) throw new Exception(message); checks++; }
    /// <summary>
    /// Only IOException and CryptographicException count as an expected refusal; any other
    /// exception type escapes to Run's catch, and a call that returns normally fails with the given
    /// message.
    /// </summary>
    static void Reject(Action action, string message) { try { action(); } catch(IOException) { checks++; return; } catch(CryptographicException) { checks++; return; } throw new Exception(message); }
    /// <summary>
    /// UTF-8 without a byte order mark, so written fixture text carries no BOM unless one is
    /// prepended on purpose, as the encoding scenario does.
    /// </summary>
    static byte[] B(string text){return new UTF8Encoding(false).GetBytes(text);}
    static string Full(string root,string path){return Path.Combine(root,path.Replace('/','\\'));}
    static void Write(string root,string path,byte[] bytes){string file=Full(root,path);Directory.CreateDirectory(Path.GetDirectoryName(file));File.WriteAllBytes(file,bytes);}
    static void Text(string root,string path,string value){Write(root,path,B(value));}
    static byte[] Read(string root,string path){return File.ReadAllBytes(Full(root,path));}
    static string Text(string root,string path){return File.ReadAllText(Full(root,path));}
    static string Fixture(string name)
    {
        string root=Path.Combine(area,name); Directory.CreateDirectory(root);
        // Copies every fixture-source file into the new root under the same relative path; the +1
        // skips the separator after the source directory.
        foreach(string input in Directory.GetFiles(inputs,"*",SearchOption.AllDirectories)) Write(root,input.Substring(inputs.Length+1),File.ReadAllBytes(input));
        // The extra profiles, saves, display settings and installation.json are sentinels that
        // Protected hashes, so any write to them fails Preserved.
        Text(root,"MO2/profiles/Personal/saves/hero.ess","SAVE");
        Text(root,"MO2/profiles/Personal/modlist.txt","+My Mods\n");
        Text(root,"MO2/profiles/RFAD - Pelvarix pack/saves/hero.ess","HERO");
        Text(root,"MO2/profiles/RFAD - Pelvarix pack/SkyrimPrefs.ini","CUSTOM DISPLAY");
        Text(root,"installation.json","PRIVATE VELRELIX-LIKE SENTINEL");
        return root;
    }
    static RfadExperienceSnapshot Inspect(string root){return RfadExperience.InspectAt(root,manifest);}
    /// <summary>
    /// Always inspects first and passes that fresh snapshot, so only the explicit stale-snapshot
    /// scenario tests an outdated one; the empty delegate is the game-running guard, here never
    /// refusing.
    /// </summary>
    static RfadExperienceSnapshot Apply(string root,string mode,Action<string> fail=null){return RfadExperience.ApplyAt(root,mode,Inspect(root),delegate{},manifest,fail);}    
    /// <summary>
    /// Runs the install-time finalizer inside RfadProfile.WithIdleLock, the way an installation
    /// would, with no-op callbacks.
    /// </summary>
    static RfadExperienceSnapshot Ensure(string root,Action<string> fail=null){return RfadProfile.WithIdleLock(root,delegate{},delegate{return RfadExperience.EnsureDuringInstallAt(root,delegate{},manifest,fail);});}
    static Dictionary<string,string> Protected(string root)
    {
        // Hashes every file except those whose path contains a \.rfad- segment and those listed in
        // RfadExperience.Paths, keyed by relative path; these are the files the feature does not
        // own.
        return Directory.GetFiles(root,"*",SearchOption.AllDirectories).Where(f=>!f.Contains("\\.rfad-") && !RfadExperience.Paths.Contains(f.Substring(root.Length+1).Replace('\\','/'))).ToDictionary(f=>f.Substring(root.Length+1),f=>RfadExperience.Hash(File.ReadAllBytes(f)));
    }
    static void Preserved(string root,Dictionary<string,string> before)
    {Dictionary<string,string> after=Protected(root);Check(before.Count==after.Count&&before.All(p=>after.ContainsKey(p.Key)&&after[p.Key]==p.Value),"Unowned file changed");}
    static void State(string root,string mode)
    {RfadExperienceSnapshot snapshot=Inspect(root);Check(snapshot.Ready&&snapshot.Mode==mode&&!snapshot.Pending&&!snapshot.NeedsReconcile,"Not a consistent completed mode: "+snapshot.Status);}
    /// <summary>
    /// Strips a BOM, normalises CRLF to LF and drops each row whose name after +, - or * prefixes
    /// equals name case-insensitively; for example "+Exp\n*A.esp" with name "Exp" gives "*A.esp",
    /// so only rows for the feature's own entry may differ.
    /// </summary>
    static string Unowned(byte[] bytes,string name)
    {string text=Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF').Replace("\r\n","\n");return string.Join("\n",text.Split('\n').Where(x=>!x.Trim().TrimStart('+','-','*').Equals(name,StringComparison.OrdinalIgnoreCase)));}
    public static void Run(string directory)
    {
        area=Path.GetFullPath(directory);
        // Refuses any directory outside the fixed workspace prefix or one that already exists, so
        // a run never reuses or overwrites earlier results.
        if(!area.StartsWith(@"F:\VelrelixWorkspace\Fixes\",StringComparison.OrdinalIgnoreCase)||Directory.Exists(area)) throw new IOException("Use a new isolated fixture directory.");
        inputs=Path.Combine(Path.GetDirectoryName(area),"fixture-source");
        if(!Directory.Exists(inputs)) throw new IOException("Missing frozen fixture-source.");
        Directory.CreateDirectory(area);checks=0;
        // The manifest asset is read once into memory and the same bytes are passed to every
        // RfadExperience call.
        using(Stream asset=Assets.Open("RfadExperience.json")){using(MemoryStream memory=new MemoryStream()){asset.CopyTo(memory);manifest=memory.ToArray();}}

        try
        {
            // The private-state rule is expected to match the .rfad-experience folder regardless
            // of case but not a folder that merely starts with that name.
            Check(RfadCatalog.Private(".rfad-experience/choice.json")&&RfadCatalog.Private(".RFAD-EXPERIENCE/pending.bin")&&RfadCatalog.Private(".rfad-experience/backups/private.0")&&!RfadCatalog.Private(".rfad-experience-extra/file"),"Private experience state boundary");
            string main=Fixture("main");Dictionary<string,string> baseline=Protected(main);
            byte[][] initial=RfadExperience.Paths.Take(3).Select(p=>Read(main,p)).ToArray();
            // A fresh install must read as base mode with no saved choice, and inspecting must not
            // create the state folder.
            RfadExperienceSnapshot inspected=Inspect(main);Check(inspected.Ready&&inspected.Mode=="base"&&!inspected.HasChoice&&!inspected.NeedsReconcile,"Base default");
            Check(!Directory.Exists(Full(main,".rfad-experience/")),"Inspect wrote state");
            // The finalizer on an untouched base profile must neither create state nor alter the
            // first three lists.
            Ensure(main);Check(!Directory.Exists(Full(main,".rfad-experience/"))&&Enumerable.Range(0,3).All(i=>Read(main,RfadExperience.Paths[i]).SequenceEqual(initial[i])),"Default finalizer modified an existing base profile");
            RfadExperienceSnapshot alternative=Apply(main,"alternative");State(main,"alternative");Check(alternative.HasChoice,"Choice not persisted");
            // Switching to alternative may only change the Exp row in the first list and the
            // NewXP.esp rows in the others.
            for(int i=0;i<3;i++) Check(Unowned(initial[i],i==0?"Exp":"NewXP.esp")==Unowned(Read(main,RfadExperience.Paths[i]),i==0?"Exp":"NewXP.esp"),"Unrelated profile rows/order changed");
            Check(Text(main,RfadExperience.Paths[0]).Contains("+[RfaD] Experience"),"Base system disabled by alternative");
            // Snapshots all four owned paths so a repeated Ensure can be shown to change nothing.
            byte[][] stable=RfadExperience.Paths.Select(p=>Read(main,p)).ToArray();Ensure(main);
            Check(Enumerable.Range(0,4).All(i=>Read(main,RfadExperience.Paths[i]).SequenceEqual(stable[i])),"Repeat changed selected mode");
            // Only the Write is in the loop body; the lists are reset to their originals and then
            // one custom row is prepended once to the first list, imitating an external reset plus
            // a user edit.
            for(int i=0;i<3;i++) Write(main,RfadExperience.Paths[i],initial[i]);Text(main,RfadExperience.Paths[0],"-Personal new choice\n"+Text(main,RfadExperience.Paths[0]));
            Ensure(main);State(main,"alternative");Check(Text(main,RfadExperience.Paths[0]).StartsWith("-Personal new choice\n"),"Repair removed custom setting");
            // The snapshot is taken before switching back to base so it is stale by the time it is
            // reused below.
            RfadExperienceSnapshot stale=Inspect(main);Apply(main,"base");State(main,"base");Check(!Text(main,RfadExperience.Paths[1]).Contains("*NewXP.esp"),"Base retains active NewXP");
            // Checks the unowned files in main after all the mode switches above.
            Reject(()=>{RfadExperience.ApplyAt(main,"alternative",stale,delegate{},manifest,null);},"Stale snapshot accepted");Preserved(main,baseline);
            Reject(()=>{Apply(main,"nonsense");},"Unknown mode accepted");
            // A guard that throws stands for a running game and must stop Apply.
            Reject(()=>{RfadExperience.ApplyAt(main,"alternative",Inspect(main),delegate{throw new IOException("busy");},manifest,null);},"Running game guard ignored");
            // FileMode.Open needs the lock file to already exist in the fixture; holding it with
            // FileShare.None stands for a running installer, and disposing it in finally frees it
            // for later steps.
            FileStream held=new FileStream(Full(main,".rfad-update/install.lock"),FileMode.Open,FileAccess.ReadWrite,FileShare.None);
            try{Reject(()=>{Apply(main,"alternative");},"Installer lock ignored");}finally{held.Dispose();}
            // An update pending marker must block Apply; it is deleted afterwards so later
            // scenarios are unaffected.
            Text(main,".rfad-update/pending.json","{}");Reject(()=>{Apply(main,"alternative");},"Pending installation ignored");File.Delete(Full(main,".rfad-update/pending.json"));
            // Each name is a step reported to the fail callback; throwing at that step stands for
            // power loss, and each point gets its own fresh fixture.
            foreach(string point in new[]{"journal","file-0","file-1","file-2","file-3"})
            {
                string fixture=Fixture("interrupted-"+point);Dictionary<string,string> before=Protected(fixture);
                Reject(()=>Apply(fixture,"alternative",p=>{if(p==point)throw new IOException("Power loss");}),"Failure point not exercised");
                // After the interruption, Inspect must still report pending work and Ensure must
                // finish the switch to alternative without touching unowned files.
                Check(Inspect(fixture).Pending,"Interrupted state lost");Ensure(fixture);State(fixture,"alternative");Preserved(fixture,before);
            }
            string conflict=Fixture("concurrent-edit");Reject(()=>Apply(conflict,"alternative",p=>{if(p=="journal")throw new IOException("Stop");}),"Missing interruption");
            Text(conflict,RfadExperience.Paths[1],Text(conflict,RfadExperience.Paths[1])+"# USER EDIT\n");byte[] edited=Read(conflict,RfadExperience.Paths[1]);
            // Recovery must refuse rather than overwrite a list edited after the interruption,
            // leaving the edit and the pending state in place.
            Reject(()=>Ensure(conflict),"Recovery overwrote user edit");Check(Read(conflict,RfadExperience.Paths[1]).SequenceEqual(edited)&&Inspect(conflict).Pending,"Concurrent edit not preserved");
            // A choice file copied from another root must be refused, so a saved choice only holds
            // for the root it was written in.
            string foreign=Fixture("different-root");Write(foreign,".rfad-experience/choice.json",Read(main,".rfad-experience/choice.json"));Reject(()=>Inspect(foreign),"Choice from other root accepted");
            // The refusal must come before any pending journal file is written.
            string missing=Fixture("missing-asset");File.Delete(Full(missing,"MO2/mods/Exp/scripts/MRL_SXPMainController.pex"));Reject(()=>Apply(missing,"alternative"),"Missing required script accepted");Check(!File.Exists(Full(missing,".rfad-experience/pending.bin")),"Failed preflight changed profile");
            string modified=Fixture("modified-asset");Text(modified,"MO2/mods/Exp/NewXP.esp","CHANGED");Reject(()=>Apply(modified,"alternative"),"Unknown NewXP accepted");
            string overlay=Fixture("foreign-overlay");Text(overlay,"MO2/overwrite/scripts/MRL_SXPMainController.pex","USER");Reject(()=>Apply(overlay,"alternative"),"Overwrite conflict accepted");
            // A higher-priority mod row that supplies one of the feature's scripts must block the
            // switch.
            string priority=Fixture("priority");Text(priority,RfadExperience.Paths[0],"+UserOverride\n"+Text(priority,RfadExperience.Paths[0]));Text(priority,"MO2/mods/UserOverride/scripts/MRL_SXPMCM.pex","CUSTOM");Reject(()=>Apply(priority,"alternative"),"Higher priority script accepted");
            // Removing the * leaves the master listed but inactive.
            string dependency=Fixture("dependency");Text(dependency,RfadExperience.Paths[1],Text(dependency,RfadExperience.Paths[1]).Replace("*Requiem.esp","Requiem.esp"));Reject(()=>Apply(dependency,"alternative"),"Disabled master accepted");
            string order=Fixture("wrong-order");Text(order,RfadExperience.Paths[1],"*NewXP.esp\n"+Text(order,RfadExperience.Paths[1]));Text(order,RfadExperience.Paths[2],"NewXP.esp\n"+Text(order,RfadExperience.Paths[2]));Reject(()=>Apply(order,"alternative"),"NewXP before masters accepted");
            string duplicate=Fixture("duplicate");Text(duplicate,RfadExperience.Paths[0],"-Exp\n"+Text(duplicate,RfadExperience.Paths[0]));Reject(()=>Apply(duplicate,"alternative"),"Duplicate Exp accepted");
            // These public overloads take no manifest; the presence of the .velrelix-update folder
            // must make both inspection and mutation refuse.
            string velrelix=Fixture("velrelix-protected");Directory.CreateDirectory(Full(velrelix,".velrelix-update"));Reject(()=>{RfadExperience.Inspect(velrelix);},"VELRELIX inspection accepted");Reject(()=>{RfadExperience.Apply(velrelix,"alternative",Inspect(velrelix));},"VELRELIX mutation accepted");
            string noBase=Fixture("base-disabled");Text(noBase,RfadExperience.Paths[0],Text(noBase,RfadExperience.Paths[0]).Replace("+[RfaD] Experience","-[RfaD] Experience"));Reject(()=>Apply(noBase,"alternative"),"Base disabled accepted");
            // Deleting only the choice file leaves lists that already match alternative mode, as
            // if set up by hand.
            string adopted=Fixture("manual-alternative");Apply(adopted,"alternative");File.Delete(Full(adopted,".rfad-experience/choice.json"));byte[][] adoptedLists=RfadExperience.Paths.Take(3).Select(p=>Read(adopted,p)).ToArray();
            // Ensure must adopt that existing mode by saving a choice while leaving the three
            // lists byte for byte as they were.
            Check(Inspect(adopted).Mode=="alternative"&&!Inspect(adopted).HasChoice,"Existing manual alternative not detected");Ensure(adopted);State(adopted,"alternative");Check(Inspect(adopted).HasChoice&&Enumerable.Range(0,3).All(i=>Read(adopted,RfadExperience.Paths[i]).SequenceEqual(adoptedLists[i])),"Adoption changed existing mode");
            // The Exp row is switched on with either line ending, giving lists that match neither
            // mode cleanly.
            string ambiguous=Fixture("ambiguous");Text(ambiguous,RfadExperience.Paths[0],Text(ambiguous,RfadExperience.Paths[0]).Replace("-Exp\r","+Exp\r").Replace("-Exp\n","+Exp\n"));
            // Ambiguous state must still allow an explicit choice while Ensure refuses to pick one
            // silently.
            Check(Inspect(ambiguous).Ambiguous&&Inspect(ambiguous).Ready,"Ambiguous manual mode did not offer explicit repair");Reject(()=>Ensure(ambiguous),"Ambiguous mode silently changed");Apply(ambiguous,"base");State(ambiguous,"base");
            string damaged=Fixture("damaged-alternative");Apply(damaged,"alternative");File.Delete(Full(damaged,"MO2/mods/Exp/NewXP.esp"));
            // With the alternative plugin gone the state needs reconciling, Ensure must refuse,
            // and switching back to base must still work.
            Check(Inspect(damaged).Ready&&Inspect(damaged).NeedsReconcile,"Missing alternative locked base selection");Reject(()=>Ensure(damaged),"Damaged alternative silently accepted");Apply(damaged,"base");State(damaged,"base");
            // Text reads through File.ReadAllText, which drops any BOM, then every line ending
            // becomes CRLF and a UTF-8 BOM is prepended.
            string encoding=Fixture("bom-crlf");for(int i=0;i<3;i++) Write(encoding,RfadExperience.Paths[i],new byte[]{0xEF,0xBB,0xBF}.Concat(B(Text(encoding,RfadExperience.Paths[i]).Replace("\r\n","\n").Replace("\n","\r\n"))).ToArray());
            byte[][] encoded=RfadExperience.Paths.Take(3).Select(p=>Read(encoding,p)).ToArray();Apply(encoding,"alternative");
            // After Apply the BOM must remain and removing every CRLF must leave no bare LF, so
            // edited rows keep the file's line endings.
            for(int i=0;i<3;i++){byte[] now=Read(encoding,RfadExperience.Paths[i]);Check(now.Take(3).SequenceEqual(new byte[]{0xEF,0xBB,0xBF})&&!Encoding.UTF8.GetString(now).Replace("\r\n","").Contains("\n"),"Encoding/newline changed");
                Check(Unowned(encoded[i],i==0?"Exp":"NewXP.esp")==Unowned(now,i==0?"Exp":"NewXP.esp"),"Encoded unrelated row changed");}

            // Reached only when every scenario passed; any failure goes to the catch, which
            // records the count reached and sets a non-zero exit code.
            File.WriteAllText(Path.Combine(area,"result.txt"),"PASS "+checks+" checks\n",Encoding.UTF8);
            }
            catch(Exception error){File.WriteAllText(Path.Combine(area,"result.txt"),"FAIL after "+checks+" checks\n"+error);Environment.ExitCode=1;}
    }
}
