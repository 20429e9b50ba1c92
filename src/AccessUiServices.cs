/*
 * Holds the access operations as replaceable delegates, each defaulting to the matching
 * AccessClient member, so callers can substitute any single operation.
 */
using System;
using System.Threading;

internal sealed class AccessUiServices
{
    internal Func<bool> Activated=delegate{return AccessClient.Activated;};
    internal Func<string> Summary=AccessClient.Summary;
    internal Action<string,CancellationToken> Activate=AccessClient.Activate;
    internal Func<CancellationToken,AccessDeviceStatus> Status=AccessClient.Status;
    internal Action<CancellationToken> Disconnect=AccessClient.Disconnect;
}
