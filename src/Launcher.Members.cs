using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using WelbeLio;

// Members the other Launcher files call: navigation, tools, launch setup, content mode, video,
// display modes, release news, diagnostics cards, profile menu, fitting studio and mannequin.
internal sealed partial class Launcher
{
    private bool HasPendingMods { get { return pendingMods.Count > 0; } }
    private bool InstallerRunning { get { return componentInstaller != null && !componentInstaller.HasExited; } }
    // Mod Organizer stays reachable for repairs even when the profile's graphics cannot load.
    private bool CanOpenOrganizer { get { return File.Exists(store.At("MO2/ModOrganizer.exe")); } }
    // Favourites and recent items of the wardrobe, kept per profile beside the bridge's data.
    private string PreferencePath { get { return PlayerData.Data + PlayerData.ProfileToken(store.ProfileName) + "/wardrobe.json"; } }

    // Navigation

    private void SelectNavigation(string name, bool selected) { C<Button>(name).Tag = selected ? "selected" : null; }
    private void RefreshNavigation()
    {
        string p = currentPage;
        bool rules = C<ScrollViewer>("RulesScroll").Visibility == Visibility.Visible;
        SelectNavigation("NavHome", p == "Home");
        SelectNavigation("NavSettings", p == "Settings" || p == "Mods");
        SelectNavigation("NavCharacter", p == "Character" || p == "Controls" || p == "Gameplay");
        SelectNavigation("NavMaintenance", p == "Service" || p == "Maintenance" || p == "Setup");
        SelectNavigation("NavAbout", p == "About");
        SelectNavigation("GraphicsTab", p == "Settings");
        SelectNavigation("ComfortTab", p == "Mods" && !rules);
        SelectNavigation("RulesTab", p == "Mods" && rules);
        SelectNavigation("ControlsTab", p == "Controls");
        SelectNavigation("GameplayTab", p == "Gameplay");
        C<Grid>("SettingsHeader").Visibility = p == "Settings" || p == "Mods" ? Visibility.Visible : Visibility.Collapsed;
    }
    private void ShowMods(bool rules) { Page("Mods"); ModsTab(rules); }
    private void ShowMaintenance(bool backups)
    {
        Page("Maintenance");
        C<Grid>("BackupsPanel").Visibility = backups ? Visibility.Visible : Visibility.Collapsed;
        C<Grid>("DiagnosticsPanel").Visibility = backups ? Visibility.Collapsed : Visibility.Visible;
    }
    private void InitHomeVisual()
    {
        // A click on the home profile opens the profile tab; the right button opens the quick
        // profile menu.
        Click("HomeProfile", delegate { ShowMods(true); });
        C<Button>("HomeProfile").MouseRightButtonUp += (sender, e) =>
        {
            e.Handled = true;
            Attempt(delegate { BuildProfileMenu().IsOpen = true; });
        };
        Click("SummaryGraphics", delegate { Page("Settings"); });
        Click("GraphicsTab", delegate { Page("Settings"); });
        Click("SettingsBack", delegate { Page("Home"); });
        Click("ServiceHome", delegate { Page("Home"); });
        Click("ServiceBackups", delegate { ShowMaintenance(true); });
        Click("ServiceDiagnostics", delegate { ShowMaintenance(false); });
        Click("MaintenanceBack", delegate { Page("Service"); });
        Click("AboutBack", delegate { Page("Service"); });
        Click("HomeUpdate", OpenDistributionUi);
        Click("DetectDisplay", delegate
        {
            DisplayMode desktop = resolution.Items.OfType<DisplayMode>().FirstOrDefault(m => m.Desktop);
            if (desktop == null) throw new InvalidOperationException("Не удалось определить разрешение рабочего стола.");
            resolution.SelectedItem = desktop;
        });
    }
    private void InitCinematic() { }

    // Profile menu

    internal ContextMenu BuildProfileMenu()
    {
        if (busy || dirty || HasPendingMods || HasExtraChanges) throw new InvalidOperationException("Сначала закрой игру и сохрани или отмени изменения настроек.");
        var menu = new ContextMenu { PlacementTarget = C<Button>("HomeProfile"), Placement = PlacementMode.Bottom, MaxWidth = 342, MaxHeight = 460 };
        // Long names are cut with an ellipsis; the tooltip keeps the full name.
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding());
        text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        var header = new DataTemplate { VisualTree = text };
        foreach (Playthrough profile in Playthroughs.List(store.Root, false))
        {
            string name = profile.Name;
            var item = new MenuItem
            {
                Header = name, HeaderTemplate = header, IsCheckable = true, IsChecked = name == store.ProfileName, MaxWidth = 340,
                ToolTip = name + "\n" + (ProfilePolicy.IsManagedConfiguration(store.Root, name)
                    ? "Основной профиль сборки · обновляется вместе со сборкой"
                    : "Личный профиль · списки модов и сохранения не меняются при обновлении")
            };
            item.Click += delegate
            {
                Attempt(delegate
                {
                    // The menu may have been built before the launcher became busy.
                    if (busy || dirty || HasPendingMods || HasExtraChanges) { Notice("Сначала закрой игру и сохрани или отмени изменения настроек."); return; }
                    Playthroughs.Select(store.Root, name, SettingsStore.EnsureIdle);
                    CancelProfileRename();
                    Reload();
                    Notice("Выбран профиль: " + name);
                });
            };
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        var manage = new MenuItem { Header = "Управление профилями…", MaxWidth = 340 };
        manage.Click += delegate { Attempt(delegate { ShowMods(true); }); };
        menu.Items.Add(manage);
        return menu;
    }

    // Adult content switch

    private void InitContentMode()
    {
        var toggle = C<ToggleButton>("CurrentAdultContent");
        RoutedEventHandler changed = delegate
        {
            if (contentModeLoading) return;
            bool adult = toggle.IsChecked == true;
            try
            {
                ContentMode.Apply(store.Root, store.ProfileName, contentModeSnapshot, adult, SettingsStore.EnsureIdle);
                Reload();
                Notice(adult ? "Контент 18+ включён для текущего профиля. Изменение действует после перезапуска игры." : "Контент 18+ выключен для текущего профиля. Изменение действует после перезапуска игры.");
            }
            // The switch is put back to what the modlist on disk says.
            catch (Exception ex) { ReloadContentMode(); Error(ex); }
        };
        toggle.Checked += changed;
        toggle.Unchecked += changed;
    }
    private void ReloadContentMode()
    {
        contentModeSnapshot = FileTransaction.Read(store.At("MO2/profiles/" + store.ProfileName + "/modlist.txt"));
        contentModeLoading = true;
        try { C<ToggleButton>("CurrentAdultContent").IsChecked = contentModeSnapshot != null && ContentMode.Enabled(FileTransaction.Decode(contentModeSnapshot)); }
        finally { contentModeLoading = false; }
    }
    private void RefreshContentMode()
    {
        C<ToggleButton>("CurrentAdultContent").IsEnabled = ready && !busy && !dirty && !HasPendingMods && !HasExtraChanges && contentModeSnapshot != null;
    }

    // Background video. These members also run on a Launcher built without its constructor, so
    // they touch only window, store, the video fields and the page state.

    private void InitVideo()
    {
        heroVideo = C<MediaElement>("HeroVideo");
        heroVideo.MediaEnded += delegate { LoopVideo(); };
        heroVideo.MediaFailed += (sender, e) => VideoFailure(e.ErrorException);
    }
    private void StartVideo()
    {
        if (videoFailed || heroVideo == null) return;
        try
        {
            // A paused video keeps its source, so resuming reuses the same Uri.
            if (heroVideo.Source == null)
            {
                if (videoPath == null) videoPath = VideoAsset.Extract(store.Root);
                heroVideo.Source = new Uri(videoPath);
            }
            heroVideo.IsMuted = true;
            heroVideo.Volume = 0;
            heroVideo.Visibility = Visibility.Visible;
            heroVideo.Play();
            videoPaused = false;
        }
        catch (Exception ex) { VideoFailure(ex); }
    }
    private void PauseVideo()
    {
        if (heroVideo == null) return;
        heroVideo.Pause();
        videoPaused = true;
    }
    private void CloseVideo()
    {
        if (heroVideo == null) return;
        heroVideo.Close();
        heroVideo.Source = null;
        heroVideo.Visibility = Visibility.Collapsed;
        videoPaused = false;
    }
    private void LoopVideo()
    {
        if (!animationRunning || videoFailed || heroVideo == null || heroVideo.Source == null) return;
        heroVideo.Position = TimeSpan.Zero;
        heroVideo.Play();
    }
    private void VideoFailure(Exception error)
    {
        // The poster in HeroArt stays; the video is not retried until the launcher restarts.
        videoFailed = true;
        CloseVideo();
        C<TextBlock>("VideoBackgroundStatus").Text = "Видеофон недоступен, показана статичная картинка.";
        try
        {
            Directory.CreateDirectory(store.At("_CodexNotes"));
            File.AppendAllText(store.At("_CodexNotes/video-background-errors.log"), DateTime.Now.ToString("s") + " " + error + Environment.NewLine);
        }
        catch { }
    }

    // Display modes

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency,
            dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string device, int mode, ref DevMode devMode);
    /// <summary>
    /// The primary monitor's modes that DisplayModes accepts, one per size; mode -1 is the desktop.
    /// </summary>
    private static List<DisplayMode> MonitorModes()
    {
        var modes = new List<DisplayMode>();
        var mode = new DevMode { dmSize = (short)Marshal.SizeOf(typeof(DevMode)) };
        int desktopWidth = 0, desktopHeight = 0;
        if (EnumDisplaySettings(null, -1, ref mode)) { desktopWidth = mode.dmPelsWidth; desktopHeight = mode.dmPelsHeight; }
        for (int i = 0; EnumDisplaySettings(null, i, ref mode); i++)
        {
            int width = mode.dmPelsWidth, height = mode.dmPelsHeight;
            if (DisplayModes.Valid(width + "x" + height) && !modes.Any(m => m.Width == width && m.Height == height))
                modes.Add(new DisplayMode(width, height, width == desktopWidth && height == desktopHeight));
        }
        if (!modes.Any(m => m.Desktop) && DisplayModes.Valid(desktopWidth + "x" + desktopHeight)) modes.Add(new DisplayMode(desktopWidth, desktopHeight, true));
        return modes;
    }
    /// <summary>
    /// Fills Resolution with the monitor's modes plus the saved value and selects the saved one. A
    /// saved value DisplayModes refuses leaves nothing selected ("own settings").
    /// </summary>
    private void LoadDisplay(string saved)
    {
        List<DisplayMode> modes = MonitorModes();
        if (DisplayModes.Valid(saved) && !modes.Any(m => m.Value == saved))
        {
            string[] size = saved.Split('x');
            modes.Add(new DisplayMode(int.Parse(size[0], CultureInfo.InvariantCulture), int.Parse(size[1], CultureInfo.InvariantCulture)));
        }
        resolution.Items.Clear();
        foreach (DisplayMode mode in modes.OrderByDescending(m => (long)m.Width * m.Height).ThenByDescending(m => m.Width)) resolution.Items.Add(mode);
        resolution.SelectedItem = resolution.Items.OfType<DisplayMode>().FirstOrDefault(m => m.Value == saved);
    }
    private string ChosenResolution()
    {
        DisplayMode mode = resolution.SelectedItem as DisplayMode;
        return mode == null ? savedResolutionValue : mode.Value;
    }
    private void DescribeDisplay()
    {
        DisplayMode mode = resolution.SelectedItem as DisplayMode;
        resolution.ToolTip = mode == null ? "Выбери разрешение игры или нажми «Как на рабочем столе»." :
            (DisplayModes.Ratio(mode.Value) > DisplayModes.WideRatio ? "Широкий экран: интерфейс переключится на раскладку 21:9." : "Интерфейс в раскладке 16:9.") +
            (mode.Desktop ? " Совпадает с рабочим столом." : " Не совпадает с разрешением рабочего стола.");
    }

    // Launch setup

    private void InitSetup()
    {
        Click("Setup", delegate { Page("Setup"); });
        Click("SetupBack", delegate { Page("Service"); });
        Click("SetupRefresh", delegate { LoadSetup(true); });
        Click("ApplyVariant", delegate
        {
            if (InstallerRunning) throw new InvalidOperationException("Сначала закрой мастер установки компонентов.");
            string backup = LaunchSetup.Apply(store.Root, C<ComboBox>("LaunchVariant").SelectedIndex, setupSnapshot, SettingsStore.EnsureIdle);
            LoadSetup(false);
            Notice(backup.Length == 0 ? "Этот вариант запуска уже установлен." : "Вариант запуска заменён. Прежний файл сохранён в резервной копии.");
        });
        Click("RestoreVariant", delegate
        {
            LaunchSetup.Restore(store.Root, setupSnapshot, SettingsStore.EnsureIdle);
            LoadSetup(false);
            Notice("Прежний файл запуска возвращён.");
        });
        C<ComboBox>("LaunchVariant").SelectionChanged += delegate { RefreshSetupControls(); };
    }
    /// <summary>
    /// Reads SkyrimSE.exe as the snapshot the next Apply must still find on disk. The component
    /// cards (registry and folder checks) are rebuilt only when asked.
    /// </summary>
    private void LoadSetup(bool components)
    {
        setupReady = false;
        setupSnapshot = FileTransaction.Read(store.At("SkyrimSE.exe"));
        installedVariant = LaunchSetup.Identify(setupSnapshot);
        var variants = C<ComboBox>("LaunchVariant");
        if (variants.Items.Count != LaunchSetup.Variants.Length)
        {
            variants.Items.Clear();
            foreach (SetupPackage variant in LaunchSetup.Variants) variants.Items.Add(variant.Label);
        }
        variants.SelectedIndex = installedVariant;
        variants.ToolTip = installedVariant < 0 ? "Текущий файл запуска не распознан. Открой проверку файлов сборки." : "Установлен вариант: " + LaunchSetup.Variants[installedVariant].Label;
        if (components)
        {
            var rows = C<StackPanel>("ComponentRows");
            rows.Children.Clear();
            for (int i = 0; i < LaunchSetup.Components.Length; i++)
            {
                int index = i;
                var install = new Button { Content = "Установить", Style = (Style)window.FindResource("Button"), Padding = new Thickness(14, 9, 14, 9), VerticalAlignment = VerticalAlignment.Center };
                install.Click += delegate { Attempt(delegate { StartComponentInstaller(index); }); };
                var text = new StackPanel { Margin = new Thickness(0, 0, 18, 0) };
                text.Children.Add(new TextBlock { Text = LaunchSetup.Components[i].Label, FontSize = 14, Foreground = Brush("#F0EBE1"), TextWrapping = TextWrapping.Wrap });
                text.Children.Add(new TextBlock { Text = LaunchSetup.ComponentStatus(i), FontSize = 12, Foreground = Brush("#AEBABD"), Margin = new Thickness(0, 5, 0, 0) });
                var row = new DockPanel();
                DockPanel.SetDock(install, Dock.Right);
                row.Children.Add(install);
                row.Children.Add(text);
                rows.Children.Add(new Border { Child = row, Padding = new Thickness(18, 14, 18, 14), Background = Brush("#171F23"), BorderBrush = Brush("#344044"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 0, 9) });
            }
        }
        setupReady = true;
        RefreshSetupControls();
    }
    private void StartComponentInstaller(int index)
    {
        if (InstallerRunning) throw new InvalidOperationException("Мастер установки уже открыт.");
        SettingsStore.EnsureIdle();
        string path = LaunchSetup.PrepareInstaller(store.Root, index);
        Process process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(path) });
        if (process == null) throw new IOException("Не удалось открыть мастер установки.");
        componentInstaller = process;
        process.EnableRaisingEvents = true;
        process.Exited += delegate { window.Dispatcher.BeginInvoke(new Action(delegate { if (!lifecycleClosed) { Attempt(delegate { LoadSetup(true); }); RefreshRunState(); } })); };
        RefreshRunState();
    }
    private void RefreshSetupControls()
    {
        int chosen = C<ComboBox>("LaunchVariant").SelectedIndex;
        C<Button>("ApplyVariant").IsEnabled = setupReady && !busy && installedVariant >= 0 && chosen >= 0 && chosen != installedVariant;
        C<Button>("RestoreVariant").IsEnabled = setupReady && !busy && File.Exists(store.At("_CodexNotes/launch-last-backup.txt"));
        C<Button>("SetupRefresh").IsEnabled = !busy;
        foreach (Border card in C<StackPanel>("ComponentRows").Children.OfType<Border>())
            if (card.Child is Panel) foreach (Button install in ((Panel)card.Child).Children.OfType<Button>()) install.IsEnabled = !busy;
    }

    // Tools

    private void InitTools()
    {
        foreach (string location in ToolLocations)
            foreach (string tool in PortableToolNames)
                Click(location + "Tool" + tool, delegate { PortableTools.Start(store, tool); });
        Click("OpenModOrganizer", delegate { GameLaunch.Start(store, false); });
        Click("OpenSaves", delegate { OpenMaintenanceFolder("MO2/profiles/" + store.ProfileName + "/saves"); });
    }
    private void RefreshTools()
    {
        bool idle = !busy && !dirty && !HasPendingMods && !HasExtraChanges;
        foreach (string location in ToolLocations)
            foreach (string tool in PortableToolNames)
                C<Button>(location + "Tool" + tool).IsEnabled = idle && (tool == "MO2" ? CanOpenOrganizer : ready);
    }

    // Release news

    private void InitReleaseNews()
    {
        releaseNews = ReleaseNews.LoadCache(store.Root);
        RenderReleaseNews();
        releaseTimer.Interval = TimeSpan.FromMinutes(30);
        releaseTimer.Tick += delegate { OpenReleaseNewsCore(); };
        // The server is asked once the window is shown, then every half hour.
        window.ContentRendered += delegate
        {
            if (releaseStarted) return;
            releaseStarted = true;
            OpenReleaseNewsCore();
            releaseTimer.Start();
        };
        // releaseClosed also tells CloseForRestart that the close went through.
        window.Closed += delegate
        {
            releaseClosed = true;
            releaseTimer.Stop();
            if (releaseCancellation != null) releaseCancellation.Cancel();
        };
    }
    private void RenderReleaseNews()
    {
        DistributionIndex index = releaseNews == null ? null : releaseNews.Index;
        var items = C<StackPanel>("ReleaseNewsItems");
        items.Children.Clear();
        foreach (ReleaseNote note in ReleaseNews.Latest(index))
        {
            DateTime date;
            var card = new StackPanel();
            card.Children.Add(new TextBlock
            {
                Text = ReleaseNews.DisplayVersion(note.Version) + (DateTime.TryParseExact(note.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ? " · " + date.ToString("dd.MM.yyyy") : ""),
                FontSize = 11, Foreground = Brush("#D9BC88")
            });
            card.Children.Add(new TextBlock { Text = note.Title, FontSize = 14, Foreground = Brush("#F0EBE1"), TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 3, 0, 0) });
            card.Children.Add(new TextBlock { Text = note.Changes[0], FontSize = 12, Foreground = Brush("#AEBABD"), TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 3, 0, 0) });
            items.Children.Add(new Border
            {
                Child = card, Padding = new Thickness(14, 10, 14, 10), Background = Brush("#171F23"), BorderBrush = Brush("#344044"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 0, 8),
                ToolTip = note.Title + "\n• " + string.Join("\n• ", note.Changes) + (note.SaveCompatibility == null ? "" : "\n\nСохранения: " + note.SaveCompatibility)
            });
        }
        if (items.Children.Count == 0)
            items.Children.Add(new TextBlock { Text = "История обновлений появится после проверки сервера.", FontSize = 12, Foreground = Brush("#9EA7A5"), TextWrapping = TextWrapping.Wrap });
        InstalledRelease installed = ReleaseNews.Installed(store.Root);
        CollectionReleaseState state = CollectionRelease.Assess(installed, index);
        C<TextBlock>("InstalledVersion").Text = "Установлена: " + (state.InstalledVersion == null ? "не определена" : ReleaseNews.DisplayVersion(state.InstalledVersion));
        C<TextBlock>("AvailableVersion").Text = "На сервере: " + (state.AvailableVersion == null ? "нет сведений" : ReleaseNews.DisplayVersion(state.AvailableVersion));
        C<TextBlock>("ReleaseState").Text = ReleaseNews.Status(installed, index);
        var connection = C<TextBlock>("ReleaseNewsConnection");
        connection.Text = releaseChecking ? "Проверяем сервер обновлений…"
            : releaseOnline && releaseNews != null ? "Сервер проверен " + releaseNews.CheckedUtc.ToLocalTime().ToString("dd.MM.yyyy, HH:mm")
            : releaseError != null ? "Не удалось проверить сервер: " + releaseError + (releaseNews != null ? " · показана сохранённая история" : "")
            : releaseNews != null ? "Сохранённые сведения от " + releaseNews.CheckedUtc.ToLocalTime().ToString("dd.MM.yyyy, HH:mm") : "Сервер ещё не проверен";
        connection.Foreground = NewsBrush(releaseError != null && !releaseChecking ? "#D8B887" : "#9EA7A5");
    }
    private string HomeReadyLabel() { return "Готово к путешествию"; }
    private static Brush NewsBrush(string color) { return Brush(color); }

    // Service

    private void RenderDiagnosticCards(string text)
    {
        var host = C<StackPanel>("DiagnosticCardRows");
        host.Children.Clear();
        foreach (DiagnosticCard card in DiagnosticCards.FromText(text))
        {
            var body = new StackPanel();
            string color = card.severity == "Требует исправления" ? "#E39A7B" : card.severity == "Есть замечание" ? "#D9BC88" : "#8FBE68";
            body.Children.Add(new TextBlock { Text = card.severity.ToUpperInvariant(), FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = Brush(color) });
            body.Children.Add(new TextBlock { Text = card.title, FontSize = 15, Foreground = Brush("#F0EBE1"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
            body.Children.Add(new TextBlock { Text = card.impact + " " + card.next, FontSize = 12, LineHeight = 18, Foreground = Brush("#AEBABD"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
            body.Children.Add(new Expander
            {
                Header = "Подробности", Foreground = Brush("#9EA7A5"), Margin = new Thickness(0, 8, 0, 0),
                Content = new TextBox { Text = card.details, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, FontSize = 12, Background = Brushes.Transparent, Foreground = Brush("#AEBABD"), BorderThickness = new Thickness(0) }
            });
            string action = card.action;
            string label = action == "setup" ? "Открыть метод запуска" : action == "backups" ? "Открыть резервные копии" : action == "reports" ? "Открыть отчёты"
                : action == "mods" ? "Открыть Mod Organizer" : action == "saves" ? "Открыть сохранения" : null;
            if (label != null)
            {
                var button = new Button { Content = label, Style = (Style)window.FindResource("Button"), HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(13, 8, 13, 8), Margin = new Thickness(0, 10, 0, 0) };
                button.Click += delegate
                {
                    Attempt(delegate
                    {
                        if (action == "setup") Page("Setup");
                        else if (action == "backups") ShowMaintenance(true);
                        else if (action == "reports") OpenMaintenanceFolder("IxleZo/Reports");
                        else if (action == "mods") GameLaunch.Start(store, false);
                        else OpenMaintenanceFolder("MO2/profiles/" + store.ProfileName + "/saves");
                    });
                };
                body.Children.Add(button);
            }
            host.Children.Add(new Border { Child = body, Padding = new Thickness(18, 14, 18, 14), Background = Brush("#171F23"), BorderBrush = Brush(color), BorderThickness = new Thickness(1, 1, 1, 1), CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 0, 9) });
        }
    }
    /// <summary>
    /// Opens the installer over the launcher. A completed update that asks for a restart hands its
    /// root to CloseForRestart; otherwise the launcher rereads what the installer may have changed.
    /// </summary>
    private void OpenDistributionUi()
    {
        var installer = new DistributionWindow(store.Root) { Owner = window };
        installer.ShowDialog();
        if (installer.RestartRoot != null) { CloseForRestart(installer.RestartRoot); return; }
        Reload();
    }
    private void InitSaveImport()
    {
        Click("FindProfileSaves", delegate
        {
            var dialog = new SaveImportWindow(store.Root) { Owner = window };
            dialog.ShowDialog();
            if (dialog.Imported) { Reload(); Notice("Сохранения скопированы в текущий профиль."); }
        });
    }

    // Mods and character

    private void AddComfortButton(WrapPanel row, string name, Dictionary<string, int> values)
    {
        var button = new Button { Content = name, Style = (Style)window.FindResource("Button"), Padding = new Thickness(14, 9, 14, 9), Margin = new Thickness(0, 0, 9, 9) };
        button.Click += delegate { ApplyModPreset(name, values); };
        row.Children.Add(button);
    }
    /// <summary>
    /// Copies what the selected hero wears, and their hair, into the draft.
    /// </summary>
    private void CaptureCurrentLook()
    {
        PlayerCard hero = SelectedCharacter;
        if (hero == null || playerData == null) return;
        // UseWornOutfit resets the body choice, which may reload the library selection, so the hair
        // and name are set after it.
        UseWornOutfit();
        selectedHair = string.IsNullOrEmpty(hero.hair) ? null : hero.hair;
        C<TextBox>("LookName").Text = string.IsNullOrEmpty(hero.outfitName) ? hero.name : hero.outfitName;
        RenderHair();
        C<CheckBox>("ApplyAppearance").IsChecked = selectedHair != null || C<ComboBox>("FaceChoice").SelectedItem is FacePreset;
        RefreshPreview();
        RefreshDraftActions();
        Notice("Наряд и причёска героя перенесены в черновик. Герой пока не изменён.");
    }

    // Fitting studio: the preview panel moved into a large overlay, with the hero's current
    // equipment shown beside the draft for comparison.

    private void InitFittingStudio()
    {
        C<ListBox>("StudioPieces").ItemTemplate = C<ListBox>("WornSelection").ItemTemplate;
        C<ListBox>("StudioPieces").SelectionChanged += delegate
        { C<Button>("StudioRemove").IsEnabled = ready && !previewCurrent && C<ListBox>("StudioPieces").SelectedItem is WardrobeItem; };
        Click("ExpandPreview", delegate
        {
            if (previewOriginalParent != null) return;
            var panel = C<Border>("PreviewPanel");
            previewOriginalParent = (Panel)panel.Parent;
            previewOriginalIndex = previewOriginalParent.Children.IndexOf(panel);
            previewOriginalParent.Children.Remove(panel);
            C<Panel>("StudioPreviewHost").Children.Add(panel);
            C<Border>("StudioOverlay").Visibility = Visibility.Visible;
            RefreshStudio();
        });
        Click("CloseStudio", CloseFittingStudio);
        Click("CompareCurrent", delegate
        {
            if (SelectedCharacter == null) throw new InvalidOperationException("Сначала подключи героя из игры.");
            previewCurrent = true; RefreshPreview();
        });
        Click("CompareDraft", delegate { previewCurrent = false; RefreshPreview(); });
        Click("StudioRemove", delegate
        {
            var item = C<ListBox>("StudioPieces").SelectedItem as WardrobeItem;
            if (item == null || previewCurrent || !ready) return;
            outfitPieces.RemoveAll(k => PlayerData.SameKey(k, item.key));
            RenderOutfit();
        });
    }
    private void RefreshStudio()
    {
        // Without a hero there is no current equipment to compare against.
        if (previewCurrent && SelectedCharacter == null) previewCurrent = false;
        SelectNavigation("CompareCurrent", previewCurrent);
        SelectNavigation("CompareDraft", !previewCurrent);
        C<Button>("CompareCurrent").IsEnabled = SelectedCharacter != null;
        if (playerData == null) return;
        string[] pieces = previewCurrent ? SelectedCharacter.worn ?? new string[0] : outfitPieces.ToArray();
        C<ListBox>("StudioPieces").ItemsSource = pieces.Select(k => playerData.Items.ContainsKey(k) ? playerData.Items[k]
            : new WardrobeItem { key = k, name = "Недоступно: " + k, plugin = "Мод выключен или отсутствует" }).ToArray();
        C<Button>("StudioRemove").IsEnabled = false;
    }
    private void CloseFittingStudio()
    {
        C<Border>("StudioOverlay").Visibility = Visibility.Collapsed;
        if (previewOriginalParent == null) return;
        var panel = C<Border>("PreviewPanel");
        var host = panel.Parent as Panel;
        if (host != null) host.Children.Remove(panel);
        previewOriginalParent.Children.Insert(Math.Min(previewOriginalIndex, previewOriginalParent.Children.Count), panel);
        previewOriginalParent = null;
        if (previewCurrent) { previewCurrent = false; RefreshPreview(); }
    }

    /// <summary>
    /// Grey stand-in shapes for the base groups that neither a real mannequin model nor clothing
    /// covers: 1 head, 4 body, 8 hands, 128 feet. Units and axes match the preview models (Z up,
    /// about 128 units tall, facing +Y; the preview rotation turns them to the camera).
    /// </summary>
    private void Mannequin(Model3DGroup scene, bool female, uint covered)
    {
        double shoulders = female ? 13 : 15;
        var mesh = new MeshGeometry3D();
        if ((covered & 1) == 0) Block(mesh, new Point3D(0, 0, 117), 8.5, 10, 11);
        if ((covered & 4) == 0)
        {
            Block(mesh, new Point3D(0, 0, 89), shoulders, 7, 17);
            Block(mesh, new Point3D(-shoulders - 3, 0, 86), 2.6, 2.6, 17);
            Block(mesh, new Point3D(shoulders + 3, 0, 86), 2.6, 2.6, 17);
            Block(mesh, new Point3D(-5.5, 0, 40), 4.5, 4.5, 31);
            Block(mesh, new Point3D(5.5, 0, 40), 4.5, 4.5, 31);
        }
        if ((covered & 8) == 0)
        {
            Block(mesh, new Point3D(-shoulders - 3, 0, 64), 2.4, 2, 4.5);
            Block(mesh, new Point3D(shoulders + 3, 0, 64), 2.4, 2, 4.5);
        }
        if ((covered & 128) == 0)
        {
            Block(mesh, new Point3D(-5.5, 2.5, 4), 3.5, 7, 4);
            Block(mesh, new Point3D(5.5, 2.5, 4), 3.5, 7, 4);
        }
        if (mesh.Positions.Count == 0) return;
        mesh.Freeze();
        var material = new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(118, 124, 126)));
        material.Freeze();
        var model = new GeometryModel3D(mesh, material) { BackMaterial = material };
        model.Freeze();
        scene.Children.Add(model);
    }
    /// <summary>
    /// Appends a box around center with the given half sizes.
    /// </summary>
    private static void Block(MeshGeometry3D mesh, Point3D center, double x, double y, double z)
    {
        int start = mesh.Positions.Count;
        for (int i = 0; i < 8; i++)
            mesh.Positions.Add(new Point3D(center.X + ((i & 1) == 0 ? -x : x), center.Y + ((i & 2) == 0 ? -y : y), center.Z + ((i & 4) == 0 ? -z : z)));
        int[] faces = { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 };
        foreach (int face in faces) mesh.TriangleIndices.Add(start + face);
    }
}
