using System.Collections.Generic;

/// <summary>Выбранный ENB-пресет RFAD.</summary>
internal sealed class RfadEnbChoice
{
    public string Id;
    public int Format = 1;
}

/// <summary>Сохранённые настройки светлых ночей ENB.</summary>
internal sealed class RfadEnbNight
{
    public NightValue[] Values;
    public int Format = 1;
}

/// <summary>Зафиксированный исходный файл ENB до первого RFAD-пресета.</summary>
internal sealed class RfadEnbFactoryFile
{
    /// <summary>
    /// Fixed base file of the preset; Prepare compares only Blake3 and Size with the release.
    /// </summary>
    public string Sha256;
    public string Blake3;
    public long Size;
}

/// <summary>Манифест исходных файлов и пресетов ENB.</summary>
internal sealed class RfadEnbManifest
{
    public int Format;
    public string Product;
    public string ShaderHash;
    public Dictionary<string, RfadEnbFactoryFile> Factory;
    /// <summary>
    /// Preset id to path to hash; a hash found under any preset marks a file as known and
    /// removable.
    /// </summary>
    public Dictionary<string, Dictionary<string, string>> Styles;
}

/// <summary>Внутренний пакет ENB-пресетов.</summary>
internal sealed class RfadEnbPackage
{
    public RfadEnbManifest Manifest;
    public Dictionary<string, byte[]> Blobs;
    public HashSet<string> Paths;
}
