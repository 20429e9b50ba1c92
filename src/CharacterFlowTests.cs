/*
 * Runs one end-to-end check of the character flow against a throwaway folder tree. It builds
 * synthetic profile lists, plugins, bridge files and preview tools, publishes a catalog
 * generation, then drives PlayerData through selection, recipe saving, request queuing, outfit
 * clearing, cancellation and diagnostics. Every assertion goes through Check, which counts passes
 * and throws on the first failure; Run catches that, writes a FAIL line naming the current stage
 * and sets a nonzero exit code. File hashes taken before the request phase are compared at the
 * end, so unexpected writes to those files are caught. The catalog cache is invalidated in every
 * outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using WelbeLio;

static class CharacterFlowTests {
	/// <summary>
	/// Count of assertions made, reset at the start of Run and reported in the PASS line.
	/// </summary>
	static int checks;
	/// <summary>
	/// Increments before testing, so the count includes a failing check; a false condition throws a
	/// plain Exception whose message Run records as the failure reason.
	/// </summary>
	static void Check(bool good, string text) {
		checks++;
		if (!good) throw new Exception(text);
	}
	/// <summary>
	/// Passes only if the action throws one of the three exception kinds treated as a refusal; any
	/// other exception propagates and fails the run, and a normal return fails the Check.
	/// </summary>
	static void Reject(Action action, string text) {
		bool rejected = false;
		try { action(); }
		catch (IOException) { rejected = true; }
		catch (InvalidDataException) { rejected = true; }
		catch (InvalidOperationException) { rejected = true; }
		Check(rejected, text);
	}
	/// <summary>
	/// Writes text at a root-relative path, creating parent folders first, and returns the full
	/// path so callers can later delete or compare the file.
	/// </summary>
	static string Put(string root, string path, string text) {
		string full = FileTransaction.Within(root, path);
		Directory.CreateDirectory(Path.GetDirectoryName(full));
		File.WriteAllText(full, text);
		return full;
	}
	/// <summary>
	/// Parses a JSON file into a loose dictionary so request fields can be inspected by name.
	/// </summary>
	static Dictionary<string, object> Read(string path) {
		return FileTransaction.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
	}
	/// <summary>
	/// Both the fixture tree and the report file live under a subfolder of the given root.
	/// </summary>
	public static void Run(string reportRoot) {
		string reports = Path.Combine(reportRoot, "_CodexNotes");
		Directory.CreateDirectory(reports);
		checks = 0;
		// Each run gets a fresh GUID-named folder, so leftovers from earlier runs can't affect
		// results; stage names the phase reported on failure.
		string stage = "fixture", root = Path.Combine(reports, "character-flow-" + Guid.NewGuid().ToString("N")), character = "Fixture hero";
		// Profile folder for the character; the mod list, plugin list and the save pair written
		// later all sit here.
		string settings = "MO2/profiles/" + character + "/";
		try {
			// Synthetic installation: every write stays inside this temporary root.
			string modList =
				"+IxleZo - Launcher Bridge 2.3\n+Gear\n";
			// The + prefix marks both mods as enabled; later the bridge line is switched to - to
			// simulate a disabled bridge.
			Put(root, settings + "modlist.txt", modList);
			Put(root, settings + "plugins.txt", "*IxleZo - Launcher Bridge.esp\n*Gear.esp\n");
			foreach (string master in new[] { "Skyrim.esm", "Update.esm", "Dawnguard.esm", "HearthFires.esm", "Dragonborn.esm" })
				Put(root, "Data/" + master, "Synthetic source " + master);
			Put(root, "MO2/mods/Gear/Gear.esp", "Synthetic source Gear");
			Put(root, "MO2/mods/IxleZo - Launcher Bridge 2.3/IxleZo - Launcher Bridge.esp", "Synthetic bridge plugin");
			// Bridge scripts and the sequence file hold only placeholder text; the diagnostics
			// below test their presence and override, not content.
			foreach (string bridge in new[] { "Scripts/NRCharacterBridge.pex",
				"Scripts/NRCharacterAlias.pex", "Scripts/vl_configmenu.pex",
				"SEQ/IxleZo - Launcher Bridge.seq" })
				Put(root, "MO2/mods/IxleZo - Launcher Bridge 2.3/" + bridge,
					"Synthetic bridge presence " + bridge);
			// Runtime dependencies for the diagnostics; PapyrusUtil.dll is later removed for a
			// while to trigger the missing-dependency message.
			foreach (string runtimeDependency in new[] { "SKSE/Plugins/PapyrusUtil.dll",
				"SKSE/Plugins/SkyrimOutfitSystemSE.dll", "SKSE/Plugins/skee64.dll" })
				Put(root, "MO2/mods/Gear/" + runtimeDependency, "Synthetic dependency presence " + runtimeDependency);
			{
				string preview = FileTransaction.Within(root, "IxleZo/Tools/Preview");
				Directory.CreateDirectory(preview);
				// Minimal executable header so the preview tools look like 64-bit binaries without
				// real code: MZ at 0, the offset field at 60 points to the PE signature at 64, the
				// machine field follows at 68, and the optional header magic sits at 88, 24 bytes
				// after the signature.
				byte[] exeHeader = new byte[128];
				exeHeader[0] = (byte) 'M'; exeHeader[1] = (byte) 'Z';
				exeHeader[60] = 64; exeHeader[64] = (byte) 'P'; exeHeader[65] = (byte) 'E';
				exeHeader[68] = 100; exeHeader[69] = 134;   // AMD64
				exeHeader[88] = 11; exeHeader[89] = 2;      // PE32+ optional header
				foreach (string tool in new[] { "liblz4.dll", "niflycpp.dll", "texconv.exe" })
					File.WriteAllBytes(Path.Combine(preview, tool), exeHeader);
			}

			// Armor slots are single bits: coat uses bit 2 (value 4), boots bit 7 (value 128), so
			// the two never overlap.
			var coat = new WardrobeItem { key = "Gear.esp|000800", id = 0x800, plugin = "Gear.esp", source = "Gear.esp", kind = "ARMO", name = "Coat", slots = 1 << 2 };
			var boots = new WardrobeItem { key = "Gear.esp|000801", id = 0x801, plugin = "Gear.esp", source = "Gear.esp", kind = "ARMO", name = "Boots", slots = 1 << 7 };
			var hair = new WardrobeItem { key = "Gear.esp|000802", id = 0x802, plugin = "Gear.esp", source = "Gear.esp", kind = "HDPT", partType = 3, playable = true, name = "Hair", sex = 1,
				races = new[] { "Skyrim.esm|013746" } };
			var head = new WardrobeItem { key = "Gear.esp|000803", id = 0x803, plugin = "Gear.esp", source = "Gear.esp", kind = "HDPT", partType = 0, name = "Head", sex = 1, races = hair.races };
			// The face preset refers to the head and hair parts by key; later the test expects
			// Faces to report its logical name as the file name without extension.
			var facePresetBody = new { parts = new[] { new { key = head.key }, new { key = hair.key } } };
			Put(root, "MO2/mods/Gear/SKSE/Plugins/CharGen/Presets/Fixture face.jslot", FileTransaction.Json.Serialize(facePresetBody));
			// The source snapshot is captured after all inputs are written, and nothing tracked is
			// written afterwards, so Inspect must later report the catalog as fresh.
			var source = CatalogStore.Capture(root, character, true);
			// Hashes keyed by the snapshot's path keys, ignoring case, are stored in the first
			// catalog file.
			var hashes = source.paths.ToDictionary(p => p.Key, p => Maintenance.HashFile(FileTransaction.Within(root, p.Value)), StringComparer.OrdinalIgnoreCase);

			var items = new[] { coat, boots, hair, head };
			var models = new Dictionary<string, PreviewPart[]> {
				{ coat.key, new[] { new PreviewPart { male = "armor/coat.nif", female = "armor/coat_f.nif", races = hair.races } } },
				{ boots.key, new[] { new PreviewPart { male = "armor/boots.nif", female = "armor/boots_f.nif", races = hair.races } } },
				{ hair.key, new[] { new PreviewPart { male = "hair/test.nif", races = hair.races } } },
				{ head.key, new[] { new PreviewPart { male = "head/test.nif", races = hair.races } } }
			};
			// Content order must match CatalogStore.Files index by index, since the loop below
			// pairs content[i] with Files[i] when writing and hashing.
			string[] content = new[] {
				CatalogStore.Json().Serialize(new { hashes, items = items }),
				CatalogStore.Json().Serialize(models),
				"{}",
				CatalogStore.Json().Serialize(new PreviewHealth()) };
			// Files are written into a generation folder first and become live only through
			// Publish.
			string generation = Guid.NewGuid().ToString("N"), temporary = CatalogStore.Generation(
				CatalogStore.Folder(root, character), generation);
			Directory.CreateDirectory(temporary);
			var manifest = new CatalogManifest { profile = character, generation = generation,
				source = source, items = 2, models = 6, auditVersion = 2,
				runtimeFingerprint = PreviewRuntime.Fingerprint(root) };
			// Each written file's hash is recorded under its catalog name, so the manifest
			// describes exactly the bytes published.
			for (int i = 0; i < content.Length; i++) {
				string entry = Path.Combine(temporary, CatalogStore.Files[i]);
				File.WriteAllText(entry, content[i]);
				manifest.hashes[CatalogStore.Files[i]] = Maintenance.HashFile(entry);
			}
			// Publish runs only after every hash is recorded; PlayerData below reads this
			// published generation.
			CatalogStore.Publish(root, character, generation, manifest);

			stage = "catalog to PlayerData and shared preview compatibility";
			var data = new PlayerData(root, character);
			// Four items expected: two armors, hair and head, all from the published catalog.
			Check(data.Connected && data.Items.Count == 4, "Published catalog/bridge not loaded");
			Check(PreviewLibrary.Contains(coat.key)
				&& PreviewLibrary.Match(coat.key, hair.races[0], true).Length == 1,
				"PlayerData did not activate new preview compatibility");
			Check(!CatalogStore.Inspect(root, character, true).stale, "Published synthetic catalog is unexpectedly stale");

			var hero = new PlayerCard { schema = 1, id = "hero_a", name = "Fixture hero A", profile = data.Token,
				sex = 0, race = hair.races[0], raceName = "Nord", inventory = new[] { coat.key, boots.key },
				worn = new[] { coat.key } };
			Put(root, data.Base + "characters/" + hero.id + ".json", FileTransaction.Json.Serialize(hero));
			Put(root, data.Base + "characters/hero_b.json", FileTransaction.Json.Serialize(new PlayerCard { schema = 1, id = "hero_b", name = "Fixture hero B", profile = data.Token, sex = 1, race = hero.race }));
			Put(root, data.Base + "requests/hero_b.json", "{\"schema\":1,\"request\":\"other-pending\",\"character\":\"hero_b\",\"action\":\"apply\"}");
			Put(root, data.Base + "receipts/hero_b.json", "{\"request\":\"older-other-request\",\"state\":\"waiting\"}");
			Put(root, settings + "saves/unchanged.ess", "Synthetic save sentinel");
			Put(root, settings + "saves/unchanged.skse", "Synthetic cosave sentinel");
			// Baseline hash of every file present now, including the other hero's card, request
			// and receipt and the save pair; the final loop requires each to exist unchanged.
			var before = Directory.GetFiles(root, "*", SearchOption.AllDirectories)
				.ToDictionary(p => p, Maintenance.HashFile, StringComparer.OrdinalIgnoreCase);

			Check(data.Armor("Coat").Single().key == coat.key
				&& data.Hair(hero, "").Single().key == hair.key, "Clothes/hair selection not resolved");
			FacePreset face = data.Faces().Single();
			Check(face.logical == "Fixture face" && PlayerData.FaceProblem(face, hero) == null, "Compatible face did not resolve");
			// The same preset is checked against a hero of the other sex and against a hero of
			// another race; each must yield a problem text.
			var wrongFace = face; var otherHero = new PlayerCard { sex = 1, race = hero.race };
			Check(PlayerData.FaceProblem(wrongFace, otherHero) != null
				&& PlayerData.FaceProblem(face, new PlayerCard { sex = 0, race = "Skyrim.esm|Other" }) != null,
				"Face sex/race restrictions lost");

			stage = "save recipe and enqueue exact selected hero";
			var existing = new LookRecipe { id = "existing", name = "Existing saved look", armors = new[] { boots.key }, sex = 0 };
			Put(root, "MO2/overwrite/SKSE/Plugins/StorageUtilData/IxleZo/library.json", FileTransaction.Json.Serialize(new[] { existing }));
			LookRecipe recipe = new LookRecipe { name = "New fixture look", armors = new[] { coat.key, boots.key }, hair = hair.key,
				preset = face.logical, sex = 0, mode = 0 };
			// Counts guard calls so the test can prove operations invoked their transaction guard;
			// the same delegate is reused for later operations.
			int guards = 0; Action guard = () => guards++;
			data.SaveRecipe(recipe, guard);
			LookRecipe saved = data.Recipes(hero, 0).Single(r => r.id == recipe.id);
			Check(saved.problem == null && saved.preset == face.logical && saved.hair == hair.key && saved.armors.SequenceEqual(recipe.armors), "Saved recipe lost selected parts");
			// The earlier library entry must survive the save, and the guard must have been called
			// at least twice during it.
			Check(data.Recipes(hero, 0).Any(r => r.id == "existing") && guards >= 2, "Save replaced existing library or skipped transaction guard");

			// Queue returns the request id that must appear in the request file written under the
			// hero's id.
			string requestId = data.Queue(hero, saved, face, true, true, false, guard);
			string requestPath = FileTransaction.Within(root, data.Base + "requests/" + hero.id + ".json");
			var request = Read(requestPath);
			Check(Convert.ToString(request["request"]) == requestId
				&& Convert.ToString(request["character"]) == hero.id
				&& Convert.ToString(request["profile"]) == data.Token, "Queued request lost hero/profile scope");
			Check(Convert.ToString(request["action"]) == "apply" && Convert.ToInt32(request["outfit"]) == 1
				&& Convert.ToInt32(request["appearance"]) == 1 && Convert.ToString(request["preset"]) == face.logical
				&& Convert.ToString(request["hairPlugin"]) == "Gear.esp" && Convert.ToInt32(request["hairId"]) == hair.id, "Queued appearance payload differs from selection");
			var armors = FileTransaction.Json.ConvertToType<List<Dictionary<string, object>>>(request["armors"]);
			// Armor order in the request must follow the recipe order: coat 0x800 then boots
			// 0x801, both from Gear.esp.
			Check(armors.Count == 2 && armors.All(p => Convert.ToString(p["plugin"]) == "Gear.esp")
				&& armors.Select(p => Convert.ToInt32(p["id"])).SequenceEqual(new[] { coat.id, boots.id }), "Queued armor identifiers changed");
			// Right after queuing there must be no receipt, and the status text must show the
			// waiting state rather than the applied state.
			Check(data.Receipt(hero) == null && data.RequestStatus(hero).Contains("ждёт")
				&& !data.RequestStatus(hero).Contains("применён в игре"), "Queue fabricated an applied result");

			// The queued bytes are kept so the two rejected calls below can be shown to leave the
			// request untouched.
			byte[] queuedBytes = File.ReadAllBytes(requestPath);
			Reject(() => data.Queue(new PlayerCard { id = hero.id, profile = "another-profile", sex = 0, race = hero.race }, saved, face, true, true, false, guard), "Cross-profile hero accepted");
			Reject(() => data.Queue(hero, saved, face, true, true, false, () => { throw new IOException("Synthetic busy guard"); }), "Apply ignored transaction guard");
			Check(File.ReadAllBytes(requestPath).SequenceEqual(queuedBytes), "Rejected apply changed queued request");

			stage = "recovery independent of catalog";
			// ForSettings builds a PlayerData whose Items stay empty, which the next check uses to
			// show recovery works without the catalog.
			var recovery = PlayerData.ForSettings(root, character);
			string clearId = recovery.ClearOutfit(hero, guard);
			var clear = Read(requestPath);
			// The clear request replaces the apply request in the same file, with appearance 0 and
			// no preset or armor fields.
			Check(recovery.Items.Count == 0 && Convert.ToString(clear["action"]) == "clearOutfit"
				&& Convert.ToString(clear["request"]) == clearId && Convert.ToInt32(clear["appearance"]) == 0
				&& !clear.ContainsKey("preset") && !clear.ContainsKey("armors"), "Recovery depends on catalog or changes face/equipment");
			Check(recovery.Receipt(hero) == null && recovery.ClearOutfitStatus(hero).Contains("ждёт"), "Clear request fabricated a game confirmation");
			// Cancel must remove the pending request file while both saved looks remain in the
			// library.
			recovery.Cancel(hero, guard);
			Check(!File.Exists(requestPath) && recovery.ClearOutfitStatus(hero) == null, "Cancel did not clear only pending request");
			Check(data.Recipes(hero, 0).Any(r => r.id == recipe.id)
				&& data.Recipes(hero, 0).Any(r => r.id == "existing"), "Recovery removed saved looks");

			stage = "damaged personal library is visible and preserved";
			string libraryPath = FileTransaction.Within(root, "MO2/overwrite/SKSE/Plugins/StorageUtilData/IxleZo/library.json");
			// Valid library bytes are kept so they can be restored after the damaged cases.
			byte[] damagedGood = File.ReadAllBytes(libraryPath);
			// Three damaged forms: invalid JSON, a JSON null and an object where a list is
			// expected.
			foreach (string damaged in new[] { "{broken", "null", "{}" }) {
				File.WriteAllText(libraryPath, damaged);
				byte[] damagedBytes = File.ReadAllBytes(libraryPath);
				LookRecipe[] damagedRecipes = data.Recipes(hero, 0);
				LookRecipe error = damagedRecipes.Single(r => r.id == "library_read_error");
				// Four curated looks (entries with a family) must still be listed beside one error
				// entry whose problem text names library.json.
				Check(damagedRecipes.Count(r => r.family != null) == 4
					&& error.problem != null && error.problem.Contains("library.json сохранён"),
					"Broken personal library hid curated looks or its error");
				// Saving over an unreadable library must be refused, and the damaged bytes must
				// remain exactly as written.
				Reject(() => data.SaveRecipe(recipe, guard), "Save replaced an unreadable personal library");
				Check(File.ReadAllBytes(libraryPath).SequenceEqual(damagedBytes),
					"Unreadable personal library bytes changed");
			}
			// Restoring the original bytes must bring the saved look back and remove the error
			// entry.
			File.WriteAllBytes(libraryPath, damagedGood);
			Check(data.Recipes(hero, 0).Any(r => r.id == saved.id)
				&& !data.Recipes(hero, 0).Any(r => r.id == "library_read_error"),
				"Restored personal library did not recover");

			stage = "bridge dependency diagnostics";
			Check(Maintenance.Diagnose(root, character).Text.Contains("ОК · Связь персонажа с лаунчером"), "Complete bridge presence not recognized");
			string dependency = FileTransaction.Within(root, "MO2/mods/Gear/SKSE/Plugins/PapyrusUtil.dll");
			byte[] dependencyBytes = File.ReadAllBytes(dependency);
			File.Delete(dependency);
			// The finally puts the dependency back even when the Check throws, so later
			// diagnostics and the final hash loop see the original file.
			try { Check(Maintenance.Diagnose(root, character).Text.Contains("Нет зависимости: SKSE/Plugins/PapyrusUtil.dll"), "Missing bridge runtime dependency not diagnosed"); }
			finally { File.WriteAllBytes(dependency, dependencyBytes); }
			// A copy in the overwrite folder shadows the bridge script; diagnostics must report
			// it, and the copy is deleted afterwards.
			string overridden = Put(root, "MO2/overwrite/Scripts/NRCharacterBridge.pex", "Synthetic conflicting provider");
			try { Check(Maintenance.Diagnose(root, character).Text.Contains("Не найден или перекрыт файл связи: Scripts/NRCharacterBridge.pex"), "Overridden bridge script not diagnosed"); }
			finally { File.Delete(overridden); }

			// Marking the bridge disabled in the mod list must make PlayerData report no
			// connection and refuse recovery; the original list is rewritten in finally.
			Put(root, settings + "modlist.txt", modList.Replace(
				"+IxleZo - Launcher Bridge 2.3",
				"-IxleZo - Launcher Bridge 2.3"));
			try {
				var disconnected = PlayerData.ForSettings(root, character);
				Check(!disconnected.Connected, "Disabled bridge reported connected");
				Reject(() => disconnected.ClearOutfit(hero, guard), "Disconnected bridge accepted recovery");
			} finally { Put(root, settings + "modlist.txt", modList); }

			// Every baseline file must still exist with the same hash, including the restored mod
			// list and dependency.
			foreach (var pair in before) Check(File.Exists(pair.Key) && Maintenance.HashFile(pair.Key) == pair.Value, "Source, another hero, or save changed: " + pair.Key);
			// Written only when every check passed; the count comes from checks.
			File.WriteAllText(Path.Combine(reports, "character-flow-tests.txt"),
				"PASS: " + checks + " checks. Published synthetic catalog -> PlayerData/PreviewLibrary -> clothes/hair/face selection -> recipe saved -> exact bridge apply/clear/cancel requests; profile/transaction guards; all source plugins, other hero data, synthetic save pair and prior looks preserved. Damaged/null/wrong-shape personal library fails visibly, preserves exact bytes, blocks overwrite and recovers after repair. Runtime dependency presence/override diagnostics checked with synthetic files. No native DLL loaded and no applied receipt or in-game acceptance fabricated.");
		} catch (Exception ex) {
			// The failure report names the stage reached and the full exception text.
			File.WriteAllText(Path.Combine(reports, "character-flow-tests.txt"), "FAIL at " + stage + ": " + ex);
			// A nonzero exit code signals failure to the process caller while Run itself returns
			// normally.
			Environment.ExitCode = 1;
		} finally { CatalogStore.Invalidate(); }
	}
}
