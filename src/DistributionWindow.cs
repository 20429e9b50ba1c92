/*
 * Holds the installer window, a per-user record of the installed folder, and an in-memory cache of
 * the verified compressed catalogue. The window builds its controls in code and takes a target
 * folder and an optional donor folder. It runs every operation through Job on a background task.
 * Start first scans, or hands over to a newer launcher, and keeps the plan; when install is asked
 * for, it then stages, commits, configures and cleans up under the folder lock. Rollback recovers
 * a pending operation or undoes the last one. The fields working, committing and CompletedRoot,
 * with plan and targetIssue, decide what UpdateControls enables.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using FormsApplication = System.Windows.Forms.Application;
using FormsMessageBox = System.Windows.Forms.MessageBox;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Orientation = System.Windows.Controls.Orientation;

/// <summary>
/// Serialized shape of the remembered-folder file: one absolute root path.
/// </summary>
internal sealed class DistributionLocationRecord { public string Root; }
internal static class DistributionLocation
{
    /// <summary>
    /// Per-user file under local application data, in a fixed subfolder.
    /// </summary>
    static string FileName
    { get { return Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "WelbeLio", "installation.json"); } }
    public static string Read() { return ReadAt(FileName); }
    public static void Remember(string root) { RememberAt(FileName, root); }
    /// <summary>
    /// Returns null instead of throwing for every expected failure. That covers a missing file, one
    /// over 16 KB, an empty or unrooted path, a bare drive root, and a folder holding neither the
    /// game executable nor the update state folder.
    /// </summary>
    internal static string ReadAt(string file)
    {
        try
        {
            if (!File.Exists(file) || new FileInfo(file).Length > 16384) return null;
            DistributionLocationRecord record = DistributionProtocol.Json.Deserialize<DistributionLocationRecord>(
                File.ReadAllText(file));
            if (record == null || string.IsNullOrWhiteSpace(record.Root) ||
                !Path.IsPathRooted(record.Root)) return null;
            // The stored path is normalized before the drive-root check, so relative segments
            // cannot hide a drive root.
            string root = Path.GetFullPath(record.Root);
            string drive = Path.GetPathRoot(root).TrimEnd('\\');
            // Example: for C:\ the full path trims to C: and equals its drive, so a drive root is
            // never returned even when it is remembered.
            if (root.TrimEnd('\\').Equals(drive, StringComparison.OrdinalIgnoreCase)) return null;
            return Directory.Exists(root) && (File.Exists(Path.Combine(root, "SkyrimSE.exe")) ||
                Directory.Exists(Path.Combine(root, ".velrelix-update"))) ? root : null;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        catch (ArgumentException) { return null; }
        catch (NotSupportedException) { return null; }
        catch (InvalidOperationException) { return null; }
        catch (System.Security.SecurityException) { return null; }
    }
    /// <summary>
    /// Only an existing folder that is not a drive root is written. Anything else throws
    /// IOException, which the install step in this window turns into a warning.
    /// </summary>
    internal static void RememberAt(string file, string root)
    {
        root = Path.GetFullPath(root);
        if (Directory.Exists(root) && !root.TrimEnd('\\').Equals(
            Path.GetPathRoot(root).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            FileTransaction.Write(file, FileTransaction.Bytes(DistributionProtocol.Json.Serialize(
                new DistributionLocationRecord { Root = root })));
        else throw new IOException("Невозможно запомнить папку установки.");
    }
}

/// <summary>
/// Keeps one verified copy of the compressed catalogue, keyed by hash and size. Callers get their
/// own arrays, so they cannot change the cached one.
/// </summary>
internal sealed class DistributionManifestCache
{
    /// <summary>
    /// 64 MB. The constructor refuses a maximum below 1 byte or above this value.
    /// </summary>
    internal const int DefaultMaximumBytes = 64 * 1024 * 1024;
    readonly int maximumBytes;
    string cachedHash;
    long cachedSize;
    byte[] cached;
    /// <summary>
    /// Serializes Read so two callers cannot download at once, and the three cached fields always
    /// change together.
    /// </summary>
    readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
    internal DistributionManifestCache(int maximum = DefaultMaximumBytes)
    { if (maximum < 1 || maximum > DefaultMaximumBytes) throw new ArgumentOutOfRangeException("maximum"); maximumBytes = maximum; }
    /// <summary>
    /// Checks cancellation before and after the fetch. The bytes are accepted only when their
    /// length and hash both match the index; null or mismatched data throws IOException.
    /// </summary>
    static byte[] Download(string hash, long size, CancellationToken stop, Func<byte[]> fetch)
    {
        stop.ThrowIfCancellationRequested();
        byte[] result = fetch();
        stop.ThrowIfCancellationRequested();
        if (result == null || result.LongLength != size ||
            DistributionProtocol.Hash(result) != hash)
            throw new IOException("Каталог загружен с ошибкой.");
        return result;
    }
    internal byte[] Read(DistributionIndex index, CancellationToken stop, Func<byte[]> fetch)
    {
        // The index must carry a well-formed digest and a size from 1 byte to 192 MB. A size above
        // this cache's maximum is fetched and verified on every call, without the gate or the
        // cache.
        if (index == null || !DistributionProtocol.Digest(index.ManifestHash) ||
            index.CompressedBytes < 1 || index.CompressedBytes > 192L * 1024 * 1024)
            throw new IOException("Неверный каталог обновления.");
        if (fetch == null) throw new ArgumentNullException("fetch");
        string hash = index.ManifestHash;
        long size = index.CompressedBytes;
        if (size > maximumBytes) return Download(hash, size, stop, fetch);
        // Waiting for the gate can be cancelled, and the finally block releases it only once it is
        // held.
        gate.Wait(stop);
        try
        {
            stop.ThrowIfCancellationRequested();
            // A hit needs both hash and size to match. The clone keeps the caller from altering
            // the cached bytes.
            if (cached != null && cachedHash == hash && cachedSize == size)
            { byte[] hit = (byte[])cached.Clone(); stop.ThrowIfCancellationRequested(); return hit; }
            // The stored array is a separate clone of the verified data, so the returned array can
            // be changed freely.
            byte[] data = Download(hash, size, stop, fetch), store = (byte[])data.Clone();
            stop.ThrowIfCancellationRequested();
            // The cache is replaced only after the download verified and no cancellation arrived,
            // so a failed fetch keeps the previous entry.
            cached = store; cachedHash = hash; cachedSize = size;
            return data;
        }
        finally { gate.Release(); }
    }
}

/// <summary>
/// The WELBELIO installer: choose a folder, check it against the signed catalogue, download,
/// install, pause, roll back and open the launcher. Built in code; the harnesses reach the private
/// controls by field name, so these names are part of its contract.
/// </summary>
internal sealed class DistributionWindow : Window
{
    internal readonly DistributionProgressView progressView = new DistributionProgressView();
    /// <summary>
    /// Set by Complete. Once it is non-null the window is finished, and Start, Rollback, full check
    /// and ResetSelection all return early.
    /// </summary>
    internal string CompletedRoot { get; private set; }
    /// <summary>
    /// Folder that an owner should reopen after the window closes. Set by Launch, or by OnClosing
    /// when the finished folder is the one the window was opened for.
    /// </summary>
    internal string RestartRoot { get; private set; }
    internal bool ResumeBootstrap { get; private set; }
    internal bool FullVerification { get; private set; }
    /// <summary>
    /// The folder given at construction, or empty. Complete and OnClosing compare it with the
    /// finished folder to decide whether a restart is needed.
    /// </summary>
    readonly string owned;
    readonly Button inspect, apply, pause, rollback, launch, access, choose, chooseGame, diagnostic, settings;
    readonly TextBox folder, gameFolder;
    readonly Expander options;
    readonly TextBlock status, details, summary, profileTransition, versionValue, spaceValue, spaceHint;
    readonly Grid factsPanel;
    readonly FrameworkElement locationEditor;
    readonly DispatcherTimer ticker = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// working is true while Job runs. committing is set by Commit while files are replaced, and
    /// blocks pause and cancel. autoStart and startInstall carry a constructor's request to Loaded.
    /// </summary>
    bool working, committing, activated = true, autoStart, startInstall = true;
    CancellationTokenSource cancellation;
    DistributionPlan plan;
    /// <summary>
    /// lastIssue and lastFailure feed the diagnostic export. targetIssue is empty when the plan's
    /// target passed validation; otherwise it holds the message that blocks installing.
    /// </summary>
    string lastIssue, targetIssue = "";
    DistributionFailure lastFailure;

    public DistributionWindow(string root)
    {
        // A null root becomes empty, so the folder field and SameRoot always get a string.
        owned = root ?? "";
        CollectionUi.Configure(this, "WELBELIO · Установка и обновление");
        Grid shell = new Grid();
        shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        shell.RowDefinitions.Add(new RowDefinition());
        Content = shell;
        shell.Children.Add(CollectionUi.Chrome(this, "WELBELIO", "#E7C890", null));
        StackPanel page = new StackPanel { MaxWidth = 900, Margin = new Thickness(32, 26, 32, 32) };
        // The harnesses and the design preview expect the scrolling page as the second child.
        ScrollViewer scroll = new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        DistributionStyle.Scrollbars(scroll);
        Grid.SetRow(scroll, 1);
        shell.Children.Add(scroll);

        page.Children.Add(DistributionStyle.Text("УСТАНОВКА И ОБНОВЛЕНИЕ", 11, "#E7C890"));
        TextBlock title = CollectionUi.Heading("Сборка WELBELIO", 28);
        title.Margin = new Thickness(0, 8, 0, 6);
        page.Children.Add(title);
        status = DistributionStyle.Text("", 14, "#E7C890");
        page.Children.Add(status);
        details = DistributionStyle.Text("", 12, "#A6B5BF");
        details.Margin = new Thickness(0, 4, 0, 0);
        page.Children.Add(details);

        Grid location = new Grid { Margin = new Thickness(0, 16, 0, 0) };
        location.ColumnDefinitions.Add(new ColumnDefinition());
        location.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        location.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        location.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        location.Children.Add(DistributionStyle.Text("ПАПКА СБОРКИ", 11, "#A6B5BF"));
        folder = Field(owned);
        Grid.SetRow(folder, 1);
        location.Children.Add(folder);
        choose = Small("Выбрать папку");
        Grid.SetRow(choose, 1); Grid.SetColumn(choose, 1);
        location.Children.Add(choose);
        locationEditor = location;
        page.Children.Add(location);

        factsPanel = new Grid { Margin = new Thickness(0, 18, 0, 0), Visibility = Visibility.Collapsed };
        // Three equal columns for version, download summary and disk space.
        for (int i = 0; i < 3; i++) factsPanel.ColumnDefinitions.Add(new ColumnDefinition());
        versionValue = Fact(0, "Версия");
        summary = Fact(1, "Загрузка");
        spaceValue = Fact(2, "Место на диске");
        spaceHint = DistributionStyle.Text("", 12, "#93A1AA");
        ((StackPanel)spaceValue.Parent).Children.Add(spaceHint);
        page.Children.Add(factsPanel);

        profileTransition = DistributionStyle.Text("", 13, "#CED8DE");
        profileTransition.LineHeight = 20;
        profileTransition.Margin = new Thickness(0, 16, 0, 0);
        profileTransition.Visibility = Visibility.Collapsed;
        page.Children.Add(profileTransition);
        page.Children.Add(progressView);

        Grid actions = new Grid { Margin = new Thickness(0, 18, 0, 0) };
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        actions.ColumnDefinitions.Add(new ColumnDefinition());
        StackPanel primary = new StackPanel { Orientation = Orientation.Horizontal };
        apply = DistributionStyle.Button("Начать", true); apply.MinWidth = 170;
        pause = DistributionStyle.Button("Пауза", false); pause.MinWidth = 170; pause.Visibility = Visibility.Collapsed;
        launch = DistributionStyle.Button("Открыть лаунчер", true); launch.MinWidth = 210; launch.Visibility = Visibility.Collapsed;
        primary.Children.Add(apply); primary.Children.Add(pause); primary.Children.Add(launch);
        actions.Children.Add(primary);
        WrapPanel secondary = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        inspect = DistributionStyle.Button("Полная проверка файлов", false);
        rollback = DistributionStyle.Button("Вернуть прежнюю версию", false);
        // One Thickness instance is shared by both secondary buttons.
        inspect.Margin = rollback.Margin = new Thickness(10, 0, 0, 0);
        secondary.Children.Add(inspect); secondary.Children.Add(rollback);
        Grid.SetColumn(secondary, 1);
        actions.Children.Add(secondary);
        page.Children.Add(actions);

        WrapPanel links = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        settings = Link("Дополнительно");
        access = Link("Доступ к сборке");
        diagnostic = Link("Сохранить сведения для автора");
        diagnostic.Visibility = Visibility.Collapsed;
        links.Children.Add(settings); links.Children.Add(access); links.Children.Add(diagnostic);
        page.Children.Add(links);

        StackPanel source = new StackPanel();
        TextBlock sourceNote = DistributionStyle.Text("Папка старой сборки (необязательно). Совпадающие файлы возьмём из неё, чтобы скачать меньше. Саму папку не изменяем.", 12, "#A6B5BF");
        sourceNote.Margin = new Thickness(0, 8, 0, 8);
        source.Children.Add(sourceNote);
        Grid donor = new Grid();
        donor.ColumnDefinitions.Add(new ColumnDefinition());
        donor.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        gameFolder = Field("");
        chooseGame = Small("Выбрать");
        Grid.SetColumn(chooseGame, 1);
        donor.Children.Add(gameFolder); donor.Children.Add(chooseGame);
        source.Children.Add(donor);
        // The donor folder is optional and hidden behind the settings link.
        options = DistributionStyle.Expander("Источник файлов", source);
        options.Visibility = Visibility.Collapsed;
        options.Margin = new Thickness(0, 8, 0, 0);
        // The settings link only toggles the expander; its own events show or hide it, so any code
        // that collapses it also hides it.
        options.Expanded += delegate { options.Visibility = Visibility.Visible; };
        options.Collapsed += delegate { options.Visibility = Visibility.Collapsed; };
        page.Children.Add(options);

        // Handlers are attached only after every control exists, so the initial field texts do not
        // trigger ResetSelection.
        folder.TextChanged += delegate { ResetSelection(); };
        gameFolder.TextChanged += delegate { ResetSelection(); };
        choose.Click += delegate { Browse(folder, "Выбери папку WELBELIO. Для новой установки используй пустую папку."); };
        chooseGame.Click += delegate { Browse(gameFolder, "Выбери папку старой сборки. Её файлы не изменятся."); };
        // Ignored while a job runs. UpdateControls also disables the link then.
        settings.Click += delegate { if (!working) options.IsExpanded = !options.IsExpanded; };
        apply.Click += delegate { Start(true); };
        // A full check drops any plan so Start scans again with FullVerification set. Passing
        // false makes it stop after the check.
        inspect.Click += delegate { if (working || CompletedRoot != null) return; FullVerification = true; plan = null; Start(false); };
        // Pause only cancels the token; Job turns whatever the work then throws into the paused
        // state.
        pause.Click += delegate { if (cancellation != null && !committing) cancellation.Cancel(); };
        rollback.Click += delegate { Rollback(); };
        launch.Click += delegate { Launch(); };
        // The access state is refreshed after the dialog closes, whatever it returned.
        access.Click += delegate { Attempt(delegate { new AccessWindow(false) { Owner = this }.ShowDialog(); SetAccessState(AccessClient.Activated); }); };
        diagnostic.Click += delegate { Attempt(SaveDiagnostic); };
        ticker.Tick += delegate { progressView.Tick(); };
        // Access and the automatic start read the machine, so they wait until the window is shown.
        Loaded += delegate
        {
            // An access check that fails with an expected error only sets the status text.
            Attempt(delegate { SetAccessState(AccessClient.Activated); });
            // autoStart is cleared first, so a second Loaded does not start the run again.
            if (autoStart) { autoStart = false; Start(startInstall); }
        };
        Closed += delegate { ticker.Stop(); };
        // Sets the initial enabled state, which already reads the folder's journals through
        // Recoverable.
        UpdateControls();
    }

    /// <summary>
    /// Opened after a launcher self-update: the hand-off values apply only to the same folder, and
    /// the interrupted check (and install, when it was asked for) starts again once shown.
    /// </summary>
    public DistributionWindow(string root, bool resumeBootstrap) : this(root)
    {
        ResumeBootstrap = resumeBootstrap;
        // Any mismatch, such as no accepted bootstrap, no root, or another folder, leaves a plain
        // window that waits for the user.
        if (!resumeBootstrap || !LauncherSelfUpdate.BootstrapAccepted || LauncherSelfUpdate.BootstrapRoot == null ||
            !SameRoot(LauncherSelfUpdate.BootstrapRoot, owned)) return;
        FullVerification = LauncherSelfUpdate.BootstrapFullVerification;
        gameFolder.Text = LauncherSelfUpdate.BootstrapSource ?? "";
        // Whether to install after the check is restored from the hand-off, so an interrupted
        // check-only run stays check-only.
        startInstall = LauncherSelfUpdate.BootstrapInstallAfterCheck;
        autoStart = true;
    }

    /// <summary>
    /// Verification chosen beforehand: the check, and the repair of what it finds, start on Loaded.
    /// </summary>
    public DistributionWindow(string root, FileVerificationMode mode) : this(root)
    {
        FullVerification = mode == FileVerificationMode.Full;
        autoStart = true;
    }

    static TextBox Field(string text)
    {
        return new TextBox { Text = text, Height = 40, FontSize = 13, Padding = new Thickness(10, 0, 10, 0), Margin = new Thickness(0, 7, 0, 0),
            VerticalContentAlignment = VerticalAlignment.Center, Background = DistributionStyle.Ink("#131D24"),
            Foreground = DistributionStyle.Ink("#EDF2F4"), BorderBrush = DistributionStyle.Ink("#303B44"), CaretBrush = DistributionStyle.Ink("#E7C890") };
    }
    static Button Small(string label)
    {
        Button button = DistributionStyle.Button(label, false);
        button.Height = 40; button.Margin = new Thickness(10, 7, 0, 0);
        return button;
    }
    static Button Link(string label)
    {
        Button button = CollectionUi.Link(label, "#A6B5BF");
        button.Margin = new Thickness(0, 0, 18, 0);
        return button;
    }
    TextBlock Fact(int column, string label)
    {
        StackPanel box = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
        box.Children.Add(DistributionStyle.Text(label, 12, "#93A1AA"));
        TextBlock value = DistributionStyle.Text("—", 17, "#EDF2F4");
        value.FontWeight = FontWeights.SemiBold; value.Margin = new Thickness(0, 5, 0, 0);
        box.Children.Add(value);
        Grid.SetColumn(box, column);
        factsPanel.Children.Add(box);
        return value;
    }

    /// <summary>
    /// The exception types treated as expected failures. Callers show their message; anything else
    /// is rethrown.
    /// </summary>
    static bool Unavailable(Exception error)
    {
        return error is IOException || error is UnauthorizedAccessException || error is ArgumentException ||
            error is InvalidOperationException || error is NotSupportedException || error is System.Net.WebException ||
            error is System.Security.SecurityException || error is CryptographicException;
    }
    /// <summary>
    /// Shows an expected failure's message in the status line and keeps the window open.
    /// </summary>
    void Attempt(Action work)
    {
        try { work(); }
        catch (Exception error) { if (!Unavailable(error)) throw; status.Text = error.Message; }
    }
    /// <summary>
    /// Case and a trailing separator are ignored, as Windows compares folders; unusable paths never
    /// match.
    /// </summary>
    static bool SameRoot(string a, string b)
    {
        try
        {
            char[] edge = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            // Example: C:\Games\Build\ and c:/games/build compare equal after normalizing,
            // trimming and ignoring case.
            return string.Equals(Path.GetFullPath(a).TrimEnd(edge), Path.GetFullPath(b).TrimEnd(edge), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception error) { if (!Unavailable(error)) throw; return false; }
    }
    /// <summary>
    /// The chosen folder, checked without writing anything: drive roots, system folders and an RFAD
    /// folder are refused.
    /// </summary>
    string Root()
    {
        string root = CollectionLocations.ValidateRoot(folder.Text.Trim());
        CollectionLocations.EnsureSeparate("velrelix", root);
        return root;
    }
    /// <summary>
    /// Either marker means an update or a setup step stopped before finishing.
    /// </summary>
    static bool Pending(string root)
    {
        return File.Exists(DistributionProtocol.SafePath(root, ".velrelix-update/pending.json", true)) ||
            File.Exists(DistributionProtocol.SafePath(root, ".velrelix-update/setup-pending.json", true));
    }
    /// <summary>
    /// An unfinished operation blocks a new install until it is recovered; any recorded update can
    /// be rolled back.
    /// </summary>
    bool Recoverable(out bool pending)
    {
        // When the folder cannot be resolved, this returns false with pending false, so rollback
        // stays disabled for an invalid path.
        pending = false;
        try
        {
            string root = Root();
            pending = Pending(root);
            // With no marker, the folder is recoverable only if it has a recorded update.
            return pending || DistributionUpdate.Latest(root) != null;
        }
        catch (Exception error) { if (!Unavailable(error)) throw; return false; }
    }

    /// <summary>
    /// Derives every control state from working, committing, CompletedRoot, plan and targetIssue.
    /// Each change of these is followed by a call here.
    /// </summary>
    void UpdateControls()
    {
        bool done = CompletedRoot != null, idle = !working && !done, pending = false;
        // Recoverable reads the disk only when idle, so a busy or finished window does not touch
        // the folder.
        bool recoverable = idle && Recoverable(out pending);
        folder.IsEnabled = choose.IsEnabled = gameFolder.IsEnabled = chooseGame.IsEnabled = settings.IsEnabled = access.IsEnabled = idle;
        inspect.IsEnabled = idle && !pending;
        // Install is blocked by a pending marker or by a plan whose target check failed. With no
        // plan yet, Start scans first.
        apply.IsEnabled = idle && !pending && (plan == null || targetIssue == "");
        apply.Visibility = working || done ? Visibility.Collapsed : Visibility.Visible;
        pause.Visibility = working ? Visibility.Visible : Visibility.Collapsed;
        // Pause stays visible during a commit but cannot be pressed.
        pause.IsEnabled = working && !committing;
        rollback.IsEnabled = recoverable;
        rollback.Visibility = done ? Visibility.Collapsed : Visibility.Visible;
        launch.Visibility = done ? Visibility.Visible : Visibility.Collapsed;
        launch.IsEnabled = done && !working;
        // A finished window hides the folder picker, since its folder can no longer change.
        locationEditor.Visibility = done ? Visibility.Collapsed : Visibility.Visible;
        // Collapsing the expander also hides it through its Collapsed handler.
        if (!idle) options.IsExpanded = false;
        BusyLocation(working);
    }
    /// <summary>
    /// While files are being written the folder stays visible as a plain caption without its picker.
    /// </summary>
    void BusyLocation(bool busy)
    {
        choose.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
        // Zero border and a transparent background make the field read as a caption while busy.
        folder.BorderThickness = new Thickness(busy ? 0 : 1);
        folder.Background = DistributionStyle.Ink(busy ? "#00000000" : "#131D24");
    }
    string ReadyHint()
    {
        return activated ? "Нажми «Начать». Проверку, загрузку и установку выполним автоматически."
            : "Нажми «Начать». Перед загрузкой попросим код доступа: он вводится один раз на этом компьютере.";
    }
    internal void SetAccessState(bool activated)
    {
        this.activated = activated;
        access.Content = activated ? "✓   Доступ активирован" : "Ввести код доступа";
        // Only the initial hint is replaced, so a progress or result message is not overwritten.
        if (progressView.IsInitial) progressView.Hint.Text = ReadyHint();
    }
    /// <summary>
    /// Any change of folder or donor drops the plan and the previous run's details, so nothing
    /// checked for another selection can be installed. A completed window keeps its state.
    /// </summary>
    void ResetSelection()
    {
        if (CompletedRoot != null) return;
        // Every field a previous scan or failure set is cleared, including the diagnostic details.
        plan = null; targetIssue = ""; lastIssue = null; lastFailure = null;
        status.Text = details.Text = "";
        factsPanel.Visibility = profileTransition.Visibility = diagnostic.Visibility = Visibility.Collapsed;
        apply.Content = "Начать";
        // The progress view returns to its initial state with the hint that matches the current
        // access state.
        progressView.Reset(ReadyHint());
        UpdateControls();
    }
    void ShowPlan()
    {
        if (plan == null) return;
        versionValue.Text = plan.Release == null ? "—" : CollectionUi.Version(plan.Release.Version);
        summary.Text = PlanSummary(plan);
        try
        {
            // A failed space estimate shows a dash instead of failing the whole display.
            DistributionSpaceEstimate space = DistributionSpace.Estimate(plan);
            spaceValue.Text = "Нужно " + DistributionProgressView.Size(space.RequiredBytes);
            spaceHint.Text = "  ·  свободно " + DistributionProgressView.Size(space.AvailableBytes);
        }
        catch (Exception error) { if (!Unavailable(error)) throw; spaceValue.Text = "—"; spaceHint.Text = ""; }
        factsPanel.Visibility = Visibility.Visible;
        // The standard profile's warning, when present, is added on its own line under the profile
        // summary.
        profileTransition.Text = ProfileSummary(plan) + (plan.StandardProfile == null || string.IsNullOrEmpty(plan.StandardProfile.Warning) ? "" : "\n" + plan.StandardProfile.Warning);
        profileTransition.Visibility = Visibility.Visible;
        // targetIssue decides both the status and whether details show the graphics warnings or
        // the blocking message.
        status.Text = targetIssue.Length == 0 ? "Проверка завершена" : "Проверь настройки установки";
        details.Text = targetIssue.Length == 0 ? string.Join("\n", plan.GraphicsWarnings) : targetIssue;
        apply.Content = "Установить";
        UpdateControls();
    }
    /// <summary>
    /// Checks the folder and the profile choice again for the plan already made, without scanning
    /// the files again.
    /// </summary>
    void RefreshPlan()
    {
        if (plan == null) return;
        try
        {
            // The target and profile are checked again before installing with an existing plan. An
            // expected failure sets targetIssue, which stops Start before installing.
            DistributionSetup.ValidateTarget(plan.Root, plan.NewGame);
            DistributionInstallation.CaptureProfile(plan);
            targetIssue = "";
        }
        catch (Exception error) { if (!Unavailable(error)) throw; targetIssue = error.Message; }
        ShowPlan();
    }

    internal static string PlanSummary(DistributionPlan plan)
    {
        // Example: 3 changes, 1500 unchanged and 2 personal files give the download size and 3
        // updates, then both counts. With no changes and zero bytes, the first part says all files
        // are in place.
        string text = plan.Changes.Count == 0 && plan.DownloadBytes == 0 ? "Все файлы уже на месте"
            : "Скачаем " + DistributionProgressView.Size(plan.DownloadBytes) + " · обновим файлов: " + plan.Changes.Count.ToString("N0");
        if (plan.Unchanged > 0) text += " · без изменений: " + plan.Unchanged.ToString("N0");
        if (plan.Personal > 0) text += " · личных файлов не трогаем: " + plan.Personal.ToString("N0");
        string archive = ArchiveSummary(plan);
        return archive.Length == 0 ? text : text + ". " + archive;
    }
    /// <summary>
    /// Lists at most five archived names. With seven, five names are shown followed by the
    /// remaining count, 2.
    /// </summary>
    internal static string ArchiveSummary(DistributionPlan plan)
    {
        if (plan.ArchivedUnknown.Count == 0) return "";
        string names = string.Join(", ", plan.ArchivedUnknown.Take(5));
        if (plan.ArchivedUnknown.Count > 5) names += " и ещё " + (plan.ArchivedUnknown.Count - 5);
        return "Неизвестные старые файлы уберём из папки игры и сохраним в резервной копии: " + names + ".";
    }
    internal static string ProfileSummary(DistributionPlan plan)
    {
        if (plan.NewGame)
            return "Создадим основной профиль WELBELIO и выберем его после успешной установки. " +
                "Имеющиеся профили, их списки модов, настройки и сохранения останутся на месте.";
        return "Обновим основной профиль WELBELIO и выберем его после успешной установки. " +
            "Личные профили сохранят свои списки модов, настройки и сохранения; прежний профиль можно выбрать в лаунчере. " +
            "Файлы модов общие для всех профилей, поэтому обновлённые моды увидят и личные профили.";
    }

    /// <summary>
    /// Reports from worker threads reach the view at most every 80 ms; a report with Done equal to
    /// Total always passes so the last state is shown.
    /// </summary>
    Action<DistributionProgress> Reporter()
    {
        // The gate guards last, because reports may arrive from several worker threads at once.
        object gate = new object();
        DateTime last = DateTime.MinValue;
        return delegate(DistributionProgress state)
        {
            lock (gate)
            {
                // Example: reports at 0, 50 and 90 ms show the first and the third. A report with
                // Done equal to Total passes even 10 ms after the previous one.
                if (state.Done != state.Total && DateTime.UtcNow - last < TimeSpan.FromMilliseconds(80)) return;
                last = DateTime.UtcNow;
            }
            // working is checked on the UI thread, so a report queued after the job ended cannot
            // overwrite the final state.
            Dispatcher.BeginInvoke(new Action(delegate { if (working) progressView.Show(state); }));
        };
    }
    /// <summary>
    /// Runs one operation off the UI thread with the controls locked. Returns false when it was
    /// paused or failed; done runs only after success, once the controls and the cancellation
    /// source are released, so it may start the next step.
    /// </summary>
    async Task<bool> Job(string phase, Action<CancellationToken> work, Action done)
    {
        // A second Job while one runs is refused and reported as not done.
        if (working) return false;
        working = true; committing = false;
        // A fresh token for each job; pause and Close cancel it through this field.
        cancellation = new CancellationTokenSource();
        CancellationToken stop = cancellation.Token;
        // A new run hides the previous failure's diagnostic link and texts.
        diagnostic.Visibility = Visibility.Collapsed;
        status.Text = details.Text = "";
        UpdateControls();
        progressView.Begin(phase);
        ticker.Start();
        Exception failure = null;
        bool paused = false;
        try { await Task.Run(() => work(stop)); }
        // Once a pause is asked for, whatever the work throws (an aborted download as well) is the
        // pause; a commit cannot be paused, so its errors always count.
        catch (Exception) when (stop.IsCancellationRequested && !committing) { paused = true; }
        catch (Exception error) { failure = error; }
        ticker.Stop();
        // Read before the flags are cleared, because a failed commit must drop the plan below.
        bool commit = committing;
        working = committing = false;
        // Disposed before done runs, so a follow-up Job started from done creates its own source.
        cancellation.Dispose(); cancellation = null;
        if (paused)
        {
            status.Text = "Приостановлено";
            progressView.Finish("Приостановлено", "Уже загруженные и проверенные файлы сохранены. Нажми «Начать», чтобы продолжить.", false);
        }
        else if (failure == null)
        {
            // Controls are unlocked before done, which may call Job again. An expected failure
            // inside done is reported like a failed work step.
            UpdateControls();
            try { if (done != null) done(); return true; }
            catch (Exception error) { if (!Unavailable(error)) throw; failure = error; }
        }
        if (failure != null)
        {
            lastIssue = failure.Message;
            // The failure record uses the plan's folder when there is one, otherwise the typed
            // folder.
            lastFailure = DistributionDiagnostics.Failure(plan != null ? plan.Root : folder.Text.Trim(), phase, failure);
            // A failed commit has been rolled back, so its plan no longer describes the disk.
            if (commit) plan = null;
            progressView.Finish("Не удалось завершить операцию", failure.Message, false);
            status.Text = "Не удалось завершить операцию";
            details.Text = failure.Message;
            diagnostic.Visibility = Visibility.Visible;
        }
        UpdateControls();
        return false;
    }

    /// <summary>
    /// Resolves and checks the folder, requires access, scans when there is no plan for this
    /// folder, then installs only when asked and the target passed.
    /// </summary>
    async void Start(bool install)
    {
        if (working || CompletedRoot != null) return;
        string target, source = gameFolder.Text.Trim();
        try
        {
            target = Root();
            // A pending marker blocks both checking and installing until Rollback recovers it.
            if (Pending(target)) throw new IOException("Прошлое обновление не завершено. Нажми «Вернуть прежнюю версию», чтобы восстановить файлы.");
        }
        catch (Exception error)
        {
            if (!Unavailable(error)) throw;
            status.Text = "Проверь настройки установки";
            details.Text = error.Message;
            return;
        }
        try
        {
            // When Ensure returns false, access was not granted and the window stops before any
            // download.
            if (!AccessWindow.Ensure(this, null)) { SetAccessState(false); status.Text = "Для скачивания нужен код доступа"; return; }
        }
        catch (Exception error) { if (!Unavailable(error)) throw; status.Text = "Не удалось проверить доступ"; details.Text = error.Message; return; }
        SetAccessState(true);
        // An existing plan is reused only for the same folder; then only the target and the
        // profile are checked again.
        if (plan == null || !SameRoot(plan.Root, target))
        {
            // Values are copied into locals so the work and the done step use what was chosen at
            // start.
            bool full = FullVerification;
            LauncherUpdatePlan update = null;
            DistributionPlan scanned = null;
            string issue = "";
            Action<DistributionProgress> report = Reporter();
            // Status text from the worker is marshalled through the dispatcher.
            Action<string> note = delegate(string text) { Dispatcher.BeginInvoke(new Action(delegate { status.Text = text; })); };
            if (!await Job("Каталог версии", delegate(CancellationToken stop)
            {
                // A newer launcher takes over first: it receives the folder, the donor and the
                // intent, and repeats the check itself.
                update = LauncherSelfUpdate.Prepare(target, stop, note).Plan;
                if (update != null) return;
                DistributionRelease release = DistributionChannel.Fetch(target, stop);
                DistributionSetup.ValidateRelease(release);
                // With a donor folder, the scan also gets the source path. The donor text is read
                // once, before the job starts.
                scanned = source.Length == 0 ? DistributionUpdate.Scan(target, release, stop, report, full)
                    : DistributionUpdate.ScanWithSource(target, release, source, stop, report, full);
                DistributionInstallation.CaptureProfile(scanned);
                // Only an IOException from target validation becomes a blocking issue; the scan
                // itself still counts as successful.
                try { DistributionSetup.ValidateTarget(target, scanned.NewGame); }
                catch (IOException error) { issue = error.Message; }
            }, delegate
            {
                if (update != null)
                {
                    // The hand-off carries the donor, the verification mode and the install
                    // intent, so the new launcher can repeat the same request.
                    update.Source = source; update.FullVerification = full; update.InstallAfterCheck = install;
                    LauncherSelfUpdate.Start(update);
                    CollectionApplication.ShutdownForLauncherUpdate();
                    return;
                }
                // Reached only after a successful scan, so a paused or failed scan leaves the
                // previous plan value.
                plan = scanned; targetIssue = issue;
                ShowPlan();
                progressView.Ready(issue.Length == 0 ? "Проверка завершена. Нажми «Установить», чтобы скачать и установить изменения." : issue);
            })) return;
        }
        else RefreshPlan();
        // Stops after a check-only run, a failed or paused scan, or a blocked target. The plan
        // stays for a later install.
        if (!install || plan == null || targetIssue != "") return;
        // Captured so the worker installs exactly this plan, whatever happens to the field
        // meanwhile.
        DistributionPlan chosen = plan;
        string warning = "";
        Action<DistributionProgress> progress = Reporter();
        await Job("Загрузка и подготовка", delegate(CancellationToken stop)
        {
            // An expected failure configuring the peer runtime is ignored and the install goes on.
            try { PeerRuntime.Configure(chosen.Root, true); }
            catch (Exception error) { if (!Unavailable(error)) throw; }
            Uri origin = new Uri(DistributionChannel.BaseAddress);
            // The lock covers the space check, staging, commit, configuration and cleanup, so no
            // other operation on this folder runs in between.
            using (DistributionUpdate.Lock(chosen.Root))
            {
                DistributionUpdate.CheckSpace(chosen);
                DistributionUpdate.Stage(chosen, origin, stop, progress, false, null, true, null);
                // The last pause point: after Commit this job can no longer be cancelled.
                stop.ThrowIfCancellationRequested();
                Commit();
                DistributionInstallation.ApplyAndConfigure(chosen, SettingsStore.EnsureIdle, progress, null, null,
                    delegate(DistributionFile file) { DistributionUpdate.RepairStaged(chosen, file, origin, stop, progress); });
                progress(new DistributionProgress("Очистка временных файлов", "", 0, 0));
                // A cleanup failure only adds a warning, since the install itself is done.
                try { DistributionUpdate.Cleanup(chosen); }
                catch (Exception error) { if (!Unavailable(error)) throw; warning = "Временные файлы не удалены: " + error.Message; }
            }
            // The folder is remembered after the lock is released, and a failure here is also only
            // a warning.
            try { DistributionLocation.Remember(chosen.Root); }
            catch (Exception error) { if (!Unavailable(error)) throw; warning = (warning + " Папка установки не запомнена: " + error.Message).Trim(); }
        }, delegate { Complete(chosen.Root, (warning + " " + LauncherShortcuts.Ensure(chosen.Root)).Trim(), false); });
    }

    /// <summary>
    /// Called from the work once files start being replaced: from then on pause is off and Close
    /// waits instead of cancelling.
    /// </summary>
    void Commit()
    {
        committing = true;
        // Marshalled to the UI thread, because Commit is called from the worker.
        Dispatcher.BeginInvoke(new Action(UpdateControls));
    }
    /// <summary>
    /// Recovers an interrupted operation, or undoes the last installed update together with its
    /// setup changes. Saves and personal profiles are not part of either journal.
    /// </summary>
    async void Rollback()
    {
        if (working || CompletedRoot != null) return;
        string target;
        try { target = Root(); }
        catch (Exception error) { if (!Unavailable(error)) throw; status.Text = "Проверь настройки установки"; details.Text = error.Message; return; }
        // Confirmation is asked before anything is locked or changed.
        if (FormsMessageBox.Show("Вернуть файлы и настройки сборки к состоянию до последнего обновления? Сохранения и личные профили не изменятся.",
            "WELBELIO", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes) return;
        await Job("Восстановление файлов", delegate(CancellationToken stop)
        {
            // Commit is called at once, so recovery and rollback are never paused.
            Commit();
            using (DistributionUpdate.Lock(target))
            {
                // An update pending marker means the last apply stopped midway, so it is recovered
                // instead of rolled back.
                if (File.Exists(DistributionProtocol.SafePath(target, ".velrelix-update/pending.json", true)))
                    DistributionUpdate.Recover(target, SettingsStore.EnsureIdle);
                else
                {
                    // Setup changes, which the install makes after the files, are undone first.
                    DistributionSetupJournal.Restore(target);
                    DistributionUpdate.Rollback(target, SettingsStore.EnsureIdle);
                }
                string setup = DistributionProtocol.SafePath(target, ".velrelix-update/setup-pending.json", true);
                // A leftover setup marker is removed once both journals are handled, so Pending
                // stops blocking the folder.
                if (File.Exists(setup)) File.Delete(setup);
            }
        }, delegate { Complete(target, "", true); });
    }

    /// <summary>
    /// Enters the finished state for root: every selection and action is locked except opening the
    /// launcher. The restart is requested only later, on launch or Close.
    /// </summary>
    internal void Complete(string root, string warning, bool restored)
    {
        CompletedRoot = root;
        // The plan is dropped, so nothing checked before can be installed from the finished
        // window.
        plan = null; targetIssue = "";
        // A restart is offered only when an owner exists and the finished folder is the one this
        // window was opened for.
        bool restart = Owner != null && SameRoot(root, owned);
        launch.Content = restart ? "Перезапустить лаунчер" : "Открыть лаунчер";
        string title = restored ? "Предыдущая версия восстановлена" : "Установка завершена";
        progressView.Finish(title, restart ? "При закрытии окна лаунчер откроется заново уже с этой сборкой."
            : "Сборка готова. Открой лаунчер, чтобы начать игру.", true);
        status.Text = title;
        details.Text = warning ?? "";
        factsPanel.Visibility = profileTransition.Visibility = Visibility.Collapsed;
        UpdateControls();
    }
    /// <summary>
    /// An owner (hub or launcher) receives the folder and reopens it itself; a standalone window
    /// starts the installed launcher. Unfinished or unready folders are refused and the window stays.
    /// </summary>
    void Launch()
    {
        if (working || CompletedRoot == null) return;
        Attempt(delegate
        {
            // EnsureReady must pass first. An expected failure is shown through Attempt and the
            // window stays open.
            DistributionUpdate.EnsureReady(CompletedRoot);
            if (Owner != null)
            {
                // Called for its check that an installed launcher exists; the owner then starts
                // it.
                LauncherHost.GetInstalledExecutable(CompletedRoot);
                RestartRoot = CompletedRoot;
            }
            else DistributionSetup.OpenLauncher(CompletedRoot);
            Close();
        });
    }
    void Browse(TextBox target, string description)
    {
        // The dialog opens in the typed folder only when that folder exists.
        using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = description, ShowNewFolderButton = true,
            SelectedPath = Directory.Exists(target.Text.Trim()) ? target.Text.Trim() : "" })
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) target.Text = dialog.SelectedPath;
    }
    void SaveDiagnostic()
    {
        using (SaveFileDialog dialog = new SaveFileDialog { FileName = "WELBELIO-diagnostic.zip", Filter = "ZIP (*.zip)|*.zip" })
        {
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            // Without a plan the typed folder goes through Root, and an invalid one fails with its
            // message in the status line.
            DistributionDiagnostics.Export(plan != null ? plan.Root : Root(), plan, lastIssue ?? "", dialog.FileName, lastFailure);
            status.Text = "Сведения сохранены: " + dialog.FileName;
        }
    }
    protected override void OnClosing(CancelEventArgs e)
    {
        if (working)
        {
            // Replacing files cannot stop halfway; any other step pauses and the window stays open.
            e.Cancel = true;
            if (committing) status.Text = "Завершаем установку…";
            else { status.Text = "Останавливаем…"; if (cancellation != null) cancellation.Cancel(); }
            return;
        }
        // Closing a finished window under an owner, for its own folder, requests the restart even
        // without pressing launch.
        if (RestartRoot == null && CompletedRoot != null && Owner != null && SameRoot(CompletedRoot, owned)) RestartRoot = CompletedRoot;
        base.OnClosing(e);
    }
}
