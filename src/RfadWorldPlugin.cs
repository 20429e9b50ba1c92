/// <summary>
/// Plain data record pairing a plugin name with its master names.
/// </summary>
sealed class RfadWorldPlugin {
 public string Name;public string[] Masters;
}
