/*
 * Headless UI check for the sharing controls that writes PASS or FAIL to a report file rather than
 * throwing. Each window is laid out at a fixed size without being shown. Named buttons are checked
 * to lie fully inside that area, and the result is saved as a PNG beside the report. The hub and
 * RFAD windows also get a simulated click on their sharing button to prove the
 * PeerSharingRequested event fires. A shared click counter runs across both windows, so the checks
 * must run in this order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
internal static class PeerUiTests{
/// <summary>
/// Yields every FrameworkElement in the visual tree depth-first, parent before children.
/// Non-FrameworkElement nodes are walked through but not returned.
/// </summary>
static IEnumerable<FrameworkElement> Nodes(DependencyObject value){if(value is FrameworkElement element)yield return element;for(int i=0;i<VisualTreeHelper.GetChildrenCount(value);i++)foreach(var child in Nodes(VisualTreeHelper.GetChild(value,i)))yield return child;}
static void Check(bool okay,string text){if(!okay)throw new Exception(text);}
/// <summary>
/// Measure, Arrange and UpdateLayout stand in for showing the window so the visual tree and
/// RenderSize exist. Only the three named buttons are bounds-checked, by mapping each one's
/// rectangle into root coordinates. Any that are absent are simply skipped. Rendering uses 96 DPI,
/// so pixel size equals the given width and height.
/// </summary>
static void Render(Window window,string path,int width,int height){var root=(FrameworkElement)window.Content;root.Measure(new Size(width,height));root.Arrange(new Rect(0,0,width,height));root.UpdateLayout();foreach(var button in Nodes(root).OfType<Button>().Where(x=>x.Name=="CommonPeerSharing"||x.Name=="RfadPeerSharing"||x.Name=="CommonLauncherUpdate")){var bounds=button.TransformToAncestor(root).TransformBounds(new Rect(button.RenderSize));Check(bounds.Left>=0&&bounds.Right<=width&&bounds.Top>=0&&bounds.Bottom<=height,"Sharing/update control clipped: "+button.Name);}var encoder=new PngBitmapEncoder();var target=new RenderTargetBitmap(width,height,96,96,PixelFormats.Pbgra32);target.Render(root);encoder.Frames.Add(BitmapFrame.Create(target));using(var stream=File.Create(path))encoder.Save(stream);}
internal static void Run(string root){string dir=Path.Combine(root,"_CodexNotes");Directory.CreateDirectory(dir);string report=Path.Combine(dir,"peer-ui-tests.txt");try{
// Raising Button.ClickEvent directly runs the click handlers without input. Single fails if the
// named button is missing or duplicated.
var state=new CollectionCardState{Id="vasyan",Title="WELBELIO",Status="Готово к игре"};var hub=new CollectionHubWindow(state,new CollectionCardState{Id="rfad",Title="RFAD",Status="Готово к игре"});int clicks=0;hub.PeerSharingRequested+=()=>clicks++;Render(hub,Path.Combine(dir,"peer-hub-980.png"),980,650);Nodes((DependencyObject)hub.Content).OfType<Button>().Single(x=>x.Name=="CommonPeerSharing").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));Check(clicks==1,"Common sharing button callback missing");hub.Close();
// The same counter keeps running, so a working RFAD button brings it to exactly 2.
var rfad=new RfadWindow(@"F:\VasyanWorkspace\TestInstallations\peer-ui-fixture");rfad.PeerSharingRequested+=()=>clicks++;Render(rfad,Path.Combine(dir,"peer-rfad-980.png"),980,650);Nodes((DependencyObject)rfad.Content).OfType<Button>().Single(x=>x.Name=="RfadPeerSharing").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));Check(clicks==2,"RFAD sharing button callback missing");rfad.Close();
// Preview mode uses fixed preferences and canned status text, so no live runtime state is read or
// written.
var window=new PeerWindow(true);Render(window,Path.Combine(dir,"peer-panel.png"),630,655);window.Close();
File.WriteAllText(report,"PASS: both common/RFAD sharing controls and callbacks; narrow 980x650 layouts; preview panel renders. No controller/network/game launched.\n");}catch(Exception error){File.WriteAllText(report,"FAIL: "+error);Environment.ExitCode=1;}}}
