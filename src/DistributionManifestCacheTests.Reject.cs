using System;

internal static partial class DistributionManifestCacheTests {
    /// <summary>
    /// Passes only when the action throws T (or a subclass); any other exception escapes unchanged.
    /// </summary>
    private static void Reject<T>(Action action, string message) where T : Exception {
        try { action(); } catch (T) { Check(true, message); return; }
        Check(false, message);
    }
}
