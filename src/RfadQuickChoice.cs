/// <summary>
/// Plain data holder for one option: value, label, help text, selected flag, and an enabled flag
/// that starts true.
/// </summary>
internal sealed class RfadQuickChoice {
    public string Value;
    public string Label;
    public string Help;
    public bool Selected;
    public bool Enabled = true;
}
