/*
 * Tracks up to four pending relay ids with time deadlines, merges them into a capped request list,
 * and keeps or drops them by the confirmations that come back. An added id becomes due two seconds
 * later and expires after twenty-five; most calls first prune expired entries, and a disabled flag
 * clears them all. Due and Reserved count only entries that Confirm has marked valid.
 */
using System;
using System.Collections.Generic;
using System.Linq;

sealed class PeerRelayPending
{
    sealed class Entry
    {
        /// <summary>
        /// Due and Expires are set on Add; ValidUntil stays zero until Confirm sets it, so an
        /// unconfirmed entry is not reported as due or reserved.
        /// </summary>
        internal double Due, Expires, ValidUntil;
    }
    readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();
    internal int Count { get { return entries.Count; } }
    void Prune(double now, bool enabled = true)
    {
        if (!enabled)
        {
            Clear();
            return;
        }
        foreach (var id in entries.Where(p => p.Value.Expires <= now).Select(p => p.Key).ToArray())
            entries.Remove(id);
    }
    internal bool Add(string id, double now)
    {
        Prune(now);
        // Rejects duplicates and caps pending ids at four.
        if (entries.ContainsKey(id) || entries.Count >= 4)
            return false;
        entries.Add(id, new Entry { Due = now + 2.0, Expires = now + 25.0 });
        return true;
    }
    internal string[] Wanted(IEnumerable<string> current, double now, bool enabled)
    {
        Prune(now, enabled);
        // Current ids come first, so pending ids only fill slots left of the eight.
        return current.Concat(entries.Keys).Distinct().Take(8).ToArray();
    }
    internal void Confirm(IEnumerable<string> requested,
        IEnumerable<string> confirmed, double now, bool enabled)
    {
        Prune(now, enabled);
        var asked = new HashSet<string>(requested);
        var ok = new HashSet<string>(confirmed);
        foreach (var id in entries.Keys.ToArray())
        {
            // Ids outside this request are untouched; requested but unconfirmed ones are dropped.
            if (!asked.Contains(id)) continue;
            if (!ok.Contains(id)) entries.Remove(id);
            else entries[id].ValidUntil = now + 25.0;
        }
    }
    internal string[] Due(double now)
    {
        Prune(now);
        return entries.Where(p => p.Value.Due <= now &&
            p.Value.ValidUntil > now).OrderBy(p => p.Value.Due)
            .Select(p => p.Key).ToArray();
    }
    internal int Reserved(double now)
    {
        Prune(now);
        return entries.Count(p => p.Value.ValidUntil > now);
    }
    internal double NextFuture(double now)
    {
        Prune(now);
        return entries.Values.Where(p => p.Due > now)
            .Select(p => p.Due).DefaultIfEmpty(double.MaxValue).Min();
    }
    internal void Remove(string id) { entries.Remove(id); }
    internal void Clear() { entries.Clear(); }
}
