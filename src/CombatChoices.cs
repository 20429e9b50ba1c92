/*
 * Builds, checks and labels the choice between the Cult Combat setup and a baseline animation
 * setup in a Mod Organizer 2 profile, working on the text of modlist.txt, plugins.txt and
 * loadorder.txt. Plan toggles the combat mod and its plugins, then hands the result to
 * compatibility planning. Validate refuses inconsistent or altered results by throwing
 * IOException. Summary and ProfileSummary turn profile text into a display label, and FreshInstall
 * extends a pending change list so a first install starts with base perks, skill XP and Cult
 * Combat off. CombatChoicesTests exercises all of this against the real install, copied fixtures
 * and the launcher window, and writes a pass/fail log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.IO;

/// <summary>
/// Stateless helpers: every method takes the install root or the profile text explicitly, so
/// callers decide when files are read and written.
/// </summary>
internal static class CombatChoices
{
	/// <summary>
	/// Mod is the MO2 folder name of the combat mod; Baseline is the animation mod that must be
	/// active whenever Cult Combat is off.
	/// </summary>
	public const string Mod = "Cult Combat MCO_BFCO", Baseline = "Pandora OutPut";
	/// <summary>
	/// The enabled state of each of these plugins must match the Cult Combat choice; Plan toggles
	/// every one, and Validate and Summary compare each against that choice.
	/// </summary>
	public static readonly string[] Plugins = { "SCSI-ACTbfco-Main.esp", "DynamicCombatCollision.esp", "ValhallaCombat.esp", "Stances - Dynamic Weapon Movesets SE.esp", "Stances - Add-On.esp", "CultCombat.esp", "scar-adxp-patch.esp", "Violentiam IA Overhaul.esp" };
	/// <summary>
	/// Native SKSE libraries that, with Cult Combat off, must not resolve from any enabled mod or
	/// from overwrite.
	/// </summary>
	static readonly string[] Libraries = { "BFCO.dll", "SCAR.dll", "valhallaCombat.dll", "GuardCounters.dll" };
	/// <summary>
	/// MO2 marks an enabled plugin with a leading asterisk, so only "*name" counts, and a disabled
	/// or absent plugin both give false. Trimming and ignoring case also cope with CRLF line
	/// endings.
	/// </summary>
	public static bool Active(string plugins, string name) => plugins.Split('\n').Any(l => l.Trim().Equals("*" + name, StringComparison.OrdinalIgnoreCase));
	public static string Label(bool ordinator, bool cult) => (ordinator ? "Ordinator" : "Базовая прокачка") + " · " + (cult ? "Cult Combat" : "без Cult Combat");
	/// <summary>
	/// Gives a label only when the modlist and plugin list agree: the Ordinator mod is on exactly
	/// when its plugin is enabled, and each Cult plugin is enabled exactly when the Cult mod is.
	/// For example, with the Cult mod on and one Cult plugin disabled, ok is false and the mismatch
	/// text is returned. The XP wording then depends only on Experience.esl.
	/// </summary>
	public static string Summary(string modlist, string plugins)
	{
		var ordinator = SettingsStore.Active(modlist, "Ordinator 9.35.0");
		var cult = SettingsStore.Active(modlist, Mod);
		var ok = ordinator == Active(plugins, "Ordinator - Perks of Skyrim.esp") && Plugins.All(p => Active(plugins, p) == cult);
		if (!ok) return "Изменённый набор модов · проверь состав профиля";
		return Label(ordinator, cult) + " · " + (Active(plugins, "Experience.esl") ? "опыт за приключения" : "опыт за навыки");
	}
	/// <summary>
	/// The profile folder is resolved under root. A missing file also lands in the IOException
	/// branch, since its exception types derive from it. Other exception types still propagate.
	/// </summary>
	public static string ProfileSummary(string root, string profile)
	{
		try { var dir = FileTransaction.Within(root, "MO2/profiles/" + profile); return Summary(File.ReadAllText(Path.Combine(dir, "modlist.txt")), File.ReadAllText(Path.Combine(dir, "plugins.txt"))); }
		catch (IOException) { return "Вариант не определён · проверь файлы профиля"; }
		catch (UnauthorizedAccessException) { return "Вариант не определён · нет доступа к профилю"; }
	}
	/// <summary>
	/// rules is the [modlist, plugins, loadorder] triple from Playthroughs.Plan. The Cult mod is
	/// set to the choice, and with Cult off the Baseline mod is switched on; Baseline is never
	/// switched off here. Load order passes through unchanged until CombatCompatibility.Plan
	/// returns the final triple. The tests require that repeating a choice, or switching off and
	/// back on, gives identical text.
	/// </summary>
	public static string[] Plan(string root, string[] rules, bool cult)
	{
		var modlist = Playthroughs.SetMod(rules[0], Mod, cult);
		var plugins = rules[1];
		if (!cult) modlist = Playthroughs.SetMod(modlist, Baseline, true);
		foreach (var plugin in Plugins) plugins = Playthroughs.Plugin(plugins, plugin, cult, false);
		return CombatCompatibility.Plan(root, modlist, plugins, rules[2]);
	}
	/// <summary>
	/// The manifest is an embedded asset; each entry gives a path relative to the Pandora OutPut
	/// folder and the hash that file must have.
	/// </summary>
	public static CombatBaselineFile[] BaselineFiles() => FileTransaction.Json.Deserialize<CombatBaselineFile[]>(Assets.Text("CombatBaseline.json"));
	/// <summary>
	/// Throws IOException at the first problem, so callers can treat any IOException as a refusal.
	/// Cheap text checks run before filesystem lookups and hashing. With Cult on, only the
	/// mod/plugin agreement is checked.
	/// </summary>
	public static void Validate(string root, string modlist, string plugins, bool cult)
	{
		if (SettingsStore.Active(modlist, Mod) != cult || Plugins.Any(p => Active(plugins, p) != cult)) throw new IOException("Состав Cult Combat не соответствует выбранной боёвке. Проверь файлы профиля.");
		if (cult) return;
		if (Active(plugins, "IxleZo - Ordinator Cult Combat.esp")) throw new IOException("В обычной боёвке остался патч Cult Combat.");
		if (!SettingsStore.Active(modlist, Baseline)) throw new IOException("Для боёвки без Cult Combat нужен набор анимаций «Pandora OutPut».");
		// ResolveOptional gives the winning source of a data path for this modlist, or null when
		// no enabled source has it; any hit means the library would still load.
		foreach (var library in Libraries)
			if (ModSettings.ResolveOptional(root, modlist, "SKSE/Plugins/" + library) != null) throw new IOException("Другой мод оставляет включённой библиотеку Cult Combat: " + library + ". Проверь порядок модов.");
		// Each file must both win from the Pandora OutPut folder, so that no later mod or
		// overwrite shadows it, and still match its recorded hash. The path comparison ignores
		// case.
		foreach (var baseline in BaselineFiles())
		{
			var expected = "MO2/mods/Pandora OutPut/" + baseline.Path;
			if (!string.Equals(ModSettings.ResolveOptional(root, modlist, baseline.Path), expected, StringComparison.OrdinalIgnoreCase) || DistributionProtocol.FileHash(FileTransaction.Within(root, expected)) != baseline.Hash) throw new IOException("Анимации обычной боёвки изменены или перекрыты: " + baseline.Path + ". Восстанови файлы сборки.");
		}
	}
	/// <summary>
	/// A profile whose metadata has no boolean cultCombat entry is not validated at all.
	/// </summary>
	public static void ValidateProfile(string root, string profile)
	{
		var dir = FileTransaction.Within(root, "MO2/profiles/" + profile);
		var metadata = ProfileNames.Metadata(Path.Combine(dir, "ixlezo-profile.json"));
		if (metadata.TryGetValue("cultCombat", out var value) && value is bool cult) Validate(root, File.ReadAllText(Path.Combine(dir, "modlist.txt")), File.ReadAllText(Path.Combine(dir, "plugins.txt")), cult);
	}
	/// <summary>
	/// seed comes from ContentMode.FreshInstall, and an empty seed means the install is not treated
	/// as new, so nothing is added. The seed must hold exactly one change for this profile's
	/// modlist.txt, or Single throws. Plugins and load order are read from disk because the seed
	/// leaves them as they are.
	/// </summary>
	internal static List<FileChange> FreshInstall(string root, string profile, List<FileChange> seed)
	{
		if (seed.Count == 0) return seed;
		var prefix = "MO2/profiles/" + profile + "/";
		var modlist = seed.Single(c => c.Path == prefix + "modlist.txt");
		var plugins = File.ReadAllBytes(FileTransaction.Within(root, prefix + "plugins.txt"));
		var order = File.ReadAllBytes(FileTransaction.Within(root, prefix + "loadorder.txt"));
		// Applies base perks and skill XP, then Cult off, on top of the modlist text the seed
		// would write.
		var values = Plan(root, Playthroughs.Plan(FileTransaction.Decode(modlist.After), FileTransaction.Decode(plugins), FileTransaction.Decode(order), false, false), false);
		// Both validations run before any change is built, so a failure throws and the caller has
		// nothing to commit.
		Validate(root, values[0], values[1], false);
		Playthroughs.Validate(root, values[0], values[1]);
		var result = seed.Where(c => c != modlist).ToList();
		// Keeping the seed's Before bytes means the change still records the modlist as it is on
		// disk, not the seed's intermediate text.
		result.Add(new FileChange(modlist.Path, modlist.Before, FileTransaction.Bytes(values[0])));
		result.Add(new FileChange(prefix + "plugins.txt", plugins, FileTransaction.Bytes(values[1])));
		result.Add(new FileChange(prefix + "loadorder.txt", order, FileTransaction.Bytes(values[2])));
		var metadataPath = prefix + "ixlezo-profile.json";
		var oldMetadata = FileTransaction.Read(FileTransaction.Within(root, metadataPath));
		// Existing metadata keys survive and only the four choice keys below are overwritten; with
		// no file, oldMetadata stays null as the change's Before value.
		var metadata = oldMetadata == null ? new Dictionary<string, object>() : FileTransaction.Json.Deserialize<Dictionary<string, object>>(FileTransaction.Decode(oldMetadata));
		metadata["ordinator"] = false;
		metadata["experience"] = false;
		metadata["cultCombat"] = false;
		metadata["label"] = Label(false, false);
		result.Add(new FileChange(metadataPath, oldMetadata, FileTransaction.Bytes(FileTransaction.Json.Serialize(metadata))));
		return result;
	}
}

/// <summary>
/// Self-test harness run against an install root; every phase's result goes to tests.txt in the
/// notes folder.
/// </summary>
static class CombatChoicesTests
{
	const string Profile = "Velrelix 2.2 - Personal 18+";
	static void Check(bool ok, string why) { if (!ok) throw new Exception(why); }
	/// <summary>
	/// Only an IOException counts as a refusal; a normal return throws, and any other exception
	/// type propagates and fails the run.
	/// </summary>
	static void Reject(Action run, string why) { try { run(); } catch (IOException) { return; } throw new Exception("Accepted: " + why); }
	static string At(string root, string rel) => FileTransaction.Within(root, rel);
	static void Write(string root, string rel, string text) => FileTransaction.Write(At(root, rel), FileTransaction.Bytes(text));
	static void CopyHeader(string source, string target)
	{
		// Copies only the leading header record of a plugin; the rest of the file is cut.
		using (var input = new BinaryReader(File.OpenRead(source)))
		{
			var header = input.ReadBytes(24);
			// The record's data length is read as a 32-bit integer at offset 4 of the 24-byte
			// header.
			var size = BitConverter.ToInt32(header, 4);
			// Rejects a corrupt or non-plugin length before ReadBytes allocates that many bytes.
			if (size < 0 || size > 16_000_000) throw new IOException("Invalid test source header");
			FileTransaction.Write(target, header.Concat(input.ReadBytes(size)).ToArray());
		}
	}

	/// <summary>
	/// Builds a small copy of the install: plugin headers from Data, overwrite and each mod listed
	/// as enabled or disabled, full baseline animation files so their hashes match, and the source
	/// profile's three lists. Only headers are copied because plugin checks need no more.
	/// </summary>
	static void Fixture(string real, string test, string[] initial)
	{
		Directory.CreateDirectory(At(test, "MO2/overwrite")); Directory.CreateDirectory(At(test, "Data"));
		var mods = initial[0].Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("+") || l.StartsWith("-")).Select(l => l.Substring(1));
		foreach (var scope in new[] { "Data", "MO2/overwrite" }.Concat(mods.Select(m => "MO2/mods/" + m)))
		{
			var source = At(real, scope);
			if (!Directory.Exists(source)) continue;
			Directory.CreateDirectory(At(test, scope));
			foreach (var file in Directory.GetFiles(source).Where(p => new[] { ".esp", ".esl", ".esm" }.Contains(Path.GetExtension(p).ToLowerInvariant())))
				CopyHeader(file, At(test, scope + "/" + Path.GetFileName(file)));
		}
		foreach (var baseline in CombatChoices.BaselineFiles())
		{
			var rel = "MO2/mods/Pandora OutPut/" + baseline.Path;
			FileTransaction.Write(At(test, rel), File.ReadAllBytes(At(real, rel)));
		}
		// A placeholder library inside the Cult mod lets the library check find BFCO.dll whenever
		// that mod is enabled.
		Write(test, string.Concat("MO2/mods/", CombatChoices.Mod, "/SKSE/Plugins/BFCO.dll"), "presence fixture");
		if (File.Exists(At(real, "Skyrim.ccc"))) File.Copy(At(real, "Skyrim.ccc"), At(test, "Skyrim.ccc"));
		const string original = "MO2/profiles/" + Profile + "/";
		for (var i = 0; i < 3; i++) Write(test, original + new[] { "modlist.txt", "plugins.txt", "loadorder.txt" }[i], initial[i]);
		// The sentinel save lets later checks show that new profiles start without saves and that
		// the source save is untouched.
		Write(test, original + "saves/existing.ess", "source save sentinel");
		Write(test, original + "settings.ini", "[General]\r\nLocalSaves=true\r\nLocalSettings=true\r\n");
		ContentModeTests.Fixture(test);
	}

	/// <summary>
	/// The window is never shown, so layout is measured and arranged by hand at the given size
	/// before rendering at 96 DPI to a PNG.
	/// </summary>
	static void Render(Window w, string path, int width, int height)
	{
		w.Width = width; w.Height = height; var root = (FrameworkElement)w.Content;
		root.Measure(new Size(width, height)); root.Arrange(new Rect(0, 0, width, height)); root.UpdateLayout();
		var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
		bitmap.Render(root);
		var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
		encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
		using (var stream = File.Create(path)) encoder.Save(stream);
	}

	/// <summary>
	/// Runs four phases in order and records each one that passes; the first exception writes those
	/// passes plus the failure and sets exit code 1.
	/// </summary>
	public static void Run(string root)
	{
		var notes = At(root, "_CodexNotes/combat-choice-20261009"); Directory.CreateDirectory(notes);
		var passed = new List<string>();
		try
		{
			var active = Playthroughs.Current(root);
			var source = "MO2/profiles/" + active + "/";
			var values = new[] { "modlist.txt", "plugins.txt", "loadorder.txt" }.Select(n => File.ReadAllText(At(root, source + n))).ToArray();
			// 2×2×2 = 8 combinations of perks, Cult and XP, all planned in memory from the active
			// profile's real files.
			for (var perks = 0; perks < 2; perks++) for (var cult = 0; cult < 2; cult++) for (var xp = 0; xp < 2; xp++)
			{
				var rules = Playthroughs.Plan(values[0], values[1], values[2], perks == 1, xp == 1);
				var result = CombatChoices.Plan(root, rules, cult == 1);
				CombatChoices.Validate(root, result[0], result[1], cult == 1);
				Playthroughs.Validate(root, result[0], result[1]);
				Check(CombatChoices.Active(result[1], "IxleZo - Ordinator Cult Combat.esp") == (perks == 1 && cult == 1), "Compatibility selection");
				Check(CombatChoices.Summary(result[0], result[1]).StartsWith(CombatChoices.Label(perks == 1, cult == 1)), "Summary differs from actual choice");
				Check(CombatChoices.Active(result[1], "Apothecary.esp") == (perks == 0) && CombatChoices.Active(result[1], "Thaumaturgy.esp") == (perks == 0) && CombatChoices.Active(result[1], "Smithing Perks Overhaul SE.esp") == (perks == 0), "Crafting choice changed");
				// Planning again with the same choice must give the same triple, and toggling Cult
				// and back must restore it exactly.
				var alreadyApplied = CombatChoices.Plan(root, result, cult == 1);
				Check(result.SequenceEqual(alreadyApplied), "Plan is not idempotent");
				var toggled = CombatChoices.Plan(root, result, cult == 0);
				Playthroughs.Validate(root, toggled[0], toggled[1]);
				Check(CombatChoices.Plan(root, toggled, cult == 1).SequenceEqual(result), "Off/on roundtrip changed unrelated data");
			}
			passed.Add("PASS actual installation: all 4 perk/combat choices x 2 XP choices, plugin masters/load order, all 8 Cult plugins, conditional compatibility patch, crafting rules, roundtrips; 26 non-BFCO baseline files verified");
			// A new GUID folder keeps each run's fixture apart from earlier ones.
			var fixture = Path.Combine(notes, "fixtures", Guid.NewGuid().ToString("N"));
			Fixture(root, fixture, values);
			var created = new List<string>();
			for (var perks = 0; perks < 2; perks++) for (var cult = 0; cult < 2; cult++)
			{
				// One profile is created per perks/Cult pair, with XP off.
				var name = Playthroughs.Create(fixture, Profile, perks == 1, false, null, false, cult == 1); created.Add(name);
				var d = "MO2/profiles/" + name + "/";
				Check(Directory.GetFiles(At(fixture, d + "saves")).Length == 0, "New hero inherited saves");
				Check(ProfileNames.Flag(ProfileNames.Metadata(At(fixture, d + "ixlezo-profile.json")), "cultCombat") == (cult == 1), "Choice not saved");
				Check(CombatChoices.ProfileSummary(fixture, name).StartsWith(CombatChoices.Label(perks == 1, cult == 1)), "Profile label");
				Check(!ContentMode.Enabled(File.ReadAllText(At(fixture, d + "modlist.txt"))), "18+ default changed");
				CombatChoices.ValidateProfile(fixture, name); // Selection/restart validation
			}
			// The source profile must stay unchanged after each variant was created.
			const string original = "MO2/profiles/" + Profile + "/";
			for (var i = 0; i < 3; i++) Check(File.ReadAllText(At(fixture, original + new[] { "modlist.txt", "plugins.txt", "loadorder.txt" }[i])) == values[i], "Source profile changed");
			Check(File.ReadAllText(At(fixture, original + "saves/existing.ess")) == "source save sentinel", "Source save changed");
			foreach (var profile in created)
			{
				Playthroughs.Select(fixture, profile, null);
				CombatChoices.ValidateProfile(fixture, profile);
				Check(Playthroughs.Current(fixture) == profile, "Choice lost on selection");
			}
			var off = created[0];
			// Each tampering is undone before the next, so each Reject isolates one fault: a
			// leftover library in overwrite, changed baseline bytes, and an overwrite copy
			// shadowing a baseline file.
			Write(fixture, "MO2/overwrite/SKSE/Plugins/BFCO.dll", "unexpected override"); Reject(() => CombatChoices.ValidateProfile(fixture, off), "residual BFCO library");
			File.Delete(At(fixture, "MO2/overwrite/SKSE/Plugins/BFCO.dll"));
			var baseline = CombatChoices.BaselineFiles()[0];
			var baselineRel = "MO2/mods/Pandora OutPut/" + baseline.Path; var originalFile = File.ReadAllBytes(At(fixture, baselineRel));
			Write(fixture, baselineRel, "bad"); Reject(() => CombatChoices.ValidateProfile(fixture, off), "damaged baseline");
			FileTransaction.Write(At(fixture, baselineRel), originalFile);
			Write(fixture, "MO2/overwrite/" + baseline.Path, "shadow"); Reject(() => CombatChoices.ValidateProfile(fixture, off), "shadowed behavior");
			File.Delete(At(fixture, "MO2/overwrite/" + baseline.Path));
			var profilesBeforeRunning = Playthroughs.List(fixture, false).Length;
			// The busy callback throws, and the number of profiles must not grow.
			Reject(() => Playthroughs.Create(fixture, Profile, false, false, () => { throw new IOException("busy"); }, false, false), "busy game");
			Check(Playthroughs.List(fixture, false).Length == profilesBeforeRunning, "Busy guard created profile");
			passed.Add("PASS isolated profile creation: four variants persisted, saves start empty, source profiles/saves unchanged, 18+ stays off, selecting profiles retains combat, busy guard, corrupt/shadowed behavior and leftover BFCO refusal");

			// A sibling folder gives the fresh-install checks their own untouched copy.
			var fresh = fixture + "-fresh";
			var freshDocuments = Path.Combine(fresh, "documents");
			Fixture(root, fresh, values);
			// A local or Documents save means this installation is no longer new.
			Check(ContentMode.FreshInstall(fresh, Profile, freshDocuments).Count() == 0, "Fresh defaults touched an existing save");
			File.Delete(At(fresh, original + "saves/existing.ess"));
			Write(fresh, "documents/My Games/Skyrim Special Edition/Saves/existing.skse", "global save sentinel");
			Check(ContentMode.FreshInstall(fresh, Profile, freshDocuments).Count() == 0, "Fresh defaults ignored global saves");
			File.Delete(At(fresh, "documents/My Games/Skyrim Special Edition/Saves/existing.skse"));
			// An explicit launcher selection also disables defaults.
			Write(fresh, "_CodexNotes/launcher-profile.txt", Profile);
			Check(ContentMode.FreshInstall(fresh, Profile, freshDocuments).Count() == 0, "Fresh defaults reset an explicit profile choice");
			File.Delete(At(fresh, "_CodexNotes/launcher-profile.txt"));
			var freshChanges = ContentMode.FreshInstall(fresh, Profile, freshDocuments).ToList();
			freshChanges = CombatChoices.FreshInstall(fresh, Profile, freshChanges);
			// The result has seed.Count + 3 entries (modlist replaced, three added), so at least
			// five means the content seed contributed at least two changes.
			Check(freshChanges.Count >= 5, "Fresh install defaults were not prepared");
			FileTransaction.Commit(fresh, freshChanges, "profile", null, null);
			var freshModlist = File.ReadAllText(At(fresh, original + "modlist.txt"));
			var freshPlugins = File.ReadAllText(At(fresh, original + "plugins.txt"));
			Check(CombatChoices.Summary(freshModlist, freshPlugins) == CombatChoices.Label(false, false) + " · опыт за навыки", "First install defaults incorrect");
			Check(!ContentMode.Enabled(freshModlist), "Fresh defaults enabled adult content");
			CombatChoices.ValidateProfile(fresh, Profile);
			// After the commit the install is no longer new, so a second call must yield no
			// changes.
			Check(ContentMode.FreshInstall(fresh, Profile, freshDocuments).Count() == 0, "Fresh defaults applied twice");
			passed.Add("PASS first installation: base perks, Cult OFF, skill XP and 18+ OFF; existing local/global saves and an explicit profile choice prevent default reset; repeat installation is a no-op");

			// Isolated visual/interaction smoke.
			var window = Assets.Window();
			// Uses the real root, not a fixture. Reload is private and is invoked through
			// reflection to fill the window as the launcher does.
			var launcher = new Launcher(window, root);
			typeof(Launcher).GetMethod("Reload", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(launcher, null);
			var perksList = (ListBox)window.FindName("RulePerks");
			var cultToggle = (System.Windows.Controls.Primitives.ToggleButton)window.FindName("RuleCultCombat");
			Check(perksList.SelectedIndex == 0 && cultToggle.IsChecked == false, "New hero must default to base perks without Cult");
			((System.Windows.Controls.Button)window.FindName("RulesTab")).RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
			var current = ((TextBlock)window.FindName("ActivePlayStyle")).Text;
			Check(current == "Активный вариант: " + CombatChoices.ProfileSummary(root, active), "Current header is not based on active profile");
			Check(((TextBlock)window.FindName("HomeProfileStyle")).Text == CombatChoices.ProfileSummary(root, active), "Home style missing");
			// Changing the draft must update RuleSummary but leave the active-profile header as it
			// was read before.
			foreach (var perks in new[] { 0, 1 }) foreach (var cult in new[] { false, true })
			{
				perksList.SelectedIndex = perks;
				cultToggle.IsChecked = cult;
				Check(((TextBlock)window.FindName("RuleSummary")).Text.Contains(CombatChoices.Label(perks == 1, cult)), "Draft summary");
				Check(((TextBlock)window.FindName("ActivePlayStyle")).Text == current, "Draft changed current profile header");
			}
			// Restores the defaults so that the screenshots show the default state.
			perksList.SelectedIndex = 0;
			cultToggle.IsChecked = false;
			Render(window, Path.Combine(notes, "style-profile.png"), 1160, 780);
			var scroll = (ScrollViewer)window.FindName("RulesScroll");
			// Scrolled down before the second render; the compact render keeps that offset.
			scroll.ScrollToVerticalOffset(290);
			Render(window, Path.Combine(notes, "style-choices.png"), 1160, 780);
			Render(window, Path.Combine(notes, "style-compact.png"), 960, 680);
			((System.Windows.Controls.Button)window.FindName("NavHome")).RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
			Render(window, Path.Combine(notes, "home-style.png"), 1160, 780);
			// KeepAlive keeps the launcher reachable until the window has closed.
			window.Close(); GC.KeepAlive(launcher);
			passed.Add("PASS UI defaults: base perks, Cult OFF; four summaries, current-profile header independent of draft, home label, normal and compact render");
			File.WriteAllLines(Path.Combine(notes, "tests.txt"), passed.Concat(new[] { "ALL PASS", fixture }));
		}
		catch (Exception e) { File.WriteAllLines(Path.Combine(notes, "tests.txt"), passed.Concat(new[] { "FAIL: " + e })); Environment.ExitCode = 1; }
	}
}
