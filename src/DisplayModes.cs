using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

/// <summary>
/// One item of the Resolution combo. Desktop marks the mode the monitor currently runs at.
/// </summary>
internal sealed class DisplayMode
{
    public readonly int Width, Height;
    public readonly bool Desktop;
    public DisplayMode(int width, int height, bool desktop = false) { Width = width; Height = height; Desktop = desktop; }
    /// <summary>
    /// The "WxH" text written to SSEDisplayTweaks and SkyrimPrefs.
    /// </summary>
    public string Value { get { return Width + "x" + Height; } }
    public string Label { get { return Width + " × " + Height + (Height > 0 && (double)Width / Height > DisplayModes.WideRatio ? " · 21:9" : "") + (Desktop ? " · как на рабочем столе" : ""); } }
    public override string ToString() { return Label; }
}

/// <summary>
/// Checks resolution text and switches the interface mods between 16:9 and 21:9 layouts.
/// </summary>
internal static class DisplayModes
{
    const string Standard = "NordenUI 16x9", Wide = "NordenUI 21x9", LegacyHud = "Smaller HUD with Dot Aim";
    // Screens wider than this take the 21:9 interface.
    internal const double WideRatio = 2.05;
    /// <summary>
    /// Exact "WxH" with ASCII digits and nothing around it; \z rather than $ so a trailing newline
    /// is refused. The bounds take 1280x720 up to 8K and the 32:9 monitors.
    /// </summary>
    public static bool Valid(string resolution)
    {
        Match m = Regex.Match(resolution ?? "", @"\A([0-9]{3,5})x([0-9]{3,5})\z");
        if (!m.Success) return false;
        int w = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), h = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
        return w >= 1280 && w <= 7680 && h >= 720 && h <= 4320;
    }
    public static double Ratio(string resolution)
    {
        if (!Valid(resolution)) throw new InvalidDataException("Некорректное разрешение: " + resolution);
        string[] wh = resolution.Split('x');
        return (double)int.Parse(wh[0], CultureInfo.InvariantCulture) / int.Parse(wh[1], CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Ratios above 2.05 take the 21x9 layout and disable the legacy HUD, which would override it;
    /// the rest take 16x9. Only the sign of existing rows changes, so switching back restores the
    /// original text.
    /// </summary>
    public static string InterfaceFor(string resolution, string modlist)
    {
        bool wide = Ratio(resolution) > WideRatio;
        string text = SettingsStore.Mod(SettingsStore.Mod(modlist, Standard, !wide), Wide, wide);
        return wide && SettingsStore.Active(text, LegacyHud) ? SettingsStore.Mod(text, LegacyHud, false) : text;
    }
}
