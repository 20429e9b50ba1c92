/*
 * Drives an RfadWindow and its launch-mode view offscreen through a scripted sequence and writes
 * PASS with the number of passed checks, or FAIL with the exception, to result.txt in the test
 * area. Handlers on the view and window feed one CallbackProbe, so each step can assert exactly
 * which requests fired: apply writes, launch-mode reads, graphics reads and restores. Private
 * controls are reached by reflection, and clicks are simulated by raising Click events. The steps
 * build on each other: later checks rely on the draft, snapshot and counters left by earlier ones.
 * It ends with layout checks at two window sizes and a scan showing that no files appeared in
 * either game folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

internal static class RfadLaunchModeUiTests
{
    /// <summary>
    /// Counters and captures filled by the event handlers that Run attaches; Captured keeps the
    /// snapshot object itself, so reference equality can be checked.
    /// </summary>
    private sealed class CallbackProbe
    {
        public int Writes;
        public int Reads;
        public int GraphicsReads;
        public string Selected;
        public RfadLaunchModeSnapshot Captured;
        public int Restores;
    }
    /// <summary>
    /// Count of passed checks; Run resets it and reports it in the PASS line.
    /// </summary>
    private static int checks;
    private static void Check(bool value, string message)
    {
        // Throws on the first failing check, so the run stops there and the message reaches
        // result.txt through the catch in Run.
        if (!value) throw new Exception(message);
        checks++;
    }
    private static T Field<T>(object value, string name)
    {
        // Looks up a non-public instance field by its exact name; if the field is renamed,
        // GetField returns null, the GetValue call throws, and the run fails.
        return (T)value.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(value);
    }
    private static void Click(Button button)
    {
        // Raises the routed Click event directly instead of going through user input; the view's
        // Apply handler therefore has to reject clicks with its own guards.
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }
    private static RfadLaunchModeSnapshot Snapshot(string root, string mode, string installed, bool explicitChoice)
    {
        // Pending is left false, so these snapshots only exercise the explicit and implicit choice
        // paths in the view.
        return new RfadLaunchModeSnapshot { Root = root, Mode = mode,
            InstalledMode = installed, HasExplicitChoice = explicitChoice, Hash = new string('a', 64) };
    }
    private static void Render(Window window, string path, int width, int height)
    {
        // Measure and Arrange lay out the content at the given size without showing a window; the
        // same pass sets the ActualWidth and ActualHeight values that the bounds checks read
        // afterwards.
        FrameworkElement content = (FrameworkElement)window.Content;
        content.Measure(new Size(width, height)); content.Arrange(new Rect(0, 0, width, height));
        content.UpdateLayout();
        RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, 96, 96,
            System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(content); PngBitmapEncoder encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (FileStream stream = File.Create(path)) encoder.Save(stream);
    }
    public static void Run(string area)
    {
        // The path is resolved before the prefix test, so a relative or ".."-containing argument
        // is checked in its final form; requiring a directory that does not exist keeps old files
        // from affecting the final no-files check.
        area = Path.GetFullPath(area);
        if (!area.StartsWith(@"F:\VelrelixWorkspace\Fixes\",
            StringComparison.OrdinalIgnoreCase) || Directory.Exists(area))
            throw new IOException("Use a fresh isolated test directory.");
        Directory.CreateDirectory(area); checks = 0;
        try
        {
            string root = Path.Combine(area, "RFAD"), other = Path.Combine(area, "Other");
            Directory.CreateDirectory(root); Directory.CreateDirectory(other);
            RfadWindow window = new RfadWindow(root);
            window.SetState(root, "1.0.5", "1.0.5", false, "Готово к игре");
            window.SetCanPlay(true);
            RfadLaunchModeView view = window.LaunchMode;
            RadioButton community = Field<RadioButton>(view, "community");
            RadioButton steam = Field<RadioButton>(view, "steam");
            Button apply = Field<Button>(view, "apply");
            CallbackProbe probe = new CallbackProbe();
            view.ApplyRequested += (mode, snapshot) => { probe.Writes++; probe.Selected = mode; probe.Captured = snapshot; };
            window.LaunchModeSettingsRequested += () => probe.Reads++;
            window.SettingsRequested += () => probe.GraphicsReads++;
            // No snapshot has been loaded yet, so community is checked by default while every
            // control stays disabled.
            Check(community.IsChecked == true && !apply.IsEnabled && !community.IsEnabled,
                "Default community shown but unloaded controls blocked");
            Click(Field<Button>(window, "navSettings"));
            Check(probe.GraphicsReads == 1 && probe.Reads == 0 &&
                window.Graphics.Visibility == Visibility.Visible,
                "Original full graphics is settings default");
            Click(Field<Button>(window, "launchModeTab"));
            Check(probe.Reads == 1 && probe.Writes == 0 && view.Visibility == Visibility.Visible &&
                window.Graphics.Visibility == Visibility.Collapsed,
                "Launch settings opens only a readonly request");
            // An implicit community choice with Steam installed enables Apply, because
            // RefreshControls enables it whenever HasExplicitChoice is false.
            RfadLaunchModeSnapshot loaded = Snapshot(root, "community", "steam", false);
            view.Load(loaded);
            Check(community.IsChecked == true && apply.IsEnabled && probe.Writes == 0,
                "Implicit community preference loaded without applying it");
            steam.IsChecked = true;
            Check(probe.Writes == 0 && apply.IsEnabled,
                "Choosing Steam edits draft only");
            Check(AutomationProperties.GetName(steam) == "Лицензия / Steam" &&
                AutomationProperties.GetName(apply) == "Применить режим запуска RFAD",
                "Controls have accessible names");
            // ReferenceEquals shows that Apply hands over the exact object given to Load, not a
            // copy or a rebuilt snapshot.
            Click(apply);
            Check(probe.Writes == 1 && probe.Selected == "steam" && ReferenceEquals(probe.Captured, loaded) &&
                probe.Captured.Root == root, "Explicit Apply passes exact captured root and snapshot");
            // Saved Steam matching installed Steam makes every Apply condition false, so Apply is
            // disabled.
            view.Load(Snapshot(root, "steam", "steam", true));
            Check(steam.IsChecked == true && !apply.IsEnabled,
                "Saved Steam choice shown and redundant Apply disabled");
            community.IsChecked = true;
            Check(apply.IsEnabled && probe.Writes == 1, "Changed draft enables apply without mutation");
            // The state passed here is expected to block the view: the Apply click that follows
            // must not raise a write, and all three controls must be disabled.
            window.SetState(root, "1.0.5", "1.0.5", true, "Обновление");
            Click(apply);
            Check(probe.Writes == 1 && !community.IsEnabled && !steam.IsEnabled && !apply.IsEnabled,
                "Update blocks controls and synthetic Apply event");
            window.SetState(root, "1.0.5", "1.0.5", false, "Готово");
            // While the game runs, both the Apply click and a new click on the launch-mode tab
            // must be ignored, so Writes stays 1 and Reads stays 1.
            window.SetGameActivity("Игра запущена"); Click(apply);
            Click(Field<Button>(window, "launchModeTab"));
            Check(probe.Writes == 1 && probe.Reads == 1 && !apply.IsEnabled,
                "Running game blocks mode applies and new reads");
            // The community draft set before the update still holds, so clearing the activity lets
            // it apply as the second write.
            window.SetGameActivity(null); Click(apply);
            Check(probe.Writes == 2 && probe.Selected == "community",
                "Stopped game allows prepared draft to apply");
            view.Load(Snapshot(root, "community", "community", true));
            Check(!apply.IsEnabled, "Applied community choice settled");
            probe.Restores = 0;
            // The restore counter is attached only now, so earlier steps cannot have raised it.
            window.Graphics.RestoreRequested += () => probe.Restores++;
            window.Graphics.Load(new RfadGraphicsSnapshot { Profile = "RFAD - Demo pack",
                Options = new RfadGraphicsOptions { Preset = 1, FpsLimit = 80, Resolution = "1920x1080",
                    Shadows = 1, Grass = 1, ViewDistance = 1, DisplayMode = "borderless" },
                Capabilities = new RfadGraphicsCapabilities(), CanRestore = true, Summary = "Графика" });
            Click(Field<Button>(window, "graphicsTab")); Click(Field<Button>(window.Graphics, "restore"));
            Check(probe.Restores == 1 && probe.Writes == 2 && community.IsChecked == true,
                "Graphics restore is independent of launch mode");
            Click(Field<Button>(window, "launchModeTab"));
            foreach (int width in new[] { 1160, 980 })
            {
                // Two cases: 1160×780 and 980×650. The +1 in the bounds checks allows for layout
                // rounding.
                int height = width == 1160 ? 780 : 650;
                Render(window, Path.Combine(area, "launch-mode-" + width + ".png"), width, height);
                // Relies on the ScrollViewer being the view's first child, as the view's
                // constructor adds it.
                ScrollViewer scroll = (ScrollViewer)view.Children[0];
                FrameworkElement body = (FrameworkElement)scroll.Content;
                Check(body.ActualWidth <= scroll.ViewportWidth + 1, "No horizontal overflow at " + width);
                Rect applyBounds = apply.TransformToAncestor(view).TransformBounds(
                    new Rect(0, 0, apply.ActualWidth, apply.ActualHeight));
                Check(applyBounds.Bottom <= view.ActualHeight + 1 && scroll.ActualHeight >= 120,
                    "Apply remains visible with a scrollable choice area at " + width);
                Rect steamBounds = steam.TransformToAncestor(scroll).TransformBounds(
                    new Rect(0, 0, steam.ActualWidth, steam.ActualHeight));
                Check(steamBounds.Bottom <= scroll.ActualHeight + 1,
                    "Both mode choices fully visible at " + width);
            }
            // The accepted case uses a window that is not closing, matching window and root
            // arguments, and equal counters; each rejection case changes exactly one of these.
            Check(CollectionApplication.IsCurrentLaunchModeRequest(false, window, window, root, root, 4, 4),
                "Current callback accepted");
            Check(!CollectionApplication.IsCurrentLaunchModeRequest(true, window, window, root, root, 4, 4),
                "Closing callback rejected");
            Check(!CollectionApplication.IsCurrentLaunchModeRequest(false, null, window, root, root, 4, 4),
                "Closed window callback rejected");
            Check(!CollectionApplication.IsCurrentLaunchModeRequest(false, window, window, other, root, 4, 4),
                "Changed folder callback rejected");
            Check(!CollectionApplication.IsCurrentLaunchModeRequest(false, window, window, root, root, 5, 4),
                "Superseded callback rejected");
            window.SetState(other, "1.0.5", "1.0.5", false, "Готово");
            // After the root changes, the view should hold no snapshot, so this click must not
            // reach ApplyRequested.
            Click(apply);
            Check(!view.HasSnapshot && !apply.IsEnabled && probe.Writes == 2,
                "Changing root invalidates mode snapshot and old Apply");
            // Scans both folders recursively to confirm that reads, drafts and the mocked applies
            // created no files.
            Check(!Directory.GetFiles(root, "*", SearchOption.AllDirectories).Any() &&
                !Directory.GetFiles(other, "*", SearchOption.AllDirectories).Any(),
                "Page reads and draft changes wrote no game files");
            File.WriteAllText(Path.Combine(area, "result.txt"),
                "PASS " + checks + " checks; offscreen UI only, no game launched.");
        }
        catch (Exception exception)
        {
            // Any exception, including a failed check, is recorded here, and the exit code is set
            // to signal failure.
            File.WriteAllText(Path.Combine(area, "result.txt"), "FAIL " + exception);
            Environment.ExitCode = 1;
        }
    }
}
