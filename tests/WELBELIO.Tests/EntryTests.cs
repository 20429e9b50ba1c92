using System;
using System.IO;
using Xunit;

public class EntryTests {
  static string Fixture() { string d = Path.Combine(Path.GetTempPath(), "welbelio-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }

  [Fact]
  public void CatalogWorkerRefusesAJobOutsideItsRoot() {
    string job = Path.Combine(Fixture(), "job.json");
    File.WriteAllText(job, "{\"root\":\"" + Fixture().Replace("\\", "\\\\") + "\",\"profile\":\"P\"}");
    CatalogRefresh.Run(job);
    Assert.Equal(1, Environment.ExitCode);
    Assert.Equal("Неверный путь задания каталога.", File.ReadAllText(job + ".error"));
    Environment.ExitCode = 0;
  }

  [Fact]
  public void BootstrapHandOffParsesStrictlyAndLeavesOtherArgumentsAlone() {
    var other = new[] { "--root", Fixture() };
    Assert.Same(other, LauncherSelfUpdate.AcceptBootstrapArguments(other));
    string sha = new string('a', 64);
    Assert.Throws<IOException>(() => LauncherSelfUpdate.AcceptBootstrapArguments(new[] { "--root", "r", "--launcher-bootstrap", sha }));
    Assert.Throws<IOException>(() => LauncherSelfUpdate.AcceptBootstrapArguments(new[] { "--root", "r", "--launcher-bootstrap", sha, "--launcher-parent", "0", "--launcher-source", "", "--launcher-full", "0", "--launcher-install", "0" }));
    Assert.Throws<IOException>(() => LauncherSelfUpdate.AcceptBootstrapArguments(new[] { "--root", "r", "--launcher-bootstrap", sha, "--launcher-parent", "7", "--launcher-source", "s", "--launcher-full", "0", "--launcher-install", "0", "--launcher-target", "collections" }));
  }

  [Fact]
  public void HostPlanIsolatesForwardsOrStays() {
    string root = Fixture(), runtime = Path.Combine(root, "IxleZo", "Runtime");
    string installed = Path.Combine(root, LauncherHost.InstalledName), download = Path.Combine(Fixture(), "WELBELIO.exe");
    string hash = new string('b', 64);
    Func<string, string> validate = p => hash;
    var first = LauncherHost.Plan(root, installed, r => false, validate);
    Assert.Equal(LauncherHostAction.Isolate, first.Action);
    Assert.Equal(Path.Combine(runtime, "WelbeLio-" + hash.Substring(0, 16) + ".exe"), first.Target);
    Assert.Equal(LauncherHostAction.ForwardInstalled, LauncherHost.Plan(root, download, r => true, validate).Action);
    Assert.Equal(LauncherHostAction.Stay, LauncherHost.Plan(root, first.Target, r => true, validate).Action);
    Assert.Equal(LauncherHostAction.Stay, LauncherHost.Plan(root, download, r => false, validate).Action);
    Assert.Equal(LauncherHostAction.Stay, LauncherHost.Plan(root, download, r => true, p => { if (p == installed) throw new BadImageFormatException(); return hash; }).Action);
    Assert.Throws<IOException>(() => LauncherHost.Plan(root, installed, r => false, p => "BAD"));
  }
}
