/*
 * Builds a text stamp of file sizes and write times, and runs an end-to-end lifecycle test of
 * Launcher through reflection on its non-public fields and methods. Read turns the caller's paths,
 * each profile's json and save files, and a json journal tree into sorted lines, so comparing two
 * stamps detects external edits. Run drives a real window through startup, repeated activation, an
 * external edit, the controls and character sections, a minimized preview, video pause and stop,
 * unsaved graphics and close. After each phase it asserts the launcher's internal state. The
 * outcome goes to a report file, and a failure also sets the process exit code to 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using WelbeLio;

internal static class LauncherRefreshStamp {
    /// <summary>
    /// Each file becomes "path|length|ticks" plus a newline. A missing file is written as length -1
    /// and ticks 0. Case-insensitive ordinal sorting keeps the stamp independent of enumeration
    /// order, so an unchanged disk yields an equal string.
    /// </summary>
    public static string Read(string root, string[] paths) {
        var result = new System.Text.StringBuilder();
        Action<string> add = delegate(string p) {
            var i = new FileInfo(p);
            result.Append(p).Append('|').Append(i.Exists ? i.Length : -1L).Append('|')
                .Append(i.Exists ? i.LastWriteTimeUtc.Ticks : 0L).Append('\n');
        };
        // Caller paths are sorted too, and a duplicate path appears twice.
        foreach (var p in paths.OrderBy(p => p, StringComparer.OrdinalIgnoreCase)) add(p);
        string profiles = Path.Combine(root, "MO2/profiles");
        // Each profile directory gets its own line, so adding or removing even an empty profile
        // changes the stamp. Only top-level json files and json files in the journal tree below
        // are read; within a profile, only top-level json files and ess files directly in saves.
        if (Directory.Exists(profiles)) foreach (var profile in Directory.GetDirectories(profiles).OrderBy(p => p, StringComparer.OrdinalIgnoreCase)) {
            result.Append(profile).Append('\n');
            foreach (var file in Directory.GetFiles(profile, "*.json").OrderBy(p => p, StringComparer.OrdinalIgnoreCase)) add(file);
            string saves = Path.Combine(profile, "saves");
            if (Directory.Exists(saves)) foreach (var save in Directory.GetFiles(saves, "*.ess").OrderBy(p => p, StringComparer.OrdinalIgnoreCase)) add(save);
        }
        // Forward slashes are converted to the platform separator before combining. The journal is
        // searched recursively.
        string journal = Path.Combine(root, "MO2/overwrite/SKSE/Plugins/StorageUtilData/IxleZo/".Replace('/', Path.DirectorySeparatorChar));
        if (Directory.Exists(journal)) foreach (var file in Directory.GetFiles(journal, "*.json", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.OrdinalIgnoreCase)) add(file);
        return result.ToString();
    }
}

internal static class LauncherLifecycleTests {
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "automated test collects every lifecycle failure")]
    public static void Run(string root) {
        // step names the current phase and appears in the failure report.
        Window window = null; Launcher launcher = null; var log = new List<string>(); string step = "startup";
        try {
            var sw = Stopwatch.StartNew();
            window = Assets.Window();
            launcher = new Launcher(window, root);
            Call(launcher, "Reload");
            sw.Stop(); log.Add("Home initialization (ms): " + sw.ElapsedMilliseconds);
            // Right after Reload, the home section must not have loaded player data, built the
            // preview timer, started catalog monitoring or populated the 3D viewport.
            Check(Get(launcher, "playerData") == null && Get(launcher, "previewDelay") == null, "Home loaded the character catalog/renderer");
            Check(!(bool)Get(launcher, "catalogMonitorStarted") &&
                !((DispatcherTimer)Get(launcher, "catalogTimer")).IsEnabled,
                "Home started a resource scan");
            Check(((Viewport3D)window.FindName("OutfitPreview")).Children.Count == 0, "Hidden mannequin constructed on startup");
            step = "activation";
            Set(launcher, "lifecycleReady", true);
            var initialMods = Get(launcher, "mods");
            int epoch = (int)Get(launcher, "refreshEpoch");
            var elapsed = new List<long>();
            // Each round queues activation twice but times only the synchronous calls. Pump then
            // waits for the queued check to finish. An unchanged mods reference and epoch mean
            // nothing was rebuilt.
            for (int i = 0; i < 12; i++) {
                sw.Restart();
                Call(launcher, "QueueActivation"); Call(launcher, "QueueActivation");
                sw.Stop(); elapsed.Add(sw.ElapsedTicks);
                Pump(() => !(bool)Get(launcher, "activationQueued") && !(bool)Get(launcher, "refreshChecking"));
                Check(ReferenceEquals(initialMods, Get(launcher, "mods")) && (int)Get(launcher, "refreshEpoch") == epoch, "Unchanged activation rebuilt settings");
            }
            log.Add("12 activation callbacks, worst synchronous time (ms): " +
                ((elapsed.Max() * 1000.0 / Stopwatch.Frequency).ToString("F3")));
            Check(Get(launcher, "playerData") == null && Get(launcher, "previewDelay") == null, "Restore loaded wardrobe data");
            step = "external invalidation";
            // A fresh GUID folder in "N" format keeps fixtures from different runs apart.
            // CreateDirectory also creates the parent notes folder that the report is later
            // written into.
            var fixture = Path.Combine(root, "_CodexNotes/launcher-lifecycle-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(fixture);
            var tracked = Path.Combine(fixture, "settings.ini");
            File.WriteAllText(tracked, "before");
            var paths = new[] { tracked };
            // The file grows from 6 to 19 bytes, so the stamps differ even if the write time did
            // not change.
            string before = LauncherRefreshStamp.Read(fixture, paths);
            File.WriteAllText(tracked, "after external edit");
            Check(before != LauncherRefreshStamp.Read(fixture, paths), "External edit not detected");
            // Planting the old stamp makes the next activation see a mismatch, which must replace
            // the mods object.
            Set(launcher, "refreshPaths", paths); Set(launcher, "refreshStamp", before);
            Call(launcher, "QueueActivation");
            Pump(() => !(bool)Get(launcher, "activationQueued") && !(bool)Get(launcher, "refreshChecking"));
            Check(!ReferenceEquals(initialMods, Get(launcher, "mods")), "External edit did not refresh UI");
            step = "controls without wardrobe";
            Click(window, "ControlsTab");
            // The controls tab must create player data with zero items and no preview timer.
            Check(Get(launcher, "playerData") != null && ((PlayerData)Get(launcher, "playerData")).Items.Count == 0 && Get(launcher, "previewDelay") == null, "Controls decoded wardrobe assets");
            var pendingControls = (Dictionary<string, int>)Get(launcher, "pendingControls");
            // A pending key value of 63 for dodge must survive the character upgrade, together
            // with the same controlSettings instance.
            pendingControls["dodge"] = 63; var controlSettings = Get(launcher, "controlSettings");
            step = "first character visit"; Click(window, "NavCharacter");
            // More than 9000 wardrobe items are expected, so this depends on the real game data
            // under root.
            Check(((PlayerData)Get(launcher, "playerData")).Items.Count > 9000 && Get(launcher, "previewDelay") != null, "Lazy wardrobe did not initialize");
            Check(pendingControls["dodge"] == 63 && ReferenceEquals(controlSettings, Get(launcher, "controlSettings")), "Wardrobe upgrade discarded pending keys");
            pendingControls.Clear();
            Check((bool)Get(launcher, "catalogMonitorStarted"), "Character section did not enable catalog monitoring");
            var list = (ListBox)window.FindName("LookLibrary");
            // First throws if every recipe has a problem, and that is reported as a failure at
            // this step.
            list.SelectedItem = list.Items.OfType<LookRecipe>().First(p => p.problem == null);
            var preserved = ((LookRecipe)Call(launcher, "DraftLook")).armors;
            step = "suspended preview"; window.WindowState = WindowState.Minimized;
            Call(launcher, "RefreshAnimation"); Call(launcher, "StartPreview");
            Check(!(bool)Get(launcher, "previewWorking"), "Minimized window started a decoder");
            var scene = (Model3DGroup)Get(launcher, "previewScene");
            var first = scene.Children.First();
            int revision = (int)Get(launcher, "previewRevision");
            // Invoking ShowPreviewResult with the current revision simulates a finished worker.
            // While the window is minimized the result must be stored as deferred, leaving the
            // scene's first child unchanged.
            Call(launcher, "ShowPreviewResult", revision, ((SettingsStore)Get(launcher, "store")).ProfileName, new string[0], 0, 0, null);
            Check(Get(launcher, "previewDeferredResult") != null && ReferenceEquals(first, scene.Children.First()), "Completed worker rebuilt a hidden scene");
            window.WindowState = WindowState.Normal; Call(launcher, "StartPreview");
            // Restoring the window and calling StartPreview must apply the deferred result and
            // record its revision as completed.
            Check(Get(launcher, "previewDeferredResult") == null && (int)Get(launcher, "previewCompletedRevision") == revision, "Deferred preview did not resume");
            step = "cached scene on restore";
            first = scene.Children.First();
            var playerData = Get(launcher, "playerData");
            epoch = (int)Get(launcher, "refreshEpoch");
            // Five activations with nothing changed must keep the same scene child, player data,
            // preview revision and refresh epoch.
            for (int i = 0; i < 5; i++) {
                Call(launcher, "QueueActivation");
                Pump(() => !(bool)Get(launcher, "activationQueued") && !(bool)Get(launcher, "refreshChecking"));
            }
            Check(ReferenceEquals(first, scene.Children.First()) && ReferenceEquals(playerData, Get(launcher, "playerData")) && revision == (int)Get(launcher, "previewRevision") && epoch == (int)Get(launcher, "refreshEpoch"), "Restore replaced a cached scene/data");
            Check(preserved.SequenceEqual(((LookRecipe)Call(launcher, "DraftLook")).armors), "Restore lost outfit draft");
            step = "navigation with queued preview";
            // A preview queued just before switching to Home must neither start decoding nor leave
            // its delay timer running.
            Call(launcher, "RefreshPreview"); Click(window, "NavHome"); Call(launcher, "StartPreview");
            Check(!(bool)Get(launcher, "previewWorking") && !((DispatcherTimer)Get(launcher, "previewDelay")).IsEnabled, "Hidden section decoded a model");
            step = "video pause/resume";
            Call(launcher, "StartVideo");
            var video = (MediaElement)window.FindName("HeroVideo");
            var source = video.Source;
            Check(source != null, "Video not prepared");
            // Pausing and resuming must keep the same Source object, while StopAnimation must
            // clear it.
            Call(launcher, "PauseVideo");
            Check((bool)Get(launcher, "videoPaused") && ReferenceEquals(source, video.Source), "Pause released the video source");
            Call(launcher, "StartVideo");
            Check(!(bool)Get(launcher, "videoPaused") && ReferenceEquals(source, video.Source), "Resume reopened the video source");
            Call(launcher, "StopAnimation");
            Check(video.Source == null, "Game/close path retained the decoder");
            // Changing quality and resolution makes the settings dirty. A fake stamp then forces
            // an external-change mismatch, which must not replace mods while unsaved edits exist.
            step = "dirty state"; var quality1 = (RadioButton)window.FindName("Quality1"); quality1.IsChecked = true;
            ((ComboBox)window.FindName("Resolution")).SelectedIndex = 0;
            Set(launcher, "refreshStamp", "changed externally"); initialMods = Get(launcher, "mods");
            Call(launcher, "QueueActivation");
            Pump(() => !(bool)Get(launcher, "activationQueued"));
            Check(ReferenceEquals(initialMods, Get(launcher, "mods")) && (bool)Get(launcher, "dirty"), "External refresh discarded unsaved graphics");
            Click(window, "Discard"); Call(launcher, "DiscardExtras");
            window.Close();
            // After Close, the main and catalog timers must be stopped and lifecycleClosed set.
            Check(!((DispatcherTimer)Get(launcher, "timer")).IsEnabled && !((DispatcherTimer)Get(launcher, "catalogTimer")).IsEnabled && (bool)Get(launcher, "lifecycleClosed"), "Window close left background timers alive");
            log.Insert(0, "PASS: lazy character/catalog/renderer; lightweight controls; coalesced activation; external changes; pending keys/outfit/graphics preserved; hidden preview deferred; cached scene retained; video source reused and released on close; timers stopped.");
            // The PASS summary is inserted before the collected measurements.
            File.WriteAllLines(Path.Combine(root, "_CodexNotes/launcher-lifecycle-tests.txt"), log);
        } catch (Exception error) {
            // The report holds the failing step, the full exception text and then the log lines
            // gathered so far.
            File.WriteAllText(Path.Combine(root, "_CodexNotes/launcher-lifecycle-tests.txt"), "FAIL at " + step + ": " + error + "\n" + string.Join("\n", log));
            Environment.ExitCode = 1;
        } finally {
            if (window != null) {
                try {
                    // Clears the dirty flag and both pending dictionaries before the final Close.
                    // Any error here is swallowed, including when the window is already closed.
                    if (launcher != null) { Set(launcher, "dirty", false); ((Dictionary<string, int>)Get(launcher, "pendingControls")).Clear(); ((Dictionary<string, int>)Get(launcher, "pendingPreferences")).Clear(); }
                    window.Close();
                } catch { }
            }
        }
    }

    /// <summary>
    /// A field or method missing under the given name makes GetField or GetMethod return null, so
    /// the following call throws and the failure is reported. Exceptions thrown inside an invoked
    /// method arrive wrapped in TargetInvocationException.
    /// </summary>
    static readonly System.Reflection.BindingFlags Flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
    static object Get(Launcher l, string n) { return typeof(Launcher).GetField(n, Flags).GetValue(l); }
    static void Set(Launcher l, string n, object value) { typeof(Launcher).GetField(n, Flags).SetValue(l, value); }
    static object Call(Launcher l, string n, params object[] args) { return typeof(Launcher).GetMethod(n, Flags).Invoke(l, args); }
    static void Check(bool ok, string message) { if (!ok) throw new Exception(message); }
    /// <summary>
    /// Runs a nested dispatcher frame so queued launcher work executes while waiting. A 20 ms timer
    /// polls the predicate and exits when it is true or after the deadline, 20 s by default. The
    /// final Check turns a timeout into a failure.
    /// </summary>
    static void Pump(Func<bool> done, int seconds = 20) {
        var frame = new DispatcherFrame();
        var end = DateTime.UtcNow.AddSeconds(seconds);
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
        timer.Tick += delegate {
            if (done() || DateTime.UtcNow >= end) { timer.Stop(); frame.Continue = false; }
        };
        timer.Start(); Dispatcher.PushFrame(frame);
        Check(done(), "Dispatcher work timed out");
    }
    /// <summary>
    /// Raises ClickEvent directly so handlers run without real input. The cast throws if the named
    /// element is not a Button.
    /// </summary>
    static void Click(Window w, string name) {
        ((Button)w.FindName(name)).RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Button.ClickEvent));
    }
}
