/// <summary>
/// Holds one collection card's identifiers, versions, status text and install flags.
/// </summary>
internal sealed class CollectionCardState {
    public string Id, Title, Root, InstalledVersion, AvailableVersion, Status;
    public bool Installed, Resumable;
}
