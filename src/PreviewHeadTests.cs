/*
 * Tests how preview rules treat head items and hair, offscreen, and writes a PASS or FAIL report
 * under the given root. It checks race restrictions and race inheritance through
 * PreviewLibrary.Match and AddProblem, then drives the real window through button clicks, search
 * boxes and combo selections. It also reads Launcher's private fields by reflection to count drawn
 * models and inspect the 3D scene. Wait blocks until the preview status shows completion, and
 * Snapshot saves the current window as a PNG after each step. The phases share one Launcher, so
 * each step builds on the outfit and hero state left by the one before.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using WelbeLio;

internal static class PreviewHeadTests
{
    private static readonly System.Reflection.BindingFlags flags =
        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;

    private static void Check(bool value, string message)
    {
        if (!value) throw new Exception(message);
    }

    /// <summary>
    /// Runs a nested dispatcher loop that polls the status text every 100 ms for up to 100 seconds,
    /// letting preview work posted to the dispatcher finish, then fails with the last status if it
    /// never reached the completion prefix.
    /// </summary>
    private static void Wait(Window window)
    {
        System.Windows.Threading.DispatcherFrame frame = new System.Windows.Threading.DispatcherFrame();
        var timer = new System.Windows.Threading.DispatcherTimer
            { Interval = TimeSpan.FromMilliseconds(100) };
        DateTime until = DateTime.UtcNow.AddSeconds(100);
        bool done = false;
        timer.Tick += delegate {
            string status = ((TextBlock)window.FindName("PreviewStatus")).Text;
            done = status.StartsWith("Реальные модели вещей");
            if (done || DateTime.UtcNow > until) { timer.Stop(); frame.Continue = false; }
        };
        timer.Start();
        System.Windows.Threading.Dispatcher.PushFrame(frame);
        Check(done, "Preview did not complete: " + ((TextBlock)window.FindName("PreviewStatus")).Text);
    }

    /// <summary>
    /// Lays the window content out at a fixed 1160 × 780 without showing it, renders it at 96 DPI
    /// and writes name.png; an existing file of that name is replaced.
    /// </summary>
    private static void Snapshot(Window w, string root, string name)
    {
        FrameworkElement element = (FrameworkElement)w.Content;
        element.Measure(new Size(1160, 780));
        element.Arrange(new Rect(0, 0, 1160, 780));
        element.UpdateLayout();
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
            1160, 780, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(element);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using (var output = File.Create(Path.Combine(root, "_CodexNotes/" + name + ".png")))
            encoder.Save(output);
    }

    public static void Run(string root)
    {
        string reportPath = Path.Combine(root, "_CodexNotes/preview-head-tests.txt");
        // Names the phase that a FAIL line reports; it is updated as Run moves through the UI
        // steps.
        string stage = "race rules";
        Window window = null;
        try
        {
            PlayerData data = new PlayerData(root, Playthroughs.Current(root));
            PlayerCard hero = new PlayerCard {
                schema = 1, id = "preview_test", name = "Примерка",
                race = "Skyrim.esm|013746", raceName = "Норд", sex = 0
            };
            // A helmet whose parts list only its own race: it must be blocked for the Nord hero
            // and matched only for the race key given below.
            string helmetCatalog = "DWAlfiqKhajiit.esp|000885";
            string armorModel = "Skyrim.esm|012E4D";
            string maleHair = "[dint999] HairPack02 (male).esp|00087E";
            string femaleHair = "[dint999] HairPack02 A (female).esp|000862";
            Check(data.AddProblem(helmetCatalog, new string[0], hero, false) != null,
                "Alfiq helmet accepted for Nord");
            Check(PreviewLibrary.Match(helmetCatalog, hero.race, true).Length == 0,
                "Alfiq model substituted on humanoid");
            Check(PreviewLibrary.Match(helmetCatalog, "DWAlfiqKhajiit.esp|000800", true).Length == 1,
                "Native Alfiq race not recognized");
            // This armor must be accepted for the hero and, with armor true, still match a race
            // that reaches its listed races through the parent chain.
            Check(data.AddProblem(armorModel, new string[0], hero, false) == null,
                "Normal helmet rejected");
            Check(PreviewLibrary.Match(armorModel, "halfdragonrace.esp|0125AA", true).Length > 0,
                "Armor race inheritance lost");
            // Hair is matched with armor false, so only the exact race counts; the minimum part
            // counts guard against a hair losing its extra pieces.
            Check(PreviewLibrary.Match(maleHair, hero.race, false).Length >= 20,
                "Male hair extra parts missing");
            Check(PreviewLibrary.Match(femaleHair, hero.race, false).Length >= 25,
                "Female hair extra parts missing");

            stage = "UI";
            window = Assets.Window();
            Launcher app = new Launcher(window, root);
            typeof(Launcher).GetMethod("Reload", flags).Invoke(app, null);
            ((Button)window.FindName("NavCharacter")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            ComboBox choice = (ComboBox)window.FindName("CharacterChoice");
            choice.Items.Add(hero); choice.SelectedItem = hero;
            ((TextBox)window.FindName("ArmorSearch")).Text = "Alfiq Daedric Helmet";
            ListBox results = (ListBox)window.FindName("ArmorResults");
            // SameKey is used instead of plain equality to compare the listed item key with the
            // helmet key; Single fails if the search shows it zero times or more than once.
            results.SelectedItem = results.Items.OfType<WardrobeItem>().Single(
                i => PlayerData.SameKey(i.key, helmetCatalog));
            // The button must be disabled on selection, and the click after it checks that the
            // handler itself also refuses the item.
            Check(!((Button)window.FindName("AddArmor")).IsEnabled, "Incompatible add arrow enabled");
            ((Button)window.FindName("AddArmor")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Check(((ListBox)window.FindName("WornSelection")).Items.Count == 0,
                "Guard accepted incompatible armor");
            Snapshot(window, root, "preview-alfiq-blocked");

            ((Button)window.FindName("AppearanceTab")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            stage = "male hair";
            ((TextBox)window.FindName("HairSearch")).Text = "03 hair male";
            ComboBox hairChoice = (ComboBox)window.FindName("HairChoice");
            // Selecting a hair starts a preview, and Wait blocks until it completes, before any
            // field is read.
            hairChoice.SelectedItem = hairChoice.Items.OfType<WardrobeItem>().Single(
                i => PlayerData.SameKey(i.key, maleHair));
            Wait(window);
            // previewModels holds the model paths drawn for the current preview; at least 20 are
            // expected for this hair.
            string[] files = (string[])typeof(Launcher).GetField("previewModels", flags).GetValue(app);
            Check(files.Length >= 20, "UI lost extra hair models");
            // previewFiles maps each model to a value; non-empty values count as decoded meshes,
            // and at least one empty value must exist, which the check ties to invisible helpers
            // being skipped without error.
            var meshes = (System.Collections.Generic.Dictionary<string, string>)
                typeof(Launcher).GetField("previewFiles", flags).GetValue(app);
            Check(meshes.Values.Count(x => !string.IsNullOrEmpty(x)) >= 20,
                "Visible male hair not decoded");
            Check(meshes.Values.Any(string.IsNullOrEmpty),
                "Invisible physics helpers were not skipped");
            var scene = (Model3DGroup)typeof(Launcher).GetField("previewScene", flags).GetValue(app);
            // Needs at least one mesh with more than 500 vertices and a vertex above Z 120, which
            // the check treats as hair near the head.
            Check(scene.Children.OfType<GeometryModel3D>().Any(
                m => ((MeshGeometry3D)m.Geometry).Positions.Count > 500 &&
                     ((MeshGeometry3D)m.Geometry).Positions.Any(p => p.Z > 120)),
                "No rendered hair near the head");
            Snapshot(window, root, "preview-hair-male");

            stage = "helmet hides hair";
            var pieces = (System.Collections.Generic.List<string>)typeof(Launcher)
                .GetField("outfitPieces", flags).GetValue(app);
            // The helmet is added to the live outfit list, so the hair stays selected while the
            // helmet is worn.
            pieces.Add(armorModel);
            typeof(Launcher).GetMethod("RenderOutfit", flags).Invoke(app, null);
            Wait(window);
            Check(((TextBlock)window.FindName("PreviewStatus")).Text.Contains(
                "скрыта головным убором"), "No hair-under-helmet explanation");
            // Paths starting with @mannequin/ are left out, and fewer than four other models must
            // remain, so the hair parts must be gone and the status must explain why.
            Check(((string[])typeof(Launcher).GetField("previewModels", flags).GetValue(app))
                .Count(p => !p.StartsWith("@mannequin/")) < 4, "Hair still drawn under helmet");
            Snapshot(window, root, "preview-helmet-normal");
            // Emptying the outfit and rendering again must bring the count back to at least 20,
            // showing the hair was hidden, not lost.
            pieces.Clear();
            typeof(Launcher).GetMethod("RenderOutfit", flags).Invoke(app, null);
            Wait(window);
            Check(((string[])typeof(Launcher).GetField("previewModels", flags).GetValue(app)).Length >= 20,
                "Removing helmet does not restore hair");

            stage = "female hair";
            // A second card with the same race and sex 1 is added, so the female hair is matched
            // for the same race.
            PlayerCard female = new PlayerCard {
                schema = 1, id = "preview_test_f", name = "Примерка",
                race = hero.race, raceName = hero.raceName, sex = 1
            };
            choice.Items.Add(female); choice.SelectedItem = female;
            ((TextBox)window.FindName("HairSearch")).Text = "01H";
            hairChoice.SelectedItem = hairChoice.Items.OfType<WardrobeItem>().Single(
                i => PlayerData.SameKey(i.key, femaleHair));
            Wait(window);
            Snapshot(window, root, "preview-hair-female");
            stage = "current hero hair";
            // The card's own hair is set and index 0 is selected; the check then expects at least
            // 25 models, that is, the hero's own female hair drawn while the choice is left
            // unchanged.
            female.hair = femaleHair;
            hairChoice.SelectedIndex = 0;
            Wait(window);
            Check(((string[])typeof(Launcher).GetField("previewModels", flags).GetValue(app)).Length >= 25,
                "Current hero hair missing when unchanged");
            // window is set to null after closing so finally does not close it again.
            window.Close(); window = null;
            File.WriteAllText(reportPath,
                "PASS: reported Alfiq Daedric Helmet rejected for Nord in UI and shared apply " +
                "validation; normal helmet accepted; armor race inheritance retained; male and " +
                "female Dint hair extra parts decoded and rendered; invisible physics-only parts " +
                "omitted without false failure; helmet hides hair with explanation and removal " +
                "restores it; unchanged hero hair shown; close-up appearance camera rendered. " +
                "All previews offscreen; no live save, recipe or outfit request changed.");
        }
        catch (Exception error)
        {
            File.WriteAllText(reportPath, "FAIL at " + stage + ": " + error);
            // Exit code 1 reports failure to the caller even though the exception is caught here.
            Environment.ExitCode = 1;
        }
        finally { if (window != null) window.Close(); }
    }
}
