/*
 * Runs the 3D outfit preview: a fixed light rig and a rotatable scene, mouse and button camera
 * controls, and a debounced pipeline that turns the current outfit into a capped list of model
 * keys, converts uncached ones in a separate worker process and draws the resulting mesh files.
 * previewRevision ties the steps together: RefreshPreview bumps it, and results from older
 * revisions are dropped and retried through the timer. Converted files are cached per profile
 * under "profile|model" keys in previewFiles, and RenderPreview reads the binary mesh format with
 * bounds on every count and index.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Web.Script.Serialization;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Shell;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Microsoft.Win32;
using WelbeLio;

internal sealed partial class Launcher
{
    /// <summary>
    /// Wires the viewport once. The scene visual wraps previewScene in previewRotation, so changing
    /// the angle turns the model without rebuilding it.
    /// </summary>
    void InitPreview()
    {
        var viewport = C<Viewport3D>("OutfitPreview");
        var lights = new Model3DGroup();
        lights.Children.Add(new AmbientLight(Color.FromRgb(185, 185, 180)));
        lights.Children.Add(new DirectionalLight(Color.FromRgb(245, 239, 222), new Vector3D(-1, 2, -1)));
        lights.Children.Add(new DirectionalLight(Color.FromRgb(145, 170, 189), new Vector3D(1, -2, -.2)));
        viewport.Children.Add(new ModelVisual3D { Content = lights });
        previewVisual = new ModelVisual3D { Content = previewScene, Transform = new RotateTransform3D(previewRotation) };
        viewport.Children.Add(previewVisual);
        PreviewCamera();
        C<ComboBox>("PreviewBody").SelectedIndex = 0;
        C<ComboBox>("PreviewBody").SelectionChanged += delegate { if (!characterLoading) Attempt(CharacterSelectionChanged); };
        // Buttons turn by 30 degrees; face and full framing reset the angle to 180.
        Click("PreviewLeft", delegate { previewAngle -= 30; previewRotation.Angle = previewAngle; });
        Click("PreviewRight", delegate { previewAngle += 30; previewRotation.Angle = previewAngle; });
        Click("PreviewFace", delegate { previewRig.Face(); previewAngle = 180; previewRotation.Angle = previewAngle; PreviewCamera(); });
        Click("PreviewFull", delegate { PreviewFrame(false); previewAngle = 180; previewRotation.Angle = previewAngle; });
        // previewCameraUpdating is set while PreviewCamera writes the slider, so that write does
        // not move the rig a second time.
        C<Slider>("PreviewHeight").ValueChanged += delegate { if (!previewCameraUpdating) { previewRig.Move(C<Slider>("PreviewHeight").Value); PreviewCamera(); } };
        var surface = C<Grid>("PreviewSurface");
        // Left drag rotates and pans; right drag or Shift pans only. Capturing the mouse keeps
        // drag events coming when the pointer leaves the surface.
        surface.MouseDown += delegate(object sender, MouseButtonEventArgs e)
        { if (e.ChangedButton != MouseButton.Left && e.ChangedButton != MouseButton.Right) return; previewDragging = true; previewPanOnly = e.ChangedButton == MouseButton.Right || (Keyboard.Modifiers & ModifierKeys.Shift) != 0; previewPointer = e.GetPosition(surface); surface.CaptureMouse(); e.Handled = true; };
        surface.MouseMove += delegate(object sender, MouseEventArgs e)
        {
            if (!previewDragging) return; var p = e.GetPosition(surface);
            // Rotation is 0.8 degrees per horizontal pixel, so a 50-pixel drag turns 40 degrees.
            if (!previewPanOnly) previewAngle += (p.X - previewPointer.X) * .8;
            previewRig.Pan(p.Y - previewPointer.Y, Math.Max(1, surface.ActualWidth), Math.Max(1, surface.ActualHeight));
            previewPointer = p; previewRotation.Angle = previewAngle; PreviewCamera();
        };
        surface.MouseUp += delegate { previewDragging = false; surface.ReleaseMouseCapture(); };
        // Capture can be lost without a MouseUp, so dragging is reset here too.
        surface.LostMouseCapture += delegate { previewDragging = false; };
        surface.MouseWheel += delegate(object sender, MouseWheelEventArgs e) { previewRig.Zoom(e.Delta, e.GetPosition(surface).Y, surface.ActualWidth, surface.ActualHeight); PreviewCamera(); e.Handled = true; };
        // Resizing refits the camera only in whole-body framing.
        surface.SizeChanged += delegate { if (previewRig.Whole) { previewRig.Full(surface.ActualWidth, surface.ActualHeight); PreviewCamera(); } };
        // Debounce: each refresh restarts the 350 ms timer; while a worker runs, ticks keep firing
        // without action until it finishes.
        previewDelay = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        previewDelay.Tick += delegate { if (previewWorking) return; previewDelay.Stop(); StartPreview(); };
        // The close flag is checked under the same lock that registers a worker process, so a
        // process is either killed here or never started; InvalidOperationException covers a
        // process no longer associated with the object.
        window.Closed += delegate
        {
            previewClosed = true; previewDelay.Stop();
            lock (previewProcessLock) { try { if (previewProcess != null && !previewProcess.HasExited) previewProcess.Kill(); } catch (InvalidOperationException) { } }
        };
        RenderPreview(new string[0]);
    }

    /// <summary>
    /// The camera sits Distance back on negative Y at height Height, looks along +Y with Z up, with
    /// a 35-degree field of view.
    /// </summary>
    void PreviewCamera()
    {
        C<Viewport3D>("OutfitPreview").Camera = new PerspectiveCamera(new Point3D(0, -previewRig.Distance, previewRig.Height),
            new Vector3D(0, previewRig.Distance, 0), new Vector3D(0, 0, 1), 35);
        previewCameraUpdating = true;
        try { C<Slider>("PreviewHeight").Value = previewRig.Height; }
        finally { previewCameraUpdating = false; }
    }

    void PreviewFrame(bool face)
    {
        var surface = C<Grid>("PreviewSurface");
        if (face) previewRig.Face(); else previewRig.Full(surface.ActualWidth, surface.ActualHeight);
        PreviewCamera();
    }

    /// <summary>
    /// Index 2 gives sex 1 and index 1 gives sex 0; index 0 follows the selected character, or 0
    /// without one. Sex 1 selects the female models.
    /// </summary>
    int PreviewSex() { int i = C<ComboBox>("PreviewBody").SelectedIndex; return i == 2 ? 1 : i == 1 ? 0 : SelectedCharacter == null ? 0 : SelectedCharacter.sex; }

    /// <summary>
    /// Rebuilds the model list for the current outfit and hair and schedules loading; it loads
    /// nothing itself.
    /// </summary>
    void RefreshPreview()
    {
        if (previewDelay == null || playerData == null || !PreviewCanWork) return;
        previewDeferredResult = null;
        RefreshStudio();
        // previewCurrent shows what the selected character wears instead of the draft.
        string[] pieces = previewCurrent ? SelectedCharacter.worn ?? new string[0] : outfitPieces.ToArray();
        PlayerCard target = PreviewTarget();
        int sex = target.sex;
        string race = target.race;
        var models = new List<string>();
        previewUnsupported = 0;
        previewUnavailable.Clear();
        previewModelSlots.Clear();
        previewFailure = null;
        string hair = previewCurrent ? SelectedCharacter.hair : selectedHair;
        // Without chosen hair, the selected character's own hair is used when the sexes match and
        // that hair is offered for the target.
        if (string.IsNullOrEmpty(hair) && SelectedCharacter != null && SelectedCharacter.sex == sex && playerData.Hair(target, "").Any(h => PlayerData.SameKey(h.key, SelectedCharacter.hair))) hair = SelectedCharacter.hair;
        // Hair is left out when some piece has a slot in mask 0x802, passes the armor check and
        // has a model for this sex.
        previewHairHidden = pieces.Any(delegate (string k) { WardrobeItem w; return playerData.Items.TryGetValue(k, out w) && (w.slots & 0x802) != 0 && PreviewLibrary.ArmorProblem(w, target) == null && PreviewLibrary.Match(k, race, true).Any(p => !string.IsNullOrWhiteSpace(sex == 1 ? p.female : p.male)); });
        foreach (string key in pieces.Concat(string.IsNullOrEmpty(hair) || previewHairHidden ? new string[0] : new[] { hair }))
        {
            WardrobeItem item;
            // Each key that cannot be drawn is counted and named in previewUnavailable rather than
            // stopping the refresh.
            if (!playerData.Items.TryGetValue(key, out item) || !playerData.Plugins.Contains(item.plugin) || !playerData.Plugins.Contains(item.source) || !PreviewLibrary.Contains(key))
            { previewUnsupported++; previewUnavailable.Add(playerData.NameOf(key)); continue; }
            if ((item.kind == "ARMO" && PreviewLibrary.ArmorProblem(item, target) != null) || (item.kind == "HDPT" && PreviewLibrary.ItemProblem(key) != null))
            { previewUnsupported++; previewUnavailable.Add(item.name); continue; }
            var matches = PreviewLibrary.Match(key, race, item.kind == "ARMO");
            string[] files = matches.Select(p => sex == 1 ? p.female : p.male).Where(p => !string.IsNullOrWhiteSpace(p)).ToArray();
            if (files.Length == 0) { previewUnsupported++; previewUnavailable.Add(item.name); continue; }
            // Slot bits are OR-ed per file, so a file used by two items carries both; head parts
            // add no bits but still register the file.
            foreach (string file in files) { models.Add(file); uint slots; previewModelSlots.TryGetValue(file, out slots); previewModelSlots[file] = slots | (item.kind == "ARMO" ? item.slots : 0); }
        }
        string gender = sex == 1 ? "female" : "male";
        string path = "@mannequin/actors/character/character assets/";
        // Mannequin entries start with "@"; the face is always required, default hair only when no
        // hair is chosen and none is hidden.
        var requiredMannequin = new List<string> { "@portrait/" + gender + "-face" };
        if (string.IsNullOrEmpty(hair) && !previewHairHidden) requiredMannequin.Add("@portrait/" + gender + "-hair");
        // The mannequin always has face, body, hands and feet bases; outfit models draw over them.
        requiredMannequin.Add(path + gender + "body_1.nif");
        requiredMannequin.Add(path + gender + "hands_1.nif");
        requiredMannequin.Add(path + gender + "feet_1.nif");
        mannequinModels = requiredMannequin.ToArray();
        // Mannequin entries go first, so Distinct keeps them and the 128 cap cuts outfit models
        // instead.
        models.InsertRange(0, mannequinModels);
        string[] allModels = models.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Models past 128 count as unsupported: 130 distinct models add 2.
        previewUnsupported += Math.Max(0, allModels.Length - 128);
        previewModels = allModels.Take(128).ToArray();
        // A new revision makes any in-flight worker result stale.
        previewRevision++;
        RenderPreview(new string[0]);
        C<TextBlock>("PreviewStatus").Text = previewModels.Length == 0
            ? (previewUnsupported > 0 ? "У выбранных вещей нет подходящей модели для этого манекена." : "Добавь вещи двойным щелчком или выбери готовый образ. Поворот — мышью, масштаб — колесом.")
            : "Загружаю модели комплекта… Можно продолжать выбирать вещи.";
        // Restarting the timer debounces rapid edits; with nothing to load it stays off.
        previewDelay.Stop(); if (previewModels.Length > 0) previewDelay.Start();
        RefreshDraftActions();
    }

    /// <summary>
    /// Timer target: replays a deferred result first, otherwise loads uncached models for the
    /// current revision.
    /// </summary>
    void StartPreview()
    {
        if (catalogUpdating || !PreviewCanWork) return;
        if (previewDeferredResult != null)
        {
            Action deferred = previewDeferredResult;
            previewDeferredResult = null;
            deferred();
            return;
        }
        if (previewModels.Length == 0 || previewClosed) return;
        // State is copied to locals so the worker thread works on one consistent request.
        int revision = previewRevision;
        string profile = store.ProfileName;
        string root = store.Root;
        string[] models = previewModels.ToArray();
        int unsupported = previewUnsupported;
        string[] uncached = models.Where(m => !previewFiles.ContainsKey(profile + "|" + m)).ToArray();
        // With everything cached the result is shown at once with zero failures.
        if (uncached.Length == 0) { ShowPreviewResult(revision, profile, models, unsupported, 0, null); return; }
        previewWorking = true;
        ThreadPool.QueueUserWorkItem(delegate
        {
            PreviewResult result = null;
            string error = null;
            string previewRoot = Path.Combine(root, "IxleZo/Cache/Preview");
            string jobPath = null;
            try
            {
                Directory.CreateDirectory(previewRoot);
                // Keep exceptions and timeouts isolated in one bounded child process.
                jobPath = Path.Combine(previewRoot, "job-" + Guid.NewGuid().ToString("N") + ".json");
                // The request is passed to the child by file path; success is read from a
                // ".result" file beside it.
                File.WriteAllText(jobPath, FileTransaction.Json.Serialize(new PreviewRequest { root=root, profile=profile, models=uncached }));
                var start=new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, "--preview-worker \"" + jobPath + "\"") { UseShellExecute=false, CreateNoWindow=true, WorkingDirectory=previewRoot };
                using (var child=new Process { StartInfo=start })
                {
                    // Checking previewClosed and starting under the lock means the close handler
                    // either sees this process and kills it or the process never starts.
                    lock (previewProcessLock) { if (previewClosed) return; child.Start(); previewProcess=child; }
                    // Waits 90 seconds, then kills the child and waits briefly for it to exit
                    // before failing.
                    if (!child.WaitForExit(90000)) { child.Kill(); child.WaitForExit(3000); throw new IOException("Подготовка заняла слишком много времени."); }
                    lock (previewProcessLock) previewProcess=null;
                    // A non-zero exit code, a missing result file or an existing error file all
                    // count as failure.
                    if (child.ExitCode != 0 || !File.Exists(jobPath + ".result") || File.Exists(jobPath + ".error")) throw new IOException(PreviewRuntime.JobError(jobPath, "Не удалось подготовить примерку (код " + child.ExitCode + "). Лаунчер продолжает работать."));
                    result=FileTransaction.Json.Deserialize<PreviewResult>(File.ReadAllText(jobPath + ".result"));
                    if (result == null || result.files == null) throw new InvalidDataException("Получен неполный результат примерки. Повтори загрузку моделей.");
                }
            }
            catch (Exception ex) { error=ex.Message; result=null; }
            finally
            {
                // On failure the job file stays, with an ".error" file holding the message; on
                // success the job and result files are deleted. File errors during this cleanup
                // are ignored.
                lock (previewProcessLock) previewProcess=null;
                if (jobPath != null)
                {
                    try { if (error != null) { if (!File.Exists(jobPath + ".error")) File.WriteAllText(jobPath + ".error", error); } else foreach (string p in new[] { jobPath, jobPath + ".result" }) if (File.Exists(p)) File.Delete(p); }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            }
            // After close or dispatcher shutdown there is no UI to update, so the busy flag is
            // reset here.
            if (previewClosed || window.Dispatcher.HasShutdownStarted) { previewWorking=false; return; }
            try { window.Dispatcher.BeginInvoke(new Action(delegate
            {
                previewWorking = false;
                if (previewClosed) return;
                // A result for another root or profile is discarded and the timer restarted to
                // load for the current one.
                if (!string.Equals(root, store.Root, StringComparison.OrdinalIgnoreCase) || profile != store.ProfileName)
                { if (previewModels.Length > 0 && PreviewCanWork) previewDelay.Start(); return; }
                if (result != null)
                {
                    int written = 0;
                    // result.files lists paths only for models not named in missing, in request
                    // order, so they are assigned in sequence: uncached [a, b, c] with missing
                    // ["b:…"] and files [fa, fc] maps a to fa and c to fc; written stops at the
                    // end of files.
                    foreach (string model in uncached) if (!(result.missing ?? new string[0]).Any(s => s.StartsWith(model + ":", StringComparison.OrdinalIgnoreCase)) && written < result.files.Length) previewFiles[profile + "|" + model] = result.files[written++];
                }
                // A stale revision is not shown; the timer retries for the current model list.
                if (revision == previewRevision) ShowPreviewResult(revision, profile, models, unsupported, result == null ? models.Length : (result.missing ?? new string[0]).Length, error);
                else if (previewModels.Length > 0 && PreviewCanWork) previewDelay.Start();
            })); } catch (InvalidOperationException) { previewWorking = false; }
        });
    }

    /// <summary>
    /// Shows cached files for a revision that is still current for this profile; when the preview
    /// cannot work yet, the call is stored and StartPreview replays it.
    /// </summary>
    void ShowPreviewResult(int revision, string profile, string[] models, int unsupported, int failed, string error)
    {
        if (revision != previewRevision || profile != store.ProfileName) return;
        if (!PreviewCanWork) { previewDeferredResult = () => ShowPreviewResult(revision, profile, models, unsupported, failed, error); return; }
        if (revision != previewRevision) return;
        string[] cached = models.Where(m => previewFiles.ContainsKey(profile + "|" + m)).Select(m => previewFiles[profile + "|" + m]).Where(f => !string.IsNullOrEmpty(f)).Distinct().ToArray();
        previewCompletedRevision = revision;
        // Any model still without a cache entry counts as failed, even if the worker did not
        // report it.
        failed = Math.Max(failed, models.Count(m => !previewFiles.ContainsKey(profile + "|" + m)));
        // A worker error wins; otherwise any unsupported or failed model gives a message naming up
        // to two unavailable items.
        previewFailure = error ?? ((unsupported + failed <= 0) ? null :
            "Не удалось показать комплект полностью. " + (previewUnavailable.Count > 0 ? "Проверь: " + string.Join(", ", previewUnavailable.Take(2)) + "." : "Обнови сведения или выбери другой предмет."));
        // If drawing throws, the scene is left empty and a generic failure message is shown.
        try { RenderPreview(cached); C<TextBlock>("PreviewStatus").Text = (previewFailure ?? "Реальные модели вещей · примерный вид.") + (models.Any(PreviewLibrary.TextureWarning) ? " Часть текстур недоступна — цвет может отличаться." : "") + (previewHairHidden ? " Причёска скрыта головным убором. Сними его для просмотра волос." : " Лицо, фигура, физика ткани и свет в игре отличаются."); }
        catch (Exception) { RenderPreview(new string[0]); previewFailure = "Эту модель не удалось показать. Выбери другой предмет или обнови сведения."; C<TextBlock>("PreviewStatus").Text = previewFailure; }
        // Rerun so the apply button sees the completed revision.
        RefreshDraftActions();
    }

    /// <summary>
    /// Draws the mannequin and the given cached files; with no files only the mannequin is drawn.
    /// Files must lie under the preview cache folder and match the expected binary layout, and any
    /// violation throws.
    /// </summary>
    void RenderPreview(string[] files)
    {
        previewScene.Children.Clear();
        // occupied gathers the slot bits of outfit models whose cached file is in the list.
        uint occupied = 0;
        var cachedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in previewModelSlots)
            if (previewFiles.TryGetValue(store.ProfileName + "|" + entry.Key, out string cached) && files.Contains(cached, StringComparer.OrdinalIgnoreCase))
            { occupied |= entry.Value; cachedFiles.Add(cached); }
        var hiddenFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string marker in mannequinModels)
        {
            // Body, hands and feet markers map to bits 4, 8 and 128; a base whose bit an outfit
            // model occupies is hidden unless its file is also an outfit file.
            uint group = (uint)(marker.EndsWith("body_1.nif") ? 4 : marker.EndsWith("hands_1.nif") ? 8 : marker.EndsWith("feet_1.nif") ? 128 : 0);
            if ((occupied & group) != 0 && previewFiles.TryGetValue(store.ProfileName + "|" + marker, out string mannequinFile) && !cachedFiles.Contains(mannequinFile)) hiddenFiles.Add(mannequinFile);
        }
        files = files.Where(f => !hiddenFiles.Contains(f)).ToArray();
        // covered records which bases are still drawn from files, so Mannequin receives both
        // occupied and covered regions.
        uint covered = 0;
        foreach (var marker in mannequinModels)
        {
            if (!previewFiles.TryGetValue(store.ProfileName + "|" + marker, out string file) || !files.Contains(file, StringComparer.OrdinalIgnoreCase)) continue;
            if (marker.EndsWith("head.nif") || marker.EndsWith("-face")) covered |= 1;
            if (marker.EndsWith("body_1.nif")) covered |= 4;
            if (marker.EndsWith("hands_1.nif")) covered |= 8;
            if (marker.EndsWith("feet_1.nif")) covered |= 128;
        }
        Mannequin(previewScene, PreviewSex() == 1, occupied | covered);
        var pending = new List<GeometryModel3D>();
        long totalVertices = 0;
        // The trailing separator keeps a sibling folder sharing the prefix from passing the check.
        string cacheRoot = Path.GetFullPath(Path.Combine(store.Root, "IxleZo/Cache/Preview")) + Path.DirectorySeparatorChar;
        foreach (string file in files)
        {
            // Files over 64,000,000 bytes are rejected before reading.
            if (!Path.GetFullPath(file).StartsWith(cacheRoot, StringComparison.OrdinalIgnoreCase) || new FileInfo(file).Length > 64000000L) throw new InvalidDataException("Invalid preview cache");
            using (var br = new BinaryReader(File.OpenRead(file)))
            {
                if (br.ReadInt32() != 0x3150524E) throw new InvalidDataException("Invalid preview format");
                // Layout: header, shape count 1 to 256, then per shape a texture path, vertex and
                // face counts, each vertex as x, y, z, u, v floats, and three indices per face.
                int count = br.ReadInt32();
                if (count < 1 || count > 256) throw new InvalidDataException("Invalid shape count");
                for (int s = 0; s < count; s++)
                {
                    string texture = br.ReadString();
                    int vertices = br.ReadInt32(), faces = br.ReadInt32();
                    // Per-shape limits and a 650,000-vertex total across all files keep the scene
                    // bounded; the counts are checked before any vertex of the shape is read.
                    totalVertices += vertices; if (vertices < 1 || vertices > 200000 || faces < 1 || faces > 400000 || totalVertices > 650000) throw new InvalidDataException("Preview mesh exceeds bounds");
                    var mesh = new MeshGeometry3D();
                    for (int v = 0; v < vertices; v++) { mesh.Positions.Add(new Point3D(br.ReadSingle(), br.ReadSingle(), br.ReadSingle())); mesh.TextureCoordinates.Add(new Point(br.ReadSingle(), br.ReadSingle())); }
                    // Each index must refer to a vertex of this shape.
                    for (int i = 0; i < faces * 3; i++) { int index = br.ReadInt32(); if (index < 0 || index >= vertices) throw new InvalidDataException("Invalid preview index"); mesh.TriangleIndices.Add(index); }
                    mesh.Freeze();
                    // Plain grey is used when the texture is empty, outside the cache or missing.
                    bool transparent = false; Brush brush = new SolidColorBrush(Color.FromRgb(163, 168, 169));
                    if (texture.Length > 0 && Path.GetFullPath(texture).StartsWith(cacheRoot, StringComparison.OrdinalIgnoreCase) && File.Exists(texture))
                    {
                        // OnLoad reads the image fully so the file is not kept open.
                        var image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.UriSource = new Uri(texture); image.EndInit(); image.Freeze();
                        transparent = PreviewMaterials.Transparent(image);
                        // An absolute 1×1 viewport with tiling makes texture coordinates repeat
                        // outside 0 to 1.
                        brush = new ImageBrush(image) { ViewportUnits = BrushMappingMode.Absolute, Viewport = new System.Windows.Rect(0, 0, 1, 1), TileMode = TileMode.Tile };
                    }
                    brush.Freeze();
                    var material = new DiffuseMaterial(brush);
                    material.Freeze();
                    // Using the same material on the back makes faces visible from both sides.
                    var model = new GeometryModel3D(mesh, material) { BackMaterial = material };
                    model.Freeze();
                    // Transparent surfaces are drawn after opaque ones.
                    if (transparent) pending.Add(model); else previewScene.Children.Add(model);
                }
            }
        }
        foreach (var model in pending) previewScene.Children.Add(model);
    }
}
