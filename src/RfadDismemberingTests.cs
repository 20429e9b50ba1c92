/*
 * Runs the strings-fix migration, the release installer and the appearance planner against
 * throwaway mod-manager folder trees, throwing on the first failed assertion. Root builds a
 * fixture with a selected profile, pinned upstream ESM/BSA bytes and profile files that must not
 * change; Add drops the payload into a mod folder, and Go runs the migration with the hashes of
 * those pinned bytes. Fixtures and InstallPipeline each add a PASS line per scenario group, and
 * Run collects those lines, the shared assertion count and any failure into a report file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

internal static class RfadDismemberingTests {
    /// <summary>
    /// The encoder emits no byte-order mark, so fixture files and appended rows carry one only
    /// where a test adds it explicitly, as the BOM case does.
    /// </summary>
    private static readonly UTF8Encoding U = new UTF8Encoding(false);
    private static int checks;
    /// <summary>
    /// Entry i is paired with RfadDismemberingStrings.Names[i] by Add and by the installer
    /// pipeline.
    /// </summary>
    private static readonly byte[][] Payload = new byte[][]{
        U.GetBytes("test STRINGS"),
        U.GetBytes("test DLSTRINGS"),
        U.GetBytes("test ILSTRINGS")
    };
    private static readonly byte[] E = U.GetBytes("pinned esm fixture");
    private static readonly byte[] B = U.GetBytes("pinned bsa fixture");
    /// <summary>
    /// Recomputed on each read and passed to EnsureAt as the hashes an accepted payload must match.
    /// </summary>
    private static string[] Hashes { get { return Payload.Select(DistributionProtocol.Hash).ToArray(); } }

    /// <summary>
    /// Every assertion bumps the counter even when it passes, so the reported total counts checks
    /// evaluated, not failures.
    /// </summary>
    private static void Check(bool value, string message) { checks++; if (!value) throw new Exception(message); }
    private static void Write(string root, string rel, byte[] bytes) {
        // Relative paths are given with forward slashes and converted to backslashes, and missing
        // parent folders are created first.
        string p = Path.Combine(root, rel.Replace('/','\\'));
        Directory.CreateDirectory(Path.GetDirectoryName(p));
        File.WriteAllBytes(p, bytes);
    }
    private static void Write(string root, string rel, string text) { Write(root, rel, U.GetBytes(text)); }
    private static string Profile(string name) { return "MO2/profiles/RFAD - Pelvarix pack/" + name; }
    private static string ModPath(string mod, string name) { return "MO2/mods/" + mod + "/" + name; }
    /// <summary>
    /// Writes the payload files only; the modlist is left alone, so tests that want the mod active
    /// append its row themselves.
    /// </summary>
    private static void Add(string root, string mod) {
        for (int i = 0; i < Payload.Length; i++) Write(root, ModPath(mod, RfadDismemberingStrings.Names[i]), Payload[i]);
    }
    private static string Root(string area, string name) {
        string r = Path.Combine(area, name);
        Directory.CreateDirectory(r);
        // The ini selects the profile whose folder Profile builds, so the migration reads that
        // profile's modlist.
        Write(r, "MO2/ModOrganizer.ini", "[General]\ngameName=Skyrim Special Edition\ngamePath=@ByteArray(..\\\\)\nselected_profile=@ByteArray(RFAD - Pelvarix pack)\n");
        // Row 0 is a comment, so a fix inserted at top priority appears at Rows()[1]; the CRLF
        // endings are what the byte-exact comparison after the fresh install relies on.
        Write(r, Profile("modlist.txt"), "# player comment\r\n+My gameplay\r\n-My disabled\r\n+DF\r\n");
        Write(r, Profile("plugins.txt"), "*Dismembering Framework.esm\n*MY.esp\n");
        Write(r, Profile("loadorder.txt"), "MY.esp\n");
        // These four profile files are snapshotted by Protected and must stay byte-identical after
        // every migration.
        Write(r, Profile("saves/private.ess"), "save bytes");
        Write(r, Profile("settings.ini"), "[General]\nLocalSaves=true\n");
        Write(r, ModPath("DF", "Dismembering Framework.esm"), E);
        Write(r, ModPath("DF", "Dismembering Framework.bsa"), B);
        return r;
    }
    /// <summary>
    /// With included false the catalogue lists no files, which the fresh scenario uses to retire
    /// the managed fix.
    /// </summary>
    private static RfadRelease Release(bool included = true) {
        return new RfadRelease { Files = included ? RfadDismemberingStrings.Names.Select(n => new RfadFile { Path = ModPath("RFAD - Dismembering Russian Strings Fix", n), Policy = "managed" }).ToArray() : new RfadFile[0] };
    }
    private static string Go(string r, RfadRelease release = null, Action<string> checkpoint = null, Action idle = null) {
        // Upstream hashes come from the pinned E and B bytes, so overwriting either fixture file
        // makes the live upstream differ from what the strings were built for.
        return RfadDismemberingStrings.EnsureAt(r, idle ?? delegate { }, release, DistributionProtocol.Hash(E), DistributionProtocol.Hash(B), Hashes, checkpoint);
    }
    private static byte[] List(string r) { return File.ReadAllBytes(Path.Combine(r, Profile("modlist.txt"))); }
    private static string[] Rows(string r) {
        // The BOM and carriage returns are stripped so row checks hold for either line ending.
        string t = U.GetString(List(r)).TrimStart('\uFEFF').Replace("\r", "");
        return t.Split(new[]{'\n'});
    }
    private static Dictionary<string, byte[]> Protected(string r) {
        var names = new[] { "plugins.txt", "loadorder.txt", "settings.ini", "saves/private.ess" };
        return names.ToDictionary(n => n, n => File.ReadAllBytes(Path.Combine(r, Profile(n))));
    }
    private static void SameProtected(string r, Dictionary<string, byte[]> before) {
        Check(before.All(x => x.Value.SequenceEqual(File.ReadAllBytes(Path.Combine(r, Profile(x.Key))))), "Other profile files changed");
    }
    /// <summary>
    /// Only an IOException counts as the expected rejection; any other exception escapes to Run and
    /// fails the whole run.
    /// </summary>
    private static void Reject(Action a, string message) {
        bool ok = false;
        try { a(); } catch (IOException) { ok = true; }
        Check(ok, message);
    }

    private static void Fixtures(string area, List<string> results) {
        // The modlist bytes and protected files are captured before the first migration so the
        // added row and untouched files can be compared exactly.
        string r = Root(area, "fresh"); Add(r, "RFAD - Dismembering Russian Strings Fix"); var before = List(r); var plugins = Protected(r);
        Check(Go(r, Release()).StartsWith("enabled:"), "Fresh install not enabled");
        Check(Rows(r)[1] == "+RFAD - Dismembering Russian Strings Fix", "Not highest priority");
        // Deleting the inserted row must reproduce the original bytes, proving exactly one
        // CRLF-terminated line was added and nothing else moved.
        Check(U.GetString(List(r)).Replace("+RFAD - Dismembering Russian Strings Fix\r\n", "") == U.GetString(before), "Other mod order/bytes changed");
        SameProtected(r, plugins);
        // A second run with the release and another with no release must both leave the modlist
        // identical.
        var once = List(r); Go(r, Release()); Go(r, null, null, null);
        Check(once.SequenceEqual(List(r)), "Repeat/repair changed modlist");
        // Changing either upstream file must switch the fix to "-" rather than leave it active or
        // delete its row.
        Write(r, ModPath("DF", "Dismembering Framework.esm"), "new ESM"); Check(Go(r) == "incompatible-disabled", "Updated ESM retained old strings");
        Check(Rows(r).Contains("-RFAD - Dismembering Russian Strings Fix") && !Rows(r).Contains("+RFAD - Dismembering Russian Strings Fix"), "Stale fix active");
        Write(r, ModPath("DF", "Dismembering Framework.esm"), E); Write(r, ModPath("DF", "Dismembering Framework.bsa"), "new BSA"); Check(Go(r) == "incompatible-disabled", "Updated BSA retained old strings");
        Write(r, ModPath("DF", "Dismembering Framework.bsa"), B); Check(Go(r).StartsWith("enabled:"), "Matching pair not restored");
        // An empty catalogue retires the fix; the next catalogue-less run must keep it retired
        // until a release lists the files again.
        Go(r, Release(false), null, null);
        Check(Go(r) == "retired", "Removed-catalog fix reactivated on launch");
        Check(Go(r, Release()).StartsWith("enabled:"), "New compatible release not reactivated");
        SameProtected(r, plugins);
        results.Add("PASS fresh install, repeated migration/full repair, both DF version changes, explicit catalogue retirement and later reintroduction; plugins/order/settings/saves unchanged.");

        // Both the player's folder and the canonical folder hold exact payloads and the player's
        // row is appended active, so the player's folder is expected to be adopted and the
        // canonical row kept inactive.
        string m = Root(area, "manual"); Add(m, "Player manual DF fix"); Add(m, "RFAD - Dismembering Russian Strings Fix");
        File.AppendAllText(Path.Combine(m, Profile("modlist.txt")), "+Player manual DF fix\r\n", U);
        Check(Go(m, Release()) == "enabled:Player manual DF fix", "Manual payload not adopted");
        Check(!Rows(m).Contains("+RFAD - Dismembering Russian Strings Fix"), "Two active copies");
        // This folder holds only the first payload file, so it cannot prove a complete copy and
        // must stay enabled.
        Write(m, ModPath("Different name but exact files", RfadDismemberingStrings.Names[0]), Payload[0]);
        File.AppendAllText(Path.Combine(m, Profile("modlist.txt")), "+Different name but exact files\r\n", U);
        Go(m); Check(Rows(m).Contains("+Different name but exact files"), "Partial/unproven manual mod disabled");
        // A full payload plus an unrelated script makes a multi-purpose mod, which also must stay
        // enabled.
        Add(m, "Full mod with scripts"); Write(m, ModPath("Full mod with scripts", "Scripts/custom.pex"), "unrelated script");
        File.AppendAllText(Path.Combine(m, Profile("modlist.txt")), "+Full mod with scripts\r\n", U);
        Go(m); Check(Rows(m).Contains("+Full mod with scripts"), "General mod with strings disabled");
        // A second complete exact copy duplicates the adopted one and is expected to be disabled.
        Add(m, "Another exact manual fix"); File.AppendAllText(Path.Combine(m, Profile("modlist.txt")), "+Another exact manual fix\r\n", U);
        Go(m); Check(Rows(m).Contains("-Another exact manual fix"), "Second exact copy still active");
        // Once the upstream BSA changes, every adopted exact copy is stale and none may remain
        // active.
        Write(m, ModPath("DF", "Dismembering Framework.bsa"), "different upstream");
        Go(m); Check(!Rows(m).Contains("+Player manual DF fix") && !Rows(m).Contains("+Another exact manual fix"), "Manual stale copies active");
        results.Add("PASS hash-based manual adoption, duplicate suppression and retirement; unrelated/partial multi-purpose mods untouched.");

        string w = Root(area, "winner"); Add(w, "RFAD - Dismembering Russian Strings Fix"); Go(w, Release());
        Write(w, ModPath("Higher DF", "Dismembering Framework.bsa"), "new winning bsa");
        // Prepending the row puts "Higher DF" at top priority, so its BSA is the effective one
        // even though the DF folder still holds the pinned bytes.
        Write(w, Profile("modlist.txt"), "+Higher DF\n" + U.GetString(List(w))); Check(Go(w) == "incompatible-disabled", "Effective BSA override not checked");
        Write(w, ModPath("Higher DF", "Dismembering Framework.bsa"), B); Check(Go(w).StartsWith("enabled:"), "Exact override rejected");
        // A file in the overwrite folder must also count as the effective upstream ESM.
        Write(w, "MO2/overwrite/Dismembering Framework.esm", "overwrite esm"); Check(Go(w) == "incompatible-disabled", "Overwrite ESM ignored");
        results.Add("PASS effective MO2 priority and overwrite upstream providers determine compatibility, not the original mod folder name.");

        string x = Root(area, "interrupt"); Add(x, "RFAD - Dismembering Russian Strings Fix"); var complete = List(x);
        // Throwing at the "before-commit" checkpoint simulates a crash just before the modlist is
        // replaced, which must leave it byte-identical.
        Reject(() => Go(x, Release(), s => { if (s == "before-commit") throw new IOException("simulated interruption"); }, null), "No injected failure");
        Check(complete.SequenceEqual(List(x)), "Interrupted commit rewrote modlist");
        Check(Go(x, Release()).StartsWith("enabled:"), "Interrupted migration failed to resume");
        // Restores the pre-migration bytes so the next case starts from the same modlist.
        Write(x, Profile("modlist.txt"), complete);
        // Appending a row at the checkpoint simulates a user edit racing the commit; the migration
        // must refuse and keep the user's row rather than overwrite it.
        Reject(delegate { Go(x, Release(), s => { if (s == "before-commit") File.AppendAllText(Path.Combine(x, Profile("modlist.txt")), "+Late user mod\n", U); }, null); }, "Concurrent mod edit accepted");
        Check(Rows(x).Contains("+Late user mod") && !Rows(x).Contains("+RFAD - Dismembering Russian Strings Fix"), "Concurrent edit lost");
        // A throwing idle callback reports the game as running, and the migration must abort with
        // that error.
        Reject(() => Go(x, Release(), null, () => { throw new IOException("game running"); }), "Game guard ignored");
        // Only the first payload name exists, with wrong bytes and no modlist row, so a matching
        // folder name alone must not be accepted.
        string bad = Root(area, "bad-name-only"); Write(bad, ModPath("RFAD - Dismembering Russian Strings Fix", RfadDismemberingStrings.Names[0]), "unknown contents");
        Reject(() => Go(bad, Release(), null, null), "Name alone accepted as proof");
        Check(!Rows(bad).Contains("+RFAD - Dismembering Russian Strings Fix"), "Corrupt payload activated");
        results.Add("PASS atomic single-file migration, resume, concurrent edit protection, live-game guard, and failure on missing or unverified required payload.");

        // A BOM, a comment, trailing spaces and CRLF rows check that Edit changes only the rows it
        // must.
        byte[] original = new byte[]{0xEF,0xBB,0xBF}.Concat(U.GetBytes("# note\r\n+User  \r\n-Other\r\n")).ToArray();
        var edit = RfadDismemberingStrings.Edit(original, new[]{"RFAD - Dismembering Russian Strings Fix"}, "RFAD - Dismembering Russian Strings Fix");
        Check(edit.Take(3).SequenceEqual(original.Take(3)), "BOM lost");
        Check(U.GetString(edit).Contains("+User  \r\n-Other\r\n"), "Unrelated spaces/newlines lost");
        // Applying Edit to its own output must return the same bytes.
        Check(edit.SequenceEqual(RfadDismemberingStrings.Edit(edit, new[]{"RFAD - Dismembering Russian Strings Fix"}, "RFAD - Dismembering Russian Strings Fix")), "Edit not repeat-safe");

        RfadAppearanceManifest appearanceManifest;
        // The manifest is read from an embedded resource with the JSON length limit raised to 32
        // MiB so its donor list can be deserialized.
        using (Stream s=typeof(RfadAppearance).Assembly.GetManifestResourceStream("RfadAppearance.json"))
        using (StreamReader read=new StreamReader(s))
            appearanceManifest=new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength=33554432 }.Deserialize<RfadAppearanceManifest>(read.ReadToEnd());
        // Builds a modlist with the upstream mod, an unrelated user mod and every manifest donor,
        // all active.
        byte[] appearance=U.GetBytes("# world and DF\r\n+DF\r\n+Unrelated user mod\r\n"+string.Join("\r\n",appearanceManifest.Donors.Select(n=>"+"+n))+"\r\n");
        // Each appearance mode is paired with the canonical and a manually adopted fix name,
        // giving four combinations.
        foreach(string mode in new[]{"pelvarix","rfad"}) foreach(string mine in new[]{"RFAD - Dismembering Russian Strings Fix","Player manual DF fix"}) {
            byte[] world=RfadDismemberingStrings.Edit(RfadAppearance.Plan(appearance,mode),new[]{mine},mine);
            // Running either planner on the other's output must be a no-op, so the two never fight
            // over row order.
            Check(world.SequenceEqual(RfadAppearance.Plan(world,mode)),"World planner displaced Strings: "+mode+" / "+mine);
            Check(world.SequenceEqual(RfadDismemberingStrings.Edit(world,new[]{mine},mine)),"Strings planner displaced world: "+mode+" / "+mine);
            // The visual pack row is enabled in one mode and disabled in the other; either way it
            // must sit directly above the fix, which sits above DF and the unrelated mod.
            Check(U.GetString(world).Contains((mode=="pelvarix"?"+":"-")+"Pelvarix - RFAD Visual Pack\r\n+"+mine+"\r\n+DF\r\n+Unrelated user mod\r\n"),"Combined priority or unrelated rows changed");
        }
        results.Add("PASS world graphics and canonical/manually adopted Strings planners converge in both appearance modes.");

        // Physical relocation must preserve the exact root-bound ownership state.
        string reloc=Root(area,"relocated");Add(reloc,"RFAD - Dismembering Russian Strings Fix");Go(reloc,Release());
        // The ownership state stored under the root is captured so a no-op run can be shown not to
        // rewrite it.
        byte[] state=File.ReadAllBytes(Path.Combine(reloc,".rfad-dismembering/ownership.bin"));
        Go(reloc);Check(state.SequenceEqual(File.ReadAllBytes(Path.Combine(reloc,".rfad-dismembering/ownership.bin"))),"No-op rewrote state");
        // Both the original and target paths must resolve inside the test area before the folder
        // is moved.
        string moved=Path.Combine(area,"relocated-new-path");Check(Path.GetFullPath(reloc).StartsWith(area+Path.DirectorySeparatorChar)&&Path.GetFullPath(moved).StartsWith(area+Path.DirectorySeparatorChar),"Unsafe test move");
        // After the whole tree moves, the recorded state must still be accepted at the new
        // location.
        Directory.Move(reloc,moved);Check(Go(moved).StartsWith("enabled:"),"Portable root relocation rejected");
        results.Add("PASS portable folder relocation and unchanged-state preservation.");
    }

    private static void InstallPipeline(string area, List<string> results) {
        // No payload is added here; the installer is expected to write it.
        string r = Root(area, "pipeline");
        var plugins = Protected(r);
        var files = new List<RfadFile>(); var chunks = new List<RfadChunk>(); var stored = new Dictionary<string, byte[]>();
        for (int i = 0; i < Payload.Length; i++) {
            // Each frame is a single-segment Zstandard frame with a one-byte content size and one
            // raw last block whose 3-byte header is token; for the 12-byte first payload, token is
            // 12<<3|1 = 97 and the frame is 9 + 12 = 21 bytes.
            byte[] raw = Payload[i]; string h = RfadCodec.Hash(raw); int token = (raw.Length << 3) | 1;
            byte[] frame = new byte[] { 0x28,0xB5,0x2F,0xFD,0x20,
                (byte)raw.Length,(byte)token,(byte)(token>>8),(byte)(token>>16) }.Concat(raw).ToArray();
            stored[h] = frame;
            chunks.Add(new RfadChunk { Hash=h, Size=raw.Length, StoredSize=frame.Length, Offset=0,
                Pack = "objects/" + h.Substring(0,2) + "/" + h.Substring(2,2) + "/" + h + ".zst" });
            files.Add(new RfadFile { Path = ModPath("RFAD - Dismembering Russian Strings Fix", RfadDismemberingStrings.Names[i]),
                Policy = "managed", Hash = h, Size = raw.Length, Chunks = new[]{h} });
        }
        // The minimum launcher version is set far above the running one so the first run must be
        // rejected.
        var release = new RfadRelease { Format=2, Product="RFAD", BuildId="rfad-se-by-immersive-chicken-n-2",
            Version="1.0.8", Sequence=8, Files=files.ToArray(), Chunks=chunks.ToArray(),
            MinimumLauncherVersion="99.0.0.0", RequiredFeatures=RfadCatalog.LayerFeatures };
        // Serves stored frames by hash and ignores the cancellation token.
        Func<RfadChunk,System.Threading.CancellationToken,byte[]> fetch = (c,_) => stored[c.Hash];
        Reject(()=>RfadInstall.RunAt(r,release,false,System.Threading.CancellationToken.None,null,fetch,()=>{},null,false,null,null,false,null,null),"Future launcher requirement ignored");
        // Rejection must happen before the staging folder is created.
        Check(!Directory.Exists(Path.Combine(r,".rfad-update")),"Old launcher mutated install before rejecting version");
        release.MinimumLauncherVersion=RfadCatalog.LauncherFileVersion;
        // finish asserts no installed version is reported while completion runs, then fails the
        // strings migration at its checkpoint so the install stops mid-completion.
        int finalizes=0; Action<IDictionary<string,byte[]>> finish=delegate(IDictionary<string,byte[]> d){ finalizes++; Check(RfadInstall.InstalledVersion(r)==null,"Readiness committed before strings migration"); Go(r,release,s=>{if(s=="before-commit")throw new IOException("Interruption during completion");});};
        Reject(()=>RfadInstall.RunAt(r,release,false,System.Threading.CancellationToken.None,null,fetch,()=>{},null,true,null,finish,false,null,null),"Install interruption missing");
        // The failed completion must leave pending.json behind and no installed version.
        Check(finalizes==1 && RfadInstall.InstalledVersion(r)==null && File.Exists(Path.Combine(r,".rfad-update/pending.json")),"Incomplete install advertised readiness");
        Action<IDictionary<string,byte[]>> resumed=d=>{finalizes++;Go(r,release);};
        // Fetch throws here, so the resumed run can succeed only by reusing staged data it
        // verifies instead of downloading it again.
        RfadInstall.RunAt(r,release,false,System.Threading.CancellationToken.None,null,(c,s)=>{throw new IOException("Verified resume downloaded payload again");},()=>{},null,true,null,resumed,false,null,null);
        Check(finalizes==2 && RfadInstall.InstalledVersion(r)=="1.0.8" && !File.Exists(Path.Combine(r,".rfad-update/pending.json")),"Resumed install failed");
        // The modlist is captured before a managed file is damaged, to check that the repair keeps
        // mod order.
        byte[] l=List(r);
        Write(r,ModPath("RFAD - Dismembering Russian Strings Fix",RfadDismemberingStrings.Names[0]),"damaged managed file");
        // Unlike the earlier runs this one passes true as the third argument, and it must rewrite
        // the damaged file with the catalogue bytes while leaving the modlist as it was.
        RfadInstall.RunAt(r,release,true,System.Threading.CancellationToken.None,null,fetch,()=>{},null,true,null,d=>Go(r,release),false,null,null);
        Check(Payload[0].SequenceEqual(File.ReadAllBytes(Path.Combine(r,ModPath("RFAD - Dismembering Russian Strings Fix",RfadDismemberingStrings.Names[0])))) && l.SequenceEqual(List(r)),"Full repair lost payload or mod order");
        SameProtected(r,plugins);
        results.Add("PASS production installer/Zstd/BLAKE3 pipeline: completion failure, verified resume, full repair, no early readiness and no personal-profile changes.");
    }

    public static void Run(string area) {
        area=Path.GetFullPath(area);
        // Runs only under a fixed workspace prefix, since the tests create, overwrite and move
        // folders.
        if(!area.StartsWith(@"F:\VelrelixWorkspace\Fixes\",StringComparison.OrdinalIgnoreCase))throw new IOException("Isolated fixture required");
        Directory.CreateDirectory(area);
        var results=new List<string>();
        try{
            // GUID-named subfolders give each run fresh trees, and the startup suite returns its
            // own assertion count for the summary line.
            checks=0;Fixtures(Path.Combine(area,"fixtures-"+Guid.NewGuid().ToString("N")),results);InstallPipeline(Path.Combine(area,"installer-"+Guid.NewGuid().ToString("N")),results);int startup=RfadStartupRegressionTests.Run(area,results);
            // An existing WPF Application is reused or one is created; explicit shutdown mode
            // keeps it alive when the lifetime tests close their windows.
            var app=System.Windows.Application.Current ?? new System.Windows.Application();
            app.ShutdownMode=System.Windows.ShutdownMode.OnExplicitShutdown;
            CollectionLifecycleTests.WindowLifetime(results);
            results.Add("PASS managed-strings assertions="+checks+", startup assertions="+startup+"; real offscreen WPF lifetime checks passed. No Skyrim process launched.");
        }catch(Exception e){results.Add("FAIL "+e);Environment.ExitCode=1;}
        File.WriteAllLines(Path.Combine(area,"launch-fix-tests.txt"),results,U);
    }
}
