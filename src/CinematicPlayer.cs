/// <summary>
/// Held by the Launcher's cinematic field. It has no members: the home background video is driven
/// by the Launcher's own video members.
/// </summary>
internal sealed class CinematicPlayer
{
}
