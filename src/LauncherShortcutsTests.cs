/*
 * Runs an end-to-end check of launcher shortcut setup against throwaway folders that stand in for
 * the Desktop, the Programs menu and the marker store. Each scenario installs a placeholder
 * executable, calls the setup through Ensure, and then asserts on shortcut targets, arguments,
 * working directory, icon, file bytes, timestamps and the per-installation completion marker.
 * Scenarios share one work folder, so later ones deliberately reuse links left by earlier ones.
 * Results go to a text report, and a failure also sets the process exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

/// <summary>
/// Every assertion throws on failure, so the first failed Check ends the run and sends control to
/// Run's catch.
/// </summary>
internal static class LauncherShortcutsTests
{
    private static void Check(bool ok, string why) { if (!ok) throw new Exception(why); }
    /// <summary>
    /// Creates the parent folder first so fixtures can be dropped at any depth, and writes UTF-8
    /// without a byte-order mark so the bytes stay predictable for later comparisons.
    /// </summary>
    private static void Put(string path, string text) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, text, new UTF8Encoding(false)); }
    private static bool Same(byte[] a, byte[] b) => a.SequenceEqual(b);
    /// <summary>
    /// Compares resolved full paths with trailing backslashes removed and case ignored, so "C:\A\"
    /// and "c:\a" count as equal.
    /// </summary>
    private static bool PathIs(string a, string b) { return Path.GetFullPath(a).TrimEnd('\\').Equals(Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// The executable is plain text and is never started; it only has to exist at root\WELBELIO.exe
    /// for the setup to treat the root as installed.
    /// </summary>
    private static string Install(string work, string name) { string root = Path.Combine(work, name); Put(Path.Combine(root, "WELBELIO.exe"), "isolated executable placeholder; never started"); return root; }

    /// <summary>
    /// Asserts that a shortcut exists and launches the installed executable with no arguments,
    /// starts in the installation folder, and takes its icon from that executable.
    /// </summary>
    private static void Valid(string shortcut, string root)
    {
        Check(File.Exists(shortcut), "Shortcut absent: " + shortcut);
        LauncherShortcuts.LinkInfo info = LauncherShortcuts.InspectForTest(shortcut);
        string exe = Path.Combine(root, "WELBELIO.exe");
        Check(PathIs(info.Target, exe), "Shortcut launches another file");
        Check(info.Arguments == "", "Shortcut retained installer/old arguments");
        Check(PathIs(info.Directory, root), "Shortcut working directory is not the installation");
        // The icon location is in "path,index" form; using the last comma keeps commas inside the
        // path intact, and comma > 0 rejects an empty path. For example, "\"C:\x\WELBELIO.exe\",0"
        // splits into C:\x\WELBELIO.exe and index 0.
        int comma = info.Icon.LastIndexOf(',');
        bool icon = comma > 0
            && PathIs(info.Icon.Substring(0, comma).Trim('"'), exe)
            && info.Icon.Substring(comma + 1).Trim() == "0";
        Check(icon, "Shortcut icon does not use installed launcher");
    }

    /// <summary>
    /// Every call site treats an empty string as full success and any other string as a warning;
    /// repair defaults to the automatic, non-repair mode.
    /// </summary>
    private static string Ensure(string root, string desktop, string programs, string markers, bool repair = false)
        => LauncherShortcuts.EnsureAt(root, desktop, programs, markers, repair);

    public static void Run(string fixtureRoot)
    {
        // A GUID in "N" format (32 hex digits, no hyphens) gives each run its own work folder,
        // while the report path is fixed and overwritten on every run.
        string work = Path.Combine(Path.GetFullPath(fixtureRoot), "_CodexNotes", "shortcut-fixture-" + Guid.NewGuid().ToString("N"));
        string report = Path.Combine(Path.GetFullPath(fixtureRoot), "_CodexNotes", "launcher-shortcuts-tests.txt");
        var log = new List<string>();
        Directory.CreateDirectory(work);
        // On any exception, the catch writes the PASS lines gathered so far, the exception and the
        // work path, then sets exit code 1 instead of rethrowing; on both paths the work folder is
        // left on disk.
        try
        {
            // Spaces and Cyrillic letters in every folder name exercise path quoting and non-ASCII
            // handling in the shortcut files.
            string root = Install(work, "Сборка с пробелами");
            string desktop = Path.Combine(work, "Рабочий стол");
            string programs = Path.Combine(work, "Меню Пуск");
            string markers = Path.Combine(work, "Метки пользователя");
            string desk = Path.Combine(desktop, "WELBELIO.lnk");
            string menu = Path.Combine(programs, "WELBELIO.lnk");
            // The marker path is computed before setup runs, so the test can check that it is tied
            // to this root and the given markers folder.
            string marker = LauncherShortcuts.MarkerAt(root, markers);
            Check(Ensure(root, desktop, programs, markers) == "", "Initial shortcut creation failed");
            Valid(desk, root); Valid(menu, root); Check(File.Exists(marker), "Successful setup did not record completion");
            // Bytes and write times captured here prove that the next call, which passes the root
            // with a trailing separator, changes nothing.
            byte[] d0 = File.ReadAllBytes(desk), m0 = File.ReadAllBytes(menu), mark0 = File.ReadAllBytes(marker);
            var dt0 = File.GetLastWriteTimeUtc(desk); var mt0 = File.GetLastWriteTimeUtc(marker);
            Check(Ensure(root + Path.DirectorySeparatorChar, desktop, programs, markers) == "", "Repeat/trailing slash failed");
            Check(Same(d0, File.ReadAllBytes(desk)) && Same(m0, File.ReadAllBytes(menu)) && Same(mark0, File.ReadAllBytes(marker))
                && File.GetLastWriteTimeUtc(desk) == dt0 && File.GetLastWriteTimeUtc(marker) == mt0, "Repeat rewrote existing shortcuts or marker");

            // Deliberate deletion means "leave this missing": automatic startup marker suppresses silent recreation; explicit repair restores them.
            File.Delete(desk); File.Delete(menu);
            // With the marker already present and repair off, the deleted shortcuts must stay
            // missing even though the call still reports success.
            Check(Ensure(root, desktop, programs, markers) == "" && !File.Exists(desk) && !File.Exists(menu), "Automatic startup restored intentionally removed shortcuts");
            Check(Ensure(root, desktop, programs, markers, true) == "", "Explicit repair failed");
            Valid(desk, root); Valid(menu, root);
            log.Add("PASS actual Desktop/Programs .lnk targets, working directory, executable icon, empty args; spaces/Cyrillic; repeat leaves bytes/timestamps; deletion respected until explicit repair");

            // Same root but installer/old route and old arguments are our shortcuts -> corrected.
            LauncherShortcuts.CreateForTest(desk, Path.Combine(root, "WELBELIO.exe"), work, "--install old-path");
            LauncherShortcuts.CreateForTest(menu, Path.Combine(root, "WELBELIO.exe"), work, "--update");
            Check(Ensure(root, desktop, programs, markers, true) == "", "Owned stale shortcut repair failed");
            Valid(desk, root); Valid(menu, root);
            // The marker bytes are compared with the first snapshot, so repair must not rewrite
            // the marker.
            Check(Same(mark0, File.ReadAllBytes(marker)), "Repair changed marker identity");
            string missing = Path.Combine(work, "Missing launcher");
            // The "missing" folder has no executable, so setup must warn and must not record
            // completion for that root.
            Check(Ensure(missing, Path.Combine(work, "Missing Desktop"), Path.Combine(work, "Missing Programs"), markers) != "", "Missing executable did not return warning");
            Check(!File.Exists(LauncherShortcuts.MarkerAt(missing, markers)), "Missing executable recorded success");
            log.Add("PASS own stale installer arguments and working directory corrected; missing installed executable returns warning without completion marker");

            // Another installation: same shortcut names, same Desktop EXE name; nonmatching shortcuts must survive.
            string other = Install(work, "Другой Skyrim");
            // The Desktop executable name differs from the installed one only in case, and the
            // test requires its bytes to survive untouched.
            string otherExe = Path.Combine(desktop, "WelbeLio.exe"); Put(otherExe, "old downloaded launcher - keep");
            byte[] otherExeBytes = File.ReadAllBytes(otherExe);
            d0 = File.ReadAllBytes(desk); m0 = File.ReadAllBytes(menu);
            // The default link names already belong to the first installation, so this root has to
            // use its alternate names while leaving the existing links byte-identical.
            Check(Ensure(other, desktop, programs, markers) == "", "Second installation could not create distinct shortcuts");
            Check(Same(d0, File.ReadAllBytes(desk)) && Same(m0, File.ReadAllBytes(menu)) && Same(otherExeBytes, File.ReadAllBytes(otherExe)), "Foreign shortcut or downloaded EXE was changed");
            Valid(Path.Combine(desktop, LauncherShortcuts.AlternateName(other)), other);
            Valid(Path.Combine(programs, LauncherShortcuts.AlternateName(other)), other);
            Check(File.Exists(LauncherShortcuts.MarkerAt(other, markers)) && LauncherShortcuts.MarkerAt(other, markers) != marker, "Completion marker not bound to installation root");
            log.Add("PASS another installation's same-name shortcuts and Desktop EXE retained byte-for-byte; root-specific alternate links and completion marker");

            // Partial Programs-only failure must warn and remain unmarked; retry is partial-success safe.
            string p = Install(work, "Partial");
            string pDesktop = Path.Combine(work, "Partial Desktop"); string pPrograms = Path.Combine(work, "Blocked Programs"); string pMarkers = Path.Combine(work, "Partial Markers");
            // A plain file at the Programs path makes creating that folder fail, while the Desktop
            // step can still succeed.
            Put(pPrograms, "folder creation denied by existing file");
            Check(Ensure(p, pDesktop, pPrograms, pMarkers) != "", "Partial failure was silently reported as complete");
            string pDeskLink = Path.Combine(pDesktop, "WELBELIO.lnk");
            Valid(pDeskLink, p); d0 = File.ReadAllBytes(pDeskLink); var pdt = File.GetLastWriteTimeUtc(pDeskLink);
            Check(!File.Exists(LauncherShortcuts.MarkerAt(p, pMarkers)), "Partial failure recorded success");
            // Replacing the blocking file with a real folder lets the retry finish; the Desktop
            // link's bytes and time must stay the same, so only the missing link is created.
            File.Delete(pPrograms); Directory.CreateDirectory(pPrograms);
            Check(Ensure(p, pDesktop, pPrograms, pMarkers) == "", "Retry after partial failure failed");
            Check(Same(d0, File.ReadAllBytes(pDeskLink)) && File.GetLastWriteTimeUtc(pDeskLink) == pdt, "Partial retry unnecessarily rewrote the successful shortcut");
            Valid(Path.Combine(pPrograms, "WELBELIO.lnk"), p);
            log.Add("PASS partial Programs failure warns, retains successful Desktop link, creates no completion marker; retry creates only missing link");

            // Foreign/invalid .lnk names are never overwritten; the alternate name is used once it is free.
            string c = Install(work, "Conflict"); string cDesktop = Path.Combine(work, "Conflict Desktop"); string cPrograms = Path.Combine(work, "Conflict Programs"); string cMarkers = Path.Combine(work, "Conflict Markers");
            // Both the default name and this root's alternate name are filled with non-shortcut
            // files, leaving no free name on the Desktop.
            string foreignA = Path.Combine(cDesktop, "WELBELIO.lnk"), foreignB = Path.Combine(cDesktop, LauncherShortcuts.AlternateName(c));
            Put(foreignA, "foreign non-shortcut payload"); Put(foreignB, "second foreign non-shortcut payload");
            byte[] fa = File.ReadAllBytes(foreignA), fb = File.ReadAllBytes(foreignB);
            Check(Ensure(c, cDesktop, cPrograms, cMarkers) != "", "Two foreign name conflicts silently replaced");
            Check(Same(fa, File.ReadAllBytes(foreignA)) && Same(fb, File.ReadAllBytes(foreignB)), "Foreign files changed");
            Check(!File.Exists(LauncherShortcuts.MarkerAt(c, cMarkers)), "Conflicting names recorded completion");
            // Freeing only the alternate name lets the retry succeed there while the default-name
            // file stays byte-identical.
            File.Delete(foreignB);
            Check(Ensure(c, cDesktop, cPrograms, cMarkers) == "", "Conflict resolution could not retry");
            Valid(foreignB, c); Check(Same(fa, File.ReadAllBytes(foreignA)), "Retry overwrote first foreign file");
            log.Add("PASS invalid/foreign .lnk names preserved; conflict warning and retry use only free alternate path");

            // Marker failure after links: warning, not success; retry succeeds. Corrupt marker is ignored and can be recovered.
            string m = Install(work, "Marker failure"); string mDesktop = Path.Combine(work, "Marker Desktop"); string mPrograms = Path.Combine(work, "Marker Programs"); string mBlockedMarkers = Path.Combine(work, "Blocked Markers");
            // A file at the markers path makes the marker write fail after both links were made,
            // and that must come back as a warning.
            Put(mBlockedMarkers, "not a directory");
            Check(Ensure(m, mDesktop, mPrograms, mBlockedMarkers) != "", "Marker write failure not surfaced");
            Valid(Path.Combine(mDesktop, "WELBELIO.lnk"), m); Valid(Path.Combine(mPrograms, "WELBELIO.lnk"), m);
            File.Delete(mBlockedMarkers);
            Check(Ensure(m, mDesktop, mPrograms, mBlockedMarkers) == "", "Marker failure retry failed");
            // Garbage in the marker file must not count as completion: after the Desktop link is
            // deleted, an automatic call still has to recreate it.
            string mark = LauncherShortcuts.MarkerAt(m, mBlockedMarkers); Put(mark, "invalid marker");
            File.Delete(Path.Combine(mDesktop, "WELBELIO.lnk"));
            Check(Ensure(m, mDesktop, mPrograms, mBlockedMarkers) == "", "Corrupt marker suppressed repair");
            Valid(Path.Combine(mDesktop, "WELBELIO.lnk"), m);
            log.Add("PASS marker write failure warns without breaking existing links; retry and malformed-marker recovery");

            // Non-STA/concurrent callers: requests must not deadlock or create duplicates.
            string concurrent = Install(work, "Concurrent");
            string cd = Path.Combine(work, "Concurrent Desktop"), cp = Path.Combine(work, "Concurrent Programs"), cm = Path.Combine(work, "Concurrent Markers");
            string resultA = null, resultB = null;
            // Two plain threads with no apartment set call setup at once for the same root and
            // folders, and both must report success.
            var a = new Thread(() => resultA = Ensure(concurrent, cd, cp, cm));
            var b = new Thread(() => resultB = Ensure(concurrent, cd, cp, cm));
            a.Start(); b.Start(); a.Join(); b.Join();
            Check(resultA == "" && resultB == "", "Concurrent automatic requests failed");
            Valid(Path.Combine(cd, "WELBELIO.lnk"), concurrent); Valid(Path.Combine(cp, "WELBELIO.lnk"), concurrent);
            // The recursive search of the whole work folder checks that no temporary link file
            // from any scenario was left behind.
            Check(Directory.GetFiles(work, ".velrelix-shortcut-*.lnk", SearchOption.AllDirectories).Length == 0, "Temporary link leaked");
            // Exactly one .lnk file in each folder shows that the concurrent calls did not create
            // a second or alternate shortcut.
            Check(Directory.GetFiles(cd, "*.lnk").Length == 1 && Directory.GetFiles(cp, "*.lnk").Length == 1, "Concurrent requests created duplicate shortcuts");
            log.Add("PASS concurrent requests serialize; COM work uses dedicated STA from arbitrary calling thread; no duplicate/temp shortcuts");

            // This is reached only if every scenario passed; the report lists each PASS line, "ALL
            // PASS" and the work folder path.
            File.WriteAllLines(report, log.Concat(new[] { "ALL PASS", work, "Only injected fixture folders/markers were used. No real Desktop, Programs or LocalAppData writes; no executable launched." }));
        }
        catch (Exception ex) { File.WriteAllLines(report, log.Concat(new[] { "FAIL: " + ex, work })); Environment.ExitCode = 1; }
    }
}
