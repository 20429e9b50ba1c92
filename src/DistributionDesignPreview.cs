/*
 * Renders a fixed series of installer screens to PNG files without doing any real work. Run builds
 * a DistributionWindow and moves it through the ready, options, download, details, install and
 * finished states by writing to its controls directly, calling Render after each change. Private
 * controls are reached through Field, which reads non-public instance fields by reflection, and
 * one non-public method is invoked the same way, so renaming those members breaks the preview only
 * at run time. Each step depends on the state the previous one left. The outcome goes to
 * preview-result.txt as a pass line, or as the failure text with a non-zero exit code.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

internal static class DistributionDesignPreview
{
    /// <summary>
    /// Looks the field up on DistributionWindow itself, non-public instance fields only. A
    /// misspelled name makes GetField return null so the call throws, and a wrong T makes the cast
    /// throw; Run records either one as FAIL.
    /// </summary>
    private static T Field<T>(DistributionWindow w, string name) where T : class
    {
        return (T)typeof(DistributionWindow).GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(w);
    }

    /// <summary>
    /// Lays the window content out at the requested size and paints it into a 96 DPI bitmap, so the
    /// same window can be captured at several sizes in turn without being shown.
    /// </summary>
    private static void Render(Window window, string path, int width, int height)
    {
        FrameworkElement element = (FrameworkElement)window.Content;
        element.Measure(new Size(width, height));
        element.Arrange(new Rect(0, 0, width, height));
        element.UpdateLayout();
        // Assumes a DistributionWindow's content is a Grid whose second child is the ScrollViewer;
        // other windows skip the layout log.
        ScrollViewer viewport = window is DistributionWindow ? (ScrollViewer)((Grid)window.Content).Children[1] : null;
        // Adds one line per capture to layout.txt beside the image. A positive overflow means the
        // content is taller than the viewport at this size and would need scrolling.
        if (viewport != null)
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(path), "layout.txt"), Path.GetFileName(path) + " viewport=" + viewport.ViewportHeight + " extent=" + viewport.ExtentHeight + " overflow=" + viewport.ScrollableHeight + Environment.NewLine);
        RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        // The background belongs to the Window, not to its content, so it is painted first as a
        // full-size rectangle. Without it, areas the content leaves unpainted would come out
        // transparent in the PNG.
        DrawingVisual backdrop = new DrawingVisual();
        using (DrawingContext drawing = backdrop.RenderOpen())
            drawing.DrawRectangle(window.Background, null, new Rect(0, 0, width, height));
        bitmap.Render(backdrop);
        bitmap.Render(element);
        PngBitmapEncoder encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // File.Create overwrites any image left by an earlier run.
        using (FileStream stream = File.Create(path))
            encoder.Save(stream);
    }

    /// <summary>
    /// Expects root to be a writable directory; the artifacts folder under it is created if
    /// missing.
    /// </summary>
    public static void Run(string root)
    {
        string artifacts = Path.Combine(root, "_CodexNotes/installer-p2p-preview");
        Directory.CreateDirectory(artifacts);
        try
        {
            DistributionWindow window = new DistributionWindow("C:\\Games\\Skyrim");
            DistributionProgressView view = window.progressView;
            // Hiding rollback and fixing the version makes every capture show the same header.
            Field<Button>(window, "rollback").Visibility = Visibility.Collapsed;
            Field<TextBlock>(window, "versionValue").Text = "2.3.19";
            // The ready screen is captured at two sizes with access not activated, then again
            // activated, so both header variants are recorded.
            window.SetAccessState(false);
            Render(window, Path.Combine(artifacts, "01-ready.png"), 980, 810);
            Render(window, Path.Combine(artifacts, "01-ready-compact.png"), 760, 680);
            window.SetAccessState(true);
            Render(window, Path.Combine(artifacts, "01-activated.png"), 980, 810);
            PeerWindow peer = new PeerWindow(true);
            Render(peer, Path.Combine(artifacts, "09-peer-settings.png"), 610, 625);
            peer.Close();
            // The options expander is opened only for this capture at a taller height and closed
            // again, so later captures show the normal layout.
            Field<Expander>(window, "options").IsExpanded = true;
            Render(window, Path.Combine(artifacts, "06-options.png"), 980, 1140);
            Field<Expander>(window, "options").IsExpanded = false;
            // The access dialog is fed stub delegates. The first reports not activated with an
            // empty summary and the second reports activated with a fixed summary, which gives the
            // code-entry view and the active view.
            AccessWindow entry = new AccessWindow(true, new AccessUiServices { Activated = delegate { return false; }, Summary = delegate { return ""; } });
            Render(entry, Path.Combine(artifacts, "07-enter-code.png"), 630, 510);
            entry.Close();
            AccessWindow loaded = new AccessWindow(false, new AccessUiServices { Activated = delegate { return true; }, Summary = delegate { return "Активировано на этом компьютере"; } });
            Render(loaded, Path.Combine(artifacts, "08-access-active.png"), 630, 510);
            loaded.Close();
            // From here the window is put into its busy state by hand: facts visible, inputs and
            // action buttons disabled, and Apply swapped for an enabled Pause.
            Field<Grid>(window, "factsPanel").Visibility = Visibility.Visible;
            Field<TextBlock>(window, "summary").Text = "113,0 ГБ";
            Field<TextBlock>(window, "spaceValue").Text = "Нужно 327,9 ГБ";
            Field<TextBlock>(window, "spaceHint").Text = "  ·  свободно 618,7 ГБ";
            // BusyLocation is non-public, so it is invoked by reflection with true.
            typeof(DistributionWindow).GetMethod("BusyLocation", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(window, new object[] { true });
            Field<Button>(window, "access").Content = "✓   Доступ активирован";
            foreach (string name in new[] { "folder", "gameFolder" })
                Field<TextBox>(window, name).IsEnabled = false;
            foreach (string name in new[] { "choose", "chooseGame", "inspect", "access" })
                Field<Button>(window, name).IsEnabled = false;
            Field<Button>(window, "apply").Visibility = Visibility.Collapsed;
            Field<Button>(window, "pause").Visibility = Visibility.Visible;
            Field<Button>(window, "pause").IsEnabled = true;
            view.Technical.Text = "Совпало файлов: 66 487 · сохранено настроек: 3 899\n" +
                                  "Подготовка на диске: 212,7 ГБ. Прежние файлы сохраняются для отката.";
            // Begin restarts the view's clock and rate, so the following Show starts a fresh
            // download display.
            view.Begin("Загрузка и подготовка");
            // These counters are illustrative. With them the download meter reads 42,0 ГБ из 113,0
            // ГБ and 37,2%, because 45138093097 / 121332826112 is about 0.372.
            view.Show(new DistributionProgress("Загрузка и подготовка", "MO2/mods/Textures/landscape.dds", 0, 0)
            {
                DownloadDone = 45138093097,
                DownloadTotal = 121332826112,
                PrepareDone = 53687091200,
                PrepareTotal = 228384885964
            });
            // Elapsed, speed and remaining are overwritten after Show because the Tick inside Show
            // fills them from the live clock and rate.
            view.Elapsed.Text = "Прошло 00:18:42";
            view.Speed.Text = "42,8 МБ/с";
            view.Remaining.Text = "≈ 28 мин";
            Render(window, Path.Combine(artifacts, "02-downloading.png"), 980, 810);
            Render(window, Path.Combine(artifacts, "02-downloading-compact.png"), 760, 680);
            view.More.IsExpanded = true;
            Render(window, Path.Combine(artifacts, "03-details.png"), 980, 1100);
            view.More.IsExpanded = false;
            // This install phase maps to step 2, so the view shows an indeterminate bar. Unit
            // files makes the details line count files instead of sizes.
            view.Show(new DistributionProgress("Установка файлов", "Data/Skyrim - Textures0.bsa", 21000, 260088) { Unit = "files" });
            Field<Button>(window, "pause").IsEnabled = false;
            Render(window, Path.Combine(artifacts, "04-installing.png"), 980, 810);
            Field<Grid>(window, "factsPanel").Visibility = Visibility.Collapsed;
            Field<TextBlock>(window, "summary").Text = "Всё скачано";
            Field<TextBlock>(window, "spaceValue").Text = "Установка завершена";
            Field<TextBlock>(window, "spaceHint").Text = "";
            // Finish with success hides the transfer meters, fills the bar to 100% and marks the
            // last stage.
            view.Finish("Можно играть", "Сборка установлена. Открой лаунчер, чтобы начать игру.", true);
            Field<Button>(window, "pause").Visibility = Visibility.Collapsed;
            Field<Button>(window, "launch").Visibility = Visibility.Visible;
            Field<Button>(window, "launch").IsEnabled = true;
            Render(window, Path.Combine(artifacts, "05-complete.png"), 980, 810);
            window.Close();
            // Reached only when every render succeeded; any exception skips the remaining captures
            // and lands in the catch below.
            File.WriteAllText(Path.Combine(artifacts, "preview-result.txt"), "ALL PASS\n" + "WPF renders of actual installer controls. Illustrative download counters only. No network, scan, install or game writes.");
        }
        catch (Exception error)
        {
            // The exit code lets a caller detect failure without reading the file.
            File.WriteAllText(Path.Combine(artifacts, "preview-result.txt"), "FAIL " + error);
            Environment.ExitCode = 1;
        }
    }
}
