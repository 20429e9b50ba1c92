/// <summary>
/// Checks the DLL presence lookup, the launch session rules and cancelled startup against a
/// throwaway folder. Check throws on the first false condition and otherwise bumps a static
/// counter, which Run resets and returns; each section appends one PASS line to results. Session
/// cases feed fixed UTC times and name arrays straight into Begin and Observe, so no real processes
/// are scanned. Prerequisites writes placeholder files that are only checked for presence.
/// </summary>
internal static class RfadStartupRegressionTests
{
    /// <summary>
    /// The two file names EnsureAt must find; error messages are checked for exactly these strings.
    /// </summary>
    private const string Audio = "X3DAudio1_7.dll";
    private const string Input = "XINPUT1_3.dll";
    /// <summary>
    /// Stands for a scan that found no watched process.
    /// </summary>
    private static readonly string[] Empty = new string[0];
    private static int checks;

    /// <summary>
    /// Counts only passing conditions. The message becomes the exception text of the first failure,
    /// which stops the run.
    /// </summary>
    private static void Check(bool value, string message)
    {
        if (!value)
        {
            throw new System.Exception(message);
        }
        checks++;
    }

    /// <summary>
    /// Passes only when Begin throws InvalidOperationException; any other exception escapes.
    /// </summary>
    private static void RejectBegin(RfadSession session, System.DateTime now, string message)
    {
        bool rejected = false;
        try
        {
            session.Begin(now);
        }
        catch (System.InvalidOperationException)
        {
            rejected = true;
        }
        Check(rejected, message);
    }

    /// <summary>
    /// Expects EnsureAt to throw IOException and returns its message for content checks. A normal
    /// return fails the run, and other exception types escape.
    /// </summary>
    private static string Missing(string root, string system, string windows, string path)
    {
        try
        {
            RfadPrerequisites.EnsureAt(root, system, windows, path);
        }
        catch (System.IO.IOException exception)
        {
            return exception.Message;
        }
        throw new System.Exception("Missing DirectX dependency was accepted.");
    }

    /// <summary>
    /// Writes text, not a library, under the DLL's name, because the lookup is checked for file
    /// presence only.
    /// </summary>
    private static void Dll(string directory, string name)
    {
        System.IO.Directory.CreateDirectory(directory);
        System.IO.File.WriteAllText(System.IO.Path.Combine(directory, name),
            "fixture only: not a native DLL",
            new System.Text.UTF8Encoding(false));
    }

    private static void Pair(string directory)
    {
        Dll(directory, Audio);
        Dll(directory, Input);
    }

    /// <summary>
    /// Each case gets its own subfolder, so files placed for one case cannot satisfy another.
    /// </summary>
    private static string Area(string fixture, string name)
    {
        string path = System.IO.Path.Combine(fixture, name);
        System.IO.Directory.CreateDirectory(path);
        return path;
    }

    private static void Prerequisites(
        string fixture, System.Collections.Generic.List<string> results)
    {
        string root = Area(fixture, "missing-root");
        string system = Area(fixture, "missing-system");
        string windows = Area(fixture, "missing-windows");
        // All three folders are empty and the search path is null, so both names, the installer
        // link and the setup program name must appear. Later calls pass an empty path, which
        // covers that form too.
        string missingBoth = Missing(root, system, windows, null);
        Check(missingBoth.Contains(Audio) && missingBoth.Contains(Input),
              "Missing-both error omitted a required DLL.");
        Check(missingBoth.Contains("https://www.microsoft.com/ru-ru/download/details.aspx?id=8109") &&
              missingBoth.Contains("DXSETUP.exe"),
              "Missing DirectX error omitted the official installer and setup instructions.");
        // With the input file only in the system folder, the message must name just the audio
        // file.
        Dll(system, Input);
        string missingAudio = Missing(root, system, windows, "");
        Check(missingAudio.Contains(Audio) && !missingAudio.Contains(Input),
              "Audio-only failure did not name only the missing audio DLL.");
        // The input file is removed and audio is placed in the root, so the reverse message must
        // name only the input file.
        System.IO.File.Delete(System.IO.Path.Combine(system, Input));
        Dll(root, Audio);
        string missingInput = Missing(root, system, windows, "");
        Check(missingInput.Contains(Input) && !missingInput.Contains(Audio),
              "Input-only failure did not name only the missing input DLL.");
        // Root and system are emptied again because later cases reuse them as folders that hold
        // nothing.
        System.IO.File.Delete(System.IO.Path.Combine(root, Audio));
        results.Add("PASS missing-both, missing-audio-only and missing-input-only errors identify only absent files and link to Microsoft DirectX June 2010 / DXSETUP.exe.");

        string localFixture = Area(fixture, "local-dlls");
        Pair(localFixture);
        // Records every file's bytes, so the check below proves EnsureAt neither edits nor adds
        // files in a folder it accepts.
        var before = System.Linq.Enumerable.ToDictionary(
            System.IO.Directory.GetFiles(localFixture),
            p => p, System.IO.File.ReadAllBytes);
        RfadPrerequisites.EnsureAt(localFixture, system, windows, "");
        Check(System.Linq.Enumerable.All(before,
                  p => System.Linq.Enumerable.SequenceEqual(
                      p.Value, System.IO.File.ReadAllBytes(p.Key))) &&
              System.IO.Directory.GetFiles(localFixture).Length == before.Count,
              "Presence preflight changed local DLL fixtures.");
        string systemFixture = Area(fixture, "system-dlls");
        Pair(systemFixture);
        RfadPrerequisites.EnsureAt(root, systemFixture, windows, "");
        // Check(true) only counts the case. The real assertion is that EnsureAt above returned,
        // since a throw would escape Run; the same holds for the similar checks below.
        Check(true, "System directory DLLs rejected.");
        string windowsRoot = Area(fixture, "windows-dlls");
        // Audio goes in the Windows System subfolder and input directly in the Windows folder, so
        // one call covers both locations.
        Dll(System.IO.Path.Combine(windowsRoot, "System"), Audio);
        Dll(windowsRoot, Input);
        RfadPrerequisites.EnsureAt(root, system, windowsRoot, "");
        Check(true, "Windows or legacy System search location rejected.");
        string pathFolder = Area(fixture, "path folder");
        Pair(pathFolder);
        // Blank entries around the separators and a quoted folder whose name contains a space must
        // still resolve.
        RfadPrerequisites.EnsureAt(root, system, windows,
                                   " ; \"" + pathFolder + "\" ; ");
        Check(true, "Quoted absolute PATH entry rejected.");
        string relativeRoot = Area(fixture, "relative-root");
        Pair(System.IO.Path.Combine(relativeRoot, "libraries"));
        // A relative entry must resolve under the game root, here the root's libraries subfolder.
        RfadPrerequisites.EnsureAt(relativeRoot, system, windows, "libraries");
        Check(true, "Relative PATH was not resolved against the game root.");
        string splitRoot = Area(fixture, "split-root");
        string splitSystem = Area(fixture, "split-system");
        // Neither folder alone holds both files, so this passes only if the locations are
        // combined.
        Dll(splitRoot, Audio);
        Dll(splitSystem, Input);
        RfadPrerequisites.EnsureAt(splitRoot, splitSystem, windows, "");
        Check(true, "Separate valid search locations were not combined.");
        string directoryFixture = Area(fixture, "directory-not-dll");
        // Folders carrying the DLL names must count as missing, so both names appear in the error.
        System.IO.Directory.CreateDirectory(System.IO.Path.Combine(directoryFixture, Audio));
        System.IO.Directory.CreateDirectory(System.IO.Path.Combine(directoryFixture, Input));
        string notFiles = Missing(directoryFixture, system, windows, "");
        Check(notFiles.Contains(Audio) && notFiles.Contains(Input),
              "Directories named as DLLs were treated as files.");
        results.Add("PASS actual presence lookup accepts root, system, Windows/System, Windows, quoted absolute PATH and root-relative PATH files; combines locations; rejects DLL-named directories; never loads fixtures or rewrites their bytes.");

        System.DateTime retryTime = new System.DateTime(2026, 10, 20, 12, 0, 0,
                                                         System.DateTimeKind.Utc);
        var retrySession = new RfadSession();
        // Replays a caller's flow: Begin, a prerequisite failure, then Failed. The empty Observe 1
        // ms later must be idle, proving the 45-second window did not survive.
        retrySession.Begin(retryTime);
        bool caught = false;
        try
        {
            RfadPrerequisites.EnsureAt(root, system, windows, "");
        }
        catch (System.IO.IOException)
        {
            caught = true;
            retrySession.Failed();
        }
        Check(caught && !retrySession.Busy && retrySession.Status == null,
              "Known prerequisite failure did not clear the session immediately.");
        retrySession.Observe(retryTime.AddMilliseconds(1), Empty, false);
        Check(!retrySession.Busy,
              "Known prerequisite failure retained the 45-second launch latch.");
        // A new Begin must succeed at once. With the local folder holding both files, EnsureAt
        // returns and the session stays busy; the final Failed leaves it idle.
        retrySession.Begin(retryTime.AddMilliseconds(2));
        RfadPrerequisites.EnsureAt(localFixture, system, windows, "");
        Check(retrySession.Busy,
              "Retry after supplying dependencies was rejected or lost its launch latch.");
        retrySession.Failed();
        results.Add("PASS a caught prerequisite failure followed by session.Failed clears the launch latch immediately and allows a new Begin; repaired presence preflight permits the retry. " +
                    "Controller/WPF wiring is compiled separately.");
    }

    private static void Sessions(System.Collections.Generic.List<string> results)
    {
        System.DateTime now = new System.DateTime(2026, 10, 20, 12, 0, 0,
                                                  System.DateTimeKind.Utc);
        var session = new RfadSession();
        session.Begin(now);
        Check(session.Busy && session.Status == "Игра запускается…",
              "Begin did not latch synchronously.");
        // Same instant and still launching, so Begin must throw.
        RejectBegin(session, now, "A second Begin was accepted while launching.");
        // The organizer sighting sets a settle deadline at 4 s. Failed must clear it, so the empty
        // scan at 1.001 s is idle.
        session.Observe(now.AddSeconds(1), new[] { "ModOrganizer" }, false);
        session.Failed();
        Check(!session.Busy && session.Status == null,
              "Failed did not immediately clear the visible busy state.");
        session.Observe(now.AddSeconds(1.001), Empty, false);
        Check(!session.Busy,
              "Failed retained either the launch latch or process-settle delay.");
        session.Failed();
        Check(!session.Busy, "Repeated Failed was not idempotent.");
        // The new window runs to 47 s: busy at 46 s and idle at 47 s, so the first window's 45 s
        // end is not reused.
        session.Begin(now.AddSeconds(2));
        Check(session.Busy, "Begin was not available immediately after failure.");
        RejectBegin(session, now.AddSeconds(2), "Retry lost the double-click guard.");
        session.Observe(now.AddSeconds(46), Empty, false);
        Check(session.Busy, "Retry reused the expired original deadline.");
        session.Observe(now.AddSeconds(47), Empty, false);
        Check(!session.Busy, "Retry did not expire at its own 45-second deadline.");
        results.Add("PASS Failed immediately removes both startup and settle guards, is idempotent, and permits a fresh Begin with its own 45-second deadline and double-click protection.");

        var gap = new RfadSession();
        gap.Begin(now);
        // Timeline from Begin at 0: the organizer at 2 s sets settle to 5 s, yet 6 s stays busy
        // through the start window. The loader at 20 s and the gap at 25 s stay busy, 44.999 s is
        // busy, and 45 s is idle.
        gap.Observe(now.AddSeconds(1), Empty, false);
        Check(gap.Busy, "Initial MO2 startup gap became idle.");
        gap.Observe(now.AddSeconds(2), new[] { "ModOrganizer" }, false);
        Check(gap.Busy, "MO2 handoff was not guarded.");
        gap.Observe(now.AddSeconds(6), Empty, false);
        Check(gap.Busy, "Gap after MO2 exceeded settle delay and prematurely unlocked launch.");
        gap.Observe(now.AddSeconds(20), new[] { "skse64_loader" }, false);
        Check(gap.Busy, "Delayed SKSE loader was not guarded.");
        gap.Observe(now.AddSeconds(25), Empty, false);
        Check(gap.Busy, "SKSE-to-game gap prematurely unlocked launch.");
        gap.Observe(now.AddSeconds(44).AddMilliseconds(999), Empty, false);
        Check(gap.Busy, "The launch grace period ended before 45 seconds.");
        gap.Observe(now.AddSeconds(45), Empty, false);
        Check(!gap.Busy, "A failed handoff with no process remained busy after the grace period.");

        var completed = new RfadSession();
        completed.Begin(now);
        // The game at 10 s closes the start window. The empty scan at 11 s shows the exiting
        // status until the settle end at 13 s, where the session is idle although the first window
        // would have run to 45 s.
        completed.Observe(now.AddSeconds(10), new[] { "SkyrimSE" }, false);
        Check(completed.Status == "Игра запущена", "Running Skyrim was not recognized.");
        completed.Observe(now.AddSeconds(11), Empty, false);
        Check(completed.Busy && completed.Status == "Игра завершается…",
              "Game exit lost its settle delay.");
        completed.Observe(now.AddSeconds(13), Empty, false);
        Check(!completed.Busy, "A completed game left the original 45-second startup latch behind.");
        results.Add("PASS delayed MO2/USVFS/SKSE handoff gaps retain the full 45-second startup guard; an empty timeout unlocks launch, while an observed game clears startup grace and uses only the normal exit settle period.");

        foreach (string name in new[] { "SkyrimSE", "skse64_loader", "ModOrganizer",
                                        "rfad-launcher", "BethINI", "BodySlide x64",
                                        "BodySlide", "Nemesis Unlimited Behavior Engine" })
        {
            var active = new RfadSession();
            // Upper-cased names prove the case-insensitive match. A fresh session with no Begin is
            // still blocked, and 3 s later the settle window has passed.
            active.Observe(now, new[] { name.ToUpperInvariant() }, false);
            Check(active.Busy, "A globally observed game, organizer, updater or tool was ignored: " + name);
            RejectBegin(active, now, "Begin bypassed a global process guard: " + name);
            active.Observe(now.AddSeconds(3), Empty, false);
            Check(!active.Busy,
                  "Global process guard failed to recover after process exit: " + name);
        }
        var inspection = new RfadSession();
        // A failed scan blocks even 60 s later. The first successful empty scan at 61 s is idle at
        // once, because nothing was seen that would set a settle time.
        inspection.Observe(now, Empty, true);
        Check(inspection.Busy && inspection.Status == "Не удалось проверить запущенные программы",
              "Process inspection failure did not fail closed.");
        RejectBegin(inspection, now, "Begin was accepted while process inspection was unavailable.");
        inspection.Observe(now.AddSeconds(60), Empty, true);
        Check(inspection.Busy, "Elapsed time bypassed process inspection failure.");
        inspection.Observe(now.AddSeconds(61), Empty, false);
        Check(!inspection.Busy,
              "Successful empty process inspection did not recover.");
        // Failed clears the Begin at 62 s, yet the failed scan and then the organizer sighting
        // must each make the session busy again.
        inspection.Begin(now.AddSeconds(62));
        inspection.Failed();
        inspection.Observe(now.AddSeconds(62), Empty, true);
        Check(inspection.Busy,
              "Failed bypassed a subsequent global process-inspection failure.");
        inspection.Failed();
        inspection.Observe(now.AddSeconds(63), new[] { "ModOrganizer" }, false);
        Check(inspection.Busy,
              "Failed bypassed a subsequently observed global process.");
        results.Add("PASS all eight global process names block Begin case-insensitively, inspection errors fail closed regardless of elapsed time, recovery re-enables launch, and Failed never suppresses subsequent global observations.");
    }

    internal static int Run(string area, System.Collections.Generic.List<string> results)
    {
        if (results == null)
        {
            throw new System.ArgumentNullException("results");
        }
        // A unique subfolder under the full path of area isolates each run. The finally block
        // deletes it with its contents even when a check throws.
        string root = System.IO.Path.Combine(System.IO.Path.GetFullPath(area),
                                             "rfad-startup-" + System.Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(root);
        // checks is static, so it is reset here and the returned count covers this run only.
        checks = 0;
        try
        {
            Prerequisites(root, results);
            Sessions(results);
            using (var cancelled = new System.Threading.CancellationTokenSource())
            {
                // The token is cancelled before the call, so StartCancelable must throw
                // OperationCanceledException before it uses its null first argument; any other
                // exception escapes Run.
                cancelled.Cancel();
                bool canceled = false;
                try
                {
                    RfadLaunch.StartCancelable(null, cancelled.Token);
                }
                catch (System.OperationCanceledException)
                {
                    canceled = true;
                }
                Check(canceled, "Cancelled startup reached preparation or process launch.");
            }
            results.Add("PASS cancelled background startup exits before validation, profile writes or process launch.");
            return checks;
        }
        finally
        {
            System.IO.Directory.Delete(root, true);
        }
    }
}
