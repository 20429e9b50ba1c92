using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Microsoft.Win32;

internal sealed class RfadGraphicsOptions {
    /// <summary>
    /// Minus one appears to mean no level chosen, here and for the other level fields.
    /// </summary>
    public int Preset = -1;
    public int FpsLimit = 60;
    public bool FrameGeneration;
    public bool VSync;
    public int Shadows = -1;
    public int Grass = -1;
    public int ViewDistance = -1;
    public string Resolution = "1920x1080";
    public string DisplayMode = "borderless";
    public bool EnbEnabled = true;
    public string EnbStyle;
    /// <summary>
    /// Null is a third state, distinct from true and false.
    /// </summary>
    public bool? BrightNights;

    /// <summary>
    /// MemberwiseClone is a shallow copy; the strings and nullable fields are immutable, so edits
    /// to the copy never reach the original.
    /// </summary>
    public RfadGraphicsOptions Clone() { return (RfadGraphicsOptions)MemberwiseClone(); }
}

internal sealed class RfadGraphicsCapabilities {
    public bool DisplayTweaks;
    public bool Enb;
    public bool FrameGeneration;
    public string FrameGenerationNote;
    public string DisplayProvider;
}

internal sealed class RfadGraphicsSnapshot {
    public string Profile;
    public string Summary;
    public RfadGraphicsOptions Options;
    public RfadGraphicsCapabilities Capabilities;
    public bool CanRestore;
}

internal sealed class RfadGraphicsFile {
    public string Path;
    public byte[] Before;
    public byte[] After;
}

internal sealed class RfadGraphicsPlan {
    public string Root, Profile;
    public RfadGraphicsOptions Options;
    public RfadGraphicsCapabilities Capabilities;
    public List<RfadGraphicsFile> Files = new List<RfadGraphicsFile>();
    /// <summary>
    /// Keys compare without case, so two paths differing only in letter case share one entry,
    /// matching Windows file name rules.
    /// </summary>
    internal Dictionary<string, byte[]> Observed = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
    internal Action ValidateEnvironment;
}

internal sealed class RfadGraphicsBackupRow {
    public string Path, BeforeHash, AfterHash;
    public bool Existed, AfterExists;
    public int Bytes;
}

internal sealed class RfadGraphicsBackup {
    /// <summary>
    /// Version of the backup record layout.
    /// </summary>
    public int Format = 1;
    public string Profile, Created;
    public List<RfadGraphicsBackupRow> Files = new List<RfadGraphicsBackupRow>();
}
