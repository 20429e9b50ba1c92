/*
 * Brings the local profile into its prepared state without launching the game, and writes the
 * outcome as JSON to output. The steps run in a fixed order: require the game to be idle, ensure
 * the profile, apply the compatibility changes, prepare the launch, take a graphics snapshot and
 * audit. Any exception instead writes a FAIL record with the full exception text and sets exit
 * code 1.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

internal static class RfadLocalSetup {
    public static void Run(string root, string output) {
        var serializer = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
        try {
            root = CollectionLocations.ValidateRoot(root);
            RfadLaunch.EnsureIdle();
            RfadProfile.Ensure(root);
            var changed = RfadPelvarix.Apply(root);
            var launch = RfadLaunch.Prepare(root);
            var snapshot = new RfadGraphics(root, "RFAD - Pelvarix pack").Inspect();
            var audit = RfadPelvarix.Audit(root);
            // The audit runs after Apply, so a not-ready result here means the profile still fails
            // after the changes. Its problems are joined into the exception and end up in the FAIL
            // record.
            if (!audit.Ready) throw new IOException(string.Join(" ", audit.Problems));
            File.WriteAllText(output, serializer.Serialize(new { Status = "PASS", Updated = DateTime.UtcNow.ToString("o"), Root = root, LaunchProfile = launch.Profile, Apply = changed, Verify = audit, Graphics = snapshot, GameLaunched = false }), new UTF8Encoding(false));
        } catch (Exception error) {
            // error.ToString() includes the stack trace and inner exceptions. Unlike the live-test
            // report, the text is neither filtered nor shortened.
            File.WriteAllText(output, serializer.Serialize(new { Status = "FAIL", Error = error.ToString() }), new UTF8Encoding(false));
            Environment.ExitCode = 1;
        }
    }
}
