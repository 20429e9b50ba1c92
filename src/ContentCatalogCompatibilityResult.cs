/// <summary>
/// Immutable pair of a status string and an optional backup path.
/// </summary>
internal sealed class ContentCatalogCompatibilityResult { public readonly string Status, BackupPath; public ContentCatalogCompatibilityResult(string status, string backup = null) { Status = status; BackupPath = backup; } }
