/*
 * Runs a self-check of the quick graphics settings, the session's utility detection and the home
 * and settings screens, then writes a PASS line with the check count, or FAIL with the exception,
 * to result.txt in the test folder. Run first drives RfadQuickSettings against one mutable
 * snapshot, then builds an RfadWindow and fires click events on private controls reached through
 * reflection. It asserts on raised events, enabled states and layout. Snapshot fields are flipped
 * and restored between steps, so later checks depend on those resets. Layout is checked by
 * rendering offscreen to PNG files and measuring button bounds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

internal static class RfadHomeTests {
    /// <summary>
    /// Counts passed checks; reset at the start of Run and reported in the PASS line.
    /// </summary>
    private static int checks;
    /// <summary>
    /// Throws on the first false condition, so Run stops at that step and its catch records FAIL;
    /// the counter only grows on success.
    /// </summary>
    private static void Check(bool value, string message) { if (!value) throw new Exception(message); checks++; }
    /// <summary>
    /// Reads a private instance field by name; if the name does not match, GetField returns null
    /// and the GetValue call throws, which Run reports as FAIL.
    /// </summary>
    private static T Field<T>(object obj, string name) { return (T)obj.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(obj); }
    /// <summary>
    /// Passes only when work throws ArgumentException or InvalidOperationException; any other
    /// exception escapes to Run's catch, and finishing without a throw fails the check.
    /// </summary>
    private static void Reject(Action work, string message) {
        bool rejected = false;
        try { work(); }
        catch (ArgumentException) { rejected = true; }
        catch (InvalidOperationException) { rejected = true; }
        Check(rejected, message);
    }
    /// <summary>
    /// Lays out the window content at the given pixel size without showing the window, then saves a
    /// 96 DPI PNG. Measure, Arrange and UpdateLayout must run first so that ActualWidth,
    /// ActualHeight and the bounds read later hold real values.
    /// </summary>
    private static void Render(Window window, string path, int width, int height) {
        var root = (FrameworkElement)window.Content;
        root.Measure(new Size(width, height));
        root.Arrange(new Rect(0, 0, width, height));
        root.UpdateLayout();
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(root);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var stream = File.Create(path)) encoder.Save(stream);
    }
    public static void Run(string area) {
        // The path is made absolute before the prefix test, so relative paths and ".." segments
        // are judged by where they really point; a folder outside the prefix throws before
        // anything is created.
        area = Path.GetFullPath(area);
        if (!area.StartsWith(@"F:\VelrelixWorkspace\Fixes\", StringComparison.OrdinalIgnoreCase)) throw new IOException("Isolated test area required.");
        Directory.CreateDirectory(area);
        try {
            checks = 0;
            var snapshot = new RfadGraphicsSnapshot {
                Profile = "RFAD - Sample pack",
                Options = new RfadGraphicsOptions { Preset=2, FpsLimit=80, Resolution="2560x1440", Shadows=2, Grass=2, ViewDistance=2, DisplayMode="borderless", EnbEnabled=true, FrameGeneration=true, VSync=true },
                Capabilities = new RfadGraphicsCapabilities { DisplayTweaks=true, Enb=true, FrameGeneration=true, FrameGenerationNote="Требуется совместимая видеокарта." },
                CanRestore = true, Summary="Текущие настройки RFAD"
            };
            // Going by these checks, Change returns a new options object: display and effect
            // values are carried over, while quality values the action does not set come back as
            // -1.
            var next = RfadQuickSettings.Change(snapshot, "fps", "120");
            Check(next.FpsLimit == 120 && next.Resolution == "2560x1440" && next.FrameGeneration && next.VSync && next.EnbEnabled, "Quick FPS preserves display/effects");
            Check(next.Preset == -1 && next.Shadows == -1 && next.Grass == -1 && next.ViewDistance == -1, "Quick scalar action leaves custom quality untouched");
            // Confirms the earlier Change calls left the input snapshot as it was.
            Check(snapshot.Options.FpsLimit == 80 && snapshot.Options.Preset == 2, "Snapshot not mutated");
            next = RfadQuickSettings.Change(snapshot, "preset", "0");
            Check(next.Preset == 0 && next.FpsLimit == 80 && next.Shadows == -1 && next.Grass == -1 && next.ViewDistance == -1, "Preset keeps independent display settings");
            next = RfadQuickSettings.Change(snapshot, "resolution", "1920x1080");
            Check(next.Resolution == "1920x1080" && next.FpsLimit == 80, "Resolution action");
            next = RfadQuickSettings.Change(snapshot, "fg", "off");
            Check(!next.FrameGeneration && next.EnbEnabled, "FG off preserves ENB");
            // Each rejection flips one snapshot field and the next line restores it, so each case
            // tests a single cause: fullscreen mode, ENB off, or a missing frame generation
            // capability.
            snapshot.Options.DisplayMode="fullscreen"; Reject(() => RfadQuickSettings.Change(snapshot, "fg", "on"), "FG fullscreen rejected");
            snapshot.Options.DisplayMode="borderless"; snapshot.Options.EnbEnabled=false; Reject(() => RfadQuickSettings.Change(snapshot, "fg", "on"), "FG without ENB rejected");
            snapshot.Options.EnbEnabled=true; snapshot.Capabilities.FrameGeneration=false; Reject(() => RfadQuickSettings.Change(snapshot, "fg", "on"), "Missing FG component rejected");
            // Out-of-range values must be rejected with one of the two exception types Reject
            // accepts.
            snapshot.Capabilities.FrameGeneration=true; Reject(() => RfadQuickSettings.Change(snapshot, "preset", "99"), "Invalid preset rejected");
            Reject(() => RfadQuickSettings.Change(snapshot, "fps", "999"), "Invalid FPS rejected");
            // An FPS value of 111 must still appear in the choices, marked as selected, when it is
            // the current setting.
            snapshot.Options.FpsLimit = 111;
            Check(RfadQuickSettings.Choices("fps", snapshot).Any(item => item.Value == "111" && item.Selected), "Custom existing FPS visible");
            snapshot.Options.FpsLimit=80;
            var button = new Button();
            string picked=null;
            // The callback records the picked value; Items[1] is expected to be the "off" entry,
            // and clicking it must also close the menu.
            var menu = RfadQuickSettings.Create(button, "fg", snapshot, value => picked=value);
            ((MenuItem)menu.Items[1]).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            Check(picked == "off" && !menu.IsOpen, "Quick menu callback without disk effects");

            var session = new RfadSession();
            foreach (string utility in new[] {"BethINI","BodySlide x64","BodySlide","Nemesis Unlimited Behavior Engine"}) {
                // Failed is called before each Observe, so each utility name is tested from the
                // same starting point, and Busy must turn true for each of the four names.
                session.Failed();
                session.Observe(DateTime.UtcNow, new [] {utility}, false);
                Check(session.Busy, "Tool blocks launch: " + utility);
            }
            string folder = Path.Combine(area, "RFAD");
            Directory.CreateDirectory(Path.Combine(folder, "MO2/mods/RFAD_PATCH"));
            File.WriteAllText(Path.Combine(folder, "MO2/mods/RFAD_PATCH/version.txt"), "20.10");
            var window = new RfadWindow(folder);
            // The fourth argument is the busy flag; it is false here and set to true further down
            // to show that a running operation disables verification.
            window.SetState(folder, "1.0.2", "1.0.2", false, "Готово к игре");
            window.SetCanPlay(true);
            window.SetGraphicsSummary(snapshot);
            int verificationRequests=0;
            window.VerifyRequested += () => verificationRequests++;
            var verify = Field<Button>(window, "verify");
            verify.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Check(verificationRequests == 1, "Home verify action routed");
            window.SetState(folder, "1.0.2", "1.0.2", true, "Проверяем");
            verify.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Check(verificationRequests == 1 && !verify.IsEnabled, "Busy operation blocks verification");
            window.SetState(folder, "1.0.2", "1.0.2", false, "Готово к игре");
            string toolPicked=null;
            window.ToolRequested += id => toolPicked=id;
            var utilityButtons = Field<List<Button>>(window,"toolButtons");
            // Index 1 of the private toolButtons list is expected to route to the "nemesis" id.
            utilityButtons[1].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Check(toolPicked == "nemesis", "Nemesis action routed");
            // A non-null activity marks a running game; the following checks expect the launch,
            // utility, verify and quick setting buttons to be disabled, and passing null restores
            // them.
            window.SetGameActivity("Игра запущена");
            toolPicked=null;
            utilityButtons[1].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Check(toolPicked == null && !Field<Button>(window,"primary").IsEnabled && utilityButtons.All(b=>!b.IsEnabled), "Game guards utility/launch");
            verify.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Check(verificationRequests == 1 && !verify.IsEnabled, "Running game blocks verification");
            Check(Field<List<Button>>(window,"quickButtons").All(b=>!b.IsEnabled), "Game guards quick settings");
            window.SetGameActivity(null);
            Check(Field<Button>(window,"primary").IsEnabled && Field<TextBlock>(window,"homeStatus").Text.Contains("Готово к игре"), "Stopped game restores normal ready status");
            string quickPicked=null;
            window.QuickSettingsRequested += (key, element) => quickPicked=key;
            // Index 2 of the quick buttons is expected to request the "fps" setting.
            Field<List<Button>>(window,"quickButtons")[2].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Check(quickPicked == "fps", "Quick setting action routed");
            // All quality values set to -1 so the summary and the renders cover the custom-quality
            // case.
            snapshot.Options.Preset=-1; snapshot.Options.Shadows=-1; snapshot.Options.Grass=-1; snapshot.Options.ViewDistance=-1;
            window.SetGraphicsSummary(snapshot);
            // Rendered large and then small; the bounds checks below read the layout left by the
            // 980x650 pass, which is why 980 is the right edge limit.
            Render(window, Path.Combine(area,"home-1160.png"), 1160, 780);
            Render(window, Path.Combine(area,"home-980.png"), 980, 650);
            var rootElement = (FrameworkElement)window.Content;
            var primaryWidget = Field<Button>(window,"primary");
            // Maps each button's own rectangle into the root element's coordinates so the two can
            // be compared.
            Rect primaryBounds = primaryWidget.TransformToAncestor(rootElement).TransformBounds(new Rect(0,0,primaryWidget.ActualWidth,primaryWidget.ActualHeight));
            Rect verifyBounds = verify.TransformToAncestor(rootElement).TransformBounds(new Rect(0,0,verify.ActualWidth,verify.ActualHeight));
            // Allows one pixel of rounding: same top and height as Play, placed to its right, and
            // fully inside the 980 pixel width.
            Check(Math.Abs(primaryBounds.Top-verifyBounds.Top) < 1 && Math.Abs(primaryBounds.Height-verifyBounds.Height) < 1 && verifyBounds.Left > primaryBounds.Right && verifyBounds.Right <= 980, "Verify must be a visible full-height button beside Play");
            // Walks up the visual tree to the nearest ScrollViewer; every utility button must sit
            // within its visible height, within one pixel, without scrolling.
            DependencyObject viewport = utilityButtons[0];
            while (viewport != null && !(viewport is ScrollViewer)) viewport = System.Windows.Media.VisualTreeHelper.GetParent(viewport);
            ScrollViewer scrollViewer=viewport as ScrollViewer;
            Check(scrollViewer != null && utilityButtons.All(b=>{ Rect r=b.TransformToAncestor(scrollViewer).TransformBounds(new Rect(0,0,b.ActualWidth,b.ActualHeight)); return r.Top>=-1 && r.Bottom <= scrollViewer.ActualHeight + 1; }), "All utilities fit compact home viewport");
            window.Graphics.Load(snapshot);
            window.Graphics.SetBlocked(false);
            RfadGraphicsOptions full=null;
            window.Graphics.ApplyRequested += o=>full=o;
            // Picks presets[1] in the full settings panel; the apply event must then carry Preset
            // 1 while keeping the resolution from the loaded snapshot.
            Field<Button[]>(window.Graphics,"presets")[1].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // ShowSettings is private, so it is called through reflection to switch to the
            // settings grid.
            typeof(RfadWindow).GetMethod("ShowSettings", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(window, null);
            Check(Field<Grid>(window,"settings").Visibility == Visibility.Visible, "Full settings remains accessible");
            Field<Button>(window.Graphics,"apply").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Check(full != null && full.Preset == 1 && full.Resolution == "2560x1440", "Full settings retains independent apply workflow");
            Render(window, Path.Combine(area,"settings-1160.png"), 1160, 780);
            Render(window, Path.Combine(area,"settings-980.png"), 980, 650);
            // The result line states the check count and that the renders only cover layout, not
            // gameplay.
            File.WriteAllText(Path.Combine(area,"result.txt"), "PASS " + checks + " checks; rendering is offscreen, not gameplay acceptance.");
        } catch (Exception exception) { File.WriteAllText(Path.Combine(area,"result.txt"), "FAIL " + exception); Environment.ExitCode=1; }
    }
}
