/*
 * Checks which shader-preset assets GraphicsProfileSync.PersonalAssets reports, using real style
 * archives copied from the repository root into a new GUID-named store. For each style after the
 * first, it writes a selection record listing that style's asset files. Assets that the first
 * style's package has and the selected one lacks must then appear with a null value, while new
 * update files and runtime DLLs must not appear. Next it saves a sparse profile snapshot and
 * checks that explicit nulls and custom hashes survive, including while the first archive is
 * missing. Failures write FAIL and set exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

static class GraphicsProfileAssetTests
{
    static void Check(bool value, string message)
    {
        if (!value) throw new Exception(message);
    }

    static void Put(SettingsStore store, string path, byte[] bytes)
    {
        FileTransaction.Write(store.At(path), bytes);
    }

    public static void Run(string root)
    {
        string result = Path.Combine(root, "_CodexNotes/profile-graphics-assets-tests.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(result));
        try
        {
            // repository reads the real archives under root, while store is the isolated fixture
            // that every write goes to.
            SettingsStore repository = new SettingsStore(root, null);
            SettingsStore store = new SettingsStore(Path.Combine(root, "_CodexNotes/asset-evidence-" + Guid.NewGuid().ToString("N")), null);
            // Targets[0] gets placeholder bytes before any package or profile state is read.
            Put(store, store.Targets[0], FileTransaction.Bytes("# personal profile\r\n"));
            foreach (EnbStyle style in EnbStyles.All)
                Put(store, style.Archive, File.ReadAllBytes(repository.At(style.Archive)));

            EnbStyle selected = EnbStyles.All[0];
            // The first style's package is the baseline that omissions are measured against.
            var expected = EnbStyles.Package(store.Root, selected);
            int omittedCount = 0;
            // Exact intentional omissions are legacy evidence even when the
            // embedded ZIP remains available. Unknown additions stay invisible.
            foreach (EnbStyle style in EnbStyles.All.Skip(1))
            {
                var exactPackage = EnbStyles.Package(store.Root, style);
                // The selection's Files lists only those keys of the selected package that pass
                // EnbStyles.Asset.
                Put(store, "IxleZo/enb-selection.json", FileTransaction.Bytes(FileTransaction.Json.Serialize(new EnbSelection { Id = style.Id, Files = exactPackage.Keys.Where(EnbStyles.Asset).ToArray() })));
                var historical = GraphicsProfileSync.PersonalAssets(store.Root, null);
                // An asset counts as omitted when it passes Asset, exists in the baseline package
                // and is missing from the selected package.
                foreach (var omitted in expected.Where(pair => EnbStyles.Asset(pair.Key) && !exactPackage.ContainsKey(pair.Key)))
                {
                    omittedCount++;
                    Check(historical.ContainsKey(omitted.Key) && historical[omitted.Key] == null, "Pinned selected preset lost its intentionally omitted baseline asset: " + omitted.Key);
                }
                Check(!historical.ContainsKey("enbseries/brand-new-update.fx"), "Legacy evidence invented absence for a new update asset");
                Check(!historical.ContainsKey("d3d11.dll") && !historical.ContainsKey("enbseries/KiLoaderSatelliteENB.dllplugin"), "Legacy absence evidence includes runtime DLLs");

                var state = GraphicsProfileSync.Capture(store.Root);
                // The captured state is overwritten with the selected package's shared-path
                // entries before the sparse null and custom entries are added.
                foreach (var pair in exactPackage.Where(pair => GraphicsProfileSync.IsSharedPath(pair.Key))) state[pair.Key] = pair.Value;
                // A profile snapshot is allowed to be deliberately sparse.
                state["enbseries/intentionally-removed.fx"] = null;
                state["enbseries/custom.fx"] = FileTransaction.Bytes("personal shader bytes");
                Put(store, GraphicsProfileSync.PathFor(store.ProfileName), GraphicsProfileSync.Encode(state));
                var saved = GraphicsProfileSync.PersonalAssets(store.Root, null);
                Check(saved.ContainsKey("enbseries/intentionally-removed.fx") && saved["enbseries/intentionally-removed.fx"] == null, "Valid snapshot did not preserve explicit shader absence");
                // The saved map holds the value Maintenance.Hash returns for the custom bytes, not
                // the bytes themselves, so the check compares against that hash.
                Check(saved.ContainsKey("enbseries/custom.fx") && saved["enbseries/custom.fx"] == Maintenance.Hash(state["enbseries/custom.fx"]), "Saved personal shader hash changed");
                Check(!saved.ContainsKey("enbseries/brand-new-update.fx"), "Saved snapshot invented absence for a new update asset");
                byte[] archiveBytes = File.ReadAllBytes(store.At(EnbStyles.All[0].Archive));
                try
                {
                    // Writing null bytes takes the first archive away. PersonalAssets must then
                    // add at least one warning while still returning the saved null and the same
                    // custom hash.
                    Put(store, EnbStyles.All[0].Archive, null);
                    var unavailableWarnings = new List<string>();
                    var absentWithoutArchive = GraphicsProfileSync.PersonalAssets(store.Root, unavailableWarnings);
                    Check(unavailableWarnings.Count > 0 && absentWithoutArchive.ContainsKey("enbseries/intentionally-removed.fx") && absentWithoutArchive["enbseries/intentionally-removed.fx"] == null && absentWithoutArchive["enbseries/custom.fx"] == saved["enbseries/custom.fx"], "Missing canonical package discarded explicit personal state");
                }
                finally { Put(store, EnbStyles.All[0].Archive, archiveBytes); }
                // Removing the snapshot makes the next style start from selection evidence alone.
                Put(store, GraphicsProfileSync.PathFor(store.ProfileName), null);
            }
            // This guards against the loop passing without ever checking an omitted asset.
            Check(omittedCount > 0, "Real pinned package fixture did not exercise missing baseline assets");

            System.IO.File.WriteAllText(result, "PASS: four real pinned nondefault ENB packages; intentionally omitted canonical assets preserved; validated saved null and custom hash evidence preserved with or without canonical archive; unknown new update files not suppressed; runtime DLLs excluded. No game launched.");
        }
        catch (Exception ex)
        {
            File.WriteAllText(result, "FAIL: " + ex);
            Environment.ExitCode = 1;
        }
    }
}
