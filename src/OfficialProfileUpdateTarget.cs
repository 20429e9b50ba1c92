/// <summary>
/// Holds named profiles' prior lists together with the previous and current default lists.
/// </summary>
sealed class OfficialProfileUpdateTarget
{
    public string Name;
    public string[] Before;
}

sealed class OfficialProfileUpdateEvidence
{
    public string[] PreviousDefaults;
    public string[] CurrentDefaults;
    public OfficialProfileUpdateTarget[] Profiles;
}
