/*
 * Data shapes read and written as JSON: compatibility metadata, the dodge description, per-source
 * checks, the integration report and the backup manifest. Public fields let JavaScriptSerializer
 * fill and emit them directly.
 */
using System.IO;
using System.Security.Cryptography;

internal sealed class RfadPelvarixSource {
    public string Plugin;
    public string Path;
    public string Hash;
}

/// <summary>
/// Deserialized from compatibility.json. RfadPelvarix.Metadata rejects any instance whose format,
/// product, hashes, sources or race keys differ from the expected set.
/// </summary>
internal sealed class RfadPelvarixMetadata {
    public int Format;
    public string Product;
    public string Revision;
    public string PatchHash;
    public string AppearancePlugin;
    public string DonorPlugin;
    public long PatchSize;
    public RfadPelvarixSource[] Sources;
    public string[] RaceKeys;
}

internal sealed class RfadPelvarixDodge {
    public int Format;
    public int ActionId;
    public int MainKey;
    public int MainAction;
    public string ActionName;
    public string DllHash;
    public string BaselineSettingsHash;
}

internal sealed class RfadPelvarixSourceCheck {
    public string Plugin;
    public string ExpectedPath;
    public string ActualPath;
    public string ExpectedHash;
    public string ActualHash;
    public string Status;
}

/// <summary>
/// Ready false comes with Problems set, and Changed is false in that case. The array fields start
/// empty rather than null so the report always serializes.
/// </summary>
internal sealed class RfadPelvarixReport {
    public bool Ready;
    public bool Changed;
    public string[] Problems = new string[0];
    public string[] Files = new string[0];
    public RfadPelvarixSourceCheck[] SourceChecks = new RfadPelvarixSourceCheck[0];
    public string[] NemesisWarnings = new string[0];
    public string RaceStatus;
    public string DodgeStatus;
    public string ParryStatus;
    public string CourierStatus;
    public string BackupDirectory;
}

/// <summary>
/// AfterHash is empty when the change deleted the file. BeforeHash is empty when Existed is false,
/// and then no copy file exists for that index.
/// </summary>
internal sealed class RfadPelvarixBackupEntry {
    public string Path;
    public string BeforeHash;
    public string AfterHash;
    public bool Existed;
}

internal sealed class RfadPelvarixBackup {
    public int Format;
    public string Product;
    public RfadPelvarixBackupEntry[] Files;
}
