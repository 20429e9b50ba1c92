using System.IO;
using System.Linq;

/// <summary>
/// The combined presets of 2.2, before LOD distance became a choice of its own: the distances were
/// part of each preset and the keys added since (AddIfMissing) did not exist yet.
/// </summary>
internal static class LegacyGraphics
{
    /// <summary>
    /// The first preset whose every older non-distance key matches, or -1. Like DetectPreset, a
    /// missing or repeated key gives -1.
    /// </summary>
    public static int Detect(SettingsStore s)
    {
        string[] t = s.Targets.Select((p, i) => s.Read(i)).ToArray();
        try
        {
            for (int p = 0; p < 4; p++)
                if (SettingsStore.Quality.Where(k => !k.AddIfMissing && !LodSettings.IsDistance(k)).All(k => SettingsStore.SameValue(SettingsStore.SectionGet(t[k.File], k.Section, k.Key), k.Values[p]))) return p;
        }
        catch (InvalidDataException) { return -1; }
        return -1;
    }
    /// <summary>
    /// The fBlockLevel0/1 and fTreeLoad distances the combined preset carried, in LodSettings.Keys
    /// order; the tiers kept the same values when they moved to LodSettings.
    /// </summary>
    public static string[] Values(int preset) { return LodSettings.Values(preset); }
}
