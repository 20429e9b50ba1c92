/*
 * Wires up and refreshes the launcher's integrated pages: mod comfort settings, new-playthrough
 * rules and the profile list with rename, delete and restore. Mod edits are staged in pendingMods,
 * keyed by option id, and written only by ApplyMods. Every mod-row rebuild reads the staged choice
 * back, so filtering or searching keeps unsaved picks. The modLoading and loading flags suppress
 * selection handlers while controls are filled from code. Profile actions that change files first
 * refuse to run while settings, mod choices or extra changes are unsaved, then reload the lists
 * and re-select the affected profile by name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

internal sealed partial class Launcher
{
	/// <summary>
	/// Registers every handler of the integrated pages and sets initial control state.
	/// integratedReady is set only near the end, so RefreshIntegrated does nothing until all these
	/// controls have been prepared.
	/// </summary>
	private void InitIntegrated()
	{
		InitContentMode();
		Click("ComfortTab", delegate { ShowMods(false); });
		Click("RulesTab", delegate { ShowMods(true); });
		Click("ApplyMods", ApplyMods);
		// Discarding drops only the staged choices; ReloadMods then rebuilds the rows from the
		// values detected on disk.
		Click("DiscardMods", delegate { pendingMods.Clear(); ReloadMods(); RefreshRunState(); });
		// EnsureIdle runs before the restore and is also handed to it. Staged choices are cleared
		// before reloading, because they were computed against the settings that the restore
		// replaces.
		Click("RestoreMods", delegate { SettingsStore.EnsureIdle(); FileTransaction.Restore(store.Root, "mods", SettingsStore.EnsureIdle); pendingMods.Clear(); ReloadMods(); Notice("Предыдущие настройки удобства возвращены."); });
		Click("CreatePlaythrough", CreatePlaythrough);
		Click("SwitchProfile", SwitchPlaythrough);
		Click("RenameProfile", BeginProfileRename);
		Click("CancelProfileName", CancelProfileRename);
		Click("SaveProfileName", delegate { SaveProfileName(false); });
		Click("ResetProfileName", delegate { SaveProfileName(true); });
		Click("DeleteProfile", DeleteSelectedProfile);
		Click("RestoreDeletedProfile", RestoreDeletedProfile);
		Click("DeletedProfilesToggle", delegate { RefreshDeletedProfiles(); CancelProfileRename(); Border panel = C<Border>("DeletedProfilesPanel"); panel.Visibility = panel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible; });
		// A selection change made by the user ends an open rename. ReloadProfiles sets loading
		// while it refills the list, so a rebuild does not cancel the edit it is re-selecting.
		C<ComboBox>("ProfileChoice").SelectionChanged += delegate { if (!loading && editingProfile != null) CancelProfileRename(); RefreshProfileStyle(); };
		C<ListBox>("RulePerks").SelectionChanged += delegate { RuleDescription(); };
		C<ComboBox>("RuleExperience").SelectionChanged += delegate { RuleDescription(); };
		// Both selections are set after their handlers are attached, so RuleDescription fills the
		// help texts once at startup.
		C<ListBox>("RulePerks").SelectedIndex = 0;
		C<ComboBox>("RuleExperience").SelectedIndex = 0;
		C<ToggleButton>("RuleCultCombat").Checked += delegate { RuleDescription(); };
		C<ToggleButton>("RuleCultCombat").Unchecked += delegate { RuleDescription(); };

		// The preference file holds "on" or "off". The path is built once and captured by the
		// handler below.
		string pref = store.At("_CodexNotes/animated-background.txt");
		animated = VideoBackgroundPreference.Enabled(pref);
		C<ToggleButton>("AnimateBackground").IsChecked = animated;
		RoutedEventHandler animatedChanged = delegate
		{
			animated = C<ToggleButton>("AnimateBackground").IsChecked == true;
			// The folder may not exist yet on first use, and WriteAllText would fail without it.
			Directory.CreateDirectory(store.At("_CodexNotes"));
			File.WriteAllText(pref, animated ? "on" : "off");
			RefreshAnimation();
		};
		C<ToggleButton>("AnimateBackground").Checked += animatedChanged;
		C<ToggleButton>("AnimateBackground").Unchecked += animatedChanged;

		C<ComboBox>("ModGroup").Items.Add("Все разделы");
		// The group list uses the same Controls.ini exclusion as RenderMods, so no group appears
		// whose options are all hidden.
		foreach (string group in ModSettings.Options.Where(o => o.File != "SKSE/Plugins/wheeler/Controls.ini").Select(o => o.Group).Distinct())
			C<ComboBox>("ModGroup").Items.Add(group);
		C<ComboBox>("ModGroup").SelectedIndex = 0;
		C<ComboBox>("ModGroup").SelectionChanged += delegate { if (!modLoading) RenderMods(); };
		C<TextBox>("ModSearch").TextChanged += delegate { if (!modLoading) RenderMods(); };
		Click("ModAudit", delegate {
			// The report is written from an embedded asset each time, as UTF-8 without a
			// byte-order mark, and opened through the shell with the default program for .html.
			string reportPath = store.At("_CodexNotes/Обзор модов — WELBELIO.html");
			Directory.CreateDirectory(Path.GetDirectoryName(reportPath));
			File.WriteAllText(reportPath, Assets.Text("ModAudit.html"), new System.Text.UTF8Encoding(false));
			Process.Start(new ProcessStartInfo(reportPath) { UseShellExecute = true });
		});
		InitVideo();
		integratedReady = true;
		// Starts on the comfort view.
		ModsTab(false);
	}
	/// <summary>
	/// Switches the shared footer between the two views. Apply, Discard and Restore are shown only
	/// for mod settings, and Create only for rules. The status line is rewritten to match the shown
	/// view, including a note when mod choices are still staged.
	/// </summary>
	private void ModsTab(bool rules)
	{
		C<Grid>("ComfortPanel").Visibility = rules ? Visibility.Collapsed : Visibility.Visible;
		C<ScrollViewer>("RulesScroll").Visibility = rules ? Visibility.Visible : Visibility.Collapsed;
		RefreshNavigation();
		foreach (string name in new[] { "ApplyMods", "DiscardMods", "RestoreMods" })
			C<Button>(name).Visibility = rules ? Visibility.Collapsed : Visibility.Visible;
		C<Button>("CreatePlaythrough").Visibility = rules ? Visibility.Visible : Visibility.Collapsed;
		C<Grid>("ModsPage").RowDefinitions[1].Height = new GridLength(92);
		C<TextBlock>("ModsStatus").VerticalAlignment = VerticalAlignment.Center;
		C<TextBlock>("ModsStatus").Margin = new Thickness(0,0,18,0);
		C<TextBlock>("ModsStatus").Text = rules ? "Создастся отдельный герой с пустым списком сохранений. Затем нажми «Играть» → «Новая игра»." : HasPendingMods ? "Есть несохранённые изменения настроек модов." : "Изменяются только выбранные параметры. Перед записью создаётся резервная копия.";
	}
	/// <summary>
	/// ColorConverter parses strings such as "#171F23" and throws on text it cannot read.
	/// </summary>
	private static SolidColorBrush Brush(string color) { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)); }
	/// <summary>
	/// Builds a fresh ModSettings for the current root and profile, so detected values are read
	/// again after an apply, a restore or a profile switch.
	/// </summary>
	private void ReloadMods() { mods = new ModSettings(store.Root, store.ProfileName); RenderMods(); }
	/// <summary>
	/// Rebuilds every mod row from scratch. modLoading is held for the whole build, so setting each
	/// combo's SelectedIndex does not stage a change.
	/// </summary>
	private void RenderMods()
	{
		if (mods == null) return;
		C<StackPanel>("ModRows").Children.Clear();
		modLoading = true;
		try
		{
			AddComfortPresets(C<StackPanel>("ModRows"));
			string query = C<TextBox>("ModSearch").Text.Trim(), selectedGroup = C<ComboBox>("ModGroup").SelectedItem as string;
			// Keeps an option only if it is outside Controls.ini, its group matches the selection
			// (index 0, "all sections", matches every group), and the query appears in title,
			// help, mod or group ignoring case. An empty query matches everything.
			ModOption[] options = ModSettings.Options.Where(o => o.File != "SKSE/Plugins/wheeler/Controls.ini" && (C<ComboBox>("ModGroup").SelectedIndex <= 0 || o.Group == selectedGroup) && (query.Length == 0 || (o.Title + " " + o.Help + " " + o.Mod + " " + o.Group).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)).ToArray();
			// The total counts all non-Controls.ini options regardless of filter, giving "shown N
			// of M".
			C<TextBlock>("ModSearchCount").Text = "Показано " + options.Length + " из " + ModSettings.Options.Count(o => o.File != "SKSE/Plugins/wheeler/Controls.ini") + " · настройки общие, кроме озвучки Сераны для выбранного прохождения";
			if (options.Length == 0) C<StackPanel>("ModRows").Children.Add(new TextBlock { Text = "Ничего не найдено. Измени запрос или выбери другой раздел.", Foreground = Brush("#9EA7A5"), Margin = new Thickness(0,25,0,0) });
			// GroupBy keeps first-appearance order, so headings follow the order of
			// ModSettings.Options.
			foreach (var group in options.GroupBy(o => o.Group))
			{
				C<StackPanel>("ModRows").Children.Add(new TextBlock { Text = group.Key, FontSize = 17, FontWeight = FontWeights.SemiBold, Foreground = Brush("#DDC597"), Margin = new Thickness(2,20,0,13) });
				foreach (ModOption option in group)
				{
					Grid row = new Grid();
					row.ColumnDefinitions.Add(new ColumnDefinition());
					row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(266) });
					StackPanel text = new StackPanel { Margin = new Thickness(0,0,24,0), VerticalAlignment = VerticalAlignment.Center };
					text.Children.Add(new TextBlock { Text = option.Title, FontSize = 14, Foreground = Brush("#F0EBE1"), TextWrapping = TextWrapping.Wrap });
					text.Children.Add(new TextBlock { Text = mods.Available(option) ? option.Help : mods.UnavailableReason(option), FontSize = 12, LineHeight = 18, TextWrapping = TextWrapping.Wrap, Foreground = Brush("#AEBABD"), Margin = new Thickness(0,6,0,0) });
					row.Children.Add(text);
					// The option id is kept in Tag. An unavailable option still gets a row, but
					// its combo is disabled and its reason replaces the help text.
					ComboBox combo = new ComboBox { Tag = option.Id, VerticalAlignment = VerticalAlignment.Center, IsEnabled = mods.Available(option) };
					System.Windows.Automation.AutomationProperties.SetName(combo, option.Title);
					// Index 0 is the keep-current entry, so option label i sits at combo index i +
					// 1.
					combo.Items.Add("Текущие значения · не менять");
					foreach (string label in option.Labels) combo.Items.Add(label);
					int saved = mods.Detect(option);
					// A staged value wins over the detected one. Both are shifted by one for the
					// keep-current entry, so a detected value of -1 lands on index 0. Example:
					// detected 1, staged 2 → index 3.
					combo.SelectedIndex = (pendingMods.ContainsKey(option.Id) ? pendingMods[option.Id] : saved) + 1;
					if (!combo.IsEnabled) combo.ToolTip = mods.UnavailableReason(option);
					combo.SelectionChanged += delegate {
						if (modLoading) return;
						int value = combo.SelectedIndex - 1;
						// A choice equal to the detected value, or the keep-current entry, removes
						// the staged entry instead of storing a no-op. Example: saved 2, user
						// picks index 3 → value 2 → removed; picks index 1 → value 0 → staged as
						// 0.
						if (value < 0 || value == saved) pendingMods.Remove(option.Id); else pendingMods[option.Id] = value;
						C<TextBlock>("ModsStatus").Text = HasPendingMods ? "Есть несохранённые изменения. Нажми «Сохранить настройки»." : "Выбранные настройки уже применены.";
						RefreshRunState();
					};
					Grid.SetColumn(combo, 1);
					row.Children.Add(combo);
					C<StackPanel>("ModRows").Children.Add(new Border { Child = row, Padding = new Thickness(20,17,20,17), Background = Brush("#171F23"), BorderBrush = Brush("#344044"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Margin = new Thickness(0,0,0,10) });
				}
			}
			// Reached only when the build succeeds. The catch below shows the message in the row
			// list instead, and the finally releases modLoading either way.
			C<TextBlock>("ModsStatus").Text = HasPendingMods ? "Есть несохранённые изменения: " + pendingMods.Count + ". Фильтр и поиск сохраняют твой выбор." : "Показаны действующие настройки. Изменения требуют перезапуска игры.";
		}
		catch (Exception ex) { Error(ex); C<StackPanel>("ModRows").Children.Add(new TextBlock { Text = ex.Message, TextWrapping = TextWrapping.Wrap, Foreground = Brush("#ECD4A4"), Margin = new Thickness(0,20,0,0) }); }
		finally { modLoading = false; }
		// The status line is shared with the rules view, so it is restored when that view is
		// showing.
		if (C<ScrollViewer>("RulesScroll").Visibility == Visibility.Visible) ModsTab(true);
	}
	/// <summary>
	/// Exceptions propagate through the button handling. If Apply throws, pendingMods is left
	/// intact, because the clear comes after it.
	/// </summary>
	private void ApplyMods()
	{
		if (mods == null) throw new InvalidOperationException("Настройки модов недоступны.");
		mods.Apply(pendingMods);
		pendingMods.Clear();
		// Reloading after the clear re-detects the values just written, so the combos show them as
		// the current settings.
		ReloadMods();
		RefreshRunState();
		Notice("Настройки модов сохранены. Они применятся при следующем запуске игры.");
	}
	/// <summary>
	/// Refills the profile combo and the home-page profile labels. While a rename is open, the
	/// edited profile is re-selected rather than the active one.
	/// </summary>
	private void ReloadProfiles()
	{
		var profiles = C<ComboBox>("ProfileChoice");
		// The previous flag value is saved and restored rather than reset to false, so a caller
		// that already set loading keeps it.
		bool previous = loading;
		loading = true;
		try { profiles.Items.Clear(); foreach (var profile in Playthroughs.List(store.Root, false)) { profiles.Items.Add(profile); if (profile.Name == (editingProfile ?? store.ProfileName)) profiles.SelectedItem = profile; } }
		finally { loading = previous; }
		// If the active profile is missing from the combo, it is looked up again in the list built
		// with the flag set to true. This lets diagnostic profiles still get a status.
		Playthrough active = profiles.Items.OfType<Playthrough>().FirstOrDefault(p => p.Name == store.ProfileName) ?? Playthroughs.List(store.Root, true).FirstOrDefault(p => p.Name == store.ProfileName);
		C<TextBlock>("ProfileStatus").Text = active == null ? "Выбери персонажа." : active.Diagnostic ? "Сейчас открыт служебный тест. Выбери персонажа из списка." : "Сейчас: " + active.Label + " · " + (active.CustomName.Length > 0 ? "своё название в лаунчере" : active.CharacterName == null ? "имя появится после первого сохранения" : "имя из последнего сохранения");
		C<TextBlock>("HomeProfileLabel").Text = active == null ? "Выбрать профиль" : active.Name;
		C<TextBlock>("HomeProfileStyle").Text = active == null ? "" : (ProfilePolicy.IsManagedConfiguration(store.Root, active.Name) ? "Основной профиль сборки" : "Личный профиль") + (active.CharacterName == null ? "" : " · " + active.CharacterName);
		C<Button>("HomeProfile").ToolTip = C<TextBlock>("HomeProfileLabel").Text + "\n" + C<TextBlock>("HomeProfileStyle").Text;
		RefreshProfileStyle();
		RefreshDeletedProfiles();
		ReloadContentMode();
	}
	/// <summary>
	/// Can run before the store exists, because the ProfileChoice handler is attached in
	/// InitIntegrated, so it returns early without one.
	/// </summary>
	private void RefreshProfileStyle()
	{
		if (store == null) return;
		string active = CombatChoices.ProfileSummary(store.Root, store.ProfileName);
		C<TextBlock>("ActivePlayStyle").Text = "Активный вариант: " + active;
		var selected = C<ComboBox>("ProfileChoice").SelectedItem as Playthrough;
		var selectedText = C<TextBlock>("SelectedPlayStyle");
		// The second summary appears only when the list selection differs from the active profile.
		selectedText.Visibility = selected != null && selected.Name != store.ProfileName ? Visibility.Visible : Visibility.Collapsed;
		if (selected != null) selectedText.Text = "Выбран в списке: " + CombatChoices.ProfileSummary(store.Root, selected.Name) + ". Нажми «Выбрать», чтобы перейти к нему.";
	}
	/// <summary>
	/// Rebuilds the deleted-profile list, keeping the earlier selection by Id or falling back to
	/// the first entry. When the list is empty, the toggle is disabled and the panel is hidden.
	/// </summary>
	private void RefreshDeletedProfiles()
	{
		var deleted = C<ComboBox>("DeletedProfileChoice");
		var wasSelected = deleted.SelectedItem as DeletedProfile;
		deleted.Items.Clear();
		foreach (var profile in ProfileArchive.List(store.Root))
		{
			deleted.Items.Add(profile);
			if (wasSelected != null && wasSelected.Id == profile.Id) deleted.SelectedItem = profile;
		}
		if (deleted.SelectedIndex < 0 && deleted.Items.Count > 0) deleted.SelectedIndex = 0;
		C<Button>("DeletedProfilesToggle").Content = "Удалённые профили" + (deleted.Items.Count > 0 ? " · " + deleted.Items.Count : "");
		C<Button>("DeletedProfilesToggle").IsEnabled = deleted.Items.Count > 0;
		C<Button>("DeletedProfilesToggle").ToolTip = deleted.Items.Count == 0 ? "Удалённых профилей пока нет." : "Вернуть профиль вместе с сохранениями и настройками.";
		if (deleted.Items.Count == 0) C<Border>("DeletedProfilesPanel").Visibility = Visibility.Collapsed;
	}
	/// <summary>
	/// Refuses while any settings are unsaved, then waits on EnsureIdle before planning. The dialog
	/// defaults to No, so only an explicit Yes deletes.
	/// </summary>
	private void DeleteSelectedProfile()
	{
		if (dirty || HasPendingMods || HasExtraChanges) throw new InvalidOperationException("Сначала сохрани или отмени изменения настроек.");
		SettingsStore.EnsureIdle();
		var profile = C<ComboBox>("ProfileChoice").SelectedItem as Playthrough;
		if (profile == null) throw new InvalidOperationException("Выбери персонажа.");
		ProfileDeletePlan plan = ProfileArchive.Plan(store.Root, profile.Name);
		if (MessageBox.Show(window, ProfileArchive.Confirmation(plan), "Удаление профиля", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
		try { ProfileArchive.Delete(store.Root, plan, SettingsStore.EnsureIdle); }
		finally { CancelProfileRename(); Reload(); }
		Notice("Профиль «" + plan.Label + "» удалён из списка. Вернуть его можно через «Удалённые профили».");
	}
	/// <summary>
	/// Restores an archived profile and selects it in the list by name. It does not make it active,
	/// which still needs «Выбрать».
	/// </summary>
	private void RestoreDeletedProfile()
	{
		if (dirty || HasPendingMods || HasExtraChanges) throw new InvalidOperationException("Сначала сохрани или отмени изменения настроек.");
		DeletedProfile selected = C<ComboBox>("DeletedProfileChoice").SelectedItem as DeletedProfile;
		if (selected == null) throw new InvalidOperationException("Выбери удалённый профиль.");
		ProfileArchive.Restore(store.Root, selected.Id, SettingsStore.EnsureIdle);
		CancelProfileRename();
		ReloadProfiles();
		var profiles = C<ComboBox>("ProfileChoice");
		profiles.SelectedItem = profiles.Items.OfType<Playthrough>().FirstOrDefault(p => p.Name == selected.Name);
		Notice("Профиль восстановлен. Нажми «Выбрать», чтобы перейти к нему.");
	}
	private void BeginProfileRename()
	{
		var profile = C<ComboBox>("ProfileChoice").SelectedItem as Playthrough;
		if (profile == null) throw new InvalidOperationException("Выбери персонажа.");
		editingProfile = profile.Name;
		// The metadata is read when editing starts and later passed to Rename, pairing the save
		// with the file state seen here.
		editingProfileMetadata = FileTransaction.Read(store.At("MO2/profiles/" + profile.Name + "/ixlezo-profile.json"));
		C<Border>("DeletedProfilesPanel").Visibility = Visibility.Collapsed;
		// Prefills the custom name, or the in-game character name when there is none, or nothing.
		C<TextBox>("ProfileNameInput").Text = profile.CustomName.Length <= 0 ? (profile.CharacterName == null ? "" : profile.CharacterName) : profile.CustomName;
		C<TextBlock>("ProfileNameHelp").Text = "Имя в Skyrim не меняется. " + (profile.CharacterName == null ? "«Имя из игры» будет подставлять имя после первого сохранения." : "«Имя из игры» вернёт автоматическое название: " + profile.CharacterName + ".");
		C<Border>("ProfileNamePanel").Visibility = Visibility.Visible;
		C<TextBox>("ProfileNameInput").Focus();
		C<TextBox>("ProfileNameInput").SelectAll();
	}
	private void CancelProfileRename()
	{
		editingProfile = null;
		editingProfileMetadata = null;
		C<Border>("ProfileNamePanel").Visibility = Visibility.Collapsed;
	}
	private void SaveProfileName(bool automatic)
	{
		// Returns without effect when no rename is open.
		if (editingProfile == null) return;
		string custom = C<TextBox>("ProfileNameInput").Text.Trim();
		if (!automatic && custom.Length == 0) throw new InvalidOperationException("Введи название или нажми «Имя из игры».");
		// The name is copied because CancelProfileRename below clears editingProfile, and it is
		// still needed to re-select the profile.
		string renamed = editingProfile;
		// Automatic mode passes an empty custom name, which the help text describes as returning
		// to the name taken from the save.
		Playthroughs.Rename(store.Root, renamed, automatic ? "" : custom, editingProfileMetadata, SettingsStore.EnsureIdle);
		CancelProfileRename();
		ReloadProfiles();
		var profiles = C<ComboBox>("ProfileChoice");
		profiles.SelectedItem = profiles.Items.OfType<Playthrough>().FirstOrDefault(p => p.Name == renamed);
		Notice(automatic ? "Название снова берётся из сохранения игры." : "Название в лаунчере сохранено.");
	}
	/// <summary>
	/// Index 1 of the perk list and of the experience combo is read as the alternative option
	/// (rules and adventure levelling). CreatePlaythrough reads the same indexes, so the summary
	/// shown here matches what gets created.
	/// </summary>
	private void RuleDescription()
	{
		bool rules = C<ListBox>("RulePerks").SelectedIndex == 1, progression = C<ComboBox>("RuleExperience").SelectedIndex == 1, cult = C<ToggleButton>("RuleCultCombat").IsChecked == true;
		C<TextBlock>("RuleCultState").Text = cult ? "Включён" : "Выключен";
		C<TextBlock>("RuleCultHelp").Text = cult ? (rules ? "Боёвка MCO/BFCO, комбо и стойки. Стойки открываются с ростом оружейного навыка; патч совместимости с Ordinator включится автоматически." : "Боёвка MCO/BFCO, комбо и стойки. Стойки открываются покупкой боевых перков.") : "Обычные атаки и блокирование Skyrim, без пакета Cult Combat, его комбо и стоек. Остальные анимации сборки сохраняются.";
		C<TextBlock>("RuleExperienceHelp").Text = progression ? "Уровень героя растёт за задания, открытие мест и победы над врагами. Развитие навыков само по себе уровень не повышает." : "Уровень героя растёт, когда ты развиваешь навыки: сражаешься, колдуешь, создаёшь предметы и используешь другие умения.";
		C<TextBlock>("RuleSummary").Text = "Для нового героя: " + CombatChoices.Label(rules, cult) + " · " + (progression ? "уровень за приключения" : "уровень за развитие навыков") + ".";
	}
	/// <summary>
	/// Creates a new profile derived from the current one, using the rule choices, the
	/// adult-content box and the Cult Combat toggle. Reload then picks up the new state.
	/// </summary>
	private void CreatePlaythrough()
	{
		if (dirty || HasPendingMods || HasExtraChanges) throw new InvalidOperationException("Сначала сохрани или отмени изменения настроек.");
		string root = store.Root, currentProfile = store.ProfileName; bool rules = C<ListBox>("RulePerks").SelectedIndex == 1, progression = C<ComboBox>("RuleExperience").SelectedIndex == 1;
		Playthroughs.Create(root, currentProfile, rules, progression, SettingsStore.EnsureIdle, C<CheckBox>("NewAdultContent").IsChecked == true, C<ToggleButton>("RuleCultCombat").IsChecked == true);
		Reload();
		Notice("Всё готово для нового героя. Нажми «Играть» и выбери «Новая игра» в Skyrim.");
	}
	/// <summary>
	/// Makes the selected profile active and drops any open rename, because the name panel belongs
	/// to the old selection.
	/// </summary>
	private void SwitchPlaythrough()
	{
		if (dirty || HasPendingMods || HasExtraChanges) throw new InvalidOperationException("Сначала сохрани или отмени изменения настроек.");
		var profile = C<ComboBox>("ProfileChoice").SelectedItem as Playthrough;
		if (profile == null) throw new InvalidOperationException("Выбери персонажа.");
		Playthroughs.Select(store.Root, profile.Name, SettingsStore.EnsureIdle);
		CancelProfileRename();
		Reload();
		Notice("Выбран персонаж: " + profile.Label);
	}
	private bool CanRestoreGraphics()
	{
		return C<ComboBox>("GraphicsRestorePoints").SelectedItem is GraphicsBackupPoint;
	}
	/// <summary>
	/// Recomputes button enablement from ready, busy and the three kinds of unsaved change.
	/// Restoring mod settings is offered only when the backup marker file exists.
	/// </summary>
	private void RefreshIntegrated()
	{
		if (!integratedReady) return;
		RefreshContentMode();
		C<Button>("ApplyMods").IsEnabled = ready && !busy && mods != null && HasPendingMods;
		C<Button>("DiscardMods").IsEnabled = HasPendingMods;
		C<Button>("RestoreMods").IsEnabled = ready && !busy && File.Exists(store.At("_CodexNotes/mods-last-backup.txt"));
		C<Button>("SwitchProfile").IsEnabled = !busy && !dirty && !HasPendingMods && !HasExtraChanges;
		C<Button>("CreatePlaythrough").IsEnabled = ready && !busy && !dirty && !HasPendingMods && !HasExtraChanges;
		foreach (string name in new[] { "RenameProfile", "SaveProfileName", "ResetProfileName" })
			C<Button>(name).IsEnabled = ready && !busy;
		bool safe = ready && !busy && !dirty && !HasPendingMods && !HasExtraChanges;
		Button delete = C<Button>("DeleteProfile");
		// At least two profiles must exist, so the last one can never be deleted.
		delete.IsEnabled = safe && C<ComboBox>("ProfileChoice").Items.Count > 1 && C<ComboBox>("ProfileChoice").SelectedItem != null;
		// When several reasons apply, the tooltip reports the single-profile reason first, then
		// unsaved or busy state.
		delete.ToolTip = C<ComboBox>("ProfileChoice").Items.Count <= 1 ? "Последний профиль удалить нельзя. Сначала создай нового героя." : (!safe ? "Закрой игру и сохрани изменения настроек." : "Удалить выбранный профиль и его сохранения с возможностью восстановления.");
		var selectedProfile = C<ComboBox>("ProfileChoice").SelectedItem as Playthrough;
		// Runs after the general rule and overrides it: a managed profile stays undeletable even
		// when everything else allows deletion.
		if (selectedProfile != null && ProfilePolicy.IsManaged(store.Root, selectedProfile.Name))
		{
			delete.IsEnabled = false;
			delete.ToolTip = "Основной профиль сборки используется для обновлений.";
		}
		C<Button>("RestoreDeletedProfile").IsEnabled = safe && C<ComboBox>("DeletedProfileChoice").SelectedItem != null;
		RefreshAnimation();
	}
}
