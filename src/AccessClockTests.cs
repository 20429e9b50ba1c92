using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;

/// <summary>
/// The cached access token follows the substitutable tick clock: it is reused inside its window and
/// dropped when the window has run out or the clock went back. The state file points into the
/// fixture and does not exist, so a renewal is refused without any server call.
/// </summary>
internal static class AccessClockTests
{
    private static void Check(bool ok, string message) { if (!ok) throw new Exception("Access clock: " + message); }
    private static void Set(string name, object value) { typeof(AccessClient).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value); }
    private static string Bearer(Uri url)
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        try { AccessClient.Attach(request, CancellationToken.None); }
        catch (IOException) { return null; }
        return request.Headers[HttpRequestHeader.Authorization] ?? "";
    }
    public static void Run(string directory)
    {
        Directory.CreateDirectory(directory);
        Func<ulong> ticks = AccessClient.TestTicks; string state = AccessClient.TestStatePath;
        ulong now = 5000000;
        try
        {
            AccessClient.TestTicks = delegate { return now; };
            AccessClient.TestStatePath = Path.Combine(directory, "access-clock-" + Guid.NewGuid().ToString("N") + ".dpapi");
            Uri release = new Uri("https://access-server.example/velrelix-release/preview-v2.json");
            Set("accessToken", "clock-token"); Set("tokenStarted", now); Set("tokenLifetime", 270000UL);
            Check(Bearer(release) == "Bearer clock-token", "token not reused at the start of its window");
            Check(Bearer(new Uri("http://127.0.0.1:9/velrelix-release/preview-v2.json")) == "", "token sent outside the protected origin");
            now += 269999;
            Check(Bearer(release) == "Bearer clock-token", "token not reused at the end of its window");
            now += 1;
            Check(Bearer(release) == null, "expired token reused without renewal");
            Set("accessToken", "clock-token"); Set("tokenStarted", now);
            now -= 1;
            Check(Bearer(release) == null, "token reused after the clock went back");
        }
        finally
        {
            Set("accessToken", null);
            AccessClient.TestTicks = ticks; AccessClient.TestStatePath = state;
        }
    }
}
