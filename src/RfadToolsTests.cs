/*
 * Exercises the tool-launch planner end to end against throwaway fixture trees, and writes a PASS
 * or FAIL report into the fixture area rather than throwing. Fixture builds a self-contained
 * install whose tool configs still point at an older location. Run first checks that Inspect
 * returns correct plans and writes nothing. It then uses OpenAt with an injected guard and
 * launcher, so configuration is prepared but no process starts. Guard and refusal cases follow,
 * and those that would corrupt the main tree each get a fresh Fixture.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

/// <summary>Isolated checks for native instance-aware MO2/Nemesis/BodySlide/BethINI launching.</summary>
internal static class RfadToolsTests
{
    /// <summary>
    /// Counts passed checks only; Run resets it so the PASS line reports this run's total.
    /// </summary>
    private static int checks;
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)]
    private static extern bool CreateSymbolicLink(string link, string target, int flags);
    /// <summary>
    /// A failed condition throws, and the outer catch in Run turns that into the FAIL report, so
    /// the first failure ends the run.
    /// </summary>
    private static void Check(bool condition, string message) { if (!condition) throw new Exception(message); checks++; }
    /// <summary>
    /// Passes only when the action throws IOException, ArgumentException or a subclass of either.
    /// Any other exception escapes and fails the whole run, and no exception at all fails this
    /// check.
    /// </summary>
    private static void Reject(Action action, string message)
    {
        bool rejected=false;
        try { action(); } catch(IOException) { rejected=true; } catch(ArgumentException) { rejected=true; }
        Check(rejected, message);
    }
    /// <summary>
    /// Creates missing parent folders and writes UTF-8 without a byte-order mark. The file bytes
    /// are exactly the text, which later byte-for-byte comparisons rely on.
    /// </summary>
    private static string Write(string root, string relative, string text)
    {
        string path=Path.GetFullPath(Path.Combine(root, relative)); Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, text, new UTF8Encoding(false)); return path;
    }
    private static string Fixture(string area)
    {
        // Spaces and Cyrillic characters deliberately exercise quoting without changing the developer's RFAD instance.
        string fixtureRoot=Path.Combine(area, "RFAD & тест " + Guid.NewGuid().ToString("N").Substring(0, 8));
        // Each binary holds only a text marker, because checks need the files to exist but nothing
        // is ever executed.
        foreach(string executable in new[] {"SkyrimSE.exe", "skse64_loader.exe", "MO2/ModOrganizer.exe", "BethINI Standalone/BethINI.exe",
                "MO2/mods/Nemesis source/Nemesis_Engine/Nemesis Unlimited Behavior Engine.exe",
                "MO2/mods/BodySlide source/CalienteTools/BodySlide/BodySlide x64.exe"})
            Write(fixtureRoot, executable, "NOT EXECUTABLE: fixture");

        Write(fixtureRoot, "MO2/ModOrganizer.ini",
            "[General]\n"
          + "gameName=Skyrim Special Edition\n"
          + "gamePath=@ByteArray(..\\\\)\n"
          + "selected_profile=@ByteArray(RFAD - Pelvarix pack)\n"
          + "[customExecutables]\n"
          + "size=3\n"
          + "1\\title=SKSE\n"
          + "1\\binary=../skse64_loader.exe\n"
          + "1\\workingDirectory=..\\\\\n"
          // A stale tool from another RFAD copy is configuration, not a ready-to-run instance.
          // The explicit Nemesis plan below must still rebind to the current MO2 VFS.
          + "2\\title=Nemesis bad\n"
          + "2\\binary=C:/Unrelated/Nemesis.exe\n"
          + "2\\arguments=--rebuild\n"
          + "3\\title=BodySlide bad\n"
          + "3\\binary=D:/Another/BodySlide x64.exe\n");
        // The profile folder name matches selected_profile in ModOrganizer.ini; plans are expected
        // to quote it in their arguments.
        string profile="MO2/profiles/RFAD - Pelvarix pack/";
        Write(fixtureRoot, profile+"modlist.txt", "+Body\n+BodySlide source\n+Nemesis source\n-Disabled Tool\n");
        Write(fixtureRoot, profile+"plugins.txt", "*Fixture.esp\n");
        Write(fixtureRoot, profile+"settings.ini", "[General]\nLocalSaves=true\nLocalSettings=true\n");
        Write(fixtureRoot, profile+"Skyrim.ini", "[General]\nsLanguage=RUSSIAN\n");
        Write(fixtureRoot, profile+"SkyrimPrefs.ini", "[Display]\niSize W=2560\n");
        Write(fixtureRoot, "BethINI Standalone/BethINI.ini",
            "[General]\nsGameName=Skyrim Special Edition\nbModifyCustomINIs=1\n"
          + "[Directories]\nsGamePath=D:\\Old RFAD\\\n"
          + "sSkyrim Special EditionGameSettingsPath=C:\\Users\\Player\\Documents\\My Games\\Skyrim Special Edition\\\n"
          + "sSkyrim Special EditionModOrganizerPath=D:\\Old RFAD\\MO2\\\n"
          + "[Personal]\nuntouched=yes\n");
        Write(fixtureRoot, "MO2/mods/Nemesis source/Nemesis_Engine/nemesis.ini",
            "SkyrimDataDirectory=D:\\Old RFAD\\Data\\\nMaxAnimation=20000\nfirst=false\n");
        Write(fixtureRoot, "MO2/mods/BodySlide source/CalienteTools/BodySlide/Config.xml",
            "<Config><TargetGame>4</TargetGame><GameDataPath>D:\\Old RFAD\\Data\\</GameDataPath>"
          + "<GameDataPaths><SkyrimSpecialEdition>D:\\Old RFAD\\Data\\</SkyrimSpecialEdition></GameDataPaths>"
          + "<OutputDataPath>D:\\Old RFAD\\MO2\\mods\\Body\\</OutputDataPath>"
          + "<ProjectPath></ProjectPath><Personal>unchanged</Personal></Config>");
        Directory.CreateDirectory(Path.Combine(fixtureRoot, "MO2/mods/Body"));
        Directory.CreateDirectory(Path.Combine(fixtureRoot, "Data"));
        return fixtureRoot;
    }

    /// <summary>
    /// The path check runs before the try block, so an area outside the allowed prefix throws out
    /// of Run without writing any report.
    /// </summary>
    public static void Run(string area)
    {
        area=Path.GetFullPath(area);
        if(!area.StartsWith(@"F:\VelrelixWorkspace\Fixes\", StringComparison.OrdinalIgnoreCase)) throw new IOException("Isolated fixtures required.");
        Directory.CreateDirectory(area); checks=0;
        try
        {
            string root=Fixture(area), profileDirectory=Path.Combine(root,"MO2","profiles","RFAD - Pelvarix pack");
            var initial=Directory.GetFiles(root,"*",SearchOption.AllDirectories).ToDictionary(x=>x,File.ReadAllBytes);

            // Plans must not mutate configuration. MO2 must use explicit instance and profile; a custom
            // entry for another binary must not shadow RFAD's own instance.
            RfadToolPlan mo2=RfadTools.Inspect(root,"mo2");
            // Expects the instance binary with the profile passed as a single quoted argument,
            // even though custom entries exist.
            Check(mo2.FileName==Path.Combine(root,"MO2","ModOrganizer.exe") && mo2.Arguments==@"-p ""RFAD - Pelvarix pack""",
                  "MO2 uses exact instance and profile");
            RfadToolPlan nemesis=RfadTools.Inspect(root,"nemesis");
            // The plan must start the tool through a run command with an explicit working
            // directory. The quoted tool path must come last.
            Check(nemesis.Arguments.Contains(" run --cwd \"") && nemesis.Arguments.EndsWith("\""+nemesis.ToolPath+"\""),
                  "Nemesis VFS and explicit cwd");
            Check(nemesis.ToolPath.StartsWith(root+@"\") &&
                  !nemesis.Arguments.Contains("Unrelated") && !nemesis.Arguments.Contains("--rebuild"),
                  "Stale entries and auto generation ignored");
            Check(nemesis.ConfigChanges.Count==1 && Encoding.UTF8.GetString(nemesis.ConfigChanges[0].After)==
                  "SkyrimDataDirectory="+Path.Combine(root,"Data")+"\\\nMaxAnimation=20000\nfirst=false\n",
                  "Nemesis relocates only data path; generation options preserved");
            RfadToolPlan bodyslide=RfadTools.Inspect(root,"bodyslide");
            // BodySlide is expected to launch through the same manager binary and profile as
            // "mo2", with one pending config rewrite.
            Check(bodyslide.FileName==mo2.FileName && bodyslide.Arguments.Contains("RFAD - Pelvarix pack") && bodyslide.ConfigChanges.Count==1,
                  "BodySlide uses correct MO2 profile");
            string bodyslideXml=Encoding.UTF8.GetString(bodyslide.ConfigChanges[0].After);
            var bodyslideDocument=new XmlDocument(); bodyslideDocument.LoadXml(bodyslideXml);
            Check(bodyslideDocument.SelectSingleNode("/Config/GameDataPath").InnerText==Path.Combine(root,"Data")+"\\" &&
                  bodyslideDocument.SelectSingleNode("/Config/OutputDataPath").InnerText==
                  Path.Combine(root,"MO2","mods","Body")+"\\" && !bodyslideXml.Contains("Old RFAD"), "BodySlide data and output relocated");
            Check(bodyslideXml.Contains("<Personal>unchanged</Personal>"), "BodySlide other settings preserved");
            RfadToolPlan bethini=RfadTools.Inspect(root,"bethini");
            // An empty argument string means the standalone binary runs directly rather than
            // through the manager.
            Check(bethini.FileName==Path.Combine(root,"BethINI Standalone","BethINI.exe") && bethini.Arguments=="",
                  "BethINI direct local binary");
            string bethiniText=Encoding.UTF8.GetString(bethini.ConfigChanges[0].After);
            // BethINI must be pointed at the profile folder with a trailing separator, not the
            // user's Documents settings.
            Check(bethiniText.Contains(profileDirectory+@"\") && !bethiniText.Contains("Documents") &&
                  bethiniText.Contains("untouched=yes"), "BethINI profile scoped and other settings preserved");
            Check(initial.All(x=>File.ReadAllBytes(x.Key).SequenceEqual(x.Value)) &&
                  !Directory.Exists(Path.Combine(root,".rfad-tools")), "Inspect read-only");
            Reject(()=>RfadTools.Inspect(root,"pandora"), "Unknown tool rejected");

            bool launched=false;
            // OpenAt takes a guard action and a launcher callback. Seeing zero pending changes
            // inside the callback proves preparation finished before launch.
            RfadTools.OpenAt(root,"bethini",()=>{}, plan=>{launched=true;
                Check(plan.ConfigChanges.Count==0,"Configuration prepared before injected launch");});
            Check(launched,"One injected launcher callback");
            // After preparation, a fresh Inspect finds nothing left to change, so repeated opens
            // do not rewrite config.
            Check(RfadTools.Inspect(root,"bethini").ConfigChanges.Count==0,"BethINI preparation idempotent");
            // The backup can sit in any subfolder of .rfad-tools; the check only needs one copy
            // whose bytes match the original snapshot.
            Check(Directory.GetFiles(Path.Combine(root,".rfad-tools"),"BethINI.ini",SearchOption.AllDirectories)
                  .Any(x=>File.ReadAllBytes(x).SequenceEqual(initial[Path.Combine(root,"BethINI Standalone","BethINI.ini")])),"Original BethINI backup exact");
            Check(File.ReadAllBytes(Path.Combine(profileDirectory,"SkyrimPrefs.ini"))
                  .SequenceEqual(initial[Path.Combine(profileDirectory,"SkyrimPrefs.ini")]),"Opening tool does not change game preset");
            RfadTools.OpenAt(root,"bodyslide",()=>{},plan=>Check(plan.ConfigChanges.Count==0,"BodySlide prepared before callback"));
            Check(RfadTools.Inspect(root,"bodyslide").ConfigChanges.Count==0,"BodySlide idempotent");
            RfadTools.OpenAt(root,"nemesis",()=>{},plan=>Check(plan.ConfigChanges.Count==0 && !plan.Arguments.Contains("--rebuild"),"Nemesis config prepared without auto-generation"));

            // A user file under this mod path must stop a Nemesis launch and must survive
            // untouched.
            Write(root,"MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/meshes/actors/character/behaviors/Nemesis_AttackBehavior.xml",
                  "custom Nemesis template");
            bool customStarted=false;
            Reject(()=>RfadTools.OpenAt(root,"nemesis",()=>{},_=>customStarted=true), "Custom obsolete template must block generation tool");
            Check(!customStarted && File.ReadAllText(Path.Combine(root,"MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/meshes/actors/character/behaviors/Nemesis_AttackBehavior.xml"))=="custom Nemesis template",
                  "Custom template preserved and tool not started");

            // Optional generation templates only protect a Nemesis launch. A custom optional XML
            // cannot make an unrelated MO2, BodySlide, or BethINI launch look incomplete.
            RfadTools.OpenAt(root,"mo2",()=>{},_=>customStarted=true);
            Check(customStarted,"Optional XML must not block unrelated tools");
            // Removed so the later Nemesis guard checks fail for their own reason, not because of
            // this template.
            File.Delete(Path.Combine(root,"MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/meshes/actors/character/behaviors/Nemesis_AttackBehavior.xml"));

            // Safety guards happen after read-only planning and before preparation/process start.
            launched=false;
            // The guard's IOException counts as a rejection, and the launcher flag proves the
            // refusal comes before process start.
            Reject(()=>RfadTools.OpenAt(root,"nemesis",()=>{throw new IOException("busy");},_=>launched=true),"Busy game blocks tools");
            Check(!launched,"Busy never starts process");
            Write(root,".rfad-update/pending.json","{}");
            Reject(()=>RfadTools.OpenAt(root,"mo2",()=>{},_=>launched=true),"Pending update blocks tools");
            File.Delete(Path.Combine(root,".rfad-update","pending.json"));
            // The exclusive handle (FileShare.None) is held only while OpenAt runs and is released
            // when the using block ends.
            using (var installLock=new FileStream(Path.Combine(root,".rfad-update","install.lock"),FileMode.Open,FileAccess.ReadWrite,FileShare.None))
                Reject(()=>RfadTools.OpenAt(root,"mo2",()=>{},_=>launched=true),"Concurrent install blocks tools");
            Check(!launched,"Pending/busy never starts process");

            // The absolute profile path wins over root in Path.Combine, so this overwrites the
            // real modlist.txt.
            Write(root,Path.Combine(profileDirectory,"modlist.txt"),"+Body\n+BodySlide source\n-Nemesis source\n");
            Reject(()=>RfadTools.Inspect(root,"nemesis"), "Disabled tool rejected");
            // The ../Outside entry would resolve outside the mods folder; BodySlide itself stays
            // enabled, so only the traversal explains the refusal.
            Write(root,Path.Combine(profileDirectory,"modlist.txt"),"+Body\n+BodySlide source\n+../Outside\n");
            Reject(()=>RfadTools.Inspect(root,"bodyslide"), "Traversal in mod list rejected");

            // Each refusal case mutates a fresh fixture so the main tree and earlier cases cannot
            // affect the result.
            string other=Fixture(area); string otherProfileSettings=Path.Combine(other,"MO2","profiles","RFAD - Pelvarix pack","settings.ini");
            File.WriteAllText(otherProfileSettings,"[General]\nLocalSaves=true\nLocalSettings=false\n");
            Reject(()=>RfadTools.Inspect(other,"bethini"), "BethINI refuses shared Documents settings");
            other=Fixture(area); string otherBodySlide=Path.Combine(other,"MO2","mods","BodySlide source","CalienteTools","BodySlide","Config.xml");
            // Moving OutputDataPath outside the instance's own mods must make the planner refuse
            // rather than rewrite it.
            File.WriteAllText(otherBodySlide,File.ReadAllText(otherBodySlide).Replace(@"D:\Old RFAD\MO2\mods\Body\",@"C:\Another Game\Data\"));
            Reject(()=>RfadTools.Inspect(other,"bodyslide"), "Unrelated BodySlide output refused");
            other=Fixture(area); string missing=Path.Combine(other,"BethINI Standalone","BethINI.exe");
            File.Delete(missing); Reject(()=>RfadTools.Inspect(other,"bethini"), "Missing binary refused");
            other=Fixture(area); string changedIni=Path.Combine(other,"BethINI Standalone","BethINI.ini");
            // The plan is taken before the edit, so PrepareConfig sees file content that differs
            // from what the plan was built from.
            var changedPlan=RfadTools.Inspect(other,"bethini"); File.AppendAllText(changedIni,"\nplayer edit\n");
            string expected=File.ReadAllText(changedIni);
            Reject(()=>RfadTools.PrepareConfig(changedPlan,()=>{}), "Concurrent edit refused");
            Check(File.ReadAllText(changedIni)==expected,"Concurrent player edit preserved");
            other=Fixture(area); string localTool=Path.Combine(other,"BethINI Standalone","BethINI.exe"); string link=Path.Combine(other,"linked-tool.exe");
            // Creating a file symlink may require Developer Mode or SeCreateSymbolicLinkPrivilege.
            // That is valid host policy; do not require those privileges or mask a real RFAD failure.
            if(CreateSymbolicLink(link,localTool,2))
            {
                // With a real file link in hand, the link check itself must refuse it.
                Reject(()=>CollectionLocations.NoLinks(link),"Tool reparse refused");
                File.Delete(link);
            }
            else
            {
                // Falls back to a reparse folder prepared ahead of time under the area, if one
                // exists, to test root-level refusal.
                string fixtureLink=Path.Combine(area,"reparse-fixture");
                if(Directory.Exists(fixtureLink))
                {
                    Reject(()=>RfadTools.Inspect(fixtureLink,"mo2"),"Root reparse refused");
                }
                else File.WriteAllText(Path.Combine(area,"reparse-skipped.txt"),"Host cannot create symbolic links; Win32="+System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            }

            // Reaching this line means every Check passed; the catch below records the first
            // failure's exception text and sets exit code 1.
            File.WriteAllText(Path.Combine(area,"rfad-tools-tests.txt"),"PASS "+checks+" checks; no real tool process launched.\n",Encoding.UTF8);
        }catch(Exception error){File.WriteAllText(Path.Combine(area,"rfad-tools-tests.txt"),"FAIL\n"+error,Encoding.UTF8);Environment.ExitCode=1;}
    }
}
