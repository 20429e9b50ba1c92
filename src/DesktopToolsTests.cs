/*
 * Runs an end-to-end self-check and writes the outcome to a marker file under root. It covers
 * resolution validation, interface-variant switching, settings planning, relocation of portable
 * tool configs, and the launcher window. Each Check throws on its first failure, so later steps
 * are skipped and the catch writes "FAIL" with the exception and sets exit code 1. Config files
 * are copied from root into a fixture folder and repaired there, which leaves the files in root
 * untouched. The window is built, filled through reflection, clicked through and rendered to PNG
 * without being shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

internal static class DesktopToolsTests {
 /// <summary>
 /// Any failed condition becomes an exception, which Run's single catch turns into the FAIL marker.
 /// </summary>
 static void Check(bool ok,string message){if(!ok)throw new Exception(message);}
 /// <summary>
 /// Measure, Arrange and UpdateLayout are called explicitly because nothing here shows the window,
 /// so the content gets its size only from these calls before being captured at 1160x780 and 96
 /// DPI.
 /// </summary>
 static void Render(Window w,string path){var content=(FrameworkElement)w.Content;content.Measure(new Size(1160,780));content.Arrange(new Rect(0,0,1160,780));content.UpdateLayout();var bmp=new RenderTargetBitmap(1160,780,96,96,PixelFormats.Pbgra32);bmp.Render(content);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bmp));using(var stream=File.Create(path))encoder.Save(stream);}
 /// <summary>
 /// Depth-first walk that yields ComboBoxes in visual-tree order and does not descend into a
 /// ComboBox's own template. The ordering check near the end depends on this order.
 /// </summary>
 static IEnumerable<ComboBox> Combos(DependencyObject d){for(int i=0;i<VisualTreeHelper.GetChildrenCount(d);i++){var child=VisualTreeHelper.GetChild(d,i);if(child is ComboBox c)yield return c;else foreach(var nested in Combos(child))yield return nested;}}
 public static void Run(string root) {
  string marker=Path.Combine(root,"_CodexNotes/desktop-tools-tests.txt");
  try {
   // Accepted sizes cover 16:9, 16:10, 21:9, UHD, 32:9 and 5:4.
   foreach(var resolution in new[]{"1920x1080","1920x1200","3440x1440","3840x2160","5120x1440","1280x1024"})Check(DisplayModes.Valid(resolution),"Valid resolution rejected: "+resolution);
   // Rejected inputs cover zero, negative, trailing newline, too small, too large and trailing
   // junk.
   foreach(var resolution in new[]{"0x0","-1x1080","1920x1080\n","1x1","20000x10000","1920x1080;bad"})Check(!DisplayModes.Valid(resolution),"Invalid resolution accepted");
   var standard="+NordenUI 16x9\r\n-NordenUI 21x9\r\n+Other\r\n";
   // At an ultrawide size the + and - markers of the two variants swap, "+Other" is untouched and
   // CRLF endings survive.
   Check(DisplayModes.InterfaceFor("3440x1440",standard)=="-NordenUI 16x9\r\n+NordenUI 21x9\r\n+Other\r\n","Wide UI mismatch");
   // Round trip: switching back at a 16:10 size must restore the original text exactly.
   Check(DisplayModes.InterfaceFor("1920x1200",DisplayModes.InterfaceFor("3440x1440",standard))==standard,"Standard UI did not return");
   var legacy=standard+"+Smaller HUD with Dot Aim\r\n";
   // An extra enabled HUD line must also be switched to "-" at ultrawide.
   Check(DisplayModes.InterfaceFor("3440x1440",legacy).Contains("-Smaller HUD with Dot Aim"),"Legacy HUD still overrides Norden");

   var store=new SettingsStore(root,null);
   var snapshot=store.Snapshot();
   var plan=store.Plan("3440x1440","60",1,false,snapshot);
   Check(SettingsStore.SectionGet(plan[2],"Display","iSize W")=="3440"&&SettingsStore.SectionGet(plan[2],"Display","iSize H")=="1440"&&SettingsStore.Active(plan[0],"NordenUI 21x9")&&!SettingsStore.Active(plan[0],"NordenUI 16x9"),"Ultrawide plan inconsistent");
   // Snapshots are compared element by element before and after planning, which proves Plan does
   // not write live settings.
   Check(snapshot.Zip(store.Snapshot(),(a,b)=>a.SequenceEqual(b)).All(x=>x),"Planning touched live settings");

   // The fixture mixes Qt-style escapes (@ByteArray, doubled backslashes, escaped quotes),
   // forward-slash paths with a doubled slash, an external drive path, and a sibling folder that
   // shares the old prefix but must not be rebased.
   const string sample="[General]\r\ngamePath=@ByteArray(C:\\\\Old\\\\Skyrim)\r\n[customExecutables]\r\n1\\binary=C:/Old/Skyrim//skse64_loader.exe\r\n1\\arguments=-d:\\\"C:\\\\Old\\\\Skyrim\\\\Data\\\\\\\"\r\n1\\workingDirectory=C:\\\\Old\\\\Skyrim\\\\\r\n2\\binary=D:/External/Tool.exe\r\n3\\binary=C:/Old/SkyrimExtra/tool.exe\r\n[Plugin]\r\nopaque=keep-this\r\n";
   // The target path contains Cyrillic letters, spaces and an ampersand.
   var relocated=PortableTools.ModOrganizer(sample,"E:\\Игры & Моды\\Skyrim");
   Check(relocated.Contains(@"1\binary=E:/Игры & Моды/Skyrim//skse64_loader.exe"),"Executable rebase failed");
   Check(relocated.Contains(@"E:\\Игры & Моды\\Skyrim\\Data"),"Escaped argument rebase failed");
   // "SkyrimExtra" staying unchanged shows that prefix matching respects folder boundaries.
   Check(relocated.Contains("D:/External/Tool.exe")&&relocated.Contains("C:/Old/SkyrimExtra/tool.exe")&&relocated.Contains("opaque=keep-this"),"Unrelated configuration changed");
   // Rebasing already-rebased text must return it unchanged.
   Check(PortableTools.ModOrganizer(relocated,"E:\\Игры & Моды\\Skyrim")==relocated,"MO2 rebase not idempotent");

   string folder=Path.Combine(root,"_CodexNotes/desktop-tools-fixture/Новая папка & тест");Directory.CreateDirectory(folder);
   // Real configs are copied from root into the fixture through FileTransaction.Within, so repairs
   // only touch the copies.
   foreach(var file in new[]{"MO2/ModOrganizer.ini","BethINI Standalone/BethINI.ini","MO2/mods/BodySlide_and_Outfit_Studio_/CalienteTools/BodySlide/Config.xml"}){var target=FileTransaction.Within(folder,file);Directory.CreateDirectory(Path.GetDirectoryName(target));File.Copy(FileTransaction.Within(root,file),target,true);}
   var repairs=PortableTools.Plan(folder,"Velrelix 2.2 - Personal 18+");
   foreach(var change in repairs)File.WriteAllBytes(FileTransaction.Within(folder,change.Path),change.After);
   // After applying the first plan, a second plan must be empty. Any leftover changes are dumped
   // as before/after files for inspection.
   var repeated=PortableTools.Plan(folder,"Velrelix 2.2 - Personal 18+");
   foreach(var change in repeated){File.WriteAllBytes(Path.Combine(root,"_CodexNotes/portable-repeat-before-"+Path.GetFileName(change.Path)),change.Before);File.WriteAllBytes(Path.Combine(root,"_CodexNotes/portable-repeat-after-"+Path.GetFileName(change.Path)),change.After);}
   Check(repeated.Count==0,"Repeated launch would keep making path backups: "+string.Join(", ",repeated.Select(c=>c.Path)));
   Check(PortableTools.ToolTitle(folder,"BodySlide.exe")=="BodySlide x64","BodySlide shortcut title lost");
   Check(PortableTools.ToolTitle(folder,"Pandora Behaviour Engine+.exe").Length>0,"Pandora title lost");

   // Reload is non-public and is invoked through reflection so the window gets filled without
   // going through normal startup.
   var window=Assets.Window();var launcher=new Launcher(window,root);typeof(Launcher).GetMethod("Reload",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).Invoke(launcher,null);
   var resolutionBox=(ComboBox)window.FindName("Resolution");Check(resolutionBox.Items.Count>=2&&resolutionBox.SelectedItem is DisplayMode,"Dynamic monitor choices missing");
   ((Button)window.FindName("DetectDisplay")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));Check(resolutionBox.SelectedItem is DisplayMode&&((DisplayMode)resolutionBox.SelectedItem).Desktop,"Monitor detection selection failed");
   ((Button)window.FindName("NavHome")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));Render(window,Path.Combine(root,"_CodexNotes/desktop-tools-home.png"));
   ((Button)window.FindName("Discard")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
   ((Button)window.FindName("GameplayTab")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
   var rows=(StackPanel)window.FindName("GameplayRows");Check(rows.Children.Count==10,"Gameplay rows missing");
   Render(window,Path.Combine(root,"_CodexNotes/desktop-tools-gameplay.png"));
   // The first four tagged combos in tree order must have ids starting with "vl-".
   Check(Combos(rows).Where(c=>c.Tag is string).Select(c=>(string)c.Tag).Take(4).All(id=>id.StartsWith("vl-")),"Killmove controls must be first");

   File.WriteAllText(marker,"PASS: monitor modes (including 16:10, 21:9, 32:9, UHD); invalid resolutions; Norden selection; relocation with Unicode/spaces/ampersand and Qt escapes; unrelated and external paths preserved; repeat preparation is a no-op; named MO2 tool routes; home and gameplay rendered. Live settings untouched; no tool/game launched.",Encoding.UTF8);
  } catch(Exception e){File.WriteAllText(marker,"FAIL: "+e,Encoding.UTF8);Environment.ExitCode=1;}
 }
}
