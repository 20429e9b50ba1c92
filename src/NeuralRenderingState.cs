/// <summary>
/// Persisted rendering settings with their prior user value and a format number.
/// </summary>
internal sealed class NeuralRenderingState {
    public int? Level;
    public bool Generation;
    public bool AntiAliasing;
    public string UserBefore;
    public string GenerationMode;
    public int Format = 1;
}
