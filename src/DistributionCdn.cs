using System;
using System.IO;
using System.Net;
using System.Threading;

// Ranged GET of one pack slice. The origin may hand the range to a community mirror with a
// redirect; that single hop is followed only while peer help is allowed and only over HTTPS.
// Without it the origin's own answer goes back to the caller, which checks it.
internal static class DistributionCdn {
  public static DistributionDownloadResponse Open(Uri uri, long first, long last, CancellationToken stop, bool usePeer) {
    DistributionDownloadResponse origin = Send(uri, first, last, stop, false);
    int status = (int)origin.Response.StatusCode;
    if (!usePeer || status < 300 || status > 399 || status == 304) return origin;
    string location = origin.Response.Headers[HttpResponseHeader.Location];
    origin.Dispose();
    Uri mirror;
    if (String.IsNullOrEmpty(location) || !Uri.TryCreate(uri, location, out mirror) || mirror.Scheme != "https" || mirror.UserInfo.Length != 0) throw new DistributionCdnUnavailableException(null);
    try { return Send(mirror, first, last, stop, true); }
    catch (Exception ex) {
      stop.ThrowIfCancellationRequested();
      if (!CanFallback(ex)) throw;
      throw new DistributionCdnUnavailableException(ex);
    }
  }

  // Network failures and HTTP errors of a mirror send the next attempt back to the origin.
  public static bool CanFallback(Exception ex) {
    return ex is WebException || ex is IOException || LauncherNetwork.Socket(ex) != null;
  }

  static DistributionDownloadResponse Send(Uri uri, long first, long last, CancellationToken stop, bool redirected) {
    stop.ThrowIfCancellationRequested();
    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
    // Redirects, proxies and transparent decompression are off, so the stored bytes arrive exactly
    // as published.
    request.Proxy = null; request.AllowAutoRedirect = false; request.AutomaticDecompression = DecompressionMethods.None;
    request.Headers[HttpRequestHeader.AcceptEncoding] = "identity";
    request.Timeout = 30000; request.ReadWriteTimeout = 30000; request.UserAgent = "WelbeLio/2.3";
    request.ServicePoint.ConnectionLimit = Math.Max(request.ServicePoint.ConnectionLimit, 16);
    request.AddRange(first, last);
    AccessClient.Attach(request, stop);
    // The registration lives as long as the response, so a cancellation also aborts the body read.
    CancellationTokenRegistration registration = stop.Register(request.Abort);
    try { return new DistributionDownloadResponse((HttpWebResponse)request.GetResponse(), redirected, registration); }
    catch (Exception) {
      registration.Dispose();
      stop.ThrowIfCancellationRequested();
      throw;
    }
  }
}

internal sealed class DistributionDownloadResponse : IDisposable {
  public readonly HttpWebResponse Response;
  public readonly bool Redirected;
  readonly CancellationTokenRegistration registration;
  internal DistributionDownloadResponse(HttpWebResponse response, bool redirected, CancellationTokenRegistration registration) {
    Response = response; Redirected = redirected; this.registration = registration;
  }
  public void Dispose() {
    Response.Close();
    registration.Dispose();
  }
}

internal sealed class DistributionCdnUnavailableException : IOException {
  internal DistributionCdnUnavailableException(Exception inner) : base("Зеркало раздачи недоступно. Загрузка продолжится с основного сервера.", inner) { }
}
