/*
 * Drives the launcher window and its experience view offscreen with counting handlers in place of
 * real work, checking when the mode controls and Apply are enabled, which page each tab opens and
 * which snapshot Apply hands back. It also renders the view at two window sizes to check the
 * layout, checks the rule for stale launch-mode results, and asserts that nothing was written to
 * the two game folders. Private controls are reached by reflection and clicked by raising the
 * routed event directly. The outcome goes to result.txt.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;

internal static class RfadExperienceUiTests
{
    static int checks; static void Check(bool value,string message){if(!value)throw new Exception(message);checks++;}
    /// <summary>
    /// Reads a private instance field by name through reflection; a wrong name makes GetField
    /// return null and the call throw.
    /// </summary>
    static T Field<T>(object value,string name){return (T)value.GetType().GetField(name,BindingFlags.Instance|BindingFlags.NonPublic).GetValue(value);}
    /// <summary>
    /// RaiseEvent does not check IsEnabled, so clicking a disabled Apply still reaches the view's
    /// handler, and the unchanged writes counter shows the handler's own guard.
    /// </summary>
    static void Click(Button button){button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));}
    /// <summary>
    /// Builds a snapshot in memory only, with a status line chosen by ready, so no disk inspection
    /// takes place.
    /// </summary>
    static RfadExperienceSnapshot Snapshot(string root,string mode,bool choice,bool ready=true){return new RfadExperienceSnapshot{Root=root,Mode=mode,HasChoice=choice,Ready=ready,Status=ready?"Выбор сохраняется при обновлениях.":"Установи набор окружения, чтобы переключать оформление."};}
    /// <summary>
    /// Lays the content out at the requested size and renders it at 96 DPI to a PNG without ever
    /// showing the window.
    /// </summary>
    static void Render(Window window,string path,int width,int height)
    {FrameworkElement root=(FrameworkElement)window.Content;root.Measure(new Size(width,height));root.Arrange(new Rect(0,0,width,height));root.UpdateLayout();RenderTargetBitmap bitmap=new RenderTargetBitmap(width,height,96,96,PixelFormats.Pbgra32);bitmap.Render(root);PngBitmapEncoder encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));using(FileStream file=File.Create(path))encoder.Save(file);}
    public static void Run(string area)
    {
        area=Path.GetFullPath(area); if(!area.StartsWith(@"F:\VelrelixWorkspace\Fixes\",StringComparison.OrdinalIgnoreCase)||Directory.Exists(area)) throw new IOException("Use a fresh isolated test directory."); Directory.CreateDirectory(area);checks=0;
        try
        {
            string folder=Path.Combine(area,"RFAD"),other=Path.Combine(area,"Other");Directory.CreateDirectory(folder);Directory.CreateDirectory(other);
            RfadWindow window=new RfadWindow(folder);window.SetState(folder,"1.0.7","1.0.7",false,"Готово к игре");window.SetCanPlay(true);
            RfadExperienceView view=window.Experience;RadioButton baseMode=Field<RadioButton>(view,"baseMode"),alternative=Field<RadioButton>(view,"alternative");Button apply=Field<Button>(view,"apply");
            // Counters for Apply requests, experience page loads, graphics page opens and launch
            // settings opens, plus the last mode and snapshot passed to Apply.
            int writes=0,reads=0,graphics=0,launch=0;string selected=null;RfadExperienceSnapshot captured=null;
            view.ApplyRequested+=delegate(string mode,RfadExperienceSnapshot snapshot){writes++;selected=mode;captured=snapshot;};
            window.ExperienceSettingsRequested+=delegate{reads++;};
            window.SettingsRequested+=delegate{graphics++;};
            window.LaunchModeSettingsRequested+=delegate{launch++;};
            Check(!apply.IsEnabled&&!alternative.IsEnabled,"Unloaded choices cannot mutate installation");
            Click(Field<Button>(window,"navSettings"));Check(graphics==1&&reads==0&&launch==0,"Existing graphics page remains default");
            Click(Field<Button>(window,"experienceTab"));Check(reads==1&&writes==0&&view.Visibility==Visibility.Visible&&window.Graphics.Visibility==Visibility.Collapsed,"Experience page requests readonly inspection");
            view.Load(Snapshot(folder,"base",false,false));Check(!baseMode.IsEnabled&&!alternative.IsEnabled&&!apply.IsEnabled,"Unavailable package blocks both choices");
            // With no saved choice Apply is enabled even though the displayed mode is unchanged,
            // since saving the first choice is itself an action.
            RfadExperienceSnapshot ready=Snapshot(folder,"base",false,true);view.Load(ready);Check(baseMode.IsChecked==true&&apply.IsEnabled&&writes==0,"Existing experience preserved while drafting first choice");
            // ReferenceEquals requires the very snapshot object loaded into the view to be passed
            // on, not a copy or a new inspection.
            alternative.IsChecked=true;Check(writes==0&&apply.IsEnabled,"Radio only changes draft");Click(apply);Check(writes==1&&selected=="alternative"&&ReferenceEquals(captured,ready),"Apply passes captured root and exact snapshot");
            // When the saved choice matches the displayed mode there is nothing to apply, so the
            // button is disabled.
            view.Load(Snapshot(folder,"alternative",true,true));Check(alternative.IsChecked==true&&!apply.IsEnabled,"Saved base choice displayed without redundant action");
            // The fourth SetState argument set to true is the state this test treats as an update
            // in progress.
            baseMode.IsChecked=true;window.SetState(folder,"1.0.7","1.0.7",true,"Обновление");Click(apply);
            Check(writes==1&&!baseMode.IsEnabled&&!apply.IsEnabled&&!Field<Button>(window,"experienceTab").IsEnabled,"Update blocks experience mutation and tab");
            window.SetState(folder,"1.0.7","1.0.7",false,"Готово");
            // A non-null activity blocks Apply; clearing it must re-enable Apply while keeping the
            // drafted base choice.
            window.SetGameActivity("Игра запущена");Click(apply);Check(writes==1&&!apply.IsEnabled,"Running game blocks experience apply");window.SetGameActivity(null);Click(apply);Check(writes==2&&selected=="base","Stopped game allows prepared choice");
            // NeedsReconcile must enable Apply even when the displayed mode matches the saved
            // choice.
            RfadExperienceSnapshot reconcile=Snapshot(folder,"alternative",true,true);reconcile.NeedsReconcile=true;view.Load(reconcile);Check(apply.IsEnabled,"Interrupted or reset selection offers reconciliation");
            Click(Field<Button>(window,"launchModeTab"));Check(launch==1&&view.Visibility==Visibility.Collapsed,"Launch settings remain a separate page");
            Click(Field<Button>(window,"graphicsTab"));Check(graphics==2&&window.Graphics.Visibility==Visibility.Visible,"Full graphics settings retained");
            Click(Field<Button>(window,"experienceTab"));view.Load(Snapshot(folder,"alternative",true,true));
            foreach(int width in new[]{1160,980})
            {
                int height=width==1160?780:650;
                Render(window,Path.Combine(area,"experience-"+width+".png"),width,height);
                ScrollViewer scroll=(ScrollViewer)view.Children[0];FrameworkElement content=(FrameworkElement)scroll.Content;
                // The one pixel tolerance absorbs rounding in layout sizes.
                Check(content.ActualWidth<=scroll.ViewportWidth+1,"No horizontal content clipping "+width);
                Rect actionBounds=apply.TransformToAncestor(view).TransformBounds(new Rect(0,0,apply.ActualWidth,apply.ActualHeight));
                // Apply must stay inside the view while the scroll area keeps at least 100 pixels
                // of height at each size.
                Check(actionBounds.Bottom<=view.ActualHeight+1&&scroll.ActualHeight>=100,"Fixed Apply visible with scrollable content "+width);
                // The right edge of the last tab must fall within its parent panel.
                Button fourth=Field<Button>(window,"launchModeTab");FrameworkElement tabs=(FrameworkElement)fourth.Parent;Check(fourth.TranslatePoint(new Point(fourth.ActualWidth,0),tabs).X<=tabs.ActualWidth+1,"All four tabs fit "+width);
            }
            Check(AutomationProperties.GetName(alternative)=="Альтернативный опыт","Accessible mode label");
            // The result counts only when the folder and the request number in each pair match;
            // the next two calls change the folder and the number in turn.
            Check(CollectionApplication.IsCurrentLaunchModeRequest(false,window,window,folder,folder,7,7),"Current async result accepted");
            Check(!CollectionApplication.IsCurrentLaunchModeRequest(false,window,window,other,folder,7,7),"Changed installation result rejected");
            Check(!CollectionApplication.IsCurrentLaunchModeRequest(false,window,window,folder,folder,8,7),"Superseded result rejected");
            // Switching to another folder must drop the loaded snapshot so Apply can neither fire
            // nor stay enabled.
            window.SetState(other,"1.0.7","1.0.7",false,"Готово");Click(apply);Check(!view.HasSnapshot&&!apply.IsEnabled&&writes==2,"Folder switch invalidates prepared snapshot");
            Check(!Directory.GetFiles(folder,"*",SearchOption.AllDirectories).Any()&&!Directory.GetFiles(other,"*",SearchOption.AllDirectories).Any(),"View and draft changes wrote no game files");
            File.WriteAllText(Path.Combine(area,"result.txt"),"PASS "+checks+" checks; offscreen rendering only.");
        }
        catch(Exception error){File.WriteAllText(Path.Combine(area,"result.txt"),"FAIL "+error);Environment.ExitCode=1;}
    }
}
