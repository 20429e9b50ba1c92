/*
 * Drives the appearance switcher against throwaway install trees and stops at the first failed
 * expectation. Each Fixture builds a fake root with pack, donor and profile files, and an
 * in-memory manifest and release catalogue. The cases then call RfadAppearance's inspect, apply
 * and ensure entry points, directly or through the Fixture helpers, and compare file bytes before
 * and after. Run is the entry point: it resets the shared `checks` counter and runs the menu,
 * general, world and road case groups in that order. It writes a PASS line with the count, or FAIL
 * with the exception text, to rfad-appearance-tests.txt. Fixtures are mutated through Spec and
 * must go through Upgrade before Refresh is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Media;
using System.Web.Script.Serialization;

static class RfadAppearanceTests
{
    /// <summary>
    /// File names of the two world plugins; World makes WM list WV as a master, so an enabled
    /// profile is expected to carry WV before WM.
    /// </summary>
    const string WV = "Pelvarix RFAD World Visuals 01.esp";
    const string WM = "Pelvarix RFAD World Materials 01.esp";
    /// <summary>
    /// Number of passed checks; only Check increments it, Run resets it to zero first, and the
    /// total ends up in the PASS line.
    /// </summary>
    static int checks;
    /// <summary>
    /// Shared encoder that emits no byte order mark, so fixture text files start without one unless
    /// a case prepends the three BOM bytes itself.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

    /// <summary>
    /// One isolated install root plus the bytes that the code under test receives as embedded
    /// resources; after changing Spec a case calls Refresh so Description, the installed
    /// appearance.json and Release stay consistent.
    /// </summary>
    sealed class Fixture
    {
        public string Root;
        /// <summary>
        /// Served as the current manifest resource and also written as the pack's installed
        /// appearance.json, so the two match unless a case changes one of them.
        /// </summary>
        public byte[] Description;
        /// <summary>
        /// When null, the real embedded r1 description is served; a case sets it to other bytes to
        /// see an unrecognised legacy policy refused.
        /// </summary>
        public byte[] Legacy;
        /// <summary>
        /// When null, the real embedded menu mesh is served; the bad-resource case sets a copy with
        /// one flipped byte.
        /// </summary>
        public byte[] MenuFog;
        public RfadAppearanceManifest Spec;
        public RfadRelease Release;
        public void Write(string path, byte[] bytes)
        {
            // Resolves the relative path under Root through RfadInstall.Safe, then takes
            // everything before the last backslash as the parent directory to create before
            // writing.
            string full = RfadInstall.Safe(Root, path);
            Directory.CreateDirectory(Native(full.Substring(0, full.LastIndexOf('\\')))); File.WriteAllBytes(Native(full), bytes);
        }
        /// <summary>
        /// Stores text as UTF-8 without a BOM.
        /// </summary>
        public void Text(string path, string text) { Write(path, Utf8.GetBytes(text)); }
        public byte[] Read(string path) { return File.ReadAllBytes(Native(RfadInstall.Safe(Root, path))); }
        /// <summary>
        /// Resource lookup handed to the code under test in place of the real embedded assets. It
        /// answers three names only, and any other name throws IOException, which Reject would
        /// count as a rejection.
        /// </summary>
        public Func<string, byte[]> Assets { get { return name =>
        {
            if (name == "RfadAppearance.json") return Description;
            if (name == "RfadMenuFog.nif") return MenuFog ?? EmbeddedAsset(name);
            if (name == "RfadAppearance.r1.json") return Legacy ?? LegacyResource();
            throw new IOException("Unknown fixture resource");
        }; } }
        /// <summary>
        /// Read-only snapshot of the root, used by the cases that check inspection wrote nothing.
        /// </summary>
        public RfadAppearanceSnapshot Inspect() { return RfadAppearance.InspectAt(Root, Assets); }
        /// <summary>
        /// Takes a fresh snapshot immediately before applying and passes a busy check that never
        /// throws, so only the root's own state can block the switch; checkpoint lets a case throw
        /// at a named step to simulate a crash.
        /// </summary>
        public RfadAppearanceSnapshot Apply(string mode, Action<string> checkpoint = null)
        {
            return RfadAppearance.ApplyAt(Root, mode, Inspect(), () => { }, Assets, checkpoint);
        }
        /// <summary>
        /// Runs the install-time reconcile inside RfadProfile.WithIdleLock. Passing a release makes
        /// it behave like a content update; null behaves like a start-up check with no new
        /// catalogue.
        /// </summary>
        public RfadAppearanceSnapshot Ensure(RfadRelease release = null, Action<string> checkpoint = null)
        {
            return RfadProfile.WithIdleLock(Root, () => { }, () => RfadAppearance.EnsureDuringInstallAt(Root,
                () => { }, release, Assets, checkpoint));
        }
        /// <summary>
        /// Returns the managed profile's modlist as text; the state checks search it for exact
        /// "+name\r\n" or "-name\r\n" rows.
        /// </summary>
        public string List() { return Utf8.GetString(Read("MO2/profiles/RFAD - Pelvarix pack/modlist.txt")); }
    }

    /// <summary>
    /// Throws with the given text on the first false condition, so later checks in Run never
    /// execute after a failure.
    /// </summary>
    static void Check(bool ok, string text) { if (!ok) throw new Exception(text); checks++; }
    /// <summary>
    /// Passes only when the action throws IOException or ArgumentException. Any other exception,
    /// such as OperationCanceledException, propagates and fails the run, which is why the cancel
    /// case in MenuFogCases catches it by hand.
    /// </summary>
    static void Reject(Action action, string text)
    {
        bool rejected = false;
        try { action(); } catch (IOException) { rejected = true; } catch (ArgumentException) { rejected = true; }
        Check(rejected, text);
    }
    /// <summary>
    /// Adds the \\?\ prefix to paths of 240 characters or more that lack it; for example a
    /// 250-character path becomes "\\?\" plus the same 250 characters, while a 239-character path
    /// is returned unchanged.
    /// </summary>
    static string Native(string p) { return !p.StartsWith(@"\\?\", StringComparison.Ordinal) && p.Length >= 240 ? @"\\?\" + p : p; }

    /// <summary>
    /// Builds a root with a three-file pack, three files per donor mod, a release catalogue and a
    /// profile in which every donor is enabled and the pack has no row yet.
    /// </summary>
    static Fixture New(string area, string name)
    {
        Fixture f = new Fixture { Root = Path.Combine(area, name) };
        Directory.CreateDirectory(f.Root);
        List<RfadAppearanceFile> rows = new List<RfadAppearanceFile>();
        List<RfadAppearanceFile> donors = new List<RfadAppearanceFile>();
        List<RfadFile> catalog = new List<RfadFile>();
        // Pack payloads: i = 0, 1 and 2 give meta.ini, a texture and a mesh with distinct
        // contents, each recorded with both hashes and mirrored into the release catalogue under
        // its full pack path.
        for (int i = 0; i < 3; i++)
        {
            string path = i == 0 ? "meta.ini" : i == 1 ? "textures/test/environment.dds" : "meshes/test/environment.nif";
            byte[] bytes = Utf8.GetBytes("verified pack payload " + i);
            f.Write("MO2/mods/Pelvarix - RFAD Visual Pack/" + path, bytes);
            RfadAppearanceFile row = new RfadAppearanceFile { Path = path, Size = bytes.Length, Sha256 = RfadAppearance.Hash(bytes), Blake3 = RfadCodec.Hash(bytes) };
            rows.Add(row);
            catalog.Add(new RfadFile { Path = "MO2/mods/Pelvarix - RFAD Visual Pack/" + path, Size = bytes.Length, Hash = row.Blake3, Policy = "managed", Chunks = new string[0] });
        }
        // Every donor gets the same three relative paths with contents that include the mod name,
        // so no two donors share bytes.
        foreach (string mod in RfadAppearance.DonorNames)
        {
            string[] paths = { "textures/test/old.dds", "textures/test/retired.dds", "meta.ini" };
            for (int i = 0; i < paths.Length; i++)
            {
                string path = paths[i];
                byte[] bytes = Utf8.GetBytes("source " + mod + " " + path);
                f.Write("MO2/mods/" + mod + "/" + path, bytes);
                // Only retired.dds is optional; the retired case deletes it and expects success,
                // while the missing-donor case deletes old.dds and expects refusal.
                donors.Add(new RfadAppearanceFile { Mod = mod, Path = path, Size = bytes.Length, Sha256 = RfadAppearance.Hash(bytes), Optional = path.EndsWith("retired.dds") });
            }
        }
        // MinimumSequence 6 matches the release's Sequence 6, so passing Release to Ensure counts
        // as a release that meets the manifest's minimum.
        f.Spec = new RfadAppearanceManifest { Format = 1, Product = "RFAD-Pelvarix-Appearance", Mod = "Pelvarix - RFAD Visual Pack", Revision = "20261022-r1", MinimumSequence = 6, Donors = RfadAppearance.DonorNames, PriorityAnchors = RfadAppearance.DonorNames,
            Protected = new[] { "RFAD_PATCH", "RfaD - Graphics" }, Files = rows.ToArray(), DonorFiles = donors.ToArray() };
        // Serialized with a default JavaScriptSerializer; later rewrites go through Enc, so the
        // bytes, and therefore the manifest hash, change whenever Refresh runs.
        f.Description = Utf8.GetBytes(new JavaScriptSerializer().Serialize(f.Spec));
        f.Write("MO2/mods/Pelvarix - RFAD Visual Pack/appearance.json", f.Description);
        // The catalogue also covers the installed manifest file itself, hashed with RfadCodec.Hash
        // like the payload entries.
        catalog.Add(new RfadFile { Path = "MO2/mods/Pelvarix - RFAD Visual Pack/appearance.json", Size = f.Description.Length, Hash = RfadCodec.Hash(f.Description), Policy = "managed", Chunks = new string[0] });
        f.Release = new RfadRelease { Format = 1, Product = "RFAD", BuildId = "rfad-se-by-immersive-chicken-n-2", Version = "1.0.6", Sequence = 6, Files = catalog.ToArray(), Chunks = new RfadChunk[0] };
        // Rows outside the switcher's control surround the donor rows; the "+Our City", "-Personal
        // Disabled" and "+RFAD_PATCH" run is checked later to still be contiguous and unchanged.
        f.Text("MO2/profiles/RFAD - Pelvarix pack/modlist.txt", "# profile\r\n+Personal Top\r\n" + string.Join("\r\n", RfadAppearance.DonorNames.Select(n => "+" + n).ToArray()) + "\r\n+Our City\r\n-Personal Disabled\r\n+RFAD_PATCH\r\n");
        // Plugin list, load order, a save, another profile's modlist and the global settings file
        // hold fixed sentinel texts that Preserved compares byte for byte.
        f.Text("MO2/profiles/RFAD - Pelvarix pack/plugins.txt", "*OurCity.esp\r\n*RFAD.esp\r\n");
        f.Text("MO2/profiles/RFAD - Pelvarix pack/loadorder.txt", "OurCity.esp\r\nRFAD.esp\r\n");
        f.Text("MO2/profiles/RFAD - Pelvarix pack/saves/hero.ess", "KEEP SAVE");
        f.Text("MO2/profiles/RFAD_SE/modlist.txt", "KEEP ORIGINAL");
        f.Text("MO2/ModOrganizer.ini", "KEEP SETTINGS");
        return f;
    }
    /// <summary>
    /// Fails if any switch touched a file outside the appearance-owned modlist rows.
    /// </summary>
    static void Preserved(Fixture f)
    {
        Check(Utf8.GetString(f.Read("MO2/profiles/RFAD - Pelvarix pack/plugins.txt")) == "*OurCity.esp\r\n*RFAD.esp\r\n" &&
            Utf8.GetString(f.Read("MO2/profiles/RFAD - Pelvarix pack/loadorder.txt")) == "OurCity.esp\r\nRFAD.esp\r\n" &&
            Utf8.GetString(f.Read("MO2/profiles/RFAD - Pelvarix pack/saves/hero.ess")) == "KEEP SAVE" &&
            Utf8.GetString(f.Read("MO2/profiles/RFAD_SE/modlist.txt")) == "KEEP ORIGINAL" &&
            Utf8.GetString(f.Read("MO2/ModOrganizer.ini")) == "KEEP SETTINGS", "Plugin/save/settings/original profile changed");
    }
    static void State(Fixture f, string mode)
    {
        // The visual pack is enabled only in pelvarix mode. Donors are disabled in both modes in
        // this layout.
        Check(f.List().Contains((mode == "pelvarix" ? "+" : "-") + "Pelvarix - RFAD Visual Pack\r\n") &&
            RfadAppearance.DonorNames.All(n => f.List().Contains("-" + n + "\r\n")), "Appearance or donor signs wrong");
        // Unowned rows must keep their signs and their adjacency, so the pack row must not be
        // inserted inside this block.
        Check(f.List().Contains("+Personal Top\r\n") && f.List().Contains("+Our City\r\n-Personal Disabled\r\n+RFAD_PATCH\r\n"), "Unowned rows changed");
        Preserved(f);
    }
    /// <summary>
    /// Reads the real embedded r1 description fully into memory; both Fixture.Assets and
    /// SeedLegacyPending use it.
    /// </summary>
    static byte[] LegacyResource()
    {
        using (Stream s = Assets.Open("RfadAppearance.r1.json")) using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
    }
    /// <summary>
    /// Serializer limit raised to 32 MiB so a large manifest or journal still serializes.
    /// </summary>
    static byte[] Enc(object value) { return Utf8.GetBytes(new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 }.Serialize(value)); }
    /// <summary>
    /// Builds a choice record in the same JSON form the switcher stores, for seeding choice.json
    /// and journals with a chosen mode and manifest hash.
    /// </summary>
    static byte[] Pref(string mode, string hash) { return Enc(new RfadAppearanceChoice { Product = "RFAD-Pelvarix-Appearance", Mode = mode, ManifestHash = hash, Profile = "RFAD - Pelvarix pack" }); }
    /// <summary>
    /// Moves a fixture to the r2 layout: a support mod, an extra donor that is enabled in the
    /// profile, and support payloads. It ends with Refresh, which needs SupportFiles set.
    /// </summary>
    static void Upgrade(Fixture f)
    {
        // The support mod reuses the main pack's priority anchors.
        f.Spec.Revision = "20261022-r2"; f.Spec.SupportMod = "Pelvarix - RFAD Visual Support"; f.Spec.SupportPriorityAnchors = f.Spec.PriorityAnchors;
        f.Spec.Donors = f.Spec.Donors.Concat(new[] { "Additional Environment" }).ToArray();
        // The new donor starts enabled; SupportState later expects the switch to disable it.
        f.Text("MO2/profiles/RFAD - Pelvarix pack/modlist.txt", f.List() + "+Additional Environment\r\n");
        byte[] added = Utf8.GetBytes("another reviewed environment source");
        f.Write("MO2/mods/Additional Environment/textures/test/addition.dds", added);
        f.Spec.DonorFiles = f.Spec.DonorFiles.Concat(new[] { new RfadAppearanceFile { Mod = "Additional Environment", Path = "textures/test/addition.dds", Size = added.Length, Sha256 = RfadAppearance.Hash(added) } }).ToArray();
        List<RfadAppearanceFile> support = new List<RfadAppearanceFile>();
        foreach (string path in new[] { "meta.ini", "textures/test/unique.dds" })
        {
            byte[] bytes = Utf8.GetBytes("preserved support " + path);
            f.Write("MO2/mods/Pelvarix - RFAD Visual Support/" + path, bytes);
            support.Add(new RfadAppearanceFile { Path = path, Size = bytes.Length, Sha256 = RfadAppearance.Hash(bytes), Blake3 = RfadCodec.Hash(bytes) });
        }
        f.Spec.SupportFiles = support.ToArray();
        Refresh(f);
    }
    /// <summary>
    /// Re-serializes Spec into Description and the installed appearance.json, then rebuilds the
    /// catalogue from pack files, support files and the manifest. SupportFiles must be non-null, so
    /// every fixture passes through Upgrade before calling this.
    /// </summary>
    static void Refresh(Fixture f)
    {
        f.Description = Enc(f.Spec);
        f.Write("MO2/mods/Pelvarix - RFAD Visual Pack/appearance.json", f.Description);
        // Chunks is left unset here, unlike in New; only Path, Size, Hash and Policy are filled.
        f.Release.Files = f.Spec.Files.Select(x => new RfadFile { Path = "MO2/mods/Pelvarix - RFAD Visual Pack/" + x.Path, Size = x.Size, Hash = x.Blake3, Policy = "managed" })
            .Concat(f.Spec.SupportFiles.Select(x => new RfadFile { Path = "MO2/mods/Pelvarix - RFAD Visual Support/" + x.Path, Size = x.Size, Hash = x.Blake3, Policy = "managed" }))
            .Concat(new[] { new RfadFile { Path = "MO2/mods/Pelvarix - RFAD Visual Pack/appearance.json", Size = f.Description.Length, Hash = RfadCodec.Hash(f.Description), Policy = "managed" } }).ToArray();
    }
    /// <summary>
    /// Places a support file at the same relative path as a main pack file with different bytes and
    /// declares that path in BaseFallbackPaths, giving a legal overlap.
    /// </summary>
    static void Overlap(Fixture f)
    {
        const string path = "textures/test/environment.dds";
        byte[] bytes = Utf8.GetBytes("reviewed base fallback different from full pack");
        f.Write("MO2/mods/Pelvarix - RFAD Visual Support/" + path, bytes);
        f.Spec.SupportFiles = f.Spec.SupportFiles.Concat(new[] { new RfadAppearanceFile { Path = path, Size = bytes.Length, Sha256 = RfadAppearance.Hash(bytes), Blake3 = RfadCodec.Hash(bytes) } }).ToArray();
        f.Spec.BaseFallbackPaths = new[] { path };
        Refresh(f);
    }
    /// <summary>
    /// Adds the r2 expectations to State: support enabled in both modes, the extra donor disabled,
    /// and the pack row earlier in the modlist than the support row, which the check treats as
    /// higher priority.
    /// </summary>
    static void SupportState(Fixture f, string mode)
    {
        State(f, mode);
        Check(f.List().Contains("+Pelvarix - RFAD Visual Support\r\n") && f.List().Contains("-Additional Environment\r\n"), "Support or expanded donor state wrong");
        // Both names occur once each, so comparing their first index compares row positions; the
        // pack name is not a prefix of the support name, so neither match can hit the other row.
        Check(f.List().IndexOf("Pelvarix - RFAD Visual Pack", StringComparison.Ordinal) < f.List().IndexOf("Pelvarix - RFAD Visual Support", StringComparison.Ordinal), "Visual pack must have priority over support");
    }
    /// <summary>
    /// Recreates what an interrupted r1-era switch leaves behind: backups, a profile and choice in
    /// the state of the given stage, and an encrypted pending journal naming the r1 manifest hash.
    /// </summary>
    static void SeedLegacyPending(Fixture f, string mode, string stage)
    {
        byte[] legacyBytes = LegacyResource();
        // Pins the embedded r1 bytes to a fixed hash, so a changed resource fails here rather than
        // leaving the seeded journal inconsistent with what the switcher recognises.
        Check(RfadAppearance.Hash(legacyBytes) == "86b678cdcf86f0cf7ebcba5f8019b4e9483a246c0d7f335dd639fb686ee6631f", "Actual legacy policy pin");
        RfadAppearanceManifest legacy = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 }.Deserialize<RfadAppearanceManifest>(Utf8.GetString(legacyBytes));
        byte[] before = f.Read("MO2/profiles/RFAD - Pelvarix pack/modlist.txt");
        // Calls the private static PlanFor through reflection with (modlist bytes, mode, manifest)
        // to get the modlist the r1 policy would have produced; a change to that signature fails
        // at run time, not at compile time.
        byte[] after = (byte[])typeof(RfadAppearance).GetMethod("PlanFor", BindingFlags.NonPublic | BindingFlags.Static)
            .Invoke(null, new object[] { before, mode, legacy });
        // BeforeChoice holds the opposite mode, so completing the journal is a real switch; both
        // choices carry the r1 hash.
        RfadAppearanceJournal legacyJournal = new RfadAppearanceJournal { Root = f.Root, ManifestHash = "86b678cdcf86f0cf7ebcba5f8019b4e9483a246c0d7f335dd639fb686ee6631f",
            Mode = mode, BeforeModlist = before, AfterModlist = after, BeforeChoice = Pref(mode == "rfad" ? "pelvarix" : "rfad", "86b678cdcf86f0cf7ebcba5f8019b4e9483a246c0d7f335dd639fb686ee6631f"),
            AfterChoice = Pref(mode, "86b678cdcf86f0cf7ebcba5f8019b4e9483a246c0d7f335dd639fb686ee6631f") };
        // Backups are named by the content hash plus a kind suffix, so a recovery can find the
        // exact bytes recorded as BeforeModlist and BeforeChoice.
        f.Write(".rfad-appearance/backups/" + RfadAppearance.Hash(legacyJournal.BeforeModlist) + ".modlist", legacyJournal.BeforeModlist);
        f.Write(".rfad-appearance/backups/" + RfadAppearance.Hash(legacyJournal.BeforeChoice) + ".choice", legacyJournal.BeforeChoice);
        // Stage "journal" leaves the modlist untouched; "modlist" and "choice" write the planned
        // modlist. Only "choice" also writes the new choice.
        f.Write("MO2/profiles/RFAD - Pelvarix pack/modlist.txt", stage == "journal" ? before : after);
        f.Write(".rfad-appearance/choice.json", stage == "choice" ? legacyJournal.AfterChoice : legacyJournal.BeforeChoice);
        // Optional entropy for DPAPI: the product name, the upper-cased root and "journal", so the
        // blob only decrypts for the same user and the same root string.
        byte[] protectedName = Utf8.GetBytes("RFAD-Pelvarix-Appearance|" + f.Root.ToUpperInvariant() + "|journal");
        f.Write(".rfad-appearance/pending.bin", System.Security.Cryptography.ProtectedData.Protect(Enc(legacyJournal), protectedName, System.Security.Cryptography.DataProtectionScope.CurrentUser));
    }
    /// <summary>
    /// Case order matters only in that each case builds its own fixture under a fresh GUID
    /// directory, so cases do not share files.
    /// </summary>
    internal static void Run(string output)
    {
        // Turns off legacy path handling and the long-path block so the \\?\ paths from Native and
        // the long-name fixture can be opened.
        AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
        AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
        Directory.CreateDirectory(output); string result = Path.Combine(output, "rfad-appearance-tests.txt");
        try
        {
            // A fresh area per run keeps fixtures from earlier runs out of the way.
            checks = 0; string area = Path.Combine(output, "appearance-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(area);
            MenuFogCases(area);
            Fixture f = New(area, "normal");
            // A root that does not exist, read with the real embedded resources, must report not
            // ready rather than throw.
            Check(!RfadAppearance.Inspect(Path.Combine(area, "embedded-schema")).Ready, "Actual embedded manifest or missing-pack handling failed");
            byte[] beforeModlist = f.Read("MO2/profiles/RFAD - Pelvarix pack/modlist.txt");
            RfadAppearanceSnapshot snapshot = f.Inspect();
            Check(snapshot.Ready && !snapshot.HasChoice && !snapshot.Pending, "Initial read-only snapshot");
            // Inspection alone must not create the appearance state directory.
            Check(!Directory.Exists(Path.Combine(f.Root, ".rfad-appearance/")), "Inspect wrote state");
            // An ensure with no release on an install that has no recorded choice must leave the
            // modlist bytes and the missing choice file as they are.
            f.Ensure(); Check(beforeModlist.SequenceEqual(f.Read("MO2/profiles/RFAD - Pelvarix pack/modlist.txt")) && !File.Exists(Path.Combine(f.Root, ".rfad-appearance/choice.json")), "Old installation silently changed default");
            f.Apply("pelvarix"); State(f, "pelvarix"); Check(f.Inspect().HasChoice && !f.Inspect().NeedsReconcile, "Choice not recorded");
            // A second ensure with nothing to change is detected by an unchanged last-write time
            // on the modlist.
            DateTime modified = File.GetLastWriteTimeUtc(Path.Combine(f.Root, "MO2/profiles/RFAD - Pelvarix pack/modlist.txt")); f.Ensure();
            Check(File.GetLastWriteTimeUtc(Path.Combine(f.Root, "MO2/profiles/RFAD - Pelvarix pack/modlist.txt")) == modified, "No-op rewrote modlist");
            // The snapshot taken before switching to rfad is stale afterwards, so applying with it
            // must be refused.
            RfadAppearanceSnapshot stale = f.Inspect(); f.Apply("rfad"); State(f, "rfad");
            Reject(() => RfadAppearance.ApplyAt(f.Root, "pelvarix", stale, () => { }, f.Assets), "Stale snapshot accepted");
            // The busy callback throws IOException to stand for another operation running.
            snapshot = f.Inspect(); Reject(() => RfadAppearance.ApplyAt(f.Root, "pelvarix", snapshot, () => { throw new IOException("busy"); }, f.Assets), "Busy guard ignored");
            // Opening with FileMode.Open relies on install.lock already existing after the earlier
            // operations; holding it with FileShare.None must make Apply fail.
            FileStream shared = new FileStream(Path.Combine(f.Root, ".rfad-update/install.lock"), FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            try { Reject(() => f.Apply("pelvarix"), "Shared install lock ignored"); } finally { shared.Dispose(); }
            // Any pending.json in the update folder, even "{}", must block a switch; it is deleted
            // afterwards so later steps can run.
            f.Text(".rfad-update/pending.json", "{}"); Reject(() => f.Apply("pelvarix"), "Pending install ignored"); File.Delete(Path.Combine(f.Root, ".rfad-update/pending.json"));
            // Writing back the original modlist clears the owned signs, which inspection must
            // report as needing a reconcile.
            f.Write("MO2/profiles/RFAD - Pelvarix pack/modlist.txt", beforeModlist); Check(f.Inspect().NeedsReconcile, "Reset owned signs not detected");
            // Ensure restores the recorded rfad choice both with and without a release, so an
            // update keeps an explicit choice.
            f.Ensure(); State(f, "rfad"); f.Ensure(f.Release); State(f, "rfad"); Check(f.Inspect().Mode == "rfad", "Update reset explicit choice");
            { Fixture g = New(area, "new-release"); g.Ensure(g.Release); State(g, "pelvarix"); }
            Fixture missing = New(area, "missing"); File.Delete(Path.Combine(missing.Root, "MO2/mods/Pelvarix - RFAD Visual Pack/textures/test/environment.dds")); Check(!missing.Inspect().Ready, "Missing pack marked ready");
            Reject(() => missing.Apply("pelvarix"), "Missing pack applied");
            // Flipping the low bit of the first byte keeps the file size, so the tamper case below
            // only passes if the content itself is checked after a prior successful apply.
            Fixture tamper = New(area, "tamper"); tamper.Apply("pelvarix"); string target = "MO2/mods/Pelvarix - RFAD Visual Pack/textures/test/environment.dds"; byte[] bytes = tamper.Read(target); bytes[0] ^= 1; tamper.Write(target, bytes);
            Reject(() => tamper.Ensure(), "Changed same-size resource accepted using cache");
            Fixture donor = New(area, "donor-tamper"); donor.Apply("pelvarix"); string source = "MO2/mods/" + RfadAppearance.DonorNames[0] + "/textures/test/old.dds"; bytes = donor.Read(source); bytes[0] ^= 1; donor.Write(source, bytes);
            Reject(() => donor.Apply("rfad"), "Changed source resource hidden");
            // An unlisted plugin inside a donor folder must block the switch and be left
            // byte-identical.
            Fixture extra = New(area, "extra"); extra.Text("MO2/mods/" + RfadAppearance.DonorNames[0] + "/MyPersonal.esp", "KEEP PERSONAL");
            Reject(() => extra.Apply("pelvarix"), "Personal plugin silently disabled"); Check(Utf8.GetString(extra.Read("MO2/mods/" + RfadAppearance.DonorNames[0] + "/MyPersonal.esp")) == "KEEP PERSONAL", "Personal plugin altered");
            // Changed meta.ini text and an extra text file in a donor folder are accepted, so
            // donor metadata and notes may differ from the manifest.
            Fixture metadata = New(area, "metadata"); metadata.Text("MO2/mods/" + RfadAppearance.DonorNames[0] + "/meta.ini", "MO2 UPDATED META"); metadata.Text("MO2/mods/" + RfadAppearance.DonorNames[0] + "/My notes.txt", "KEEP NOTES");
            metadata.Apply("pelvarix"); State(metadata, "pelvarix");
            Fixture retired = New(area, "retired"); File.Delete(Path.Combine(retired.Root, "MO2/mods/" + RfadAppearance.DonorNames[0] + "/textures/test/retired.dds")); retired.Apply("pelvarix"); State(retired, "pelvarix");
            Fixture mandatory = New(area, "missing-donor"); File.Delete(Path.Combine(mandatory.Root, "MO2/mods/" + RfadAppearance.DonorNames[0] + "/textures/test/old.dds"));
            Reject(() => mandatory.Apply("pelvarix"), "Mandatory missing donor accepted");
            // A three-byte garbage verification cache must not block a later switch.
            Fixture cache = New(area, "bad-cache"); cache.Apply("pelvarix"); cache.Write(".rfad-appearance/verified.bin", new byte[] { 1, 2, 3 }); cache.Apply("rfad"); State(cache, "rfad");
            // Each checkpoint name throws once during the switch; the journal must survive and a
            // later ensure must finish the switch to rfad.
            foreach (string point in new[] { "journal", "modlist", "choice" })
            {
                Fixture crash = New(area, "interrupted-" + point); Reject(() => crash.Apply("rfad", p => { if (p == point) throw new IOException("Injected crash"); }), "Fault not triggered"); Check(crash.Inspect().Pending, "Journal not durable");
                crash.Ensure(); State(crash, "rfad"); Check(!crash.Inspect().Pending && crash.Inspect().Mode == "rfad", "Recovery failed");
            }
            // After a crash at the journal step, the user adds a row; recovery must refuse instead
            // of replacing the modlist with the journal's copy.
            Fixture concurrent = New(area, "concurrent"); Reject(() => concurrent.Apply("rfad", p => { if (p == "journal") throw new IOException("Stop"); }), "No interruption");
            concurrent.Text("MO2/profiles/RFAD - Pelvarix pack/modlist.txt", concurrent.List() + "+New Player Mod\r\n"); Reject(() => concurrent.Ensure(), "Recovery erased a concurrent profile change"); Check(concurrent.List().Contains("+New Player Mod"), "Concurrent row lost");
            // An unparsable choice file must produce an error, not a silent reset to a default.
            Fixture invalidChoice = New(area, "bad-choice"); invalidChoice.Text(".rfad-appearance/choice.json", "broken"); Reject(() => invalidChoice.Ensure(), "Corrupt choice silently reset");
            // A catalogue hash of 64 zeros cannot match the pack file, so ensure must refuse and
            // write no choice.
            Fixture release = New(area, "bad-release"); release.Release.Files[0].Hash = new string('0', 64); Reject(() => release.Ensure(release.Release), "Unverified catalogue accepted"); Check(!File.Exists(Path.Combine(release.Root, ".rfad-appearance/choice.json")), "Bad catalogue wrote choice");
            // A second row for the same donor makes the owned rows ambiguous.
            Fixture duplicate = New(area, "duplicate"); duplicate.Text("MO2/profiles/RFAD - Pelvarix pack/modlist.txt", duplicate.List() + "+" + RfadAppearance.DonorNames[0] + "\r\n"); Reject(() => duplicate.Apply("pelvarix"), "Duplicate source row accepted");
            // A pack row without a leading + or - sign must be refused.
            Fixture malformed = New(area, "malformed-owned"); malformed.Text("MO2/profiles/RFAD - Pelvarix pack/modlist.txt", malformed.List() + "Pelvarix - RFAD Visual Pack\r\n"); Reject(() => malformed.Apply("pelvarix"), "Malformed managed row accepted");
            // Prepends the UTF-8 BOM (EF BB BF) and checks the rewritten modlist still starts with
            // it.
            Fixture bom = New(area, "bom"); bom.Write("MO2/profiles/RFAD - Pelvarix pack/modlist.txt", new byte[] { 0xef, 0xbb, 0xbf }.Concat(bom.Read("MO2/profiles/RFAD - Pelvarix pack/modlist.txt")).ToArray()); bom.Apply("rfad"); Check(bom.Read("MO2/profiles/RFAD - Pelvarix pack/modlist.txt").Take(3).SequenceEqual(new byte[] { 0xef, 0xbb, 0xbf }), "BOM lost");
            // With a release and no choice the expanded layout defaults to pelvarix; it then
            // switches to rfad with support still enabled.
            Fixture expanded = New(area, "expanded"); Upgrade(expanded); expanded.Ensure(expanded.Release); SupportState(expanded, "pelvarix"); expanded.Apply("rfad"); SupportState(expanded, "rfad");
            // Both overlapping files must keep their own bytes through ensure, a switch to rfad
            // and a second ensure.
            Fixture fallback = New(area, "declared-fallback"); Upgrade(fallback); Overlap(fallback); fallback.Ensure(fallback.Release); SupportState(fallback, "pelvarix");
            byte[] fullEnvironment = fallback.Read("MO2/mods/Pelvarix - RFAD Visual Pack/textures/test/environment.dds");
            byte[] overlapEnvironment = fallback.Read("MO2/mods/Pelvarix - RFAD Visual Support/textures/test/environment.dds");
            // Guards the fixture itself: the overlap check below means nothing if both files had
            // equal bytes.
            Check(!fullEnvironment.SequenceEqual(overlapEnvironment), "Fallback fixture must test different content at the same virtual path");
            fallback.Apply("rfad"); SupportState(fallback, "rfad"); fallback.Ensure(fallback.Release); SupportState(fallback, "rfad");
            Check(fullEnvironment.SequenceEqual(fallback.Read("MO2/mods/Pelvarix - RFAD Visual Pack/textures/test/environment.dds")) &&
                overlapEnvironment.SequenceEqual(fallback.Read("MO2/mods/Pelvarix - RFAD Visual Support/textures/test/environment.dds")), "Switch overwrote an alternative resource");
            // Same overlap as above but with the declaration removed, which must be refused.
            Fixture undeclared = New(area, "undeclared-fallback"); Upgrade(undeclared); Overlap(undeclared); undeclared.Spec.BaseFallbackPaths = null; Refresh(undeclared);
            Reject(() => undeclared.Apply("pelvarix"), "Undeclared overlapping resource accepted");
            // Declares a fallback for a path only the support mod has, which must be refused.
            Fixture phantom = New(area, "phantom-fallback"); Upgrade(phantom); phantom.Spec.BaseFallbackPaths = new[] { "textures/test/unique.dds" }; Refresh(phantom);
            Reject(() => phantom.Apply("pelvarix"), "Nonoverlapping fallback declaration accepted");
            // The two entries differ only in letter case and must count as a duplicate.
            Fixture repeatedFallback = New(area, "duplicate-fallback"); Upgrade(repeatedFallback); Overlap(repeatedFallback); repeatedFallback.Spec.BaseFallbackPaths = new[] { "textures/test/environment.dds", "Textures/test/environment.dds" }; Refresh(repeatedFallback);
            Reject(() => repeatedFallback.Apply("pelvarix"), "Duplicate fallback declaration accepted");
            // A .zip file listed as a support payload must be refused.
            Fixture archive = New(area, "archive-payload"); Upgrade(archive); byte[] archiveBytes = Utf8.GetBytes("must not be copied into either graphic layer");
            archive.Write("MO2/mods/Pelvarix - RFAD Visual Support/textures/test/archive.zip", archiveBytes);
            archive.Spec.SupportFiles = archive.Spec.SupportFiles.Concat(new[] { new RfadAppearanceFile { Path = "textures/test/archive.zip", Size = archiveBytes.Length, Sha256 = RfadAppearance.Hash(archiveBytes), Blake3 = RfadCodec.Hash(archiveBytes) } }).ToArray(); Refresh(archive);
            Reject(() => archive.Apply("pelvarix"), "Auxiliary archive accepted as graphics payload");
            // A committed choice pinned to the r1 hash in either mode must be flagged for
            // reconcile, then migrated with its mode kept and re-pinned to the current
            // description's hash.
            foreach (string currentMode in new[] { "pelvarix", "rfad" })
            {
                Fixture uncommittedR1 = New(area, "committed-r1-" + currentMode); Upgrade(uncommittedR1);
                uncommittedR1.Write(".rfad-appearance/choice.json", Pref(currentMode, "86b678cdcf86f0cf7ebcba5f8019b4e9483a246c0d7f335dd639fb686ee6631f"));
                Check(uncommittedR1.Inspect().NeedsReconcile, "Old committed choice not marked for migration"); uncommittedR1.Ensure(uncommittedR1.Release); SupportState(uncommittedR1, currentMode);
                Check(Utf8.GetString(uncommittedR1.Read(".rfad-appearance/choice.json")).Contains(RfadAppearance.Hash(uncommittedR1.Description)), "Committed r1 choice not repinned to r2");
            }
            // A choice pinned to an unknown hash of 64 zeros must be refused with the modlist left
            // byte-identical.
            Fixture unknown = New(area, "unknown-choice-revision"); Upgrade(unknown); unknown.Write(".rfad-appearance/choice.json", Pref("rfad", new string('0', 64)));
            byte[] unknownModlist = unknown.Read("MO2/profiles/RFAD - Pelvarix pack/modlist.txt");
            Reject(() => unknown.Ensure(), "Unknown previous choice revision accepted"); Check(unknownModlist.SequenceEqual(unknown.Read("MO2/profiles/RFAD - Pelvarix pack/modlist.txt")), "Unknown choice changed profile");
            // An r1 choice cannot migrate while a support payload is missing, and the profile must
            // stay unchanged.
            Fixture supportMissing = New(area, "support-missing"); Upgrade(supportMissing); supportMissing.Write(".rfad-appearance/choice.json", Pref("rfad", "86b678cdcf86f0cf7ebcba5f8019b4e9483a246c0d7f335dd639fb686ee6631f"));
            File.Delete(Path.Combine(supportMissing.Root, "MO2/mods/Pelvarix - RFAD Visual Support/textures/test/unique.dds")); unknownModlist = supportMissing.Read("MO2/profiles/RFAD - Pelvarix pack/modlist.txt");
            Reject(() => supportMissing.Ensure(), "Missing support allowed migration"); Check(unknownModlist.SequenceEqual(supportMissing.Read("MO2/profiles/RFAD - Pelvarix pack/modlist.txt")), "Missing support changed profile");
            // A one-bit change in a support file after a successful apply must stop the next
            // switch.
            Fixture supportTamper = New(area, "support-tamper"); Upgrade(supportTamper); supportTamper.Apply("pelvarix"); byte[] supportBytes = supportTamper.Read("MO2/mods/Pelvarix - RFAD Visual Support/textures/test/unique.dds"); supportBytes[0] ^= 1; supportTamper.Write("MO2/mods/Pelvarix - RFAD Visual Support/textures/test/unique.dds", supportBytes);
            Reject(() => supportTamper.Apply("rfad"), "Support tamper passed cache");
            Fixture supportExtra = New(area, "support-extra"); Upgrade(supportExtra); supportExtra.Text("MO2/mods/Pelvarix - RFAD Visual Support/personal.esp", "keep");
            Reject(() => supportExtra.Apply("pelvarix"), "Unexpected support plugin accepted");
            // A release catalogue without one support entry must be refused.
            Fixture catalogSupport = New(area, "support-catalogue"); Upgrade(catalogSupport); catalogSupport.Release.Files = catalogSupport.Release.Files.Where(x => x.Path != "MO2/mods/Pelvarix - RFAD Visual Support/textures/test/unique.dds").ToArray();
            Reject(() => catalogSupport.Ensure(catalogSupport.Release), "Incomplete support catalogue accepted");
            // For each stage of an r1 pending journal, ensure must finish the switch and archive
            // exactly one *.r1-journal file in the backups folder.
            foreach (string point in new[] { "journal", "modlist", "choice" })
            {
                Fixture legacyPending = New(area, "legacy-pending-" + point); Upgrade(legacyPending); SeedLegacyPending(legacyPending, "rfad", point); legacyPending.Ensure(legacyPending.Release); SupportState(legacyPending, "rfad");
                Check(!legacyPending.Inspect().Pending && Directory.GetFiles(Path.Combine(legacyPending.Root, ".rfad-appearance/backups"), "*.r1-journal").Length == 1, "Legacy pending journal not archived and completed");
            }
            // The r1 journal is converted into a migration journal; a crash at each migration
            // checkpoint must leave a pending journal that a second ensure completes.
            foreach (string point in new[] { "migration-journal", "modlist", "choice" })
            {
                Fixture migrationCrash = New(area, "migration-crash-" + point); Upgrade(migrationCrash); SeedLegacyPending(migrationCrash, "pelvarix", "journal");
                Reject(() => migrationCrash.Ensure(migrationCrash.Release, p => { if (p == point) throw new IOException("Injected migration crash"); }), "Migration checkpoint not reached");
                Check(migrationCrash.Inspect().Pending, "Migration journal missing after interruption"); migrationCrash.Ensure(migrationCrash.Release); SupportState(migrationCrash, "pelvarix");
            }
            // A row added after an r1 journal was written must block the migration, with
            // pending.bin and the new row kept byte for byte.
            Fixture legacyConcurrent = New(area, "legacy-concurrent"); Upgrade(legacyConcurrent); SeedLegacyPending(legacyConcurrent, "rfad", "journal");
            legacyConcurrent.Text("MO2/profiles/RFAD - Pelvarix pack/modlist.txt", legacyConcurrent.List() + "+Player New Mod\r\n"); byte[] concurrentState = legacyConcurrent.Read(".rfad-appearance/pending.bin");
            Reject(() => legacyConcurrent.Ensure(), "Legacy migration erased concurrent edits"); Check(concurrentState.SequenceEqual(legacyConcurrent.Read(".rfad-appearance/pending.bin")) && legacyConcurrent.List().Contains("+Player New Mod"), "Concurrent legacy state lost");
            // With a support payload deleted, the r1 journal must not be converted, so pending.bin
            // must stay identical.
            Fixture legacyMissing = New(area, "legacy-missing-new-payload"); Upgrade(legacyMissing); SeedLegacyPending(legacyMissing, "rfad", "choice"); File.Delete(Path.Combine(legacyMissing.Root, "MO2/mods/Pelvarix - RFAD Visual Support/textures/test/unique.dds")); byte[] missingState = legacyMissing.Read(".rfad-appearance/pending.bin");
            Reject(() => legacyMissing.Ensure(), "Legacy pending migrated before new payload was installed"); Check(missingState.SequenceEqual(legacyMissing.Read(".rfad-appearance/pending.bin")), "Legacy pending overwritten despite missing new payload");
            // Serving different legacy bytes through Fixture.Legacy must make the r1 journal
            // unreadable for migration.
            Fixture legacyUntrusted = New(area, "legacy-resource-tamper"); Upgrade(legacyUntrusted); SeedLegacyPending(legacyUntrusted, "rfad", "journal"); legacyUntrusted.Legacy = Utf8.GetBytes("unknown legacy policy");
            Reject(() => legacyUntrusted.Ensure(), "Unknown embedded legacy policy accepted");
            { Fixture r1Catalog = New(area, "expanded-retired-r1-assets"); Upgrade(r1Catalog); r1Catalog.Write(".rfad-appearance/choice.json", Pref("rfad", "86b678cdcf86f0cf7ebcba5f8019b4e9483a246c0d7f335dd639fb686ee6631f")); File.Delete(Path.Combine(r1Catalog.Root, "MO2/mods/" + RfadAppearance.DonorNames[0] + "/textures/test/retired.dds")); r1Catalog.Ensure(r1Catalog.Release); SupportState(r1Catalog, "rfad"); }
            // The name length makes the root about 210 characters; for example, an area of 60
            // characters gives a 149-character name and a 210-character root, so deeper paths
            // cross Native's 240 limit.
            string longName = new string('x', Math.Max(10, 210 - area.Length - 1)); Fixture longFixture = New(area, longName); longFixture.Apply("pelvarix"); State(longFixture, "pelvarix");
            WorldCases(area); RoadCases(area);
            // The summary text is fixed; only the count comes from the run.
            File.WriteAllText(result, "PASS " + checks + " appearance checks. Isolated fixtures: immutable current and pinned legacy schema, first integrity verification and cached stamps, read-only inspection, committed r1 to r2 mode migration, each legacy journal state, interrupted migration and resume, always enabled support, explicit base fallback overlap and main priority, archive payload rejection, choice/default/update preservation, unchanged plugins/cities/saves, CAS, lock/pending/busy, missing/extra/tampered files, mutable metadata, exact optional retirements, BOM and long paths. No live game/profile writes or gameplay test.", Utf8);
        }
        catch (Exception error) { File.WriteAllText(result, "FAIL\n" + error, Utf8); throw; }
    }

    /// <summary>
    /// Builds an r2 fixture whose pack also contains the embedded menu mesh, listed in Spec with
    /// both hashes.
    /// </summary>
    static Fixture MenuFixture(string area, string name)
    {
        Fixture f = New(area, "menu-" + name);
        Upgrade(f);
        byte[] menu = EmbeddedAsset("RfadMenuFog.nif");
        f.Spec.Files = f.Spec.Files.Concat(new[] { new RfadAppearanceFile { Path = "meshes/interface/intmenufogparticles.nif", Size = menu.Length, Sha256 = RfadAppearance.Hash(menu), Blake3 = RfadCodec.Hash(menu) } }).ToArray();
        f.Write("MO2/mods/Pelvarix - RFAD Visual Pack/meshes/interface/intmenufogparticles.nif", menu);
        Refresh(f); return f;
    }

    /// <summary>
    /// Checks that the menu mesh is restored from the embedded copy without changing the mode, the
    /// choice or the profile, and that nothing is written when the switch is blocked or the sources
    /// do not match.
    /// </summary>
    static void MenuFogCases(string area)
    {
        byte[] menu = EmbeddedAsset("RfadMenuFog.nif");
        string target = "MO2/mods/Pelvarix - RFAD Visual Pack/meshes/interface/intmenufogparticles.nif";
        // Pins the embedded mesh to a fixed length and hash so the repair checks compare against
        // known bytes.
        Check(menu.Length == 7847 && RfadAppearance.Hash(menu) == "39d486b9418f066dc097ea6a4883c2f2be76da64202ff83e6dd111a436057985", "Menu resource pin");
        RfadAppearanceManifest policy = ParseSpec(EmbeddedAsset("RfadAppearance.json"));
        RfadAppearanceFile expectedFile = policy.Files.Single(x => x.Path == "meshes/interface/intmenufogparticles.nif");
        // The production manifest must list the same size and hashes for the menu mesh, so a
        // repair from the embedded copy satisfies the shipped policy.
        Check(expectedFile.Size == menu.Length && expectedFile.Sha256 == RfadAppearance.Hash(menu) && expectedFile.Blake3 == RfadCodec.Hash(menu), "Production manifest/menu resource mismatch");

        Fixture f = MenuFixture(area, "repair");
        // Puts the fixture in its ensured state first; the modlist and choice captured next are
        // the reference for every repair.
        f.Ensure(f.Release);
        byte[] list = f.Read("MO2/profiles/RFAD - Pelvarix pack/modlist.txt"), choice = f.Read(".rfad-appearance/choice.json");
        // Damage kinds: a 225-byte and a 36516-byte buffer of zeros whose first byte becomes 1, a
        // same-length copy with its first byte flipped, and a deleted file.
        foreach (string kind in new[] { "short", "long", "same-size", "missing" })
        {
            if (kind == "missing") File.Delete(Path.Combine(f.Root, target));
            else { byte[] damaged = kind == "same-size" ? (byte[])menu.Clone() : new byte[kind == "short" ? 225 : 36516]; damaged[0] ^= 1; f.Write(target, damaged); }
            byte[] before = File.Exists(Path.Combine(f.Root, target)) ? f.Read(target) : null;
            // Inspection must leave the damaged bytes, or the absence of the file, exactly as they
            // were.
            f.Inspect();
            Check(before == null ? !File.Exists(Path.Combine(f.Root, target)) : before.SequenceEqual(f.Read(target)), "Read-only inspection repaired menu");
            // Ensure without a release must restore the exact embedded bytes in each case.
            f.Ensure();
            Check(menu.SequenceEqual(f.Read(target)), "Menu repair failed: " + kind);
            Check(list.SequenceEqual(f.Read("MO2/profiles/RFAD - Pelvarix pack/modlist.txt")) && choice.SequenceEqual(f.Read(".rfad-appearance/choice.json")), "Menu repair changed appearance choice/profile");
            Preserved(f);
        }
        // A healthy mesh must not be rewritten, which shows as an unchanged last-write time.
        DateTime modified = File.GetLastWriteTimeUtc(Path.Combine(f.Root, target));
        f.Ensure(); Check(modified == File.GetLastWriteTimeUtc(Path.Combine(f.Root, target)), "Healthy menu was rewritten");

        f.Text(target, "damaged");
        // A settings switch must also repair the mesh.
        f.Apply("rfad"); Check(menu.SequenceEqual(f.Read(target)), "Settings apply did not repair menu");
        SupportState(f, "rfad");

        Fixture busy = MenuFixture(area, "busy");
        busy.Text(target, "damaged");
        // A busy guard that throws must stop the repair as well as the switch.
        Reject(() => RfadAppearance.ApplyAt(busy.Root, "pelvarix", busy.Inspect(), () => { throw new IOException("busy"); }, busy.Assets), "Busy state allowed repair");
        Check(Utf8.GetString(busy.Read(target)) == "damaged", "Busy repair wrote mesh");
        // OperationCanceledException is not caught by Reject, so it is caught here; the mesh must
        // still read "damaged".
        bool canceled = false; try { RfadAppearance.ApplyAt(busy.Root, "pelvarix", busy.Inspect(), () => { throw new OperationCanceledException(); }, busy.Assets); } catch (OperationCanceledException) { canceled = true; }
        Check(canceled && Utf8.GetString(busy.Read(target)) == "damaged", "Canceled repair wrote mesh");
        // Creates the lock file first, because FileMode.Open below needs it to exist.
        busy.Text(".rfad-update/install.lock", "");
        using (FileStream locked = new FileStream(Path.Combine(busy.Root, ".rfad-update/install.lock"), FileMode.Open, FileAccess.ReadWrite, FileShare.None)) Reject(() => busy.Apply("pelvarix"), "Install lock allowed menu repair");
        Check(Utf8.GetString(busy.Read(target)) == "damaged", "Locked repair wrote mesh");
        // Adding a modlist row after the snapshot makes it stale, which must block the repair.
        RfadAppearanceSnapshot stale = busy.Inspect();
        busy.Text("MO2/profiles/RFAD - Pelvarix pack/modlist.txt", busy.List() + "+New Player Mod\r\n");
        Reject(() => RfadAppearance.ApplyAt(busy.Root, "pelvarix", stale, () => { }, busy.Assets), "Stale snapshot allowed repair");
        Check(Utf8.GetString(busy.Read(target)) == "damaged", "Stale operation wrote mesh");

        Fixture corrupt = MenuFixture(area, "bad-resource");
        corrupt.Text(target, "damaged");
        // A copy of the embedded mesh with byte 10 flipped no longer matches the manifest, so the
        // install must be refused and the target left as it is.
        corrupt.MenuFog = (byte[])menu.Clone(); corrupt.MenuFog[10] ^= 1;
        Reject(() => corrupt.Apply("pelvarix"), "Corrupt embedded menu accepted");
        Check(Utf8.GetString(corrupt.Read(target)) == "damaged", "Corrupt embedded menu installed");

        Fixture mismatch = MenuFixture(area, "manifest-mismatch");
        mismatch.Text(target, "damaged");
        // Appending one space (byte 32) makes the installed manifest differ from the embedded
        // description, which must block the repair.
        mismatch.Write("MO2/mods/Pelvarix - RFAD Visual Pack/appearance.json", mismatch.Description.Concat(new byte[] { 32 }).ToArray());
        Reject(() => mismatch.Apply("pelvarix"), "Mismatched installed manifest accepted");
        Check(Utf8.GetString(mismatch.Read(target)) == "damaged", "Unrecognized installed manifest repaired");

        Fixture notInstalled = MenuFixture(area, "not-installed");
        notInstalled.Text(target, "damaged");
        // No release and no recorded choice: ensure must leave the damaged mesh alone.
        notInstalled.Ensure();
        Check(Utf8.GetString(notInstalled.Read(target)) == "damaged", "Unselected uninstalled policy wrote menu");

        Fixture future = MenuFixture(area, "future");
        byte[] futureBytes = (byte[])menu.Clone(); futureBytes[10] ^= 1;
        // The manifest is changed to expect a different mesh, and that mesh is installed; applying
        // must keep it rather than write the embedded copy.
        RfadAppearanceFile futureFile = future.Spec.Files.Single(x => x.Path == "meshes/interface/intmenufogparticles.nif");
        futureFile.Sha256 = RfadAppearance.Hash(futureBytes); futureFile.Blake3 = RfadCodec.Hash(futureBytes);
        future.Write(target, futureBytes); Refresh(future); future.Apply("pelvarix");
        Check(futureBytes.SequenceEqual(future.Read(target)), "Future policy downgraded menu");

        Fixture other = MenuFixture(area, "other-corruption");
        other.Text(target, "damaged");
        other.Text("MO2/mods/Pelvarix - RFAD Visual Pack/meshes/test/environment.nif", "bad");
        // Corrupting another pack file must fail the switch with an IOException naming that file.
        try { other.Apply("pelvarix"); throw new Exception("Other corruption accepted"); }
        catch (IOException error)
        {
            // The prefix must appear once at the start of the message, not repeated by nested
            // error wrapping.
            Check(error.Message.StartsWith("Окружение RFAD: ") &&
                !error.Message.Substring("Окружение RFAD: ".Length).Contains("Окружение RFAD: ") && error.Message.Contains("meshes/test/environment.nif"), "Duplicated prefix or wrong file reported");
        }
        // The menu is still expected to be repaired even though the switch failed on the other
        // file.
        Check(menu.SequenceEqual(other.Read(target)), "Menu not repaired alongside other corruption");
        Preserved(other);

        Fixture interrupted = MenuFixture(area, "pending");
        // Leaves a pending journal, then damages the mesh; the single ensure must both finish the
        // journal and repair the mesh.
        Reject(() => interrupted.Apply("rfad", p => { if (p == "journal") throw new IOException("stop"); }), "Pending fixture not interrupted");
        interrupted.Text(target, "damaged"); interrupted.Ensure();
        Check(menu.SequenceEqual(interrupted.Read(target)) && !interrupted.Inspect().Pending, "Interrupted settings repair failed");
        SupportState(interrupted, "rfad");
    }

    /// <summary>
    /// Reads a real embedded resource through Assets.Open into a byte array.
    /// </summary>
    static byte[] EmbeddedAsset(string name)
    {
        using (Stream s = Assets.Open(name)) using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
    }
    /// <summary>
    /// Parses manifest bytes with the same 32 MiB limit used by Enc.
    /// </summary>
    static RfadAppearanceManifest ParseSpec(byte[] b)
    {
        return new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 }.Deserialize<RfadAppearanceManifest>(Utf8.GetString(b));
    }
    /// <summary>
    /// Lifts a world fixture to the r4 revision: minimum sequence 9 and a release at sequence 9.
    /// </summary>
    static Fixture RoadWorld(string area, string name)
    {
        Fixture f = World(area, name);
        f.Spec.Revision = "20261104-r4"; f.Spec.MinimumSequence = 9; f.Release.Sequence = 9; Refresh(f); return f;
    }
    /// <summary>
    /// Adds the embedded r3 description to the fixture's resources, so a journal or choice pinned
    /// to r3 can be recognised.
    /// </summary>
    static Func<string, byte[]> RoadAssets(Fixture f)
    {
        return n => n == "RfadAppearance.r3.json" ? EmbeddedAsset(n) : f.Assets(n);
    }
    /// <summary>
    /// Same as Fixture.Ensure with the release, but using RoadAssets and no checkpoint.
    /// </summary>
    static void RoadEnsure(Fixture f)
    {
        RfadProfile.WithIdleLock(f.Root, () => { }, () => RfadAppearance.EnsureDuringInstallAt(
            f.Root, () => { }, f.Release, RoadAssets(f), null));
    }
    /// <summary>
    /// Recreates an interrupted r3 switch. It takes r3's world plugin list, installs stub plugin
    /// files and writes a profile that already enables every outside master. It then computes the
    /// journal's after-state with the real planners and writes the files the given stage would
    /// already have changed.
    /// </summary>
    static void SeedRoadPending(Fixture f, string mode, string stage)
    {
        RfadAppearanceManifest policy = ParseSpec(EmbeddedAsset("RfadAppearance.r3.json"));
        // Drops the .esp entries World added, so only r3's plugins are listed once AddWorldFile
        // adds them back.
        f.Spec.WorldPlugins = policy.WorldPlugins; f.Spec.Files = f.Spec.Files.Where(x => !x.Path.EndsWith(".esp")).ToArray();
        // The 24-byte stub starts with the ASCII TES4 tag and has the little-endian value 0x200 at
        // offsets 8 to 11.
        byte[] esp = new byte[24]; Encoding.ASCII.GetBytes("TES4").CopyTo(esp, 0); BitConverter.GetBytes(0x200u).CopyTo(esp, 8);
        foreach (RfadWorldPlugin p in policy.WorldPlugins) AddWorldFile(f, p.Name, esp);
        // Outside masters are all masters of the r3 plugins that are not themselves r3 plugins,
        // compared case-insensitively and without repeats.
        IEnumerable<string> expected = policy.WorldPlugins.SelectMany(x => x.Masters).Except(policy.WorldPlugins.Select(x => x.Name), StringComparer.OrdinalIgnoreCase).Distinct(StringComparer.OrdinalIgnoreCase);
        // RFAD.esp is skipped because the base plugin list already has it; the other outside
        // masters are added enabled with a leading "*".
        f.Text("MO2/profiles/RFAD - Pelvarix pack/plugins.txt", "*OurCity.esp\r\n*RFAD.esp\r\n" + string.Join("\r\n", expected.Where(x => x != "RFAD.esp").Select(x => "*" + x).ToArray()) + "\r\n");
        // The load order is the plugin list with every "*" removed.
        f.Text("MO2/profiles/RFAD - Pelvarix pack/loadorder.txt", Utf8.GetString(f.Read("MO2/profiles/RFAD - Pelvarix pack/plugins.txt")).Replace("*", ""));
        string before = Utf8.GetString(f.Read("MO2/profiles/RFAD - Pelvarix pack/modlist.txt"));
        // Adds an enabled row for any r3 donor the modlist lacks; Split on '\n' plus Trim and
        // TrimStart of the signs copes with CRLF rows and either sign.
        foreach (string donor in policy.Donors) if (!before.Split('\n').Any(x => x.Trim().TrimStart('+', '-') == donor)) before += "+" + donor + "\r\n";
        f.Text("MO2/profiles/RFAD - Pelvarix pack/modlist.txt", before);
        byte[] b1 = f.Read("MO2/profiles/RFAD - Pelvarix pack/modlist.txt");
        RfadAppearanceJournal journal = new RfadAppearanceJournal { Root = f.Root, ManifestHash = "a61e5f810cee79aaa847a8da152391fd047d1a76eec1db54e4c1addd9b1ff08a", Mode = mode,
            BeforeModlist = b1, AfterModlist = (byte[])typeof(RfadAppearance).GetMethod("PlanFor", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { b1, mode, policy }),
            BeforeChoice = Pref(mode == "pelvarix" ? "rfad" : "pelvarix", "a61e5f810cee79aaa847a8da152391fd047d1a76eec1db54e4c1addd9b1ff08a"),
            AfterChoice = Pref(mode, "a61e5f810cee79aaa847a8da152391fd047d1a76eec1db54e4c1addd9b1ff08a"),
            BeforePlugins = f.Read("MO2/profiles/RFAD - Pelvarix pack/plugins.txt"), BeforeOrder = f.Read("MO2/profiles/RFAD - Pelvarix pack/loadorder.txt") };
        // Plugin list and load order are planned separately, with the bool false for the plugin
        // list and true for the load order. Both receive the original plugin list as the last
        // argument.
        journal.AfterPlugins = RfadWorldPlugins.Plan(journal.BeforePlugins, policy, mode, false, journal.BeforePlugins);
        journal.AfterOrder = RfadWorldPlugins.Plan(journal.BeforeOrder, policy, mode, true, journal.BeforePlugins);
        // One content-addressed backup per journal "before" field, named by hash and kind.
        foreach (Tuple<string, byte[]> backup in new[] { Tuple.Create("modlist", journal.BeforeModlist), Tuple.Create("choice", journal.BeforeChoice), Tuple.Create("world-plugins", journal.BeforePlugins), Tuple.Create("world-order", journal.BeforeOrder) })
            f.Write(".rfad-appearance/backups/" + RfadAppearance.Hash(backup.Item2) + "." + backup.Item1, backup.Item2);
        // Stages run in the order journal, world-plugins, world-order, modlist, choice. Each stage
        // after journal writes its own file plus every earlier one, and only "choice" writes the
        // new choice.
        f.Write(".rfad-appearance/choice.json", stage == "choice" ? journal.AfterChoice : journal.BeforeChoice);
        if (stage != "journal") f.Write("MO2/profiles/RFAD - Pelvarix pack/plugins.txt", journal.AfterPlugins);
        if (stage == "world-order" || stage == "modlist" || stage == "choice") f.Write("MO2/profiles/RFAD - Pelvarix pack/loadorder.txt", journal.AfterOrder);
        if (stage == "modlist" || stage == "choice") f.Write("MO2/profiles/RFAD - Pelvarix pack/modlist.txt", journal.AfterModlist);
        f.Write(".rfad-appearance/pending.bin", System.Security.Cryptography.ProtectedData.Protect(Enc(journal), Utf8.GetBytes("RFAD-Pelvarix-Appearance|" + f.Root.ToUpperInvariant() + "|journal"), System.Security.Cryptography.DataProtectionScope.CurrentUser));
    }
    /// <summary>
    /// Checks the r3 to r4 step: exactly the expected meshes changed, the right description is
    /// picked for the installed content, r3 choices and r3 journals migrate, and concurrent edits
    /// block recovery.
    /// </summary>
    static void RoadCases(string area)
    {
        byte[] r3 = EmbeddedAsset("RfadAppearance.r3.json"), r4 = EmbeddedAsset("RfadAppearance.json");
        Check(RfadAppearance.Hash(r3) == "a61e5f810cee79aaa847a8da152391fd047d1a76eec1db54e4c1addd9b1ff08a", "r3 pin");
        RfadAppearanceManifest old = ParseSpec(r3), current = ParseSpec(r4);
        Check(current.MinimumSequence == 9 && current.Revision == "20261104-r4", "r4 sequence");
        // Keeps r4 entries whose size or hash differ from the r3 entry at the same path; Single
        // throws, failing the run, if a path is absent from r3 or appears there twice.
        RfadAppearanceFile[] road = current.Files.Where(x => { RfadAppearanceFile y = old.Files.Single(z => z.Path == x.Path); return y.Sha256 != x.Sha256 || y.Size != x.Size; }).ToArray();
        Check(road.Length == 2 && road.All(x => x.Path.StartsWith("meshes/architecture/whiterun/wrterrain/wrmainroadplains")), "Unexpected visual delta");

        Fixture five = RoadWorld(area, "roads-fallback"); five.Write("MO2/mods/Pelvarix - RFAD Visual Pack/appearance.json", r3);
        Func<string, byte[]> assets = n => n == "RfadAppearance.json" ? r4 : EmbeddedAsset(n);
        // The installed manifest is r3. A release at sequence 8 selects r3 and one at sequence 9
        // selects r4, the current embedded description.
        Check(RfadAppearance.ForInstallation(five.Root, new RfadRelease { Sequence = 8 }, assets)("RfadAppearance.json").SequenceEqual(r3), "Old content fallback");
        Check(RfadAppearance.ForInstallation(five.Root, new RfadRelease { Sequence = 9 }, assets)("RfadAppearance.json").SequenceEqual(r4), "New content selects r4");
        // With no release, an installed.json reporting sequence 9 must select r4 rather than the
        // older r3 found on disk.
        five.Text(".rfad-update/installed.json", "{\"Format\":1,\"Product\":\"RFAD\",\"Sequence\":9}");
        Check(RfadAppearance.ForInstallation(five.Root, null, assets)("RfadAppearance.json").SequenceEqual(r4), "Installed r4 downgrade");

        foreach (string mode in new[] { "pelvarix", "rfad" })
        {
            Fixture f = RoadWorld(area, "roads-choice-" + mode);
            f.Write(".rfad-appearance/choice.json", Pref(mode, "a61e5f810cee79aaa847a8da152391fd047d1a76eec1db54e4c1addd9b1ff08a"));
            // A choice pinned to r3 must migrate under r4 with its mode; a second ensure must
            // leave plugins, load order and modlist byte-identical.
            RoadEnsure(f); WorldState(f, mode);
            byte[] p1 = f.Read("MO2/profiles/RFAD - Pelvarix pack/plugins.txt"), o1 = f.Read("MO2/profiles/RFAD - Pelvarix pack/loadorder.txt"), m1 = f.Read("MO2/profiles/RFAD - Pelvarix pack/modlist.txt");
            RoadEnsure(f); Check(p1.SequenceEqual(f.Read("MO2/profiles/RFAD - Pelvarix pack/plugins.txt")) && o1.SequenceEqual(f.Read("MO2/profiles/RFAD - Pelvarix pack/loadorder.txt")) && m1.SequenceEqual(f.Read("MO2/profiles/RFAD - Pelvarix pack/modlist.txt")), "r4 repeat changes state");
            foreach (string point in new[] { "journal", "world-plugins", "world-order", "modlist", "choice" })
            {
                // After recovery at each r3 stage the journal file must be gone and the mode kept,
                // with the save untouched.
                Fixture crash = RoadWorld(area, "roads-pending-" + mode + point); SeedRoadPending(crash, mode, point); RoadEnsure(crash);
                Check(!File.Exists(Path.Combine(crash.Root, ".rfad-appearance/pending.bin")), "r3 journal persists");
                Check(RfadAppearance.InspectAt(crash.Root, RoadAssets(crash)).Mode == mode, "r3 journal lost mode");
                Check(Utf8.GetString(crash.Read("MO2/profiles/RFAD - Pelvarix pack/saves/hero.ess")) == "KEEP SAVE", "Save changed");
            }
        }
        foreach (string path in new[] { "MO2/profiles/RFAD - Pelvarix pack/plugins.txt", "MO2/profiles/RFAD - Pelvarix pack/loadorder.txt" })
        {
            // After the world-plugins stage, the user appends a plugin row to either file;
            // recovery must refuse and keep the edited bytes.
            Fixture conflict = RoadWorld(area, "roads-concurrent-" + Path.GetFileName(path)); SeedRoadPending(conflict, "pelvarix", "world-plugins");
            conflict.Write(path, conflict.Read(path).Concat(Utf8.GetBytes("*Personal.esp\r\n")).ToArray());
            byte[] changed = conflict.Read(path);
            Reject(() => RoadEnsure(conflict), "r3 concurrent edit silently adopted"); Check(changed.SequenceEqual(conflict.Read(path)), "r3 concurrent edit lost");
        }
    }

    /// <summary>
    /// Writes a file into the pack, lists it in Spec and refreshes, so it becomes a verified
    /// payload.
    /// </summary>
    static void AddWorldFile(Fixture f, string path, byte[] data)
    {
        f.Write("MO2/mods/Pelvarix - RFAD Visual Pack/" + path, data);
        f.Spec.Files = f.Spec.Files.Concat(new[] { new RfadAppearanceFile { Path = path, Size = data.Length, Sha256 = RfadAppearance.Hash(data), Blake3 = RfadCodec.Hash(data) } }).ToArray();
        Refresh(f);
    }
    /// <summary>
    /// An r3 fixture with two world plugins: WV depends on Skyrim.esm and RFAD.esp, and WM depends
    /// on Skyrim.esm and WV.
    /// </summary>
    static Fixture World(string area, string name)
    {
        Fixture f = New(area, name); Upgrade(f);
        f.Spec.Revision = "20261101-r3"; f.Spec.MinimumSequence = 8; f.Release.Sequence = 8;
        f.Spec.WorldPlugins = new[] {
            new RfadWorldPlugin { Name = WM, Masters = new[] { "Skyrim.esm", WV } },
            new RfadWorldPlugin { Name = WV, Masters = new[] { "Skyrim.esm", "RFAD.esp" } } };
        // Same 24-byte stub layout as in SeedRoadPending.
        byte[] esp = new byte[24]; Encoding.ASCII.GetBytes("TES4").CopyTo(esp, 0); BitConverter.GetBytes(0x200u).CopyTo(esp, 8);
        AddWorldFile(f, WV, esp); AddWorldFile(f, WM, esp);
        return f;
    }
    /// <summary>
    /// Checks the pack row sign, the position of the world plugins, the kept base rows, the save
    /// and the settings. When original bytes are given in rfad mode, both profile files must match
    /// them exactly.
    /// </summary>
    static void WorldState(Fixture f, string mode, byte[] originalPlugins = null, byte[] originalOrder = null)
    {
        string plugins = Utf8.GetString(f.Read("MO2/profiles/RFAD - Pelvarix pack/plugins.txt")), order = Utf8.GetString(f.Read("MO2/profiles/RFAD - Pelvarix pack/loadorder.txt"));
        Check(f.List().Contains((mode == "pelvarix" ? "+" : "-") + "Pelvarix - RFAD Visual Pack\r\n"), "World mod state");
        // In pelvarix mode both world plugins are enabled last, visuals before materials. The
        // load-order file carries no sign characters.
        Check(mode == "pelvarix" ? plugins.EndsWith("*" + WV + "\r\n*" + WM + "\r\n") && !order.Contains("*") : !plugins.Contains(WV) && !order.Contains(WM), "World order/signs");
        // Existing enabled rows must remain in their original order in both files.
        Check(plugins.Contains("*OurCity.esp\r\n*RFAD.esp\r\n") && order.Contains("OurCity.esp\r\nRFAD.esp\r\n"), "Existing plugin rows lost");
        Check(Utf8.GetString(f.Read("MO2/profiles/RFAD - Pelvarix pack/saves/hero.ess")) == "KEEP SAVE" && Utf8.GetString(f.Read("MO2/ModOrganizer.ini")) == "KEEP SETTINGS", "World changed save/settings");
        if (mode == "rfad" && originalPlugins != null) Check(originalPlugins.SequenceEqual(f.Read("MO2/profiles/RFAD - Pelvarix pack/plugins.txt")) && originalOrder.SequenceEqual(f.Read("MO2/profiles/RFAD - Pelvarix pack/loadorder.txt")), "Off did not restore unowned bytes");
    }
    static void WorldCases(string area)
    {
        // Checks which description ForInstallation picks when the pack on disk still holds r2.
        Fixture policy = World(area, "world-older-installed-policy");
        byte[] r2; using (System.IO.Stream s = Assets.Open("RfadAppearance.r2.json")) using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); r2 = m.ToArray(); }
        // Pins the embedded r2 bytes to a fixed hash before the cases that depend on them.
        Check(RfadAppearance.Hash(r2) == "bf5e9bb2bba7f8ac94913ba10f1b02256e6dfcdb96bd7a28776e6403e18e2587", "Embedded r2 policy pin");
        Func<string, byte[]> resources = name => name == "RfadAppearance.r2.json" ? r2 : policy.Assets(name);
        policy.Write("MO2/mods/Pelvarix - RFAD Visual Pack/appearance.json", r2);
        // No release and no installed.json: the installed r2 matches the pinned resource and is
        // used.
        Check(RfadAppearance.ForInstallation(policy.Root, null, resources)("RfadAppearance.json").SequenceEqual(r2), "New launcher cannot use existing r2");
        // A release at sequence 7 is below r3's minimum of 8, so r2 stays in use; the fixture's
        // own release at sequence 8 selects the current description.
        Check(RfadAppearance.ForInstallation(policy.Root, new RfadRelease { Sequence = 7 }, resources)("RfadAppearance.json").SequenceEqual(r2), "Old release rejected pinned r2");
        Check(RfadAppearance.ForInstallation(policy.Root, policy.Release, resources)("RfadAppearance.json").SequenceEqual(policy.Description), "New content downgraded to r2");
        // An installed.json at sequence 8 marks the new content as installed, so r2 must not be
        // picked even without a release.
        policy.Text(".rfad-update/installed.json", "{\"Format\":1,\"Product\":\"RFAD\",\"Sequence\":8}");
        Check(RfadAppearance.ForInstallation(policy.Root, null, resources)("RfadAppearance.json").SequenceEqual(policy.Description), "Completed new install silently downgraded");
        File.Delete(Path.Combine(policy.Root, ".rfad-update/installed.json"));
        // Serving one byte in place of the r2 resource must make ForInstallation throw.
        Reject(() => RfadAppearance.ForInstallation(policy.Root, null, name => name == "RfadAppearance.r2.json" ? new byte[] { 1 } : policy.Assets(name)), "Untrusted fallback policy accepted");
        // An installed manifest that matches no known description is ignored in favour of the
        // current one.
        policy.Text("MO2/mods/Pelvarix - RFAD Visual Pack/appearance.json", "untrusted");
        Check(RfadAppearance.ForInstallation(policy.Root, null, resources)("RfadAppearance.json").SequenceEqual(policy.Description), "Unknown deployed policy trusted");
        Fixture f = World(area, "world-normal");
        byte[] originalPlugins = f.Read("MO2/profiles/RFAD - Pelvarix pack/plugins.txt"), originalOrder = f.Read("MO2/profiles/RFAD - Pelvarix pack/loadorder.txt");
        // Switches on with the release, then checks that a repeat ensure does not change the
        // plugin list's last-write time.
        f.Ensure(f.Release); WorldState(f, "pelvarix"); DateTime plugins = File.GetLastWriteTimeUtc(Path.Combine(f.Root, "MO2/profiles/RFAD - Pelvarix pack/plugins.txt"));
        f.Ensure(f.Release); Check(plugins == File.GetLastWriteTimeUtc(Path.Combine(f.Root, "MO2/profiles/RFAD - Pelvarix pack/plugins.txt")), "No-op rewrote plugins");
        // Switching off must restore the exact original plugin and load order bytes, including
        // after a further ensure.
        f.Apply("rfad"); WorldState(f, "rfad", originalPlugins, originalOrder); f.Ensure(f.Release); WorldState(f, "rfad", originalPlugins, originalOrder);
        f.Apply("pelvarix"); WorldState(f, "pelvarix");

        foreach (string mode in new[] { "pelvarix", "rfad" })
            foreach (string point in new[] { "journal", "world-plugins", "world-order", "modlist", "choice" })
            {
                // First switches to the opposite mode, so the crashed switch has real work at
                // every checkpoint.
                Fixture crash = World(area, "world-crash-" + mode + "-" + point); crash.Apply(mode == "pelvarix" ? "rfad" : "pelvarix");
                Reject(() => crash.Apply(mode, x => { if (x == point) throw new IOException("crash"); }), "World crash not reached " + point);
                Check(crash.Inspect().Pending, "World journal not durable"); crash.Ensure(crash.Release); WorldState(crash, mode); Check(!crash.Inspect().Pending, "World journal not cleared");
            }
        foreach (string path in new[] { "MO2/profiles/RFAD - Pelvarix pack/plugins.txt", "MO2/profiles/RFAD - Pelvarix pack/loadorder.txt" })
        {
            Fixture conflict = World(area, "world-concurrent-" + Path.GetFileName(path));
            // A crash at world-plugins leaves a pending journal; the user's appended row must make
            // recovery refuse and keep both the row and the journal.
            Reject(() => conflict.Apply("pelvarix", x => { if (x == "world-plugins") throw new IOException("crash"); }), "Concurrency fixture");
            conflict.Write(path, conflict.Read(path).Concat(Utf8.GetBytes("*Player.esp\r\n")).ToArray()); byte[] changed = conflict.Read(path);
            Reject(() => conflict.Ensure(), "Concurrent player edit overwritten"); Check(changed.SequenceEqual(conflict.Read(path)) && conflict.Inspect().Pending, "Concurrent change lost");
        }
        // The plugin list keeps only OurCity.esp, so RFAD.esp is no longer enabled; switching on
        // must fail before any modlist or journal write.
        Fixture missing = World(area, "world-master"); missing.Text("MO2/profiles/RFAD - Pelvarix pack/plugins.txt", "*OurCity.esp\r\n"); byte[] unchanged = missing.Read("MO2/profiles/RFAD - Pelvarix pack/modlist.txt");
        Reject(() => missing.Apply("pelvarix"), "Missing master accepted"); Check(unchanged.SequenceEqual(missing.Read("MO2/profiles/RFAD - Pelvarix pack/modlist.txt")) && !File.Exists(Path.Combine(missing.Root, ".rfad-appearance/pending.bin")), "Preflight wrote partial state");
        // Switching off must still work while the master is absent.
        missing.Apply("rfad"); Check(!missing.Inspect().Pending, "Cannot disable with absent master");
        // Rewrites an active profile without RFAD.esp; switching off must still remove the world
        // plugins.
        Fixture active = World(area, "world-disable-missing-master"); active.Apply("pelvarix");
        active.Text("MO2/profiles/RFAD - Pelvarix pack/plugins.txt", "*OurCity.esp\r\n*" + WV + "\r\n*" + WM + "\r\n"); active.Apply("rfad");
        Check(!Utf8.GetString(active.Read("MO2/profiles/RFAD - Pelvarix pack/plugins.txt")).Contains(WV), "Broken active pack cannot be disabled");
        // Byte 9 holds the second byte of the value 0x200 written at offset 8, so zeroing it makes
        // that value 0. The hashes are updated, so only this header value differs.
        Fixture nonlight = World(area, "world-not-light"); byte[] nonlightBytes = nonlight.Read("MO2/mods/Pelvarix - RFAD Visual Pack/" + WV); nonlightBytes[9] = 0; nonlight.Write("MO2/mods/Pelvarix - RFAD Visual Pack/" + WV, nonlightBytes);
        RfadAppearanceFile nonlightFile = nonlight.Spec.Files.Single(x => x.Path == WV); nonlightFile.Sha256 = RfadAppearance.Hash(nonlightBytes); nonlightFile.Blake3 = RfadCodec.Hash(nonlightBytes); Refresh(nonlight);
        Reject(() => nonlight.Apply("pelvarix"), "Full plugin accepted");
        // Makes WV depend on WM while WM already depends on WV.
        Fixture cycle = World(area, "world-cycle"); cycle.Spec.WorldPlugins.Single(x => x.Name == WV).Masters = new[] { WM }; Refresh(cycle);
        Reject(() => cycle.Apply("pelvarix"), "Cycle accepted");
        // A .bsa whose name matches no listed world plugin must be refused.
        Fixture unbound = World(area, "world-unbound"); AddWorldFile(unbound, "Pelvarix RFAD World Materials 99.bsa", new byte[] { 1, 2, 3 });
        Reject(() => unbound.Apply("pelvarix"), "Unbound BSA accepted");
        // A DLL placed in the visual pack must be refused.
        Fixture dll = World(area, "world-dll"); AddWorldFile(dll, "SKSE/Plugins/foreign.dll", new byte[] { 1, 2, 3 });
        Reject(() => dll.Apply("pelvarix"), "DLL in visual pack accepted");
        // Plugin and load order files with a BOM, a comment row, CR CR LF line ends and a disabled
        // row must come back byte-identical after switching on and off.
        Fixture bom = World(area, "world-bom"); originalPlugins = new byte[] { 0xef, 0xbb, 0xbf }.Concat(Utf8.GetBytes("# Keep\r\r\n*RFAD.esp\r\r\n-Custom.esp\r\r\n")).ToArray(); originalOrder = Utf8.GetBytes("# Keep\r\r\nRFAD.esp\r\r\nCustom.esp\r\r\n");
        bom.Write("MO2/profiles/RFAD - Pelvarix pack/plugins.txt", originalPlugins); bom.Write("MO2/profiles/RFAD - Pelvarix pack/loadorder.txt", originalOrder);
        bom.Apply("pelvarix"); bom.Apply("rfad");
        Check(originalPlugins.SequenceEqual(bom.Read("MO2/profiles/RFAD - Pelvarix pack/plugins.txt")) && originalOrder.SequenceEqual(bom.Read("MO2/profiles/RFAD - Pelvarix pack/loadorder.txt")), "BOM/CRCRLF round trip lost");
        // A choice pinned to r2 in either mode must migrate under r3 and produce that mode's world
        // state.
        foreach (string mode in new[] { "rfad", "pelvarix" })
        {
            Fixture r2Fixture = World(area, "world-r2-" + mode); r2Fixture.Write(".rfad-appearance/choice.json", Pref(mode, "bf5e9bb2bba7f8ac94913ba10f1b02256e6dfcdb96bd7a28776e6403e18e2587")); r2Fixture.Ensure(r2Fixture.Release); WorldState(r2Fixture, mode);
        }
    }
}
