using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

// Mono's runtime can crash when test classes load the program's types in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class EntryTests {
  static string Fixture() { string d = Path.Combine(Path.GetTempPath(), "welbelio-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }

  [Fact]
  public void CatalogWorkerRefusesAJobOutsideItsRoot() {
    // The job names a root in a different fixture from the one holding the job file, so the worker
    // must refuse it. Backslashes are doubled for JSON.
    string job = Path.Combine(Fixture(), "job.json");
    File.WriteAllText(job, "{\"root\":\"" + Fixture().Replace("\\", "\\\\") + "\",\"profile\":\"P\"}");
    // Through Main, which must reach the worker without loading WPF.
    typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { "--catalog-worker", job } });
    // ExitCode is process-wide. It is reset below so that later tests start from zero.
    Assert.Equal(1, Environment.ExitCode);
    Assert.Equal("Неверный путь задания каталога.", File.ReadAllText(job + ".error"));
    Environment.ExitCode = 0;
  }

  [Fact]
  public void BootstrapHandOffParsesStrictlyAndLeavesOtherArgumentsAlone() {
    var other = new[] { "--root", Fixture() };
    // Without the bootstrap flag, the very same array instance comes back untouched.
    Assert.Same(other, LauncherSelfUpdate.AcceptBootstrapArguments(other));
    string sha = new string('a', 64);
    // The bootstrap hash alone, without its companion flags, is refused.
    Assert.Throws<IOException>(() => LauncherSelfUpdate.AcceptBootstrapArguments(new[] { "--root", "r", "--launcher-bootstrap", sha }));
    // A parent of 0 and an empty source are refused even when every flag is present.
    Assert.Throws<IOException>(() => LauncherSelfUpdate.AcceptBootstrapArguments(new[] { "--root", "r", "--launcher-bootstrap", sha, "--launcher-parent", "0", "--launcher-source", "", "--launcher-full", "0", "--launcher-install", "0" }));
    // One unknown extra flag fails the whole set, even when every other value is valid.
    Assert.Throws<IOException>(() => LauncherSelfUpdate.AcceptBootstrapArguments(new[] { "--root", "r", "--launcher-bootstrap", sha, "--launcher-parent", "7", "--launcher-source", "s", "--launcher-full", "0", "--launcher-install", "0", "--launcher-target", "collections" }));
  }

  [Fact]
  public void HostPlanIsolatesForwardsOrStays() {
    string root = Fixture(), runtime = Path.Combine(root, "IxleZo", "Runtime");
    string installed = Path.Combine(root, LauncherHost.InstalledName), download = Path.Combine(Fixture(), "WELBELIO.exe");
    string hash = new string('b', 64);
    Func<string, string> validate = p => hash;
    // The isolated copy is named after the first 16 hash characters, e.g. 64 'b's gives
    // WelbeLio-bbbbbbbbbbbbbbbb.exe.
    var first = LauncherHost.Plan(root, installed, r => false, validate);
    Assert.Equal(LauncherHostAction.Isolate, first.Action);
    Assert.Equal(Path.Combine(runtime, "WelbeLio-" + hash.Substring(0, 16) + ".exe"), first.Target);
    Assert.Equal(LauncherHostAction.ForwardInstalled, LauncherHost.Plan(root, download, r => true, validate).Action);
    Assert.Equal(LauncherHostAction.Stay, LauncherHost.Plan(root, first.Target, r => true, validate).Action);
    Assert.Equal(LauncherHostAction.Stay, LauncherHost.Plan(root, download, r => false, validate).Action);
    // If the installed image fails validation, the downloaded copy stays where it is instead of
    // forwarding.
    Assert.Equal(LauncherHostAction.Stay, LauncherHost.Plan(root, download, r => true, p => { if (p == installed) throw new BadImageFormatException(); return hash; }).Action);
    // A malformed hash from the validator throws rather than producing a target name.
    Assert.Throws<IOException>(() => LauncherHost.Plan(root, installed, r => false, p => "BAD"));
  }

  /// <summary>
  /// Fake transport: returns a fixed envelope, writes a fixed payload and counts the downloads.
  /// </summary>
  sealed class Transport : ILauncherUpdateTransport {
    public byte[] Envelope, Payload; public int Downloads;
    public byte[] ReadDescriptor(Uri uri, CancellationToken stop) { return Envelope; }
    public void Download(Uri uri, string path, long bytes, CancellationToken stop) { Downloads++; File.WriteAllBytes(path, Payload); }
  }

  [Fact]
  public void SelfUpdatePreparesOnlyTheSignedLauncher() {
    string exe = typeof(LauncherSelfUpdate).Assembly.Location; byte[] bytes = File.ReadAllBytes(exe);
    Version current = LauncherSelfUpdate.FileVersion(exe);
    var key = new RSACryptoServiceProvider(2048);
    Func<LauncherUpdateDescriptor, RSACryptoServiceProvider, byte[]> sign = (d, k) => {
      byte[] payload = Encoding.UTF8.GetBytes(DistributionProtocol.Json.Serialize(d));
      return Encoding.UTF8.GetBytes(DistributionProtocol.Json.Serialize(new LauncherUpdateEnvelope { Payload = Convert.ToBase64String(payload), Signature = Convert.ToBase64String(k.SignData(payload, CryptoConfig.MapNameToOID("SHA256"))) }));
    };
    var descriptor = new LauncherUpdateDescriptor { Format = 1, Product = LauncherSelfUpdate.Product, Purpose = LauncherSelfUpdate.Purpose, Channel = LauncherSelfUpdate.Channel,
      Version = current.ToString(4), Sequence = 101, Bytes = bytes.LongLength, Sha256 = DistributionProtocol.Hash(bytes), Url = LauncherSelfUpdate.PayloadUrl(current) };
    Func<byte[], Transport> transport = e => new Transport { Envelope = e, Payload = bytes };
    Func<Transport, LauncherUpdateEnvironment> env = t => new LauncherUpdateEnvironment { CurrentExecutable = exe, CacheRoot = Fixture(), PublicKey = key.ToXmlString(false),
      Endpoint = new Uri(LauncherSelfUpdate.LauncherMetadataUrl), Transport = t, StartProcess = p => false, CurrentVersionOverride = new Version(0, 0, 0, 1) };
    var good = transport(sign(descriptor, key));
    Assert.NotNull(LauncherSelfUpdate.Prepare(env(good), Fixture()).Plan);
    Assert.Equal(1, good.Downloads);
    // An envelope signed with any other key must be refused.
    Assert.Throws<IOException>(() => LauncherSelfUpdate.Prepare(env(transport(sign(descriptor, new RSACryptoServiceProvider(2048)))), Fixture()));
    // A hash that does not match the downloaded bytes must be refused.
    descriptor.Sha256 = new string('0', 64);
    Assert.Throws<IOException>(() => LauncherSelfUpdate.Prepare(env(transport(sign(descriptor, key))), Fixture()));
  }
}
