/*
 * Runs preview jobs described by a job file whose models are converted from mesh files into
 * compact binary geometry packages stored in the preview cache. Run exports up to 128 models and
 * writes one result file listing package paths and failures. RunAudit exports every model, reads
 * each package back to check and measure it, and streams one JSON line per model along with
 * progress and marker files. Both resolve assets through PreviewAssets and load meshes with the
 * NifNative bindings. Export calls Texture for each shape to get a cached PNG from an external
 * converter, and OriginalHeadTransform for parts placed relative to the head.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

internal static class PreviewWorker {
    [DllImport("kernel32", EntryPoint="LoadLibrary", CharSet=CharSet.Unicode, SetLastError=true)]
    static extern IntPtr LoadLibrary(string path);

    /// <summary>
    /// Per-model list of texture conversion messages that RunAudit assigns before each export;
    /// Export appends only when it is non-null, and Run never assigns it.
    /// </summary>
    static List<string> textureWarnings;
    /// <summary>
    /// Maps texture scope plus logical path to a converted PNG path for the life of the process, so
    /// repeated textures skip reading and conversion; keys compare case-insensitively.
    /// </summary>
    static readonly Dictionary<string, string> preparedTextures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);


    /// <summary>
    /// Audits every distinct model in the job: exports it, reads the package back with bounds and
    /// validity checks, and appends one JSON object per model to job.jsonl. A model's failure
    /// becomes an error line rather than stopping the run; only failures outside the loop write
    /// job.error and set exit code 1.
    /// </summary>
    public static void RunAudit(string job) {
        try {
            PreviewRequest request = FileTransaction.Json.Deserialize<PreviewRequest>(File.ReadAllText(job));
            string cacheRoot = FileTransaction.Within(request.root, "IxleZo/Cache/Preview");
            // The job file must sit inside the preview cache folder; appending the separator stops
            // a sibling folder whose name merely starts with the cache path from matching.
            if (!Path.GetFullPath(job).StartsWith(cacheRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) { throw new InvalidDataException("Invalid audit job path"); }
            string tools = PreviewRuntime.Ensure(request.root);
            PreviewAssets modAssets = new PreviewAssets(request.root, request.profile, false);
            int index = 0;
            using (StreamWriter results = new StreamWriter(job + ".jsonl", false)) {
                results.AutoFlush = true;
                foreach (string logical in (request.models ?? new string[0]).Distinct(StringComparer.OrdinalIgnoreCase)) {
                    // BeginTracking is called and a fresh warnings list is assigned before each
                    // model, so the dependencies and texture messages in its result line are
                    // gathered during this model's export.
                    modAssets.BeginTracking();
                    textureWarnings = new List<string>();
                    string file = "", error = null;
                    long vertexCount = 0, triangleCount = 0;
                    int shapeCount = 0;
                    // Bounds start at the opposite infinities so the first vertex sets both; they
                    // are written as null when no vertex reached them.
                    double[] min = new[] { double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity };
                    double[] max = new[] { double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity };
                    // Written before the export so that if the process dies mid-model, job.current
                    // names the model being processed.
                    File.WriteAllText(job + ".current", logical);
                    try {
                        file = Export(logical, modAssets, cacheRoot, tools);
                        // An empty path means Export found no visible shapes; that model is
                        // reported as invisible with zero counts.
                        if (file.Length > 0) {
                            using (BinaryReader reader = new BinaryReader(File.OpenRead(file))) {
                                // Package layout: header int, shape count, then per shape a
                                // length-prefixed texture path, vertex and triangle counts, five
                                // floats per vertex (position then UV) and three ints per
                                // triangle, matching what Export writes.
                                if (reader.ReadInt32() != 827347534) { throw new InvalidDataException("Invalid preview header"); }
                                shapeCount = reader.ReadInt32();
                                if (shapeCount < 1 || shapeCount > 256) { throw new InvalidDataException("Invalid shape count"); }
                                for (int i = 0; i < shapeCount; i++) {
                                    string texture = reader.ReadString();
                                    int vertices = reader.ReadInt32(), triangles = reader.ReadInt32();
                                    vertexCount += vertices;
                                    triangleCount += triangles;
                                    // Counts are added before the check, so a running total of
                                    // 650000 vertices across all shapes is enforced as well as the
                                    // per-shape limits.
                                    if (vertices < 1 || vertices > 200000 || triangles < 1 || triangles > 400000 || vertexCount > 650000) { throw new InvalidDataException("Preview mesh exceeds bounds"); }
                                    MeshGeometry3D mesh = new MeshGeometry3D();
                                    for (int v = 0; v < vertices; v++) {
                                        double x = reader.ReadSingle(), y = reader.ReadSingle(), z = reader.ReadSingle(), u = reader.ReadSingle(), w = reader.ReadSingle();
                                        double[] point = new[] { x, y, z };
                                        if (point.Any(n => double.IsNaN(n) || double.IsInfinity(n)) || double.IsNaN(u) || double.IsNaN(w) || double.IsInfinity(u) || double.IsInfinity(w)) { throw new InvalidDataException("Non-finite vertex or UV"); }
                                        for (int axis = 0; axis < 3; axis++) {
                                            min[axis] = Math.Min(min[axis], point[axis]);
                                            max[axis] = Math.Max(max[axis], point[axis]);
                                        }
                                        mesh.Positions.Add(new Point3D(x, y, z));
                                        mesh.TextureCoordinates.Add(new Point(u, w));
                                    }
                                    // Each triangle is three indices, so triangles * 3 ints are
                                    // read; every index must fall inside this shape's own
                                    // vertices.
                                    for (int t = 0; t < triangles * 3; t++) {
                                        int index3 = reader.ReadInt32();
                                        if (index3 < 0 || index3 >= vertices) { throw new InvalidDataException("Invalid triangle index"); }
                                        mesh.TriangleIndices.Add(index3);
                                    }
                                    mesh.Freeze();
                                    Brush brush = Brushes.Gray;
                                    if (texture.Length > 0) {
                                        // OnLoad makes EndInit decode the PNG immediately, so an
                                        // unreadable texture file throws here and is reported as
                                        // this model's error.
                                        BitmapImage image = new BitmapImage();
                                        image.BeginInit();
                                        image.CacheOption = BitmapCacheOption.OnLoad;
                                        image.UriSource = new Uri(texture);
                                        image.EndInit();
                                        image.Freeze();
                                        brush = new ImageBrush(image);
                                        brush.Freeze();
                                    }
                                    DiffuseMaterial material = new DiffuseMaterial(brush);
                                    material.Freeze();
                                    // BackMaterial reuses the same material so faces seen from
                                    // behind are shaded too.
                                    GeometryModel3D model = new GeometryModel3D(mesh, material) { BackMaterial = material };
                                    model.Freeze();
                                }
                            }
                        }
                    } catch (Exception ex) { error = ex.GetType().Name + ": " + ex.Message; }
                    index++;
                    // Status is error when anything threw, invisible when Export returned an empty
                    // path, otherwise ok; duplicate texture messages are collapsed.
                    results.WriteLine(FileTransaction.Json.Serialize(new { model = logical, status = error != null ? "error" : file.Length == 0 ? "invisible" : "ok", error = error, file = file, vertices = vertexCount, triangles = triangleCount, shapes = shapeCount, min = min[0] <= max[0] ? min : null, max = min[0] <= max[0] ? max : null, textures = textureWarnings.Distinct().ToArray(), dependencies = modAssets.Dependencies() }));
                    // Every 20 models the count is written atomically to job.progress and a full
                    // collection is forced, e.g. after models 20, 40 and 60.
                    if (index % 20 == 0) { CatalogStore.Atomic(job + ".progress", index.ToString()); GC.Collect(); }
                }
            }
            // job.done holds the number of models processed and is written only after the results
            // file is closed.
            File.WriteAllText(job + ".done", index.ToString());
        } catch (Exception ex) { File.WriteAllText(job + ".error", ex.ToString()); Environment.ExitCode = 1; }
    }

    /// <summary>
    /// Exports up to 128 distinct requested models and writes job.result with the package paths
    /// plus a missing list of "model: message" entries; one model's failure does not stop the
    /// others.
    /// </summary>
    public static void Run(string job) {
        try {
            PreviewRequest request = FileTransaction.Json.Deserialize<PreviewRequest>(File.ReadAllText(job));
            string cacheRoot = FileTransaction.Within(request.root, "IxleZo/Cache/Preview");
            if (!Path.GetFullPath(job).StartsWith(cacheRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) { throw new InvalidDataException("Invalid preview job path"); }
            string tools = PreviewRuntime.Ensure(request.root);
            PreviewAssets modAssets = new PreviewAssets(request.root, request.profile, false);
            // Models prefixed @mannequin/ are read from the vanilla (Data-only) scope; all others
            // from the mod scope.
            PreviewAssets vanillaAssets = new PreviewAssets(request.root, request.profile, true);
            List<string> files = new List<string>(), missing = new List<string>();
            // Duplicates are removed case-insensitively before the cap is applied, so the 128
            // limit counts distinct names.
            foreach (string m in (request.models ?? new string[0]).Distinct(StringComparer.OrdinalIgnoreCase).Take(128)) {
                try {
                    bool mannequin = m.StartsWith("@mannequin/", StringComparison.Ordinal);
                    bool portrait = m.StartsWith("@portrait/", StringComparison.Ordinal);
                    // Substring(11) drops the @mannequin/ prefix, which is 11 characters long.
                    string logical = mannequin ? m.Substring(11) : m;
                    // Only the four fixed portrait names are accepted; each maps to one of two
                    // face geometry files, female or male by prefix, and the full portrait name
                    // goes to Export to select face or hair shapes.
                    if (portrait) {
                        if (!new[] { "@portrait/male-face", "@portrait/male-hair", "@portrait/female-face", "@portrait/female-hair" }.Contains(m)) { throw new InvalidDataException("Unknown display portrait"); }
                        logical = "actors/character/FaceGenData/FaceGeom/Skyrim.esm/" + (m.StartsWith("@portrait/female-") ? "000A2C8E" : "000B9980") + ".NIF";
                    }
                    // vanillaAssets is passed as the source of the head transform even when the
                    // model itself comes from the mod scope.
                    files.Add(Export(logical, mannequin ? vanillaAssets : modAssets, cacheRoot, tools, portrait ? m : null, vanillaAssets));
                } catch (Exception ex) { missing.Add(m + ": " + ex.Message); }
            }
            File.WriteAllText(job + ".result", FileTransaction.Json.Serialize(new PreviewResult { files = files.ToArray(), missing = missing.ToArray() }));
        } catch (Exception ex) { File.WriteAllText(job + ".error", ex.ToString()); Environment.ExitCode = 1; }
    }

    /// <summary>
    /// Resolves a shape's diffuse texture path to a cached PNG, returning empty for a blank path.
    /// The path is normalized, given a textures/ prefix, and tracked as a dependency even on a
    /// cache hit, before preparedTextures is checked and before any bytes are read.
    /// </summary>
    static string Texture(string logical, PreviewAssets assets, string cache, string tools) {
        if (string.IsNullOrWhiteSpace(logical)) { return ""; }
        logical = PreviewAssets.Logical(logical);
        if (!logical.StartsWith("textures/", StringComparison.OrdinalIgnoreCase)) { logical = "textures/" + logical; }
        assets.Track(logical);
        string cacheKey = assets.TextureScope + logical;
        string previous;
        if (preparedTextures.TryGetValue(cacheKey, out previous)) { return previous; }
        byte[] bytes = assets.Read(logical);
        // The PNG name comes from a hash of the texture bytes, so identical textures under
        // different paths or scopes share one converted file on disk.
        string key = "t-" + PreviewAssets.Hash(bytes);
        string png = Path.Combine(cache, key + ".png");
        if (File.Exists(png)) { preparedTextures[cacheKey] = png; return png; }
        string dds = Path.Combine(cache, key + ".dds");
        // The bytes are written as key.dds so the converter's output lands at the key.png path
        // checked below; finally removes this temporary file whether conversion succeeds or not.
        File.WriteAllBytes(dds, bytes);
        try {
            // Converts to PNG at 512 by 512 with one mip level, overwriting any existing output in
            // the cache folder.
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(tools, "texconv.exe"), "-nologo -y -ft png -w 512 -h 512 -m 1 -o \"" + cache + "\" \"" + dds + "\"") {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = tools, RedirectStandardOutput = true, RedirectStandardError = true
            };
            Process process = Process.Start(info);
            using (process) {
                // Both redirected streams are read asynchronously so the converter cannot stall on
                // full output pipes while this method waits.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // After 15 seconds the converter is killed and the texture fails; Export catches
                // this and records it as a texture message.
                if (!process.WaitForExit(15000)) { process.Kill(); throw new IOException("Texture conversion timeout"); }
                if (process.ExitCode != 0 || !File.Exists(png)) { throw new IOException("Texture conversion failed"); }
            }
        } finally { if (File.Exists(dds)) { File.Delete(dds); } }
        // Only successful conversions are remembered; a failure leaves no entry, so the same
        // texture is tried again next time.
        preparedTextures[cacheKey] = png;
        return png;
    }

    /// <summary>
    /// Converts one mesh into a preview package and returns its cache path, or empty when no shape
    /// is visible. It copies the mesh bytes to a temp file for the native loader, filters shapes,
    /// picks a transform per shape, writes each shape's texture, transformed vertices, UVs and
    /// triangles, and names the package by content hash. portrait limits shapes to face or hair;
    /// original supplies the head mesh for portrait shapes.
    /// </summary>
    static string Export(string logical, PreviewAssets assets, string cache, string tools, string portrait = null, PreviewAssets original = null) {
        logical = PreviewAssets.Logical(logical);
        if (!logical.StartsWith("meshes/", StringComparison.OrdinalIgnoreCase)) { logical = "meshes/" + logical; }
        byte[] data = assets.Read(logical);
        // Data shorter than 32 bytes or without the expected 20-byte ASCII signature is rejected
        // before native loading.
        if (data.Length < 32 || !Encoding.ASCII.GetString(data, 0, 20).StartsWith("Gamebryo File Format")) { throw new InvalidDataException("Unsupported NIF header"); }
        string nif = Path.Combine(cache, "m-" + PreviewAssets.Hash(data) + ".nif");
        File.WriteAllBytes(nif, data);
        IntPtr file = NifNative.new_NifFile__SWIG_0();
        try {
            if (NifNative.NifFile_Load__SWIG_3(file, nif) != 0) { throw new InvalidDataException("Unsupported NIF"); }
            NifNative.Check();
            IntPtr shapes = NifNative.NifFile_GetShapes(file);
            try {
                uint count = NifNative.vectorNiShape_size(shapes);
                if (count > 256) { throw new InvalidDataException("Too many shapes"); }
                List<byte[]> exported = new List<byte[]>();
                int visible = 0;
                for (int i = 0; i < count; i++) {
                    // Shapes with flag bit 1 set, with no shader, or with alpha under 0.01 are
                    // skipped and not counted as visible.
                    if ((NifNative.NiAVObject_flags_get(NifNative.vectorNiShape_getitem(shapes, i)) & 1u) != 0) { continue; }
                    IntPtr shader = NifNative.NifFile_GetShader(file, NifNative.vectorNiShape_getitem(shapes, i));
                    if (shader == IntPtr.Zero || NifNative.NiShader_GetAlpha(shader) < .01f) { continue; }
                    string shapeName = NifNative.NiStringRef_get__SWIG_0(NifNative.NiObjectNET_name_get(NifNative.vectorNiShape_getitem(shapes, i))) ?? "";
                    string diffuseName = NifNative.NifFile_GetTexturePathByIndex__SWIG_0(file, NifNative.vectorNiShape_getitem(shapes, i), 0) ?? "";
                    // A shape counts as hair if "hair" appears in its name or diffuse path; a
                    // -hair portrait keeps only hair shapes and a -face portrait keeps only the
                    // rest.
                    bool hair = shapeName.IndexOf("hair", StringComparison.OrdinalIgnoreCase) >= 0 || diffuseName.IndexOf("hair", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (portrait != null && hair != portrait.EndsWith("-hair")) { continue; }
                    visible++;
                    IntPtr shape = NifNative.vectorNiShape_getitem(shapes, i);
                    IntPtr vertices = NifNative.NifFile_GetVertsForShape__SWIG_0(file, shape);
                    IntPtr uvs = NifNative.NifFile_GetUvsForShape__SWIG_0(file, shape);
                    IntPtr triangles = NifNative.new_vectorTriangle__SWIG_0();
                    IntPtr m = IntPtr.Zero;
                    // ownsTransform records whether m was allocated here and must be deleted; the
                    // shape's parent transform fetched below is not owned.
                    bool ownsTransform = true;
                    try {
                        uint vertexCount = vertices == IntPtr.Zero ? 0 : NifNative.vectorVector3_size(vertices), uvCount = uvs == IntPtr.Zero ? 0 : NifNative.vectorVector2_size(uvs);
                        // These skips happen after the shape was counted as visible, so a file
                        // whose visible shapes all fail here throws No renderable geometry;
                        // continue still runs the finally cleanup.
                        if (vertexCount == 0 || vertexCount > 200000) { continue; }
                        if (!NifNative.NiShape_GetTriangles(shape, triangles)) { continue; }
                        uint triangleCount = NifNative.vectorTriangle_size(triangles);
                        if (triangleCount == 0 || triangleCount > 400000) { continue; }
                        m = NifNative.new_MatTransform();
                        // Skinned shapes use the inverse of their global-to-skin transform;
                        // otherwise, or when that lookup fails, the shape's own transform to its
                        // parent is used.
                        if (NifNative.NiShape_IsSkinned(shape) && NifNative.NifFile_GetShapeTransformGlobalToSkin(file, shape, m)) { IntPtr inverse = NifNative.MatTransform_InverseTransform(m); NifNative.delete_MatTransform(m); m = inverse; } else { NifNative.delete_MatTransform(m); m = NifNative.NiAVObject_GetTransformToParent(shape); ownsTransform = false; }
                        // For portraits, a shape whose translation z is within 1 of zero and whose
                        // highest vertex z is below 60 takes the head mesh's transform instead,
                        // e.g. offset z 0.2 with top vertex 35 is replaced, while offset z 120 is
                        // kept.
                        if (portrait != null) {
                            IntPtr offset = NifNative.MatTransform_translation_get(m);
                            float offsetZ = NifNative.Vector3_z_get(offset);
                            float highest = float.MinValue;
                            for (int v = 0; v < vertexCount; v++) { highest = Math.Max(highest, NifNative.Vector3_z_get(NifNative.vectorVector3_getitem(vertices, v))); }
                            if (Math.Abs(offsetZ) < 1 && highest < 60) {
                                if (ownsTransform) { NifNative.delete_MatTransform(m); }
                                // m is cleared before the call so that if OriginalHeadTransform
                                // throws, finally does not delete the transform already freed
                                // above.
                                m = IntPtr.Zero;
                                m = OriginalHeadTransform(original, cache, portrait.StartsWith("@portrait/female-"));
                                ownsTransform = true;
                            }
                        }
                        // In the vanilla scope, the male and female eye and mouth meshes always
                        // take the head transform, with female chosen by the file name ending.
                        if (assets.TextureScope == "vanilla|" && (logical.EndsWith("/eyesmale.nif", StringComparison.OrdinalIgnoreCase) || logical.EndsWith("/eyesfemale.nif", StringComparison.OrdinalIgnoreCase) || logical.EndsWith("/mouthhuman.nif", StringComparison.OrdinalIgnoreCase) || logical.EndsWith("/mouthhumanf.nif", StringComparison.OrdinalIgnoreCase))) {
                            if (ownsTransform) { NifNative.delete_MatTransform(m); }
                            m = IntPtr.Zero;
                            m = OriginalHeadTransform(assets, cache, logical.EndsWith("female.nif", StringComparison.OrdinalIgnoreCase) || logical.EndsWith("humanf.nif", StringComparison.OrdinalIgnoreCase));
                            ownsTransform = true;
                        }
                        // Unskinned vanilla shapes are carried through every ancestor node by
                        // composing each parent transform onto m; more than 64 levels is treated
                        // as a corrupt hierarchy.
                        if (assets.TextureScope == "vanilla|" && !NifNative.NiShape_IsSkinned(shape)) {
                            IntPtr parent = NifNative.NifFile_GetParentNode(file, shape);
                            int depth = 0;
                            while (parent != IntPtr.Zero) { if (++depth > 64) { throw new InvalidDataException("Invalid mannequin node hierarchy"); } IntPtr composed = NifNative.MatTransform_ComposeTransforms(NifNative.NiAVObject_GetTransformToParent(parent), m); if (ownsTransform) { NifNative.delete_MatTransform(m); } m = composed; ownsTransform = true; parent = NifNative.NifFile_GetParentNode(file, parent); }
                        }
                        // A texture failure leaves the shape untextured; the message is kept only
                        // when textureWarnings is set.
                        string texture = ""; try { texture = Texture(diffuseName, assets, cache, tools); } catch (Exception textureException) { if (textureWarnings != null) { textureWarnings.Add(textureException.Message); } }
                        // Portrait hair, beard and brow shapes that have a texture go through
                        // PreviewMaterials.PortraitHair, whose returned path replaces the texture.
                        if (portrait != null && texture.Length > 0 && (hair || shapeName.IndexOf("beard", StringComparison.OrdinalIgnoreCase) >= 0 || shapeName.IndexOf("brow", StringComparison.OrdinalIgnoreCase) >= 0)) {
                            texture = PreviewMaterials.PortraitHair(texture, cache);
                        }
                        // With NR_PREVIEW_TRACE set to 1, diagnostic lines are appended to text
                        // files in the cache: texture slots 0 to 8 for portrait shapes, the final
                        // translation, and each shape's name, texture and alpha.
                        if (portrait != null && Environment.GetEnvironmentVariable("NR_PREVIEW_TRACE") == "1") { for (uint slot = 0; slot < 9; slot++) { File.AppendAllText(Path.Combine(cache, "portrait-textures.txt"), shapeName + " | " + slot + " | " + NifNative.NifFile_GetTexturePathByIndex__SWIG_0(file, shape, slot) + Environment.NewLine); } }
                        if (Environment.GetEnvironmentVariable("NR_PREVIEW_TRACE") == "1") { IntPtr trace = NifNative.MatTransform_translation_get(m); File.AppendAllText(Path.Combine(cache, "shape-trace.txt"), "TRANSFORM " + logical + " skin=" + NifNative.NiShape_IsSkinned(shape) + " xyz=" + NifNative.Vector3_x_get(trace) + "," + NifNative.Vector3_y_get(trace) + "," + NifNative.Vector3_z_get(trace) + Environment.NewLine); }
                        if (Environment.GetEnvironmentVariable("NR_PREVIEW_TRACE") == "1") { File.AppendAllText(Path.Combine(cache, "shape-trace.txt"), logical + " | " + shapeName + " | " + diffuseName + " | alpha " + (shader == IntPtr.Zero ? -1f : NifNative.NiShader_GetAlpha(shader)) + " | " + texture + Environment.NewLine); }
                        // Each shape blob starts with the texture as a length-prefixed string
                        // followed by the counts, which RunAudit reads back in the same order.
                        using (MemoryStream ms = new MemoryStream()) using (BinaryWriter writer = new BinaryWriter(ms)) {
                            writer.Write(texture); writer.Write((int)vertexCount); writer.Write((int)triangleCount);
                            for (int v = 0; v < vertexCount; v++) {
                                // Each vertex is transformed by m into a new native vector that is
                                // deleted right after its coordinates are read; any NaN or
                                // coordinate beyond 20000 aborts the whole mesh.
                                IntPtr vertex = NifNative.vectorVector3_getitem(vertices, v), p = NifNative.MatTransform_ApplyTransform(m, vertex);
                                try {
                                    float x = NifNative.Vector3_x_get(p), y = NifNative.Vector3_y_get(p), z = NifNative.Vector3_z_get(p);
                                    if (float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z) || Math.Abs(x) > 20000 || Math.Abs(y) > 20000 || Math.Abs(z) > 20000) { throw new InvalidDataException("Invalid vertex"); }
                                    writer.Write(x); writer.Write(y); writer.Write(z);
                                }
                                finally { NifNative.delete_Vector3(p); }
                                // Vertices past the end of the UV list get UV (0, 0), so every
                                // vertex record has a UV pair.
                                if (v < uvCount) { IntPtr uv = NifNative.vectorVector2_getitem(uvs, v); writer.Write(NifNative.Vector2_u_get(uv)); writer.Write(NifNative.Vector2_v_get(uv)); } else { writer.Write(0f); writer.Write(0f); }
                            }
                            for (int t = 0; t < triangleCount; t++) {
                                IntPtr tri = NifNative.vectorTriangle_getitem(triangles, t);
                                int a = NifNative.Triangle_p1_get(tri), b = NifNative.Triangle_p2_get(tri), c = NifNative.Triangle_p3_get(tri);
                                // Indices at or past the vertex count abort the mesh rather than
                                // writing a triangle that RunAudit would reject.
                                if (a >= vertexCount || b >= vertexCount || c >= vertexCount) { throw new InvalidDataException("Invalid triangle"); }
                                writer.Write(a); writer.Write(b); writer.Write(c);
                            }
                            NifNative.Check(); exported.Add(ms.ToArray());
                        }
                    }
                    finally { if (ownsTransform && m != IntPtr.Zero) { NifNative.delete_MatTransform(m); } NifNative.delete_vectorTriangle(triangles); }
                }
                // Empty means nothing was visible; visible shapes that were all skipped make this
                // an error instead.
                if (exported.Count == 0) { if (visible == 0) { return ""; } throw new InvalidDataException("No renderable geometry"); }
                using (MemoryStream package = new MemoryStream()) using (BinaryWriter writer = new BinaryWriter(package)) {
                    // Write(byte[]) adds each blob without a length prefix, so a reader relies on
                    // the counts inside each blob to find where the next one starts.
                    writer.Write(827347534); writer.Write(exported.Count); foreach (byte[] item in exported) { writer.Write(item); }
                    // The package is named by the hash of its bytes, so identical exports share
                    // one file and an existing file is not rewritten.
                    byte[] bytes = package.ToArray(); string result = Path.Combine(cache, "view-" + PreviewAssets.Hash(bytes) + ".bin"); if (!File.Exists(result)) { File.WriteAllBytes(result, bytes); } return result;
                }
            } finally { NifNative.delete_vectorNiShape(shapes); }
        } finally { NifNative.delete_NifFile(file); if (File.Exists(nif)) { File.Delete(nif); } }
    }

    /// <summary>
    /// Reads the male or female head mesh through assets into a uniquely named temp file and
    /// returns a newly allocated inverse of its first shape's global-to-skin transform, which the
    /// caller must delete. It throws when the head has no shapes or no such transform; the temp
    /// file and native objects are released in finally.
    /// </summary>
    static IntPtr OriginalHeadTransform(PreviewAssets assets, string cache, bool female) {
        string header = Path.Combine(cache, "head-" + Guid.NewGuid().ToString("N") + ".nif");
        File.WriteAllBytes(header, assets.Read("meshes/actors/character/character assets/" + (female ? "female" : "male") + "head.nif"));
        IntPtr file = NifNative.new_NifFile__SWIG_0(), shapes = IntPtr.Zero, transform = NifNative.new_MatTransform();
        try {
            if (NifNative.NifFile_Load__SWIG_3(file, header) != 0) { throw new InvalidDataException("Invalid mannequin head"); }
            shapes = NifNative.NifFile_GetShapes(file);
            if (NifNative.vectorNiShape_size(shapes) == 0 || !NifNative.NifFile_GetShapeTransformGlobalToSkin(file, NifNative.vectorNiShape_getitem(shapes, 0), transform)) { throw new InvalidDataException("Missing mannequin head transform"); }
            NifNative.Check();
            return NifNative.MatTransform_InverseTransform(transform);
        } finally { NifNative.delete_MatTransform(transform); if (shapes != IntPtr.Zero) { NifNative.delete_vectorNiShape(shapes); } NifNative.delete_NifFile(file); File.Delete(header); }
    }
}
