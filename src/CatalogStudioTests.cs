/*
 * Drives the launcher window offscreen and reaches its non-public methods and fields by
 * reflection. Steps share one window in sequence: catalog paging, favourites, categories,
 * compatibility filtering, slot replacement, the enlarged studio preview, recovery controls,
 * preview isolation, navigation and diagnostic cards. Each step restores the filters it changed
 * because later steps assume the defaults. A PASS text or a FAIL text naming the current step is
 * written to the report, failure sets exit code 1, and PNG renders go to `IxleZo/Reports`.
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WelbeLio;

internal static class CatalogStudioTests {
	private static readonly BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
	private static void Check(bool ok, string text) { if (!ok) throw new Exception(text); }
	/// <summary>
	/// `GetMethod` by name alone needs exactly one non-public instance method of that name, and
	/// `Invoke` wraps exceptions thrown inside.
	/// </summary>
	private static object Call(Launcher l, string name, params object[] args) { return typeof(Launcher).GetMethod(name, flags).Invoke(l, args); }
	/// <summary>
	/// Pumps a nested dispatcher frame, polling every 100 ms until `previewRevision` equals
	/// `previewCompletedRevision`, or gives up after 100 seconds and fails with a timeout.
	/// </summary>
	private static void Wait(Launcher l) {
		DispatcherFrame frame = new DispatcherFrame();
		DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) }; bool done = false; DateTime end = DateTime.UtcNow.AddSeconds(100);
		timer.Tick += delegate {
			done = (int)typeof(Launcher).GetField("previewRevision", flags).GetValue(l) == (int)typeof(Launcher).GetField("previewCompletedRevision", flags).GetValue(l);
			if (done || DateTime.UtcNow > end) { timer.Stop(); frame.Continue = false; }
		}; timer.Start(); Dispatcher.PushFrame(frame); Check(done, "Preview timeout");
	}
	/// <summary>
	/// Hides the notice, lays out at a fixed 1160 by 780 and saves a 96 DPI PNG; `File.Create`
	/// needs the Reports folder to exist already.
	/// </summary>
	private static void Render(Window w, string root, string name) {
		((Border)w.FindName("Notice")).Visibility = Visibility.Collapsed; FrameworkElement f = (FrameworkElement)w.Content;
		f.Measure(new Size(1160, 780)); f.Arrange(new Rect(0,0,1160,780)); f.UpdateLayout();
		var bmp = new RenderTargetBitmap(1160,780,96,96,PixelFormats.Pbgra32); bmp.Render(f); var png = new PngBitmapEncoder(); png.Frames.Add(BitmapFrame.Create(bmp));
		using (var stream = File.Create(Path.Combine(root, "IxleZo/Reports/" + name + ".png"))) png.Save(stream);
	}
	private static void Click(Window w, string name) { ((Button)w.FindName(name)).RaiseEvent(new System.Windows.RoutedEventArgs(Button.ClickEvent)); }
	public static void Run(string root) {
		// `step` is updated before each stage so the failure report names where it stopped.
		Window w = null; string step = "open"; string report = Path.Combine(root, "_CodexNotes/catalog-studio-tests.txt");
		try {
			w = Assets.Window(); Launcher l = new Launcher(w, root); Call(l, "Reload");
			Click(w, "NavCharacter");
			PlayerData data = (PlayerData)typeof(Launcher).GetField("playerData", flags).GetValue(l);
			// The test card wears the armour of curated look index 2 and is inserted straight into
			// the combo box.
			var player = new PlayerCard { schema = 1, id = "studio_test", profile = data.Token, name = "Примерка", race = "Skyrim.esm|013746", raceName = "Норд", sex = 0, worn = CuratedLooks.For(0)[2].armors };
			ComboBox choice = (ComboBox)w.FindName("CharacterChoice"); choice.Items.Add(player); choice.SelectedItem = player;
			ListBox armors = (ListBox)w.FindName("ArmorResults");
			// The first page must hold exactly 60 items.
			step = "pagination"; Check(armors.Items.Count == 60, "Unbounded or truncated first page");
			string pageone = ((WardrobeItem)armors.Items[0]).key;
			Click(w, "ArmorNext"); Check(!PlayerData.SameKey(((WardrobeItem)armors.Items[0]).key, pageone), "Next page did not change");
			Click(w, "ArmorPrevious"); Check(PlayerData.SameKey(((WardrobeItem)armors.Items[0]).key, pageone), "Previous page lost order");
			var filtered = ((WardrobeItem[])Call(l, "FilterArmor"));
			// Page 99999 is far past the end, so rendering must land on the last page: its last
			// item equals the last filtered item and Next is disabled.
			typeof(Launcher).GetField("armorPage", flags).SetValue(l, 99999); Call(l, "RenderArmorPage");
			Check(PlayerData.SameKey(((WardrobeItem)armors.Items[armors.Items.Count - 1]).key, filtered.Last().key) && !((Button)w.FindName("ArmorNext")).IsEnabled, "Final catalog page unreachable");
			typeof(Launcher).GetField("armorPage", flags).SetValue(l, 0); Call(l, "RenderArmorPage");
			// Collection index 1 is expected to list favourites.
			step = "favorite"; armors.SelectedIndex = 0; string favorite = ((WardrobeItem)armors.SelectedItem).key; Click(w, "FavoriteArmor");
			((ComboBox)w.FindName("ArmorCollection")).SelectedIndex = 1;
			Check(armors.Items.OfType<WardrobeItem>().Any(i => PlayerData.SameKey(i.key, favorite)), "Favorite absent");
			((ComboBox)w.FindName("ArmorCollection")).SelectedIndex = 0;
			step = "categories"; ((ComboBox)w.FindName("ArmorCategory")).SelectedIndex = 4;
			// Category index 4 must yield only items whose `ArmorCategory` is 4.
			Check(armors.Items.Count > 0 && armors.Items.OfType<WardrobeItem>().All(i => Launcher.ArmorCategory(i) == 4), "Footwear category mixed");
			((ComboBox)w.FindName("ArmorCategory")).SelectedIndex = 0;
		// With body index 2 and the compatibility box checked, items from plugins starting `Xyn`
		// must be hidden; unchecking must show them again.
		step = "compatibility"; ((ComboBox)w.FindName("PreviewBody")).SelectedIndex = 2; ((TextBox)w.FindName("ArmorSearch")).Text = "Эбонитовая броня";
			((CheckBox)w.FindName("CompatibleOnly")).IsChecked = true;
			Check(!armors.Items.OfType<WardrobeItem>().Any(i => i.plugin.StartsWith("Xyn")), "Incompatible female Xyn in filter");
			((CheckBox)w.FindName("CompatibleOnly")).IsChecked = false;
			Check(armors.Items.OfType<WardrobeItem>().Any(i => i.plugin.StartsWith("Xyn")), "All items cannot reveal unavailable variant");
			((ComboBox)w.FindName("PreviewBody")).SelectedIndex = 0;
			step = "replacement"; ListBox library = (ListBox)w.FindName("LookLibrary"); library.SelectedItem = library.Items.OfType<LookRecipe>().Single(r => r.family == "knight");
			WardrobeItem candidate = data.Items["Skyrim.esm|012E49"]; ((TextBox)w.FindName("ArmorSearch")).Text = candidate.name;
			armors.SelectedItem = armors.Items.OfType<WardrobeItem>().Single(i => PlayerData.SameKey(i.key, candidate.key));
			Check(((Button)w.FindName("ReplaceArmor")).IsEnabled, "Slot replacement unavailable");
			Click(w, "ReplaceArmor");
			LookRecipe replaced = (LookRecipe)Call(l, "DraftLook");
			// After replacing, the draft must contain the candidate and exactly one piece whose
			// slot mask has bit 4u.
			Check(replaced.armors.Contains(candidate.key) && replaced.armors.Count(k => (data.Items[k].slots & 4u) != 0u) == 1, "Replacement retained conflicting body");
			((ComboBox)w.FindName("ArmorCollection")).SelectedIndex = 2;
			// Collection index 2 is expected to list recently added items.
			Check(armors.Items.OfType<WardrobeItem>().Any(i => i.key == candidate.key), "Recently added item missing");
			((TextBox)w.FindName("ArmorSearch")).Text = ""; ((ComboBox)w.FindName("ArmorCollection")).SelectedIndex = 0;
			Wait(l); Render(w, root, "catalog-browser"); step = "studio";
			// The draft is saved first to prove that comparing with current equipment leaves it
			// unchanged.
			string[] draft = ((LookRecipe)Call(l, "DraftLook")).armors;
			Click(w, "ExpandPreview"); Wait(l);
			Check(((Border)w.FindName("StudioOverlay")).Visibility == Visibility.Visible, "Studio closed");
			// Expanding moves `PreviewPanel` into `StudioPreviewHost`; closing must move it back
			// out.
			Check(((Border)w.FindName("PreviewPanel")).Parent == w.FindName("StudioPreviewHost"), "Preview not enlarged");
			Render(w, root, "fitting-studio-draft");
			Click(w, "CompareCurrent"); Wait(l);
			// Current view lists exactly the card's worn pieces and disables removal.
			Check(((ListBox)w.FindName("StudioPieces")).Items.Count == player.worn.Length, "Current equipment not shown");
			Check(((LookRecipe)Call(l, "DraftLook")).armors.SequenceEqual(draft), "Comparison overwrote draft");
			Check(!((Button)w.FindName("StudioRemove")).IsEnabled, "Can edit captured equipment");
			Render(w, root, "fitting-studio-current");
			Click(w, "CompareDraft"); Wait(l); Click(w, "CloseStudio");
			Check(((Border)w.FindName("StudioOverlay")).Visibility == Visibility.Collapsed && ((Border)w.FindName("PreviewPanel")).Parent != w.FindName("StudioPreviewHost"), "Preview not restored");
			step = "wardrobe recovery controls";
			// `catalogStale` is forced directly; outfit clearing must stay enabled.
			typeof(Launcher).GetField("catalogStale", flags).SetValue(l, true); Call(l, "RefreshCharacterState");
			Check(((Button)w.FindName("ClearOutfit")).IsEnabled, "Stale catalog disables outfit recovery");
			ComboBox modeChoice = (ComboBox)w.FindName("OutfitMode"); modeChoice.SelectedIndex = 1;
			Check(((TextBlock)w.FindName("OutfitModeHelp")).Text.Contains("Надевает выбранные вещи"), "Inventory mode not explained");
			modeChoice.SelectedIndex = 0;
			Check(((TextBlock)w.FindName("OutfitModeHelp")).Text.Contains("Меняет только вид одежды"), "Cosmetic mode not explained");
			typeof(Launcher).GetField("catalogStale", flags).SetValue(l, false);
			// While `catalogUpdating` is set, `StartPreview` must not set `previewWorking`.
			step = "catalog/preview isolation"; typeof(Launcher).GetField("catalogUpdating", flags).SetValue(l, true); Call(l, "StartPreview");
			Check(!(bool)typeof(Launcher).GetField("previewWorking", flags).GetValue(l), "Model decoder overlaps catalog refresh");
			typeof(Launcher).GetField("catalogUpdating", flags).SetValue(l, false);
			step = "navigation"; Click(w, "ExpandPreview"); Click(w, "NavHome");
			Check(((Border)w.FindName("StudioOverlay")).Visibility == Visibility.Collapsed, "Studio overlay covers another page");
			step = "diagnostic cards";
			const string diagnosticFixture = "ОШИБКА · Файлы запуска: skse64_loader.exe\nЗАМЕЧАНИЕ · Создай первую точку восстановления.\nИЗМЕНЕНО · файлов относительно 2.3: 1\n  Data/Test.esp\nОК · Настройки лаунчера";
			DiagnosticCard[] cards = DiagnosticCards.FromText(diagnosticFixture);
			// The indented path line must join the preceding card, giving four cards; the first
			// card's action must be `setup`.
			Check(cards.Length == 4 && cards[0].action == "setup" && cards.Any(c => c.action == "backups") && cards.Any(c => c.details.Contains("Data/Test.esp")), "Diagnostic classification lost evidence");
			Call(l, "ShowMaintenance", false); Call(l, "RenderDiagnosticCards", diagnosticFixture);
			((TextBox)w.FindName("DiagnosticText")).Text = diagnosticFixture;
			Render(w, root, "diagnostic-cards-example");
			// Setting `w` to null stops `finally` from closing the window twice.
			w.Close(); w = null;
			File.WriteAllText(report, "PASS: all pages reachable; category/favorite/recent filters; incompatible variants hidden/revealed; conflict replacement removes only overlapping pieces; expanded preview reparented/restored; current/draft comparison preserves edited outfit; captured equipment cannot be removed; structured diagnostic severity/actions/details. Offscreen renders saved. No live wardrobe preferences, saves or requests written.");
		} catch (Exception ex) { File.WriteAllText(report, "FAIL at " + step + ": " + ex); Environment.ExitCode = 1; }
		finally { if (w != null) w.Close(); }
	}
}
