using System;
using System.Globalization;
using System.Windows.Data;
using WelbeLio;

// Item converters of the character page, bound without a path (the value is the item itself). With
// tip=false they give the boxed IsEnabled value, with tip=true the tooltip (the problem, or null).
internal sealed class LookAvailabilityConverter : IValueConverter {
    readonly bool tip;
    public LookAvailabilityConverter(bool tip) { this.tip = tip; }
    public object Convert(object value, Type target, object parameter, CultureInfo culture) {
        var look = value as LookRecipe;
        string problem = look == null ? null : look.problem;
        return tip ? (object)problem : problem == null;
    }
    public object ConvertBack(object value, Type target, object parameter, CultureInfo culture) { throw new NotSupportedException(); }
}

internal sealed class HairAvailabilityConverter : IValueConverter {
    readonly bool tip;
    public HairAvailabilityConverter(bool tip) { this.tip = tip; }
    public object Convert(object value, Type target, object parameter, CultureInfo culture) {
        // The "no change" string entry is always available.
        var hair = value as WardrobeItem;
        string problem = hair == null ? null : PreviewLibrary.ItemProblem(hair.key);
        return tip ? (object)problem : problem == null;
    }
    public object ConvertBack(object value, Type target, object parameter, CultureInfo culture) { throw new NotSupportedException(); }
}

internal sealed class FaceAvailabilityConverter : IValueConverter {
    readonly PlayerCard target;
    readonly bool tip;
    public FaceAvailabilityConverter(PlayerCard target, bool tip) { this.target = target; this.tip = tip; }
    public object Convert(object value, Type type, object parameter, CultureInfo culture) {
        string problem = PlayerData.FaceProblem(value as FacePreset, target);
        return tip ? (object)problem : problem == null;
    }
    public object ConvertBack(object value, Type target, object parameter, CultureInfo culture) { throw new NotSupportedException(); }
}

// First line of a catalog card: the item name; second line: the plugin and the body slots.
internal sealed class ItemTextConverter : IValueConverter {
    readonly bool plugin;
    public ItemTextConverter(bool plugin) { this.plugin = plugin; }
    public object Convert(object value, Type target, object parameter, CultureInfo culture) {
        var item = value as WardrobeItem;
        if (item == null) return value == null ? "" : value.ToString();
        if (!plugin) return string.IsNullOrEmpty(item.name) ? item.editor ?? item.key : item.name;
        return item.slots == 0 ? item.plugin : item.plugin + " · " + PlayerData.SlotNames(item.slots);
    }
    public object ConvertBack(object value, Type target, object parameter, CultureInfo culture) { throw new NotSupportedException(); }
}
