/// <summary>
/// Held by the Launcher's cinematic field. Nothing in the code or its harnesses says what it plays;
/// the home background video is driven by the Launcher's own video members, so this stays empty.
/// </summary>
internal sealed class CinematicPlayer
{
}
