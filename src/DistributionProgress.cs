/// <summary>
/// Plain data carriers for the distribution flow: a progress reading with separate download and
/// prepare counters, where -1 totals mean unknown, a local chunk location, and a file change paired
/// with its prior value.
/// </summary>
sealed class DistributionProgress {
 public string Phase;
 public string Path;
 public long Done;
 public long Total;
 public long DownloadDone;
 public long PrepareDone;
 public string Unit = "bytes";
 public long DownloadTotal = -1;
 public long PrepareTotal = -1;
 public long NetworkBytes = -1;
 public DistributionProgress(string phase, string path, long done, long total) {
  Phase = phase;
  Path = path;
  Done = done;
  Total = total;
 }
}

sealed class DistributionLocalChunk {
 public string Path;
 public string Root;
 public long Offset;
 public int Size;
}

sealed class DistributionChange {
 public DistributionFile File;
 public string Before;
}
