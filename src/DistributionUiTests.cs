/*
 * Self-test for the installer's rate meter and WPF distribution window, run against a given root
 * folder. Each Check throws on the first failed expectation, and Run catches it, so the first
 * failure ends the run. The tests drive the window mostly through reflection on its private fields
 * and methods. Several tests start the real async Job and pump a nested dispatcher frame until it
 * settles. Render snapshots the window at normal and compact sizes into PNGs. Pass lines
 * accumulate in results and are written, with a final verdict, to a text file in the notes folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

internal static class DistributionUiTests {
 /// <summary>
 /// Assertion helper: the label becomes the exception message, which ends up in the FAIL line of
 /// the results file.
 /// </summary>
 static void Check(bool ok,string label){ if(!ok)throw new Exception(label); }
 /// <summary>
 /// Lays out the window content at an explicit size without showing the window, verifies the
 /// progress view is usable, then writes a PNG snapshot.
 /// </summary>
 static void Render(Window window,string path,int width,int height){
  FrameworkElement content=(FrameworkElement)window.Content;
  content.Measure(new System.Windows.Size(width,height));
  content.Arrange(new System.Windows.Rect(0,0,width,height));
  content.UpdateLayout();
  // The cast assumes a DistributionWindow, and it reads that window's internal progressView field
  // directly.
  DistributionProgressView progress=((DistributionWindow)window).progressView;
  progress.BringIntoView();
  content.UpdateLayout();
  // Maps the progress view's own rectangle into content coordinates, so the horizontal check
  // catches a view pushed past the right edge at compact widths.
  System.Windows.Rect bounds=progress.TransformToAncestor(content).TransformBounds(new System.Windows.Rect(progress.RenderSize));
  Check(bounds.Left>=0 && bounds.Right<=width,"progress outside horizontal viewport");
  // Only one percentage block is visible at a time: the single-bar Percent or the dual-meter
  // DownloadPercent. Whichever is shown must have non-zero height.
  Check((progress.Percent.Visibility==Visibility.Visible?progress.Percent.ActualHeight:progress.DownloadPercent.ActualHeight)>0 && progress.Title.ActualWidth>100,"progress title/percentage missing");
  RenderTargetBitmap bitmap=new RenderTargetBitmap(width,height,96,96,PixelFormats.Pbgra32);
  // Rendering only the content would leave the window's Background out of the bitmap, so that
  // brush is painted first as a separate visual.
  DrawingVisual background=new DrawingVisual();
  using(DrawingContext context=background.RenderOpen()) context.DrawRectangle(window.Background,null,new System.Windows.Rect(0,0,width,height));
  bitmap.Render(background);
  bitmap.Render(content);
  PngBitmapEncoder encoder=new PngBitmapEncoder();
  encoder.Frames.Add(BitmapFrame.Create(bitmap));
  using(FileStream output=File.Create(path)) encoder.Save(output);
 }
 public static void Run(string root){
  // All snapshots, recovery fixtures and the results file go under this notes folder inside root.
  string notes=Path.Combine(root,"_CodexNotes/inplace-update-20261009"); Directory.CreateDirectory(notes);
  List<string> results=new List<string>();
  try{
   DistributionRate rate=new DistributionRate();
   // With a single sample there is no interval yet, so the speed must be negative, meaning
   // unknown.
   rate.Observe(0,0); Check(rate.BytesPerSecond(1)<0,"speed shown before sufficient samples");
   rate.Observe(4,40L*1024*1024);
   // 40 MiB over 4 s gives 10 MiB/s, and 60 MiB remaining at that rate gives an ETA of 6 s.
   Check(Math.Abs(rate.BytesPerSecond(4)-10L*1024*1024)<1 && Math.Abs(rate.RemainingSeconds(4,60L*1024*1024)-6)<0.01,"measured speed or ETA wrong");
   // Seven seconds with no new sample must drop the speed to 0 and make the ETA negative, not keep
   // reporting 10 MiB/s.
   Check(rate.BytesPerSecond(11)==0 && rate.RemainingSeconds(11,60L*1024*1024)<0,"stalled download retains optimistic ETA");
   rate.Observe(12,120L*1024*1024); Check(rate.BytesPerSecond(12)>0,"restarted stream has no speed");
   // A byte counter that goes backwards, from 120 MiB to 0, must clear the rate rather than
   // produce a negative or huge speed.
   rate.Observe(13,0); Check(rate.BytesPerSecond(13)<0,"counter reset creates fake speed");
   rate.Reset(); rate.Observe(0,0); rate.Observe(5,0);
   // Time passing with zero bytes, as when files come from a local cache, must report 0 speed and
   // no ETA.
   Check(rate.BytesPerSecond(5)==0 && rate.RemainingSeconds(5,1000)<0,"cached files interpreted as network traffic");
   // The time drops from 5 to 4, which must restart measurement.
   rate.Observe(4,100); Check(rate.BytesPerSecond(4)<0,"backwards clock not reset");
   rate.Reset(); Check(rate.BytesPerSecond(100)<0,"rate survives new operation");
   results.Add("PASS rate: measured wire bytes, warm-up, ETA, network stall, cache-only stage, reset and monotonic-clock guard");
   // Installs a dispatcher synchronization context so the async Job's continuations come back to
   // this thread, where the nested frames below pump them.
   System.Threading.SynchronizationContext.SetSynchronizationContext(new System.Windows.Threading.DispatcherSynchronizationContext(System.Windows.Threading.Dispatcher.CurrentDispatcher));
   AccessUiTests.Run(results);
   DistributionWindow window=new DistributionWindow(@"C:\Games\WelbeLio");
   DistributionProgressView progress=window.progressView;
   // Private instance fields and methods of DistributionWindow are reached through these flags
   // throughout the rest of the run.
   BindingFlags flags=BindingFlags.Instance|BindingFlags.NonPublic;
   Check(((Button)typeof(DistributionWindow).GetField("inspect",flags).GetValue(window)).Content.ToString()=="Полная проверка файлов","full verification action missing");
   foreach(string fullPhase in new[]{"Быстрая проверка файлов","Полная проверка файлов","Первая проверка файлов"}){
    progress.Show(new DistributionProgress(fullPhase,"MO2/mods/Fixture/texture.dds",1,2));
    // Every scan variant must stay at step 0 with a determinate bar. With 1 of 2 done, the percent
    // must read "50,0%", using a comma decimal separator.
    Check(DistributionProgressView.Step(fullPhase)==0 && !progress.Bar.IsIndeterminate && progress.Percent.Text=="50,0%","scan mode misrepresented as installation");
   }
   Check(progress.Hint.Text.Contains("Первый проход"),"first verification cost not explained");
   progress.Show(new DistributionProgress("Быстрая проверка файлов","MO2/mods/Fixture/texture.dds",1,2));
   Render(window,Path.Combine(notes,"installer-fast-verification.png"),940,835);
   progress.Show(new DistributionProgress("Полная проверка файлов","MO2/mods/Fixture/texture.dds",1,2));
   Render(window,Path.Combine(notes,"installer-full-verification.png"),760,705);
   progress.Reset("Нажми «Начать».");
   results.Add("PASS explicit full verification action; fast, full and initial scan stay in verification step with distinct explanations and WPF renders");
   // The window must no longer have the manual profile fields; a null from GetField proves each is
   // absent.
   Check(typeof(DistributionWindow).GetField("newGame",flags)==null &&
    typeof(DistributionWindow).GetField("standardProfile",flags)==null,"manual profile controls remain");
   Check(progress.More.Visibility==Visibility.Collapsed,"empty details visible on first screen");
   progress.Begin("Проверка файлов");
   Check(progress.More.Visibility==Visibility.Visible,"working details missing");
   progress.Technical.Text="previous target fixture";
   progress.More.IsExpanded=true;
   // ResetSelection is what a folder change calls, so any stale details text or expanded state
   // left by the previous target must be cleared.
   typeof(DistributionWindow).GetMethod("ResetSelection",flags).Invoke(window,null);
   Check(progress.More.Visibility==Visibility.Collapsed && !progress.More.IsExpanded && progress.Technical.Text.Length==0 && progress.Elapsed.Text.Length==0,"new folder retains prior progress/details");
   // Access state switches the hint between a first-run prompt for a code and an activated
   // message.
   window.SetAccessState(false);
   Check(progress.Hint.Text.Contains("код доступа"),"first-run code prompt not explained");
   window.SetAccessState(true);
   Check(!progress.Hint.Text.Contains("попросим код"),"activated state still promises code prompt");
   results.Add("PASS first-screen details hidden; data reveals details; selection reset clears stale data; first-run and activated guidance differ");
   // Calls the private Job(phase, work, done) and keeps its Task<bool>, which reports whether the
   // work finished and the done callback should count as success.
   Task<bool> jobResult=null;Action<string,Action<CancellationToken>,Action> startJob=(phase,work,done)=>{
    jobResult=(Task<bool>)typeof(DistributionWindow).GetMethod("Job",flags).Invoke(window,new object[]{phase,work,done});
   };
   Check(((Button)typeof(DistributionWindow).GetField("apply",flags).GetValue(window)).IsEnabled,"primary start action unavailable before a scan");
   // This work blocks until cancellation and then throws. The done callback throws so that any
   // wrongful success path fails the run.
   startJob("Каталог версии",stop=>{stop.WaitHandle.WaitOne();stop.ThrowIfCancellationRequested();},()=>{throw new Exception("cancelled job succeeded");});
   Check(!((Button)typeof(DistributionWindow).GetField("inspect",flags).GetValue(window)).IsEnabled,"inspect enabled while working");
   Check(!((TextBox)typeof(DistributionWindow).GetField("folder",flags).GetValue(window)).IsEnabled,"target editable while working");
   Check(((Button)typeof(DistributionWindow).GetField("apply",flags).GetValue(window)).Visibility==Visibility.Collapsed && ((Button)typeof(DistributionWindow).GetField("pause",flags).GetValue(window)).Visibility==Visibility.Visible,"working state shows competing primary actions");
   ((Button)typeof(DistributionWindow).GetField("pause",flags).GetValue(window)).RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
   // A nested dispatcher frame pumps UI messages every 20 ms until the private working flag clears
   // or 10 s pass. Without it, the job's completion would never run on this thread.
   DispatcherFrame frame=new DispatcherFrame();
   DateTime deadline=DateTime.UtcNow.AddSeconds(10);
   DispatcherTimer timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(20)};
   timer.Tick+=(s,e)=>{ if(!(bool)typeof(DistributionWindow).GetField("working",flags).GetValue(window) || DateTime.UtcNow>deadline){timer.Stop();frame.Continue=false;} };
   timer.Start();Dispatcher.PushFrame(frame);
   Check(progress.Title.Text=="Приостановлено" && !progress.Bar.IsIndeterminate && ((Button)typeof(DistributionWindow).GetField("inspect",flags).GetValue(window)).IsEnabled,"cancel does not return to usable paused state");
   // A cancelled job must complete with false, so a caller chaining a scan into installation
   // stops.
   Check(jobResult.IsCompleted && !jobResult.Result,"cancelled check can advance to automatic installation");
   results.Add("PASS actual async job: controls locked during work, cancellation returns to usable paused state");
   Check(((TextBox)typeof(DistributionWindow).GetField("folder",flags).GetValue(window)).IsEnabled,"target remains locked after cancellation");
   // A scan that throws must leave its exception message in lastIssue, so the diagnostic export
   // has content even without a plan.
   startJob("Проверка файлов",stop=>{ throw new IOException("legacy WINHTTP scan failure"); }, ()=>{throw new Exception("failed scan succeeded");});
   frame=new DispatcherFrame();deadline=DateTime.UtcNow.AddSeconds(10);timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(20)};
   timer.Tick+=(s,e)=>{ if(!(bool)typeof(DistributionWindow).GetField("working",flags).GetValue(window) || DateTime.UtcNow>deadline){timer.Stop();frame.Continue=false;} };
   timer.Start();Dispatcher.PushFrame(frame);
   Check((string)typeof(DistributionWindow).GetField("lastIssue",flags).GetValue(window)=="legacy WINHTTP scan failure","failed scan not retained for exported diagnostic");
   Check(jobResult.IsCompleted && !jobResult.Result,"failed check can advance to automatic installation");
   results.Add("PASS actual async failed scan retains diagnostic error before a plan exists");
   // This work succeeds immediately, and completed records that done ran.
   bool completed=false;startJob("Проверка файлов",stop=>stop.ThrowIfCancellationRequested(),()=>{completed=true;});
   frame=new DispatcherFrame();deadline=DateTime.UtcNow.AddSeconds(10);timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(20)};
   // Here the wait is on the task itself, so the following check proves working and cancellation
   // were already reset by the time the task completed.
   timer.Tick+=(s,e)=>{ if(jobResult.IsCompleted || DateTime.UtcNow>deadline){timer.Stop();frame.Continue=false;} };
   timer.Start();Dispatcher.PushFrame(frame);
   Check(jobResult.IsCompleted && jobResult.Result && completed && !(bool)typeof(DistributionWindow).GetField("working",flags).GetValue(window) && typeof(DistributionWindow).GetField("cancellation",flags).GetValue(window)==null,"successful check returns before controls and cancellation are released");
   results.Add("PASS sequential start gate: cancellation/failure stop the flow; success returns after job cleanup");
   // A plan is set first so the failure path has a stale plan to discard.
   typeof(DistributionWindow).GetField("plan",flags).SetValue(window,new DistributionPlan{Root=root});
   startJob("Настройка сборки",stop=>{
    // Setting committing inside the worker makes the failure look like it happened mid-commit
    // before the throw.
    typeof(DistributionWindow).GetField("committing",flags).SetValue(window,true);
    throw new System.IO.IOException("rolled-back setup fixture");
   },()=>{throw new Exception("failed commit succeeded");});
   frame=new DispatcherFrame();deadline=DateTime.UtcNow.AddSeconds(10);timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(20)};
   timer.Tick+=(s,e)=>{ if(jobResult.IsCompleted || DateTime.UtcNow>deadline){timer.Stop();frame.Continue=false;} };
   timer.Start();Dispatcher.PushFrame(frame);
   // After a failed commit, the plan must be dropped and apply re-enabled, so the next attempt
   // rescans from scratch.
   Check(jobResult.IsCompleted && !jobResult.Result &&
    typeof(DistributionWindow).GetField("plan",flags).GetValue(window)==null &&
    ((Button)typeof(DistributionWindow).GetField("apply",flags).GetValue(window)).IsEnabled,"rollback failure did not allow a new scan");
   // A GUID-named folder keeps each run's recovery fixture separate.
   string recoveryRoot=Path.Combine(notes,"recovery-ui-"+Guid.NewGuid().ToString("N"));
   // The mere existence of this pending-setup marker, whatever its content, should put a fresh
   // window into recovery mode.
   string pendingSetup=Path.Combine(recoveryRoot,".velrelix-update/setup-pending.json");
   Directory.CreateDirectory(Path.GetDirectoryName(pendingSetup));
   File.WriteAllText(pendingSetup,"fixture");
   DistributionWindow recovery=new DistributionWindow(recoveryRoot);
   Check(!((Button)typeof(DistributionWindow).GetField("apply",flags).GetValue(recovery)).IsEnabled &&
    ((Button)typeof(DistributionWindow).GetField("rollback",flags).GetValue(recovery)).IsEnabled,"incomplete setup did not require recovery");
   recovery.Close();
   results.Add("PASS failed commit discards stale plan for retry; incomplete setup blocks reinstall and exposes recovery");
   Check(!progress.More.IsExpanded && !((Expander)typeof(DistributionWindow).GetField("options",flags).GetValue(window)).IsExpanded,"technical details should be hidden by default");
   // All thirteen phases must start with a real explanation of over 20 characters, an
   // indeterminate bar, and either an ellipsis or an empty percentage.
   foreach(string phase in new[]{"Каталог версии","Проверка файлов","Используем файлы старой сборки","Загрузка изменений","Подготовка файлов","Проверка подготовленных файлов","Установка файлов","Проверка установленных файлов","Завершение установки","Настройка сборки","Проверка запуска","Очистка временных файлов","Восстановление файлов"}){
    progress.Begin(phase); Check(progress.Hint.Text.Length>20 && progress.Bar.IsIndeterminate && (progress.Percent.Text=="…" || progress.Percent.Text==""),"missing waiting state: "+phase);
   }
   results.Add("PASS explanations and honest indeterminate state for all 13 phases");
   progress.Begin("Загрузка и подготовка");
   // Before the first reading, both meters are indeterminate because their totals are unknown.
   Check(progress.DownloadBar.IsIndeterminate && progress.PreparedBar.IsIndeterminate,"unknown combined totals shown as a percentage");
   progress.Show(new DistributionProgress("Загрузка и подготовка","MO2/mods/Текстуры/meshes/asset.nif",200L*1024*1024,1000L*1024*1024){
    DownloadDone=372L*1024*1024,DownloadTotal=1000L*1024*1024,PrepareDone=400L*1024*1024,PrepareTotal=2000L*1024*1024});
   // Each meter uses its own totals: 372/1000 gives 37,2% downloaded, and 400/2000 gives 20,0%
   // prepared, independent of Done/Total.
   Check(progress.DownloadPercent.Text=="37,2%" && progress.PreparedPercent.Text=="20,0%" && !progress.DownloadBar.IsIndeterminate && !progress.PreparedBar.IsIndeterminate,"independent measured percentages");
   // The Transfer panel must sit directly in Child, not inside the More expander, so it stays
   // visible while details are collapsed.
   Check(!progress.More.IsExpanded && progress.Transfer.Visibility==Visibility.Visible && object.ReferenceEquals(progress.Transfer.Parent,progress.Child),"concurrent progress hidden inside collapsed details");
   Render(window,Path.Combine(notes,"installer-streaming.png"),940,835);
   Render(window,Path.Combine(notes,"installer-streaming-compact.png"),760,705);
   progress.Finish("Приостановлено","Полученные части и подготовленные файлы сохранены. Нажми «Продолжить».",false);
   // Pausing must freeze both meters at their last values, not reset them or return them to
   // indeterminate.
   Check(progress.DownloadPercent.Text=="37,2%" && progress.PreparedPercent.Text=="20,0%" && !progress.DownloadBar.IsIndeterminate && !progress.PreparedBar.IsIndeterminate,"paused counters not preserved");
   Render(window,Path.Combine(notes,"installer-streaming-paused.png"),940,835);
   // A DownloadTotal of 0 means nothing to fetch. It must show a "not needed" label with a
   // determinate bar, not a 0% or unknown state.
   progress.Show(new DistributionProgress("Загрузка и подготовка","",0,1000){DownloadTotal=0,PrepareDone=500,PrepareTotal=1000});
   Check(progress.DownloadPercent.Text=="Не требуется" && !progress.DownloadBar.IsIndeterminate,"zero downloads displayed as unknown or fake percentage");
   progress.Show(new DistributionProgress("Загрузка и подготовка","",99999,100000){DownloadDone=99999,DownloadTotal=100000,PrepareDone=99999,PrepareTotal=100000});
   // 99999/100000 is 99.999%, which must show as 99,9% rather than round up to a premature 100,0%.
   Check(progress.DownloadPercent.Text=="99,9%" && progress.PreparedPercent.Text=="99,9%","combined progress rounds prematurely to 100");
   progress.Begin("Проверка сохранённой подготовки");
   Check(progress.Hint.Text.Contains("паузы") && progress.Bar.IsIndeterminate && progress.DownloadPercent.Visibility==Visibility.Visible,"resume verification explanation");
   results.Add("PASS independent counters, unknown/zero totals, paused readings, combined rounding and normal/compact streaming renders");
   progress.Begin("Загрузка и установка");
   Check(progress.Title.Text=="Скачиваем и устанавливаем" && progress.DownloadBar.IsIndeterminate && progress.PreparedBar.IsIndeterminate && DistributionProgressView.Step("Загрузка и установка")==1,"fresh streaming phase missing");
   // Fresh install readings: 700/1000 downloaded gives 70,0% and 500/2000 prepared gives 25,0%,
   // while the single overall bar and percent stay hidden.
   progress.Show(new DistributionProgress("Загрузка и установка","MO2/mods/Текстуры/textures/asset.dds",500,2000){DownloadDone=700,DownloadTotal=1000,PrepareDone=500,PrepareTotal=2000,NetworkBytes=700});
   Check(progress.Transfer.Visibility==Visibility.Visible && !progress.More.IsExpanded && progress.DownloadPercent.Text=="70,0%" && progress.PreparedPercent.Text=="25,0%" && progress.Percent.Visibility==Visibility.Collapsed && progress.Bar.Visibility==Visibility.Collapsed,
    "fresh streaming must expose two independent meters without an overall download percentage");
   Render(window,Path.Combine(notes,"installer-fresh-streaming.png"),940,835);
   Render(window,Path.Combine(notes,"installer-fresh-streaming-compact.png"),760,705);
   // The download is complete at 1000/1000, but preparation is only at 1000/2000. The view must
   // keep both meters and explain the remaining disk work, without an overall 100%.
   progress.Show(new DistributionProgress("Загрузка и установка","MO2/mods/Текстуры/textures/asset.dds",1000,2000){DownloadDone=1000,DownloadTotal=1000,PrepareDone=1000,PrepareTotal=2000,NetworkBytes=1000});
   Check(progress.Transfer.Visibility==Visibility.Visible && progress.DownloadPercent.Text=="100,0%" && progress.PreparedPercent.Text=="50,0%" &&
    progress.Percent.Visibility==Visibility.Collapsed && progress.Percent.Text=="" && progress.Hint.Text.Contains("Скачивание завершено"),
    "download completion hides disk catch-up or claims overall completion");
   Render(window,Path.Combine(notes,"installer-fresh-disk-catch-up.png"),940,835);
   progress.Finish("Приостановлено","Проверенные файлы сохранены. Можно продолжить установку.",false);
   Check(progress.Transfer.Visibility==Visibility.Visible && progress.PreparedPercent.Text=="50,0%" && !progress.PreparedBar.IsIndeterminate,"fresh paused progress loses verified disk work");
   progress.Begin("Завершение установки");
   // The closing phase is step 2 and returns to the single indeterminate bar, with the dual meters
   // hidden.
   Check(progress.Title.Text=="Завершаем установку" && DistributionProgressView.Step("Завершение установки")==2 && progress.Transfer.Visibility==Visibility.Collapsed && progress.Bar.Visibility==Visibility.Visible && progress.Bar.IsIndeterminate && progress.Percent.Text=="","fresh completion phase pretends to be another full progress pass");
   progress.Finish("Установка завершена","Можно открыть лаунчер.",true);
   Check(progress.Percent.Visibility==Visibility.Visible && progress.Percent.Text=="100%" && progress.Transfer.Visibility==Visibility.Collapsed,"fresh completion does not restore final completed state");
   results.Add("PASS fresh install: visible dual meters outside details, download-complete disk catch-up, pause preserves progress, final configuration phase and explicit completion");
   progress.Begin("Каталог версии");
   Render(window,Path.Combine(notes,"installer-catalog.png"),940,835);
   progress.Show(new DistributionProgress("Загрузка изменений","Данные сборки",372L*1024*1024,1000L*1024*1024));
   Check(progress.Percent.Text=="37,2%" && !progress.Bar.IsIndeterminate,"download percentage");
   Render(window,Path.Combine(notes,"installer-download.png"),940,835);
   // File-count readings during installation must not show a percentage. Only the current file
   // name changes while the bar stays indeterminate.
   progress.Show(new DistributionProgress("Установка файлов","MO2/mods/Текстуры/textures/landscape/mountains/mountain01.dds",14321,40000){Unit="files"});
   Check(progress.Percent.Text=="" && progress.Bar.IsIndeterminate && progress.FileName.Text.Contains("mountain01"),"disk work must not restart installation percentage");
   Render(window,Path.Combine(notes,"installer-install.png"),940,835);
   Render(window,Path.Combine(notes,"installer-compact.png"),760,705);
   progress.Show(new DistributionProgress("Проверка установленных файлов","Data/Skyrim - Textures0.bsa",99999,100000){Unit="files"});
   Check(progress.Percent.Text=="" && progress.Bar.IsIndeterminate,"final verification must not start a second installation percentage");
   progress.Finish("Приостановлено","Уже загруженные части сохранены. Можно продолжить установку.",false);
   // A pause after a running single-bar phase shows a dash with a stopped bar.
   Check(!progress.Bar.IsIndeterminate && progress.Percent.Text=="—","pause retains running indicator");
   Render(window,Path.Combine(notes,"installer-paused.png"),940,835);
   progress.Finish("Не удалось завершить операцию","Соединение с сервером прервано. Проверь интернет и повтори установку.",false);
   Render(window,Path.Combine(notes,"installer-error.png"),940,835);
   progress.Finish("Установка завершена","Все этапы выполнены. Можно открыть лаунчер.",true);
   Check(progress.Percent.Text=="100%" && !progress.Bar.IsIndeterminate,"completion");
   Render(window,Path.Combine(notes,"installer-complete.png"),940,835);
 // Plan fixture for summary text: 10737418240 is 10 GiB to download and 16106127360 is 15 GiB to
 // stage. It has an empty chunk list.
 DistributionPlan inPlace=new DistributionPlan{Root=root,
    Release=new DistributionRelease{Version="2.3.5",Chunks=new DistributionChunk[0]},
    Unchanged=320000,Personal=27,DownloadBytes=10737418240L,StageBytes=16106127360L};
   ((TextBlock)typeof(DistributionWindow).GetField("summary",flags).GetValue(window)).Text=
    DistributionWindow.PlanSummary(inPlace);
   progress.Finish("Проверка завершена","Совпадающие файлы остаются на месте. Загрузим только изменения.",true);
   Render(window,Path.Combine(notes,"installer-inplace.png"),940,835);
   Render(window,Path.Combine(notes,"installer-inplace-compact.png"),760,705);
   // An archived unknown file should add a backup note to the summary, which the compact render
   // captures.
   inPlace.ArchivedUnknown.Add("winhttp.dll");
   ((TextBlock)typeof(DistributionWindow).GetField("summary",flags).GetValue(window)).Text=
    DistributionWindow.PlanSummary(inPlace);
   Render(window,Path.Combine(notes,"installer-legacy-backup.png"),760,705);
   // ShowPlan reads the private plan field, so the fixture is stored there before toggling
   // NewGame.
   typeof(DistributionWindow).GetField("plan",flags).SetValue(window,inPlace);
   inPlace.NewGame=true;
   typeof(DistributionWindow).GetMethod("ShowPlan",flags).Invoke(window,null);
   TextBlock transition=(TextBlock)typeof(DistributionWindow).GetField("profileTransition",flags).GetValue(window);
   Check(transition.Visibility==Visibility.Visible &&
    transition.Text.Contains("основной профиль WELBELIO") &&
    transition.Text.Contains("Имеющиеся профили"),
    "automatic fresh profile or personal preservation missing from visible plan summary");
   Render(window,Path.Combine(notes,"installer-automatic-fresh.png"),940,835);
   Render(window,Path.Combine(notes,"installer-automatic-fresh-compact.png"),760,705);
   // With NewGame off, the same plan must describe an update to the main profile that keeps
   // personal profiles and shared mod files.
   inPlace.NewGame=false;
   typeof(DistributionWindow).GetMethod("ShowPlan",flags).Invoke(window,null);
   string automaticUpdate=((TextBlock)typeof(DistributionWindow).GetField("profileTransition",flags).GetValue(window)).Text;
   Check(automaticUpdate.Contains("Обновим основной профиль WELBELIO") &&
    automaticUpdate.Contains("Личные профили сохранят") &&
    automaticUpdate.Contains("общие для всех профилей"),
    "official update/private preservation/shared mod files not explained");
   // Builds a mod-manager folder whose config selects a profile that does not exist. Only an
   // "Other" profile with its two list files is present.
   string missingProfileRoot=Path.Combine(notes,"missing-profile-"+Guid.NewGuid().ToString("N"));
   Directory.CreateDirectory(Path.Combine(missingProfileRoot,"MO2/profiles/Other"));
   File.WriteAllText(Path.Combine(missingProfileRoot,
    "MO2/ModOrganizer.ini"),"[General]\nselected_profile=@ByteArray(IxleZo - 20261006-161853-c563)\ngamePath=@ByteArray(C:/Old/Skyrim)\n");
   foreach(string profileFile in new[]{"modlist.txt","plugins.txt"})
    File.WriteAllText(Path.Combine(missingProfileRoot,"MO2/profiles/Other",profileFile),"# preserved\n");
   inPlace.Root=missingProfileRoot;
   // RefreshPlan must re-check the profile against the new root without a new scan.
   typeof(DistributionWindow).GetMethod("RefreshPlan",flags).Invoke(window,null);
   Button applyButton=(Button)typeof(DistributionWindow).GetField("apply",flags).GetValue(window);
   // Recovery counts if any automatic profile outcome was chosen, apply is enabled, and
   // targetIssue is empty.
   Check(applyButton.IsEnabled && inPlace.ProfileChecked &&
    (inPlace.NewGame || inPlace.ManagedProfileSetup || inPlace.StandardProfile!=null) &&
    (string)typeof(DistributionWindow).GetField("targetIssue",flags).GetValue(window)=="","Missing selected profile did not automatically recover");
   // The same plan object must survive with its scan totals intact, showing that no rescan
   // replaced it.
   Check(ReferenceEquals(inPlace,typeof(DistributionWindow).GetField("plan",flags).GetValue(window)) &&
    inPlace.Unchanged==320000,"Automatic profile policy lost completed scan");
   Render(window,Path.Combine(notes,"installer-profile-fixed.png"),940,835);
   // Pointing profiles_directory outside the target folder must block apply, even though profile
   // handling is automatic.
   File.WriteAllText(Path.Combine(missingProfileRoot,"MO2/ModOrganizer.ini"),"[General]\nselected_profile=Missing\ngamePath=@ByteArray(C:/Old/Skyrim)\n[Settings]\nprofiles_directory=D:/External\n");
   typeof(DistributionWindow).GetMethod("RefreshPlan",flags).Invoke(window,null);
   Check(!applyButton.IsEnabled,"Automatic profile bypassed unsafe external paths");
   results.Add("PASS automatic profile policy: missing selection repaired without a checkbox or rescan; external paths remain blocked");
   progress.Show(new DistributionProgress("Установка файлов","",1,2){Unit="files"});
   // Final file placement with a file unit must read as installation after the download is
   // complete, with no percentage.
   Check(progress.Title.Text=="Устанавливаем сборку" && progress.Hint.Text.Contains("Скачивание завершено") && progress.Percent.Text=="","Final placement confused with repeated download/preparation");
   results.Add("PASS no competing profile controls; automatic fresh and in-place explanations; normal/compact renders");
   ((Button)typeof(DistributionWindow).GetField("diagnostic",flags).GetValue(window)).Visibility=Visibility.Visible;
   progress.Finish("Не удалось завершить операцию","Не найден включённый плагин: Example.esp. Изменения этой установки отменены. Сохрани сведения для автора.",false);
   Render(window,Path.Combine(notes,"installer-profile-error.png"),760,705);
   window.Close();
   results.Add("PASS measured bytes/files, rounding before completion, pause/error/success; normal and compact WPF renders");
   // Writes every pass line followed by the final success marker. The catch below writes the same
   // lines plus the failure and sets a non-zero exit code.
   File.WriteAllLines(Path.Combine(notes,"installer-ui-tests.txt"),results.Concat(new[]{"ALL PASS"}));
  }catch(Exception exception){File.WriteAllLines(Path.Combine(notes,"installer-ui-tests.txt"),results.Concat(new[]{"FAIL "+exception}));Environment.ExitCode=1;}
 }
}
