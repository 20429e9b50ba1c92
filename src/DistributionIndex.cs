/// <summary>
/// The signed catalogue entry of the collection release channel: which manifest to fetch, its hash
/// and signature, the release history and the content identity.
/// </summary>
internal sealed class DistributionIndex
{
    public int Format;
    public string Product, Channel, Version, Manifest, ManifestHash, ManifestSignature;
    public long Sequence, CompressedBytes, PlainBytes;
    public CollectionContentIdentity CollectionContent;
    public ReleaseNote[] History;
}
