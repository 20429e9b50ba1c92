/// <summary>
/// Plain holder of three public strings, unset fields null until assigned.
/// </summary>
internal sealed class DistributionSettingDefault
{
	public string Path;

	public string Before;

	public string After;
}
