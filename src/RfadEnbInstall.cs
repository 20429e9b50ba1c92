/*
 * Applies the chosen ENB preset to a game folder as part of a release install, then records what
 * the folder should hold. Prepare reads the stored preset choice and the bright-night record, and
 * stops if the release's ENB files differ from the factory manifest. It then plans writes or
 * removals for each covered path and commits them. Finally it reads back every observed path into
 * a snapshot. The returned object reports which paths it handled (Covers) and rechecks the disk
 * against the snapshot (Verify); Prepare returns null when no preset work is needed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

/// <summary>Последовательная установка и проверка подготовленного RFAD/ENB.</summary>
internal sealed class RfadEnbInstall
{
    /// <summary>
    /// Game folder that every relative path is resolved against.
    /// </summary>
    private readonly string root;
    /// <summary>
    /// Snapshot taken after the commit: each path the plan observed, including the two state files,
    /// mapped to the bytes the service reported; keys ignore case.
    /// </summary>
    private readonly Dictionary<string, byte[]> expected;
    /// <summary>
    /// Every path Prepare walked, whether or not it was rewritten, matched case-insensitively.
    /// </summary>
    private readonly HashSet<string> covered;

    private RfadEnbInstall(
        string root,
        Dictionary<string, byte[]> expected,
        HashSet<string> covered)
    {
        this.root = root;
        this.expected = expected;
        this.covered = covered;
    }

    internal bool Covers(string path) { return covered.Contains(path); }

    /// <summary>
    /// Rereads each snapshot path and throws on the first one whose bytes differ, so an edit made
    /// after Prepare is reported. Cancellation is checked before each file.
    /// </summary>
    internal void Verify(CancellationToken stop)
    {
        foreach (var item in expected)
        {
            stop.ThrowIfCancellationRequested();
            if (!FileTransaction.Equal(RfadEnbStyles.Read(root, item.Key), item.Value))
            {
                throw new IOException(
                    "ENB RFAD изменился во время проверки: " + item.Key +
                    ". Повтори проверку после закрытия редакторов.");
            }
        }
    }

    internal static RfadEnbInstall Prepare(
        string root,
        RfadRelease release,
        CancellationToken stop,
        Action idle)
    {
        // A null exception path means a pending save in any profile blocks the install.
        RfadEnbStyles.RequireSettled(root, null);
        var selected = RfadEnbStyles.Selected(root);
        var nights = RfadEnbStyles.Nights(root);
        // With no choice file or the stock RFAD preset, and no bright nights, the release files
        // already give the wanted state. Example: selected "current", nights null → null.
        if ((selected == "current" || selected == "rfad") && nights == null)
        {
            return null;
        }
        var package = RfadEnbStyles.Data;
        // Every ENB asset in the release must match its factory entry in hash and size; otherwise
        // the user must first return to the stock preset and turn off bright nights.
        foreach (var file in release.Files.Where(f => RfadEnbStyles.Asset(f.Path)))
        {
            RfadEnbFactoryFile factory;
            if (!package.Manifest.Factory.TryGetValue(file.Path, out factory) ||
                file.Hash != factory.Blake3 || file.Size != factory.Size)
            {
                throw new IOException(
                    "Новый выпуск меняет основу ENB. Сначала выбери «RFAD · исходный» " +
                    "и выключи светлые ночи; затем обнови сборку.");
            }
        }
        var service = new RfadGraphics(root, "RFAD - Pelvarix pack");
        var plan = new RfadGraphicsPlan { Root = root, Profile = service.Profile };
        // Observing both state files puts them into plan.Observed, so the snapshot and Verify
        // cover them even though nothing here writes them.
        service.Observe(plan, ".rfad-graphics/enb-choice.json");
        service.Observe(plan, ".rfad-graphics/enb-nights.json");
        // Keeping the installed ENB means keeping the stock RFAD files as the target.
        var target = selected == "current" ? "rfad" : selected;
        var desired = RfadEnbStyles.Files(target);
        var covered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var exposure = nights == null
            ? new Dictionary<string, NightValue>(StringComparer.OrdinalIgnoreCase)
            : nights.Values.ToDictionary(v => v.Path, StringComparer.OrdinalIgnoreCase);
        // For "current" only the night-patched files are touched; for any named preset, every path
        // that any preset contains is walked.
        var paths = selected == "current" ? (IEnumerable<string>)exposure.Keys : package.Paths;
        foreach (var path in paths)
        {
            stop.ThrowIfCancellationRequested();
            var original = service.Observe(plan, path);
            byte[] want;
            desired.TryGetValue(path, out want);
            // The target preset lacks this path. A file whose hash matches some preset's copy is
            // removed; content that no preset knows stops the install and stays on disk.
            if (want == null)
            {
                if (original != null)
                {
                    var current = RfadGraphics.Hash(original);
                    var known = package.Manifest.Styles.Values.Any(
                        s => s.ContainsKey(path) && s[path] == current);
                    if (!known)
                    {
                        throw new IOException(
                            "В папке выбранного ENB появился изменённый файл прежнего пресета: " +
                            path + ". Он сохранён без изменений.");
                    }
                    service.Put(plan, path, null);
                }
            }
            else
            {
                // An ini file the target preset has and the disk already holds is left alone,
                // which keeps personal settings. Non-ini files and missing ini files are written.
                if (!RfadEnbStyles.Ini(path) || original == null)
                {
                    NightValue value;
                    if (exposure.TryGetValue(path, out value))
                    {
                        // Reapplies the stored lifted exposure so the new bytes keep bright
                        // nights.
                        want = RfadEnbStyles.Exposure(want, value.Applied);
                    }
                    // Identical content is not queued, so an already prepared folder leaves
                    // plan.Files empty and skips the commit.
                    if (!FileTransaction.Equal(original, want))
                    {
                        service.Put(plan, path, want);
                    }
                }
            }
            covered.Add(path);
        }
        if (plan.Files.Count > 0)
        {
            stop.ThrowIfCancellationRequested();
            // The callback checks cancellation and then runs idle each time the commit calls it.
            service.CommitEnbDuringInstall(plan, () =>
            {
                stop.ThrowIfCancellationRequested();
                if (idle != null) { idle(); }
            }
            );
        }
        // Taken after the commit, so the snapshot reflects the planned final contents.
        var expected = plan.Observed.ToDictionary(
            x => x.Key,
            x => service.Current(plan, x.Key), StringComparer.OrdinalIgnoreCase);
        var prepared = new RfadEnbInstall(root, expected, covered);
        // Confirms at once that the disk matches the snapshot before the result is handed out.
        prepared.Verify(stop);
        return prepared;
    }
}
