/// <summary>
/// Describes each graphics file by path, hash, size and existence in a format-1 manifest.
/// </summary>
sealed class ProfileGraphicsEntry
{
    public string Path;
    public string Hash;
    public long Size;
    public bool Exists;
}

sealed class ProfileGraphicsManifest
{
    public int Format = 1;
    public ProfileGraphicsEntry[] Files;
}
