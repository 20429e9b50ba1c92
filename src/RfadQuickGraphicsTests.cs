/*
 * Self-contained test harness for RfadGraphics quick changes. Run checks a scratch area, refuses
 * any area that looks like an installed game, creates a uniquely named suite folder, runs Execute
 * and writes a JSON report. Each test builds a fresh synthetic tree with an MO2 profile, mods and
 * ENB INI files. It then plans and commits a quick change through RfadGraphics and compares file
 * hashes and parsed INI values against what the change may touch. The static Suite and Passed
 * fields are shared by Fixture, Test and the report, so Run must reset them before Execute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

internal static class RfadQuickGraphicsTests {
    /// <summary>
    /// The false argument writes fixture files without a byte-order mark.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
    /// <summary>
    /// Labels of completed tests, in the order they finished; cleared at the start of Run and
    /// copied into the report.
    /// </summary>
    private static readonly List<string> Passed = new List<string>();
    /// <summary>
    /// These relative paths use '/' and are converted by Full; Owned is the mod folder that
    /// CheckScope allows the service to create or change, and Winner is the existing custom INI
    /// whose content the tests require to survive.
    /// </summary>
    private const string Profile = "MO2/profiles/RFAD - Pelvarix pack/";
    private const string Owned = "MO2/mods/RFAD - Pelvarix Graphics/";
    private const string Custom = "SKSE/Plugins/SSEDisplayTweaks_Custom.ini";
    private const string Winner = "MO2/mods/Display/SKSE/Plugins/SSEDisplayTweaks_Custom.ini";
    /// <summary>
    /// Set once per Run to the unique suite folder; every fixture is created beneath it.
    /// </summary>
    private static string Suite;

    private static string Full(string root, string path) { return Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar)); }
    /// <summary>
    /// Throws a plain Exception, which Test does not catch, so the first failed check ends Execute
    /// and Run records it as the failure.
    /// </summary>
    private static void Check(bool value, string message) { if (!value) { throw new Exception(message); } }
    /// <summary>
    /// Parent folders are created first, so fixtures can write nested paths in any order.
    /// </summary>
    private static void Write(string root, string path, string text) {
        string p = Full(root, path); Directory.CreateDirectory(Path.GetDirectoryName(p)); File.WriteAllText(p, text, Utf8);
    }
    /// <summary>
    /// Decodes through RfadGraphics.Text so the test sees file text the same way the service does.
    /// </summary>
    private static string Read(string root, string path) { return RfadGraphics.Text(File.ReadAllBytes(Full(root, path))); }
    private static string Get(string root, string path, string section, string key) { return RfadGraphics.Get(Read(root, path), section, key); }
    /// <summary>
    /// Passes only when the action throws IOException or AggregateException; any other exception
    /// propagates and fails the run, and a normal return fails with the label.
    /// </summary>
    private static void Refused(Action action, string label) {
        try { action(); } catch (IOException) { return; } catch (AggregateException) { return; }
        throw new Exception("Expected refusal: " + label);
    }
    /// <summary>
    /// Maps every file's root-relative path, with '/' separators, to its hash. The .rfad-graphics
    /// and .rfad-update folders are matched with backslashes and left out, so backups and lock
    /// files do not count as changes. The root.Length + 1 offset also strips the separator after
    /// the root.
    /// </summary>
    private static Dictionary<string, string> Snapshot(string root) {
        return Directory.GetFiles(root, "*", SearchOption.AllDirectories)
            .Where(p => !p.Contains("\\.rfad-graphics\\") && !p.Contains("\\.rfad-update\\"))
            .ToDictionary(p => p.Substring(root.Length + 1).Replace('\\', '/'), p => RfadGraphics.Hash(File.ReadAllBytes(p)));
    }
    /// <summary>
    /// Equal counts plus every earlier path present with the same hash means no file was added,
    /// removed or altered; an extra file left after a restore fails on the count alone.
    /// </summary>
    private static void Same(Dictionary<string, string> before, string root, string label) {
        Dictionary<string, string> after = Snapshot(root);
        Check(before.Count == after.Count && before.All(p => after.ContainsKey(p.Key) && after[p.Key] == p.Value), label);
    }
    /// <summary>
    /// The label is recorded only after the test returns, so a thrown check leaves it out of
    /// Passed.
    /// </summary>
    private static void Test(string label, Action test) { test(); Passed.Add(label); }
    /// <summary>
    /// Requires a folder that does not exist yet, so no state leaks between tests. The fixture
    /// seeds limiter, resolution, grass and quality values plus unrelated entries that no scope
    /// allows.
    /// </summary>
    private static string Fixture(string label) {
        string root = Full(Suite, label); Check(!Directory.Exists(root), "Fresh fixture required"); Directory.CreateDirectory(root);
        Write(root, Profile + "settings.ini", "[General]\nLocalSettings=true\nLocalSaves=true\n");
        // The comment line and the disabled gameplay entry are lines that CheckScope's modlist
        // comparison must see unchanged.
        Write(root, Profile + "modlist.txt", "# preserved\n+Display\n+ENB Frame Generation\n+Grass\n+Address Library\n+SSE Display Tweaks - Auto Resolution\n-Other gameplay mod\n");
        Write(root, Profile + "Skyrim.ini", "[Display]\nbLockFrameRate=1\n[Grass]\niMinGrassSize=43\nfGrassMaxStartFadeDistance=7777\n[Keep]\nvalue=original\n");
        // The inline comment checks that Ini cuts values at ';', so this line parses as 43.
        Write(root, Profile + "SkyrimCustom.ini", "[Display]\nbLockFrameRate=1\n[Grass]\niMinGrassSize=43 ; custom density\nfGrassMaxStartFadeDistance=7777\n[Keep]\nvalue=original\n");
        Write(root, Profile + "SkyrimPrefs.ini", "[Display]\niSize W=2560\niSize H=1440\nbFull Screen=0\nbBorderless=1\niVSyncPresentInterval=1\niShadowMapResolution=3072\nfShadowDistance=8765\nbVolumetricLightingEnable=1\niVolumetricLightingQuality=2\nbScreenSpaceReflectionEnabled=1\n[Grass]\nfGrassStartFadeDistance=7777\n[LOD]\nfLODFadeOutMultObjects=19\nfLODFadeOutMultActors=11\nfLODFadeOutMultItems=7\n[TerrainManager]\nfTreeLoadDistance=55555\n[Keep]\nvalue=original\n");
        Write(root, Profile + "plugins.txt", "*Some.esp\n");
        // The save and the other profile sit inside the snapshot, so any write to them breaks an
        // exact-restore check.
        Write(root, Profile + "saves/hero.ess", "synthetic save");
        Write(root, "MO2/profiles/Other/Skyrim.ini", "other profile");
        Write(root, "MO2/mods/Display/SKSE/Plugins/SSEDisplayTweaks.dll", "fixture dll");
        Write(root, "MO2/mods/Display/SKSE/Plugins/SSEDisplayTweaks.ini", "[Render]\nResolution=2560x1440\nFullscreen=false\nBorderless=true\nEnableVSync=true\nFramerateLimit=140\n[HAVOK]\nEnabled=false\nDynamicMaxTimeScaling=false\n");
        // CRLF line endings and an inline comment; tests later require "ResolutionScale=0.65" to
        // remain in this file.
        Write(root, Winner, "; winning personal custom\r\n[Render]\r\nResolutionScale=0.65 ; keep when not choosing resolution\r\nBorderlessUpscale=false\r\nDisableBufferResizing=false\r\nFramerateLimitMode=2\r\nEnableTearing=false\r\nSwapEffect=discard\r\n[OSD]\r\nEnable=true\r\n[Unrelated]\r\nUserValue=37\r\n");
        Write(root, "MO2/mods/Address Library/SKSE/Plugins/version-1-5-97-0.bin", "fixture");
        Write(root, "MO2/mods/ENB Frame Generation/SKSE/Plugins/ENBFrameGeneration.dll", "fixture");
        Write(root, "MO2/mods/ENB Frame Generation/SKSE/Plugins/ENBFrameGeneration/FidelityFX/amd_fidelityfx_dx12.dll", "fixture");
        // Grass mod sources; an owned copy of either may differ from its source only in
        // Grass/iMinGrassSize.
        Write(root, "MO2/mods/Grass/Freak's Floral Fields.ini", "[Grass]\niMinGrassSize=43\nKeep=flowers\n");
        Write(root, "MO2/mods/Grass/Veydosebrom Regions.ini", "[Grass]\niMinGrassSize=43\nKeep=regions\n");
        Write(root, "d3d11.dll", "fixture"); Write(root, "skse64_1_5_97.dll", "fixture");
        // Each ENB file carries an [Unrelated] section that no scope allows, so OnlyKeys fails if
        // one is touched.
        Write(root, "enblocal.ini", "[LIMITER]\nEnableFPSLimit=true\nFPSLimit=80.0\n[ENGINE]\nForceVSync=true\n[Unrelated]\nUserValue=36\n");
        Write(root, "enbseries.ini", "[GLOBAL]\nUseEffect=true\n[Unrelated]\nUserValue=35\n");
        Write(root, "enbseries/enbframegeneration.ini", "[FRAME GENERATION]\nFrameGenerationMode=1\nFrameLimitMode=1\nForceEnable=1\n[Unrelated]\nUserValue=34\n");
        return root;
    }
    /// <summary>
    /// Flattens INI text into "section/key" to value, ignoring case. Blank lines and ';' or '#'
    /// lines are skipped, and Trim drops the '\r' from CRLF lines. Values are cut at the first ';'
    /// or '#', so "iMinGrassSize=43 ; custom density" under [Grass] gives "Grass/iMinGrassSize" =
    /// "43". A repeated key keeps its last value, and keys before any header get an empty section,
    /// as "/key".
    /// </summary>
    private static Dictionary<string, string> Ini(string text) {
        Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); string section = "";
        foreach (string raw in text.Split('\n')) {
            string line = raw.Trim(); if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#")) { continue; }
            // "[FRAME GENERATION]" becomes "FRAME GENERATION"; spaces inside the name are kept.
            if (line.StartsWith("[")) { section = line.Trim('[', ']'); continue; }
            int separator = line.IndexOf('=');
            if (separator >= 0) { map[section + "/" + line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Split(';', '#')[0].Trim(); }
        }
        return map;
    }
    /// <summary>
    /// Walks the union of keys from both texts, so an added or removed key shows as null against a
    /// value. Any difference outside the allowed list fails. For example, adding
    /// Render/FramerateLimit passes for fps, but changing Unrelated/UserValue fails. Only parsed
    /// values are compared, so changes to comments, ordering or line endings pass.
    /// </summary>
    private static void OnlyKeys(string before, string after, string[] allowed, string label) {
        Dictionary<string, string> a = Ini(before), z = Ini(after);
        foreach (string key in a.Keys.Concat(z.Keys).Distinct(StringComparer.OrdinalIgnoreCase)) {
            string left, right; a.TryGetValue(key, out left); z.TryGetValue(key, out right);
            Check(left == right || allowed.Contains(key, StringComparer.OrdinalIgnoreCase), label + " changed " + key);
        }
    }
    /// <summary>
    /// Builds a whitelist of files and "section/key" pairs for the quick key, then checks every
    /// file the plan changes against it. Unchanged files and the owner JSON are skipped.
    /// </summary>
    private static void CheckScope(string root, RfadGraphicsPlan plan, string key) {
        Dictionary<string, string[]> allowed;
        // fps may touch the limiters in the owned custom INI, both Skyrim INIs, the ENB limiter
        // and the frame generation limit mode.
        if (key == "fps") {
            allowed = new Dictionary<string, string[]>() {
                { Owned + Custom, new string[] { "Render/FramerateLimit", "Render/FramerateLimitMode", "HAVOK/Enabled", "HAVOK/DynamicMaxTimeScaling" } },
                { Profile + "Skyrim.ini", new string[] { "Display/bLockFrameRate" } },
                { Profile + "SkyrimCustom.ini", new string[] { "Display/bLockFrameRate" } },
                { "enblocal.ini", new string[] { "LIMITER/EnableFPSLimit" } },
                { "enbseries/enbframegeneration.ini", new string[] { "FRAME GENERATION/FrameLimitMode" } }
            };
        } else if (key == "resolution") { allowed = new Dictionary<string, string[]>() { { Owned + Custom, new string[] { "Render/Resolution", "Render/ResolutionScale" } }, { Profile + "SkyrimPrefs.ini", new string[] { "Display/iSize W", "Display/iSize H" } } }; }
        else if (key == "fg") { allowed = new Dictionary<string, string[]>() { { "enbseries/enbframegeneration.ini", new string[] { "FRAME GENERATION/FrameGenerationMode", "FRAME GENERATION/ForceEnable" } } }; }
        else {
            // Every key other than fps, resolution and fg, including "preset", lands here: quality
            // values in SkyrimPrefs, grass values in both Skyrim INIs, and iMinGrassSize in the
            // owned copies of the grass INIs.
            allowed = new Dictionary<string, string[]> { { Profile + "SkyrimPrefs.ini", new string[] { "Display/iShadowMapResolution", "Display/fShadowDistance", "Display/bVolumetricLightingEnable", "Display/iVolumetricLightingQuality", "Display/bScreenSpaceReflectionEnabled", "Grass/fGrassStartFadeDistance", "Grass/fGrassMaxStartFadeDistance", "LOD/fLODFadeOutMultObjects", "LOD/fLODFadeOutMultActors", "LOD/fLODFadeOutMultItems", "TerrainManager/fBlockLevel0Distance", "TerrainManager/fBlockLevel1Distance", "TerrainManager/fTreeLoadDistance" } },
                { Profile + "Skyrim.ini", new string[] { "Grass/iMinGrassSize", "Grass/fGrassMaxStartFadeDistance", "Grass/fGrassFadeRange" } }, { Profile + "SkyrimCustom.ini", new string[] { "Grass/iMinGrassSize", "Grass/fGrassMaxStartFadeDistance", "Grass/fGrassFadeRange" } },
                { Owned + "Freak's Floral Fields.ini", new string[] { "Grass/iMinGrassSize" } }, { Owned + "Veydosebrom Regions.ini", new string[] { "Grass/iMinGrassSize" } } };
        }
        foreach (RfadGraphicsFile file in plan.Files) {
            if (RfadGraphics.Hash(file.Before) == RfadGraphics.Hash(file.After) || file.Path == Owned + "rfad-graphics-owner.json") { continue; }
            // The modlist is compared after removing the +/- entries this key may toggle. The
            // graphics override is ignored for every key but fg, Auto Resolution only for
            // resolution, and ENB Frame Generation only for fg.
            if (file.Path == "MO2/profiles/RFAD - Pelvarix pack/modlist.txt") {
                string beforeText = RfadGraphics.Text(file.Before), afterText = RfadGraphics.Text(file.After);
                List<string> ignored = new List<string>(); if (key != "fg") { ignored.Add("RFAD - Pelvarix Graphics"); }
                if (key == "resolution") { ignored.Add("SSE Display Tweaks - Auto Resolution"); }
                if (key == "fg") { ignored.Add("ENB Frame Generation"); }
                // A line is kept unless it starts with '+' or '-', is longer than one character
                // and its name, with '\r' trimmed, is ignored. So for resolution, "+SSE Display
                // Tweaks - Auto Resolution" turning into "-..." passes, but dropping "# preserved"
                // fails.
                Func<string, string> keep = t => string.Join("\n", t.Split('\n').Where(line => line.Length <= 1 || !(line[0] == '+' || line[0] == '-') || !ignored.Contains(line.Substring(1).TrimEnd('\r'))));
                Check(keep(beforeText) == keep(afterText), key + " changed unrelated mod list entries");
            } else {
                // Any changed file outside the whitelist fails, such as an ENB file that fg does
                // not own.
                Check(allowed.ContainsKey(file.Path), key + " wrote unexpected file " + file.Path);
                string stock = RfadGraphics.Text(file.Before);
                // A newly created owned custom INI is measured against the winning custom, so
                // copied lines must match it except for the allowed keys.
                if (file.Before == null && file.Path == Owned + Custom) { stock = Read(root, Winner); }
                // A newly created owned grass INI is measured against the same-named Grass mod
                // file. For example, the owned "Freak's Floral Fields.ini" must keep Keep=flowers
                // and may change only Grass/iMinGrassSize.
                if (file.Before == null && file.Path.StartsWith(Owned) && file.Path.EndsWith(".ini") && file.Path != Owned + Custom) {
                    stock = Read(root, "MO2/mods/Grass/" + file.Path.Substring(Owned.Length));
                }
                OnlyKeys(stock, RfadGraphics.Text(file.After), allowed[file.Path], key + " " + file.Path);
            }
        }
    }

    public static void Run(string area) {
        // On .NET Framework these two switches turn on long-path support; they are set before any
        // path handling in the run.
        AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
        AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
        area = CollectionLocations.ValidateRoot(area);
        // Refuses an area that holds the game executable, an MO2 executable or an installer
        // folder, before anything is created.
        if (File.Exists(Full(area, "SkyrimSE.exe")) || File.Exists(Full(area, "MO2/ModOrganizer.exe")) || Directory.Exists(Full(area, ".rfad-update"))) { throw new IOException("Use a fresh QA area, never an installed game."); }
        // A UTC timestamp plus eight hex digits of a GUID keeps reruns from colliding, which
        // Fixture's fresh-folder check depends on.
        Suite = Full(area, "rfad-quick-graphics-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(Suite); Passed.Clear(); string failure = null;
        // The failure is captured and the exit code set, so the report below is still written.
        try { Execute(); } catch (Exception ex) { failure = ex.ToString(); Environment.ExitCode = 1; }
        string json = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new { status = failure == null ? "PASS" : "FAIL", passed = Passed.ToArray(), passedCount = Passed.Count, failure = failure, fixtureRoot = Suite, realGameTouched = false });
        File.WriteAllText(Full(Suite, "report.json"), json, Utf8); Console.WriteLine(json);
        // Rethrows after the report, with the full exception text, so the caller also sees the
        // failure.
        if (failure != null) { throw new Exception(failure); }
    }
    private static void Execute() {
        // Parallel arrays: index i pairs keys[i] with values[i], so fps gets 120, resolution
        // 1920x1080, fg off and preset 1.
        string[] keys = { "fps", "resolution", "fg", "preset" }; string[] values = { "120", "1920x1080", "off", "1" };
        for (int x = 0; x < keys.Length; x++) {
            string key = keys[x], value = values[x];
            Test(key + ": only selected keys; source files preserved; repeat and restore", () => {
                string root = Fixture("scope-" + key); Dictionary<string, string> before = Snapshot(root);
                RfadGraphics service = new RfadGraphics(root, "RFAD - Pelvarix pack");
                // The snapshot taken before planning must still match afterwards, showing that
                // PlanQuick writes nothing.
                RfadGraphicsPlan plan = service.PlanQuick(key, value); Same(before, root, "planning wrote files"); CheckScope(root, plan, key);
                // The second argument is a busy check the service calls during the commit; a null
                // third argument means no fault is injected.
                service.CommitAt(plan, () => { }, null);
                // These three checks hold for every key: ENB VSync, the ENB effect toggle and the
                // winning custom's scale stay as seeded.
                Check(Get(root, "enblocal.ini", "ENGINE", "ForceVSync") == "true", "VSync altered");
                Check(Get(root, "enbseries.ini", "GLOBAL", "UseEffect") == "true", "ENB altered");
                Check(Read(root, Winner).Contains("ResolutionScale=0.65"), "source provider overwritten");
                if (key == "fps") {
                    Check(service.Inspect().Options.FpsLimit == 120, "selected FPS not effective");
                    Check(Get(root, Owned + Custom, "Render", "ResolutionScale") == "0.65", "FPS changed scale");
                    Check(Get(root, "enbseries/enbframegeneration.ini", "FRAME GENERATION", "ForceEnable") == "1", "FPS changed force toggle");
                    Check(Read(root, Profile + "modlist.txt").Contains("+SSE Display Tweaks - Auto Resolution"), "FPS disabled auto resolution");
                } else if (key == "resolution") {
                    // A chosen resolution must reset the owned scale to 1 while leaving both FPS
                    // limiters at their seeded values.
                    Check(service.Inspect().Options.Resolution == "1920x1080", "resolution not effective"); Check(Get(root, Owned + Custom, "Render", "ResolutionScale") == "1", "manual resolution retains scaling");
                    Check(Get(root, "enblocal.ini", "LIMITER", "EnableFPSLimit") == "true" && Get(root, "enbseries/enbframegeneration.ini", "FRAME GENERATION", "FrameLimitMode") == "1", "resolution changed FPS limiters");
                } else if (key == "fg") {
                    Check(!service.Inspect().Options.FrameGeneration, "FG not off"); Check(Get(root, "enbseries/enbframegeneration.ini", "FRAME GENERATION", "ForceEnable") == "0", "force-on survived off");
                    // FG off must not create the owned folder at all.
                    Check(Get(root, "enbseries/enbframegeneration.ini", "FRAME GENERATION", "FrameLimitMode") == "1", "FG changed limiter"); Check(!Directory.Exists(Full(root, Owned)), "FG unnecessarily created graphics override");
                } else {
                    Check(service.Inspect().Options.Preset == 1, "quality preset incomplete"); Check(Get(root, Profile + "Skyrim.ini", "Display", "bLockFrameRate") == "1", "preset changed limiter");
                    // The preset must not create the owned custom INI, which would pin display
                    // values it does not control.
                    Check(!File.Exists(Full(root, Owned + Custom)), "preset froze unrelated display settings");
                }
                // A repeat commit of the same choice must return an empty string. Restore must
                // then return the tree to the first snapshot even though two commits ran.
                Check(service.CommitAt(service.PlanQuick(key, value), () => { }, null) == "", "repeat not idempotent"); service.RestoreAt(() => { }); Same(before, root, "restore not exact");
            });
            Test(key + ": failure after each changed file restores exact input", () => {
                // Counts the files the plan changes on a throwaway fixture, then injects a fault
                // at each index from 1 up to that count, each on a fresh fixture. If three files
                // change, failure-fps-1 to failure-fps-3 must each refuse and restore exactly.
                string probeRoot = Fixture("count-" + key); int changed = new RfadGraphics(probeRoot, "RFAD - Pelvarix pack").PlanQuick(key, value).Files.Count(f => RfadGraphics.Hash(f.Before) != RfadGraphics.Hash(f.After));
                for (int fail = 1; fail <= changed; fail++) { string root = Fixture("failure-" + key + "-" + fail); Dictionary<string, string> before = Snapshot(root); RfadGraphics service = new RfadGraphics(root, "RFAD - Pelvarix pack"); int stop = fail; Refused(delegate { service.CommitAt(service.PlanQuick(key, value), () => { }, delegate(int n) { if (n == stop) { throw new IOException("injected"); } }); }, "fault"); Same(before, root, "fault rollback " + key + " " + fail); }
            });
        }
        Test("all four presets retain display and limiter values", () => {
            // Shadow map resolution expected for presets 0 to 3; presets 2 and 3 share 4096.
            string[] expected = { "1024", "2048", "4096", "4096" };
            // Besides scope, each preset must leave the winning custom and all three ENB files
            // hash-identical to the snapshot.
            for (int i = 0; i < 4; i++) { string root = Fixture("preset-" + i); RfadGraphics service = new RfadGraphics(root, "RFAD - Pelvarix pack"); Dictionary<string, string> before = Snapshot(root); RfadGraphicsPlan plan = service.PlanQuick("preset", i.ToString()); CheckScope(root, plan, "preset"); service.CommitAt(plan, () => { }, null); Check(Get(root, Profile + "SkyrimPrefs.ini", "Display", "iShadowMapResolution") == expected[i] && service.Inspect().Options.Preset == i, "preset values " + i); foreach (string key in new[] { Winner, "enblocal.ini", "enbseries.ini", "enbseries/enbframegeneration.ini" }) { Check(Snapshot(root)[key] == before[key], "preset modified " + key); } }
        });
        Test("FG on preserves forced toggle and every limiter", () => {
            // Disables the frame generation mod and sets its mode to 0 so that "on" has work to
            // do.
            string root = Fixture("fg-on"); Write(root, Profile + "modlist.txt", Read(root, Profile + "modlist.txt").Replace("+ENB Frame Generation", "-ENB Frame Generation")); Write(root, "enbseries/enbframegeneration.ini", Read(root, "enbseries/enbframegeneration.ini").Replace("FrameGenerationMode=1", "FrameGenerationMode=0"));
            RfadGraphics service = new RfadGraphics(root, "RFAD - Pelvarix pack"); RfadGraphicsPlan plan = service.PlanQuick("fg", "on"); CheckScope(root, plan, "fg"); service.CommitAt(plan, () => { }, null);
            Check(service.Inspect().Options.FrameGeneration && Get(root, "enbseries/enbframegeneration.ini", "FRAME GENERATION", "ForceEnable") == "1", "FG on state");
            Check(Get(root, "enbseries/enbframegeneration.ini", "FRAME GENERATION", "FrameLimitMode") == "1", "FG on limiter");
        });
        Test("raising a disabled owned override preserves winning custom and grass", () => {
            string root = Fixture("disabled-owned");
            // Simulates an earlier disabled owned override with an owner marker and stale values
            // (scale 0.2, grass 150) that must not come back.
            Write(root, Profile + "modlist.txt", Read(root, Profile + "modlist.txt") + "-RFAD - Pelvarix Graphics\n");
            Write(root, Owned + "rfad-graphics-owner.json", "{\"Format\":\"1\",\"Profile\":\"RFAD - Pelvarix pack\"}");
            Write(root, Owned + Custom, "[Render]\nResolutionScale=0.2\nEnableVSync=false\n");
            Write(root, Owned + "Freak's Floral Fields.ini", "[Grass]\niMinGrassSize=150\nKeep=stale\n");
            RfadGraphics service = new RfadGraphics(root, "RFAD - Pelvarix pack");
            service.CommitAt(service.PlanQuick("fps", "90"), () => { }, null);
            // After the fps commit, the owned custom must reflect the winning custom's 0.65 and
            // OSD values, not the stale 0.2.
            Check(Get(root, Owned + Custom, "Render", "ResolutionScale") == "0.65" && Get(root, Owned + Custom, "OSD", "Enable") == "true", "stale owned display revived");
            // The owned grass copy must equal its Grass mod source as a whole, so the stale 150
            // and "Keep=stale" are gone.
            Check(Read(root, Owned + "Freak's Floral Fields.ini") == Read(root, "MO2/mods/Grass/Freak's Floral Fields.ini"), "stale owned grass revived");
        });
        Test("stale winning provider and active installer refuse before writes", () => {
            // The plan is made first and the winning custom changed afterwards, so the commit sees
            // a source that no longer matches the plan and must refuse without writing.
            string root = Fixture("stale"); RfadGraphics service = new RfadGraphics(root, "RFAD - Pelvarix pack"); RfadGraphicsPlan plan = service.PlanQuick("fps", "90"); Write(root, Winner, Read(root, Winner) + "\n; changed\n");
            Dictionary<string, string> stale = Snapshot(root); Refused(delegate { service.CommitAt(plan, () => { }, null); }, "stale provider"); Same(stale, root, "stale writes");
            Directory.CreateDirectory(Full(root, ".rfad-update"));
            // An exclusive handle on install.lock makes the installer look active, so even a
            // freshly made plan must refuse. Snapshot leaves out .rfad-update, so creating this
            // folder does not break the comparison below.
            using (FileStream heldLock = new FileStream(Full(root, ".rfad-update/install.lock"), FileMode.Create, FileAccess.ReadWrite, FileShare.None)) { Refused(delegate { service.CommitAt(service.PlanQuick("fps", "90"), () => { }, null); }, "installer lock"); }
            Same(stale, root, "installer writes");
        });
        Test("busy start and busy during commit are reversible", () => {
            string root = Fixture("busy"); RfadGraphics service = new RfadGraphics(root, "RFAD - Pelvarix pack"); Dictionary<string, string> before = Snapshot(root);
            Refused(delegate {
                // A busy check that throws on its first call must stop the commit before any
                // change.
                service.CommitAt(service.PlanQuick("resolution", "1920x1080"), () => { throw new IOException("busy"); }, null);
            }, "initial busy");
            // The busy check throws only on its seventh call, so the service must call it at least
            // seven times for the refusal to happen. The files must still match the snapshot taken
            // before both attempts.
            int calls = 0; Refused(delegate { service.CommitAt(service.PlanQuick("resolution", "1920x1080"), () => { if (++calls == 7) { throw new IOException("became busy"); } }, null); }, "busy during commit"); Same(before, root, "busy modified files");
        });
    }
}
