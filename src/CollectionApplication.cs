/*
 * Runs a WPF hub window for two game collections, VASYAN and RFAD, and drives their installation,
 * file checks, settings changes, game start and the launcher's own update. TryRun checks the
 * arguments and may relaunch a per-version copy of the executable through Isolate. It then takes a
 * single-instance mutex and runs the application loop around one CollectionApplication. That
 * instance keeps all state on the UI thread: the chosen folders, fetched catalogues, at most one
 * cancellable RFAD operation, a settingsWorking flag and per-panel read counters that discard
 * stale background results. Background work runs in Task.Run and comes back through await or Ui,
 * and each continuation rechecks closing and whether the same RfadWindow is still open; Refresh
 * then pushes the combined state to the hub and the RFAD window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

/// <summary>
/// One instance exists per TryRun. The constructor stores it in the static current so
/// ShutdownForLauncherUpdate can reach it, and TryRun's finally clears it again.
/// </summary>
internal sealed class CollectionApplication {
    private static CollectionApplication current;
    /// <summary>
    /// Cancelled when the hub closes or the application exits. Every fetch token and every
    /// operation token is taken from or linked to it, so one Cancel stops all background work. It
    /// is disposed only in the Exit handler.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
    /// <summary>
    /// Rolling log of timestamped messages. Remember caps it at 100 entries, and SaveRfadReport
    /// exports it.
    /// </summary>
    private readonly List<string> history = new List<string>();
    private readonly System.Windows.Application app;
    private readonly CollectionHubWindow hub;
    private readonly CollectionWindowLifetime windowLifetime;
    /// <summary>
    /// A null or whitespace root means no folder has been chosen for that collection. Most RFAD
    /// actions then ask for one or refuse.
    /// </summary>
    private string vasyanRoot, rfadRoot;
    private string vasyanAvailable, rfadAvailable, lastError;
    /// <summary>
    /// Last release index accepted for VASYAN. RefreshVersions hands it back to ReleaseNews.Accept
    /// as the previous snapshot.
    /// </summary>
    private DistributionIndex vasyanIndex;
    private LauncherUpdateStatus launcherStatus = new LauncherUpdateStatus { CurrentVersion = LauncherSelfUpdate.RunningVersion };
    /// <summary>
    /// launcherChecking and launcherWorking keep a version check and an update from running at the
    /// same time, and each blocks a second copy of itself.
    /// </summary>
    private bool launcherChecking, launcherWorking;
    private string launcherError;
    /// <summary>
    /// A progress message for the running launcher update. Refresh shows it in place of
    /// launcherError while it is set.
    /// </summary>
    private string launcherPhase;
    /// <summary>
    /// Tracks whether the game or its tools are running. The timer treats a true result from Poll
    /// as a change that needs a refresh, and Busy blocks every action that writes into the RFAD
    /// folder.
    /// </summary>
    private readonly RfadSession session = new RfadSession();
    /// <summary>
    /// Polls the session once a second while the hub is open.
    /// </summary>
    private readonly DispatcherTimer sessionTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Rechecks VASYAN, RFAD and launcher versions every 30 minutes.
    /// </summary>
    private readonly DispatcherTimer updateTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
    /// <summary>
    /// The open RFAD window, or null. Async continuations compare it by reference with the window
    /// they captured, so results for a closed or reopened window are dropped.
    /// </summary>
    private RfadWindow rfad;
    /// <summary>
    /// The single child window currently open: the RFAD window, the VASYAN launcher or the VASYAN
    /// installer. While it is set, OpenRfad and OpenVasyan only activate it, and the launcher
    /// update is refused.
    /// </summary>
    private Window child;
    /// <summary>
    /// Non-null only while StartRfad runs a download, install or file check. Cancelling it is how a
    /// pause is carried out.
    /// </summary>
    private CancellationTokenSource operation;
    /// <summary>
    /// The file-check mode of an unfinished check, stored together with the root it belongs to. A
    /// later install request on the same folder resumes in that mode, and the value is cleared only
    /// when an operation completes.
    /// </summary>
    private FileVerificationMode? pendingRfadVerification;
    private string pendingRfadVerificationRoot;
    /// <summary>
    /// refreshingRfad marks a running catalogue and news refresh. rfadRefreshPending asks for one
    /// more refresh after it, when an operation finished in the meantime.
    /// </summary>
    private bool refreshingRfad, rfadRefreshPending;
    /// <summary>
    /// Set while a game start, a profile recovery or a settings read or apply runs. Like operation,
    /// it blocks every other RFAD action.
    /// </summary>
    private bool settingsWorking;
    /// <summary>
    /// rfadCatalogueFailed stops the card from offering an update based on an index that failed to
    /// refresh.
    /// </summary>
    private bool rfadCatalogueChecked, rfadCatalogueFailed, rfadNewsFailed;
    private RfadIndex rfadIndex;
    private RfadNewsSnapshot rfadNews;
    /// <summary>
    /// Each settings panel has its own counter. An async read captures the incremented value and
    /// applies its result only if the counter has not moved since, so incrementing a counter
    /// discards that panel's in-flight reads.
    /// </summary>
    private int graphicsReadVersion;
    private int launchModeReadVersion;
    private int appearanceReadVersion;
    private int experienceReadVersion;
    /// <summary>
    /// closing turns true once the window lifetime starts shutting down. Every handler and
    /// continuation checks it before touching windows or state.
    /// </summary>
    private bool closing { get { return windowLifetime != null && windowLifetime.IsClosing; } }
    private CollectionApplication(Application application, string explicitRoot, bool resumeBootstrap) {
        current = this;
        app = application;
        // A --root argument overrides the remembered VASYAN folder. The RFAD folder always comes
        // from the remembered location.
        vasyanRoot = explicitRoot ?? CollectionLocations.Read("velrelix");
        rfadRoot = CollectionLocations.Read("rfad");
        rfadNews = RfadUpdateNews.Load();
        // The hub is built from the initial card states, before any catalogue is fetched.
        hub = new CollectionHubWindow(VasyanState(), RfadState());
        app.MainWindow = hub;
        windowLifetime = new CollectionWindowLifetime(hub);
        // Polls once before the timer starts, so the first Refresh already knows the session
        // state.
        session.Poll();
        // When the session changes and is not busy, the cached graphics panels are invalidated
        // before Refresh and read again after it. The summary then reflects files the game or its
        // tools may have changed.
        sessionTimer.Tick += delegate {
            if (closing) return;
            if (session.Poll()) {
                if (rfad != null && !session.Busy) InvalidateRfadGraphics(rfad);
                Refresh();
                if (rfad != null && !session.Busy) ReadHomeGraphics(rfad);
            }
        };
        sessionTimer.Start();
        updateTimer.Tick += delegate { if (closing) return; RefreshVersions(); RefreshLauncherVersion(); };
        updateTimer.Start();
        // Opening a collection is ignored while the launcher is updating itself. Any exception
        // from opening is shown against the hub by Attempt.
        hub.OpenCollection += delegate(string id) {
            if (launcherWorking) return;
            Attempt(hub, delegate { if (id == "rfad") OpenRfad(); else OpenVasyan(); });
        };
        hub.SelectFolder += delegate(string id) { Attempt(hub, delegate { SelectFolder(id, hub); }); };
        // The same hub button starts the update when one is known to be available; otherwise it
        // runs another version check.
        hub.LauncherUpdateRequested += delegate {
            if (launcherStatus.UpdateAvailable) UpdateLauncher();
            else RefreshLauncherVersion();
        };
        hub.PeerSharingRequested += delegate { Attempt(hub, delegate { ConfigurePeers(); new PeerWindow(false) { Owner = hub }.ShowDialog(); }); };
        // resumePending and shortcutsStarted are locals captured by the Loaded handler. Shortcut
        // reconciliation therefore starts at most once, and the installer is resumed at most once,
        // even if Loaded is raised again.
        var resumePending = resumeBootstrap;
        var shortcutsStarted = false;
        hub.Loaded += delegate {
            ConfigurePeers();
            if (!shortcutsStarted) {
                shortcutsStarted = true;
                ReconcileShortcuts();
            }
            RefreshVersions();
            RefreshLauncherVersion();
            // BeginInvoke defers opening the VASYAN installer until the Loaded handler has
            // finished. It then continues a bootstrap that the launcher update accepted.
            if (resumePending) { resumePending = false; hub.Dispatcher.BeginInvoke(new Action(delegate { if (!closing) Attempt(hub, delegate { OpenVasyanInstaller(true); }); })); }
        };
        // ShutdownMode is OnExplicitShutdown, so closing the hub must call Shutdown itself.
        // Cancellation comes first so background tasks see closing and stop.
        hub.Closed += delegate {
            windowLifetime.BeginShutdown();
            lifetime.Cancel();
            if (operation != null) operation.Cancel();
            app.Shutdown();
        };
        // Repeats the cancellation for exits that do not close the hub, such as
        // ShutdownForLauncherUpdate. It then stops both timers and peer sharing and disposes
        // lifetime last.
        app.Exit += delegate {
            windowLifetime.BeginShutdown();
            sessionTimer.Stop(); updateTimer.Stop();
            lifetime.Cancel();
            if (operation != null) operation.Cancel();
            PeerRuntime.Shutdown();
            lifetime.Dispose();
        };
    }
    /// <summary>
    /// Configures peer sharing for each collection that has a folder. VASYAN is told whether its
    /// installer window is the current child, and RFAD whether an operation is running. Errors are
    /// only logged, so a sharing failure never blocks the caller.
    /// </summary>
    private void ConfigurePeers() {
        if (!string.IsNullOrWhiteSpace(vasyanRoot)) {
            try { PeerRuntime.Configure(vasyanRoot, child is DistributionWindow); }
            catch (Exception error) { Remember("Обмен VASYAN: " + error.Message); }
        }
        if (!string.IsNullOrWhiteSpace(rfadRoot)) {
            try { PeerRuntime.ConfigureRfad(rfadRoot, operation != null); }
            catch (Exception error) { Remember("Обмен RFAD: " + error.Message); }
        }
    }
    /// <summary>
    /// Active and EntryExecutable are set only while TryRun's application loop is running, and
    /// reset in its finally.
    /// </summary>
    public static bool Active { get; private set; }
    public static string EntryExecutable { get; private set; }
    /// <summary>
    /// Examples: no arguments gives true; "--collections" alone gives true; "--root" with a path
    /// gives true; "--root" alone or any other shape gives false. When processFixture is set, the
    /// result is always false.
    /// </summary>
    internal static bool HandlesArguments(string[] args, bool processFixture) {
        if (processFixture) return false;
        return args.Length == 0 || args.Length == 1 && args[0] == "--collections" || args.Length == 2 && args[0] == "--root";
    }
    /// <summary>
    /// Returns false only when the arguments are not handled here. Otherwise it returns true even
    /// after a failure, which it reports in a message box and with exit code 1.
    /// </summary>
    public static bool TryRun(string[] args) {
        if (!HandlesArguments(args, LauncherEntryProcessContext.Active)) return false;
        try {
            // An explicit root is validated before anything else starts, so a bad path fails here
            // with a message box.
            var explicitRoot = args.Length == 2 ? CollectionLocations.ValidateRoot(args[1]) : null;
            // An accepted bootstrap that was not for the collections screen means a VASYAN install
            // must be resumed. An accepted bootstrap also skips Isolate, because this process is
            // already the one to run.
            var resumeCollections = LauncherSelfUpdate.BootstrapAccepted && !LauncherSelfUpdate.BootstrapCollections;
            // Isolate returns true after it has started the per-version copy, and this process
            // then ends. It returns false when this process already is that copy.
            if (!LauncherSelfUpdate.BootstrapAccepted && Isolate(explicitRoot)) return true;
            EntryExecutable = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
            LauncherHost.ValidateExecutable(EntryExecutable);
            // Relative paths used later resolve against the executable's own folder.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(EntryExecutable));
            Active = true;
            bool owned;
            // A named mutex allows one launcher per session. A second start only shows a message
            // and returns.
            using (var mutex = new Mutex(true, "Local\\VasyanCollectionsLauncher", out owned)) {
                if (!owned) { MessageBox.Show("Лаунчер уже открыт. Найди его на панели задач.", "VASYAN / RFAD"); return true; }
                try {
                    // Explicit shutdown keeps the application alive while the hub is hidden behind
                    // a child window.
                    var application = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                    var collection = new CollectionApplication(application, explicitRoot, resumeCollections);
                    application.Run(collection.hub);
                    // Keeps the instance, with its timers and event handlers, reachable until the
                    // loop ends.
                    GC.KeepAlive(collection);
                } finally { mutex.ReleaseMutex(); }
            }
        } catch (Exception error) {
            MessageBox.Show("Не удалось открыть выбор сборок: " + error.Message, "VASYAN / RFAD", MessageBoxButton.OK, MessageBoxImage.Error);
            Environment.ExitCode = 1;
        } finally { Active = false; EntryExecutable = null; current = null; }
        return true;
    }
    /// <summary>
    /// Cancels everything owned by the running instance, if there is one, and then shuts down the
    /// current WPF application. The Exit handler then stops the timers and peer sharing.
    /// </summary>
    internal static void ShutdownForLauncherUpdate() {
        if (current != null) {
            current.windowLifetime.BeginShutdown();
            current.lifetime.Cancel();
            if (current.operation != null) current.operation.Cancel();
        }
        if (Application.Current != null) Application.Current.Shutdown();
    }
    /// <summary>
    /// Copies the running executable to a per-version folder under local application data and
    /// starts it with equivalent arguments, returning true. It returns false when the running file
    /// already is that copy. A mutex named after the version serialises concurrent starts for up to
    /// 15 seconds, and an abandoned mutex counts as acquired.
    /// </summary>
    internal static bool Isolate(string explicitRoot) {
        var currentPath = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
        var version = LauncherHost.ValidateExecutable(currentPath);
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WelbeLio", "CollectionsRuntime");
        // Each path on the way to the copy is passed through NoLinks before it is created or used.
        CollectionLocations.NoLinks(root);
        var directory = Path.Combine(root, version);
        var executable = Path.Combine(directory, "VasyanCollections.exe");
        // The comparison ignores case, so the same path written in different case still counts as
        // the copy.
        if (string.Equals(currentPath, executable, StringComparison.OrdinalIgnoreCase)) return false;
        Directory.CreateDirectory(directory);
        CollectionLocations.NoLinks(directory);
        CollectionLocations.NoLinks(executable);
        using (var publish = new Mutex(false, "Local\\VasyanCollectionsRuntime-" + version)) {
            var owns = false;
            try {
                try { owns = publish.WaitOne(TimeSpan.FromSeconds(15)); }
                catch (AbandonedMutexException) { owns = true; }
                if (!owns) throw new IOException(
                    "Подготовка лаунчера занята другим окном. Повтори через несколько секунд.");
                var verified = false;
                // An existing copy is reused only if it validates as the same version. IO and
                // bad-image errors count as not verified and cause a new copy, while other
                // exceptions propagate.
                if (File.Exists(executable)) {
                    try { verified = LauncherHost.ValidateExecutable(executable) == version; }
                    catch (IOException) { }
                    catch (BadImageFormatException) { }
                }
                if (!verified) {
                    // The executable is copied to a uniquely named temporary file and validated
                    // there. Only then does it replace or take the place of the target, so the
                    // target path never holds a half-written or mismatched file. The finally
                    // deletes the temporary file if it is still there.
                    var temporary = executable + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    try {
                        File.Copy(currentPath, temporary);
                        if (LauncherHost.ValidateExecutable(temporary) != version)
                            throw new IOException("Лаунчер изменился при подготовке. Повтори запуск.");
                        if (File.Exists(executable)) File.Replace(temporary, executable, null);
                        else File.Move(temporary, executable);
                    } finally { if (File.Exists(temporary)) File.Delete(temporary); }
                }
                // Only the root argument is carried to the copy; other arguments are not passed
                // on.
                var arguments = explicitRoot == null ? "--collections"
                    : "--root " + LauncherSelfUpdate.Quote(explicitRoot);
                using (var started = Process.Start(new ProcessStartInfo(executable, arguments) {
                    WorkingDirectory = directory, UseShellExecute = false
                })) {
                    // Process.Start can return null without starting a process, and that case is
                    // turned into an error here.
                    if (started == null) throw new IOException("Не удалось запустить окно выбора сборок.");
                }
            } finally { if (owns) publish.ReleaseMutex(); }
        }
        return true;
    }
    /// <summary>
    /// async void: every exception is caught and logged unless shutdown has begun. The shortcut
    /// work itself runs on a worker thread with paths resolved on the UI thread.
    /// </summary>
    async void ReconcileShortcuts() {
        try {
            var entry = EntryExecutable;
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            var programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            var markers = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WelbeLio", "CollectionShortcuts");
            var status = await Task.Run(() => LauncherShortcuts.ReconcileCommonAt(
                entry, desktop, programs, markers));
            if (!closing && !string.IsNullOrEmpty(status)) Remember(status);
        } catch (Exception error) { if (!closing) Remember("Ярлыки: " + error.Message); }
    }
    /// <summary>
    /// Fetches the signed VASYAN release news with the lifetime token and accepts it against the
    /// previous index. It then updates the available version and refreshes the hub. Whatever the
    /// outcome, the RFAD version refresh follows unless shutdown has begun.
    /// </summary>
    async void RefreshVersions() {
        byte[] data = null;
        try {
            var stop = lifetime.Token;
            data = await Task.Run(() => DistributionChannel.FetchNews(stop), stop);
            if (!closing) {
                // Accept receives the public key and the current UTC time, and the previous index
                // is passed only after one has been accepted before.
                var index = ReleaseNews.Accept(data, DistributionChannel.PublicKey,
                    vasyanIndex == null ? null : new ReleaseNewsSnapshot { Index = vasyanIndex },
                    DateTime.UtcNow).Index;
                vasyanIndex = index;
                vasyanAvailable = CollectionRelease.Assess(ReleaseNews.Installed(vasyanRoot), index).AvailableVersion;
                Refresh();
            }
        } catch (OperationCanceledException) {
        } catch (Exception error) {
            if (!closing) Remember("Версия VASYAN: " + error.Message);
        }
        if (!closing) RefreshRfadVersion();
    }
    /// <summary>
    /// Runs a UI action and routes any exception to Error for that window, so event handlers never
    /// let an exception escape.
    /// </summary>
    void Attempt(Window owner, Action work) { try { work(); } catch (Exception error) { Error(owner, error); } }
    /// <summary>
    /// Keeps the full exception text for the report and logs the short message. An RfadWindow shows
    /// the error inline, with a flag when it is a profile-reset error; other owners get a message
    /// box.
    /// </summary>
    void Error(Window owner, Exception error) {
        lastError = error.ToString();
        Remember("Ошибка: " + error.Message);
        if (owner is RfadWindow) ((RfadWindow)owner).ShowError(error.Message, error is RfadProfileResetException);
        else MessageBox.Show(owner, error.Message, "VASYAN / RFAD", MessageBoxButton.OK, MessageBoxImage.Error);
    }
    /// <summary>
    /// Uses the sortable "s" timestamp. When a 101st entry is added, the oldest one is dropped.
    /// </summary>
    void Remember(string message) {
        history.Add(DateTime.Now.ToString("s") + " " + message);
        if (history.Count > 100) history.RemoveAt(0);
    }
    /// <summary>
    /// Posts work from any thread onto the hub's dispatcher. Nothing is posted once shutdown has
    /// begun, and closing is checked again when the work runs, because it may have changed while
    /// the work waited in the queue.
    /// </summary>
    void Ui(Action work) {
        if (closing || hub.Dispatcher.HasShutdownStarted) return;
        hub.Dispatcher.BeginInvoke(new Action(delegate { if (!closing) work(); }));
    }

    /// <summary>
    /// Without a root, this returns a card that is not installed. installedVersion is reported only
    /// when the local state is "complete", and the assessment's status replaces the generic one
    /// only when the collection is ready and an index is known. It also updates vasyanAvailable as
    /// a side effect.
    /// </summary>
    CollectionCardState VasyanState() {
        var installed = false;
        string installedVersion = null;
        var status = "Ещё не установлена";
        if (!string.IsNullOrWhiteSpace(vasyanRoot)) {
            installed = LauncherHost.IsReady(vasyanRoot);
            var local = ReleaseNews.Installed(vasyanRoot);
            var assessment = CollectionRelease.Assess(local, vasyanIndex);
            installedVersion = local.State == "complete" ? assessment.InstalledVersion : null;
            status = installed ? "Готово к игре" : "Нужна установка или проверка";
            if (installed && vasyanIndex != null) status = assessment.Status;
            vasyanAvailable = assessment.AvailableVersion;
        }
        return new CollectionCardState { Id = "velrelix", Title = "WELBELIO", Root = vasyanRoot,
            Installed = installed, InstalledVersion = installedVersion, AvailableVersion = vasyanAvailable, Status = status };
    }
    /// <summary>
    /// Refines the status by comparing the folder's sequence with the server index. For example,
    /// local 12 and server 11 means the installed copy is newer; equal sequences give "ready" when
    /// the versions match and a file-check hint when they differ. A lower local sequence, or a
    /// filesystem error, leaves the status from InspectRfadState.
    /// </summary>
    CollectionCardState RfadState() {
        // After a failed catalogue read, no available version is passed, so no update is suggested
        // from stale data.
        var state = InspectRfadState(rfadRoot, rfadCatalogueFailed ? null : rfadAvailable);
        if (!rfadCatalogueFailed && rfadIndex != null && state.Installed && !string.IsNullOrEmpty(state.InstalledVersion))
            try {
                var sequence = RfadInstall.LatestSequence(rfadRoot);
                if (sequence > rfadIndex.Sequence) state.Status = "Установленная версия новее сервера";
                else if (sequence == rfadIndex.Sequence)
                    state.Status = state.InstalledVersion == rfadIndex.Version ? "Готово к игре" : "Версии различаются · проверь файлы";
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            } catch (ArgumentException) { }
        return state;
    }
    /// <summary>
    /// Derives the card from the folder alone. Later checks override earlier ones: base "not
    /// installed", then a native copy without a version, then installed or needs-check, then update
    /// available when the versions differ, and finally a pending.json file, which marks the install
    /// unfinished and clears installed.
    /// </summary>
    internal static CollectionCardState InspectRfadState(string root, string available) {
        var installed = false;
        var resumable = false;
        string installedVersion = null;
        var status = "Ещё не установлена";
        if (!string.IsNullOrWhiteSpace(root)) {
            try {
                var validRoot = CollectionLocations.ValidateRoot(root);
                // pending.json under .rfad-update marks an interrupted install that can be
                // resumed.
                resumable = File.Exists(FileTransaction.NativePath(Path.Combine(validRoot, ".rfad-update", "pending.json")));
                installedVersion = RfadInstall.InstalledVersion(validRoot);
                installed = RfadInstall.IsReady(validRoot);
                if (!installed && installedVersion == null && CollectionLocations.NativeRfad(validRoot)) status = "RFAD найдена · подключи Pelvarix pack";
            } catch (Exception error) {
                // Only IO, access and argument errors become "needs file check"; anything else
                // propagates.
                if (!(error is IOException || error is UnauthorizedAccessException || error is ArgumentException)) throw;
                status = "Нужна проверка файлов";
            }
            if (installed) status = string.IsNullOrWhiteSpace(installedVersion) ? "Сборка подключена" : "Готово к игре";
            else if (installedVersion != null) status = "Нужна проверка файлов";
            if (installed && installedVersion != null && available != null && installedVersion != available)
                status = "Доступно обновление";
            if (resumable) { installed = false; status = "Установка не завершена"; }
        }
        return new CollectionCardState { Id = "rfad", Title = "RFAD", Root = root,
            Installed = installed, Resumable = resumable, InstalledVersion = installedVersion, AvailableVersion = available, Status = status };
    }
    /// <summary>
    /// RfadState is computed once and shared by the hub and the RFAD window. The launcher-update
    /// button is enabled only when nothing is running and no child is open. The status argument
    /// overrides the status text only in the RFAD window.
    /// </summary>
    void Refresh(string status = null) {
        var state = RfadState();
        hub.Refresh(VasyanState(), state);
        hub.SetLauncherUpdate(launcherStatus, launcherChecking, launcherWorking,
            launcherPhase ?? launcherError, !closing && operation == null && !settingsWorking && !session.Busy && child == null);
        if (rfad != null) {
            rfad.SetState(rfadRoot, state.InstalledVersion, rfadAvailable, operation != null || settingsWorking, status ?? state.Status);
            rfad.SetCanPlay(state.Installed);
            rfad.SetResumeAvailable(state.Resumable);
            rfad.SetCanPause(operation != null);
            rfad.SetGameActivity(session.Status);
            // The sequence read from the RFAD folder. It stays 0 when there is no root or the read
            // fails.
            long remoteVersion = 0;
            try { if (!string.IsNullOrEmpty(rfadRoot)) remoteVersion = RfadInstall.LatestSequence(rfadRoot); }
            catch (IOException) { } catch (UnauthorizedAccessException) { } catch (ArgumentException) { }
            rfad.SetUpdateNews(RfadUpdateNews.Describe(rfadNews, rfadIndex, state.InstalledVersion, remoteVersion,
                rfadCatalogueChecked, rfadCatalogueFailed, rfadNewsFailed, refreshingRfad, DateTime.UtcNow));
        }
    }
    /// <summary>
    /// Returns false when work is running or the dialog is cancelled. It throws while the game
    /// session is busy or the folder is invalid or overlaps the other collection. On success it
    /// stores the folder, reconfigures sharing and refreshes.
    /// </summary>
    bool SelectFolder(string id, Window owner) {
        if (operation != null || settingsWorking || launcherWorking) return false;
        session.Poll();
        if (session.Busy) throw new IOException("Сначала закрой игру, Mod Organizer и обновление RFAD.");
        // This local current shadows the static field and holds the folder chosen so far for this
        // collection.
        var current = id == "rfad" ? rfadRoot : vasyanRoot;
        using (var dialog = new System.Windows.Forms.FolderBrowserDialog {
            Description = id == "rfad" ? "Выбери папку установленной RFAD или пустую папку для новой установки." : "Выбери папку WELBELIO. Для новой установки используй пустую папку.",
            SelectedPath = Directory.Exists(current) ? current : "", ShowNewFolderButton = true }) {
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return false;
            var selected = CollectionLocations.ValidateRoot(dialog.SelectedPath);
            CollectionLocations.EnsureSeparate(id, selected);
            var other = id == "rfad" ? vasyanRoot : rfadRoot;
            // Rejects nesting in both directions. For example, a folder inside the VASYAN folder
            // cannot become the RFAD folder.
            if (!string.IsNullOrWhiteSpace(other) && CollectionLocations.Overlap(selected, CollectionLocations.ValidateRoot(other)))
                throw new IOException("Для VASYAN и RFAD нужны отдельные папки, не внутри друг друга.");
            CollectionLocations.Remember(id, selected);
            if (id == "rfad") rfadRoot = selected; else vasyanRoot = selected;
            Remember("Выбрана папка " + id + ": " + selected);
            ConfigurePeers();
            Refresh();
            if (id == "rfad" && rfad != null) ReadHomeGraphics(rfad);
            return true;
        }
    }
    /// <summary>
    /// Opens the RFAD window as the single child and wires its requests to this class. It then
    /// hides the hub and starts a catalogue refresh and a graphics summary read.
    /// </summary>
    void OpenRfad() {
        if (closing) return;
        if (child != null) { child.Activate(); return; }
        rfad = new RfadWindow(rfadRoot);
        var window = rfad;
        child = window;
        // Going back is ignored while the window reports that it is working.
        window.BackRequested += delegate { if (!window.IsWorking) window.Close(); };
        window.ChooseFolderRequested += delegate { Attempt(window, delegate { SelectFolder("rfad", window); }); };
        // Resumes an unfinished file check only for the folder it was started on. Full gives a
        // full check, Quick a quick one, and no match gives a plain install or update.
        window.InstallRequested += delegate {
            var verification = string.Equals(rfadRoot, pendingRfadVerificationRoot, StringComparison.OrdinalIgnoreCase)
                ? pendingRfadVerification : null;
            StartRfad(verification == FileVerificationMode.Full, verification.HasValue);
        };
        window.VerifyRequested += VerifyRfad;
        window.RecoverProfileRequested += RecoverRfadProfile;
        window.CheckUpdatesRequested += RefreshRfadVersion;
        window.SettingsRequested += delegate { ChangeGraphics(null, false); };
        window.LaunchModeSettingsRequested += delegate { ChangeLaunchMode(null, null); };
        window.LaunchMode.ApplyRequested += ChangeLaunchMode;
        window.AppearanceSettingsRequested += delegate { ChangeAppearance(null, null); };
        window.Appearance.ApplyRequested += ChangeAppearance;
        window.ExperienceSettingsRequested += delegate { ChangeExperience(null, null); };
        window.Experience.ApplyRequested += ChangeExperience;
        window.Graphics.ApplyRequested += delegate(RfadGraphicsOptions options) { ChangeGraphics(options, false); };
        window.Graphics.RestoreRequested += delegate { ChangeGraphics(null, true); };
        window.QuickSettingsRequested += OpenQuickSettings;
        window.KnowledgeRequested += delegate { Attempt(window, delegate {
            Process.Start(new ProcessStartInfo("https://guide.example/rfad-guide-preview/") { UseShellExecute = true });
        }); };
        window.PeerSharingRequested += delegate { Attempt(window, delegate {
            ConfigurePeers();
            new PeerWindow(false) { Owner = window }.ShowDialog();
        }); };
        window.CommunityRequested += delegate(string id) { Attempt(window, delegate {
            var url = id == "discord" ? "https://community.example/discord"
                : id == "telegram" ? "https://community.example/telegram"
                : id == "boosty" ? "https://community.example/boosty" : null;
            if (url != null) Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }); };
        // Refused while an operation or settings change runs. Graphics caches are invalidated
        // afterwards because the tool may change files.
        window.ToolRequested += delegate(string id) { Attempt(window, delegate {
            if (operation != null || settingsWorking) return;
            session.Poll();
            if (session.Busy) { Refresh(); return; }
            RfadTools.Open(rfadRoot, id);
            InvalidateRfadGraphics(window);
            session.Poll();
            Refresh();
        }); };
        // Opening the organizer is refused while an operation or settings change runs. Caches are
        // invalidated afterwards, as for tools.
        window.OrganizerRequested += delegate { Attempt(window, delegate {
            if (operation != null || settingsWorking) return;
            RfadLaunch.OpenOrganizer(rfadRoot);
            session.Poll();
            Refresh();
            InvalidateRfadGraphics(window);
        }); };
        window.PlayRequested += delegate { PlayRfad(window); };
        window.OpenFolderRequested += delegate { Attempt(window, delegate {
            if (string.IsNullOrWhiteSpace(rfadRoot) || !Directory.Exists(rfadRoot)) throw new IOException("Сначала выбери папку RFAD.");
            Process.Start(new ProcessStartInfo(rfadRoot) { UseShellExecute = true });
        }); };
        // A pause is a cancellation of the running operation. StartRfad's cancel path reports the
        // pause and keeps the downloaded files.
        window.PauseRequested += delegate { if (operation != null) { Remember("Запрошена пауза RFAD"); operation.Cancel(); } };
        window.ReportRequested += delegate { Attempt(window, SaveRfadReport); };
        // Ignores a window that is no longer the current one. It bumps all four counters so
        // in-flight reads are discarded, and the hub reappears only if the lifetime allows it.
        window.Closed += delegate {
            if (!ReferenceEquals(rfad, window)) return;
            graphicsReadVersion++;
            launchModeReadVersion++;
            appearanceReadVersion++;
            experienceReadVersion++;
            rfad = null;
            if (ReferenceEquals(child, window)) child = null;
            if (windowLifetime.TryReturnToHub()) Refresh();
        };
        // Owner is set before the hub is hidden and the window shown.
        window.Owner = hub;
        hub.Hide();
        Refresh();
        window.Show();
        ConfigurePeers();
        RefreshRfadVersion();
        ReadHomeGraphics(window);
    }
    /// <summary>
    /// The start runs with a token linked to lifetime that is also cancelled when this window
    /// closes; that handler is removed in the finally. settingsWorking blocks other actions until
    /// the start is handed over, and session.Failed is called on every failure path, including
    /// cancellation.
    /// </summary>
    async void PlayRfad(RfadWindow window) {
        if (closing || !ReferenceEquals(rfad, window) || operation != null || settingsWorking) return;
        session.Poll();
        if (session.Busy) { Refresh(); return; }
        var target = rfadRoot;
        using (var stop = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token)) {
            EventHandler closeHandler = null;
            closeHandler = delegate { stop.Cancel(); };
            window.Closed += closeHandler;
            try {
                try {
                    if (!RfadInstall.IsReady(target)) throw new IOException("Сначала заверши установку или проверь файлы RFAD.");
                    settingsWorking = true;
                    Refresh("Запускаем RFAD…");
                    window.SetProgress("Подготавливаем запуск RFAD…", 0, 0);
                    await Task.Run(() => RfadLaunch.StartCancelable(target, stop.Token), stop.Token);
                    if (this.closing || !ReferenceEquals(rfad, window)) return;
                    // On success the session gets Failed and then Begin with the current UTC time,
                    // and is polled at once so the window shows the game activity.
                    session.Failed();
                    session.Begin(DateTime.UtcNow);
                    session.Poll();
                    InvalidateRfadGraphics(window);
                    Remember("Запуск RFAD передан Mod Organizer");
                } catch (OperationCanceledException) { session.Failed(); }
                catch (Exception error) {
                    session.Failed();
                    if (!this.closing && ReferenceEquals(rfad, window)) Error(window, error);
                }
            } finally {
                window.Closed -= closeHandler;
                settingsWorking = false;
                if (!this.closing && ReferenceEquals(rfad, window)) Refresh();
            }
        }
    }
    /// <summary>
    /// Runs on a worker thread. A fresh resume and an adoption are exclusive, because adoption is
    /// prepared only when no fresh resume is found. adoptingExistingInstall is true when neither
    /// applies but a version is already installed. The callback runs inside RfadInstall.Run with
    /// the downloaded defaults, and a final checkpoint is written under the idle lock after the
    /// install.
    /// </summary>
    internal static void InstallRfadRelease(string target, RfadRelease release, bool fullCheck,
        CancellationToken stop, Action<DistributionProgress> report) {
        RfadProfileGuard.BeforeOperation(target);
        var freshResume = RfadProfile.PrepareFreshResume(target, release);
        var adoption = freshResume == null ? RfadProfile.PrepareAdoption(target) : null;
        var adoptingExistingInstall = adoption == null && RfadInstall.InstalledVersion(target) != null;
        RfadInstall.Run(target, release, fullCheck, stop, report, true,
            adoption == null ? null : adoption.RequiredTemplatePaths,
            delegate(IDictionary<string, byte[]> defaults) {
                stop.ThrowIfCancellationRequested();
                RfadLaunch.EnsureIdle();
                if (freshResume != null) RfadProfile.CheckFreshResume(freshResume, true);
                if (adoption != null)
                    RfadProfile.CompleteAdoption(adoption, release, defaults, RfadLaunch.EnsureIdle);
                else RfadProfile.EnsureDuringInstall(target, RfadLaunch.EnsureIdle);
                RfadPelvarix.ApplyDuringInstall(target, RfadLaunch.EnsureIdle, release);
                RfadLaunchMode.EnsureDuringInstall(target, RfadLaunch.EnsureIdle);
                RfadAppearance.EnsureDuringInstall(target, RfadLaunch.EnsureIdle, release);
                RfadExperience.EnsureDuringInstall(target, RfadLaunch.EnsureIdle);
                // Removes duplicate graphics files and reports progress as a file count. If any
                // were removed, appearance is applied again because the removal may have affected
                // it.
                var cleanup = RfadAssetCleanup.ApplyDuringInstall(target, release, delegate {
                    stop.ThrowIfCancellationRequested(); RfadLaunch.EnsureIdle();
                }, delegate(int done, int total) {
                    if (report != null) report(new DistributionProgress("Убираем лишние копии графики", "", done, total) { Unit = "files" });
                });
                if (cleanup.Removed > 0) {
                    if (report != null) report(new DistributionProgress("Проверяем оформление RFAD", "", 0, 1) { Unit = "files" });
                    RfadAppearance.EnsureDuringInstall(target, delegate {
                        stop.ThrowIfCancellationRequested(); RfadLaunch.EnsureIdle();
                    }, release);
                }
                RfadDismemberingStrings.EnsureDuringInstall(target, delegate {
                    stop.ThrowIfCancellationRequested(); RfadLaunch.EnsureIdle();
                }, release);
                stop.ThrowIfCancellationRequested();
            }, adoptingExistingInstall, freshResume == null ? null : delegate {
                RfadProfile.CheckFreshResume(freshResume, false);
            });
        RfadProfile.WithIdleLock(target, RfadLaunch.EnsureIdle,
            delegate { RfadProfileGuard.CheckpointLocked(target, "validated-after-install"); return true; });
    }
    /// <summary>
    /// Reads the saved plugin-list state on a worker thread and asks for confirmation in a dialog.
    /// It then restores the lists and reports where the previous files were kept. Cancelling the
    /// dialog returns early; the finally still clears settingsWorking.
    /// </summary>
    async void RecoverRfadProfile() {
        if (closing || rfad == null || operation != null || settingsWorking) return;
        var owner = rfad;
        var target = rfadRoot;
        try {
            session.Poll();
            if (session.Busy) { Refresh(); return; }
            settingsWorking = true;
            Refresh("Читаем сохранённый список плагинов…");
            var state = await Task.Run(() => RfadProfileGuard.Describe(target));
            if (closing || !ReferenceEquals(rfad, owner)) return;
            var recovery = new RfadProfileRecoveryWindow(state) { Owner = owner };
            if (recovery.ShowDialog() != true) return;
            var path = await Task.Run(() => RfadProfileGuard.Restore(target, state));
            if (closing || !ReferenceEquals(rfad, owner)) return;
            owner.ClearError();
            lastError = null;
            Remember("Восстановлен список плагинов RFAD. Предыдущие файлы: " + path);
            MessageBox.Show(owner, "Список плагинов восстановлен. Можно повторить запуск или обновление.\n\n" +
                "Предыдущие списки сохранены рядом с:\n" + path, "RFAD", MessageBoxButton.OK, MessageBoxImage.Information);
        } catch (Exception error) {
            if (!closing && ReferenceEquals(rfad, owner)) Error(owner, error);
        } finally {
            settingsWorking = false;
            if (!closing && ReferenceEquals(rfad, owner)) Refresh();
        }
    }
    /// <summary>
    /// Asks for a quick or full check. A null choice does nothing, and a choice starts StartRfad in
    /// verification mode.
    /// </summary>
    void VerifyRfad() {
        if (operation != null || settingsWorking || rfad == null || closing) return;
        session.Poll();
        if (session.Busy) { Refresh(); return; }
        var mode = FileVerificationWindow.Choose(rfad, "RFAD");
        if (mode.HasValue) StartRfad(mode.Value == FileVerificationMode.Full, true);
    }
    /// <summary>
    /// Runs the single RFAD operation: checks, activation, catalogue fetch and install on a worker
    /// thread, then shortcuts. Its status message reports success, a pause or a failure. The
    /// operation source is created only after every check has passed, and it is disposed and
    /// cleared in the finally.
    /// </summary>
    async void StartRfad(bool fullCheck, bool verification = false) {
        if (operation != null || settingsWorking || rfad == null) return;
        var window = rfad;
        string status = null;
        var completed = false;
        try {
            try {
                // Without a folder, the user is asked for one. Cancelling the dialog ends the
                // operation silently.
                if (string.IsNullOrWhiteSpace(rfadRoot) && !SelectFolder("rfad", window)) return;
                CollectionLocations.EnsureSeparate("rfad", rfadRoot);
                RfadLaunch.EnsureIdle();
                session.Poll();
                if (session.Busy) throw new IOException("Дождись завершения запуска игры.");
                // Access must be activated before any download. The dialog is shown once, and the
                // operation ends if access is still not active afterwards.
                if (!AccessClient.Activated) {
                    new AccessWindow(true) { Owner = window }.ShowDialog();
                    if (!AccessClient.Activated) return;
                }
                var target = rfadRoot;
                // The chosen check mode is stored before work starts, so a pause can later resume
                // in the same mode. It is cleared only after the operation completes.
                pendingRfadVerification = verification
                    ? (fullCheck ? FileVerificationMode.Full : FileVerificationMode.Quick)
                    : (FileVerificationMode?)null;
                pendingRfadVerificationRoot = target;
                operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                var stop = operation.Token;
                Remember(verification ? FileVerificationWindow.Label(pendingRfadVerification.Value) + " RFAD" : "Начата установка / обновление RFAD");
                Refresh("Загружаем каталог RFAD…");
                window.SetProgress("Загружаем каталог RFAD", 0, 0);
                var last = DateTime.MinValue;
                var progressGate = new object();
                // Called from worker threads, so the time of the last update is guarded by a lock.
                // Updates closer than 80 ms apart are dropped unless Done equals Total: updates at
                // 0, 30 and 90 ms show the first and the third.
                Action<DistributionProgress> report = delegate(DistributionProgress state) {
                    lock (progressGate) {
                        if (state.Done != state.Total && DateTime.UtcNow - last < TimeSpan.FromMilliseconds(80)) return;
                        last = DateTime.UtcNow;
                    }
                    Ui(delegate { if (ReferenceEquals(rfad, window) && operation != null) window.SetProgress(state); });
                };
                await Task.Run(delegate {
                    var release = RfadCatalog.Fetch(target, stop);
                    // The fetched version is written back through Ui, because this delegate runs
                    // on a worker thread.
                    Ui(delegate { rfadAvailable = release.Version; });
                    InstallRfadRelease(target, release, fullCheck, stop, report);
                }, stop);
                // Runs on the UI thread after the await. A non-empty result is logged and becomes
                // the status message.
                var shortcuts = LauncherShortcuts.Ensure(target);
                if (shortcuts.Length > 0) { Remember(shortcuts); status = shortcuts; }
                Remember("RFAD: операция завершена");
                lastError = null;
                completed = true;
                pendingRfadVerification = null;
                pendingRfadVerificationRoot = null;
                if (verification && string.IsNullOrEmpty(status)) status = "Проверка и восстановление завершены. Можно играть.";
                InvalidateRfadGraphics(window);
            } catch (OperationCanceledException) {
                Remember("RFAD: операция приостановлена");
                status = verification
                    ? "Приостановлено. Скачанные файлы сохранены. Для повтора выбери «Проверить файлы». При продолжении установки выбранный режим сохранится."
                    : "Приостановлено. Скачанные файлы сохранены — установку можно продолжить.";
            } catch (Exception error) {
                Error(window, error);
                status = "Не удалось завершить операцию. Подробности — в сообщении выше.";
            }
        } finally {
            // The finally runs for success, pause and failure alike. A completed operation
            // triggers a catalogue refresh, or marks one as pending if a refresh is already
            // running.
            if (operation != null) { operation.Dispose(); operation = null; }
            if (!closing && ReferenceEquals(rfad, window)) { Refresh(status); ReadHomeGraphics(window); }
            if (completed && !closing) {
                if (refreshingRfad) rfadRefreshPending = true;
                else RefreshRfadVersion();
            }
        }
    }
    /// <summary>
    /// Bumps all four counters so in-flight reads are discarded, clears the cached panels and
    /// clears the summary.
    /// </summary>
    void InvalidateRfadGraphics(RfadWindow window) {
        graphicsReadVersion++;
        launchModeReadVersion++;
        appearanceReadVersion++;
        experienceReadVersion++;
        window.Graphics.Invalidate();
        window.LaunchMode.Invalidate();
        window.Appearance.Invalidate();
        window.Experience.Invalidate();
        window.SetGraphicsSummary(null);
    }
    /// <summary>
    /// Keeps currentRoot when nothing is requested. Otherwise it validates the request, rejects
    /// overlap with the RFAD folder and calls remember before returning the new root. Any failure
    /// is returned through failure and leaves currentRoot, so a folder that cannot be stored is
    /// never adopted.
    /// </summary>
    internal static string AcceptVelrelixRestart(string currentRoot, string requestedRoot,
        string selectedRfad, Action<string> remember, out Exception failure) {
        failure = null;
        if (string.IsNullOrWhiteSpace(requestedRoot)) return currentRoot;
        try {
            var accepted = CollectionLocations.ValidateRoot(requestedRoot);
            if (!string.IsNullOrWhiteSpace(selectedRfad) &&
                CollectionLocations.Overlap(accepted, CollectionLocations.ValidateRoot(selectedRfad)))
                throw new IOException("VASYAN и RFAD должны находиться в разных папках, не внутри друг друга.");
            remember(accepted);
            return accepted;
        } catch (Exception error) {
            failure = error;
            return currentRoot;
        }
    }
    /// <summary>
    /// Adopts the root the VASYAN window accepted and shows the hub again. It then reports a
    /// storage failure, or reopens the launcher when a restart was asked for.
    /// </summary>
    void ReturnFromVasyan(string acceptedRoot, bool restart) {
        if (closing) return;
        Exception rememberError;
        vasyanRoot = AcceptVelrelixRestart(vasyanRoot, acceptedRoot, rfadRoot,
            delegate(string root) { CollectionLocations.Remember("velrelix", root); }, out rememberError);
        // When the lifetime refuses the return, for example because shutdown has begun, nothing
        // else is done.
        if (!windowLifetime.TryReturnToHub()) return;
        ConfigurePeers();
        Attempt(hub, delegate { Refresh(); });
        if (rememberError != null)
            Error(hub, new IOException("Не удалось запомнить новую папку VASYAN. Файлы установленной сборки сохранены; в выборе сборок пока оставлена прежняя папка. Выбери новую папку ещё раз. " + rememberError.Message, rememberError));
        // A window that asked for a restart reopens the launcher for the accepted, ready folder.
        else if (restart && LauncherHost.IsReady(vasyanRoot)) Attempt(hub, OpenVasyan);
    }
    /// <summary>
    /// A folder that is not ready opens the installer instead. A named mutex prevents a second
    /// VASYAN window, and it is released exactly once, on close or on failure, guarded by
    /// ownsMutex. A failure before the window is shown restores the hub, closes the window and
    /// rethrows to Attempt.
    /// </summary>
    void OpenVasyan() {
        if (closing) return;
        if (child != null) { child.Activate(); return; }
        if (string.IsNullOrWhiteSpace(vasyanRoot) && !SelectFolder("velrelix", hub)) return;
        CollectionLocations.EnsureSeparate("velrelix", vasyanRoot);
        if (!LauncherHost.IsReady(vasyanRoot)) { OpenVasyanInstaller(); return; }
        bool owned;
        var mutex = new Mutex(true, "Local\\IxleZoLauncher23", out owned);
        if (!owned) { mutex.Dispose(); throw new IOException("Окно WELBELIO уже открыто. Закрой его перед переключением в общий лаунчер."); }
        Window window = null;
        var ownsMutex = true;
        try {
            // A pending save recovery is finished before installed fixes are applied and before
            // the window is created.
            if (SaveImport.HasPendingRecovery(vasyanRoot))
                SaveImport.Recover(vasyanRoot, SettingsStore.EnsureIdle);
            CollectionFixes.ApplyInstalled(vasyanRoot);
            window = Assets.Window();
            var launcher = new Launcher(window, vasyanRoot);
            LauncherTitleBar.AttachCollectionsReturn(window, window.Close);
            child = window;
            window.Owner = hub;
            window.Closed += delegate {
                // RestartRoot is read as the window closes; a non-null value also means a restart
                // was asked for.
                var acceptedRoot = launcher.RestartRoot;
                child = null;
                if (ownsMutex) { mutex.ReleaseMutex(); mutex.Dispose(); ownsMutex = false; }
                ReturnFromVasyan(acceptedRoot, acceptedRoot != null);
                // Keeps the launcher reachable for as long as its window is open.
                GC.KeepAlive(launcher);
            };
            hub.Hide();
            window.Show();
        } catch {
            if (ownsMutex) { mutex.ReleaseMutex(); mutex.Dispose(); ownsMutex = false; }
            child = null;
            windowLifetime.TryReturnToHub();
            if (window != null) window.Close();
            throw;
        }
    }
    /// <summary>
    /// Rejects a root that is shared with RFAD before the installer window is created.
    /// </summary>
    internal static DistributionWindow CreateVelrelixInstaller(string root, Window owner,
        bool resumeBootstrap) {
        CollectionLocations.EnsureSeparate("velrelix", root);
        return new DistributionWindow(root, resumeBootstrap) { Owner = owner };
    }

    void OpenVasyanInstaller(bool resumeBootstrap = false) {
        if (closing) return;
        var window = CreateVelrelixInstaller(vasyanRoot, hub, resumeBootstrap);
        child = window;
        // The installer hands back its completed root, and a restart counts as requested when
        // RestartRoot is set.
        window.Closed += delegate { child = null; ReturnFromVasyan(window.CompletedRoot, window.RestartRoot != null); };
        hub.Hide();
        window.Show();
    }

    LauncherUpdateStatus CheckLauncher() { return LauncherSelfUpdate.Check(lifetime.Token); }
    /// <summary>
    /// Progress messages come from the worker thread and are posted to the UI thread as
    /// launcherPhase.
    /// </summary>
    LauncherUpdateResult PrepareLauncher() {
        return LauncherSelfUpdate.PrepareCollections(lifetime.Token,
            delegate(string message) { Ui(delegate { launcherPhase = message; Refresh(); }); });
    }
    /// <summary>
    /// Skipped while a check or update is running. Cancellation keeps the old status silently, and
    /// other failures show a short message and log the detail.
    /// </summary>
    async void RefreshLauncherVersion() {
        if (closing || launcherChecking || launcherWorking) return;
        launcherChecking = true; launcherError = null; Refresh();
        try {
            var status = await Task.Run((Func<LauncherUpdateStatus>)CheckLauncher);
            if (!closing) launcherStatus = status;
        }
        catch (OperationCanceledException) { }
        catch (Exception error) {
            if (!closing) {
                launcherError = "Не удалось проверить обновления лаунчера.";
                Remember("Лаунчер: " + error.Message);
            }
        }
        finally { launcherChecking = false; if (!closing) Refresh(); }
    }

    /// <summary>
    /// True only when all seven conditions are false.
    /// </summary>
    internal static bool CanUpdateLauncher(bool closing, bool working, bool checking, bool collectionOperation, bool settingsOperation, bool childOpen, bool gameBusy) {
        return !closing && !working && !checking && !collectionOperation
            && !settingsOperation && !childOpen && !gameBusy;
    }
    /// <summary>
    /// Checks the conditions before preparing and again after, because a game, child window or
    /// operation may have started during the await. Without a plan, the notice, or an up-to-date
    /// message, is shown. With a plan, the update starts and this process shuts down.
    /// </summary>
    async void UpdateLauncher() {
        session.Poll();
        if (!CanUpdateLauncher(closing, launcherWorking, launcherChecking, operation != null,
                settingsWorking, child != null, session.Busy)) { Refresh(); return; }
        launcherWorking = true; launcherError = null; launcherPhase = "Подготавливаем обновление лаунчера…"; Refresh();
        try {
            var result = await Task.Run((Func<LauncherUpdateResult>)PrepareLauncher);
            lifetime.Token.ThrowIfCancellationRequested();
            if (closing) return;
            if (result.Plan == null) {
                launcherPhase = null;
                launcherError = result.Notice.Length == 0 ? "Установлена актуальная версия лаунчера." : result.Notice;
                return;
            }
            session.Poll();
            if (operation != null || settingsWorking || child != null || session.Busy)
                throw new IOException("Сначала закрой игру и инструменты настройки. Подготовленное обновление лаунчера сохранено.");
            lifetime.Token.ThrowIfCancellationRequested();
            LauncherSelfUpdate.Start(result.Plan);
            ShutdownForLauncherUpdate();
        } catch (OperationCanceledException) { }
        catch (Exception error) {
            if (!closing) { launcherPhase = null; launcherError = error.Message; Remember("Обновление лаунчера: " + error.Message); }
        }
        finally { launcherWorking = false; if (!closing) { launcherPhase = null; Refresh(); } }
    }
    /// <summary>
    /// Skipped while an operation runs or a refresh is in progress. It reads the catalogue and the
    /// news in parallel and then runs one more refresh if one was requested in the meantime.
    /// </summary>
    async void RefreshRfadVersion() {
        if (refreshingRfad || operation != null || closing) return;
        refreshingRfad = true;
        Refresh();
        try {
            await Task.WhenAll(ReadRfadCatalogue(), ReadRfadNews());
        }
        finally {
            refreshingRfad = false;
            if (!closing) {
                Refresh();
                if (rfadRefreshPending && operation == null) {
                    rfadRefreshPending = false;
                    RefreshRfadVersion();
                }
            }
        }
    }
    /// <summary>
    /// Rejects a catalogue that goes backwards. With a known sequence of 5, sequence 4 fails;
    /// sequence 5 passes only with the same version and manifest hash; sequence 6 passes. A failure
    /// marks the catalogue as failed but keeps the previous index.
    /// </summary>
    async Task ReadRfadCatalogue() {
        try {
            var stop = lifetime.Token;
            var index = await Task.Run(() => RfadCatalog.FetchIndex(stop), stop);
            if (!closing) {
                if (rfadIndex != null && (index.Sequence < rfadIndex.Sequence ||
                    index.Sequence == rfadIndex.Sequence && (index.Version != rfadIndex.Version ||
                    index.ManifestHash != rfadIndex.ManifestHash)))
                    throw new IOException("Сервер вернул устаревший каталог RFAD.");
                rfadIndex = index;
                rfadAvailable = index.Version;
                rfadCatalogueChecked = true;
                rfadCatalogueFailed = false;
                Refresh();
                Remember("Проверен пакет Pelvarix: " + index.Version);
            }
        } catch (OperationCanceledException) {
        } catch (Exception error) {
            if (!closing) { rfadCatalogueChecked = true; rfadCatalogueFailed = true; Remember("Пакеты Pelvarix: " + error.Message); Refresh(); }
        }
    }
    /// <summary>
    /// The previous news snapshot is passed to Fetch. A failure only sets rfadNewsFailed, and the
    /// old news stays shown.
    /// </summary>
    async Task ReadRfadNews() {
        try {
            var stop = lifetime.Token;
            var news = await Task.Run(() => RfadUpdateNews.Fetch(rfadNews, stop), stop);
            if (!closing) { rfadNews = news; rfadNewsFailed = false; Refresh(); Remember("Проверены новости авторов RFAD."); }
        } catch (OperationCanceledException) {
        } catch (Exception error) {
            if (!closing) { rfadNewsFailed = true; Remember("Новости RFAD: " + error.Message); Refresh(); }
        }
    }

    /// <summary>
    /// Shared by the launch-mode, appearance and experience panels. A result is current only while
    /// not closing, for the same window and the same root (compared without case), with the counter
    /// unchanged.
    /// </summary>
    internal static bool IsCurrentLaunchModeRequest(bool isClosing, RfadWindow currentWindow, RfadWindow requestWindow,
        string currentRoot, string requestRoot, int currentVersion, int requestVersion) {
        return !isClosing && ReferenceEquals(currentWindow, requestWindow) &&
            string.Equals(currentRoot, requestRoot, StringComparison.OrdinalIgnoreCase) &&
            currentVersion == requestVersion;
    }

    /// <summary>
    /// A null mode reads the current launch mode; a mode applies it, and then a snapshot with the
    /// same root is required. The graphics counter is bumped because applying may change files that
    /// graphics reads cover.
    /// </summary>
    async void ChangeLaunchMode(string mode, RfadLaunchModeSnapshot expected) {
        if (operation != null || settingsWorking || rfad == null || closing) return;
        var window = rfad;
        var target = rfadRoot;
        var version = ++launchModeReadVersion;
        // Evaluated again after the await, so the result is dropped if the window, the root or the
        // counter changed.
        bool Current() {
            return IsCurrentLaunchModeRequest(closing, rfad, window, rfadRoot, target, launchModeReadVersion, version);
        }
        try {
            session.Poll();
            if (session.Busy) throw new IOException("Закрой игру и Mod Organizer, чтобы выбрать версию игры.");
            if (string.IsNullOrEmpty(target) || !RfadInstall.IsReady(target)) throw new IOException("Сначала установи RFAD.");
            if (mode != null && (expected == null || !string.Equals(expected.Root, target, StringComparison.OrdinalIgnoreCase)))
                throw new IOException("Папка сборки изменилась. Открой настройки запуска ещё раз.");
            settingsWorking = true;
            ++graphicsReadVersion;
            Refresh(mode == null ? "Читаем настройки запуска RFAD…" : "Подготавливаем выбранную версию RFAD…");
            window.SetProgress(mode == null ? "Настройки запуска RFAD" : "Применяем режим запуска RFAD", 0, 0);
            var snapshot = await Task.Run(delegate {
                return mode == null ? RfadLaunchMode.Inspect(target) : RfadLaunchMode.Apply(target, mode, expected);
            });
            if (Current()) window.LaunchMode.Load(snapshot);
            if (Current() && mode != null) window.LaunchMode.Message("Сохранено: " + RfadLaunchMode.Label(snapshot.Mode) + ". Можно запускать игру.");
            // The log entry is written even when the result was dropped as stale.
            Remember(mode == null ? "Прочитаны настройки запуска RFAD" : "Сохранён режим запуска RFAD: " + RfadLaunchMode.Label(snapshot.Mode));
        } catch (Exception error) {
            if (Current()) { window.LaunchMode.Invalidate(); Error(window, error); }
        } finally {
            settingsWorking = false;
            if (!closing && ReferenceEquals(rfad, window)) Refresh();
        }
    }

    /// <summary>
    /// Same flow as ChangeLaunchMode. It also bumps the launch-mode counter, because appearance
    /// changes may affect that panel.
    /// </summary>
    async void ChangeAppearance(string mode, RfadAppearanceSnapshot expected) {
        if (operation != null || settingsWorking || rfad == null || closing) return;
        var window = rfad;
        var target = rfadRoot;
        var version = ++appearanceReadVersion;
        bool Current() {
            return IsCurrentLaunchModeRequest(closing, rfad, window, rfadRoot, target, appearanceReadVersion, version);
        }
        try {
            session.Poll();
            if (session.Busy) throw new IOException("Закрой игру и Mod Organizer, чтобы изменить оформление.");
            if (string.IsNullOrEmpty(target) || !RfadInstall.IsReady(target)) throw new IOException("Сначала установи RFAD.");
            if (mode != null && (expected == null || !string.Equals(expected.Root, target, StringComparison.OrdinalIgnoreCase)))
                throw new IOException("Папка сборки изменилась. Открой «Окружение» ещё раз.");
            settingsWorking = true;
            ++graphicsReadVersion;
            ++launchModeReadVersion;
            Refresh(mode == null ? "Читаем оформление RFAD…" : "Применяем оформление окружения…");
            window.SetProgress(mode == null ? "Оформление окружения" : "Проверяем и применяем набор окружения", 0, 0);
            var snapshot = await Task.Run(delegate {
                return mode == null ? RfadAppearance.Inspect(target) : RfadAppearance.Apply(target, mode, expected);
            });
            if (Current()) window.Appearance.Load(snapshot);
            Remember(mode == null ? "Прочитано оформление RFAD" : "Сохранено оформление RFAD: " + mode);
        } catch (Exception error) {
            if (Current()) { window.Appearance.Invalidate(); Error(window, error); }
        } finally {
            settingsWorking = false;
            if (!closing && ReferenceEquals(rfad, window)) Refresh();
        }
    }

    /// <summary>
    /// Same flow as ChangeAppearance, for the experience mode, and it bumps the graphics and
    /// launch-mode counters too.
    /// </summary>
    async void ChangeExperience(string mode, RfadExperienceSnapshot expected) {
        if (operation != null || settingsWorking || rfad == null || closing) return;
        var window = rfad; var target = rfadRoot; var version = ++experienceReadVersion;
        bool Current() { return IsCurrentLaunchModeRequest(closing, rfad, window, rfadRoot, target, experienceReadVersion, version); }
        try {
            session.Poll();
            if (session.Busy) throw new IOException("Закрой игру и Mod Organizer, чтобы изменить режим опыта.");
            if (string.IsNullOrEmpty(target) || !RfadInstall.IsReady(target)) throw new IOException("Сначала установи RFAD.");
            if (mode != null && (expected == null || !string.Equals(expected.Root, target, StringComparison.OrdinalIgnoreCase)))
                throw new IOException("Папка сборки изменилась. Открой «Опыт» ещё раз.");
            settingsWorking = true; ++graphicsReadVersion; ++launchModeReadVersion;
            Refresh(mode == null ? "Читаем режим опыта RFAD…" : "Применяем режим опыта окружения…");
            window.SetProgress(mode == null ? "Опыт персонажа" : "Проверяем и применяем режим опыта", 0, 0);
            var snapshot = await Task.Run(delegate { return mode == null ? RfadExperience.Inspect(target) : RfadExperience.Apply(target, mode, expected); });
            if (Current()) window.Experience.Load(snapshot);
            Remember(mode == null ? "Прочитано режим опыта RFAD" : "Сохранено режим опыта RFAD: " + mode);
        } catch (Exception error) { if (Current()) { window.Experience.Invalidate(); Error(window, error); } }
        finally { settingsWorking = false; if (!closing && ReferenceEquals(rfad, window)) Refresh(); }
    }

    /// <summary>
    /// Writes a JSON report with a UTF-8 byte-order mark. It holds the folder, versions, busy
    /// state, the last error, the log history and the save-recovery report.
    /// </summary>
    void SaveRfadReport() {
        using (var dialog = new System.Windows.Forms.SaveFileDialog { Filter = "Отчёт RFAD|*.json", FileName = "RFAD-проверка.json" }) {
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            var state = RfadState();
            var report = new { version = 1, package = "rfad", createdUtc = DateTime.UtcNow.ToString("o"),
                app = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion,
                root = rfadRoot, installed = state.InstalledVersion, available = rfadAvailable, complete = state.Installed,
                busy = operation != null, lastError, history = history.ToArray(),
                saveRecovery = RfadProfileGuard.Report(rfadRoot) };
            File.WriteAllText(dialog.FileName, DistributionProtocol.Json.Serialize(report), new System.Text.UTF8Encoding(true));
            Remember("Сохранён отчёт RFAD");
            Refresh("Отчёт сохранён — его можно передать автору сборки.");
        }
    }

    /// <summary>
    /// Reads graphics off the UI thread and checks the result for staleness and session state
    /// again. It then shows a quick-settings popup at the anchor. A choice applies through
    /// ChangeGraphics with the key and value, after checking that the window and folder still
    /// match.
    /// </summary>
    async void OpenQuickSettings(string key, System.Windows.FrameworkElement anchor) {
        if (operation != null || settingsWorking || rfad == null || closing) return;
        var window = rfad;
        var target = rfadRoot;
        var version = ++graphicsReadVersion;
        try {
            session.Poll();
            if (session.Busy) {
                Refresh();
                return;
            }
            var snapshot = await Task.Run(delegate {
                return new RfadGraphics(target, "RFAD - Pelvarix pack").Inspect();
            });
            if (closing || !ReferenceEquals(rfad, window) || target != rfadRoot
                || version != graphicsReadVersion || operation != null || settingsWorking) return;
            session.Poll();
            if (session.Busy) {
                Refresh();
                return;
            }
            window.SetGraphicsSummary(snapshot);
            RfadQuickSettings.Show(anchor, key, snapshot, delegate(string value) {
                if (closing || !ReferenceEquals(rfad, window) || target != rfadRoot) return;
                ChangeGraphics(null, false, key, value);
            });
        } catch (Exception error) {
            if (!closing && ReferenceEquals(rfad, window)) Error(window, error);
        }
    }

    /// <summary>
    /// A plain open with a snapshot already loaded returns at once. Otherwise restore comes first,
    /// then a quick key, then full options, and the plain read comes last. Bumping the counter
    /// makes a pending home read drop its result.
    /// </summary>
    async void ChangeGraphics(RfadGraphicsOptions options, bool restore,
        string quickKey = null, string quickValue = null) {
        if (rfad == null || operation != null || settingsWorking) return;
        var window = rfad;
        if (options == null && !restore && quickKey == null && window.Graphics.HasSnapshot) return;
        ++graphicsReadVersion;
        try {
            session.Poll();
            if (session.Busy) throw new IOException("Закрой игру и Mod Organizer, чтобы изменить настройки.");
            if (string.IsNullOrEmpty(rfadRoot) || !RfadInstall.IsReady(rfadRoot)) throw new IOException("Сначала установи RFAD.");
            var target = rfadRoot;
            settingsWorking = true;
            Refresh("Подготавливаем настройки RFAD…");
            window.SetProgress("Настройки графики RFAD", 0, 0);
            var snapshot = await Task.Run(delegate {
                RfadProfile.Ensure(target);
                var graphics = new RfadGraphics(target, "RFAD - Pelvarix pack");
                if (restore) graphics.RestoreLatest();
                else if (quickKey != null) graphics.ApplyQuick(quickKey, quickValue);
                else if (options != null) graphics.Apply(options);
                return graphics.Inspect();
            });
            if (!closing && ReferenceEquals(rfad, window)) {
                window.Graphics.Load(snapshot);
                window.SetGraphicsSummary(snapshot);
                window.Graphics.Message(restore ? "Предыдущие настройки восстановлены."
                    : options == null && quickKey == null ? snapshot.Summary
                    : "Настройки сохранены. Можно запускать игру.");
            }
            Remember(restore ? "Восстановлена графика RFAD" : options == null && quickKey == null ? "Прочитана графика RFAD" : "Применена графика RFAD");
        } catch (Exception error) {
            if (!closing && ReferenceEquals(rfad, window)) Error(window, error);
        }
        finally { settingsWorking = false; if (!closing && ReferenceEquals(rfad, window)) Refresh(); }
    }

    /// <summary>
    /// Reads the graphics summary only when RFAD is ready and nothing is running. The result is
    /// applied only if the window, folder and counter are unchanged, and errors are only logged
    /// while the read is still current.
    /// </summary>
    async void ReadHomeGraphics(RfadWindow window) {
        if (operation != null || settingsWorking || closing || session.Busy
            || !RfadInstall.IsReady(rfadRoot)) return;
        var target = rfadRoot;
        var version = ++graphicsReadVersion;
        try {
            var snapshot = await Task.Run(delegate {
                return new RfadGraphics(target, "RFAD - Pelvarix pack").Inspect();
            });
            if (!closing && ReferenceEquals(rfad, window) && target == rfadRoot
                && version == graphicsReadVersion && !settingsWorking && operation == null)
                window.SetGraphicsSummary(snapshot);
        } catch (Exception error) {
            if (!closing && version == graphicsReadVersion) Remember("Быстрые настройки RFAD: " + error.Message);
        }
    }
}
