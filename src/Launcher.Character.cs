/*
 * Drives the character page: wardrobe and appearance tabs, armor lists, hair and face pickers, the
 * look library, and queueing a look for the selected hero. EnsureExtras builds playerData from the
 * settings store, then the Render and Refresh methods fill the controls from it. The draft look
 * lives in outfitPieces, selectedHair and the form controls, and DraftLook turns it into a
 * LookRecipe. The characterLoading flag is raised while code refills lists, so selection and text
 * handlers that check it do nothing. InitCharacter must run first, because EnsureExtras does
 * nothing until extrasReady is set at its end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using WelbeLio;

internal sealed partial class Launcher
{
    private void InitCharacter()
    {
        Click("NavCharacter", delegate { Page("Character"); });
        Click("ControlsTab", delegate { Page("Controls"); });
        Click("GameplayTab", delegate { Page("Gameplay"); });
        // Clears the cached preview files and marks the extras stale. If EnsureExtras declines to
        // rebuild, the hero list is still reloaded from the current playerData.
        Click("RefreshCharacter", delegate
        {
            previewFiles.Clear();
            extrasStale = true;
            if (!EnsureExtras()) RefreshCharacters();
            Notice("Сведения обновлены. Они передаются из игры после загрузки и закрытия инвентаря.");
        });
        Click("WardrobeTab", delegate { CharacterTab(false); });
        Click("AppearanceTab", delegate { CharacterTab(true); });
        Click("AddArmor", TryAddArmor);
        Click("RemoveArmor", RemoveArmor);
        // Selection in either list changes whether Add or Remove applies, so both re-evaluate the
        // buttons.
        C<ListBox>("ArmorResults").SelectionChanged += delegate { RefreshArmorChoice(); };
        C<ListBox>("WornSelection").SelectionChanged += delegate { RefreshArmorChoice(); };
        // ContainerFromElement checks that the double click landed on a list item rather than
        // empty space. Only then is the armor added and the event marked handled.
        C<ListBox>("ArmorResults").MouseDoubleClick += delegate(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && ItemsControl.ContainerFromElement(
                C<ListBox>("ArmorResults"), e.OriginalSource as DependencyObject) is ListBoxItem)
            { Attempt(TryAddArmor); e.Handled = true; }
        };
        C<ListBox>("WornSelection").MouseDoubleClick += delegate(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && ItemsControl.ContainerFromElement(
                C<ListBox>("WornSelection"), e.OriginalSource as DependencyObject) is ListBoxItem)
            { Attempt(RemoveArmor); e.Handled = true; }
        };
        // AddProblem treats mode index 1 differently, so a mode change re-evaluates the current
        // candidate as well as the help text and draft buttons.
        C<ComboBox>("OutfitMode").SelectionChanged += delegate
        { RefreshOutfitModeHelp(); RefreshArmorChoice(); RefreshDraftActions(); };
        // One handler is shared by both check boxes for both events, so any toggle refreshes the
        // draft actions.
        RoutedEventHandler refreshDraft = delegate { RefreshDraftActions(); };
        foreach (string input in new[] { "ApplyOutfit", "ApplyAppearance" })
        {
            C<CheckBox>(input).Checked += refreshDraft;
            C<CheckBox>(input).Unchecked += refreshDraft;
        }
        Click("CaptureLook", CaptureCurrentLook);
        // The recipe is stored in the library only; nothing is queued for the hero. LoadLibrary is
        // then given the new id so the saved entry comes back selected.
        Click("SaveLook", delegate
        {
            SettingsStore.EnsureIdle(); RequireDraft(false);
            LookRecipe saved = DraftLook(); playerData.SaveRecipe(saved, SettingsStore.EnsureIdle);
            LoadLibrary(saved.id); Notice("Образ добавлен в библиотеку. Применение к герою выполняется отдельной кнопкой.");
        });
        // Queue gets the draft, the chosen face (null when the placeholder is selected) and both
        // apply flags. The sixth argument is false here; UndoLook passes true.
        Click("QueueLook", delegate
        {
            SettingsStore.EnsureIdle(); RequireDraft(true);
            playerData.Queue(SelectedCharacter, DraftLook(), C<ComboBox>("FaceChoice").SelectedItem as FacePreset,
                C<CheckBox>("ApplyOutfit").IsChecked == true,
                C<CheckBox>("ApplyAppearance").IsChecked == true, false, SettingsStore.EnsureIdle);
            RefreshCharacterState();
            Notice("Образ подготовлен. Запусти игру, загрузи выбранного героя и подожди около 20 секунд.");
        });
        Click("UndoLook", delegate
        {
            SettingsStore.EnsureIdle();
            // The undo request carries an empty named recipe, no face and both apply flags off,
            // with the sixth Queue argument true.
            playerData.Queue(SelectedCharacter, new LookRecipe { name = "Предыдущий образ" }, null, false, false, true, SettingsStore.EnsureIdle);
            RefreshCharacterState(); Notice("Возврат образа подготовлен к следующей загрузке этого героя.");
        });
        Click("ClearOutfit", delegate
        {
            SettingsStore.EnsureIdle(); playerData.ClearOutfit(SelectedCharacter, SettingsStore.EnsureIdle); RefreshCharacterState();
            Notice("Отключение наряда подготовлено. Загрузи этого героя, подожди около 20 секунд и сохрани игру. Лицо, причёска и библиотека образов сохраняются.");
        });
        Click("CancelLook", delegate
        {
            playerData.Cancel(SelectedCharacter, SettingsStore.EnsureIdle);
            RefreshCharacterState();
            Notice("Ожидающее применение отменено. Уже применённый образ это не меняет.");
        });
        Click("SaveControls", ApplyExtras);
        Click("SaveGameplay", ApplyExtras);
        Click("DiscardControls", DiscardExtras);
        Click("DiscardGameplay", DiscardExtras);
        // The initial mode is set after the mode handler is attached, so it runs that handler if
        // the index changes.
        C<ComboBox>("OutfitMode").SelectedIndex = 0;
        // Text edits made while characterLoading is set come from code filling the form, not from
        // the user, so they are ignored.
        C<TextBox>("ArmorSearch").TextChanged += delegate { if (!characterLoading) Attempt(RenderArmor); };
        C<TextBox>("HairSearch").TextChanged += delegate { if (!characterLoading) Attempt(RenderHair); };
        C<TextBox>("LookName").TextChanged += delegate { if (!characterLoading) RefreshDraftActions(); };
        // The flag blocks re-entry while PreviewBody is reset, and finally clears it even if the
        // reset throws. The selection change is processed once, afterwards.
        C<ComboBox>("CharacterChoice").SelectionChanged += delegate
        {
            if (characterLoading) return;
            characterLoading = true;
            try { C<ComboBox>("PreviewBody").SelectedIndex = 0; }
            finally { characterLoading = false; }
            Attempt(CharacterSelectionChanged);
        };
        C<ListBox>("LookLibrary").SelectionChanged += delegate { if (!characterLoading) Attempt(SelectLook); };
        // A Binding with no path binds to the item itself. One converter decides whether a library
        // entry is enabled, the other gives its tooltip. ShowOnDisabled lets that tooltip appear
        // on disabled entries.
        var characterItemStyle = new Style(typeof(ListBoxItem), (Style)window.FindResource("CharacterListItem"));
        characterItemStyle.Setters.Add(new Setter(UIElement.IsEnabledProperty,
            new Binding { Converter = new LookAvailabilityConverter(false) }));
        characterItemStyle.Setters.Add(new Setter(FrameworkElement.ToolTipProperty,
            new Binding { Converter = new LookAvailabilityConverter(true) }));
        characterItemStyle.Setters.Add(new Setter(ToolTipService.ShowOnDisabledProperty, true));
        C<ListBox>("LookLibrary").ItemContainerStyle = characterItemStyle;
        C<ComboBox>("FaceChoice").SelectionChanged += delegate
        {
            if (!characterLoading)
            {
                // The placeholder entry is not a FacePreset, so appearance is applied only when a
                // real face is chosen or a hair key is set.
                C<CheckBox>("ApplyAppearance").IsChecked = C<ComboBox>("FaceChoice")
                    .SelectedItem is FacePreset || !string.IsNullOrEmpty(selectedHair);
                FaceDescription();
                RefreshDraftActions();
            }
        };
        C<ComboBox>("HairChoice").SelectionChanged += delegate
        {
            if (!characterLoading)
            {
                var item = C<ComboBox>("HairChoice").SelectedItem as WardrobeItem;
                // An unusable hair snaps back to index 0. That change re-enters this handler with
                // the placeholder string, so item is null, selectedHair becomes null and the
                // preview refreshes there.
                if (item != null && PreviewLibrary.ItemProblem(item.key) != null)
                { C<ComboBox>("HairChoice").SelectedIndex = 0; return; }
                selectedHair = item == null ? null : item.key;
                C<CheckBox>("ApplyAppearance").IsChecked = item != null || C<ComboBox>("FaceChoice").SelectedItem is FacePreset;
                RefreshPreview();
            }
        };
        // Same enable and tooltip pattern as the library, built on the default ComboBoxItem style
        // so the theme is kept.
        var hairStyle = new Style(typeof(ComboBoxItem), (Style)window.FindResource(typeof(ComboBoxItem)));
        hairStyle.Setters.Add(new Setter(UIElement.IsEnabledProperty,
            new Binding { Converter = new HairAvailabilityConverter(false) }));
        hairStyle.Setters.Add(new Setter(FrameworkElement.ToolTipProperty,
            new Binding { Converter = new HairAvailabilityConverter(true) }));
        hairStyle.Setters.Add(new Setter(ToolTipService.ShowOnDisabledProperty, true));
        C<ComboBox>("HairChoice").ItemContainerStyle = hairStyle;
        // A two-line item template built in code: a wrapped title and a smaller, trimmed second
        // line.
        var template = new DataTemplate(typeof(WardrobeItem));
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        var title = new FrameworkElementFactory(typeof(TextBlock));
        title.SetBinding(TextBlock.TextProperty, new Binding("name"));
        title.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        title.SetValue(TextBlock.FontSizeProperty, 12d);
        panel.AppendChild(title);
        var plugin = new FrameworkElementFactory(typeof(TextBlock));
        plugin.SetBinding(TextBlock.TextProperty, new Binding("plugin"));
        plugin.SetValue(TextBlock.FontSizeProperty, 10d);
        plugin.SetValue(TextBlock.ForegroundProperty, Brush("#9EA7A5"));
        plugin.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        plugin.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 4, 0, 6));
        panel.AppendChild(plugin);
        template.VisualTree = panel;
        // Both lines take their text from ItemTextConverter bound to the whole WardrobeItem. False
        // yields the title and true the second line.
        title.SetBinding(TextBlock.TextProperty, new Binding { Converter = new ItemTextConverter(false) });
        plugin.SetBinding(TextBlock.TextProperty, new Binding { Converter = new ItemTextConverter(true) });
        // The catalog results and the worn list share the template, so an item looks the same in
        // both.
        C<ListBox>("ArmorResults").ItemTemplate = template;
        C<ListBox>("WornSelection").ItemTemplate = template;
        // Set only after all handlers and styles exist; EnsureExtras returns false until then.
        extrasReady = true;
        InitWardrobeCatalog();
        InitFittingStudio();
        InitCatalogService();
    }

    /// <summary>
    /// The appearance flag picks which body is shown and which tab is highlighted. It is also kept
    /// in previewAppearance for the preview frame.
    /// </summary>
    private void CharacterTab(bool appearance)
    {
        C<Grid>("WardrobeBody").Visibility = appearance ? Visibility.Collapsed : Visibility.Visible;
        C<ScrollViewer>("AppearanceBody").Visibility = appearance ? Visibility.Visible : Visibility.Collapsed;
        SelectNavigation("WardrobeTab", !appearance);
        SelectNavigation("AppearanceTab", appearance);
        previewAppearance = appearance; PreviewFrame(appearance);
    }
    /// <summary>
    /// Marking the data stale makes EnsureExtras rebuild, unless it holds back to keep unsaved
    /// changes.
    /// </summary>
    private void ReloadExtras() { extrasStale = true; EnsureExtras(); }
    /// <summary>
    /// Returns true only when playerData was rebuilt and the pages were re-rendered. A false result
    /// means the existing data was kept.
    /// </summary>
    private bool EnsureExtras()
    {
        if (!extrasReady || !ExtrasPage) return false;
        bool previewPage = currentPage == "Character";
        // The preview is set up lazily, on the first visit to the Character page.
        if (previewPage && previewDelay == null) InitPreview();
        bool needsWardrobe = previewPage && !wardrobeLoaded;
        // Existing data is kept when it is fresh or has unsaved edits, unless the Character page
        // needs a wardrobe not yet loaded. Example: stale data with pending control edits on the
        // Controls page returns false, and the edits survive.
        if (playerData != null && (!extrasStale || HasExtraChanges))
            if (!needsWardrobe) return false;
        bool characterChanged = characterProfile != store.ProfileName;
        // A profile switch while edits are pending is refused rather than discarding those edits.
        if (HasExtraChanges && characterChanged) return false;
        // Only the Character page loads the full PlayerData; the other pages use ForSettings.
        // wardrobeLoaded records which one was built, so a later Character visit rebuilds through
        // needsWardrobe.
        playerData = previewPage ? new PlayerData(store.Root, store.ProfileName) : PlayerData.ForSettings(store.Root, store.ProfileName);
        wardrobeLoaded = previewPage;
        // With pending edits, only the wardrobe data is swapped. Control settings and preferences
        // keep the values being edited.
        if (!HasExtraChanges)
        {
            controlSettings = new ControlSettings(store.Root, store.ProfileName);
            bridgePreferences = playerData.Preferences();
            preferenceBytes = playerData.PreferenceBytes();
        }
        characterProfile = store.ProfileName; extrasStale = false;
        // The draft outfit, hair and apply flags belong to the previous profile, so they are
        // cleared.
        if (characterChanged)
        {
            previewFiles.Clear(); outfitPieces.Clear(); selectedHair = null;
            C<CheckBox>("ApplyOutfit").IsChecked = false;
            C<CheckBox>("ApplyAppearance").IsChecked = false;
        }
        if (previewPage) { RefreshCharacters(); RenderArmor(); }
        if (!HasExtraChanges) { RenderControlRows(); RenderGameplayRows(); }
        RememberRefreshStamp();
        return true;
    }
    private void RefreshCharacters()
    {
        if (playerData == null) return;
        // The selected hero id is kept so that the same hero can be reselected after the list is
        // rebuilt.
        string selected = SelectedCharacter == null ? null : SelectedCharacter.id;
        // Raising the flag makes the CharacterChoice handler return early during the refill. The
        // previous value is restored, not false, so an outer caller's flag survives.
        // CharacterSelectionChanged then runs exactly once below.
        bool wasLoading = characterLoading; characterLoading = true;
        try
        {
            var box = C<ComboBox>("CharacterChoice");
            box.Items.Clear();
            PlayerCard[] cards = playerData.Characters();
            foreach (PlayerCard card in cards) box.Items.Add(card);
            if (cards.Length == 0)
            {
                // With no heroes, a placeholder string is shown and selected. It is not a
                // PlayerCard, so no hero is selected.
                box.Items.Add("Герой ещё не подключён"); box.SelectedIndex = 0;
            }
            else
            {
                // The earlier hero is reselected by id; if it is gone, the first card is used.
                box.SelectedItem = cards.FirstOrDefault(c => c.id == selected) ?? cards[0];
            }
        }
        finally
        {
            characterLoading = wasLoading;
        }
        CharacterSelectionChanged();
    }
    private void LoadLibrary(string selectedId)
    {
        if (playerData == null) return;
        bool wasLoading = characterLoading; characterLoading = true;
        try
        {
            var list = C<ListBox>("LookLibrary");
            list.Items.Clear();
            // Recipes are listed for the current preview target, and the entry whose id matches is
            // selected along the way.
            foreach (LookRecipe recipe in playerData.Recipes(PreviewTarget(), 0))
            {
                list.Items.Add(recipe);
                if (recipe.id == selectedId) list.SelectedItem = recipe;
            }
            // A PreviewSex() of 1 picks the women's heading; any other value picks the men's
            // heading.
            C<TextBlock>("LookHeading").Text = PreviewSex() == 1 ? "ЖЕНСКИЕ ОБРАЗЫ" : "МУЖСКИЕ ОБРАЗЫ";
        }
        finally
        {
            characterLoading = wasLoading;
        }
    }
    private void CharacterSelectionChanged()
    {
        if (playerData == null) return;
        // Captured before the library reloads. When CuratedLooks.IsOriginal accepts the selected
        // recipe together with the draft, its family is remembered.
        LookRecipe original = C<ListBox>("LookLibrary").SelectedItem as LookRecipe;
        bool canFollowOriginal = CuratedLooks.IsOriginal(original, DraftLook());
        string selectedFamily = canFollowOriginal ? original.family : null;
        LoadLibrary(original == null ? null : original.id);
        // After the reload, the first recipe of the remembered family is searched for among the
        // entries now listed for the new target.
        LookRecipe compatible = selectedFamily == null ? null : C<ListBox>("LookLibrary")
            .Items.OfType<LookRecipe>().FirstOrDefault(recipe => recipe.family == selectedFamily);
        // A matching entry without a problem is selected quietly and then applied once through
        // SelectLook.
        if (compatible != null && compatible.problem == null)
        {
            bool wasLoading = characterLoading; characterLoading = true;
            C<ListBox>("LookLibrary").SelectedItem = compatible;
            characterLoading = wasLoading; SelectLook();
        }
        // Hair, faces and the armor page depend on the target, so they are re-rendered before the
        // state, choice, preview and draft refreshes.
        RenderHair(); RenderFaces(); RenderArmorPage();
        RefreshCharacterState(); RefreshArmorChoice(); RefreshPreview(); RefreshDraftActions();
    }
    private void SelectLook()
    {
        var recipe = C<ListBox>("LookLibrary").SelectedItem as LookRecipe;
        if (recipe == null) return;
        // A recipe with a problem only shows its reason; the draft is left as it is.
        if (recipe.problem != null) { C<TextBlock>("CharacterHelp").Text = recipe.problem; return; }
        // A null armor list counts as empty.
        outfitPieces.Clear(); outfitPieces.AddRange(recipe.armors ?? new string[0]);
        selectedHair = recipe.hair;
        C<TextBox>("LookName").Text = recipe.name;
        C<ComboBox>("OutfitMode").SelectedIndex = recipe.mode;
        // Faces are re-rendered before the preset is matched below, so the match runs against the
        // current face list.
        RenderOutfit(); RenderHair(); RenderFaces();
        FacePreset face = C<ComboBox>("FaceChoice").Items.OfType<FacePreset>()
            .FirstOrDefault(f => f.logical == recipe.preset);
        // A preset missing from the list falls back to the placeholder entry.
        C<ComboBox>("FaceChoice").SelectedItem = face ?? (object)"Не менять лицо";
        C<CheckBox>("ApplyOutfit").IsChecked = outfitPieces.Count > 0;
        C<CheckBox>("ApplyAppearance").IsChecked = !string.IsNullOrEmpty(recipe.preset) || !string.IsNullOrEmpty(recipe.hair);
        C<TextBlock>("CharacterHelp").Text = recipe.description ?? "Свой образ. Меняй вещи и сохраняй новую копию в библиотеку.";
    }
    /// <summary>
    /// Snapshots the draft. ToArray copies outfitPieces, so later edits to the list do not change a
    /// saved or queued recipe.
    /// </summary>
    private LookRecipe DraftLook()
    {
        var face = C<ComboBox>("FaceChoice").SelectedItem as FacePreset;
        return new LookRecipe {
            name = C<TextBox>("LookName").Text, armors = outfitPieces.ToArray(), hair = selectedHair,
            preset = face == null ? null : face.logical, mode = C<ComboBox>("OutfitMode").SelectedIndex,
            sex = PreviewSex()
        };
    }
    private void RenderArmor()
    {
        // A new search or filter always starts from the first page.
        armorPage = 0;
        RenderArmorPage();
    }
    private void RenderOutfit()
    {
        if (playerData == null) return;
        C<ListBox>("WornSelection").ItemsSource = outfitPieces.Select(k =>
            playerData.Items.ContainsKey(k) ? playerData.Items[k]
            : new WardrobeItem { key = k, name = "Недоступно: " + k, plugin = "Мод выключен или отсутствует" }).ToArray();
        RefreshArmorChoice(); RefreshPreview();
    }
    private void TryAddArmor()
    {
        var item = C<ListBox>("ArmorResults").SelectedItem as WardrobeItem;
        // The ready flag gates every outfit edit; Add and Remove are disabled without it.
        if (item == null || playerData == null || !ready) return;
        string problem = playerData.AddProblem(item.key, outfitPieces, PreviewTarget(),
            C<ComboBox>("OutfitMode").SelectedIndex == 1);
        // A rejected item is not added, and RefreshArmorChoice shows the reason.
        if (problem != null) { RefreshArmorChoice(); return; }
        RememberArmor(item.key);
        outfitPieces.Add(item.key);
        C<CheckBox>("ApplyOutfit").IsChecked = true;
        RenderOutfit();
    }
    private void RemoveArmor()
    {
        var item = C<ListBox>("WornSelection").SelectedItem as WardrobeItem;
        if (item != null && ready)
        {
            // SameKey matching removes every entry equivalent to the chosen key, not only the
            // first.
            outfitPieces.RemoveAll(k => PlayerData.SameKey(k, item.key));
            RenderOutfit();
        }
    }
    private void RefreshArmorChoice()
    {
        if (playerData == null) return;
        var candidate = C<ListBox>("ArmorResults").SelectedItem as WardrobeItem;
        // Having no candidate gives a hint text instead of null, so problem is null only when a
        // candidate passed AddProblem.
        string problem = candidate == null ? "Выбери предмет. Двойной щелчок добавляет его в комплект."
            : playerData.AddProblem(candidate.key, outfitPieces, PreviewTarget(),
                C<ComboBox>("OutfitMode").SelectedIndex == 1);
        C<Button>("AddArmor").IsEnabled = ready && candidate != null && problem == null;
        C<Button>("AddArmor").ToolTip = problem ?? "Добавить в комплект · или двойной щелчок";
        C<Button>("RemoveArmor").IsEnabled = ready && C<ListBox>("WornSelection").SelectedItem is WardrobeItem;
        // Because of that, candidate.slots is read only when a candidate exists.
        C<TextBlock>("ArmorCompatibility").Text = problem ?? "Можно добавить · " + PlayerData.SlotNames(candidate.slots) + ". Двойной щелчок или стрелка →.";
        // The first brush marks a real incompatibility. The no-selection hint keeps the neutral
        // color.
        C<TextBlock>("ArmorCompatibility").Foreground = Brush(candidate != null && problem != null ? "#D8B887" : "#9EA7A5");
        RefreshCatalogActions();
    }
    private void RenderHair()
    {
        if (playerData == null) return;
        bool loading = characterLoading; characterLoading = true;
        try
        {
            var box = C<ComboBox>("HairChoice");
            box.Items.Clear();
            box.Items.Add("Не менять причёску");
            PlayerCard target = PreviewTarget();
            // An empty search returns the full hair list for the target. That list checks whether
            // the chosen hair still fits; if it does not, the hair is dropped and the appearance
            // flag follows the face.
            WardrobeItem[] all = playerData.Hair(target, "").ToArray();
            if (selectedHair != null && !all.Any(h => PlayerData.SameKey(h.key, selectedHair)))
            { selectedHair = null; C<CheckBox>("ApplyAppearance").IsChecked = C<ComboBox>("FaceChoice").SelectedItem is FacePreset; }
            WardrobeItem[] results = playerData.Hair(target, C<TextBox>("HairSearch").Text).ToArray();
            foreach (WardrobeItem item in results) box.Items.Add(item);
            WardrobeItem selected;
            // A chosen hair hidden by the search is appended anyway, so the combo can still show
            // the current selection.
            if (selectedHair != null && playerData.Items.TryGetValue(selectedHair, out selected) && !results.Contains(selected))
                box.Items.Add(selected);
            box.SelectedItem = box.Items.OfType<WardrobeItem>().FirstOrDefault(x => x.key == selectedHair) ?? (object)"Не менять причёску";
            C<TextBlock>("HairCount").Text = "Найдено причёсок: " + results.Length + " · "
                + (target.sex == 1 ? "женские" : "мужские");
        }
        finally
        {
            characterLoading = loading;
        }
    }
    private void RenderFaces()
    {
        if (playerData == null) return;
        var box = C<ComboBox>("FaceChoice");
        var previous = box.SelectedItem as FacePreset;
        bool was = characterLoading; characterLoading = true;
        try
        {
            box.Items.Clear(); box.Items.Add("Не менять лицо");
            foreach (FacePreset preset in playerData.Faces()) box.Items.Add(preset);
            // The previous face is matched by logical id, because the list now holds newly
            // returned presets. If there is no match, the selection falls back to the placeholder
            // at index 0.
            box.SelectedItem = previous == null ? null : box.Items.OfType<FacePreset>()
                .FirstOrDefault(f => f.logical == previous.logical);
            if (box.SelectedItem == null) box.SelectedIndex = 0;
        }
        finally
        {
            characterLoading = was;
        }
        // The converters receive PreviewTarget() when they are created, so the style is rebuilt on
        // every render to follow the current target.
        var style = new Style(typeof(ComboBoxItem), (Style)window.FindResource(typeof(ComboBoxItem)));
        style.Setters.Add(new Setter(UIElement.IsEnabledProperty,
            new Binding { Converter = new FaceAvailabilityConverter(PreviewTarget(), false) }));
        style.Setters.Add(new Setter(FrameworkElement.ToolTipProperty,
            new Binding { Converter = new FaceAvailabilityConverter(PreviewTarget(), true) }));
        style.Setters.Add(new Setter(ToolTipService.ShowOnDisabledProperty, true));
        box.ItemContainerStyle = style;
        FaceDescription();
    }
    private void FaceDescription()
    {
        var face = C<ComboBox>("FaceChoice").SelectedItem as FacePreset;
        // The placeholder face means only hair can change. For a real preset, FaceProblem's
        // message wins over the compatible text.
        C<TextBlock>("FaceCompatibility").Text = face == null
            ? "Можно выбрать только новую причёску."
            : PlayerData.FaceProblem(face, PreviewTarget()) ?? "Части головы совместимы. После применения можно вернуть предыдущий образ.";
    }
}
