/*
 * Runs an end-to-end self-test of preset switching, night exposure, restore, repair, installer and
 * settings-panel behaviour against throwaway folder trees. Run creates a unique work area and
 * calls Execute, which registers each scenario through Test. Each scenario builds its own tree
 * with Fixture, drives RfadGraphics, RfadEnbStyles, RfadEnbInstall or RfadInstall, and compares
 * the tree before and after with Snapshot and Same. Check counts every assertion and throws on the
 * first false one, while Refused turns an expected IOException or AggregateException into a
 * passing check. The static Area, Filter, Checks and Passed fields are shared by all helpers, so
 * Run must set them before any scenario runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
internal static class RfadEnbTests
{
    /// <summary>
    /// Relative location of the synthetic profile inside each fixture; PathAt turns its forward
    /// slashes into the platform separator, and RfadGraphics is always constructed with this same
    /// profile name.
    /// </summary>
    const string Profile="MO2/profiles/RFAD - Pelvarix pack/";
    /// <summary>
    /// Names of scenarios that completed, in order; cleared by Run and written to the report.
    /// </summary>
    private static readonly List<string> Passed=new List<string>();
    /// <summary>
    /// UTF-8 without a byte-order mark, so fixture text files and the report start directly with
    /// their content.
    /// </summary>
    private static readonly UTF8Encoding Utf8=new UTF8Encoding(false);
    /// <summary>
    /// Area is the per-run folder holding every fixture, rendered image and the report; Filter is
    /// null, "core" or "matrix" and is read by Test.
    /// </summary>
    private static string Area,Filter;
    /// <summary>
    /// Assertions evaluated so far, including those made by Refused; reset by Run and reported even
    /// on failure.
    /// </summary>
    private static int Checks;
    /// <summary>
    /// Joins a slash-separated relative path to root, e.g. root C:\t and "a/b.ini" give
    /// C:\t\a\b.ini on Windows.
    /// </summary>
    static string PathAt(string root,string path){return Path.Combine(root,path.Replace('/',Path.DirectorySeparatorChar));}
    /// <summary>
    /// Creates any missing parent folders first, then replaces the whole file.
    /// </summary>
    static void Write(string root,string path,byte[] bytes){
        string full=PathAt(root,path);Directory.CreateDirectory(Path.GetDirectoryName(full));File.WriteAllBytes(full,bytes);
    }
    static void Write(string root,string path,string text){Write(root,path,Utf8.GetBytes(text));}
    /// <summary>
    /// The first false result throws, which ends Execute, so later scenarios do not run.
    /// </summary>
    static void Check(bool result,string message){Checks++;if(!result)throw new Exception(message);}
    /// <summary>
    /// Only IOException or AggregateException counts as a refusal; any other exception escapes and
    /// fails the run, and an action that completes fails the check.
    /// </summary>
    static void Refused(Action action,string message){
        bool refused=false;
        try{action();}catch(IOException){refused=true;}catch(AggregateException){refused=true;}
        Check(refused,"Expected refusal: "+message);
    }
    static void Test(string name,Action test){
        // With "core" every scenario whose name starts with "All 20" is skipped; with "matrix"
        // only those run; null runs all.
        if((Filter=="core"&&name.StartsWith("All 20"))||(Filter=="matrix"&&!name.StartsWith("All 20")))return;
        test();Passed.Add(name);Console.WriteLine("PASS "+name);
    }
    /// <summary>
    /// Maps each file's root-relative, slash-separated path to its content hash, keyed
    /// case-insensitively. Paths containing the .rfad-graphics or .rfad-update folders are left
    /// out, so comparisons ignore whatever the commit and installer keep there.
    /// </summary>
    static Dictionary<string,string> Snapshot(string root){
        return Directory.GetFiles(root,"*",SearchOption.AllDirectories)
            .Where(p=>!p.Contains("\\.rfad-graphics\\") && !p.Contains("\\.rfad-update\\"))
            .ToDictionary(p=>p.Substring(root.Length+1).Replace('\\','/'),
                p=>RfadGraphics.Hash(File.ReadAllBytes(p)),
                StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Passes only if both maps have the same size and every expected path exists with the same
    /// hash, so added, removed and modified files all fail.
    /// </summary>
    static void Same(Dictionary<string,string> expected,string root,string message){
        Dictionary<string,string> actual=Snapshot(root);
        Check(expected.Count==actual.Count && expected.All(x=>actual.ContainsKey(x.Key) && actual[x.Key]==x.Value),message);
    }
    /// <summary>
    /// Builds a fresh tree under Area: the factory "rfad" preset files, a profile with plugin and
    /// INI files, sentinel files for saves, another profile, runtime DLLs and mod dependencies, and
    /// user INIs that scenarios compare against to detect unwanted writes.
    /// </summary>
    static string Fixture(string name){
        string root=PathAt(Area,name);Directory.CreateDirectory(root);
        foreach(var p in RfadEnbStyles.Files("rfad"))Write(root,p.Key,p.Value);
        Write(root,Profile+"settings.ini",
            "[General]\nLocalSettings=true\nLocalSaves=true\n");
        Write(root,Profile+"modlist.txt",
            "# synthetic profile\n+Components\n+SSE Display Tweaks\n+ENB Frame Generation\n-Disabled gameplay\n");
        // Both plugin lists enable NAT-ENB.esp; the guards scenario later removes it to provoke a
        // refusal.
        Write(root,Profile+"plugins.txt","*NAT-ENB.esp\n*Other.esp\n");
        Write(root,Profile+"loadorder.txt","NAT-ENB.esp\nOther.esp\n");
        Write(root,Profile+"Skyrim.ini","[Display]\nbLockFrameRate=0\n");
        Write(root,Profile+"SkyrimCustom.ini",
            "[Grass]\niMinGrassSize=60\n");
        Write(root,Profile+"SkyrimPrefs.ini",
            "[Display]\niSize W=1920\niSize H=1080\nbFull Screen=0\nbBorderless=1\n");
        Write(root,Profile+"saves/Hero.ess","personal-save-sentinel");
        Write(root,"MO2/profiles/Other hero/Skyrim.ini","other-profile-sentinel");
        // ActivePreset is empty here; the guards scenario sets a named preset to test refusal.
        Write(root,"MO2/overwrite/KreatE/UserSettings.ini","[Preset]\nActivePreset = \"\"\n[Input]\nGUIToggleKeys=0x23\n");
        foreach(string p in new[]{"d3d11.dll","d3dcompiler_46e.dll",
            "enbseries/KiLoaderSatelliteENB.dllplugin","skse64_1_5_97.dll"})
            Write(root,p,"protected-runtime-"+p);
        foreach(string p in new[]{"KiLoader/KiLoader.dll","SKSE/Plugins/ENBHelperSE.dll",
            "KiLoader/Plugins/KiENBExtender.dll","SKSE/Plugins/KreatE.dll",
            "SKSE/Plugins/version-1-5-97-0.bin"})
            Write(root,"MO2/mods/Components/"+p,"dependency-"+p);
        Write(root,"enbseries/enbfxcompiler.ini","[Compiler]\nUser=keep\n");
        Write(root,"enbseries/enbantialiasing.ini","[AA]\nUser=personal\n");
        Write(root,"enbseries/enbframegeneration.ini",
            "[FRAME GENERATION]\nFrameGenerationMode = 1\nFrameLimitMode = 0\nForceEnable = 0\n");
        Write(root,"enblocal.ini",
            "[INPUT]\nKeyCombination=0\nKeyEditor=33\n[LIMITER]\nEnableFPSLimit=false\nFPSLimit=80.0\n[ENGINE]\nForceVSync=false\n[MEMORY]\nUserSetting=personal\n");
        Write(root,"MO2/mods/SSE Display Tweaks/SKSE/Plugins/SSEDisplayTweaks.dll","display-dll");
        Write(root,"MO2/mods/SSE Display Tweaks/SKSE/Plugins/SSEDisplayTweaks.ini",
            "[Render]\nResolution=1920x1080\nFullscreen=false\nBorderless=true\nFramerateLimit=60\nEnableVSync=false\n");
        Write(root,"MO2/mods/ENB Frame Generation/SKSE/Plugins/ENBFrameGeneration.dll","fg-dll");
        Write(root,"MO2/mods/ENB Frame Generation/SKSE/Plugins/ENBFrameGeneration/FidelityFX/amd_fidelityfx_dx12.dll","fg-runtime");
        return root;
    }
    /// <summary>
    /// Asserts that the tree holds exactly preset id: the selected id matches, a night record
    /// exists only when bright is true, each preset file equals the package bytes with any recorded
    /// night exposure applied, and no other package path remains from an earlier style.
    /// </summary>
    static void SelectedFiles(string root,string id,bool bright)
    {
        var files=RfadEnbStyles.Files(id);var night=RfadEnbStyles.Nights(root);
        Check(RfadEnbStyles.Selected(root)==id,"selected style mismatch");
        Check((night!=null)==bright,"night state mismatch");
        foreach(var f in files){
            byte[] expected=f.Value;
            if(night!=null){
                // SingleOrDefault throws if two night records name the same path, which fails the
                // run.
                NightValue value=night.Values.SingleOrDefault(x=>x.Path.Equals(f.Key,StringComparison.OrdinalIgnoreCase));
                if(value!=null)expected=RfadEnbStyles.Exposure(expected,value.Applied);
            }
            Check(FileTransaction.Equal(RfadEnbStyles.Read(root,f.Key),expected),"preset bytes mismatch: "+id+" "+f.Key);
        }
        // Package paths not in this style must all be absent, so nothing from a previous style
        // survives.
        foreach(string path in RfadEnbStyles.Data.Paths.Except(files.Keys,StringComparer.OrdinalIgnoreCase))
            Check(RfadEnbStyles.Read(root,path)==null,"previous-style file retained: "+path);
    }
    /// <summary>
    /// Plans a style and night change and commits it at once with a busy check that never throws
    /// and no fault hook; the matrix expects the returned string to be empty on a repeat.
    /// </summary>
    static string Apply(string root,string id,bool? bright){
        var graphics=new RfadGraphics(root,"RFAD - Pelvarix pack");
        return graphics.CommitAt(graphics.PlanEnb(id,bright),()=>{},null);
    }
    public static void Run(string parent,string filter=null)
    {
        // Any other filter value is rejected before anything is created.
        if(filter!=null&&filter!="core"&&filter!="matrix")throw new ArgumentException("Unknown ENB test filter");
        Filter=filter;
        // Set before any path is used so deep fixture paths are not blocked by legacy path-length
        // handling.
        AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling",false);
        AppContext.SetSwitch("Switch.System.IO.BlockLongPaths",false);
        // Refuses a parent folder holding either executable, so the run cannot be pointed at such
        // a folder.
        if(File.Exists(PathAt(parent,"SkyrimSE.exe"))||File.Exists(PathAt(parent,"MO2/ModOrganizer.exe")))
            throw new IOException("ENB tests require an isolated folder.");
        // A UTC timestamp plus six hex characters of a new GUID keeps areas from separate runs
        // apart.
        Area=PathAt(parent,"rfad-enb-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,6));
        Directory.CreateDirectory(Area);Checks=0;Passed.Clear();string error=null;
        // The failure is stored rather than thrown so the report is still written; the exit code
        // is set to 1 first.
        try{Execute();}catch(Exception failure){error=failure.ToString();Environment.ExitCode=1;}
        string path=PathAt(Area,"report.json");var serializer=new JavaScriptSerializer{MaxJsonLength=4*1024*1024};
        File.WriteAllText(path,serializer.Serialize(new{Status=error==null?"PASS":"FAIL",Checks,Tests=Passed,Error=error,Area,LiveLauncherAttempted=false}),Utf8);
        // Once the report exists the stored failure is rethrown, so callers still see the run
        // fail.
        Console.WriteLine("ENB checks: "+Checks+"; "+(error??"PASS"));if(error!=null)throw new Exception(error);
    }
    static void Execute()
    {
        Test("Package integrity and complete preset weather references",()=>{
            // Five styles are required; Ids.Skip(1) leaves out the first id, and each remaining
            // style needs a non-empty effect shader, every weather file it lists, no .dll or .esp,
            // and INI headers that close.
            var package=RfadEnbStyles.Data;Check(package.Manifest.Styles.Count==5,"five complete presets");
            foreach(string id in RfadEnbStyles.Ids.Skip(1)){
                var files=RfadEnbStyles.Files(id);
                Check(files["enbseries/enbeffect.fx"].Length>0,"effect shader");
                string weather=RfadGraphics.Text(files["enbseries/_weatherlist.ini"]);
                // Multiline, case-insensitive: captures each FileName value up to a semicolon or
                // line end, so "FileName = w\dawn.ini ; note" yields w\dawn.ini, checked as
                // enbseries/w/dawn.ini.
                foreach(Match match in Regex.Matches(weather,@"(?im)^[ \t]*FileName[ \t]*=[ \t]*([^;\r\n]+)")){
                    string name=match.Groups[1].Value.Trim();if(name.Length==0)continue;
                    string expected="enbseries/"+name.Replace('\\','/');
                    Check(files.ContainsKey(expected),"missing weather reference: "+id+" "+expected);
                }
                Check(!files.Keys.Any(p=>p.EndsWith(".dll",StringComparison.OrdinalIgnoreCase)||
                    p.EndsWith(".esp",StringComparison.OrdinalIgnoreCase)),"no runtime or gameplay files");
                foreach(var file in files.Where(f=>f.Key.EndsWith(".ini",StringComparison.OrdinalIgnoreCase))){
                    string[] lines=RfadGraphics.Text(file.Value).Split('\n');
                    // A line starting with "[" and lacking "]" anywhere counts as a broken section
                    // header.
                    Check(!lines.Any(line=>line.TrimStart().StartsWith("[")&&!line.Contains("]")),
                        "malformed INI header: "+id+" "+file.Key);
                }
            }
        });
        // Inspecting and planning alone must leave the tree byte-identical and create no
        // .rfad-graphics folder.
        Test("Inspect, plan and unchanged settings never replace the current ENB",()=>{
            string root=Fixture("read-only");var before=Snapshot(root);
            var graphics=new RfadGraphics(root,"RFAD - Pelvarix pack");
            var initial=graphics.Inspect();
            Check(initial.Options.EnbStyle=="current"&&initial.Options.BrightNights==false,"initial opt-in");
            // Null style and null nights mean keep the current state, which must plan no file
            // changes.
            Check(graphics.PlanEnb(null,null).Files.Count==0,"implicit change");
            graphics.PlanEnb("natural",true);
            Same(before,root,"plan wrote files");
            Check(!Directory.Exists(PathAt(root,".rfad-graphics")),"planning state write");
        });
        Test("All 20 directed preset transitions, both night modes, exact assets and protected files",()=>{
            // Files RfadEnbStyles does not own are hashed up front and rechecked after every
            // transition.
            string root=Fixture("matrix");var protectedBefore=Snapshot(root)
                .Where(x=>!RfadEnbStyles.Owned(x.Key)).ToDictionary(x=>x.Key,x=>x.Value);
            // Builds a route that uses every ordered pair of style ids once: each id queues every
            // other id, the stack follows unused edges and pops dead ends into the route. With
            // five ids there are 5×4=20 edges, so the route has 21 stops starting at "rfad", which
            // must be one of the ids.
            var ids=RfadEnbStyles.Ids.Skip(1).ToArray();
            var outgoing=ids.ToDictionary(id=>id,id=>new Queue<string>(ids.Where(other=>other!=id)));
            var stack=new Stack<string>();var transitions=new List<string>();
            stack.Push("rfad");
            while(stack.Count>0){
                string current=stack.Peek();
                if(outgoing[current].Count>0)stack.Push(outgoing[current].Dequeue());
                else transitions.Add(stack.Pop());
            }
            // Pops produce the route backwards, so it is reversed into travel order.
            transitions.Reverse();
            Check(transitions.Count==21&&transitions.Zip(transitions.Skip(1),(a,b)=>a+":"+b).Distinct().Count()==20,
                "all directed pairs");
            // The first stop only sets the start state with nights off; it is not itself checked.
            Apply(root,transitions[0],false);
            for(int i=1;i<transitions.Count;i++){
                // Night mode alternates, on for odd steps and off for even ones.
                string id=transitions[i];bool bright=i%2==1;
                Console.WriteLine("Transition "+transitions[i-1]+" -> "+id+"; nights="+bright);
                Apply(root,id,bright);SelectedFiles(root,id,bright);
                // A second identical apply must return an empty string; anything else means
                // exposure was applied twice or files were rewritten.
                Check(Apply(root,id,bright)=="","repeat grew exposure or wrote files");
            }
            foreach(var x in protectedBefore)
                Check(RfadGraphics.Hash(RfadEnbStyles.Read(root,x.Key))==x.Value,"protected file changed: "+x.Key);
        });
        // Nights on then off with no style change must restore the fixture byte for byte. A manual
        // exposure edit made while nights are on must survive turning nights off, and a hand-set
        // UseEffect=false must survive a later style switch.
        Test("Bright-night exact undo, independent of ENB switch and manual edits",()=>{
            string root=Fixture("nights");var exact=Snapshot(root);
            Apply(root,null,true);Check(RfadEnbStyles.Nights(root).Values.Length>=1,"night values");
            Apply(root,null,false);Same(exact,root,"night roundtrip");
            Apply(root,"natural",true);
            // Written through Exposure so the value lands in the same key that Get reads back
            // below.
            string edited="2.125";
            Write(root,"enbseries/enbeffect.fx.ini",RfadEnbStyles.Exposure(
                RfadEnbStyles.Read(root,"enbseries/enbeffect.fx.ini"),edited));
            Apply(root,null,false);
            Check(RfadGraphics.Get(RfadGraphics.Text(RfadEnbStyles.Read(root,"enbseries/enbeffect.fx.ini")),
                "ENBEFFECT.FX","CG.HDR.|- Night - Exposure (in EVs)")==edited,"manual night edit lost");
            string series=RfadGraphics.Text(RfadEnbStyles.Read(root,"enbseries.ini"));
            Write(root,"enbseries.ini",RfadGraphics.Set(series,"GLOBAL","UseEffect","false"));
            Apply(root,"dark",true);
            Check(RfadGraphics.Get(RfadGraphics.Text(RfadEnbStyles.Read(root,"enbseries.ini")),"GLOBAL","UseEffect")=="false","style enabled ENB unexpectedly");
        });
        // One Plan carries quality options plus style and nights; a single RestoreAt must return
        // every file to the fixture state and clear both the style selection and the night record.
        Test("Single transaction restores style, night values and full settings together",()=>{
            string root=Fixture("full");var before=Snapshot(root);
            var graphics=new RfadGraphics(root,"RFAD - Pelvarix pack");
            var options=graphics.Inspect().Options;options.Preset=1;options.Shadows=-1;
            options.Grass=-1;options.ViewDistance=-1;options.EnbStyle="natural";
            options.BrightNights=true;
            graphics.CommitAt(graphics.Plan(options),()=>{},null);
            var state=graphics.Inspect();Check(state.Options.EnbStyle=="natural"&&state.Options.BrightNights==true,"full settings readback");
            graphics.RestoreAt(()=>{});Same(before,root,"combined restore");
            Check(RfadEnbStyles.Selected(root)=="current"&&RfadEnbStyles.Nights(root)==null,"restore selection");
        });
        // A file only the dark preset has is planted; switching to natural must remove it as known
        // residue. Once it holds personal content, planning must refuse and change nothing, and a
        // DLL written into overwrite after planning must make the commit refuse.
        Test("Recognized leftover assets cannot mix presets; unknown edits are preserved by refusal",()=>{
            string root=Fixture("leftovers");
            var dark=RfadEnbStyles.Files("dark");
            var natural=RfadEnbStyles.Files("natural");
            var factory=RfadEnbStyles.Files("rfad");
            // First throws if dark has no file outside both the factory and natural presets.
            string path=dark.Keys.First(p=>!factory.ContainsKey(p)&&!natural.ContainsKey(p));
            Write(root,path,dark[path]);
            Apply(root,"natural",false);
            Check(RfadEnbStyles.Read(root,path)==null,"known old preset residue");
            Write(root,path,"personal change");
            var before=Snapshot(root);
            Refused(()=>new RfadGraphics(root,"RFAD - Pelvarix pack").PlanEnb("cabbage",false),
                "unknown extra edit");
            Same(before,root,"unknown edit overwritten");
            File.Delete(PathAt(root,path));
            var graphics=new RfadGraphics(root,"RFAD - Pelvarix pack");
            var plan=graphics.PlanEnb("dark",false);
            Write(root,"MO2/overwrite/KiLoader/Plugins/KiENBExtender.dll","new provider");
            before=Snapshot(root);
            Refused(()=>graphics.CommitAt(plan,()=>{},null),"new high-priority DLL");
            Same(before,root,"provider race wrote files");
        });
        Test("Injected failures at early, middle and final writes roll back all files",()=>{
            // 1 faults the first counted write, 50 a middle one, and int.MaxValue is clamped to
            // the planned count so the last write faults; with 120 changed files the targets are
            // 1, 50 and 120.
            foreach(int requested in new[]{1,50,int.MaxValue}){
                string root=Fixture("fail-"+requested);var before=Snapshot(root);
                var graphics=new RfadGraphics(root,"RFAD - Pelvarix pack");
                var plan=graphics.PlanEnb("cabbage",true);
                // Only files whose bytes actually change are counted as writes.
                int planned=plan.Files.Count(f=>!FileTransaction.Equal(f.Before,f.After));
                int target=Math.Min(requested,planned);
                Refused(()=>graphics.CommitAt(plan,()=>{},i=>{if(i==target)throw new IOException("injected");}),
                    "write fault");
                Same(before,root,"failure rollback");
                Check(RfadEnbStyles.Selected(root)=="current"&&RfadEnbStyles.Nights(root)==null,
                    "partial state after rollback");
                // RequireSettled must not throw after rollback, so no pending state may remain.
                RfadEnbStyles.RequireSettled(root,null);
            }
        });
        Test("Stale sources, locks, foreign paths and busy game guards refuse before writes",()=>{
            string root=Fixture("guards");
            var graphics=new RfadGraphics(root,"RFAD - Pelvarix pack");
            var plan=graphics.PlanEnb("natural",true);
            // Changing plugins.txt after planning makes the plan stale, so its commit must refuse.
            Write(root,Profile+"plugins.txt","*Other.esp\n");
            var before=Snapshot(root);
            Refused(()=>graphics.CommitAt(plan,()=>{},null),"changed plugins");
            Same(before,root,"stale plan changed files");
            // With NAT-ENB.esp gone from the plugin list, even a new plan is refused.
            Refused(()=>graphics.PlanEnb("dark",false),"missing NAT");
            Write(root,Profile+"plugins.txt","*NAT-ENB.esp\n");
            Write(root,"MO2/overwrite/KreatE/UserSettings.ini","[Preset]\nActivePreset=\"Personal\"\n");
            Refused(()=>graphics.PlanEnb("dark",false),"foreign KreatE preset");
            Write(root,"MO2/overwrite/KreatE/UserSettings.ini","[Preset]\nActivePreset=\"\"\n");
            Write(root,"enbseries/custom-weather.ini","[custom]\nx=1\n");
            Refused(()=>graphics.PlanEnb("dark",false),"unknown ENB file");
            File.Delete(PathAt(root,"enbseries/custom-weather.ini"));
            plan=graphics.PlanEnb("dark",false);before=Snapshot(root);
            // A busy check that throws must block the commit before any write.
            Refused(()=>graphics.CommitAt(plan,()=>{throw new IOException("busy");},null),"busy process");
            Same(before,root,"busy writes");
            Directory.CreateDirectory(PathAt(root,".rfad-update"));
            // Holding install.lock with no sharing makes the commit refuse while the stream stays
            // open.
            using(FileStream stream=new FileStream(PathAt(root,".rfad-update/install.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
                Refused(()=>graphics.CommitAt(plan,()=>{},null),"install lock");
            // A path climbing out of the root through ".." must be rejected.
            plan.Files.Add(new RfadGraphicsFile{Path="../outside.ini",After=Utf8.GetBytes("no")});
            Refused(()=>graphics.CommitAt(plan,()=>{},null),"traversal");
            // Pending state under any profile folder in .rfad-graphics blocks the launch check.
            Write(root,".rfad-graphics/other-profile/pending.txt","pending");
            Refused(()=>RfadEnbStyles.RequireSettled(root,null),"pending launch guard");
        });
        // On the hook call with index 3 the whole tree is copied to a separate folder and the
        // commit is aborted; the original rolls back, but the copy keeps the mid-switch state,
        // which must refuse launch, offer restore and restore to the pre-switch fixture.
        Test("Interrupted ENB switch recovers through the existing graphics journal",()=>{
            string root=Fixture("interrupt");string crash=PathAt(Area,"interrupted-copy");
            var before=Snapshot(root);
            var graphics=new RfadGraphics(root,"RFAD - Pelvarix pack");
            Refused(()=>graphics.CommitAt(graphics.PlanEnb("natural",true),()=>{},
                i=>{
                    if(i!=3)return;
                    foreach(string path in Directory.GetFiles(root,"*",SearchOption.AllDirectories))
                    {
                        string relative=path.Substring(root.Length+1).Replace('\\','/');
                        // The install lock is not copied, so the copy carries no lock file.
                        if(relative==".rfad-update/install.lock")continue;
                        Write(crash,relative,File.ReadAllBytes(path));
                    }
                    throw new IOException("simulated process interruption");
                }),"interruption");
            Refused(()=>RfadEnbStyles.RequireSettled(crash,null),"launch with pending switch");
            var copy=new RfadGraphics(crash,"RFAD - Pelvarix pack");
            Check(copy.Inspect().CanRestore,"restore not visible");
            copy.RestoreAt(()=>{});Same(before,crash,"interrupted recovery");
            RfadEnbStyles.RequireSettled(crash,null);
        });
        Test("Repair keeps selected preset, repairs missing shaders, preserves INIs and rejects newer ENB bases",()=>{
            string root=Fixture("repair");Apply(root,"natural",true);
            var factory=RfadEnbStyles.Data.Manifest.Factory;
            // A release listing exactly the factory files by path, hash and size, used as the base
            // Prepare compares the tree against.
            var release=new RfadRelease{Files=factory.Select(f=>new RfadFile{
                Path=f.Key,Hash=f.Value.Blake3,Size=f.Value.Size}).ToArray()};
            // One shader is damaged and another deleted, while the effect INI gains a personal
            // section that repair must keep.
            string shader="enbseries/enbeffect.fx";Write(root,shader,"corrupt");
            File.Delete(PathAt(root,"enbseries/enbeffectpostpass.fx"));
            string personal=RfadGraphics.Text(RfadEnbStyles.Read(root,"enbseries/enbeffect.fx.ini"))+"\n[Personal]\nKeep=true\n";
            Write(root,"enbseries/enbeffect.fx.ini",personal);
            string frameGeneration=RfadGraphics.Hash(RfadEnbStyles.Read(root,"enbseries/enbframegeneration.ini"));
            var context=RfadEnbInstall.Prepare(root,release,System.Threading.CancellationToken.None,()=>{});
            context.Verify(System.Threading.CancellationToken.None);
            Check(RfadGraphics.Hash(RfadEnbStyles.Read(root,shader))==RfadEnbStyles.Data.Manifest.ShaderHash,"shader not repaired");
            Check(RfadGraphics.Text(RfadEnbStyles.Read(root,"enbseries/enbeffect.fx.ini"))==personal,"personal INI lost during repair");
            // Covers is true for the repaired shader but not for the frame-generation INI, which
            // must also stay byte-identical.
            Check(context.Covers(shader)&&!context.Covers("enbseries/enbframegeneration.ini"),"repair coverage");
            Check(RfadGraphics.Hash(RfadEnbStyles.Read(root,"enbseries/enbframegeneration.ini"))==frameGeneration,"FG altered");
            var before=Snapshot(root);
            // A second Prepare on the repaired tree must write nothing.
            RfadEnbInstall.Prepare(root,release,System.Threading.CancellationToken.None,()=>{});
            Same(before,root,"repeat repair");
            // Editing a file after Prepare makes the earlier context's Verify refuse.
            Write(root,"enbseries/enbeffect.fx.ini",personal+"; external edit\n");
            Refused(()=>context.Verify(System.Threading.CancellationToken.None),"concurrent edit");
            // Changing the first file's hash makes the release base differ from the factory set;
            // with a non-factory style selected Prepare must refuse, while after switching back to
            // "rfad" it must return null.
            release.Files[0].Hash=new string('0',64);
            Refused(()=>RfadEnbInstall.Prepare(root,release,System.Threading.CancellationToken.None,()=>{}),
                "new base unsupported");
            Apply(root,"rfad",false);
            Check(RfadEnbInstall.Prepare(root,release,System.Threading.CancellationToken.None,()=>{})==null,
                "factory escape for future update");
        });
        Test("Actual installer quick/full/repeat preserves ENB and still installs ordinary files",()=>{
            string root=Fixture("installer-end-to-end");
            Apply(root,"dark",true);
            // The release holds the two effect files from the factory manifest, the INI as seed
            // and the shader as managed, plus one ordinary file.
            var files=new List<RfadFile>();var chunks=new List<RfadChunk>();
            foreach(string path in new[]{"enbseries/enbeffect.fx","enbseries/enbeffect.fx.ini"})
            {
                var asset=RfadEnbStyles.Data.Manifest.Factory[path];string hash=asset.Blake3;
                files.Add(new RfadFile{Path=path,Hash=hash,Size=asset.Size,
                    Policy=RfadEnbStyles.Ini(path)?"seed":"managed",Chunks=new[]{hash}});
                // StoredSize adds 9 for the nine bytes placed before the payload in frame.
                chunks.Add(new RfadChunk{Hash=hash,Size=(int)asset.Size,StoredSize=(int)asset.Size+9,Offset=0,
                    Pack="objects/"+hash.Substring(0,2)+"/"+hash.Substring(2,2)+"/"+hash+".zst"});
            }
            var normal=Utf8.GetBytes("ordinary managed payload");
            string normalHash=RfadCodec.Hash(normal);
            // For the 24-byte payload this gives 24<<3|1 = 193, stored as three little-endian
            // bytes 193, 0, 0 after the length byte 24.
            int header=(normal.Length<<3)|1;
            byte[] frame=new byte[]{40,181,47,253,32,(byte)normal.Length,(byte)header,
                (byte)(header>>8),(byte)(header>>16)}.Concat(normal).ToArray();
            files.Add(new RfadFile{Path="Data/normal-test.bin",Hash=normalHash,Size=normal.Length,
                Policy="managed",Chunks=new[]{normalHash}});
            chunks.Add(new RfadChunk{Hash=normalHash,Size=normal.Length,StoredSize=frame.Length,Offset=0,
                Pack="objects/"+normalHash.Substring(0,2)+"/"+normalHash.Substring(2,2)+"/"+normalHash+".zst"});
            var release=new RfadRelease{Format=1,Product="RFAD",BuildId="rfad-se-by-immersive-chicken-n-2",
                Version="1.0.10",Sequence=10,Files=files.ToArray(),Chunks=chunks.ToArray()};
            int downloads=0;
            // Fails the run if asked for anything but the ordinary chunk, so the preset files must
            // come from the tree, and counts downloads.
            Func<RfadChunk,System.Threading.CancellationToken,byte[]> download=(c,stop)=>
            {
                Check(c.Hash==normalHash,"installer requested default ENB over selected preset");
                downloads++;return frame;
            };
            // Trial 0 installs, trial 1 damages the shader and passes true, trial 2 repeats; after
            // each the dark preset with nights must be intact, the ordinary file present and no
            // pending.json left.
            for(int trial=0;trial<3;trial++){
                if(trial==1)Write(root,"enbseries/enbeffect.fx","damaged shader");
                RfadInstall.RunAt(root,release,trial==1,System.Threading.CancellationToken.None,null,download,()=>{},
                    null,false,null,null,false,null,null);
                SelectedFiles(root,"dark",true);
                Check(FileTransaction.Equal(RfadEnbStyles.Read(root,"Data/normal-test.bin"),normal),"ordinary file not installed");
                Check(!File.Exists(PathAt(root,".rfad-update/pending.json")),"installer not completed");
            }
            // Only one download is allowed across the three trials, so later runs must not fetch
            // the ordinary file again.
            Check(downloads==1,"unexpected repeat download");
            string index=File.ReadAllText(PathAt(root,".rfad-update/index.jsonl"));
            // The index must not mention the effect files at all, since their bytes belong to the
            // selected preset.
            Check(!index.Contains("enbeffect"),"alternate bytes attributed to factory catalog");
        });
        Test("Settings UI emits ENB and night choices, survives narrow layout and unavailable ENB",()=>{
            string root=Fixture("ui");var options=new RfadGraphics(root,"RFAD - Pelvarix pack").Inspect();
            var panel=new RfadGraphicsView();panel.Load(options);panel.SetBlocked(false);
            // Reads private fields by name through reflection; a renamed field makes GetField
            // return null and the call fail.
            Func<string,object> field=name=>typeof(RfadGraphicsView).GetField(name,System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).GetValue(panel);
            var enbStyle=(ComboBox)field("enbStyle");var bright=(CheckBox)field("brightNights");
            // Six entries are required, and index 3 must emit "natural".
            Check(enbStyle.Items.Count==6,"ENB list");enbStyle.SelectedIndex=3;bright.IsChecked=true;
            RfadGraphicsOptions result=null;panel.ApplyRequested+=o=>result=o;
            ((Button)field("apply")).RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            Check(result!=null&&result.EnbStyle=="natural"&&result.BrightNights==true,"UI does not pass options");
            var frame=new Border{Background=new SolidColorBrush(Color.FromRgb(13,24,32)),Padding=new Thickness(26),Child=panel};
            // Lays out at 720 and 1000 pixels wide, allows at most one pixel of horizontal
            // overflow, and saves each render as a PNG in Area.
            foreach(int width in new[]{720,1000}){
                frame.Width=width;frame.Height=780;frame.Measure(new Size(width,780));frame.Arrange(new Rect(0,0,width,780));frame.UpdateLayout();
                Check(panel.ExtentWidth<=panel.ViewportWidth+1,"horizontal overflow");
                var bitmap=new RenderTargetBitmap(width,780,96,96,PixelFormats.Pbgra32);bitmap.Render(frame);
                var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using(var output=File.Create(PathAt(Area,"graphics-"+width+".png")))encoder.Save(output);
            }
            // With the Enb capability off, reloading must disable both controls.
            options.Capabilities.Enb=false;panel.Load(options);
            Check(!enbStyle.IsEnabled&&!bright.IsEnabled,"unavailable ENB controls enabled");
        });
    }
}
