/// <summary>
/// Field-only data classes describing a release, which holds arrays of files, chunks and retired
/// entries; nothing here validates or initializes them, so fields default to null, zero or false.
/// </summary>
internal sealed class DistributionChunk {
    public string Hash, Pack, StoredHash;
    /// <summary>
    /// Offset is long but both sizes are int, so a chunk's size is capped at int range.
    /// </summary>
    public long Offset; public int Size, StoredSize;
}

internal sealed class DistributionFile {
    public string Path, Hash, Policy;
    public long Size;
    public string[] Chunks, ReplaceHashes;
}

internal sealed class DistributionRetired {
    public string Path;
    public string[] Hashes;
    public bool ArchiveUnknown;
}

internal sealed class DistributionRelease {
    public int Format;
    public bool IncludesGame;
    public string Product, Version, Channel, MinimumLauncherVersion;
    public long Sequence;
    public DistributionFile[] Files;
    public DistributionChunk[] Chunks;
    public DistributionRetired[] Retired;
}
