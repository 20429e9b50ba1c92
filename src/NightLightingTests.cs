using System;
using System.IO;
using System.Linq;

internal static class NightLightingTests
{
	/// <summary>
	/// Throws a plain Exception carrying the reason, which the catch in Run turns into a FAIL note
	/// and a nonzero exit code.
	/// </summary>
	static void Check(bool ok, string why)
	{
		if (!ok) throw new Exception(why);
	}

	/// <summary>
	/// Passes only when the action throws InvalidDataException or IOException; if it returns
	/// normally the Check fails with the given reason, and any other exception type escapes to
	/// Run's catch and fails the whole run.
	/// </summary>
	static void Reject(Action a, string why)
	{
		var rejected = false;
		try
		{
			a();
		}
		catch (InvalidDataException) { rejected = true; }
		catch (IOException) { rejected = true; }
		Check(rejected, why);
	}

	static void Put(SettingsStore s, string p, byte[] b)
	{
		FileTransaction.Write(s.At(p), b);
	}

	/// <summary>
	/// Walks the union of both snapshots' paths and passes null for a path missing on one side, so
	/// a file present in only one snapshot is judged by FileTransaction.Equal like any content
	/// difference.
	/// </summary>
	static bool Same(System.Collections.Generic.Dictionary<string, byte[]> a,
		System.Collections.Generic.Dictionary<string, byte[]> b)
	{
		return a.Keys.Union(b.Keys).All(k =>
			FileTransaction.Equal(a.ContainsKey(k) ? a[k] : null, b.ContainsKey(k) ? b[k] : null));
	}

	/// <summary>
	/// Fixes resolution, refresh rate and the other quality arguments, so only style and the night
	/// flag vary; the checks below expect a null flag to keep the night setting as it already
	/// stands.
	/// </summary>
	static FileChange[] Plan(SettingsStore s, int style, bool? enabled)
	{
		return EnbStyles.Plan(s, style, "2560x1440", "120", 2, false, 1, 1, 0,
			null, enabled);
	}

	/// <summary>
	/// Passes a callback that does nothing; the locked-file check below uses this callback to act
	/// partway through a commit.
	/// </summary>
	static void Commit(SettingsStore s, FileChange[] p)
	{
		EnbStyles.Commit(s, p, () => { });
	}

	/// <summary>
	/// Writes each change directly, but first requires the file to still hold the plan's Before
	/// bytes, so a plan built from outdated contents fails the run instead of overwriting newer
	/// data.
	/// </summary>
	static void InstallFixture(SettingsStore s, FileChange[] p)
	{
		foreach (var c in p)
		{
			Check(FileTransaction.Equal(FileTransaction.Read(s.At(c.Path)), c.Before),
				"Stale fixture input");
			Put(s, c.Path, c.After);
		}
	}

	/// <summary>
	/// Decodes the bytes as ini text and reads the night exposure key from the ENBEFFECT.FX
	/// section.
	/// </summary>
	static string Value(byte[] b)
	{
		return SettingsStore.SectionGet(EnbStyles.Ini(b), "ENBEFFECT.FX",
			"CG.HDR.|- Night - Exposure (in EVs)");
	}

	public static void Run(string root)
	{
		var notes = System.IO.Path.Combine(root, "_CodexNotes/night-lighting-tests.txt");
		try
		{
			var real = new SettingsStore(root);
			// Taken before any writes, this snapshot of the live files is compared at the end to
			// prove the run touched only its fixture copy.
			var originalFiles = GraphicsBackups.Capture(real);
			// Every write goes to a fresh GUID folder under the notes tree, so the live files are
			// only read; the final check compares this against the first snapshot.
			var s = new SettingsStore(real.At("_CodexNotes/night-lighting-20261008/fixtures/" +
				Guid.NewGuid().ToString("N")));
			// Copies the tracked targets, every style archive, the first style's package assets,
			// sentinel runtime files and a plugins list into the fixture, so planning sees a
			// complete install.
			foreach (var p in s.Targets)
				Put(s, p, System.IO.File.ReadAllBytes(real.At(p)));
			foreach (var st in EnbStyles.All)
				Put(s, st.Archive, System.IO.File.ReadAllBytes(real.At(st.Archive)));
			foreach (var pair in EnbStyles.Package(s.Root, EnbStyles.All[0]))
				if (EnbStyles.Asset(pair.Key)) Put(s, pair.Key, pair.Value);
			foreach (var runtime in new[] { "d3d11.dll",
				"enbseries/KiLoaderSatelliteENB.dllplugin",
				"enbseries/enbfxcompiler.ini" })
				Put(s, runtime, FileTransaction.Bytes("runtime sentinel"));
			Put(s, "MO2/profiles/" + s.ProfileName +
				"/plugins.txt", FileTransaction.Bytes("*Skyrim.esm\n*NAT-ENB.esp\n"));
			Check(!NightLighting.Enabled(s.Root), "Fresh install changed night mode");
			var count = 0;
			// Each of the five styles is first forced off, then switched on, and every changed ini
			// must carry the original exposure plus 0.75; for example an original -1.5 must become
			// -0.75.
			for (var st = 0; st < 5; st++)
			{
				InstallFixture(s, Plan(s, st, false));
				var before = GraphicsBackups.Capture(s);
				var on = Plan(s, st, true);
				Check(on.All(c => c.Path == "IxleZo/night-lighting.json" ||
					c.Path.EndsWith(".ini")), "Unrelated asset changed on toggle");
				foreach (var c in on.Where(c => c.Path != "IxleZo/night-lighting.json"))
				{
					var originalValue = Value(c.Before);
					var liftedValue = Value(c.After);
					Check(SettingsStore.SameValue(liftedValue, (double.Parse(originalValue,
						System.Globalization.CultureInfo.InvariantCulture) + 0.75)
						.ToString(System.Globalization.CultureInfo.InvariantCulture)),
						"Incorrect brightness delta");
					// Putting the original value back must reproduce the Before text exactly, so
					// any edit beyond the night exposure fails here.
					Check(SettingsStore.SectionSet(EnbStyles.Ini(c.After), "ENBEFFECT.FX",
						"CG.HDR.|- Night - Exposure (in EVs)", originalValue) == EnbStyles.Ini(c.Before),
						"Changed day/interior/color or other parameter");
					count++;
				}
				InstallFixture(s, on);
				Check(NightLighting.Enabled(s.Root), "Enabled state not persisted");
				var bright = GraphicsBackups.Capture(s);
				// A second enable, or a plan with the flag left null, must produce no changes,
				// which rules out adding 0.75 again on each apply.
				Check(Plan(s, st, true).Length == 0 && Plan(s, st, null).Length == 0,
					"Repeated apply increases brightness");
				var changedPreset = EnbStyles.Plan(s, st, "2560x1440", "120", 3, false,
					1, 1, 0, null, null);
				Check(!changedPreset.Any(c => c.Path == "IxleZo/night-lighting.json" ||
					c.Path == "enbseries/enbeffect.fx.ini"), "Quality reset night preference");
				// A store opened under a different profile name must still see night mode as
				// enabled.
				Check(NightLighting.Enabled(new SettingsStore(s.Root,
					"another hero").Root), "Night mode not global");
				// Only style 0 goes through Commit and Restore: the first Restore must bring back
				// the bright state and the second the original bytes.
				if (st == 0)
				{
					Commit(s, Plan(s, st, false));
					Check(Same(before, GraphicsBackups.Capture(s)), "Off did not restore original bytes");
					Check(EnbStyles.Restore(s) && Same(bright, GraphicsBackups.Capture(s)),
						"Undo did not restore bright nights");
					Check(EnbStyles.Restore(s) && Same(before, GraphicsBackups.Capture(s)),
						"Redo did not restore original nights");
				}
				else
				{
					InstallFixture(s, Plan(s, st, false));
					Check(Same(before, GraphicsBackups.Capture(s)),
						"Off did not restore original bytes: " + st);
				}
			}
			// Enables night mode on style 4, then switches down through the other styles with the
			// flag null; each time the stored Original must match the new style's packaged value
			// rather than the old style's.
			InstallFixture(s, Plan(s, 4, true));
			foreach (var target in new[] { 3, 2, 1, 0 })
			{
				InstallFixture(s, Plan(s, target, null));
				var state = NightLighting.Read(s.Root);
				var transferred = EnbStyles.Package(s.Root, EnbStyles.All[target]);
				Check(state.Style == EnbStyles.All[target].Id && SettingsStore.SameValue(state.Values.Single(
					v => v.Path == "enbseries/enbeffect.fx.ini").Original, Value(
					transferred["enbseries/enbeffect.fx.ini"])), "Reused old style baseline");
				Check(Plan(s, target, true).Length == 0, "Style transfer not idempotent");
			}
			InstallFixture(s, Plan(s, 0, false));
			// A hand-set value written with a leading BOM must survive an on/off cycle byte for
			// byte.
			var manual = FileTransaction.Bytes("\uFEFF" + SettingsStore.SectionSet(
				EnbStyles.Ini(System.IO.File.ReadAllBytes(s.At("enbseries/enbeffect.fx.ini"))),
				"ENBEFFECT.FX", "CG.HDR.|- Night - Exposure (in EVs)", "-1.23450"));
			Put(s, "enbseries/enbeffect.fx.ini", manual);
			InstallFixture(s, Plan(s, 0, true));
			InstallFixture(s, Plan(s, 0, false));
			Check(FileTransaction.Equal(manual, System.IO.File.ReadAllBytes(
				s.At("enbseries/enbeffect.fx.ini"))), "Custom brightness/BOM not restored");
			InstallFixture(s, Plan(s, 0, true));
			// An exposure edited while night mode is on must be left as the user wrote it when
			// night mode is turned off.
			var userEdit = FileTransaction.Bytes(SettingsStore.SectionSet(EnbStyles.Ini(
				System.IO.File.ReadAllBytes(s.At("enbseries/enbeffect.fx.ini"))), "ENBEFFECT.FX",
				"CG.HDR.|- Night - Exposure (in EVs)", "-0.345"));
			Put(s, "enbseries/enbeffect.fx.ini", userEdit);
			InstallFixture(s, Plan(s, 0, false));
			Check(FileTransaction.Equal(userEdit, System.IO.File.ReadAllBytes(
				s.At("enbseries/enbeffect.fx.ini"))), "Overwrote in-game manual edit");
			// The plan is built before the file changes, so Commit must throw and leave every file
			// as in the snapshot taken after the edit.
			FileChange[] stale = Plan(s, 0, true);
			Put(s, "enbseries/enbeffect.fx.ini", manual);
			var after = GraphicsBackups.Capture(s);
			Reject(() => Commit(s, stale), "Concurrent edit not rejected");
			Check(Same(after, GraphicsBackups.Capture(s)), "Failed plan changed graphics");
			FileChange[] lockedPlan = Plan(s, 0, true);
			FileStream locked = null;
			var calls = 0;
			try
			{
				// On its second call the callback opens the ini with read-only sharing; the commit
				// must then fail and roll back everything it had already written.
				Reject(() => EnbStyles.Commit(s, lockedPlan, () =>
				{
					if (++calls == 2) locked = new FileStream(s.At(
						"enbseries/enbeffect.fx.ini"), FileMode.Open,
						FileAccess.Read, FileShare.Read);
				}), "Locked night file accepted");
			}
			finally
			{
				if (locked != null) locked.Dispose();
			}
			Check(Same(after, GraphicsBackups.Capture(s)),
				"Failed night transaction only partly rolled back");
			// A custom shadow distance makes the preset undetectable, so the checks below prove
			// that a night-only toggle leaves that file's bytes alone.
			var originalShadow = FileTransaction.Bytes(SettingsStore.SectionSet(
				s.Read(2), "Display", "fShadowDistance", "4321"));
			Put(s, s.Targets[2], originalShadow);
			Check(s.DetectPreset() == -1, "Custom preset fixture invalid");
			InstallFixture(s, NightLighting.Plan(s, true));
			InstallFixture(s, NightLighting.Plan(s, false));
			Check(FileTransaction.Equal(originalShadow, System.IO.File.ReadAllBytes(
				s.At(s.Targets[2]))), "Night-only toggle rewrote manual graphics");
			var shader = System.IO.File.ReadAllBytes(s.At("enbseries/enbeffect.fx"));
			Put(s, "enbseries/enbeffect.fx", FileTransaction.Bytes("unknown shader"));
			// An unrecognised shader must be rejected while planning; the real shader bytes are
			// written back afterwards.
			Reject(() => Plan(s, 0, true), "Unsupported shader accepted");
			Put(s, "enbseries/enbeffect.fx", shader);
			// Non-finite values and the value 16 must all be refused.
			foreach (var bad in new[] { "NaN", "Infinity", "16" })
			{
				Put(s, "enbseries/enbeffect.fx.ini", FileTransaction.Bytes(
					SettingsStore.SectionSet(EnbStyles.Ini(manual), "ENBEFFECT.FX",
					"CG.HDR.|- Night - Exposure (in EVs)", bad)));
				Reject(() => Plan(s, 0, true), "Invalid exposure accepted: " + bad);
			}
			// Appending a second exposure key must make planning fail rather than pick one of the
			// two values.
			Put(s, "enbseries/enbeffect.fx.ini", FileTransaction.Bytes(EnbStyles.Ini(
				manual) + "\nCG.HDR.|- Night - Exposure (in EVs)=1\n"));
			Reject(() => Plan(s, 0, true), "Duplicate exposure accepted");
			Put(s, "enbseries/enbeffect.fx.ini", manual);
			// A state entry whose path climbs out with "../" must make reading the state fail.
			Put(s, "IxleZo/night-lighting.json", FileTransaction.Bytes(
				"{\"Format\":1,\"Style\":\"northern\",\"Values\":[{\"Path\":\"../outside.ini\"," +
				"\"Original\":\"1\",\"Applied\":\"1.75\"}]}"));
			Reject(() => NightLighting.Read(s.Root), "State path traversal accepted");
			Put(s, "IxleZo/night-lighting.json", null);
			Check(Maintenance.Allowed("IxleZo/night-lighting.json", s.ProfileName) &&
				DistributionProtocol.Mutable("IxleZo/night-lighting.json"),
				"Backups/update scope missing night setting");
			Check(Same(originalFiles, GraphicsBackups.Capture(real)), "Tests changed live graphics");
			System.IO.File.WriteAllText(notes,
				"PASS: 5 ENB styles; " + count + " night exposure parameters; only Night changed; " +
				"default off; exact enable/disable and undo/redo; all style transfers; quality " +
				"preserves mode; global preference; custom value/BOM/manual edits; no cumulative " +
				"brightening; stale edit and locked-file rollback; unsupported shader, malformed/" +
				"duplicate values and state traversal rejected. Live graphics unchanged. " +
				"Gameplay comparison pending.");
		}
		catch (Exception ex)
		{
			// Run never rethrows: any failure, including a failed Check, is written to the notes
			// file and the process exit code is set to 1.
			System.IO.File.WriteAllText(notes, "FAIL: " + ex);
			Environment.ExitCode = 1;
		}
	}
}
