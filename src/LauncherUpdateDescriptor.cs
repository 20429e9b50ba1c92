/*
 * Plain data types for the self-update flow: the signed descriptor and the envelope carrying it,
 * the environment LauncherSelfUpdate runs against, and the plan and result Prepare returns.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

internal sealed class LauncherUpdateDescriptor
{
    /// <summary>
    /// Decode requires Format 1, Sequence at least 1 and Bytes between 1024 and 128 MiB.
    /// </summary>
    public int Format;
    public string Product;
    public string Purpose;
    public string Channel;
    public string Version;
    public string Sha256;
    public string Url;
    public long Sequence;
    public long Bytes;
}

internal sealed class LauncherUpdateEnvelope
{
    /// <summary>
    /// Both fields are base64, and Signature is an RSA SHA-256 signature over the decoded Payload
    /// bytes.
    /// </summary>
    public string Payload;
    public string Signature;
}

internal sealed class LauncherUpdateEnvironment
{
    public string CurrentExecutable;
    public string CacheRoot;
    public string PublicKey;
    public Uri Endpoint;
    public ILauncherUpdateTransport Transport;
    public Func<ProcessStartInfo, bool> StartProcess;
    /// <summary>
    /// When set, replaces the file version of CurrentExecutable in Prepare and Check.
    /// </summary>
    internal Version CurrentVersionOverride;
}

internal sealed class LauncherUpdatePlan
{
    internal readonly LauncherUpdateEnvironment Environment;
    internal readonly LauncherUpdateDescriptor Descriptor;
    public readonly string Root, Executable, Hash, Version;
    public bool FullVerification;
    public bool InstallAfterCheck;
    public bool CollectionsOnly;
    /// <summary>
    /// An empty Source is passed as an empty quoted argument and read back as no source.
    /// </summary>
    public string Source = "";
    internal LauncherUpdatePlan(LauncherUpdateEnvironment env, LauncherUpdateDescriptor descriptor, string root, string executable)
    {
        Environment = env; Descriptor = descriptor; Root = root; Executable = executable; Hash = descriptor.Sha256; Version = descriptor.Version;
    }
}

internal sealed class LauncherUpdateResult
{
    public readonly LauncherUpdatePlan Plan;
    public readonly string Notice;
    /// <summary>
    /// A plan exists only when a newer signed launcher was prepared and verified.
    /// </summary>
    public bool RestartRequired { get { return Plan != null; } }
    internal LauncherUpdateResult(LauncherUpdatePlan plan, string notice) { Plan = plan; Notice = notice ?? ""; }
}
