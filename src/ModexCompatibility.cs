/*
 * Works out which of a mod's user settings files under Interface/Modex/user should be reset to
 * embedded defaults, and checks such resets before they are written. Paths reads ModOrganizer.ini
 * to find the mods, profiles and overwrite folders. PlanSupported then walks each managed
 * profile's modlist.txt, finds the winning copy of Dll and its known version by size and hash, and
 * proposes FileChange entries that swap empty or legacy-default filters, the theme and
 * userdata.json for verified bytes. Pending changes act as an overlay, so planning sees their
 * After bytes in place of the disk. Overlay merges a plan into a change list, AllowedChange vets
 * one change, and VerifyPending rebuilds the plan and demands an exact match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

internal static class ModexCompatibility {
	internal const string Mod = "Modex - A Mod Explorer Menu -";
	internal const string Theme = "Interface/Modex/user/themes/default.json";
	internal const string AddItem = "Interface/Modex/user/filters/additem.json";
	internal const string Actor = "Interface/Modex/user/filters/actor.json";
	internal const string Outfit = "Interface/Modex/user/filters/outfit.json";
	internal const string Teleport = "Interface/Modex/user/filters/teleport.json";
	internal const string ObjectFilter = "Interface/Modex/user/filters/object.json";
	internal const string Spell = "Interface/Modex/user/filters/spell.json";
	/// <summary>
	/// Default hash for additem.json under DllHash; Filters repeats it, and LegacyDefaultHash uses
	/// it to spot an old default under Dll302Hash.
	/// </summary>
	internal const string AddItemHash = "f81959644aee2bdbe08743e566a5dd829047769cba33b93c4d07d24688320734";
	internal const string Settings = "Interface/Modex/user/settings.json";
	internal const string Dll = "SKSE/Plugins/Modex.dll";
	internal const string DllHash = "22ba9ebe8b2f800cdce54f9277d4d6e02bc01e7f52ea867558c28d4642e1fead";
	internal const string Dll302Hash = "bdca47f63131972a0767bf1f6be44084dc4e85dca04f6811e83822759086f5a4";
	internal const string LegacyObjectHash = "ce1370f1bd940bcddae6c2177351b33245bd409c071a3374678a25e8cd052505";
	internal const string ThemeHash = "7a5b8629ca94ccf5eccfcc6af9155e51f64af6c3ff74a3a50805d7461f33d4db";
	private const string EncodedTheme = "ewoJIlNQTEFTSF9GSUxFX1BBVEgiOiAiZGF0YS9pbnRlcmZhY2Uvc3BsYXNoLnBuZyIsCgoJIk5PTkUiOiBbMCwgMCwgMCwgMF0sCgkiRVJST1IiOiBbMjE4LCA3OSwgNzksIDIwMF0sCgkiV0FSTiI6IFsyMDksIDE0NywgNzMsIDIwMF0sCgkiU1VDQ0VTUyI6IFs1MSwgMTA5LCA1NCwgMjAwXSwKCSJDT05GSVJNIjogWzkwLCAxMzgsIDkyLCAyMDBdLAoJIkRFQ0xJTkUiOiBbMjAwLCA2OSwgNjksIDIwMF0sCgoJIkZSQU1FIjogWzE1LCAxNSwgMTUsIDIyNV0sCgkiQk9SREVSIjogWzU1LCA1NSwgNTUsIDI1NV0sCgoJIlRBQkxFX0JHIjogWzE1LCAxNSwgMTUsIDIyNV0sCgkiVEFCTEVfQkdfQUxUIjogWzI1LCAyNSwgMjUsIDIyNV0sCgkiVEFCTEVfQk9SREVSIjogWzAsIDAsIDAsIDBdLAoJIlRBQkxFX1NFTEVDVEVEIjogWzI1LCAyNSwgMjUsIDIyNV0sCgkiVEFCTEVfSE9WRVIiOiBbMjAwLCAyMDAsIDIwMCwgMjU1XSwKCgkiQkciOiBbMTUsIDE1LCAxNSwgMjI1XSwKCSJCR19MSUdIVCI6IFszNSwgMzUsIDM1LCAyMjVdLAoJIlBSSU1BUlkiOiBbMjksIDEwNiwgMTI2LCAyMjVdLAoJIlNFQ09OREFSWSI6IFs3LCAxMTEsIDgxLCAyMjVdLAoKCSJURVhUIjogWzI0NSwgMjQ1LCAyNDUsIDI1NV0sCgkiVEVYVF9IRUFERVIiOiBbNjYsIDE3MiwgMjAwLCAyNTVdLAoJIlRFWFRfRElTQUJMRUQiOiBbMTU1LCAxNTUsIDE1NSwgMjU1XSwKCSJURVhUX0VOQ0hBTlRFRCI6IFsxNTcsIDIxMiwgMjI3LCAyNTVdLAoJIlRFWFRfVU5JUVVFIjogWzI1NSwgMTkzLCA3MSwgMjU1XSwKCSJURVhUX0VTU0VOVElBTCI6IFsyNTUsIDg2LCAyNTAsIDI1NV0sCgkiVEVYVF9VTklRVUVfRVNTRU5USUFMIjogWzY2LCAxNzIsIDIwMCwgMjU1XSwKCgkiU0NSRUVOX0JBQ0tHUk9VTkQiOiBbMCwgMCwgMCwgMTI1XSwKCSJXSU5ET1dfQkFDS0dST1VORCI6IFsxNSwgMTUsIDE1LCAyMjVdLAoKCSJGSUxURVJfMCI6IFsyNTUsIDEwMiwgMTAyLCAyMDBdLAoJIkZJTFRFUl8xIjogWzEwMiwgMjI0LCAxMDIsIDIwMF0sCgkiRklMVEVSXzIiOiBbMTAyLCAxNTMsIDI1NSwgMjAwXSwKCSJGSUxURVJfMyI6IFsyNTUsIDIwNCwgNzYsICAyMDBdLAoJIkZJTFRFUl80IjogWzIwNCwgMTAyLCAyNTUsIDIwMF0sCgkiRklMVEVSXzUiOiBbNzYsICAyMjQsIDIyNCwgMjAwXSwKCSJGSUxURVJfNiI6IFsyNTUsIDE1MywgNzYsICAyMDBdLAoJIkZJTFRFUl83IjogWzI1NSwgMTAyLCAxNzksIDIwMF0sCgkiRklMVEVSXzgiOiBbMTUzLCAyNTUsIDE1MywgMjAwXSwKCSJGSUxURVJfOSI6IFsxNzksIDE3OSwgMjU1LCAyMDBdLAoKCSJBUk1PIjogWzY0LCAgMTU5LCAyMjQsIDI1NV0sCgkiQUxDSCI6IFswLCAgIDE3OSwgMTc5LCAyNTVdLAoJIkFNTU8iOiBbMjA0LCAxNzksIDAsICAgMjU1XSwKCSJCT09LIjogWzE3OSwgMTAyLCA1MSwgIDI1NV0sCgkiSU5HUiI6IFs3NiwgIDE3OSwgNzYsICAyNTVdLAoJIktFWU0iOiBbMjU1LCAxNTMsIDc2LCAgMjU1XSwKCSJNSVNDIjogWzE3OSwgMTAyLCAyMDQsIDI1NV0sCgkiU0NSTCI6IFsyNTUsIDIwNCwgMTAyLCAyNTVdLAoJIldFQVAiOiBbMjU1LCA3NiwgIDc2LCAgMjU1XSwKCSJOUENfIjogWzEwMiwgMTUzLCAyNTUsIDI1NV0sCgkiVFJFRSI6IFs2NCwgIDE1OSwgMjU1LCAyNTVdLAoJIlNUQVQiOiBbMTUzLCAxMDIsIDI1NSwgMjU1XSwKCSJDT05UIjogWzIyNCwgNjQsICAxMjgsIDI1NV0sCgkiQUNUSSI6IFsyNTUsIDE1MywgNTEsICAyNTVdLAoJIkxJR0giOiBbMjU1LCAyMjQsIDY0LCAgMjU1XSwKCSJET09SIjogWzc2LCAgMjI0LCA3NiwgIDI1NV0sCgkiRlVSTiI6IFsyMDQsIDEwMiwgMjA0LCAyNTVdLAoJIk9URlQiOiBbMjU1LCAxMDIsIDE3OCwgMjU1XSwKCSJMVkxJIjogWzEwMiwgMjU1LCAxNzgsIDI1NV0KfQo=";
	/// <summary>
	/// Defaults used when the winning DLL hashes to DllHash: target path, manifest resource name,
	/// expected hash and exact byte size of the resource.
	/// </summary>
	private static readonly FilterDefault[] Filters = new FilterDefault[] {
		new FilterDefault("Interface/Modex/user/filters/additem.json", "ModexAddItemDefault.json", AddItemHash, 21466),
		new FilterDefault("Interface/Modex/user/filters/actor.json", "ModexActorDefault.json", "69fcfd8d6343f146fb897a5cc3df664ac6dec55fedc27d8135dba5f82e4f71fc", 2028),
		new FilterDefault("Interface/Modex/user/filters/outfit.json", "ModexOutfitDefault.json", "b53890723f02d648aebc09a878efb92283db0b36d89d85e31526ca80f4e8f579", 150),
		new FilterDefault("Interface/Modex/user/filters/teleport.json", "ModexTeleportDefault.json", "8856a29c146e215ca304fdd3eff9fd0b02f5820d2aba626bf072af666ea544ed", 118) };
	/// <summary>
	/// Defaults used when the winning DLL hashes to Dll302Hash; this list also includes object.json
	/// and spell.json.
	/// </summary>
	private static readonly FilterDefault[] Filters302 = new FilterDefault[] {
		new FilterDefault("Interface/Modex/user/filters/additem.json", "Modex302AddItemDefault.json", "f275e118ecf0d062a2b80fdeaa1ad5dbf2eedb68aa44026c5c697af1eb46f513", 22167),
		new FilterDefault("Interface/Modex/user/filters/actor.json", "Modex302ActorDefault.json", "3a97ced14fbee7fda044eaa890a490919a95739b7758cb05052e7ec77c7351fb", 2184),
		new FilterDefault("Interface/Modex/user/filters/outfit.json", "Modex302OutfitDefault.json", "83bf31aed247e3857d817abcb81a59cb7038c4442cf3fbc22adcc4d29ea95794", 191),
		new FilterDefault("Interface/Modex/user/filters/teleport.json", "Modex302TeleportDefault.json", "903e33dbd41640b058583f2caef6ae488d1dc406372a272f216f417c28982e9d", 170),
		new FilterDefault("Interface/Modex/user/filters/object.json", "Modex302ObjectDefault.json", "6120874e6a574cf84ac0c3c4cb888bd96f9180156cad74e9f576da4a68f8d1fc", 2426),
		new FilterDefault("Interface/Modex/user/filters/spell.json", "Modex302SpellDefault.json", "36cc6c2afc0a1fa4ebfbc2a7a0a294e76b6839928c2ec6d6ee65571def7701f7", 3846) };
	private static readonly FilterDefault Theme302 = new FilterDefault(Theme, "Modex302ThemeDefault.json", "f88bfc351d4f4d5d717d3247c185b5ce44ce34b7b4d1da6680272512d6261dd0", 2140);
	/// <summary>
	/// Decodes the embedded theme and refuses it with an IOException unless its hash equals
	/// ThemeHash, so a changed constant cannot be written out.
	/// </summary>
	internal static byte[] DefaultTheme() {
		byte[] bytes = Convert.FromBase64String(EncodedTheme);
		if (DistributionProtocol.Hash(bytes) != ThemeHash)
			throw new IOException("Повреждён исходный шаблон Modex.");
		return bytes;
	}
	internal static byte[] DefaultAddItem() { return DefaultFilter(AddItem); }
	internal static byte[] DefaultFilter(string relative) { return DefaultFilter(relative, DllHash); }
	/// <summary>
	/// Chooses the theme for a DLL version: a resource under Dll302Hash, the embedded string under
	/// DllHash, and an IOException for any other hash, including null.
	/// </summary>
	internal static byte[] DefaultTheme(string dllHash) {
		if (dllHash == Dll302Hash) return Resource(Theme302);
		if (dllHash == DllHash) return DefaultTheme();
		throw new IOException("Неизвестная версия Modex.");
	}
	private sealed class FilterDefault {
		internal readonly string Path, Resource, Hash;
		internal readonly int Size;
		internal FilterDefault(string path, string resource, string hash, int size) { Path = path; Resource = resource; Hash = hash; Size = size; }
	}
	/// <summary>
	/// Returns null for an unknown DLL hash; callers treat that as "do not touch".
	/// </summary>
	private static FilterDefault[] VersionFilters(string dllHash) {
		return dllHash == Dll302Hash ? Filters302 : dllHash == DllHash ? Filters : null;
	}
	/// <summary>
	/// Single throws if relative is not in that version's list, for example object.json under
	/// DllHash.
	/// </summary>
	internal static byte[] DefaultFilter(string relative, string dllHash) {
		FilterDefault[] filters = VersionFilters(dllHash);
		if (filters == null) throw new IOException("Неизвестная версия Modex.");
		return Resource(filters.Single(f => f.Path == relative));
	}
	/// <summary>
	/// Checks the stream length against Size before copying, so a missing or resized resource fails
	/// without being read; the copied bytes must then also match Hash.
	/// </summary>
	private static byte[] Resource(FilterDefault filter) {
		using (Stream stream = typeof(ModexCompatibility).Assembly.GetManifestResourceStream(filter.Resource)) {
			if (stream == null || stream.Length != filter.Size) throw new IOException("Нет исходного фильтра Modex.");
		using (MemoryStream memory = new MemoryStream()) {
			stream.CopyTo(memory);
			byte[] result = memory.ToArray();
			if (DistributionProtocol.Hash(result) != filter.Hash) {
				throw new IOException("Повреждён исходный фильтр Modex.");
			}
			return result;
		} }
	}
	/// <summary>
	/// Relative and AllowedChange call this and discard the result, using it only as a path check
	/// on root.
	/// </summary>
	private static string At(string root, string path) { return DistributionProtocol.SafePath(root, path, true); }
	/// <summary>
	/// The leading "/" means a bare relative path does not match; it needs a prefix such as
	/// "Data/".
	/// </summary>
	internal static bool IsThemePath(string path) {
		return path != null && path.EndsWith("/" + Theme, StringComparison.OrdinalIgnoreCase);
	}
	internal static bool IsUserDataPath(string path) {
		return path != null && path.EndsWith("/Interface/Modex/user/userdata.json", StringComparison.OrdinalIgnoreCase);
	}
	/// <summary>
	/// Covers the file names of both versions, so a path counts as a repair path whichever DLL is
	/// installed.
	/// </summary>
	internal static bool IsRepairPath(string path) {
		return IsUserDataPath(path) || IsThemePath(path) || (path != null && Filters.Concat(Filters302).Any(
			f => path.EndsWith("/" + f.Path, StringComparison.OrdinalIgnoreCase)));
	}
	/// <summary>
	/// Hashes only when the length already matches one of the two known builds.
	/// </summary>
	internal static bool KnownKeyDefaults(byte[] dll) {
		return dll != null && ((dll.Length == 2735104 && DistributionProtocol.Hash(dll) == DllHash) ||
			(dll.Length == 3197952 && DistributionProtocol.Hash(dll) == Dll302Hash));
	}
	/// <summary>
	/// Gives the hash that file had as a default under DllHash. object.json uses LegacyObjectHash
	/// because Filters has no object entry, and spell.json yields null.
	/// </summary>
	private static string LegacyDefaultHash(string relative) {
		FilterDefault filter = Filters.SingleOrDefault(f => f.Path == relative);
		return relative == Theme ? ThemeHash : relative == ObjectFilter ? LegacyObjectHash : filter == null ? null : filter.Hash;
	}
	/// <summary>
	/// Empty content is replaced for every version. Otherwise only a Dll302Hash install replaces a
	/// file whose bytes still equal the older default; for example additem.json hashing to
	/// AddItemHash is replaced under Dll302Hash but kept under DllHash.
	/// </summary>
	private static bool ReplaceDefault(byte[] input, string relative, string dllHash) {
		if (Empty(input)) return true;
		string legacyHash = LegacyDefaultHash(relative);
		return dllHash == Dll302Hash && legacyHash != null && input != null && DistributionProtocol.Hash(input) == legacyHash;
	}
	/// <summary>
	/// True only for null or for a JSON object "{}" with optional space, tab, CR or LF around it.
	/// Input over 64 KiB or invalid UTF-8 gives false; one leading BOM is stripped first.
	/// </summary>
	internal static bool Empty(byte[] data) {
		if (data == null) return true;
		if (data.Length > 65536) return false;
		try {
			return Regex.IsMatch(new UTF8Encoding(false, true).GetString(data).TrimStart('\uFEFF'), @"\A[ \t\r\n]*\{[ \t\r\n]*\}[ \t\r\n]*\z");
		} catch (DecoderFallbackException) {
			return false;
		}
	}
	/// <summary>
	/// Collects newline-joined messages for profiles or layouts that were skipped; Plan clears it
	/// at the start of every run.
	/// </summary>
	internal static string LastSkipReason { get; private set; }
	private static void Skip(string reason) {
		LastSkipReason = string.IsNullOrEmpty(LastSkipReason) ? reason : LastSkipReason + Environment.NewLine + reason;
	}
	private static string Ini(string text, string key) {
		MatchCollection matches = Regex.Matches(text, @"(?im)^[ \t]*" + Regex.Escape(key) + @"[ \t]*=[ \t]*(?<v>[^\r\n]*)");
		if (matches.Count > 1) throw new IOException("Повтор пути Mod Organizer: " + key + ". Исправление Modex остановлено.");
		string result = matches.Count == 0 ? "" : matches[0].Groups["v"].Value.Trim();
		if (result.StartsWith("@ByteArray(", StringComparison.Ordinal) && result.EndsWith(")", StringComparison.Ordinal)) result = result.Substring(11, result.Length - 12);
		else result = result.Trim('"');
		return result.Replace("\\\\", "\\").Replace('\\', '/');
	}
	/// <summary>
	/// A separate type lets Plan tell a layout outside the build folder, which it skips with a
	/// message, from other IOExceptions, which still propagate.
	/// </summary>
	private sealed class UnsupportedLayoutException : IOException {
		internal UnsupportedLayoutException(string message) : base(message) {}
	}
	/// <summary>
	/// Resolves a configured folder to a path relative to root with forward slashes. An empty value
	/// uses the fallback. %BASE_DIR% is replaced, and any other % or a leading @ is refused.
	/// Relative values resolve under root/MO2. Example: root C:\B with default settings turns
	/// "%BASE_DIR%/mods" into C:\B\MO2\mods and returns "MO2/mods".
	/// </summary>
	private static string Relative(string root, string value, string fallback, string basePath) {
		if (string.IsNullOrEmpty(value)) value = fallback;
		value = Regex.Replace(value, "%BASE_DIR%", m => basePath, RegexOptions.IgnoreCase);
		if (value.Contains("%") || value.StartsWith("@", StringComparison.Ordinal)) throw new IOException("Неизвестный путь Mod Organizer. Исправление Modex остановлено.");
		// The trailing separator stops a sibling such as C:\B2 passing the prefix test for C:\B.
		string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
		string fullPath = Path.GetFullPath(Path.IsPathRooted(value) ? value : Path.Combine(root, "MO2", value.Replace('/', Path.DirectorySeparatorChar)));
		if (!fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)) throw new UnsupportedLayoutException("Каталоги Mod Organizer находятся вне папки сборки. Автоматическое исправление Modex пропущено; при необходимости восстанови его настройки вручную в используемом менеджером каталоге. Внешние файлы не изменены.");
		string result = fullPath.Substring(fullRoot.Length).Replace('\\', '/'); At(root, result); return result;
	}
	private sealed class Layout {
		internal string Mods, Profiles, Overwrite;
	}
	/// <summary>
	/// A pending change's After bytes, even null, take the place of the disk file. A disk file's
	/// length is checked before reading so a large file is refused unread, and the bytes are
	/// checked again after reading.
	/// </summary>
	private static byte[] Read(string root, string path, Dictionary<string, FileChange> overlay, int maximum) {
		FileChange change;
		byte[] bytes;
		if (overlay != null && overlay.TryGetValue(path, out change)) bytes = change.After;
		else { string full = At(root, path); if (File.Exists(full) && new FileInfo(full).Length > maximum) throw new IOException("Слишком большой файл настроек Modex: " + path); bytes = FileTransaction.Read(full); }
		if (bytes != null && bytes.Length > maximum) throw new IOException("Слишком большой файл настроек Modex: " + path);
		return bytes;
	}
	/// <summary>
	/// With no ini the text is empty, so each folder falls back to MO2, MO2/mods, MO2/profiles and
	/// MO2/overwrite.
	/// </summary>
	private static Layout Paths(string root, Dictionary<string, FileChange> overlay = null) {
		byte[] configuration = Read(root, "MO2/ModOrganizer.ini", overlay, 1048576);
		string text = configuration == null ? "" : FileTransaction.Decode(configuration);
		string basePath = Relative(root, Ini(text, "base_directory"), ".", Path.Combine(root, "MO2"));
		string basePathFull = Path.Combine(root, basePath.Replace('/', Path.DirectorySeparatorChar));
		return new Layout { Mods = Relative(root, Ini(text, "mod_directory"), "%BASE_DIR%/mods", basePathFull),
			Profiles = Relative(root, Ini(text, "profiles_directory"), "%BASE_DIR%/profiles", basePathFull),
			Overwrite = Relative(root, Ini(text, "overwrite_directory"), "%BASE_DIR%/overwrite", basePathFull) };
	}
	/// <summary>
	/// Returns the first base, in the order given, that holds the file, or null. A pending change
	/// counts only when its After is non-null; otherwise the disk decides.
	/// </summary>
	private static string Winner(string root, string file, string[] bases, Dictionary<string, FileChange> overlay) {
		return bases.Select(b => b + "/" + file).FirstOrDefault(p => overlay != null && overlay.ContainsKey(p) ? overlay[p].After != null : File.Exists(At(root, p)));
	}
	/// <summary>
	/// Decides whether the default theme is in use. Missing or "{}" settings, or a missing "Modex
	/// Theme" key, count as default. Any other value, a non-string, or JSON that fails to parse
	/// counts as not default. DecoderFallbackException derives from ArgumentException, so invalid
	/// UTF-8 lands in the catch too.
	/// </summary>
	private static bool DefaultSelected(byte[] settings) {
		if (settings == null || Empty(settings)) return true;
		try {
			Dictionary<string, object> values = FileTransaction.Json.Deserialize<Dictionary<string, object>>(new UTF8Encoding(false, true).GetString(settings).TrimStart('\uFEFF'));
			object selected;
			return values != null && (!values.TryGetValue("Modex Theme", out selected) || (selected is string && ((string)selected).Equals("default", StringComparison.Ordinal)));
		} catch (ArgumentException) { return false; }
	}
	/// <summary>
	/// Only UnsupportedLayoutException is turned into an empty plan; every other failure reaches
	/// the caller.
	/// </summary>
	internal static FileChange[] Plan(string root, IEnumerable<FileChange> pending = null) {
		LastSkipReason = null;
		try { return PlanSupported(root, pending); } catch (UnsupportedLayoutException exception) { Skip(exception.Message); return new FileChange[0]; }
	}
	private static FileChange[] PlanSupported(string root, IEnumerable<FileChange> pending) {
		// ToDictionary throws if two pending changes share a path in any casing.
		Dictionary<string, FileChange> map = (pending ?? new FileChange[0]).ToDictionary(c => c.Path, StringComparer.OrdinalIgnoreCase);
		Layout layout = Paths(root, map);
		string profiles = At(root, layout.Profiles); if (!Directory.Exists(profiles)) return new FileChange[0];
		string[] directories = Directory.GetDirectories(profiles); if (directories.Length > 2500) throw new IOException("Слишком много профилей для исправления Modex.");
		Dictionary<string, FileChange> result = new Dictionary<string, FileChange>(StringComparer.OrdinalIgnoreCase);
		Dictionary<string, string> dllVersions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		foreach (string directory in directories) {
			string profile = Path.GetFileName(directory);
			// Profiles with an invalid name or not managed by ProfilePolicy are left alone without
			// a skip reason.
			if (!DistributionProfiles.ValidName(profile) || !ProfilePolicy.IsManagedConfiguration(root, profile)) continue;
			byte[] modlistBytes = Read(root, layout.Profiles + "/" + profile + "/modlist.txt", map, 1048576);
			if (modlistBytes == null) continue;
			string[] lines = FileTransaction.Decode(modlistBytes).Replace("\r\n", "\n").Split('\n');
			string[] trimmedLines = lines.Select(s => s.Trim()).ToArray();
			// Only "+" lines count as enabled mods; the "+" is removed to get the folder name.
			string[] names = trimmedLines.Where(s => s.StartsWith("+")).Select(s => s.Substring(1)).ToArray();
			if (!names.Contains(Mod, StringComparer.OrdinalIgnoreCase)) continue;
			// A profile is skipped with a reason when its list has more than 10000 names, an
			// invalid or duplicate name, or Mod both enabled and disabled.
			if (names.Length > 10000 || names.Any(s => !DistributionProfiles.ValidName(s)) || names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Length || trimmedLines.Contains("-" + Mod, StringComparer.OrdinalIgnoreCase)) {
				Skip("Исправление Modex пропущено для профиля «" + profile + "»: некорректный или неоднозначный список модов. Файлы этого профиля не изменены.");
				continue;
			}
			// Search order for winning files: overwrite first, then enabled mods in list order,
			// then Data.
			string[] winningBases = new[] { layout.Overwrite }.Concat(names.Select(s => layout.Mods + "/" + s)).Concat(new[] { "Data" }).ToArray();
			string winning = Winner(root, Dll, winningBases, map); if (winning == null) continue;
			string dllVersion;
			// The version is cached per winning DLL path, so profiles sharing one copy hash it
			// once.
			if (!dllVersions.TryGetValue(winning, out dllVersion)) {
				string external = At(root, winning);
				long size = File.Exists(external) ? new FileInfo(external).Length : 0;
				// The version always comes from the disk file, even when the winner was found in
				// the overlay; any other size gives null and the profile is skipped.
				dllVersion = size == 2735104 || size == 3197952 ? DistributionProtocol.FileHash(external) : null;
				dllVersions[winning] = dllVersion;
			}
			FilterDefault[] filters = VersionFilters(dllVersion); if (filters == null) continue;
			foreach (FilterDefault source in filters) {
				// With no existing copy, the file is placed beside the winning DLL. Example:
				// "MO2/mods/X/SKSE/Plugins/Modex.dll" loses its Dll suffix, giving "MO2/mods/X/"
				// plus the filter path.
				string target = Winner(root, source.Path, winningBases, map) ?? winning.Substring(0, winning.Length - Dll.Length) + source.Path;
				FileChange changeOut; byte[] bytes = null; bool automaticSize;
				// Files over 64 KiB are never replaced and are not read.
				if (map.TryGetValue(target, out changeOut)) { bytes = changeOut.After; automaticSize = bytes == null || bytes.Length <= 65536; }
				else { string external = At(root, target); automaticSize = !File.Exists(external) || new FileInfo(external).Length <= 65536L; if (automaticSize) bytes = FileTransaction.Read(external); }
				if (!automaticSize || !ReplaceDefault(bytes, source.Path, dllVersion)) continue;
				// Keeps a pending change's Before, so the merged change still records the disk
				// state before any pending edit.
				result[target] = new FileChange(target, changeOut == null ? bytes : changeOut.Before, Resource(source));
			}
			// userdata.json is rewritten only under Dll302Hash, and only when Transform changes
			// it; it may be up to 1 MiB.
			if (dllVersion == Dll302Hash) {
				string userData = Winner(root, "Interface/Modex/user/userdata.json", winningBases, map) ??
					winning.Substring(0, winning.Length - Dll.Length) + "Interface/Modex/user/userdata.json";
				FileChange userChange; byte[] userBytes = null; bool userSize;
				if (map.TryGetValue(userData, out userChange)) { userBytes = userChange.After; userSize = userBytes == null || userBytes.Length <= 1048576; }
				else { string external = At(root, userData); userSize = !File.Exists(external) || new FileInfo(external).Length <= 1048576L; if (userSize) userBytes = FileTransaction.Read(external); }
				if (userSize) {
					byte[] repaired = ModexDisplayCompatibility.Transform(userBytes);
					if (!FileTransaction.Equal(userBytes, repaired)) result[userData] = new FileChange(userData, userChange == null ? userBytes : userChange.Before, repaired);
				}
			}
			// The theme is only reset while the settings select the default theme, so a user's own
			// theme choice is kept.
			string settings = Winner(root, Settings, winningBases, map);
			if (settings != null && !DefaultSelected(Read(root, settings, map, 1048576))) continue;
			string theme = Winner(root, Theme, winningBases, map) ?? winning.Substring(0, winning.Length - Dll.Length) + Theme;
			byte[] themeBytes = Read(root, theme, map, 1048576);
			FileChange themeChange;
			if (ReplaceDefault(themeBytes, Theme, dllVersion)) { byte[] before = map.TryGetValue(theme, out themeChange) ? themeChange.Before : themeBytes; result[theme] = new FileChange(theme, before, DefaultTheme(dllVersion)); }
		}
		// Keyed by target, so profiles that share a winner give one change; sorting makes the
		// output order repeatable.
		return result.Values.OrderBy(c => c.Path, StringComparer.OrdinalIgnoreCase).ToArray();
	}
	/// <summary>
	/// Each planned change replaces any pending change on the same path, ignoring case.
	/// </summary>
	internal static void Overlay(string root, List<FileChange> changes) { FileChange[] planned = Plan(root, changes); foreach (FileChange change in planned) { FileChange captured = change; changes.RemoveAll(p => p.Path.Equals(captured.Path, StringComparison.OrdinalIgnoreCase)); changes.Add(change); } }
	/// <summary>
	/// Accepts a change only when it matches what planning could produce. After must be the default
	/// for the DllHash or Dll302Hash build, or an accepted userdata transform. Before must be
	/// replaceable for that build. The path must sit in Data, in overwrite, or directly in one mod
	/// folder.
	/// </summary>
	internal static bool AllowedChange(string root, string path, byte[] before, byte[] after, IEnumerable<FileChange> pending = null) {
		if (!IsRepairPath(path) || after == null) return false;
		string relative = IsUserDataPath(path) ? "Interface/Modex/user/userdata.json" :
			IsThemePath(path) ? Theme :
			Filters.Concat(Filters302).First(
				f => path.EndsWith("/" + f.Path, StringComparison.OrdinalIgnoreCase)).Path;
		string afterHash = DistributionProtocol.Hash(after);
		bool exact = IsUserDataPath(path) ? ModexDisplayCompatibility.Allowed(before, after) :
			new[] { DllHash, Dll302Hash }.Any(delegate(string version) {
				FilterDefault source = VersionFilters(version).SingleOrDefault(
					f => f.Path == relative);
				string expected = relative == Theme ? version == DllHash ? ThemeHash : Theme302.Hash :
					source == null ? null : source.Hash;
				return afterHash == expected && ReplaceDefault(before, relative, version);
			}); if (!exact) return false;
		At(root, path); Layout layout = Paths(root, (pending ?? new FileChange[0]).ToDictionary(c => c.Path, StringComparer.OrdinalIgnoreCase));
		if (path.Equals("Data/" + relative, StringComparison.OrdinalIgnoreCase) || path.Equals(layout.Overwrite + "/" + relative, StringComparison.OrdinalIgnoreCase)) return true;
		string mods = layout.Mods + "/", suffix = "/" + relative;
		if (!path.StartsWith(mods, StringComparison.OrdinalIgnoreCase)) return false;
		// Takes the part between the mods folder and the suffix. For
		// "MO2/mods/Foo/Interface/Modex/user/filters/actor.json" this gives "Foo"; a nested folder
		// contains "/" and is refused.
		string modFolder = path.Substring(mods.Length, path.Length - mods.Length - suffix.Length);
		return DistributionProfiles.ValidName(modFolder) && modFolder.IndexOf('/') < 0;
	}
	/// <summary>
	/// Repair entries must equal, in both Before and After, a fresh plan built from the other
	/// entries. Any drift on disk since planning throws so the user retries; running Plan also
	/// clears LastSkipReason.
	/// </summary>
	internal static void VerifyPending(string root, IEnumerable<FileChange> source) {
		FileChange[] changes = source.ToArray(), repair = changes.Where(c => IsRepairPath(c.Path)).ToArray();
		if (repair.Length == 0) return;
		var plan = Plan(root, changes.Where(c => !IsRepairPath(c.Path))).ToDictionary(c => c.Path, StringComparer.OrdinalIgnoreCase);
		FileChange expected;
		foreach (FileChange change in repair) if (!plan.TryGetValue(change.Path, out expected) || !FileTransaction.Equal(change.Before, expected.Before) || !FileTransaction.Equal(change.After, expected.After)) throw new IOException("Настройки Modex изменились перед исправлением. Повтори действие.");
	}
}
