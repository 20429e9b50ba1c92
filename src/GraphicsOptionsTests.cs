/*
 * Tests how graphics preferences are stored, migrated from legacy files, validated and reported,
 * and checks the main window's graphics controls, all in a new fixture directory. Actual writes
 * the real texture and depth-of-field state into the store's target files. Save stores a choice
 * through GraphicsOptions.Remember. Run chains these with Read calls in a fixed order, so each
 * step depends on the preferences file that earlier steps left behind. A failed Check throws; Run
 * catches it, writes FAIL with the exception to the result file and sets exit code 1, and
 * otherwise writes PASS.
 */
using System;
using System.IO;

static class GraphicsOptionsTests
{
    static void Check(bool value, string message)
    {
        if (!value) throw new Exception(message);
    }

    /// <summary>
    /// Only InvalidDataException and IOException count as a rejection. Any other exception escapes
    /// and fails the run as a plain error. An action that returns normally fails the Check with the
    /// given message.
    /// </summary>
    static void Reject(Action action, string message)
    {
        bool rejected = false;
        try { action.Invoke(); }
        catch (InvalidDataException) { rejected = true; }
        catch (IOException) { rejected = true; }
        Check(rejected, message);
    }

    static void Actual(SettingsStore s, int texture, bool dof)
    {
        // Writes one line for each TextureMods entry: the entry at index texture gets a "+" prefix
        // and every other entry gets "-". For example, texture 1 with entries x, y, z gives "-x",
        // "+y", "-z". The lines are CRLF-separated and the text ends with a CRLF.
        string lines = string.Join("\r\n", System.Linq.Enumerable.Select(SettingsStore.TextureMods, (name, i) => (i == texture ? "+" : "-") + name)) + "\r\n";
        FileTransaction.Write(s.At(s.Targets[0]), FileTransaction.Bytes(lines));
        // Targets[4] receives an [EFFECT] section whose EnableDepthOfField value is the lowercase
        // text "true" or "false".
        FileTransaction.Write(s.At(s.Targets[4]), FileTransaction.Bytes("[EFFECT]\r\nEnableDepthOfField=" + (dof ? "true" : "false") + "\r\n"));
    }

    static void Save(SettingsStore s, int textureChoice, int textureActual, int dofChoice, bool actualDof)
    {
        // Remember only returns a FileChange; nothing reaches disk until change.After is written
        // to change.Path on the next line.
        FileChange change = GraphicsOptions.Remember(s, textureChoice, textureActual, dofChoice, actualDof);
        FileTransaction.Write(s.At(change.Path), change.After);
    }

    public static void Run(string root)
    {
        string notes = Path.Combine(root, "_CodexNotes");
        Directory.CreateDirectory(notes);
        string result = Path.Combine(notes, "graphics-options-tests.txt");
        try
        {
            // The GUID-named directory means leftovers from earlier runs cannot affect what Read
            // sees.
            SettingsStore store = new SettingsStore(Path.Combine(notes, "graphics-options-fixtures", Guid.NewGuid().ToString("N")), null);
            Actual(store, 1, true);
            // With no preferences file, Read takes the values from the actual files: texture 1 and
            // DoF true must come back as explicit choices 1 and 1, and reading must not create the
            // json file.
            GraphicsOptions migrated = GraphicsOptions.Read(store);
            Check(migrated.TextureChoice == 1 && migrated.DepthOfFieldChoice == 1, "Migration must preserve actual texture and DoF as explicit choices");
            Check(!File.Exists(store.At("IxleZo/graphics-options.json")), "Reading legacy settings wrote a preferences file");

            // A fixed choice of 1 that equals the actual texture 1 must stay 1 and not turn into
            // -1. The loop then checks that presets 0 to 3 all resolve to texture 1.
            Save(store, 1, 1, 1, true);
            GraphicsOptions pinned = GraphicsOptions.Read(store);
            Check(pinned.TextureChoice == 1, "Fixed texture equal to Medium changed to FollowPreset after reload");
            for (int preset = 0; preset < 4; preset++) Check(GraphicsOptions.ResolveTexture(pinned.TextureChoice, preset) == 1, "Fixed texture changed with quality");

            // Choice -1 means follow the preset; with that choice, presets 2 and 3 must both
            // resolve to texture 2.
            Save(store, -1, 1, -1, true);
            GraphicsOptions follow = GraphicsOptions.Read(store);
            Check(follow.TextureChoice == -1 && follow.DepthOfFieldChoice == -1, "Follow intent did not survive reload");
            Check(GraphicsOptions.ResolveTexture(follow.TextureChoice, 2) == 2 && GraphicsOptions.ResolveTexture(follow.TextureChoice, 3) == 2, "High/Ultra default should be detailed compressed textures");

            // The actual texture moves to 2 before the follow choice is saved again, so the saved
            // state differs from the last save while -1 must still persist.
            Actual(store, 2, false);
            Save(store, -1, 2, -1, false);
            Check(GraphicsOptions.Read(store).TextureChoice == -1, "Following a new tier lost texture intent");

            // These bytes are compared after the next read, which must report the external texture
            // 0 and DoF true as choices 0 and 1 without touching the preferences file.
            byte[] before = File.ReadAllBytes(store.At("IxleZo/graphics-options.json"));
            Actual(store, 0, true);
            GraphicsOptions external = GraphicsOptions.Read(store);
            Check(external.TextureChoice == 0 && external.DepthOfFieldChoice == 1, "External texture/DoF changes were not preserved explicitly");
            Check(System.Linq.Enumerable.SequenceEqual(before, File.ReadAllBytes(store.At("IxleZo/graphics-options.json"))), "Readback changed saved preference bytes");

            // Each record is defective in one way: an empty object, a missing DepthOfFieldAtSave
            // field, TextureChoice 4, fixed TextureChoice 1 with TextureAtSave 0,
            // DepthOfFieldChoice 0, and DepthOfFieldAtSave given as a string.
            string[] invalid = new string[] {
                "{}",
                "{\"Format\":1,\"TextureChoice\":-1,\"TextureAtSave\":1,\"DepthOfFieldChoice\":-1}",
                "{\"Format\":1,\"TextureChoice\":4,\"TextureAtSave\":1,\"DepthOfFieldChoice\":-1,\"DepthOfFieldAtSave\":true}",
                "{\"Format\":1,\"TextureChoice\":1,\"TextureAtSave\":0,\"DepthOfFieldChoice\":-1,\"DepthOfFieldAtSave\":true}",
                "{\"Format\":1,\"TextureChoice\":1,\"TextureAtSave\":1,\"DepthOfFieldChoice\":0,\"DepthOfFieldAtSave\":true}",
                "{\"Format\":1,\"TextureChoice\":1,\"TextureAtSave\":1,\"DepthOfFieldChoice\":1,\"DepthOfFieldAtSave\":\"true\"}",
            };
            for (int i = 0; i < invalid.Length; i++)
            {
                string damaged = invalid[i];
                // Each damaged text replaces the preferences file. Read must throw one of Reject's
                // exception types, and the file text must stay identical afterwards.
                FileTransaction.Write(store.At("IxleZo/graphics-options.json"), FileTransaction.Bytes(damaged));
                Action read = () => GraphicsOptions.Read(store);
                Reject(read, "Invalid or incomplete preferences were accepted");
                Check(File.ReadAllText(store.At("IxleZo/graphics-options.json")) == damaged, "Invalid preference read modified the source");
            }
            LodPreferences lod = new LodPreferences();
            // Deviations takes the preset, the texture and the LOD preferences. Preset 3 with
            // texture 2 must report none, while texture 3 must include the expected label.
            Check(GraphicsOptions.Deviations(3, 2, lod).Length == 0, "Universal Ultra default wrongly marked modified");
            Check(System.Linq.Enumerable.Contains(GraphicsOptions.Deviations(3, 3, lod), "свои текстуры"), "Original textures need a visible deviation");
            // With index 2 set to LOD choice 3 and full grass on, preset 2 with texture 1 must
            // yield exactly three deviations and a label containing the modified marker.
            lod.Choices[2] = 3;
            lod.Grass[2] = true;
            Check(GraphicsOptions.Deviations(2, 1, lod).Length == 3 && GraphicsOptions.PresetLabel(2, 1, lod).Contains("изменён"), "Texture/LOD/FullGrass modifications are not visible");
            // Putting the LOD choice back to 2 and grass off, with texture 2, must give zero
            // deviations.
            lod.Choices[2] = 2;
            lod.Grass[2] = false;
            Check(GraphicsOptions.Deviations(2, 2, lod).Length == 0, "Explicit LOD equal to base should not report a workload deviation");

            // The window is loaded from Assets and its controls are looked up with FindName. The
            // casts throw if a control has another type, which also fails the run.
            System.Windows.Window window = Assets.Window();
            Check(((System.Windows.Controls.ComboBox)window.FindName("DepthOfField")).Items.Count == 3, "DoF choice is missing");
            Check(window.FindName("GraphicsOverview") is System.Windows.Controls.TextBlock && window.FindName("DepthOfFieldHint") is System.Windows.Controls.TextBlock, "Effective graphics summary is missing");
            Check(Assets.Text("MainWindow.xaml").Contains("Графика сохраняется для выбранного профиля"), "Per-profile graphics scope is not explained");
            window.Close();
            // Reached only after every Check has passed.
            File.WriteAllText(result, "PASS: conservative legacy migration; fixed texture equal to preset survives reload and every tier; follow intent persists; High/Ultra texture defaults; external texture and DoF edits pinned without writes; corrupt/incomplete/inconsistent state rejected unchanged; texture/LOD/FullGrass deviations visible; DoF XAML controls and per-profile graphics scope. Isolated fixtures only, no game launched.");
        }
        catch (Exception ex) { File.WriteAllText(result, "FAIL: " + ex); Environment.ExitCode = 1; }
    }
}
