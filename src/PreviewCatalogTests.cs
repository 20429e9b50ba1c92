/*
 * Runs an offscreen regression pass over the preview catalog and the wardrobe screen, then writes
 * a PASS or FAIL report under the given root. It first checks rules with no UI: which items
 * AddProblem accepts or rejects for a test hero, and which racial variants PreviewLibrary.Match
 * returns. It then builds the real window, drives it by raising button clicks and setting control
 * values, and reaches Launcher's private members by reflection. Each of three helmets is rendered
 * for both sexes and saved as a PNG. The first failing Check throws, and the catch records the
 * current stage.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using WelbeLio;

/// <summary>
/// Test driver with no state of its own; Run is its only entry point.
/// </summary>
internal static class PreviewCatalogTests
{
    /// <summary>
    /// Launcher's members named below are private instance members found only by string at run
    /// time, so renaming any of them makes these tests fail with a null reference instead of a
    /// compile error.
    /// </summary>
    private static readonly System.Reflection.BindingFlags flags =
        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;

    /// <summary>
    /// Turns a false condition into an exception, so the first failed expectation ends Run and
    /// lands in its catch with the message.
    /// </summary>
    private static void Check(bool value, string message)
    {
        if (!value) throw new Exception(message);
    }

    /// <summary>
    /// Writes the report and sets a nonzero exit code on failure instead of throwing, so a caller
    /// learns the result from the file and the exit code.
    /// </summary>
    public static void Run(string root)
    {
        string reportPath = Path.Combine(root, "_CodexNotes/preview-catalog-tests.txt");
        // Updated before each phase and each capture, so a FAIL line shows how far the run got.
        string stage = "compatibility";
        Window window = null;
        try
        {
            // One PlayerData instance serves every AddProblem check below; the hero card is
            // changed in place between checks.
            PlayerData data = new PlayerData(root, Playthroughs.Current(root));
            PlayerCard hero = new PlayerCard {
                schema = 1, id = "catalog_test", name = "Примерка",
                race = "Skyrim.esm|013746", raceName = "Норд", sex = 0
            };
            // These three keys are reused later for the render loop, and helmets[1] and helmets[2]
            // for the variant checks.
            string[] helmets = { "ccMTYSSE002-VE.esl|000D64", "ccMTYSSE002-VE.esl|000D7D",
                "ccVSVSSE003-NecroArts.esl|000886" };
            // Each helmet must pass AddProblem for both sex values, which gives 3 × 2 = 6
            // acceptance checks.
            foreach (string helmet in helmets)
                for (int sexIndex = 0; sexIndex < 2; sexIndex++) {
                    hero.sex = sexIndex;
                    Check(data.AddProblem(helmet, new string[0], hero, false) == null,
                        "Reported helmet rejected: " + helmet);
                }
            string[][] variants = {
                new[] { "Skyrim.esm|013740", "_arg.nif" },
                new[] { "Skyrim.esm|013745", "_kha.nif" },
                new[] { "Skyrim.esm|013747", "_orc.nif" }
            };
            foreach (string[] variant in variants) {
                // With armor true, Match follows the race parent chain; each race key must yield
                // exactly one part whose male path ends in that race's suffix.
                PreviewPart[] found = PreviewLibrary.Match(helmets[1], variant[0], true);
                Check(found.Length == 1 && found[0].male.EndsWith(variant[1], StringComparison.OrdinalIgnoreCase),
                    "Wrong racial helmet variant: " + variant[0]);
            }
            // No part of helmets[2] lists this race, so Match must return nothing rather than fall
            // back to another race's part.
            Check(PreviewLibrary.Match(helmets[2], "Skyrim.esm|013745", true).Length == 0,
                "Undying Ghost helmet substituted for Khajiit despite absent variant");
            Check(data.AddProblem("OStim.esp|000800", new string[0], hero, false) != null,
                "Invisible service armor selectable");
            Check(data.AddProblem("Animated Wings Ultimate.esp|000ACA", new string[0], hero, false) != null,
                "Effect-only wings offered as a visible mesh");
            // The same item is checked for each sex: rejected for sex 0 and accepted for sex 1, so
            // only the model for the hero's own sex decides the result.
            hero.sex = 0;
            Check(data.AddProblem("WICO - Wild Hunt Gears.esp|0012CE", new string[0], hero, false) != null,
                "Missing male variant accepted");
            hero.sex = 1;
            Check(data.AddProblem("WICO - Wild Hunt Gears.esp|0012CE", new string[0], hero, false) == null,
                "Available female variant wrongly blocked by missing male file");
            // Finds a playable HDPT item with partType 3 that the health data flags; First throws
            // if the catalog has none, which fails the run at this stage.
            WardrobeItem hair = data.Items.Values.First(i => i.kind == "HDPT" && i.partType == 3 &&
                i.playable && PreviewLibrary.ItemProblem(i.key) != null);
            // The converter built with false must return false for that flagged hair.
            Check(!(bool)new HairAvailabilityConverter(false).Convert(
                hair, typeof(bool), null, System.Globalization.CultureInfo.InvariantCulture),
                "Unavailable hair enabled");
            // hero.sex is still 1 from above, so this looks for the first ARMO item whose matched
            // part has a female model listed as broken, which ArmorProblem must then reject.
            string missing = data.Items.Values.Where(i => i.kind == "ARMO").Select(i => i.key)
                .First(k => PreviewLibrary.Match(k, hero.race, true).Any(
                    p => PreviewLibrary.ModelProblem(p.female) != null));
            Check(data.AddProblem(missing, new string[0], hero, false) != null,
                "Known missing mesh accepted");

            stage = "window";
            window = Assets.Window();
            Launcher app = new Launcher(window, root);
            // Reload is invoked directly so the window is populated without being shown.
            typeof(Launcher).GetMethod("Reload", flags).Invoke(app, null);
            ((Button)window.FindName("NavCharacter")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            ComboBox choice = (ComboBox)window.FindName("CharacterChoice");
            // The test hero is added straight to the combo box items, so it need not exist in any
            // saved data.
            choice.Items.Add(hero); choice.SelectedItem = hero;
            ((TextBox)window.FindName("ArmorSearch")).Text = data.Items[missing].editor;
            ListBox results = (ListBox)window.FindName("ArmorResults");
            results.SelectedItem = results.Items.OfType<WardrobeItem>().Single(i => i.key == missing);
            // The add button must already be disabled once the item is selected; the click after
            // it checks that the handler refuses the item too.
            Check(!((Button)window.FindName("AddArmor")).IsEnabled, "Missing mesh add arrow enabled");
            ((Button)window.FindName("AddArmor")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Check(((ListBox)window.FindName("WornSelection")).Items.Count == 0,
                "Missing mesh accepted through handler");
            // The live outfit list is taken by reference, so clearing and adding to it below
            // changes what RenderOutfit draws.
            var pieces = (System.Collections.Generic.List<string>)typeof(Launcher)
                .GetField("outfitPieces", flags).GetValue(app);
            int captureIndex = 0;
            foreach (string helmetKey in helmets)
                for (int capturedSex = 0; capturedSex < 2; capturedSex++)
                {
                    stage = helmetKey + " sex=" + capturedSex;
                    hero.sex = capturedSex;
                    // Exactly one piece is worn per capture, so each render shows only the helmet
                    // under test.
                    pieces.Clear(); pieces.Add(helmetKey);
                    // previewAppearance is set before PreviewCamera runs, and both before
                    // RenderOutfit.
                    typeof(Launcher).GetField("previewAppearance", flags).SetValue(app, true);
                    typeof(Launcher).GetMethod("PreviewCamera", flags).Invoke(app, null);
                    typeof(Launcher).GetMethod("RenderOutfit", flags).Invoke(app, null);
                    // A nested dispatcher frame keeps the message loop running so that preview
                    // work posted to the dispatcher can finish while this method waits.
                    System.Windows.Threading.DispatcherFrame frame = new System.Windows.Threading.DispatcherFrame();
                    var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
                    // Polling every 100 ms stops once the status starts with the completion
                    // prefix, or after 100 seconds, whichever comes first.
                    DateTime until = DateTime.UtcNow.AddSeconds(100);
                    bool done = false;
                    timer.Tick += delegate {
                        done = ((TextBlock)window.FindName("PreviewStatus")).Text.StartsWith("Реальные модели вещей");
                        if (done || DateTime.UtcNow > until) { timer.Stop(); frame.Continue = false; }
                    };
                    timer.Start();
                    System.Windows.Threading.Dispatcher.PushFrame(frame);
                    // done stays false on timeout, so a preview that never completes fails here
                    // instead of hanging.
                    Check(done, "Preview not completed");
                    var scene = (Model3DGroup)typeof(Launcher).GetField("previewScene", flags).GetValue(app);
                    // At least one mesh must use an image-brush diffuse material and have a vertex
                    // with Z above 110, which the check's message treats as head height.
                    Check(scene.Children.OfType<GeometryModel3D>().Any(m =>
                        ((DiffuseMaterial)m.Material).Brush is System.Windows.Media.ImageBrush &&
                        ((MeshGeometry3D)m.Geometry).Positions.Any(p => p.Z > 110)),
                        "Textured helmet not at head height");
                    FrameworkElement contentElement = (FrameworkElement)window.Content;
                    // Measure and Arrange at 1160 × 780 lay the window content out without it
                    // being shown, which RenderTargetBitmap needs to draw anything.
                    contentElement.Measure(new Size(1160, 780));
                    contentElement.Arrange(new Rect(0, 0, 1160, 780));
                    contentElement.UpdateLayout();
                    var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
                        1160, 780, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    bitmap.Render(contentElement);
                    var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                    // captureIndex counts up across the loop, giving files preview-cc-0 to
                    // preview-cc-5.
                    using (var output = File.Create(Path.Combine(root, "_CodexNotes/preview-cc-" +
                        (captureIndex++) + ".png"))) { encoder.Save(output); }
                }
            // window is set to null after closing so the finally block does not close it a second
            // time.
            window.Close(); window = null;
            File.WriteAllText(reportPath,
                "PASS: all 3 reported helmets accepted and rendered at head height for both sexes " +
                "(6 offscreen WPF renders); Argonian/Khajiit/Orc use distinct recorded variants; " +
                "ghost helmet correctly unavailable for Khajiit; effect-only wings and invisible " +
                "service armor blocked; missing model blocked immediately and handler guarded; " +
                "missing male model does not block available female variant; unavailable hair " +
                "disabled. No game, save or outfit request modified.");
        }
        catch (Exception error)
        {
            File.WriteAllText(reportPath, "FAIL at " + stage + ": " + error);
            // A nonzero exit code marks the process as failed even though the exception is caught.
            Environment.ExitCode = 1;
        }
        finally { if (window != null) window.Close(); }
    }
}
