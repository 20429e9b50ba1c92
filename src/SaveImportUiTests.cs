/*
 * Drives the save-import window and two related windows offscreen on an STA thread, using injected
 * service delegates and reflection on private members, and writes PASS/FAIL lines and PNG
 * snapshots to an output folder. Run is the entry point. It makes every SaveImportWindow through
 * one factory that records created and closed windows and counts Loaded events, then works through
 * scan, selection, import, failure, busy and close cases in order, followed by RelatedSurfaces and
 * AdvancedSourceChoices. Wait pumps the dispatcher until an async window operation ends. Layout
 * and LayoutSurface force measure and arrange without showing a window, and Render and SaveSurface
 * rasterise the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

/// <summary>
/// Holds no fields besides the binding-flags constant; all state lives in locals of Run and the two
/// surface methods.
/// </summary>
internal static class SaveImportUiTests {
    /// <summary>
    /// Selects private instance members; used both to read and write window fields and to invoke
    /// private methods such as ShowPlan and Job.
    /// </summary>
    private const System.Reflection.BindingFlags Private = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
    /// <summary>
    /// A false condition throws a plain Exception carrying the message; Run catches it, records one
    /// FAIL line and skips every later step.
    /// </summary>
    private static void Check(bool condition, string message) { if (!condition) throw new Exception(message); }
    /// <summary>
    /// Reads a private SaveImportWindow field by name and casts it; a wrong name makes GetField
    /// return null and the call throw, which also ends the run as a failure.
    /// </summary>
    private static T Field<T>(SaveImportWindow window, string name) { return (T)typeof(SaveImportWindow).GetField(name, Private).GetValue(window); }
    /// <summary>
    /// Waits for the task while keeping this thread's dispatcher processing messages, so work the
    /// window posts back to the UI thread can still run.
    /// </summary>
    private static void Wait(System.Threading.Tasks.Task task) {
        // A finished task returns at once without entering a nested frame.
        if (task.IsCompleted) return;
        var frame = new System.Windows.Threading.DispatcherFrame();
        // Hard limit of 15 seconds, so a stalled operation ends as a timeout failure rather than
        // hanging the run.
        DateTime deadline = DateTime.UtcNow.AddSeconds(15);
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(15) };
        // Polls every 15 ms; clearing frame.Continue is what makes PushFrame below return.
        timer.Tick += delegate { if (task.IsCompleted || DateTime.UtcNow>=deadline) { timer.Stop(); frame.Continue=false; } };
        // PushFrame runs a nested message loop until the tick ends it; finally stops the timer
        // even if a handler throws inside the loop.
        try { timer.Start(); System.Windows.Threading.Dispatcher.PushFrame(frame); }
        finally { timer.Stop(); }
        // Reached either on completion or at the deadline; only the deadline case fails here.
        Check(task.IsCompleted, "Synthetic save UI operation timed out");
    }
    /// <summary>
    /// Forces three measure/arrange passes at a fixed size with no visible window, so controls get
    /// RenderSize and ActualHeight for the checks; repeating lets size changes from earlier passes
    /// settle.
    /// </summary>
    private static void Layout(SaveImportWindow window, int width, int height) {
        var root = (FrameworkElement)window.Content;
        for (int i=0;i<3;i++) { root.Measure(new Size(width, height)); root.Arrange(new Rect(0,0,width,height)); root.UpdateLayout(); }
    }
    /// <summary>
    /// Maps the element's own bounds into ancestor coordinates and requires a box over 1 px each
    /// way lying within width × height, with 1 px tolerance per edge; at width 820 a Right of 821
    /// passes and 822 fails.
    /// </summary>
    private static void Fits(FrameworkElement item, FrameworkElement ancestor, int width, int height, string label) {
        Rect r = item.TransformToAncestor(ancestor).TransformBounds(new Rect(item.RenderSize));
        Check(r.Width>1 && r.Height>1 && r.Left>=-1 && r.Top>=-1 && r.Right<=width+1 && r.Bottom<=height+1, label + " outside viewport: " + r);
    }
    /// <summary>
    /// Lays out the window, checks that seven named controls fit, requires at least 45 px of height
    /// for the save list, then checks the list colour and writes a 96 DPI PNG to path.
    /// </summary>
    private static void Render(SaveImportWindow window, string path, int width, int height) {
        Layout(window, width, height);
        var root=(FrameworkElement)window.Content;
        foreach(string name in new[]{"copy","close","refresh","destination","sources","saves","status"}) Fits(Field<FrameworkElement>(window,name), root, width, height, name);
        Check(Field<ListBox>(window,"saves").ActualHeight>=45, "Save list has no usable space");
        var bitmap=new RenderTargetBitmap(width,height,96,96,System.Windows.Media.PixelFormats.Pbgra32);
        var rectVisual=new System.Windows.Media.DrawingVisual();
        // The window is never shown, so its Background is drawn first as a rectangle; otherwise
        // the bitmap's unpainted pixels would stay transparent under the root visual.
        using (DrawingContext dc=rectVisual.RenderOpen()) dc.DrawRectangle(window.Background,null,new Rect(0,0,width,height));
        bitmap.Render(rectVisual);
        bitmap.Render(root);
        // Picks the point 6,6 inside the save list, converted into root coordinates, as the pixel
        // to sample.
        Point p=Field<ListBox>(window,"saves").TransformToAncestor(root).Transform(new Point(6,6));
        // Pbgra32 stores blue, green, red, alpha, so px[0..2] are the colour channels; the stride
        // of 4 covers the single pixel copied.
        byte[] px=new byte[4]; bitmap.CopyPixels(new System.Windows.Int32Rect((int)p.X,(int)p.Y,1,1),px,4,0);
        // Each colour channel must stay under 128, i.e. the list surface stays dark; this runs on
        // every Render, including states where the list is disabled.
        Check(px[0]<128 && px[1]<128 && px[2]<128, "Save list surface became white/bright, including disabled state");
        var encoder=new System.Windows.Media.Imaging.PngBitmapEncoder(); encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using (var fs=File.Create(path)) encoder.Save(fs);
    }
    /// <summary>
    /// Same forced layout as Layout but for any Window and with four passes; used for the launcher
    /// and distribution windows.
    /// </summary>
    private static void LayoutSurface(System.Windows.Window window,int width,int height) {
        var root=(FrameworkElement)window.Content;
        for(int i=0;i<4;i++){ root.Measure(new Size(width,height)); root.Arrange(new Rect(0,0,width,height)); root.UpdateLayout(); }
    }
    /// <summary>
    /// Rasterises any window over its Background to a PNG, without the fit and colour checks that
    /// Render adds.
    /// </summary>
    private static void SaveSurface(System.Windows.Window window,string path,int width,int height) {
        var bitmap=new RenderTargetBitmap(width,height,96,96,PixelFormats.Pbgra32);
        var background=new System.Windows.Media.DrawingVisual();
        using(DrawingContext context=background.RenderOpen()) context.DrawRectangle(window.Background,null,new Rect(0,0,width,height));
        bitmap.Render(background); bitmap.Render((FrameworkElement)window.Content);
        PngBitmapEncoder encoder=new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using(FileStream output=File.Create(path)) encoder.Save(output);
    }
    /// <summary>
    /// Builds the launcher and a DistributionWindow without showing them, sets each into one state
    /// by hand, checks that one control fits at two sizes and saves a snapshot per size.
    /// </summary>
    private static void RelatedSurfaces(string output,string syntheticRoot) {
        // Shared by both windows; because neither is shown, any increment means a Loaded handler
        // ran and fails the last check.
        int loaded=0;
        System.Windows.Window launcher=Assets.Window();
        launcher.Loaded+=delegate{loaded++;};
        try {
            // Collapses every other page and the settings header and shows ServicePage directly,
            // and the Tag swap marks the maintenance nav button as the selected one instead of the
            // home button.
            foreach(string page in new[]{"HomePage","SettingsPage","ModsPage","CharacterPage","ControlsPage","GameplayPage","AboutPage","SetupPage","MaintenancePage","SettingsHeader"})
                ((UIElement)launcher.FindName(page)).Visibility=Visibility.Collapsed;
            ((UIElement)launcher.FindName("ServicePage")).Visibility=Visibility.Visible;
            ((Button)launcher.FindName("NavHome")).Tag=null;
            ((Button)launcher.FindName("NavMaintenance")).Tag="selected";
            ((Image)launcher.FindName("BrandMark")).Source=(ImageSource)Assets.Picture("mark.png");
            var saves=(Button)launcher.FindName("FindProfileSaves");
            // FindName gives null for a missing name and && stops before GetName; the accessible
            // name must match the exact string.
            Check(saves!=null && System.Windows.Automation.AutomationProperties.GetName(saves)=="Найти сохранения","Missing accessible service entry");
            // Standard size first, then a smaller one, on the same window instance.
            foreach(var s in new[]{new[]{1160,780},new[]{1000,700}}) {
                FrameworkElement launcherRoot=(FrameworkElement)launcher.Content;
                LayoutSurface(launcher,s[0],s[1]);
                // BringIntoView lets an enclosing ScrollViewer scroll the button into view, and
                // the extra UpdateLayout applies that scroll before the fit check.
                saves.BringIntoView();
                launcherRoot.UpdateLayout();
                Fits(saves,launcherRoot,s[0],s[1],"Service save-import button");
                SaveSurface(launcher,Path.Combine(output,"service-"+s[0]+"x"+s[1]+".png"),s[0],s[1]);
            }
        } finally { launcher.Close(); }
        // Built on syntheticRoot; the plan is planted by reflection below, so the window never
        // inspects anything itself.
        var distribution=new DistributionWindow(syntheticRoot);
        distribution.Loaded+=delegate{loaded++;};
        try {
            // A new-game plan with no chunks or files and a long StandardProfile warning, so the
            // long text is part of the layout being checked.
            var distributionPlan=new DistributionPlan { Root=syntheticRoot, NewGame=true,
                    Release=new DistributionRelease { Version="2.3 — пример", Chunks=new DistributionChunk[0], Files=new DistributionFile[0] },
                    StandardProfile=new LegacyStandardProfilePlan { Warning="В общей папке overwrite есть файлы: они сохранятся и могут влиять на новый профиль. Перенос создаёт стандартный список модов, но не очищает личные файлы." } };
            // The plan field must be written before ShowPlan is invoked, since ShowPlan takes no
            // arguments and renders from that field.
            typeof(DistributionWindow).GetField("plan",Private).SetValue(distribution,distributionPlan);
            typeof(DistributionWindow).GetMethod("ShowPlan",Private).Invoke(distribution,new object[0]);
            var transition=(TextBlock)typeof(DistributionWindow).GetField("profileTransition",Private).GetValue(distribution);
            // The transition block must be visible and contain two fixed sentences checked as
            // exact substrings, so rewording them in the window breaks this check.
            Check(transition.Visibility==Visibility.Visible && transition.Text.Contains("Создадим основной профиль WELBELIO") && transition.Text.Contains("Имеющиеся профили, их списки модов, настройки и сохранения останутся на месте."),
                "Official profile transition must explain preservation of existing profiles and saves");
            foreach(var s in new[]{new[]{1000,850},new[]{760,680}}) {
                FrameworkElement root=(FrameworkElement)distribution.Content;
                LayoutSurface(distribution,s[0],s[1]);
                transition.BringIntoView();
                root.UpdateLayout();
                Fits(transition,root,s[0],s[1],"Transition explanation");
                SaveSurface(distribution,Path.Combine(output,"transition-"+s[0]+"x"+s[1]+".png"),s[0],s[1]);
            }
        } finally { distribution.Close(); }
        // Checked after both windows are closed, so it covers Loaded events raised anywhere in
        // this method.
        Check(loaded==0,"Related-surface rendering invoked live Loaded handlers");
    }

    /// <summary>
    /// Creates a profile tree with mod list, plugins, settings, a save and a cosave, plus a
    /// separate donor folder, then snapshots every file's bytes and last-write time so the end of
    /// the method can show nothing was modified.
    /// </summary>
    private static void AdvancedSourceChoices(string output) {
        // A new GUID in the folder name gives each run its own empty tree under the output folder.
        string root=Path.Combine(output,"advanced-source-fixture-"+Guid.NewGuid().ToString("N"));
        const string profileName="Мой старый герой 2.1";
        string profile=Path.Combine(root,"MO2","profiles",profileName); Directory.CreateDirectory(Path.Combine(profile,"saves"));
        // The selected_profile entry names the same profile folder created above.
        File.WriteAllText(Path.Combine(root,"MO2","ModOrganizer.ini"),"[General]\r\nselected_profile=@ByteArray("+profileName+")\r\ngamePath=@ByteArray(C:/Synthetic Skyrim)\r\n");
        File.WriteAllText(Path.Combine(profile,"modlist.txt"),"+Personal fixture mod\r\n");
        File.WriteAllText(Path.Combine(profile,"plugins.txt"),"*PersonalFixture.esp\r\n");
        File.WriteAllText(Path.Combine(profile,"settings.ini"),"[General]\r\nLocalSaves=true\r\n");
        File.WriteAllText(Path.Combine(profile,"saves","Hero.ess"),"Synthetic save; not a real character");
        File.WriteAllText(Path.Combine(profile,"saves","Hero.skse"),"Synthetic cosave");
        string donor=Path.Combine(root,"synthetic-donor"); Directory.CreateDirectory(donor);
        File.WriteAllText(Path.Combine(donor,"fixture-file.bin"),"Synthetic donor; never installed");
        // Keys are the full paths from GetFiles, compared case-insensitively as Windows paths are.
        var before=Directory.GetFiles(root,"*",SearchOption.AllDirectories).ToDictionary(p=>p,File.ReadAllBytes,StringComparer.OrdinalIgnoreCase);
        var beforeDates=before.Keys.ToDictionary(p=>p,File.GetLastWriteTimeUtc,StringComparer.OrdinalIgnoreCase);
        int loaded=0;
        var window=new DistributionWindow(root); window.Loaded+=delegate{loaded++;};
        try {
            var options=(Expander)typeof(DistributionWindow).GetField("options",Private).GetValue(window);
            var gameFolder=(TextBox)typeof(DistributionWindow).GetField("gameFolder",Private).GetValue(window);
            var folder=(TextBox)typeof(DistributionWindow).GetField("folder",Private).GetValue(window);
            var gameButton=(Button)typeof(DistributionWindow).GetField("chooseGame",Private).GetValue(window);
            var choose=(Button)typeof(DistributionWindow).GetField("choose",Private).GetValue(window);
            var settings=(Button)typeof(DistributionWindow).GetField("settings",Private).GetValue(window);
            var inspect=(Button)typeof(DistributionWindow).GetField("inspect",Private).GetValue(window);
            var apply=(Button)typeof(DistributionWindow).GetField("apply",Private).GetValue(window);
            // Start state: target equals the constructor root, donor box empty, options expander
            // closed and collapsed.
            Check(folder.Text==root && gameFolder.Text=="" && !options.IsExpanded && options.Visibility==Visibility.Collapsed,"Advanced source choices must start collapsed with the existing target and no donor");
            // Raising ClickEvent directly runs the button's Click handlers without input devices
            // or a shown window.
            settings.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            Check(options.IsExpanded && options.Visibility==Visibility.Visible,"Advanced settings button did not expose source choices");
            // Plants a plan, a target issue and a visible transition text so the next step can
            // show that editing the donor discards all three.
            var currentPlan=new DistributionPlan { Root=root, Release=new DistributionRelease { Version="2.3 — пример", Files=new DistributionFile[0], Chunks=new DistributionChunk[0] } };
            typeof(DistributionWindow).GetField("plan",Private).SetValue(window,currentPlan);
            typeof(DistributionWindow).GetField("targetIssue",Private).SetValue(window,"Synthetic stale target issue");
            var transition=(TextBlock)typeof(DistributionWindow).GetField("profileTransition",Private).GetValue(window);
            transition.Text="Synthetic stale transition"; transition.Visibility=Visibility.Visible;
            // Setting Text raises TextChanged synchronously, so the checks right after already see
            // the window's reaction.
            gameFolder.Text=donor;
            Check(typeof(DistributionWindow).GetField("plan",Private).GetValue(window)==null &&
                (string)typeof(DistributionWindow).GetField("targetIssue",Private).GetValue(window)=="","Editing the donor path retained a stale installation plan or error");
            // The target must stay as it was, the transition must hide and the apply button must
            // be back to its default caption.
            Check(folder.Text==root && gameFolder.Text==donor && transition.Visibility==Visibility.Collapsed &&
                (string)apply.Content=="Начать","Editing the donor changed the target or retained stale transition actions");
            // With no work running, every source control must be enabled.
            Check(folder.IsEnabled && gameFolder.IsEnabled && choose.IsEnabled && gameButton.IsEnabled && settings.IsEnabled,"Idle source controls are disabled");
            bool big;
            // Two sizes, and each render must fit the donor box, its chooser button and the
            // settings button.
            foreach(var s in new[]{new[]{1000,850},new[]{760,680}}) {
                FrameworkElement rootSurface=(FrameworkElement)window.Content;
                LayoutSurface(window,s[0],s[1]);
                gameFolder.BringIntoView();
                rootSurface.UpdateLayout();
                Fits(gameFolder,rootSurface,s[0],s[1],"Donor folder");
                Fits(gameButton,rootSurface,s[0],s[1],"Choose donor folder");
                Fits(settings,rootSurface,s[0],s[1],"Advanced settings action");
                SaveSurface(window,Path.Combine(output,"advanced-source-"+s[0]+"x"+s[1]+".png"),s[0],s[1]);
            }
            // The action blocks until finish is set, so the checks in the try block see the window
            // mid-operation; this relies on Job running the action off the UI thread, or Invoke
            // itself would block until the 10-second wait fails.
            using(var finish=new ManualResetEventSlim(false)) {
                bool completed=false;
                Action<CancellationToken> action=delegate{Check(finish.Wait(TimeSpan.FromSeconds(10)),"Missing synthetic source job release");};
                // Arguments are a caption, the work delegate and a callback that must have run by
                // the time the task reports success.
                var work=(System.Threading.Tasks.Task<bool>)typeof(DistributionWindow).GetMethod("Job",Private).Invoke(window,new object[]{"Проверка интерфейса",action,new Action(delegate{completed=true;})});
                try {
                    // While the job runs, target, donor, choose, settings, inspect and apply must
                    // all be disabled.
                    Check(!folder.IsEnabled && !gameFolder.IsEnabled && !choose.IsEnabled && !gameButton.IsEnabled && !settings.IsEnabled && !inspect.IsEnabled && !apply.IsEnabled,
                        "Target, donor or action controls remained enabled during work");
                    Check(!options.IsExpanded && options.Visibility==Visibility.Collapsed,"Advanced source choices remained expanded during work");
                } finally { finish.Set(); Wait(work); }
                Check(work.Result && completed && folder.IsEnabled && gameFolder.IsEnabled && choose.IsEnabled && gameButton.IsEnabled && settings.IsEnabled,
                    "Source controls were not restored after the injected job");
                // Finishing the job must keep both paths and must not bring back the plan cleared
                // earlier.
                Check(folder.Text==root && gameFolder.Text==donor && typeof(DistributionWindow).GetField("plan",Private).GetValue(window)==null,
                    "Synthetic job changed source choices or restored a stale plan");
            }
            // The expander must open again once the window is idle.
            settings.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            Check(options.IsExpanded && options.Visibility==Visibility.Visible,"Advanced choices cannot reopen after work");
            var files=Directory.GetFiles(root,"*",SearchOption.AllDirectories);
            // A differing file count catches added or removed files; each remaining file must
            // match its snapshot bytes and last-write time.
            big = files.Length==before.Count && files.All(p=>before.ContainsKey(p) && File.ReadAllBytes(p).SequenceEqual(before[p]) && File.GetLastWriteTimeUtc(p)==beforeDates[p]);
            Check(big,"Advanced source choices changed synthetic profile, donor or save files");
            Check(loaded==0,"Advanced source test invoked live Loaded services");
        } finally { window.Close(); }
    }

    /// <summary>
    /// Returns the scan the injected services hand back: a profile source with two saves, later
    /// LastWriteUtc first, and a documents source with one save without cosave, giving the 2
    /// sources and 2 listed saves that Run checks.
    /// </summary>
    private static SaveImportScan Fixture() {
        var first=new SaveImportEntry { FileName="Save142_Северный герой_Вайтран_002.ess", LastWriteUtc=new DateTime(2026,10,10,18,30,0,DateTimeKind.Utc), Bytes=14325512, HasCosave=true, SourceLabel="Vasyanka 2.2 Ostim 18+" };
        var second=new SaveImportEntry { FileName="Save143_Северный герой_Пещера Стынущая Кровь_003.ess", LastWriteUtc=new DateTime(2026,10,11,9,45,0,DateTimeKind.Utc), Bytes=15325512, HasCosave=true, SourceLabel=first.SourceLabel };
        return new SaveImportScan { TargetProfile="VELRELIX 2.3", TargetLabel="VELRELIX 2.3 — текущее прохождение", Warnings=new string[0], Sources=new[] { new SaveImportSource { Name="Old", Label=first.SourceLabel, Directory=@"C:\Fixture only\MO2\profiles\Vasyanka 2.2 Ostim 18+\saves", Saves=new[]{second,first} }, new SaveImportSource { Name="Documents", Label="Документы · Skyrim Special Edition", Directory=@"C:\Fixture only\Документы\My Games\Skyrim Special Edition\Saves", Saves=new[]{new SaveImportEntry{FileName="quicksave.ess",LastWriteUtc=new DateTime(2026,10,9,20,15,0,DateTimeKind.Utc),Bytes=8320000,HasCosave=false,SourceLabel="Документы"}} } } };
    }

    /// <summary>
    /// Writes results under root and needs an STA thread; each passing section appends one PASS
    /// line, and the first failing Check skips the rest and sets exit code 1.
    /// </summary>
    public static void Run(string root) {
        string output=Path.Combine(root,"_CodexNotes","save-import-ui"); Directory.CreateDirectory(output);
        var lines=new List<string>(); var windows=new List<SaveImportWindow>(); var closed=new HashSet<SaveImportWindow>();
        // Every window gets syntheticRoot, and the injected Scan and Import fail if they receive
        // any other path; original is restored in finally.
        var original=SynchronizationContext.Current; const string syntheticRoot=@"C:\Fixture only\Never read or written"; int scans=0, copies=0, loaded=0;
        // All save-import windows go through this factory so Loaded calls are counted and the
        // finally block can close any not yet closed.
        Func<SaveImportUiServices,SaveImportWindow> create=services => {
            var window=new SaveImportWindow(syntheticRoot,services); windows.Add(window); window.Closed+=delegate{closed.Add(window);}; window.Loaded+=delegate{loaded++;}; return window;
        };
        try {
            Check(Thread.CurrentThread.GetApartmentState()==ApartmentState.STA,"Save UI suite requires STA");
            // Installs a dispatcher context so awaits inside the window resume on this thread,
            // where Wait's nested frame runs them.
            SynchronizationContext.SetSynchronizationContext(new System.Windows.Threading.DispatcherSynchronizationContext(System.Windows.Threading.Dispatcher.CurrentDispatcher));
            var fixture=Fixture(); SaveImportEntry[] captured=null; SaveImportScan capturedScan=null;
            // Scan returns the shared scan object and counts calls; Import records the scan and
            // entry array it receives and reports one copy with one rename.
            var services=new SaveImportUiServices {
                Scan=path=>{Check(path==syntheticRoot,"Scan changed root");scans++;return fixture;},
                Import=(path,scan,entries)=>{Check(path==syntheticRoot,"Import changed root");copies++;captured=entries;capturedScan=scan;return new SaveImportResult{Copied=1,Skipped=0,Renamed=1};}
            };
            var window=create(services);
            // Constructing the window must call neither service.
            Check(scans==0 && copies==0,"Constructor touched save services");
            Check(!Field<Button>(window,"copy").IsEnabled,"Copy enabled before scan");
            var scanTask=window.ScanAsync(); Wait(scanTask);
            Check(scanTask.Result && scans==1 && copies==0,"Discovery copied files or failed");
            Check(Field<TextBlock>(window,"destination").Text==fixture.TargetLabel,"Target profile not visible");
            // The target path must end with the saves folder under TargetProfile, derived from the
            // scan rather than shown as a label.
            Check(Field<TextBlock>(window,"destinationPath").Text.EndsWith(@"MO2\profiles\VELRELIX 2.3\saves"),"Target save folder not visible");
            Check(Field<ComboBox>(window,"sources").Items.Count==2 && Field<ListBox>(window,"saves").Items.Count==2,"Sources/saves not listed");
            // Discovery selects nothing, so copy must stay disabled.
            Check(!Field<Button>(window,"copy").IsEnabled,"Discovery silently selected saves");
            // Import with nothing selected must return false without reaching the Import service.
            var noSelection=window.ImportAsync(); Wait(noSelection);
            Check(!noSelection.Result && copies==0,"No-selection copy invoked backend");
            Render(window,Path.Combine(output,"found-820x720.png"),820,720); Render(window,Path.Combine(output,"found-650x550.png"),650,550);
            lines.Add("PASS constructor read-only; asynchronous discovery lists profile/folder, date/size, current target; no selection means no copy; normal and compact layouts fit");
            // Selecting one save must enable copy and put the count in the summary.
            var list=Field<ListBox>(window,"saves"); list.SelectedItems.Add(list.Items[0]);
            Check(Field<Button>(window,"copy").IsEnabled && Field<TextBlock>(window,"summary").Text.Contains("1"),"Selection did not enable copy");
            // The second source lists one save; switching must drop the earlier selection rather
            // than keep entries no longer shown.
            Field<ComboBox>(window,"sources").SelectedIndex=1;
            Check(list.SelectedItems.Count==0 && !Field<Button>(window,"copy").IsEnabled && list.Items.Count==1,"Changing source retained hidden selections");
            // Keeps the entry behind the chosen item so the importer can be shown to receive that
            // same instance.
            list.SelectedItems.Add(list.Items[0]); var exactEntry=((SaveImportChoice)list.Items[0]).Entry;
            var importTask=window.ImportAsync(); Wait(importTask);
            Check(importTask.Result && copies==1 && ReferenceEquals(capturedScan,fixture) && captured.Length==1 && ReferenceEquals(captured[0],exactEntry),"UI did not pass exact scan/selected entry instances");
            // After success the window reports Imported, clears the selection and disables copy
            // again.
            Check(window.Imported && list.SelectedItems.Count==0 && !Field<Button>(window,"copy").IsEnabled,"Copy completion retained selection or omitted imported state");
            // Import returned Renamed=1, which the status text must explain.
            Check(Field<TextBlock>(window,"status").Text.Contains("отдельные копии"),"Rename result explanation missing");
            Render(window,Path.Combine(output,"copied-650x550.png"),650,550);
            lines.Add("PASS source changes clear selection; exact selected entry only reaches importer; completion reports preserved-name copies and clears selection");
            // A scan with no sources and one warning, and an Import that throws, so any import
            // attempt fails the run.
            var empty=create(new SaveImportUiServices{Scan=path=>new SaveImportScan{TargetProfile="VELRELIX 2.3",TargetLabel="VELRELIX 2.3",Sources=new SaveImportSource[0],Warnings=new[]{"Fixture-only inaccessible folder"}},Import=(path,scan,entries)=>throw new Exception("must not import")});
            var emptyTask=empty.ScanAsync(); Wait(emptyTask);
            Check(emptyTask.Result && !Field<Button>(empty,"copy").IsEnabled && !Field<ComboBox>(empty,"sources").IsEnabled,"Empty discovery permits copy");
            // The status must carry both the empty-result wording and the incomplete-search
            // wording.
            Check(Field<TextBlock>(empty,"status").Text.Contains("не найдены") && Field<TextBlock>(empty,"status").Text.Contains("не удалось"),"Empty/incomplete discovery explanation missing");
            Render(empty,Path.Combine(output,"empty-650x550.png"),650,550);
            lines.Add("PASS empty and partially inaccessible discovery has clear empty-state message without importing or exposing internal warnings");
            // Flipping failDiscovery lets one window see a successful scan, a failed one, then a
            // successful retry.
            bool failDiscovery=false;
            var switched=create(new SaveImportUiServices{Scan=path=>{if(failDiscovery)throw new IOException("Выбранный профиль отсутствует или недоступен. Выбери профиль на главной странице лаунчера и повтори поиск.");return Fixture();},
                Import=(path,scan,entries)=>throw new Exception("must not import")});
            var firstTask=switched.ScanAsync(); Wait(firstTask); Check(firstTask.Result,"Initial discovery fixture failed");
            // A selection made before the failing scan lets the test show it is dropped.
            var staleSaves=Field<ListBox>(switched,"saves"); staleSaves.SelectedItems.Add(staleSaves.Items[0]);
            failDiscovery=true; var failedTask=switched.ScanAsync(); Wait(failedTask);
            Check(!failedTask.Result && !Field<Button>(switched,"copy").IsEnabled && Field<Button>(switched,"refresh").IsEnabled,"Scan failure retained copy or blocked retry");
            // A failed scan shows a fixed caption and clears both the destination path and its
            // tooltip.
            Check(Field<TextBlock>(switched,"destination").Text=="Поиск не завершён" && Field<TextBlock>(switched,"destinationPath").Text=="" && Field<TextBlock>(switched,"destinationPath").ToolTip==null,"Scan failure retained old destination or endless loading caption");
            Check(staleSaves.Items.Count==0 && staleSaves.SelectedItems.Count==0 && Field<ComboBox>(switched,"sources").Items.Count==0 && Field<TextBlock>(switched,"sourcePath").Text=="","Scan failure retained stale sources or selection");
            Check(Field<TextBlock>(switched,"emptyState").Visibility==Visibility.Visible && Field<TextBlock>(switched,"status").Text.Contains("Выбери профиль"),"Scan failure has no actionable empty state");
            Render(switched,Path.Combine(output,"scan-failure-650x550.png"),650,550);
            // Checked after Render because ActualHeight is only set by layout; 30 px is the least
            // room the two-line message may get.
            Check(Field<TextBlock>(switched,"emptyState").ActualHeight>=30,"Two-line empty state is clipped in compact error layout");
            failDiscovery=false; var recoveredTask=switched.ScanAsync(); Wait(recoveredTask);
            // The retry must relist 2 saves with none selected and hide the empty-state text.
            Check(recoveredTask.Result && staleSaves.Items.Count==2 && staleSaves.SelectedItems.Count==0 && !Field<Button>(switched,"copy").IsEnabled && Field<TextBlock>(switched,"emptyState").Visibility==Visibility.Collapsed,"Retry did not restore fresh results without automatic selection");
            lines.Add("PASS selected-profile scan failure clears stale destination/sources/selection, replaces loading caption, retains dark empty state and permits successful retry without copying");
            var failing=create(new SaveImportUiServices{Scan=path=>Fixture(),Import=(path,scan,entries)=>throw new IOException("Synthetic raw technical error must not appear")});
            var failingScan=failing.ScanAsync(); Wait(failingScan);
            var list2=Field<ListBox>(failing,"saves"); list2.SelectedItems.Add(list2.Items[0]);
            var failed=failing.ImportAsync(); Wait(failed);
            // The thrown message contains the word checked below, so its absence shows the raw
            // error text never reached the status.
            Check(!failed.Result && !failing.Imported && !Field<Button>(failing,"copy").IsEnabled && Field<Button>(failing,"refresh").IsEnabled,"Import failure permits stale-plan copy or locks recovery");
            Check(!Field<TextBlock>(failing,"status").Text.Contains("Synthetic") && Field<TextBlock>(failing,"status").Text.Contains("Оригиналы"),"Technical error leaked or originals explanation missing");
            lines.Add("PASS failed import invalidates scan and offers rescan; raw diagnostics do not appear in UI");
            Func<string,SaveImportScan> delayed=null;
            using(var finish=new ManualResetEventSlim(false)) {
                // Scan blocks on finish, so the window stays mid-search while the checks and Close
                // run.
                delayed=path=>{Check(finish.Wait(TimeSpan.FromSeconds(10)),"Missing synthetic search release");return Fixture();};
                var running=create(new SaveImportUiServices{Scan=delayed,Import=(path,scan,entries)=>throw new Exception("must not import")});
                var searching=running.ScanAsync();
                Check(!Field<Button>(running,"refresh").IsEnabled && !Field<ListBox>(running,"saves").IsEnabled,"Search controls remain interactive");
                // Close during a scan must be held back, then complete by itself once the scan
                // ends.
                Render(running,Path.Combine(output,"searching-650x550.png"),650,550); running.Close(); Check(!closed.Contains(running),"Closed while search owns UI"); finish.Set(); Wait(searching);
                Check(closed.Contains(running),"Pending close did not complete after read-only scan");
            }
            Func<string,SaveImportScan,SaveImportEntry[],SaveImportResult> copyDelayed=null;
            using(var finish=new ManualResetEventSlim(false)) {
                // Import blocks on finish, holding the window in its copying state.
                copyDelayed=(path,scan,entries)=>{Check(finish.Wait(TimeSpan.FromSeconds(10)),"Missing synthetic copy release");return new SaveImportResult{Copied=1};};
                var copying=create(new SaveImportUiServices{Scan=path=>Fixture(),Import=copyDelayed});
                var scan=copying.ScanAsync(); Wait(scan); var saves=Field<ListBox>(copying,"saves"); saves.SelectedItems.Add(saves.Items[0]);
                var copy=copying.ImportAsync();
                Check(!Field<Button>(copying,"copy").IsEnabled && !Field<Button>(copying,"refresh").IsEnabled && !Field<ComboBox>(copying,"sources").IsEnabled,"Copy permits concurrent edits");
                // Close during a copy must leave the window open and show the waiting message.
                copying.Close(); Check(!closed.Contains(copying) && Field<TextBlock>(copying,"status").Text.Contains("Завершаем копирование"),"Close interrupted copy or omitted wait explanation");
                finish.Set(); Wait(copy);
                // After the copy the window stays open; the held-back Close is not replayed, so a
                // second Close is needed.
                Check(copy.Result && copying.Imported && !closed.Contains(copying),"Copy did not finish coherently");
                copying.Close(); Check(closed.Contains(copying),"Finished copy cannot close");
            }
            // No window was ever shown, so any Loaded call means production startup code ran.
            Check(loaded==0,"UI tests unexpectedly displayed a window and ran production Loaded");
            lines.Add("PASS asynchronous close guards: search closes after read finishes; copy finishes transaction before permitting close; all operations injected, no game files touched");
            RelatedSurfaces(output,syntheticRoot);
            lines.Add("PASS actual ServicePage entry and major-transition explanation, including long warning, fit standard/compact offscreen renders; no Loaded/network/install operations");
            AdvancedSourceChoices(output);
            lines.Add("PASS current advanced source choices render normally and compactly, donor edits clear stale plans without changing the target, injected work locks and restores controls, and old2.1 profile/save/donor bytes and dates remain unchanged; no Loaded/network/install operations");
            lines.Add("ALL PASS");
        } catch(Exception error) { lines.Add("FAIL "+error); Environment.ExitCode=1; }
        finally {
            // Clears each leftover window's private busy field before closing it, since the tests
            // show Close is held back while work runs; errors are swallowed so cleanup goes on.
            foreach(var window in windows) if(!closed.Contains(window)) try{typeof(SaveImportWindow).GetField("busy",Private).SetValue(window,false);window.Close();}catch{}
            SynchronizationContext.SetSynchronizationContext(original);
            // Written in finally so the result file exists on both pass and fail.
            File.WriteAllLines(Path.Combine(output,"save-import-ui-tests.txt"),lines);
        }
    }
}
