/*
 * Checks the verification chooser and the distribution window by opening them off-screen and
 * raising button clicks in code, then hands over to DistributionScanIndexTests. Select shows the
 * chooser modally and clicks one choice once it has loaded. Render lays content out at a fixed
 * size and saves it as a PNG for inspection. Each Check throws on failure, and the catch in Run
 * writes FAIL with the number of checks passed so far and sets exit code 1.
 */
using System;using System.Collections.Generic;using System.IO;using System.Reflection;using System.Windows;using System.Windows.Controls;using System.Windows.Media.Imaging;using System.Windows.Threading;
static class FileVerificationTests{
 /// <summary>
 /// Reset at the start of Run and increased only when a check passes, so the FAIL line shows how
 /// far the run got.
 /// </summary>
 static int checks;
 static void Check(bool value,string message){if(!value)throw new Exception(message);checks++;}
 /// <summary>
 /// Reads a private instance field through reflection; a wrong name leaves GetField returning null,
 /// and the call then throws.
 /// </summary>
 static T Field<T>(object obj,string name){return (T)obj.GetType().GetField(name,BindingFlags.Instance|BindingFlags.NonPublic).GetValue(obj);}
 static void Render(FrameworkElement content,string path,int width,int height){
  // Content that is never shown must be measured and arranged by hand before RenderTargetBitmap
  // can draw it; at 96 DPI, pixels equal layout units.
  content.Measure(new Size(width,height));content.Arrange(new Rect(0,0,width,height));
  content.UpdateLayout();
  RenderTargetBitmap bitmap=new RenderTargetBitmap(width,height,96,96,System.Windows.Media.PixelFormats.Pbgra32);
  bitmap.Render(content);
  PngBitmapEncoder encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));
  using(FileStream file=File.Create(path))encoder.Save(file);
 }
 static void Select(FileVerificationMode? expected){
  FileVerificationWindow dialog=new FileVerificationWindow("RFAD");
  dialog.WindowStartupLocation=WindowStartupLocation.Manual;
  dialog.Left=-10000;dialog.Top=-10000;
  dialog.Loaded+=delegate{
   // ShowDialog blocks until the dialog closes, so the click is queued to run after Loaded instead
   // of being raised directly.
   dialog.Dispatcher.BeginInvoke(new Action(delegate{
    // A null expectation selects Cancel.
    Button choice=expected==FileVerificationMode.Full?dialog.Full:
     expected==FileVerificationMode.Quick?dialog.Quick:dialog.Cancel;
    choice.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
   }));
  };
  bool? result=dialog.ShowDialog();
  Check(dialog.Selection==expected,"Wrong dialog selection");
  // ShowDialog must return true exactly when a mode was chosen; Cancel has to give false or null.
  Check((result==true)==expected.HasValue,"Cancel started verification or selection was lost");
 }
 internal static void Run(string area){
  area=Path.GetFullPath(area);
  // The run refuses any area outside one fixed folder prefix, because it creates files there.
  if(!area.StartsWith(@"F:\VelrelixWorkspace\Fixes\",StringComparison.OrdinalIgnoreCase))
   throw new IOException("Isolated test area required.");
  Directory.CreateDirectory(area);
  List<string>lines=new List<string>();
  checks=0;
  try{
   Select(FileVerificationMode.Quick);
   Select(FileVerificationMode.Full);
   Select(null);
   FileVerificationWindow sizing=new FileVerificationWindow("WELBELIO");
   // A width of 544 with unbounded height gives the chooser's natural height; for example, 559.2
   // rounds up to 560 and still passes.
   FrameworkElement content=(FrameworkElement)sizing.Content;content.Measure(new Size(544,double.PositiveInfinity));
   int height=(int)Math.Ceiling(content.DesiredSize.Height);
   Check(height<=560,"Chooser too tall for compact screen");
   Render(content,Path.Combine(area,"verification-dialog.png"),544,height);
   // ActualHeight is only meaningful after Render has arranged the content.
   Check(sizing.Full.ActualHeight>=75&&sizing.Quick.ActualHeight>=75,"Choice descriptions clipped");
   sizing.Close();
   foreach(FileVerificationMode mode in new[]{FileVerificationMode.Quick,FileVerificationMode.Full}){
    DistributionWindow window=new DistributionWindow("",mode);window.WindowStartupLocation=WindowStartupLocation.Manual;
    window.Left=-10000;window.Top=-10000;window.ShowInTaskbar=false;Check(window.FullVerification==(mode==FileVerificationMode.Full),"Initial verification mode lost");
    Exception startError=null;
    // ContextIdle priority waits until startup work has settled before reading status, and the
    // finally block closes the window so ShowDialog returns.
    window.Loaded+=delegate{window.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle,new Action(delegate{
     try{
      Check(Field<TextBlock>(window,"status").Text=="Проверь настройки установки","Selected mode did not start automatically");
     }catch(Exception error){startError=error;}finally{window.Close();}
    }));};
    window.ShowDialog();
    // The error is stored inside the dispatcher callback and rethrown here, so it reaches the FAIL
    // handler in Run.
    if(startError!=null)throw startError;
    // This second window is never shown; its apply handler is invoked directly with raised click
    // events.
    window=new DistributionWindow("",mode);
    TextBox folder=Field<TextBox>(window,"folder");folder.Text="invalid";
    Button apply=Field<Button>(window,"apply");apply.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    Check(window.FullVerification==(mode==FileVerificationMode.Full)&&Field<TextBlock>(window,"status").Text=="Проверь настройки установки","Retry bypassed validation or changed mode");
    // A second invalid attempt checks that retrying keeps the chosen full or quick mode.
    folder.Text="invalid-retry";apply.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    Check(window.FullVerification==(mode==FileVerificationMode.Full),"Reset/retry silently downgraded full verification");window.Close();
   }
   lines.Add("PASS "+checks+" UI checks: both choices and cancel, compact dialog, real invalid-root/retry handler preserves full/quick choice without authentication or network.");
   DistributionScanIndexTests.Run(Path.Combine(area,"velrelix"),lines);
   File.WriteAllLines(Path.Combine(area,"result.txt"),lines);
  }catch(Exception error){lines.Add("FAIL "+checks+" "+error);File.WriteAllLines(Path.Combine(area,"result.txt"),lines);Environment.ExitCode=1;}
 }
}
