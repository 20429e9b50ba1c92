/*
 * Plain data shapes for snapshot manifests, restore-point listings and diagnostic results;
 * RestorePoint and DiagnosticResult add only display text.
 */
using System;
using System.Collections.Generic;

internal sealed class SnapshotEntry {
    public string Path;
    public string Hash;
    public long Size;
}
internal sealed class SnapshotManifest {
    public int Format = 1;
    public string Profile;
    public string Created;
    public string Release = "2.3";
    public string Label;
    public List<SnapshotEntry> Files = new List<SnapshotEntry>();
}
internal sealed class RestorePoint {
    public string File;
    public string Profile;
    public string Label;
    public string Created;
    public override string ToString() {
        DateTime d;
        // A Created value that doesn't parse as a date is shown as it is.
        string when = DateTime.TryParse(Created, out d) ? d.ToString("dd.MM.yyyy HH:mm") : Created;
        return when + " · " + Label;
    }
}
internal sealed class DiagnosticResult {
    public int Errors;
    public int Warnings;
    public string Text;
    public string Summary {
        get {
            // Errors take precedence; warnings are reported only when there are no errors.
            if (Errors > 0) return "Требует внимания: " + Errors + " ошибок";
            return Warnings > 0 ? "Проверено · замечаний: " + Warnings : "Проверка пройдена";
        }
    }
}
