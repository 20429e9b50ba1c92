/*
 * Checks how LauncherNetwork classifies and retries access failures whose HTTP response has
 * already been disposed. ClosedError produces these failures, and the status-code loop checks
 * which codes count as transient, directly and when wrapped. Retry is then driven through
 * recovery, exhaustion, denial and cancellation. The test ends with transport failures that carry
 * no HTTP status and with a raw WebException whose response was disposed.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

internal static class AccessResponseLifetimeTests
{
    private static void Check(bool ok, string message) { if (!ok) throw new Exception(message); }
    /// <summary>
    /// Reads the status while the response is open, then disposes it, so the exception keeps the
    /// code while its inner response is closed.
    /// </summary>
    private static AccessRequestException ClosedError(int status)
    {
        WebException raw = LauncherRecoveryTests.HttpError(status);
        using (HttpWebResponse response=(HttpWebResponse)raw.Response)
            return new AccessRequestException("Synthetic access failure",(int)response.StatusCode,"fixture",raw);
    }
    internal static void Run()
    {
        int[] statuses=new int[]{400,401,403,404,408,409,429,500,502,503,504,505};
        foreach(int status in statuses)
        {
            AccessRequestException closed=ClosedError(status);
            bool transient=status==408 || status==429 || status==500 || status==502 || status==503 || status==504;
            Check(LauncherNetwork.Transient(closed)==transient,"Closed response classification "+status);
            // Wrapping in an IOException checks that classification looks through the inner
            // exception chain.
            Check(LauncherNetwork.Transient(new IOException("wrapper",closed))==transient,"Wrapped response classification "+status);
            LauncherNetworkException diagnostic=new LauncherNetworkException("access/challenge",3,new IOException("wrapper",closed));
            Check(diagnostic.HttpStatus==status && diagnostic.Transport=="ProtocolError","Closed response diagnostics "+status);
            // A LauncherNetworkException marks exhausted retries, so it must not itself be
            // retried.
            Check(!LauncherNetwork.Transient(diagnostic),"Exhausted request replayed");
            Check(closed.Code=="fixture" && closed.Message=="Synthetic access failure","Access details lost");
        }
        int calls=0,waits=0;
        // Fails twice with 503 and succeeds on the third call; the wait delegate runs between
        // attempts, giving two waits.
        int value=LauncherNetwork.Retry<int>("access/challenge",CancellationToken.None,delegate{ if(++calls<3)throw ClosedError(503); return 42; },delegate(int number,CancellationToken token){waits++;});
        Check(value==42 && calls==3 && waits==2,"Closed 503 did not recover");
        calls=0;
        // A 429 that never clears is expected to stop after three calls and report both the
        // attempt count and the status.
        try{LauncherNetwork.Retry<int>("access/challenge",CancellationToken.None,delegate{++calls; throw ClosedError(429);},delegate(int number,CancellationToken token){});throw new Exception("Exhaustion not raised");}
        catch(LauncherNetworkException exception){Check(calls==3 && exception.Attempts==3 && exception.HttpStatus==429,"Exhaustion lost status");}
        AccessRequestException denied=ClosedError(403);
        calls=0;
        // A 403 is not transient, so Retry should rethrow the same instance after one call instead
        // of wrapping it.
        try{LauncherNetwork.Retry<int>("access/challenge",CancellationToken.None,delegate{++calls; throw denied;},delegate(int number,CancellationToken token){});throw new Exception("Denial not raised");}
        catch(AccessRequestException exception){Check(Object.ReferenceEquals(exception,denied) && calls==1,"Denial replaced or retried");}
        using(CancellationTokenSource stop=new CancellationTokenSource())
        {
            calls=0;
            // Cancelling inside the wait delegate must end Retry before a second call.
            try{LauncherNetwork.Retry<int>("access/challenge",stop.Token,delegate{++calls; throw ClosedError(503);},delegate(int number,CancellationToken token){stop.Cancel();});throw new Exception("Cancellation ignored");}
            catch(OperationCanceledException){Check(calls==1,"Cancelled access retried");}
        }
        // These are transport failures without an HTTP status; only Timeout and
        // NameResolutionFailure should count as transient.
        WebExceptionStatus[] blocked=new WebExceptionStatus[] {
            WebExceptionStatus.TrustFailure, WebExceptionStatus.SecureChannelFailure,
            WebExceptionStatus.Timeout, WebExceptionStatus.NameResolutionFailure };
        foreach(WebExceptionStatus status in blocked)
        {
            AccessRequestException transport=new AccessRequestException("Synthetic transport",0,"transport_unavailable",new WebException("transport",status));
            Check(LauncherNetwork.Transient(transport)==(status==WebExceptionStatus.Timeout || status==WebExceptionStatus.NameResolutionFailure),"Transport policy changed "+status);
            Check(new LauncherNetworkException("access/challenge",3,transport).HttpStatus==0,"Transport acquired HTTP status");
        }
        // No status is captured before disposal, so the response's code is treated as unknown: not
        // transient, and status 0.
        WebException closedRaw=LauncherRecoveryTests.HttpError(401);
        ((IDisposable)closedRaw.Response).Dispose();
        Check(!LauncherNetwork.Transient(closedRaw),"Disposed raw denial was replayed");
        Check(new LauncherNetworkException("collection/download",4,closedRaw).HttpStatus==0,"Unknown closed raw response should have no status");
    }
}
