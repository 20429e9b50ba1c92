/// <summary>
/// Mutable holder for one tool run: identity, program, arguments, working folder, profile, tool
/// path and configuration file changes.
/// </summary>
internal sealed class RfadToolPlan
{
    public string Id;
    public string Title;
    public string Root;
    public string FileName;
    public string Arguments;
    public string WorkingDirectory;
    public string Profile;
    public string ToolPath;
    public readonly System.Collections.Generic.List<FileChange> ConfigChanges =
        new System.Collections.Generic.List<FileChange>();
}
