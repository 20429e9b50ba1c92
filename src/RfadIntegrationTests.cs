/*
 * Runs an acceptance pass inside an isolated fixtures directory. It runs the startup regression
 * suite, then drives RfadSession through a scripted process timeline. Next it builds a throwaway
 * install on disk to exercise RfadProfile and RfadLaunch. Finally it drives RfadWindow and its
 * graphics panel and renders the settings view to PNG files. Every passing Check adds to one
 * shared counter, and the first failure throws. Inside the try, any exception becomes a FAIL
 * report and a nonzero exit code rather than propagating.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

/// <summary>Deterministic real-file and visual acceptance checks.</summary>
internal static class RfadIntegrationTests
{
    /// <summary>
    /// Shared by every helper and reset at the start of Run; its final value goes into the PASS
    /// line.
    /// </summary>
    private static int checks;
    /// <summary>
    /// Throws on the first false condition, so later checks never run; only passing checks are
    /// counted.
    /// </summary>
    private static void Check(bool value, string message) { if (!value) throw new Exception(message); checks++; }

    private static void Write(string root, string path, string text)
    {
        string file = Path.Combine(root, path);
        // Creates missing parent folders so nested fixture paths can be written in one call.
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        // UTF-8 without a byte order mark, so each file holds exactly the given text.
        File.WriteAllText(file, text, new System.Text.UTF8Encoding(false));
    }

    private static T Field<T>(object obj, string field)
    {
        // Reaches a private instance field by exact name; a wrong name makes GetField return null
        // and the GetValue call fails.
        return (T)obj.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(obj);
    }

    /// <summary>
    /// Passes only if the action throws IOException or InvalidOperationException. Any other
    /// exception type escapes and fails the run, and a normal return fails the check.
    /// </summary>
    private static void Reject(Action work, string message)
    {
        bool rejected = false;
        try { work(); }
        catch (IOException) { rejected = true; }
        catch (InvalidOperationException) { rejected = true; }
        Check(rejected, message);
    }

    private static void Render(Window window, string path, int width, int height)
    {
        // Lays out the window content at a fixed pixel size without showing it, so both
        // screenshots come out at the requested size.
        FrameworkElement root = (FrameworkElement)window.Content;
        root.Measure(new Size(width, height));
        root.Arrange(new Rect(0, 0, width, height));
        root.UpdateLayout();
        // Renders at 96 DPI so one layout unit maps to one bitmap pixel.
        RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(root);
        PngBitmapEncoder encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (FileStream output = File.Create(path)) { encoder.Save(output); }
    }

    public static void Run(string area)
    {
        // Normalizing first means relative paths or ".." segments are resolved before the prefix
        // test.
        area = Path.GetFullPath(area);
        // This throw happens before the try block, so a refused area escapes Run without writing
        // any report file.
        if (!area.StartsWith(@"F:\VelrelixWorkspace\Fixes\", StringComparison.OrdinalIgnoreCase)) throw new IOException("Isolated fixtures required.");
        Directory.CreateDirectory(area);
        try
        {
            checks = 0;
            // The startup regression suite is an acceptance gate: any
            // failure fails this runner.
            List<string> startupNames = new List<string>();
            // Adds the regression suite's own pass count to the running total.
            checks += RfadStartupRegressionTests.Run(area, startupNames);
            File.WriteAllLines(Path.Combine(area, "rfad-startup-regression-tests.txt"), startupNames, System.Text.Encoding.UTF8);
            // Every session observation below is an offset from this fixed instant, which keeps
            // the timeline deterministic.
            DateTime now = new DateTime(2026, 10, 20, 12, 0, 0, DateTimeKind.Utc);
            RfadSession session = new RfadSession();
            session.Begin(now); Check(session.Busy, "Synchronous launch latch");
            Reject(delegate { session.Begin(now); }, "Double-click");
            // Timeline: at +1s no process is seen but Busy holds; at +10s the game process
            // appears; at +11s it is gone but Busy holds; by +14s Busy clears.
            session.Observe(now.AddSeconds(1), new string[0], false); Check(session.Busy, "MO2 handoff gap");
            session.Observe(now.AddSeconds(10), new[] {"SkyrimSE"}, false); Check(session.Status == "Игра запущена", "Running");
            session.Observe(now.AddSeconds(11), new string[0], false); Check(session.Busy, "Exit debounce");
            session.Observe(now.AddSeconds(14), new string[0], false); Check(!session.Busy, "Game closed");
            session.Observe(now.AddSeconds(15), new[] {"ModOrganizer"}, false); Check(session.Busy, "External MO2");
            // After Failed and a fresh Begin, 46 seconds with no process must clear Busy.
            session.Failed(); session.Begin(now); session.Observe(now.AddSeconds(46), new string[0], false);
            Check(!session.Busy, "Failed handoff timeout");
            // A true third argument (process list unreadable) must keep Busy set, and the next
            // normal observation clears it.
            session.Observe(now.AddSeconds(47), new string[0], true); Check(session.Busy, "Cannot inspect fail closed");
            session.Observe(now.AddSeconds(48), new string[0], false); Check(!session.Busy, "Inspection recovered");
            session.Observe(now.AddSeconds(49), new[] {"rfad-launcher"}, false); Check(session.Busy, "Native updater guarded");

            // A GUID-named root gives each run its own tree, so repeated runs never collide.
            string root = Path.Combine(area, "profile-" + Guid.NewGuid().ToString("N"));
            string source = "MO2/profiles/RFAD Graphics + gameplay mods/";
            foreach (string executable in new[] { "SkyrimSE.exe", "skse64_loader.exe", "MO2/ModOrganizer.exe" }) Write(root, executable, "fixture executable");
            Directory.CreateDirectory(Path.Combine(root, "MO2/mods"));
            // The ini names the source profile as selected and registers one custom executable
            // pointing at the loader fixture.
            Write(root, "MO2/ModOrganizer.ini", "[General]\ngameName=Skyrim Special Edition\ngamePath=@ByteArray(..\\\\)\nselected_profile=@ByteArray(RFAD Graphics + gameplay mods)\n[customExecutables]\nsize=1\n1\\title=SKSE\n1\\binary=../skse64_loader.exe\n1\\workingDirectory=..\\\\\n");
            Write(root, source + "settings.ini", "[General]\nLocalSaves=true\nLocalSettings=true\n");
            Write(root, source + "modlist.txt", "+CUSTOM\n+RFAD_PATCH\n");
            Write(root, source + "plugins.txt", "*CUSTOM.esp\n");
            Write(root, source + "SkyrimPrefs.ini", "[Display]\niSize W=2560\n");
            Write(root, source + "saves/personal.ess", "private-save-exact");
            // Captures every source file's bytes before EnsureAt, so the test can prove that
            // creating the main profile leaves the source untouched.
            Dictionary<string, byte[]> before = Directory.GetFiles(Path.Combine(root, source), "*", SearchOption.AllDirectories).ToDictionary(p => p, File.ReadAllBytes);
            string main = RfadProfile.EnsureAt(root, delegate { });
            Check(Path.GetFileName(main) == "RFAD - Pelvarix pack", "Main profile name");
            Check(File.ReadAllText(Path.Combine(main, "saves/personal.ess")) == "private-save-exact", "Saves copied");
            Check(before.All(x => x.Value.SequenceEqual(File.ReadAllBytes(x.Key))), "Source profile preserved");
            Check(RfadLaunch.Inspect(root).Profile == "RFAD - Pelvarix pack", "Launch chooses main");
            // A player edit made after the first EnsureAt must survive a second call, which shows
            // that an existing main profile is not overwritten.
            File.AppendAllText(Path.Combine(main, "modlist.txt"), "+PLAYER_CHANGE\n");
            RfadProfile.EnsureAt(root, delegate { });
            Check(File.ReadAllText(Path.Combine(main, "modlist.txt")).Contains("+PLAYER_CHANGE"), "Idempotence preserves player settings");
            RfadLaunch.PrepareAt(root, delegate { });
            Check(File.ReadAllText(Path.Combine(root, "MO2/ModOrganizer.ini")).Contains("@ByteArray(RFAD - Pelvarix pack)"), "MO2 selected profile set");
            // Three blockers follow: a pending update marker, an install lock held with
            // FileShare.None, and a delegate that throws IOException.
            Write(root, ".rfad-update/pending.json", "{}");
            Reject(delegate { RfadProfile.EnsureAt(root, delegate { }); }, "Pending update blocks profile");
            File.Delete(Path.Combine(root, ".rfad-update/pending.json"));
            // The exclusive handle lives only for the one EnsureAt call inside the using.
            using (FileStream rollback = new FileStream(Path.Combine(root, ".rfad-update/install.lock"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Reject(delegate { RfadProfile.EnsureAt(root, delegate { }); }, "Concurrent update blocks profile");
            Reject(delegate { RfadProfile.EnsureAt(root, delegate { throw new IOException("busy"); }); }, "Live game blocks profile");

            RfadWindow window = new RfadWindow(root);
            window.SetState(root, "1.0.2", "1.0.2", false, "Готово"); window.SetCanPlay(true);
            System.Windows.Controls.Button play = Field<System.Windows.Controls.Button>(window, "primary");
            // Game activity text alone must disable the private primary button.
            window.SetGameActivity("Игра запускается…"); Check(!play.IsEnabled, "UI disabled immediately");
            // IsWorking stays false, showing that game activity is tracked apart from installer
            // work.
            window.SetGameActivity("Игра запущена"); Check(!play.IsEnabled && !window.IsWorking, "Game activity separate from installer");
            window.SetGameActivity(null); Check(play.IsEnabled, "UI re-enabled");

            // The snapshot uses an FPS limit and resolution that later checks expect to survive,
            // and -1 tier values that a preset switch must leave as they are.
            RfadGraphicsSnapshot snapshot = new RfadGraphicsSnapshot {
                Profile = "RFAD - Pelvarix pack",
                Options = new RfadGraphicsOptions { Preset = 1, FpsLimit = 140, Resolution = "2560x1440", Shadows = -1, Grass = -1, ViewDistance = -1 },
                Capabilities = new RfadGraphicsCapabilities { DisplayTweaks = true, Enb = true, FrameGeneration = true, FrameGenerationNote = "Нужны ENB, режим без рамки и совместимая видеокарта." },
                CanRestore = true,
                Summary = "Текущие настройки RFAD"
            };
            window.Graphics.Load(snapshot); window.Graphics.SetBlocked(false);
            RfadGraphicsOptions emitted = null;
            window.Graphics.ApplyRequested += delegate(RfadGraphicsOptions o) { emitted = o; };
            // Raising ClickEvent directly on private buttons runs their handlers without any real
            // input.
            Field<System.Windows.Controls.Button>(window.Graphics, "apply").RaiseEvent(new System.Windows.RoutedEventArgs(ButtonBase.ClickEvent));
            Check(emitted != null && emitted.FpsLimit == 140 && emitted.Resolution == "2560x1440", "Custom FPS/resolution preserved");
            // Index 2 is the third preset button, so the emitted Preset must become 2.
            Field<System.Windows.Controls.Button[]>(window.Graphics, "presets")[2].RaiseEvent(new System.Windows.RoutedEventArgs(ButtonBase.ClickEvent));
            Field<System.Windows.Controls.Button>(window.Graphics, "apply").RaiseEvent(new System.Windows.RoutedEventArgs(ButtonBase.ClickEvent));
            Check(emitted.Preset == 2 && emitted.Shadows == -1 && emitted.Grass == -1, "Preset resets only tier overrides");
            // ShowSettings is private and parameterless, so it is invoked through reflection.
            typeof(RfadWindow).GetMethod("ShowSettings", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(window, null);
            Render(window, Path.Combine(area, "settings-1160.png"), 1160, 780);
            Render(window, Path.Combine(area, "settings-980.png"), 980, 650);
            // Reads the panel state left by the last, smaller render; one pixel of slack absorbs
            // rounding.
            Check(window.Graphics.ViewportWidth > 800 && window.Graphics.ExtentWidth <= window.Graphics.ViewportWidth + 1, "Settings has no horizontal overflow");
            window.SetGameActivity("Игра запущена"); Check(!Field<System.Windows.Controls.Button>(window.Graphics, "apply").IsEnabled, "Settings blocked while running");
            window.Close();
            // Reached only when every step above has passed.
            File.WriteAllText(Path.Combine(area, "rfad-integration-tests.txt"), "PASS " + checks + " checks\n", System.Text.Encoding.UTF8);
        }
        catch (Exception error) { File.WriteAllText(Path.Combine(area, "rfad-integration-tests.txt"), "FAIL\n" + error, System.Text.Encoding.UTF8); Environment.ExitCode = 1; }
    }
}
