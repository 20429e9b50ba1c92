/// <summary>
/// Decides whether a launch may start and exposes the answer as a status string; Busy is true for
/// every non-empty status. Begin opens a 45-second start window. Poll looks up eight process names
/// and passes the running ones to Observe, which picks the status by a fixed priority and refreshes
/// a 3-second settle window. Failed clears both windows and the status. Begin and Observe must get
/// times from the same clock, and Poll uses UTC.
/// </summary>
internal sealed class RfadSession
{
    public string Status { get; private set; }
    public bool Busy { get { return !string.IsNullOrEmpty(Status); } }
    /// <summary>
    /// End of the launch grace window; MinValue means no window is open.
    /// </summary>
    private System.DateTime startUntil = System.DateTime.MinValue;
    /// <summary>
    /// Set to three seconds after the last sighting of any watched process, so a short gap between
    /// handoffs still reads as busy.
    /// </summary>
    private System.DateTime settleUntil = System.DateTime.MinValue;

    public void Begin(System.DateTime now)
    {
        if (Busy)
        {
            throw new System.InvalidOperationException("RFAD уже запускается или работает.");
        }
        // Begin at 12:00:00 keeps the session busy until 12:00:45 unless the game process closes
        // the window sooner. At exactly 12:00:45 the strict comparison in Observe lets it go idle.
        startUntil = now.AddSeconds(45);
        Status = "Игра запускается…";
    }

    public void Failed()
    {
        // Calling this again changes nothing. The next Observe still turns busy if a watched
        // process is seen or the scan fails.
        startUntil = System.DateTime.MinValue;
        settleUntil = System.DateTime.MinValue;
        Status = null;
    }

    internal bool Observe(System.DateTime now, string[] names, bool failed)
    {
        string old = Status;
        // Every name matches ignoring case, so an upper-case process name still counts.
        bool game = System.Linq.Enumerable.Any(names,
            n => string.Equals(n, "SkyrimSE", System.StringComparison.OrdinalIgnoreCase));
        bool loader = System.Linq.Enumerable.Any(names,
            n => string.Equals(n, "skse64_loader", System.StringComparison.OrdinalIgnoreCase));
        bool mo2 = System.Linq.Enumerable.Any(names,
            n => string.Equals(n, "ModOrganizer", System.StringComparison.OrdinalIgnoreCase));
        bool updater = System.Linq.Enumerable.Any(names,
            n => string.Equals(n, "rfad-launcher", System.StringComparison.OrdinalIgnoreCase));
        bool tools = System.Linq.Enumerable.Any(names,
            n => System.Linq.Enumerable.Contains(
                new[] { "BethINI", "BodySlide x64", "BodySlide",
                        "Nemesis Unlimited Behavior Engine" },
                n, System.StringComparer.OrdinalIgnoreCase));
        // Any watched process pushes the settle deadline to 3 seconds past this scan.
        if (game || loader || mo2 || updater || tools)
        {
            settleUntil = now.AddSeconds(3);
        }
        // Priority order: game, failed scan, loader or open start window, organizer, updater,
        // tools, settle, idle. Seeing the game closes the start window, so exit waits only for the
        // settle time.
        if (game)
        {
            startUntil = System.DateTime.MinValue;
            Status = "Игра запущена";
        }
        else if (failed)
        {
            // A failed scan stays busy however much time passes, until a later scan succeeds.
            Status = "Не удалось проверить запущенные программы";
        }
        else if (loader || now < startUntil)
        {
            Status = "Игра запускается…";
        }
        else if (mo2)
        {
            Status = "Mod Organizer открыт";
        }
        else if (updater)
        {
            Status = "Обновление RFAD открыто";
        }
        else if (tools)
        {
            Status = "Инструмент настройки открыт";
        }
        else if (now < settleUntil)
        {
            // With the game seen at 10 s and nothing seen at 11 s, settle runs to 13 s: this
            // status shows at 11 s and idle follows at 13 s.
            Status = "Игра завершается…";
        }
        else
        {
            Status = null;
        }
        // True only when the status text changed, which lets a caller redraw only on change.
        return old != Status;
    }

    public bool Poll()
    {
        var snapshot = new System.Collections.Generic.List<string>();
        bool failed = false;
        foreach (string name in new[] { "SkyrimSE", "skse64_loader", "ModOrganizer", "rfad-launcher",
                                        "BethINI", "BodySlide x64", "BodySlide",
                                        "Nemesis Unlimited Behavior Engine" })
        {
            try
            {
                // Each match is disposed. A name running twice is added twice, which Observe's Any
                // checks ignore.
                foreach (System.Diagnostics.Process matching in
                         System.Diagnostics.Process.GetProcessesByName(name))
                {
                    using (matching)
                    {
                        // A process whose HasExited throws InvalidOperationException is skipped.
                        // Any other exception from the lookup or from HasExited reaches the outer
                        // catch.
                        try
                        {
                            if (!matching.HasExited)
                            {
                                snapshot.Add(name);
                            }
                        }
                        catch (System.InvalidOperationException) { }
                    }
                }
            }
            catch
            {
                // One failed lookup marks the whole scan failed, which keeps the session busy.
                failed = true;
            }
        }
        return Observe(System.DateTime.UtcNow, snapshot.ToArray(), failed);
    }
}
