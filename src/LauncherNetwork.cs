/*
 * Retries network work and sorts failures into ones worth repeating and final ones. Retry runs the
 * delegate for up to three attempts. Transient looks through the exception chain, using
 * HttpStatusOf, Web and Socket, and decides whether to try again. After the third transient
 * failure the error is wrapped in a LauncherNetworkException, which records the transport status
 * and HTTP code. Transient never treats a LauncherNetworkException as retryable, so an outer Retry
 * around an inner one rethrows it at once.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

internal sealed class LauncherNetworkException : IOException {
    internal readonly string Operation;
    internal readonly string Transport;
    internal readonly int Attempts;
    internal readonly int HttpStatus;
    /// <summary>
    /// Operations whose name starts with "access/" (ordinal match) get the access-server message.
    /// Every other operation, including a null one, gets the general message saying downloaded
    /// files were kept.
    /// </summary>
    internal LauncherNetworkException(string operation, int attempts, Exception cause)
        : base(operation != null && operation.StartsWith("access/", StringComparison.Ordinal)
            ? "Не удалось связаться с сервером доступа после " + attempts + " попыток. Повтори позже."
            : "Не удалось связаться с сервером после " + attempts + " попыток. Скачанные файлы сохранены; повтори позже.", cause) {
        Operation = operation;
        Attempts = attempts;
        var web = LauncherNetwork.Web(cause); var socket = LauncherNetwork.Socket(cause);
        // Uses the WebException status name if one is found, then the socket error code name, and
        // "stream-interrupted" when neither is within the first 8 causes.
        Transport = web != null ? web.Status.ToString() : socket != null ? socket.SocketErrorCode.ToString() : "stream-interrupted";
        HttpStatus = LauncherNetwork.HttpStatusOf(cause);
    }
}

internal static class LauncherNetwork {
    internal static WebException Web(Exception error) {
        // Looks at most 8 levels deep, counting the error itself, and returns the first match.
        for (int depth = 0; error != null && depth < 8; depth++, error = error.InnerException) {
            var web = error as WebException; if (web != null) return web;
        }
        return null;
    }
    internal static SocketException Socket(Exception error) {
        for (int depth = 0; error != null && depth < 8; depth++, error = error.InnerException) {
            var socket = error as SocketException; if (socket != null) return socket;
        }
        return null;
    }
    internal static int HttpStatusOf(Exception error) {
        for (int depth = 0; error != null && depth < 8; depth++, error = error.InnerException) {
            // AccessRequestException is tested before WebException at each level. The first
            // WebException found ends the search, giving 0 when it carries no HttpWebResponse or
            // its status can no longer be read.
            var access = error as AccessRequestException; if (access != null) return access.HttpStatus;
            var web = error as WebException; if (web != null) {
                var response = web.Response as HttpWebResponse; if (response == null) return 0;
                try { return (int)response.StatusCode; } catch (ObjectDisposedException) { return 0; }
            }
        }
        return 0;
    }
    internal static bool Transient(Exception error) {
        if (error is LauncherNetworkException) return false;
        int status = HttpStatusOf(error);
        if (status == 408 || status == 429 || status == 500 || status == 502 ||
            status == 503 || status == 504) return true;
        // Any other nonzero status, such as 404, is final and the transport is not examined.
        if (status != 0) return false;
        var web = Web(error);
        if (web == null) {
            var socket = Socket(error);
            if (socket == null) return false;
            switch (socket.SocketErrorCode) {
            case SocketError.NetworkDown: case SocketError.NetworkUnreachable:
            case SocketError.NetworkReset: case SocketError.ConnectionAborted:
            case SocketError.ConnectionReset: case SocketError.Shutdown:
            case SocketError.TimedOut: case SocketError.HostDown:
            case SocketError.HostUnreachable: return true;
            default: return false;
            }
        }
        switch (web.Status) {
        case WebExceptionStatus.NameResolutionFailure: case WebExceptionStatus.ConnectFailure:
        case WebExceptionStatus.ReceiveFailure: case WebExceptionStatus.SendFailure:
        case WebExceptionStatus.ConnectionClosed: case WebExceptionStatus.KeepAliveFailure:
        case WebExceptionStatus.Timeout: return true;
        default: return false;
        }
    }
    internal static T Retry<T>(string operation, CancellationToken stop, Func<T> work)
    { return Retry(operation, stop, work, null); }
    /// <summary>
    /// With the default delays, a 503 on attempt 1 waits 500 ms and a timeout on attempt 2 waits
    /// 1500 ms. A third transient failure throws with Attempts = 3. Cancellation is checked before
    /// each attempt and after each failure, so a cancel wins over wrapping. A custom wait receives
    /// the attempt number and the token.
    /// </summary>
    internal static T Retry<T>(string operation, CancellationToken stop, Func<T> work,
        Action<int, CancellationToken> wait) {
        for (int attempt = 1; ; attempt++) {
            stop.ThrowIfCancellationRequested();
            try { return work(); }
            catch (Exception error) {
                stop.ThrowIfCancellationRequested();
                // A bare throw rethrows the non-transient error with its original stack.
                if (!Transient(error)) throw;
                if (attempt >= 3) throw new LauncherNetworkException(operation, attempt, error);
                if (wait != null) wait(attempt, stop);
                else if (stop.WaitHandle.WaitOne(attempt == 1 ? 500 : 1500)) stop.ThrowIfCancellationRequested();
            }
        }
    }
}
