using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using WelbeLio;

internal sealed partial class Launcher {
    const int ArmorPageSize = 60;
    readonly Window window;
    SettingsStore store;
    readonly ComboBox resolution, fps, textures, sharpness, cinema, enbStyle, depthOfField;
    readonly ToggleButton generation, brightNights, neuralRendering;
    bool savedNeuralRendering;
    int savedNeuralLevel;
    readonly RadioButton[] neuralLevels;
    string neuralUnavailable;
    readonly RadioButton[] quality;
    bool loading, dirty, ready, busy;
    int savedResolution, savedFps, savedQuality, savedTexture, savedSharpness, savedCinema,
        savedEnbStyle, savedDepthOfField;
    bool savedGeneration, savedBrightNights;
    string savedResolutionValue;
    bool lifecycleReady, lifecycleClosed, activationQueued;
    bool refreshChecking;
    int refreshEpoch;
    string refreshStamp;
    ComboBox lodDistance, fullGrass;
    bool loadingLod, maintenanceWorking, maintenanceReady;
    bool catalogChecking, catalogUpdating, catalogStale, catalogMonitorStarted;
    long catalogChangeRevision;
    string catalogJob, catalogCheckedProfile;
    DispatcherTimer previewDelay;
    volatile bool previewWorking;
    bool previewClosed, previewDragging, previewAppearance, previewPanOnly, previewCameraUpdating;
    int previewRevision;
    Action previewDeferredResult;
    string previewFailure;
    Point previewPointer;
    int previewUnsupported;
    bool previewHairHidden;
    ModelVisual3D previewVisual;
    Process previewProcess;
    ReleaseNewsSnapshot releaseNews;
    bool releaseChecking, releaseOnline, releaseClosed, releaseStarted;
    string releaseError;
    CancellationTokenSource releaseCancellation;
    byte[] setupSnapshot;
    bool setupReady;
    Process componentInstaller;
    MediaElement heroVideo;
    CinematicPlayer cinematic;
    bool videoFailed, videoPaused;
    string videoPath;
    PlayerData playerData;
    ControlSettings controlSettings;
    BridgePreferences bridgePreferences;
    byte[] preferenceBytes;
    string selectedHair, characterProfile;
    bool characterLoading, extrasReady, wardrobeLoaded;
    byte[] contentModeSnapshot;
    bool contentModeLoading;
    Panel previewOriginalParent;
    int previewOriginalIndex;
    bool previewCurrent;
    string wardrobeProfile;
    byte[] wardrobePreferenceBytes;
    int armorPage;
    bool wardrobeReady;
    ModSettings mods;
    bool modLoading, animationRunning, animated, integratedReady;
    string editingProfile;
    byte[] editingProfileMetadata;

    void InitCatalogService() {
        Click("CharacterCatalog", delegate {
            ShowMaintenance(false);
            CheckCatalog(true);
        });
        Click("RefreshCatalog", delegate { RefreshCatalog(); });
        Click("FullCatalog", delegate { RefreshCatalog(true); });
        Click("CheckCatalog", delegate { CheckCatalog(true); });
        Click("CancelCatalog", delegate {
            if (catalogUpdating && catalogJob != null) {
                // Cancellation goes through a file next to the job, because the rebuild runs in a
                // separate process. The waiting loop in RefreshCatalog also checks for this file.
                CatalogStore.Atomic(catalogJob + ".cancel", "cancel");
                C<Button>("CancelCatalog").IsEnabled = false;
                C<TextBlock>("CatalogDetail").Text = "Отменяем проверку. Прежний каталог остаётся на месте…";
            }
        });
        catalogTimer.Interval = TimeSpan.FromSeconds(3);
        catalogTimer.Tick += delegate { CatalogTimerTick(); };
        window.Closed += delegate {
            catalogTimer.Stop();
            foreach (FileSystemWatcher watcher in catalogWatchers) watcher.Dispose();
        };
    }

    void CatalogTimerTick() {
        if (previewClosed || lifecycleClosed) return;
        // During a rebuild the tick only mirrors the worker's progress file. Read errors are
        // ignored because the worker may be rewriting the file at that moment.
        if (catalogUpdating) {
            try {
                if (File.Exists(catalogJob + ".progress"))
                    C<TextBlock>("CatalogDetail").Text = File.ReadAllText(catalogJob + ".progress");
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
            return;
        }
        // Switching profile makes the last check stale even without any file events.
        if (!catalogChecking && catalogCheckedProfile != store.ProfileName) RequestCatalogCheck(true);
        if (catalogNeedsCheck && !maintenanceWorking && !catalogChecking && window.IsVisible && PreviewCanWork)
            CheckCatalog(catalogResourceChange);
    }

    void EnsureCatalogMonitor() {
        // Watchers are created once per window. They are disposed when the window closes.
        if (catalogMonitorStarted) return;
        catalogMonitorStarted = true;
        // The root is watched without subfolders. Every other folder is watched recursively.
        foreach (string subfolder in new[] { ".", "Data", "MO2/mods", "MO2/overwrite", "MO2/profiles", "IxleZo/Tools" }) {
            string folder = subfolder == "." ? store.Root : store.At(subfolder);
            // Without a Tools folder the parent is watched instead, so Tools appearing later is
            // still noticed.
            if (subfolder == "IxleZo/Tools" && !Directory.Exists(folder)) folder = store.At("IxleZo");
            if (!Directory.Exists(folder)) continue;
            FileSystemWatcher watcher = new FileSystemWatcher(folder) {
                IncludeSubdirectories = subfolder != ".",
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite
            };
            FileSystemEventHandler changed = delegate(object s, FileSystemEventArgs e) {
                if (CatalogChangeRelevant(e.FullPath)) RequestCatalogCheck(true);
            };
            watcher.Changed += changed;
            watcher.Created += changed;
            watcher.Deleted += changed;
            watcher.Renamed += delegate(object s, RenamedEventArgs e) {
                if (CatalogChangeRelevant(e.FullPath) || CatalogChangeRelevant(e.OldFullPath)) RequestCatalogCheck(true);
            };
            // A watcher error can mean events were lost, so it always forces a full recheck.
            watcher.Error += delegate { RequestCatalogCheck(true); };
            watcher.EnableRaisingEvents = true;
            catalogWatchers.Add(watcher);
        }
        // The timer is not started while the window is minimized.
        if (window.WindowState != WindowState.Minimized) catalogTimer.Start();
    }

    /// <summary>
    /// Called from FileSystemWatcher threads as well as the UI thread, so every field it touches is
    /// changed only under catalogChangeGate. A full request stays set until the next
    /// BeginCatalogCheck consumes it.
    /// </summary>
    void RequestCatalogCheck(bool full) {
        bool locked = false;
        try {
            Monitor.Enter(catalogChangeGate, ref locked);
            catalogChangeRevision++;
            catalogNeedsCheck = true;
            catalogResourceChange = catalogResourceChange || full;
        } finally {
            if (locked) Monitor.Exit(catalogChangeGate);
        }
    }

    /// <summary>
    /// Takes a snapshot of the change counter and clears the pending flags under the same lock that
    /// watcher threads use. A later CatalogChangedSince call with this revision then shows whether
    /// anything arrived while the check or rebuild ran. A caller's full request is widened, never
    /// narrowed, by a pending resource change.
    /// </summary>
    long BeginCatalogCheck(ref bool full) {
        bool locked = false;
        long revision;
        try {
            Monitor.Enter(catalogChangeGate, ref locked);
            full = full || catalogResourceChange;
            catalogNeedsCheck = false;
            catalogResourceChange = false;
            revision = catalogChangeRevision;
        } finally {
            if (locked) Monitor.Exit(catalogChangeGate);
        }
        return revision;
    }

    /// <summary>
    /// True when a change arrived after BeginCatalogCheck. Either the flag was set again or the
    /// counter moved, so a result computed from older files must not be shown as current.
    /// </summary>
    bool CatalogChangedSince(long revision) {
        bool locked = false;
        bool changed;
        try {
            Monitor.Enter(catalogChangeGate, ref locked);
            changed = catalogNeedsCheck || revision != catalogChangeRevision;
        } finally {
            if (locked) Monitor.Exit(catalogChangeGate);
        }
        return changed;
    }

    bool CatalogContextCurrent(string root, string profile) {
        return !previewClosed && !lifecycleClosed &&
            string.Equals(root, store.Root, StringComparison.OrdinalIgnoreCase) && profile == store.ProfileName;
    }

    void ShowCatalogStatus(CatalogStatus state) {
        catalogStale = state.stale;
        C<TextBlock>("CatalogTitle").Text = state.title;
        C<TextBlock>("CatalogDetail").Text = state.detail;
        C<Button>("CharacterCatalog").Content = state.stale ? "Обновить каталог →" : "Каталог проверен →";
        C<Button>("CharacterCatalog").ToolTip = state.detail;
        RefreshDraftActions();
    }

    void ResumeCatalogCheck() {
        if (!catalogNeedsCheck || previewClosed || lifecycleClosed || !window.IsVisible || maintenanceWorking) return;
        // Deferred at background priority, and the conditions are tested again because state may
        // change before the call runs.
        window.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate {
            if (catalogNeedsCheck && !catalogChecking && !catalogUpdating && !maintenanceWorking &&
                !previewClosed && !lifecycleClosed && window.IsVisible)
                CheckCatalog(catalogResourceChange);
        }));
    }

    void CompleteCatalogCheck(string root, string profile, long revision, CatalogStatus state, Exception error) {
        catalogChecking = false;
        if (previewClosed || lifecycleClosed) return;
        C<Button>("CheckCatalog").IsEnabled = true;
        // The check ran against a root or profile that is no longer selected. Its status is
        // discarded and the catalog is marked stale until the new context is checked.
        if (!CatalogContextCurrent(root, profile)) {
            RequestCatalogCheck(true);
            catalogStale = true;
            RefreshDraftActions();
            ResumeCatalogCheck();
            return;
        }
        // Files changed during the check, so this result may already be out of date. It is
        // replaced by a stale notice and a new full check.
        if (CatalogChangedSince(revision)) {
            RequestCatalogCheck(true);
            ShowCatalogStatus(new CatalogStatus {
                stale = true,
                title = "Каталог требует повторной проверки",
                detail = "Во время проверки поступили изменения. Проверяем актуальные файлы перед применением образа."
            });
            ResumeCatalogCheck();
            return;
        }
        catalogCheckedProfile = profile;
        ShowCatalogStatus(error == null ? state : new CatalogStatus {
            stale = true, title = "Не удалось проверить каталог", detail = error.Message
        });
    }

    void CheckCatalog(bool full) {
        if (previewClosed || lifecycleClosed) return;
        EnsureCatalogMonitor();
        // Only one check or rebuild runs at a time. A request that comes in meanwhile is recorded,
        // and ResumeCatalogCheck picks it up when the current job finishes.
        if (catalogChecking || catalogUpdating) {
            RequestCatalogCheck(full);
            return;
        }
        long revision = BeginCatalogCheck(ref full);
        catalogChecking = true;
        string profile = store.ProfileName;
        string root = store.Root;
        C<TextBlock>("CatalogTitle").Text = "Проверяем изменения модов…";
        C<Button>("CheckCatalog").IsEnabled = false;
        RefreshDraftActions();
        BackgroundWorker worker = new BackgroundWorker();
        worker.DoWork += delegate(object s, DoWorkEventArgs e) {
            e.Result = CatalogStore.Inspect(root, profile, full);
        };
        worker.RunWorkerCompleted += delegate(object s, RunWorkerCompletedEventArgs e) {
            // Each worker is used for one job and disposed when it completes.
            worker.Dispose();
            CompleteCatalogCheck(root, profile, revision,
                e.Error == null ? (CatalogStatus)e.Result : null, e.Error);
        };
        worker.RunWorkerAsync();
    }

    /// <summary>
    /// Order matters here. Relevant plugin, archive, mesh and texture names are accepted before the
    /// ignore list runs, so modlist.txt and plugins.txt pass even though .txt files are otherwise
    /// ignored.
    /// </summary>
    internal static bool CatalogChangeRelevant(string path) {
        string extension = System.IO.Path.GetExtension(path).ToLowerInvariant();
        string name = System.IO.Path.GetFileName(path).ToLowerInvariant();
        string normalized = path.Replace('\\', '/').ToLowerInvariant();
        // The tools folder itself appearing or vanishing counts, because the preview tools can be
        // installed or removed as a whole.
        if (normalized.EndsWith("/ixlezo/tools") || normalized.EndsWith("/ixlezo/tools/preview"))
            return true;
        if (new[] { "liblz4.dll", "niflycpp.dll", "texconv.exe" }.Contains(name) &&
            normalized.EndsWith("/ixlezo/tools/preview/" + name))
            return true;
        if (new[] { ".esm", ".esp", ".esl", ".bsa", ".nif", ".dds", ".mohidden" }.Contains(extension) ||
            name == "skyrim.ccc" || name == "modlist.txt" || name == "plugins.txt")
            return true;
        if (normalized.Contains("/storageutildata/") ||
            new[] { ".json", ".tmp", ".psc", ".pex", ".ini", ".log", ".txt", ".ess", ".skse" }.Contains(extension))
            return false;
        // Any path under meshes or textures counts, as does a direct child of MO2/mods, which
        // covers a whole mod folder being added, removed or renamed.
        return normalized.EndsWith("/meshes") || normalized.EndsWith("/textures") ||
            normalized.Contains("/meshes/") || normalized.Contains("/textures/") ||
            (System.IO.Path.GetDirectoryName(path) ?? "").Replace('\\', '/').EndsWith("/MO2/mods", StringComparison.OrdinalIgnoreCase);
    }

    void RefreshCatalog() { RefreshCatalog(false); }

    void RefreshCatalog(bool full) {
        if (catalogUpdating || catalogChecking || maintenanceWorking || previewClosed || lifecycleClosed) return;
        NoPendingMaintenance();
        if (InstallerRunning) throw new InvalidOperationException("Сначала закрой мастер установки компонентов.");
        EnsureCatalogMonitor();
        string profile = store.ProfileName, root = store.Root;
        catalogJob = System.IO.Path.Combine(CatalogStore.Folder(root, profile),
            "job-" + Guid.NewGuid().ToString("N") + ".json");
        string job = catalogJob;
        CatalogStore.Atomic(job, CatalogStore.Json().Serialize(new CatalogJob {
            root = root, profile = profile, full = full
        }));
        // A rebuild reads the current files, so pending change flags are consumed here. The
        // revision is kept so that changes arriving during the rebuild still force a recheck
        // afterwards.
        bool forceFull = false;
        long revision = BeginCatalogCheck(ref forceFull);
        catalogUpdating = true;
        maintenanceWorking = true;
        if (previewDelay != null) previewDelay.Stop();
        C<TextBlock>("CatalogTitle").Text = full ? "Полная проверка каталога" : "Быстрое обновление каталога";
        C<TextBlock>("CatalogDetail").Text = full
            ? "Заново проверяем все модели. Это может занять несколько минут."
            : "Читаем изменения. Прежние результаты используются для неизменённых моделей и текстур.";
        C<Button>("RefreshCatalog").IsEnabled = false;
        C<Button>("FullCatalog").IsEnabled = false;
        C<Button>("CancelCatalog").Visibility = Visibility.Visible;
        C<Button>("CancelCatalog").IsEnabled = true;
        RefreshRunState();
        BackgroundWorker worker = new BackgroundWorker();
        // The worker process starts only after the preview has stopped. While waiting, a cancel
        // file ends the job before any process exists, and the previous catalog is left untouched.
        worker.DoWork += delegate(object s, DoWorkEventArgs e) {
            while (previewWorking) {
                if (File.Exists(job + ".cancel"))
                    throw new OperationCanceledException("Обновление отменено. Прежний каталог сохранён.");
                Thread.Sleep(50);
            }
            ProcessStartInfo startInfo = new ProcessStartInfo(
                Assembly.GetExecutingAssembly().Location, "--catalog-worker \"" + job + "\"") {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = System.IO.Path.GetDirectoryName(job)
            };
            using (Process process = Process.Start(startInfo)) {
                process.WaitForExit();
                // Success needs both a zero exit code and the .done marker. A process that exits
                // cleanly without writing the marker is still treated as an interrupted rebuild.
                if (process.ExitCode != 0 || !File.Exists(job + ".done"))
                    throw new IOException(File.Exists(job + ".error") ? File.ReadAllText(job + ".error")
                        : "Обновление прервано. Прежний каталог сохранён.");
            }
        };
        worker.RunWorkerCompleted += delegate(object s, RunWorkerCompletedEventArgs e) {
            worker.Dispose();
            CompleteCatalogRefresh(root, profile, job, revision, e.Error);
        };
        worker.RunWorkerAsync();
    }

    void CompleteCatalogRefresh(string root, string profile, string job, long revision, Exception error) {
        // Busy flags are cleared and the cache is invalidated before the closed check, so state
        // stays consistent even when the window is already gone.
        catalogUpdating = false;
        maintenanceWorking = false;
        CatalogStore.Invalidate();
        if (previewClosed || lifecycleClosed) return;
        C<Button>("CancelCatalog").Visibility = Visibility.Collapsed;
        C<Button>("RefreshCatalog").IsEnabled = true;
        C<Button>("FullCatalog").IsEnabled = true;
        // Root or profile changed while the job ran. The result belongs to the old context, so it
        // is dropped and a full check of the new one is queued.
        if (!CatalogContextCurrent(root, profile)) {
            RequestCatalogCheck(true);
            catalogStale = true;
            RefreshRunState();
            ResumeCatalogCheck();
            return;
        }
        previewFiles.Clear();
        catalogCheckedProfile = profile;
        try {
            if (error != null) {
                ShowCatalogStatus(new CatalogStatus { stale = true, title = "Каталог не заменён", detail = error.Message });
                return;
            }
            CatalogSnapshot snapshot = CatalogStore.Read(root, profile);
            if (snapshot.manifest == null) throw new InvalidDataException(snapshot.warning ?? "Не удалось открыть обновлённый каталог.");
            CatalogManifest done = CatalogStore.Json().Deserialize<CatalogManifest>(File.ReadAllText(job + ".done"));
            // The .done manifest must name the same generation and profile as the catalog now on
            // disk. If another rebuild replaced it in between, this result is rejected.
            if (done == null || done.generation != snapshot.manifest.generation || done.profile != profile)
                throw new InvalidDataException("Результат обновления не совпадает с текущим каталогом. Повтори проверку.");
            ReloadExtras();
            RenderArmor();
            if (CatalogChangedSince(revision)) {
                RequestCatalogCheck(true);
                ShowCatalogStatus(new CatalogStatus {
                    stale = true,
                    title = "Каталог обновлён · проверяем изменения",
                    detail = "После начала обновления поступили изменения файлов. Применение образа станет доступно после повторной проверки."
                });
            } else {
                ShowCatalogStatus(new CatalogStatus {
                    title = "Каталог обновлён",
                    detail = "Предметов: " + snapshot.manifest.items + " · моделей: " + snapshot.manifest.models +
                        ". Повторно использовано проверок: " + done.modelsReused + ". Недоступных вариантов: " +
                        snapshot.manifest.unavailable + ". Прежняя версия сохранена."
                });
            }
        } catch (Exception caught) {
            ShowCatalogStatus(new CatalogStatus {
                stale = true, title = "Не удалось открыть обновлённый каталог", detail = caught.Message
            });
            Error(caught);
        } finally {
            RefreshPreview();
            RefreshRunState();
            ResumeCatalogCheck();
        }
    }

    bool HasExtraChanges { get { return pendingControls.Count > 0 || pendingPreferences.Count > 0; } }
    PlayerCard SelectedCharacter { get { return C<ComboBox>("CharacterChoice").SelectedItem as PlayerCard; } }
}
