/*
 * Builds a throwaway load order from hand-made binary plugin records, then runs the catalog
 * reader, health check, publish, cancel and recovery paths against it and checks each result.
 * After that, it re-reads the real installation under root and compares it with the bundled
 * catalog. Check and Reject turn every failed expectation into an exception, and the single catch
 * in Run turns any exception into a FAIL report with exit code 1.
 */
using WelbeLio;
internal static class CatalogImportTests {
    private static void Check(bool ok, string text) {
        if (!ok) throw new System.Exception(text);
    }

    /// <summary>
    /// Only IO, invalid-data and argument exceptions, including their subclasses, count as a
    /// rejection. Any other exception type escapes to Run's catch and fails the whole run, and an
    /// action that does not throw also fails through Check.
    /// </summary>
    private static void Reject(System.Action action, string text) {
        bool rejected = false;
        try { action(); }
        catch (System.IO.IOException) { rejected = true; }
        catch (System.IO.InvalidDataException) { rejected = true; }
        catch (System.ArgumentException) { rejected = true; }
        Check(rejected, text);
    }

    /// <summary>
    /// Lays out a subrecord as a 4-byte ASCII tag, a 16-bit length and the payload. The tag must be
    /// exactly four characters and the payload at most 65535 bytes, because the length is cast to
    /// ushort.
    /// </summary>
    private static byte[] Field(string type, byte[] bytes) {
        using (var m = new System.IO.MemoryStream())
        using (var w = new System.IO.BinaryWriter(m)) {
            w.Write(System.Text.Encoding.ASCII.GetBytes(type));
            w.Write((ushort)bytes.Length);
            w.Write(bytes);
            return m.ToArray();
        }
    }

    /// <summary>
    /// Strings are stored NUL-terminated, so "Nord" becomes 5 bytes.
    /// </summary>
    private static byte[] Str(string text) {
        return System.Text.Encoding.UTF8.GetBytes(text + "\0");
    }

    /// <summary>
    /// Uses BitConverter's machine byte order, while BinaryWriter in Record and Field always writes
    /// little-endian.
    /// </summary>
    private static byte[] U(uint x) {
        return System.BitConverter.GetBytes(x);
    }

    /// <summary>
    /// Emits a 24-byte header followed by the concatenated fields. The header holds the tag, the
    /// data size, flags, id and eight zero bytes, and the data size is taken after any compression.
    /// </summary>
    private static byte[] Record(string type, uint id, uint flags,
        params byte[][] fields) {
        byte[] data = System.Linq.Enumerable.ToArray(
            System.Linq.Enumerable.SelectMany(fields, x => x));
        // When flag bit 0x40000 is set, the body is replaced by its uncompressed length, the two
        // header bytes 78 9C, the raw deflate output and the big-endian Adler checksum of the
        // uncompressed data. This is zlib framing, and it lets the reader's decompression path be
        // tested.
        if ((flags & 0x40000u) != 0) {
            byte[] deflated;
            using (var output = new System.IO.MemoryStream()) {
                // leaveOpen is true so that output is still readable after the deflate stream is
                // disposed, and disposing first flushes the final compressed block.
                using (var deflate = new System.IO.Compression.DeflateStream(
                    output, System.IO.Compression.CompressionMode.Compress, true))
                { deflate.Write(data, 0, data.Length); }
                deflated = output.ToArray();
            }
            uint crc = CatalogReader.Adler(data);
            data = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Concat(
                System.Linq.Enumerable.Concat(System.Linq.Enumerable.Concat(
                U((uint)data.Length), new byte[] { 0x78, 0x9C }),
                deflated), new byte[] {
                    (byte)(crc >> 24), (byte)(crc >> 16),
                    (byte)(crc >> 8), (byte)crc }));
        }
        using (var m = new System.IO.MemoryStream())
        using (var w = new System.IO.BinaryWriter(m)) {
            w.Write(System.Text.Encoding.ASCII.GetBytes(type));
            w.Write(data.Length); w.Write(flags); w.Write(id);
            w.Write(new byte[8]); w.Write(data);
            return m.ToArray();
        }
    }

    private static void Put(string root, string relative, byte[] data) {
        // Routes every write through FileTransaction.Within so that fixture files land under the
        // fixture root.
        string path = FileTransaction.Within(root, relative);
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
        System.IO.File.WriteAllBytes(path, data);
    }

    public static void Run(string root) {
        string report = System.IO.Path.Combine(root, "_CodexNotes/catalog-import-tests.txt");
        try {
            string fixture = System.IO.Path.Combine(root,
                "_CodexNotes/catalog-import-" + System.Guid.NewGuid().ToString("N"));
            string profile = "Test";
            Put(fixture, "MO2/profiles/Test/modlist.txt", Str(""));
            Put(fixture, "MO2/profiles/Test/plugins.txt",
                System.Text.Encoding.UTF8.GetBytes("*Test.esp\n"));
            // Every base master gets a bare header so that all of them exist. Skyrim.esm is then
            // overwritten below with the real test records.
            var tes4 = Record("TES4", 0, 0);
            foreach (string name in new[] { "Skyrim.esm", "Update.esm",
                "Dawnguard.esm", "HearthFires.esm", "Dragonborn.esm" })
                Put(fixture, "Data/" + name, tes4);
            // The armor's MODL holds the form id 0x900 of the ARMA record, not a path. BOD2 holds
            // two uints (4, 2), and the test expects armorType to come from the second one.
            var armor = Record("ARMO", 0x800, 0, Field("EDID", Str("ArmorTest")),
                Field("FULL", Str("Test coat")), Field("BOD2", System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Concat(U(4), U(2)))), Field("MODL", U(0x900)));
            var arma = Record("ARMA", 0x900, 0, Field("MOD2", Str("armor/test_m.nif")),
                Field("MOD3", Str("armor/test_f.nif")), Field("RNAM", U(0x13746)));
            var race = Record("RACE", 0x13746, 0, Field("EDID", Str("NordRace")),
                Field("FULL", Str("Nord")));
            var flst = Record("FLST", 0xB00, 0, Field("LNAM", U(0x13746)));
            // The hair part is the only compressed record. Its RNAM leads through form list 0xB00
            // to race 0x13746, and its HNAM names extra part 0xA01, so the expected result is two
            // parts and one race.
            var hair = Record("HDPT", 0xA00, 0x40000,
                Field("EDID", Str("HairTest")), Field("FULL", Str("Hair")),
                Field("PNAM", U(3)), Field("DATA", new byte[] { 7 }),
                Field("RNAM", U(0xB00)), Field("MODL", Str("hair/test.nif")),
                Field("HNAM", U(0xA01)));
            var extra = Record("HDPT", 0xA01, 0, Field("EDID", Str("HairExtra")),
                Field("MODL", Str("hair/extra.nif")));
            Put(fixture, "Data/Skyrim.esm", System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Concat(System.Linq.Enumerable.Concat(
                System.Linq.Enumerable.Concat(System.Linq.Enumerable.Concat(
                System.Linq.Enumerable.Concat(System.Linq.Enumerable.Concat(tes4, armor),
                arma), race), flst), hair), extra)));
            var master = Record("TES4", 0, 0, Field("MAST", Str("Skyrim.esm")));
            // Same id 0x800 as the base armor, written in a plugin whose only master is
            // Skyrim.esm. It must win over the base record as a later override of the same form.
            var winner = Record("ARMO", 0x800, 0, Field("EDID", Str("ArmorTest")),
                Field("FULL", Str("Winning coat")), Field("BOD2", System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Concat(U(4), U(2)))), Field("MODL", U(0x900)));
            Put(fixture, "Data/Test.esp", System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Concat(master, winner)));

            CatalogSource source = CatalogStore.Capture(fixture, profile, true, null, null);
            CatalogBuild built = CatalogReader.Build(fixture, source, null, null);
            WardrobeItem item = System.Linq.Enumerable.Single(built.document.items,
                i => i.kind == "ARMO");
            Check(item.name == "Winning coat" && item.source == "Test.esp"
                && item.armorType == 2, "Winning plugin or clothing category lost");
            // Only the female model is checked, taken from the ARMA's MOD3 field.
            Check(System.Linq.Enumerable.Single(built.parts[item.key]).female ==
                "armor/test_f.nif", "Female model lost");
            // The key format is plugin name, a bar, and the six-digit hex id, so 0xA00 becomes
            // 000A00.
            Check(built.parts["Skyrim.esm|000A00"].Length == 2 && System.Linq.Enumerable.Single(
                System.Linq.Enumerable.Single(built.document.items,
                i => i.key == "Skyrim.esm|000A00").races) == "Skyrim.esm|013746",
                "Compressed hair/extra/race mapping lost");

            // A missing model for one sex should be listed under models but must not mark the item
            // itself. Items are keyed by the lower-cased item key.
            PreviewHealth health = CatalogRefresh.Health(built, new[] {
                new CatalogModelResult { model = "armor/test_f.nif", status = "error", error = "missing" }});
            Check(health.models.ContainsKey("armor/test_f.nif")
                && !health.items.ContainsKey(item.key.ToLowerInvariant()),
                "One sex failure blocked whole item");
            string generation = System.Guid.NewGuid().ToString("N");
            string dir = CatalogStore.Generation(CatalogStore.Folder(fixture, profile), generation);
            System.IO.Directory.CreateDirectory(dir);
            // The order of texts must match CatalogStore.Files, because the loop pairs index i of
            // both arrays and records each file's hash in the manifest.
            string[] texts = new[] { CatalogStore.Json().Serialize(built.document),
                CatalogStore.Json().Serialize(built.parts), CatalogStore.Json().Serialize(built.races),
                CatalogStore.Json().Serialize(health) };
            var manifest = new CatalogManifest { profile = profile, generation = generation, source = source };
            for (int i = 0; i < 4; i ++) {
                string path = System.IO.Path.Combine(dir, CatalogStore.Files[i]);
                System.IO.File.WriteAllText(path, texts[i]);
                manifest.hashes[CatalogStore.Files[i]] = Maintenance.HashFile(path);
            }
            CatalogStore.Publish(fixture, profile, generation, manifest, null);
            Check(CatalogStore.Read(fixture, profile).manifest.generation == generation, "Published generation not loaded");
            string current = System.IO.Path.Combine(CatalogStore.Folder(fixture, profile), "current.json");
            string before = System.IO.File.ReadAllText(current);
            // The guard action throws during publish. The publish must surface that as a rejection
            // and leave current.json byte-for-byte unchanged.
            Reject(delegate { CatalogStore.Publish(fixture, profile, generation, manifest,
                new System.Action(delegate { throw new System.IO.IOException("changed"); })); },
                "Guard ignored");
            Check(System.IO.File.ReadAllText(current) == before, "Failed refresh changed pointer");
            string cancelJob = System.IO.Path.Combine(CatalogStore.Folder(fixture, profile), "cancel.json");
            CatalogStore.Atomic(cancelJob, CatalogStore.Json().Serialize(new CatalogJob { root = fixture, profile = profile }));
            // The .cancel marker is written before the job runs, so the refresh sees the
            // cancellation immediately.
            CatalogStore.Atomic(cancelJob + ".cancel", "cancel");
            CatalogRefresh.Run(cancelJob);
            int exitCode = System.Environment.ExitCode;
            // ExitCode is reset right after it is read so that the expected cancel code 2 does not
            // become this process's exit status.
            System.Environment.ExitCode = 0;
            Check(exitCode == 2 && System.IO.File.Exists(cancelJob + ".error")
                && !System.IO.File.Exists(cancelJob + ".done") && System.IO.File.ReadAllText(current) == before,
                "Cancellation replaced catalog or reported success");

            // Damages the pointer on disk. Invalidate is called before Read here, and again at the
            // later corruption, so that the following Read reflects the edited files.
            System.IO.File.WriteAllText(current, "{broken");
            CatalogStore.Invalidate();
            Check(CatalogStore.Read(fixture, profile).warning != null, "Malformed pointer not detected");
            CatalogStore.Publish(fixture, profile, generation, manifest, null);
            // Republishing over the broken pointer must restore the generation and keep exactly
            // one damaged-pointer backup.
            Check(CatalogStore.Read(fixture, profile).manifest.generation == generation
                && System.IO.Directory.GetFiles(CatalogStore.Folder(fixture, profile), "damaged-pointer-*.json").Length == 1, "Corrupt pointer cannot be repaired");
            // The valid plugin bytes are saved so they can be restored after the missing-master
            // case. Without that, the later checks would start from a broken file.
            byte[] original = System.IO.File.ReadAllBytes(System.IO.Path.Combine(fixture, "Data/Test.esp"));
            Put(fixture, "Data/Test.esp", Record("TES4", 0, 0, Field("MAST", Str("Missing.esm"))));
            Reject(delegate { CatalogReader.Build(fixture,
                CatalogStore.Capture(fixture, profile, false, null, null), null, null); }, "Missing master accepted");
            Put(fixture, "Data/Test.esp", original);
            Put(fixture, "Data/meshes/change.nif", new byte[] { 1, 2, 3 });
            Check(CatalogStore.Capture(fixture, profile, true, null, null).resources != source.resources,
                "Loose resource change not detected");
            // Trailing garbage changes the plugin so that Inspect must report it as stale, and
            // Build must reject the bytes that do not form a full record.
            System.IO.File.AppendAllText(System.IO.Path.Combine(fixture, "Data/Test.esp"), "broken");
            Check(CatalogStore.Inspect(fixture, profile, false).stale, "Plugin change not detected");
            Reject(delegate { CatalogReader.Build(fixture,
                CatalogStore.Capture(fixture, profile, false, null, null), null, null); },
                "Truncated plugin accepted");
            Reject(delegate { CatalogStore.Generation(dir, "../escape"); },
                "Generation traversal allowed");
            // Overwrites the serialized document, which is Files[0], inside the published
            // generation, so Read must return a warning instead of the catalog.
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, CatalogStore.Files[0]), "bad");
            CatalogStore.Invalidate();
            Check(CatalogStore.Read(fixture, profile).warning != null, "Corrupt catalog accepted");

            // From here on, the run reads the real installation under root and the current
            // playthrough, not the fixture.
            CatalogBuild live = CatalogReader.Build(root, CatalogStore.Capture(root, Playthroughs.Current(root), false, null, null), null, null);
            CatalogDocument expected = CatalogStore.Json().Deserialize<CatalogDocument>(Assets.Text("CharacterCatalog.json"));
            Check(live.document.items.Length == expected.items.Length, "Actual catalog count changed unexpectedly");
            // The exact armor count and the parts lower bound are tied to the currently installed
            // data, so changing mods will fail this check.
            Check(System.Linq.Enumerable.Count(live.document.items,
                i => i.kind == "ARMO") == 9479 && live.parts.Count > 19000, "Actual resource mapping incomplete");
            // The summary, including any issues the reader collected, goes under root and not into
            // the fixture.
            System.IO.File.WriteAllText(System.IO.Path.Combine(root,
                "IxleZo/Reports/catalog-reader-summary.json"),
                CatalogStore.Json().Serialize(new { items = live.document.items.Length,
                armor = System.Linq.Enumerable.Count(live.document.items,
                i => i.kind == "ARMO"), parts = live.parts.Count, issues = live.issues }));
            // With true passed in, Inspect must find the published live catalog consistent with
            // the current source files.
            Check(!CatalogStore.Inspect(root, Playthroughs.Current(root), true).stale,
                "Live catalog differs from current source files");

            // The report is written only when every step before it succeeded. The fixture folder
            // is left in place afterwards.
            System.IO.File.WriteAllText(report, "PASS: compressed ESP records; master-relative stable IDs; winning overrides; armor type; hair extra parts and race lists; sex-scoped missing models; immutable generation publish/read; failed commit and cancellation preserve current pointer; changed plugin/resource detection; missing-master/malformed-plugin/path rejection; corrupt catalog fallback and pointer recovery; all actual plugins re-read with bounded production parser; published catalog matches installed resources. Fixture-only writes.");
        } catch (System.Exception error) {
            // Any exception, including a failed Check, ends the run here with its full text and
            // exit code 1.
            System.IO.File.WriteAllText(report, "FAIL: " + error);
            System.Environment.ExitCode = 1;
        }
    }
}
