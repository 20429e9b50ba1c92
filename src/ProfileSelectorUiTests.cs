/*
 * Tests the launcher's profile summary text, home view, profile popup and its selection handler
 * against a generated installation tree, reaching private Launcher members through reflection. Run
 * refuses any fixture outside two fixed workspace folders, builds three profiles, default lists, a
 * managed-profile record, an MO2 ini and sentinel executables, then works through phases in order.
 * Later phases depend on state left by earlier ones: the busy-guard phase expects the custom
 * profile selected by the click phase. Personal files are pinned before the window is created and
 * compared after every phase. Results accumulate in a trace written as UTF-8 with a BOM; any
 * exception writes FAIL with the trace so far, sets exit code 1, and the window is closed in
 * finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

// Exercises the production profile popup and selection handler without
// launching the game or Mod Organizer.
internal static class ProfileSelectorUiTests {
    /// <summary>
    /// Instance non-public flags let Set and Call reach Launcher's private fields and methods.
    /// </summary>
    const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
    /// <summary>
    /// Failures throw IOException, but the outer catch takes any Exception, so every failed check
    /// ends in the FAIL file.
    /// </summary>
    static void Check(bool ok, string message) { if (!ok) throw new IOException(message); }
    static void Put(string root, string path, string text) {
        FileTransaction.Write(DistributionProtocol.SafePath(root, path, true),
            FileTransaction.Bytes(text));
    }
    /// <summary>
    /// GetField returns null for an unknown name, so a misspelt field fails with a null-reference
    /// exception rather than silently doing nothing.
    /// </summary>
    static void Set(Launcher controller, string field, object value) {
        typeof(Launcher).GetField(field, Private).SetValue(controller, value);
    }
    /// <summary>
    /// Reflection wraps thrown exceptions in TargetInvocationException; unwrapping it lets the
    /// Reload call below catch the method's own IOException.
    /// </summary>
    static object Call(Launcher controller, string method, params object[] args) {
        try { return typeof(Launcher).GetMethod(method, Private).Invoke(controller, args); }
        catch (TargetInvocationException failure) { throw failure.InnerException ?? failure; }
    }
    /// <summary>
    /// FindName returns null when no element has the name; an element of another type makes the
    /// cast throw.
    /// </summary>
    static T C<T>(Window window, string name) where T : class {
        return (T)window.FindName(name);
    }
    /// <summary>
    /// Six files per profile, including the save pair, with a case-insensitive key comparer; Add
    /// throws if two profile names differ only by case.
    /// </summary>
    static Dictionary<string, byte[]> PersonalPins(string root, string[] profiles) {
        var pins = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (string profile in profiles)
            foreach (string file in new[] {
                "modlist.txt", "plugins.txt", "loadorder.txt", "settings.ini",
                "saves/Hero.ess", "saves/Hero.skse"}) {
                string path = "MO2/profiles/" + profile + "/" + file;
                pins.Add(path, FileTransaction.Read(DistributionProtocol.SafePath(root, path, true)));
            }
        return pins;
    }
    static void Same(string root, Dictionary<string, byte[]> pins) {
        foreach (var pin in pins)
            Check(FileTransaction.Equal(pin.Value, FileTransaction.Read(
                DistributionProtocol.SafePath(root, pin.Key, true))), "Personal file changed: " + pin.Key);
    }
    /// <summary>
    /// Measuring, arranging and updating layout first gives controls that were never shown real
    /// sizes and positions, which the bounds checks after each render rely on.
    /// </summary>
    static void Render(FrameworkElement content, string output, int width, int height) {
        content.Measure(new Size(width, height));
        content.Arrange(new Rect(0, 0, width, height));
        content.UpdateLayout();
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(content);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var stream = File.Create(output)) encoder.Save(stream);
    }
    /// <summary>
    /// Only InvalidOperationException counts as the expected refusal; any other exception
    /// propagates and fails the run.
    /// </summary>
    static bool Invalid(Action action) {
        try { action(); return false; } catch (InvalidOperationException) { return true; }
    }
    /// <summary>
    /// Depth-first search that returns the root itself if it matches, otherwise the first match
    /// among its children in order, or null when none exists.
    /// </summary>
    static T Visual<T>(System.Windows.DependencyObject root) where T : System.Windows.DependencyObject {
        if (root is T) return (T)root;
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++) {
            T found = Visual<T>(System.Windows.Media.VisualTreeHelper.GetChild(root, i));
            if (found != null) return found;
        }
        return default(T);
    }
    public static void Run(string fixture) {
        // The path is resolved before the prefix check, so relative paths or ".." segments are
        // judged by where they actually point.
        fixture = Path.GetFullPath(fixture);
        if (!fixture.StartsWith(@"F:\VelrelixWorkspace\Fixes\", StringComparison.OrdinalIgnoreCase) &&
            !fixture.StartsWith(@"F:\VelrelixWorkspace\TestInstallations\",
                StringComparison.OrdinalIgnoreCase))
            throw new IOException("UI test requires an isolated author fixture.");
        Directory.CreateDirectory(fixture);
        string result = Path.Combine(fixture, "profile-selector-ui-tests.txt");
        var trace = new List<string>();
        Window window = null;
        try {
            // Both a new-game plan and a new-game plan with managed setup must produce the
            // first-setup text promising that existing profiles, mod lists and saves are kept.
            foreach (DistributionPlan plan in new[] {
                new DistributionPlan { NewGame = true },
                new DistributionPlan { NewGame = true, ManagedProfileSetup = true } }) {
                string summary = DistributionWindow.ProfileSummary(plan);
                Check(summary.Contains("Создадим основной профиль WELBELIO") &&
                    summary.Contains("Имеющиеся профили") &&
                    summary.Contains("списки модов") &&
                    summary.Contains("сохранения останутся"),
                    "First official-profile setup does not explain preservation of existing personal profiles");
            }
            // A default plan must produce the update wording and must not describe the selected
            // personal profile as official.
            string updateSummary = DistributionWindow.ProfileSummary(new DistributionPlan());
            Check(updateSummary.Contains("Обновим основной профиль WELBELIO") &&
                updateSummary.Contains("Личные профили сохранят") &&
                updateSummary.Contains("общие для всех профилей") &&
                !updateSummary.Contains("текущий официальный"), "Update summary treats the selected personal profile as official or omits shared mod files");
            // An explicit managed-setup plan without a new game must produce exactly the same text
            // as a plain update.
            Check(updateSummary.Contains("выберем его после успешной установки") &&
                updateSummary.Contains("прежний профиль можно выбрать") &&
                DistributionWindow.ProfileSummary(
                    new DistributionPlan { ManagedProfileSetup = true }) == updateSummary,
                "Explicit repair omits official selection or return to previous profile");
            trace.Add("PASS production installation/update summary distinguishes canonical profile creation " +
                "and official-only update, preserves personal lists/saves and explains shared mod files");
            string root = Maintenance.SafePath(fixture, "profile-selector-ui-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            string personal = "Мой лучник - свои моды";
            string custom = "Personal copy + new quests";
            // The official folder is valid too, so the popup also lists the managed profile.
            string official = "WELBELIO";
            // The official folder gets the same files as the personal ones, so only the
            // managed-profile record marks it as official.
            foreach (string profile in new[] { personal, custom, official }) {
                string rootRelative = "MO2/profiles/" + profile + "/";
                Put(root, rootRelative + "modlist.txt", "+Personal mod\r\n-Original mod\r\n");
                Put(root, rootRelative + "plugins.txt", "*Personal.esp\r\n");
                Put(root, rootRelative + "loadorder.txt", "Personal.esp\r\n");
                Put(root, rootRelative + "settings.ini",
                    "[General]\r\nLocalSaves=true\r\nLocalSettings=true\r\n");
                Put(root, rootRelative + "saves/Hero.ess", "ESS sentinel " + profile);
                Put(root, rootRelative + "saves/Hero.skse", "SKSE sentinel " + profile);
            }
            // Default lists are copied from the official profile, so they match its files exactly.
            foreach (string file in new[] { "modlist.txt", "plugins.txt", "loadorder.txt" })
                Put(root, "IxleZo/Defaults/Profile/" + file,
                    File.ReadAllText(DistributionProtocol.SafePath(root,
                        "MO2/profiles/" + official + "/" + file, true)));
            Put(root, "_CodexNotes/managed-profile.json",
                "{\"Format\":1,\"Name\":\"" + official + "\"}");
            // MO2 and the launcher pointer both name the personal profile, so the home view should
            // show it as current.
            Put(root, "MO2/ModOrganizer.ini", OrganizerLaunchConfig.SelectProfile(
                "[General]\r\ncustom=untouched\r\n", personal));
            Put(root, "_CodexNotes/launcher-profile.txt", personal);
            // These are plain text files at executable paths, so nothing here can be launched.
            foreach (string executable in new[] { "SkyrimSE.exe", "skse64_loader.exe",
                "MO2/ModOrganizer.exe" })
                Put(root, executable, "Non-executable fixture sentinel; never launch");
            Put(root, "_CodexNotes/animated-background.txt", "off");
            // Only the personal and custom profiles are pinned; the official profile's files are
            // not compared.
            var pins = PersonalPins(root, new[] { personal, custom });
            // Three profile folders exist here; the click phase requires this count to be
            // unchanged.
            int profilesBefore = Directory.GetDirectories(
                DistributionProtocol.SafePath(root, "MO2/profiles", true)).Length;

            window = Assets.Window();
            var controller = new Launcher(window, root);
            // Reload must fail with IOException because no graphics settings exist; the test then
            // goes on with the controller in that state.
            bool showsUnavailable = false;
            try { Call(controller, "Reload"); }
            catch (IOException) { showsUnavailable = true; }
            Check(showsUnavailable, "Fixture unexpectedly had complete graphics settings");
            // Switches to the home page so the profile and tool controls checked below are
            // current.
            Call(controller, "Page", "Home");
            Check(C<Button>(window, "HomeToolMO2").IsEnabled && C<Button>(window,
                "OpenModOrganizer").IsEnabled,
                "Unavailable graphics disabled MO2 repair access");
            Check(C<TextBlock>(window, "HomeProfileLabel").Text == personal,
                "Main view lost the actual personal profile name");
            Check(C<TextBlock>(window, "HomeProfileStyle").Text.Contains("Личный профиль"),
                "Personal profile labelled official");
            trace.Add("PASS actual production main window retains personal profile name and MO2 buttons " +
                "with unavailable graphics; no live window/process/network launched");

            // The menu is built but never opened; its placement target must be the home profile
            // button.
            ContextMenu menu = controller.BuildProfileMenu();
            Check(!menu.IsOpen && ReferenceEquals(menu.PlacementTarget,
                C<Button>(window, "HomeProfile")), "Unopened production menu has wrong main-button owner");
            // Checkable items are the profile entries; the one non-checkable item is the
            // management footer used in the overflow phase.
            var items = menu.Items.OfType<MenuItem>().Where(item => item.IsCheckable).ToArray();
            // Three entries with exactly one checked means all folders are listed and only one is
            // marked current.
            Check(items.Length == 3 && items.Count(item => item.IsChecked) == 1,
                "Profile popup omitted arbitrary profiles or marked multiple current entries");
            Check(items.Single(item => Convert.ToString(item.Header) == personal).IsChecked,
                "Wrong profile checked in popup");
            Check(Convert.ToString(items.Single(item => Convert.ToString(item.Header) == official)
                .ToolTip).Contains("Основной профиль"), "Managed profile lacks update ownership label");
            Check(Convert.ToString(items.Single(item => Convert.ToString(item.Header) == custom)
                .ToolTip).Contains("Личный профиль"), "Custom profile lacks preservation label");
            // Building the production popup must not rewrite personal profile files.
            Same(root, pins);
            trace.Add("PASS production profile menu lists official and arbitrary personal folders with correct " +
                "selected/ownership labels; construction does not mutate personal lists or saves");

            // The window content is rendered at both widths with a height of 720, and the profile
            // button's position relative to that content must lie fully inside the frame.
            foreach (int width in new[] { 1024, 1280 }) {
                Render((FrameworkElement)window.Content,
                    Path.Combine(fixture, "home-profiles-" + width + ".png"), width, 720);
                var profileButton = C<Button>(window, "HomeProfile");
                Point location = profileButton.TranslatePoint(new Point(0, 0), (FrameworkElement)window.Content);
                Check(location.X >= 0 && location.Y >= 0 && location.X + profileButton.ActualWidth <= width &&
                    location.Y + profileButton.ActualHeight <= 720,
                    "Main profile control clipped at " + width);
            }
            // Applying the template builds the menu's visual tree, so it can be rendered without
            // setting IsOpen.
            menu.ApplyTemplate();
            Render(menu, Path.Combine(fixture, "profile-menu.png"), 342, 282);
            trace.Add("PASS static main renders at 1024x720 and 1280x720; profile control remains within bounds; " +
                "production menu rendered without IsOpen");

            // Raising the item's Click event exercises the production selection
            // handler without opening the popup.
            var selectedItem = items.Single(item => Convert.ToString(item.Header) == custom);
            // Raising Click directly runs the handler the real menu uses, without showing a popup.
            selectedItem.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            // Both selectors must name the custom profile afterward.
            Check(Playthroughs.Current(root) == custom && DistributionProfiles.Selected(root) == custom,
                "Production menu item did not switch both selectors");
            Check(C<TextBlock>(window, "HomeProfileLabel").Text == custom,
                "Main label did not reflect selected personal profile");
            // The folder count must still equal profilesBefore, so the click created no profile.
            Check(Directory.GetDirectories(DistributionProtocol.SafePath(root, "MO2/profiles", true)).Length ==
                profilesBefore, "Selecting a profile created another MO2 profile");
            Same(root, pins);
            trace.Add("PASS real menu selection handler changes both selectors and main label, creates no MO2 " +
                "profile and preserves personal lists/settings/save pairs byte-for-byte");

            // Interaction guards use a menu built before the busy state is set.
            ContextMenu guardedMenu = controller.BuildProfileMenu();
            string guardedCurrent = Playthroughs.Current(root);
            Set(controller, "busy", true);
            // RefreshTools runs after the busy field is set, so the MO2 button state reflects the
            // busy flag.
            Call(controller, "RefreshTools");
            Check(!C<Button>(window, "HomeToolMO2").IsEnabled, "Busy state left MO2 action enabled");
            Check(Invalid(delegate { controller.BuildProfileMenu(); }), "Busy state allowed profile popup");
            guardedMenu.Items.OfType<MenuItem>().Single(item => item.IsCheckable &&
                Convert.ToString(item.Header) == personal)
                .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            Check(Playthroughs.Current(root) == guardedCurrent,
                "An already constructed menu bypassed the busy guard");
            // Busy is cleared before dirty is set, so the next refusal can only come from unsaved
            // graphics.
            Set(controller, "busy", false);
            Set(controller, "dirty", true);
            Check(Invalid(delegate { controller.BuildProfileMenu(); }),
                "Unsaved graphics allowed profile popup");
            Set(controller, "dirty", false);
            Same(root, pins);
            trace.Add("PASS busy and unsaved state block popup; stale menu item cannot bypass busy guard; " +
                "disabled MO2 tool state verified without launching it");

            // Fill the popup with many profiles and one long name to check scrolling and width.
            string longName = "Очень длинное название личного профиля — маг с дополнениями и отдельными сохранениями";
            // Twenty numbered names plus one long name add 21 profiles to the existing 3, giving
            // 24 entries; each new profile has only modlist and plugins files.
            foreach (string name in Enumerable.Range(1, 20).Select(i =>
                "Дополнительный профиль " + i.ToString("00")).Concat(new[] { longName })) {
                Put(root, "MO2/profiles/" + name + "/modlist.txt", "+Personal mod\r\n");
                Put(root, "MO2/profiles/" + name + "/plugins.txt", "*Personal.esp\r\n");
            }
            ContextMenu manyMenu = controller.BuildProfileMenu();
            manyMenu.ApplyTemplate();
            Render(manyMenu, Path.Combine(fixture, "profile-menu-many-top.png"), 342, 460);
            var manyItems = manyMenu.Items.OfType<MenuItem>().ToArray();
            Check(manyItems.Count(item => item.IsCheckable) == 24,
                "Overflow fixture profiles are not all usable");
            // The ScrollViewer comes from the menu template; a positive scrollable height shows
            // the entries overflow the 460-pixel frame.
            ScrollViewer popupScroll = Visual<ScrollViewer>(manyMenu);
            Check(popupScroll != null && popupScroll.ScrollableHeight > 0,
                "Many profiles have no reachable scroll extent");
            // After scrolling to the end, the footer must lie within the visible height.
            popupScroll.ScrollToEnd();
            Render(manyMenu, Path.Combine(fixture, "profile-menu-many-bottom.png"), 342, 460);
            // Single throws if the menu holds no non-checkable item or more than one.
            MenuItem footer = manyItems.Single(item => !item.IsCheckable);
            Point footerLocation = footer.TranslatePoint(new Point(0, 0), manyMenu);
            Check(footerLocation.Y >= 0 && footerLocation.Y + footer.ActualHeight <= 460,
                "Profile management footer is unreachable after scrolling");
            // The long entry must fit the 342-pixel width while its tooltip still holds the full
            // name.
            MenuItem longItem = manyItems.Single(item => Convert.ToString(item.Header) == longName);
            Check(longItem.ActualWidth <= 342 && Convert.ToString(longItem.ToolTip).Contains(longName),
                "Long profile label exceeds menu or loses full tooltip name");
            Same(root, pins);
            trace.Add("PASS 24 profiles at minimum width/max height: scroll extent exists, management footer " +
                "reachable, long Unicode name stays bounded with full tooltip, personal files unchanged");
            // Written only after every phase passed, ending with the fixture root.
            File.WriteAllLines(result, trace.Concat(new[] { "ALL PASS", "Fixture: " + root }),
                new UTF8Encoding(true));
        } catch (Exception failure) {
            // The exception text, including its stack trace, follows the phases that had already
            // passed.
            File.WriteAllLines(result, trace.Concat(new[] { "FAIL: " + failure }), new UTF8Encoding(true));
            Environment.ExitCode = 1;
        } finally {
            if (window != null) {
                // Errors from closing the window are ignored so they cannot replace the result
                // already written.
                try { window.Close(); } catch { }
            }
        }
    }
}
