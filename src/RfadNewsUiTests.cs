/*
 * Drives a launcher window through scripted update-news states without a network and asserts how
 * it behaves after each one. Run builds a throwaway game folder inside a required test root,
 * constructs the window, and swaps in fixture news objects. After each step it clicks buttons by
 * raising events and counts the launch, install and check events the window fires. It reads
 * private controls by reflection and writes PNG snapshots of the layout. Each failed assertion
 * throws, which ends the run at the first broken expectation, and the outcome goes to result.txt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;

internal static class RfadNewsUiTests
{
    /// <summary>
    /// Counts passed assertions only; it is static, so Run resets it before each pass.
    /// </summary>
    private static int checks;

    /// <summary>
    /// Throws with the message on failure, so a later check never runs after an earlier one fails;
    /// only a passing check increments the counter.
    /// </summary>
    private static void Check(bool value, string message)
    {
        if (!value) throw new Exception(message);
        checks++;
    }

    /// <summary>
    /// Reads a private instance field by name; a missing field yields a null FieldInfo and a
    /// NullReferenceException, which Run's catch records as a failure.
    /// </summary>
    private static T Field<T>(object obj, string name)
    {
        return (T)obj.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(obj);
    }

    /// <summary>
    /// Raises the routed Click event directly, so handlers run without mouse input; whether the
    /// button is enabled does not stop the event here.
    /// </summary>
    private static void Click(Button button)
    {
        button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    }

    /// <summary>
    /// Yields a pre-order, depth-first walk of the visual tree, and it includes the starting
    /// element itself when it matches T.
    /// </summary>
    private static IEnumerable<T> Descendants<T>(DependencyObject value) where T : DependencyObject
    {
        if (value is T) yield return (T)value;
        int count = VisualTreeHelper.GetChildrenCount(value);
        for (int index = 0; index < count; index++)
        {
            foreach (T child in Descendants<T>(VisualTreeHelper.GetChild(value, index))) yield return child;
        }
    }

    /// <summary>
    /// Lays out the window's content at exactly width by height and draws it offscreen; at 96 DPI
    /// one device-independent unit equals one pixel, and the content must be a FrameworkElement or
    /// the cast throws.
    /// </summary>
    private static void Render(Window window, string path, int width, int height)
    {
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

    /// <summary>
    /// Joins five private text blocks with newlines so a single Contains call can test for a phrase
    /// anywhere in the news panel.
    /// </summary>
    private static string News(RfadWindow window)
    {
        return string.Join("\n", new[] { "patchText", "newsDetail", "newsState", "availableText", "newsChecked" }.Select(name => Field<TextBlock>(window, name).Text).ToArray());
    }

    public static void Run(string area)
    {
        area = Path.GetFullPath(area);
        // The prefix check runs before the try block, so a rejected path throws to the caller and
        // writes no result file.
        if (!area.StartsWith(@"F:\VelrelixWorkspace\Fixes\", StringComparison.OrdinalIgnoreCase)) throw new IOException("Isolated test area required.");
        Directory.CreateDirectory(area);
        try
        {
            checks = 0;
            string rfad = Path.Combine(area, "RFAD");
            Directory.CreateDirectory(Path.Combine(rfad, "MO2/mods/RFAD_PATCH"));
            // Written before the window is constructed, so the version file already exists on disk
            // when RfadWindow receives the folder.
            File.WriteAllText(Path.Combine(rfad, "MO2/mods/RFAD_PATCH/version.txt"), "20.10");
            var window = new RfadWindow(rfad);
            window.SetState(rfad, "1.0.2", "1.0.2", false, "Готово к игре");
            window.SetCanPlay(true);
            var primary = Field<Button>(window, "primary");
            var update = Field<Button>(window, "updateCheck");
            // Each counter is bumped by its event handler, so the checks below compare exact
            // totals after every click.
            int launches = 0, installs = 0, requests = 0;
            window.PlayRequested += () => launches++;
            window.InstallRequested += () => installs++;
            window.CheckUpdatesRequested += () => requests++;

            Check(News(window).Contains("Ещё не проверено") && !News(window).Contains("Новых выпусков нет"), "An equal cached package version is not treated as a successful update check");
            Check(Field<StackPanel>(window, "historyFallback").Visibility == Visibility.Visible, "Unknown history keeps installed facts");

            var checking = new RfadUpdateNewsState { AuthorTitle = "Проверяем авторов…", AuthorDetail = "Запрашиваем сведения о патче.", PackTitle = "Проверяем пакет…", PackDetail = "Проверяем готовые обновления Pelvarix pack.", CheckedText = "Проверяем обновления…", Checking = true };
            window.SetUpdateNews(checking);
            Click(update);
            // While the state has Checking set, clicking the check button must not fire
            // CheckUpdatesRequested, so requests stays at 0.
            Check(!update.IsEnabled && requests == 0, "Repeated news check is blocked while checking");
            Check(primary.IsEnabled && primary.Content.ToString().Contains("Играть"), "News reads do not block game launch");

            var updated = new RfadUpdateNewsState
            {
                AuthorTitle = "Новый патч авторов",
                AuthorDetail = "Тестовый выпуск 21.10. Ещё не включён в Pelvarix pack.",
                PackTitle = "Пакет актуален",
                PackDetail = "Установлен Pelvarix pack 1.0.2.",
                CheckedText = "Проверено только в тесте",
                Attention = true,
                History = new[] {
                    new RfadUpdateNewsItem { Channel = "Авторы RFAD", Version = "Тест 21.10", Date = "20.10.2026", Title = "Тестовый выпуск авторов", Status = "Ещё не включён", Changes = new[] { "Тестовое изменение механики.", "Второе тестовое изменение." } },
                    new RfadUpdateNewsItem { Channel = "Pelvarix pack", Version = "Тест 1.0.2", Title = "Тестовый пакет", Status = "Установлен", Changes = new[] { "Отдельная запись пакета." } }
                } };
            // The Attention state is applied before the primary click, and the click must still
            // raise PlayRequested: launches goes 0→1 and installs stays 0.
            window.SetUpdateNews(updated);
            Click(primary);
            Check(launches == 1 && installs == 0, "Author update never invokes package installation");
            Click(update);
            Check(update.IsEnabled && requests == 1, "Check becomes available after completion");
            Check(Field<StackPanel>(window, "historyItems").Children.Count == 2 && Field<StackPanel>(window, "historyFallback").Visibility == Visibility.Collapsed, "Structured history replaces fallback rows");
            var firstRow = Field<StackPanel>(window, "historyItems").Children[0];
            // Reapplies the same state object; the first history row must be the same instance
            // afterward, so the rows are not rebuilt.
            window.SetUpdateNews(updated);
            Check(ReferenceEquals(firstRow, Field<StackPanel>(window, "historyItems").Children[0]), "Repeated status refresh preserves history rows and scroll position");
            // The last render leaves layout at 980 by 650, so the bounds check below measures the
            // compact size.
            Render(window, Path.Combine(area, "home-new-authors-1160.png"), 1160, 780);
            Render(window, Path.Combine(area, "home-new-authors-980.png"), 980, 650);
            var buttons = Field<List<Button>>(window, "toolButtons");
            // Climbs from the first tool button to its nearest ScrollViewer ancestor; viewport
            // stays null if there is none, and the check then fails.
            DependencyObject cursor = buttons[0];
            while (cursor != null && !(cursor is ScrollViewer)) cursor = VisualTreeHelper.GetParent(cursor);
            var viewport = cursor as ScrollViewer;
            Check(viewport != null && buttons.All(button => {
                Rect bounds = button.TransformToAncestor(viewport).TransformBounds(new Rect(0, 0, button.ActualWidth, button.ActualHeight));
                // The ±1 tolerance absorbs layout rounding at the viewport edges.
                return bounds.Top >= -1 && bounds.Bottom <= viewport.ActualHeight + 1;
            }), "Dual news does not push utilities outside compact home");

            var home = Field<Grid>(window, "home");
            // Matches the caption ordinally and exactly, including the double space, and First
            // throws if no such button exists.
            var openHistory = Descendants<Button>(home).First(button => string.Equals(button.Content as string, "История обновлений  →", StringComparison.Ordinal));
            Click(openHistory);
            var historyPage = Field<Grid>(window, "history");
            Check(historyPage.Visibility == Visibility.Visible && Field<Border>(window, "quickFooter").Visibility == Visibility.Collapsed, "History opens as its own scrollable page");
            Render(window, Path.Combine(area, "history-1160.png"), 1160, 780);
            Render(window, Path.Combine(area, "history-980.png"), 980, 650);
            var historyText = string.Join("\n", Descendants<TextBlock>(historyPage).Select(text => text.Text).ToArray());
            Check(historyText.Contains("Авторы RFAD") && historyText.Contains("Pelvarix pack") && historyText.Contains("Второе тестовое изменение.") && historyText.Contains("Ещё не включён"), "History keeps source, status and all supplied changes");
            // Returns to the home page so the later renders and news reads use the home layout.
            Click(Field<Button>(window, "navHome"));

            var stale = new RfadUpdateNewsState { AuthorTitle = "Проверка недоступна", AuthorDetail = "Не удалось проверить выпуск авторов. Последние сведения сохранены.", PackTitle = "Пакет проверен", PackDetail = "Установлен Pelvarix pack 1.0.2.", CheckedText = "Последняя успешная проверка: вчера", Stale = true };
            window.SetUpdateNews(stale);
            // Calls SetState after SetUpdateNews to confirm that a normal refresh keeps the stale
            // news.
            window.SetState(rfad, "1.0.2", "1.0.2", false, "Готово к игре");
            window.SetCanPlay(true);
            Check(News(window).Contains("Проверка недоступна") && !News(window).Contains("Новых выпусков нет"), "Normal launcher refresh cannot overwrite failed/stale news with no updates");
            Check(Field<TextBlock>(window, "historyIntro").Text.Contains("могут быть устаревшими"), "History clearly identifies stale data");
            Render(window, Path.Combine(area, "home-stale-980.png"), 980, 650);

            window.SetState(rfad, "1.0.3", "1.0.2", false, "Готово к игре");
            window.SetUpdateNews(new RfadUpdateNewsState { AuthorTitle = "Патч включён", PackTitle = "Пакет установлен", PackageUpdateAvailable = false });
            // With PackageUpdateAvailable false, the primary button must still launch despite the
            // differing version arguments: launches goes 1→2.
            Click(primary);
            Check(launches == 2 && installs == 0 && primary.Content.ToString().Contains("Играть"), "Structured signed package decision suppresses older catalog downgrade action");
            window.SetUpdateNews(new RfadUpdateNewsState { AuthorTitle = "Патч включён", PackTitle = "Готово обновление пакета", PackageUpdateAvailable = true });
            // Only this flag change turns the primary button into the install action: installs
            // goes 0→1.
            Click(primary);
            Check(installs == 1 && primary.Content.ToString() == "Обновить", "Only package availability activates existing install action");

            window.SetGameActivity("Игра запущена");
            // While game activity is set, neither click may fire, so installs stays 1 and requests
            // stays 1.
            Click(primary);
            Click(update);
            Check(installs == 1 && requests == 1 && !update.IsEnabled && !primary.IsEnabled, "Game activity still guards update and launch");
            // Passing null clears the activity before the folder switch is tested.
            window.SetGameActivity(null);
            window.SetState(Path.Combine(area, "Other RFAD"), null, null, false, "Выбери папку");
            Check(News(window).Contains("Ещё не проверено") && !News(window).Contains("Готово обновление пакета"), "Folder switch clears previous collection news");
            Check(Field<List<Button>>(window, "quickButtons").Count == 4 && window.Graphics != null, "Full settings and four footer controls remain present");
            // When every check passes, this reports 18 checks, one per Check call above.
            File.WriteAllText(Path.Combine(area, "result.txt"), "PASS " + checks + " checks. Synthetic news fixtures and offscreen rendering only; no network or game launch.");
        }
        catch (Exception error)
        {
            // The message includes the thrown Check message and its stack trace, and the nonzero
            // exit code signals failure to the calling process.
            File.WriteAllText(Path.Combine(area, "result.txt"), "FAIL " + error);
            Environment.ExitCode = 1;
        }
    }
}
