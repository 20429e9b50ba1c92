/*
 * Runs a deterministic self-check suite for the RfadGraphics service inside a new folder under a
 * QA root, building every case from a synthetic fixture tree so no real game install is touched.
 * Each Test runs one delegate. Assertions go through Check, expected refusals go through Refused,
 * and "nothing changed" is proven by comparing Snapshot hash maps with SameFiles. Execute runs the
 * cases in order and stops at the first exception, so Passed holds only the labels that finished.
 * Run then writes a JSON report to the suite folder and the console, sets exit code 1 on failure
 * and rethrows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// Isolated deterministic tests for the RFAD graphics case.
/// </summary>
static class RfadGraphicsTests
{
    /// <summary>
    /// Relative path of the profile folder every service instance is built for; joined with file
    /// names to find profile INIs in plans and reads.
    /// </summary>
    const string Profile = "MO2/profiles/RFAD - Pelvarix pack/";
    /// <summary>
    /// Relative path of the mod folder the service writes its own files into; a read-only plan must
    /// not create it, and unknown files or a marker naming another profile there must be refused.
    /// </summary>
    const string Owned = "MO2/mods/RFAD - Pelvarix Graphics/";
    const string Custom = "SKSE/Plugins/SSEDisplayTweaks_Custom.ini";
    /// <summary>
    /// Root of the current run, set in Run before Execute; Fixture builds every case folder under
    /// it, so Run must come first.
    /// </summary>
    static string Suite;
    /// <summary>
    /// UTF-8 without a byte-order mark, so fixture text and the report start with content bytes
    /// rather than a preamble.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
    /// <summary>
    /// Labels of finished tests in run order; cleared at the start of Run so a second run in the
    /// same process starts empty.
    /// </summary>
    static readonly List<string> Passed = new List<string>();

    static void Check(bool condition, string message)
    {
        // A failed assertion is a plain exception, so it aborts Execute and fails the whole run
        // rather than only the current test.
        if (!condition) throw new Exception(message);
    }

    static void Refused(Action action, string message)
    {
        // Only IOException and AggregateException count as a refusal; any other exception escapes
        // and fails the test, and a normal return falls through to the throw below.
        try { action(); } catch (IOException) { return; } catch (AggregateException) { return; }
        throw new Exception("Expected refusal: " + message);
    }

    static string Full(string root, string relative)
    {
        // Fixture paths are written with forward slashes and converted here to the platform
        // separator before combining.
        return Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
    }

    static void Write(string root, string relative, string text)
    {
        Write(root, relative, Utf8.GetBytes(text));
    }

    static void Write(string root, string relative, byte[] bytes)
    {
        string path = Full(root, relative);
        // Creates missing parent folders so a nested fixture path can be written in one call.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, bytes);
    }

    static string Read(string root, string relative)
    {
        // Decodes through RfadGraphics.Text, so assertions see text the same way the service
        // decodes it, whatever the file's encoding or preamble.
        return RfadGraphics.Text(File.ReadAllBytes(Full(root, relative)));
    }

    static Dictionary<string, string> Snapshot(string root)
    {
        // Maps each root-relative path to a content hash, case-insensitively. Files under the
        // service state folder and the installer folder are dropped, so bookkeeping written by a
        // commit does not count as a change. The filters match backslash-separated paths only.
        return Directory.GetFiles(root, "*", SearchOption.AllDirectories)
            .Where(p => !p.Contains("\\.rfad-graphics\\") && !p.Contains("\\.rfad-update\\"))
            .ToDictionary(p => p.Substring(root.Length + 1), p => RfadGraphics.Hash(File.ReadAllBytes(p)), StringComparer.OrdinalIgnoreCase);
    }

    static void SameFiles(Dictionary<string, string> before, string root, string reason)
    {
        var after = Snapshot(root);
        // Equal counts, with every earlier key present and carrying the same hash, mean no file
        // was added, removed or altered; appending one line to any file changes its hash and fails
        // the check.
        Check(before.Count == after.Count && before.All(p => after.ContainsKey(p.Key) && after[p.Key] == p.Value), reason);
    }

    static string Fixture(string label)
    {
        string root = Full(Suite, label);
        // Labels must be unique within a run, otherwise two cases would share one tree.
        Check(!Directory.Exists(root), "Fixture already exists");
        Directory.CreateDirectory(root);
        // Local settings are enabled here; the validation test later sets LocalSettings=false to
        // prove that Inspect refuses.
        Write(root, "MO2/profiles/RFAD - Pelvarix pack/settings.ini", "[General]\r\nLocalSettings=true\r\nLocalSaves=true\r\n");
        // Mod order matters: '+' marks enabled and '-' disabled entries, and the first listed
        // Display Tweaks variant is expected to win over the later one when both supply the same
        // INI.
        Write(root, "MO2/profiles/RFAD - Pelvarix pack/modlist.txt",
            "# MO2 fixture\r\n+Body\r\n+SSE Display Tweaks RUS\r\n+ENB Frame Generation\r\n+Grass\r\n+Address Library\r\n+SSE Display Tweaks - Auto Resolution\r\n+SSE Display Tweaks\r\n-Disabled game mod\r\n");
        // Cyrillic comments and an [Unrelated] section give the preservation checks content that
        // must come through an edit byte-for-byte.
        Write(root, "MO2/profiles/RFAD - Pelvarix pack/Skyrim.ini", "; сохранено\r\n[Display]\r\nbLockFrameRate=1\r\n[Grass]\r\niMinGrassSize=40\r\nfGrassMaxStartFadeDistance=7000\r\n[Unrelated]\r\nKeep=abc\r\n");
        Write(root, "MO2/profiles/RFAD - Pelvarix pack/SkyrimCustom.ini", "[Display]\r\nbLockFrameRate=1\r\n[Grass]\r\niMinGrassSize=40 ; плотность\r\n[Unrelated]\r\nKeep=custom\r\n");
        Write(root, "MO2/profiles/RFAD - Pelvarix pack/SkyrimPrefs.ini",
            "; личные настройки\r\n[Display]\r\niSize W=2560\r\niSize H=1440\r\nbFull Screen=1\r\nbBorderless=1\r\niShadowMapResolution=4096\r\nfShadowDistance=10860\r\niVSyncPresentInterval=0\r\n[Grass]\r\nfGrassStartFadeDistance=6144\r\n[LOD]\r\nfLODFadeOutMultActors=15\r\nfLODFadeOutMultItems=10\r\nfLODFadeOutMultObjects=30\r\n[Unrelated]\r\nKeep=preferences\r\n");
        Write(root, "MO2/profiles/RFAD - Pelvarix pack/plugins.txt", "*Other.esp\r\n");
        Write(root, "MO2/profiles/RFAD - Pelvarix pack/saves/Hero.ess", "not a real save");
        // A second profile that the manager INI marks as selected; the service is still pointed at
        // the first profile, and a plan entry targeting this one must be refused.
        Write(root, "MO2/profiles/Old profile/Skyrim.ini", "untouched old profile");
        Write(root, "MO2/ModOrganizer.ini", "[General]\nselected_profile=@ByteArray(Old profile)\n");
        Write(root, "MO2/mods/SSE Display Tweaks RUS/SKSE/Plugins/SSEDisplayTweaks.dll", "synthetic binary");
        Write(root, "MO2/mods/SSE Display Tweaks RUS/SKSE/Plugins/SSEDisplayTweaks.ini", "[Render]\r\nResolution=2560x1440\r\nFullscreen=false\r\nBorderless=true\r\nFramerateLimit=140\r\nEnableVSync=true\r\n[HAVOK]\r\nEnabled=true\r\n");
        Write(root, "MO2/mods/SSE Display Tweaks/SKSE/Plugins/SSEDisplayTweaks.dll", "lower priority binary");
        Write(root, "MO2/mods/SSE Display Tweaks/SKSE/Plugins/SSEDisplayTweaks.ini", "[Render]\nResolution=1920x1080\nFramerateLimit=80\n");
        // Only the lower-priority mod supplies a custom INI; its personal keys must be carried
        // into the owned custom file.
        Write(root, "MO2/mods/SSE Display Tweaks/SKSE/Plugins/SSEDisplayTweaks_Custom.ini", "[Render]\nMaximumRefreshRate=240 ; personal\n[OSD]\nEnable=false\n");
        Write(root, "MO2/mods/ENB Frame Generation/SKSE/Plugins/ENBFrameGeneration.dll", "synthetic binary");
        Write(root, "MO2/mods/ENB Frame Generation/SKSE/Plugins/ENBFrameGeneration/FidelityFX/amd_fidelityfx_dx12.dll", "synthetic binary");
        Write(root, "MO2/mods/Address Library/SKSE/Plugins/version-1-5-97-0.bin", "synthetic address library");
        Write(root, "MO2/mods/Grass/Freak's Floral Fields.ini", "[Grass]\niMinGrassSize=60\nKeep=flower\n");
        Write(root, "MO2/mods/Grass/Veydosebrom Regions.ini", "[Grass]\niMinGrassSize=20\nKeep=region\n");
        Write(root, "d3d11.dll", "synthetic enb");
        Write(root, "skse64_1_5_97.dll", "synthetic skse");
        // The root limiter is enabled at 80, below the provider's 140, so Inspect is expected to
        // report the tighter value, 80.
        Write(root, "enblocal.ini", "[LIMITER]\nEnableFPSLimit=true\nFPSLimit=80.0\n[ENGINE]\nForceVSync=false\n[OTHER]\nPersonal=untouched\n");
        Write(root, "enbseries.ini", "[GLOBAL]\nUseEffect=true\n[COLOR]\nPersonal=1.25\n");
        Write(root, "enbseries/enbframegeneration.ini", "[FRAME GENERATION]\nFrameGenerationMode = 1\nFrameLimitMode = 1\nForceEnable = 0\n[OTHER]\nPersonal=untouched\n");
        return root;
    }

    /// <summary>
    /// Baseline request: 1920x1080 borderless, 60 FPS, with the injector and frame generation on;
    /// each call returns a new object that tests may mutate freely.
    /// </summary>
    static RfadGraphicsOptions Options(int preset = 1)
    {
        return new RfadGraphicsOptions { Preset = preset, Resolution = "1920x1080", DisplayMode = "borderless", FpsLimit = 60, EnbEnabled = true, FrameGeneration = true };
    }

    static void Test(string label, Action test)
    {
        // Nothing is caught here: a failure leaves this label out of Passed and stops the
        // remaining tests.
        test();
        Passed.Add(label);
    }

    static string State(string root, string name)
    {
        // Single() throws unless exactly one matching file exists anywhere under the state folder.
        return Directory.GetFiles(Full(root, ".rfad-graphics"), name, SearchOption.AllDirectories).Single();
    }

    static void Clone(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string path in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            // Every file is copied except any install.lock, so the copy matches the tree as it
            // stood at that moment without a held lock file.
            if (!path.EndsWith("\\install.lock", StringComparison.OrdinalIgnoreCase))
                Write(to, path.Substring(from.Length + 1), File.ReadAllBytes(path));
        }
    }

    public static void Run(string root)
    {
        // Switches are set before any file access so long, deeply nested fixture paths can be
        // used.
        AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
        AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
        // The validated value replaces root for every later path.
        root = CollectionLocations.ValidateRoot(root);
        // Refuses to run where a game executable, a manager executable or an installer state
        // folder is present, so fixtures never land inside a live installation.
        if (File.Exists(Full(root, "SkyrimSE.exe")) || File.Exists(Full(root, "MO2/ModOrganizer.exe")) || Directory.Exists(Full(root, ".rfad-update")))
            throw new IOException("Graphics tests require an isolated QA folder, not a game installation.");
        // A UTC timestamp plus the first eight hex digits of a new GUID gives each run its own
        // folder, so Fixture's "already exists" check holds.
        Suite = Full(root, "rfad-graphics-tests-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(Suite);
        Passed.Clear();
        string fatal = null;
        // The full exception text is kept and the exit code set, so the report is still written on
        // failure.
        try { Execute(); }
        catch (Exception exception) { fatal = exception.ToString(); Environment.ExitCode = 1; }
        // Status is PASS only when no exception occurred; Count equals the number of finished
        // labels.
        string json = new JavaScriptSerializer().Serialize(new { Status = fatal == null ? "PASS" : "FAIL", Passed = Passed.ToArray(), Count = Passed.Count, Error = fatal, Suite = Suite, NoRealGrass = false });
        File.WriteAllText(Full(Suite, "report.json"), json, Utf8);
        Console.WriteLine(json);
        // Rethrows after the report so callers also see the failure; the original stack survives
        // only as text.
        if (fatal != null) throw new Exception(fatal);
    }

    static void Execute()
    {
        // Changing 4 to 5 must leave every other byte alone, including the "\r\r\n" endings, the
        // leading space and the inline comment, so the expected text is the original with "= 4 ;"
        // swapped. Duplicate keys or duplicate sections must be refused rather than resolved.
        Test("INI key/comment/newline preservation and duplicate refusal", delegate
        {
            string original = "; русский\r\r\n[Display]\r\r\n Value = 4 ; keep\r\r\nOther=yes\r\r\n";
            string changed = RfadGraphics.Set(original, "Display", "Value", "5");
            Check(changed == original.Replace("= 4 ;", "= 5 ;"), "INI preservation");
            Refused(delegate { RfadGraphics.Set("[S]\nx=1\nx=2\n", "S", "x", "3"); }, "duplicate key");
            Refused(delegate { RfadGraphics.Get("[S]\nx=1\n[S]\nx=2\n", "S", "x"); }, "duplicate section");
        });

        // The hash snapshot and the two folder checks together prove that Inspect and Plan write
        // nothing.
        Test("Inspect and Plan are read-only; actual priority and custom provider", delegate
        {
            string root = Fixture("inspect");
            var beforeFiles = Snapshot(root);
            var service = new RfadGraphics(root, "RFAD - Pelvarix pack");
            var snapshot = service.Inspect();
            // 80 comes from the enabled root limiter beating the provider's 140; 2560x1440 comes
            // from the first-listed provider rather than the 1920x1080 of the later one.
            Check(snapshot.Options.FpsLimit == 80 && snapshot.Options.Resolution == "2560x1440", "RUS priority and tighter ENB limit");
            Check(snapshot.Capabilities.DisplayTweaks && snapshot.Capabilities.Enb && snapshot.Capabilities.FrameGeneration, "installed features");
            var plan = service.Plan(Options());
            // Plan carries Before and After bytes per path; the After of the owned custom INI must
            // include the keys from the provider's custom file.
            string custom = RfadGraphics.Text(plan.Files.Single(f => f.Path == "MO2/mods/RFAD - Pelvarix Graphics/SKSE/Plugins/SSEDisplayTweaks_Custom.ini").After);
            Check(custom.Contains("MaximumRefreshRate=240 ; personal") && custom.Contains("[OSD]"), "provider custom preserved");
            Check(!Directory.Exists(Full(root, ".rfad-graphics")) && !Directory.Exists(Full(root, Owned)), "read-only plan");
            SameFiles(beforeFiles, root, "planning changed files");
        });

        Test("Effective FPS preserves the tighter limiter on unrelated apply", delegate
        {
            // Each row holds the provider FramerateLimit, the limiter FPSLimit, whether the
            // limiter is enabled, and the expected effective cap. For example 140,80,on gives 80
            // because the limiter is tighter; 140,80,off gives 140; 0,80,off gives 0; and
            // 140,200,on gives 140 because the provider is tighter.
            int[][] cases = {
                new[] { 140, 80, 1, 80 }, new[] { 60, 80, 1, 60 }, new[] { 0, 80, 1, 80 },
                new[] { 140, 80, 0, 140 }, new[] { 0, 80, 0, 0 }, new[] { 140, 200, 1, 140 } };
            for (int index = 0; index < cases.Length; index++)
            {
                var row = cases[index];
                string root = Fixture("fps-" + index);
                Write(root, "MO2/mods/SSE Display Tweaks RUS/SKSE/Plugins/SSEDisplayTweaks.ini", "[Render]\nResolution=2560x1440\nFullscreen=false\nBorderless=true\nFramerateLimit=" + row[0] + "\nEnableVSync=true\n");
                Write(root, "enblocal.ini", "[LIMITER]\nEnableFPSLimit=" + (row[2] == 1 ? "true" : "false") + "\nFPSLimit=" + row[1] + ".0\n");
                var service = new RfadGraphics(root, "RFAD - Pelvarix pack");
                // Cloned so that changing the resolution cannot alter the inspected snapshot.
                var options = service.Inspect().Options.Clone();
                Check(options.FpsLimit == row[3], "effective cap " + index);
                // Only the resolution changes, so the cap read back afterwards must equal the one
                // before the commit.
                options.Resolution = "1600x900";
                service.CommitAt(service.Plan(options), delegate { });
                Check(service.Inspect().Options.FpsLimit == row[3], "unrelated apply raised cap " + index);
                // After any apply the cap lives in the owned custom INI under FramerateLimit, and
                // the root limiter is turned off, so only one limiter remains active.
                Check(RfadGraphics.Get(Read(root, Owned + "SKSE/Plugins/SSEDisplayTweaks_Custom.ini"), "Render", "FramerateLimit") == row[3].ToString(), "consolidated cap " + index);
                Check(RfadGraphics.Get(Read(root, "enblocal.ini"), "LIMITER", "EnableFPSLimit") == "false", "duplicate limiter still active " + index);
            }
        });

        Test("Four distinct presets and explicit independent overrides", delegate
        {
            string root = Fixture("presets");
            var service = new RfadGraphics(root, "RFAD - Pelvarix pack");
            // Shadow map size for presets 0 to 3; presets 2 and 3 share 4096, and reflections
            // switch on from preset 2.
            string[] expectedShadows = { "1024", "2048", "4096", "4096" };
            for (int preset = 0; preset < 4; preset++)
            {
                var plan = service.Plan(Options(preset));
                string prefs = RfadGraphics.Text(plan.Files.Single(f => f.Path == Profile + "SkyrimPrefs.ini").After);
                Check(RfadGraphics.Get(prefs, "Display", "iShadowMapResolution") == expectedShadows[preset], "shadow tier");
                Check(RfadGraphics.Get(prefs, "Display", "bScreenSpaceReflectionEnabled") == (preset < 2 ? "0" : "1"), "reflection tier");
                service.CommitAt(plan, delegate { });
                var after = service.Inspect();
                // Inspect must read the committed preset back, together with the grass and
                // view-distance levels it implies.
                Check(after.Options.Preset == preset && after.Options.Grass == preset && after.Options.ViewDistance == preset, "preset roundtrip");
            }
            var custom = Options(0);
            // Levels taken from different presets are kept as given, and Inspect then reports
            // Preset as -1.
            custom.Shadows = 3; custom.Grass = 2; custom.ViewDistance = 1;
            service.CommitAt(service.Plan(custom), delegate { });
            var combined = service.Inspect().Options;
            Check(combined.Shadows == 3 && combined.Grass == 2 && combined.ViewDistance == 1 && combined.Preset == -1, "separate levels");
        });

        Test("Apply preserves unrelated files and keys; repeat is a no-op; exact restore", delegate
        {
            string root = Fixture("roundtrip");
            var original = Snapshot(root);
            var service = new RfadGraphics(root, "RFAD - Pelvarix pack");
            var options = Options();
            service.CommitAt(service.Plan(options), delegate { });
            // The owned mod is inserted directly after the leading comment line, making it the
            // first listed entry.
            Check(Read(root, Profile + "modlist.txt").StartsWith("# MO2 fixture\r\n+RFAD - Pelvarix Graphics\r\n"), "highest priority");
            Check(Read(root, Profile + "modlist.txt").Contains("-SSE Display Tweaks - Auto Resolution"), "auto resolution off");
            // Preset 1 raises grass density from 40 to 80 while keeping the inline comment.
            Check(Read(root, Profile + "SkyrimCustom.ini").Contains("iMinGrassSize=80 ; плотность"), "inline comment");
            // Only the keys the service manages may change; FPSLimit and the personal key in the
            // other INI keep their values.
            Check(Read(root, "enblocal.ini").Contains("FPSLimit=80.0") && Read(root, "enbseries.ini").Contains("Personal=1.25"), "ENB other keys");
            // Grass plugin INIs get owned copies that carry the same density override.
            Check(RfadGraphics.Get(Read(root, Owned + "Veydosebrom Regions.ini"), "Grass", "iMinGrassSize") == "80", "plugin grass overrides");
            // Committing identical options again returns an empty string, which the test takes to
            // mean nothing was written.
            Check(service.CommitAt(service.Plan(options), delegate { }) == "", "repeat writes");
            service.RestoreAt(delegate { });
            // Restore must reproduce the pre-apply hash map exactly, and the restored tree must
            // still inspect and plan without errors.
            SameFiles(original, root, "exact restore");
            service.Inspect();
            service.Plan(options);
        });

        Test("Failure after each changed file rolls back byte-for-byte", delegate
        {
            // Count from one real plan.
            string sample = Fixture("failure-count");
            // Only files whose Before and After hashes differ are written, so this count gives the
            // number of write steps at which a failure can be injected.
            int files = new RfadGraphics(sample, "RFAD - Pelvarix pack").Plan(Options()).Files.Count(
                f => RfadGraphics.Hash(f.Before) != RfadGraphics.Hash(f.After));
            // Each pass uses a fresh fixture and fails at write index 1 through files in turn;
            // every pass must leave the tree byte-identical and leave no pending journal behind.
            for (int number = 1; number <= files; number++)
            {
                string root = Fixture("failure-" + number);
                var before = Snapshot(root);
                var service = new RfadGraphics(root, "RFAD - Pelvarix pack");
                int failAt = number;
                Refused(delegate
                {
                    service.CommitAt(service.Plan(Options()), delegate { }, delegate(int index)
                    { if (index == failAt) throw new IOException("injected failure"); });
                }, "failure injection");
                SameFiles(before, root, "rollback file " + number);
                service.Inspect();
                service.Plan(Options());
                Check(!Directory.GetFiles(Full(root, ".rfad-graphics"), "pending.txt", SearchOption.AllDirectories).Any(), "pending cleared");
            }
        });

        Test("Interrupted first apply is readable and restores exactly", delegate
        {
            string root = Fixture("crash-source"), crashed = Full(Suite, "crash-recovery");
            var original = Snapshot(root);
            var service = new RfadGraphics(root, "RFAD - Pelvarix pack");
            Refused(delegate
            {
                service.CommitAt(service.Plan(Options()), delegate { }, delegate(int index)
                {
                    // At the second write the whole tree is copied to another folder before the
                    // throw, so the copy holds a half-applied state, as after a sudden power loss.
                    if (index == 2) { Clone(root, crashed); throw new IOException("simulated power loss"); }
                });
            }, "crash hook");
            var recovery = new RfadGraphics(crashed, "RFAD - Pelvarix pack");
            // The copy must offer restore, refuse a new commit while the interrupted one is
            // unresolved, and restore to the original hashes.
            Check(recovery.Inspect().CanRestore, "recovery UI access");
            Refused(delegate { recovery.CommitAt(recovery.Plan(Options()), delegate { }); }, "pending blocks apply");
            recovery.RestoreAt(delegate { });
            SameFiles(original, crashed, "interrupted rollback");
            recovery.Inspect();
        });

        Test("Changed input rejects stale plan before a write", delegate
        {
            string root = Fixture("stale");
            var service = new RfadGraphics(root, "RFAD - Pelvarix pack");
            var plan = service.Plan(Options());
            // The provider INI changes after planning, so the plan's recorded inputs no longer
            // match and the commit must refuse before any write.
            Write(root, "MO2/mods/SSE Display Tweaks RUS/SKSE/Plugins/SSEDisplayTweaks.ini", "[Render]\nFramerateLimit=99\n");
            var before = Snapshot(root);
            Refused(delegate { service.CommitAt(plan, delegate { }); }, "stale provider");
            SameFiles(before, root, "stale changed files");
        });

        Test("Installer lock and pending journal interlock", delegate
        {
            string root = Fixture("installer");
            var service = new RfadGraphics(root, "RFAD - Pelvarix pack");
            var plan = service.Plan(Options());
            var before = Snapshot(root);
            Directory.CreateDirectory(Full(root, ".rfad-update"));
            // Holding the lock with FileShare.None stands for a running installer; after it is
            // released, a pending.json file alone must also block the commit.
            using (var lock0 = new FileStream(Full(root, ".rfad-update/install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                Refused(delegate { service.CommitAt(plan, delegate { }); }, "active installer");
            }
            Write(root, ".rfad-update/pending.json", "{}");
            Refused(delegate { service.CommitAt(plan, delegate { }); }, "unfinished installer");
            SameFiles(before, root, "installer interlock writes");
        });

        Test("Busy before or during transaction refuses or rolls back", delegate
        {
            string root = Fixture("busy");
            var service = new RfadGraphics(root, "RFAD - Pelvarix pack");
            var before = Snapshot(root);
            // The second CommitAt argument is a busy check; throwing on its first call must refuse
            // before any write.
            Refused(delegate { service.CommitAt(service.Plan(Options()), delegate { throw new IOException("busy"); }); }, "initial busy");
            int calls = 0;
            // Throwing on the seventh call lands mid-transaction, and the earlier writes must be
            // rolled back.
            Refused(delegate { service.CommitAt(service.Plan(Options()), delegate { if (++calls == 7) throw new IOException("now busy"); }); }, "mid-write busy");
            SameFiles(before, root, "busy rollback");
        });

        Test("Manual change prevents destructive restore", delegate
        {
            string root = Fixture("manual");
            var service = new RfadGraphics(root, "RFAD - Pelvarix pack");
            service.CommitAt(service.Plan(Options()), delegate { });
            // Appending to a file the service wrote changes its hash from the recorded one, so
            // restore must refuse rather than overwrite the edit.
            Write(root, "enblocal.ini", Read(root, "enblocal.ini") + "\n; later user edit\n");
            var before = Snapshot(root);
            Refused(delegate { service.RestoreAt(delegate { }); }, "changed user file");
            SameFiles(before, root, "restore overwrote edit");
        });

        Test("Corrupt backup fails before target writes", delegate
        {
            string root = Fixture("corrupt");
            var service = new RfadGraphics(root, "RFAD - Pelvarix pack");
            service.CommitAt(service.Plan(Options()), delegate { });
            // last.txt holds the backup folder's path relative to the root; tampering with one of
            // its .bin files must make restore fail before any target is touched.
            string id = File.ReadAllText(State(root, "last.txt"));
            string data = Directory.GetFiles(Full(root, id), "*.bin").First();
            File.AppendAllText(data, "tampered");
            var before = Snapshot(root);
            Refused(delegate { service.RestoreAt(delegate { }); }, "corrupt backup");
            SameFiles(before, root, "corrupt restore writes");
        });

        Test("Forged restore path and out-of-scope plan rejected", delegate
        {
            string root = Fixture("forged");
            var service = new RfadGraphics(root, "RFAD - Pelvarix pack");
            service.CommitAt(service.Plan(Options()), delegate { });
            // Pointing last.txt outside the state folder must make restore refuse; afterwards a
            // plan entry for another profile must be refused at commit.
            File.WriteAllText(State(root, "last.txt"), "../../outside/");
            var before = Snapshot(root);
            Refused(delegate { service.RestoreAt(delegate { }); }, "traversal backup");
            SameFiles(before, root, "forged restore writes");
            var plan = service.Plan(Options());
            plan.Files.Add(new RfadGraphicsFile { Path = "MO2/profiles/Old profile/Skyrim.ini", Before = Utf8.GetBytes("untouched old profile"), After = Utf8.GetBytes("changed") });
            Refused(delegate { service.CommitAt(plan, delegate { }); }, "other profile path");
            SameFiles(before, root, "other profile changed");
        });

        Test("Foreign owned folder and marker rejected without changes", delegate
        {
            string root = Fixture("owner");
            Write(root, Owned + "foreign.ini", "user file");
            var before = Snapshot(root);
            Refused(delegate { new RfadGraphics(root, "RFAD - Pelvarix pack").Plan(Options()); }, "foreign folder");
            SameFiles(before, root, "foreign changed");
            // A marker naming a different profile makes even Inspect refuse, not only Plan.
            Write(root, Owned + "rfad-graphics-owner.json", "{\"Format\":\"1\",\"Profile\":\"other\"}");
            Refused(delegate { new RfadGraphics(root, "RFAD - Pelvarix pack").Inspect(); }, "foreign marker");
        });

        Test("Absent and conflicting FG components are not advertised", delegate
        {
            string root = Fixture("no-fg");
            // A disabled frame-generation mod still counts as available, but the option reads as
            // off.
            Write(root, Profile + "modlist.txt", Read(root, Profile + "modlist.txt").Replace("+ENB Frame Generation", "-ENB Frame Generation"));
            var service = new RfadGraphics(root, "RFAD - Pelvarix pack");
            Check(service.Inspect().Capabilities.FrameGeneration && !service.Inspect().Options.FrameGeneration, "disabled can be enabled");
            // A helper DLL in an enabled mod removes the capability, so planning with frame
            // generation on must refuse; a mod missing from the list entirely also removes it.
            Write(root, "MO2/mods/Body/SKSE/Plugins/SSEReShadeHelper.dll", "conflict");
            Check(!service.Inspect().Capabilities.FrameGeneration, "incompatible helper");
            Refused(delegate { service.Plan(Options()); }, "FG incompatible");
            string other = Fixture("absent");
            Write(other, Profile + "modlist.txt", Read(other, Profile + "modlist.txt").Replace("+ENB Frame Generation\r\n", ""));
            Check(!new RfadGraphics(other, "RFAD - Pelvarix pack").Inspect().Capabilities.FrameGeneration, "missing FG mod");
        });

        Test("FG requires ENB and windowed; ordinary ENB toggle retains DLLs", delegate
        {
            string root = Fixture("enb");
            var service = new RfadGraphics(root, "RFAD - Pelvarix pack");
            var options = Options();
            options.EnbEnabled = false;
            // Frame generation needs the injector enabled and a non-fullscreen display mode; each
            // violation must refuse at Plan.
            Refused(delegate { service.Plan(options); }, "FG needs ENB");
            options.EnbEnabled = true; options.DisplayMode = "fullscreen";
            Refused(delegate { service.Plan(options); }, "FG fullscreen");
            options.FrameGeneration = false; options.EnbEnabled = false;
            service.CommitAt(service.Plan(options), delegate { });
            // Turning the injector off keeps d3d11.dll in place and sets UseEffect=false instead
            // of renaming files.
            Check(File.Exists(Full(root, "d3d11.dll")) && RfadGraphics.Get(Read(root, "enbseries.ini"), "GLOBAL", "UseEffect") == "false", "ENB no rename");
            Check(Read(root, Profile + "modlist.txt").Contains("-ENB Frame Generation"), "FG disabled mod");
        });

        Test("Overwrite custom and active cached grass are explicit blockers", delegate
        {
            string overwrite = Fixture("overwrite");
            // A custom INI in the overwrite folder must block planning, because its values would
            // take effect over the owned file.
            Write(overwrite, "MO2/overwrite/SKSE/Plugins/SSEDisplayTweaks_Custom.ini", "[Render]\nResolution=800x600\n");
            Refused(delegate { new RfadGraphics(overwrite, "RFAD - Pelvarix pack").Plan(Options()); }, "overwrite wins");
            string root = Fixture("grass-cache");
            // Appending this mod makes the default preset refuse, while preset -1 still plans.
            Write(root, Profile + "modlist.txt", Read(root, Profile + "modlist.txt") + "+No Grass In Objects\r\n");
            var service = new RfadGraphics(root, "RFAD - Pelvarix pack");
            Refused(delegate { service.Plan(Options()); }, "cached grass");
            service.Plan(Options(-1));
        });

        Test("Local INI, resolution, FPS and unsafe-name validation", delegate
        {
            string root = Fixture("validation");
            var service = new RfadGraphics(root, "RFAD - Pelvarix pack");
            // Rejected forms: a zero size, an oversized width, an uppercase X, a trailing newline
            // and a negative height.
            foreach (string bad in new[] { "0x0", "7681x4320", "1920X1080", "1920x1080\n", "1920x-1" })
            {
                var options = Options(); options.Resolution = bad;
                Refused(delegate { service.Plan(options); }, "bad resolution");
            }
            // 29 and 241 are refused, while 0, 60 and 140 plan successfully in other tests.
            foreach (int bad in new[] { -1, 1, 29, 241 })
            {
                var options = Options(); options.FpsLimit = bad;
                Refused(delegate { service.Plan(options); }, "bad FPS");
            }
            // Profile names with traversal or a reserved device name are refused at construction.
            Refused(delegate { new RfadGraphics(root, "../other"); }, "profile traversal");
            Refused(delegate { new RfadGraphics(root, "CON"); }, "device profile");
            Write(root, Profile + "settings.ini", "[General]\nLocalSettings=false\n");
            Refused(delegate { service.Inspect(); }, "global INI");
        });

        Test("Legacy Cyrillic and UTF16 encodings are preserved", delegate
        {
            // Windows-1251 without a preamble, UTF-16 little- and big-endian with BOM, and UTF-8
            // with BOM; the planned bytes must keep the same preamble and the same text, with only
            // bLockFrameRate 1→0 and grass 40→80 changed.
            Encoding[] encodings = { Encoding.GetEncoding(1251), new UnicodeEncoding(false, true), new UnicodeEncoding(true, true), new UTF8Encoding(true) };
            foreach (var encoding in encodings)
            {
                // Code page plus preamble length keeps each fixture label unique.
                string root = Fixture("encoding-" + encoding.CodePage + "-" + encoding.GetPreamble().Length);
                string text = "[Display]\r\nbLockFrameRate=1\r\n[Grass]\r\niMinGrassSize=40 ; русский\r\n";
                Write(root, Profile + "SkyrimCustom.ini", encoding.GetPreamble().Concat(encoding.GetBytes(text)).ToArray());
                var service = new RfadGraphics(root, "RFAD - Pelvarix pack");
                var plan = service.Plan(Options());
                var after = plan.Files.Single(f => f.Path == Profile + "SkyrimCustom.ini").After;
                string expected = text.Replace("bLockFrameRate=1", "bLockFrameRate=0").Replace("iMinGrassSize=40", "iMinGrassSize=80");
                // The final line break is trimmed before comparing, so only the content has to
                // match.
                Check(RfadGraphics.Text(after).Contains(expected.TrimEnd('\r', '\n')), "encoding content");
                Check(after.Take(encoding.GetPreamble().Length).SequenceEqual(encoding.GetPreamble()), "encoding preamble");
                if (encoding.CodePage == 1251) Check(after.Contains((byte)0xF0), "legacy bytes");
            }
        });
    }
}
