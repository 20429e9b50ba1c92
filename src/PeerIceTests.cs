/*
 * Self-test for the relay grant parser, the SDP relay check, a relay retry policy and a session's
 * grant refresh. Check counts each assertion and throws on the first failure, which Run catches to
 * write a FAIL report and rethrow. Grant supplies one valid grant that each negative case alters
 * in a single field. The session checks reach private members through reflection on an instance
 * created without its constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Web.Script.Serialization;

internal static class PeerIceTests {
    private static int checks;

    private static void Check(bool value, string label) {
        checks++;
        if (!value) throw new Exception(label);
    }

    /// <summary>
    /// Twenty bytes of 255 encode to text containing '/' and ending in '=', which is what the URI
    /// escaping check in Run looks for.
    /// </summary>
    private static Dictionary<string, object> Grant() {
        return new Dictionary<string, object> {
            { "version", 1 }, { "host", PeerIce.Host }, { "port", PeerIce.Port },
            { "username", "1792843200:" + new string('a', 32) },
            { "password", Convert.ToBase64String(Enumerable.Repeat((byte)255, 20).ToArray()) },
            { "expires_in", 90 }
        };
    }

    /// <summary>
    /// Every call starts from a fresh valid grant, so a rejection can only come from the replaced
    /// key. Parsing at 100 matches the valid case in Run.
    /// </summary>
    private static void Invalid(string key, object value) {
        Dictionary<string, object> grant = Grant();
        grant[key] = value;
        Check(PeerIce.Parse(grant, 100) == null, "Invalid grant field accepted: " + key);
    }

    private static FieldInfo Field(string name) {
        return typeof(PeerSession).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
    }

    private static void RelayPolicy() {
        // Trailing raddr and rport fields still pass, since only the first eight fields are
        // examined.
        Check(PeerIce.OffersRelay("a=candidate:1 1 UDP 16777215 203.0.113.10 " +
            "42000 typ relay"), "Valid IPv4 relay offer rejected");
        Check(PeerIce.OffersRelay("a=candidate:1 1 UDP 16777215 203.0.113.10 " +
            "42000 typ relay".Replace("203.0.113.10", "2001:db8::1")),
            "Valid IPv6 relay offer rejected");
        Check(PeerIce.OffersRelay("a=candidate:1 1 UDP 16777215 203.0.113.10 " +
            "42000 typ relay raddr 192.0.2.10 rport 50000"),
            "Related fields rejected");
        // Each variant breaks one rule: a non-relay type, TCP, component 2, a signed priority,
        // port 0, a port beyond 65535, a host name, "123" (which does not round-trip), bracketed
        // and zone-scoped IPv6, a 33-character foundation, '@' in the foundation, a non-candidate
        // attribute, null, text one character over the limit, and a valid line placed after 257
        // empty lines.
        string[] rejected = new[] {
            "a=candidate:1 1 UDP 16777215 203.0.113.10 42000 typ relay"
                .Replace("typ relay", "typ srflx"),
            "a=candidate:1 1 UDP 16777215 203.0.113.10 42000 typ relay"
                .Replace("UDP", "TCP"),
            "a=candidate:1 1 UDP 16777215 203.0.113.10 42000 typ relay"
                .Replace(" 1 UDP", " 2 UDP"),
            "a=candidate:1 1 UDP 16777215 203.0.113.10 42000 typ relay"
                .Replace("16777215", "-1"),
            "a=candidate:1 1 UDP 16777215 203.0.113.10 42000 typ relay"
                .Replace("42000", "0"),
            "a=candidate:1 1 UDP 16777215 203.0.113.10 42000 typ relay"
                .Replace("42000", "99999"),
            "a=candidate:1 1 UDP 16777215 203.0.113.10 42000 typ relay"
                .Replace("203.0.113.10", "name.invalid"),
            "a=candidate:1 1 UDP 16777215 203.0.113.10 42000 typ relay"
                .Replace("203.0.113.10", "123"),
            "a=candidate:1 1 UDP 16777215 203.0.113.10 42000 typ relay"
                .Replace("203.0.113.10", "[::1]"),
            "a=candidate:1 1 UDP 16777215 203.0.113.10 42000 typ relay"
                .Replace("203.0.113.10", "fe80::1%1"),
            "a=candidate:1 1 UDP 16777215 203.0.113.10 42000 typ relay"
                .Replace("candidate:1", "candidate:" + new string('a', 33)),
            "a=candidate:1 1 UDP 16777215 203.0.113.10 42000 typ relay"
                .Replace("candidate:1", "candidate:bad@"),
            "a=ice-pwd:relay",
            null,
            new string('x', 12000 + 1),
            new string('\n', 256 + 1) +
                "a=candidate:1 1 UDP 16777215 203.0.113.10 42000 typ relay"
        };
        foreach (string offer in rejected)
            Check(!PeerIce.OffersRelay(offer), "Malformed/non-UDP relay candidate accepted");

        // These checks require a 300-second per-peer window. Arm succeeds once and returns false
        // for repeats inside the window. Active holds at 299.999 and ends at 300, and arming is
        // allowed again once the window has lapsed.
        PeerRelayPolicy policy = new PeerRelayPolicy();
        Check(!policy.Active("peer", 0), "Initial peer was relay eligible");
        Check(policy.Arm("peer", 0) && policy.Active("peer", 0),
            "Direct failure did not arm relay");
        Check(!policy.Arm("peer", 1) && !policy.Arm("peer", 299.999),
            "Repeated failure received another quick retry");
        Check(policy.Active("peer", 299.999) && !policy.Active("peer", 300),
            "Relay window expiry differs");
        Check(policy.Arm("peer", 300) && !policy.Arm("peer", 301),
            "Renewed window quick retry unbounded");
        policy.Clear();
        Check(policy.Count == 0 && !policy.Active("peer", 301),
            "Session reset retained relay marker");
        // With 128 peers armed the table is full: a new peer is neither armed nor active, and no
        // existing entry is evicted. At 300 all entries have lapsed, and arming one peer must
        // leave a count of 1, so lapsed entries are expected to be reclaimed.
        for (int i = 0; i < 128; i++)
            Check(policy.Arm(i.ToString(), 0), "Bounded relay table rejected available slot");
        Check(policy.Count == 128 &&
            !policy.Arm("overflow", 1) && !policy.Active("overflow", 1),
            "Relay table grew past bound");
        Check(!policy.Arm("0", 1), "Full table evicted marker and rearmed quick retry");
        Check(policy.Arm("overflow", 300) && policy.Count == 1,
            "Expired relay table was not reclaimed");
    }

    internal static void Run(string root) {
        Directory.CreateDirectory(root);
        checks = 0;
        try {
            RelayPolicy();
            // A serialize and deserialize round trip lets the parser see the dictionary and boxed
            // int values that JavaScriptSerializer produces, not the hand-built dictionary.
            JavaScriptSerializer decoder = new JavaScriptSerializer();
            Dictionary<string, object> valid = Grant();
            string json = decoder.Serialize(valid);
            PeerIce parsed = PeerIce.Parse(decoder.DeserializeObject(json), 100);
            Check(parsed != null, "Valid optional grant rejected");
            string uri = parsed.UriAt(100);
            // EscapeDataString turns the colon after the digits into %3A, and the password's '/'
            // and '=' become %2F and %3D, so the raw password never appears in the URI.
            Check(uri.StartsWith("turn:1792843200%3A", StringComparison.Ordinal) &&
                uri.EndsWith("@relay-host.example:3480?transport=udp", StringComparison.Ordinal),
                "REST URI endpoint/username encoding differs");
            Check(uri.Contains("%2F") && uri.Contains("%3D") &&
                !uri.Contains((string)valid["password"]),
                "Base64 delimiters not escaped");
            // Parsed at 100 with expires_in 90, the deadline is 190.
            Check(parsed.UriAt(189.999) != null && parsed.UriAt(190) == null &&
                parsed.UriAt(200) == null, "Grant not expired at monotonic deadline");
            // PeerIce has no ToString override, so the default returns only the type name and no
            // credential.
            Check(parsed.ToString() == "PeerIce", "Grant default text exposes credentials");

            Check(PeerIce.Parse(null, 100) == null && PeerIce.Parse("not a grant", 100) == null &&
                PeerIce.Parse(new object[] { }, 100) == null,
                "Non-object optional grant accepted");
            Check(PeerIce.Parse(Grant(), double.NaN) == null &&
                PeerIce.Parse(Grant(), double.PositiveInfinity) == null,
                "Invalid clock accepted");
            // Types must match exactly: a bool, string, double or long carrying the right value is
            // refused like a wrong value. The host comparison is case-sensitive.
            Invalid("version", 2);
            Invalid("version", true);
            Invalid("version", "1");
            Invalid("version", 1.0);
            Invalid("host", "RELAY-HOST.example");
            Invalid("host", "relay-host.example.attacker.invalid");
            Invalid("host", "127.0.0.1");
            Invalid("host", null);
            Invalid("port", 3478);
            Invalid("port", "3480");
            Invalid("port", 3480L);
            Invalid("expires_in", 0);
            Invalid("expires_in", -1);
            Invalid("expires_in", 91);
            Invalid("expires_in", 90.0);
            Invalid("expires_in", "90");
            Invalid("expires_in", null);
            Invalid("username", new string('x', 500));
            Invalid("username", "1792843200:" + new string('A', 32));
            // 11 + 31 + 1 keeps the length at 43, so only the \z anchor refuses the newline.
            Invalid("username", "1792843200:" + new string('a', 31) + "\n");
            Invalid("username", "1792843200:" + new string('a', 31) + "@");
            Invalid("password", new string('x', 1024));
            // Twenty-eight slashes and the encoding of 21 zero bytes have the right length but
            // decode to 21 bytes. Replacing '=' with a space fails either at decoding or at the
            // re-encode comparison.
            Invalid("password", new string('/', 28));
            Invalid("password", Convert.ToBase64String(new byte[21]));
            Invalid("password", ((string)valid["password"]).Replace('=', ' '));
            Dictionary<string, object> missing = Grant();
            missing.Remove("password");
            Check(PeerIce.Parse(missing, 100) == null, "Missing field accepted");
            Dictionary<string, object> extra = Grant();
            extra["uri"] = "turn:untrusted.invalid";
            Check(PeerIce.Parse(extra, 100) == null, "Unexpected field accepted");

            // A join without turn must still deserialize with turn null. One that carries the
            // serialized grant must keep stun and lease unchanged and yield a grant that parses.
            PeerJoin oldJoin = decoder.Deserialize<PeerJoin>("{\"session\":\"" +
                new string('b', 32) + "\",\"stun\":\"stun:relay-host.example:3478\"," +
                "\"lease\":25}");
            Check(oldJoin.lease == 25 && oldJoin.turn == null, "Old join incompatible");
            PeerJoin newJoin = decoder.Deserialize<PeerJoin>("{\"session\":\"" +
                new string('b', 32) + "\",\"stun\":\"stun:relay-host.example:3478\"," +
                "\"lease\":25,\"turn\":" + json + "}");
            Check(newJoin.stun == oldJoin.stun && newJoin.lease == 25 &&
                PeerIce.Parse(newJoin.turn, 100) != null,
                "Optional join grant changed mandatory contract");
            PeerPoll newPoll = decoder.Deserialize<PeerPoll>("{\"lease\":25,\"peers\":[]," +
                "\"signals\":[],\"connected\":[],\"turn\":" + json + "}");
            Check(newPoll.lease == 25 && newPoll.peers.Length == 0 &&
                PeerIce.Parse(newPoll.turn, 100) != null, "Optional poll grant incompatible");
            // Each malformed turn value, including a number too large for an int, must leave lease
            // readable and make Parse return null.
            foreach (string malformed in new[] { "false", "[]", "\"invalid\"",
                "{\"version\":99999999999999}" }) {
                PeerJoin join = decoder.Deserialize<PeerJoin>("{\"lease\":25,\"turn\":" +
                    malformed + "}");
                Check(join.lease == 25 && PeerIce.Parse(join.turn, 100) == null,
                    "Malformed optional grant broke direct response");
            }

            // GetUninitializedObject skips the constructor, so every field not set here keeps its
            // default. trace is pointed at the events list to capture what RefreshIce reports.
            PeerSession session = (PeerSession)FormatterServices.GetUninitializedObject(
                typeof(PeerSession));
            List<string> events = new List<string>();
            Field("trace").SetValue(session, new Action<string>(events.Add));
            MethodInfo refresh = typeof(PeerSession).GetMethod("RefreshIce",
                BindingFlags.Instance | BindingFlags.NonPublic);
            // Expected refresh rules: a valid grant installs an instance, and null keeps a
            // still-valid one. Another valid grant replaces it with a new instance, and an invalid
            // dictionary clears it.
            refresh.Invoke(session, new object[] { Grant() });
            object first = Field("ice").GetValue(session);
            Check(first != null, "New grant not installed");
            refresh.Invoke(session, new object[] { null });
            Check(object.ReferenceEquals(first, Field("ice").GetValue(session)),
                "Absent poll unnecessarily discarded valid grant");
            refresh.Invoke(session, new object[] { Grant() });
            Check(Field("ice").GetValue(session) != null &&
                !object.ReferenceEquals(first, Field("ice").GetValue(session)),
                "Poll did not refresh grant for future wires");
            refresh.Invoke(session, new object[] {
                new Dictionary<string, object>() });
            Check(Field("ice").GetValue(session) == null, "Invalid grant retained");
            // Parsed at Now minus 100 with a 90-second life, this grant's deadline is 10 seconds
            // in the past, so a null refresh must drop it.
            Field("ice").SetValue(session, PeerIce.Parse(Grant(), PeerSession.Now - 100));
            refresh.Invoke(session, new object[] { null });
            Check(Field("ice").GetValue(session) == null,
                "Expired cached grant retained");
            // Trace output may only be the two fixed labels. They are then written through
            // PeerDiagnostics, and the log is searched for the username, password, host and turn:
            // scheme.
            Check(events.All(e => e == "relay_grant_available" ||
                e == "relay_grant_unavailable"),
                "Grant trace contains arbitrary data");
            foreach (string value in events)
                PeerDiagnostics.Record(root, "rfad", value);
            string log = File.ReadAllText(Path.Combine(root, "exchange.log"));
            Check(!log.Contains((string)valid["username"]) &&
                !log.Contains((string)valid["password"]) &&
                !log.Contains(PeerIce.Host) && !log.Contains("turn:"),
                "Credential/endpoint log disclosure");
            File.WriteAllText(Path.Combine(root, "peer-ice-tests.txt"), "PASS " +
                checks + " checks: optional old/new broker contract, " +
                "strict grant bounds, expiry/refresh, safe direct fallback on invalid grant, " +
                "URI encoding and diagnostic privacy.\n");
        } catch (Exception error) {
            // Only the exception type name is written, so assertion labels stay out of the report.
            // Rethrowing passes the failure on to the caller.
            File.WriteAllText(Path.Combine(root, "peer-ice-tests.txt"),
                "FAIL " + checks + " checks: " + error.GetType().Name + "\n");
            throw;
        }
    }
}
