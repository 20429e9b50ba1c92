/*
 * Tests for the RfadPelvarix race-compatibility installer. They build throwaway mod-manager
 * directory trees, run the installer's audit, apply, rollback and installer-time entry points
 * against them, and assert on the reports and on the bytes left on disk. New builds each tree from
 * synthetic binary plugins made by Plugin, Record and Field, plus profile text files and
 * serialized metadata held as in-memory assets. Run and VerifyNemesisInputs each create many
 * independent fixtures, so a failure in one scenario cannot leak state into another. Every passing
 * assertion increments a shared counter, and Run writes that count to a PASS or FAIL report file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

internal static class RfadPelvarixTests
{
    /// <summary>
    /// The encoder is built with false, so it writes no byte-order mark. Fixture text and profile
    /// files therefore start directly with their content, and hashes of them cover only that
    /// content.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
    /// <summary>
    /// Race identifiers in the form plugin:hex. Plugin turns each one into a form id by looking up
    /// the plugin part in the master list, so every key's plugin must appear there. The same array
    /// goes into the metadata as RaceKeys.
    /// </summary>
    private static readonly string[] Keys = new[]
    {
        "skyrim.esm:08883A",
        "skyrim.esm:088845",
        "the path of transcendence.esp:24F486",
        "the path of transcendence.esp:24F487"
    };
    private const string AttackXml =
        "MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/meshes/actors/character/behaviors/Nemesis_AttackBehavior.xml";
    private const string UnequipXml =
        "MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/meshes/actors/character/behaviors/Nemesis_WeapUnequip.xml";
    private const string NemesisEngine =
        "MO2/mods/Project New Reign - Nemesis Unlimited Behavior Engine/Nemesis_Engine/Nemesis Unlimited Behavior Engine.exe";
    private const string PatchPlugin = "Pelvarix - RFAD Race Compatibility.esp";
    private const string PatchMod = "Pelvarix - RFAD Race Compatibility";
    /// <summary>
    /// Running count of passed assertions. Run resets it before each run, and the report file
    /// prints it on both success and failure.
    /// </summary>
    private static int checks;

    /// <summary>
    /// A failed assertion throws a plain Exception carrying the text. The count increases only
    /// after the value has passed.
    /// </summary>
    private static void Check(bool value, string text)
    {
        if (!value) throw new Exception(text);
        checks++;
    }

    /// <summary>
    /// Only an IOException counts as a rejection. Any other exception escapes, and an action that
    /// completes normally fails the check.
    /// </summary>
    private static void Reject(Action action, string text)
    {
        bool rejected = false;
        try { action(); }
        catch (IOException) { rejected = true; }
        Check(rejected, text);
    }

    /// <summary>
    /// A subfield is laid out as a 4-byte ASCII tag, a 2-byte little-endian length, and then the
    /// data. For example, an empty DATA field of 8 bytes takes 14 bytes. Lengths over 65535 are
    /// truncated by the ushort cast.
    /// </summary>
    private static byte[] Field(string tag, byte[] bytes)
    {
        return Encoding.ASCII.GetBytes(tag)
            .Concat(BitConverter.GetBytes((ushort)bytes.Length))
            .Concat(bytes)
            .ToArray();
    }

    /// <summary>
    /// Writes a 24-byte header ahead of the payload: tag, payload length, flags, form id, a zero
    /// word, the fixed value 44, and a zero ushort. A RACE record with an empty payload is
    /// therefore exactly 24 bytes.
    /// </summary>
    private static byte[] Record(string tag, uint flags, uint fid, byte[] payload)
    {
        using (MemoryStream output = new MemoryStream())
        using (BinaryWriter writer = new BinaryWriter(output))
        {
            writer.Write(Encoding.ASCII.GetBytes(tag));
            writer.Write((uint)payload.Length);
            writer.Write(flags);
            writer.Write(fid);
            writer.Write((uint)0);
            writer.Write((ushort)44);
            writer.Write((ushort)0);
            writer.Write(payload);
            return output.ToArray();
        }
    }

    /// <summary>
    /// Builds a plugin image. It starts with a TES4 header record whose HEDR count is keys.Length +
    /// 1 (four keys give 5), then one MAST and DATA pair for each master. If there are keys, a
    /// single RACE group follows, holding one empty RACE record per key.
    /// </summary>
    private static byte[] Plugin(string[] masters, string[] keys, uint flags = 0, string mark = "test")
    {
        List<byte> header = new List<byte>();
        header.AddRange(Field("HEDR", BitConverter.GetBytes(1.7f)
            .Concat(BitConverter.GetBytes(keys.Length + 1))
            .Concat(BitConverter.GetBytes(2048))
            .ToArray()));
        header.AddRange(Field("CNAM", Utf8.GetBytes(mark + "\0")));
        foreach (string master in masters)
        {
            header.AddRange(Field("MAST", Utf8.GetBytes(master + "\0")));
            header.AddRange(Field("DATA", new byte[8]));
        }
        byte[] tes4 = Record("TES4", flags, 0, header.ToArray());
        if (keys.Length == 0) return tes4;
        List<byte> races = new List<byte>();
        foreach (string key in keys)
        {
            // LastIndexOf splits the key at its final colon. Any text before that colon is
            // compared with the master names ignoring case, so lower-case keys still match
            // mixed-case master names.
            int index = key.LastIndexOf(':');
            int master = Array.FindIndex(masters, m =>
                m.Equals(key.Substring(0, index), StringComparison.OrdinalIgnoreCase));
            if (master < 0) throw new Exception("fixture master");
            // The master's index goes in the top byte and the hex id fills the low bits. A key
            // naming the second master with hex 24F486 gives 0x0124F486.
            uint fid = ((uint)master << 24) |
                Convert.ToUInt32(key.Substring(index + 1), 16);
            races.AddRange(Record("RACE", 0, fid, new byte[0]));
        }
        using (MemoryStream output = new MemoryStream())
        using (BinaryWriter writer = new BinaryWriter(output))
        {
            writer.Write(tes4);
            writer.Write(Encoding.ASCII.GetBytes("GRUP"));
            // The group size includes its own 24-byte header. Four empty RACE records give 4 × 24
            // + 24 = 120.
            writer.Write(races.Count + 24);
            writer.Write(Encoding.ASCII.GetBytes("RACE"));
            writer.Write(0);
            writer.Write(0);
            writer.Write(0);
            writer.Write(races.ToArray());
            return output.ToArray();
        }
    }

    /// <summary>
    /// Creates parent/name and fills it with a consistent, ready-to-apply installation. This covers
    /// plugins under mods and Data, three files for the pack profile, an unrelated profile that
    /// must stay untouched, the dodge plugin and its settings, and three assets. The asset hashes
    /// match the files written here, so a fresh fixture always audits as Ready.
    /// </summary>
    internal static Fixture New(string parent, string name)
    {
        Fixture f = new Fixture { Root = Path.Combine(parent, name) };
        Directory.CreateDirectory(f.Root);
        string head = "HPHead_Nerury_fixes_for_RfaD_Chicken.esp";
        string donor = "devFixes.esp";
        string[] masters = { "Skyrim.esm", "The Path of Transcendence.esp" };
        // The appearance and donor plugins hold the same four race keys and differ only in their
        // CNAM mark. Their hashes differ too, and the metadata records each hash separately.
        byte[] headPlugin = Plugin(masters, Keys, 0, "appearance");
        byte[] donorPlugin = Plugin(masters, Keys, 0, "donor");
        f.Write("MO2/mods/Head/" + head, headPlugin);
        f.Write("MO2/mods/RFAD_PATCH/" + donor, donorPlugin);
        f.Write("MO2/mods/Base/The Path of Transcendence.esp",
            Plugin(new string[] { "Skyrim.esm" }, new string[0]));
        foreach (string game in new[] {
            "Skyrim.esm", "Update.esm", "Dawnguard.esm",
            "HearthFires.esm", "Dragonborn.esm" })
            f.Write("Data/" + game, Plugin(new string[0], new string[0]));
        // The courier plugin gets flags value 512, and the plugin below lists it as a master. In
        // the plugin list below it is placed after that dependent, so auditing a fresh fixture
        // reports CourierStatus "MovedBeforeDependent".
        f.Write("MO2/mods/Base/DapperDeliveries_CourierOverhaul_PCS.esp",
            Plugin(new[] { "Skyrim.esm" }, new string[0], 512));
        f.Write("MO2/mods/Base/Requiem for the Indifferent.esp",
            Plugin(new[] { "Skyrim.esm", "DapperDeliveries_CourierOverhaul_PCS.esp" },
            new string[0]));
        // The plugin order written to both plugins.txt (with a leading '*') and loadorder.txt.
        // Tests compare these lines and edit them to create disabled or later-loading cases.
        string[] plugins = {
            "Skyrim.esm", "Update.esm", "Dawnguard.esm", "HearthFires.esm",
            "Dragonborn.esm", "The Path of Transcendence.esp", donor, head,
            "Requiem for the Indifferent.esp", "DapperDeliveries_CourierOverhaul_PCS.esp"
        };
        f.Text("MO2/profiles/RFAD - Pelvarix pack/modlist.txt",
            "# Test\r\n+Base\r\n+Head\r\n+RFAD_PATCH\r\n+Dodge For All\r\n");
        f.Text("MO2/profiles/RFAD - Pelvarix pack/plugins.txt",
            "# Keep me\r\n" + string.Join("\r\n",
                plugins.Select(p => "*" + p)) + "\r\n");
        f.Text("MO2/profiles/RFAD - Pelvarix pack/loadorder.txt",
            string.Join("\r\n", plugins) + "\r\n");
        // A second profile whose bytes the normal test snapshots before applying and compares
        // afterwards. Applying must change only the pack profile.
        f.Text("MO2/profiles/RFAD Graphics + gameplay mods/modlist.txt",
            "ORIGINAL PROFILE, MUST NOT CHANGE");
        byte[] dodgeDll = Utf8.GetBytes("Installed RFAD dodge fixture");
        f.Write("MO2/mods/Dodge For All/SKSE/Plugins/DodgeAll.dll", dodgeDll);
        // DodgeRollActionIDs starts empty, and "Personal" is an extra key. The normal test expects
        // apply to put only 14 into the array and to keep the other keys, spacing and trailing
        // newline exactly as they were.
        f.Text("MO2/overwrite/SKSE/Plugins/DodgeAll/Settings.json",
            "{\"DodgeRollActionIDs\":[],\"DodgeRollCost\":20,\"Personal\":42}\n");
        f.Text("MO2/overwrite/SKSE/Plugins/Input Manager/Inputs/Dodge.json",
            "[{\"order\":14,\"name\":\"Dodge\",\"pcMainKey\":259,\"pcMainAction\":1}]");
        // The release patch uses the donor and appearance plugins as masters and carries all four
        // race keys. PatchHash and PatchSize are computed from these exact bytes.
        byte[] releaseData = Plugin(new[]
        {
            "Skyrim.esm", "The Path of Transcendence.esp", donor, head
        }, Keys, 512);
        RfadPelvarixMetadata plan = new RfadPelvarixMetadata
        {
            Format = 1,
            Product = "RFAD-Pelvarix",
            Revision = "fixture",
            PatchHash = RfadPelvarix.Hash(releaseData),
            PatchSize = releaseData.Length,
            AppearancePlugin = head,
            DonorPlugin = donor,
            RaceKeys = Keys,
            Sources = new[]
            {
                new RfadPelvarixSource { Plugin = head,
                    Path = "MO2/mods/Head/" + head,
                    Hash = RfadPelvarix.Hash(headPlugin) },
                new RfadPelvarixSource { Plugin = donor,
                    Path = "MO2/mods/RFAD_PATCH/" + donor,
                    Hash = RfadPelvarix.Hash(donorPlugin) }
            }
        };
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        // Assets are served by name through Fixture.Asset, and a missing name throws
        // KeyNotFoundException. PelvarixDodge.json records the action id, key and action of the
        // Dodge.json entry, the hash of the dodge DLL, and the hash of the untouched settings
        // file.
        f.Assets["PelvarixRace.esp"] = releaseData;
        f.Assets["PelvarixRace.json"] = Utf8.GetBytes(serializer.Serialize(plan));
        f.Assets["PelvarixDodge.json"] = Utf8.GetBytes(serializer.Serialize(
            new RfadPelvarixDodge {
                Format = 1,
                ActionId = 14,
                ActionName = "Dodge",
                MainKey = 259,
                MainAction = 1,
                DllHash = RfadPelvarix.Hash(dodgeDll),
                BaselineSettingsHash = RfadPelvarix.Hash(
                    f.Read("MO2/overwrite/SKSE/Plugins/DodgeAll/Settings.json"))
            }));
        return f;
    }

    /// <summary>
    /// Reads a pack-profile file and splits it on both CR and LF while dropping empty entries. CRLF
    /// endings and blank lines therefore produce no empty lines, and comment lines stay in the
    /// result.
    /// </summary>
    private static string[] ProfileLines(Fixture f, string file)
    {
        return Utf8.GetString(f.Read(
            "MO2/profiles/RFAD - Pelvarix pack/" + file))
            .Split(new[] { '\r', '\n' },
                StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Checks how the installer treats two optional behavior XML files and the engine executable.
    /// Case one uses exact expected inputs and expects eight changed files, the XML removed and a
    /// byte-exact rollback. Case two uses a custom template and case three a custom engine. Both
    /// must give one warning and no block, and each must keep the files it is expected to keep.
    /// </summary>
    internal static void VerifyNemesisInputs(string area, byte[] attack,
        byte[] unequip, byte[] engine)
    {
        Directory.CreateDirectory(area);
        Fixture baseFixture = New(area, "all-eight");
        baseFixture.Write(AttackXml, attack);
        baseFixture.Write(UnequipXml, unequip);
        baseFixture.Write(NemesisEngine, engine);
        // Snapshots every file in the tree after the XML and engine are written but before any
        // audit or apply. The rollback check later needs every path in this snapshot to exist
        // again with the same bytes.
        Dictionary<string, byte[]> outside = Directory.GetFiles(
            baseFixture.Root, "*", SearchOption.AllDirectories)
            .ToDictionary(x => x, File.ReadAllBytes);
        RfadPelvarixReport ready = baseFixture.Audit();
        Check(ready.Ready && ready.Files.Length == 8 &&
            ready.NemesisWarnings.Length == 0, "all eight changes audited");
        // Audit must not create the .rfad-update state directory, even when it reports all eight
        // changes.
        Check(!Directory.Exists(Path.Combine(baseFixture.Root, ".rfad-update")),
            "full audit wrote state");
        RfadPelvarixReport noXml = baseFixture.Apply();
        Check(noXml.Files.Length == 8, "XML not included in normal apply");
        Check(!File.Exists(RfadInstall.Safe(baseFixture.Root,
            AttackXml)),
            "normal apply retained obsolete XML");
        // The callback passed here does nothing. Rollback is given the backup directory reported
        // by the apply.
        RfadPelvarix.RollbackAt(baseFixture.Root, noXml.BackupDirectory, () => { });
        Check(outside.All(x => File.Exists(x.Key) &&
            File.ReadAllBytes(x.Key).SequenceEqual(x.Value)),
            "eight-file rollback incomplete");

        Fixture optional = New(area, "custom-optional");
        // Only the attack XML differs from the known bytes. The apply still removes the unequip
        // XML, while the attack XML keeps its text.
        optional.Text(AttackXml, "player template");
        optional.Write(UnequipXml, unequip);
        optional.Write(NemesisEngine, engine);
        RfadPelvarixReport optionalReady = optional.Audit();
        Check(optionalReady.Ready && optionalReady.NemesisWarnings.Length == 1,
            "custom optional template blocked play audit");
        RfadPelvarixReport optionalApply = optional.Apply();
        Check(optionalApply.Ready && optionalApply.NemesisWarnings.Length == 1 &&
            Utf8.GetString(optional.Read(AttackXml)) ==
            "player template",
            "custom optional template blocked normal apply or was overwritten");
        Check(!File.Exists(RfadInstall.Safe(optional.Root,
            UnequipXml)),
            "normal apply missed other known XML");

        Fixture engineFixture = New(area, "custom-engine");
        engineFixture.Write(AttackXml, attack);
        engineFixture.Write(UnequipXml, unequip);
        // When the engine is not the expected file, the audit warns once and apply leaves both XML
        // files byte-identical to the inputs.
        engineFixture.Text(NemesisEngine, "player engine");
        RfadPelvarixReport missingContext = engineFixture.Audit();
        Check(missingContext.Ready && missingContext.NemesisWarnings.Length == 1,
            "custom engine blocked Play audit");
        RfadPelvarixReport missingContextApply = engineFixture.Apply();
        Check(missingContextApply.Ready &&
            missingContextApply.NemesisWarnings.Length == 1 &&
            engineFixture.Read(AttackXml)
                .SequenceEqual(attack) &&
            engineFixture.Read(UnequipXml)
                .SequenceEqual(unequip),
            "custom engine context blocked normal Apply or deleted XML");
    }

    /// <summary>
    /// Runs every scenario in sequence and stops at the first failed assertion. Each scenario gets
    /// its own fixture under a fresh GUID-named root. The report file is rewritten on both
    /// outcomes, and the exception is rethrown so callers still see the failure.
    /// </summary>
    internal static void Run(string output)
    {
        checks = 0;
        Directory.CreateDirectory(output);
        string file = Path.Combine(output, "rfad-pelvarix-tests.txt");
        try
        {

        string root = Path.Combine(output, "rfad-pelvarix-" +
            Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Fixture f = New(root, "normal");
        byte[] oldDodge = f.Read("MO2/overwrite/SKSE/Plugins/DodgeAll/Settings.json");
        byte[] originalModlist = f.Read("MO2/profiles/RFAD Graphics + gameplay mods/modlist.txt");
        RfadPelvarixReport plan = f.Audit();
        // A plan comes from a read-only audit. The next two checks prove that auditing created no
        // state directory and left the dodge settings unchanged.
        Check(plan.Ready && plan.Changed && plan.CourierStatus == "MovedBeforeDependent", "read-only plan");
        Check(!Directory.Exists(Path.Combine(f.Root, ".rfad-update")), "Audit created state");
        Check(oldDodge.SequenceEqual(f.Read("MO2/overwrite/SKSE/Plugins/DodgeAll/Settings.json")), "Audit changed input");
        RfadPelvarixReport receipt = f.Apply();
        Check(receipt.Ready && receipt.Changed &&
            receipt.BackupDirectory.StartsWith(".rfad-update/pelvarix-backups/"), "apply/backups");
        Check(Utf8.GetString(f.Read("MO2/overwrite/SKSE/Plugins/DodgeAll/Settings.json")) ==
            "{\"DodgeRollActionIDs\":[14],\"DodgeRollCost\":20,\"Personal\":42}\n", "only intended dodge key");
        Check(originalModlist.SequenceEqual(f.Read("MO2/profiles/RFAD Graphics + gameplay mods/modlist.txt")), "original profile changed");
        // After apply, the patch plugin must be the last line in both plugins.txt and
        // loadorder.txt. The courier plugin must sit directly before the plugin that lists it as a
        // master.
        foreach (string profile in new[] { "plugins.txt", "loadorder.txt" })
        {
            string[] lines = ProfileLines(f, profile);
            Check(lines.Last().TrimStart('*') == PatchPlugin, "patch last");
            int courier = Array.FindIndex(lines, s => s.TrimStart('*') == "DapperDeliveries_CourierOverhaul_PCS.esp");
            int dependent = Array.FindIndex(lines, s => s.TrimStart('*') == "Requiem for the Indifferent.esp");
            Check(courier + 1 == dependent, "Courier not immediately before dependent");
        }
        Check(ProfileLines(f, "modlist.txt")[0] == "+" + PatchMod, "mod highest priority");
        // A second apply on an already-applied tree must report no change.
        Check(!f.Apply().Changed, "repeat apply not idempotent");
        // Turning the patch mod's + into - disables it. The next apply must count as a change and
        // put it back, enabled, at the top of modlist.txt.
        f.Text("MO2/profiles/RFAD - Pelvarix pack/modlist.txt", Utf8.GetString(
            f.Read("MO2/profiles/RFAD - Pelvarix pack/modlist.txt")).Replace("+" + PatchMod, "-" + PatchMod));
        Check(f.Apply().Changed && ProfileLines(f, "modlist.txt")[0] == "+" + PatchMod, "update re-enable");

        Fixture custom = New(root, "custom");
        // A non-empty action list differs from the baseline, so apply reports UserBindingPreserved
        // and [99] stays in place.
        custom.Text("MO2/overwrite/SKSE/Plugins/DodgeAll/Settings.json",
            "{\"DodgeRollActionIDs\":[99],\"Personal\":73}");
        Check(custom.Apply().DodgeStatus == "UserBindingPreserved" &&
            Utf8.GetString(custom.Read("MO2/overwrite/SKSE/Plugins/DodgeAll/Settings.json")).Contains("[99]"),
            "custom binding overwritten");

        Fixture customBlank = New(root, "customblank");
        // An empty list alone does not trigger the default. Here the rest of the file differs from
        // the baseline hash, so the status is CustomEmptyBindingPreserved.
        customBlank.Text("MO2/overwrite/SKSE/Plugins/DodgeAll/Settings.json",
            "{\"DodgeRollActionIDs\":[],\"Personal\":73}");
        Check(customBlank.Apply().DodgeStatus == "CustomEmptyBindingPreserved",
            "custom blank binding changed");

        Fixture duplicate = New(root, "duplicate");
        // A second input file also using order 14 makes the action id ambiguous, and apply must
        // fail with an IOException.
        duplicate.Text("MO2/overwrite/SKSE/Plugins/Input Manager/Inputs/Other.json", "[{\"order\":14}]");
        Reject(() => duplicate.Apply(), "duplicate action accepted");

        Fixture pending = New(root, "pending");
        // An existing pending.json blocks a normal apply.
        pending.Text(".rfad-update/pending.json", "{}");
        Reject(() => pending.Apply(), "pending accepted");
        pending.Text(".rfad-update/install.lock", "");
        // The lock file is opened with FileShare.None for the whole block. ApplyDuringInstallAt
        // must still succeed while pending.json exists and the lock is held, and must neither
        // remove pending.json nor create installed.json.
        using (FileStream installLock = new FileStream(Path.Combine(pending.Root, ".rfad-update/install.lock"),
            FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            RfadPelvarixReport during = RfadPelvarix.ApplyDuringInstallAt(pending.Root,
                () => { }, pending.Asset);
            Check(during.Ready && during.Changed, "installer finalizer did not run while pending/locked");
            Check(File.Exists(Path.Combine(pending.Root, ".rfad-update/pending.json")) &&
                !File.Exists(Path.Combine(pending.Root, ".rfad-update/installed.json")),
                "compatibility finalizer changed installation receipt");
        }

        Fixture held = New(root, "held");
        held.Text(".rfad-update/install.lock", "");
        // Holding the same exclusive lock makes a normal apply fail.
        using (FileStream lockStream = new FileStream(Path.Combine(held.Root, ".rfad-update/install.lock"),
            FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Reject(() => held.Apply(), "install lock ignored");

        Fixture idle = New(root, "idle");
        // The second argument to ApplyAt is a callback that throws IOException here. The apply
        // must let that exception surface rather than continue.
        Reject(() => RfadPelvarix.ApplyAt(idle.Root,
            () => { throw new IOException("busy"); }, idle.Asset, null), "idle ignored");

        Fixture stale = New(root, "stale");
        // Replacing the donor makes its hash differ from the metadata. Apply must fail before
        // deploying the patch, and the audit must name the provider path and include the recovery
        // phrase.
        stale.Text("MO2/mods/RFAD_PATCH/devFixes.esp", "new upstream");
        Reject(() => stale.Apply(), "stale source accepted");
        Check(!File.Exists(Path.Combine(stale.Root, "MO2/mods/Pelvarix - RFAD Race Compatibility/Pelvarix - RFAD Race Compatibility.esp")),
            "stale source deployed patch");
        RfadPelvarixReport staleAudit = stale.Audit();
        Check(staleAudit.SourceChecks.Last().Status == "ContentMismatch" &&
            staleAudit.Problems.Single().Contains("MO2/mods/RFAD_PATCH/devFixes.esp") &&
            staleAudit.Problems.Single().Contains("полную проверку"),
            "changed source diagnostic lost provider/recovery action");

        Fixture shadow = New(root, "shadow");
        // A copy in overwrite with identical bytes wins over the mod copy. It is reported as
        // IdenticalCopy with matching hashes, and it must survive two applies unmodified.
        byte[] identicalDonor = shadow.Read("MO2/mods/RFAD_PATCH/devFixes.esp");
        shadow.Write("MO2/overwrite/devFixes.esp", identicalDonor);
        RfadPelvarixReport shadowAudit = shadow.Audit();
        RfadPelvarixSourceCheck shadowSource = shadowAudit.SourceChecks.Last();
        Check(shadowAudit.Ready && shadowSource.Status == "IdenticalCopy" &&
            shadowSource.ActualPath == "MO2/overwrite/devFixes.esp" &&
            shadowSource.ActualHash == shadowSource.ExpectedHash,
            "identical overwrite rejected or diagnostics incorrect");
        // The && operator evaluates left to right, so the first Apply performs the change and the
        // second must report none.
        Check(shadow.Apply().Ready && !shadow.Apply().Changed,
            "identical overwrite apply/idempotence");
        Check(shadow.Read("MO2/overwrite/devFixes.esp").SequenceEqual(identicalDonor),
            "identical overwrite was modified");

        // Moves the donor to a different mod or into Data and removes the original. Both layouts
        // must audit and apply as Ready without recreating the old path.
        foreach (string providerPath in new[] {
            "MO2/mods/Base/devFixes.esp", "Data/devFixes.esp" })
        {
            Fixture relocated = New(root, "relocated-" + Guid.NewGuid().ToString("N"));
            relocated.Write(providerPath,
                relocated.Read("MO2/mods/RFAD_PATCH/devFixes.esp"));
            File.Delete(RfadInstall.Safe(relocated.Root,
                "MO2/mods/RFAD_PATCH/devFixes.esp"));
            Check(relocated.Audit().Ready && relocated.Apply().Ready,
                "compatible relocated source rejected: " + providerPath);
            Check(!File.Exists(Path.Combine(relocated.Root,
                "MO2/mods/RFAD_PATCH/devFixes.esp")),
                "relocation silently restored old source");
        }

        Fixture conflict = New(root, "conflicting-overwrite");
        // An overwrite copy with different bytes is a ConflictingOverride. The single problem text
        // must name both the overwrite path and the canonical path, and a failed apply must leave
        // the profile and the overwrite file unchanged.
        conflict.Text("MO2/overwrite/devFixes.esp", "other version");
        byte[] unchangedBeforeConflict = conflict.Read(
            "MO2/profiles/RFAD - Pelvarix pack/plugins.txt");
        RfadPelvarixReport conflictAudit = conflict.Audit();
        RfadPelvarixSourceCheck conflictSource = conflictAudit.SourceChecks.Last();
        Check(!conflictAudit.Ready && conflictSource.Status == "ConflictingOverride" &&
            conflictSource.ActualHash != conflictSource.ExpectedHash &&
            conflictAudit.Problems.Single().Contains("MO2/overwrite/devFixes.esp") &&
            conflictAudit.Problems.Single().Contains("MO2/mods/RFAD_PATCH/devFixes.esp"),
            "different overwrite not explained precisely");
        Reject(() => conflict.Apply(), "different overwrite accepted");
        Check(conflict.Read("MO2/profiles/RFAD - Pelvarix pack/plugins.txt")
            .SequenceEqual(unchangedBeforeConflict) &&
            Utf8.GetString(conflict.Read("MO2/overwrite/devFixes.esp")) == "other version",
            "rejection changed profile/override");
        // Restoring the canonical donor is not enough while the conflicting overwrite copy still
        // wins. Only deleting that copy lets apply succeed.
        conflict.Write("MO2/mods/RFAD_PATCH/devFixes.esp", identicalDonor);
        Check(!conflict.Audit().Ready, "canonical repair hid incompatible overwrite");
        File.Delete(RfadInstall.Safe(conflict.Root, "MO2/overwrite/devFixes.esp"));
        Check(conflict.Apply().Ready, "removing conflicting provider did not recover");

        Fixture olderFallback = New(root, "older-fallback");
        olderFallback.Text("MO2/mods/Base/devFixes.esp", "old version");
        // Disabling the donor's mod makes the differing copy under Base the provider. The audit
        // must flag that Base path as ConflictingOverride.
        olderFallback.Text("MO2/profiles/RFAD - Pelvarix pack/modlist.txt",
            Utf8.GetString(olderFallback.Read(
                "MO2/profiles/RFAD - Pelvarix pack/modlist.txt"))
            .Replace("+RFAD_PATCH", "-RFAD_PATCH"));
        RfadPelvarixReport olderAudit = olderFallback.Audit();
        Check(!olderAudit.Ready &&
            olderAudit.SourceChecks.Last().Status == "ConflictingOverride" &&
            olderAudit.Problems.Single().Contains("MO2/mods/Base/devFixes.esp"),
            "disabled source mod fallback not identified");

        Fixture missingSource = New(root, "missing-source");
        File.Delete(RfadInstall.Safe(missingSource.Root,
            "MO2/mods/RFAD_PATCH/devFixes.esp"));
        RfadPelvarixReport missingAudit = missingSource.Audit();
        Check(!missingAudit.Ready &&
            missingAudit.SourceChecks.Last().Status == "Missing" &&
            missingAudit.Problems.Single().Contains("полную проверку"),
            "missing source misdiagnosed as patch rebuild");

        // Removing the '*' marks devFixes.esp as inactive in plugins.txt, and the audit reports
        // the status Disabled.
        Fixture disabled = New(root, "disabled-source");
        disabled.Text("MO2/profiles/RFAD - Pelvarix pack/plugins.txt",
            Utf8.GetString(disabled.Read("MO2/profiles/RFAD - Pelvarix pack/plugins.txt"))
            .Replace("*devFixes.esp", "devFixes.esp"));
        RfadPelvarixReport disabledAudit = disabled.Audit();
        Check(!disabledAudit.Ready &&
            disabledAudit.SourceChecks.Last().Status == "Disabled",
            "disabled source accepted/misdiagnosed");

        Fixture changedCopy = New(root, "copy-changes-during-commit");
        changedCopy.Write("MO2/overwrite/devFixes.esp",
            changedCopy.Read("MO2/mods/RFAD_PATCH/devFixes.esp"));
        byte[] beforeChangedCopy = changedCopy.Read(
            "MO2/profiles/RFAD - Pelvarix pack/plugins.txt");
        // The fault callback receives a step number. At step 1 the winning overwrite copy is
        // rewritten, and apply must fail, restore plugins.txt and leave no patch plugin behind.
        Reject(() => changedCopy.Apply(n =>
        {
            if (n == 1)
                changedCopy.Text("MO2/overwrite/devFixes.esp", "concurrent source change");
        }), "winning copy changed during commit accepted");
        Check(changedCopy.Read("MO2/profiles/RFAD - Pelvarix pack/plugins.txt")
            .SequenceEqual(beforeChangedCopy) &&
            !File.Exists(Path.Combine(changedCopy.Root,
                "MO2/mods/Pelvarix - RFAD Race Compatibility/Pelvarix - RFAD Race Compatibility.esp")),
            "changed winning copy rollback incomplete");

        Fixture collision = New(root, "recordwinner");
        // Later.esp carries the same race keys and is appended after every other plugin, so apply
        // must fail. Only "\n" is appended because the file already ends in CRLF.
        collision.Write("MO2/mods/Base/Later.esp",
            Plugin(new[] { "Skyrim.esm", "The Path of Transcendence.esp" }, Keys));
        collision.Text("MO2/profiles/RFAD - Pelvarix pack/plugins.txt",
            Utf8.GetString(collision.Read("MO2/profiles/RFAD - Pelvarix pack/plugins.txt")) + "*Later.esp\n");
        collision.Text("MO2/profiles/RFAD - Pelvarix pack/loadorder.txt",
            Utf8.GetString(collision.Read("MO2/profiles/RFAD - Pelvarix pack/loadorder.txt")) + "Later.esp\n");
        Reject(() => collision.Apply(), "later race winner accepted");

        Fixture crash = New(root, "failure");
        byte[] before = crash.Read("MO2/profiles/RFAD - Pelvarix pack/plugins.txt");
        // An IOException injected at step 3 must propagate, and the rollback must restore
        // plugins.txt and remove the deployed patch.
        Reject(() => crash.Apply(n => { if (n == 3) throw new IOException("injected"); }), "fault not surfaced");
        Check(before.SequenceEqual(crash.Read("MO2/profiles/RFAD - Pelvarix pack/plugins.txt")) &&
            !File.Exists(Path.Combine(crash.Root, "MO2/mods/Pelvarix - RFAD Race Compatibility/Pelvarix - RFAD Race Compatibility.esp")),
            "failure rollback incomplete");

        Fixture concurrent = New(root, "concurrent");
        // At step 1 the test writes user text over the deployed patch and then fails. Rollback
        // must leave that user text in place.
        Reject(() => concurrent.Apply(n =>
        {
            if (n == 1)
            {
                concurrent.Text("MO2/mods/Pelvarix - RFAD Race Compatibility/Pelvarix - RFAD Race Compatibility.esp", "USER CHANGE");
                throw new IOException("injected");
            }
        }), "concurrent failure not surfaced");
        Check(Utf8.GetString(concurrent.Read("MO2/mods/Pelvarix - RFAD Race Compatibility/Pelvarix - RFAD Race Compatibility.esp")) == "USER CHANGE",
            "rollback overwrote later edit");

        Fixture race = New(root, "race");
        Reject(() => race.Apply(n =>
        {
            // A change to another scanned plugin during commit must also cause a failure and a
            // full rollback.
            if (n == 1) race.Text("MO2/mods/Base/The Path of Transcendence.esp", "changed during commit");
        }), "unrelated scanned plugin mutation missed");
        Check(!File.Exists(Path.Combine(race.Root, "MO2/mods/Pelvarix - RFAD Race Compatibility/Pelvarix - RFAD Race Compatibility.esp")),
            "source mutation rollback incomplete");

        Fixture newProvider = New(root, "new-provider");
        // Adding an identical donor copy in another mod during commit still counts as a new
        // provider. The apply must fail and roll back.
        Reject(() => newProvider.Apply(n =>
        {
            if (n == 1)
                newProvider.Write("MO2/mods/Base/devFixes.esp",
                    newProvider.Read("MO2/mods/RFAD_PATCH/devFixes.esp"));
        }), "new shadowing provider during commit missed");
        Check(!File.Exists(Path.Combine(newProvider.Root,
            "MO2/mods/Pelvarix - RFAD Race Compatibility/Pelvarix - RFAD Race Compatibility.esp")),
            "new provider rollback incomplete");

        // An explicit rollback of a successful apply removes the patch and restores the empty
        // dodge action list.
        Fixture rollback = New(root, "rollback");
        RfadPelvarixReport first = rollback.Apply();
        RfadPelvarixReport undo = RfadPelvarix.RollbackAt(rollback.Root, first.BackupDirectory, () => { });
        Check(undo.Changed && !File.Exists(Path.Combine(rollback.Root, "MO2/mods/Pelvarix - RFAD Race Compatibility/Pelvarix - RFAD Race Compatibility.esp")), "explicit rollback failed");
        Check(Utf8.GetString(rollback.Read("MO2/overwrite/SKSE/Plugins/DodgeAll/Settings.json")).Contains("[]"), "explicit rollback missed setting");

        Fixture guarded = New(root, "guarded-rollback");
        first = guarded.Apply();
        // Once the user edits the settings after the apply, rollback must fail instead of
        // restoring them, and the "USER" text must stay.
        guarded.Text("MO2/overwrite/SKSE/Plugins/DodgeAll/Settings.json", "USER");
        Reject(() => RfadPelvarix.RollbackAt(guarded.Root, first.BackupDirectory, () => { }), "rollback overwrote user change");
        Check(Utf8.GetString(guarded.Read("MO2/overwrite/SKSE/Plugins/DodgeAll/Settings.json")) == "USER", "user settings damaged");

        // Updating the donor makes a deployed install fail until the deployed compatibility.json
        // carries the new donor hash and revision. After that, the audit is Ready and apply finds
        // nothing to change.
        Fixture next = New(root, "curated");
        next.Apply();
        byte[] newer = Plugin(new[] {
            "Skyrim.esm", "The Path of Transcendence.esp"
        }, Keys, 0, "next donor");
        next.Write("MO2/mods/RFAD_PATCH/devFixes.esp", newer);
        Reject(() => next.Apply(), "old deployed metadata tolerated updated donor");
        JavaScriptSerializer js = new JavaScriptSerializer();
        RfadPelvarixMetadata curated = js.Deserialize<RfadPelvarixMetadata>(
            Utf8.GetString(next.Read("MO2/mods/Pelvarix - RFAD Race Compatibility/compatibility.json")));
        curated.Revision = "next";
        curated.Sources.Single(s => s.Plugin == "devFixes.esp").Hash =
            RfadPelvarix.Hash(newer);
        next.Text("MO2/mods/Pelvarix - RFAD Race Compatibility/compatibility.json",
            js.Serialize(curated));
        Check(next.Audit().Ready && !next.Apply().Changed,
            "curated metadata required rebuilt launcher");

        Fixture extended = New(root, "extended-header");
        // Update.esm has no races, so its file is just the 24-byte header plus the TES4 payload.
        // Appending the two fields and storing valid.Length - 24 at offset 4 keeps the record size
        // consistent. The ONAM field declares length 0 while 65536 bytes follow, sized by the
        // preceding XXXX field, and the audit must accept this.
        byte[] skyrim = extended.Read("Data/Update.esm");
        byte[] header = Field("XXXX", BitConverter.GetBytes(65536)).Concat(
            Encoding.ASCII.GetBytes("ONAM")).Concat(new byte[2]).Concat(new byte[65536]).ToArray();
        byte[] valid = skyrim.Concat(header).ToArray();
        Array.Copy(BitConverter.GetBytes(valid.Length - 24), 0, valid, 4, 4);
        extended.Write("Data/Update.esm", valid);
        Check(extended.Audit().Ready, "valid TES4 extended subrecord rejected");

        // BeforeLine moves the Courier line directly before the RFTI line. It keeps the '*' marks,
        // comment lines, CRLF endings and the order of other lines, and a second call on its
        // output must return the same bytes.
        byte[] pelvarixProfile = Utf8.GetBytes("# one\r\n*RFTI\r\n*Other\r\n*Courier\r\n# end\r\n");
        byte[] pelvarixMoved = RfadPelvarix.BeforeLine(pelvarixProfile,
            "Courier", "RFTI");
        Check(Utf8.GetString(pelvarixMoved) ==
            "# one\r\n*Courier\r\n*RFTI\r\n*Other\r\n# end\r\n",
            "Courier touched unrelated order/format");
        Check(pelvarixMoved.SequenceEqual(RfadPelvarix.BeforeLine(pelvarixMoved,
            "Courier", "RFTI")), "Courier not idempotent");

            File.WriteAllText(file, "PASS " + checks + " checks\n", Utf8);
        }
        catch (Exception exception)
        {
            File.WriteAllText(file, "FAIL " + checks + " checks\n" + exception, Utf8);
            throw;
        }
    }
    /// <summary>
    /// Binds one fixture root to the installer. Every relative path goes through RfadInstall.Safe
    /// before any file access, and Write creates missing parent directories. Apply and Audit serve
    /// assets from the in-memory dictionary.
    /// </summary>
    internal sealed class Fixture
    {
        public string Root;
        public Dictionary<string, byte[]> Assets = new Dictionary<string, byte[]>();
        public byte[] Read(string path){ return File.ReadAllBytes(RfadInstall.Safe(Root, path)); }
        public void Write(string path, byte[] data){
            string full = RfadInstall.Safe(Root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllBytes(full, data);
        }
        public void Text(string path, string data){ Write(path, Utf8.GetBytes(data)); }
        public byte[] Asset(string name){ return Assets[name]; }
        /// <summary>
        /// The no-op callback fills the slot that the idle test makes throw. The optional fault
        /// receives step numbers during commit.
        /// </summary>
        public RfadPelvarixReport Apply(Action<int> fault = null)
        { return RfadPelvarix.ApplyAt(Root, () => { }, Asset, fault); }
        public RfadPelvarixReport Audit()
        { return RfadPelvarix.AuditAt(Root, Asset); }
    }
}
