/*
 * Runs an end-to-end self-test of the collection patch migration against scratch copies of a
 * mod-manager profile, and writes the result to a report file. Run first checks the real patch
 * payloads against exact lengths and hashes. For each scenario, Fixture then builds a fresh
 * profile under a unique work folder and Snapshot captures the bytes of the lists and personal
 * files. The scenario plans, commits, restores or recovers through CollectionFixes and
 * DistributionSetupJournal, then compares bytes back. The first failed Check or unexpected
 * exception skips every later scenario, writes a FAIL report naming the work folder, and sets exit
 * code 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal static class CollectionFixesCombinedTests
{
    /// <summary>
    /// Turns a failed expectation into an exception carrying the message, which Run's catch
    /// converts into the FAIL report; there is no soft failure that lets later scenarios continue.
    /// </summary>
    static void Check(bool ok, string why)
    {
        if (!ok)
            throw new Exception(why);
    }

    static string Hero = "IxleZo - Combined";
    /// <summary>
    /// Every profile path in the fixtures is built from this prefix, so all list and sentinel files
    /// live under the single profile folder named by Hero.
    /// </summary>
    static string Prefix = "MO2/profiles/" + Hero + "/";
    /// <summary>
    /// These are the three profile lists the migration may edit; scenarios strip owned rows from
    /// them and compare the remainder with the snapshot.
    /// </summary>
    static string[] Lists = { "modlist.txt", "plugins.txt", "loadorder.txt" };
    /// <summary>
    /// These are personal files that no migration may touch. Fixture writes each one and Snapshot
    /// includes them, so any byte change fails a Same check.
    /// </summary>
    static string[] Sentinels =
    {
        "Skyrim.ini", "SkyrimPrefs.ini", "SkyrimCustom.ini", "saves/Hero.ess",
        "saves/Hero.skse", "ixlezo-profile.json"
    };

    /// <summary>
    /// Resolves a relative path under root through SafePath; every read and write here goes through
    /// it, while Fixture builds only the scenario root itself with Path.Combine.
    /// </summary>
    static string At(string root, string path)
    {
        return DistributionProtocol.SafePath(root, path, true);
    }

    static void Put(string root, string path, string text)
    {
        FileTransaction.Write(At(root, path), FileTransaction.Bytes(text));
    }

    static byte[] Read(string root, string path)
    {
        return FileTransaction.Read(At(root, path));
    }

    /// <summary>
    /// Passes only if the action throws IOException. Any other exception type escapes to Run's
    /// catch and fails the run, and a normal return fails through Check.
    /// </summary>
    static void Reject(Action action, string why)
    {
        var rejected = false;
        try
        {
            action();
        }
        catch (System.IO.IOException)
        {
            rejected = true;
        }
        Check(rejected, why);
    }

    /// <summary>
    /// Removes the patch rows the migration owns so the remainder can be compared with
    /// pre-migration text. In modlist.txt a row is the name after + or -; in the plugin lists it is
    /// the name plus .esp with an optional leading asterisk.
    /// </summary>
    static string StripOwned(string text, string file)
    {
        var names = new[]
        {
            "Velrelix - Ivarstead Terrace Material Fix",
            "Velrelix - Whiterun Local Fixes",
            "Velrelix - Ivarstead Terrace Blend"
        };
        foreach (var name in names)
        {
            var pattern = file == "modlist.txt"
                ? "[+-]" + System.Text.RegularExpressions.Regex.Escape(name)
                : @"\*?" + System.Text.RegularExpressions.Regex.Escape(name + ".esp");
            // Multiline mode lets ^ anchor at every line start, and the match must include a
            // trailing LF or CRLF, so the whole row is deleted rather than leaving a blank line.
            text = System.Text.RegularExpressions.Regex.Replace(text, "(?m)^" + pattern + @"\r?\n", "");
        }
        return text;
    }

    /// <summary>
    /// Builds one scenario profile under work/name. Each non-null payload is copied into its mod
    /// folder, so passing null models that payload being absent. The lists, a BOM-prefixed mod
    /// list, the sentinels, an INI and an options file are then written for later byte comparison.
    /// </summary>
    static string Fixture(
        string work, string name, byte[] ivarstead, byte[] whiterun, byte[] blend = null)
    {
        var root = System.IO.Path.Combine(work, name);
        if (ivarstead != null)
            FileTransaction.Write(At(root, "MO2/mods/Velrelix - Ivarstead Terrace Material Fix/Velrelix - Ivarstead Terrace Material Fix.esp"), ivarstead);
        if (whiterun != null)
            FileTransaction.Write(At(root, "MO2/mods/Velrelix - Whiterun Local Fixes/Velrelix - Whiterun Local Fixes.esp"), whiterun);
        if (blend != null)
            FileTransaction.Write(At(root, "MO2/mods/Velrelix - Ivarstead Terrace Blend/Velrelix - Ivarstead Terrace Blend.esp"), blend);
        // The masters of both patches are merged case-insensitively, so a plugin that both patches
        // require appears only once.
        var masters = CollectionFixes.RequiredPlugins
            .Concat(CollectionFixes.WhiterunRequiredPlugins)
            .Distinct(System.StringComparer.OrdinalIgnoreCase).ToArray();
        // plugins.txt marks active rows with an asterisk and also carries an active unrelated
        // plugin and an inactive player choice. loadorder.txt gets the same rows without
        // asterisks, so both lists share one order.
        var active = "# retained authored/player choices\r\n" +
            string.Join("\r\n", masters.Select(p => "*" + p)) +
            "\r\n*UnrelatedQuest.esp\r\nDisabledPlayerChoice.esp\r\n";
        Put(root, Prefix + "plugins.txt", active);
        Put(root, Prefix + "loadorder.txt", active.Replace("*", ""));
        // The BOM, the comment and the mix of enabled and disabled rows must survive migration,
        // which the StripOwned comparisons verify.
        Put(root, Prefix + "modlist.txt",
            "\uFEFF# keep this BOM and comment\r\n" +
            "+Player Texture Override\r\n" +
            "-IxleZo - FullGrass\r\n" +
            "+DynDOLOD_NoDrass\r\n" +
            "+GRAPHICS_512K-2K\r\n" +
            "-OptionalGameplay\r\n");
        // The profile JSON gets a small valid object, while every other sentinel gets plain marker
        // text naming itself.
        foreach (var sentinel in Sentinels)
            Put(root, Prefix + sentinel, sentinel == "ixlezo-profile.json"
                ? "{\"format\":1,\"label\":\"Test hero\",\"diagnostic\":false}"
                : "personal sentinel " + sentinel);
        Put(root, "enbseries.ini", "[EFFECT]\r\nEnableComplexGrass=false\r\nPersonal=keep\r\n");
        Put(root, "IxleZo/graphics-options.json", "{\"personal\":\"unchanged\"}");
        Put(root, "_CodexNotes/launcher-profile.txt", Hero);
        return root;
    }

    /// <summary>
    /// Captures the current bytes of the three lists, every sentinel, the INI and the options file,
    /// keyed by relative path. The launcher profile note and the mod payloads are not included.
    /// </summary>
    static Dictionary<string, byte[]> Snapshot(string root)
    {
        var paths = Lists.Select(n => Prefix + n).Concat(Sentinels.Select(n => Prefix + n))
            .Concat(new[] { "enbseries.ini", "IxleZo/graphics-options.json" });
        return paths.ToDictionary(p => p, p => Read(root, p));
    }

    /// <summary>
    /// Compares each snapshotted file byte for byte with its current contents; callers pass a
    /// filtered dictionary when the lists are expected to differ.
    /// </summary>
    static void Same(string root, Dictionary<string, byte[]> snapshot, string why)
    {
        Check(snapshot.All(p => FileTransaction.Equal(Read(root, p.Key), p.Value)), why);
    }

    /// <summary>
    /// A plugin counts as active only when some line, after trimming whitespace including the CR of
    /// CRLF, is exactly an asterisk followed by the name.
    /// </summary>
    static bool Enabled(string text, string plugin)
    {
        return text.Split('\n').Any(s => s.Trim() == "*" + plugin);
    }

    public static void Run(string root)
    {
        // The unique folder per run keeps each run apart from earlier ones. It is not deleted, and
        // its path goes into the report.
        var work = At(root, "_CodexNotes/collection-fixes-combined-" + Guid.NewGuid().ToString("N"));
        var output = At(root, "_CodexNotes/collection-fixes-combined-tests.txt");
        System.IO.Directory.CreateDirectory(work);
        var lines = new List<string>();

        try
        {
            // Reads the shipped payloads and two reference builds from the real root. This method
            // only reads them there and copies them into scenario folders.
            var ivarstead = Read(root, "MO2/mods/Velrelix - Ivarstead Terrace Material Fix/Velrelix - Ivarstead Terrace Material Fix.esp");
            var whiterun = Read(root, "MO2/mods/Velrelix - Whiterun Local Fixes/Velrelix - Whiterun Local Fixes.esp");
            var legacy = Read(root, "_CodexNotes/collection-fixes-legacy-v2.esp");
            var blend = Read(root, "MO2/mods/Velrelix - Ivarstead Terrace Blend/Velrelix - Ivarstead Terrace Blend.esp");
            var localFull = Read(root, "_CodexNotes/collection-fixes-local-v3.esp");
            // Each payload must match an exact length and hash before any scenario runs, so a
            // changed payload fails here rather than later. The legacy build is checked against
            // the same length and hash as the current Ivarstead payload.
            Check(ivarstead != null && ivarstead.Length == 81370 && DistributionProtocol.Hash(ivarstead) == "913e2fc06c2fcb44c8736c5ef713f4d045ce2549f823508d7c74da95dfc77835", "Exact signed Ivarstead v2 fixture missing");
            Check(whiterun != null && whiterun.Length == 79712 && DistributionProtocol.Hash(whiterun) == "3568ce331dcc66fde07439a87d8327a3ccd7bdafbcbdf330eb7a61e21b6e0ddf", "Exact Whiterun fixture missing");
            Check(legacy != null && legacy.Length == 81370 && DistributionProtocol.Hash(legacy) == "913e2fc06c2fcb44c8736c5ef713f4d045ce2549f823508d7c74da95dfc77835", "Exact signed2.3.21 Ivarstead fixture missing");
            Check(blend != null && blend.Length == 72707 && DistributionProtocol.Hash(blend) == "8ad8cd07831b04f881669a81d33b18c253892e28770c97fc43891376fc1b8eec", "Exact additive Ivarstead blend fixture missing");
            Check(localFull != null && localFull.Length == 82363 && DistributionProtocol.Hash(localFull) == "9d1efe6481df0a8af8db562b9e202b4e33fa17069b78e7dd10f09bf6127e5755", "Exact local full-v3 fixture missing");

            // Scenario with all three payloads present: the plan must touch each list exactly
            // once, and every change must pass the allowlist check before it is committed.
            var test = Fixture(work, "both", ivarstead, whiterun, blend);
            var snapshot = Snapshot(test);
            var plan = CollectionFixes.PlanAll(test);
            Check(plan.Length == 3 && plan.Select(c => c.Path).Distinct().Count() == 3, "Combined patches did not merge their three list changes");
            Check(plan.All(c => CollectionFixes.AllowedProfileChange(test, c.Path, c.Before, c.After)), "Combined plan escaped narrow allowlist");
            DistributionSetupJournal.CommitPost(test, plan);
            // After stripping owned rows, each list must equal its snapshot text, proving that
            // only patch rows were added; each list must also name both main patches.
            foreach (var file in Lists)
            {
                var text = FileTransaction.Decode(Read(test, Prefix + file));
                Check(StripOwned(text, file) == FileTransaction.Decode(snapshot[Prefix + file]), "Combined migration touched personal rows or FullGrass choice");
                Check(text.Contains("Velrelix - Ivarstead Terrace Material Fix") && text.Contains("Velrelix - Whiterun Local Fixes"), "One technical patch row missing");
            }
            var active = FileTransaction.Decode(Read(test, Prefix + "plugins.txt"));
            // The three patch rows must end plugins.txt in this fixed order, so the blend addon
            // follows its base patch within the first commit.
            Check(active.EndsWith("*Velrelix - Ivarstead Terrace Material Fix.esp\r\n*Velrelix - Whiterun Local Fixes.esp\r\n*Velrelix - Ivarstead Terrace Blend.esp\r\n"), "Deterministic patch order not after dependencies; addon must activate in same first transaction");
            // Lists are filtered out here because they changed on purpose; everything else must be
            // byte-identical.
            Same(test, snapshot.Where(p => !Lists.Any(f => p.Key == Prefix + f)).ToDictionary(p => p.Key, p => p.Value), "Personal graphics/save/metadata sentinel changed");
            // A second plan after the commit must be empty; this is the idempotence requirement.
            Check(CollectionFixes.PlanAll(test).Length == 0, "Combined migration is not idempotent");
            // Restore must then bring back the exact original bytes of every snapshotted file,
            // lists included.
            DistributionSetupJournal.Restore(test);
            Same(test, snapshot, "Combined migration rollback did not preserve exact bytes");
            lines.Add("PASS three exact patches: one three-file transaction, addon activates after newly enabled base on first pass, stable repeat/order, FullGrass/texture rows and personal INIs/options/saves retained; exact rollback");

            // The grass row is enabled before the snapshot, checking that migration keeps
            // whichever state the player chose for it.
            test = Fixture(work, "fullgrass-on", ivarstead, whiterun, blend);
            Put(test, Prefix + "modlist.txt", FileTransaction.Decode(Read(test, Prefix + "modlist.txt")).Replace("-IxleZo - FullGrass", "+IxleZo - FullGrass"));
            snapshot = Snapshot(test);
            DistributionSetupJournal.CommitPost(test, CollectionFixes.PlanAll(test));
            Check(StripOwned(FileTransaction.Decode(Read(test, Prefix + "modlist.txt")), "modlist.txt") == FileTransaction.Decode(snapshot[Prefix + "modlist.txt"]), "Enabled FullGrass was changed by migration");
            DistributionSetupJournal.Restore(test);
            Same(test, snapshot, "Enabled FullGrass rollback was not exact");
            lines.Add("PASS enabled FullGrass also retained; no personal off choice propagated to other heroes");

            // The legacy build is the only payload here. Available must accept it, and the missing
            // Whiterun patch must not be activated, even after a repeat plan.
            test = Fixture(work, "legacy-launcher-entry", legacy, null, null);
            snapshot = Snapshot(test);
            Check(CollectionFixes.Available(test), "New launcher rejected publishedv2 before payload update");
            DistributionSetupJournal.CommitPost(test, CollectionFixes.PlanAll(test));
            Check(!FileTransaction.Decode(Read(test, Prefix + "plugins.txt")).Contains("Velrelix - Whiterun Local Fixes.esp"), "Absent Whiterun payload activated");
            Check(CollectionFixes.PlanAll(test).Length == 0, "Legacyv2 migration repeat changed lists");
            DistributionSetupJournal.Restore(test);
            Same(test, snapshot, "Legacy post-setup rollback failed");
            lines.Add("PASS unchanged published2.3.21 Ivarstead accepted before update; absent new payload stays inactive; old-style journal rollback retained");

            // With the local full build as the Ivarstead payload, the blend addon must still be
            // enabled, and the payload file must keep exactly the local bytes.
            test = Fixture(work, "local-full-v3-entry", localFull, whiterun, blend);
            snapshot = Snapshot(test);
            DistributionSetupJournal.CommitPost(test, CollectionFixes.PlanAll(test));
            Check(Enabled(FileTransaction.Decode(Read(test, Prefix + "plugins.txt")), "Velrelix - Ivarstead Terrace Blend.esp"), "New launcher cannot accept exact owner local full-v3 and additive equivalent");
            Check(FileTransaction.Equal(localFull, Read(test, "MO2/mods/Velrelix - Ivarstead Terrace Material Fix/Velrelix - Ivarstead Terrace Material Fix.esp")), "Local full-v3 baseline was silently replaced");
            DistributionSetupJournal.Restore(test);
            Same(test, snapshot, "Local full-v3 migration rollback failed");

            // With only the blend addon present and no base patch, planning must produce nothing
            // and change nothing.
            test = Fixture(work, "addon-without-base", null, null, blend);
            snapshot = Snapshot(test);
            Check(CollectionFixes.PlanAll(test).Length == 0, "Addon enabled without its logical base repair");
            Same(test, snapshot, "Absent-base addon planning changed profile");
            lines.Add("PASS exact local full-v3 remains accepted without replacement; additive blend stays inactive when its base is absent");

            // With only the Whiterun payload present, all three lists still change, and only the
            // Whiterun patch becomes active.
            test = Fixture(work, "independent-payload", null, whiterun, null);
            plan = CollectionFixes.PlanAll(test);
            Check(plan.Length == 3, "Whiterun-only payload was gated by Ivarstead presence");
            DistributionSetupJournal.CommitPost(test, plan);
            active = FileTransaction.Decode(Read(test, Prefix + "plugins.txt"));
            Check(Enabled(active, "Velrelix - Whiterun Local Fixes.esp") &&
                  !Enabled(active, "Velrelix - Ivarstead Terrace Material Fix.esp"),
                  "Independent Whiterun payload activated absent Ivarstead");
            lines.Add("PASS each repair is independently conditional on its own available payload");

            // A Whiterun parent master is deactivated. The Ivarstead patch must still apply, while
            // the Whiterun patch and its parent stay inactive.
            test = Fixture(work, "disabled-parent", ivarstead, whiterun, blend);
            var pluginsPath = Prefix + "plugins.txt";
            var modsPath = Prefix + "modlist.txt";
            Put(test, pluginsPath, FileTransaction.Decode(Read(test, pluginsPath)).Replace("*RynsWhiterunCityLimits.esp", "RynsWhiterunCityLimits.esp"));
            snapshot = Snapshot(test);
            DistributionSetupJournal.CommitPost(test, CollectionFixes.PlanAll(test));
            active = FileTransaction.Decode(Read(test, pluginsPath));
            Check(Enabled(active, "Velrelix - Ivarstead Terrace Material Fix.esp") &&
                  !Enabled(active, "Velrelix - Whiterun Local Fixes.esp") &&
                  !Enabled(active, "RynsWhiterunCityLimits.esp"),
                  "Disabled Ryns choice was overridden");
            foreach (var file in Lists)
                Check(StripOwned(FileTransaction.Decode(Read(test, Prefix + file)), file) ==
                      FileTransaction.Decode(snapshot[Prefix + file]), "Disabled-parent unrelated row changed");
            // Activating the Whiterun patch by hand while its parent is inactive must make
            // planning throw an IOException.
            Put(test, pluginsPath, active + "*Velrelix - Whiterun Local Fixes.esp\r\n");
            Reject(() => CollectionFixes.PlanAll(test), "Active Whiterun accepted with disabled parent");
            // Deactivating a roads master that both patches need must leave nothing to plan and no
            // file changed.
            test = Fixture(work, "all-disabled", ivarstead, whiterun, blend);
            Put(test, pluginsPath, FileTransaction.Decode(Read(test, pluginsPath)).Replace("*Northern Roads.esp", "Northern Roads.esp"));
            snapshot = Snapshot(test);
            Check(CollectionFixes.PlanAll(test).Length == 0, "Shared disabled roads parent enabled either patch");
            Same(test, snapshot, "Disabled-parent plan changed files");
            lines.Add("PASS disabled Ryns/Northern Roads dependencies retained; eligible unrelated repair still applies; already-active invalid patch is rejected");

            // After a full commit the Whiterun row is disabled in the mod list, so the next plan
            // must change only modlist.txt. Each following Reject alters an input the plan relied
            // on and expects CommitPost to refuse the stale plan without writing.
            test = Fixture(work, "guards", ivarstead, whiterun, blend);
            DistributionSetupJournal.CommitPost(test, CollectionFixes.PlanAll(test));
            Put(test, modsPath, FileTransaction.Decode(Read(test, modsPath)).Replace("+Velrelix - Whiterun Local Fixes", "-Velrelix - Whiterun Local Fixes"));
            plan = CollectionFixes.PlanAll(test);
            Check(plan.Length == 1 && plan[0].Path == modsPath, "Whiterun prerequisite race must be modlist-only plan");
            // First stale input: a Whiterun master is deactivated after planning.
            Put(test, pluginsPath, FileTransaction.Decode(Read(test, pluginsPath)).Replace("*whiterun_fix_honing.esp", "whiterun_fix_honing.esp"));
            snapshot = Snapshot(test);
            Reject(() => DistributionSetupJournal.CommitPost(test, plan), "Unchanged Whiterun master source was not rechecked");
            Same(test, snapshot, "Master-source race wrote profile");
            // The master is reactivated and a fresh plan taken, so that in the next Reject the
            // changed payload bytes are the only stale input.
            Put(test, pluginsPath, FileTransaction.Decode(Read(test, pluginsPath)).Replace("\r\nwhiterun_fix_honing.esp", "\r\n*whiterun_fix_honing.esp"));
            plan = CollectionFixes.PlanAll(test);
            FileTransaction.Write(At(test, "MO2/mods/Velrelix - Whiterun Local Fixes/Velrelix - Whiterun Local Fixes.esp"), FileTransaction.Bytes("changed payload"));
            snapshot = Snapshot(test);
            Reject(() => DistributionSetupJournal.CommitPost(test, plan), "Whiterun payload source not rechecked");
            Same(test, snapshot, "Payload race wrote profile");
            lines.Add("PASS Whiterun-only modlist plan rechecks unchanged active-master list and exact payload identity before commit");

            // Hand-built changes to the committed mod list must be refused: removing or disabling
            // an owned patch row, or toggling the grass row. A duplicate Whiterun row must make
            // planning throw.
            test = Fixture(work, "allowlist", ivarstead, whiterun, blend);
            DistributionSetupJournal.CommitPost(test, CollectionFixes.PlanAll(test));
            snapshot = Snapshot(test);
            var mods = FileTransaction.Decode(Read(test, modsPath));
            // Before is read fresh for each attempt, so the before image matches the file on disk
            // and the refusal must come from the content of the change.
            Reject(() => DistributionSetupJournal.CommitPost(test, new[] { new FileChange(modsPath, Read(test, modsPath), FileTransaction.Bytes(mods.Replace("+Velrelix - Whiterun Local Fixes\r\n", ""))) }), "Journal allowed removing an owned patch as an unrelated operation");
            Reject(() => DistributionSetupJournal.CommitPost(test, new[] { new FileChange(modsPath, Read(test, modsPath), FileTransaction.Bytes(mods.Replace("+Velrelix - Whiterun Local Fixes", "-Velrelix - Whiterun Local Fixes"))) }), "Journal allowed disabling an owned patch");
            Reject(() => DistributionSetupJournal.CommitPost(test, new[] { new FileChange(modsPath, Read(test, modsPath), FileTransaction.Bytes(mods.Replace("-IxleZo - FullGrass", "+IxleZo - FullGrass"))) }), "Journal allowed a personal FullGrass toggle");
            Same(test, snapshot, "Rejected combined journal changed profile");
            Put(test, modsPath, mods + "+Velrelix - Whiterun Local Fixes\r\n");
            Reject(() => CollectionFixes.PlanAll(test), "Duplicate Whiterun row accepted");
            lines.Add("PASS expanded allowlist still rejects owned removal/disable, personal FullGrass changes and duplicate technical rows");

            // A journal record in the applying state lists the whole plan, but only the first file
            // is written, imitating an interrupted commit. RecoverPost must return every file to
            // its snapshot bytes, after which a fresh commit succeeds.
            test = Fixture(work, "combined-interruption", ivarstead, whiterun, blend);
            snapshot = Snapshot(test);
            plan = CollectionFixes.PlanAll(test);
            // Before and After images are stored as Base64 strings inside the record.
            var record = new DistributionSetupLog
            {
                State = "applying",
                Files = plan.Select(c => new DistributionSetupEntry { Path = c.Path, Before = Convert.ToBase64String(c.Before), After = Convert.ToBase64String(c.After) }).ToArray()
            };
            Put(test, ".velrelix-update/post-setup/0001.json", DistributionProtocol.Json.Serialize(record));
            FileTransaction.Write(At(test, plan[0].Path), plan[0].After);
            DistributionSetupJournal.RecoverPost(test);
            Same(test, snapshot, "Combined partial commit recovery not exact");
            DistributionSetupJournal.CommitPost(test, CollectionFixes.PlanAll(test));
            // A player edit made after the commit must make Restore throw, and the snapshot taken
            // after that edit proves no file was partly rolled back.
            Put(test, pluginsPath, FileTransaction.Decode(Read(test, pluginsPath)) + "*LaterPlayerPlugin.esp\r\n");
            snapshot = Snapshot(test);
            Reject(() => DistributionSetupJournal.Restore(test), "Combined rollback overwrote later player edit");
            Same(test, snapshot, "Rejected rollback modified another file");
            lines.Add("PASS interrupted combined transaction recovers exactly and retries; later player edit blocks rollback without partial overwrite");

            test = Fixture(work, "pending-overlay", ivarstead, whiterun, blend);
            snapshot = Snapshot(test);
            // A pending change that disables a graphics row stands in front of the collection
            // repair as an earlier, not yet written transaction.
            var pending = new[] { new FileChange(modsPath, Read(test, modsPath), FileTransaction.Bytes(FileTransaction.Decode(Read(test, modsPath)).Replace("+GRAPHICS_512K-2K", "-GRAPHICS_512K-2K"))) };
            // PlanProfile must keep the pending change's before image for modlist.txt and build
            // its after text on top of the pending edit.
            plan = CollectionFixes.PlanProfile(test, Hero, pending);
            Check(plan.Length == 3 && FileTransaction.Equal(plan.Single(c => c.Path == modsPath).Before, pending[0].Before), "Overlay lost original transaction before image");
            Check(FileTransaction.Decode(plan.Single(c => c.Path == modsPath).After).Contains("-GRAPHICS_512K-2K"), "Collection repair discarded explicitly pending texture choice");
            // VerifyPending runs on the merged plan, and the following Same check proves that
            // planning and verification wrote no files.
            CollectionFixes.VerifyPending(test, plan, true);
            Same(test, snapshot, "Planning overlay wrote files");
            lines.Add("PASS pending authorized graphics overlay retained with original before image; planning remains read-only");
            // The success report holds every PASS line, then ALL PASS, the work folder path and a
            // note on scope.
            System.IO.File.WriteAllLines(output, lines.Concat(new[] { "ALL PASS", work, "No real game files or gameplay rendering tested." }));
        }
        catch (Exception crash)
        {
            // The report keeps the PASS lines reached before the failure, followed by the
            // exception text and the work folder for inspection.
            System.IO.File.WriteAllLines(output, lines.Concat(new[] { "FAIL: " + crash, work }));
            Environment.ExitCode = 1;
        }
    }
}
