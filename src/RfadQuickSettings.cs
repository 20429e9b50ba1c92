/// <summary>
/// Builds the option lists for four quick graphics settings from a snapshot that has been read,
/// checks a picked value against those lists, and shows a list as a styled WPF context menu.
/// Choices is the one place that decides what is listed, selected and enabled. Change calls it
/// again and accepts only a value that is listed there and enabled. Create turns each entry into a
/// menu item whose click hands that entry's Value string to the caller's apply callback. Value
/// strings are the exchange format: indexes and limits as int.ToString text, resolutions as
/// written, and "on"/"off" for frame generation.
/// </summary>
internal static class RfadQuickSettings
{
    public const string KnowledgeUrl = "https://guide.example/rfad-guide-preview/";
    /// <summary>
    /// Fixed resolution list. Choices appends the snapshot's current resolution, so a custom value
    /// such as "2048x1152" still appears and stays selected.
    /// </summary>
    private static readonly string[] Resolutions =
        { "1280x720", "1600x900", "1920x1080", "1920x1200", "2560x1080", "2560x1440", "3440x1440", "3840x2160" };

    internal static System.Collections.Generic.List<RfadQuickChoice> Choices(string key, RfadGraphicsSnapshot state)
    {
        // Precondition for listing and for Change, which calls this first: a missing snapshot,
        // Options or Capabilities throws ArgumentException before any option is read.
        if (state == null || state.Options == null || state.Capabilities == null)
        {
            throw new System.ArgumentException("Сначала прочитай настройки RFAD.");
        }

        RfadGraphicsOptions options = state.Options;
        var result = new System.Collections.Generic.List<RfadQuickChoice>();
        if (key == "preset")
        {
            // Value is the preset's index as text, which Change parses back. PresetDescriptions is
            // read at the same index, so it must be at least as long as PresetNames.
            for (int index = 0; index < RfadGraphics.PresetNames.Length; index++)
            {
                result.Add(new RfadQuickChoice
                {
                    Value = index.ToString(),
                    Label = RfadGraphics.PresetNames[index],
                    Selected = options.Preset == index,
                    Help = RfadGraphics.PresetDescriptions[index],
                });
            }
        }
        else if (key == "resolution")
        {
            // Concat puts the current value last, and Distinct drops it when it is already listed,
            // keeping first-seen order. A current "1920x1080" gives eight entries with the third
            // selected; a current "2048x1152" gives nine with the last selected.
            foreach (string value in System.Linq.Enumerable.Distinct(
                System.Linq.Enumerable.Concat(Resolutions, new[] { options.Resolution })))
            {
                // Only the label is reformatted, so "1920x1080" shows as "1920 × 1080", while
                // Value keeps the original text that Change stores.
                result.Add(new RfadQuickChoice
                {
                    Value = value,
                    Label = value.Replace("x", " × "),
                    Selected = options.Resolution == value,
                });
            }
        }
        else if (key == "fps")
        {
            // Same merge for the FPS limit, so an unlisted current limit is added at the end. A
            // limit of 0 gets the no-limit label instead of a number.
            foreach (int limit in System.Linq.Enumerable.Distinct(
                System.Linq.Enumerable.Concat(RfadGraphics.FpsLimits, new[] { options.FpsLimit })))
            {
                result.Add(new RfadQuickChoice
                {
                    Value = limit.ToString(),
                    Label = limit == 0 ? "Без ограничения" : limit + " FPS",
                    Selected = options.FpsLimit == limit,
                });
            }
        }
        else if (key == "fg")
        {
            bool available = state.Capabilities.FrameGeneration;
            // Turning generation on needs ENB enabled and any display mode other than
            // "fullscreen", as well as the installed component.
            bool windowed = options.EnbEnabled && options.DisplayMode != "fullscreen";
            bool enabled = available && windowed;
            // Help is chosen in this order: the capability note when the entry is usable, else the
            // missing-component text, else the hint to enable ENB and pick a borderless mode.
            result.Add(new RfadQuickChoice
            {
                Value = "on",
                Label = "Включена",
                Selected = options.FrameGeneration,
                Enabled = enabled,
                Help = enabled ? state.Capabilities.FrameGenerationNote
                    : !available ? "Компонент генерации кадров не установлен."
                    : "Включи ENB и выбери режим без рамки в полных настройках.",
            });
            // "off" depends only on availability, so it can be picked while ENB or the display
            // mode blocks "on". When the component is missing, neither entry passes Change.
            result.Add(new RfadQuickChoice
            {
                Value = "off",
                Label = "Выключена",
                Selected = !options.FrameGeneration,
                Enabled = available,
            });
        }
        else
        {
            // Unknown keys throw here, so Change fails before its own switch for any key other
            // than the four.
            throw new System.ArgumentException("Неизвестная быстрая настройка RFAD.");
        }

        return result;
    }

    internal static RfadGraphicsOptions Change(
        RfadGraphicsSnapshot current, string key, string value)
    {
        // SingleOrDefault returns null when no entry has this value and throws if two do.
        // Index-based preset values, the Distinct calls and the fixed "on"/"off" pair keep every
        // list above free of duplicates.
        RfadQuickChoice choice = System.Linq.Enumerable.SingleOrDefault(
            Choices(key, current),
            c => c.Value == value);
        if (choice == null || !choice.Enabled)
        {
            throw new System.InvalidOperationException(
                "Этот вариант сейчас недоступен. Открой полные настройки RFAD.");
        }

        // The four fields are set to -1 on the clone before the switch. A preset change then sets
        // Preset back to the chosen index while Shadows, Grass and ViewDistance stay -1; any other
        // change leaves all four at -1.
        RfadGraphicsOptions clone = current.Options.Clone();
        clone.Preset = -1;
        clone.Shadows = -1;
        clone.Grass = -1;
        clone.ViewDistance = -1;
        switch (key)
        {
            // The value already matched an entry built from int.ToString, so it parses back as a
            // number; for example, "2" becomes preset 2.
            case "preset": clone.Preset = int.Parse(value); break;
            case "resolution": clone.Resolution = value; break;
            case "fps": clone.FpsLimit = int.Parse(value); break;
            // Any value other than "on" that passed the check is "off", which stores false.
            case "fg": clone.FrameGeneration = value == "on"; break;
        }
        return clone;
    }

    public static void Show(
        System.Windows.FrameworkElement anchor, string key,
        RfadGraphicsSnapshot state, System.Action<string> apply)
    {
        // Create anchors the menu above the element, and setting IsOpen shows it at once.
        Create(anchor, key, state, apply).IsOpen = true;
    }

    internal static System.Windows.Controls.ContextMenu Create(
        System.Windows.FrameworkElement anchor, string key,
        RfadGraphicsSnapshot state, System.Action<string> apply)
    {
        // MaxHeight caps the popup. Together with the ScrollViewer in the template below, a longer
        // list scrolls instead of growing.
        var menu = new System.Windows.Controls.ContextMenu
        {
            PlacementTarget = anchor,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Top,
            MinWidth = 230,
            MaxHeight = 390,
            Padding = new System.Windows.Thickness(5),
            Background = CollectionUi.Ink("#13212C"),
            Foreground = CollectionUi.Ink("#E7EEF2"),
            BorderBrush = CollectionUi.Ink("#526F80"),
            BorderThickness = new System.Windows.Thickness(1),
        };
        // The parsed template replaces the default menu look with a rounded border around a
        // vertically scrolling ItemsPresenter. Its Cycle navigation wraps arrow keys from the last
        // item back to the first.
        menu.Template = (System.Windows.Controls.ControlTemplate)
            System.Windows.Markup.XamlReader.Parse(
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='ContextMenu'>" +
            "<Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' CornerRadius='6' Padding='5'>" +
            "<ScrollViewer CanContentScroll='True' VerticalScrollBarVisibility='Auto'>" +
            "<ItemsPresenter KeyboardNavigation.DirectionalNavigation='Cycle'/>" +
            "</ScrollViewer></Border></ControlTemplate>");
        // Each item gets a two-column layout: a check mark shown only when IsChecked, the header
        // beside it, a row highlight while highlighted, and 0.45 opacity when disabled. Both XAML
        // strings are parsed again on every Create call.
        System.Windows.Style itemStyle = (System.Windows.Style)
            System.Windows.Markup.XamlReader.Parse(
            "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='MenuItem'>" +
            "<Setter Property='FontFamily' Value='Segoe UI'/><Setter Property='FontSize' Value='13'/><Setter Property='Padding' Value='12,10'/><Setter Property='Foreground' Value='#DCE9F0'/>" +
            "<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='MenuItem'>" +
            "<Border x:Name='Row' Padding='{TemplateBinding Padding}' Background='Transparent' CornerRadius='3'><Grid>" +
            "<Grid.ColumnDefinitions><ColumnDefinition Width='22'/><ColumnDefinition Width='*'/></Grid.ColumnDefinitions>" +
            "<TextBlock x:Name='Check' Text='✓' Foreground='#BFD9E1' Visibility='Hidden'/>" +
            "<ContentPresenter Grid.Column='1' ContentSource='Header'/></Grid></Border>" +
            "<ControlTemplate.Triggers><Trigger Property='IsChecked' Value='True'><Setter TargetName='Check' Property='Visibility' Value='Visible'/></Trigger>" +
            "<Trigger Property='IsHighlighted' Value='True'><Setter TargetName='Row' Property='Background' Value='#2B4252'/></Trigger>" +
            "<Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.45'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>");
        foreach (RfadQuickChoice choice in Choices(key, state))
        {
            // The click handler captures this local, so each item reports its own Value to apply.
            string selected = choice.Value;
            // A disabled item raises no Click, so apply never receives a blocked frame-generation
            // value; Change still rechecks Enabled against the snapshot it is given. Help becomes
            // the tooltip, and entries without Help get none.
            var item = new System.Windows.Controls.MenuItem
            {
                Header = choice.Label,
                IsChecked = choice.Selected,
                IsEnabled = choice.Enabled,
                Style = itemStyle,
                ToolTip = choice.Help,
            };
            item.Click += (sender, args) => apply(selected);
            menu.Items.Add(item);
        }
        return menu;
    }
}
