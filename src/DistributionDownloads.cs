/*
 * Runs background downloads of package chunks ahead of an installer that consumes them one at a
 * time. The constructor queues the expected order and starts three HTTP workers, plus one peer
 * worker when a peer source is given. Fetch marks a chunk as demanded and blocks until a worker
 * finishes it. It returns bytes obtained from peers, or null when the chunk went through the HTTP
 * download to its cache path. One lock guards all queues, counters and transfer states, signalled
 * with Monitor. The first worker error becomes fatal, cancels the rest and is rethrown to callers;
 * Dispose stops and joins every worker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;

/// <summary>
/// Shared between Fetch and the workers under DistributionDownloads' lock. State 0 means not
/// started, 1 taken by a worker and 2 finished; Wanted means the consumer has asked for the
/// transfer.
/// </summary>
internal sealed class DistributionTransfer
{
    public DistributionChunk Chunk;
    public string Cache, Label;
    /// <summary>
    /// PeerBytes holds peer-supplied data until Fetch hands it out and clears it; PeerComplete
    /// records that the peer path succeeded.
    /// </summary>
    internal byte[] PeerBytes;
    internal bool PeerComplete, PeerAllowed;
    internal int State;
    internal bool Wanted;
    internal Exception Error;
}

internal sealed class DistributionDownloads : IDisposable
{
    internal const int HttpWorkers = 3, PrefetchLimit = 4;

    private readonly object sync = new object();
    private readonly CancellationTokenSource cancellation;
    private readonly Thread[] workers;
    /// <summary>
    /// Keyed by cache path with case ignored, so each cache file has at most one transfer.
    /// </summary>
    private readonly Dictionary<string, DistributionTransfer> jobs = new Dictionary<string, DistributionTransfer>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// predicted holds the expected order, and demanded holds chunks the consumer is waiting for,
    /// which are served first. A transfer can sit in both queues; workers skip any entry whose
    /// State is no longer 0.
    /// </summary>
    private readonly Queue<DistributionTransfer> predicted = new Queue<DistributionTransfer>();
    private readonly Queue<DistributionTransfer> demanded = new Queue<DistributionTransfer>();
    private readonly Func<PeerSession> peerProvider;
    private readonly int lookAhead;
    private readonly Uri uri;
    private readonly bool loopback;
    private readonly Action<DistributionTransfer, long> progress;
    private readonly Action<long> network;
    /// <summary>
    /// Counts transfers started from predictions that the consumer has not yet asked for; it stays
    /// at or below lookAhead.
    /// </summary>
    private int ahead;
    /// <summary>
    /// The first worker error that is not a cancellation; once it is set, every Fetch rethrows it.
    /// </summary>
    private Exception fatal;

    /// <summary>
    /// A duplicate cache path in ordered makes Dictionary.Add throw before any thread starts. The
    /// linked token lets Dispose or a worker failure cancel everything without cancelling the
    /// caller's stop token.
    /// </summary>
    public DistributionDownloads(Uri uri, IEnumerable<DistributionTransfer> ordered, CancellationToken stop, Action<DistributionTransfer, long> progress, bool loopback, Action<long> network = null, PeerSession peers = null, Func<PeerSession> peerProvider = null)
    {
        this.uri = uri; this.progress = progress; this.network = network; this.loopback = loopback;
        cancellation = CancellationTokenSource.CreateLinkedTokenSource(stop);
        foreach (DistributionTransfer job in ordered) { jobs.Add(job.Cache, job); predicted.Enqueue(job); }
        // Three HTTP workers and four completed predictions keep the fixed HTTPS
        // pool busy without adding arbitrary parallelism.
        this.peerProvider = peerProvider ?? (peers == null ? (Func<PeerSession>)null : () => peers);
        lookAhead = PrefetchLimit;
        List<Thread> threads = new List<Thread>();
        for (int index = 0; index < HttpWorkers; index++)
            threads.Add(new Thread(() => Run(false)));
        if (this.peerProvider != null)
            threads.Add(new Thread(() => Run(true)));
        workers = threads.ToArray();
        // Workers are background threads, so they do not keep the process alive.
        foreach (Thread worker in workers)
        {
            worker.IsBackground = true;
            worker.Name = "VELRELIX package download";
            worker.Start();
        }
    }

    /// <summary>
    /// An unknown cache path is added on the fly and demanded directly.
    /// </summary>
    public byte[] Fetch(DistributionChunk chunk, string cache, string label)
    {
        Exception error;
        byte[] bytes;
        lock (sync)
        {
            if (fatal != null) ExceptionDispatchInfo.Capture(fatal).Throw();
            cancellation.Token.ThrowIfCancellationRequested();
            DistributionTransfer job;
            if (!jobs.TryGetValue(cache, out job))
            {
                job = new DistributionTransfer { Chunk = chunk, Cache = cache, Label = label };
                jobs.Add(cache, job);
            }
            // A peer failure merely abandons that optional optimization. The
            // consumer already supplied the HTTPS CDN fallback, so retry HTTPS.
            if (job.State == 2 && job.PeerComplete && job.PeerBytes == null)
            {
                job.State = 0; job.Wanted = false;
            }
            if (!job.Wanted)
            {
                // A predicted transfer no longer occupies the look-ahead slot once its
                // consumer asks for it. This preserves the bounded prediction queue and
                // lets deterministic downloads continue accepting safe predictions.
                if (job.State != 0) ahead--;
                job.Wanted = true;
                // A transfer not yet started is queued as demanded so it overtakes the remaining
                // predictions; one already running or done is simply waited on.
                if (job.State == 0) demanded.Enqueue(job);
                Monitor.PulseAll(sync);
            }
            while (job.State != 2)
            {
                if (fatal != null) ExceptionDispatchInfo.Capture(fatal).Throw();
                cancellation.Token.ThrowIfCancellationRequested();
                // The 100 ms timeout rechecks fatal and cancellation even when no worker pulses.
                Monitor.Wait(sync, 100);
            }
            error = job.Error;
            bytes = job.PeerBytes;
            // Clearing PeerBytes drops the reference once the caller has the buffer.
            job.PeerBytes = null;
        }
        if (fatal != null) ExceptionDispatchInfo.Capture(fatal).Throw();
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        cancellation.Token.ThrowIfCancellationRequested();
        return bytes;
    }

    /// <summary>
    /// Every worker first tries a stored .peer piece. Only the peer worker asks live peers, and all
    /// of them fall back to the HTTP download.
    /// </summary>
    private void Run(bool usePeers)
    {
        try
        {
            Exception error = null;
            while (true)
            {
                PeerSession peers = null;
                if (usePeers)
                {
                    peers = peerProvider();
                    // Without a usable session, the peer worker polls every 100 ms and takes no
                    // jobs, leaving them to the HTTP workers.
                    if (peers == null || !peers.Available || peers.Connected == 0)
                    {
                        if (cancellation.Token.WaitHandle.WaitOne(100)) return;
                        continue;
                    }
                }
                DistributionTransfer job = null;
                lock (sync)
                {
                    while (job == null)
                    {
                        if (cancellation.IsCancellationRequested) return;
                        // If peers disappear while it waits, the peer worker leaves the lock
                        // without a job and rechecks the session outside it.
                        if (usePeers && (!peers.Available || peers.Connected == 0))
                            break;
                        while (demanded.Count > 0 && job == null)
                        {
                            DistributionTransfer candidate = demanded.Dequeue();
                            if (candidate.State == 0) job = candidate;
                        }
                        // Workers only fill the fixed look-ahead window. They must never
                        // consume predictions early while the consumer is still installing
                        // the current, demanded file.
                        while (job == null && ahead < lookAhead && predicted.Count > 0)
                        {
                            DistributionTransfer candidate = predicted.Dequeue();
                            if (candidate.State == 0) job = candidate;
                        }
                        if (job == null) Monitor.Wait(sync, 100);
                    }
                    if (job == null) continue;
                    // Setting State 1 inside the lock stops another worker from taking the same
                    // transfer out of the other queue.
                    job.State = 1;
                    if (!job.Wanted) ahead++;
                }
                error = null;
                byte[] peerBytes = null;
                try
                {
                    string peerStore = job.Cache + ".peer";
                    // A stored peer piece is used only when the chunk has a hash. A file larger
                    // than the stored size plus 1024 bytes, an unreadable file or an undecodable
                    // one is deleted, and the chunk is fetched again.
                    if (job.Chunk.Hash != null && File.Exists(peerStore))
                    {
                        // Compression plus AEAD authentication keeps stored pieces below the
                        // logical chunk. Decoding here lets partial converged peers re-seed it.
                        try
                        {
                            if (new FileInfo(peerStore).Length > (long)job.Chunk.StoredSize + 1024) throw new InvalidDataException();
                            peerBytes = PeerChunks.Decode(File.ReadAllBytes(peerStore), job.Chunk);
                        }
                        catch (IOException) { File.Delete(peerStore); }
                        catch (InvalidDataException) { File.Delete(peerStore); }
                    }
                    // Live peers are asked only for hashed chunks of at least 64 KiB that have
                    // neither a finished cache file nor a .part file.
                    if (peerBytes == null && usePeers && job.Chunk.Hash != null && job.Chunk.Size >= 65536 && !File.Exists(job.Cache) && !File.Exists(job.Cache + ".part"))
                    {
                        // The bytes are authenticated again by the normal protocol layer
                        // before the file is reassembled.
                        try { peerBytes = peers.Fetch(job.Chunk, cancellation.Token, network); }
                        catch (OperationCanceledException)
                        {
                            cancellation.Token.ThrowIfCancellationRequested();
                        }
                        catch (ObjectDisposedException) { }
                        if (peerBytes != null)
                        {
                            // Peer data that compresses to more than the stored size plus 1024
                            // bytes is dropped in favour of HTTP; otherwise it is saved as the
                            // .peer piece for reuse.
                            byte[] stored = PeerChunks.Compress(peerBytes);
                            if (stored.Length > (long)job.Chunk.StoredSize + 1024)
                                peerBytes = null;
                            else
                            {
                                PeerChunks.Store(peerStore, stored);
                            }
                        }
                    }
                    if (peerBytes == null)
                        DistributionUpdate.Download(uri, job.Chunk, job.Cache, cancellation.Token, network, loopback, delegate(long bytes) { progress(job, bytes); });
                    else
                        progress(job, job.Chunk.StoredSize);
                }
                catch (Exception exception)
                {
                    // The error is kept on the transfer so the waiting Fetch rethrows it, and it
                    // also ends this worker below.
                    error = exception;
                }
                lock (sync)
                {
                    job.Error = error;
                    job.PeerBytes = peerBytes;
                    job.PeerComplete = peerBytes != null;
                    job.State = 2;
                    Monitor.PulseAll(sync);
                }
                // After a failure this worker stops taking jobs, and Fail cancels the other
                // workers.
                if (error != null) break;
            }
            Fail(error);
        }
        catch (Exception error) { Fail(error); }
    }

    /// <summary>
    /// A cancellation that was already requested is not treated as an error, and only the first
    /// real error is kept. Pulsing before Cancel wakes Fetch calls waiting on the lock.
    /// </summary>
    private void Fail(Exception error)
    {
        if (error is OperationCanceledException && cancellation.IsCancellationRequested)
            return;
        lock (sync)
        {
            if (fatal == null) fatal = error;
            Monitor.PulseAll(sync);
        }
        cancellation.Cancel();
    }

    /// <summary>
    /// The token source is disposed only after every worker has joined, because workers read its
    /// token until they exit.
    /// </summary>
    public void Dispose()
    {
        cancellation.Cancel();
        lock (sync) Monitor.PulseAll(sync);
        foreach (Thread worker in workers)
            worker.Join();
        cancellation.Dispose();
    }
}
