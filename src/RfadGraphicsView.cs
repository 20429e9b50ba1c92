using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

/// <summary>
/// The full RFAD graphics page. Edits only change a draft copy of the loaded options; Apply hands
/// that copy to the owner, which writes it and loads the result back.
/// </summary>
internal sealed class RfadGraphicsView : ScrollViewer
{
    public event Action<RfadGraphicsOptions> ApplyRequested;
    public event Action RestoreRequested;
    private readonly Button[] presets;
    private readonly Button apply, restore;
    private readonly ComboBox resolution, fps, displayMode, shadows, grass, viewDistance, enbStyle;
    private readonly CheckBox vsync, enb, frameGeneration, brightNights;
    private readonly TextBlock summary, note, feedback;
    private RfadGraphicsSnapshot snapshot;
    private RfadGraphicsOptions draft;
    private bool blocked, loading;

    public bool HasSnapshot { get { return snapshot != null; } }

    public RfadGraphicsView()
    {
        // Wrapping instead of a horizontal bar keeps the page inside any window width.
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        DistributionStyle.Scrollbars(this);
        StackPanel body = new StackPanel { Margin = new Thickness(0, 16, 10, 8), MaxWidth = 860, HorizontalAlignment = HorizontalAlignment.Left };
        Content = body;
        body.Children.Add(CollectionUi.Heading("Графика", 25));
        summary = CollectionUi.Text("", 14, CollectionUi.Muted);
        summary.LineHeight = 23;
        summary.Margin = new Thickness(0, 10, 0, 14);
        body.Children.Add(summary);

        body.Children.Add(Label("Качество"));
        // The -8 right margin cancels the 8 px right margin of the last button, so the row ends
        // flush with the fields below.
        UniformGrid presetRow = new UniformGrid { Rows = 1, Margin = new Thickness(0, 0, -8, 14) };
        body.Children.Add(presetRow);
        presets = new Button[RfadGraphics.PresetNames.Length];
        for (int index = 0; index < presets.Length; index++)
        {
            int preset = index;
            Button button = CollectionUi.Button(RfadGraphics.PresetNames[index], CollectionUi.Ice, false);
            button.Height = 40;
            button.Margin = new Thickness(0, 0, 8, 0);
            button.ToolTip = RfadGraphics.PresetDescriptions[index];
            button.Click += delegate { ChoosePreset(preset); };
            presets[index] = button;
            presetRow.Children.Add(button);
        }

        Grid fields = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        fields.ColumnDefinitions.Add(new ColumnDefinition());
        fields.ColumnDefinitions.Add(new ColumnDefinition());
        body.Children.Add(fields);
        resolution = Field(fields, 0, 0, "Разрешение");
        displayMode = Field(fields, 0, 1, "Режим окна");
        fps = Field(fields, 1, 0, "Ограничение кадров");
        shadows = Field(fields, 1, 1, "Тени");
        grass = Field(fields, 2, 0, "Трава");
        viewDistance = Field(fields, 2, 1, "Дальность прорисовки");
        foreach (ComboBox level in new[] { shadows, grass, viewDistance })
        {
            // -1 keeps the level as it is, or as the chosen preset sets it.
            Add(level, "-1", "Не менять");
            // Tags run from "0" to one less than the preset count, matching preset indexes, so
            // int.Parse in the level handlers yields a preset index.
            for (int index = 0; index < RfadGraphics.PresetNames.Length; index++) Add(level, index.ToString(), RfadGraphics.PresetNames[index]);
        }
        Add(displayMode, "borderless", "Окно без рамки");
        Add(displayMode, "fullscreen", "Полный экран");
        Add(displayMode, "windowed", "Окно");
        resolution.SelectionChanged += delegate { Edit(delegate { draft.Resolution = Value(resolution); }); };
        displayMode.SelectionChanged += delegate { Edit(delegate { draft.DisplayMode = Value(displayMode); }); };
        fps.SelectionChanged += delegate { Edit(delegate { draft.FpsLimit = int.Parse(Value(fps)); }); };
        // A separate level leaves the preset: the page then shows a custom quality.
        shadows.SelectionChanged += delegate { Edit(delegate { draft.Shadows = int.Parse(Value(shadows)); draft.Preset = -1; }); };
        grass.SelectionChanged += delegate { Edit(delegate { draft.Grass = int.Parse(Value(grass)); draft.Preset = -1; }); };
        viewDistance.SelectionChanged += delegate { Edit(delegate { draft.ViewDistance = int.Parse(Value(viewDistance)); draft.Preset = -1; }); };

        vsync = Check(body, "Вертикальная синхронизация", delegate { draft.VSync = vsync.IsChecked == true; });
        frameGeneration = Check(body, "Генерация кадров", delegate { draft.FrameGeneration = frameGeneration.IsChecked == true; });
        note = CollectionUi.Text("", 12, CollectionUi.Muted);
        note.Margin = new Thickness(28, -4, 0, 10);
        body.Children.Add(note);
        enb = Check(body, "ENB", delegate { draft.EnbEnabled = enb.IsChecked == true; });
        Grid enbFields = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        enbFields.ColumnDefinitions.Add(new ColumnDefinition());
        enbFields.ColumnDefinitions.Add(new ColumnDefinition());
        body.Children.Add(enbFields);
        enbStyle = Field(enbFields, 0, 0, "Пресет ENB");
        for (int index = 0; index < RfadEnbStyles.Ids.Length; index++)
        {
            Add(enbStyle, RfadEnbStyles.Ids[index], RfadEnbStyles.Labels[index]);
            ((ComboBoxItem)enbStyle.Items[index]).ToolTip = RfadEnbStyles.Descriptions[index];
        }
        enbStyle.SelectionChanged += delegate { Edit(delegate { draft.EnbStyle = Value(enbStyle); }); };
        // Built here rather than with Check, which always adds to body; this box sits in the
        // second column beside the ENB preset.
        brightNights = new CheckBox { Content = "Светлые ночи", Foreground = CollectionUi.Ink(CollectionUi.Foreground), FontSize = 14,
            VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 22) };
        brightNights.Checked += delegate { Edit(delegate { draft.BrightNights = true; }); };
        brightNights.Unchecked += delegate { Edit(delegate { draft.BrightNights = false; }); };
        Grid.SetColumn(brightNights, 1);
        enbFields.Children.Add(brightNights);

        StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        body.Children.Add(actions);
        apply = CollectionUi.Button("Применить", CollectionUi.Ice, true);
        apply.Width = 200;
        apply.Height = 46;
        AutomationProperties.SetName(apply, "Применить графику RFAD");
        // The checks repeat at click time, since a raised Click reaches a disabled button too.
        apply.Click += delegate { if (!blocked && snapshot != null && apply.IsEnabled && ApplyRequested != null) ApplyRequested(draft.Clone()); };
        actions.Children.Add(apply);
        restore = CollectionUi.Button("Вернуть предыдущие", CollectionUi.Ice, false);
        restore.Height = 46;
        restore.Margin = new Thickness(10, 0, 0, 0);
        AutomationProperties.SetName(restore, "Вернуть предыдущие настройки графики RFAD");
        restore.Click += delegate { if (!blocked && snapshot != null && restore.IsEnabled && RestoreRequested != null) RestoreRequested(); };
        actions.Children.Add(restore);
        feedback = CollectionUi.Text("", 13, CollectionUi.Muted);
        feedback.LineHeight = 22;
        feedback.Margin = new Thickness(0, 13, 0, 0);
        body.Children.Add(feedback);
        // The page starts blocked and empty until the first Load.
        Invalidate();
    }

    private static TextBlock Label(string text)
    {
        TextBlock label = CollectionUi.Text(text, 12, CollectionUi.Muted);
        label.Margin = new Thickness(0, 0, 0, 6);
        return label;
    }

    private static ComboBox Field(Grid grid, int row, int column, string title)
    {
        while (grid.RowDefinitions.Count <= row) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        StackPanel field = new StackPanel { Margin = new Thickness(0, 0, column == 0 ? 12 : 0, 12) };
        field.Children.Add(Label(title));
        ComboBox box = new ComboBox { Height = 32, FontSize = 13, VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(box, title);
        field.Children.Add(box);
        Grid.SetRow(field, row);
        Grid.SetColumn(field, column);
        grid.Children.Add(field);
        return box;
    }

    private CheckBox Check(Panel body, string title, Action change)
    {
        CheckBox box = new CheckBox { Content = title, Foreground = CollectionUi.Ink(CollectionUi.Foreground), FontSize = 14, Margin = new Thickness(0, 0, 0, 10) };
        box.Checked += delegate { Edit(change); };
        box.Unchecked += delegate { Edit(change); };
        body.Children.Add(box);
        return box;
    }

    private static void Add(ComboBox box, string value, string label) { box.Items.Add(new ComboBoxItem { Content = label, Tag = value }); }

    private static string Value(ComboBox box)
    {
        ComboBoxItem item = box.SelectedItem as ComboBoxItem;
        return item == null ? null : (string)item.Tag;
    }

    private static void Select(ComboBox box, string value)
    {
        // With no matching tag the selection becomes null, so a value absent from the list clears
        // the box.
        box.SelectedItem = box.Items.OfType<ComboBoxItem>().FirstOrDefault(item => (string)item.Tag == value);
    }

    /// <summary>
    /// Fills a list from the quick-settings choices, which already add a custom current value.
    /// </summary>
    private static void Fill(ComboBox box, IEnumerable<RfadQuickChoice> choices)
    {
        box.Items.Clear();
        foreach (RfadQuickChoice choice in choices) Add(box, choice.Value, choice.Label);
    }

    /// <summary>
    /// Loading sets every control, which raises their change events; those must not count as edits.
    /// </summary>
    private void Edit(Action change)
    {
        // draft is null before the first Load and after Invalidate, so no change runs without a
        // snapshot.
        if (loading || draft == null) return;
        change();
        feedback.Text = "Выбор подготовлен. Нажми «Применить».";
        RefreshControls();
    }

    private void ChoosePreset(int preset)
    {
        if (blocked || snapshot == null) return;
        // Set first so the Select calls below, which raise SelectionChanged, skip Edit; otherwise
        // the level handlers would reset Preset to -1 right after it was chosen.
        loading = true;
        draft.Preset = preset;
        draft.Shadows = -1;
        draft.Grass = -1;
        draft.ViewDistance = -1;
        foreach (ComboBox level in new[] { shadows, grass, viewDistance }) Select(level, "-1");
        loading = false;
        feedback.Text = "Выбран пресет «" + RfadGraphics.PresetNames[preset] + "». Нажми «Применить».";
        RefreshControls();
    }

    public void Load(RfadGraphicsSnapshot value)
    {
        if (value == null) throw new ArgumentNullException("value");
        // Fill clears and refills the lists, which raises SelectionChanged while nothing is
        // selected; with loading set, Edit drops those events, so int.Parse never meets a null
        // Value.
        loading = true;
        snapshot = value;
        // Edits go to this copy only, so the snapshot keeps the loaded options until the next
        // Load.
        draft = value.Options.Clone();
        Fill(resolution, RfadQuickSettings.Choices("resolution", value));
        Select(resolution, draft.Resolution);
        Fill(fps, RfadQuickSettings.Choices("fps", value));
        Select(fps, draft.FpsLimit.ToString());
        Select(displayMode, draft.DisplayMode);
        Select(shadows, draft.Shadows.ToString());
        Select(grass, draft.Grass.ToString());
        Select(viewDistance, draft.ViewDistance.ToString());
        vsync.IsChecked = draft.VSync;
        frameGeneration.IsChecked = draft.FrameGeneration;
        enb.IsChecked = draft.EnbEnabled;
        // A null style selects the item tagged "current".
        Select(enbStyle, draft.EnbStyle ?? "current");
        brightNights.IsChecked = draft.BrightNights == true;
        summary.Text = value.Summary ?? "";
        note.Text = value.Capabilities.FrameGenerationNote ?? "";
        loading = false;
        RefreshControls();
    }

    /// <summary>
    /// Drops the snapshot, so nothing read for an earlier state can be applied until the next Load.
    /// </summary>
    public void Invalidate()
    {
        snapshot = null;
        draft = null;
        summary.Text = "";
        feedback.Text = "Открой «Графика», чтобы прочитать настройки выбранной сборки.";
        SetBlocked(true);
    }

    public void SetBlocked(bool value) { blocked = value; RefreshControls(); }

    public void Message(string text) { feedback.Text = text; }

    private void RefreshControls()
    {
        bool ready = !blocked && snapshot != null;
        // ENB, its preset and bright nights also need the snapshot to report ENB support.
        bool enbReady = ready && snapshot.Capabilities.Enb;
        for (int index = 0; index < presets.Length; index++)
        {
            presets[index].IsEnabled = ready;
            // Preset -1 matches no button, so a custom quality highlights none.
            bool selected = draft != null && draft.Preset == index;
            presets[index].BorderBrush = CollectionUi.Ink(selected ? CollectionUi.Ice : "#60737E");
            presets[index].Background = CollectionUi.Ink(selected ? "#2A4350" : "#C8101B21");
        }
        foreach (Control control in new Control[] { resolution, fps, displayMode, shadows, grass, viewDistance, vsync }) control.IsEnabled = ready;
        enb.IsEnabled = enbReady;
        enbStyle.IsEnabled = enbReady;
        brightNights.IsEnabled = enbReady;
        frameGeneration.IsEnabled = ready && snapshot.Capabilities.FrameGeneration;
        apply.IsEnabled = ready;
        // Restore also needs the snapshot to allow it.
        restore.IsEnabled = ready && snapshot.CanRestore;
    }
}
