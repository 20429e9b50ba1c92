/*
 * Runs a self-check of the preset planner against an isolated copy of the settings files and
 * writes a PASS or FAIL report. Run copies every target file and any baseline folders it finds
 * into a fresh GUID-named fixture, takes a snapshot, and plans every resolution, limit, tier and
 * frame-generation combination against fixed expectations. PolicyChecks then tests tier ordering,
 * migration of missing keys and duplicate rejection on four planned tiers. After that, Run
 * exercises advanced options, commit, detection, exact restore, rollback and legacy backups. Plan
 * arrays are indexed by position in s.Targets, so numbers such as 2, 4 and 12 always mean the same
 * file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

internal static class PresetTests {
    /// <summary>
    /// The first broken rule throws here, which ends Run, and the outer catch writes this message
    /// into the FAIL report.
    /// </summary>
    static void Check(bool ok, string why) { if (!ok) throw new Exception(why); }
    /// <summary>
    /// Turns planned texts back into the byte-array form that Plan, PlanAdvanced and Commit take as
    /// current contents, encoding them as UTF-8 without a byte-order mark.
    /// </summary>
    static byte[][] Bytes(string[] text) {
        return text.Select(t => new UTF8Encoding(false).GetBytes(t)).ToArray();
    }
    /// <summary>
    /// Zip stops at the shorter array, so the length test is what makes arrays with different
    /// counts unequal; each pair of files is compared byte for byte.
    /// </summary>
    static bool Equal(byte[][] a, byte[][] b) {
        return a.Length == b.Length && a.Zip(b, (x, y) => x.SequenceEqual(y)).All(x => x);
    }
    /// <summary>
    /// Deletes a key only inside its own section. The outer pattern spans from the "[Section]"
    /// header to the next line starting with "[" or to the end of the text. The inner pattern
    /// removes a line holding the key, optional spaces and "=", together with its line ending. For
    /// example, in "[A]\nk=1\n[B]\nk=2" with section A, only "k=1\n" goes.
    /// </summary>
    static string WithoutKey(string text, Setting setting) {
        string section = "(?ms)^\\[" + Regex.Escape(setting.Section) + "\\][^\\r\\n]*\\r?\\n.*?(?=^\\[|\\z)";
        return Regex.Replace(text, section, m => Regex.Replace(
            m.Value, "(?m)^" + Regex.Escape(setting.Key) + "\\s*=[^\\r\\n]*(?:\\r?\\n|$)", ""));
    }
    /// <summary>
    /// levels holds the four tier plans built from original, lowest tier first. The detection block
    /// writes into the fixture and puts original back on disk in its finally block.
    /// </summary>
    static void PolicyChecks(SettingsStore s, byte[][] original, string[][] levels) {
        Func<string[], int, string, string, string> value = (plan, file, section, key) =>
            SettingsStore.SectionGet(plan[file], section, key);
        // The displayed distance and its ordered LOD thresholds are one quality policy.
        Check(!SettingsStore.Quality.Any(k => k.Key == "DistantShadowQuality"),
            "Obsolete distant-shadow quality is still a preset control");
        // Rules for each tier. Comparisons against levels[level - 1] start at tier 1, so each tier
        // is checked only against the tier directly below it.
        for (int level = 0; level < 4; level++) {
            var plan = levels[level];
            Check(SettingsStore.Active(plan[0], SettingsStore.TextureMods[SettingsStore.DefaultTexture(level)]),
                "Default texture policy is not active");
            // Exactly one texture pack may be active: the tier's default one.
            Check(SettingsStore.TextureMods.Count(m => SettingsStore.Active(plan[0], m)) == 1,
                "A default preset selects original or overlapping texture packs");
            // File 5 supplies the reference grass value, and files 6 through 10 must carry the
            // identical string.
            string density = value(plan, 5, "Grass", "iMinGrassSize");
            foreach (int file in new[]{6,7,8,9,10})
                Check(value(plan, file, "Grass", "iMinGrassSize") == density,
                    "Grass density providers disagree");
            // File 2 is included on purpose: its own max start fade must equal its start fade.
            foreach (int file in new[]{2,5,6})
                Check(value(plan, file, "Grass", "fGrassMaxStartFadeDistance") == value(plan, 2, "Grass", "fGrassStartFadeDistance"),
                    "Grass distance providers disagree");
            Check(value(plan, 4, "EFFECT", "EnableDynamicCubemap") == "true",
                "Material cubemap compatibility was disabled");
            Check(value(plan, 4, "LODSHADOW", "ShadowPerformance") == "1",
                "LOD shadow mode was inherited from an ENB style");
            // The DOF flag must match the untouched file 4. Those bytes are decoded with a leading
            // byte-order mark stripped, so SectionGet sees a header on the first line.
            Check(value(plan, 4, "EFFECT", "EnableDepthOfField") ==
                SettingsStore.SectionGet(Encoding.UTF8.GetString(original[4]).TrimStart('\uFEFF'), "EFFECT", "EnableDepthOfField"),
                "Quality preset changed the independent DOF choice");
            // Tiers 0 to 2 must leave every listed effect, water and particle cost turned off.
            if (level < 3) {
                foreach (string key in new[]{"EnableLODShadow", "EnableNormalMappingShadows",
                    "EnableComplexTerrainParallaxShadows", "EnableVolumetricRays",
                    "EnableComplexFireLights", "EnableWetSurfaces", "EnableRainWetSurfaces"})
                    Check(value(plan, 4, "EFFECT", key) == "false", "An Ultra-only effect leaked into a lower tier: " + key);
                foreach (string key in new[]{"EnableTessellation", "EnableVolumetricShadow", "EnableSelfReflection"})
                    Check(value(plan, 4, "WATER", key) == "false", "An Ultra-only water cost leaked into a lower tier: " + key);
                Check(value(plan, 4, "COMPLEXPARTICLELIGHTS", "EnableShadow") == "false" &&
                    value(plan, 4, "RAIN", "EnableSupersampling") == "false",
                    "Particle shadows or rain supersampling leaked into a lower tier");
            }
            // Only tiers 0 and 1 must also drop grass collisions and indirect lighting.
            if (level < 2)
                Check(value(plan, 4, "EFFECT", "EnableComplexGrassCollisions") == "false" &&
                    value(plan, 4, "SSAO_SSIL", "UseIndirectLighting") == "false",
                    "Lean tiers retained optional grass or indirect-light cost");
            if (level > 0) {
                // iMinGrassSize must fall strictly as the tier rises. For example, 60 followed by
                // 50 passes, while equal values fail.
                Check(int.Parse(density) < int.Parse(value(levels[level - 1], 5, "Grass", "iMinGrassSize")),
                    "Grass density did not increase with tier");
                // Invariant-culture parsing makes "6144.0000" read the same in any locale. Each
                // higher tier must be strictly greater.
                foreach (string key in new[]{"fShadowDistance"})
                    Check(double.Parse(value(plan, 2, "Display", key), CultureInfo.InvariantCulture) >
                        double.Parse(value(levels[level - 1], 2, "Display", key), CultureInfo.InvariantCulture),
                        "Shadow reach did not increase with tier");
                // Every key in LodSettings.Keys must also increase strictly from one tier to the
                // next.
                foreach (string key in LodSettings.Keys)
                    Check(double.Parse(value(plan, 2, "TerrainManager", key), CultureInfo.InvariantCulture) >
                        double.Parse(value(levels[level - 1], 2, "TerrainManager", key), CultureInfo.InvariantCulture),
                        "LOD reach did not increase with tier");
            }
        }
        // Tiers 2 and 3 must share a default texture pack.
        Check(SettingsStore.DefaultTexture(2) == SettingsStore.DefaultTexture(3),
            "Ultra silently raises the texture-memory tier");
        // Saves written before the graphics-V2 promotion did not contain these new policy keys.
        // The new policy must migrate them explicitly rather than recording a false custom change.
        var legacy = levels[3].ToArray();
        // Simulates an old save by stripping every AddIfMissing key from its file in the Ultra
        // plan.
        foreach (Setting k in SettingsStore.Quality.Where(k => k.AddIfMissing))
            legacy[k.File] = WithoutKey(legacy[k.File], k);
        // The older pre-distance layout also had the Terrain section but no shadow-LOD cap.
        // It still migrates by explicit addition, never by hidden remapping.
        legacy[4] = Regex.Replace(legacy[4], "(?ms)^\\[LODSHADOW\\][^\\r\\n]*\\r?\\n.*?(?=^\\[|\\z)", "");
        // Texture, sharpening and style are -1 here. Run's later checks treat -1 as the tier's
        // default texture and as keeping the current sharpness and style.
        var migrated = s.PlanAdvanced("2560x1440", "120", 3, true, -1, -1, -1, Bytes(legacy));
        // Each stripped key must come back with its Ultra value, Values[3].
        foreach (Setting k in SettingsStore.Quality.Where(k => k.AddIfMissing))
            Check(value(migrated, k.File, k.Section, k.Key) == k.Values[3],
                "Legacy key was not inserted: " + k.Key);
        // Planning the migrated text again must return it unchanged, so a second pass adds no
        // second copy of a key.
        Check(s.PlanAdvanced("2560x1440", "120", 3, true, -1, -1, -1, Bytes(migrated)).SequenceEqual(migrated),
            "Migrated keys duplicate on repeat");
        // New policy keys are explicit, but an existing duplicate remains invalid data
        // rather than undefined ownership of its first or second occurrence.
        var shadowQuality = SettingsStore.Quality.Single(k => k.Section == "SHADOW" && k.Key == "ShadowQuality");
        var duplicateNew = levels[3].ToArray();
        // Adds a second ShadowQuality line just under the header, using "\n" whatever the file's
        // own line endings are.
        duplicateNew[4] = duplicateNew[4].Replace("[SHADOW]", "[SHADOW]\nShadowQuality=2");
        bool rejected = false;
        try { s.PlanAdvanced("2560x1440", "120", 3, true, -1, -1, -1, Bytes(duplicateNew)); }
        catch (InvalidDataException) { rejected = true; }
        Check(rejected, "Duplicate new policy key accepted");
        // Insertion must never absorb or merge a preceding nonterminal section.
        string source = "[EFFECT]\nKeep=yes\n[OTHER]\nValue=1\n";
        string inserted = SettingsStore.SectionSetOrAdd(source, "EFFECT", "New", "false");
        Check(inserted.IndexOf('\r') < 0 && SettingsStore.SectionGet(inserted, "EFFECT", "New") == "false" &&
            SettingsStore.SectionGet(inserted, "OTHER", "Value") == "1",
            "New key insertion changed section or line-ending boundaries");
        rejected = false;
        // An absent section is expected to throw InvalidDataException rather than be created.
        try { SettingsStore.SectionSetOrAdd(source, "MISSING", "New", "false"); }
        catch (InvalidDataException) { rejected = true; }
        Check(rejected, "Missing required section was silently manufactured");
        // Exact-value recognition keeps legacy complete states separate from the new policy.
        try {
            // Writes the tier-2 plan to disk so DetectPreset reads it from the fixture files.
            for (int i = 0; i < levels[2].Length; i++)
                File.WriteAllText(s.At(s.Targets[i]), levels[2][i]);
            Check(s.DetectPreset() == 2, "New policy fixture not recognized");
            // Dropping only ShadowQuality must turn detection into custom (-1).
            File.WriteAllText(s.At(s.Targets[4]), WithoutKey(levels[2][4], shadowQuality));
            Check(s.DetectPreset() == -1, "Legacy missing key did not become custom");
            // File 4 is restored first so that shadow distance is the only difference in the next
            // case.
            File.WriteAllText(s.At(s.Targets[4]), levels[2][4]);
            File.WriteAllText(s.At(s.Targets[2]), SettingsStore.SectionSet(levels[2][2], "Display", "fShadowDistance", "8000"));
            Check(s.DetectPreset() == -1, "Old or manual tier values falsely identified as the new policy");
        } finally {
            for (int i = 0; i < original.Length; i++) File.WriteAllBytes(s.At(s.Targets[i]), original[i]);
        }
        Check(Equal(s.Snapshot(), original), "Policy recognition tests did not restore their fixture");
    }
    /// <summary>
    /// root is the live install folder. Setting changes go only to the fixture under it; the report
    /// and the matrix file are the only writes outside it.
    /// </summary>
    public static void Run(string root) {
        string output = Path.Combine(root, "_CodexNotes", "control-tests.txt");
        try {
            // live is used only as a copy source and to build output paths.
            var live = new SettingsStore(root);
            // Tests never mutate the real settings. They operate on an isolated surface-for-surface copy.
            var s = new SettingsStore(live.At("_CodexNotes/control-test-fixtures/presets-" +
                Guid.NewGuid().ToString("N")));
            // The GUID folder is new, so File.Copy never meets an existing destination.
            foreach (string file in s.Targets) {
                Directory.CreateDirectory(Path.GetDirectoryName(s.At(file)));
                File.Copy(live.At(file), s.At(file));
            }
            // Each baseline is looked up in its primary folder and then in the fallback one. A
            // missing baseline is skipped, and the legacy-restore checks later read the fixture
            // copies.
            foreach (string defaults in new[]{"preset-baseline", "grass-baseline", "graphics-v2-baseline"}) {
                foreach (string file in s.Targets) {
                    string source = live.At("IxleZo/Defaults/" + defaults + "/" + file);
                    if (!File.Exists(source)) source = live.At("_CodexNotes/" + defaults + "/" + file);
                    if (File.Exists(source)) {
                        string destination = s.At("IxleZo/Defaults/" + defaults + "/" + file);
                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        File.Copy(source, destination);
                    }
                }
            }
            // original is the state that every plan starts from and that every restore must
            // reproduce exactly.
            byte[][] original = s.Snapshot();
            int count = 0;
            // Presets may alter only these provider switches, never individual mod/load choices.
            string[] allowed = SettingsStore.TextureMods.Concat(new[]{
                "Personal Settings", "Auto Resolution", "ENB Frame Generation", "ENB Anti-Aliasing",
                "NordenUI 16x9", "NordenUI 21x9", "Smaller HUD with Dot Aim"}).ToArray();
            // Splits the mod list into lines, strips "\r", and drops lines whose name, after
            // removing a leading + or -, is an allowed switch. For example, "+Auto Resolution" is
            // dropped while other mod lines are kept and must match in order.
            Func<string,string[]> config = t => t.Split('\n').Select(x => x.TrimEnd('\r')).Where(x => !allowed.Contains(x.TrimStart('+','-')))
                .ToArray();
            // count ends at resolutions × limits × 4 tiers × 2 frame-generation settings.
            foreach (string res in SettingsStore.Resolutions)
              foreach (string limit in SettingsStore.Limits)
               for (int level = 0; level < 4; level++)
                foreach (bool fg in new[]{false,true}) {
                    // Plans are only computed, never written. The inner prior loop re-plans from
                    // this plan's bytes for every tier and requires the same result as planning
                    // from original.
                    string[] plan = s.Plan(res, limit, level, fg, original);
                    count++;
                    // File 0 on disk still equals original here, so any change in non-switch lines
                    // or their order fails.
                    Check(config(s.Read(0)).SequenceEqual(config(plan[0])), "Unrelated mod or mod order changed");
                    Check(SettingsStore.TextureMods.Count(t => SettingsStore.Active(plan[0], t)) == 1 &&
                        SettingsStore.Active(plan[0], SettingsStore.TextureMods[SettingsStore.DefaultTexture(level)]),
                        "Default texture packs overlap or original textures were selected implicitly");
                    Check(SettingsStore.Active(plan[0], "ENB Frame Generation") == fg &&
                        !SettingsStore.Active(plan[0], "Auto Resolution"), "FG / resolution override mismatch");
                    Check(SettingsStore.Active(plan[0], "ENB Anti-Aliasing"), "AA provider disabled");
                    Check(SettingsStore.SectionGet(plan[12], "ANTIALIASING", "Method") == "2" &&
                        SettingsStore.SectionGet(plan[12], "ANTIALIASING", "MethodNoDLAA") == "1",
                        "DLAA/FSR native AA fallback lost");
                    foreach (string key in new[]{"KiSharp.|- Enable", "AA.|- SMAA Enable", "AA.|- FXAA Enable"})
                        Check(SettingsStore.SectionGet(plan[13], "ENBEFFECTPOSTPASS.FX", key) == "false",
                            "Stacked sharpening or antialiasing: " + key);
                    Check(SettingsStore.SectionGet(plan[1], "Render", "Resolution") == res &&
                        SettingsStore.SectionGet(plan[1], "Render", "BorderlessUpscale") == "true", "Resolution not fullscreen-scaled");
                    Check(SettingsStore.SectionGet(plan[1], "Render", "DisableBufferResizing") == "true",
                        "ENB stretched-window buffer compatibility lost");
                    // "2560x1440" splits into "2560" and "1440", which must appear as iSize W and
                    // iSize H.
                    string[] size = res.Split('x');
                    Check(SettingsStore.SectionGet(plan[2], "Display", "iSize W") == size[0] &&
                        SettingsStore.SectionGet(plan[2], "Display", "iSize H") == size[1], "Resolution dimensions disagree");
                    Check(SettingsStore.SectionGet(plan[1], "Render", "FramerateLimit") == limit &&
                        SettingsStore.SectionGet(plan[1], "Render", "EnableVSync") == "false" &&
                        SettingsStore.SectionGet(plan[1], "Render", "EnableTearing") == "true", "Hidden display cap remains");
                    Check(SettingsStore.SectionGet(plan[3], "LIMITER", "EnableFPSLimit") == "false" &&
                        SettingsStore.SectionGet(plan[3], "ENGINE", "ForceVSync") == "false" &&
                        SettingsStore.SectionGet(plan[11], "FRAME GENERATION", "FrameLimitMode") == "0", "Second frame limiter remains");
                    Check(SettingsStore.SectionGet(plan[11], "FRAME GENERATION", "FrameGenerationMode") == (fg ? "1" : "0"),
                        "FG enable flag mismatch");
                    Check(SettingsStore.SectionGet(plan[1], "HAVOK", "Enabled") == "true" &&
                        SettingsStore.SectionGet(plan[1], "HAVOK", "DynamicMaxTimeScaling") == "true", "Dynamic physics disabled");
                    // Each listed effect flag must equal the file currently on disk, meaning no
                    // preset touches it.
                    foreach (string key in new[]{"EnableComplexGrass", "EnableComplexParallax",
                        "EnableComplexTerrainParallax", "EnableWater", "EnableBloom", "EnablePostPassShader"})
                        Check(SettingsStore.SectionGet(plan[4], "EFFECT", key) == SettingsStore.SectionGet(s.Read(4), "EFFECT", key),
                            "Material/color compatibility changed: " + key);
                    Check(SettingsStore.SectionGet(plan[2], "TerrainManager", "fBlockMaximumDistance") ==
                        SettingsStore.SectionGet(s.Read(2), "TerrainManager", "fBlockMaximumDistance"), "Horizon reduced");
                    // Preset transitions are a pure function of current state and target preset,
                    // independent of whichever preset was applied before it.
                    for (int prior = 0; prior < 4; prior++)
                        Check(s.Plan(res, limit, prior, fg, Bytes(plan)).SequenceEqual(s.Plan(res, limit, prior, fg, original)),
                            "Preset transition depends on history");
                }
            // Builds the four reference tier plans at 2560x1440, limit 120, with frame generation
            // on.
            string[][] levels = Enumerable.Range(0,4).Select(p => s.Plan("2560x1440", "120", p, true, original)).ToArray();
            PolicyChecks(s, original, levels);
            // optionCount ends at 4 presets × 5 textures × 4 sharpening values × 3 styles = 240.
            int optionCount = 0;
            for (int preset = 0; preset < 4; preset++)
              for (int texture = -1; texture < 4; texture++)
               for (int sharpening = -1; sharpening < 3; sharpening++)
                for (int style = -1; style < 2; style++) {
                    string[] plan = s.PlanAdvanced("2560x1440", "60", preset, false, texture, sharpening, style,
                        original);
                    optionCount++;
                    // A value of -1 falls back to the tier's default texture.
                    int selectedTexture = texture < 0 ? SettingsStore.DefaultTexture(preset) : texture;
                    // Only the first three packs are checked. With texture 3, all three must be
                    // inactive.
                    for (int i = 0; i < 3; i++)
                        Check(SettingsStore.Active(plan[0], SettingsStore.TextureMods[i]) == (i == selectedTexture),
                            "Independent texture tier mismatch");
                    // SameValue is used so that formatting differences alone do not count as a
                    // changed tier value.
                    foreach (Setting k in SettingsStore.Quality)
                        Check(SettingsStore.SameValue(SettingsStore.SectionGet(plan[k.File], k.Section, k.Key), k.Values[preset]),
                            "Appearance changed quality tier");
                    // With -1 the current sharpness is kept; otherwise the value is indexed from
                    // SharpnessValues.
                    string sharp = SettingsStore.SectionGet(plan[12], "ANTIALIASING", "Sharpness");
                    Check(sharp == (sharpening < 0 ? SettingsStore.SectionGet(s.Read(12), "ANTIALIASING", "Sharpness")
                        : SettingsStore.SharpnessValues[sharpening]), "Custom sharpening not preserved");
                    // Style -1 keeps the current flags, 1 enables all three, and 0 disables them.
                    foreach (string key in new[]{"KiGrain.|- Enable", "Vignette.|- Enable", "LensDist.|- Enable"})
                        Check(SettingsStore.SectionGet(plan[13], "ENBEFFECTPOSTPASS.FX", key) ==
                            (style < 0 ? SettingsStore.SectionGet(s.Read(13), "ENBEFFECTPOSTPASS.FX", key) :
                            style == 1 ? "true" : "false"), "Image style mismatch");
                    // Drops lines that start with a managed key followed by a space or "=", so a
                    // longer key sharing the prefix is still compared. All other lines of file 13
                    // must stay untouched.
                    Func<string,string[]> color = fps => fps.Split('\n').Where(l => !new[]{"KiSharp.|- Enable",
                        "AA.|- SMAA Enable", "AA.|- FXAA Enable", "KiGrain.|- Enable", "Vignette.|- Enable",
                        "LensDist.|- Enable"}.Any(k => l.TrimStart().StartsWith(k + " ") || l.TrimStart().StartsWith(k + "="))).ToArray();
                    Check(color(plan[13]).SequenceEqual(color(s.Read(13))), "Color processing modified");
                    // Re-planning the same options from the plan's own bytes must change nothing.
                    Check(s.PlanAdvanced("2560x1440", "60", preset, false, texture, sharpening, style, Bytes(plan)).SequenceEqual(plan),
                        "Advanced options not idempotent");
                }
            for (int level = 0; level < 4; level++) {
                // Commit receives the expected current snapshot along with the new bytes.
                // Detection must then report the tier and its default texture.
                s.Commit(s.Snapshot(), Bytes(levels[level]));
                Check(s.DetectPreset() == level && s.DetectTexture() == SettingsStore.DefaultTexture(level), "Applied preset not recognized");
            }
            for (int texture = 0; texture < 4; texture++) {
                // Ultra combined with each texture, sharpening 1 and style 0 must be detected back
                // as exactly those choices.
                s.Commit(s.Snapshot(), Bytes(s.PlanAdvanced("2560x1440", "60", 3, false, texture, 1, 0, original)));
                Check(s.DetectPreset() == 3 && s.DetectTexture() == texture && s.DetectSharpness() == 1 &&
                    s.DetectCinema() == 0, "Mixed texture/effect preset misidentified");
            }
            byte[][] beforeInvalid = s.Snapshot();
            bool invalidRejected = false;
            // Texture 4 lies outside the 0 to 3 range used above. It must throw, and the snapshot
            // must show no write.
            try { s.PlanAdvanced("2560x1440", "60", 3, false, 4, 1, 0, null); }
            catch (InvalidDataException) { invalidRejected = true; }
            Check(invalidRejected && Equal(beforeInvalid, s.Snapshot()), "Invalid option writes data");
            s.Commit(s.Snapshot(), Bytes(levels[3]));
            string changed = s.Read(2);
            // A differently formatted number for shadow distance must still detect as Ultra, while
            // 8000 must detect as custom.
            File.WriteAllText(s.At(s.Targets[2]), SettingsStore.SectionSet(changed, "Display", "fShadowDistance", "6144.0000"));
            Check(s.DetectPreset() == 3, "Numeric formatting breaks detection");
            File.WriteAllText(s.At(s.Targets[2]), SettingsStore.SectionSet(changed, "Display", "fShadowDistance", "8000"));
            Check(s.DetectPreset() == -1, "Custom values falsely match preset");
            // A text/line-ending-safe setting edit must restore the exact original bytes.
            s.Commit(s.Snapshot(), original);
            byte[][] before = s.Snapshot();
            // Commit returns a backup location, and RestoreContents reads it back into bytes.
            // Committing those bytes must reproduce original byte for byte.
            string backup = s.Commit(before, Bytes(levels[0]));
            s.Commit(s.Snapshot(), s.RestoreContents(backup));
            Check(Equal(s.Snapshot(), original), "Exact restore failed");
            // A locked third-file write leaves no partial multi-file edit.
            int failPreset = s.DetectPreset() == 0 ? 3 : 0;
            // Locks the last file that would change, so earlier files are written first and must
            // be rolled back. FileShare.Read blocks any writer.
            int fileToLock = Enumerable.Range(0, s.Targets.Length).Last(i =>
                !original[i].SequenceEqual(Bytes(levels[failPreset])[i]));
            using (FileStream locked = new FileStream(s.At(s.Targets[fileToLock]), FileMode.Open, FileAccess.Read, FileShare.Read)) {
                bool failed = false;
                try { s.Commit(s.Snapshot(), Bytes(levels[failPreset])); }
                catch (IOException) { failed = true; }
                Check(failed, "Locked-file test unexpectedly succeeded");
            }
            Check(Equal(s.Snapshot(), original), "Partial write not rolled back");
            // An edit between preview and Apply must be detected, not overwritten.
            File.WriteAllText(s.At(s.Targets[2]), SettingsStore.SectionSet(s.Read(2), "Display", "fShadowDistance", "4321"));
            bool stale = false;
            try { s.Commit(original, Bytes(levels[0])); }
            catch (IOException) { stale = true; }
            Check(stale, "Concurrent change not detected");
            s.Commit(s.Snapshot(), original);
            // Adapter entries may simply be absent; required settings may not be invented or skipped.
            File.WriteAllText(s.At(s.Targets[4]), s.Read(4).Replace("[SSAO_SSIL]", "[SSAO_SSIL_MISSING]"));
            byte[][] stateAfterMissingLine = s.Snapshot();
            bool missingRejected = false;
            try { s.Plan("2560x1440", "120", 1, true); }
            catch (InvalidDataException) { missingRejected = true; }
            Check(missingRejected && Equal(stateAfterMissingLine, s.Snapshot()), "Missing section not rejected before writing");
            s.Commit(s.Snapshot(), original);
            // Every earlier compatible backup shape restores its files, absent feature
            // entries and the independent FG baseline in a single operation.
            foreach (int existingFiles in new[]{5, 11, 12}) {
                string legacy = s.At("legacy-" + existingFiles);
                for (int i = 0; i < existingFiles; i++) {
                    string destination = Path.Combine(legacy, s.Targets[i]);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    File.WriteAllBytes(destination, original[i]);
                }
                byte[][] restored = s.RestoreContents(legacy);
                // Zip stops at the shorter sequence, so only the first existingFiles entries are
                // compared.
                Check(restored.Take(existingFiles).Zip(original, (a,b) => a.SequenceEqual(b)).All(v => v),
                    "Legacy backup changed content");
                if (existingFiles < 12)
                    Check(restored[11].SequenceEqual(File.ReadAllBytes(s.At("IxleZo/Defaults/preset-baseline/" + s.Targets[11]))),
                        "Legacy FG restore missing");
                for (int i = 12; i < 14; i++)
                    Check(restored[i].SequenceEqual(File.ReadAllBytes(s.At("IxleZo/Defaults/graphics-v2-baseline/" + s.Targets[i]))),
                        "Legacy appearance restore missing");
            }
            // Builds a tab-separated table with a header row, then one row per Quality setting
            // giving file, section, key and the four tier values.
            string matrix = "File\tSection\tKey\tLow\tMedium\tHigh\tUltra\r\n" + string.Join("\r\n", SettingsStore.Quality.Select(k =>
                s.Targets[k.File] + "\t" + k.Section + "\t" + k.Key + "\t" + string.Join("\t", k.Values)));
            // Written to the live root with a byte-order mark.
            File.WriteAllText(live.At("_CodexNotes/preset-matrix.tsv"), matrix, new UTF8Encoding(true));
            // Counts come from the loops, while 192 is fixed text.
            string result = "PASS: " + count + " combinations; 192 preset transitions; " + optionCount + " independent texture/sharpness/style combinations; " +
                "idempotence; preset recognition with texture overrides; numeric normalization; " +
                "consistent density/distance providers; ordered reach; bounded lower-tier effect policy; " +
                "explicit original-texture choice; obsolete control excluded; missing new-key migration; " +
                "duplicate/missing-section rejection; legacy/custom detection; material/color/DOF preservation; " +
                "one sharpening pass; DLAA/FSR native fallback; no gameplay mod/order changes; render/FG limits; " +
                "resolution; dynamic physics; exact restore; legacy restore including appearance baseline; locked-file rollback; " +
                "stale-write and invalid-option rejection.\r\n" +
                "All setting writes confined to isolated fixtures. Live settings untouched. No FPS or engine visual validation is claimed.\r\n" +
                "Quality parameters per preset: " + SettingsStore.Quality.Length;
            File.WriteAllText(output, result);
        } catch (Exception e) { File.WriteAllText(output, "FAIL: " + e); Environment.ExitCode = 1; }
    }
}
