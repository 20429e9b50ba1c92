/// <summary>
/// Base64 payload and its base64 RSA-SHA256 signature, as the release channel serves them.
/// </summary>
internal sealed class DistributionEnvelope
{
    public string Payload;
    public string Signature;
}
