/*
 * Runs the launcher executable as real child processes inside an isolated test folder and checks
 * what they record. LauncherEntryProcessTests.Run builds a session folder holding a placeholder
 * installation and a downloaded copy of the current executable. For each of three operations it
 * writes child.json and starts that copy with the child flag. In a child,
 * LauncherEntryProcessContext.Initialize validates the request and its paths and fills the static
 * fields; only then does Record append tab-separated event lines under the session's events
 * folder. RunWindow drives a hidden window through installer completion and owner restart, and the
 * parent then checks the merged events for counts, order, hashes and shortcuts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;

internal static class LauncherEntryProcessContext
{
    internal const string Flag = "--entry-process-child";
    /// <summary>
    /// Every fixture path must resolve strictly below this folder; FixturePath enforces it.
    /// </summary>
    internal const string Boundary = @"F:\VelrelixWorkspace\TestInstallations";
    /// <summary>
    /// All four fields are assigned together at the end of Initialize, and a non-null config is
    /// what makes Active true.
    /// </summary>
    private static string config, session, root, operation;
    internal static bool Active { get { return config != null; } }
    internal static string Root { get { return root; } }

    internal sealed class Request { public string Magic, Operation; }

    /// <summary>
    /// The parent gets a trailing backslash before the prefix test, so a sibling or the parent
    /// itself does not count. With parent F:\A: F:\A\b passes, while F:\AB and F:\A fail.
    /// Comparison ignores case.
    /// </summary>
    private static bool Below(string path, string parent)
    {
        return Path.GetFullPath(path).StartsWith(
            Path.GetFullPath(parent).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the full path only if it lies under Boundary and no existing component, from the
    /// path itself up to the drive root, is a reparse point. Components that do not exist yet are
    /// skipped.
    /// </summary>
    internal static string FixturePath(string path)
    {
        string full = Path.GetFullPath(path);
        if (!Path.IsPathRooted(path) || !Below(full, Boundary))
            throw new IOException("Process test requires an isolated TestInstallations child.");
        // GetDirectoryName returns null at the root, which ends the walk.
        for (string c = full; !string.IsNullOrEmpty(c); c = Path.GetDirectoryName(c))
            if ((File.Exists(c) || Directory.Exists(c)) && (File.GetAttributes(c) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Process fixture cannot use reparse points.");
        return full;
    }

    internal static void Initialize(string file)
    {
        // A process may initialize only once; a second call throws rather than replacing the
        // stored session.
        if (Active) throw new IOException("Process fixture already initialized.");
        file = FixturePath(file);
        // The request file must be named child.json and be at most 1024 bytes.
        if (Path.GetFileName(file) != "child.json" || !File.Exists(file) || new FileInfo(file).Length > 1024)
            throw new IOException("Invalid process fixture request.");
        Request request = DistributionProtocol.Json.Deserialize<Request>(File.ReadAllText(file));
        // The magic string and an operation of none, close or button are both required; anything
        // else, including a null result, is rejected.
        if (request == null || request.Magic != "velrelix-entry-process-fixture-v1" ||
            !(new[] { "none", "close", "button" }).Contains(request.Operation))
            throw new IOException("Invalid process fixture operation.");
        // The session is the folder holding child.json, and the installation root is a fixed child
        // folder of it.
        string sessionValue = Path.GetDirectoryName(file);
        string rootValue = FixturePath(Path.Combine(sessionValue, "Установленная сборка"));
        string exePath = FixturePath(Assembly.GetExecutingAssembly().Location);
        // The running executable may sit anywhere under the session, so both the downloaded copy
        // and a runtime copy inside the root pass. The marker file must also exist.
        if (!Below(exePath, sessionValue) || !Directory.Exists(rootValue) ||
            !File.Exists(Path.Combine(sessionValue, "fixture-only.txt")))
            throw new IOException("The executable does not belong to this fixture.");
        // Fields are set only after every check passes, so a failed Initialize leaves the process
        // inactive and Record silent.
        config = file; session = sessionValue; root = rootValue; operation = request.Operation;
        Record("entered", exePath + " | cwd=" + Environment.CurrentDirectory);
    }

    /// <summary>
    /// Compares full paths with trailing backslashes trimmed and case ignored. It is always false
    /// when the context is inactive.
    /// </summary>
    internal static bool ForRoot(string value)
    {
        return Active && Path.GetFullPath(value).TrimEnd('\\')
            .Equals(root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
    }

    internal static string Arguments(string value)
    {
        // Relaunches from a fixture child carry the same flag and request file, but only for the
        // fixture root.
        if (!ForRoot(value)) throw new IOException("Process-test context must not leave its fixture root.");
        return "--entry-process-child \"" + config + "\"";
    }

    /// <summary>
    /// Shortcut creation is redirected to Desktop, Programs and Markers folders inside the session
    /// instead of the user's real folders.
    /// </summary>
    internal static string Shortcuts(string value, bool repair)
    {
        if (!ForRoot(value)) throw new IOException("Shortcut fixture root changed.");
        return LauncherShortcuts.EnsureAt(value, Path.Combine(session, "Desktop"),
            Path.Combine(session, "Programs"), Path.Combine(session, "Markers"), repair);
    }

    /// <summary>
    /// Each event is one line: round-trip UTC timestamp, process id, kind and detail, separated by
    /// tabs. Carriage returns and newlines in the detail become spaces, so a line never splits.
    /// Each process appends to its own file named by its id.
    /// </summary>
    internal static void Record(string kind, string detail)
    {
        if (!Active) return;
        string directory = Path.Combine(session, "events");
        Directory.CreateDirectory(directory);
        string line = DateTime.UtcNow.ToString("o") + "\t" + Process.GetCurrentProcess().Id + "\t" + kind + "\t" +
            (detail ?? "").Replace('\r', ' ').Replace('\n', ' ');
        File.AppendAllText(Path.Combine(directory, Process.GetCurrentProcess().Id + ".txt"),
            line + Environment.NewLine, new UTF8Encoding(false));
    }

    /// <summary>
    /// Records the error under the given kind and sets exit code 1. It returns true only when a
    /// fixture is active, so callers can tell whether the failure was handled here.
    /// </summary>
    internal static bool Failure(string kind, Exception error)
    {
        if (!Active) return false;
        Record(kind, error.ToString()); Environment.ExitCode = 1; return true;
    }

    /// <summary>
    /// Returns the restart root that the controller holds after the window closes.
    /// </summary>
    internal static string RunWindow()
    {
        var app = new Application();
        // A 1x1 borderless window placed far off screen, not in the taskbar and not activated,
        // gives WPF a real window to run and close.
        var window = new Window { Width = 1, Height = 1, Left = -10000, Top = -10000,
            ShowInTaskbar = false, ShowActivated = false, WindowStyle = WindowStyle.None,
            Content = new System.Windows.Controls.TextBlock { Text = "Isolated launcher process fixture" } };
        // The controller is created without running its constructor, and its private window field
        // is then set by reflection.
        var controller = (Launcher)System.Runtime.Serialization.FormatterServices.
            GetUninitializedObject(typeof(Launcher));
        typeof(Launcher).GetField("window", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(controller, window);
        // Closing the window sets the controller's private releaseClosed flag and records
        // ui-closed, which RunChild counts.
        window.Closed += delegate { typeof(Launcher).GetField("releaseClosed", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(controller, true); Record("ui-closed", ""); };
        string restartMarker = Path.Combine(session, "restart-issued.txt");
        Exception failure = null;
        window.Loaded += delegate
        {
            // Queued at ApplicationIdle after Loaded, so the steps run once the window is up and
            // the dispatcher is idle.
            window.Dispatcher.BeginInvoke(new Action(delegate
            {
            try
            {
            Record("ui-open", Assembly.GetExecutingAssembly().Location + " | cwd=" + Environment.CurrentDirectory);
            // The marker file separates the first UI run from a restarted one. Its presence, or
            // the none operation, just closes the window, which yields one UI run for none and two
            // for the others.
            if (operation == "none" || File.Exists(restartMarker)) { window.Close(); return; }
            File.WriteAllText(restartMarker, operation);
            var installer = new DistributionWindow(root) { Owner = window };
            int loaded = 0;
            installer.Loaded += delegate { loaded++; };
            installer.Complete(root, "", false);
            if (operation == "button")
            {
                // The private launch button is read by reflection and a Click event is raised on
                // it, which exercises the button's handler.
                var launch = (System.Windows.Controls.Button)typeof(DistributionWindow)
                    .GetField("launch", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(installer);
                launch.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            }
            else installer.Close();
            // Either path must leave the installer's RestartRoot equal to the fixture root.
            if (loaded != 0 || installer.RestartRoot != root) throw new IOException("Completed updater did not request its owner restart.");
            Record("request-restart", operation);
            // Invokes the controller's private CloseForRestart with the installer's root, then
            // requires the controller to keep that root.
            typeof(Launcher).GetMethod("CloseForRestart", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(controller, new object[] { installer.RestartRoot });
            if (controller.RestartRoot != root) throw new IOException("Owner close lost the restart request.");
            }
            catch (Exception error) { failure = error; window.Close(); }
            }), DispatcherPriority.ApplicationIdle);
        };
        app.Run(window);
        if (failure != null) throw new IOException("Process UI fixture failed.", failure);
        return controller.RestartRoot;
    }
}

internal static class LauncherEntryProcessTests
{
    /// <summary>
    /// Native DeviceIoControl import, used only by Sparse on the new file's handle.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(Microsoft.Win32.SafeHandles.SafeFileHandle handle,
        uint code, IntPtr input, uint inputSize, IntPtr output, uint outputSize, out uint returned, IntPtr overlapped);
    private static void Check(bool value, string message) { if (!value) throw new IOException(message); }
    private static string Hash(string file)
    {
        // Digest of the file contents; Run compares these to prove launcher copies are
        // byte-identical.
        using (FileStream stream = File.OpenRead(file)) return VideoAsset.Digest(stream);
    }
    private static void Put(string root, string relative, string value)
    {
        // The relative path is resolved under root by FileTransaction.Within. Parent folders are
        // created, and text is written as UTF-8 without a byte-order mark.
        string path = FileTransaction.Within(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, value, new UTF8Encoding(false));
    }
    /// <summary>
    /// Creates a file of the requested length without writing its bytes. CreateNew makes an
    /// existing file an error.
    /// </summary>
    private static void Sparse(string path, long length, bool plugin)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
        {
            uint returned;
            // If the control call fails, the method throws before SetLength, so a full-size file
            // is never allocated.
            if (!DeviceIoControl(stream.SafeFileHandle, 0x000900C4u, IntPtr.Zero, 0, IntPtr.Zero, 0, out returned, IntPtr.Zero))
                throw new IOException("Sparse fixture unavailable; refusing a bulk placeholder allocation.");
            stream.SetLength(length);
            // Plugin placeholders get a 24-byte header at offset 0. The position is still at the
            // start after SetLength, and the length stays the same.
            if (plugin)
            {
                byte[] header = new byte[24];
                Encoding.ASCII.GetBytes("TES4").CopyTo(header, 0);
                stream.Write(header, 0, header.Length);
            }
        }
    }
    /// <summary>
    /// Recursive copy that overwrites existing files. Every file-system call goes through
    /// FileTransaction.NativePath.
    /// </summary>
    private static void CopyFixtureTree(string source, string target)
    {
        Directory.CreateDirectory(FileTransaction.NativePath(target));
        foreach (string file in Directory.GetFiles(FileTransaction.NativePath(source)))
            File.Copy(FileTransaction.NativePath(file), FileTransaction.NativePath(Path.Combine(target, Path.GetFileName(file))), true);
        foreach (string child in Directory.GetDirectories(FileTransaction.NativePath(source)))
            CopyFixtureTree(child, Path.Combine(target, Path.GetFileName(child)));
    }
    /// <summary>
    /// Builds a placeholder installation that must pass VerifyInstalled. Only the game executable
    /// entry gets real bytes; every other game file is sparse at its declared size.
    /// </summary>
    private static void Ready(string root, string gameSource, string executable, string fixtureRoot)
    {
        string profile = "IxleZo - Process fixture";
        Directory.CreateDirectory(root);
        foreach (DistributionGameFile game in DistributionSetup.GameFiles())
        {
            string destination = FileTransaction.Within(root, game.Path);
            if (game.Path.Equals("SkyrimSE.exe", StringComparison.OrdinalIgnoreCase))
                File.Copy(gameSource, destination);
            else
            {
                string extension = Path.GetExtension(destination).ToLowerInvariant();
                Sparse(destination, game.Size, extension == ".esm" || extension == ".esp" || extension == ".esl");
            }
        }
        string source = Path.Combine(fixtureRoot, "_CodexNotes/combat-choice-20261009/fixtures/" +
            "798a00fa0ab14f939990d615dd4d1979");
        // The second tree is copied over the first, so files with the same names come from the
        // fixture root.
        CopyFixtureTree(Path.Combine(source, "MO2/mods"), Path.Combine(root, "MO2/mods"));
        CopyFixtureTree(Path.Combine(fixtureRoot, "MO2/mods"), Path.Combine(root, "MO2/mods"));
        // Data files from the source overwrite the start of matching sparse files. Check keeps
        // them no longer than those files, so declared sizes stay intact; files with no sparse
        // counterpart are written whole.
        foreach (string file in Directory.GetFiles(Path.Combine(source, "Data")))
        {
            string destination = Path.Combine(root, "Data", Path.GetFileName(file));
            byte[] header = File.ReadAllBytes(file);
            if (File.Exists(destination))
            {
                using (FileStream stream = new FileStream(destination, FileMode.Open, FileAccess.Write, FileShare.None))
                {
                    Check(stream.Length >= header.Length, "Plugin-header fixture exceeds sparse game file size");
                    stream.Write(header, 0, header.Length);
                }
            }
            else File.WriteAllBytes(destination, header);
        }
        File.Copy(Path.Combine(source, "Skyrim.ccc"), Path.Combine(root, "Skyrim.ccc"), true);
        // The config passes through OrganizerLaunchConfig.Ensure before it is written, with the
        // profile name stored as the selected profile.
        Put(root, "MO2/ModOrganizer.ini", OrganizerLaunchConfig.Ensure("[General]\r\n" +
            "selected_profile=@ByteArray(" + profile + ")\r\n", root));
        Put(root, "_CodexNotes/launcher-profile.txt", profile);
        LauncherHostTests.OfficialFixture(root, fixtureRoot, profile);
        Directory.CreateDirectory(Path.Combine(root, "MO2/overwrite"));
        SettingsStore candidate = new SettingsStore(root, profile);
        // Settings targets are filled only when missing, so files already placed by the earlier
        // steps are kept.
        foreach (string key in candidate.Targets)
            if (!File.Exists(candidate.At(key))) Put(root, key, "; isolated fixture\r\n");
        // One settings file per distinct option file, except the excluded one. One file gets real
        // gameplay content, and MCM files also get a defaults file.
        foreach (string file in ModSettings.Options.Where(o => o.File != "IxleZo/SeranaVoice")
            .Select(o => o.File).Distinct())
        {
            Put(root, "MO2/mods/Personal Settings/" + file,
                file == "Interface/skyhud/skyhud.txt" ? "[Gameplay]\r\nbHideStealthMeter=0\r\n" : "; isolated setting fixture\r\n");
            if (ModSettings.IsMcm(file))
                Put(root, "MO2/mods/Personal Settings/" + ModSettings.DefaultFile(file), "; isolated defaults\r\n");
        }
        File.Copy(executable, Path.Combine(root, "WELBELIO.exe"));
        DistributionSetup.VerifyInstalled(root);
        // The finished fixture must need no legacy profile repair and must be accepted by
        // CanUseInstalledLauncher.
        Check(LegacyStandardProfile.Preview(root) == null && LauncherHost.CanUseInstalledLauncher(root),
            "Canonical process fixture requires unexpected repair");
    }
    private static string[] Events(string session)
    {
        string directory = Path.Combine(session, "events");
        if (!Directory.Exists(directory)) return new string[0];
        // Lines from all per-process files are merged and sorted ordinally. Because every line
        // starts with a round-trip UTC timestamp of the same shape, this orders events across
        // processes by time.
        return Directory.GetFiles(directory, "*.txt").SelectMany(File.ReadAllLines)
            .OrderBy(s => s, StringComparer.Ordinal).ToArray();
    }
    /// <summary>
    /// The third tab field is the event kind written by Record.
    /// </summary>
    private static string Kind(string line) { return line.Split('\t')[2]; }
    /// <summary>
    /// Starts the executable in its own folder, hidden. It polls events every 100 ms for up to 50
    /// seconds and fails at once on any kind ending in error or any mutex-blocked.
    /// </summary>
    private static void RunChild(string executable, string session, int expectedUi)
    {
        string request = Path.Combine(session, "child.json");
        var info = new ProcessStartInfo(executable, "--entry-process-child \"" + request + "\"")
        { WorkingDirectory = Path.GetDirectoryName(executable), UseShellExecute = false,
            WindowStyle = ProcessWindowStyle.Hidden };
        using (Process child = Process.Start(info))
        {
            Check(child != null, "Unable to start the isolated executable.");
            DateTime deadline = DateTime.UtcNow.AddSeconds(50); string[] events = new string[0];
            while (DateTime.UtcNow < deadline)
            {
                events = Events(session);
                Check(!events.Any(l => Kind(l).EndsWith("error") || Kind(l) == "mutex-blocked"), "Process fixture failed: " + string.Join("\n", events));
                // Finishes early only when ui-closed and done each reach expectedUi and the child
                // has exited. The check after the loop turns a timeout into a failure that lists
                // the events.
                if (events.Count(l => Kind(l) == "ui-closed") == expectedUi &&
                    events.Count(l => Kind(l) == "done") == expectedUi && child.HasExited) break;
                Thread.Sleep(100);
            }
            Check(events.Count(l => Kind(l) == "ui-closed") == expectedUi && events.Count(l => Kind(l) == "done") == expectedUi,
                "Process smoke timed out: " + string.Join("\n", events));
            Check(child.WaitForExit(5000) && child.ExitCode == 0, "Entry process did not exit successfully.");
            // Every process that recorded entered must exit within 5 seconds. GetProcessById
            // throws ArgumentException for one that is already gone, which counts as exited.
            foreach (string line in events.Where(l => Kind(l) == "entered"))
            {
                int childPid = int.Parse(line.Split('\t')[1]);
                try
                {
                    using (Process extra = Process.GetProcessById(childPid))
                        Check(extra.WaitForExit(5000), "Fixture child did not exit: " + childPid);
                }
                catch (ArgumentException) { }
            }
        }
    }
    /// <summary>
    /// Both redirected shortcuts must point at the canonical executable in the root, with no
    /// arguments and the root as working directory.
    /// </summary>
    private static void CheckLinks(string session, string root)
    {
        foreach (string folder in new[] { "Desktop", "Programs" })
        {
            var link = LauncherShortcuts.InspectForTest(Path.Combine(session, folder, "WELBELIO.lnk"));
            Check(link.Target.Equals(Path.Combine(root, "WELBELIO.exe"), StringComparison.OrdinalIgnoreCase) &&
                link.Arguments == "" && link.Directory.Equals(root, StringComparison.OrdinalIgnoreCase),
                "Actual process created an incorrect shortcut.");
        }
    }
    public static void Run(string fixtureRoot)
    {
        fixtureRoot = LauncherEntryProcessContext.FixturePath(fixtureRoot);
        string output = Path.Combine(fixtureRoot, "_CodexNotes/launcher-entry-process-tests.txt");
        // Report lines accumulate here and are written in the finally block, whether or not the
        // run passes.
        var lines = new System.Collections.Generic.List<string>(); string session = null;
        try
        {
            fixtureRoot = LauncherEntryProcessContext.FixturePath(fixtureRoot);
            Directory.CreateDirectory(Path.GetDirectoryName(output));
            Check(!LauncherEntryProcessContext.Active, "Process parent must not be a fixture child.");
            // If the named mutex can be opened, the run stops. WaitHandleCannotBeOpenedException
            // means it is absent, and the test continues.
            try { using (Mutex.OpenExisting("Local\\IxleZoLauncher23")) throw new IOException("Close the launcher before process smoke; the production mutex is already present."); }
            catch (WaitHandleCannotBeOpenedException) { }
            string gameSource = Path.Combine(fixtureRoot, "inputs/SkyrimSE.exe");
            // The copied game executable must be one LaunchSetup.Identify recognizes, meaning a
            // non-negative result.
            Check(File.Exists(gameSource) && LaunchSetup.Identify(File.ReadAllBytes(gameSource)) >= 0,
                "Provide a read-only copied supported game executable in fixture inputs.");
            string executable = Assembly.GetExecutingAssembly().Location;
            // A new GUID folder per run keeps sessions apart.
            session = Path.Combine(fixtureRoot, "entry-process-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(session);
            // Initialize refuses to run without this marker file.
            Put(session, "fixture-only.txt", "No playable installation. Sparse files are only size/header fixtures.");
            string fixtureRootW = Path.Combine(session, "Установленная сборка");
            Ready(fixtureRootW, gameSource, executable, fixtureRoot);
            string downloaded = Path.Combine(session, "Загрузки", "WelbeLio.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(downloaded));
            File.Copy(executable, downloaded);
            string canonical = Path.Combine(fixtureRootW, "WELBELIO.exe");
            string originalHash = Hash(canonical);
            foreach (string operation in new[] { "none", "close", "button" })
            {
                string events = Path.Combine(session, "events");
                // Earlier events are moved aside so each operation's counts start from zero.
                // Deleting the restart marker makes the first UI run in each operation take the
                // restart path.
                if (Directory.Exists(events)) Directory.Move(events, Path.Combine(session, "events-before-" + operation));
                string issued = Path.Combine(session, "restart-issued.txt");
                if (File.Exists(issued)) File.Delete(issued);
                Put(session, "child.json", DistributionProtocol.Json.Serialize(new LauncherEntryProcessContext.Request
                { Magic = "velrelix-entry-process-fixture-v1", Operation = operation }));
                // none expects one UI run and one done; close and button expect two of each,
                // because of the restart.
                RunChild(downloaded, session, operation == "none" ? 1 : 2);
                string[] observed = Events(session);
                // The entered count is exact: 3 for none and 5 otherwise, so an extra process, as
                // from a forwarding loop, or a skipped stage fails.
                Check(observed.Count(l => Kind(l) == "entered") == (operation == "none" ? 3 : 5),
                    "Unexpected forwarding loop or missing stage.");
                // The runtime copy is named from the first 16 characters of the canonical
                // launcher's hash, and both must still hash to the original.
                string runtime = Path.Combine(fixtureRootW, "IxleZo", "Runtime",
                    "WelbeLio-" + originalHash.Substring(0, 16) + ".exe");
                Check(Hash(runtime) == originalHash && Hash(canonical) == originalHash, "Runtime isolation changed launcher bytes.");
                // Every UI run must come from the runtime copy, with its own folder as working
                // directory.
                Check(observed.Where(l => Kind(l) == "ui-open").All(l => l.Contains(runtime + " | cwd=" + Path.GetDirectoryName(runtime))),
                    "UI ran beside game proxy DLLs or with game working directory.");
                if (operation != "none")
                {
                    // FindIndex returns first occurrences in the sorted events; the request must
                    // come before mutex release, and release before the restart spawn.
                    int requested = Array.FindIndex(observed, l => Kind(l) == "request-restart");
                    int released = Array.FindIndex(observed, l => Kind(l) == "mutex-released");
                    int spawned = Array.FindIndex(observed, l => Kind(l) == "restart-spawned");
                    Check(requested >= 0 && released > requested && spawned > released,
                        "Restart preceded owner close/mutex release.");
                }
                CheckLinks(session, fixtureRootW);
                lines.Add("PASS actual processes: downloaded EXE -> canonical root -> verified runtime; " + operation +
                    " completion; real mutex and WPF close; valid COM links; all fixture processes exit.");
            }
            lines.Add("LIMIT: sparse/header/settings fixture is not a playable installation. Full main-window services, installer Loaded/network, actual update download and ordinary no-argument remembered-location lookup are not exercised. Real production routing, OpenLauncher/VerifyInstalled, completion handlers, CloseForRestart, mutex release and Process.Start are exercised. Old 2.3.21 cannot gain new hooks until a new process starts.");
            lines.Add("ALL PASS");
            lines.Add(session);
        }
        catch (Exception error) { lines.Add("FAIL: " + error); Environment.ExitCode = 1; }
        finally
        {
            // Cleanup kills any recorded process other than this one that is still running from an
            // executable under the session folder. Already-exited or inaccessible processes are
            // skipped through the caught exceptions.
            if (session != null && Directory.Exists(session))
                foreach (string line in Events(session).Where(l => Kind(l) == "entered"))
                {
                    int pid;
                    if (!int.TryParse(line.Split('\t')[1], out pid) || pid == Process.GetCurrentProcess().Id) continue;
                    try { using (Process child = Process.GetProcessById(pid))
                            if (!child.HasExited && child.MainModule.FileName.StartsWith(session + "\\", StringComparison.OrdinalIgnoreCase)) { child.Kill(); child.WaitForExit(5000); } }
                    catch (ArgumentException) { } catch (InvalidOperationException) { }
                }
            Directory.CreateDirectory(Path.GetDirectoryName(output));
            File.WriteAllLines(output, lines, new UTF8Encoding(false));
        }
    }
}
