/*
 * Connects a WPF launcher window to a settings store for an installed game build. The constructor
 * looks up named controls with C, routes every button click through Attempt so exceptions become
 * on-screen notices and log entries, and subscribes each graphics control to Changed. Reload sets
 * the loading flag, copies stored values into the controls and records them in the saved* fields.
 * Changed and the comparison properties check those snapshots against the live controls to work
 * out the dirty flag. Window events run the first Reload once, offer to save pending changes on
 * close, and stop the timers after close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Media.TextFormatting;
using System.Windows.Interop;
using System.Web.Script.Serialization;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfBrush = System.Windows.Media.Brush;

internal sealed partial class Launcher {
    private readonly DispatcherTimer catalogTimer = new DispatcherTimer();
    private volatile bool catalogNeedsCheck = true, catalogResourceChange = true;
    private readonly object catalogChangeGate = new object();
    private readonly Dictionary<string, int> pendingControls = new Dictionary<string, int>(), pendingPreferences = new Dictionary<string, int>();
    private readonly List<string> outfitPieces = new List<string>();
    private bool extrasStale = true;
    private readonly Dictionary<string, int> pendingMods = new Dictionary<string, int>();
    /// <summary>
    /// Set by Page and read by RefreshAnimation, which runs the home-page video only while this is
    /// "Home".
    /// </summary>
    private string currentPage = "Home";
    /// <summary>
    /// In the constructor, timer ticks every 2 seconds for run-state and external-change checks,
    /// and noticeTimer hides the notice banner after 9 seconds.
    /// </summary>
    private readonly DispatcherTimer timer = new DispatcherTimer(), noticeTimer = new DispatcherTimer(), releaseTimer = new DispatcherTimer();
    /// <summary>
    /// nextExternalCheck starts at MinValue, so the first timer tick always calls
    /// CheckExternalChanges.
    /// </summary>
    private DateTime launchingUntil = DateTime.MinValue, nextExternalCheck = DateTime.MinValue;
    private string[] refreshPaths = new string[0];
    private LodPreferences lodDraft = new LodPreferences(), lodSaved = new LodPreferences();
    private readonly Dictionary<string, string> previewFiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> previewUnavailable = new List<string>();
    private readonly Dictionary<string, uint> previewModelSlots = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
    private int previewCompletedRevision = -1;
    private readonly object previewProcessLock = new object();
    private double previewAngle = 180.0;
    private readonly PreviewCameraRig previewRig = new PreviewCameraRig();
    private string[] previewModels = new string[0], mannequinModels = new string[0];
    /// <summary>
    /// Starts at 180 degrees about the Z axis, the same value as previewAngle.
    /// </summary>
    private readonly AxisAngleRotation3D previewRotation = new AxisAngleRotation3D(new Vector3D(0, 0, 1), 180.0);
    private readonly Model3DGroup previewScene = new Model3DGroup();
    private int installedVariant = -1;
    private WardrobePreferences wardrobePreferences = new WardrobePreferences();
    /// <summary>
    /// The video shows only when animation is enabled, nothing is busy, the home page is current,
    /// and the window is visible and not minimized.
    /// </summary>
    private void RefreshAnimation() {
        bool show = animated && !busy && currentPage == "Home" && window.WindowState != WindowState.Minimized && window.IsVisible;
        // When the only thing blocking playback is a minimized window, the video is paused instead
        // of closed; every other hidden case closes it.
        if (!show) { animationRunning = false; if (animated && !busy && currentPage == "Home" && window.WindowState == WindowState.Minimized) PauseVideo(); else CloseVideo(); return; }
        // The animationRunning guard keeps repeated calls from restarting a video that is already
        // playing.
        if (!animationRunning) { animationRunning = true; StartVideo(); }
    }
    private void StopAnimation() { animationRunning = false; CloseVideo(); }
    /// <summary>
    /// Returns the index of the first checked level button, or 1 when none is checked. For example,
    /// no selection gives level 1 and its description.
    /// </summary>
    private int NeuralLevel() { int level = Array.FindIndex(neuralLevels, q => q.IsChecked == true); return level < 0 ? 1 : level; }
    private void DescribeNeural() { C<TextBlock>("NeuralPresetDescription").Text = NeuralRendering.LevelDescriptions[NeuralLevel()]; }
    /// <summary>
    /// True only when neural rendering was saved on and is still on, the level differs from the
    /// saved one, and every other graphics control, bright nights included, matches its snapshot
    /// with no LOD edits.
    /// </summary>
    private bool OnlyNeuralLevelChanged { get { return savedNeuralRendering && neuralRendering.IsChecked == true && NeuralLevel() != savedNeuralLevel && ChosenResolution() == savedResolutionValue && fps.SelectedIndex == savedFps && Preset() == savedQuality && (generation.IsChecked == true) == savedGeneration && textures.SelectedIndex == savedTexture && sharpness.SelectedIndex == savedSharpness && cinema.SelectedIndex == savedCinema && enbStyle.SelectedIndex == savedEnbStyle && depthOfField.SelectedIndex == savedDepthOfField && (brightNights.IsChecked == true) == savedBrightNights && !HasLodChanges; } }
    private readonly List<FileSystemWatcher> catalogWatchers = new List<FileSystemWatcher>();
    private readonly Dictionary<string, bool> controlGroupsExpanded = new Dictionary<string, bool>();
    private readonly Dictionary<string, TextBlock> controlRowWarnings = new Dictionary<string, TextBlock>();

    /// <summary>
    /// C throws when a named element is absent, so a renamed or missing XAML element makes
    /// construction fail instead of leaving a null control.
    /// </summary>
    public Launcher(Window w, string root) {
        window = w; store = new SettingsStore(root, Playthroughs.Current(root));
        resolution = C<ComboBox>("Resolution"); fps = C<ComboBox>("Fps"); generation = C<ToggleButton>("Generation");
        neuralRendering = C<ToggleButton>("NeuralRendering");
        textures = C<ComboBox>("TextureQuality"); sharpness = C<ComboBox>("ImageSharpness"); cinema = C<ComboBox>("ImageStyle");
        depthOfField = C<ComboBox>("DepthOfField");
        // quality and neuralLevels each hold four radio buttons, named with suffixes 0 to 3.
        // Preset and NeuralLevel index these arrays.
        enbStyle = C<ComboBox>("EnbStyle"); enbStyle.ItemsSource = EnbStyles.All; brightNights = C<ToggleButton>("BrightNights"); quality = Enumerable.Range(0, 4).Select(i => C<RadioButton>("Quality" + i)).ToArray();
        neuralLevels = Enumerable.Range(0, 4).Select(i => C<RadioButton>("NeuralPreset" + i)).ToArray();
        C<Image>("HeroArt").Source = Assets.Picture("hero.png"); C<Image>("BrandMark").Source = Assets.Picture("mark.png"); w.Icon = Assets.Picture("mark.png");
        // The size is clamped to the work area minus 40 pixels. A 1024×768 work area gives
        // 984×728, and larger screens keep 1160×780.
        w.Width = Math.Min(1160, SystemParameters.WorkArea.Width - 40); w.Height = Math.Min(780, SystemParameters.WorkArea.Height - 40);
        // Dragging starts only from text, images or the bar itself, so buttons in the bar keep
        // their clicks. DragMove throws InvalidOperationException when the left button is no
        // longer down, and that case is ignored.
        C<Border>("TitleBar").MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e) { if ((e.OriginalSource is TextBlock || e.OriginalSource is Image || e.OriginalSource == sender)) try { window.DragMove(); } catch (InvalidOperationException) { } };
        Click("Close", delegate { window.Close(); }); Click("Minimize", delegate { window.WindowState = WindowState.Minimized; });
        Click("NavHome", delegate { Page("Home"); }); Click("NavSettings", delegate { Page("Settings"); }); Click("NavAbout", delegate { Page("About"); }); Click("SummarySettings", delegate { Page("Settings"); });
        Click("Play", Play); Click("Apply", Apply); Click("Discard", delegate { Reload(); Notice("Изменения отменены. Показаны сохранённые настройки."); }); Click("Restore", Restore); Click("Guide", Guide);
        InitIntegrated(); InitSetup(); InitMaintenance(); InitSaveImport(); InitCinematic(); InitCharacter(); InitLifecycle(); InitTools(); InitLod(); InitReleaseNews(); InitLauncherEntry(); InitHomeVisual();
        resolution.SelectionChanged += delegate { Changed(); }; fps.SelectionChanged += delegate { Changed(); }; textures.SelectionChanged += delegate { Changed(); }; sharpness.SelectionChanged += delegate { Changed(); }; cinema.SelectionChanged += delegate { Changed(); }; depthOfField.SelectionChanged += delegate { Changed(); }; enbStyle.SelectionChanged += delegate { Changed(); }; brightNights.Checked += delegate { Changed(); }; brightNights.Unchecked += delegate { Changed(); };
        // Outside loading, checking a preset also selects its LOD settings. During Reload the flag
        // stops programmatic checks from replacing the loaded LOD draft.
        foreach (RadioButton q in quality) q.Checked += delegate { if (!loading) SelectLod(); Changed(); };
        generation.Checked += delegate { Changed(); }; generation.Unchecked += delegate { Changed(); };
        // When the user turns on neural rendering, frame generation is unchecked. During loading
        // both saved values are kept as stored.
        neuralRendering.Checked += delegate { if (!loading) generation.IsChecked = false; Changed(); }; neuralRendering.Unchecked += delegate { Changed(); };
        foreach (RadioButton level in neuralLevels) level.Checked += delegate { DescribeNeural(); Changed(); };
        noticeTimer.Interval = TimeSpan.FromSeconds(9);
        noticeTimer.Tick += delegate { C<Border>("Notice").Visibility = Visibility.Collapsed; noticeTimer.Stop(); };
        // Each tick refreshes the run state. External changes are checked only once the current
        // time reaches nextExternalCheck.
        timer.Interval = TimeSpan.FromSeconds(2); timer.Tick += delegate { RefreshRunState(); if (DateTime.UtcNow >= nextExternalCheck) CheckExternalChanges(); };
        window.ContentRendered += delegate {
            // ContentRendered can fire again, so lifecycleReady makes the first Reload and
            // activation run once. Even if Reload throws, Attempt reports the error and the home
            // page still opens.
            if (lifecycleReady) return;
            Attempt(delegate { Reload(); });
            Page("Home");
            lifecycleReady = true; QueueActivation();
        };
        window.Closing += delegate(object s, CancelEventArgs e) {
            // Closing is refused outright while maintenance work is running.
            if (maintenanceWorking) { e.Cancel = true; return; }
            // No prompt appears when graphics, mods and extras have no pending changes.
            if (!dirty && !HasPendingMods && !HasExtraChanges) return;
            MessageBoxResult choice = MessageBox.Show(window, "Сохранить изменения настроек перед закрытием?", "WELBELIO", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (choice == MessageBoxResult.Cancel) { e.Cancel = true; return; }
            // Yes applies graphics, then mods, then extras. Any failure cancels the close and
            // shows the error, so unsaved state stays on screen.
            if (choice == MessageBoxResult.Yes) try {
                if (dirty) Apply();
                if (HasPendingMods) ApplyMods();
                if (HasExtraChanges) ApplyExtras();
            } catch (Exception ex) { e.Cancel = true; Error(ex); }
        };
        // The peer runtime is shut down only when the collection application is not active.
        window.Closed += delegate { timer.Stop(); noticeTimer.Stop(); StopAnimation(); if (!CollectionApplication.Active) PeerRuntime.Shutdown(); };
        // The peer runtime is configured with the install root both on Loaded and again before the
        // sharing dialog opens.
        Click("PeerSharing", delegate { PeerRuntime.Configure(store.Root, false); new PeerWindow(false) { Owner = window }.ShowDialog(); });
        window.Loaded += delegate { PeerRuntime.Configure(store.Root, false); };
    }
    /// <summary>
    /// Finds a named element in the window's XAML namescope and casts it to T. A missing element or
    /// one of the wrong type throws with the element name.
    /// </summary>
    private T C<T>(string name) where T : class { T item = window.FindName(name) as T; if (item == null) throw new InvalidDataException("Элемент интерфейса не найден: " + name); return item; }
    /// <summary>
    /// Every handler wired this way runs inside Attempt, so exceptions never escape the click
    /// event.
    /// </summary>
    private void Click(string name, Action action) { C<Button>(name).Click += delegate { Attempt(action); }; }
    private void Attempt(Action action) { try { action(); } catch (Exception ex) { Error(ex); } }
    /// <summary>
    /// Shows the message in both the notice and the settings status, then appends a timestamped
    /// full exception text to a log file under the install root. Logging failures are swallowed, so
    /// reporting an error never throws.
    /// </summary>
    private void Error(Exception ex) { Notice(ex.Message); C<TextBlock>("SettingsStatus").Text = ex.Message; try { Directory.CreateDirectory(store.At("_CodexNotes")); File.AppendAllText(store.At("_CodexNotes/ixlezo-errors.log"), DateTime.Now.ToString("s") + " " + ex + Environment.NewLine); } catch { } }
    /// <summary>
    /// Stopping and restarting the timer resets the 9-second countdown, so the newest notice always
    /// gets its full display time.
    /// </summary>
    private void Notice(string text) { C<TextBlock>("NoticeText").Text = text; C<Border>("Notice").Visibility = Visibility.Visible; noticeTimer.Stop(); noticeTimer.Start(); }
    private void Page(string name) {
        currentPage = name;
        // Leaving the character page closes the fitting studio if it is open and stops any pending
        // preview delay.
        if (name != "Character" && previewOriginalParent != null) CloseFittingStudio();
        if (name != "Character" && previewDelay != null) previewDelay.Stop();
        // Exactly one of the ten page grids is made visible. A name outside the list collapses all
        // of them.
        foreach (string p in new[] { "Home", "Settings", "About", "Mods", "Setup", "Maintenance", "Service", "Character", "Controls", "Gameplay" }) C<Grid>(p + "Page").Visibility = name == p ? Visibility.Visible : Visibility.Collapsed; RefreshNavigation();
        // If EnsureExtras reports it built nothing on this call, the character list is refreshed
        // explicitly.
        if (ExtrasPage) { bool built = EnsureExtras(); if (name == "Character") { EnsureCatalogMonitor(); if (!built) RefreshCharacters(); } }
        if (name == "Setup") LoadSetup(true);
        if (name == "Maintenance" || name == "Service") RefreshRestorePoints();
        RefreshRunState();
    }
    /// <summary>
    /// Returns -1 when no quality preset is checked, which the rest of the code treats as custom
    /// settings.
    /// </summary>
    private int Preset() { return Array.FindIndex(quality, q => q.IsChecked == true); }
    private void Describe() {
        DescribeDisplay(); DescribeLod();
        EnbStyle style = enbStyle.SelectedItem as EnbStyle;
        C<TextBlock>("EnbStyleDescription").Text = (style == null ? "Выбери стиль картинки." : style.Description) + " Качество и текстуры выбираются отдельно. ENB сохраняется для выбранного профиля; смена действует после перезапуска игры.";
        int p = Preset(); C<TextBlock>("PresetDescription").Text = p < 0 ? "Текущая графика настроена вручную. Выбери один из четырёх пресетов, чтобы изменить её." : SettingsStore.Descriptions[p];
        // Combo index 0 means the set follows the preset: the preset's default texture is used, or
        // -1 for custom settings. Other indices shift down by one, so index 3 selects hint 2.
        int displayedTexture = textures.SelectedIndex == 0 ? (p < 0 ? -1 : SettingsStore.DefaultTexture(p)) : textures.SelectedIndex - 1;
        string[] textureHints = { "Экономные: преимущественно 512, часть текстур персонажей и экипировки — до 1K.", "Сбалансированные: готовый пакет 512–2K с сохранением исключений.", "Детальные: готовый пакет 1K–2K с сохранением исключений.", "Исходные текстуры модов. Наибольший расход видеопамяти." };
        C<TextBlock>("TextureHint").Text = (displayedTexture < 0 ? "Выбери пресет или качество текстур." : textureHints[displayedTexture]) + " " + (textures.SelectedIndex == 0 ? "Набор меняется вместе с пресетом." : "Этот набор сохраняется при смене пресета.") + " Текстуры влияют на чёткость и расход видеопамяти.";
        // Lists how the chosen texture set and the LOD draft differ from the preset baseline. The
        // overview shows the base-range text when nothing differs.
        string[] deviations = GraphicsOptions.Deviations(p, displayedTexture, lodDraft);
        C<TextBlock>("GraphicsOverview").Text = p < 0 ? "Выбери базовый пресет. Текстуры и обработка изображения задаются отдельно; дальность и FullGrass запоминаются для каждого пресета." : GraphicsOptions.PresetLabel(p, displayedTexture, lodDraft) + (deviations.Length == 0 ? " · базовая дальность, FullGrass выключен" : " — " + string.Join(", ", deviations)) + ". Разрешение, генерация кадров и стиль картинки выбираются отдельно.";
        C<TextBlock>("DepthOfFieldHint").Text = depthOfField.SelectedIndex == 0 ? "Глубина резкости следует авторской настройке выбранного ENB. Не зависит от пресета качества." : depthOfField.SelectedIndex == 2 ? "Размытие вне фокуса включено. Дополнительный эффект может увеличивать нагрузку." : "Размытие вне фокуса выключено. Выбор сохранится при смене пресета и ENB.";
    }
    /// <summary>
    /// Bright nights is left out here so OnlyNightChanged can detect a change to that toggle alone.
    /// </summary>
    private bool OtherGraphicsChanges { get { return ChosenResolution() != savedResolutionValue || fps.SelectedIndex != savedFps || Preset() != savedQuality || (neuralRendering.IsChecked == true) != savedNeuralRendering || NeuralLevel() != savedNeuralLevel || (generation.IsChecked == true) != savedGeneration || textures.SelectedIndex != savedTexture || sharpness.SelectedIndex != savedSharpness || cinema.SelectedIndex != savedCinema || enbStyle.SelectedIndex != savedEnbStyle || depthOfField.SelectedIndex != savedDepthOfField || HasLodChanges; } }
    private bool OnlyNightChanged { get { return !OtherGraphicsChanges && (brightNights.IsChecked == true) != savedBrightNights; } }
    /// <summary>
    /// While loading, only the descriptions update. Otherwise dirty is set when any graphics
    /// control differs from its saved snapshot.
    /// </summary>
    private void Changed() { Describe(); if (loading) return; dirty = OtherGraphicsChanges || (brightNights.IsChecked == true) != savedBrightNights; C<TextBlock>("SettingsStatus").Text = dirty ? "Есть несохранённые изменения. Примени их здесь или нажми «Играть»." : "Изменения применятся при следующем запуске."; RefreshRunState(); }

    private void Reload() {
        // The loading flag stays set while controls are filled, so change handlers don't mark
        // anything dirty or pick LOD settings. The finally block clears it.
        loading = true;
        try {
            // The store is rebuilt for the current playthrough, so profile changes made elsewhere
            // are picked up.
            store = new SettingsStore(store.Root, Playthroughs.Current(store.Root));
            // The graphics profile is synced only when none of the three game or manager processes
            // is running.
            if (!Running("SkyrimSE") && !Running("skse64_loader") && !Running("ModOrganizer")) GraphicsProfileSync.Activate(store, SettingsStore.EnsureIdle);
            // The first missing file found aborts the reload. The catch clears ready and rethrows.
            string[] missing = GameLaunch.Missing(store.Root, store.ProfileName); if (missing.Length > 0) throw new FileNotFoundException("Помести лаунчер в папку установленной сборки Skyrim. Не найден: " + missing[0]);
            savedResolutionValue = SettingsStore.SectionGet(store.Read(1), "Render", "Resolution"); LoadDisplay(savedResolutionValue);
            // If no known framerate limit matches the stored value, the fps index becomes -1 and
            // the summary shows custom settings.
            string frames = SettingsStore.SectionGet(store.Read(1), "Render", "FramerateLimit"); fps.SelectedIndex = Array.FindIndex(SettingsStore.Limits, x => SettingsStore.SameValue(x, frames)); savedQuality = store.DetectPreset(); for (int i = 0; i < quality.Length; i++) quality[i].IsChecked = i == savedQuality; LoadLod();
            // The texture, depth-of-field, sharpness and style combos are offset by one, so a
            // detected choice of -1 maps to index 0.
            int detectedTexture = store.DetectTexture(); GraphicsOptions graphics = GraphicsOptions.Read(store); textures.SelectedIndex = graphics.TextureChoice + 1; depthOfField.SelectedIndex = graphics.DepthOfFieldChoice + 1; savedDepthOfField = depthOfField.SelectedIndex; sharpness.SelectedIndex = store.DetectSharpness() + 1; cinema.SelectedIndex = store.DetectCinema() + 1; savedTexture = textures.SelectedIndex; savedSharpness = sharpness.SelectedIndex; savedCinema = cinema.SelectedIndex; savedEnbStyle = EnbStyles.Selected(store.Root); enbStyle.SelectedIndex = savedEnbStyle;
            savedBrightNights = NightLighting.Enabled(store.Root); brightNights.IsChecked = savedBrightNights;
            generation.IsChecked = SettingsStore.Active(store.Read(0), "ENB Frame Generation");
            savedNeuralRendering = NeuralRendering.Enabled(store); neuralRendering.IsChecked = savedNeuralRendering;
            // The saved level is used directly as an array index, so it must be in the range 0 to
            // 3.
            savedNeuralLevel = NeuralRendering.SelectedLevel(store); neuralLevels[savedNeuralLevel].IsChecked = true; DescribeNeural();
            neuralUnavailable = NeuralRendering.Availability(store);
            C<TextBlock>("NeuralRenderingNote").Text = neuralUnavailable ?? "Нужно аппаратное планирование GPU в Windows и оконный режим без рамки. ENB-сглаживание и отдельная генерация кадров временно отключаются.";
            // These snapshots are taken after the controls are filled, so they hold exactly the
            // values Changed compares against.
            savedResolution = resolution.SelectedIndex; savedFps = fps.SelectedIndex; savedGeneration = generation.IsChecked == true; dirty = false; ready = true;
            C<TextBlock>("SummaryQuality").Text = savedQuality < 0 ? "Своя" : new[] { "Низкая", "Средняя", "Высокая", "Ультра" }[savedQuality]; C<Button>("SummaryGraphics").ToolTip = GraphicsOptions.PresetLabel(savedQuality, detectedTexture, lodSaved); C<TextBlock>("SummaryResolution").Text = savedResolution < 0 ? "Свои настройки" : ChosenResolution().Replace("x", " × ");
            // Limit index 2 is shown as unlimited, and every other index shows its value in FPS.
            C<TextBlock>("SummaryFps").Text = savedFps < 0 ? "Свои настройки" : savedFps == 2 ? "Без лимита" : SettingsStore.Limits[savedFps] + " FPS"; C<TextBlock>("SummaryGeneration").Text = savedGeneration ? "Вкл." : "Выкл."; Describe();
            C<TextBlock>("SettingsStatus").Text = "Изменения применятся при следующем запуске.";
        } catch {
            // Even on failure, profiles and the refresh stamp are updated before the exception
            // reaches the caller.
            ready = false; ReloadProfiles(); RememberRefreshStamp(); throw;
        } finally { loading = false; }
        // Mods are reloaded only when there are no pending mod edits, so unapplied choices are not
        // overwritten.
        if (!HasPendingMods) ReloadMods();
        ReloadProfiles(); ReloadExtras(); RefreshGraphicsBackups(); RememberRefreshStamp(); RefreshRunState();
    }
}
