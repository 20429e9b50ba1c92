/*
 * Runs one peer-to-peer data channel over a native WebRTC library and uses it to exchange content
 * blocks named by a 64-character hash. The constructor creates the peer connection and registers
 * callbacks. Offer or the incoming-channel callback attaches the single data channel, and
 * Description and RemoteDescription carry the signaling. Once the channel opens, Fetch sends a
 * request frame and waits on the sync monitor while Receive, on the native callback thread,
 * appends payload frames. Incoming requests are served by Serve on the thread pool. Failures
 * record the first reason and wake any waiting fetch, and Dispose tears everything down.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using Microsoft.Win32;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Interop;

internal sealed class PeerWire : IDisposable {
  /// <summary>
  /// Three locks: native guards calls that touch the connection or channel handles, sync guards the
  /// receive buffer and its flags and is the monitor Fetch waits on, and fetch allows one Fetch at
  /// a time.
  /// </summary>
  readonly object native = new object(), sync = new object(), fetch = new object();
  /// <summary>
  /// Native code calls back through these delegates, so they stay in fields and Dispose keeps them
  /// reachable until the connection is deleted.
  /// </summary>
  readonly PeerNative.State gather;
  readonly PeerNative.State state;
  readonly PeerNative.State incoming;
  readonly PeerNative.Event opened;
  readonly PeerNative.Event closed;
  readonly PeerNative.Message message;
  readonly CancellationTokenSource stop = new CancellationTokenSource();
  readonly Func<string, byte[]> read;
  readonly Func<bool> permitted;
  readonly Action<int, CancellationToken> throttle;
  readonly Action<int> uploaded;
  internal readonly bool UsesRelay;
  /// <summary>
  /// dc stays -1 until a data channel is attached. uploading is 1 while Serve runs, and failure
  /// holds the first recorded failure code.
  /// </summary>
  int pc, dc = -1, uploading, failure;
  volatile bool ready, failed, disposed;
  bool collecting, finished, missing;
  MemoryStream received;
  Action<long> meter;
  int nativeStatesSeen, firstProblemNative = -1;
  internal readonly string Remote;
  internal bool Initiator;
  bool descriptionSent;
  internal volatile bool Gathered;
  internal int NativeState;
  readonly Stopwatch lifetime = Stopwatch.StartNew();
  /// <summary>
  /// Seconds since construction at each negotiation milestone, or -1 until it happens; they drive
  /// Phase, Failed and NegotiationExpired.
  /// </summary>
  double gatheredAt = -1d, remoteAt = -1d, sentAt = -1d, attemptedAt = -1d;

  internal PeerWireFailure Failure { get { return (PeerWireFailure)Volatile.Read(ref failure); } }
  /// <summary>
  /// Only the first reason is kept, because the exchange succeeds only while the stored code is
  /// zero, and none is stored after disposal; the failed flag is set either way.
  /// </summary>
  void Fail(PeerWireFailure reason) {
    if (!disposed) Interlocked.CompareExchange(ref failure, (int)reason, 0);
    failed = true;
  }
  internal void RejectContent() {
    Fail(PeerWireFailure.InvalidContent);
    lock (sync) Monitor.PulseAll(sync);
  }
  /// <summary>
  /// True when negotiation failed in a way a relay might avoid. This covers a native state failure,
  /// a closed channel, or a plain expiry where either gathering never finished or an offer was sent
  /// and an answer arrived.
  /// </summary>
  internal bool RelayRetryEligible {
    get {
      if (ready || disposed) return false;
      if (Failure == PeerWireFailure.NativeStateFailed || Failure == PeerWireFailure.ChannelClosed) return true;
      return !failed && NegotiationExpired(Age, gatheredAt, sentAt, remoteAt, attemptedAt) &&
          (gatheredAt < 0d || (sentAt >= 0d && remoteAt >= 0d));
    }
  }
  /// <summary>
  /// Checks in priority order. The total limit is capped at 30 s, so a limit of 60 still ends at
  /// 30. Before any payload byte, 10 s gives FirstByteTimeout, and after payload starts, 12 s
  /// without new bytes gives PayloadIdleTimeout.
  /// </summary>
  internal static PeerWireFailure TimeoutFailure(double elapsed, bool payloadStarted, double idle,
      double limit = 30d) {
    if (elapsed >= Math.Min(30d, limit)) return PeerWireFailure.TotalTimeout;
    if (!payloadStarted && elapsed >= 10d) return PeerWireFailure.FirstByteTimeout;
    if (payloadStarted && idle >= 12d) return PeerWireFailure.PayloadIdleTimeout;
    return PeerWireFailure.None;
  }
  internal bool DescriptionSent
  {
    get { return descriptionSent; }
    set { descriptionSent = value; if (value) sentAt = Age; }
  }
  internal void BeginSignal() { if (attemptedAt < 0d) attemptedAt = Age; }
  internal bool Ready { get { return ready && !failed && !disposed; } }
  internal bool Failed
  {
    get { return failed || disposed || (!ready && NegotiationExpired(Age, gatheredAt, sentAt,
        remoteAt, attemptedAt)); }
  }
  /// <summary>
  /// Expired after 130 s in any case. It also expires after 35 s if gathering never finished, 15 s
  /// after signaling began without sending, 50 s after sending with no remote description, or 45 s
  /// after the later of gathering and the remote description.
  /// </summary>
  internal static bool NegotiationExpired(double age, double gathered, double sent, double remote,
      double attempted = -1d) {
    return age > 130d || (gathered < 0d ? age > 35d : (sent < 0d && attempted >= 0d && age - attempted > 15d)) ||
        (sent >= 0d && remote < 0d && age - sent > 50d) ||
        (gathered >= 0d && remote >= 0d && age - Math.Max(gathered, remote) > 45d);
  }
  internal string Phase
  {
    get {
      if (Ready) return "ready";
      // Example: gathering finished and BeginSignal was called, but nothing was sent yet, so the
      // result is "signaling".
      return gatheredAt < 0d ? "gathering" : sentAt < 0d ? attemptedAt < 0d ? "queued" : "signaling" :
          remoteAt < 0d ? "awaiting_answer" : "connecting";
    }
  }
  internal string DiagnosticTiming {
    get {
      return PeerDiagnostics.Timing(Age, gatheredAt, attemptedAt, sentAt, remoteAt) +
          ", native_seen=" + Volatile.Read(ref nativeStatesSeen) +
          ", first_problem_native=" + Volatile.Read(ref firstProblemNative) +
          ", wire_failure=" + Volatile.Read(ref failure);
    }
  }
  internal double Age { get { return lifetime.Elapsed.TotalSeconds; } }

  internal PeerWire(string remote, string stun, Func<string, byte[]> read,
      Func<bool> permitted, Action<int, CancellationToken> throttle, Action<int> uploaded,
      string turnUri = null) {
    Remote = remote; UsesRelay = !string.IsNullOrEmpty(turnUri); this.read = read;
    this.permitted = permitted; this.throttle = throttle; this.uploaded = uploaded;
    PeerNative.Load();
    // Gathering state 2 marks candidate gathering as complete.
    gather = gather ?? delegate(int id, int s, IntPtr u) { if (s == 2) { gatheredAt = Age; Gathered = true; } };
    state = state ?? delegate(int id, int s, IntPtr u) {
      NativeState = s;
      PeerDiagnostics.ObserveNativeState(ref nativeStatesSeen, ref firstProblemNative, s);
      // Native states 4 and above are treated as connection failure; the pulse wakes a Fetch
      // blocked on sync.
      if (s >= 4) {
        Fail(PeerWireFailure.NativeStateFailed);
        lock (sync) Monitor.PulseAll(sync);
      }
    };
    incoming = incoming ?? delegate(int id, int channel, IntPtr u) {
      try { Attach(channel); } catch { Fail(PeerWireFailure.IncomingAttachFailed); }
    };
    opened = opened ?? delegate(int id, IntPtr u) { ready = true; };
    closed = closed ?? delegate(int id, IntPtr u) { Fail(PeerWireFailure.ChannelClosed); lock (sync) Monitor.PulseAll(sync); };
    message = message ?? delegate(int id, IntPtr p, int n, IntPtr u) {
      try { Receive(p, n); } catch { Fail(PeerWireFailure.MessageCallbackException); lock (sync) Monitor.PulseAll(sync); }
    };
    IntPtr raw = IntPtr.Zero;
    IntPtr[] text = new IntPtr[2];
    string[] values = new string[] { stun, turnUri };
    bool created = false;
    try {
      PeerNative.Config config = new PeerNative.Config();
      config.MaxMessage = 32768;
      config.Policy = PeerNative.TransportPolicies.Default;
      raw = Marshal.AllocHGlobal(2 * IntPtr.Size);
      // Only non-empty server strings are packed, contiguously by IceCount. With an empty stun and
      // a set turnUri, the turn entry lands at index 0 and IceCount is 1.
      for (int x = 0; x < values.Length; x++) {
        if (string.IsNullOrEmpty(values[x])) continue;
        text[x] = Marshal.StringToHGlobalAnsi(values[x]);
        Marshal.WriteIntPtr(raw, config.IceCount * IntPtr.Size, text[x]);
        config.IceCount++;
      }
      if (config.IceCount > 0) config.IceServers = raw;
      pc = PeerNative.Check(PeerNative.rtcCreatePeerConnection(ref config));
      created = true;
      PeerNative.Check(PeerNative.rtcSetGatheringStateChangeCallback(pc, gather));
      PeerNative.Check(PeerNative.rtcSetStateChangeCallback(pc, state));
      PeerNative.Check(PeerNative.rtcSetDataChannelCallback(pc, incoming));
    } catch {
      if (created) { disposed = true; PeerNative.rtcClosePeerConnection(pc); PeerNative.rtcDeletePeerConnection(pc); }
      throw;
    } finally {
      if (raw != IntPtr.Zero) Marshal.FreeHGlobal(raw);
      // The finally block frees the unmanaged buffers on success and on failure, and overwrites
      // each copied string with zeros before freeing it.
      for (int x = 0; x < text.Length; x++) if (text[x] != IntPtr.Zero) {
        for (int i = 0; i < values[x].Length; i++) Marshal.WriteByte(text[x], i, 0);
        Marshal.FreeHGlobal(text[x]);
      }
    }
  }
  void Attach(int channel) {
    lock (native) {
      if (disposed) return;
      // Only one channel is accepted per connection; a different second channel fails the wire and
      // is deleted. Re-attaching the same id just re-registers its callbacks.
      if (dc >= 0 && dc != channel) {
        Fail(PeerWireFailure.DuplicateChannel);
        PeerNative.rtcDeleteDataChannel(channel);
        return;
      }
      dc = channel;
      PeerNative.Check(PeerNative.rtcSetMessageCallback(dc, message));
      PeerNative.Check(PeerNative.rtcSetOpenCallback(dc, opened));
      PeerNative.Check(PeerNative.rtcSetClosedCallback(dc, closed));
    }
  }
  /// <summary>
  /// The initiator creates the channel itself, while the answering side gets it through the
  /// incoming callback, which also calls Attach.
  /// </summary>
  internal void Offer() { Initiator = true; Attach(PeerNative.Check(PeerNative.rtcCreateDataChannel(pc, "velrelix-chunks-v1"))); }
  internal void RemoteDescription(string sdp, string kind) {
    lock (native) {
      if (disposed) throw new ObjectDisposedException("PeerWire");
      PeerNative.Check(PeerNative.rtcSetRemoteDescription(pc, sdp, kind));
      remoteAt = Age;
    }
  }
  internal string Description() {
    lock (native) { if (disposed) return null; StringBuilder text = new StringBuilder(16384); PeerNative.Check(PeerNative.rtcGetLocalDescription(pc, text, text.Capacity)); return text.ToString(); }
  }
  void Send(byte[] bytes) {
    // Holding native while sending keeps Dispose from deleting the channel mid-call.
    lock (native) { stop.Token.ThrowIfCancellationRequested(); if (!Ready) throw new IOException("Игрок отключился."); PeerNative.Check(PeerNative.rtcSendMessage(dc, bytes, bytes.Length)); }
  }
  void Receive(IntPtr pointer, int size) {
    // Frames are one kind byte plus at most 16384 data bytes, matching the chunk size Serve sends.
    if (disposed || size < 1 || size > 16385) { Fail(PeerWireFailure.InvalidFrameSize); return; }
    byte[] packet = new byte[size];
    Marshal.Copy(pointer, packet, 0, size);
    // Kind 0 is a request, and it must be exactly 1 + 64 bytes of ASCII hash.
    if (packet[0] == 0) {
      if (size != 65) { Fail(PeerWireFailure.InvalidRequestSize); return; }
      if (!permitted()) { Fail(PeerWireFailure.RequestNotPermitted); return; }
      // Only one upload runs at a time, and the flag is cleared on every early return after it is
      // set, or by Serve's finally.
      if (Interlocked.CompareExchange(ref uploading, 1, 0) != 0) { Fail(PeerWireFailure.ConcurrentUpload); return; }
      string hash = Encoding.ASCII.GetString(packet, 1, 64);
      if (!DistributionProtocol.Digest(hash)) { Fail(PeerWireFailure.InvalidRequestHash); Interlocked.Exchange(ref uploading, 0); return; }
      // Serving runs on the thread pool, so the native message callback returns without waiting on
      // throttling or buffer drain.
      ThreadPool.QueueUserWorkItem(delegate { Serve(hash); }); return;
    }
    lock (sync) {
      // Data frames are accepted only while a Fetch is collecting; kind 1 carries payload, a lone
      // 2 marks the end, and a lone 3 says the peer has no such block.
      if (!collecting) { Fail(PeerWireFailure.UnsolicitedFrame); return; }
      if (packet[0] == 1) {
        if (finished || received.Length + size - 1L > 4259840L) { Fail(PeerWireFailure.PayloadOverflow); Monitor.PulseAll(sync); return; }
        received.Write(packet, 1, size - 1);
        if (meter != null) meter(size - 1);
      }
      else if (packet[0] == 2 && size == 1) finished = true;
      else if (packet[0] == 3 && size == 1) { missing = true; finished = true; }
      else Fail(PeerWireFailure.InvalidFrameKind);
      Monitor.PulseAll(sync);
    }
  }
  void Serve(string hash) {
    try {
      byte[] data = permitted() ? read(hash) : null;
      if (data == null) { Send(new byte[] { 3 }); return; }
      if (data.Length > 4259840) throw new IOException("Размер блока превышен.");
      int offset = 0;
      // Example: 40000 bytes go out as chunks of 16384, 16384 and 7232 data bytes, then a single
      // end frame.
      while (offset < data.Length) {
        CancellationToken cancel = stop.Token;
        cancel.ThrowIfCancellationRequested();
        if (!permitted()) throw new OperationCanceledException();
        // Waits in 10 ms steps while 65536 or more bytes are still buffered in the channel, so the
        // sender does not outrun the transport.
        while (true) {
          int pending;
          lock (native) { if (disposed) throw new OperationCanceledException(); pending = PeerNative.rtcGetBufferedAmount(dc); }
          if (pending < 0) throw new IOException();
          if (pending < 65536) break;
          CancellationToken waiting = stop.Token;
          if (waiting.WaitHandle.WaitOne(10) || !permitted()) throw new OperationCanceledException();
        }
        int size = Math.Min(16384, data.Length - offset);
        throttle(size, stop.Token);
        if (!permitted()) throw new OperationCanceledException();
        byte[] packet = new byte[size + 1];
        packet[0] = 1;
        Buffer.BlockCopy(data, offset, packet, 1, size);
        Send(packet);
        if (uploaded != null) uploaded(size);
        offset += size;
      }
      Send(new byte[] { 2 });
    } catch { Fail(PeerWireFailure.ServeException); } finally { Interlocked.Exchange(ref uploading, 0); }
  }
  internal byte[] Fetch(string hash, CancellationToken cancellation, Action<long> progress,
      double timeoutSeconds = 30d, Func<bool> authorized = null) {
    // Returns null rather than waiting when another Fetch already holds the lock.
    if (timeoutSeconds <= 0d || double.IsNaN(timeoutSeconds)) return null;
    if (!Monitor.TryEnter(fetch)) return null;
    Stopwatch watch = Stopwatch.StartNew();
    try {
      cancellation.ThrowIfCancellationRequested();
      if (!Ready) return null;
      if (authorized != null && !authorized()) { Fail(PeerWireFailure.AuthorizationExpired); return null; }
      // Resets the collection state before sending, so the first payload frame has a buffer and a
      // progress callback to go to.
      lock (sync) { collecting = true; finished = missing = false; received = new MemoryStream(); meter = progress; }
      byte[] request = new byte[65]; request[0] = 0; Encoding.ASCII.GetBytes(hash, 0, 64, request, 1); Send(request);
      long lastBytes = 0L; double lastProgress = 0d;
      lock (sync) {
        while (!finished && !failed) {
          cancellation.ThrowIfCancellationRequested();
          CancellationToken local = stop.Token;
          local.ThrowIfCancellationRequested();
          if (authorized != null && !authorized()) { Fail(PeerWireFailure.AuthorizationExpired); break; }
          if (received.Length != lastBytes) { lastBytes = received.Length; lastProgress = watch.Elapsed.TotalSeconds; }
          PeerWireFailure timeout = TimeoutFailure(watch.Elapsed.TotalSeconds, lastBytes > 0L,
              watch.Elapsed.TotalSeconds - lastProgress, timeoutSeconds);
          if (timeout != PeerWireFailure.None) { Fail(timeout); break; }
          // The 40 ms wait bounds how stale the timeout and authorization checks can get when no
          // frames arrive to pulse the monitor.
          Monitor.Wait(sync, 40);
        }
        cancellation.ThrowIfCancellationRequested(); stop.Token.ThrowIfCancellationRequested();
        if (authorized != null && !authorized()) { Fail(PeerWireFailure.AuthorizationExpired); return null; }
        if (failed || missing) return null;
        // A transfer that finished only after the capped limit is still treated as timed out.
        if (watch.Elapsed.TotalSeconds >= Math.Min(30d, timeoutSeconds)) { Fail(PeerWireFailure.TotalTimeout); return null; }
        return received.ToArray();
      }
    } catch (OperationCanceledException) { Fail(PeerWireFailure.FetchCancelled); throw; }
    catch { Fail(PeerWireFailure.FetchException); return null; }
    finally { lock (sync) { collecting = false; meter = null; if (received != null) { received.Dispose(); received = null; } } Monitor.Exit(fetch); }
  }
  public void Dispose() {
    lock (native) {
      if (disposed) return;
      // Setting disposed under native means any later Send, Attach or Description sees it before
      // touching the handles.
      disposed = true; ready = false; stop.Cancel();
    }
    lock (sync) { failed = true; Monitor.PulseAll(sync); }
    PeerNative.rtcClosePeerConnection(pc);
    if (dc >= 0) PeerNative.rtcDeleteDataChannel(dc);
    PeerNative.rtcDeletePeerConnection(pc);
    // Waits up to 5 s for Serve to finish. The token source is disposed only if it did, because a
    // disposed source throws when Serve reads its Token.
    SpinWait.SpinUntil(delegate { return Volatile.Read(ref uploading) == 0; }, 5000);
    if (Volatile.Read(ref uploading) == 0) stop.Dispose();
    GC.KeepAlive(gather); GC.KeepAlive(state); GC.KeepAlive(incoming); GC.KeepAlive(opened); GC.KeepAlive(closed); GC.KeepAlive(message);
  }
}
