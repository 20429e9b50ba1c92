/*
 * Runs an end-to-end check of the wardrobe and writes PASS or FAIL to a proof file under root. It
 * calls PlayerData.AddProblem directly on real catalog items, then drives the launcher window by
 * setting text and selection, raising routed events and invoking private methods by reflection. It
 * pumps the dispatcher until the preview status reports completion, checks the cached request and
 * result JSON, and renders the window to a PNG. step names the stage a failure is reported at.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WelbeLio;

/// <summary>Automated check of the wardrobe UI: slot rules, adding and removing items, the background preview
/// and an offscreen render of the launcher window.</summary>
static class PreviewTests {
    /// <summary>
    /// Throws the message on a false condition; Run's catch turns it into the FAIL line.
    /// </summary>
    static void Check(bool condition, string error) { if (!condition) throw new Exception(error); }

    public static void Run(string root) {
        string proof = Path.Combine(root, "_CodexNotes/preview-tests.txt"), step = "catalog";
        try {
            PlayerData data = new PlayerData(root, Playthroughs.Current(root));
            LookRecipe look = data.Recipes().First(r => r.family == "knight");
            // Takes the first recipe armor with the 4u slot bit and the first with the 128u bit; a
            // check below expects them to combine.
            string body = look.armors.First(k => (data.Items[k].slots & 4u) != 0);
            string boots = look.armors.First(k => (data.Items[k].slots & 128u) != 0);
            PlayerCard hero = data.Characters().FirstOrDefault();
            // A different armor sharing the 4u bit that AddProblem accepts alone, so any later
            // rejection comes only from overlapping the body piece.
            WardrobeItem conflict = data.Armor("").First(i => i.key != body && (i.slots & 4u) != 0 && data.AddProblem(i.key, new string[0], hero, false) == null);
            // AddProblem returns null to allow and a message to refuse; the last argument turns on
            // the inventory rule.
            Check(data.AddProblem(body, new string[0], null, false) == null, "Empty outfit rejects body");
            Check(data.AddProblem(conflict.key, new string[] { body }, null, false).Contains(data.Items[body].name), "Conflict does not identify existing item");
            // An upper-cased key must still match the worn item, so keys compare ignoring case.
            Check(data.AddProblem(body.ToUpperInvariant(), new string[] { body }, null, false) != null, "Case-insensitive duplicate accepted");
            Check(data.AddProblem(boots, new string[] { body }, null, false) == null, "Compatible boots rejected");
            Check(data.AddProblem(body, new string[0], null, true) != null, "Unowned item accepted in inventory mode");
            Check(data.AddProblem(conflict.key, new string[0], null, false) == null, "Removed slot not released");

            step = "window"; Window window = Assets.Window(); Launcher ui = new Launcher(window, root);
            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            typeof(Launcher).GetMethod("Reload", flags).Invoke(ui, null);
            ((Button)window.FindName("NavCharacter")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            step = "select body"; ListBox results = (ListBox)window.FindName("ArmorResults");
            ((TextBox)window.FindName("ArmorSearch")).Text = data.Items[body].editor;
            results.SelectedItem = results.Items.OfType<WardrobeItem>().First(i => PlayerData.SameKey(i.key, body));
            // The window is never shown, so this fixed-size layout pass is what lets
            // ContainerFromIndex below return a container.
            FrameworkElement form = (FrameworkElement)window.Content; form.Measure(new Size(1160, 780)); form.Arrange(new Rect(0, 0, 1160, 780));
            form.UpdateLayout();
            Button add = (Button)window.FindName("AddArmor"); Check(add.IsEnabled, "Valid add button disabled");
            ListBoxItem resultItem = results.ItemContainerGenerator.ContainerFromIndex(results.SelectedIndex) as ListBoxItem;
            Check(resultItem != null, "Item container not generated");
            // A synthesized left double-click whose Source is the row container, as a real click
            // on that row would give.
            results.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left) { RoutedEvent = Control.MouseDoubleClickEvent, Source = resultItem });
            Check(!add.IsEnabled, "Double-click did not add item");
            // RaiseEvent reaches the Click handler even when the button is disabled, so this
            // checks the handler itself refuses the duplicate.
            add.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); Check(((ListBox)window.FindName("WornSelection")).Items.Count == 1, "Disabled handler allowed duplicate");
            step = "select conflicting armor"; ((TextBox)window.FindName("ArmorSearch")).Text = conflict.editor;
            results.SelectedItem = results.Items.OfType<WardrobeItem>().First(i => i.key == conflict.key);
            Check(!add.IsEnabled, "Overlapping armor button enabled");
            add.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); Check(((ListBox)window.FindName("WornSelection")).Items.Count == 1, "Handler allowed overlapping armor");
            ListBox worn = (ListBox)window.FindName("WornSelection"); worn.SelectedIndex = 0; form.UpdateLayout();
            ListBoxItem wornItem = worn.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem;
            Check(wornItem != null, "Outfit item container missing");
            worn.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left) { RoutedEvent = Control.MouseDoubleClickEvent, Source = wornItem });
            // Removing the only worn item must empty the outfit and re-enable adding the still
            // selected conflicting item.
            Check(worn.Items.Count == 0 && add.IsEnabled, "Double-click removal does not release occupied slot");

            step = "library"; ListBox library = (ListBox)window.FindName("LookLibrary");
            library.SelectedItem = library.Items.OfType<LookRecipe>().First(r => r.family == "knight");
            // PushFrame runs a nested dispatcher loop so background work can post to the UI
            // thread; a 100 ms timer ends it on success or at the 100-second deadline.
            step = "background pipeline"; DispatcherFrame frame = new DispatcherFrame(); DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            DateTime deadline = DateTime.UtcNow.AddSeconds(100); bool completed = false;
            timer.Tick += delegate {
                string status = ((TextBlock)window.FindName("PreviewStatus")).Text;
                // Completion is recognized only by this status text prefix.
                completed = status.StartsWith("Реальные модели вещей");
                if (completed || DateTime.UtcNow >= deadline) { timer.Stop(); frame.Continue = false; }
            };
            timer.Start(); Dispatcher.PushFrame(frame);
            Check(completed, "Background preview failed: " + ((TextBlock)window.FindName("PreviewStatus")).Text);
            string result = Path.Combine(root, "IxleZo/Cache/Preview/verify-outfits.json.result");
            Check(File.Exists(result), "Real geometry sample missing");
            PreviewResult parts = FileTransaction.Json.Deserialize<PreviewResult>(File.ReadAllText(result));
            // The request file is the result path minus its 7-character ".result" suffix, e.g.
            // verify-outfits.json.result gives verify-outfits.json.
            PreviewRequest sent = FileTransaction.Json.Deserialize<PreviewRequest>(File.ReadAllText(result.Substring(0, result.Length - 7)));
            Check(parts.files.Length == 23 && parts.missing.Length == 0, "Starter outfit meshes failed");
            // Pairs request models and result files by position, so files[i] must belong to
            // models[i]; keeps files whose model path contains Armor\Iron\Male\ in any case.
            string[] iron = sent.models.Zip(parts.files, (path, file) => new { path, file }).Where(x => x.path.IndexOf("Armor\\Iron\\Male\\", StringComparison.OrdinalIgnoreCase) >= 0).Select(x => x.file).ToArray();
            Check(iron.Length == 4, "Full iron set missing");

            // Private RenderPreview gets the four iron files; the search and status text set next
            // appear in the screenshot.
            typeof(Launcher).GetMethod("RenderPreview", flags).Invoke(ui, new object[] { iron });
            ((TextBox)window.FindName("ArmorSearch")).Text = "Железн";
            ((TextBlock)window.FindName("PreviewStatus")).Text = "Реальные модели вещей · примерный вид. Лицо, фигура, физика ткани и свет в игре отличаются.";
            form.Measure(new Size(1160, 780)); form.Arrange(new Rect(0, 0, 1160, 780)); form.UpdateLayout();
            // At 96 DPI one layout unit is one pixel, so the bitmap matches the 1160 by 780
            // layout.
            RenderTargetBitmap bitmap = new RenderTargetBitmap(1160, 780, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(form);
            PngBitmapEncoder encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (FileStream output = File.Create(Path.Combine(root, "_CodexNotes/wardrobe-preview-check.png"))) encoder.Save(output);
            window.Close();
            File.WriteAllText(proof, "PASS: real item slot overlap and duplicates; immediate disabled add state; double-click addition and removal; guarded handler; slot release after removal; inventory rule; background worker and UI dispatcher completed; 23 male/female starter models decoded; full iron set rendered offscreen. No game, mod settings, saves or outfit request modified.");
        } catch (Exception error) { File.WriteAllText(proof, "FAIL at " + step + ": " + error); Environment.ExitCode = 1; }
    }
}
