using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;

// The one entry of WELBELIO.exe: the worker modes first, then the test children, the bootstrap
// hand-off, the collections hub and the standalone launcher, in that order.
internal static class Program {
  [STAThread]
  static void Main(string[] args) {
    // Workers take no mutex and show no window; they set the exit code themselves.
    if (args.Length == 2 && args[0] == "--preview-worker") { PreviewWorker.Run(args[1]); return; }
    if (args.Length == 2 && args[0] == "--preview-audit") { PreviewWorker.RunAudit(args[1]); return; }
    if (args.Length == 2 && args[0] == "--catalog-worker") { CatalogRefresh.Run(args[1]); return; }
    if (args.Length == 3 && args[0] == "--game-icon") {
      long ticks;
      if (long.TryParse(args[2], NumberStyles.None, CultureInfo.InvariantCulture, out ticks)) GameWindowIcon.Run(args[1], ticks);
      return;
    }
    // The bootstrap probe must run before the strict bootstrap parse, which would refuse it.
    if (args.Length > 0 && args[0] == "--launcher-bootstrap-probe") { LauncherSelfUpdateTests.ProcessProbe(args); return; }
    RunApplication(args);
  }

  // Kept out of Main so that the worker modes above start without loading WPF.
  static void RunApplication(string[] args) {
    try {
      // The process fixture must be active before the hub decides whether it handles the arguments.
      if (args.Length == 2 && args[0] == LauncherEntryProcessContext.Flag) LauncherEntryProcessContext.Initialize(args[1]);
      args = LauncherSelfUpdate.AcceptBootstrapArguments(args);
      if (CollectionApplication.TryRun(args)) return;
      RunStandalone();
    } catch (Exception error) {
      if (!LauncherEntryProcessContext.Failure("entry-error", error)) {
        MessageBox.Show(error.Message, "WELBELIO", MessageBoxButton.OK, MessageBoxImage.Error);
        Environment.ExitCode = 1;
      }
    }
  }

  // The VELRELIX launcher on its own: routed to the installed or isolated copy first, then one window
  // per session under the launcher mutex; a restart requested by the window starts after the mutex is free.
  static void RunStandalone() {
    string root = LauncherEntryProcessContext.Active ? LauncherEntryProcessContext.Root :
      LauncherHost.ResolveRoot(Path.GetDirectoryName(Path.GetFullPath(Assembly.GetExecutingAssembly().Location)), false, DistributionLocation.Read());
    if (LauncherHost.StartIfNeeded(root)) return;
    LauncherShortcuts.Ensure(root);
    string restart;
    bool owned;
    using (var mutex = new Mutex(true, "Local\\IxleZoLauncher23", out owned)) {
      if (!owned) {
        LauncherEntryProcessContext.Record("mutex-blocked", root);
        if (!LauncherEntryProcessContext.Active) MessageBox.Show("Лаунчер уже открыт. Найди его на панели задач.", "WELBELIO");
        return;
      }
      try { restart = LauncherEntryProcessContext.Active ? LauncherEntryProcessContext.RunWindow() : RunWindow(root); }
      finally { mutex.ReleaseMutex(); LauncherEntryProcessContext.Record("mutex-released", root); }
    }
    if (restart != null) { DistributionSetup.OpenLauncher(restart); LauncherEntryProcessContext.Record("restart-spawned", restart); }
    LauncherEntryProcessContext.Record("done", root);
  }

  static string RunWindow(string root) {
    var application = new Application();
    if (!LauncherHost.CanUseInstalledLauncher(root)) {
      var installer = new DistributionWindow(root);
      application.Run(installer);
      return installer.RestartRoot;
    }
    Window window = Assets.Window();
    var launcher = new Launcher(window, root);
    application.Run(window);
    return launcher.RestartRoot;
  }
}
