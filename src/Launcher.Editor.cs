/*
 * Drives the wardrobe and look editor: armor search with category and collection filters and
 * paging, favorites and recent items stored per profile, swapping conflicting outfit pieces for a
 * chosen item, and the checks that decide whether a draft look can be saved or applied.
 * Preferences are reloaded lazily when the profile changes, which FilterArmor triggers on every
 * render, and saves go through FileTransaction with the previously read bytes. DraftProblem feeds
 * both the button states in RefreshDraftActions and the throwing RequireDraft, so one ordered list
 * of messages governs both. Mod presets and the release news fetch are also handled here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Media3D;
using WelbeLio;

internal sealed partial class Launcher
{
    /// <summary>
    /// Fills the two filter combos and wires the wardrobe controls; wardrobeReady is set last, so
    /// the selection handlers ignore changes raised before setup completes and RenderArmorPage does
    /// nothing until then.
    /// </summary>
    void InitWardrobeCatalog()
    {
        // Order matters: positions 1 to 6 are the values ArmorCategory returns, and FilterArmor
        // compares the selected index with them directly.
        foreach (string category in new[] { "Все категории", "Броня", "Одежда", "Головные уборы", "Обувь", "Перчатки", "Аксессуары" })
            C<ComboBox>("ArmorCategory").Items.Add(category);
        // FilterArmor treats position 1 as favorites and position 2 as recent items.
        foreach (string collection in new[] { "Все вещи", "Избранное", "Недавние" })
            C<ComboBox>("ArmorCollection").Items.Add(collection);
        C<ComboBox>("ArmorCategory").SelectedIndex = 0;
        C<ComboBox>("ArmorCollection").SelectedIndex = 0;
        // Any filter change goes back to the first page.
        C<ComboBox>("ArmorCategory").SelectionChanged += delegate { if (wardrobeReady) { armorPage = 0; RenderArmor(); } };
        C<ComboBox>("ArmorCollection").SelectionChanged += delegate { if (wardrobeReady) { armorPage = 0; RenderArmor(); } };
        C<CheckBox>("CompatibleOnly").Checked += delegate { armorPage = 0; RenderArmor(); };
        C<CheckBox>("CompatibleOnly").Unchecked += delegate { armorPage = 0; RenderArmor(); };
        // Previous stops at page 0; Next increments freely and RenderArmorPage clamps the index to
        // the last page.
        Click("ArmorPrevious", delegate { armorPage = Math.Max(0, armorPage - 1); RenderArmorPage(); });
        Click("ArmorNext", delegate { armorPage++; RenderArmorPage(); });
        // Toggles the selected item in favorites: every key matching under PlayerData.SameKey is
        // removed, otherwise the key is appended; if saving throws, the redraw is skipped.
        Click("FavoriteArmor", delegate
        {
            var selected = C<ListBox>("ArmorResults").SelectedItem as WardrobeItem;
            if (selected == null) return;
            List<string> favorites = wardrobePreferences.favorites.ToList();
            if (favorites.Any(k => PlayerData.SameKey(k, selected.key)))
                favorites.RemoveAll(k => PlayerData.SameKey(k, selected.key));
            else favorites.Add(selected.key);
            wardrobePreferences.favorites = favorites.ToArray();
            SaveWardrobePreferences(); RenderArmorPage();
        });
        Click("ReplaceArmor", ReplaceArmor);
        // Worn-list items get a border whose brush OutfitConflictConverter computes from two
        // inputs, the worn item itself and the selected search result, so borders update whenever
        // the result selection changes.
        var style = new Style(typeof(ListBoxItem), (Style)window.FindResource("CharacterListItem"));
        var border = new MultiBinding { Converter = new OutfitConflictConverter() };
        border.Bindings.Add(new Binding());
        border.Bindings.Add(new Binding("SelectedItem") { Source = C<ListBox>("ArmorResults") });
        style.Setters.Add(new Setter(Control.BorderBrushProperty, border));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(2)));
        C<ListBox>("WornSelection").ItemContainerStyle = style;
        wardrobeReady = true;
    }

    /// <summary>
    /// Reads preferences once per profile; a second call for the same profile returns at once, so
    /// callers may invoke it freely. The raw bytes are kept so the next commit can pass them as the
    /// file's prior content.
    /// </summary>
    void LoadWardrobePreferences()
    {
        if (wardrobeProfile == store.ProfileName) return;
        wardrobeProfile = store.ProfileName;
        armorPage = 0;
        wardrobePreferenceBytes = FileTransaction.Read(store.At(PreferencePath));
        try
        {
            // A missing file or a null JSON result gives defaults, and malformed content raising
            // ArgumentException also falls back to defaults instead of failing.
            wardrobePreferences = wardrobePreferenceBytes == null
                ? new WardrobePreferences()
                : FileTransaction.Json.Deserialize<WardrobePreferences>(FileTransaction.Decode(wardrobePreferenceBytes)) ?? new WardrobePreferences();
        }
        catch (ArgumentException) { wardrobePreferences = new WardrobePreferences(); }
        // Both lists are normalized: empty keys dropped, case-insensitive duplicates collapsed
        // keeping the first occurrence, and recent capped at 30 entries; favorites have no cap.
        wardrobePreferences.favorites = (wardrobePreferences.favorites ?? new string[0])
            .Where(k => !string.IsNullOrEmpty(k)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        wardrobePreferences.recent = (wardrobePreferences.recent ?? new string[0])
            .Where(k => !string.IsNullOrEmpty(k)).Distinct(StringComparer.OrdinalIgnoreCase).Take(30).ToArray();
    }
    void SaveWardrobePreferences()
    {
        // Nothing is written while the window is hidden.
        if (!window.IsVisible) return;
        byte[] bytes = FileTransaction.Bytes(FileTransaction.Json.Serialize(wardrobePreferences));
        // On any failure the profile cache is cleared and preferences are reloaded from disk,
        // discarding the unsaved change, before the exception propagates.
        try
        {
            // The previously read bytes go in as the old content; they advance to the new bytes
            // only after the commit succeeds.
            FileTransaction.Commit(store.Root, new[] { new FileChange(PreferencePath, wardrobePreferenceBytes, bytes) }, "character");
            wardrobePreferenceBytes = bytes;
        }
        catch { wardrobeProfile = null; LoadWardrobePreferences(); throw; }
    }
    /// <summary>
    /// Moves key to the front of recent, dropping earlier matches and keeping at most 30: recent
    /// [a, b, c] with key b becomes [b, a, c].
    /// </summary>
    void RememberArmor(string key)
    {
        wardrobePreferences.recent = new[] { key }.Concat(wardrobePreferences.recent.Where(k => !PlayerData.SameKey(k, key))).Take(30).ToArray();
        SaveWardrobePreferences();
    }
    /// <summary>
    /// Maps slot bits to the number compared with the ArmorCategory combo index. Masks are tested
    /// in order and the first hit wins: any item with bit 4 set gives 1, or 2 when armorType is 2;
    /// slots 8 misses the first three masks and matches 24, giving 5; no match gives 6.
    /// </summary>
    internal static int ArmorCategory(WardrobeItem item)
    {
        if ((item.slots & 4u) != 0) return item.armorType == 2 ? 2 : 1;
        if ((item.slots & 6147u) != 0) return 3;
        if ((item.slots & 384u) != 0) return 4;
        if ((item.slots & 24u) != 0) return 5;
        return 6;
    }
    /// <summary>
    /// Chains text search, category, compatibility with the preview target, then the collection
    /// filter, lazily, and materializes once at the end.
    /// </summary>
    WardrobeItem[] FilterArmor()
    {
        LoadWardrobePreferences();
        IEnumerable<WardrobeItem> items = playerData.Armor(C<TextBox>("ArmorSearch").Text);
        int category = C<ComboBox>("ArmorCategory").SelectedIndex;
        if (category > 0) items = items.Where(i => ArmorCategory(i) == category);
        // PreviewTarget is built once for the whole filter, not per item.
        if (C<CheckBox>("CompatibleOnly").IsChecked == true) { PlayerCard target = PreviewTarget(); items = items.Where(i => PreviewLibrary.ArmorProblem(i, target) == null); }
        int collection = C<ComboBox>("ArmorCollection").SelectedIndex;
        if (collection == 1) items = items.Where(i => wardrobePreferences.favorites.Contains(i.key, StringComparer.OrdinalIgnoreCase));
        // Recent items are ordered by their position in the recent list, newest first because
        // RememberArmor prepends.
        if (collection == 2) items = items.Where(i => wardrobePreferences.recent.Contains(i.key, StringComparer.OrdinalIgnoreCase))
                                        .OrderBy(i => Array.FindIndex(wardrobePreferences.recent, k => PlayerData.SameKey(k, i.key)));
        return items.ToArray();
    }
    /// <summary>
    /// Recomputes the whole filtered list on each call and shows one page of it.
    /// </summary>
    void RenderArmorPage()
    {
        if (playerData == null || !wardrobeReady) return;
        WardrobeItem[] filtered = FilterArmor();
        // Ceiling division with at least one page: if ArmorPageSize were 20, 45 items give (45 +
        // 19) / 20 = 3 pages, and 0 items still give 1.
        int pages = Math.Max(1, (filtered.Length + ArmorPageSize - 1) / ArmorPageSize);
        // Pulls back an index pushed past the end by Next or left behind by a shrinking filter.
        armorPage = Math.Max(0, Math.Min(armorPage, pages - 1));
        // Selection is read before ItemsSource is replaced and restored by key; if the item is not
        // on this page the selection becomes null.
        var selected = C<ListBox>("ArmorResults").SelectedItem as WardrobeItem;
        WardrobeItem[] visible = filtered.Skip(armorPage * ArmorPageSize).Take(ArmorPageSize).ToArray();
        C<ListBox>("ArmorResults").ItemsSource = visible;
        if (selected != null)
            C<ListBox>("ArmorResults").SelectedItem = visible.FirstOrDefault(i => PlayerData.SameKey(i.key, selected.key));
        // The range is 1-based and its upper end is cut at the total: with a page size of 20, page
        // index 2 of 45 items shows 41–45.
        C<TextBlock>("ArmorCount").Text = filtered.Length == 0
            ? "Ничего не найдено — измени фильтры"
            : "Найдено: " + filtered.Length + " · " + (armorPage * ArmorPageSize + 1) + "–"
              + Math.Min((armorPage + 1) * ArmorPageSize, filtered.Length);
        C<TextBlock>("ArmorPageLabel").Text = (armorPage + 1) + " / " + pages;
        C<Button>("ArmorPrevious").IsEnabled = armorPage > 0;
        C<Button>("ArmorNext").IsEnabled = armorPage + 1 < pages;
        RefreshArmorChoice();
    }
    /// <summary>
    /// Outfit pieces other than the item itself that are known items and share at least one slot
    /// bit with it; a null item yields none.
    /// </summary>
    string[] ConflictingArmor(WardrobeItem item)
    {
        return item == null ? new string[0] : outfitPieces.Where(k => !PlayerData.SameKey(k, item.key) && playerData.Items.ContainsKey(k)
            && (playerData.Items[k].slots & item.slots) != 0).ToArray();
    }
    /// <summary>
    /// Updates the favorite and replace buttons for the selected result. The add check runs against
    /// the outfit minus the conflicting pieces, the same list ReplaceArmor builds.
    /// </summary>
    void RefreshCatalogActions()
    {
        if (!wardrobeReady || playerData == null) return;
        var selected = C<ListBox>("ArmorResults").SelectedItem as WardrobeItem;
        C<Button>("FavoriteArmor").IsEnabled = selected != null;
        C<Button>("FavoriteArmor").Content = selected != null && wardrobePreferences.favorites.Contains(selected.key, StringComparer.OrdinalIgnoreCase) ? "★ В избранном" : "☆ В избранное";
        string[] conflicts = ConflictingArmor(selected);
        string blocker = selected == null
            ? "Выбери вещь"
            : playerData.AddProblem(selected.key, outfitPieces.Except(conflicts, StringComparer.OrdinalIgnoreCase), PreviewTarget(), C<ComboBox>("OutfitMode").SelectedIndex == 1);
        C<Button>("ReplaceArmor").Visibility = conflicts.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        C<Button>("ReplaceArmor").IsEnabled = ready && selected != null && blocker == null;
        // With no selection blocker holds a message, so the branch reading selected.name is never
        // reached with a null selection.
        C<Button>("ReplaceArmor").ToolTip = blocker ?? "Убрать: " + string.Join(", ",
            conflicts.Select(playerData.NameOf)) + ". Добавить: " + selected.name;
    }
    /// <summary>
    /// Repeats the checks from RefreshCatalogActions because state may have changed since the
    /// button was enabled.
    /// </summary>
    void ReplaceArmor()
    {
        var selected = C<ListBox>("ArmorResults").SelectedItem as WardrobeItem;
        if (selected == null || !ready) return;
        string[] conflicts = ConflictingArmor(selected);
        if (conflicts.Length == 0) return;
        var replacement = outfitPieces.Except(conflicts, StringComparer.OrdinalIgnoreCase).ToList();
        string blocker = playerData.AddProblem(selected.key, replacement, PreviewTarget(), C<ComboBox>("OutfitMode").SelectedIndex == 1);
        if (blocker != null) { Notice(blocker); return; }
        // RememberArmor saves preferences and may throw; calling it first leaves the outfit
        // untouched when it does.
        RememberArmor(selected.key); outfitPieces.Clear(); outfitPieces.AddRange(replacement);
        outfitPieces.Add(selected.key);
        // Only the draft outfit changes here; ApplyOutfit is ticked so a later apply includes it.
        C<CheckBox>("ApplyOutfit").IsChecked = true;
        RenderOutfit();
        Notice("В комплекте заменено вещей: " + conflicts.Length + ". Герой пока не изменён.");
    }
    /// <summary>
    /// Builds a fresh card for checks and preview: the selected character's race, or a fixed
    /// default race key and name when none is selected, and its inventory only when its sex matches
    /// the preview sex.
    /// </summary>
    PlayerCard PreviewTarget()
    {
        PlayerCard card = SelectedCharacter; int sex = PreviewSex();
        return new PlayerCard { sex = sex, race = card == null ? "Skyrim.esm|013746" : card.race,
            raceName = card == null ? "Норд" : card.raceName, inventory = card != null && card.sex == sex ? card.inventory : null };
    }

    /// <summary>
    /// Returns the first blocking message or null. apply true checks applying to the selected
    /// character, false checks saving as a look; the order of checks decides which message the user
    /// sees.
    /// </summary>
    string DraftProblem(bool apply)
    {
        if (playerData == null) return "Сведения ещё загружаются.";
        PlayerCard card = SelectedCharacter; PlayerCard target = PreviewTarget(); LookRecipe recipe = DraftLook();
        // Length is counted after trimming, so a name needs 1 to 64 characters without surrounding
        // blanks.
        if (!apply && (string.IsNullOrWhiteSpace(recipe.name) || recipe.name.Trim().Length > 64))
            return "Назови образ: от 1 до 64 символов.";
        if (apply)
        {
            if (catalogUpdating || catalogChecking || window.IsVisible && catalogNeedsCheck) return "Проверяем каталог. Дождись завершения перед применением образа.";
            if (catalogStale) return "Подготовь каталог вещей: нажми «Обновить каталог» вверху, затем «Обновить изменённое».";
            if (previewCurrent) return "Верни «Новый комплект», чтобы применить подготовленные вещи.";
            if (card == null) return "Сначала подключи героя из игры.";
            if (target.sex != card.sex) return "Сейчас примеряется другой пол. Для применения верни «По выбранному герою» или выбери другого героя.";
            if (!playerData.Connected) return "Связь с игрой выключена в этом прохождении.";
        }
        // Saving always covers both outfit and look; applying follows the two checkboxes.
        bool changeOutfit = !apply || C<CheckBox>("ApplyOutfit").IsChecked == true, changeLook = !apply || C<CheckBox>("ApplyAppearance").IsChecked == true;
        if (apply && !changeOutfit && !changeLook) return "Отметь одежду или внешность для применения.";
        if (changeOutfit && apply && recipe.armors.Length == 0) return "Добавь хотя бы один предмет в наряд.";
        // Parts not being changed are nulled in the recipe so RecipeProblem does not check them.
        if (!changeOutfit) recipe.armors = null;
        if (!changeLook) recipe.hair = null;
        string blocker = playerData.RecipeProblem(recipe, target, apply && recipe.mode == 1); if (blocker != null) return blocker;
        FacePreset face = changeLook ? C<ComboBox>("FaceChoice").SelectedItem as FacePreset : null;
        if (!apply && (recipe.armors == null || recipe.armors.Length == 0) && string.IsNullOrEmpty(recipe.hair) && face == null)
            return "Добавь одежду, причёску или пресет перед сохранением образа.";
        if (changeLook && apply && face == null && string.IsNullOrEmpty(recipe.hair)) return "Выбери причёску или пресет внешности.";
        blocker = PlayerData.FaceProblem(face, target); if (blocker != null) return blocker;
        // Applying needs the preview of the current revision to have finished without failure;
        // ShowPreviewResult sets both values.
        if (apply && previewCompletedRevision != previewRevision) return "Подготавливается примерка. Дождись загрузки моделей.";
        if (apply && !string.IsNullOrEmpty(previewFailure)) return previewFailure;
        return null;
    }
    /// <summary>
    /// Throwing form for actions that must stop with the same message that disables their button.
    /// </summary>
    void RequireDraft(bool apply) { string problem = DraftProblem(apply); if (problem != null) throw new InvalidDataException(problem); }
    void RefreshDraftActions()
    {
        if (!extrasReady || playerData == null) return;
        bool available = ready && !busy;
        string blocker = DraftProblem(true);
        Button queueLook = C<Button>("QueueLook");
        queueLook.IsEnabled = available && blocker == null;
        queueLook.ToolTip = blocker ?? "Подготовить образ к загрузке выбранного героя";
        ToolTipService.SetShowOnDisabled(queueLook, true);
        string saved = DraftProblem(false);
        C<Button>("SaveLook").IsEnabled = available && saved == null; C<Button>("SaveLook").ToolTip = saved ?? "Сохранить копию образа для выбранного пола";
        ToolTipService.SetShowOnDisabled(C<Button>("SaveLook"), true);
        // Status priority: the clear-outfit status, then the apply blocker, then the pending
        // request status.
        C<TextBlock>("CharacterStatus").Text = playerData.ClearOutfitStatus(SelectedCharacter) ?? blocker ?? playerData.RequestStatus(SelectedCharacter);
    }
    void UseWornOutfit()
    {
        if (SelectedCharacter == null) return;
        // Index 0 makes PreviewSex follow the selected character.
        C<ComboBox>("PreviewBody").SelectedIndex = 0;
        outfitPieces.Clear();
        // Worn keys unknown to the item catalog are dropped.
        outfitPieces.AddRange((SelectedCharacter.worn ?? new string[0]).Where(playerData.Items.ContainsKey));
        C<CheckBox>("ApplyOutfit").IsChecked = true;
        RenderOutfit();
    }

    static readonly string[] PortableToolNames = { "MO2", "Pandora", "BodySlide", "BethINI" };
    static readonly string[] ToolLocations = { "", "Home" };
    /// <summary>
    /// Queues each preset value whose option is available and differs from what is detected, and
    /// drops queued changes already in place. Single throws when an id matches zero or several
    /// options, and that exception leaves the delegate passed to Attempt.
    /// </summary>
    void ApplyModPreset(string name, Dictionary<string, int> values)
    {
        Attempt(delegate
        {
            foreach (var value in values)
            {
                ModOption option = ModSettings.Options.Single(o => o.Id == value.Key);
                if (!mods.Available(option)) continue;
                int installed = mods.Detect(option);
                if (installed == value.Value) pendingMods.Remove(value.Key);
                else pendingMods[value.Key] = value.Value;
            }
            RenderMods();
            RefreshRunState();
            // The notice lists every preset value, including ones skipped as unavailable.
            Notice(name + ": " + string.Join("; ", values.Select(v =>
            {
                ModOption o = ModSettings.Options.Single(x => x.Id == v.Key);
                return o.Title + " — " + o.Labels[v.Value];
            })));
        });
    }

    /// <summary>
    /// Fetches release news off the UI thread with a ten-second limit; a call while one runs, or
    /// after closing, returns at once.
    /// </summary>
    async void OpenReleaseNewsCore()
    {
        if (releaseChecking || releaseClosed) return;
        releaseChecking = true; releaseError = null; RenderReleaseNews();
        var cancellation = new CancellationTokenSource();
        try
        {
            releaseCancellation = cancellation; cancellation.CancelAfter(TimeSpan.FromSeconds(10));
            // Root and the previous snapshot are copied to locals so the background task does not
            // read the fields.
            string root = store.Root;
            ReleaseNewsSnapshot previous = releaseNews;
            ReleaseNewsSnapshot current = await Task.Run(() => ReleaseNews.Fetch(root, previous, cancellation.Token));
            // Results and errors are dropped once the news view is closed, so a late completion
            // changes nothing.
            if (!releaseClosed)
            {
                releaseNews = current;
                releaseOnline = true;
            }
        }
        catch (Exception exception) { if (!releaseClosed) { releaseOnline = false; releaseError = exception.Message; } }
        finally
        {
            // The field is cleared before disposal so it never holds a disposed source.
            releaseCancellation = null;
            releaseChecking = false;
            if (!releaseClosed)
                RenderReleaseNews();
            cancellation.Dispose();
        }
    }
}
