/*
 * Runs a self-check of the preview camera rig, of alpha classification for preview materials, and
 * of the launcher's fitting screen, then writes a PASS line or a FAIL line with the failing stage
 * to a text file under root. The at variable names the current stage so the catch block can report
 * where it stopped, and any failure also sets the process exit code to 1. The UI stage drives
 * named controls on a real window, waits through a private static Wait method on CuratedLooksTests
 * reached by reflection, and saves PNG snapshots of each pose.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using WelbeLio;
static class FittingTests {
  static readonly BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
  static void Check(bool value, string message) { if (!value) throw new Exception(message); }
  static void Image(Window w, string root, string name) {
    // The window is never shown, so layout is forced at a fixed 1160x780 before rendering; the PNG
    // goes to IxleZo/Reports under root, which must already exist.
    FrameworkElement e = (FrameworkElement)w.Content; e.Measure(new Size(1160, 780)); e.Arrange(new Rect(0, 0, 1160, 780)); e.UpdateLayout();
    var bmp = new RenderTargetBitmap(1160, 780, 96, 96, PixelFormats.Pbgra32); bmp.Render(e);
    var png = new PngBitmapEncoder(); png.Frames.Add(BitmapFrame.Create(bmp));
    using (var f = File.Create(Path.Combine(root, "IxleZo/Reports/" + name + ".png"))) png.Save(f);
  }
  public static void Run(string root) {
    Window w = null; string at = "camera";
    string result = Path.Combine(root, "_CodexNotes/fitting-tests.txt");
    try {
      var cam = new PreviewCameraRig(); cam.Full(250, 330);
      // beforeFrac is the vertical screen fraction where height 122 sits, found from the camera
      // height and the span of the 250x330 view; zooming with the pointer at that y and
      // recomputing must give the same fraction, so the head stays under the pointer.
      double targetHeight = 122 - cam.Height, beforeFrac = .5 - targetHeight / cam.Span(250, 330);
      cam.Zoom(120, beforeFrac * 330, 250, 330);
      double afterFrac = .5 - (122 - cam.Height) / cam.Span(250, 330);
      Check(Math.Abs(beforeFrac - afterFrac) < .00001, "Zoom moved head away from pointer");
      double oldHeight = cam.Height; cam.Pan(25, 250, 330); Check(cam.Height > oldHeight, "Drag height does not move camera");
      cam.Face(); Check(cam.Height == 122 && cam.Distance < 60, "Face not framed");
      cam.Zoom(100000, 0, 250, 330); Check(cam.Distance >= 38 && cam.Height <= 145, "Zoom bounds exceeded");
      // A large downward move must clamp the height at 3, not go below the feet.
      cam.Move(-500); Check(cam.Height == 3, "Height below feet"); cam.Full(250, 330);
      Check(cam.Whole && cam.Height == 65 && cam.Distance > 200, "Cannot return to whole body");

	  // Two 1x1 pixels differ only in alpha, 254 against 0, so a near-opaque skin texture must not
	  // be classed as transparent like an eyelash card.
	  at = "alpha material"; BitmapSource skin = BitmapSource.Create(1, 1, 96, 96, PixelFormats.Bgra32, null, new byte[] { 80, 80, 80, 254 }, 4), lash = BitmapSource.Create(1, 1, 96, 96, PixelFormats.Bgra32, null, new byte[] { 80, 80, 80, 0 }, 4);
	  Check(!PreviewMaterials.Transparent(skin) && PreviewMaterials.Transparent(lash), "Skin classified as eyelash transparency");

	  at = "UI"; w = Assets.Window();
      var launcher = new Launcher(w, root);
      // Reload is private and is invoked directly to load data before the character page opens.
      typeof(Launcher).GetMethod("Reload", flags).Invoke(launcher, null);
      ((Button)w.FindName("NavCharacter")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
      var box = (ComboBox)w.FindName("CharacterChoice"); var library = (ListBox)w.FindName("LookLibrary");
      foreach (int sex in new int[] { 0, 1 }) {
        var card = new PlayerCard { schema = 1, id = "fitting_" + sex, name = "Примерка", sex = sex, race = "Skyrim.esm|013746", raceName = "Норд" };
        // Single throws if the library has no wanderer recipe or more than one.
        box.Items.Add(card); box.SelectedItem = card; library.SelectedItem = library.Items.OfType<LookRecipe>().Single(r => r.family == "wanderer");
        typeof(CuratedLooksTests).GetMethod("Wait", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { w });
	    Image(w, root, "fitting-full-" + sex);
        ((Button)w.FindName("PreviewFace")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        // The preview camera's Z carries the rig height and Y its negated distance, so the Face
        // frame must put Z at 122.
        var c = (PerspectiveCamera)((Viewport3D)w.FindName("OutfitPreview")).Camera; Check(c.Position.Z == 122 && c.Position.Y == -53, "Face button not wired");
        Image(w, root, "fitting-face-" + sex);
        ((Slider)w.FindName("PreviewHeight")).Value = 34;
        c = (PerspectiveCamera)((Viewport3D)w.FindName("OutfitPreview")).Camera; Check(c.Position.Z == 34, "Vertical slider not wired");
        Image(w, root, "fitting-boots-" + sex);
        library.SelectedItem = library.Items.OfType<LookRecipe>().Single(r => r.family == "scholar");
        typeof(CuratedLooksTests).GetMethod("Wait", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { w });
        // Switching to the scholar outfit must keep the height of 34 set by the slider.
        c = (PerspectiveCamera)((Viewport3D)w.FindName("OutfitPreview")).Camera; Check(c.Position.Z == 34, "Changing clothes reset camera height");
        ((Button)w.FindName("PreviewFull")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        c = (PerspectiveCamera)((Viewport3D)w.FindName("OutfitPreview")).Camera; Check(c.Position.Z == 65 && c.Position.Y < -200, "Full button not wired");
        Image(w, root, "fitting-scholar-" + sex);
	    // previewModels is a private field read to see which models the preview actually loaded
	    // for this sex.
	    var models = (string[])typeof(Launcher).GetField("previewModels", flags).GetValue(launcher);
	    Check(models.Contains("@portrait/" + (sex == 1 ? "female" : "male") + "-face"), "Wrong portrait sex");
	    // With the scholar outfit on, no default portrait hair model may be loaded.
	    Check(!models.Any(m => m.StartsWith("@portrait/") && m.EndsWith("-hair")), "Default portrait hair leaks through hood");
      }
      w.Close(); w = null; File.WriteAllText(result, "PASS: pointer-anchored zoom, vertical pan, distance/height bounds, face/full frames; actual WPF face/full buttons and height slider; camera retained across outfit edits; both sex portraits and scholar models rendered in full launcher; hood hides default portrait hair; near-opaque skin kept before transparent cards. No saves or game settings written.");
    } catch (Exception e) { File.WriteAllText(result, "FAIL at " + at + ": " + e); Environment.ExitCode = 1; }
    finally { if (w != null) w.Close(); }
  }
}
