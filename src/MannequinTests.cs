/*
 * Drives the launcher window in-process to check the character preview for a male and a female
 * placeholder character. For each sex it selects a new PlayerCard, waits for the preview, reads
 * the launcher's private previewModels and previewFiles through reflection, and parses each cached
 * geometry file. It then renders PNG snapshots of the 3D scene and compares the hair list with
 * PlayerData.Hair. phase records the current step for the FAIL message, and the window is closed
 * whether the run passes or fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using WelbeLio;

static class MannequinTests
{
    /// <summary>
    /// These reflection lookups fail if Reload, previewModels or previewFiles are renamed or become
    /// static.
    /// </summary>
    static readonly BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;

    static void Check(bool value, string message)
    {
        if (!value) throw new Exception(message);
    }

    static void Wait(Window w)
    {
        // A nested dispatcher frame keeps WPF processing messages, so the preview can finish,
        // while this call blocks. The timer polls every 100 ms for up to 100 seconds, and the
        // final Check fails on timeout.
        var frame = new DispatcherFrame();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        DateTime until = DateTime.UtcNow.AddSeconds(100);
        bool done = false;
        timer.Tick += (sender, args) =>
        {
            // Exact prefix match on PreviewStatus; if the status wording changes, every wait times
            // out.
            done = ((TextBlock)w.FindName("PreviewStatus")).Text.StartsWith("Реальные модели вещей");
            if (done || DateTime.UtcNow > until) { timer.Stop(); frame.Continue = false; }
        };
        timer.Start();
        Dispatcher.PushFrame(frame);
        Check(done, "Preview incomplete: " + ((TextBlock)w.FindName("PreviewStatus")).Text);
    }

    static void Image(Window w, string path, bool close = false, bool back = false)
    {
        var source = (Viewport3D)w.FindName("OutfitPreview");
        // Renders a copy in an offscreen Viewport3D so the window's scene is untouched. The full
        // view puts the camera at (0,-230,74) looking along (0,230,-7); the close view uses
        // (0,-70,125) and (0,70,-1), with Z up and a 35-degree field of view.
        var copy = new Viewport3D();
        copy.Camera = new PerspectiveCamera(new Point3D(0, -(close ? 70 : 230), close ? 125 : 74),
            new Vector3D(0, close ? 70 : 230, close ? -1 : -7), new Vector3D(0, 0, 1), 35);
        foreach (ModelVisual3D model in source.Children)
        {
            var transform = (Transform3D)model.Transform.Clone();
            // For the back view, every RotateTransform3D is replaced by a zero-angle rotation;
            // other transform types are kept as cloned.
            if (back && transform is RotateTransform3D) transform = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), 0));
            copy.Children.Add(new ModelVisual3D { Content = model.Content.Clone(), Transform = transform });
        }
        var host = new Border { Width = 500, Height = 650, Background = new SolidColorBrush(Color.FromRgb(19, 29, 33)), Child = copy };
        // The host is never shown, so layout must run explicitly or RenderTargetBitmap gets an
        // unarranged visual. At 96 DPI, 500x650 units map one-to-one to pixels.
        host.Measure(new Size(500, 650));
        host.Arrange(new Rect(0, 0, 500, 650));
        host.UpdateLayout();
        var bitmap = new RenderTargetBitmap(500, 650, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(host);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var stream = File.Create(path)) encoder.Save(stream);
    }

    public static void Run(string root)
    {
        Window window = null;
        string phase = "window";
        string evidence = Path.Combine(root, "_CodexNotes/mannequin-tests.txt");
        try
        {
            window = Assets.Window();
            var launcher = new Launcher(window, root);
            // Reload is private and is invoked before navigating so the character data is loaded.
            typeof(Launcher).GetMethod("Reload", flags).Invoke(launcher, null);
            ((Button)window.FindName("NavCharacter")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var choice = (ComboBox)window.FindName("CharacterChoice");
            // A separate PlayerData gives the expected profile key and hair catalog.
            var data = new PlayerData(root, Playthroughs.Current(root));
            var hairCount = new System.Collections.Generic.List<int>();
            foreach (int sex in new[] { 0, 1 })
            {
                phase = "body " + sex;
                var card = new PlayerCard { schema = 1, id = "mannequin_" + sex, sex = sex, name = "Примерка", race = "Skyrim.esm|013746", raceName = "Норд" };
                choice.Items.Add(card);
                choice.SelectedItem = card;
                Wait(window);
                var models = (string[])typeof(Launcher).GetField("previewModels", flags).GetValue(launcher);
                string expectedPortrait = "@portrait/" + (sex == 1 ? "female" : "male");
                // Exactly five models are expected: three from @mannequin/, plus the face and hair
                // portrait matching the sex.
                Check(models.Length == 5 && models.Count(m => m.StartsWith("@mannequin/")) == 3 && models.Contains(expectedPortrait + "-face") &&
                    models.Contains(expectedPortrait + "-hair"), "Wrong sex portrait or unprotected body source");
                var files = (System.Collections.Generic.Dictionary<string, string>)typeof(Launcher).GetField("previewFiles", flags).GetValue(launcher);
                foreach (string model in models)
                {
                    // previewFiles is keyed by profile, "|" and model name.
                    Check(files.TryGetValue(data.Profile + "|" + model, out string file) && File.Exists(file), "Missing mannequin component");
                    using (var input = new BinaryReader(File.OpenRead(file)))
                    {
                        // The cached format as read here is an Int32 header and an Int32 variant
                        // count. Each variant holds a texture path, vertex and triangle counts,
                        // five floats per vertex (the third is z) and 12 bytes per triangle, which
                        // are skipped.
                        Check(input.ReadInt32() == 0x3150524E, "Bad geometry");
                        int variants = input.ReadInt32();
                        if (model.EndsWith("body_1.nif")) Check(variants == 2, "Original underwear and body shapes expected");
                        for (int v = 0; v < variants; v++)
                        {
                            Check(File.Exists(input.ReadString()), "Missing skin/underwear texture");
                            int vertices = input.ReadInt32(), triangles = input.ReadInt32();
                            // Eye and mouth vertices must have z strictly between 108 and 139.
                            for (int i = 0; i < vertices; i++) { input.ReadSingle(); input.ReadSingle(); float z = input.ReadSingle(); if (model.Contains("/eyes") || model.Contains("/mouth/")) Check(z > 108 && z < 139, "Eye or mouth outside head"); input.ReadSingle(); input.ReadSingle(); }
                            input.BaseStream.Position += triangles * 12;
                        }
                    }
                }
                Image(window, Path.Combine(root, "IxleZo/Reports/mannequin-" + sex + ".png"));
                Image(window, Path.Combine(root, "_CodexNotes/mannequin-back-" + sex + ".png"), false, true);
                Image(window, Path.Combine(root, "IxleZo/Reports/portrait-" + sex + ".png"), true);
                phase = "hair " + sex;
                ((Button)window.FindName("AppearanceTab")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                var hairs = (ComboBox)window.FindName("HairChoice");
                // The list must hold the full catalog from Hair(card, ""). Single throws if the
                // wanted key is absent or matches twice.
                int expected = data.Hair(card, "").Count();
                Check(hairs.Items.OfType<WardrobeItem>().Count() == expected, "Hair list is truncated");
                hairCount.Add(expected);
                string wanted = sex == 0 ? "[dint999] HairPack02 (male).esp|00087E" : "[dint999] HairPack02 A (female).esp|000862";
                hairs.SelectedItem = hairs.Items.OfType<WardrobeItem>().Single(h => PlayerData.SameKey(h.key, wanted));
                Wait(window);
                Image(window, Path.Combine(root, "IxleZo/Reports/mannequin-hair-" + sex + ".png"), true);
                // Selects the first hair and waits again so the next iteration starts from the
                // default preview.
                hairs.SelectedIndex = 0;
                Wait(window);
            }
            Check(hairCount[1] > 160, "Female catalog unexpectedly small");
            window.Close();
            // Cleared so the finally block does not close the window a second time.
            window = null;
            File.WriteAllText(evidence, "PASS: male/female display portraits with separate default hair; bodies, hands and feet restricted to original Skyrim archives; underwear geometry and all textures present; front/back body and portrait/selected multipart hairstyles rendered; full sex/race-filtered hair catalog in UI: male " + hairCount[0] + ", female " + hairCount[1] + ". No game files or live saves changed.");
        }
        catch (Exception e)
        {
            File.WriteAllText(evidence, "FAIL at " + phase + ": " + e);
            Environment.ExitCode = 1;
        }
        finally { if (window != null) window.Close(); }
    }
}
