/*
 * Exercises the repair planner, the post-setup journal and the official-profile check against
 * synthetic installs that are built on disk and then compared byte for byte. Run reads the real
 * payload files from the given root once and pins three of them to exact sizes and hashes. Each
 * scenario then calls Fixture to create its own folder under a per-run work directory, snapshots
 * the tracked files, and drives CollectionFixes.PlanAll and the DistributionSetupJournal commit,
 * restore and recover calls. A failed Check, or a missing IOException, throws to Run's catch,
 * which writes a FAIL report and sets exit code 1; otherwise one PASS line per group is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
internal static class CollectionFixesWorldQaTests
{
    /// <summary>
    /// The profile name is used in Prefix, in the launcher note and in the selected_profile line
    /// that Fixture writes, so all three stay consistent.
    /// </summary>
    private static readonly string Hero = "IxleZo - World QA";
    private static readonly string Prefix = "MO2/profiles/" + Hero + "/";
    /// <summary>
    /// Order is relied on: Fixture writes Lists[0] as the modlist, Lists[1] as plugins and Lists[2]
    /// as the load order.
    /// </summary>
    private static readonly string[] Lists = new[]{"modlist.txt","plugins.txt","loadorder.txt"};
    /// <summary>
    /// These are relative to the profile folder, while Globals and Payloads are relative to the
    /// fixture root; Snapshot prefixes only the profile files.
    /// </summary>
    private static readonly string[] Personal = new[]{"Skyrim.ini","SkyrimPrefs.ini","SkyrimCustom.ini","settings.ini","archives.txt","lockedorder.txt","ixlezo-profile.json","saves/Hero.ess","saves/Hero.skse"};
    private static readonly string[] Globals = new[]{"_CodexNotes/launcher-profile.txt","MO2/ModOrganizer.ini","enbseries.ini","IxleZo/graphics-options.json","MO2/mods/Ostim On Demand Standalone Beta/OOD.esp","MO2/overwrite/MCM/Settings/OStimOnDemand.ini"};
    private static readonly string[] OldMods = new[]{"Velrelix - Ivarstead Terrace Material Fix","Velrelix - Whiterun Local Fixes","Velrelix - Ivarstead Terrace Blend","Velrelix - Bloodchill Entrance Fix","Velrelix - Pine Forest Snow Seam Fix"};
    /// <summary>
    /// Indexes are used by position: 0 to 4 are the published repairs, 5 is the archery ESP, 6 its
    /// private mesh and 7 the boundary ESP. Reordering this array breaks Fixture, ExactInputs and
    /// every scenario that indexes it.
    /// </summary>
    private static readonly string[] Payloads = new[]{"MO2/mods/Velrelix - Ivarstead Terrace Material Fix/Velrelix - Ivarstead Terrace Material Fix.esp","MO2/mods/Velrelix - Whiterun Local Fixes/Velrelix - Whiterun Local Fixes.esp","MO2/mods/Velrelix - Ivarstead Terrace Blend/Velrelix - Ivarstead Terrace Blend.esp","MO2/mods/Velrelix - Bloodchill Entrance Fix/Velrelix - Bloodchill Entrance Fix.esp","MO2/mods/Velrelix - Pine Forest Snow Seam Fix/Velrelix - Pine Forest Snow Seam Fix.esp","MO2/mods/Velrelix - Whiterun Archery Collision QA/Velrelix - Whiterun Archery Collision QA.esp","MO2/mods/Velrelix - Whiterun Archery Collision QA/meshes/Velrelix/WhiterunArcheryQA/WRWallCurve60.nif","MO2/mods/Velrelix - Whiterun Honningbrew Boundary QA/Velrelix - Whiterun Honningbrew Boundary QA.esp"};
    /// <summary>
    /// Every helper below resolves its path through SafePath against the given root, so scenarios
    /// only ever name fixture-relative paths.
    /// </summary>
    private static string At(string root,string path){return DistributionProtocol.SafePath(root,path,true);}
    private static byte[] Read(string root,string path){return FileTransaction.Read(At(root,path));}
    private static string Text(string root,string path){return FileTransaction.Decode(Read(root,path));}
    private static void Put(string root,string path,string text){FileTransaction.Write(At(root,path),FileTransaction.Bytes(text));}
    private static void Check(bool ok,string why){if(!ok)throw new Exception(why);}
    /// <summary>
    /// Only an IOException counts as a rejection. Any other exception escapes to Run's catch and
    /// fails the whole run, and an action that returns normally fails through Check.
    /// </summary>
    private static void Reject(System.Action action,string why){bool threw=false;try{action();}catch(IOException){threw=true;}Check(threw,why);}
    /// <summary>
    /// The last byte of a clone gets its lowest bit flipped, so 0x41 becomes 0x40. Length is
    /// unchanged and the input array is untouched, which makes the test exercise hash checks rather
    /// than size checks.
    /// </summary>
    private static byte[] Corrupt(byte[] bytes){var copy=(byte[])bytes.Clone();copy[copy.Length-1]^=1;return copy;}
    /// <summary>
    /// Keys are the profile list and personal files with Prefix, plus the global and payload paths
    /// as given. Same later compares each key's current bytes to this image.
    /// </summary>
    private static Dictionary<string,byte[]> Snapshot(string root){return Lists.Concat(Personal).Select(p=>Prefix+p).Concat(Globals).Concat(Payloads).ToDictionary(p=>p,p=>Read(root,p));}
    private static void Same(string root,Dictionary<string,byte[]> before,string why){Check(before.All(p=>FileTransaction.Equal(Read(root,p.Key),p.Value)),why);}
    /// <summary>
    /// Drops the three list files so a check can let the lists change while still requiring every
    /// other tracked file to be identical.
    /// </summary>
    private static Dictionary<string,byte[]> PersonalOnly(Dictionary<string,byte[]> before){return before.Where(p=>!Lists.Any(f=>p.Key==Prefix+f)).ToDictionary(p=>p.Key,p=>p.Value);}
    /// <summary>
    /// Returns 0 when the journal folder does not exist yet, so counts before and after a first
    /// commit still compare.
    /// </summary>
    private static int Journals(string root){string p=At(root,".velrelix-update/post-setup");return Directory.Exists(p)?Directory.GetFiles(p,"*.json").Length:0;}
    /// <summary>
    /// Deletes the two QA rows so the remainder can be compared with the pre-repair list. In
    /// modlist.txt a row is "+" or "-" plus the mod name; in the other lists it is an optional "*"
    /// plus the name and ".esp". The (?m) anchor and \r?\n remove the whole row with its terminator
    /// under either line ending.
    /// </summary>
    private static string StripNew(string value,string file){foreach(var m in new[]{"Velrelix - Whiterun Archery Collision QA","Velrelix - Whiterun Honningbrew Boundary QA"})value=System.Text.RegularExpressions.Regex.Replace(value,"(?m)^"+(file=="modlist.txt"?"[+-]"+System.Text.RegularExpressions.Regex.Escape(m):"\\*?"+System.Text.RegularExpressions.Regex.Escape(m+".esp"))+"\\r?\\n","");return value;}
    /// <summary>
    /// Collects every parent plugin of all repairs, deduplicated case-insensitively, so a parent
    /// shared by two repairs appears only once in the fixture's plugins list.
    /// </summary>
    private static string[] Parents(){return CollectionFixes.RequiredPlugins.Concat(CollectionFixes.WhiterunRequiredPlugins).Concat(CollectionFixes.SnowRequiredPlugins).Concat(CollectionFixes.ArcheryRequiredPlugins).Concat(CollectionFixes.BoundaryRequiredPlugins).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();}
    /// <summary>
    /// Mode picks which payloads are written: "all" writes all eight, "both" writes indexes 5 to 7,
    /// "archery" writes 5 and 6, and "boundary" writes 7. The three list files are built with the
    /// requested newline, and grass sets the sign of the FullGrass row.
    /// </summary>
    private static string Fixture(string work,string name,Dictionary<string,byte[]> inputs,string mode="both",string newline="\r\n",bool grass=false)
    {
        string root=Path.Combine(work,name);Directory.CreateDirectory(root);
        foreach(string p in Payloads){bool isArchery=p==Payloads[5]||p==Payloads[6];bool isBoundary=p==Payloads[7];if(mode=="all"||(isArchery&&(mode=="both"||mode=="archery"))||((isBoundary)&&(mode=="both"||mode=="boundary")))FileTransaction.Write(At(root,p),inputs[p]);}
        bool all=mode=="all";
        // The BOM and leading comment are there to prove they survive the repair. In "all" mode
        // the old mods are listed in reverse, each enabled with "+". With grass false the
        // FullGrass row starts with "-".
        string modlist="\uFEFF# retain comments and personal choices"+newline+
            (all?string.Join(newline,OldMods.Reverse().Select(m=>"+"+m))+newline:"")+"+Personal Textures"+newline+
            (grass?"+":"-")+"IxleZo - FullGrass"+newline+"+GRAPHICS_512K-2K"+newline+"+Ostim On Demand Standalone Beta"+newline+"-Optional Gameplay"+newline;
        // All parents are active, then personal rows; the Bloodchill plugin sits before Occlusion
        // only in "all" mode, and DisabledPersonal.esp has no asterisk, so it is present but
        // inactive.
        string plugins="\uFEFF# retain plugin order"+newline+string.Join(newline,Parents().Select(p=>"*"+p))+newline+"*OOD.esp"+newline+"*Inigo.esp"+newline+(all?"*Velrelix - Bloodchill Entrance Fix.esp"+newline:"")+"*Occlusion.esp"+newline+"DisabledPersonal.esp"+newline;
        // The other four published repairs go at the very end in "all" mode, so the Pine Forest
        // row is last; Rows with old set relies on the QA rows following it directly.
        if(all)plugins+=string.Join(newline,new[]{"Velrelix - Ivarstead Terrace Material Fix.esp","Velrelix - Whiterun Local Fixes.esp","Velrelix - Ivarstead Terrace Blend.esp","Velrelix - Pine Forest Snow Seam Fix.esp"}.Select(p=>"*"+p))+newline;
        // loadorder.txt is plugins.txt with every asterisk removed, so it keeps the same comment,
        // BOM and order.
        Put(root,Prefix+Lists[0],modlist);Put(root,Prefix+Lists[1],plugins);Put(root,Prefix+Lists[2],plugins.Replace("*",""));
        // Each personal file gets distinct content so any overwrite shows up as a byte difference;
        // the profile JSON starts with diagnostic false.
        foreach(string file in Personal)Put(root,Prefix+file,file=="ixlezo-profile.json"?"{\"label\":\"World QA hero\",\"diagnostic\":false}":"Personal sentinel "+file);
        foreach(string file in Globals)Put(root,file,"Unrelated sentinel "+file);
        // Replaces two of the global sentinels with contents that name the test profile.
        Put(root,"_CodexNotes/launcher-profile.txt",Hero);Put(root,"MO2/ModOrganizer.ini","[General]\r\nselected_profile="+Hero+"\r\n");
        // In "all" mode, placeholder files are created for each Bloodchill master and Skyrim.ccc
        // lists one master.
        if(all){foreach(string p in CollectionFixes.BloodchillDataMasters)Put(root,"Data/"+p,"Synthetic existence-only master");Put(root,"Skyrim.ccc","ccEEJSSE005-Cave.esm\r\n");}
        // The defaults copy is taken after the lists are written, so it matches the initial
        // profile exactly.
        foreach(string file in Lists)FileTransaction.Write(At(root,"IxleZo/Defaults/Profile/"+file),Read(root,Prefix+file));
        return root;
    }
    /// <summary>
    /// Asserts the layout after a repair: each QA row appears exactly once in each list. In
    /// modlist.txt the boundary row sits directly above the archery row, above Personal Textures.
    /// The other two lists end with archery then boundary, and with old set archery directly
    /// follows the Pine Forest row.
    /// </summary>
    private static void Rows(string root,bool old=false)
    {
        foreach(string file in Lists)
        {
            // The newline is taken from the file itself so the expected suffixes match its own
            // line endings.
            string value=Text(root,Prefix+file),newline=value.Contains("\r\n")?"\r\n":"\n";
            foreach(string mod in new[]{"Velrelix - Whiterun Archery Collision QA","Velrelix - Whiterun Honningbrew Boundary QA"})
            {
                string row=file=="modlist.txt"?"+"+mod:(file=="plugins.txt"?"*":"")+mod+".esp";
                // CRLF is normalised before splitting, and the BOM is trimmed so the first row can
                // still match.
                Check(value.Replace("\r\n","\n").Split('\n').Count(s=>s.TrimStart('\uFEFF')==row)==1,"Missing/repeated owned row: "+file+" "+mod);
            }
            if(file=="modlist.txt")Check(value.IndexOf("+Velrelix - Whiterun Honningbrew Boundary QA"+newline+"+Velrelix - Whiterun Archery Collision QA"+newline,StringComparison.Ordinal)>=0&&value.IndexOf("+Velrelix - Whiterun Archery Collision QA",StringComparison.Ordinal)<value.IndexOf("+Personal Textures",StringComparison.Ordinal),"QA mod priority differs from declared order");
            else{string mark=file=="plugins.txt"?"*":"";Check(value.EndsWith(mark+"Velrelix - Whiterun Archery Collision QA.esp"+newline+mark+"Velrelix - Whiterun Honningbrew Boundary QA.esp"+newline,StringComparison.Ordinal),"QA plugins not appended in stable order");if(old)Check(value.Contains(mark+"Velrelix - Pine Forest Snow Seam Fix.esp"+newline+mark+"Velrelix - Whiterun Archery Collision QA.esp"+newline),"QA plugins do not follow published snow repair");}
        }
    }
    /// <summary>
    /// Pins the three QA inputs to exact byte length and SHA-style hash strings, and requires
    /// exactly three parents for each of the two repairs.
    /// </summary>
    private static void ExactInputs(Dictionary<string,byte[]> inputs)
    {
        var expected=new[]{new{Path=Payloads[5],Size=48315,Hash="56ea1aa4af3886f9c29022ceb1fadeae1ae69d2b086859de600d674422e22671"},new{Path=Payloads[6],Size=14587,Hash="81a075d3fdc3cd2a29ec79581889359d0b4e79fa787e601056bc728e2b688ff2"},new{Path=Payloads[7],Size=84169,Hash="a9b6c1f9f0d7e0482f91b4d20fa269d501a65a51e2c6607710e749a2236bfd46"}};
        foreach(var e in expected)Check(inputs[e.Path]!=null&&inputs[e.Path].Length==e.Size&&DistributionProtocol.Hash(inputs[e.Path])==e.Hash,"Exact reviewed input missing/corrupt: "+e.Path);
        Check(CollectionFixes.ArcheryRequiredPlugins.Length==3&&CollectionFixes.BoundaryRequiredPlugins.Length==3,"Unexpected explicit dependency contract");
    }
    public static void Run(string root)
    {
        // The "N" format gives 32 hex digits without dashes, so each run gets a fresh work folder.
        // The report path is fixed and is overwritten on every run.
        string dir=root,workFolder="_CodexNotes/world-fixes-"+Guid.NewGuid().ToString("N"),report=At(root,"_CodexNotes/collection-fixes-world-qa-tests.txt");
        Directory.CreateDirectory(At(dir,workFolder));var lines=new List<string>();
        try
        {
            // Inputs are read once from the real root and reused to seed every fixture.
            var inputs=Payloads.ToDictionary(p=>p,p=>Read(root,p));Check(inputs.All(p=>p.Value!=null),"Stage five published ESPs and both reviewed QA ESPs plus private NIF under the isolated input root");
            ExactInputs(inputs);
            // First-run combined migration, exact LF/CRLF, official-save identity, no-op, idempotence and rollback.
            foreach(string newline in new[]{"\r\n","\n"})foreach(bool grass in new[]{false,true})
            {
                string g=Fixture(At(dir,workFolder),"combined-"+newline.Length+"-"+grass,inputs,"all",newline,grass);
                var initial=Snapshot(g);Check(LegacyStandardProfile.Official(g,Hero),"Baseline fixture is not official");
                var changes=CollectionFixes.PlanAll(g);
                // The plan must touch exactly the three list files, and each change must pass the
                // profile allow-list.
                Check(changes.Length==3&&changes.All(c=>CollectionFixes.AllowedProfileChange(g,c.Path,c.Before,c.After)),"Expected one owned three-list transaction");
                Same(g,initial,"Planning wrote files");
                DistributionSetupJournal.CommitPost(g,changes);Rows(g,true);
                // After the QA rows are stripped, each list must decode to its original text,
                // which shows that nothing else in it moved.
                foreach(string file in Lists)Check(StripNew(Text(g,Prefix+file),file)==FileTransaction.Decode(initial[Prefix+file]),"Published rows, personal rows, comments, BOM or line endings changed: "+file);
                Same(g,PersonalOnly(initial),"Personal settings, saves, selection, OOD or payload changed");Check(LegacyStandardProfile.Official(g,Hero),"New technical repairs invalidate official identity");
                // A second plan must be empty, and committing that empty plan must not add a
                // journal file.
                Check(CollectionFixes.PlanAll(g).Length==0,"Second repair is not a no-op");int count=Journals(g);DistributionSetupJournal.CommitPost(g,CollectionFixes.PlanAll(g));Check(Journals(g)==count,"No-op repair made an extra journal");
                // The second Restore must leave the restored bytes as they are.
                DistributionSetupJournal.Restore(g);Same(g,initial,"Rollback did not restore exact bytes");DistributionSetupJournal.Restore(g);Same(g,initial,"Second rollback changed files");
            }
            lines.Add("PASS 1: exact reviewed QA files; seven-repair three-list migration; published rows/payloads, personal choices, LF/CRLF/BOM, OOD, saves and selection preserved; official identity retained; repeat and rollback exact");
            // Parent active with the exact child missing/disabled/corrupt; every parent; corrupt accepted child; absence harmless.
            foreach(bool archery in new[]{true,false})
            {
                string mode=archery?"archery":"boundary",child=archery?"Velrelix - Whiterun Archery Collision QA.esp":"Velrelix - Whiterun Honningbrew Boundary QA.esp",payload=archery?Payloads[5]:Payloads[7];
                string[] parents=archery?CollectionFixes.ArcheryRequiredPlugins:CollectionFixes.BoundaryRequiredPlugins;
                // Every parent is tried twice: its row removed entirely, or kept without its
                // asterisk.
                foreach(string parent in parents)foreach(bool removed in new[]{false,true})
                {
                    string g=Fixture(At(dir,workFolder),"parent-"+mode+"-"+Array.IndexOf(parents,parent)+"-"+removed,inputs,mode,"\r\n",false);
                    // When removed is true, the parent row is removed completely. Otherwise only
                    // its asterisk is dropped, leaving the parent present but inactive.
                    Put(g,Prefix+"plugins.txt",Text(g,Prefix+"plugins.txt").Replace("*"+parent+"\r\n",removed?"":parent+"\r\n"));Dictionary<string,byte[]> before=Snapshot(g);
                    // With a parent gone or inactive and the child not yet active, planning must
                    // produce nothing.
                    Check(CollectionFixes.PlanAll(g).Length==0,"Missing/disabled dependency enabled: "+parent);Same(g,before,"Ineligible repair wrote files");
                    // Appending the child as active, with CRLF as this fixture uses, turns the
                    // same state into one that planning must reject with an IOException.
                    Put(g,Prefix+"plugins.txt",Text(g,Prefix+"plugins.txt")+"*"+child+"\r\n");before=Snapshot(g);
                    Reject(()=>{CollectionFixes.PlanAll(g);},"Active repair with missing dependency accepted");Same(g,before,"Dependency rejection wrote files");
                }
                string wrong=Fixture(At(dir,workFolder),"corrupt-"+mode,inputs,mode,"\r\n",false);FileTransaction.Write(At(wrong,payload),Corrupt(inputs[payload]));var wb=Snapshot(wrong);
                Reject(()=>{CollectionFixes.PlanAll(wrong);},"Same-size wrong ESP hash accepted");Same(wrong,wb,"Corrupt ESP rejection wrote files");
                // With the child ESP deleted, planning must return an empty plan rather than
                // throw.
                string absent=Fixture(At(dir,workFolder),"absent-"+mode,inputs,mode,"\r\n",false);File.Delete(At(absent,payload));Dictionary<string,byte[]> absentBefore=Snapshot(absent);
                Check(CollectionFixes.PlanAll(absent).Length==0,"Absent inactive repair was activated");
                Same(absent,absentBefore,"Absent repair wrote files");
            }
            // Private mesh absence/corruption is independent from ESP state.
            foreach(bool missing in new[]{true,false})
            {
                // Archery-only fixture where just the mesh is deleted or corrupted while the ESP
                // stays exact.
                string g=Fixture(At(dir,workFolder),"mesh-"+missing,inputs,"archery");
                if(missing)File.Delete(At(g,Payloads[6]));else FileTransaction.Write(At(g,Payloads[6]),Corrupt(inputs[Payloads[6]]));Dictionary<string,byte[]> before=Snapshot(g);
                Reject(()=>{CollectionFixes.PlanAll(g);},"Missing/corrupt private mesh accepted");Same(g,before,"Private mesh rejection wrote files");
            }
            lines.Add("PASS 2: each of six absent/disabled parents stays unchanged; already-active invalid repair rejected; absent ESP harmless; same-size ESP corruption and absent/changed private NIF blocked");
            // A planned change is committed through the real journal. Dependency, exact ESP and private mesh are
            // rechecked even when the profile itself is not in the transaction; profile eligibility/allow-list and
            // stale outside state are rechecked for restoration as well.
            foreach(string mode in new[]{"dependency","esp","mesh","missing-mesh","profile"})
            {
                // Both repairs are committed first; then archery is switched to "-" in
                // modlist.txt, so only the modlist needs a change.
                string g=Fixture(At(dir,workFolder),"race-"+mode,inputs);DistributionSetupJournal.CommitPost(g,CollectionFixes.PlanAll(g));
                Put(g,Prefix+"modlist.txt",Text(g,Prefix+"modlist.txt").Replace("+Velrelix - Whiterun Archery Collision QA","-Velrelix - Whiterun Archery Collision QA"));
                var pending=CollectionFixes.PlanAll(g);Check(pending.Length==1&&pending[0].Path==Prefix+"modlist.txt","Expected unchanged-plugin modlist-only transaction");
                // After planning, each mode alters a source outside the pending change:
                // deactivating the first archery parent, corrupting the ESP or mesh, deleting the
                // mesh, or setting diagnostic true. CommitPost must throw, write nothing and add
                // no journal.
                if(mode=="dependency")Put(g,Prefix+"plugins.txt",Text(g,Prefix+"plugins.txt").Replace("*"+CollectionFixes.ArcheryRequiredPlugins[0],CollectionFixes.ArcheryRequiredPlugins[0]));
                if(mode=="esp")FileTransaction.Write(At(g,Payloads[5]),Corrupt(inputs[Payloads[5]]));if(mode=="mesh")FileTransaction.Write(At(g,Payloads[6]),Corrupt(inputs[Payloads[6]]));if(mode=="missing-mesh")File.Delete(At(g,Payloads[6]));if(mode=="profile")Put(g,Prefix+"ixlezo-profile.json","{\"diagnostic\":true}");
                var before=Snapshot(g);int count=Journals(g);
                Reject(()=>{DistributionSetupJournal.CommitPost(g,pending);},"Commit missed stale unchanged source: "+mode);Same(g,before,"Stale source rejection partially wrote profile: "+mode);Check(Journals(g)==count,"Rejected stale source created a journal");
            }
            lines.Add("PASS 3: real journal rechecks unchanged dependencies, exact ESP, private NIF existence/hash and profile eligibility for a modlist-only commit; no partial writes");
            // A real journal-committed owned modlist change may not be accepted with an unrelated active mod,
            // and the same source-eligibility checks protect rollback.
            {
                string g=Fixture(At(dir,workFolder),"allowlist",inputs);var pending=CollectionFixes.PlanAll(g);
                var c=pending.Single(p=>p.Path==Prefix+"modlist.txt");var before=Snapshot(g);
                // Takes the planned modlist and additionally enables Optional Gameplay, a change
                // the allow-list must refuse.
                var after=FileTransaction.Bytes(FileTransaction.Decode(c.After).Replace("-Optional Gameplay","+Optional Gameplay"));
                Check(!CollectionFixes.AllowedProfileChange(g,c.Path,c.Before,after),"Repair allowlist permits unrelated gameplay activation");
                Reject(()=>{DistributionSetupJournal.CommitPost(g,new[]{new FileChange(c.Path,c.Before,after)});},"Journal accepted unrelated gameplay activation");Same(g,before,"Rejected gameplay edit changed files");
                // Adding a plugins row after planning makes the pending before-image no longer
                // match the file.
                Put(g,Prefix+"plugins.txt",Text(g,Prefix+"plugins.txt")+"*LaterPersonal.esp\r\n");before=Snapshot(g);
                Reject(()=>{DistributionSetupJournal.CommitPost(g,pending);},"Stale profile before-image accepted");Same(g,before,"Stale before-image rejection changed files");
                // A fresh fixture is committed and then edited by the player; Restore must refuse
                // rather than overwrite that edit.
                g=Fixture(At(dir,workFolder),"rollback-personal",inputs);DistributionSetupJournal.CommitPost(g,CollectionFixes.PlanAll(g));Put(g,Prefix+"plugins.txt",Text(g,Prefix+"plugins.txt")+"*LaterPersonal.esp\r\n");before=Snapshot(g);
                Reject(()=>{DistributionSetupJournal.Restore(g);},"Rollback overwrote later player edit");Same(g,before,"Rollback refusal partially wrote files");
            }
            lines.Add("PASS 4: owned allowlist rejects unrelated gameplay changes; stale before-images and later personal edits prevent commit/rollback without partial overwrite");
            // An interrupted journal for the two-repair transaction is recovered exactly and can then retry.
            string retry=Fixture(At(dir,workFolder),"interrupted",inputs);var preserved=Snapshot(retry);
            var planned=CollectionFixes.PlanAll(retry);
            // Simulates a crash mid-commit: a journal left in the "applying" state with base64
            // before and after images, and only the first planned file written.
            var crash=new DistributionSetupLog{State="applying",Files=planned.Select(c=>new DistributionSetupEntry{Path=c.Path,Before=Convert.ToBase64String(c.Before),After=Convert.ToBase64String(c.After)}).ToArray()};
            Put(retry,".velrelix-update/post-setup/0001.json",DistributionProtocol.Json.Serialize(crash));FileTransaction.Write(At(retry,planned[0].Path),planned[0].After);
            // Recovery must return every tracked file to the snapshot, after which a fresh plan
            // and commit must succeed with the expected rows.
            DistributionSetupJournal.RecoverPost(retry);Same(retry,preserved,"Interrupted transaction did not restore exact profile");DistributionSetupJournal.CommitPost(retry,CollectionFixes.PlanAll(retry));Rows(retry);Same(retry,PersonalOnly(preserved),"Retry changed unrelated content");
            lines.Add("PASS 5: interrupted paired-repair transaction recovers before-images and retries through the real journal; unrelated content remains intact");
            // Both exact QA rows are OfficialStandard together; absent, reordered, duplicate and unrelated active/technical rows are rejected.
            string[] lists=new[]{"+Core Gameplay\n+Ostim On Demand Standalone Beta\n","*Core.esp\n*OOD.esp\n","Core.esp\nOOD.esp\n"};
            foreach(var active in new[]{new[]{"Velrelix - Whiterun Archery Collision QA"},new[]{"Velrelix - Whiterun Honningbrew Boundary QA"},new[]{"Velrelix - Whiterun Archery Collision QA","Velrelix - Whiterun Honningbrew Boundary QA"}})
            {
                // Each case appends the active QA rows in all three list formats: "+" rows, "*"
                // plugin rows and bare load-order rows.
                string[] ok=new[]{lists[0]+string.Concat(active.Select(m=>"+"+m+"\n")),lists[1]+string.Concat(active.Select(m=>"*"+m+".esp\n")),lists[2]+string.Concat(active.Select(m=>m+".esp\n"))};
                Check(LegacyStandardProfile.OfficialLists(lists,ok),"Exact technical QA rows not recognized");
            }
            // The "extra" names extend the real names, so they catch prefix matching.
            foreach(string unknown in new[]{"Unrelated Gameplay","Velrelix - Whiterun Archery Collision QA extra","Velrelix - Whiterun Honningbrew Boundary QA extra"})
            {
                // First only the modlist gets the unknown row, then only the plugin and load-order
                // lists.
                string[] bad={lists[0]+"+"+unknown+"\n",lists[1],lists[2]};
                Check(!LegacyStandardProfile.OfficialLists(lists,bad),"Unknown active mod recognized as technical");
                bad=new[]{lists[0],lists[1]+"*"+unknown+".esp\n",lists[2]+unknown+".esp\n"};
                Check(!LegacyStandardProfile.OfficialLists(lists,bad),"Unknown active plugin recognized as technical");
            }
            // The archery row is repeated once in the modlist.
            string[] duplicate={lists[0]+"+Velrelix - Whiterun Archery Collision QA\n+Velrelix - Whiterun Archery Collision QA\n",lists[1],lists[2]};
            Check(!LegacyStandardProfile.OfficialLists(lists,duplicate),"Duplicate technical mod accepted");
            lines.Add("PASS 6: OfficialLists accepts each exact new technical repair and both together, rejects unknown active mods/plugins, lookalike names and duplicate technical rows");
            // The work folder path is reported and the folder is left in place, so the fixtures
            // remain for inspection.
            File.WriteAllLines(report,lines.Concat(new[]{"ALL PASS",At(dir,workFolder),"Exact reviewed payloads; synthetic isolated profile/master/OOD sentinels. No game execution, visuals or full installation asserted."}));
        }catch(Exception ex){File.WriteAllLines(report,lines.Concat(new[]{"FAIL: "+ex,At(dir,workFolder)}));Environment.ExitCode=1;}
    }
}
