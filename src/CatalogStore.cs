/*
 * Keeps a per-profile catalog of four JSON texts in generation folders named by a 32-hex-digit id,
 * with `current.json` pointing at the active generation. `Read` follows the pointer and checks the
 * manifest, the file hashes and the JSON syntax. On a recognised failure it falls back to the
 * embedded asset copies with a warning, and it caches whatever it returns under a lock. `Capture`
 * fingerprints the mod setup from the profile's mod list, plugin list and `Skyrim.ccc`, and can
 * also fingerprint resource files. `Inspect` compares that fingerprint with the published manifest
 * to report staleness. `Publish` expects all four files already written under the generation,
 * verifies them, writes the manifest and only then swaps the pointer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

internal static class CatalogStore {
	/// <summary>
	/// Order matters: indexes 0 to 3 fill `character`, `parts`, `races` and `health` in each
	/// snapshot, and manifest hashes are keyed by these exact names.
	/// </summary>
	internal static readonly string[] Files = {
		"CharacterCatalog.json", "PreviewCatalog.json", "PreviewRaces.json", "PreviewHealth.json"
	};
	/// <summary>
	/// Guards `cachedKey` and `cached`, which are only touched inside `lock` blocks on this object.
	/// </summary>
	private static readonly object cacheGate = new object();
	private static string cachedKey;
	private static CatalogSnapshot cached;

	/// <summary>
	/// A new serializer is built on every call; the 128000000 length limit matches the per-file
	/// size cap checked in `ReadLocked`.
	/// </summary>
	public static JavaScriptSerializer Json() {
		return new JavaScriptSerializer { MaxJsonLength = 128000000, RecursionLimit = 128 };
	}

	public static string Folder(string root, string profile) {
		return FileTransaction.Within(root, "IxleZo/Catalog/" + PlayerData.ProfileToken(profile));
	}

	// Publication replaces only this file after every catalog has been written below its generation.
	public static void Atomic(string path, string text) {
		string target = FileTransaction.NativePath(path);
		// The temp name sits beside the target, for example `current.json.<32 hex>.tmp`, so the
		// later replace or move stays within one directory; the `finally` block removes the temp
		// only if it was left behind.
		string temp = FileTransaction.NativePath(path + "." + Guid.NewGuid().ToString("N") + ".tmp");
		Directory.CreateDirectory(FileTransaction.NativePath(Path.GetDirectoryName(path)));
		try {
			File.WriteAllText(temp, text, new UTF8Encoding(false));
			if (File.Exists(target)) File.Replace(temp, target, null, true);
			else File.Move(temp, target);
		} finally { if (File.Exists(temp)) File.Delete(temp); }
	}

	public static string Generation(string folder, string id) {
		// Only exactly 32 hex characters pass, as produced by `Guid.ToString("N")`, so the id
		// cannot carry separators or dots and the result is a direct child of `folder`.
		if (id == null || id.Length != 32 || id.Any(c => !Uri.IsHexDigit(c))) throw new InvalidDataException("Неверная версия каталога.");
		return Path.Combine(folder, id);
	}

	public static CatalogSnapshot Read(string root, string profile) {
		lock (cacheGate) return ReadLocked(root, profile);
	}

	private static CatalogSnapshot ReadLocked(string root, string profile) {
		string folder = Folder(root, profile), pointerPath = Path.Combine(folder, "current.json");
		string pointerText = File.Exists(pointerPath) ? File.ReadAllText(pointerPath) : "";
		// The key embeds the full pointer text, so a new publication misses the cache on its own;
		// changes inside a generation without a pointer change need `Invalidate`.
		string key = root + "|" + profile + "|" + pointerText;
		if (key == cachedKey && cached != null) return cached;
		// Built first as the fallback: it is returned unchanged when there is no pointer, and with
		// a warning when loading fails.
		var embedded = new CatalogSnapshot {
			character = Assets.Text(Files[0]), parts = Assets.Text(Files[1]), races = Assets.Text(Files[2]), health = Assets.Text(Files[3])
		};
		if (pointerText.Length > 0) {
			try {
				CatalogPointer pointer = Json().Deserialize<CatalogPointer>(pointerText);
				string dir = Generation(folder, pointer.generation);
				CatalogManifest manifest = Json().Deserialize<CatalogManifest>(File.ReadAllText(Path.Combine(dir, "manifest.json")));
				// Rejects a manifest from another profile, schema or generation, or one lacking
				// source data.
				if (manifest.schema != 1 || manifest.profile != profile || manifest.generation != pointer.generation || manifest.source == null)
					throw new InvalidDataException("Каталог относится к другому прохождению.");
				string[] texts = Files.Select(f => {
					string path = Path.Combine(dir, f);
					string expected;
					// Each file must have a recorded hash, exist, be at most 128000000 bytes and
					// hash to the recorded value, or the whole generation is rejected.
					if (!manifest.hashes.TryGetValue(f, out expected) || !File.Exists(path) || new FileInfo(path).Length > 128000000L || Maintenance.HashFile(path) != expected)
						throw new InvalidDataException("Повреждён файл каталога: " + f);
					return File.ReadAllText(path);
				}).ToArray();
				// Parses each text only to reject malformed JSON; the results are discarded.
				Json().DeserializeObject(texts[0]); Json().DeserializeObject(texts[1]); Json().DeserializeObject(texts[2]); Json().DeserializeObject(texts[3]);
				embedded = new CatalogSnapshot { character = texts[0], parts = texts[1], races = texts[2], health = texts[3], manifest = manifest };
			} catch (Exception ex) {
				// Only these exception types fall back to the embedded copy;
				// `NullReferenceException` covers a pointer or manifest that deserializes to null
				// or lacks `hashes`. Any other exception propagates and nothing is cached.
				if (!(ex is IOException) && !(ex is InvalidDataException) && !(ex is ArgumentException) && !(ex is InvalidOperationException) && !(ex is NullReferenceException)) throw;
				embedded.warning = "Локальный каталог повреждён. Используется встроенная копия. " + ex.Message;
			}
		}
		// A fallback with its warning is cached too, so repeated reads return the same warning
		// until the pointer text changes or `Invalidate` runs.
		cachedKey = key; cached = embedded;
		return embedded;
	}

	public static void Invalidate() {
		lock (cacheGate) { cachedKey = null; cached = null; }
	}

	/// <summary>
	/// `cancel` is called once per root and once per scanned file; since it returns nothing, it can
	/// only stop the scan by throwing.
	/// </summary>
	public static CatalogSource Capture(string root, string profile, bool resources, Action<string> progress = null, Action cancel = null) {
		string profileDir = FileTransaction.Within(root, "MO2/profiles/" + profile);
		string modlist = File.ReadAllText(Path.Combine(profileDir, "modlist.txt"));
		string plugins = File.ReadAllText(Path.Combine(profileDir, "plugins.txt"));
		string ccc = Path.Combine(root, "Skyrim.ccc");
		string cccText = File.Exists(ccc) ? File.ReadAllText(ccc) : "";
		Func<string,IEnumerable<string>> lines = s => s.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries).Select(v => v.Trim());
		string[] prefix = { "Data" };
		// Roots run `Data`, then the enabled (`+`) mods reversed, then `MO2/overwrite`; later
		// roots overwrite entries in `found`. For example, `+A` then `+B` gives `Data`, `B`, `A`,
		// overwrite, so a plugin present in both A and B resolves to A.
		string[] roots = prefix.Concat(lines(modlist).Where(s => s.StartsWith("+")).Select(s => "MO2/mods/" + s.Substring(1)).Reverse()).Concat(new[]{"MO2/overwrite"}).ToArray();
		string[] watched = { "Skyrim.esm","Update.esm","Dawnguard.esm","HearthFires.esm","Dragonborn.esm" };
		// Base masters come first, then non-`#` ccc lines, then plugin lines marked `*` with the
		// mark stripped; duplicates are dropped case-insensitively, keeping the first spelling.
		string[] names = watched.Concat(lines(cccText).Where(s => !s.StartsWith("#"))).Concat(lines(plugins).Where(s => s.StartsWith("*")).Select(s => s.Substring(1))).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
		var source = new CatalogSource { roots = roots, names = names };
		var found = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
		foreach (string rel in roots) {
			if (cancel != null) cancel();
			string dir = FileTransaction.Within(root, rel);
			if (!Directory.Exists(dir)) continue;
			foreach (string file in Directory.GetFiles(dir)) {
				string ext = Path.GetExtension(file).ToLowerInvariant();
				// Only top-level plugin files count, keyed by bare file name case-insensitively.
				if (ext == ".esp" || ext == ".esm" || ext == ".esl") found[Path.GetFileName(file)] = rel + "/" + Path.GetFileName(file);
			}
		}
		// Seeding with the raw list texts means any edit to them, even reordering, changes the
		// stamp.
		var stat = new StringBuilder(modlist + "\n" + plugins + "\n" + cccText);
		foreach (string n in names) {
			if (n != Path.GetFileName(n) || n.IndexOf(':') >= 0) throw new InvalidDataException("Неверное имя плагина.");
			string rel;
			// A listed plugin missing from every root aborts the capture instead of being skipped.
			if (!found.TryGetValue(n, out rel)) throw new FileNotFoundException("Не найден активный плагин: " + n);
			source.paths[n] = rel;
			FileInfo fi = new FileInfo(FileTransaction.Within(root, rel));
			// Each line records the lowercased name and path plus size and UTC write ticks, so
			// touching or resizing a plugin changes the stamp.
			stat.Append('\n').Append(n.ToLowerInvariant()).Append('|').Append(rel.ToLowerInvariant()).Append('|').Append(fi.Length).Append('|').Append(fi.LastWriteTimeUtc.Ticks);
		}
		source.stamp = Maintenance.Hash(Encoding.UTF8.GetBytes(stat.ToString()));
		if (resources) {
			var entries = new List<string>();
			foreach (string rel in roots) {
				if (cancel != null) cancel();
				if (progress != null) progress("Проверяем ресурсы: " + Path.GetFileName(rel));
				string dir = FileTransaction.Within(root, rel);
				if (!Directory.Exists(dir)) continue;
				// Covers top-level `.bsa` files plus everything under `meshes` and `textures`; the
				// extension filter below keeps only `.nif`, `.dds` and `.bsa`.
				IEnumerable<string> files = Directory.EnumerateFiles(dir, "*.bsa", SearchOption.TopDirectoryOnly);
				foreach (string dataDir in new[]{"meshes", "textures"}) {
					string data = Path.Combine(dir, dataDir);
					if (Directory.Exists(data)) files = files.Concat(Directory.EnumerateFiles(data, "*", SearchOption.AllDirectories));
				}
				foreach (string file in files) {
					if (cancel != null) cancel();
					var fi = new FileInfo(file);
					if (!fi.Extension.Equals(".nif", StringComparison.OrdinalIgnoreCase) && !fi.Extension.Equals(".dds", StringComparison.OrdinalIgnoreCase) &&
						!fi.Extension.Equals(".bsa", StringComparison.OrdinalIgnoreCase)) continue;
					entries.Add(rel + "/" + file.Substring(dir.Length + 1).ToLowerInvariant() + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks);
				}
			}
			// Ordinal sorting makes the hash independent of directory enumeration order.
			entries.Sort(StringComparer.Ordinal);
			source.resources = Maintenance.Hash(Encoding.UTF8.GetBytes(string.Join("\n", entries)));
		}
		return source;
	}

	public static CatalogStatus Inspect(string root, string profile, bool full) {
		CatalogSnapshot snap = Read(root, profile);
		// A damaged catalog is reported before `Capture`, so no disk scan happens.
		if (snap.warning != null) return new CatalogStatus { stale = true, title = "Каталог требует восстановления", detail = snap.warning };
		CatalogSource source = Capture(root, profile, full);
		if (snap.manifest == null) return new CatalogStatus { stale = true, title = "Доступен встроенный каталог",
			detail = "Обнови каталог, чтобы проверить текущие моды и включить наблюдение за их изменениями." };
		bool runtimeChanged = !CatalogModelCache.RuntimeCompatible(snap.manifest, PreviewRuntime.Fingerprint(root));
		// Resources are compared only when `full` is set, because only then does `Capture` compute
		// them.
		bool stale = runtimeChanged || source.stamp != snap.manifest.source.stamp || (full && source.resources != snap.manifest.source.resources);
		return new CatalogStatus {
			stale = stale,
			title = runtimeChanged ? "Компоненты примерочной изменились" : stale ? "Моды или ресурсы изменились" : "Каталог соответствует установленным файлам",
			detail = stale ? "Обнови каталог одежды и причёсок перед применением нового образа." :
				"Последняя проверка: " + snap.manifest.created + ". Предметов: " + snap.manifest.items + "; моделей: " + snap.manifest.models + ". Проверка файлов не заменяет примерку в игре."
		};
	}

	public static void Publish(string root, string profile, string generation, CatalogManifest manifest, Action guard = null) {
		string folder = Folder(root, profile), dir = Generation(folder, generation), pointer = Path.Combine(folder, "current.json");
		// Every file is verified before anything is written, so an incomplete generation leaves
		// the pointer untouched.
		foreach (string f in Files) if (!manifest.hashes.ContainsKey(f) || Maintenance.HashFile(Path.Combine(dir,f)) != manifest.hashes[f])
			throw new InvalidDataException("Неполный каталог.");
		// `guard` runs before and after the manifest write and can abort publication only by
		// throwing.
		if (guard != null) guard();
		CatalogPointer previous = null;
		if (File.Exists(pointer)) {
			string pointerText = File.ReadAllText(pointer);
			try {
				previous = Json().Deserialize<CatalogPointer>(pointerText);
				if (previous == null) throw new InvalidDataException("Пустой указатель каталога.");
				Generation(folder, previous.generation);
			} catch (Exception ex) {
				// An unreadable pointer is kept in a uniquely named `damaged-pointer` file and
				// publication continues without a previous generation; read errors before the
				// `try` propagate.
				if (!(ex is ArgumentException) && !(ex is InvalidOperationException) && !(ex is InvalidDataException)) throw;
				Atomic(Path.Combine(folder, "damaged-pointer-" + Guid.NewGuid().ToString("N") + ".json"), pointerText);
				previous = null;
			}
		}
		// The manifest is written before the pointer, so the pointer never names a generation
		// without a manifest.
		Atomic(Path.Combine(dir, "manifest.json"), Json().Serialize(manifest));
		if (guard != null) guard();
		Atomic(pointer, Json().Serialize(new CatalogPointer { generation = generation, previous = previous == null ? null : previous.generation }));
		// Clears the cache so the next `Read` reloads even if the pointer text repeats.
		Invalidate();
	}
}
