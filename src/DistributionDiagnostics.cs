/*
 * Gathers what is needed to describe a failed or unusual update and packs it into a zip. Failure
 * turns an exception chain into a DistributionFailure, picking up file-conflict and network
 * details from nested exceptions. RuntimeFile reports the presence, size and hash of one file
 * under the game root. Export combines these with the plan, the selected profile and the client
 * identity into report.json plus small profile lists. The archive is built in memory and written
 * to the destination only once it is complete.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;

/// <summary>
/// One row of the runtime file list in report.json. RuntimeFile sets Status to missing, present,
/// size-limit or unavailable, and fills Hash only for present.
/// </summary>
internal sealed class DistributionRuntimeFile
{
    public string Path, Hash, Status;
    public long Size;
}

/// <summary>
/// Path holds the location relative to the target root with forward slashes, or the text
/// outside-target.
/// </summary>
internal sealed class DistributionFailureFile
{
    public string Path, ExpectedHash, ObservedHash;
    public long ObservedSize;
    public bool ExpectedExists, ActualExists;
}

/// <summary>
/// The network fields keep their default values unless a LauncherNetworkException appears in the
/// chain.
/// </summary>
internal sealed class DistributionFailure
{
    public string TimeUtc, Phase, Type, Transport, Operation;
    public int Attempts, HttpStatus;
    public DistributionFailureFile File;
}

internal sealed class DistributionClientIdentity
{
    public string Version, Hash;
    public long Size;
}

internal static class DistributionDiagnostics
{
    /// <summary>
    /// Computed once per process, on first use, from the running assembly file. Files over 100 MiB
    /// get a null Hash, so building a report never hashes a very large executable.
    /// </summary>
    private static readonly Lazy<DistributionClientIdentity> Identity = new Lazy<DistributionClientIdentity>(delegate
    {
        string path = Assembly.GetExecutingAssembly().Location;
        FileInfo file = new FileInfo(path);
        return new DistributionClientIdentity
        {
            // Only an explicit FileVersion emitted by the publisher is release identity.
            Version = System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileVersion,
            Size = file.Length,
            Hash = file.Length <= 104857600 ? DistributionProtocol.FileHash(path) : null
        };
    });

    /// <summary>
    /// Removes the extended-length prefix so the path can be compared with the root:
    /// \\?\UNC\srv\share becomes \\srv\share and \\?\C:\x becomes C:\x. The UNC form is checked
    /// first because it also starts with \\?\.
    /// </summary>
    private static string PlainPath(string path)
    {
        if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
            return @"\\" + path.Substring(8);
        if (path.StartsWith(@"\\?\", StringComparison.Ordinal))
            return path.Substring(4);
        return path;
    }

    /// <summary>
    /// Type records the outermost exception, and the loop then walks at most 12 levels of
    /// InnerException. Matches are assigned unconditionally, so when several nested exceptions of
    /// one kind exist, the deepest one within the limit wins.
    /// </summary>
    internal static DistributionFailure Failure(string root, string phase, Exception error)
    {
        DistributionFailure failure = new DistributionFailure { TimeUtc = DateTime.UtcNow.ToString("o"), Phase = phase, Type = error.GetType().Name };
        for (int depth = 0; error != null && depth < 12; depth++, error = error.InnerException)
        {
            DistributionFileConflictException conflict = error as DistributionFileConflictException;
            if (conflict != null)
            {
                // The root gets exactly one trailing backslash. With a root of C:\Game,
                // C:\Game\Data\a.bsa becomes Data/a.bsa, while C:\Game2\a.bsa does not match and
                // becomes outside-target.
                string path = System.IO.Path.GetFullPath(PlainPath(conflict.FilePath)), targetRoot = System.IO.Path.GetFullPath(PlainPath(root)).TrimEnd('\\') + "\\";
                failure.File = new DistributionFailureFile
                {
                    Path = path.StartsWith(targetRoot, StringComparison.OrdinalIgnoreCase) ? path.Substring(targetRoot.Length).Replace('\\', '/') : "outside-target",
                    ExpectedHash = conflict.ExpectedHash,
                    ObservedHash = conflict.ObservedHash,
                    ObservedSize = conflict.ObservedSize,
                    ExpectedExists = conflict.ExpectedHash != null,
                    ActualExists = conflict.ActualExists
                };
            }
            LauncherNetworkException network = error as LauncherNetworkException;
            if (network != null)
            {
                failure.Operation = network.Operation;
                failure.Attempts = network.Attempts;
                failure.Transport = network.Transport;
                failure.HttpStatus = network.HttpStatus;
            }
        }
        return failure;
    }

    /// <summary>
    /// Each entry is written as UTF-8 without a byte order mark.
    /// </summary>
    private static void Text(ZipArchive zip, string name, string value)
    {
        ZipArchiveEntry entry = zip.CreateEntry(name);
        using (StreamWriter writer = new StreamWriter(entry.Open(), new UTF8Encoding(false)))
            writer.Write(value);
    }

    /// <summary>
    /// Starts as missing. A file over 64 MiB is sized but marked size-limit and not hashed. IO and
    /// access errors turn the status into unavailable instead of failing the whole report.
    /// </summary>
    internal static DistributionRuntimeFile RuntimeFile(string root, string relative)
    {
        DistributionRuntimeFile file = new DistributionRuntimeFile { Path = relative, Status = "missing" };
        try
        {
            string path = DistributionProtocol.SafePath(root, relative, true);
            if (File.Exists(path))
            {
                file.Size = new FileInfo(path).Length;
                file.Status = file.Size <= 67108864 ? "present" : "size-limit";
                if (file.Status == "present")
                    file.Hash = DistributionProtocol.FileHash(path);
            }
        }
        catch (IOException) { file.Status = "unavailable"; }
        catch (UnauthorizedAccessException) { file.Status = "unavailable"; }
        return file;
    }

    /// <summary>
    /// Overload for reports that have no failure record.
    /// </summary>
    internal static void Export(string root, DistributionPlan plan, string issue, string destination)
    {
        Export(root, plan, issue, destination, null);
    }

    /// <summary>
    /// A null plan is allowed; every plan-derived field then becomes null, zero or an empty list.
    /// </summary>
    internal static void Export(string root, DistributionPlan plan, string issue, string destination, DistributionFailure failure)
    {
        string selected = DistributionProfiles.Selected(root);
        // The fixed list of runtime files is checked under root, one RuntimeFile call each.
        DistributionRuntimeFile[] runtime = new[] { "winhttp.dll", "version.dll", "KiLoader.dll", "d3dx9_42.dll", "bink2w64.dll", "SkyrimSE.exe", "skse64_loader.exe", "MO2/ModOrganizer.exe" }.Select(p => DistributionDiagnostics.RuntimeFile(root, p)).ToArray();
        using (MemoryStream buffer = new MemoryStream())
        {
            // leaveOpen is true because disposing the archive writes the zip directory into
            // buffer. The bytes are copied out only after this using block ends; copying earlier
            // would give a truncated zip.
            using (ZipArchive archive = new ZipArchive(buffer, ZipArchiveMode.Create, true))
            {
                Text(archive, "report.json", DistributionProtocol.Json.Serialize(new
                {
                    Format = 3,
                    createdUtc = DateTime.UtcNow.ToString("o"),
                    Client = DistributionDiagnostics.Identity.Value,
                    failure,
                    selectedProfile = selected,
                    selectedProfileValid = DistributionSetup.UsableProfile(root, selected),
                    newGame = plan != null && plan.NewGame,
                    remoteVersion = plan == null ? null : plan.Release.Version,
                    Issue = issue,
                    runtimeFiles = runtime,
                    notInInstalledMaterial = plan == null ? new string[0] : plan.ArchivedUnknown.ToArray(),
                    alreadyCurrent = plan == null ? 0 : plan.Unchanged,
                    Changes = plan == null ? 0 : plan.Changes.Count,
                    downloadBytes = plan == null ? 0 : plan.DownloadBytes,
                    stageBytes = plan == null ? 0 : plan.StageBytes,
                    AlreadyCurrentAtCommit = plan == null ? null : new { Files = plan.PreflightAlreadyCurrentFiles, Bytes = plan.PreflightAlreadyCurrentBytes },
                    StagedRecovery = plan == null ? null : new { Attempts = plan.StagedRepairAttempts, Completed = plan.StagedRepairCompleted, LastHash = plan.StagedRepairLastHash, State = plan.StagedRepairState }
                }));
                // Profile files are read only when the selected name passes ValidName, because the
                // name becomes part of a path. Each of the three lists is copied only if it exists
                // and is at most 1 MiB.
                if (DistributionProfiles.ValidName(selected))
                {
                    foreach (string name in new[] { "modlist.txt", "plugins.txt", "loadorder.txt" })
                    {
                        string source = DistributionProtocol.SafePath(root, "MO2/profiles/" + selected + "/" + name, true);
                        if (File.Exists(source) && new FileInfo(source).Length <= 1048576)
                            Text(archive, "profile/" + name, File.ReadAllText(source));
                    }
                }
                Text(archive, "README.txt", "Сведения о проверке и списки модов выбранного профиля. Сохранения персонажа, настройки входа и коды доступа не включены.");
            }
            // An exception anywhere above leaves the destination untouched, because nothing is
            // written to it until this point.
            File.WriteAllBytes(destination, buffer.ToArray());
        }
    }
}
