/*
 * Builds the installer's progress card in code and updates it from DistributionProgress values.
 * The phase string drives everything: Step places it among checking, download and install, Heading
 * and Description give the title and hint, and Show decides between the two transfer meters and
 * the single main bar. Tick refreshes elapsed time, speed and remaining time from the shared clock
 * and rate, using the downloading and bytesRemaining values left by the last Show. Begin starts a
 * run, and Finish, Ready and Reset end it or restore an idle card.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

internal sealed class DistributionProgressView : Border {
    internal readonly TextBlock Title;
    internal readonly TextBlock Hint;
    internal readonly TextBlock Percent;
    internal readonly TextBlock Count;
    internal readonly TextBlock FileName;
    internal readonly TextBlock Elapsed;
    internal readonly TextBlock Technical;
    internal readonly ProgressBar Bar;
    internal readonly ProgressBar DownloadBar, PreparedBar;
    internal readonly TextBlock DownloadPercent, PreparedPercent, DownloadCount, PreparedCount;
    internal readonly Expander More;
    internal readonly Grid Extras;
    internal readonly TextBlock Speed, Remaining;
    static Brush Ink(string value) { return DistributionStyle.Ink(value); }
    /// <summary>
    /// Uses binary units with one decimal in Russian formatting. Below 1 MiB it rounds up to whole
    /// KB, so 1500 bytes shows 2 КБ and 0 shows 0 КБ. Example: 45138093097 / 1073741824 gives 42,0
    /// ГБ.
    /// </summary>
    internal static string Size(long n) {
        if (n < 1024L * 1024 * 1024) {
            if (n < 1024L * 1024) return Math.Ceiling(n / 1024.0) + " КБ";
            double m = n / (1024.0 * 1024);
            return m.ToString("0.0", CultureInfo.GetCultureInfo("ru-RU")) + " МБ";
        }
        double gb = n / (1024.0 * 1024 * 1024);
        return gb.ToString("0.0", CultureInfo.GetCultureInfo("ru-RU")) + " ГБ";
    }
    static TextBlock Text(string text, int size, string color) { return DistributionStyle.Text(text, size, color); }
    /// <summary>
    /// rate and clock measure network bytes over time for the speed and remaining estimates. Begin
    /// resets both, and Finish stops the clock.
    /// </summary>
    readonly DistributionRate rate = new DistributionRate();
    readonly Stopwatch clock = new Stopwatch();
    /// <summary>
    /// True only for the idle ready card: Reset sets it, while Show and Finish clear it.
    /// </summary>
    internal bool IsInitial = true;
    readonly Grid stats;
    readonly FrameworkElement speedStat, timeStat;
    readonly TextBlock countLabel;
    /// <summary>
    /// downloading and bytesRemaining are computed in Show and read by Tick between updates.
    /// </summary>
    bool downloading;
    long bytesRemaining;
    internal readonly StackPanel Transfer;
    readonly TextBlock detailCount;
    /// <summary>
    /// The four stage tabs; index 3 is reached only through a successful Finish.
    /// </summary>
    readonly Border[] steps = new Border[4];
    readonly TextBlock[] stepLabels = new TextBlock[4];
    readonly FrameworkElement stageStrip;
    /// <summary>
    /// True for the combined download-and-install phase; it adds a note to the peer hint in Tick.
    /// </summary>
    bool streaming;
    DateTime started = DateTime.UtcNow;
    /// <summary>
    /// Gates Tick; Begin sets it and Finish clears it.
    /// </summary>
    bool running;

    public DistributionProgressView() {
        Background = new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#202930"), (Color)ColorConverter.ConvertFromString("#171F25"), 35);
        BorderBrush = Ink("#364149"); BorderThickness = new Thickness(1); CornerRadius = new CornerRadius(18);
        Padding = new Thickness(24, 24, 24, 24); Margin = new Thickness(0, 16, 0, 0);
        StackPanel stack = new StackPanel(); Child = stack;
        UniformGrid strip = new UniformGrid { Columns = 4, Margin = new Thickness(0, 0, 0, 24) };
        stageStrip = strip; stack.Children.Add(strip);
        string[] names = { "Проверка", "Загрузка", "Установка", "Готово" };
        // Labels start numbered 01 to 04; SelectStep later replaces the numbers of earlier stages
        // with a check mark.
        for (int i = 0; i < 4; i++) {
            stepLabels[i] = Text((i + 1).ToString("00") + "   " + names[i], 12, "#93A1AA");
            steps[i] = new Border { Child = stepLabels[i], BorderBrush = Ink("#344049"), BorderThickness = new Thickness(0, 0, 0, 2), Padding = new Thickness(0, 0, 0, 12), Margin = new Thickness(0, 0, i == 3 ? 0 : 12, 0) };
            strip.Children.Add(steps[i]);
        }
        Grid headline = new Grid(); headline.ColumnDefinitions.Add(new ColumnDefinition()); headline.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        stack.Children.Add(headline);
        Title = Text("Всё готово к установке", 29, "#F4F5F3");
        Title.FontWeight = FontWeights.SemiBold; Title.Margin = new Thickness(0, 0, 18, 0); headline.Children.Add(Title);
        Percent = Text("", 34, "#E7C890"); Percent.FontWeight = FontWeights.SemiBold; Grid.SetColumn(Percent, 1); headline.Children.Add(Percent);
        Hint = Text("Нажми «Начать». Проверку, загрузку и установку выполним автоматически.", 13, "#AEBBC4");
        Hint.LineHeight = 21; Hint.Margin = new Thickness(0, 8, 0, 16); stack.Children.Add(Hint);
        // Bar and Percent serve the non-transfer phases. Transfer holds the download and
        // preparation meters and starts collapsed.
        Bar = DistributionStyle.Meter(10); stack.Children.Add(Bar);
        Transfer = new StackPanel { Visibility = Visibility.Collapsed }; stack.Children.Add(Transfer);
        Meter(Transfer, "Скачано", out DownloadBar, out DownloadPercent, out DownloadCount);
        Meter(Transfer, "Проверено и подготовлено", out PreparedBar, out PreparedPercent, out PreparedCount);
        // Starts collapsed; Show reveals it only for determinate work with a positive total.
        stats = new Grid { Margin = new Thickness(0, 22, 0, 10), Visibility = Visibility.Collapsed };
        stats.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });
        stats.ColumnDefinitions.Add(new ColumnDefinition());
        stats.ColumnDefinitions.Add(new ColumnDefinition());
        stack.Children.Add(stats);
        StackPanel countBox = new StackPanel(); stats.Children.Add(countBox);
        countLabel = Text("Скачано", 12, "#93A1AA"); countBox.Children.Add(countLabel);
        Count = Text("", 20, "#EDF2F4"); Count.FontWeight = FontWeights.SemiBold; Count.Margin = new Thickness(0, 6, 8, 0); countBox.Children.Add(Count);
        StackPanel speedBox = new StackPanel(); speedBox.Children.Add(Text("Скорость", 12, "#93A1AA"));
        Speed = Text("—", 22, "#EDF2F4"); Speed.FontWeight = FontWeights.SemiBold; Speed.Margin = new Thickness(0, 6, 0, 0); speedBox.Children.Add(Speed);
        speedStat = new Border { Child = speedBox, BorderBrush = Ink("#344049"), BorderThickness = new Thickness(1, 0, 0, 0), Padding = new Thickness(24, 0, 0, 0) };
        Grid.SetColumn(speedStat, 1); stats.Children.Add(speedStat);
        StackPanel timeBox = new StackPanel(); timeBox.Children.Add(Text("До конца загрузки", 12, "#93A1AA"));
        Remaining = Text("—", 22, "#EDF2F4"); Remaining.FontWeight = FontWeights.SemiBold; Remaining.Margin = new Thickness(0, 6, 0, 0); timeBox.Children.Add(Remaining);
        timeStat = new Border { Child = timeBox, BorderBrush = Ink("#344049"), BorderThickness = new Thickness(1, 0, 0, 0), Padding = new Thickness(24, 0, 0, 0) };
        Grid.SetColumn(timeStat, 2); stats.Children.Add(timeStat);
        StackPanel details = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        Elapsed = Text("", 12, "#93A1AA"); Elapsed.Margin = new Thickness(0, 0, 0, 8); details.Children.Add(Elapsed);
        Technical = Text("", 12, "#9CAEB9"); Technical.LineHeight = 20; Technical.Margin = new Thickness(0, 0, 0, 12); details.Children.Add(Technical);
        detailCount = Text("", 12, "#AEBBC4"); details.Children.Add(detailCount);
        FileName = Text("", 11, "#93A1AA"); FileName.TextWrapping = TextWrapping.NoWrap; FileName.TextTrimming = TextTrimming.CharacterEllipsis; FileName.Margin = new Thickness(0, 8, 0, 0); details.Children.Add(FileName);
        Extras = new Grid { Margin = new Thickness(0, 14, 0, 0) };
        stack.Children.Add(Extras);
        // Hidden until RefreshDetails finds some detail text.
        More = DistributionStyle.Expander("Подробности", details);
        More.Visibility = Visibility.Collapsed;
        Extras.Children.Add(More);
    }

    /// <summary>
    /// Adds a label row with a right-aligned percentage, a thin bar and a count line to parent, and
    /// returns the three live controls.
    /// </summary>
    static void Meter(Panel parent, string label, out ProgressBar bar, out TextBlock percent, out TextBlock count) {
        Grid row = new Grid(); row.ColumnDefinitions.Add(new ColumnDefinition()); row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        parent.Children.Add(row);
        row.Children.Add(Text(label, 12, "#D2DCE2"));
        percent = Text("…", 12, "#E7C890"); Grid.SetColumn(percent, 1); row.Children.Add(percent);
        bar = DistributionStyle.Meter(4); bar.Margin = new Thickness(0, 7, 0, 0); parent.Children.Add(bar);
        count = Text("", 11, "#93A1AA"); count.Margin = new Thickness(0, 6, 0, 14); parent.Children.Add(count);
    }
    /// <summary>
    /// Never reports 100% before done reaches total: 9999 of 10000 is 99,99, capped to 99,9%. A
    /// total of zero or less shows an ellipsis.
    /// </summary>
    static string Percentage(long done, long total) {
        if (total <= 0) return "…";
        double value = done >= total ? 100 : Math.Min(99.9, 100.0 * done / total);
        return value.ToString("0.0", CultureInfo.GetCultureInfo("ru-RU")) + "%";
    }
    /// <summary>
    /// A negative total means the size is not known yet and makes the bar indeterminate. Zero means
    /// nothing to do, worded according to download. Any other total clamps the bar to 0–100.
    /// </summary>
    static void Measure(ProgressBar bar, TextBlock percent, TextBlock count, long done, long total, bool download) {
        bar.IsIndeterminate = total < 0;
        bar.Value = total <= 0 ? 0 : Math.Max(0, Math.Min(100, 100.0 * done / total));
        percent.Text = total == 0 ? "Не требуется" : Percentage(done, total);
        count.Text = total < 0 ? "Определяем объём…" : (total == 0 ? (download ? "Используем файлы на диске." : "Подготовка не требуется.") : Size(done) + " из " + Size(total));
    }
    /// <summary>
    /// Covers the four checking phases; Step and Heading both use it.
    /// </summary>
    static bool ScanPhase(string p) { return p == "Проверка файлов" || p == "Быстрая проверка файлов" || p == "Полная проверка файлов" || p == "Первая проверка файлов"; }
    /// <summary>
    /// Maps a phase to stage 0 for checking and 1 for download. Every other phase, unknown ones
    /// included, falls to install, so Show draws it with an indeterminate bar.
    /// </summary>
    internal static int Step(string p) {
        if (p == "Каталог версии" || ScanPhase(p) || p == "Используем файлы старой сборки" || p == "Проверка завершена" || p == "Проверка сохранённой подготовки") return 0;
        if (p == "Загрузка и подготовка" || p == "Загрузка и установка" || p == "Загрузка изменений") return 1;
        return 2;
    }
    /// <summary>
    /// Earlier stages get a check mark and the completed colours, the current stage is highlighted,
    /// and later stages stay dimmed.
    /// </summary>
    void SelectStep(int current) {
        string[] names = { "Проверка", "Загрузка", "Установка", "Готово" };
        for (int i = 0; i < steps.Length; i++) {
            stepLabels[i].Text = (i < current ? "✓" : (i + 1).ToString("00")) + "   " + names[i];
            stepLabels[i].Foreground = Ink(i == current ? "#E7C890" : (i < current ? "#B9D2C6" : "#8797A2"));
            steps[i].BorderBrush = Ink(i == current ? "#E7C890" : (i < current ? "#688B7D" : "#344049"));
        }
    }

    /// <summary>
    /// Unknown phases get a generic wait message instead of failing.
    /// </summary>
    internal static string Description(string p) {
        switch (p) {
            case "Каталог версии": return "Узнаём, какая версия доступна для установки.";
            case "Проверка файлов": return "Проверяем, что уже есть на диске. Скачаем только недостающее.";
            case "Быстрая проверка файлов": return "Используем результаты прошлой проверки. Подробно проверяем изменения и важные файлы.";
            case "Полная проверка файлов": return "Проверяем содержимое файлов сборки, чтобы найти повреждения. Это может занять время.";
            case "Первая проверка файлов": return "Проверяем файлы и подготавливаем данные для быстрых обновлений. Первый проход может занять больше времени.";
            case "Используем файлы старой сборки": return "Используем файлы из выбранной папки, чтобы скачать меньше.";
            case "Проверка завершена": return "Проверка закончена. Можно продолжить установку.";
            case "Загрузка изменений": case "Загрузка и подготовка": return "Скачиваем только недостающие файлы.";
            case "Загрузка и установка": return "Проверяем и подготавливаем файлы, пока скачиваются следующие.";
            case "Проверка сохранённой подготовки": return "Проверяем сохранённые данные после паузы, чтобы продолжить загрузку.";
            case "Подготовка файлов": return "Подготавливаем скачанные файлы к установке.";
            case "Проверка подготовленных файлов": return "Проверяем скачанное перед установкой. Это может занять время.";
            case "Установка файлов": return "Переносим готовые файлы в папку игры. Скачивание завершено.";
            case "Проверка установленных файлов": return "Проверяем, что все файлы установлены правильно.";
            case "Завершение установки": return "Подключаем готовые файлы, настраиваем сборку и проверяем запуск.";
            case "Настройка сборки": return "Сохраняем настройки и подготавливаем сборку к запуску.";
            case "Проверка запуска": return "Проверяем настройки запуска. Уже почти готово.";
            case "Сохраняем результаты проверки": return "Запоминаем уже проверенные файлы для следующих обновлений. Содержимое повторно не читаем.";
            case "Очистка временных файлов": return "Освобождаем место после установки.";
            case "Восстановление файлов": return "Возвращаем предыдущую версию файлов. Дождись завершения.";
            default: return "Работаем с файлами на диске. Дождись завершения.";
        }
    }
    /// <summary>
    /// The checks run in order, so the specific checking phases return before the general ScanPhase
    /// test. Anything unlisted gets the install heading.
    /// </summary>
    static string Heading(string p) {
        if (p == "Каталог версии") return "Подключаемся к серверу";
        if (p == "Быстрая проверка файлов") return "Проверяем обновление";
        if (p == "Полная проверка файлов") return "Полная проверка сборки";
        if (ScanPhase(p) || p == "Используем файлы старой сборки") return "Проверяем твою сборку";
        if (p == "Загрузка и подготовка" || p == "Загрузка изменений") return "Скачиваем сборку";
        if (p == "Загрузка и установка") return "Скачиваем и устанавливаем";
        if (p == "Завершение установки") return "Завершаем установку";
        if (p == "Проверка сохранённой подготовки") return "Возобновляем установку";
        if (p == "Восстановление файлов") return "Восстанавливаем файлы";
        return "Устанавливаем сборку";
    }
    /// <summary>
    /// Showing a zero total keeps stats hidden and the bar indeterminate until real counts arrive.
    /// </summary>
    internal void Begin(string name) { started = DateTime.UtcNow; running = true; rate.Reset(); clock.Restart(); Speed.Text = Remaining.Text = "—"; Show(new DistributionProgress(name, "", 0, 0)); }
    internal void Show(DistributionProgress p) {
        IsInitial = false; Title.Text = Heading(p.Phase); Hint.Text = Description(p.Phase); Title.Foreground = Ink("#F4F5F3");
        streaming = p.Phase == "Загрузка и установка";
        // Only the two download phases use the dual meters. For them the main bar and percent are
        // hidden, and done and total come from the download counters.
        bool transfer = streaming || p.Phase == "Загрузка и подготовка";
        Transfer.Visibility = transfer ? Visibility.Visible : Visibility.Collapsed;
        if (transfer) { Measure(DownloadBar, DownloadPercent, DownloadCount, p.DownloadDone, p.DownloadTotal, true); Measure(PreparedBar, PreparedPercent, PreparedCount, p.PrepareDone, p.PrepareTotal, false); }
        long done = transfer ? p.DownloadDone : p.Done, total = transfer ? p.DownloadTotal : p.Total;
        // complete means the download counters reached their total while still in a transfer
        // phase. The title then switches to preparation wording and speed tracking stops.
        bool complete = transfer && p.DownloadTotal >= 0 && p.DownloadDone >= p.DownloadTotal;
        // Install-stage phases have no meaningful percentage, so they count as indeterminate.
        bool indeterminate = Step(p.Phase) == 2;
        SelectStep(Step(p.Phase));
        if (complete) { Title.Text = "Подготавливаем файлы"; Hint.Text = "Скачивание завершено. Заканчиваем проверку и подготовку файлов на диске."; }
        Bar.Visibility = Percent.Visibility = transfer ? Visibility.Collapsed : Visibility.Visible;
        Bar.IsIndeterminate = total <= 0 || indeterminate;
        Bar.Value = total <= 0 ? 0 : Math.Max(0, Math.Min(100, 100.0 * done / total));
        Percent.Text = indeterminate || transfer ? "" : Percentage(done, total);
        // Speed and time are tracked only while actively downloading, including the
        // download-changes phase, which has no dual meters.
        downloading = !indeterminate && !complete && (transfer || p.Phase == "Загрузка изменений");
        bytesRemaining = Math.Max(0, total - done);
        // The rate is fed p.NetworkBytes against the view's clock, not the done counter.
        if (downloading) rate.Observe(clock.Elapsed.TotalSeconds, p.NetworkBytes);
        speedStat.Visibility = timeStat.Visibility = downloading ? Visibility.Visible : Visibility.Collapsed;
        stats.Visibility = indeterminate || complete || total <= 0 ? Visibility.Collapsed : Visibility.Visible;
        countLabel.Text = downloading ? "Скачано" : "Проверено";
        Count.Text = indeterminate ? "Завершим автоматически" : total <= 0 ? "" : (p.Unit == "files" ? "Проверяем файлы" : Size(done) + " из " + Size(total));
        // The details line always uses p.Done and p.Total, even in transfer phases, and reads as
        // file counts when Unit is files.
        detailCount.Text = p.Phase + " · " + (p.Total <= 0 ? "определяем объём" : (p.Unit == "files" ? p.Done.ToString("N0") + " из " + p.Total.ToString("N0") + " файлов" : Size(p.Done) + " из " + Size(p.Total)));
        // Paths under packs/ are shown with a generic label; the tooltip keeps the full path.
        FileName.Text = p.Path.StartsWith("packs/") ? "Пакет данных сборки" : p.Path; FileName.ToolTip = p.Path;
        Tick();
        RefreshDetails();
    }
    internal void Tick() {
        if (!running) return;
        // Elapsed is wall-clock time since started, formatted as hours:minutes:seconds.
        Elapsed.Text = "Прошло " + (DateTime.UtcNow - started).ToString("hh\\:mm\\:ss");
        if (!downloading) return;
        double now = clock.Elapsed.TotalSeconds;
        double bps = rate.BytesPerSecond(now), seconds = rate.RemainingSeconds(now, bytesRemaining);
        PeerSession session = PeerRuntime.Current;
        // While peers have delivered data, the hint is replaced with a message that depends on
        // whether peers are still connected.
        if (session != null && session.Received > 0) Hint.Text = (session.Connected > 0 ? "Скачиваем с сервера и у других игроков." : "Скачиваем с сервера. Части, полученные от игроков, уже учтены.") + (streaming ? " Проверка и подготовка идут одновременно." : "");
        // A negative rate means there are not enough samples yet.
        Speed.Text = bps < 0 ? "Измеряем…" : (bps / (1024.0 * 1024)).ToString("0.0", CultureInfo.GetCultureInfo("ru-RU")) + " МБ/с";
        // Example: 5000 seconds gives ≈ 1 ч 24 мин, the floor of 5000/3600 and then the remaining
        // 1400 seconds rounded up to minutes. 90 seconds gives ≈ 2 мин, and under 60 gives < 1
        // мин.
        Remaining.Text = seconds < 0 ? "—" : (seconds < 60 ? "< 1 мин" : (seconds < 3600 ? "≈ " + Math.Ceiling(seconds / 60) + " мин" : "≈ " + Math.Floor(seconds / 3600) + " ч " + Math.Ceiling((seconds % 3600) / 60) + " мин"));
    }

    /// <summary>
    /// Switches padding, margins and font sizes for a narrower window; content is left unchanged.
    /// </summary>
    internal void Compact(bool value) {
        Padding = new Thickness(value ? 18 : 24);
        Title.FontSize = value ? 24 : 29; Percent.FontSize = value ? 29 : 34;
        stageStrip.Margin = new Thickness(0, 0, 0, value ? 18 : 24);
        Hint.Margin = new Thickness(0, 8, 0, value ? 12 : 16);
        stats.Margin = new Thickness(0, value ? 16 : 22, 0, 10);
        Count.FontSize = value ? 17 : 20;
        Speed.FontSize = Remaining.FontSize = value ? 18 : 22;
    }
    /// <summary>
    /// Hides the details expander and collapses it when all four detail texts are empty.
    /// </summary>
    internal void RefreshDetails() {
        bool visible = Elapsed.Text.Length > 0 || Technical.Text.Length > 0 || detailCount.Text.Length > 0 || FileName.Text.Length > 0;
        More.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (!visible) More.IsExpanded = false;
    }
    /// <summary>
    /// IsInitial is set after Ready because Ready goes through Finish, which clears it.
    /// </summary>
    internal void Reset(string hint) { Elapsed.Text = Technical.Text = detailCount.Text = FileName.Text = ""; Transfer.Visibility = Visibility.Collapsed; Ready(hint); IsInitial = true; RefreshDetails(); }
    /// <summary>
    /// Reuses the success path of Finish, then undoes its 100% bar and final stage, leaving an
    /// empty bar on the first stage.
    /// </summary>
    internal void Ready(string hint) { Finish("Готово к установке", hint, true); Bar.Value = 0; Percent.Text = ""; SelectStep(0); }
    /// <summary>
    /// Stops timing and speed tracking in every case. On success the main bar shows 100% on the
    /// last stage. On failure the bar keeps its last value and the title is tinted: the accent
    /// colour for the pause title, the error colour for any other.
    /// </summary>
    internal void Finish(string title, string hint, bool success) {
        IsInitial = false; running = false; clock.Stop(); downloading = false;
        Speed.Text = Remaining.Text = "—"; stats.Visibility = Visibility.Collapsed;
        Bar.IsIndeterminate = DownloadBar.IsIndeterminate = PreparedBar.IsIndeterminate = false;
        Title.Text = title; Hint.Text = hint; FileName.Text = ""; Count.Text = "";
        if (success) { Transfer.Visibility = Visibility.Collapsed; Bar.Visibility = Percent.Visibility = Visibility.Visible; Bar.Value = 100; Percent.Text = "100%"; SelectStep(3); }
        else { Percent.Text = "—"; Title.Foreground = Ink(title == "Приостановлено" ? "#E7C890" : "#F2B0A0"); }
        RefreshDetails();
    }
}
