/*
 * Runs an end-to-end check of ENB style switching against a throwaway copy of the install, so the
 * live settings are never edited. It copies the target settings, the style archives, the baseline
 * assets and some sentinel runtime files into a fixture folder with a unique name. It then plans
 * all 20 style/quality pairs and checks each plan. Next it commits five style changes, each with
 * undo and redo. Last, it checks that bad input is refused: a locked file, a tampered archive, a
 * zip with a path that escapes its folder, a damaged backup and an undo from another profile. The
 * result goes to a marker file as PASS or FAIL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

internal static class EnbStyleTests
{
    static void Check(bool ok, string why) { if (!ok) throw new Exception(why); }
    /// <summary>
    /// Maps each relative path to its file hash, or to "" when the file is missing. The paths are
    /// everything under enbseries, plus every target and the selection file. Undo and redo checks
    /// compare these maps, so a deleted file counts as a change.
    /// </summary>
    static Dictionary<string,string> View(SettingsStore s)
    {
        // Strips the root and its separator and turns backslashes into forward slashes, so the
        // keys match the relative paths used elsewhere.
        IEnumerable<string> names = Directory.GetFiles(s.At("enbseries"),"*",SearchOption.AllDirectories)
            .Select(p=>p.Substring(s.Root.Length+1).Replace('\\','/'))
            .Concat(s.Targets).Concat(new[]{"IxleZo/enb-selection.json"}).Distinct(StringComparer.OrdinalIgnoreCase);
        return names.ToDictionary(p=>p, p=>File.Exists(s.At(p))?Maintenance.HashFile(s.At(p)):"", StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// A key that only one map has is read as "". So a file that is absent in both states, or
    /// missing on one side and hashed as "" on the other, counts as unchanged.
    /// </summary>
    static bool Same(Dictionary<string,string> a, Dictionary<string,string> b)
    { return a.Keys.Union(b.Keys).All(k=>(a.ContainsKey(k)?a[k]:"")==(b.ContainsKey(k)?b[k]:"")); }
    static void Put(SettingsStore s, string p, byte[] b) { Directory.CreateDirectory(Path.GetDirectoryName(s.At(p))); File.WriteAllBytes(s.At(p),b); }
    /// <summary>
    /// Only an IOException counts as a rejection. Any other exception escapes to the outer catch
    /// and the run ends as FAIL.
    /// </summary>
    static void Reject(Action a, string message) { bool rejected=false; try { a(); } catch(IOException) { rejected=true; } Check(rejected,message); }

    // Isolated fixture proves every selectable style/quality combination, undo and redo.
    public static void Run(string root)
    {
        string marker = Path.Combine(root,"_CodexNotes/enb-style-tests.txt");
        // live holds the real install's snapshot before anything runs. The last check compares it
        // with a fresh snapshot to prove the tests never touched the real files.
        try { var whole = new SettingsStore(root, null); var live=whole.Snapshot();
            // The fixture lives in its own folder named by a new GUID, so separate runs never
            // share state.
            var s = new SettingsStore(whole.At("_CodexNotes/enb-test-fixtures/" + Guid.NewGuid().ToString("N")), null);
            foreach (string p in s.Targets) Put(s,p,File.ReadAllBytes(whole.At(p)));
            foreach (EnbStyle style in EnbStyles.All) Put(s,style.Archive,File.ReadAllBytes(whole.At(style.Archive)));
            // Only entries that EnbStyles.Asset accepts are copied from style 0's package. Style
            // 0's files are the baseline that later comparisons treat as not personal.
            foreach (var p in EnbStyles.Package(s.Root,EnbStyles.All[0])) if(EnbStyles.Asset(p.Key)) Put(s,p.Key,p.Value);
            string[] runtime={"d3d11.dll","enbseries/KiLoaderSatelliteENB.dllplugin","enbseries/enbfxcompiler.ini"};
            foreach(string r in runtime) Put(s,r,FileTransaction.Bytes("untouched runtime sentinel"));
            Put(s,"MO2/profiles/"+s.ProfileName+"/plugins.txt",FileTransaction.Bytes("*Skyrim.esm\n*NAT-ENB.esp\n"));
            Put(s,"enbseries/user.log",FileTransaction.Bytes("keep logs"));
            Put(s,"enbseries/user.dllplugin",FileTransaction.Bytes("keep third party library"));
            // currentFixture records the sentinel hashes after setup, and later checks prove
            // commits never rewrite them.
            s.Snapshot(); var currentFixture=View(s);
            // d3d11.dll leaves this list because later checks test it by name. The user log and
            // the third-party plugin are added as files that must survive.
            runtime=new[]{"enbseries/KiLoaderSatelliteENB.dllplugin","enbseries/enbfxcompiler.ini","enbseries/user.log","enbseries/user.dllplugin"};
            string[] profileDirectories=Directory.GetDirectories(s.At("MO2/profiles")).OrderBy(p=>p,StringComparer.OrdinalIgnoreCase).ToArray();
            string graphicsProfile=GraphicsProfileSync.PathFor(s.ProfileName);
            // CreateNew fails if the profile file already exists. The file is only sized, not
            // filled, and shows that Capture skips the derived profile archive.
            using(FileStream oversized=new FileStream(s.At(graphicsProfile),FileMode.CreateNew,FileAccess.Write)) oversized.SetLength(68157440L);
            try { Check(!GraphicsBackups.Capture(s).ContainsKey(graphicsProfile),"Derived profile archive was read into graphics history or duplicated its size"); }
            finally { File.Delete(s.At(graphicsProfile)); }
            var realAssets=EnbStyles.Package(s.Root,EnbStyles.All[0]);
            int combinations=0;
            for(int style=0;style<5;style++)
            for(int quality=0;quality<4;quality++) {
                // text returns a file as it would read after the commit: the planned bytes if the
                // plan changes that path, or else the bytes now on disk. That lets each pair be
                // checked without committing.
                combinations++; var plan=EnbStyles.Plan(s,style,"2560x1440","120",quality,true,1,1,0,null,null,null,null,null); var result=plan.ToDictionary(c=>c.Path,c=>c.After,StringComparer.OrdinalIgnoreCase); Func<string,string> text=p=>EnbStyles.Ini(result.ContainsKey(p)?result[p]:File.ReadAllBytes(s.At(p)));
                // Each quality setting must hold the value for this quality index in its own
                // target file, whatever style is chosen.
                foreach(Setting st in SettingsStore.Quality) Check(SettingsStore.SameValue(SettingsStore.SectionGet(text(s.Targets[st.File]),st.Section,st.Key),st.Values[quality]),"Quality overlay mismatch: "+style+" / "+st.Key);
                Check(SettingsStore.Active(text(s.Targets[0]),SettingsStore.TextureMods[1]),"Independent textures lost");
                Check(SettingsStore.SectionGet(text("enblocal.ini"),"INPUT","KeyEditor")==SettingsStore.SectionGet(s.Read(3),"INPUT","KeyEditor"),"ENB hotkey changed");
                Check(SettingsStore.SectionGet(text(s.Targets[11]),"FRAME GENERATION","FrameGenerationMode")=="1","FG lost");
                // No change may target a runtime sentinel, d3d11.dll or any plugins.txt.
                Check(!plan.Any(c=>runtime.Contains(c.Path) || c.Path=="d3d11.dll" || c.Path.EndsWith("plugins.txt")),"Runtime or plugins overwritten");
                if(style>0) { var graphics=EnbStyles.Package(s.Root,EnbStyles.All[style]);
                    // Every style asset except the two tuned ini files must keep the style
                    // author's exact bytes.
                    foreach(var f in graphics.Where(f=>EnbStyles.Asset(f.Key) && f.Key!="enbseries.ini" && f.Key!="enbseries/enbeffectpostpass.fx.ini"))
                        Check(FileTransaction.Equal(result.ContainsKey(f.Key)?result[f.Key]:FileTransaction.Read(s.At(f.Key)),f.Value),"Style asset changed: "+f.Key);
                    foreach(string preserved in new[]{"COLORCORRECTION","TIMEOFDAY","ADAPTATION"}) {
                        // Multiline and singleline mode match from a section header up to the next
                        // header or the end of the text. For example, in "[TIMEOFDAY]\nA=1\n[X]"
                        // it captures "[TIMEOFDAY]\nA=1\n".
                        string pattern = "(?ms)^\\[" + preserved + "\\].*?(?=^\\[|\\z)";
                        Check(Regex.Match(text("enbseries.ini"),pattern).Value==Regex.Match(EnbStyles.Ini(graphics["enbseries.ini"]),pattern).Value,"Author color/exposure changed");
                    }
                }
            }
            // Visits the styles in a mixed order and ends on style 0. Each commit is then undone
            // and redone.
            foreach(int style in new[]{1,4,3,2,0}) {
                var before=View(s); var plan=EnbStyles.Plan(s,style,"2560x1440","120",3,true,1,1,0,null,null,null,null,null);
                EnbStyles.Commit(s,plan,()=>{});
                Check(EnbStyles.Selected(s.Root)==style,"Selection not persisted");
                Check(profileDirectories.SequenceEqual(Directory.GetDirectories(s.At("MO2/profiles")).OrderBy(p=>p,StringComparer.OrdinalIgnoreCase)),"ENB application created another MO2 profile");
                Check(GraphicsProfileSync.Same(GraphicsProfileSync.Decode(s.Root,File.ReadAllBytes(s.At(graphicsProfile))),GraphicsProfileSync.Capture(s.Root)),"Current ENB was not persisted for an immediate MO2 profile copy");
                var personal=GraphicsProfileSync.PersonalAssets(s.Root,null);
                Check(!personal.Keys.Any(p=>runtime.Contains(p) || p=="d3d11.dll"),"Runtime library classified as personal shader");
                // An asset is personal exactly when its bytes differ from style 0's. If the
                // baseline lacks the key, TryGetValue leaves expected null, so the asset counts as
                // changed.
                foreach(var kv in GraphicsProfileSync.Capture(s.Root).Where(f=>f.Value!=null && EnbStyles.Asset(f.Key)))
                { byte[] expected; realAssets.TryGetValue(kv.Key,out expected); bool changed=!FileTransaction.Equal(kv.Value,expected);
                  Check(personal.ContainsKey(kv.Key)==changed && (!changed || personal[kv.Key]==Maintenance.Hash(kv.Value)),"Update scan personal shader evidence does not match saved style: "+kv.Key); }
                byte[] savedGraphics=File.ReadAllBytes(s.At(graphicsProfile));
                // For style 1 only, the baseline archive is removed for a moment. The scan must
                // report it in missing and still keep every personal asset with the same hash. The
                // finally block puts the archive back.
                if(style==1) { string graphicsPath=EnbStyles.All[0].Archive; byte[] graphics=File.ReadAllBytes(s.At(graphicsPath));
                    try { File.Delete(s.At(graphicsPath)); List<string> missing=new List<string>();
                        var withoutBaseline=GraphicsProfileSync.PersonalAssets(s.Root,missing);
                        Check(missing.Count>0 && personal.All(f=>withoutBaseline.ContainsKey(f.Key) && withoutBaseline[f.Key]==f.Value),"Missing baseline discarded valid saved custom graphics");
                        Check(!withoutBaseline.Keys.Any(p=>runtime.Contains(p) || p=="d3d11.dll"),"Missing baseline allowed runtime preservation");
                    } finally { Put(s,graphicsPath,graphics); } }
                // Deleting the profile file acts like an older install with no saved profile.
                // Non-ini assets of the chosen style must be personal only when style is above 0
                // and they differ from the baseline.
                try { File.Delete(s.At(graphicsProfile)); var missingProfile=GraphicsProfileSync.PersonalAssets(s.Root,null); var installedAssets=EnbStyles.Package(s.Root,EnbStyles.All[style]);
                    foreach(var f in installedAssets.Where(f=>EnbStyles.Asset(f.Key) && Path.GetExtension(f.Key)!=".ini"))
                    { byte[] installed; realAssets.TryGetValue(f.Key,out installed); bool changed=style>0 && !FileTransaction.Equal(f.Value,installed);
                        Check(missingProfile.ContainsKey(f.Key)==changed && (!changed || missingProfile[f.Key]==Maintenance.Hash(f.Value)),"Legacy selected pinned style was not recognized: "+f.Key); }
                } finally { Put(s,graphicsProfile,savedGraphics); }
                Check(s.DetectPreset()==3 && s.DetectTexture()==1,"Installed style overrides quality/texture choice");
                foreach(string p in runtime) Check(Maintenance.HashFile(s.At(p))==currentFixture[p],"Runtime component changed");
                foreach(var c in plan) Check(FileTransaction.Equal(FileTransaction.Read(s.At(c.Path)),c.After),"Stale/incorrect ENB file: "+c.Path);
                // after is the state to redo to. Planning the same style again must yield no
                // changes.
                var after=View(s); Check(EnbStyles.Plan(s,style,"2560x1440","120",3,true,1,1,0,null,null,null,null,null).Length==0,"Same style is not idempotent");
                // The first Restore undoes the commit. The second Restore, a few lines later, must
                // bring back the after state byte for byte.
                Check(EnbStyles.Restore(s),"Undo missing"); Check(Same(before,View(s)),"Undo failed byte-for-byte");
                Check(GraphicsProfileSync.Same(GraphicsProfileSync.Decode(s.Root,File.ReadAllBytes(s.At(graphicsProfile))),GraphicsProfileSync.Capture(s.Root)),"Undo restored stale per-profile shader bytes");
                EnbStyles.Restore(s); Check(Same(after,View(s)),"Redo failed byte-for-byte");
                Check(GraphicsProfileSync.Same(GraphicsProfileSync.Decode(s.Root,File.ReadAllBytes(s.At(graphicsProfile))),GraphicsProfileSync.Capture(s.Root)),"Redo restored stale per-profile shader bytes");
            }
            var snapshot=View(s); var failPlan=EnbStyles.Plan(s,1,"2560x1440","60",0,false,0,0,1,null,null,null,null,null);
            // The last change that overwrites an existing file is the one to lock.
            string locked=failPlan.Last(c=>c.Before!=null).Path; FileStream handle=null; int calls=0;
            // On its second call, the callback opens that file for reading with FileShare.Read,
            // which blocks writes to it. The commit must then fail with an IOException, and the
            // check that follows proves nothing was left half-written.
            try { Reject(()=>EnbStyles.Commit(s,failPlan,()=>{ if(++calls==2) handle=new FileStream(s.At(locked),FileMode.Open,FileAccess.Read,FileShare.Read); }),"Locked-file commit accepted"); }
            finally { if(handle!=null) handle.Dispose(); }
            Check(Same(snapshot,View(s)),"Failed transaction changed settings");
            // Appending bytes changes the archive's hash, so planning must refuse it. The original
            // bytes are written back afterwards.
            string archive=EnbStyles.All[1].Archive; byte[] archiveBytes=File.ReadAllBytes(s.At(archive)); File.AppendAllText(s.At(archive),"tampered");
            Reject(()=>EnbStyles.Plan(s,1,"2560x1440","120",3,true,1,1,0,null,null,null,null,null),"Modified archive accepted");
            Put(s,archive,archiveBytes);
            // leaveOpen keeps memory usable after the zip is disposed. Disposing first writes the
            // full archive before ToArray reads it.
            using(var memory=new MemoryStream()) { using(var zip=new System.IO.Compression.ZipArchive(memory,System.IO.Compression.ZipArchiveMode.Create,true)) using(var w=new StreamWriter(zip.CreateEntry("../outside.ini").Open())) w.Write("bad");
                Reject(()=>EnbStyles.ReadPackage(memory.ToArray()),"Zip traversal accepted"); }
            // The latest backup path is read from the notes file. One entry under files/ is then
            // replaced, so Restore must refuse it and leave the fixture unchanged.
            string bad = File.ReadAllText(s.At("_CodexNotes/graphics-last-backup.txt")).Trim();
            using(var zip=System.IO.Compression.ZipFile.Open(s.At(bad),System.IO.Compression.ZipArchiveMode.Update)) { string big=zip.Entries.First(e=>e.FullName.StartsWith("files/")).FullName; zip.GetEntry(big).Delete(); using(var w=new StreamWriter(zip.CreateEntry(big).Open())) w.Write("bad backup"); }
            Reject(()=>EnbStyles.Restore(s),"Damaged rollback accepted"); Check(Same(snapshot,View(s)),"Rejected input changed live fixture");
            // Same root with a different profile name: undo state saved for one profile must not
            // be restorable from another.
            var otherProfile=new SettingsStore(s.Root,"IxleZo-other");
            Check(otherProfile.ProfileName!=s.ProfileName && !EnbStyles.CanRestore(otherProfile),"Cross-profile undo allowed");
            Check(Maintenance.Allowed("enbseries/enbeffect.fx",s.ProfileName) && Maintenance.Allowed("IxleZo/enb-selection.json",s.ProfileName) && !Maintenance.Allowed("enbseries/user.dllplugin",s.ProfileName),"Maintenance ENB scope wrong");
            Check(live.Zip(whole.Snapshot(),(a,b)=>a.SequenceEqual(b)).All(x=>x),"Tests changed live graphics");
            // Any failed Check or other exception goes to the catch, which writes FAIL with the
            // details and sets exit code 1.
            File.WriteAllText(marker,"PASS: 5 styles x 4 quality levels; author colors/tones/weather/shaders preserved; separate textures/AA/FG and ENB hotkey retained; no runtime library or plugin changes; 5 installed transitions with exact undo/redo; orphan removal; idempotence; mid-write rollback; archive SHA256, zip traversal, corrupt backup and cross-profile guards. All changes in isolated fixture. No game launched.");
        } catch(Exception ex) { File.WriteAllText(marker,"FAIL: "+ex); Environment.ExitCode=1; }
    }
}
