using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;

/// <summary>
/// The dark installer look shared by the installer, sharing, save import and RFAD panels; every
/// call builds new elements.
/// </summary>
internal static class DistributionStyle {
    const string Gold = "#E7C890";
    public static Brush Ink(string value) { return CollectionUi.Ink(value); }
    public static TextBlock Text(string value, double size, string color) { return CollectionUi.Text(value, size, color); }
    /// <summary>
    /// The collections button template with the installer's gold accent.
    /// </summary>
    public static Button Button(string label, bool primary) {
        return CollectionUi.Button(label, Gold, primary);
    }
    public static Border Card(UIElement child) {
        return new Border { Child = child, Padding = new Thickness(18), CornerRadius = new CornerRadius(12),
            Background = Ink("#17222C"), BorderBrush = Ink("#33424D"), BorderThickness = new Thickness(1) };
    }
    /// <summary>
    /// A flat bar: gold fill on a dark track, no border; the height is the bar's thickness.
    /// </summary>
    public static ProgressBar Meter(double height) {
        return new ProgressBar { Height = height, Minimum = 0, Maximum = 100, Value = 0, BorderThickness = new Thickness(0),
            Foreground = Ink(Gold), Background = Ink("#2A3640") };
    }
    public static Expander Expander(string header, UIElement content) {
        return new Expander { Header = Text(header, 13, "#AEBBC4"), Content = content, IsExpanded = false, Foreground = Ink("#AEBBC4") };
    }
    /// <summary>
    /// Puts a slim dark scroll bar style into the viewer's resources under typeof(ScrollBar), where
    /// SaveImportWindow also copies it from.
    /// </summary>
    public static void Scrollbars(ScrollViewer scroll) {
        scroll.Resources[typeof(ScrollBar)] = (Style)XamlReader.Parse(
            "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
            "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='{x:Type ScrollBar}'>" +
            "<Setter Property='Width' Value='8'/><Setter Property='MinWidth' Value='8'/>" +
            "<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='{x:Type ScrollBar}'>" +
            "<Border Background='#1A242B' CornerRadius='4'><Track x:Name='PART_Track' IsDirectionReversed='True'>" +
            "<Track.Thumb><Thumb><Thumb.Template><ControlTemplate TargetType='{x:Type Thumb}'>" +
            "<Border x:Name='thumb' CornerRadius='4' Background='#4A5A65'/>" +
            "<ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'>" +
            "<Setter TargetName='thumb' Property='Background' Value='#6E808C'/></Trigger></ControlTemplate.Triggers>" +
            "</ControlTemplate></Thumb.Template></Thumb></Track.Thumb></Track></Border>" +
            "<ControlTemplate.Triggers><Trigger Property='Orientation' Value='Horizontal'>" +
            "<Setter TargetName='PART_Track' Property='IsDirectionReversed' Value='False'/></Trigger></ControlTemplate.Triggers>" +
            "</ControlTemplate></Setter.Value></Setter>" +
            "<Style.Triggers><Trigger Property='Orientation' Value='Horizontal'>" +
            "<Setter Property='Width' Value='Auto'/><Setter Property='MinWidth' Value='0'/>" +
            "<Setter Property='Height' Value='8'/><Setter Property='MinHeight' Value='8'/></Trigger></Style.Triggers></Style>");
    }
}
