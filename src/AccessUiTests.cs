/*
 * Drives the AccessWindow activation dialog through a series of scenarios, using stub service
 * delegates in place of a real server, and checks return values, control states and how often the
 * activation delegate ran. Dialog shows the window modally and invisibly, runs one scenario once
 * it has loaded, then rethrows any failure. Run shares the locals active, calls and statusCalls
 * with the stubs and resets them between scenarios, so the order of scenarios matters. Any failed
 * check throws; full success appends one PASS line to results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

static class AccessUiTests {
    private static void Check(bool condition, string text) { if (!condition) throw new Exception(text); }
    /// <summary>
    /// Reads a private instance field by name through reflection. An unknown name makes GetField
    /// return null, so it fails here with a NullReferenceException rather than a check message.
    /// </summary>
    private static T Field<T>(AccessWindow w, string name) {
        FieldInfo f = typeof(AccessWindow).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
        return (T)f.GetValue(w);
    }
    /// <summary>
    /// An exception inside the async Loaded handler would not reach the caller, so it is stored in
    /// failed and rethrown after ShowDialog returns. The finally block closes the window only if
    /// the scenario or the window has not already closed it.
    /// </summary>
    private static bool? Dialog(AccessUiServices services, Func<AccessWindow, Task> action) {
        Exception failed = null;
        AccessWindow w = new AccessWindow(true, services) { Opacity = 0, ShowActivated = false, ShowInTaskbar = false };
        w.Loaded += async delegate {
            try { await action(w); } catch (Exception ex) { failed = ex; }
            finally { if (w.IsVisible) w.Close(); }
        };
        // ShowDialog keeps pumping messages until Close, so the scenario's awaits resume on the UI
        // thread while this call blocks.
        bool? result = w.ShowDialog();
        if (failed != null) throw failed;
        return result;
    }
    internal static void Run(List<string> results) {
        bool active = false; int calls = 0; int statusCalls = 0;
        AccessUiServices services = new AccessUiServices();
        // The Activate stubs set active to simulate a confirmed activation, which Activated then
        // reports.
        services.Activated = delegate { return active; };
        services.Summary = delegate { return "Активация тестового компьютера"; };
        services.Activate = delegate(string value, CancellationToken stop) { calls++; active = true; };
        services.Status = delegate(CancellationToken stop) { statusCalls++; throw new IOException("Redundant status request"); };
        services.Disconnect = delegate(CancellationToken stop) { throw new Exception("Unexpected disconnect"); };
        bool? accepted = Dialog(services, async delegate(AccessWindow w) {
            Field<TextBox>(w, "code").Text = "VELRELIX-AAAA-AAAA-AAAA-AAAA-AAAA-AAAA";
            Check(await w.ActivateEntered(), "valid activation rejected");
        });
        Check(accepted == true && calls == 1 && statusCalls == 0, "activation did not close with successful continuation, or sent redundant status request");
        // active is already true, so Ensure must return true without calling Activate again,
        // leaving calls at 1.
        Check(AccessWindow.Ensure(null, services) && calls == 1, "already activated device unnecessarily prompted or reactivated");
        active = false; calls = 0;
        bool? cancelled = Dialog(services, delegate(AccessWindow w) { w.Close(); return Task.FromResult(true); });
        Check(cancelled != true && calls == 0, "cancel activated or continued installation");
        Dialog(services, async delegate(AccessWindow w) {
            Field<TextBox>(w, "code").Text = "123";
            Check(!await w.ActivateEntered() && calls == 0, "invalid format reached server");
            Check(Field<TextBox>(w, "code").Text == "123" && Field<Button>(w, "activate").IsEnabled, "format failure discarded input or disabled retry");
        });
        // This stub fails without setting active, simulating a lost connection.
        services.Activate = delegate(string value, CancellationToken stop) { calls++; throw new IOException("Нет связи с сервером."); };
        bool? offline = Dialog(services, async delegate(AccessWindow w) {
            Field<TextBox>(w, "code").Text = "VELRELIX-AAAA-AAAA-AAAA-AAAA-AAAA-AAAA";
            Check(!await w.ActivateEntered(), "offline activation continued");
            Check(w.IsVisible && Field<TextBox>(w, "code").Text == "VELRELIX-AAAA-AAAA-AAAA-AAAA-AAAA-AAAA" && Field<Button>(w, "activate").IsEnabled && Field<Button>(w, "close").IsEnabled, "offline error prevented retry/cancel or lost input");
            // Replacing the delegate on the shared services object switches the retry to success,
            // so the expected total is two calls: one failed and one succeeded.
            services.Activate = delegate(string value, CancellationToken stop) { calls++; active = true; };
            Check(await w.ActivateEntered(), "retry after connection recovery failed");
        });
        Check(offline == true && calls == 2, "offline retry failed or duplicated requests");
        active = false; calls = 0;
        // Returns without setting active, so the activation is never confirmed.
        services.Activate = delegate(string value, CancellationToken stop) {
            calls++;
        };
        bool? unconfirmed = Dialog(services, async delegate(AccessWindow w) {
            Field<TextBox>(w, "code").Text = "VELRELIX-AAAA-AAAA-AAAA-AAAA-AAAA-AAAA";
            Check(!await w.ActivateEntered(), "unconfirmed activation was accepted");
        });
        Check(unconfirmed != true, "missing receipt permitted continuation");
        // The 5000 ms wait keeps the first request pending while the second click is tried. A
        // timeout throws, so a stuck test ends instead of hanging.
        ManualResetEvent release = new ManualResetEvent(false);
        try {
            calls = 0;
            services.Activate = delegate(string value, CancellationToken stop) {
                calls++;
                if (!release.WaitOne(5000)) throw new IOException("Test deadline");
                active = true;
            };
            bool? duplicate = Dialog(services, async delegate(AccessWindow w) {
                Field<TextBox>(w, "code").Text = "VELRELIX-AAAA-AAAA-AAAA-AAAA-AAAA-AAAA";
                // Not awaited yet, so this request is still in flight during the checks below.
                Task<bool> first = w.ActivateEntered();
                try {
                    Check(!Field<Button>(w, "activate").IsEnabled && !Field<Button>(w, "close").IsEnabled, "pending request left controls unlocked");
                    Check(!await w.ActivateEntered(), "duplicate activation was allowed");
                } finally {
                    // Releasing in finally lets the first request finish even if a check throws,
                    // so the dialog can still close.
                    release.Set();
                }
                Check(await first, "in-flight activation failed");
            });
            Check(duplicate == true && calls == 1, "duplicate click sent more than one activation");
        } finally {
            if (release != null) release.Dispose();
        }
        results.Add("PASS isolated real activation dialog: valid code auto-continues, prior activation skips prompt, cancel/bad format/offline/unconfirmed receipt never continue, retry preserves code, double click sends one request");
    }
}
