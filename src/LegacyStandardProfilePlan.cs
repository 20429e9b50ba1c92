/*
 * Records the bytes of an old profile's source files and the selected profile at check time, so
 * that later steps can confirm nothing changed in between. AcceptInstalled reconciles the record
 * with an installation plan. For each installed change to a recorded path, it checks the recorded
 * bytes against the plan's before hash, then the file on disk against the planned hash, and stores
 * those bytes as the new expectation. Verify then compares each source file with its installed
 * bytes when present, otherwise with the originally recorded bytes. This means AcceptInstalled
 * must run after installation writes its files and before Verify.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

internal sealed class LegacyStandardProfilePlan {
    public string Label = "VELRELIX 2.3";
    internal Dictionary<string, byte[]> Sources = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
    internal Dictionary<string, byte[]> InstalledSources = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
    public string Source, Name, Baseline, Warning;
    internal string Fingerprint, Selection;
    internal OfficialProfileUpdateEvidence OfficialProfiles;

    public void Verify(string root, bool newProfileAfterPayload = false) {
        // When newProfileAfterPayload is true, the selected-profile check is skipped and only file
        // contents are compared.
        if (!newProfileAfterPayload && !string.Equals(LegacyStandardProfile.SourceProfile(root), Selection, StringComparison.OrdinalIgnoreCase)) throw new IOException("Выбранный профиль изменился после проверки. Повтори проверку обновления; исходные профили сохранены.");
        foreach (KeyValuePair<string, byte[]> pair in Sources) { byte[] expected; if (!InstalledSources.TryGetValue(pair.Key, out expected)) expected = pair.Value; if (!FileTransaction.Equal(expected, FileTransaction.Read(DistributionProtocol.SafePath(root, pair.Key, true)))) throw new IOException("Старый профиль изменился после проверки: " + Source + ". Повтори проверку обновления; исходные файлы сохранены."); }
    }

    internal void AcceptInstalled(DistributionPlan installation) {
        foreach (DistributionChange change in installation.Changes) {
            byte[] before;
            if (Sources.TryGetValue(change.File.Path, out before)) {
                // A null recorded value hashes to null, so it matches only a change whose Before
                // is also null.
                string beforeHash = before == null ? null : DistributionProtocol.Hash(before);
                if (beforeHash != change.Before) throw new IOException("Исходный профиль не совпал с проверенным планом установки.");
                string path = DistributionProtocol.SafePath(installation.Root, change.File.Path, true);
                byte[] installedBytes = FileTransaction.Read(path);
                // The file is re-read after installation. Any difference from the planned hash,
                // including a missing file, throws.
                if ((installedBytes == null ? null : DistributionProtocol.Hash(installedBytes)) != change.File.Hash) throw new IOException("Файл профиля изменился после установки: " + change.File.Path);
                InstalledSources[change.File.Path] = installedBytes;
            }
        }
    }
}
