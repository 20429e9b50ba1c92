/*
 * Drives the launcher's completion window and service page through scripted scenarios on the
 * calling STA thread without ever showing them, asserting on private state read by reflection and
 * writing a PASS/FAIL report. Run creates every DistributionWindow through one factory that
 * records it and tracks its Closed and Loaded events. Each window is driven with Complete,
 * simulated clicks, Close and the private Job method, and the test then checks CompletedRoot,
 * RestartRoot, control states and texts. Layout, Fits and Save lay out content at fixed sizes and
 * write PNG renders, and a later block builds a ready installation so launch clicks go through the
 * real readiness checks. The finally block closes leftover windows, restores the synchronization
 * context and writes the report even after a failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Threading;

static class LauncherEntryUiTests {
  /// <summary>
  /// Private instance members are the only ones the reflection helpers below look up.
  /// </summary>
  const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
  /// <summary>
  /// Every failed assertion throws, so Run stops at the first failure; the catch block records it
  /// and sets exit code 1.
  /// </summary>
  static void Check(bool value, string message) { if (!value) throw new Exception(message); }
  /// <summary>
  /// An absent or misspelled name makes GetField return null, so the call throws instead of quietly
  /// returning a default.
  /// </summary>
  static T Field<T>(DistributionWindow window,string name) { return (T)typeof(DistributionWindow).GetField(name,Private).GetValue(window); }
  /// <summary>
  /// Writes a private field directly; the scenarios use it to force the committing and working
  /// flags.
  /// </summary>
  static void Set(DistributionWindow window,string name,object value) { typeof(DistributionWindow).GetField(name,Private).SetValue(window,value); }
  /// <summary>
  /// Asserts the locked completed state: no fields named newGame or standardProfile exist, all
  /// eight listed editing controls are disabled, apply, rollback and pause are collapsed, launch is
  /// both enabled and visible, and the location editor is collapsed.
  /// </summary>
  static void Locked(DistributionWindow window) { foreach (string field in new[] { "newGame", "standardProfile" }) Check(typeof(DistributionWindow).GetField(field,Private) == null,"Removed manual profile control returned: " + field); foreach (string name in new[] { "folder", "choose", "gameFolder", "chooseGame", "inspect", "apply", "rollback", "settings" }) Check(!Field<UIElement>(window,name).IsEnabled,"Completed window permits action: " + name); foreach (string name in new[] { "apply", "rollback", "pause" }) Check(Field<UIElement>(window,name).Visibility == Visibility.Collapsed,"Completed window still shows action: " + name); Check(Field<Button>(window,"launch").IsEnabled && Field<Button>(window,"launch").Visibility == Visibility.Visible,"Completed window lacks enabled launch action"); Check(Field<FrameworkElement>(window,"locationEditor").Visibility == Visibility.Collapsed,"Completed target editor still visible"); }
  /// <summary>
  /// Lays out the content tree at an exact size without showing the window; measure, arrange and
  /// update run three times so size-dependent content gets further passes before any bounds are
  /// read.
  /// </summary>
  static void Layout(Window window,int width,int height) { var root = (FrameworkElement)window.Content; for (int i=0;i<3;i++) { root.Measure(new Size(width,height)); root.Arrange(new Rect(0,0,width,height)); root.UpdateLayout(); } }
  /// <summary>
  /// Maps the element's own rectangle into the ancestor's coordinates, giving where it lands inside
  /// the laid-out content.
  /// </summary>
  static Rect Bounds(FrameworkElement item,FrameworkElement ancestor) { return item.TransformToAncestor(ancestor).TransformBounds(new Rect(item.RenderSize)); }
  /// <summary>
  /// Requires a box larger than one pixel each way inside the viewport, with one pixel of slack per
  /// edge; at 940 by 835 a right edge of 940.6 passes, 942 fails, and a box 1 pixel wide fails.
  /// </summary>
  static void Fits(FrameworkElement item,FrameworkElement ancestor,int width,int height,string label) { var r = Bounds(item,ancestor); Check(r.Width>1 && r.Height>1 && r.Left>=-1 && r.Top>=-1 && r.Right<=width+1 && r.Bottom<=height+1,label + " outside rendered viewport: " + r); }
  /// <summary>
  /// Renders at 96 DPI so bitmap pixels match layout units; the window background is drawn first
  /// because only the content element is rendered, and areas it leaves empty would otherwise stay
  /// transparent.
  /// </summary>
  static void Save(Window window,string path,int width,int height) { var bitmap=new System.Windows.Media.Imaging.RenderTargetBitmap(width,height,96,96,PixelFormats.Pbgra32); var drawing=new DrawingVisual(); using (var c=drawing.RenderOpen()) c.DrawRectangle(window.Background,null,new Rect(0,0,width,height)); bitmap.Render(drawing); bitmap.Render((FrameworkElement)window.Content); var encoder=new System.Windows.Media.Imaging.PngBitmapEncoder(); encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap)); using(var output=System.IO.File.Create(path)) encoder.Save(output); }
  static void RenderUpdate(DistributionWindow window,string path,int width,int height) {
    // The extra UpdateLayout after BringIntoView makes the bounds checked by Fits reflect any
    // scrolling it caused.
    Layout(window,width,height); window.progressView.BringIntoView(); ((FrameworkElement)window.Content).UpdateLayout();
    var root=(FrameworkElement)window.Content;
    Fits(Field<Button>(window,"launch"),root,width,height,"Restart button");
    Fits(window.progressView.Title,root,width,height,"Completion title");
    Fits(window.progressView.Hint,root,width,height,"Restart explanation");
    // The hint must contain the close-time phrase here; the other-root scenario asserts the same
    // phrase is absent.
    Check(window.progressView.Title.Text == "Установка завершена" && window.progressView.Hint.Text.Contains("При закрытии"),"Completion render lacks restart explanation");
    Save(window,path,width,height);
  }
  /// <summary>
  /// Invokes the window's private Job through reflection with a fixed operation title; the
  /// scenarios expect its result to be true on success and false on failure or cancellation.
  /// </summary>
  static System.Threading.Tasks.Task<bool> Job(DistributionWindow window,Action<CancellationToken> work,Action complete) { return (System.Threading.Tasks.Task<bool>)typeof(DistributionWindow).GetMethod("Job",Private).Invoke(window,new object[] { "Проверка файлов",work,complete }); }
  /// <summary>
  /// Creates missing parent folders first, so nested relative paths such as MO2/ModOrganizer.ini
  /// can be written into an empty root.
  /// </summary>
  static void Put(string root,string relative,string text){ var path=FileTransaction.Within(root,relative); System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)); System.IO.File.WriteAllText(path,text); }
  /// <summary>
  /// Builds an installation under root that satisfies the layout markers, records the same selected
  /// profile in the ini and the notes file, adds the shared fixture from LauncherHostTests, and
  /// copies the running test assembly in as the installed executable so readiness checks validate a
  /// real managed file.
  /// </summary>
  static void ReadyFixture(string root,string fixtureRoot){ const string profile="IxleZo - Entry UI test"; Put(root,"SkyrimSE.exe","Fixture marker; never executed"); Put(root,"MO2/ModOrganizer.ini","[General]\r\nselected_profile=@ByteArray("+profile+")\r\n"); Put(root,"_CodexNotes/launcher-profile.txt",profile); LauncherHostTests.OfficialFixture(root,fixtureRoot,profile); System.IO.File.Copy(System.Reflection.Assembly.GetExecutingAssembly().Location,System.IO.Path.Combine(root,"WELBELIO.exe")); }
  /// <summary>
  /// Waits by pushing a nested dispatcher frame instead of blocking, so callbacks queued to this
  /// thread keep running; a 20 ms timer ends the frame once the task completes or 15 seconds pass,
  /// and the final Check turns a timeout into a failure.
  /// </summary>
  static void Wait(System.Threading.Tasks.Task task){ if(task.IsCompleted)return; var frame=new DispatcherFrame(); var deadline=DateTime.UtcNow.AddSeconds(15); var timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(20)}; timer.Tick+=(s,e)=>{ if(task.IsCompleted || DateTime.UtcNow>=deadline){ timer.Stop(); frame.Continue=false; } }; try{ timer.Start(); Dispatcher.PushFrame(frame); } finally { timer.Stop(); } Check(task.IsCompleted,"Isolated UI operation exceeded 15 seconds"); }
  /// <summary>
  /// Must run on an STA thread; root receives the report folder, the report file and a uniquely
  /// named fixture folder.
  /// </summary>
  public static void Run(string root) {
    var notes=System.IO.Path.Combine(root,"_CodexNotes");
    var reportDir=System.IO.Path.Combine(notes,"entry-ui");
    System.IO.Directory.CreateDirectory(reportDir);
    // A fresh GUID-named fixture folder keeps runs apart; nothing creates it before the
    // ready-fixture step, which the existence check just before that step relies on.
    var fixtureRoot=System.IO.Path.Combine(reportDir,"fixture-"+Guid.NewGuid().ToString("N"));
    var current=System.IO.Path.GetFullPath(System.IO.Path.Combine(fixtureRoot,"Current"));
    var notCurrent=System.IO.Path.GetFullPath(System.IO.Path.Combine(fixtureRoot,"Other"));
    var report=new List<string>();
    var windows=new List<Window>();
    // Tracking closed windows lets assertions tell whether Close really closed a window or held it
    // open, and lets cleanup skip them.
    var closed=new HashSet<Window>();
    var previousContext=SynchronizationContext.Current;
    // Counts Loaded events across every created window; it must stay zero, showing no window was
    // shown.
    int loaded=0;
    // Factory for every DistributionWindow: registers it for cleanup, hooks Closed and Loaded, and
    // sets Owner only when one is given, since the standalone case passes null.
    Func<string,Window,DistributionWindow> create=(target,owner) => {
      var window=new DistributionWindow(target); windows.Add(window);
      window.Closed += (s,e) => closed.Add(window); window.Loaded += (s,e) => loaded++;
      if(owner!=null) window.Owner=owner; return window;
    };
    try {
      Check(Thread.CurrentThread.GetApartmentState()==ApartmentState.STA,"Run UI tests on an STA thread");
      // Installs a dispatcher synchronization context on this thread so async work started by Job
      // can post back here; the previous context is restored in finally.
      SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher));
      // Off-screen 1x1 owner that is never shown; EnsureHandle gives it a native handle without
      // showing it or raising Loaded.
      var owner=new Window { Width=1,Height=1,Left=-10000,Top=-10000,ShowInTaskbar=false,ShowActivated=false };
      windows.Add(owner); owner.Closed+=(s,e)=>closed.Add(owner); new WindowInteropHelper(owner).EnsureHandle();
      var completed=create(current,owner);
      // Complete receives the finished root, a warning text and a restored flag, as the restored
      // scenario shows; here it completes the window's own root.
      completed.Complete(current,"",false);
      Check(completed.CompletedRoot==current && completed.RestartRoot==null,"Completion did not capture target, or requested restart before closing");
      Check(Field<Button>(completed,"launch").Content.ToString()=="Перезапустить лаунчер","Current-root completion does not offer restart");
      // Renders at a normal and a compact size, and both must fit the launch button, title and
      // hint.
      Locked(completed); RenderUpdate(completed,System.IO.Path.Combine(reportDir,"update-complete-940x835.png"),940,835); RenderUpdate(completed,System.IO.Path.Combine(reportDir,"update-complete-760x705.png"),760,705);
      // Typing other paths into the editors after completion must not change the captured root or
      // create a plan.
      Field<TextBox>(completed,"folder").Text=notCurrent;
      Field<TextBox>(completed,"gameFolder").Text=notCurrent;
      Check(completed.CompletedRoot==current && completed.RestartRoot==null && Field<DistributionPlan>(completed,"plan")==null,"Editing controls changed the captured completed target");
      Locked(completed);
      // Closing after completing the window's own root is what sets RestartRoot to the captured
      // root.
      completed.Close();
      Check(closed.Contains(completed) && completed.RestartRoot==current,"X/Close on the current installation does not request its captured root");
      report.Add("PASS current installation: completion captures root; restart waits for Close; normal and compact renders; controls locked; later text edits cannot redirect restart");
      // A window for the current root completing a different root must offer an open action, no
      // restart hint and no restart root.
      var other=create(current,owner);
      other.Complete(notCurrent,"",false);
      Locked(other);
      Check(Field<Button>(other,"launch").Content.ToString()=="Открыть лаунчер","Other-root completion mislabels open as restart");
      Check(!other.progressView.Hint.Text.Contains("При закрытии"),"Other-root completion promises an automatic owner restart");
      other.Close();
      Check(closed.Contains(other) && other.CompletedRoot==notCurrent && other.RestartRoot==null,"Closing another installation redirects the owner");
      // Without an owner, closing must not request a restart even though the roots match.
      var standalone=create(current,null);
      standalone.Complete(current,"",false);
      Locked(standalone);
      standalone.Close();
      Check(closed.Contains(standalone) && standalone.RestartRoot==null,"Standalone installer requests owner restart on Close");
      // The window root carries a trailing separator and completion uses an upper-case form; they
      // must count as one installation, and RestartRoot keeps the form passed to Complete.
      var caseInsensitive=create(current+System.IO.Path.DirectorySeparatorChar,owner);
      caseInsensitive.Complete(current.ToUpperInvariant(),"",false);
      caseInsensitive.Close();
      Check(caseInsensitive.RestartRoot==current.ToUpperInvariant(),"Equivalent case/trailing-separator root not recognized");
      report.Add("PASS X/Close: different installation and standalone never request automatic restart; equivalent Windows root paths do");
      var restored=create(current,owner);
      // Restored flag plus warning: the title switches to the restored text, the warning appears
      // in details, and restart is still requested.
      restored.Complete(current,"Fixture shortcut warning: installation remains successful.",true);
      Check(restored.progressView.Title.Text=="Предыдущая версия восстановлена" && Field<TextBlock>(restored,"details").Text.Contains("Fixture shortcut warning"),"Restored completion or nonfatal warning missing");
      Locked(restored); restored.Close();
      Check(restored.RestartRoot==current,"Restored current installation does not request restart");
      var readinessFailure=create(current,owner);
      readinessFailure.Complete(current,"",false);
      // Raises Click directly because the window is never shown; the current root has no
      // installation files, so launch must fail readiness, keep the window open and explain the
      // blocker.
      Field<Button>(readinessFailure,"launch").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
      Check(!closed.Contains(readinessFailure) && readinessFailure.CompletedRoot==current && readinessFailure.RestartRoot==null,"Explicit restart closed on an unready installation");
      Check(Field<TextBlock>(readinessFailure,"status").Text.Contains("не готова"),"Unready explicit restart does not explain its blocker");
      Locked(readinessFailure);
      readinessFailure.Close();
      report.Add("PASS restored completion requests restart; nonfatal warning retained; explicit launch validates readiness and stays open on failure without starting a process");
      // Success through the real Job: the completion callback enters the completed state and the
      // job's cleanup afterwards must leave the controls locked.
      DistributionWindow finished=create(current,owner);
      var success=Job(finished,stop=>{},() => finished.Complete(current,"",false));
      Wait(success);
      Check(success.Result && finished.CompletedRoot==current,"Successful async callback did not enter completed state");
      Locked(finished); finished.Close();
      Check(finished.RestartRoot==current,"Async completion lost restart state");
      report.Add("PASS actual successful asynchronous callback: final job cleanup keeps completed controls locked and restart available");
      // Shared across the failure, cancellation and commit scenarios; only the commit scenario may
      // raise it, to 1.
      int completions=0;
      var errorWindow=create(current,owner);
      // Work that throws an IOException must yield false, skip the callback and show the failure
      // title with launch disabled.
      var failed=Job(errorWindow,stop=>{ throw new System.IO.IOException("Fixture-only operation failure"); },() => completions++);
      Wait(failed);
      Check(!failed.Result && completions==0 && errorWindow.CompletedRoot==null && errorWindow.RestartRoot==null,"Failed operation entered successful completion state");
      Check(errorWindow.progressView.Title.Text=="Не удалось завершить операцию" && !Field<Button>(errorWindow,"launch").IsEnabled,"Failed operation offers launch or lacks failure status");
      errorWindow.Close();
      Check(closed.Contains(errorWindow) && errorWindow.RestartRoot==null,"Failed update requests restart when closed");
      report.Add("PASS actual asynchronous failure: success callback skipped; error state has no completed/restart root and no launch action");
      var checkWindow=create(current,owner);
      // Work that blocks until its token is cancelled and then throws, so it ends only when Close
      // cancels it.
      var active=Job(checkWindow,stop=>{ stop.WaitHandle.WaitOne(); stop.ThrowIfCancellationRequested(); },() => completions++);
      // Close while work is active must cancel the token but leave the window open; after the
      // paused state appears, a second Close closes it.
      checkWindow.Close();
      Check(!closed.Contains(checkWindow) && Field<CancellationTokenSource>(checkWindow,"cancellation").IsCancellationRequested,"Closing active check neither cancels nor keeps its window open");
      Check(checkWindow.CompletedRoot==null && checkWindow.RestartRoot==null,"Working operation is marked completed");
      Wait(active);
      Check(!active.Result && completions==0 && checkWindow.progressView.Title.Text=="Приостановлено","Closing check does not produce paused state");
      checkWindow.Close();
      Check(closed.Contains(checkWindow) && checkWindow.RestartRoot==null,"Paused check requests restart on Close");
      report.Add("PASS active check: Close requests cancellation and remains open; paused operation can close without restart");
      Action<CancellationToken> releaseCommit=null;
      // The work waits on this event for at most 10 seconds, below Wait's 15-second limit, so a
      // missing release fails inside the job rather than in Wait.
      using(var commitRelease=new ManualResetEventSlim(false)) {
        var finishing=create(current,owner);
        releaseCommit=stop=>{ if(!commitRelease.Wait(TimeSpan.FromSeconds(10))) throw new TimeoutException("Isolated commit release missing"); };
        var finishingTask=Job(finishing,releaseCommit,() => completions++);
        // Forces the private committing flag to simulate the commit phase while the work is still
        // waiting.
        Set(finishing,"committing",true);
        finishing.Close();
        // During commit, Close must neither close the window nor cancel the token, only show the
        // finishing status.
        Check(!closed.Contains(finishing) && !Field<CancellationTokenSource>(finishing,"cancellation").IsCancellationRequested,"Close interrupted a committing operation");
        Check(finishing.CompletedRoot==null && finishing.RestartRoot==null && Field<TextBlock>(finishing,"status").Text=="Завершаем установку…","Commit close guard claims completed or omits wait explanation");
        // Releasing the work lets the job succeed and raises completions to 1; since nothing
        // called Complete, the later Close still requests no restart.
        commitRelease.Set(); Wait(finishingTask); Check(finishingTask.Result && completions==1,"Isolated commit did not complete");
        finishing.Close(); Check(closed.Contains(finishing) && finishing.RestartRoot==null,"Operation without Complete requests restart");
      }
      report.Add("PASS commit guard: Close waits without cancellation; finishing a generic operation never fabricates installation completion");
      // The main window from Assets is tracked like the others so cleanup closes it if an
      // assertion fails first.
      var service=Assets.Window();
      windows.Add(service); service.Closed+=(s,e)=>closed.Add(service);
      // Hiding the other pages and marking the maintenance nav leaves only the service page to lay
      // out and render.
      foreach (var page in new[] {"HomePage","SettingsPage","ModsPage","CharacterPage","ControlsPage","GameplayPage","AboutPage","SetupPage","MaintenancePage","SettingsHeader"}) ((UIElement)service.FindName(page)).Visibility=Visibility.Collapsed;
      ((UIElement)service.FindName("ServicePage")).Visibility=Visibility.Visible;
      ((Button)service.FindName("NavHome")).Tag=null; ((Button)service.FindName("NavMaintenance")).Tag="selected";
      ((System.Windows.Controls.Image)service.FindName("BrandMark")).Source=Assets.Picture("mark.png");
      var shortcutRepair=(Button)service.FindName("RestoreLauncherShortcut");
      // Checks both the automation name and the two text lines inside the button, so the action is
      // readable on screen and to accessibility tools.
      Check(shortcutRepair!=null && System.Windows.Automation.AutomationProperties.GetName(shortcutRepair)=="Восстановить ярлык лаунчера","Service shortcut action lacks accessible name");
      var shortcutContent=(StackPanel)shortcutRepair.Content;
      Check(shortcutContent.Children.OfType<TextBlock>().Any(t => t.Text=="Восстановить ярлык") && shortcutContent.Children.OfType<TextBlock>().Any(t => t.Text.Contains("рабочем столе") && t.Text.Contains("установленного")),"Service shortcut destination/scope explanation missing");
      Layout(service,1160,780); shortcutRepair.BringIntoView(); ((FrameworkElement)service.Content).UpdateLayout();
      Fits(shortcutRepair,(FrameworkElement)service.Content,1160,780,"Restore shortcut service row");
      Save(service,System.IO.Path.Combine(reportDir,"service-restore-shortcut-1160x780.png"),1160,780);
      service.Close();
      // Neither the completion windows nor the service window may have raised Loaded, and the
      // fixture folder must not exist before the ready-fixture step.
      Check(loaded==0,"Update window unexpectedly raised Loaded and may have configured runtime services");
      Check(!System.IO.Directory.Exists(fixtureRoot),"UI tests wrote installation fixture files unexpectedly");
      report.Add("PASS service page uses embedded XAML only: repair action has readable text/accessibility and fits rendered viewport; repair never invoked");
      var readyRoot=System.IO.Path.GetFullPath(System.IO.Path.Combine(fixtureRoot,"Ready installed launcher"));
      // The second argument is the suite root, used by the shared fixture, while the ready
      // installation lives inside the fixture folder.
      ReadyFixture(readyRoot,root);
      // Guards the positive cases: an unusable fixture would make the launch clicks below fail for
      // an unrelated reason.
      Check(LauncherHost.CanUseInstalledLauncher(readyRoot),"Positive button fixture is not ready");
      // Whether the window's own root is the ready root or another one, launch on a ready
      // completed root must close the window with the captured root, even after the folder text
      // changes.
      foreach (var targetRoot in new[] { readyRoot,current }) {
        var window=create(targetRoot,owner);
        window.Complete(readyRoot,"",false);
        Field<System.Windows.Controls.TextBox>(window,"folder").Text=notCurrent;
        Field<Button>(window,"launch").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Check(closed.Contains(window) && window.RestartRoot==readyRoot,"Owner launch button did not close with captured ready target");
      }
      // Each marker alone makes IsReady return false, so launch must stay open, set no restart
      // root and report an unfinished state; deleting the marker afterwards keeps the next
      // iteration to one marker.
      foreach (var pendingName in new[] {".velrelix-update/pending.json",".velrelix-update/setup-pending.json"}) {
        Put(readyRoot,pendingName,"Fixture pending marker");
        var pendingLaunch=create(current,owner);
        pendingLaunch.Complete(readyRoot,"",false);
        Field<Button>(pendingLaunch,"launch").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Check(!closed.Contains(pendingLaunch) && pendingLaunch.RestartRoot==null && Field<TextBlock>(pendingLaunch,"status").Text.Contains("не завершено"),"Explicit launch bypasses pending recovery: "+pendingName);
        pendingLaunch.Close();
        System.IO.File.Delete(FileTransaction.Within(readyRoot,pendingName));
      }
      // Loaded is checked again after the real launch clicks.
      Check(loaded==0,"Positive fixture unexpectedly showed an update window");
      report.Add("PASS actual owner launch button: same/different installation closes with captured ready root, validates real branded EXE, rejects update/setup pending markers; Owner branch never starts a process");
      report.Add("PASS isolation: no update window shown/Loaded; only explicit readiness fixtures and reports written under _CodexNotes/entry-ui; no shortcut writer or launcher process invoked");
      report.Add("LIMIT: tests request restart only; parent shutdown/mutex release and actual new-process launch are not exercised by this UI suite; a release smoke test is required");
      report.Add("ALL PASS");
    } catch (Exception error) {
      // The exception text becomes the report's FAIL line, and exit code 1 marks the run as
      // failed.
      report.Add("FAIL "+error);
      Environment.ExitCode=1;
    } finally {
      // Closes any window still open, newest first so owned windows close before their owner; a
      // DistributionWindow first has its token cancelled and working flag cleared, because the
      // active-check scenario shows an active job holds Close open. Cleanup errors are reported
      // without stopping the loop.
      foreach (var window in windows.AsEnumerable().Reverse()) if (!closed.Contains(window)) { try { if (window is DistributionWindow restore) { var cancellation=Field<CancellationTokenSource>(restore,"cancellation"); if (cancellation!=null) cancellation.Cancel(); Set(restore,"working",false); } window.Close(); } catch (Exception error) { report.Add("CLEANUP FAIL "+error.Message); Environment.ExitCode=1; } }
      SynchronizationContext.SetSynchronizationContext(previousContext);
      // Written in finally so the report exists after both a pass and a failure.
      System.IO.File.WriteAllLines(System.IO.Path.Combine(notes,"launcher-entry-ui-tests.txt"),report);
    }
  }
}
