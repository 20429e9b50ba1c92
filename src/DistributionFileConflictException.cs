/*
 * Two IOException types raised during updates. The conflict carries the path, expected and
 * observed hashes, observed size and existence flag that DistributionDiagnostics.Failure copies
 * into a report; the interrupted exception marks a dropped transfer with a fixed message.
 */
using System.Windows.Controls;

internal sealed class DistributionFileConflictException : System.IO.IOException
{
    internal readonly string FilePath;
    internal readonly string ExpectedHash, ObservedHash;
    internal readonly long ObservedSize;
    internal readonly bool ActualExists;

    internal DistributionFileConflictException(string path, string expected, string observed, long size, bool exists)
        : base("Файл изменился во время обновления: " + path)
    {
        FilePath = path; ExpectedHash = expected; ObservedHash = observed; ObservedSize = size; ActualExists = exists;
    }
}

internal sealed class DistributionTransferInterruptedException : System.IO.IOException
{
    internal DistributionTransferInterruptedException() : base("Соединение прервано. Загрузка будет продолжена.") { }
}
