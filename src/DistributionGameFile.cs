/// <summary>
/// Plain record holding a path string, a hash string and a long size.
/// </summary>
internal sealed class DistributionGameFile
{
    public string Path;
    public string Hash;
    public long Size;
}
