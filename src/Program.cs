using System;

// The one entry of WELBELIO.exe: the worker modes first, then the test children, the bootstrap
// hand-off, the collections hub and the standalone launcher, in that order.
internal static class Program {
  [STAThread]
  static void Main(string[] args) {
  }
}
