using System;
using System.Linq;

internal static partial class PeerRelayTests
{
    /// <summary>
    /// PeerRelayPending on its own, with no wires: the four-entry bound, due time only after
    /// confirmation, expiry, the Wanted list and what Confirm keeps.
    /// </summary>
    static object PendingRelayPolicy()
    {
        var pending = new PeerRelayPending();
        string[] ids = Enumerable.Range(1, 6).Select(n => n.ToString("x32")).ToArray();
        const double now = 100;
        for (int n = 0; n < 4; n++)
            Check(pending.Add(ids[n], now), "pending_accepts_four");
        Check(!pending.Add(ids[0], now) && !pending.Add(ids[4], now) && pending.Count == 4,
            "pending_refuses_duplicate_and_fifth");
        Check(pending.Due(now + 2).Length == 0 && pending.Reserved(now) == 0,
            "unconfirmed_entry_never_due_or_reserved");
        Check(pending.NextFuture(now) == now + 2, "next_future_is_due_time");
        // The first three are asked for; the first two are confirmed, so the third is dropped
        // and the unasked fourth stays.
        pending.Confirm(ids.Take(3), ids.Take(2), now, true);
        Check(pending.Count == 3 && pending.Reserved(now) == 2, "confirm_drops_unconfirmed_keeps_unasked");
        Check(pending.Due(now + 1.9).Length == 0 && pending.Due(now + 2).SequenceEqual(ids.Take(2)),
            "confirmed_entry_due_after_two_seconds");
        Check(pending.NextFuture(now + 2) == double.MaxValue, "no_future_due_left");
        string[] current = ids.Skip(1).Take(1).Concat(Enumerable.Range(10, 6).Select(n => n.ToString("x32"))).ToArray();
        // Seven current ids (one of them pending) leave one slot, which the first pending id takes.
        string[] wanted = pending.Wanted(current, now, true);
        Check(wanted.Length == 8 && wanted.Take(current.Length).SequenceEqual(current)
            && wanted.Contains(ids[0]) && !wanted.Contains(ids[3]), "wanted_current_first_capped_at_eight");
        Check(pending.Count == 3 && pending.Due(now + 25).Length == 0 && pending.Count == 0,
            "pending_expires_after_twenty_five_seconds");
        pending.Add(ids[5], now);
        Check(pending.Wanted(new string[0], now, false).Length == 0 && pending.Count == 0,
            "disabled_clears_pending");
        return new { scenario = "pending_relay_bounds_and_authorization", ok = true, maximum = 4,
            dueSeconds = 2, expirySeconds = 25, wanted = 8 };
    }
}
