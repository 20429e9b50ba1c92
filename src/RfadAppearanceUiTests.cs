/*
 * Drives an RfadWindow and its appearance view in code, without showing the window, and counts
 * raised events to check when navigation and apply requests may fire. It then renders the window
 * offscreen at two sizes to check the layout. Private controls are reached through reflection.
 * Each passing Check adds to a shared counter. The first failure throws, and Run catches it,
 * writes FAIL to result.txt and sets exit code 1. If every check passes, Run writes PASS with the
 * count. Run needs a directory that does not exist yet.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

internal static class RfadAppearanceUiTests {
    /// <summary>
    /// Counts only checks that passed; Run resets it at the start and reports it in the PASS line.
    /// </summary>
    private static int checks;
    private static void Check(bool value, string message) { if (!value) throw new Exception(message); checks++; }
    /// <summary>
    /// Reads a private instance field by exact name; a wrong name makes GetField return null and
    /// the call throw, and a wrong T throws an InvalidCastException.
    /// </summary>
    private static T Field<T>(object value, string name) { return (T)value.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(value); }
    /// <summary>
    /// Raising the routed event directly ignores IsEnabled, so a disabled button still reaches its
    /// handlers; this lets the tests prove that the view's own Click guard refuses the action.
    /// </summary>
    private static void Click(Button button) { button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); }
    /// <summary>
    /// The status text follows ready, matching the two messages the view shows for usable and
    /// unusable packages.
    /// </summary>
    private static RfadAppearanceSnapshot Snapshot(string root, string mode, bool choice, bool ready=true) { return new RfadAppearanceSnapshot(){Root=root,Mode=mode,HasChoice=choice,Ready=ready,Status=ready?"Выбор сохраняется при обновлениях.":"Установи набор окружения, чтобы переключать оформление."}; }
    /// <summary>
    /// Measures and arranges the window's content at the requested size so layout runs without a
    /// visible window, then captures it at 96 DPI into a PNG.
    /// </summary>
    private static void Render(Window window, string path, int width, int height) {
        FrameworkElement measure=(FrameworkElement)window.Content; measure.Measure(new Size(width,height)); measure.Arrange(new Rect(0,0,width,height)); measure.UpdateLayout();
        RenderTargetBitmap bitmap=new RenderTargetBitmap(width,height,96,96,System.Windows.Media.PixelFormats.Pbgra32); bitmap.Render(measure);
        PngBitmapEncoder encoder=new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap)); using(FileStream stream=File.Create(path)) encoder.Save(stream);
    }
    public static void Run(string area) {
        // Refuses any path outside the fixed workspace prefix and any directory that already
        // exists, so each run starts from an empty tree and the final no-files check means
        // something.
        area=Path.GetFullPath(area); if(!area.StartsWith(@"F:\VelrelixWorkspace\Fixes\",StringComparison.OrdinalIgnoreCase) || Directory.Exists(area)) throw new IOException("Use a fresh isolated test directory."); Directory.CreateDirectory(area); checks=0;
        try {
            string root=Path.Combine(area,"RFAD"),other=Path.Combine(area,"Other"); Directory.CreateDirectory(root); Directory.CreateDirectory(other);
            // The fourth SetState argument is false here; a later call that passes true is
            // expected to lock the appearance page.
            RfadWindow window=new RfadWindow(root); window.SetState(root,"1.0.6","1.0.6",false,"Готово к игре"); window.SetCanPlay(true); RfadAppearanceView view=window.Appearance;
            RadioButton pelvarix=Field<RadioButton>(view,"pelvarix"),rfad=Field<RadioButton>(view,"rfad"); Button apply=Field<Button>(view,"apply");
            // One counter per event, so each check can tell which request a click produced and
            // confirm that the others stayed silent.
            int writes=0, reads=0, graphics=0, launch=0; string selected=null; RfadAppearanceSnapshot captured=null;
            view.ApplyRequested+=delegate(string mode,RfadAppearanceSnapshot snapshot){writes++;selected=mode;captured=snapshot;};
            window.AppearanceSettingsRequested+=delegate{reads++;}; window.SettingsRequested+=delegate{graphics++;}; window.LaunchModeSettingsRequested+=delegate{launch++;};
            // The view's constructor leaves it blocked with no snapshot, so both Apply and the
            // cards start disabled.
            Check(!apply.IsEnabled && !rfad.IsEnabled, "Unloaded choices cannot mutate installation");
            Click(Field<Button>(window,"navSettings")); Check(graphics==1 && reads==0 && launch==0, "Existing graphics page remains default");
            // The tab only raises a read request and never loads anything itself, so the test
            // feeds snapshots by hand.
            Click(Field<Button>(window,"appearanceTab")); Check(reads==1 && writes==0 && view.Visibility==Visibility.Visible && window.Graphics.Visibility==Visibility.Collapsed,"Appearance page requests readonly inspection");
            view.Load(Snapshot(root,"pelvarix",false,false)); Check(!pelvarix.IsEnabled && !rfad.IsEnabled && !apply.IsEnabled,"Unavailable package blocks both choices");
            // HasChoice is false, so Apply is enabled even though the draft still matches the
            // stored mode.
            RfadAppearanceSnapshot ready=Snapshot(root,"pelvarix",false,true); view.Load(ready); Check(pelvarix.IsChecked==true && apply.IsEnabled && writes==0,"Existing appearance preserved while drafting first choice");
            // Ticking a card only changes the draft; the click then passes the chosen mode and the
            // very same snapshot object, checked by reference.
            rfad.IsChecked=true; Check(writes==0 && apply.IsEnabled,"Radio only changes draft"); Click(apply); Check(writes==1 && selected=="rfad" && object.ReferenceEquals(captured,ready),"Apply passes captured root and exact snapshot");
            // Saved mode rfad with HasChoice true, and neither Pending nor NeedsReconcile set,
            // leaves nothing to apply, so the button is disabled.
            view.Load(Snapshot(root,"rfad",true,true)); Check(rfad.IsChecked==true && !apply.IsEnabled,"Saved base choice displayed without redundant action");
            pelvarix.IsChecked=true; window.SetState(root,"1.0.6","1.0.6",true,"Обновление"); Click(apply);
            // The apply click above is refused, so writes stays at one.
            Check(writes==1 && !pelvarix.IsEnabled && !apply.IsEnabled && !Field<Button>(window,"appearanceTab").IsEnabled,"Update blocks appearance mutation and tab");
            window.SetState(root,"1.0.6","1.0.6",false,"Готово"); window.SetGameActivity("Игра запущена"); Click(apply);
            // A null activity unblocks the page, and the pelvarix draft survives because no Load
            // happened in between.
            Check(writes==1 && !apply.IsEnabled,"Running game blocks appearance apply"); window.SetGameActivity(null); Click(apply); Check(writes==2 && selected=="pelvarix","Stopped game allows prepared choice");
            // The mode is unchanged, yet NeedsReconcile alone is enough to enable Apply.
            RfadAppearanceSnapshot interrupted=Snapshot(root,"rfad",true,true); interrupted.NeedsReconcile=true; view.Load(interrupted); Check(apply.IsEnabled,"Interrupted or reset selection offers reconciliation");
            Click(Field<Button>(window,"launchModeTab")); Check(launch==1 && view.Visibility==Visibility.Collapsed,"Launch settings remain a separate page");
            Click(Field<Button>(window,"graphicsTab")); Check(graphics==2 && window.Graphics.Visibility==Visibility.Visible,"Full graphics settings retained");
            Click(Field<Button>(window,"appearanceTab")); view.Load(Snapshot(root,"rfad",true,true));
            // Pairs 1160 with a height of 780 and 980 with 650, so the layout is checked at a
            // large and a small window.
            foreach(int width in new int[]{1160,980}) {
                int height=width==1160?780:650; Render(window,Path.Combine(area,"appearance-"+width+".png"),width,height);
                // Relies on the view's constructor adding the ScrollViewer as its first child.
                ScrollViewer scroll=(ScrollViewer)view.Children[0]; FrameworkElement content=(FrameworkElement)scroll.Content;
                Check(content.ActualWidth<=scroll.ViewportWidth+1,"No horizontal content clipping "+width);
                // Puts Apply's bounds into view coordinates; the +1 below allows for layout
                // rounding.
                Rect applyArea=apply.TransformToAncestor(view).TransformBounds(new Rect(0,0,apply.ActualWidth,apply.ActualHeight));
                Check(applyArea.Bottom<=view.ActualHeight+1 && scroll.ActualHeight>=100,"Fixed Apply visible with scrollable content "+width);
                Button lastTab=Field<Button>(window,"launchModeTab"); FrameworkElement tabHost=(FrameworkElement)lastTab.Parent; Check(lastTab.TranslatePoint(new Point(lastTab.ActualWidth,0),tabHost).X<=tabHost.ActualWidth+1,"All three tabs fit "+width);
            }
            Check(AutomationProperties.GetName(rfad)=="Без дополнительного пака","Accessible mode label");
            // Accepted when both roots and both numbers match; the next two cases change only the
            // root, then only the first number.
            Check(CollectionApplication.IsCurrentLaunchModeRequest(false,window,window,root,root,7,7),"Current async result accepted");
            Check(!CollectionApplication.IsCurrentLaunchModeRequest(false,window,window,other,root,7,7),"Changed installation result rejected");
            Check(!CollectionApplication.IsCurrentLaunchModeRequest(false,window,window,root,root,8,7),"Superseded result rejected");
            // Moving the window to another folder is expected to drop the snapshot, so the click
            // is refused.
            window.SetState(other,"1.0.6","1.0.6",false,"Готово"); Click(apply); Check(!view.HasSnapshot && !apply.IsEnabled && writes==2,"Folder switch invalidates prepared snapshot");
            Check(!Directory.GetFiles(root,"*",SearchOption.AllDirectories).Any() && !Directory.GetFiles(other,"*",SearchOption.AllDirectories).Any(),"View and draft changes wrote no game files");
            File.WriteAllText(Path.Combine(area,"result.txt"),"PASS "+checks+" checks; offscreen rendering only.");
        } catch(Exception error) { File.WriteAllText(Path.Combine(area,"result.txt"),"FAIL "+error); Environment.ExitCode=1; }
    }
}
