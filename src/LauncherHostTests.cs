/*
 * Exercises the launcher's routing, readiness and executable checks against throwaway folder trees
 * built under the fixture root. Any failed expectation becomes an exception. Helpers write files
 * through FileTransaction.Within, seed official profile lists copied from the fixture root, and
 * hash files with VideoAsset.Digest so a test can prove that routing changed nothing. Each
 * scenario method builds its own game folder under one shared per-run directory and appends a PASS
 * line to a shared results list. Run and RunProfilePolicy call the scenarios in a fixed order and
 * write the collected lines plus ALL PASS, or FAIL with the exception, to a report, setting exit
 * code 1 on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

internal static class LauncherHostTests
{
    /// <summary>
    /// Throws a plain Exception carrying the message; the catch blocks in Run and RunProfilePolicy
    /// turn it into the FAIL line of the report.
    /// </summary>
    static void Check(bool value, string message) { if (!value) throw new Exception(message); }
    /// <summary>
    /// Passes only when the action throws IOException or a subclass such as FileNotFoundException;
    /// any other exception type escapes and fails the run, and normal completion fails through
    /// Check.
    /// </summary>
    static void Reject(Action action, string message)
    {
        bool rejected=false;
        try { action(); } catch(IOException) { rejected=true; }
        Check(rejected,message);
    }
    /// <summary>
    /// Resolves the relative path through FileTransaction.Within, the same mapping the production
    /// code uses, then creates missing parent folders. File.WriteAllText without an encoding writes
    /// UTF-8 with no byte order mark.
    /// </summary>
    static void Put(string root,string relative,string text)
    {
        var path=FileTransaction.Within(root,relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path,text);
    }
    /// <summary>
    /// Opens the file read-only and reuses VideoAsset.Digest, so Run can compare this value
    /// directly with what LauncherHost.ValidateExecutable returns for the same file.
    /// </summary>
    static string Hash(string file){using(var s=File.OpenRead(file)) return VideoAsset.Digest(s);}
    /// <summary>
    /// Copies modlist, plugins and loadorder byte for byte from the fixture root's default profile
    /// into both the target root's default profile and the named profile, then adds a format-1,
    /// series 2.3 marker. If the fixture's defaults are not accepted by
    /// LegacyStandardProfile.Official, the final Check aborts the whole run early.
    /// </summary>
    internal static void OfficialFixture(string root, string fixtureRoot, string profile)
    {
        string[] names=new[]{"modlist.txt","plugins.txt","loadorder.txt"};
        foreach(string name in names)
        {
            var bytes=File.ReadAllBytes(FileTransaction.Within(fixtureRoot,"IxleZo/Defaults/Profile/"+name));
            FileTransaction.Write(FileTransaction.Within(root,"IxleZo/Defaults/Profile/"+name),bytes);
            FileTransaction.Write(FileTransaction.Within(root,"MO2/profiles/"+profile+"/"+name),bytes);
        }
        Put(root,"MO2/profiles/"+profile+"/ixlezo-profile.json","{\"format\":1,\"standardSeries\":\"2.3\",\"label\":\"Isolated official fixture\"}");
        Check(LegacyStandardProfile.Official(root,profile),"Release default lists are not a canonical official fixture");
    }
    static void ReadyFixture(string root, string fixtureRoot)
    {
        string profile="IxleZo - Host test";
        Put(root,"SkyrimSE.exe","game marker only; never executed");
        Put(root,"MO2/ModOrganizer.ini","[General]\r\nselected_profile=@ByteArray("+profile+")\r\n");
        Put(root,"_CodexNotes/launcher-profile.txt",profile);
        OfficialFixture(root,fixtureRoot,profile);
    }
    /// <summary>
    /// Treats LauncherHost.Plan as a pure decision function. Completeness and hashing are lambdas
    /// over an in-memory dictionary, so no real executables exist. Every case runs once for a root
    /// with spaces and once for a Cyrillic root.
    /// </summary>
    static void Planner(string fixture,List<string> results)
    {
        foreach(string name in new[]{"Game folder with spaces","Сборка Скайрим"})
        {
            string game=Path.Combine(fixture,name);
            string installed=Path.Combine(game,"WELBELIO.exe");
            string download=Path.Combine(fixture,"Загрузки лаунчера","Downloaded newest.exe");
            string rootDownload=Path.Combine(game,"Downloaded setup.exe");
            string staleOwn=Path.Combine(game,"IxleZo","Runtime","WelbeLio-old.exe");
            // Keys are case-insensitive so the uppercased paths in the case and trailing-slash
            // check still find their fake digests.
            var hashes=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            // Two distinct 64-character digests. Only equality between them matters here. Whether
            // a copy counts as newer is decided by the boolean passed as Plan's last argument.
            string older=new string('a',64),newer=new string('b',64);
            hashes[installed]=older; hashes[download]=newer; hashes[staleOwn]=newer; hashes[rootDownload]=newer;
            // Stands in for ValidateExecutable: a path with no registered digest throws
            // IOException, which is how the later checks model a missing target after
            // hashes.Remove.
            Func<string,string> validate=p =>
            {
                string result;
                if(!hashes.TryGetValue(p,out result)) throw new IOException("missing fixture executable");
                return result;
            };
            // Reports every root as complete; the pending-installation checks further down swap in
            // p=>false instead.
            Func<string,bool> complete=p=>true;
            var defer=LauncherHost.Plan(game,download,complete,validate,false);
            Check(defer.Action==LauncherHostAction.ForwardInstalled&&defer.Target==installed&&defer.WorkingDirectory==game,"Downloaded copy did not defer to installed launcher");
            // When Plan's last argument is true, an external download keeps running instead of
            // forwarding to the installed copy.
            Check(LauncherHost.Plan(game,download,complete,validate,true).Action==LauncherHostAction.Stay,"New legacy updater forwarded to the old installed EXE");
            // This download sits directly in the game folder, so even as the kept copy it must be
            // isolated. Source stays the download itself, and Hash carries its own digest rather
            // than the installed one.
            var isolateUpdater=LauncherHost.Plan(game,rootDownload,complete,validate,true);
            Check(isolateUpdater.Action==LauncherHostAction.Isolate&&isolateUpdater.Source==rootDownload&&isolateUpdater.Hash==newer,"Legacy updater in root lost its own bytes or ENB isolation");
            // Registering the isolated target's digest lets the next Plan call validate it.
            // Expecting Stay there proves that a single Isolate step ends the chain.
            hashes[isolateUpdater.Target]=newer;
            Check(LauncherHost.Plan(game,isolateUpdater.Target,complete,validate,true).Action==LauncherHostAction.Stay,"Legacy updater isolation loops");
            // From here on, the external download has the same digest as the installed executable.
            hashes[download]=older;
            Check(LauncherHost.Plan(game,download,complete,validate,false).Action==LauncherHostAction.ForwardInstalled,"Equal external bytes should still use installed entry point");
            Check(LauncherHost.Plan(game,rootDownload,complete,validate,false).Action==LauncherHostAction.ForwardInstalled,"Download placed in game root bypassed canonical launcher");
            // Running the installed executable in place is itself expected to produce Isolate
            // rather than Stay.
            var canonical=LauncherHost.Plan(game,installed,complete,validate,false);
            // The isolated file name embeds the first 16 characters of the source digest, for
            // example WelbeLio-aaaaaaaaaaaaaaaa.exe for the older digest. The target itself must no
            // longer need isolation.
            Check(canonical.Action==LauncherHostAction.Isolate&&canonical.Source==installed&&canonical.Target.EndsWith("WelbeLio-"+older.Substring(0,16)+".exe")&&!LauncherHost.NeedsIsolation(game,canonical.Target),"Canonical launcher did not preserve ENB isolation");
            hashes[canonical.Target]=older;
            Check(LauncherHost.Plan(game,canonical.Target,complete,validate,false).Action==LauncherHostAction.Stay,"Current runtime relaunches itself");
            // staleOwn lies in this root's Runtime folder but its digest differs from the
            // installed copy, so it forwards to the installed file. The next two plans then
            // isolate and stay, which bounds the route to forward, isolate, stay.
            var stale=LauncherHost.Plan(game,staleOwn,complete,validate,false);
            Check(stale.Action==LauncherHostAction.ForwardInstalled&&stale.Target==installed,"Stale runtime kept an obsolete launcher");
            var refresh=LauncherHost.Plan(game,stale.Target,complete,validate,false);
            Check(refresh.Action==LauncherHostAction.Isolate&&LauncherHost.Plan(game,refresh.Target,complete,validate,false).Action==LauncherHostAction.Stay,"Stale runtime forwarding loops");
            // The same Runtime layout under a different installation folder must count as external
            // to this game.
            string other=Path.Combine(fixture,"Other installation","IxleZo","Runtime","same.exe");
            hashes[other]=older;
            Check(LauncherHost.Plan(game,other,complete,validate,false).Action==LauncherHostAction.ForwardInstalled,"Another root's runtime was treated as local");
            // A subfolder below Runtime is not treated as the runtime folder itself.
            string nested=Path.Combine(game,"IxleZo","Runtime","subfolder","same.exe");
            hashes[nested]=older;
            Check(LauncherHost.Plan(game,nested,complete,validate,false).Action==LauncherHostAction.ForwardInstalled,"Nested external executable bypassed entry point");
            // An uppercased root with a trailing separator, plus an uppercased target, must still
            // be recognised as the current runtime; the fake digest lookup works only because of
            // the case-insensitive dictionary.
            Check(LauncherHost.Plan(game.ToUpperInvariant()+Path.DirectorySeparatorChar,canonical.Target.ToUpperInvariant(),complete,validate,false).Action==LauncherHostAction.Stay,"Windows path case/trailing slash causes a loop");
            Check(LauncherHost.RootArguments(game)=="--root \""+Path.GetFullPath(game)+"\"","Cyrillic/space root is not passed as one argument");
            // For a drive root such as C:\ the path ends in a backslash. The expected ending is
            // two backslashes and then the quote, so under Windows argument rules the closing
            // quote is not escaped.
            Check(LauncherHost.RootArguments(Path.GetPathRoot(game)).EndsWith("\\\\\""),"Drive-root trailing slash escapes the closing quote");
            // With completeness false, every copy outside the root stays, so a pending
            // installation can still recover from it.
            foreach(string incomplete in new[]{download,staleOwn,canonical.Target})
                Check(LauncherHost.Plan(game,incomplete,p=>false,validate,false).Action==LauncherHostAction.Stay,"Incomplete/pending installation forwards from external/runtime");
            // The root copy is isolated even while the installation is incomplete.
            Check(LauncherHost.Plan(game,installed,p=>false,validate,false).Action==LauncherHostAction.Isolate,"Pending installer in game root lost ENB isolation");
            // From here validate throws for the installed path, modelling a missing canonical
            // executable.
            hashes.Remove(installed);
            Check(LauncherHost.Plan(game,download,complete,validate,false).Action==LauncherHostAction.Stay && LauncherHost.Plan(game,staleOwn,complete,validate,false).Action==LauncherHostAction.Stay,"Missing target was launched");
            // A download in the root must still be isolated when no canonical executable exists.
            Check(LauncherHost.Plan(game,rootDownload,complete,validate,false).Action==LauncherHostAction.Isolate,"Missing canonical prevents trusted root installer isolation");
            // Throws BadImageFormatException, not an IOException, for the installed path only;
            // Plan must still keep the download rather than forward to it.
            Func<string,string> corrupt=p=>{ if(p.Equals(installed,StringComparison.OrdinalIgnoreCase)) throw new BadImageFormatException("corrupt fixture"); return validate(p);};
            Check(LauncherHost.Plan(game,download,complete,corrupt,false).Action==LauncherHostAction.Stay,"Corrupt installed executable was forwarded");
        }
        results.Add("PASS injected planner: Cyrillic/spaced/case/trailing-slash paths; newer and equal external copies; renamed download in root; canonical ENB isolation; current/stale/foreign runtime; bounded no-loop route; missing/corrupt target; pending/incomplete recovery; Windows root argument quoting");
    }
    /// <summary>
    /// Builds a root whose ini selects a personal profile with non-official lists, seeds official
    /// lists under a different profile name, and copies the running test assembly in as
    /// WELBELIO.exe. Digests of every file are taken first, so the loop after routing can prove
    /// that no query wrote to the profile or installation.
    /// </summary>
    static void UnknownProfileRouting(string fixture,string fixtureRoot,List<string> results)
    {
        string game=Path.Combine(fixture,"Unknown legacy with seeded base");
        string profile="Personal old 2.1",profileDir="MO2/profiles/"+profile+"/";
        Put(game,"SkyrimSE.exe","existence marker; never executed");
        Put(game,"MO2/ModOrganizer.ini","[General]\r\nselected_profile=@ByteArray("+profile+")\r\n");
        Put(game,profileDir+"modlist.txt","+Personal race\r\n");
        Put(game,profileDir+"plugins.txt","*PersonalRace.esp\r\n");
        Put(game,profileDir+"loadorder.txt","PersonalRace.esp\r\n");
        OfficialFixture(game,fixtureRoot,"Velrelix 2.2 - Personal 18+");
        // The running test assembly serves as a real executable; ValidateExecutable must return a
        // 64-character digest for it.
        File.Copy(Assembly.GetExecutingAssembly().Location,Path.Combine(game,"WELBELIO.exe"));
        var snapshot=Directory.GetFiles(game,"*",SearchOption.AllDirectories).ToDictionary(p=>p,Hash);
        Check(LauncherHost.IsReady(game) && LauncherHost.CanUseInstalledLauncher(game) && LauncherHost.ValidateExecutable(Path.Combine(game,"WELBELIO.exe")).Length==64,"Valid personal profile incorrectly reopened the installer");
        Check(LegacyStandardProfile.Preview(game)==null,"Personal profile still plans an automatic standard transition");
        Check(!LauncherHost.NeedsProfileSetup(game),"Personal selection requested profile repair");
        string rename=Path.Combine(fixture,"Downloads","newest.exe"),ownDownload=Path.Combine(game,"Downloaded newest.exe");
        // One digest for every path, so location alone drives each routing decision.
        string hash=new string('a',64);
        // NeedsProfileSetup is passed as Plan's last argument. It is false here, so a personal
        // profile routes like any normal installation.
        Check(LauncherHost.Plan(game,rename,LauncherHost.IsReady,p=>hash,LauncherHost.NeedsProfileSetup(game)).Action==LauncherHostAction.ForwardInstalled,"Personal profile blocked normal installed-launcher routing");
        var forward=LauncherHost.Plan(game,ownDownload,LauncherHost.IsReady,p=>hash,LauncherHost.NeedsProfileSetup(game));
        Check(forward.Action==LauncherHostAction.ForwardInstalled,"Renamed download did not route to canonical launcher for a personal profile");
        var finalIsolation=LauncherHost.Plan(game,forward.Target,LauncherHost.IsReady,p=>hash,false);
        Check(finalIsolation.Action==LauncherHostAction.Isolate && LauncherHost.Plan(game,finalIsolation.Target,LauncherHost.IsReady,p=>hash,false).Action==LauncherHostAction.Stay,"Personal-profile canonical isolation loops");
        foreach(var pair in snapshot)
            Check(Hash(pair.Key)==pair.Value,"Routing modified profile or installation: "+pair.Key);
        // Equal counts catch any file added by routing, which the digest comparison above cannot
        // see.
        Check(Directory.GetFiles(game,"*",SearchOption.AllDirectories).Length==snapshot.Count,"Routing wrote a profile");
        // The pointer now names the seeded official profile while the ini still selects the
        // personal one; the ini selection must win.
        Put(game,"_CodexNotes/launcher-profile.txt","Velrelix 2.2 - Personal 18+");
        Check(Playthroughs.Current(game)==profile && !LauncherHost.NeedsProfileSetup(game) && LauncherHost.CanUseInstalledLauncher(game),"Explicit MO2 personal selection was overridden by the old launcher pointer");
        string modifiedStandard="IxleZo - Changed official hero";
        // Seeds a second official profile and points both pointer and ini at it, this time without
        // the @ByteArray wrapper, so both ini value forms are exercised.
        OfficialFixture(game,fixtureRoot,modifiedStandard);
        Put(game,"_CodexNotes/launcher-profile.txt",modifiedStandard);
        Put(game,"MO2/ModOrganizer.ini","[General]\r\nselected_profile="+modifiedStandard+"\r\n");
        Check(!LauncherHost.NeedsProfileSetup(game),"Canonical managed profile requires a new transition");
        string standardModlist="MO2/profiles/"+modifiedStandard+"/modlist.txt";
        // Appends a private mod to the official modlist; the profile must still be accepted
        // without a new transition.
        Put(game,standardModlist,File.ReadAllText(FileTransaction.Within(game,standardModlist))+"\r\n+Personal race\r\n");
        Check(!LauncherHost.NeedsProfileSetup(game) && LauncherHost.CanUseInstalledLauncher(game),"Adding a private mod incorrectly invalidated the installed launcher");
        Check(LauncherHost.Plan(game,rename,LauncherHost.IsReady,p=>hash,LauncherHost.NeedsProfileSetup(game)).Action==LauncherHostAction.ForwardInstalled,"Marked personal profile blocked the normal installed entry point");
        // Pointer and ini both name a profile folder that does not exist. SourceProfile must
        // return empty rather than pick one of the existing profiles.
        Put(game,"_CodexNotes/launcher-profile.txt","Missing selected hero");
        Put(game,"MO2/ModOrganizer.ini","[General]\r\nselected_profile=Missing selected hero\r\n");
        Check(!LauncherHost.IsReady(game) && LegacyStandardProfile.SourceProfile(game)=="" && !LauncherHost.CanUseInstalledLauncher(game),"Missing explicit selection adopted another character");
        results.Add("PASS arbitrary names and copied markers with personal mods reach the installed launcher; no automatic standard transition or profile writes; canonical ENB isolation remains bounded; a missing explicit selection never adopts another character");
    }
    /// <summary>
    /// Runs four ini contents without a usable selection: key absent, empty value, only a Settings
    /// section, and an empty file. Each must give an empty selection, require setup and keep a
    /// fresh download running. No game marker or profiles exist during this loop.
    /// </summary>
    static void OptionalSelectionRouting(string fixture,string fixtureRoot,List<string> results)
    {
        string game=Path.Combine(fixture,"Fresh with no selected profile");
        const string ini="MO2/ModOrganizer.ini";
        string[] variants=new[]{
            "[General]\r\ngamePath=@ByteArray(C:/Old/Skyrim)\r\n",
            "[General]\r\nselected_profile=\r\ngamePath=@ByteArray(C:/Old/Skyrim)\r\n",
            "[Settings]\r\nbase_directory=%BASE_DIR%\r\n",""
        };
        foreach(string config in variants)
        {
            Put(game,ini,config);
            Check(DistributionProfiles.Selected(game)=="" && DistributionSetup.ExistingProfile(game)=="","Absent MO2 selection did not remain empty");
            Check(LauncherHost.NeedsProfileSetup(game) && !LauncherHost.CanUseInstalledLauncher(game),"Fresh installation without selected_profile cannot reach installer");
            Check(LauncherHost.Plan(game,Path.Combine(fixture,"Downloads","fresh.exe"),LauncherHost.IsReady,p=>new string('a',64),LauncherHost.NeedsProfileSetup(game)).Action==LauncherHostAction.Stay,"Fresh no-selection installer forwards to incomplete installation");
        }
        // Adds the game marker and official lists under a named profile while still having no
        // selection key; ExistingProfile must then fall back to that seeded profile.
        Put(game,"SkyrimSE.exe","existence marker; never executed");
        OfficialFixture(game,fixtureRoot,"Velrelix 2.2 - Personal 18+");
        Put(game,ini,"[General]\r\ngamePath=@ByteArray(C:/Old/Skyrim)\r\n");
        Check(DistributionSetup.ExistingProfile(game)=="Velrelix 2.2 - Personal 18+" && !LauncherHost.NeedsProfileSetup(game),"Seeded base with no selection did not use the normal base fallback");
        Check(LegacyStandardProfile.Preview(game)==null,"Seeded standard base was reset because its selection key was absent");
        // The same key twice in one section, and a General section repeated. Selected must throw
        // InvalidDataException, the file must stay byte-identical, and routing must keep the
        // client for repair.
        foreach(string malformed in new[]{"[General]\r\nselected_profile=One\r\nselected_profile=Two\r\n","[General]\r\nselected_profile=One\r\n[General]\r\nselected_profile=Two\r\n"})
        {
            Put(game,ini,malformed);
            bool rejected=false;
            try{DistributionProfiles.Selected(game);}catch(InvalidDataException){rejected=true;}
            Check(rejected && File.ReadAllText(Path.Combine(game,ini))==malformed,"Ambiguous profile selection was guessed or modified");
            Check(LauncherHost.NeedsProfileSetup(game) && !LauncherHost.CanUseInstalledLauncher(game),"Malformed selection blocked recovery routing or exposed a different character");
            Check(LauncherHost.Plan(game,Path.Combine(fixture,"Downloads","fresh.exe"),LauncherHost.IsReady,p=>new string('a',64),LauncherHost.NeedsProfileSetup(game)).Action==LauncherHostAction.Stay,"Malformed selection forwarded recovery client to installed EXE");
            Check(File.ReadAllText(Path.Combine(game,ini))==malformed,"Recovery routing changed ambiguous selection");
        }
        results.Add("PASS fresh/partially seeded portable root accepts absent General/selected_profile as no selection and preserves normal base fallback; duplicate sections/keys remain rejected by the selector but route launcher to repair without changing source");
    }
    /// <summary>
    /// Checks that startup validation of a personal profile stops at size and layout, and that
    /// ResolveRoot prefers the local root over a remembered one. Also checks that pending-update
    /// sentinels and external or ambiguous ini paths block readiness.
    /// </summary>
    static void ProfileAccessAndRootSelection(string fixture,string fixtureRoot,List<string> results)
    {
        string game=Path.Combine(fixture,"Personal access and location");
        string profile="Мой Skyrim + моды",dir="MO2/profiles/"+profile+"/";
        Put(game,"SkyrimSE.exe","existence marker; never executed");
        Put(game,"MO2/ModOrganizer.ini","[General]\r\nselected_profile="+profile+"\r\n");
        Put(game,dir+"modlist.txt","+Personal mod with unresolved masters\r\n");
        Put(game,dir+"plugins.txt","*Personal.esp\r\n");
        File.Copy(Assembly.GetExecutingAssembly().Location,Path.Combine(game,"WELBELIO.exe"));
        // Taken for symmetry with UnknownProfileRouting; the files are rewritten below, so this
        // snapshot is not compared later.
        var snapshot=Directory.GetFiles(game,"*",SearchOption.AllDirectories).ToDictionary(p=>p,Hash);
        Check(LauncherHost.CanUseInstalledLauncher(game),"Unresolved personal dependencies blocked access to the launcher/MO2");
        Put(game,dir+"modlist.txt","# Empty list is editable in MO2\r\n"); Put(game,dir+"plugins.txt","");
        Check(LauncherHost.CanUseInstalledLauncher(game),"Empty personal lists were treated as installation corruption");
        // A plugin entry with a parent-directory segment is still accepted, because startup
        // routing does not validate plugin names.
        Put(game,dir+"plugins.txt","*../not-a-launch-validation.esp\r\n");
        Check(LauncherHost.CanUseInstalledLauncher(game),"Main routing unexpectedly performed personal plugin validation");
        // One byte over 1 MiB; a profile list this large must block the installed launcher.
        Put(game,dir+"plugins.txt",new string('x',1024*1024+1));
        Check(!LauncherHost.CanUseInstalledLauncher(game),"Unbounded profile input was accepted at startup");
        Put(game,dir+"plugins.txt","*Personal.esp\r\n");
        // A second folder with a game marker plays the remembered installation passed to
        // ResolveRoot.
        string other=Path.Combine(fixture,"Another remembered game");
        Put(other,"SkyrimSE.exe","other game");
        // A pointer to a missing profile must not make a non-explicit launch switch to the
        // remembered game.
        Put(game,"_CodexNotes/launcher-profile.txt","Missing explicit profile");
        Check(LauncherHost.ResolveRoot(game,false,other)==Path.GetFullPath(game),"Broken selected profile silently redirected to another game");
        Check(LauncherHost.ResolveRoot(game,true,other)==Path.GetFullPath(game),"Explicit root was redirected");
        // An empty folder goes to the remembered game only when the root was not given explicitly.
        string uninstalled=Path.Combine(fixture,"Uninstalled download folder");
        Directory.CreateDirectory(uninstalled);
        Check(LauncherHost.ResolveRoot(uninstalled,false,other)==Path.GetFullPath(other),"External download did not locate remembered installation");
        Check(LauncherHost.ResolveRoot(uninstalled,true,other)==Path.GetFullPath(uninstalled),"Explicit new installation root was replaced by remembered game");
        // A folder containing only an update directory counts as a local installation in progress.
        string partial=Path.Combine(fixture,"Partial installation");
        Directory.CreateDirectory(Path.Combine(partial,".velrelix-update"));
        Check(LauncherHost.ResolveRoot(partial,false,other)==Path.GetFullPath(partial),"Partial local update switched to another game");
        // The broken pointer is removed first, so only the sentinel file can block readiness in
        // the loop below.
        File.Delete(FileTransaction.Within(game,"_CodexNotes/launcher-profile.txt"));
        foreach(string pending in new[]{".velrelix-update/pending.json",".velrelix-update/setup-pending.json"})
        {
            Put(game,pending,"pending sentinel");
            Check(!LauncherHost.IsReady(game) && !LauncherHost.CanUseInstalledLauncher(game),"Pending transaction bypassed for a personal profile");
            File.Delete(FileTransaction.Within(game,pending));
        }
        string ini=File.ReadAllText(FileTransaction.Within(game,"MO2/ModOrganizer.ini"));
        // Duplicate shortcut titles in the ini must not block readiness.
        Put(game,"MO2/ModOrganizer.ini",ini+"[customExecutables]\r\nsize=2\r\n1\\title=SKSE\r\n2\\title=SKSE\r\n");
        Check(LauncherHost.IsReady(game),"Editable duplicate SKSE shortcuts blocked the launcher and MO2");
        // A profiles directory outside the root, or a repeated mod_directory key, must each block
        // readiness.
        foreach(string layout in new[]{"[Settings]\r\nprofiles_directory=D:/ExternalProfiles\r\n","[Settings]\r\nmod_directory=mods\r\nmod_directory=other\r\n"})
        {
            Put(game,"MO2/ModOrganizer.ini",ini+layout);
            Check(!LauncherHost.IsReady(game),"External or ambiguous layout bypassed startup path guards");
        }
        Put(game,"MO2/ModOrganizer.ini",ini);
        Check(LauncherHost.IsReady(game),"Restored personal profile did not recover normal startup");
        results.Add("PASS bounded personal lists do not undergo official/dependency validation at startup; empty/malformed editable contents reach MO2, oversized lists and external/ambiguous paths reject; local damaged/partial roots beat remembered installs; explicit roots and transaction recovery guards remain intact");
    }
    /// <summary>
    /// Uses real binaries: a previous launcher under inputs in the fixture root, and the running
    /// assembly as the current build. Only Run calls this method, so RunProfilePolicy works without
    /// that input file.
    /// </summary>
    static void VersionRouting(string fixture,string fixtureRoot,List<string> results)
    {
        string game=Path.Combine(fixture,"Newer recovery client");
        string target=Path.Combine(game,"WELBELIO.exe");
        string current=Assembly.GetExecutingAssembly().Location;
        string previous=Path.Combine(fixtureRoot,"inputs/previous-launcher.exe");
        // Fails the run straight away if the previous launcher input is absent.
        Check(File.Exists(previous),"Provide the pinned previous published launcher for version routing");
        ReadyFixture(game,fixtureRoot);
        File.Copy(previous,target);
        string download=Path.Combine(fixture,"Version downloads","Newest.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(download)); File.Copy(current,download); // real 2.3 build
        Check(LauncherHost.NewerThanInstalled(game,download),"New release was not newer than the actual previous published EXE");
        // A newer external download stays even though the installation is healthy.
        Check(LauncherHost.Plan(game,download,LauncherHost.IsReady,LauncherHost.ValidateExecutable,LauncherHost.NewerThanInstalled(game,download)).Action==LauncherHostAction.Stay,"Healthy installation diverted newer recovery download to old EXE");
        string rootNewer=Path.Combine(game,"Newer download.exe");
        File.Copy(current,rootNewer);
        var newer=LauncherHost.Plan(game,rootNewer,LauncherHost.IsReady,LauncherHost.ValidateExecutable,LauncherHost.NewerThanInstalled(game,rootNewer));
        Check(newer.Action==LauncherHostAction.Isolate&&newer.Source==rootNewer,"Newer root download lost its own bytes or ENB isolation");
        // Plan only decides; the test copies the build to the isolation target itself before
        // planning from there.
        Directory.CreateDirectory(Path.GetDirectoryName(newer.Target));File.Copy(current,newer.Target);
        Check(LauncherHost.NewerThanInstalled(game,newer.Target)&&LauncherHost.Plan(game,newer.Target,LauncherHost.IsReady,LauncherHost.ValidateExecutable,true).Action==LauncherHostAction.Stay,"Newer isolated runtime returned to the old installed EXE");
        // Replaces the installed executable with the current build, so the external download is
        // now equal, not newer.
        FileTransaction.Write(target,File.ReadAllBytes(current));
        Check(!LauncherHost.NewerThanInstalled(game,download) && LauncherHost.Plan(game,download,LauncherHost.IsReady,LauncherHost.ValidateExecutable,false).Action==LauncherHostAction.ForwardInstalled,"Equal external version did not defer to installed entry");
        // The download now holds the previous build, which is older than the installed one.
        FileTransaction.Write(download,File.ReadAllBytes(previous));
        Check(!LauncherHost.NewerThanInstalled(game,download) && LauncherHost.Plan(game,download,LauncherHost.IsReady,LauncherHost.ValidateExecutable,false).Action==LauncherHostAction.ForwardInstalled,"Older external version displaced current installed entry");
        Check(!LauncherHost.NewerThanInstalled(game,target) && LauncherHost.Plan(game,target,LauncherHost.IsReady,LauncherHost.ValidateExecutable,false).Action==LauncherHostAction.Isolate,"Canonical root entry lost normal ENB isolation");
        // Three bytes are not a valid image and must never count as newer.
        FileTransaction.Write(download,new byte[]{1,2,3});
        Check(!LauncherHost.NewerThanInstalled(game,download),"Corrupt external bytes were accepted as newer");
        results.Add("PASS actual published/current EXE version routing: newer download and its isolated runtime retained; same/older downloads defer; canonical ENB isolation preserved; corrupt image cannot claim precedence");
    }
    /// <summary>
    /// Runs the four profile scenarios, without the version and executable checks, in a fresh
    /// folder and writes a report with a UTF-8 byte order mark.
    /// </summary>
    public static void RunProfilePolicy(string fixtureRoot)
    {
        string report=Path.Combine(fixtureRoot,"_CodexNotes/profile-entry-policy-tests.txt");
        var results=new List<string>();
        try
        {
            // A GUID in "N" format gives each run its own folder, so leftovers from earlier runs
            // cannot affect it.
            string fixture=Path.GetFullPath(Path.Combine(fixtureRoot,"_CodexNotes/profile-entry-policy-"+Guid.NewGuid().ToString("N")));
            Directory.CreateDirectory(fixture);
            Planner(fixture,results);
            UnknownProfileRouting(fixture,fixtureRoot,results);
            OptionalSelectionRouting(fixture,fixtureRoot,results);
            ProfileAccessAndRootSelection(fixture,fixtureRoot,results);
            // The report folder already exists here, because creating the fixture folder also
            // created its parent.
            File.WriteAllLines(report,results.Concat(new[]{"ALL PASS"}),new UTF8Encoding(true));
        }
        catch(Exception ex)
        {
            // A failure can happen before the fixture folder exists, so the report folder is
            // created explicitly.
            Directory.CreateDirectory(Path.GetDirectoryName(report));
            File.WriteAllLines(report,results.Concat(new[]{"FAIL: "+ex}),new UTF8Encoding(true)); Environment.ExitCode=1;
        }
    }
    /// <summary>
    /// Runs all five scenarios, then checks readiness and executable validation on a Cyrillic root,
    /// from empty through ready to corrupt, wrong, locked and recovered targets.
    /// </summary>
    public static void Run(string fixtureRoot)
    {
        string report=Path.Combine(fixtureRoot,"_CodexNotes/launcher-host-tests.txt");
        var results=new List<string>();
        try
        {
            string fixture=Path.GetFullPath(Path.Combine(fixtureRoot,"_CodexNotes/launcher-host-"+Guid.NewGuid().ToString("N")));
            Directory.CreateDirectory(fixture);
            Planner(fixture,results);
            UnknownProfileRouting(fixture,fixtureRoot,results);
            OptionalSelectionRouting(fixture,fixtureRoot,results);
            ProfileAccessAndRootSelection(fixture,fixtureRoot,results);
            VersionRouting(fixture,fixtureRoot,results);
            string root=Path.Combine(fixture,"Установленная сборка");
            string exe=Path.Combine(root,"WELBELIO.exe");
            Check(!LauncherHost.IsReady(root) && !LauncherHost.CanUseInstalledLauncher(root),"Empty root is ready");
            Reject(()=>LauncherHost.GetInstalledExecutable(root),"Empty installation restart accepted");
            ReadyFixture(root,fixtureRoot);
            // The profile is ready but no executable exists yet, so the installed launcher must
            // remain unusable.
            Check(LauncherHost.IsReady(root) && !LauncherHost.CanUseInstalledLauncher(root),"Profile readiness must not imply executable readiness");
            Reject(()=>LauncherHost.GetInstalledExecutable(root),"Missing canonical executable accepted");
            byte[] image=File.ReadAllBytes(Assembly.GetExecutingAssembly().Location);
            // The test assembly's bytes become the canonical executable; image is kept for the
            // later restores.
            FileTransaction.Write(exe,image);
            string hash=Hash(exe);
            // ValidateExecutable must agree with VideoAsset.Digest over the same bytes.
            Check(LauncherHost.ValidateExecutable(exe)==hash && LauncherHost.GetInstalledExecutable(root)==exe && LauncherHost.CanUseInstalledLauncher(root),"Exact managed branded executable rejected");
            foreach(string pending in new[]{".velrelix-update/pending.json",".velrelix-update/setup-pending.json"})
            {
                Put(root,pending,"pending");
                Check(!LauncherHost.IsReady(root) && !LauncherHost.CanUseInstalledLauncher(root),"Pending transaction recognized ready");
                Reject(()=>LauncherHost.GetInstalledExecutable(root),"Restart bypasses pending recovery");
                File.Delete(FileTransaction.Within(root,pending));
            }
            // A directory named like the pending file must also block readiness.
            Directory.CreateDirectory(FileTransaction.Within(root,".velrelix-update/pending.json"));
            Check(!LauncherHost.IsReady(root),"Malformed pending directory recognized ready");
            Directory.Delete(FileTransaction.Within(root,".velrelix-update/pending.json"),false);
            string profile="IxleZo - Host test";
            // Removes one list of the ready profile and later restores its exact bytes, so the
            // following checks start from a complete profile.
            string profileFile=FileTransaction.Within(root,"MO2/profiles/"+profile+"/plugins.txt");
            byte[] profileBytes=File.ReadAllBytes(profileFile);File.Delete(profileFile);
            Check(!LauncherHost.IsReady(root),"Incomplete profile recognized ready");
            Reject(()=>LauncherHost.GetInstalledExecutable(root),"Incomplete profile allowed restart");
            File.WriteAllBytes(profileFile,profileBytes);
            FileTransaction.Write(exe,new byte[]{1,2,3,4});
            Reject(()=>LauncherHost.GetInstalledExecutable(root),"Non-executable target accepted");
            // A truncated image of the first 1024 bytes must be rejected.
            FileTransaction.Write(exe,image.Take(1024).ToArray());
            Reject(()=>LauncherHost.GetInstalledExecutable(root),"Truncated managed image accepted");
            // Finds every UTF-16 occurrence of WELBELIO followed by a null and alters its first
            // byte. The image keeps its length but no longer carries the branded string; changed>0
            // proves the fixture actually contained it.
            byte[] wrong=(byte[])image.Clone();
            byte[] brandedMarker=Encoding.Unicode.GetBytes("WELBELIO\0");
            int changed=0;
            for(int i=0;i<=wrong.Length-brandedMarker.Length;i++)
            {
                if(wrong[i]!=brandedMarker[0]) continue;
                bool same=true;
                for(int j=1;j<brandedMarker.Length;j++)if(wrong[i+j]!=brandedMarker[j]){same=false;break;}
                if(same){wrong[i]=0x58;changed++;}
            }
            Check(changed>0,"Branded file-version fixture string missing");
            FileTransaction.Write(exe,wrong);
            Reject(()=>LauncherHost.GetInstalledExecutable(root),"Unrelated branded managed executable accepted");
            // The core library assembly, written under the executable name, must be rejected.
            FileTransaction.Write(exe,File.ReadAllBytes(typeof(object).Assembly.Location));
            Reject(()=>LauncherHost.GetInstalledExecutable(root),"Managed library renamed EXE accepted");
            FileTransaction.Write(exe,image);
            // An exclusive lock makes validation fail with an IOException. After the stream is
            // disposed, the same file must validate again with its original digest.
            using(var locked=new FileStream(exe,FileMode.Open,FileAccess.ReadWrite,FileShare.None))
                Reject(()=>LauncherHost.GetInstalledExecutable(root),"Unavailable locked target accepted");
            Check(LauncherHost.GetInstalledExecutable(root)==exe && Hash(exe)==hash,"Target does not recover after temporary lock");
            results.Add("PASS actual readiness and target validation: empty/missing/incomplete/pending states; canonical managed ProductName; corrupt/truncated/wrong-product images; renamed DLL; file-lock failure and recovery. No game/UI/process launched.");
            results.Add("ALL PASS");
            // Unlike RunProfilePolicy, this report is written as UTF-8 without a byte order mark.
            Directory.CreateDirectory(Path.GetDirectoryName(report));
            File.WriteAllLines(report,results);
        }
        catch(Exception ex)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(report));
            File.WriteAllLines(report,results.Concat(new[]{"FAIL: "+ex}));
            Environment.ExitCode=1;
        }
    }
}
