using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Xunit;
using Server = DistributionTests.RangeServer;
using R = System.Security.Cryptography.RSACryptoServiceProvider;

public class DistributionEngineTests {
  /// <summary>
  /// Each call makes a fresh temp directory, so no test sees files left by another.
  /// </summary>
  static string Dir() { string d = Path.GetTempPath() + Guid.NewGuid(); Directory.CreateDirectory(d); return d; }
  static byte[] U(string s) => FileTransaction.Bytes(s);
  static string J(object o) => DistributionProtocol.Json.Serialize(o);
  static string Sign(R k, byte[] b) => Convert.ToBase64String(k.SignData(b, "SHA256"));
  /// <summary>
  /// Records the fixture's profile in the plan. Later VerifyProfile calls compare the disk against
  /// this capture.
  /// </summary>
  static string Captured(out DistributionPlan plan) {
    string root = AutomaticProfilePolicyTests.Fixture(Dir(), "r");
    plan = new DistributionPlan { Root = root }; DistributionInstallation.CaptureProfile(plan);
    return root;
  }

  [Fact]
  public void CatalogueTakesOnlyOwnSignatures() {
    // The manifest signature covers the plain JSON, but the index hash and sizes describe the
    // compressed bytes actually served.
    byte[] pack, envelope = null; var release = DistributionTests.Release(U("mesh"), "Data/a", out pack); byte[] plain = U(J(release)), gz = PeerChunks.Compress(plain);
    using (R key = new R(1024), other = new R(1024)) {
      // The first key signs the index envelope and the second signs the manifest. Verification
      // always uses the public half of key, so any other key on either layer has to be refused.
      Func<R, R, PeerCatalog> fetch = (index, manifest) => {
        byte[] p = U(J(new DistributionIndex { Format = 1, Product = "WELBELIO", Channel = "preview", Version = release.Version, Sequence = 1, Manifest = "releases/t/manifest.json.gz", ManifestHash = DistributionProtocol.Hash(gz), ManifestSignature = Sign(manifest, plain), CompressedBytes = gz.Length, PlainBytes = plain.Length }));
        envelope = U(J(new DistributionEnvelope { Payload = Convert.ToBase64String(p), Signature = Sign(index, p) }));
        // The fake transport answers any path ending in v2.json with the envelope, and every other
        // path with the compressed manifest.
        return DistributionChannel.FetchCatalog(new Uri("https://o.invalid/r/"), key.ToXmlString(false), Dir(), CancellationToken.None, (u, m, t) => u.AbsolutePath.EndsWith("v2.json") ? envelope : gz, new DistributionManifestCache(1 << 20));
      };
      Assert.Equal(J(release), J(fetch(key, key).Release));
      // A foreign signature on either layer must end in IOException. No partial catalog may come
      // back.
      Assert.Throws<IOException>(() => fetch(other, key));
      Assert.Throws<IOException>(() => fetch(key, other));
    }
  }

  [Fact]
  public void DownloadResumesPartAndRefusesCorruptBlock() {
    // The random data is seeded, so the chunking and hashes repeat from run to run. It must yield
    // at least two chunks, because chunk 1 is used below.
    string dir = Dir(); byte[] data = new byte[4203304], pack; new Random(3).NextBytes(data);
    var chunks = DistributionTests.Release(data, "Data/b", out pack).Chunks;
    string[] cache = chunks.Select(c => dir + "/" + c.StoredHash).ToArray();
    // Leaves the first 100 bytes of chunk 1 as a .part file. The download should resume after
    // them.
    File.WriteAllBytes(cache[1] + ".part", pack.Skip((int)chunks[1].Offset).Take(100).ToArray());
    using (var http = new Server(pack)) {
      using (var d = new DistributionDownloads(http.Url, chunks.Select((c, i) => new DistributionTransfer { Chunk = c, Cache = cache[i] }), CancellationToken.None, (j, n) => { }, true))
        for (int i = 0; i < 2; i++) d.Fetch(chunks[i], cache[i], "");
      // The server logs each request's start offset: zero for chunk 0, and Offset + 100 for the
      // resumed chunk 1.
      Assert.Equal(new[] { 0L, chunks[1].Offset + 100 }, http.Starts.OrderBy(s => s));
      Assert.Equal(chunks.Select(c => c.StoredHash), cache.Select(DistributionProtocol.FileHash));
    }
    using (var http = new Server(pack) { Mode = "corrupt" }) {
      // In corrupt mode the served bytes fail the block hash. The download must throw and leave no
      // file at the target.
      Assert.Throws<InvalidDataException>(() => DistributionUpdate.Download(http.Url, chunks[1], dir + "/x", CancellationToken.None, null, true));
      Assert.False(File.Exists(dir + "/x"));
    }
  }

  [Fact]
  public void LaunchVariantSwitchBacksUpAndRestores() {
    // Variants is static, so the finally block puts back the saved entries for later tests.
    string root = Dir(), exe = root + "/SkyrimSE.exe"; var saved = LaunchSetup.Variants.ToArray(); byte[][] bin = { U("steam"), U("no steam") };
    try {
      for (int i = 0; i < 2; i++) {
        // Each variant is pinned to the length and digest of its own bytes, and its zip holds an
        // exe with exactly those bytes.
        LaunchSetup.Variants[i] = new SetupPackage("", saved[i].File, bin[i].Length, LaunchSetup.Digest(bin[i]));
        using (var z = new ZipArchive(File.Create(root + "/" + saved[i].File), ZipArchiveMode.Create)) using (var s = z.CreateEntry("SkyrimSE.exe").Open()) s.Write(bin[i], 0, bin[i].Length);
      }
      File.WriteAllBytes(exe, bin[0]); int guards = 0;
      // The third argument must match the exe's current bytes. Here it does not, so the call
      // throws.
      Assert.Throws<IOException>(() => LaunchSetup.Apply(root, 0, bin[1], null));
      LaunchSetup.Apply(root, 1, bin[0], () => guards++);
      // The guard must run at least twice during a switch. The backup holds the bytes that were
      // replaced.
      Assert.True(guards >= 2); Assert.Equal(bin[1], File.ReadAllBytes(exe)); Assert.Equal(bin[0], LaunchSetup.ReadBackup(root));
      // Applying the variant already in place returns an empty string.
      Assert.Equal("", LaunchSetup.Apply(root, 1, bin[1], null));
      LaunchSetup.Restore(root, bin[1], null);
      // Restoring from the backup brings back bytes that identify as variant 0.
      Assert.Equal(0, LaunchSetup.Identify(File.ReadAllBytes(exe)));
    } finally { saved.CopyTo(LaunchSetup.Variants, 0); }
  }

  [Fact]
  public void ProfileChangeStopsInstallBeforeWrites() {
    DistributionPlan plan; string root = Captured(out plan), ini = root + "/MO2/ModOrganizer.ini", text = File.ReadAllText(ini);
    // Any change to the INI since the capture makes VerifyProfile throw. Writing the old text back
    // makes it pass again.
    File.AppendAllText(ini, "x=1\r\n"); Assert.Throws<IOException>(() => DistributionInstallation.VerifyProfile(plan));
    File.WriteAllText(ini, text); DistributionInstallation.VerifyProfile(plan);
    string list = root + "/MO2/profiles/" + plan.ProfileAtCheck + "/modlist.txt", mods = File.ReadAllText(list);
    File.AppendAllText(list, "-Later\r\n"); Assert.Throws<IOException>(() => DistributionInstallation.VerifyProfile(plan)); File.WriteAllText(list, mods);
    // A changed profile entry must stop ApplyAndConfigure with the profile-change message, and no
    // work directory may exist afterwards.
    File.WriteAllText(ini, text.Replace("Official", "X"));
    Assert.Contains("профиль изменился", Assert.Throws<IOException>(() => DistributionInstallation.ApplyAndConfigure(plan, null, null, null, null)).Message);
    Assert.False(Directory.Exists(root + "/.velrelix-update"));
  }

  [Fact]
  public void UnreadableScanIndexIsDropped() {
    string root = Dir(), index = root + "/" + DistributionScanIndex.Relative; Directory.CreateDirectory(Path.GetDirectoryName(index));
    // A protected file whose payload is not a valid index must leave Loaded false rather than
    // throw.
    File.WriteAllBytes(index, ProtectedData.Protect(PeerChunks.Compress(new byte[4]), U("VELRELIX scan index v1\n" + root.ToUpperInvariant()), DataProtectionScope.CurrentUser));
    Assert.False(new DistributionScanIndex(root, false).Loaded);
  }

  [Fact]
  public void SettingsMergeKeepsKeysBeforeAnySection() =>
    Assert.Equal("a=2\r\n[S]\r\nb=1\r\n", DistributionMigration.MergeIni("a=1\r\n[S]\r\nb=1\r\n", "a=2\r\n[S]\r\nb=1\r\n", "a=1\r\n[S]\r\nb=1\r\n"));

  [Fact]
  public void ConfigureSelectsManagedProfileAndRestores() {
    DistributionPlan plan; string root = Captured(out plan), ini = root + "/MO2/ModOrganizer.ini", before = File.ReadAllText(ini), work = root + "/.velrelix-update/";
    string hero = root + "/MO2/profiles/" + plan.ProfileAtCheck + "/modlist.txt", listed = File.ReadAllText(hero);
    // Completing setup selects the managed profile and leaves the existing profile's mod list byte
    // for byte.
    DistributionMigration.CompleteWithStandard(root, null, plan.ProfileSnapshot);
    Assert.Equal("WELBELIO", DistributionProfiles.Selected(root)); Assert.Equal(listed, File.ReadAllText(hero));
    Assert.Contains("\"State\":\"complete\"", File.ReadAllText(work + "setup.json"));
    // An empty setup-pending.json still marks setup as unfinished, so EnsureReady must refuse.
    File.WriteAllText(work + "setup-pending.json", ""); Assert.Throws<IOException>(() => DistributionUpdate.EnsureReady(root));
    // The journal restore returns ModOrganizer.ini to its exact pre-setup text.
    DistributionSetupJournal.Restore(root);
    Assert.Equal(before, File.ReadAllText(ini));
  }

  [Fact]
  public void DiagnosticsHoldEvidenceAndProfileListsOnly() {
    string root = AutomaticProfilePolicyTests.Fixture(Dir(), "r"), zip = root + ".zip";
    var plan = new DistributionPlan { Root = root, Release = new DistributionRelease(), StagedRepairAttempts = 2, StagedRepairCompleted = 1, StagedRepairLastHash = "h", StagedRepairState = "s" };
    plan.Changes.Add(new DistributionChange());
    DistributionDiagnostics.Export(root, plan, "i", zip);
    using (var z = new ZipArchive(File.OpenRead(zip))) {
      // The exact entry list and order: nothing else from the root may be packed.
      Assert.Equal("report.json profile/modlist.txt profile/plugins.txt profile/loadorder.txt README.txt", string.Join(" ", z.Entries.Select(e => e.FullName)));
      string r = new StreamReader(z.GetEntry("report.json").Open()).ReadToEnd();
      foreach (string s in new[] { "\"Format\":3", "\"Client\":{", "\"Issue\":\"i\"", "\"Changes\":1", "\"StagedRecovery\":{\"Attempts\":2,\"Completed\":1,\"LastHash\":\"h\",\"State\":\"s\"}" }) Assert.Contains(s, r);
      // The report must never contain the absolute root path.
      Assert.DoesNotContain(root, r);
    }
  }
}
