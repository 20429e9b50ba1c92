/*
 * Exercises the Nemesis input repair end to end against throwaway install trees built from pinned
 * fixture bytes. Run loads and hash-checks the two XML inputs and the engine executable, then
 * builds a fresh tree per scenario with New. It drives RfadNemesisInputRepair.Inspect and
 * RfadPelvarix through Apply, injecting races and faults via its callbacks, and asserts on files,
 * backups and rejections. Every passing Check bumps a shared counter, and skipped cases are
 * collected, so the counts reach the summary JSON written at the end. A failure writes the
 * exception text instead and rethrows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// Static state is reset at the start of Run, so only one run at a time is supported.
/// </summary>
internal static class RfadNemesisInputRepairTests {
    /// <summary>
    /// Number of assertions that passed; reported as Checks in the summary.
    /// </summary>
    static int checks;
    static readonly List<string> skipped=new List<string>();
    /// <summary>
    /// Fixture bytes loaded once by Run and shared by New, Original and the assertions; they are
    /// null until Run reads them.
    /// </summary>
    static byte[] attack,unequip,engine;
    [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)][return:MarshalAs(UnmanagedType.I1)]static extern bool CreateSymbolicLink(string link,string target,int flags);
    /// <summary>
    /// Throws on the first failed assertion, so checks counts only successes and a failure aborts
    /// the whole run.
    /// </summary>
    static void Check(bool value,string message){if(!value)throw new Exception(message);checks++;}
    /// <summary>
    /// Only an IOException counts as a proper rejection; any other exception escapes Reject and
    /// fails the run instead of passing.
    /// </summary>
    static void Reject(Action action,string message){bool ok=false;try{action();}catch(IOException){ok=true;}Check(ok,message);}
    /// <summary>
    /// Every fixture path is resolved through RfadInstall.Safe before any read or write.
    /// </summary>
    static string PathAt(string root,string relative){return RfadInstall.Safe(root,relative);}
    static void Write(string root,string relative,byte[] bytes){string p=PathAt(root,relative);Directory.CreateDirectory(Path.GetDirectoryName(p));File.WriteAllBytes(p,bytes);}
    static byte[] Read(string root,string relative){return File.ReadAllBytes(PathAt(root,relative));}
    /// <summary>
    /// Builds a tree holding both obsolete XML inputs, the engine executable and an unrelated mod
    /// file that later checks use to show other mods stay untouched.
    /// </summary>
    static string New(string area,string name){
        string root=Path.Combine(area,name);Directory.CreateDirectory(root);
        Write(root,"MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/meshes/actors/character/behaviors/Nemesis_AttackBehavior.xml",attack);
        Write(root,"MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/meshes/actors/character/behaviors/Nemesis_WeapUnequip.xml",unequip);
        Write(root,"MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/Nemesis_Engine/Nemesis Unlimited Behavior Engine.exe",engine);
        Write(root,"MO2/mods/Other/keep.txt",Encoding.UTF8.GetBytes("untouched"));return root;
    }
    /// <summary>
    /// A null idle becomes an empty delegate, and the same delegate goes to both the lock wrapper
    /// and the repair, so idle call counts include both; fault is passed on even when null.
    /// </summary>
    static RfadPelvarixReport Apply(string root,Action<int> fault=null,Action idle=null) {
        return RfadProfile.WithIdleLock(root,idle??delegate{},delegate{return RfadPelvarix.RepairNemesisInputsLocked(root,idle??delegate{},fault);});
    }
    /// <summary>
    /// Asserts both XML inputs hold their original bytes, i.e. a rejected or rolled-back run left
    /// them as they were.
    /// </summary>
    static void Original(string root) {
        Check(Read(root,"MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/meshes/actors/character/behaviors/Nemesis_AttackBehavior.xml").SequenceEqual(attack) &&
            Read(root,"MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/meshes/actors/character/behaviors/Nemesis_WeapUnequip.xml").SequenceEqual(unequip),"original XML bytes not restored");
    }
    internal static void Run(string area,string originalDirectory,string originalEngine) {
        // Normalised first so the prefix check sees an absolute path, not a relative one that
        // could slip past it.
        area=Path.GetFullPath(area);
        // Refuses to run anywhere outside one fixed workspace prefix, because the cases below
        // create, delete and lock files.
        if(!area.StartsWith(@"F:\VelrelixWorkspace\Fixes\",StringComparison.OrdinalIgnoreCase))throw new IOException("Isolated fixture area required.");
        Directory.CreateDirectory(area);checks=0;skipped.Clear();
        attack=File.ReadAllBytes(Path.Combine(originalDirectory,"Nemesis_AttackBehavior.xml"));
        unequip=File.ReadAllBytes(Path.Combine(originalDirectory,"Nemesis_WeapUnequip.xml"));
        engine=File.ReadAllBytes(originalEngine);
        // Pins the fixtures so the assertions always start from known inputs; a different file
        // fails here before any tree is built.
        Check(RfadPelvarix.Hash(engine)=="2bf07d3c64ca38187288b1caf29ce0d313069678815057d3e4391b1a53a3531b","engine fixture pin");
        Check(RfadPelvarix.Hash(attack)=="6039383e2f023a394c9d2d4b28784caf036ff2405b9fd3670d4bdb0a6024671d" &&
            RfadPelvarix.Hash(unequip)=="aefac72f0ca7d86a173de521899d58a00d6ae5b8d3b8028c5bc1f4d14db48cea","test input pins");
        // A per-run folder named from the first eight hex digits of a new GUID keeps repeated runs
        // apart.
        string run=Path.Combine(area,"ni-"+Guid.NewGuid().ToString("N").Substring(0,8));Directory.CreateDirectory(run);
        try {
            string root=New(run,"normal");RfadNemesisInputRepairPlan plan=RfadNemesisInputRepair.Inspect(root);
            // Inspect must plan exactly the two XML removals and must not create the .rfad-update
            // state folder.
            Check(plan.Changes.Count==2&&plan.Warnings.Count==0&&!Directory.Exists(Path.Combine(root,".rfad-update")),"inspect must be read-only exact two");
            RfadPelvarixReport r=Apply(root,null,null);
            Check(r.Ready&&r.Changed&&r.Files.Length==2,"repair result");
            Check(!File.Exists(PathAt(root,"MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/meshes/actors/character/behaviors/Nemesis_AttackBehavior.xml")) &&
                !File.Exists(PathAt(root,"MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/meshes/actors/character/behaviors/Nemesis_WeapUnequip.xml")),"old inputs still active");
            // The backup manifest is read back to confirm the journal lists exactly what was
            // removed.
            RfadPelvarixBackup manifest=new JavaScriptSerializer().Deserialize<RfadPelvarixBackup>(Encoding.UTF8.GetString(Read(root,r.BackupDirectory+"/manifest.json")));
            Check(manifest.Files.Length==2&&manifest.Files.All(x=>x.Existed&&x.AfterHash==""&&RfadNemesisInputRepair.Allowed(x.Path)),"backup journal exact scope");
            // Backup payloads are named by manifest index as two digits, e.g. index 1 maps to
            // "01.bin"; each must equal the original bytes of its path.
            for(int i=0;i<manifest.Files.Length;i++) Check(Read(root,r.BackupDirectory+"/"+i.ToString("D2")+".bin").SequenceEqual(
                manifest.Files[i].Path=="MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/meshes/actors/character/behaviors/Nemesis_AttackBehavior.xml"?attack:unequip),"backup bytes");
            // A second Apply must change nothing and must not add a second backup folder.
            Check(!Apply(root,null,null).Changed&&Directory.GetDirectories(Path.Combine(root,".rfad-update/pelvarix-backups")).Length==1,"repeat created backup or changed files");
            Check(Encoding.UTF8.GetString(Read(root,"MO2/mods/Other/keep.txt"))=="untouched","other mod changed");
            // After rolling back, the inputs are back, so the next Apply has to remove them again
            // rather than remember an earlier success.
            RfadPelvarix.RollbackAt(root,r.BackupDirectory,delegate{});
            Original(root);
            Check(Apply(root,null,null).Changed,"restored old distribution not cleaned again");
            // An empty root stands for a fresh install with nothing to remove.
            string absent=Path.Combine(run,"absent");Directory.CreateDirectory(absent);
            Check(!Apply(absent,null,null).Changed,"fresh install should be no-op");
            Write(absent,"MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/Nemesis_Engine/Nemesis Unlimited Behavior Engine.exe",Encoding.UTF8.GetBytes("custom engine"));
            // A custom engine alone must not produce a warning when there are no obsolete inputs
            // to retire.
            Check(RfadNemesisInputRepair.Inspect(absent).Warnings.Count==0&&!Apply(absent,null,null).Changed,"engine checked unnecessarily without obsolete inputs");
            root=New(run,"engine-absent");File.Delete(PathAt(root,"MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/Nemesis_Engine/Nemesis Unlimited Behavior Engine.exe"));
            // Without the engine, Inspect plans no changes and keeps no engine bytes, reporting
            // one warning instead.
            plan=RfadNemesisInputRepair.Inspect(root);Check(plan.Changes.Count==0&&plan.EngineBytes==null&&plan.Warnings.Count==1,"absent engine authorized retirement");
            string noEngine=root;
            Reject(delegate{Apply(noEngine,null,null);},"tool accepted missing 0.84 context");Original(root);
            // Flipping the low bit of the first byte gives an engine of the same size but
            // different content.
            root=New(run,"engine-unknown");byte[] otherEngine=(byte[])engine.Clone();otherEngine[0]^=1;
            Write(root,"MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/Nemesis_Engine/Nemesis Unlimited Behavior Engine.exe",otherEngine);
            plan=RfadNemesisInputRepair.Inspect(root);Check(plan.Changes.Count==0&&plan.Warnings.Count==1,"same-size unknown engine authorized retirement");
            string unknownEngine=root;
            Reject(delegate{Apply(unknownEngine,null,null);},"tool accepted unknown engine");
            Original(root);Check(Read(root,"MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/Nemesis_Engine/Nemesis Unlimited Behavior Engine.exe").SequenceEqual(otherEngine),"unknown engine overwritten");
            root=New(run,"engine-race-before");
            string beforeEngine=root;int engineCalls=0;
            // On the third idle callback the engine is swapped, so Apply must recheck it after
            // planning and reject.
            Reject(delegate{Apply(beforeEngine,null,delegate{if(++engineCalls==3)Write(beforeEngine,"MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/Nemesis_Engine/Nemesis Unlimited Behavior Engine.exe",otherEngine);});},"engine CAS missed preparation race");
            // The rejection must restore the XML inputs and leave the swapped engine in place.
            Original(root);Check(Read(root,"MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/Nemesis_Engine/Nemesis Unlimited Behavior Engine.exe").SequenceEqual(otherEngine),"engine CAS overwrote custom engine");
            root=New(run,"engine-race-during");
            string duringEngine=root;
            // Fault step 1 swaps the engine without throwing; Apply must still notice and reject,
            // and rollback must keep the newer engine.
            Reject(delegate{Apply(duringEngine,delegate(int n){if(n==1)Write(duringEngine,"MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/Nemesis_Engine/Nemesis Unlimited Behavior Engine.exe",otherEngine);},null);},"engine change during deletion not rejected");
            Original(root);Check(Read(root,"MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/Nemesis_Engine/Nemesis Unlimited Behavior Engine.exe").SequenceEqual(otherEngine),"rollback overwrote newer engine");
            root=New(run,"one-absent");File.Delete(PathAt(root,"MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/meshes/actors/character/behaviors/Nemesis_AttackBehavior.xml"));
            // With one input missing, only the remaining one is reported as changed.
            Check(Apply(root,null,null).Files.SequenceEqual(new[] {
                "MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/meshes/actors/character/behaviors/Nemesis_WeapUnequip.xml"}),"single obsolete input scope");

            root=New(run,"custom-size");byte[] custom=Encoding.UTF8.GetBytes("my custom template");
            Write(root,"MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/meshes/actors/character/behaviors/Nemesis_AttackBehavior.xml",custom);
            // A custom attack file yields one warning, while the unchanged unequip file is still
            // planned as one change.
            plan=RfadNemesisInputRepair.Inspect(root);Check(plan.Warnings.Count==1&&plan.Changes.Count==1,"custom size classification");
            // The warning makes Apply reject the whole repair, so neither file may be touched,
            // including the one that was safe to remove.
            Reject(delegate{
                Apply(root,null,null);
            },"Nemesis must explain custom conflict");
            Check(Read(root,"MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/meshes/actors/character/behaviors/Nemesis_AttackBehavior.xml").SequenceEqual(custom) &&
                Read(root,"MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/meshes/actors/character/behaviors/Nemesis_WeapUnequip.xml").SequenceEqual(unequip),"strict tool check mutated files before warning");

            // Same size as the original, one bit different, so only a content hash can tell it
            // apart.
            root=New(run,"custom-hash");byte[] sameChanged=(byte[])attack.Clone();sameChanged[0]^=1;
            Write(root,"MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/meshes/actors/character/behaviors/Nemesis_AttackBehavior.xml",sameChanged);
            Check(RfadNemesisInputRepair.Inspect(root).Warnings.Count==1,"same-size custom hash missed");
            Reject(delegate{
                Apply(root,null,null);
            },"same-size custom accepted");
            Check(Read(root,"MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/meshes/actors/character/behaviors/Nemesis_AttackBehavior.xml").SequenceEqual(sameChanged),"same-size custom changed");

            // The length is set without writing data, giving a large file cheaply; Inspect must
            // turn it into a warning rather than throw.
            root=New(run,"oversized");using(var sparse=new FileStream(PathAt(root,"MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/meshes/actors/character/behaviors/Nemesis_AttackBehavior.xml"),FileMode.Create,FileAccess.Write))sparse.SetLength(8388608L);
            Check(RfadNemesisInputRepair.Inspect(root).Warnings.Count==1,"oversized template should be warning, not exception");

            // Throws at fault step 1, then step 2, each on a fresh tree; after each rejection the
            // inputs must be restored.
            foreach(int n in new[]{1,2}) {int nn=n;string r2=root=New(run,"fault-"+n);Reject(delegate{
                Apply(r2,delegate(int op){if(op==nn)throw new IOException("injected");},null);
            },"fault not surfaced");Original(r2);}

            root=New(run,"changed-before-commit");string changed=root;int calls=0;
            // The third idle callback replaces the attack file after planning; Apply must compare
            // before deleting and keep the newer content.
            Reject(delegate{Apply(changed,null,delegate{if(++calls==3)Write(changed,"MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/meshes/actors/character/behaviors/Nemesis_AttackBehavior.xml",custom);});},"CAS ignored change after planning");
            Check(Read(changed,"MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/meshes/actors/character/behaviors/Nemesis_AttackBehavior.xml").SequenceEqual(custom)&&Read(changed,"MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/meshes/actors/character/behaviors/Nemesis_WeapUnequip.xml").SequenceEqual(unequip),"CAS damaged newer file");
            root=New(run,"changed-during-rollback");string conflict=root;
            Reject(delegate{
                // Every fault step writes a user edit and then throws, so the rollback meets a
                // changed file and must surface the conflict instead of overwriting it.
                Apply(conflict,delegate(int n){Write(conflict,"MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/meshes/actors/character/behaviors/Nemesis_AttackBehavior.xml",custom);throw new IOException("injected");},null);
            },"rollback conflict not surfaced");
            Check(Read(conflict,"MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/meshes/actors/character/behaviors/Nemesis_AttackBehavior.xml").SequenceEqual(custom) &&
                Read(conflict,"MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/meshes/actors/character/behaviors/Nemesis_WeapUnequip.xml").SequenceEqual(unequip),"rollback overwrote later edit");
            // After a successful repair, a new file at the attack path must block an explicit
            // rollback.
            root=New(run,"explicit-conflict");r=Apply(root,null,null);
            Write(root,"MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/meshes/actors/character/behaviors/Nemesis_AttackBehavior.xml",custom);
            string guarded=root,backup=r.BackupDirectory;
            Reject(delegate{
                RfadPelvarix.RollbackAt(guarded,backup,delegate{});
            },"explicit rollback overwrote user edit");
            Check(Read(root,"MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/meshes/actors/character/behaviors/Nemesis_AttackBehavior.xml").SequenceEqual(custom),"explicit rollback lost custom file");

            root=New(run,"busy");string busy=root;
            Reject(delegate{
                // An idle callback that throws at once stands for a busy install; nothing may be
                // written, not even the state folder.
                Apply(busy,null,delegate{throw new IOException("busy");});
            },"busy guard ignored");Original(root);Check(!Directory.Exists(Path.Combine(root,".rfad-update")),"busy guard wrote state");
            // A pending installer record blocks the repair.
            root=New(run,"pending");Write(root,".rfad-update/pending.json",Encoding.UTF8.GetBytes("{}"));string pending=root;
            Reject(delegate{
                Apply(pending,null,null);
            },"pending installer ignored");Original(root);
            root=New(run,"lock");Write(root,".rfad-update/install.lock",new byte[0]);string held=root;
            // Holding the install lock with no sharing stands for a second installer; Apply must
            // reject while the handle is open.
            using(var lockHandle=new FileStream(PathAt(root,".rfad-update/install.lock"),FileMode.Open,FileAccess.ReadWrite,FileShare.None))
                Reject(delegate{
                    Apply(held,null,null);
                },"concurrent installer ignored");
            Original(root);

            // The attack input is replaced by a file symlink to an outside copy, which must not be
            // followed.
            root=New(run,"reparse");string target=Path.Combine(run,"external.xml");File.WriteAllBytes(target,attack);
            string link=PathAt(root,"MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/meshes/actors/character/behaviors/Nemesis_AttackBehavior.xml");File.Delete(link);
            // If the link cannot be created, the case falls back to a directory junction at a
            // fixed location, or is recorded as skipped.
            if(CreateSymbolicLink(link,target,0x2)) {
                Check(RfadNemesisInputRepair.Inspect(root).Warnings.Count==1,"reparse must be warning");
                string linked=root;Reject(delegate{
                    Apply(linked,null,null);
                },"tool followed reparse");
                // Both the outside target bytes and the link itself must survive the rejected run.
                Check(File.ReadAllBytes(target).SequenceEqual(attack)&&(File.GetAttributes(link)&FileAttributes.ReparsePoint)!=0,"link/target modified");
            } else {
                string junctionRoot=Path.Combine(area,"reparse-case");string parent=Path.Combine(junctionRoot,"MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/meshes/actors/character/behaviors/".TrimEnd('/').Replace('/',Path.DirectorySeparatorChar));
                if(Directory.Exists(parent)&&(File.GetAttributes(parent)&FileAttributes.ReparsePoint)!=0) {
                    // A junction on the parent folder puts both inputs behind a reparse point, so
                    // both must warn.
                    Check(RfadNemesisInputRepair.Inspect(junctionRoot).Warnings.Count==2,"parent junction must warn for both files");
                    Reject(delegate{
                        Apply(junctionRoot,null,null);
                    },"tool followed parent junction");
                    Check(File.ReadAllBytes(Path.Combine(area,"reparse-target/Nemesis_AttackBehavior.xml")).SequenceEqual(attack)&&File.ReadAllBytes(Path.Combine(area,"reparse-target/Nemesis_WeapUnequip.xml")).SequenceEqual(unequip),"junction targets changed");
                } else skipped.Add("file symlink unavailable and no supplied directory junction");
            }
            // Check(true) only adds this integration pass to the counter; VerifyNemesisInputs
            // fails by throwing.
            RfadPelvarixTests.VerifyNemesisInputs(Path.Combine(run,"integration"),attack,unequip,engine);Check(true,"trusted-tool harmony");
            // The summary is written as UTF-8 without a byte-order mark and includes skipped cases
            // so a partial run is visible.
            File.WriteAllText(Path.Combine(area,"nemesis-input-tests.json"),new JavaScriptSerializer().Serialize(new {Status="PASS",Checks=checks,Skipped=skipped.ToArray(),LiveState=false,Install=false}),new UTF8Encoding(false));
        } catch(Exception error) {File.WriteAllText(Path.Combine(area,"nemesis-input-tests-failure.txt"),error.ToString());throw;}
    }
}
