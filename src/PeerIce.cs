/*
 * Checks an optional relay grant decoded from JSON and turns it into a TURN URI with a deadline,
 * and separately checks whether SDP text offers a usable UDP relay candidate. Parse accepts only
 * an exact six-key shape and returns null for anything else. The instance hands out its URI
 * through UriAt only while the caller's clock is before that deadline, so Parse and UriAt must be
 * given the same clock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

// Immutable credential contract for the relay ICE server accepted by WebRTC.
// Malformed optional data collapses to null.
internal sealed class PeerIce {
    internal const string Host = "relay-host.example";
    internal const int Port = 3480;
    private readonly string uri;
    private readonly double until;

    private PeerIce(string uri, double until) {
        this.uri = uri;
        this.until = until;
    }

    /// <summary>
    /// Strict less-than means the URI is already withheld at the deadline. Parsed at 100 with
    /// expires_in 90, the deadline is 190: UriAt(189.999) returns the URI and UriAt(190) returns
    /// null.
    /// </summary>
    internal string UriAt(double now) { return now < until ? uri : null; }

    private static bool Integer(IDictionary<string, object> value, string name, int expected) {
        object raw;
        // A boxed long or double never matches, so 3480L or 1.0 is refused even though the number
        // is equal.
        return value.TryGetValue(name, out raw) && raw is int && (int)raw == expected;
    }

    private static string Text(IDictionary<string, object> value, string name) {
        object raw;
        return value.TryGetValue(name, out raw) ? raw as string : null;
    }

    internal static PeerIce Parse(object decoded, double now) {
        IDictionary<string, object> value = decoded as IDictionary<string, object>;
        object raw;
        // Count 6 together with the six named lookups means any missing or extra key fails. raw
        // still holds expires_in when the instance is built below, so no lookup that writes raw
        // may come between here and construction.
        if (value == null || value.Count != 6 ||
            !Integer(value, "version", 1) || !Integer(value, "port", Port) ||
            Text(value, "host") != Host ||
            !value.TryGetValue("expires_in", out raw) || !(raw is int) ||
            (int)raw < 1 || (int)raw > 90 ||
            double.IsNaN(now) || double.IsInfinity(now)) return null;
        string username = Text(value, "username");
        string password = Text(value, "password");
        // Ten digits, a colon and 32 lowercase hex characters make exactly 43. \z, unlike $,
        // refuses a trailing newline.
        if (username == null || username.Length != 43 ||
            !Regex.IsMatch(username, @"\A[0-9]{10}:[0-9a-f]{32}\z") ||
            password == null || password.Length != 28) return null;
        try {
            byte[] bytes = Convert.FromBase64String(password);
            if (bytes.Length != 20) return null;
            // Twenty bytes encode to 28 characters with one padding sign. Re-encoding and
            // comparing refuses text that decodes but is not in canonical form.
            if (Convert.ToBase64String(bytes) != password) return null;
        } catch (FormatException) { return null; }
        // Both credentials are percent-escaped so that their colon, slash, plus and equals
        // characters cannot act as URI delimiters.
        return new PeerIce("turn:" + Uri.EscapeDataString(username) + ":" +
            Uri.EscapeDataString(password) + "@" + Host + ":" + Port +
            "?transport=udp", now + (int)raw);
    }

    internal static bool OffersRelay(string sdp) {
        // Text over 12000 characters, or reaching a 257th line before a match, gives false. The
        // first qualifying candidate returns true before later lines are counted.
        if (sdp == null || sdp.Length > 12000) return false;
        using (StringReader reader = new StringReader(sdp)) {
            string line; int count = 0;
            while ((line = reader.ReadLine()) != null) {
                if (++count > 256) return false;
                if (!line.StartsWith("a=candidate:", StringComparison.Ordinal)) continue;
                string[] fields = line.Split(new[] { ' ', '\t' },
                    StringSplitOptions.RemoveEmptyEntries);
                // Field 0 is "a=candidate:" (12 characters) plus the foundation, so the bounds
                // allow a foundation of 1 to 32 characters. Fields 6 and 7 must read typ and
                // relay.
                if (fields.Length < 8 || fields[0].Length <= 12 ||
                    fields[0].Length > 44 || fields[6] != "typ" ||
                    fields[7] != "relay") continue;
                int component; uint priority; ushort port;
                System.Net.IPAddress address;
                // NumberStyles.None makes a sign or stray text fail. "123" parses as an IPv4
                // address but prints differently, so the round-trip comparison drops it.
                // Zone-scoped and bracketed addresses are refused.
                if (!string.Equals(fields[2], "udp", StringComparison.OrdinalIgnoreCase) ||
                    !int.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out component) ||
                    component != 1 ||
                    !uint.TryParse(fields[3], NumberStyles.None, CultureInfo.InvariantCulture, out priority) ||
                    priority == 0 ||
                    !ushort.TryParse(fields[5], NumberStyles.None, CultureInfo.InvariantCulture, out port) ||
                    port == 0 ||
                    !System.Net.IPAddress.TryParse(fields[4], out address) ||
                    (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork &&
                     address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6) ||
                    !Regex.IsMatch(fields[0].Substring(12),
                        @"\A[A-Za-z0-9+/]+\z") ||
                    fields[4].IndexOf('%') >= 0 || fields[4].IndexOf('[') >= 0 ||
                    (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                     address.ToString() != fields[4])) continue;
                return true;
            }
        }
        return false;
    }
}
