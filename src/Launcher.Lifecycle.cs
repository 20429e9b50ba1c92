/*
 * Handles the launcher window's lifecycle: saving and restoring graphics settings, starting the
 * game, keeping every button and status label in step with the run state, and running maintenance
 * jobs on a background worker. RefreshRunState is the hub: it derives busy from running processes,
 * a launch grace period, the installer and maintenanceWorking, then enables or disables controls
 * from that and the pending-change flags. Window activation queues one background-priority
 * callback that restarts timers and calls CheckExternalChanges. That check compares a stamp over
 * the paths chosen in RememberRefreshStamp and reloads when it differs. The shared refreshEpoch
 * counter lets stale check results be dropped, and lodDraft holds per-preset distance and grass
 * edits against the lodSaved copy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;

internal sealed partial class Launcher
{
    // IXLEZO_INTEGRATION_START
    private void Apply()
    {
        // The two narrow cases are tested first, neural level before night lighting, so a change
        // touching only one of them writes just that setting instead of rewriting the whole
        // graphics configuration.
        if (OnlyNeuralLevelChanged)
        {
            string neuralMessage = NeuralRendering.ApplyLevel(store, NeuralLevel());
            // An empty message from ApplyLevel means nothing had to be written, so the notice says
            // the mode was already saved rather than asking for a restart.
            Reload(); Notice(neuralMessage.Length == 0 ? "Этот режим уже сохранён." : "Режим DLSS 5 сохранён. Перезапусти игру для проверки.");
            return;
        }
        if (OnlyNightChanged)
        {
            string nightMessage = NightLighting.Apply(store, brightNights.IsChecked == true);
            Reload(); Notice(nightMessage.Length == 0 ? "Эти настройки уже сохранены." : "Яркость ночи сохранена. Изменение вступит в силу при следующем запуске игры.");
            return;
        }
        // Sharpness, cinema and depth of field are not checked here, so an unselected one (index
        // -1) is passed on below as -2.
        if (resolution.SelectedIndex < 0 || fps.SelectedIndex < 0 || Preset() < 0 || textures.SelectedIndex < 0) throw new InvalidOperationException("Выбери разрешение, лимит FPS, качество и текстуры.");
        // Several combo indexes are shifted down by one, so the first entry is passed as -1 and
        // the second as 0. For example, textures index 0 becomes -1 and index 3 becomes 2. The LOD
        // draft and both check boxes go along, so the whole graphics state is written in one call.
        string message = EnbStyles.Apply(store, enbStyle.SelectedIndex, ChosenResolution(), SettingsStore.Limits[fps.SelectedIndex], Preset(), generation.IsChecked == true, textures.SelectedIndex - 1, sharpness.SelectedIndex - 1, cinema.SelectedIndex - 1, lodDraft, brightNights.IsChecked == true, depthOfField.SelectedIndex - 1, neuralRendering.IsChecked == true, NeuralLevel());
        Reload(); Notice(message.Length == 0 ? "Эти настройки уже сохранены." : "Настройки сохранены. Автокопии: последние 3 изменения." + GraphicsBackups.Warning);
    }
    private void RefreshGraphicsBackups()
    {
        // Index 0 selects the first entry of the list. If listing throws, the source is cleared so
        // the box never shows a stale list, and the error is reported instead of propagating.
        try { this.C<ComboBox>("GraphicsRestorePoints").ItemsSource = GraphicsBackups.List(store); this.C<ComboBox>("GraphicsRestorePoints").SelectedIndex = 0; }
        catch (Exception ex) { this.C<ComboBox>("GraphicsRestorePoints").ItemsSource = null; Notice("Не удалось прочитать копии графики: " + ex.Message); }
    }
    private void Restore()
    {
        // EnsureIdle runs before anything else, so a restore cannot start while the settings store
        // is still busy. Unsaved edits are rejected next, because the Reload after a restore would
        // discard them.
        SettingsStore.EnsureIdle();
        if (dirty || HasPendingMods || HasExtraChanges) throw new IOException("Сначала примени или отмени изменения настроек.");
        var backup = this.C<ComboBox>("GraphicsRestorePoints").SelectedItem as GraphicsBackupPoint;
        // SelectedItem is null both when nothing is selected and when the list is empty, which is
        // the case before the first settings change.
        if (backup == null) throw new FileNotFoundException("Резервная копия появится после первого изменения настроек.");
        if (MessageBox.Show(window, "Вернуть графику из копии «" + backup + "»? Текущее состояние тоже будет сохранено. Сохранения героя и остальные моды останутся без изменений.", "Восстановление", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // The restore runs only after a Yes answer, and the view is reloaded at once so the
        // controls show the restored files.
        GraphicsBackups.Restore(store, backup.File); Reload(); Notice("Настройки графики возвращены." + GraphicsBackups.Warning);
    }
    // IXLEZO_INTEGRATION_END

    private void Play()
    {
        // A reload is tried only when the view is not ready and the profile also cannot be
        // launched as it stands.
        if (!ready && !CanLaunchProfile) Reload();
        // Pending graphics, mod and extra changes are saved in this order before launching. If any
        // step throws, the method stops and the game is not started.
        if (dirty) Apply();
        if (HasPendingMods) ApplyMods();
        if (HasExtraChanges) ApplyExtras();
        // launchingUntil keeps the UI in the launching state for 20 seconds, covering the gap
        // before the game process shows up in the process list.
        GameLaunch.Start(store, true); launchingUntil = DateTime.Now.AddSeconds(20); RefreshRunState();
        Notice("Запускаем Skyrim. Подготовка шейдеров может занять несколько минут.");
    }
    /// <summary>
    /// Missing returns whatever the profile lacks; a zero length means it can be launched. A null
    /// store always counts as not launchable.
    /// </summary>
    private bool CanLaunchProfile { get { return store != null && GameLaunch.Missing(store.Root, store.ProfileName).Length == 0; } }
    private static bool Running(string name)
    {
        // Each Process returned holds a handle, so all of them are disposed after the count is
        // taken, and only the yes/no answer is kept.
        Process[] found = Process.GetProcessesByName(name); bool any = found.Length > 0;
        foreach (Process process in found) process.Dispose(); return any;
    }
    private void RefreshRunState()
    {
        // Either the game executable or its loader counts as the game running.
        bool game = Running("SkyrimSE") || Running("skse64_loader");
        bool organizer = Running("ModOrganizer"), launching = DateTime.Now < launchingUntil;
        // busy merges every condition under which settings must not be touched: game, mod manager,
        // launch grace period, installer, or a maintenance job.
        busy = game || organizer || launching || InstallerRunning || maintenanceWorking;
        // The order of this chain sets priority. An unready profile wins over everything, then the
        // running game, launching, the mod manager, maintenance, the installer, and pending
        // changes. The ready text is the fallback.
        string home = !ready ? "Настройки профиля недоступны · можно открыть Mod Organizer" : game ? "Skyrim запущен" : launching ? "Запускаем сборку…" : organizer ? "Открыт менеджер модов" : maintenanceWorking ? "Обслуживание сборки…" : InstallerRunning ? "Открыт мастер установки" : dirty || HasPendingMods || HasExtraChanges ? "Есть изменения настроек" : "Готово к путешествию";
        // The label from HomeReadyLabel is used only when fully idle with no pending edits.
        // Otherwise the state text from the chain above is shown.
        this.C<TextBlock>("ReadyText").Text = ready && !busy && !dirty && !HasPendingMods && !HasExtraChanges ? HomeReadyLabel() : home;
        this.C<TextBlock>("ReadyText").Visibility = Visibility.Visible;
        // Busy and pending changes share one dot colour. Unready and fully ready each have their
        // own colour.
        this.C<System.Windows.Shapes.Ellipse>("ReadyDot").Fill = NewsBrush(!ready ? "#D39C6B" : busy ? "#D1B781" : dirty || HasPendingMods || HasExtraChanges ? "#D1B781" : "#8FBE68");
        this.C<TextBlock>("ReadyText").ToolTip = busy ? home + " · настройки доступны после закрытия" : this.C<TextBlock>("InstalledVersion").Text + "\n" + this.C<TextBlock>("AvailableVersion").Text + "\n" + this.C<TextBlock>("ReleaseState").Text;
        this.C<TextBlock>("PlayLabel").Text = game ? "Игра запущена" : launching ? "Запуск…" : organizer ? "Менеджер открыт" : dirty || HasPendingMods || HasExtraChanges ? "Применить и играть" : "Играть";
        // Longer labels, such as the apply-and-play text, get the smaller font size of 17 instead
        // of 23.
        this.C<TextBlock>("PlayLabel").FontSize = game || organizer || dirty || HasPendingMods || HasExtraChanges ? 17 : 23;
        // Play stays enabled with unsaved edits because Play saves them itself before launching.
        this.C<Button>("Play").IsEnabled = CanLaunchProfile && !busy;
        // && binds tighter than ||, so a narrow night-only or neural-only change enables Apply
        // without a full preset, resolution and FPS selection.
        this.C<Button>("Apply").IsEnabled = ready && !busy && dirty && (OnlyNightChanged || OnlyNeuralLevelChanged || Preset() >= 0 && resolution.SelectedIndex >= 0 && fps.SelectedIndex >= 0);
        this.C<Button>("Discard").IsEnabled = dirty;
        // Restore needs a fully idle, unedited view, matching the checks Restore performs before
        // it runs.
        this.C<Button>("Restore").IsEnabled = ready && !busy && !dirty && !HasPendingMods && !HasExtraChanges && CanRestoreGraphics();
        this.C<Button>("ComfortTab").IsEnabled = ready;
        this.C<Button>("OpenModOrganizer").IsEnabled = CanOpenOrganizer && !busy && !dirty && !HasPendingMods && !HasExtraChanges;
        this.C<Button>("HomeUpdate").IsEnabled = !busy && !dirty && !HasPendingMods && !HasExtraChanges;
        // The neural toggle stays usable when it was already saved on, even if neuralUnavailable
        // gives a reason, so it can still be turned off.
        neuralRendering.IsEnabled = ready && !busy && (savedNeuralRendering || neuralUnavailable == null);
        // Frame generation is locked while neural rendering is checked, and the level items below
        // are usable only in that case.
        generation.IsEnabled = ready && !busy && neuralRendering.IsChecked != true;
        foreach (var item in neuralLevels) item.IsEnabled = ready && !busy && neuralRendering.IsChecked == true;
        RefreshIntegrated();
        RefreshSetupControls(); RefreshMaintenanceControls(); RefreshExtras(); RefreshTools();
    }
    private void Guide()
    {
        // The guide text is rewritten on every call, with a UTF-8 byte order mark, and then opened
        // with the default shell handler. Any edits to the file are lost on the next call.
        string path = store.At("_CodexNotes/WELBELIO — руководство.txt"); Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, Assets.Text("Guide.txt"), new UTF8Encoding(true)); Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

// IXLEZO_LAUNCHER_EXTENSION_START
    public string RestartRoot { get; private set; }

    private void InitLauncherEntry()
    {
        Click("RestoreLauncherShortcut", () =>
        {
            // An empty result from Repair means the shortcuts are in place. Any other text is an
            // error to show as it is, and the success text depends on
            // CollectionApplication.Active.
            string message = LauncherShortcuts.Repair(store.Root);
            Notice(message.Length == 0
                ? (CollectionApplication.Active
                    ? "Ярлыки VELRELIX + RFAD готовы на рабочем столе и в меню «Пуск»."
                    : "Ярлыки WELBELIO готовы на рабочем столе и в меню «Пуск».")
                : message);
        });
    }

    private void CloseForRestart(string root)
    {
        // Both checks run before RestartRoot is set, so if either throws, the window stays open
        // and no restart is recorded.
        DistributionUpdate.EnsureReady(root);
        LauncherHost.GetInstalledExecutable(root);
        // RestartRoot is set before Close so code that runs while the window closes can read it.
        // If releaseClosed is still false afterwards, the close did not go through, and the root
        // is cleared so no restart happens later.
        RestartRoot = root;
        try { window.Close(); }
        finally { if (!releaseClosed) RestartRoot = null; }
    }
// IXLEZO_LAUNCHER_EXTENSION_END

    private bool PreviewCanWork
    {
        get
        {
            // The character preview may render only on the Character page, with the window not
            // minimized and not closed.
            return currentPage == "Character" && window.WindowState != WindowState.Minimized && !previewClosed;
        }
    }
    private bool ExtrasPage { get { return currentPage == "Character" || currentPage == "Controls" || currentPage == "Gameplay"; } }
    private void InitLifecycle()
    {
        window.Activated += delegate { QueueActivation(); };
        window.StateChanged += delegate
        {
            // While minimized, both timers and any pending preview delay are stopped so no
            // background refresh runs. Restoring the window goes through QueueActivation to start
            // them again.
            if (window.WindowState == WindowState.Minimized)
            {
                timer.Stop();
                catalogTimer.Stop();
                if (previewDelay != null) previewDelay.Stop();
                RefreshAnimation();
            }
            else { QueueActivation(); }
        };
        // Raising refreshEpoch on close makes any external-change check still in flight discard
        // its result.
        window.Closed += delegate { lifecycleClosed = true; previewClosed = true; refreshEpoch++; };
    }
    private void QueueActivation()
    {
        // activationQueued merges bursts of Activated and StateChanged events into a single
        // background-priority callback.
        if (!lifecycleReady || lifecycleClosed || window.WindowState == WindowState.Minimized || activationQueued) return;
        activationQueued = true;
        window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate
        {
            activationQueued = false;
            // Closing or minimizing may happen between queueing and running, so the state is
            // checked again here.
            if (lifecycleClosed || window.WindowState == WindowState.Minimized) return;
            // The catalog timer is restarted only when catalog monitoring was started or an update
            // is in progress.
            timer.Start(); if (catalogMonitorStarted || catalogUpdating) catalogTimer.Start(); RefreshRunState(); ResumePreview(); CheckExternalChanges();
        }));
    }
    private void RememberRefreshStamp()
    {
        // Raising the epoch makes a check that is still using the old path list ignore its result.
        refreshEpoch++;
        var paths = new List<string>(store.Targets.Select(store.At));
        paths.Add(store.At("_CodexNotes/launcher-profile.txt"));
        paths.Add(store.At("MO2/ModOrganizer.ini"));
        paths.Add(store.At("IxleZo/enb-selection.json"));
        paths.Add(store.At("IxleZo/night-lighting.json"));
        paths.Add(store.At("enbseries/enbeffect.fx.ini"));
        paths.Add(store.At(LodSettings.PathFor(store.ProfileName)));
        paths.Add(store.At("MO2/profiles/" + store.ProfileName + "/plugins.txt"));
        paths.Add(store.At("Skyrim.ccc"));
        paths.Add(store.At("SkyrimSE.exe"));
        if (mods != null) paths.AddRange(mods.RefreshPaths.Select(store.At));
        if (controlSettings != null) paths.AddRange(controlSettings.RefreshPaths.Select(store.At));
        paths.Add(Path.Combine(CatalogStore.Folder(store.Root, store.ProfileName), "current.json"));
        // Paths are deduplicated case-insensitively, as Windows file paths are.
        refreshPaths = paths.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // A read failure leaves the stamp null. Then any later stamp that reads successfully
        // differs from it, and the next check reloads.
        try { refreshStamp = LauncherRefreshStamp.Read(store.Root, refreshPaths); }
        catch (IOException) { refreshStamp = null; }
        catch (UnauthorizedAccessException) { refreshStamp = null; }
    }
    private void CheckExternalChanges()
    {
        // No check runs while edits are pending, because the Reload it may trigger would throw
        // those edits away.
        if (busy || refreshChecking || maintenanceWorking || dirty || HasPendingMods || HasExtraChanges || lifecycleClosed || window.WindowState == WindowState.Minimized) return;
        refreshChecking = true; nextExternalCheck = DateTime.UtcNow.AddSeconds(10);
        // Epoch, root and paths are copied into locals so the worker thread reads fixed values,
        // and the completion handler can tell whether a newer stamp has replaced the one this
        // check was started against.
        int epoch = refreshEpoch; string root = store.Root; string[] paths = refreshPaths;
        var worker = new System.ComponentModel.BackgroundWorker();
        worker.DoWork += delegate(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // This runs on a worker thread, so it touches only the copied locals and no controls.
            e.Result = LauncherRefreshStamp.Read(root, paths);
        };
        worker.RunWorkerCompleted += delegate(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // The completion handler runs back on the UI thread. refreshChecking is cleared first
            // so a later check can start even if this result is dropped.
            refreshChecking = false; worker.Dispose();
            // Results are dropped if the epoch moved on, the read failed, or the state changed in
            // a way that makes a reload unsafe while the file read was running.
            if (lifecycleClosed || window.WindowState == WindowState.Minimized || epoch != refreshEpoch || e.Error != null || maintenanceWorking || dirty || HasPendingMods || HasExtraChanges) return;
            if ((string)e.Result != refreshStamp)
            {
                // Reload and the Setup page refresh are each wrapped in Attempt, so a failure in
                // one does not stop the other.
                Attempt(Reload);
                if (currentPage == "Setup") Attempt(delegate { LoadSetup(false); });
            }
        };
        worker.RunWorkerAsync();
    }
    /// <summary>
    /// The preview delay starts only when the latest revision has not been rendered yet and there
    /// are models to show.
    /// </summary>
    private void ResumePreview() { if (PreviewCanWork && previewDelay != null && !previewWorking && previewRevision != previewCompletedRevision && previewModels.Length > 0) previewDelay.Start(); }

    private bool HasLodChanges { get { return !LodSettings.Equal(lodDraft, lodSaved); } }

    private void InitLod()
    {
        lodDistance = this.C<ComboBox>("LodDistance");
        // Item 5 of this list is handled as the manual entry. SelectLod hides it unless the
        // current preset has custom values.
        foreach (string name in LodSettings.Names) lodDistance.Items.Add(new ComboBoxItem { Content = name });
        fullGrass = this.C<ComboBox>("FullGrass");
        fullGrass.SelectionChanged += delegate
        {
            // loadingLod is set while SelectLod changes selections in code, so these handlers do
            // not write those changes back into the draft.
            if (loading || loadingLod) return;
            int choice = Preset();
            if (choice < 0 || fullGrass.SelectedIndex < 0) return;
            // Grass is stored per preset: index 1 means on, any other index means off.
            lodDraft.Grass[choice] = fullGrass.SelectedIndex == 1;
            Changed();
        };
        lodDistance.SelectionChanged += delegate
        {
            if (loading || loadingLod) return;
            int choice = Preset();
            if (choice < 0 || lodDistance.SelectedIndex < 0) return;
            // Choosing the manual entry when the preset has no custom values cannot be applied, so
            // SelectLod puts the previous choice back.
            if (lodDistance.SelectedIndex == 5 && lodDraft.Custom[choice] == null) { SelectLod(); return; }
            // Index 5 maps to -2 (manual). Other indexes shift down by one, so index 0 becomes -1
            // and index 3 becomes 2.
            lodDraft.Choices[choice] = lodDistance.SelectedIndex == 5 ? -2 : lodDistance.SelectedIndex - 1;
            // Choosing a fixed level drops any custom values stored for that preset.
            if (lodDraft.Choices[choice] != -2) lodDraft.Custom[choice] = null;
            SelectLod(); Changed();
        };
    }
    private void LoadLod()
    {
        lodDraft = LodSettings.ForCurrent(store, savedQuality);
        // The saved side is a separate copy, so edits to the draft do not alter it and
        // HasLodChanges can compare the two.
        lodSaved = lodDraft.Copy(); SelectLod();
    }
    private void SelectLod()
    {
        if (lodDistance == null) return;
        loadingLod = true;
        try
        {
            int choice = Preset();
            lodDistance.IsEnabled = choice >= 0;
            // With no preset chosen, both boxes show their first entry and are disabled.
            lodDistance.SelectedIndex = choice < 0 ? 0 : LodSettings.Index(lodDraft.Choices[choice]);
            fullGrass.IsEnabled = choice >= 0;
            fullGrass.SelectedIndex = choice >= 0 && lodDraft.Grass[choice] ? 1 : 0;
            ComboBoxItem manual = (ComboBoxItem)lodDistance.Items[5];
            manual.Visibility = choice >= 0 && lodDraft.Custom[choice] != null ? Visibility.Visible : Visibility.Collapsed;
        }
        finally { loadingLod = false; }
    }
    private void DescribeLod()
    {
        if (lodDistance == null) return;
        int choice = Preset();
        // The -1 choice uses the preset's own index into Hints, and other choices use their value.
        // For example, preset 2 with choice -1 shows Hints[2], and choice 3 shows Hints[3].
        string hint = choice < 0 ? "Выбери пресет графики, чтобы настроить его дальность." : lodDraft.Choices[choice] == -2 ? "Текущие значения дальности изменены вручную и будут сохранены." : LodSettings.Hints[lodDraft.Choices[choice] < 0 ? choice : lodDraft.Choices[choice]];
        if (choice >= 0 && lodDraft.Choices[choice] == -1) hint = "Базовая дальность — значения выбранного пресета. " + hint;
        bool grassOn = choice >= 0 && lodDraft.Grass[choice];
        // The FPS warning is added when grass is on, the effective level is 3 and the values are
        // not manual. For example, preset 3 with choice -1, or any preset with choice 3.
        if (grassOn && (lodDraft.Choices[choice] < 0 ? choice : lodDraft.Choices[choice]) == 3 && lodDraft.Choices[choice] != -2) hint += " С FullGrass возможна сильная потеря FPS.";
        this.C<TextBlock>("LodHint").Text = hint + " Выбор запоминается отдельно для каждого пресета. Применяется после перезапуска игры.";
        this.C<TextBlock>("LodScope").Text = "Не отключает прорисовку дальних объектов: определяет, как далеко сохраняются детали перед переходом к более простым моделям. Разрешение текстур не меняется. " + (grassOn ? "Также влияет на дальность деревьев и FullGrass." : "Также влияет на дальность деревьев.");
        this.C<TextBlock>("FullGrassHint").Text = (grassOn ? "Дополнение к пресету: трава видна за пределами ближних ячеек. Её дальность задаёт «Дальность детализации» ниже: чем дальше, тем выше нагрузка." : "Базовый выбор всех пресетов. Дальняя трава отключена; трава рядом с героем остаётся.") + " Твой выбор сохраняется отдельно для каждого пресета.";
    }

    // IXLEZO_DIAGNOSTICS_START
    private void InitMaintenance()
    {
        Click("NavMaintenance", delegate { Page("Service"); });
        Click("RunDiagnostics", delegate
        {
            // The first delegate runs on the worker thread, and the second gets its result back on
            // the UI thread.
            MaintenanceJob("Проверяем файлы сборки…", delegate { return Maintenance.Diagnose(store.Root, store.ProfileName); }, delegate(object value)
            {
                DiagnosticResult result = (DiagnosticResult)value;
                this.C<TextBox>("DiagnosticText").Text = result.Text;
                RenderDiagnosticCards(result.Text);
                this.C<TextBlock>("MaintenanceStatus").Text = result.Summary;
                this.C<TextBlock>("ServiceDiagnosticSummary").Text = result.Summary;
            });
        });
        Click("CreateSnapshot", delegate
        {
            // Pending edits block a snapshot here by throwing before the job starts.
            NoPendingMaintenance();
            MaintenanceJob("Создаём и проверяем резервную копию…", delegate { return Maintenance.Create(store.Root, store.ProfileName, "Ручная копия", SettingsStore.EnsureIdle); }, delegate(object value)
            {
                RefreshRestorePoints(); this.C<TextBlock>("MaintenanceStatus").Text = "Копия настроек и сохранений создана и проверена.";
            });
        });
        Click("RestoreSnapshot", delegate { RestoreSnapshot(); });
        Click("RefreshSnapshots", delegate { RefreshRestorePoints(); Notice("Список точек восстановления обновлён."); });
        Click("OpenBackups", delegate { OpenMaintenanceFolder("IxleZo/Backups"); });
        Click("OpenReports", delegate { OpenMaintenanceFolder("IxleZo/Reports"); });
        Click("CreateSupportReport", delegate
        {
            MaintenanceJob("Собираем локальный отчёт…", delegate { return Maintenance.Report(store.Root, store.ProfileName); }, delegate(object value)
            {
                this.C<TextBlock>("MaintenanceStatus").Text = "Отчёт сохранён в папке Reports. Его можно открыть кнопкой ниже.";
                // The report job returns the report file's path, so the text shown comes from
                // reading that file.
                this.C<TextBox>("DiagnosticText").Text = File.ReadAllText((string)value);
                RenderDiagnosticCards(this.C<TextBox>("DiagnosticText").Text);
            });
        });
        Click("OpenRelease", delegate { OpenMaintenanceFolder("IxleZo/Releases"); });
        Click("OpenDistribution", delegate { OpenDistributionUi(); });
        this.C<ComboBox>("RestorePoints").SelectionChanged += delegate { RefreshMaintenanceControls(); };
        // Closing is cancelled while a maintenance job runs, so the window cannot close under an
        // unfinished job.
        window.Closing += delegate(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (maintenanceWorking) { e.Cancel = true; Notice("Дождись завершения обслуживания перед закрытием."); }
        };
        // maintenanceReady gates RefreshRestorePoints and RefreshMaintenanceControls, which do
        // nothing before this point.
        maintenanceReady = true;
    }
    private void OpenMaintenanceFolder(string relative)
    {
        // SafePath resolves the folder under the build root. It is created first so the shell
        // always has a folder to open.
        string path = Maintenance.SafePath(store.Root, relative); Directory.CreateDirectory(path);
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
    private void NoPendingMaintenance()
    {
        SettingsStore.EnsureIdle();
        if (dirty || HasPendingMods || HasExtraChanges) throw new InvalidOperationException("Сначала сохрани или отмени изменения в графике и модах.");
    }
    private void MaintenanceJob(string label, Func<object> work, Action<object> done)
    {
        // Only one job runs at a time. A second request is ignored without a message.
        if (maintenanceWorking) return;
        SettingsStore.EnsureIdle();
        if (InstallerRunning) throw new InvalidOperationException("Сначала закрой мастер установки компонентов.");
        // The flag is set before RefreshRunState, so busy includes it and the settings, mods and
        // setup pages are disabled for the whole job.
        maintenanceWorking = true; this.C<TextBlock>("MaintenanceStatus").Text = label; RefreshRunState();
        var worker = new System.ComponentModel.BackgroundWorker();
        worker.DoWork += delegate(object sender, System.ComponentModel.DoWorkEventArgs e) { e.Result = work(); };
        worker.RunWorkerCompleted += delegate(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // The flag is cleared before done runs, so the Reload and refreshes inside it see an
            // idle state. The finally block refreshes controls even if done throws.
            maintenanceWorking = false;
            try
            {
                if (e.Error != null) { this.C<TextBlock>("MaintenanceStatus").Text = "Операция не завершена: " + e.Error.Message; Error(e.Error); }
                else done(e.Result);
            }
            finally { RefreshRunState(); worker.Dispose(); }
        };
        worker.RunWorkerAsync();
    }
    private void RefreshRestorePoints()
    {
        if (!maintenanceReady) return;
        ComboBox combo = this.C<ComboBox>("RestorePoints");
        combo.ItemsSource = Maintenance.List(store.Root, store.ProfileName);
        // The first point is selected when there is one. An empty list leaves no selection, which
        // keeps the restore button disabled.
        combo.SelectedIndex = combo.Items.Count > 0 ? 0 : -1;
        this.C<TextBlock>("SnapshotHint").Text = combo.Items.Count == 0
            ? "Для текущего прохождения ещё нет точек. Создай первую копию."
            : "Показаны копии текущего прохождения. Перед откатом сохраняется текущее состояние.";
        RestorePoint point = combo.Items.Count > 0 ? combo.Items[0] as RestorePoint : null;
        DateTime created;
        // The summary uses the first point's creation time, when it parses, and the no-copies text
        // otherwise.
        this.C<TextBlock>("ServiceBackupSummary").Text = point != null && DateTime.TryParse(point.Created, out created)
            ? "Последняя копия — " + created.ToString("dd.MM.yyyy, HH:mm")
            : "Для этого прохождения ещё нет копий";
        // Restoring saves is turned back off on every refresh, so it has to be chosen again each
        // time.
        this.C<CheckBox>("RestoreSaves").IsChecked = false;
        RefreshMaintenanceControls();
    }
    private void RefreshMaintenanceControls()
    {
        if (!maintenanceReady) return;
        this.C<Button>("RefreshCatalog").IsEnabled = !busy && !catalogChecking;
        this.C<Button>("FullCatalog").IsEnabled = !busy && !catalogChecking;
        this.C<Button>("CheckCatalog").IsEnabled = !catalogChecking && !catalogUpdating;
        foreach (string id in new[] { "RunDiagnostics", "CreateSnapshot", "RefreshSnapshots", "CreateSupportReport" })
            this.C<Button>(id).IsEnabled = !busy;
        // CreateSnapshot was set in the loop above. This later, stricter assignment also needs no
        // pending edits, and it is the one that takes effect.
        this.C<Button>("CreateSnapshot").IsEnabled = !busy && !dirty && !HasPendingMods && !HasExtraChanges;
        this.C<Button>("FindProfileSaves").IsEnabled = !busy && !dirty && !HasPendingMods && !HasExtraChanges;
        this.C<Button>("RestoreSnapshot").IsEnabled = !busy && !dirty && !HasPendingMods && !HasExtraChanges && this.C<ComboBox>("RestorePoints").SelectedItem is RestorePoint;
        this.C<ComboBox>("RestorePoints").IsEnabled = !busy;
        this.C<CheckBox>("RestoreSaves").IsEnabled = !busy;
        // Whole pages are locked only during maintenance jobs, not for other busy states.
        foreach (string pageId in new[] { "SettingsPage", "ModsPage", "SetupPage" })
            this.C<Grid>(pageId).IsEnabled = !maintenanceWorking;
    }
    private void RestoreSnapshot()
    {
        // The selected point is read now and held in the job delegate, so changing the selection
        // while the job runs does not change which copy is restored.
        NoPendingMaintenance(); RestorePoint point = this.C<ComboBox>("RestorePoints").SelectedItem as RestorePoint; if (point == null) return;
        bool saves = this.C<CheckBox>("RestoreSaves").IsChecked == true;
        string warning = "Вернуть настройки из копии «" + point + "»?"
            + "\n\n" + (saves ? "Сохранения с совпадающими именами будут заменены. Более новые отдельные сохранения останутся." : "Сохранения персонажа останутся без изменений.")
            + "\n\nПеред восстановлением будет создана проверенная копия текущего состояния.";
        if (MessageBox.Show(window, warning, "Восстановление 2.3", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // EnsureIdle is passed to Restore as a callback.
        MaintenanceJob("Проверяем копию и восстанавливаем настройки…", delegate { return Maintenance.Restore(store.Root, store.ProfileName, point.File, saves, SettingsStore.EnsureIdle); }, delegate(object value)
        {
            Reload(); RefreshRestorePoints();
            // An empty result means the copy matched the current state and nothing was changed.
            this.C<TextBlock>("MaintenanceStatus").Text = ((string)value).Length == 0
                ? "Эти настройки уже установлены."
                : "Восстановлено. Предыдущее состояние сохранено в отдельной копии.";
        });
    }
    // IXLEZO_DIAGNOSTICS_END
}
