/*
 * Runs offscreen WPF checks of a collection chooser, an RFAD home window and a legacy installer
 * window, and writes PNG snapshots plus a text log of PASS lines into a fixture folder. Run builds
 * each window from fixed card states and clicks buttons by raising Click events directly. It lays
 * windows out at two sizes through Render, then asserts geometry, callback counts and private
 * field state read by reflection. Each failed assertion throws IOException from Check; the catch
 * writes the results gathered so far with a FAIL line before rethrowing, and the finally closes
 * whichever windows exist. Render must run before Bounds and Inside, because they read sizes that
 * exist only after layout.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

static class CollectionUiTests
{
    /// <summary>
    /// These flags select non-public instance members; Field and the reflective method lookups use
    /// them to reach window internals that have no public accessor.
    /// </summary>
    const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

    static void Check(bool result, string message) { if (!result) throw new IOException(message); }
    /// <summary>
    /// Reads a private instance field by name and casts it to T. An unknown name makes GetField
    /// return null, so GetValue throws; a wrong T throws InvalidCastException. Either way the run
    /// ends through the catch in Run.
    /// </summary>
    static T Field<T>(object instance, string name)
    { return (T)instance.GetType().GetField(name, Private).GetValue(instance); }
    /// <summary>
    /// Raising ClickEvent directly runs the button's Click handlers without input, focus or a shown
    /// window.
    /// </summary>
    static void Click(Button button)
    { button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); }
    /// <summary>
    /// Walks the visual tree depth-first and lazily. It yields root first when it matches, then
    /// each child subtree in child index order, so buttons[0] and artwork[0] are the first matches
    /// in tree order. Only visual children are visited, so templates must be applied and layout
    /// done first, which is why callers walk after Render.
    /// </summary>
    static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
    {
	if (root is T) yield return (T)root;
	int count = VisualTreeHelper.GetChildrenCount(root);
	for (int index = 0; index < count; index++)
	{
	    DependencyObject child = VisualTreeHelper.GetChild(root, index);
	    foreach (T match in Descendants<T>(child)) yield return match;
	}
    }
    /// <summary>
    /// Lays out the window content at a fixed size without showing the window, then saves it as a
    /// 96-dpi PNG. The layout produced here is what the later Bounds, Inside and ActualWidth checks
    /// read. For example, 1160 by 780 yields a 1160x780 bitmap, one pixel per unit.
    /// </summary>
    static void Render(Window window, string path, int width, int height)
    {
	FrameworkElement content = (FrameworkElement)window.Content;
	// Measure and Arrange with the same size make the content fill exactly the requested
	// rectangle, whatever the window's own size.
	content.Measure(new Size(width, height));
	content.Arrange(new Rect(0, 0, width, height));
	content.UpdateLayout();
	RenderTargetBitmap bitmap = new RenderTargetBitmap(
	    width, height, 96, 96, PixelFormats.Pbgra32);
	bitmap.Render(content);
	PngBitmapEncoder encoder = new PngBitmapEncoder();
	encoder.Frames.Add(BitmapFrame.Create(bitmap));
	// File.Create overwrites an existing file, so each snapshot needs its own name to survive.
	using (FileStream stream = File.Create(path)) encoder.Save(stream);
    }

    /// <summary>
    /// Verifies that an artwork grid shows one still photograph. No slideshow may be attached, and
    /// a motion helper must be present. Exactly one ImageBrush must appear among the Border
    /// backgrounds under the photograph layer. Its pixels must match the named asset byte for byte,
    /// and its horizontal flip must equal mirrored.
    /// </summary>
    static void StaticArtwork(
	Grid host, string resource, bool mirrored)
    {
	Check(CollectionWallpaperSlideshow.For(host) == null,
	    "Active collection view retains a wallpaper timer.");
	CollectionArtworkMotion motion = CollectionArtworkMotion.For(host);
	Check(motion != null, "Static artwork lost pointer depth.");
	// Borders whose background is not an ImageBrush become null and are filtered out, so
	// plain-colored borders do not count against the single-layer rule.
	ImageBrush[] brushes = Descendants<Border>(motion.Photograph)
	    .Select(x => x.Background as ImageBrush)
	    .Where(x => x != null).ToArray();
	Check(brushes.Length == 1, "Expected one static photograph layer.");
	BitmapSource rendered = brushes[0].ImageSource as BitmapSource;
	BitmapImage original = Assets.Picture(resource);
	Check(rendered != null
	    && rendered.PixelWidth == original.PixelWidth
	    && rendered.PixelHeight == original.PixelHeight
	    && rendered.Format == original.Format,
	    "Wrong static photograph dimensions or pixel format.");
	// The stride rounds bits per row up to whole bytes: a 1000-pixel-wide 32-bit image gives
	// (32000 + 7) / 8 = 4000. One stride serves both buffers, which holds only because width and
	// format were just checked equal.
	int stride = (rendered.PixelWidth * rendered.Format.BitsPerPixel + 7) / 8;
	byte[] left = new byte[stride * rendered.PixelHeight];
	byte[] right = new byte[left.Length];
	rendered.CopyPixels(left, stride, 0);
	original.CopyPixels(right, stride, 0);
	// Every byte is compared, so any resampling, cropping or re-encoding of the displayed image
	// fails here even when the dimensions agree.
	Check(left.SequenceEqual(right),
	    "Static photograph is not the selected original: " + resource);
	// A negative M11 in the brush's relative transform means a horizontal flip. A scale of -1
	// counts as mirrored; any positive scale counts as unmirrored.
	Check((brushes[0].RelativeTransform.Value.M11 < 0) == mirrored,
	    "Photograph mirror direction is incorrect.");
    }

    /// <summary>
    /// Requires the two chooser buttons in opposite corners, each with an outer margin of 30 to 52
    /// units. The lockup's logotype, author line and edition line must each lie inside the window
    /// and be centered within 2 units of the lockup center. The author line must span at least 90
    /// percent of the lockup width. The lockup's right edge must match the right button's within 2
    /// units. Each Single call throws if its part is missing or appears twice.
    /// </summary>
    static void HubAlignment(
	Window hub, Button[] choices, int width, int height)
    {
	Check(choices[0].HorizontalAlignment == HorizontalAlignment.Left
	    && choices[1].HorizontalAlignment == HorizontalAlignment.Right,
	    "Chooser actions do not mirror left/right alignment.");
	Rect leftAction = Bounds(hub, choices[0]);
	Rect rightAction = Bounds(hub, choices[1]);
	// The right margin is width minus the button's right edge; at width 980, a button ending at
	// 940 gives 40, inside the band.
	Check(leftAction.Left >= 30 && leftAction.Left <= 52
	    && width - rightAction.Right >= 30
	    && width - rightAction.Right <= 52,
	    "Chooser actions do not align to matching outer margins.");
	FrameworkElement lockup = Descendants<FrameworkElement>(
	    (DependencyObject)hub.Content)
	    .Single(x => x.Name == "RfadIdentity");
	TextBlock logotype = Descendants<TextBlock>(lockup)
	    .Single(x => x.Text == "RFAD");
	FrameworkElement author = Descendants<FrameworkElement>(lockup)
	    .Single(x => x.Name == "RfadAuthorLine");
	TextBlock edition = Descendants<TextBlock>(lockup)
	    .Single(x => x.Text == "S A M P L E   P A C K");
	Check(AutomationProperties.GetName(author)
	    == "by Sample Author",
	    "RFAD author attribution missing from lockup.");
	// center is the lockup midpoint in content coordinates; a box from 600 to 900 gives 750, so
	// each line's midpoint must fall between 748 and 752.
	Rect box = Bounds(hub, lockup);
	double center = box.Left + box.Width / 2;
	foreach (FrameworkElement text in new[] { logotype, author, edition })
	{
	    Inside(hub, text, width, height, "RFAD logotype line");
	    Rect line = Bounds(hub, text);
	    Check(Math.Abs(
		line.Left + line.Width / 2 - center) <= 2,
		"RFAD logotype line is not centered.");
	}
	Check(logotype.TextAlignment == TextAlignment.Center
	    && edition.TextAlignment == TextAlignment.Center,
	    "RFAD logotype text alignment changed.");
	Check(Bounds(hub, author).Width >= box.Width * 0.9,
	    "RFAD byline does not span the unified logotype.");
	Check(Math.Abs(box.Right - rightAction.Right) <= 2,
	    "RFAD logo and action do not share the right edge.");
    }

    /// <summary>
    /// Reads the home grid, footer and both message panels by reflection and checks vertical
    /// spacing in one of two modes. When messagesVisible is false, both panels must be collapsed
    /// and their shared stack must take no height and no bottom margin. The home grid must also end
    /// within 1 unit of the footer top. When it is true, the stack keeps a 16-unit bottom margin
    /// and a 16-unit gap to the footer, and a 9-unit gap when both panels show. Layout must be
    /// current, so callers call this after Render.
    /// </summary>
    static void HomeBottomSpacing(
	RfadWindow window, bool messagesVisible)
    {
	Grid home = Field<Grid>(window, "home");
	Border footer = Field<Border>(window, "quickFooter");
	Border error = Field<Border>(window, "errorPanel");
	Border progress = Field<Border>(window, "progressPanel");
	// Both panels must share one StackPanel parent, because the checks below measure that stack as
	// a single block.
	StackPanel messages = error.Parent as StackPanel;
	Check(messages != null && object.ReferenceEquals(
	    progress.Parent, messages),
	    "RFAD message container changed unexpectedly.");
	if (!messagesVisible)
	{
	    Check(error.Visibility == Visibility.Collapsed
		&& progress.Visibility == Visibility.Collapsed,
		"Idle message fixture still shows a panel.");
	    Check(messages.Margin.Bottom == 0
		&& messages.DesiredSize.Height <= 1,
		"Hidden messages reserve a strip above the footer.");
	    Check(Math.Abs(Bounds(window, home).Bottom
		- Bounds(window, footer).Top) <= 1,
		"Idle artwork does not reach the quick-settings footer.");
	    return;
	}
	Check(messages.Margin.Bottom == 16,
	    "Visible messages lost their original lower spacing.");
	Check(Math.Abs(Bounds(window, footer).Top
	    - Bounds(window, messages).Bottom - 16) <= 1,
	    "Visible messages/footer gap differs from the original 16px.");
	// The 9-unit gap is measured only when both panels show; with one panel there is no gap
	// between panels.
	if (error.Visibility == Visibility.Visible
	    && progress.Visibility == Visibility.Visible)
	    Check(Math.Abs(Bounds(window, progress).Top
		- Bounds(window, error).Bottom - 9) <= 1,
		"Combined error/progress spacing changed.");
    }

    /// <summary>
    /// Fails when the element has zero size, or when any of its edges, translated into content
    /// coordinates, falls outside the width by height area. One unit of slack on each side absorbs
    /// subpixel rounding. At width 980, an element at X 900 with ActualWidth 82 ends at 982 and
    /// fails.
    /// </summary>
    static void Inside(
	Window window, FrameworkElement element, int width, int height, string label)
    {
	FrameworkElement content = (FrameworkElement)window.Content;
	Point point = element.TranslatePoint(new Point(0, 0), content);
	Check(element.ActualWidth > 0 && element.ActualHeight > 0
	    && point.X >= -1 && point.Y >= -1
	    && point.X + element.ActualWidth <= width + 1
	    && point.Y + element.ActualHeight <= height + 1,
	    "Clipped " + label);
    }

    /// <summary>
    /// Maps the element's render rectangle into the content's coordinate space, so all compared
    /// rectangles share one origin. TransformToAncestor throws if the element is not under the
    /// content.
    /// </summary>
    static Rect Bounds(Window window, FrameworkElement element)
    {
	GeneralTransform transform = element.TransformToAncestor((Visual)window.Content);
	return transform.TransformBounds(new Rect(
	    new Point(0, 0), element.RenderSize));
    }

    /// <summary>
    /// Calls the private Root method by reflection and requires it to throw IOException or
    /// ArgumentException. Reflection wraps both in TargetInvocationException. Any other inner
    /// exception rethrows the wrapper and ends the run. A normal return leaves rejected false, so
    /// Check fails with label.
    /// </summary>
    static void RejectRoot(DistributionWindow window, string label)
    {
	MethodInfo root = typeof(DistributionWindow).GetMethod(
	    "Root", Private);
	bool rejected = false;
	try
	{
	    root.Invoke(window, null);
	}
	catch (TargetInvocationException error)
	{
	    if (error.InnerException is IOException
		|| error.InnerException is ArgumentException)
		rejected = true;
	    else throw;
	}
	Check(rejected, label);
    }

    /// <summary>
    /// Runs every scenario in order: the hub at two sizes, the home preview, RFAD routing, busy and
    /// progress handling, bottom spacing, navigation and close, resumable-install detection and
    /// legacy root rejection. Three further test groups then append to the same results list. Later
    /// steps depend on state left by earlier ones, such as the button array captured once and
    /// reused after Refresh, so the steps cannot be reordered freely.
    /// </summary>
    public static void Run(string fixture)
    {
	// Resolving to a full path first means relative input or .. segments are compared by where
	// they actually lead.
	fixture = Path.GetFullPath(fixture);
	// Only fixtures under the two fixed workspace folders are accepted, compared
	// case-insensitively; anything else throws before any folder or file is written.
	if (!fixture.StartsWith(@"F:\VelrelixWorkspace\Fixes\",
	    StringComparison.OrdinalIgnoreCase)
	    && !fixture.StartsWith(@"F:\VelrelixWorkspace\TestInstallations\",
	    StringComparison.OrdinalIgnoreCase))
	    throw new IOException("Collection UI tests require an isolated "
		+ "author fixture.");
	Directory.CreateDirectory(fixture);
	List<string> results = new List<string>();
	// Declared outside the try so the finally can close whichever windows were built before a
	// failure; null means not yet constructed.
	CollectionHubWindow hub = null;
	RfadWindow rfad = null;
	Window hubPreview = null;
	DistributionWindow legacy = null;
	try
	{
	    // VELRELIX starts installed with a version and status; RFAD starts absent with only an
	    // available version. The RFAD state object is mutated later and passed back through
	    // Refresh.
	    CollectionCardState velrelix = new CollectionCardState
	    {
		Id = "velrelix", Title = "WELBELIO",
		Root = @"Q:\Проверка\VELRELIX", Installed = true,
		InstalledVersion = "2.test.35", Status = "Готово к игре"
	    };
	    CollectionCardState rfadState = new CollectionCardState
	    {
		Id = "rfad", Title = "RFAD",
		AvailableVersion = "1.test.2", Installed = false
	    };
	    hub = new CollectionHubWindow(velrelix, rfadState);
	    List<string> opened = new List<string>();
	    List<string> selected = new List<string>();
	    // The method-group subscriptions append each delivered id, so opened keeps ids in click
	    // order.
	    hub.OpenCollection += opened.Add;
	    hub.SelectFolder += selected.Add;
	    Render(hub, Path.Combine(fixture, "hub-1160.png"), 1160, 780);
	    // Buttons are found by their visible caption; exactly two must match, one per card, in
	    // visual-tree order.
	    Button[] buttons = Descendants<Button>((DependencyObject)hub.Content)
		.Where(x => Convert.ToString(x.Content) == "Открыть сборку  →")
		.ToArray();
	    Check(buttons.Length == 2,
		"Hub must expose exactly two collection actions.");
	    // Each edition label must occur exactly once in the whole hub, so a label repeated on both
	    // cards fails.
	    Check(Descendants<TextBlock>((DependencyObject)hub.Content).Count(x => x.Text
		== "SKYRIM ANNIVERSARY EDITION") == 1
		&& Descendants<TextBlock>((DependencyObject)hub.Content).Count(x => x.Text
		== "SKYRIM SPECIAL EDITION") == 1,
		"Collection edition labels are incorrect.");
	    Check(Descendants<FrameworkElement>((DependencyObject)hub.Content)
		.Count(x => AutomationProperties.GetName(x)
		== "by Sample Author") == 1,
		"RFAD author attribution missing on chooser.");
	    // The clicks go in chooser order, so the recorded ids must come back as velrelix, then
	    // rfad.
	    Click(buttons[0]);
	    Click(buttons[1]);
	    Check(opened.SequenceEqual(new[] { "velrelix", "rfad" }),
		"Collection action routed to the wrong id.");
	    foreach (Button choice in buttons)
	    {
		Inside(hub, choice, 1160, 780, "hub action");
		// The 220 to 240 width band is read from the layout produced by the 1160x780 render above.
		Check(choice.ActualWidth >= 220 && choice.ActualWidth <= 240,
		    "Collection action is not compact.");
		// ApplyTemplate makes sure the template's named parts exist before FindName. The cast
		// throws if the surface part is missing or is not a Border.
		choice.ApplyTemplate();
		Border surface = (Border)choice.Template.FindName(
		    "surface", choice);
		// An identity render transform means the surface is not shifted, scaled or rotated at
		// rest.
		Matrix motion = surface.RenderTransform.Value;
		Check(motion.IsIdentity,
		    "Collection button has a translating surface.");
	    }
	    HubAlignment(hub, buttons, 1160, 780);
	    // The fixture versions carry a test segment, so a match on these plain numbers cannot come
	    // from the card states.
	    Check(!Descendants<TextBlock>((DependencyObject)hub.Content).Any(x =>
		x.Text == "2.3.35" || x.Text == "1.0.2"),
		"Live hub contains prototype version.");
	    // The checks below reuse the earlier buttons array, so they pass only if those same button
	    // instances are still in the tree after Refresh.
	    rfadState.Root = @"Q:\Тестовая папка\RFAD";
	    rfadState.Installed = true;
	    rfadState.InstalledVersion = "1.test.1";
	    rfadState.Status = "Доступно обновление";
	    hub.Refresh(velrelix, rfadState);
	    Render(hub, Path.Combine(fixture, "hub-980.png"), 980, 650);
	    foreach (Button button in buttons)
		Inside(hub, button, 980, 650, "small hub action");
	    HubAlignment(hub, buttons, 980, 650);
	    // Grids that carry a motion helper are the per-card photograph hosts; there must be one
	    // per card.
	    Grid[] artwork = Descendants<Grid>((DependencyObject)hub.Content)
		.Where(x => CollectionArtworkMotion.For(x) != null).ToArray();
	    Check(artwork.Length == 2,
		"Hub photographs do not have separate motion layers.");
	    // The order follows the visual tree: the first grid is the VELRELIX card and is expected
	    // mirrored, the second is RFAD and is not.
	    StaticArtwork(artwork[0], "collections-velrelix-refined.png", true);
	    StaticArtwork(artwork[1], "collections-rfad-moon-portrait.png", false);
	    Check(!Descendants<Grid>((DependencyObject)hub.Content).Any(
		x => CollectionWallpaperSlideshow.For(x) != null),
		"Chooser still attaches an automatic wallpaper slideshow.");
	    foreach (Grid grid in artwork)
	    {
		CollectionArtworkMotion motion =
		    CollectionArtworkMotion.For(grid);
		// The photograph must be the first child so the later children draw over it. Its -10 left
		// margin pushes it past the grid edge, and ClipToBounds hides the overflow, leaving room
		// to shift without exposing a gap.
		Check(object.ReferenceEquals(grid.Children[0],
		    motion.Photograph)
		    && grid.ClipToBounds
		    && motion.Photograph.Margin.Left == -10,
		    "Photograph overscan/layer ordering is wrong.");
		// Every later child, whether text or darkening overlay, must keep an identity transform,
		// so only the photograph moves.
		foreach (UIElement child in grid.Children.Cast<UIElement>().Skip(1))
		{
		    Matrix childMotion = child.RenderTransform.Value;
		    Check(childMotion.IsIdentity,
			"Hub text or darkening layer is animated.");
		}
	    }
	    Check(Descendants<TextBlock>((DependencyObject)hub.Content).Any(
		x => x.Text == "1.test.1"),
		"Hub refresh failed to display installed version.");
	    foreach (TextBlock description in Descendants<TextBlock>((DependencyObject)hub.Content).Where(
		x => x.Text == "Сборка в духе оригинального Skyrim с гибкой настройкой геймплея под свой стиль игры."
		|| x.Text == "Сборка на базе Requiem с переработанным геймплеем, упором на билдостроение, новыми локациями и боссами."))
	    {
		Inside(hub, description, 980, 650, "wrapped hub description");
		// A height above 1.5 times the font size means at least two lines; at font size 14 that
		// requires more than 21 units.
		Check(description.ActualHeight > description.FontSize * 1.5,
		    "Collection description did not wrap at minimum size.");
	    }
	    results.Add("PASS production hub: two callback ids, refreshed actual version/path, 1160x780 and 980x650 renders; no prototype version injected.");
	    results.Add("PASS static chooser: prepared portrait moon and refined mirrored VELRELIX artwork, separate depth layers, compact left/right actions and centered RFAD lockup at both window sizes; no wallpaper timer attached.");

	    // A separate preview window from the assets gets its named images and texts filled in
	    // directly. A no-op callback backs the return button, so the home layout renders without
	    // any controller.
	    hubPreview = Assets.Window();
	    LauncherTitleBar.AttachCollectionsReturn(hubPreview, () => { });
	    ((System.Windows.Controls.Image)hubPreview.FindName("HeroArt")).Source =
		Assets.Picture("hero.png");
	    ((System.Windows.Controls.Image)hubPreview.FindName("BrandMark")).Source =
		Assets.Picture("mark.png");
	    ((TextBlock)hubPreview.FindName("ReadyText")).Text
		= "Готово к игре · проверка оформления";
	    ((TextBlock)hubPreview.FindName("HomeProfileLabel")).Text = "WELBELIO";
	    ((TextBlock)hubPreview.FindName("HomeProfileStyle")).Text
		= "Базовая прокачка · без Cult Combat";
	    foreach (int width in new[] { 1160, 980 })
	    {
		// Heights pair with widths as in the hub checks: 1160 with 780 and 980 with 650.
		int height = width == 1160 ? 780 : 650;
		Render(hubPreview, Path.Combine(fixture,
		    "velrelix-home-" + width + ".png"), width, height);
		TextBlock description = (TextBlock)hubPreview.FindName(
		    "HomeDescription");
		Inside(hubPreview, description, width, height,
		    "VELRELIX wrapped description");
		Rect playArea = Bounds(hubPreview, (FrameworkElement)
		    hubPreview.FindName("Play"));
		Rect tools = Bounds(hubPreview, (FrameworkElement)
		    hubPreview.FindName("HomeTools"));
		// Play must end at least 3 units above the top of the tool row.
		Check(playArea.Bottom + 3 <= tools.Top,
		    "Wrapped VELRELIX description pushed Play onto tool shortcuts.");
		// A height of 30 to 45 units is taken as two lines of description text.
		Check(description.ActualHeight >= 30 && description.ActualHeight <= 45,
		    "VELRELIX description needs two readable lines.");
	    }
	    results.Add("PASS VELRELIX production XAML with return-to-collections, wrapped description and no overlap with tool shortcuts at 1160x780 and 980x650; fixture status only, no Launcher controller/game access.");
	    // Built with a null root, so the first primary click must ask for a folder. Each counter
	    // tracks one event, letting each step check which callback fired and that the others
	    // stayed still.
	    rfad = new RfadWindow(null);
	    int choose = 0, install = 0, play = 0, verify = 0, back = 0, pause = 0;
	    int updates = 0;
	    rfad.ChooseFolderRequested += delegate { choose++; };
	    rfad.InstallRequested += delegate { install++; };
	    rfad.PlayRequested += delegate { play++; };
	    rfad.VerifyRequested += delegate { verify++; };
	    rfad.BackRequested += delegate { back++; };
	    rfad.PauseRequested += delegate { pause++; };
	    rfad.CheckUpdatesRequested += delegate { updates++; };
	    Button primary = Field<Button>(rfad, "primary");
	    Button verifyButton = Field<Button>(rfad, "verify");
	    Click(primary);
	    Check(choose == 1 && install == 0 && play == 0,
		"Missing folder did not route to folder selection.");
	    // No installed version but an available one models an absent install, so primary must
	    // route to install.
	    rfad.SetState(rfadState.Root, null, "1.test.2", false,
		"Готово к установке");
	    Click(primary);
	    Check(install == 1 && play == 0,
		"Absent collection did not route to install.");
	    // An installed version older than the available one also routes primary to install, which
	    // brings install to 2.
	    rfad.SetState(rfadState.Root, "1.test.1", "1.test.2", false,
		"Доступно обновление");
	    Click(primary);
	    Check(install == 2 && play == 0,
		"Update action did not route to installer.");
	    rfad.SetState(rfadState.Root, "1.test.2", "1.test.2", false,
		"Готово к игре");
	    Click(primary);
	    Click(verifyButton);
	    Check(play == 1 && verify == 1, "Ready collection did not route to play/verify.");
	    // With play disabled, the ready state's primary falls back to install: install reaches 3
	    // while play stays at 1.
	    rfad.SetCanPlay(false);
	    Click(primary);
	    Check(install == 3 && play == 1,
		"Incomplete receipt was allowed to launch.");
	    rfad.SetCanPlay(true);
	    Render(rfad, Path.Combine(fixture, "rfad-home-1160.png"),
		1160, 780);
	    Inside(rfad, primary, 1160, 780, "RFAD play");
	    Check(CollectionArtworkMotion.For(
		Field<Grid>(rfad, "home")) != null,
		"RFAD home has no photograph motion.");
	    StaticArtwork(Field<Grid>(rfad, "home"),
		"collections-rfad-moon.jpg", false);
	    Check(!Descendants<Grid>((DependencyObject)rfad.Content).Any(
		x => CollectionWallpaperSlideshow.For(x) != null),
		"RFAD home still attaches an automatic wallpaper slideshow.");
	    results.Add("PASS static RFAD home: selected original moon photograph, pointer depth retained, no wallpaper timer attached.");
	    // The idle spacing is checked after the 1160 render and again after re-rendering at 980.
	    HomeBottomSpacing(rfad, false);
	    Render(rfad, Path.Combine(fixture, "rfad-home-980.png"), 980, 650);
	    HomeBottomSpacing(rfad, false);
	    Button updateButton = Descendants<Button>((DependencyObject)rfad.Content).Single(
		x => Convert.ToString(x.Content)
		== "↻  Проверить обновления");
	    // The update check has its own event; install staying at 3 shows that it did not go
	    // through the installer.
	    Click(updateButton);
	    Check(updates == 1 && install == 3,
		"Read-only update check invoked install.");
	    results.Add("PASS RFAD state routing: select-folder, install, update, play, verify and separate update-check callbacks.");

	    // The true argument and SetProgress put the window into its working state. Primary and
	    // verify must be disabled, and clicks on primary, verify and back must leave every counter
	    // unchanged.
	    rfad.SetState(rfadState.Root, "1.test.1", "1.test.2", true,
		"Скачиваем сборку");
	    rfad.SetProgress("Загрузка файлов", 80, 100);
	    Check(rfad.IsWorking && !primary.IsEnabled
		&& !verifyButton.IsEnabled, "Busy state did not disable destructive/repeated actions.");
	    Click(primary); Click(verifyButton);
	    Click(Field<Button>(rfad, "back"));
	    Check(play == 1 && install == 3 && verify == 1 && back == 0,
		"Busy callback guards missing.");
	    // 80 of 100 gives 0.8, so the bar holds a fraction from 0 to 1. Exact equality works
	    // because 80/100 rounds to the same double as 0.8.
	    Check(Field<ProgressBar>(rfad, "progress").Value == 0.8,
		"Determinate progress wrong.");
	    // With Unit set to files, the count text must use the file wording, not byte sizes.
	    rfad.SetProgress(new DistributionProgress(
		"Проверяем файлы", "", 80, 100) { Unit = "files" });
	    Check(Field<TextBlock>(rfad, "progressCount").Text.Contains(
		"80 из 100 файлов"),
		"File-count progress presented as bytes.");
	    // 200 of 100 must clamp to 1 rather than overrun the bar's range.
	    rfad.SetProgress("Проверка файлов", 200, 100);
	    Check(Field<ProgressBar>(rfad, "progress").Value == 1,
		"Progress not bounded.");
	    // A zero total means unknown progress and must switch the bar to indeterminate instead of
	    // dividing by zero.
	    rfad.SetProgress("Подготовка", 0, 0);
	    Check(Field<ProgressBar>(rfad, "progress").IsIndeterminate,
		"Unknown progress not indeterminate.");
	    CancelEventArgs cancel = new CancelEventArgs();
	    // The private close handler is called directly with a fresh CancelEventArgs; setting
	    // Cancel is how it blocks closing during active work.
	    typeof(RfadWindow).GetMethod("OnCloseRequested", Private)
		.Invoke(rfad, new object[] { rfad, cancel });
	    Check(cancel.Cancel, "Closing during active work was allowed.");
	    // This render comes while both panels are expected to show; collapsing errorPanel
	    // afterwards checks the progress-only layout.
	    Render(rfad, Path.Combine(fixture,
		"rfad-error-progress-980.png"), 980, 650);
	    HomeBottomSpacing(rfad, true);
	    Field<Border>(rfad, "errorPanel").Visibility = Visibility.Collapsed;
	    Render(rfad, Path.Combine(fixture,
		"rfad-progress-980.png"), 980, 650);
	    HomeBottomSpacing(rfad, true);
	    Inside(rfad, Field<Button>(rfad, "pause"), 980, 650,
		"pause at minimum size");
	    // Pause must disable itself after one click, so the second click below fires nothing.
	    Click(Field<Button>(rfad, "pause"));
	    Check(pause == 1 && !Field<Button>(rfad, "pause").IsEnabled,
		"Pause event was not single-shot.");
	    Click(Field<Button>(rfad, "pause"));
	    Check(pause == 1, "Repeated pause routed twice.");
	    results.Add("PASS busy start/back/verify guards, bounded and unknown progress, minimum-size pause visibility and close prevention.");
	    rfad.SetState(rfadState.Root, "1.test.2", "1.test.2", false,
		"Готово к игре");
	    rfad.ShowError("Проверка читаемого сообщения без лишней полосы после закрытия.", false);
	    Render(rfad, Path.Combine(fixture,
		"rfad-error-980.png"), 980, 650);
	    HomeBottomSpacing(rfad, true);
	    // The error panel holds a single button that dismisses it. Afterwards the spacing must
	    // return to idle mode with no empty strip.
	    Click(Descendants<Button>(Field<Border>(rfad, "errorPanel")).Single());
	    Render(rfad, Path.Combine(fixture,
		"rfad-home-after-dismiss-980.png"), 980, 650);
	    HomeBottomSpacing(rfad, false);
	    results.Add("PASS RFAD bottom spacing: idle artwork meets the footer at 1160 and 980; error, progress and combined messages retain original 16px lower and 9px inter-panel spacing; dismiss removes the empty strip.");
	    // The navigation buttons switch which page grid is visible, first settings and then
	    // service.
	    Click(Field<Button>(rfad, "navSettings"));
	    Check(Field<Grid>(rfad, "settings").Visibility == Visibility.Visible,
		"Settings navigation failed.");
	    Render(rfad, Path.Combine(fixture, "rfad-settings-1160.png"),
		1160, 780);
	    Click(Field<Button>(rfad, "navService"));
	    Check(Field<Grid>(rfad, "service").Visibility == Visibility.Visible,
		"Maintenance navigation failed.");
	    Render(rfad, Path.Combine(fixture,
		"rfad-service-1160.png"), 1160, 780);
	    // With no work active, the same close handler must leave Cancel false, and back must route
	    // exactly once.
	    cancel = new CancelEventArgs();
	    typeof(RfadWindow).GetMethod("OnCloseRequested", Private)
		.Invoke(rfad, new object[] { rfad, cancel });
	    Check(!cancel.Cancel, "Idle close blocked.");
	    Click(Field<Button>(rfad, "back"));
	    Check(back == 1, "Idle back did not route.");
	    results.Add("PASS settings navigation, maintenance page, idle return and close. Native input/game launch/download not exercised by offscreen tests.");

	    // Half-applied RFAD install: a clean root offers Install,
	    // a pending marker offers resume.
	    string interrupted = Path.Combine(fixture, "Paused RFAD");
	    // Creating only the .rfad-update folder, with no marker file inside, models a clean root
	    // that is neither installed nor resumable.
	    Directory.CreateDirectory(Path.Combine(
		interrupted, ".rfad-update"));
	    CollectionCardState cleanRfad =
		CollectionApplication.InspectRfadState(
		    interrupted, "1.0.2");
	    Check(!cleanRfad.Resumable && !cleanRfad.Installed,
		"Clean RFAD folder was marked resumable.");
	    RfadWindow paused = new RfadWindow(interrupted);
	    try
	    {
		int resumed = 0;
		paused.InstallRequested += delegate { resumed++; };
		paused.SetState(interrupted, null, "1.0.2", false,
		    cleanRfad.Status);
		paused.SetCanPlay(false);
		paused.SetResumeAvailable(cleanRfad.Resumable);
		Button pausedPrimary = Field<Button>(paused, "primary");
		Check(Convert.ToString(pausedPrimary.Content) == "Установить",
		    "Clean RFAD action is not Install.");
		string marker = Path.Combine(interrupted, ".rfad-update",
		    "pending.json");
		// The pending marker is a small JSON record with format, product, version and sequence.
		// Writing it must flip inspection to resumable and not installed.
		File.WriteAllText(marker,
		    "{\"Format\":1,\"Product\":\"RFAD\","
		    + "\"Version\":\"1.0.2\",\"Sequence\":1}",
		    System.Text.Encoding.UTF8);
		CollectionCardState pending =
		    CollectionApplication.InspectRfadState(
		    interrupted, "1.0.2");
		Check(pending.Resumable && !pending.Installed
		    && pending.Status == "Установка не завершена",
		    "Durable pending marker does not restore the paused state.");
		paused.SetState(interrupted, pending.InstalledVersion,
		    "1.0.2", false, pending.Status);
		paused.SetCanPlay(pending.Installed);
		paused.SetResumeAvailable(pending.Resumable);
		Check(Convert.ToString(pausedPrimary.Content)
		    == "Продолжить установку",
		    "Paused RFAD action does not offer resume.");
		Click(pausedPrimary);
		Check(resumed == 1,
		    "Resume action did not use the existing installer callback.");
		Render(paused, Path.Combine(
		    fixture, "rfad-resume-980.png"), 980, 650);
		Inside(paused, pausedPrimary, 980, 650,
		    "resume RFAD action");
		// Walks up the visual parents to the nearest ScrollViewer. The button's bottom must not
		// pass the viewer's bottom, so the action is visible without scrolling.
		DependencyObject viewer = pausedPrimary;
		while (viewer != null && !(viewer is ScrollViewer))
		    viewer = VisualTreeHelper.GetParent(viewer);
		Check(viewer != null && Bounds(paused, pausedPrimary).Bottom
		    <= Bounds(paused, (FrameworkElement)viewer).Bottom,
		    "Idle resume action extends below its scroll viewport.");
		// Measures the caption in the button's own font and compares it with the width left after
		// padding; trailing spaces count too. A 200-unit button with 20 units of padding on each
		// side leaves 160 for text.
		FormattedText measured = new FormattedText(
		    Convert.ToString(pausedPrimary.Content),
		    CultureInfo.CurrentCulture,
		    FlowDirection.LeftToRight,
		    new Typeface(pausedPrimary.FontFamily,
		    pausedPrimary.FontStyle, pausedPrimary.FontWeight,
		        pausedPrimary.FontStretch),
		    pausedPrimary.FontSize, pausedPrimary.Foreground);
		double textWidth = measured.WidthIncludingTrailingWhitespace;
		double surfaceWidth = pausedPrimary.ActualWidth;
		double innerWidth = surfaceWidth
		    - pausedPrimary.Padding.Left
		    - pausedPrimary.Padding.Right;
		Check(textWidth <= innerWidth,
		    "Resume action text is clipped at minimum width.");
		// The hub reuses the pending state and must show the incomplete status line with its
		// bullet prefix.
		hub.Refresh(velrelix, pending);
		Render(hub, Path.Combine(
		    fixture, "hub-paused-980.png"), 980, 650);
		Check(Descendants<TextBlock>((DependencyObject)hub.Content).Any(
		    x => x.Text == "●  Установка не завершена"),
		    "Hub omits incomplete RFAD status.");
		// Replacing the pending marker with an unparsable installed receipt must give a
		// non-resumable state with the file-check status, distinct from both the clean and the
		// paused case.
		File.Delete(marker);
		File.WriteAllText(Path.Combine(interrupted, ".rfad-update",
		    "installed.json"), "broken fixture",
		    System.Text.Encoding.UTF8);
		CollectionCardState broken =
		    CollectionApplication.InspectRfadState(
		    interrupted, "1.0.2");
		Check(!broken.Resumable
		    && broken.Status == "Нужна проверка файлов",
		    "Damaged complete receipt was confused with a paused installation.");
	    }
	    finally
	    {
		// Closing in finally releases this extra window even when a check inside the try fails.
		paused.Close();
	    }
	    results.Add("PASS durable RFAD pending marker restores «Продолжить установку» after reopening and hub «Установка не завершена»; callback resumes existing installer; clean install and damaged completed state remain distinct; resume text fits at 980x650.");

	    // The legacy VELRELIX installer must reject an RFAD root and a
	    // drive root without writing anything into the RFAD fixture.
	    string foreign = Path.Combine(fixture, "foreign-rfad-root");
	    // The sentinel is the only file in the foreign root. The checks after the rejections
	    // confirm it is unchanged and that no other file or .velrelix-update folder appeared.
	    Directory.CreateDirectory(Path.Combine(
		foreign, ".rfad-update"));
	    string sentinel = Path.Combine(foreign, ".rfad-update",
		"sentinel.txt");
	    File.WriteAllText(sentinel, "RFAD-UNCHANGED",
		System.Text.Encoding.UTF8);
	    // The legacy window first opens on a folder that carries an RFAD marker. Its folder box is
	    // then set to the fixture's drive root for a second rejection.
	    legacy = new DistributionWindow(foreign);
	    RejectRoot(legacy, "VELRELIX legacy installer accepted an RFAD root.");
	    Field<TextBox>(legacy, "folder").Text =
		Path.GetPathRoot(fixture);
	    RejectRoot(legacy, "VELRELIX legacy installer accepted a drive root.");
	    Check(File.ReadAllText(sentinel, System.Text.Encoding.UTF8)
		== "RFAD-UNCHANGED"
		&& !Directory.Exists(Path.Combine(foreign,
		".velrelix-update"))
		&& Directory.GetFiles(foreign, "*",
		SearchOption.AllDirectories).Length == 1,
		"Rejected legacy installer target wrote inside RFAD.");
	    results.Add("PASS legacy VELRELIX picker rejects RFAD marker and drive-root fixtures before root access; RFAD sentinel unchanged and no VELRELIX update files created.");

	    // These groups append to the same results list; their failures reach the catch below like
	    // any other.
	    CollectionLifecycleTests.Run(fixture, results);
	    CollectionArtworkMotionTests.Run(results);
	    CollectionWallpaperSlideshowTests.Run(results);

	    // The log is written here only after every step passed; on failure the catch writes it
	    // instead, ending with a FAIL line that holds the exception text.
	    File.WriteAllLines(Path.Combine(fixture,
		"collection-ui-tests.txt"), results, System.Text.Encoding.UTF8);
	}
	catch (Exception error)
	{
	    results.Add("FAIL " + error);
	    File.WriteAllLines(Path.Combine(fixture,
		"collection-ui-tests.txt"), results, System.Text.Encoding.UTF8);
	    throw;
	}
	finally
	{
	    // rfad is first reset to an idle state, because its close handler cancels closing while
	    // work is active and Close would otherwise be refused.
	    if (legacy != null) legacy.Close();
	    if (hubPreview != null) hubPreview.Close();
	    if (rfad != null) { rfad.SetState(null, null, null, false, ""); rfad.Close(); }
	    if (hub != null) hub.Close();
	}
    }
}
