/*
 * Drives a real WPF Launcher window through its private catalog-check and catalog-refresh
 * completion paths by reflection, and asserts the flags and on-screen text each path leaves
 * behind. Run builds a throwaway profile under a fresh folder, then moves through named steps.
 * Each step primes private fields, calls BeginCatalogCheck to take a revision, and passes that
 * revision to CompleteCatalogCheck or CompleteCatalogRefresh along with a synthetic status, an
 * error or a published manifest. The shared counter checks counts every assertion, and step names
 * the stage that is reported if one throws. A PASS or FAIL text report is written, a failure sets
 * the exit code to 1, and the window is closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WelbeLio;

internal static class CharacterLibraryUiTests
{
    /// <summary>
    /// Counts every Check call made during Run. Run resets it at the start, so the PASS report
    /// gives the number from this run only.
    /// </summary>
    static int checks;
    /// <summary>
    /// Only private instance members match. If a name is not found, the lookup yields null and the
    /// helper throws at use, which Run reports as a FAIL at the current step.
    /// </summary>
    static readonly BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic;
    static object Get(Launcher l, string name) { return typeof(Launcher).GetField(name, Flags).GetValue(l); }
    static void Set(Launcher l, string name, object value) { typeof(Launcher).GetField(name, Flags).SetValue(l, value); }
    static object Call(Launcher l, string name, params object[] args) { return typeof(Launcher).GetMethod(name, Flags).Invoke(l, args); }
    /// <summary>
    /// Throws instead of returning false, so the first failed assertion ends Run and reaches the
    /// catch with its message.
    /// </summary>
    static void Check(bool good, string text) { checks++; if (!good) throw new Exception(text); }
    /// <summary>
    /// BeginCatalogCheck's flag is a by-reference parameter, so reflection writes it back into the
    /// args array, and the slot is read after the call. The returned revision is what the matching
    /// completion must be given.
    /// </summary>
    static long Begin(Launcher l, out bool full)
    {
        var parameters = new object[] { false };
        var revision = (long)Call(l, "BeginCatalogCheck", parameters);
        full = (bool)parameters[0];
        return revision;
    }
    /// <summary>
    /// Every successful check reports the same fixed, non-stale status. Any staleness seen
    /// afterwards therefore comes from the Launcher's revision, profile, root or error handling,
    /// not from the status.
    /// </summary>
    static void CompleteCheck(Launcher l, string root, string profile, long revision, Exception error = null)
    {
        Call(l, "CompleteCatalogCheck", root, profile, revision,
            new CatalogStatus { title = "verified", detail = "synthetic files", stale = false }, error);
    }
    /// <summary>
    /// job is a job file path. The published-outcome steps write a manifest to that path with .done
    /// appended before calling this.
    /// </summary>
    static void CompleteRefresh(Launcher l, string root, string profile, string job, long revision, Exception error = null)
    {
        Call(l, "CompleteCatalogRefresh", root, profile, job, revision, error);
    }
    static string Text(Window w, string name) { return ((TextBlock)w.FindName(name)).Text; }
    /// <summary>
    /// Creates any missing parent folders first, so nested profile paths can be written into a
    /// brand-new root.
    /// </summary>
    static void Put(string root, string path, string text)
    {
        var file = Path.Combine(root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, text);
    }

    public static void Run(string reportRoot)
    {
        // step is overwritten before each stage so the catch can name where it failed. window and
        // l start as null so the finally can tell how far setup got.
        Window window = null; Launcher l = null; string step = "setup";
        checks = 0;
        var reportDirectory = Path.Combine(reportRoot, "_CodexNotes");
        Directory.CreateDirectory(reportDirectory);
        // A new GUID-named root per run keeps files from an earlier run from affecting this one.
        var root = Path.Combine(reportDirectory, "character-library-ui-" + Guid.NewGuid().ToString("N"));
        var profile = "Velrelix 2.2 - Personal 18+";
        try
        {
            // Starts the profile with empty modlist and plugins files. plugins.txt gets two
            // enabled entries later, before the character reload step.
            Put(root, "MO2/profiles/" + profile + "/modlist.txt", "");
            Put(root, "MO2/profiles/" + profile + "/plugins.txt", "");
            window = Assets.Window();
            l = new Launcher(window, root);
            // Primes the Launcher as a started monitor on the Maintenance page. The character
            // reload step switches the page to Character and back.
            Set(l, "currentPage", "Maintenance");
            Set(l, "catalogMonitorStarted", true);

            step = "scoped preview dependency invalidation";
            // The Preview tools folder, its parent and the listed preview binaries must all count
            // as catalog-relevant changes.
            foreach (var resource in new[] {
                "IxleZo/Tools", "IxleZo/Tools/Preview",
                "IxleZo/Tools/Preview/liblz4.dll", "IxleZo/Tools/Preview/niflycpp.dll",
                "IxleZo/Tools/Preview/texconv.exe" })
                Check(Launcher.CatalogChangeRelevant(Path.Combine(root, resource)),
                    "Preview dependency change ignored: " + resource);
            // Lookalikes must not count: the same exe under another tool folder, an unlisted DLL
            // in Preview, a plugin under Data, and preview cache files, including a texconv.exe
            // there.
            foreach (var executable in new[] {
                "IxleZo/Tools/Other/texconv.exe", "IxleZo/Tools/Preview/unrelated.dll",
                "Data/SKSE/Plugins/PapyrusUtil.dll", "IxleZo/Cache/Preview/job.json",
                "IxleZo/Cache/Preview/texconv.exe" })
                Check(!Launcher.CatalogChangeRelevant(Path.Combine(root, executable)),
                    "Unrelated executable/cache change invalidated catalog: " + executable);

            // This draft (an outfit piece, a hair choice, a look name) is rechecked after failure,
            // cancellation, a successful reload and closed-window completions. The list reference
            // is kept so later checks see any in-place change.
            var order = (List<string>)Get(l, "outfitPieces");
            order.Add("Test.esp|000800"); Set(l, "selectedHair", "Hair.esp|000801");
            ((TextBox)window.FindName("LookName")).Text = "My unfinished look";
            bool full; var revision = Begin(l, out full);

            step = "long initial check across timer ticks";
            // Simulates a first check in flight with no profile checked yet. Eight timer ticks
            // must not queue another check for the same unfinished run.
            Set(l, "catalogCheckedProfile", null); Set(l, "catalogChecking", true);
            for (var tick = 0; tick < 8; tick++) Call(l, "CatalogTimerTick");
            Check(!(bool)Get(l, "catalogNeedsCheck"), "Timer invalidated the same unfinished first check");
            CompleteCheck(l, root, profile, revision);
            Check(!(bool)Get(l, "catalogStale") && (string)Get(l, "catalogCheckedProfile") == profile,
                "Long first check cannot settle");

            revision = Begin(l, out full);
            // A manual full request during a running check must be queued, with both needs-check
            // and resource-change set. The older result then leaves the catalog stale with the
            // request still pending, and the next Begin must report full as true.
            step = "manual full request while check is running";
            Set(l, "catalogChecking", true);
            typeof(Launcher).GetMethod("CheckCatalog", Flags).Invoke(l, new object[] { true });
            Check((bool)Get(l, "catalogNeedsCheck") && (bool)Get(l, "catalogResourceChange"), "Full check request was dropped");
            CompleteCheck(l, root, profile, revision);
            Check((bool)Get(l, "catalogStale") && (bool)Get(l, "catalogNeedsCheck"), "Older result cleared pending request");
            revision = Begin(l, out full);
            Check(full, "Queued full request was downgraded");
            CompleteCheck(l, root, profile, revision);
            Check(!(bool)Get(l, "catalogStale") && !(bool)Get(l, "catalogNeedsCheck") && (string)Get(l, "catalogCheckedProfile") == profile,
                "Fresh check did not settle");
            step = "watcher change during check";
            // Calling RequestCatalogCheck after Begin models a watcher event. The completion for
            // the earlier revision must keep the catalog stale instead of accepting the older
            // snapshot.
            revision = Begin(l, out full); Call(l, "RequestCatalogCheck", true);
            CompleteCheck(l, root, profile, revision);
            Check((bool)Get(l, "catalogStale") && (bool)Get(l, "catalogResourceChange"),
                "Changed resources accepted by an older snapshot");

            revision = Begin(l, out full);
            // A failed check must leave the catalog stale and show the exception message as the
            // detail text.
            CompleteCheck(l, root, profile, revision, new IOException("Synthetic check failure"));
            Check((bool)Get(l, "catalogStale") && Text(window, "CatalogDetail") == "Synthetic check failure",
                "Failed inspection left ready state");

            step = "refresh failure and cancellation";
            revision = Begin(l, out full);
            // Fakes a running refresh: not stale, updating and maintenance busy, cancel button
            // visible. The failure path must undo each of these.
            Set(l, "catalogStale", false); Set(l, "catalogUpdating", true); Set(l, "maintenanceWorking", true);
            ((Button)window.FindName("CancelCatalog")).Visibility = Visibility.Visible;
            CompleteRefresh(l, root, profile, "unused", revision, new IOException("Missing preview dependency"));
            Check((bool)Get(l, "catalogStale") && Text(window, "CatalogDetail") == "Missing preview dependency",
                "Refresh failure left catalog ready or hid error");
            Check(!(bool)Get(l, "catalogUpdating") && !(bool)Get(l, "maintenanceWorking") &&
                ((Button)window.FindName("CancelCatalog")).Visibility == Visibility.Collapsed,
                "Refresh failure left busy controls");
            // Cancellation reuses the same revision. The detail must begin with the cancellation
            // message.
            CompleteRefresh(l, root, profile, "unused", revision, new OperationCanceledException("Cancelled, previous catalog retained"));
            Check((bool)Get(l, "catalogStale") && Text(window, "CatalogDetail").StartsWith("Cancelled"), "Cancellation left ready state");
            Check(order.SequenceEqual(new[] { "Test.esp|000800" }) && (string)Get(l, "selectedHair") == "Hair.esp|000801" &&
                ((TextBox)window.FindName("LookName")).Text == "My unfinished look", "Failure discarded user draft");

            step = "published outcome validation";
            // Publishes a real generation. Four payloads are written under the first four
            // CatalogStore.Files names, with the first holding the two wardrobe items, and each
            // file is hashed into the manifest. modelsReused of 4 is the number the detail text
            // must later show.
            var newer = Guid.NewGuid(); var generation = newer.ToString("N");
            var modern = CatalogStore.Generation(CatalogStore.Folder(root, profile), generation);
            Directory.CreateDirectory(modern);
            var items = new[] {
                new WardrobeItem { key = "Test.esp|000800", plugin = "Test.esp", source = "Test.esp", kind = "ARMO", name = "Test coat", slots = 4 },
                new WardrobeItem { key = "Hair.esp|000801", plugin = "Hair.esp", source = "Hair.esp", kind = "HDPT", name = "Test hair", partType = 3, playable = true, sex = 1 }
            };
            var payloads = new[] {
                CatalogStore.Json().Serialize(new { items = new Dictionary<string, string>(), catalog = items }),
                "{}", "{}", "{\"items\":{},\"models\":{},\"textures\":{},\"invisible\":{}}" };
            var manifest = new CatalogManifest { profile = profile, generation = generation,
                source = new CatalogSource(), items = 3, models = 5, modelsReused = 4 };
            for (var i = 0; i < payloads.Length; i++)
            {
                var file = Path.Combine(modern, CatalogStore.Files[i]);
                File.WriteAllText(file, payloads[i]); manifest.hashes[CatalogStore.Files[i]] = Maintenance.HashFile(file);
            }
            CatalogStore.Publish(root, profile, generation, manifest, null);
            // The pointer text is saved so the mismatch step below can prove the completion
            // handler leaves current.json unchanged.
            var current = Path.Combine(CatalogStore.Folder(root, profile), "current.json");
            var pointerJson = File.ReadAllText(current);
            var job = Path.Combine(CatalogStore.Folder(root, profile), "synthetic-job.json");
            // The .done file beside the job path carries the manifest for the generation just
            // published, so this refresh should be accepted.
            CatalogStore.Atomic(job + ".done", CatalogStore.Json().Serialize(manifest));
            revision = Begin(l, out full);
            CompleteRefresh(l, root, profile, job, revision);
            Check(!(bool)Get(l, "catalogStale") && Text(window, "CatalogTitle") == "Каталог обновлён" &&
                Text(window, "CatalogDetail").Contains("Повторно использовано проверок: 4"), "Valid outcome not displayed");
            // A successful refresh must also mark the character extras stale.
            Check((bool)Get(l, "extrasStale"), "Old character objects not invalidated after refresh");

            step = "ready character reload preserves edited draft";
            // With both plugins enabled and the Character page showing, a refresh must load the
            // published catalog into playerData with both items, while the draft stays as it was.
            File.WriteAllText(Path.Combine(root, "MO2/profiles/" + profile + "/plugins.txt"), "*Test.esp\n*Hair.esp\n");
            Set(l, "characterProfile", profile); Set(l, "currentPage", "Character");
            revision = Begin(l, out full); CompleteRefresh(l, root, profile, job, revision);
            Check(!(bool)Get(l, "catalogStale") && Get(l, "playerData") != null && ((PlayerData)Get(l, "playerData")).Items.Count == 2,
                "Ready character did not load published catalog");
            Check(order.SequenceEqual(new[] { "Test.esp|000800" }) && (string)Get(l, "selectedHair") == "Hair.esp|000801" &&
                ((TextBox)window.FindName("LookName")).Text == "My unfinished look", "Successful character reload discarded user draft");

            ((DispatcherTimer)Get(l, "previewDelay")).Stop(); Set(l, "currentPage", "Maintenance");
            // With previewDelay stopped and the page back on Maintenance, a watcher request made
            // after Begin must keep the catalog stale and the check pending, even though the
            // worker succeeds.
            revision = Begin(l, out full); Call(l, "RequestCatalogCheck", true);
            CompleteRefresh(l, root, profile, job, revision);
            Check((bool)Get(l, "catalogStale") && (bool)Get(l, "catalogNeedsCheck"), "Successful worker erased a later file change");

            // Rewriting .done with a fresh generation makes it disagree with the published
            // pointer. The catalog must stay stale with a mismatch message, and current.json must
            // keep its saved text.
            manifest.generation = Guid.NewGuid().ToString("N");
            CatalogStore.Atomic(job + ".done", CatalogStore.Json().Serialize(manifest));
            revision = Begin(l, out full); CompleteRefresh(l, root, profile, job, revision);
            Check((bool)Get(l, "catalogStale") && Text(window, "CatalogDetail").Contains("не совпадает"),
                "Unrelated done file marked current catalog ready");
            Check(File.ReadAllText(current) == pointerJson, "Completion handler replaced published pointer");

            step = "profile/root isolation";
            // Pointing the store at another profile makes the earlier profile's refresh and check
            // completions foreign. They may queue a check but must not repaint the title. After
            // the profile is restored, a completion for a different root must leave the title
            // alone too.
            var profileTitle = Text(window, "CatalogTitle");
            Set(l, "store", new SettingsStore(root, "Other profile"));
            CompleteRefresh(l, root, profile, job, revision, new IOException("old profile failure"));
            Check(Text(window, "CatalogTitle") == profileTitle && (bool)Get(l, "catalogNeedsCheck") && (bool)Get(l, "catalogStale"),
                "Old profile completion painted new profile");
            revision = Begin(l, out full); CompleteCheck(l, root, profile, revision);
            Check(Text(window, "CatalogTitle") == profileTitle && (bool)Get(l, "catalogNeedsCheck"),
                "Old profile check painted new profile");
            Set(l, "store", new SettingsStore(root, profile));
            revision = Begin(l, out full); CompleteCheck(l, Path.Combine(root, "other-root"), profile, revision);
            Check(Text(window, "CatalogTitle") == profileTitle && (bool)Get(l, "catalogNeedsCheck"),
                "Other installation completion painted current root");

            step = "closed-window completions";
            // previewClosed marks the window as closed. A refresh completion must still clear the
            // job flags, but must leave the visible cancel button and the title untouched.
            Set(l, "previewClosed", true); Set(l, "catalogUpdating", true); Set(l, "maintenanceWorking", true);
            ((Button)window.FindName("CancelCatalog")).Visibility = Visibility.Visible;
            CompleteRefresh(l, root, profile, job, revision, new IOException("closed"));
            Check(Text(window, "CatalogTitle") == profileTitle &&
                ((Button)window.FindName("CancelCatalog")).Visibility == Visibility.Visible &&
                !(bool)Get(l, "catalogUpdating") && !(bool)Get(l, "maintenanceWorking"),
                "Refresh completion touched closed UI or retained job flags");
            // A check completion on the closed window must still clear catalogChecking.
            Set(l, "catalogChecking", true);
            CompleteCheck(l, root, profile, revision);
            Check(!(bool)Get(l, "catalogChecking") && Text(window, "CatalogTitle") == profileTitle, "Check completion touched closed UI");

            Check(order.SequenceEqual(new[] { "Test.esp|000800" }) && (string)Get(l, "selectedHair") == "Hair.esp|000801",
                "Completion branches changed draft");
            // Reached only when every Check has passed. The count comes from the shared counter.
            File.WriteAllText(Path.Combine(reportDirectory, "character-library-ui-tests.txt"),
                "PASS: " + checks + " real WPF completion assertions; queued full checks, watcher races, failed/cancelled refresh, generation validation, profile/root isolation, closed-window callbacks and draft preservation. Synthetic fixture only; no native decoder or live game used.");
        }
        catch (Exception error)
        {
            // The step label identifies the failing stage, followed by the full exception text.
            File.WriteAllText(Path.Combine(reportDirectory, "character-library-ui-tests.txt"), "FAIL at " + step + ": " + error);
            Environment.ExitCode = 1;
        }
        finally
        {
            if (window != null)
            {
                // Resets the dirty and busy flags and empties the pending control and preference
                // maps, so Close runs with no outstanding edits or work recorded.
                if (l != null) { Set(l, "dirty", false); Set(l, "maintenanceWorking", false); ((Dictionary<string,int>)Get(l, "pendingControls")).Clear(); ((Dictionary<string,int>)Get(l, "pendingPreferences")).Clear(); }
                window.Close();
            }
        }
    }
}
