/// <summary>
/// Holds a path and a hash string together as plain data.
/// </summary>
internal sealed class CombatBaselineFile {
    public string Path;
    public string Hash;
}
