/*
 * Rewrites the two sort-state entries of a userdata JSON file so that a recognised default column
 * layout (Plugin, EditorID, None) becomes Name, Plugin, None, while every other byte of the file
 * stays as it was. Transform reads the text twice: FileTransaction.Json checks types and values,
 * and the Members scanner finds the exact character span of each top-level value, so only those
 * spans are spliced. KnownState decides whether an existing state is one of the defaults, and
 * anything else is left alone. Allowed accepts a before/after pair only when the after is exactly
 * Transform(before) and differs from it. The test class calls Transform directly, then runs
 * planning, commit, restore and recovery on generated installation fixtures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;

internal static class ModexDisplayCompatibility {
	/// <summary>
	/// Relative path of the userdata file inside a mod or overwrite folder; the tests prefix it
	/// with the overwrite directory or the base mod folder.
	/// </summary>
	internal const string UserData = "Interface/Modex/user/userdata.json";

	/// <summary>
	/// Given the index of an opening quote, returns the index just past the matching closing quote,
	/// stepping over each backslash-escaped character. For the text "a\"b" starting at 0, the
	/// backslash at 2 skips index 3, the quote at 5 closes, and 6 is returned; an unterminated
	/// string throws FormatException.
	/// </summary>
	static int StringEnd(string text, int start) {
		for (int i = start + 1; i < text.Length; i++) {
			if (text[i] == '\\') i++;
			else if (text[i] == '"') return i + 1;
		}
		throw new FormatException();
	}

	/// <summary>
	/// Scans the top level of a JSON object and records, for each member, its decoded key and the
	/// span of its raw value, without interpreting the value. A structural surprise throws
	/// FormatException, and reading past the end can throw IndexOutOfRangeException; Transform
	/// catches both and returns its input.
	/// </summary>
	static List<Member> Members(string text) {
		List<Member> results = new List<Member>();
		int i = 0;
		while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
		// The first non-space character must be the opening brace, and i moves past it.
		if (i >= text.Length || text[i++] != '{') throw new FormatException();
		while (true) {
			while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
			if (i >= text.Length) throw new FormatException();
			// A closing brace where a key would start ends the object; for "{}" this returns an
			// empty list.
			if (text[i] == '}') return results;
			if (text[i] != '"') throw new FormatException();
			int end = StringEnd(text, i);
			// The raw quoted key, escapes included, is decoded by the serializer so keys compare
			// by value, not by spelling.
			string key = FileTransaction.Json.Deserialize<string>(text.Substring(i, end - i));
			i = end;
			while (char.IsWhiteSpace(text[i])) i++;
			if (text[i++] != ':') throw new FormatException();
			while (char.IsWhiteSpace(text[i])) i++;
			int start = i;
			int depth = 0;
			// Walks the value until a comma or closing bracket at depth zero. For
			// {"a":[1,2],"b":3} the comma inside [1,2] is at depth 1 and ignored, and the value of
			// a ends at the next comma.
			for (; i < text.Length; i++) {
				char ch = text[i];
				// Strings are jumped over whole so brackets or commas inside them are not counted;
				// subtracting one lets the loop's increment land just past the closing quote.
				if (ch == '"') { i = StringEnd(text, i) - 1; continue; }
				if (ch == '[' || ch == '{') depth++;
				else if (ch == ']' || ch == '}') { if (depth == 0) break; depth--; }
				else if (ch == ',' && depth == 0) break;
			}
			// End excludes trailing whitespace, so a replacement keeps the line break before the
			// next member.
			int valueEnd = i;
			while (valueEnd > start && char.IsWhiteSpace(text[valueEnd - 1])) valueEnd--;
			results.Add(new Member { Key = key, Start = start, End = valueEnd });
			if (i >= text.Length) throw new FormatException();
			if (text[i] == '}') return results;
			if (text[i++] != ',') throw new FormatException();
		}
	}

	/// <summary>
	/// Decides whether a parsed sort state is exactly one of the two default shapes, checking both
	/// the dictionary and its raw text. A state without Columns qualifies only if its sort
	/// properties are absent or "None" and it has no current-sort fields; a state with Columns
	/// qualifies only if the list is Plugin, EditorID, None at columns 0, 1 and 2.
	/// </summary>
	static bool KnownState(Dictionary<string, object> state, string raw) {
		object value;
		IList columns;
		Dictionary<string, object> column;
		// A differing raw member count means the raw text holds members the parsed dictionary does
		// not show, so the state is refused.
		if (Members(raw).Count != state.Count)
			return false;
		string[] fields = new string[] { "Columns", "CurrentSortColumn", "CurrentSortProperty", "PrimarySortProperty", "SecondarySortProperty", "Ascending", "UsePrimary" };
		// Any key outside the known set marks the state as customised.
		if (state.Keys.Any(delegate (string key) { return !fields.Contains(key); }))
			return false;
		// Type checks come first, so the later string cast on the sort properties cannot fail.
		foreach (string name in new string[] { "Ascending", "UsePrimary" })
			if (state.TryGetValue(name, out value) && !(value is bool)) return false;
		foreach (string name in new string[] { "PrimarySortProperty", "SecondarySortProperty", "CurrentSortProperty" })
			if (state.TryGetValue(name, out value) && !(value is string)) return false;
		if (state.TryGetValue("CurrentSortColumn", out value) && !(value is int)) return false;
		// Legacy shape: the current-sort fields must be absent, and each sort property present
		// must be "None".
		if (!state.TryGetValue("Columns", out value)) {
			if (state.ContainsKey("CurrentSortColumn") || state.ContainsKey("CurrentSortProperty"))
				return false;
			return new string[] { "PrimarySortProperty", "SecondarySortProperty" }.All(
				delegate (string k) { return !state.ContainsKey(k) || (string)state[k] == "None"; });
		}
		// A non-list, or a list of another length such as the empty list, is not a default.
		columns = value as IList;
		if (columns == null || columns.Count != 3)
			return false;
		string[] names = new string[] { "Plugin", "EditorID", "None" };
		// Each entry must have exactly the two keys, with Column equal to its index and the
		// expected property name.
		for (int i = 0; i < 3; i++) {
			column = columns[i] as Dictionary<string, object>;
			if (column == null || column.Count != 2 || !column.TryGetValue("Column", out value)
				|| !(value is int) || (int)value != i || !column.TryGetValue("Property", out value)
				|| !(value is string) || (string)value != names[i])
				return false;
		}
		// The raw text must also hold exactly three Column and three Property keys, so extra
		// occurrences that the parsed dictionaries would not show still cause a refusal.
		if (Regex.Matches(raw, "\"Column\"\\s*:").Count != 3
			|| Regex.Matches(raw, "\"Property\"\\s*:").Count != 3)
			return false;
		return true;
	}

	/// <summary>
	/// Returns the migrated bytes, or the same input array when nothing applies or anything fails.
	/// Input over 1048576 bytes is returned before any decoding, and a null input stands for a
	/// missing file and yields an object holding only the two sort states.
	/// </summary>
	internal static byte[] Transform(byte[] input) {
		if (input != null && input.Length > 1048576)
			return input;
		try {
			// The decoder throws on invalid UTF-8; that error is an ArgumentException caught
			// below, so bytes such as 255, 254, 123 come back unchanged.
			string text = input == null ? "{}" : new UTF8Encoding(false, true).GetString(input);
			// A leading BOM is stripped for parsing and put back on output, so the output keeps
			// the input's first three bytes.
			bool bom = text.StartsWith("\uFEFF", StringComparison.Ordinal);
			string body = bom ? text.Substring(1) : text;
			var root = FileTransaction.Json.DeserializeObject(body) as Dictionary<string, object>;
			if (root == null) return input;
			List<Member> members = Members(body);
			// The raw scan and the parsed dictionary must agree on the member count before any
			// span is trusted.
			if (members.Count != root.Count) return input;
			List<Tuple<int, int, string>> edits = new List<Tuple<int, int, string>>();
			List<string> appended = new List<string>();
			foreach (string key in new string[] { "AddItem::SortState", "Inventory::SortState" }) {
				// SingleOrDefault gives null when the key is absent and throws
				// InvalidOperationException when it appears more than once, which is caught below.
				Member member = members.SingleOrDefault(delegate (Member m) { return m.Key == key; });
				object value;
				Dictionary<string, object> state;
				if (root.TryGetValue(key, out value)) {
					state = value as Dictionary<string, object>;
					// A value that is not an object, such as null or an array, is left as it is.
					if (state == null) continue;
					if (!KnownState(state, body.Substring(member.Start, member.End - member.Start)))
						continue;
				} else {
					state = new Dictionary<string, object>();
				}
				// Only Columns is replaced; other fields such as the sort direction or legacy sort
				// properties are carried into the serialized state.
				state["Columns"] = new[] {
					new { Column = 0, Property = "Name" }, new { Column = 1, Property = "Plugin" },
					new { Column = 2, Property = "None" } };
				// The whole state is re-serialized compactly, so spacing inside this value is not
				// kept, while text outside the span is.
				string serialized = FileTransaction.Json.Serialize(state);
				if (member == null)
					appended.Add(FileTransaction.Json.Serialize(key) + ":" + serialized);
				else
					edits.Add(Tuple.Create(member.Start, member.End, serialized));
			}
			// Returning the original array when no edit is planned keeps Transform idempotent:
			// after a migration Columns starts with Name, KnownState refuses it, and a second call
			// changes nothing.
			if (edits.Count == 0 && appended.Count == 0) return input;
			if (appended.Count > 0) {
				// New members go just before the last closing brace, with a leading comma only
				// when the object already has members. For null input the body "{}" has its brace
				// at 1, giving {"AddItem::SortState":{...},"Inventory::SortState":{...}}.
				int close = body.LastIndexOf('}');
				edits.Add(Tuple.Create(close, close,
					(members.Count > 0 ? "," : "") + string.Join(",", appended)));
			}
			// Splices run from the highest start down, so earlier offsets stay valid after a
			// replacement changes the length.
			foreach (var edit in edits.OrderByDescending(delegate (Tuple<int, int, string> c) { return c.Item1; }))
				body = body.Substring(0, edit.Item1) + edit.Item3 + body.Substring(edit.Item2);
			// GetBytes writes no preamble, so the BOM appears only when it is prepended here.
			return new UTF8Encoding(false).GetBytes((bom ? "\uFEFF" : "") + body);
		} catch (ArgumentException) {
			return input;
		} catch (InvalidOperationException) {
			return input;
		} catch (FormatException) {
			return input;
		} catch (IndexOutOfRangeException) {
			return input;
		}
	}

	/// <summary>
	/// Accepts a proposed after-image only when it differs from before and equals what Transform
	/// produces from before; a change to any other value, or a no-op, is refused.
	/// </summary>
	internal static bool Allowed(byte[] before, byte[] after) {
		return after != null && !FileTransaction.Equal(before, after)
			&& FileTransaction.Equal(Transform(before), after);
	}

	/// <summary>
	/// Start and End index the BOM-stripped body; End is exclusive.
	/// </summary>
	sealed class Member { internal string Key; internal int Start; internal int End; }
}

/// <summary>
/// Self-test driven by a request file; each failed Check throws, so the report is written only
/// after every check has passed.
/// </summary>
internal static class ModexDisplayCompatibilityTests {
	const string Base = "MO2/mods/Modex - A Mod Explorer Menu -/";
	const string Profile = "WELBELIO";
	const string Over = "MO2/overwrite/";
	/// <summary>
	/// The default column list that KnownState recognises.
	/// </summary>
	const string Columns = "[{\"Column\":0,\"Property\":\"Plugin\"},{\"Column\":1,\"Property\":\"EditorID\"},{\"Column\":2,\"Property\":\"None\"}]";
	/// <summary>
	/// Default state with columns and no current sort, expected to be migrated.
	/// </summary>
	const string Fallback = "{\"Columns\":[{\"Column\":0,\"Property\":\"Plugin\"},{\"Column\":1,\"Property\":\"EditorID\"},{\"Column\":2,\"Property\":\"None\"}],\"CurrentSortColumn\":-1,\"CurrentSortProperty\":\"None\",\"Ascending\":false}";
	/// <summary>
	/// Legacy default state without Columns, also expected to be migrated.
	/// </summary>
	const string Legacy = "{\"PrimarySortProperty\":\"None\",\"SecondarySortProperty\":\"None\",\"Ascending\":false,\"UsePrimary\":false}";
	/// <summary>
	/// Unrelated members with escaped quotes, backslashes, non-ASCII text, uneven spacing and a
	/// trailing-zero number; the tests require this text to survive byte for byte.
	/// </summary>
	const string Personal = "\"favourites\" : [ \"IronSword\", {\"name\":\"меч\\\"}\\\\\"} ], \"recent\" : { \"a\":1.2500 }, \"Actor::SortState\":{\"Columns\":[]}, \"AddItem::FilterState\":{\"Weapons\":true}, \"AddItem::ShowEditorID\":false";
	static int checks;

	/// <summary>
	/// Builds a document with CRLF breaks, the personal members first and the two sort states last,
	/// so the inventory state is the final member before the closing brace.
	/// </summary>
	static string Document(string add, string inv) {
		return "{\r\n" + Personal + ",\r\n\"AddItem::SortState\":" + add + ",\r\n\"Inventory::SortState\":" + inv + "\r\n}";
	}

	static void Check(bool value, string message) {
		checks++;
		if (!value) throw new Exception(message);
	}

	/// <summary>
	/// Expects the action to throw IOException; other exception types propagate, and no exception
	/// at all fails the run.
	/// </summary>
	static void Reject(Action action, string message) {
		try { action(); } catch (IOException) { checks++; return; }
		throw new Exception("Accepted: " + message);
	}

	static string At(string root, string path) {
		return DistributionProtocol.SafePath(root, path, true);
	}

	static void Put(string root, string path, byte[] value) {
		FileTransaction.Write(At(root, path), value);
	}

	static void Text(string root, string path, string value) {
		Put(root, path, FileTransaction.Bytes(value));
	}

	static byte[] Read(string root, string path) {
		return FileTransaction.Read(At(root, path));
	}

	static Dictionary<string, object> Data(byte[] value) {
		return FileTransaction.Json.Deserialize<Dictionary<string, object>>(FileTransaction.Decode(value).TrimStart('\uFEFF'));
	}

	static Dictionary<string, object> State(byte[] value, string key) {
		return (Dictionary<string, object>)Data(value)[key + "::SortState"];
	}

	/// <summary>
	/// Asserts the state's Columns are Name, Plugin, None in that order.
	/// </summary>
	static void Names(byte[] value, string key) {
		IList columns = (IList)State(value, key)["Columns"];
		Check(columns.Count == 3 && new string[] { "Name", "Plugin", "None" }.Select(
			delegate (string p, int i) { return p == (string)((Dictionary<string, object>)columns[i])["Property"]; }
		).All(delegate (bool x) { return x; }), "Wrong name columns for " + key);
	}

	/// <summary>
	/// Creates a fresh installation tree under work: the DLL in the base mod folder, an ini and a
	/// managed-profile note naming the same profile, mod and plugin lists on two sides with Player
	/// Output listed before the base mod, a settings file, default filter files, and an overwrite
	/// userdata holding the default state for both keys.
	/// </summary>
	static string Fixture(string work, string name, byte[] dll, string version) {
		string root = Path.Combine(work, name);
		Directory.CreateDirectory(root);
		Put(root, Base + "SKSE/Plugins/Modex.dll", dll);
		Text(root, "MO2/ModOrganizer.ini", "[General]\nselected_profile=WELBELIO\n");
		Text(root, "_CodexNotes/managed-profile.json", "{\"Format\":1,\"Name\":\"WELBELIO\"}");
		foreach (string side in new string[] { "IxleZo/Defaults/Profile/", "MO2/profiles/WELBELIO/" }) {
			Text(root, side + "modlist.txt", "+Player Output\n+Modex - A Mod Explorer Menu -\n");
			Text(root, side + "plugins.txt", "*Skyrim.esm\n");
			Text(root, side + "loadorder.txt", "Skyrim.esm\n");
		}
		Text(root, "MO2/overwrite/Interface/Modex/user/settings.json", "{\"Open Menu Keybind\":40,\"Language\":\"russian\",\"Modex Theme\":\"personal\"}");
		string[] files = new string[] { "Interface/Modex/user/filters/additem.json",
			"Interface/Modex/user/filters/actor.json", "Interface/Modex/user/filters/outfit.json",
			"Interface/Modex/user/filters/teleport.json" };
		// The two extra filter files are written only when version equals the hash that Run
		// requires for the new DLL.
		if (version == "bdca47f63131972a0767bf1f6be44084dc4e85dca04f6811e83822759086f5a4")
			files = files.Concat(new string[] { "Interface/Modex/user/filters/object.json",
				"Interface/Modex/user/filters/spell.json" }).ToArray();
		foreach (string file in files) Put(root, Base + file, ModexCompatibility.DefaultFilter(file, version));
		Text(root, "MO2/overwrite/Interface/Modex/user/userdata.json", Document(Fallback, Fallback));
		return root;
	}

	/// <summary>
	/// Request keys used are Root, NewDll, OldDll and Report.
	/// </summary>
	public static void Run(string requestPath) {
		var request = DistributionProtocol.Json.Deserialize<Dictionary<string, string>>(File.ReadAllText(requestPath));
		// The work root must lie under a fixed test-installations directory and must not exist
		// yet, so fixtures always go into a new folder.
		string work = Path.GetFullPath(request["Root"]), safeRoot = Path.GetFullPath("F:\\VelrelixWorkspace\\TestInstallations") + Path.DirectorySeparatorChar;
		if (!work.StartsWith(safeRoot, StringComparison.OrdinalIgnoreCase)
				|| Directory.Exists(work) || File.Exists(work))
			throw new IOException("Unsafe or reused display fixture root");
		Directory.CreateDirectory(work);
		byte[] next = File.ReadAllBytes(request["NewDll"]), old = File.ReadAllBytes(request["OldDll"]);
		// Both DLLs must match fixed hashes, since planning is expected to behave differently for
		// each.
		Check(DistributionProtocol.Hash(next) == "bdca47f63131972a0767bf1f6be44084dc4e85dca04f6811e83822759086f5a4"
			&& DistributionProtocol.Hash(old) == "22ba9ebe8b2f800cdce54f9277d4d6e02bc01e7f52ea867558c28d4642e1fead",
			"Wrong fixture DLLs");
		// One Columns default and one legacy default, so both migration paths are checked in a
		// single call.
		byte[] before = FileTransaction.Bytes(Document(Fallback, Legacy));
		byte[] transformed = ModexDisplayCompatibility.Transform(before);
		Names(transformed, "AddItem");
		Names(transformed, "Inventory");
		// The personal text must appear unchanged in the output, showing that only the sort-state
		// spans were rewritten.
		Check(FileTransaction.Decode(transformed).Contains(Personal), "Unrelated raw personal values reformatted or changed");
		Check((string)State(transformed, "AddItem")["CurrentSortProperty"] == "None"
			&& (int)State(transformed, "AddItem")["CurrentSortColumn"] == -1
			&& !(bool)State(transformed, "AddItem")["Ascending"], "Existing sort selection changed");
		Check((string)State(transformed, "Inventory")["PrimarySortProperty"] == "None"
			&& !(bool)State(transformed, "Inventory")["UsePrimary"]
			&& !State(transformed, "Inventory").ContainsKey("CurrentSortProperty"), "Legacy sorting changed");
		Check(FileTransaction.Equal(transformed, ModexDisplayCompatibility.Transform(transformed)), "Migration not idempotent");
		Check(ModexDisplayCompatibility.Allowed(before, transformed), "Pure dynamic transition rejected");
		// An after-image that also changes an unrelated value must be refused.
		Check(!ModexDisplayCompatibility.Allowed(before, FileTransaction.Bytes(FileTransaction.Decode(transformed).Replace("IronSword", "changed"))), "Unrelated data change accepted");
		byte[] bom = FileTransaction.Bytes("\uFEFF" + Document(Fallback, Fallback));
		Check(ModexDisplayCompatibility.Transform(bom).Take(3).SequenceEqual(new byte[] { 239, 187, 191 }), "BOM lost");
		byte[] created = ModexDisplayCompatibility.Transform(null);
		Names(created, "AddItem"); Names(created, "Inventory");
		// Creating from null must produce only the two sort-state keys.
		Check(Data(created).Count == 2, "Creation includes unrelated defaults");
		// Each of these states differs from the defaults or is not an object, and each must come
		// back byte-identical.
		foreach (string custom in new string[] {
				"{\"PrimarySortProperty\":\"Weight\",\"SecondarySortProperty\":\"Value\",\"Ascending\":false}",
				"{\"Columns\":[]}", "{\"Columns\":" + Columns.Replace("EditorID", "Value") + "}",
				"{\"Columns\":[{\"Column\":0,\"Property\":\"Plugin\"},{\"Column\":1,\"Property\":\"EditorID\"},{\"Column\":2,\"Property\":\"None\"}],\"personal\":true}",
				"null", "[]", "{\"Columns\":[{\"Column\":0,\"Property\":\"Plugin\"},{\"Column\":1,\"Property\":\"EditorID\"},{\"Column\":2,\"Property\":\"None\"}],\"Ascending\":\"no\"}",
				"{\"Columns\":[{\"Column\":0,\"Property\":\"Plugin\"},{\"Column\":1,\"Property\":\"EditorID\"},{\"Column\":2,\"Property\":\"None\"}],\"Columns\":[{\"Column\":0,\"Property\":\"Plugin\"},{\"Column\":1,\"Property\":\"EditorID\"},{\"Column\":2,\"Property\":\"None\"}]}",
				"{\"CurrentSortProperty\":\"Name\"}"}) {
			byte[] value = FileTransaction.Bytes(Document(custom, custom));
			Check(FileTransaction.Equal(value, ModexDisplayCompatibility.Transform(value)), "Custom or invalid state rewritten");
		}
		// Malformed roots, duplicate root keys and a text one byte over the size cap must all be
		// returned unchanged.
		string[] roots = new string[] { "{broken}", "[]", "null", "", "{} {}", "{\"x\":1,\"x\":2}", new string(' ', 1048577) };
		for (int i = 0; i < roots.Length; i++) {
			byte[] value = FileTransaction.Bytes(roots[i]);
			Check(FileTransaction.Equal(value, ModexDisplayCompatibility.Transform(value)), "Malformed/oversized root rewritten");
		}
		byte[] invalid = new byte[]{255, 254, 123};
		Check(FileTransaction.Equal(invalid, ModexDisplayCompatibility.Transform(invalid)), "Invalid UTF8 rewritten");

		// Planning must produce one change for the overwrite userdata without writing it;
		// committing migrates it, leaves settings untouched and makes a second plan empty, and
		// restore must bring back the exact original bytes.
		string store = Fixture(work, "actual-new", next, "bdca47f63131972a0767bf1f6be44084dc4e85dca04f6811e83822759086f5a4"), data = Over + ModexDisplayCompatibility.UserData;
		byte[] vanilla = Read(store, data), settings = Read(store, "MO2/overwrite/Interface/Modex/user/settings.json");
		FileChange[] plan = ModexCompatibility.Plan(store, null);
		Check(plan.Length == 1 && plan[0].Path == data, "Wrong winner or extra files migrated");
		Check(FileTransaction.Equal(Read(store, data), vanilla), "Planning mutated userdata");
		DistributionSetupJournal.CommitPost(store, plan);
		Names(Read(store, data), "AddItem"); Names(Read(store, data), "Inventory");
		Check(FileTransaction.Equal(settings, Read(store, "MO2/overwrite/Interface/Modex/user/settings.json")), "Language/hotkey/settings touched");
		Check(ModexCompatibility.Plan(store, null).Length == 0, "Second plan not empty");
		DistributionSetupJournal.Restore(store);
		Check(FileTransaction.Equal(vanilla, Read(store, data)), "Rollback not byte-exact");
		// An after-image altering an unrelated value must be rejected with IOException and must
		// not write the file.
		FileChange[] tampered = new FileChange[] { new FileChange(data, vanilla, FileTransaction.Bytes(FileTransaction.Decode(plan[0].After).Replace("IronSword", "stolen"))) };
		Reject(delegate() { DistributionSetupJournal.CommitPost(store, tampered); }, "Tampered dynamic afterimage");
		Check(FileTransaction.Equal(vanilla, Read(store, data)), "Tamper rejection wrote userdata");
		// Userdata changes to custom columns after the plan was made, so committing the earlier
		// plan must be rejected and the custom text kept.
		Text(store, data, Document("{\"Columns\":[]}", "{\"Columns\":[]}"));
		byte[] personal = Read(store, data);
		Reject(delegate() { DistributionSetupJournal.CommitPost(store, plan); }, "Concurrent personal columns");
		Check(FileTransaction.Equal(personal, Read(store, data)), "Race changed personal userdata");

		// Simulates an interruption: a journal entry in the applying state points at a file
		// already holding the after-image; recovery must restore the before bytes and a new plan
		// must again hold one change.
		string interrupted = Fixture(work, "interrupted", next, "bdca47f63131972a0767bf1f6be44084dc4e85dca04f6811e83822759086f5a4");
		FileChange[] interruptedPlan = ModexCompatibility.Plan(interrupted, null);
		FileChange step = interruptedPlan.Single();
		Text(interrupted, ".velrelix-update/post-setup/9999.json", DistributionProtocol.Json.Serialize(new DistributionSetupLog {
			State = "applying", Files = new DistributionSetupEntry[] { new DistributionSetupEntry {
				Path = step.Path, Before = Convert.ToBase64String(step.Before), After = Convert.ToBase64String(step.After) } } }));
		Put(interrupted, step.Path, step.After);
		DistributionSetupJournal.RecoverPost(interrupted);
		Check(FileTransaction.Equal(Read(interrupted, step.Path), step.Before), "Interrupted migration recovery lost personal data");
		Check(ModexCompatibility.Plan(interrupted, null).Length == 1, "Recovery not resumable");

		// With no overwrite userdata, the plan must create one in the base mod folder with a null
		// before-image, and restore must delete it.
		string missing = Fixture(work, "new-userdata", next, "bdca47f63131972a0767bf1f6be44084dc4e85dca04f6811e83822759086f5a4");
		File.Delete(At(missing, data));
		FileChange[] createdPlan = ModexCompatibility.Plan(missing, null);
		Check(createdPlan.Length == 1 && createdPlan[0].Before == null && createdPlan[0].Path == Base + ModexDisplayCompatibility.UserData, "New userdata used wrong provider");
		DistributionSetupJournal.CommitPost(missing, createdPlan); DistributionSetupJournal.Restore(missing);
		Check(Read(missing, Base + ModexDisplayCompatibility.UserData) == null, "Rollback did not remove created userdata");

		// With the overwrite copy removed, the Player Output copy must be chosen over the base mod
		// copy, and the base copy must stay as written.
		string priority = Fixture(work, "priority", next, "bdca47f63131972a0767bf1f6be44084dc4e85dca04f6811e83822759086f5a4");
		File.Delete(At(priority, data));
		string higher = "MO2/mods/Player Output/Interface/Modex/user/userdata.json";
		Text(priority, higher, Document(Fallback, Fallback));
		Text(priority, Base + ModexDisplayCompatibility.UserData, "{\"base\":true}");
		FileChange[] priorityPlan = ModexCompatibility.Plan(priority, null);
		Check(priorityPlan.Length == 1 && priorityPlan[0].Path == higher, "Higher priority userdata ignored");
		Check(FileTransaction.Decode(Read(priority, Base + ModexDisplayCompatibility.UserData)) == "{\"base\":true}", "Losing provider touched");

		// With the old DLL nothing is planned; for the new DLL, a plan made before the DLL's last
		// byte is flipped must yield nothing on replanning and be rejected at commit.
		string oldDll = Fixture(work, "old-dll", old, "22ba9ebe8b2f800cdce54f9277d4d6e02bc01e7f52ea867558c28d4642e1fead");
		Check(ModexCompatibility.Plan(oldDll, null).Length == 0, "Old 2.0 userdata migrated");
		string unknown = Fixture(work, "unknown-dll", next, "bdca47f63131972a0767bf1f6be44084dc4e85dca04f6811e83822759086f5a4");
		FileChange[] unknownPlan = ModexCompatibility.Plan(unknown, null);
		byte[] changedDll = (byte[])next.Clone(); changedDll[changedDll.Length - 1] ^= 1;
		Put(unknown, Base + "SKSE/Plugins/Modex.dll", changedDll);
		Check(ModexCompatibility.Plan(unknown, null).Length == 0, "Unknown DLL userdata migrated");
		Reject(delegate() { DistributionSetupJournal.CommitPost(unknown, unknownPlan); }, "DLL changed after planning");

		// A managed-profile note naming a different profile than the selected one must prevent any
		// plan.
		string unmanaged = Fixture(work, "unmanaged", next, "bdca47f63131972a0767bf1f6be44084dc4e85dca04f6811e83822759086f5a4");
		Text(unmanaged, "_CodexNotes/managed-profile.json", "{\"Format\":1,\"Name\":\"WELBELIO (2)\"}");
		Check(ModexCompatibility.Plan(unmanaged, null).Length == 0, "Unmanaged profile migrated");

		// Reached only when every Check and Reject passed; the report records the check count.
		File.WriteAllText(request["Report"], DistributionProtocol.Json.Serialize(new { Result = "PASS", Checks = checks,
			Root = work, RollbackVerified = true, TamperRejected = true,
			NewerProviderRejected = true, StaleOrUnknownRejected = true, ActualInstallationModified = false }));
	}
}
