/*
 * Reads and rewrites the key bindings that several game mods keep in their own INI and JSON files,
 * inside a Mod Organizer layout under a root folder, for one profile. The constructor first checks
 * that the profile's mod list and Mod Organizer's folder settings are unambiguous and standard. It
 * then loads each bound file once and reads every binding into a primary key code plus any
 * modifier codes that must be kept; failures are recorded per layout, per file or per binding
 * rather than thrown. Conflicts only warns about shared keys, and Plan turns chosen codes into new
 * file contents aimed at the overwrite folder. Apply commits those contents after Validate
 * confirms that no source, mod list or destination changed since loading.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

internal sealed class ControlSettings {
    /// <summary>
    /// Logical path of IED's own user settings, read lazily through TrackOptional. When the INI
    /// does not force its toggle keys, a combination stored here replaces the INI one.
    /// </summary>
    const string IedUser = "SKSE/Plugins/IED/Settings.json";
    readonly string root, profile, modlist;
    /// <summary>
    /// Bytes of each logical file as read at load time, keyed like sources; null means the file was
    /// absent. Validate compares against these, and EncodeLike copies their BOM.
    /// </summary>
    readonly Dictionary<string,byte[]> original = new Dictionary<string,byte[]>();
    /// <summary>
    /// sources maps a logical path to the path it resolved to, or null when an optional file is
    /// missing. texts holds a bound file's own text, empty when absent. effective is what values
    /// are read from, with MCM defaults merged in. destinations is the overwrite path each file is
    /// written to.
    /// </summary>
    readonly Dictionary<string,string> sources = new Dictionary<string,string>(), texts = new Dictionary<string,string>(), effective = new Dictionary<string,string>(), destinations = new Dictionary<string,string>();
    /// <summary>
    /// Bytes seen at each destination and at ModOrganizer.ini during load, null when missing; a
    /// later mismatch means another program wrote there.
    /// </summary>
    readonly Dictionary<string,byte[]> observed = new Dictionary<string,byte[]>();
    readonly Dictionary<string,int> values = new Dictionary<string,int>();
    /// <summary>
    /// Modifier codes kept in front of the primary key, per binding id; Plan writes them back for
    /// IED, and the labels and help text show them.
    /// </summary>
    readonly Dictionary<string,int[]> modifiers = new Dictionary<string,int[]>();
    /// <summary>
    /// Per-binding read failures; the binding's file may still have loaded without error.
    /// </summary>
    readonly Dictionary<string,string> bindingErrors = new Dictionary<string,string>();
    /// <summary>
    /// Set when CheckLayout fails; the constructor then stops early, so no binding is available and
    /// Validate rethrows this message.
    /// </summary>
    readonly string layoutError;
    public readonly Dictionary<string,string> Errors = new Dictionary<string,string>();
    /// <summary>
    /// Every labelled key code in ascending order; Names is parallel to it, so KeyName finds a
    /// label by index.
    /// </summary>
    public readonly static int[] Codes = ControlKeys.Labels.Keys.OrderBy(k => k).ToArray();
    public readonly static string[] Names = Codes.Select(k => ControlKeys.Labels[k]).ToArray();
    /// <summary>
    /// Several bindings share one file, and the constructor loads each file once. format selects
    /// the read and write path in ReadValue and Plan, and keyboardOnly limits Supports to codes 1
    /// through 255.
    /// </summary>
    public readonly static ControlBinding[] Bindings = {
        new ControlBinding("dodge", "Уклонение", "Dodge for All · основная клавиша. Модификатор и режим нажатия сохраняются.", @"SKSE/Plugins/Input Manager/Inputs/Dodge.json", "pcMainKey", "Dodge For All", "Действия", true),
        new ControlBinding("target", "Захват цели", "True Directional Movement · включить или снять захват.", @"MCM/Settings/TrueDirectionalMovement.ini", "Keys/uTargetLockKey", "True Directional Movement", "Действия", false),
        new ControlBinding("target-left", "Цель слева", "True Directional Movement · предыдущая цель.", @"MCM/Settings/TrueDirectionalMovement.ini", "Keys/uSwitchTargetLeftKey", "True Directional Movement", "Действия", false),
        new ControlBinding("target-right", "Цель справа", "True Directional Movement · следующая цель.", @"MCM/Settings/TrueDirectionalMovement.ini", "Keys/uSwitchTargetRightKey", "True Directional Movement", "Действия", false),
        new ControlBinding("wheel", "Колесо предметов", "Wheeler · открыть или закрыть колесо. Привязки применятся при следующем запуске игры.", @"SKSE/Plugins/wheeler/Controls.ini", "InputBindings.MKB/toggleWheel", "Wheeler_UI", "Колесо", false),
        new ControlBinding("wheel-next", "Следующее колесо", "Wheeler · действует в открытом колесе.", @"SKSE/Plugins/wheeler/Controls.ini", "InputBindings.MKB/nextWheel", "Wheeler_UI", "Колесо", false),
        new ControlBinding("wheel-prev", "Предыдущее колесо", "Wheeler · действует в открытом колесе.", @"SKSE/Plugins/wheeler/Controls.ini", "InputBindings.MKB/prevWheel", "Wheeler_UI", "Колесо", false),
        new ControlBinding("wheel-primary", "Использовать / добавить предмет", "Wheeler · использует предмет в выбранном секторе. Чтобы добавить предмет: выдели его в инвентаре или магии, открой колесо, наведи на сектор и нажми эту кнопку.", @"SKSE/Plugins/wheeler/Controls.ini", "InputBindings.MKB/activatePrimary", "Wheeler_UI", "Колесо", false),
        new ControlBinding("wheel-secondary", "Второе действие / удалить предмет", "Wheeler · дополнительное действие с предметом. В инвентаре или магии удаляет предмет из выбранного сектора; повторное нажатие удаляет пустой сектор.", @"SKSE/Plugins/wheeler/Controls.ini", "InputBindings.MKB/activateSecondary", "Wheeler_UI", "Колесо", false),
        new ControlBinding("wheel-item-next", "Следующий предмет в секторе", "Wheeler · переключает предметы внутри выбранного сектора; колесо остаётся прежним.", @"SKSE/Plugins/wheeler/Controls.ini", "InputBindings.MKB/nextItem", "Wheeler_UI", "Колесо", false),
        new ControlBinding("wheel-item-prev", "Предыдущий предмет в секторе", "Wheeler · переключает предметы внутри выбранного сектора; колесо остаётся прежним.", @"SKSE/Plugins/wheeler/Controls.ini", "InputBindings.MKB/prevItem", "Wheeler_UI", "Колесо", false),
        new ControlBinding("wheel-add", "Добавить колесо", "Wheeler · создаёт новую вкладку. Открой инвентарь или магию, затем колесо.", @"SKSE/Plugins/wheeler/Controls.ini", "InputBindings.MKB/addWheel", "Wheeler_UI", "Колесо", false),
        new ControlBinding("wheel-add-slot", "Добавить сектор", "Wheeler · создаёт пустой сектор только при открытом инвентаре или меню магии.", @"SKSE/Plugins/wheeler/Controls.ini", "InputBindings.MKB/addEmptyEntry", "Wheeler_UI", "Колесо", false),
        new ControlBinding("wheel-move-slot-next", "Сдвинуть сектор вперёд", "Wheeler · меняет порядок секторов. Открой инвентарь или магию, затем колесо и наведи на сектор.", @"SKSE/Plugins/wheeler/Controls.ini", "InputBindings.MKB/moveEntryForward", "Wheeler_UI", "Колесо", false),
        new ControlBinding("wheel-move-slot-prev", "Сдвинуть сектор назад", "Wheeler · меняет порядок секторов. Открой инвентарь или магию, затем колесо и наведи на сектор.", @"SKSE/Plugins/wheeler/Controls.ini", "InputBindings.MKB/moveEntryBack", "Wheeler_UI", "Колесо", false),
        new ControlBinding("wheel-move-next", "Сдвинуть колесо вперёд", "Wheeler · меняет порядок колёс только при открытом инвентаре или меню магии.", @"SKSE/Plugins/wheeler/Controls.ini", "InputBindings.MKB/moveWheelForward", "Wheeler_UI", "Колесо", false),
        new ControlBinding("wheel-move-prev", "Сдвинуть колесо назад", "Wheeler · меняет порядок колёс только при открытом инвентаре или меню магии.", @"SKSE/Plugins/wheeler/Controls.ini", "InputBindings.MKB/moveWheelBack", "Wheeler_UI", "Колесо", false),
        new ControlBinding("modex", "Меню предметов · Modex", "Открыть каталог предметов и модов.", @"Interface/Modex/user/settings.json", "Open Menu Keybind", "Modex - A Mod Explorer Menu -", "Горячие клавиши", false) { format="modex", keyboardOnly=true },
        new ControlBinding("dmenu", "Меню настроек · dMenu", "Открыть настройки модов dMenu.", @"SKSE/Plugins/dmenu/dmenu.ini", "UI/key_toggle_dmenu", "dMenuu", "Горячие клавиши", false) { keyboardOnly=true },
        new ControlBinding("hotkey-reminder", "Подсказка клавиш", "Hotkey Reminder · показать список назначений.", @"MCM/Settings/HotkeyReminder.ini", "Main/iActivateKey", "Hotkey Reminder", "Горячие клавиши", false),
        new ControlBinding("ied", "Размещение экипировки · IED", "Открыть редактор размещения оружия и экипировки. Назначение лаунчера получает приоритет над выбором внутри IED.", @"SKSE/Plugins/ImmersiveEquipmentDisplays.ini", "GUI/ToggleKeys", "Immersive Equipment Displays for 1.6.629 and newer", "Горячие клавиши", false) { format="ied", keyboardOnly=true },
        new ControlBinding("oar", "Редактор анимаций · OAR", "Открыть меню Open Animation Replacer.", @"SKSE/Plugins/OpenAnimationReplacer.ini", "UI/uToggleUIKey", "Open Animation Replacer", "Горячие клавиши", false) { keyboardOnly=true },
        new ControlBinding("kreate", "Освещение и погода · KreatE", "Открыть редактор освещения и погоды.", @"KreatE/UserSettings.ini", "Input/GUIToggleKeys", "KreatE", "Горячие клавиши", false) { format="virtual", keyboardOnly=true },
        new ControlBinding("improved-camera", "Камера от первого лица", "Improved Camera · открыть настройки камеры.", @"SKSE/Plugins/ImprovedCameraSE/ImprovedCameraSE.ini", "MODULE DATA/MenuKey", "Improved Camera SE", "Горячие клавиши", false) { format="virtual", keyboardOnly=true }
    };
    /// <summary>
    /// Default Skyrim control codes with the action each triggers; used only for warnings in
    /// Conflicts and StandardAction, never to block a choice.
    /// </summary>
    static readonly Dictionary<int,string> StandardKeys = new Dictionary<int,string>{
        {1,"пауза"},{2,"быстрая ячейка 1"},{3,"быстрая ячейка 2"},{4,"быстрая ячейка 3"},{5,"быстрая ячейка 4"},
        {6,"быстрая ячейка 5"},{7,"быстрая ячейка 6"},{8,"быстрая ячейка 7"},{9,"быстрая ячейка 8"},{15,"меню персонажа"},
        {16,"избранное"},{17,"движение вперёд"},{18,"взаимодействие"},{19,"достать оружие"},{20,"ожидание"},
        {23,"инвентарь"},{25,"магия"},{29,"скрытность"},{30,"движение влево"},{31,"движение назад"},
        {32,"движение вправо"},{33,"смена вида"},{36,"журнал"},{41,"консоль"},{42,"ходьба / бег"},
        {44,"крик"},{46,"автоматическое движение"},{50,"карта"},{53,"навыки"},{56,"спринт"},
        {57,"прыжок"},{58,"режим бега"},{63,"быстрое сохранение"},{67,"быстрая загрузка"},{256,"атака правой рукой"},
        {257,"левая рука / блок"},{264,"приблизить камеру / прокрутка"},{265,"отдалить камеру / прокрутка"}
    };
    /// <summary>
    /// Sources can also hold MCM default files and lazily tracked files such as the IED user
    /// settings or the Modex DLL; null entries are absent files and are skipped.
    /// </summary>
    internal IEnumerable<string> RefreshPaths {
        get { return sources.Values.Where(p => p != null).Concat(destinations.Values); }
    }
    /// <summary>
    /// Fixed command order; WheelDefaults and the names in WheelConflicts are parallel arrays, so
    /// all three must change together.
    /// </summary>
    static readonly string[] WheelKeys = {
        "activatePrimary", "activateSecondary", "addWheel", "addEmptyEntry",
        "moveEntryForward", "moveEntryBack", "moveWheelForward", "moveWheelBack",
        "nextWheel", "prevWheel", "toggleWheel", "prevItem", "nextItem"
    };
    /// <summary>
    /// Used when a command is missing from the file or its value does not parse.
    /// </summary>
    static readonly int[] WheelDefaults = {
        0x100, 0x101, 0x31, 0x32, 0xc8, 0xd0, 0xcd, 0xcb, 0x12, 0x10, 0x3a, 0x108, 0x109
    };
    /// <summary>
    /// Only IO, data, argument and access errors are caught during loading; any other exception
    /// propagates out of the constructor.
    /// </summary>
    public ControlSettings(string root, string profile) {
        this.root = root; this.profile = profile;
        // Checked before the name is spliced into a path.
        if (!DistributionProfiles.ValidName(profile)) throw new IOException("Некорректное имя прохождения.");
        modlist = File.ReadAllText(At("MO2/profiles/" + profile + "/modlist.txt"));
        // A bad layout stops loading entirely; with no values recorded, Available is false for
        // every binding.
        try { CheckLayout(); } catch (Exception error) { if (!(error is IOException || error is InvalidDataException || error is ArgumentException || error is UnauthorizedAccessException)) throw; layoutError = error.Message; return; }
        // One representative binding per file; a file is loaded only if some binding on it belongs
        // to an active mod, so a disabled mod's file is never read.
        foreach (var binding in Bindings.GroupBy(b => b.file).Select(g => g.First())) {
            try {
                if (!Bindings.Any(b => b.file == binding.file && SettingsStore.Active(modlist, b.mod)))
                    continue;
                bool mcm = ModSettings.IsMcm(binding.file);
                string source = ModSettings.ResolveOptional(root, modlist, binding.file);
                // An MCM user file may be absent because its defaults file supplies the values;
                // any other bound file must exist.
                if (source == null && !mcm) throw new IOException("Настройка отсутствует в этом прохождении.");
                sources[binding.file] = source;
                // original is set only after the read succeeds, which lets the catch below spot
                // sources registered without bytes.
                original[binding.file] = source == null ? null : File.ReadAllBytes(At(source));
                string text = source == null ? "" : Decode(original[binding.file]);
                texts[binding.file] = text;
                string defaults = "";
                // MCM user files may hold only some keys, so reading merges them over the defaults
                // file, which must resolve; Plan still edits only the user text.
                if (mcm) {
                    string defaultFile = ModSettings.DefaultFile(binding.file);
                    string defaultSource = ModSettings.Resolve(root, modlist, defaultFile);
                    sources[defaultFile] = defaultSource;
                    original[defaultFile] = File.ReadAllBytes(At(defaultSource));
                    defaults = Decode(original[defaultFile]);
                }
                effective[binding.file] = mcm ? ModSettings.MergeIni(defaults, text) : text;
                string destination = "MO2/overwrite/" + binding.file;
                destinations[binding.file] = destination;
                // Remembered even when the destination does not exist yet, so the commit can
                // detect a write by someone else.
                observed[destination] = FileTransaction.Read(At(destination));
            } catch (Exception error) {
                if (!(error is IOException || error is InvalidDataException || error is UnauthorizedAccessException || error is ArgumentException)) throw;
                // Removes any source registered without its bytes; Validate iterates sources and
                // would otherwise look up a missing original entry.
                foreach (string key in sources.Keys.Where(k => !original.ContainsKey(k)).ToArray()) sources.Remove(key);
                Errors[binding.file] = error.Message;
            }
        }
        // Second pass: values are read only for active bindings whose file loaded.
        foreach (var binding in Bindings.Where(b => SettingsStore.Active(modlist, b.mod) && !Errors.ContainsKey(b.file))) {
            // Modifiers reset to empty before reading, because ReadValue sets them only for some
            // formats.
            try { modifiers[binding.id]=new int[0]; values[binding.id] = ReadValue(binding); }
            catch (Exception error) {
                // Wider filter than the first pass, because parsing also raises format, overflow,
                // lookup and Single errors.
                if (!(error is IOException || error is InvalidDataException || error is ArgumentException || error is InvalidOperationException || error is FormatException || error is OverflowException || error is KeyNotFoundException || error is UnauthorizedAccessException)) throw;
                // TrackBytes may have added a source whose read then failed.
                foreach (string key in sources.Keys.Where(k => !original.ContainsKey(k)).ToArray()) sources.Remove(key);
                bindingErrors[binding.id] = "Не удалось прочитать назначение: " + error.Message;
            }
        }
    }
    /// <summary>
    /// Every relative path goes through DistributionProtocol.SafePath against root before any file
    /// access.
    /// </summary>
    string At(string p) { return DistributionProtocol.SafePath(root, p, true); }
    /// <summary>
    /// Rejects mod lists whose entries are invalid names or repeat ignoring case, and any Mod
    /// Organizer folder setting that doesn't resolve to the standard folder under root.
    /// </summary>
    void CheckLayout() {
        // Enabled (+) and disabled (-) entries both count; the sign is stripped before the checks.
        string[] lines = modlist.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("+") || l.StartsWith("-")).Select(l => l.Substring(1)).ToArray();
        if (lines.Any(r => !DistributionProfiles.ValidName(r)) || lines.Distinct(StringComparer.OrdinalIgnoreCase).Count() != lines.Length)
            throw new IOException("Неоднозначный список модов. Обнови настройки после проверки профиля.");
        const string path = "MO2/ModOrganizer.ini";
        var bytes = FileTransaction.Read(At(path));
        // Recorded even when null, so Validate notices the file appearing later.
        observed[path] = bytes;
        if (bytes == null) return;
        string text = Decode(bytes);
        string[][] keys = { new[] { "base_directory", "MO2" }, new[] { "mod_directory", "MO2/mods" }, new[] { "profiles_directory", "MO2/profiles" }, new[] { "overwrite_directory", "MO2/overwrite" } };
        foreach (string[] key in keys) {
            var found = System.Text.RegularExpressions.Regex.Matches(text, @"(?mi)^\s*" + key[0] + @"\s*=\s*([^\r\n]*)");
            // Two definitions of one path leave the effective folder uncertain.
            if (found.Count > 1) throw new IOException("Повтор путей Mod Organizer.");
            if (found.Count == 0) continue;
            string value = found[0].Groups[1].Value.Trim().Trim('"');
            if (value.Length == 0) continue;
            // Unwraps an @ByteArray(...) value by cutting the 11-character prefix and the final
            // parenthesis.
            if (value.StartsWith("@ByteArray(") && value.EndsWith(")")) value = value.Substring(11, value.Length - 12);
            // Doubled backslashes collapse and %BASE_DIR% becomes root/MO2, case-insensitively, so
            // %BASE_DIR%/mods turns into root/MO2/mods and matches the expected mod folder.
            value = System.Text.RegularExpressions.Regex.Replace(value.Replace("\\\\", "\\"), "%BASE_DIR%", x => Path.Combine(root, "MO2"), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Any other placeholder or @ form cannot be resolved here, so editing is refused.
            if (value.Contains("%") || value.StartsWith("@"))
                throw new IOException("Особая конфигурация Mod Organizer: настрой клавиши внутри игры.");
            // Relative values are taken against root/MO2; both sides lose trailing separators and
            // are compared ignoring case.
            string full = Path.GetFullPath(Path.IsPathRooted(value) ? value : Path.Combine(root, "MO2", value));
            string normalized = full.TrimEnd('\\', '/'), expected = Path.GetFullPath(At(key[1])).TrimEnd('\\', '/');
            if (!normalized.Equals(expected, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Папки Mod Organizer перенесены. Настрой клавиши в используемом менеджере; стандартные папки не будут изменены.");
        }
    }
    /// <summary>
    /// Strict UTF-8: invalid bytes throw DecoderFallbackException, an ArgumentException, which the
    /// constructor records as an error. A leading BOM character is stripped.
    /// </summary>
    static string Decode(byte[] bytes) { return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'); }
    /// <summary>
    /// The three UTF-8 BOM bytes are put back only when the original began with them; a file with
    /// no original gets none.
    /// </summary>
    static byte[] EncodeLike(string text, byte[] original) {
        var bytes = FileTransaction.Bytes(text);
        if (original != null && original.Length >= 3 && original[0] == 0xEF && original[1] == 0xBB && original[2] == 0xBF)
            return new byte[] { 0xEF, 0xBB, 0xBF }.Concat(bytes).ToArray();
        return bytes;
    }
    /// <summary>
    /// Loads a file on first use and caches its source and bytes, so Validate also checks files
    /// consulted during parsing. Returns null when ResolveOptional finds no source.
    /// </summary>
    byte[] TrackBytes(string logical) {
        if (!sources.ContainsKey(logical)) {
            string source = ModSettings.ResolveOptional(root, modlist, logical);
            sources[logical] = source;
            original[logical] = source == null ? null : File.ReadAllBytes(At(source));
        }
        return original[logical];
    }
    string TrackOptional(string logical) {
        var bytes = TrackBytes(logical);
        return bytes == null ? null : Decode(bytes);
    }
    /// <summary>
    /// Every condition must hold; a binding on a disabled mod is unavailable even with no recorded
    /// error.
    /// </summary>
    public bool Available(ControlBinding b) { return layoutError == null && values.ContainsKey(b.id) && !bindingErrors.ContainsKey(b.id) && !Errors.ContainsKey(b.file) && SettingsStore.Active(modlist, b.mod); }
    /// <summary>
    /// Layout errors take priority over binding errors, which take priority over file errors.
    /// </summary>
    public string UnavailableReason(ControlBinding b) { return layoutError ?? (bindingErrors.ContainsKey(b.id) ? bindingErrors[b.id] : (Errors.ContainsKey(b.file) ? Errors[b.file] : "Мод выключен или настройка отсутствует в этом прохождении.")); }
    /// <summary>
    /// A code must have a label; keyboard-only bindings take 1 to 255, and virtual-key files also
    /// exclude 0x9c and need a positive ToVirtual mapping.
    /// </summary>
    public static bool Supports(ControlBinding b, int code) { return Codes.Contains(code) && (!b.keyboardOnly || (code > 0 && code < 256)) && (b.format != "virtual" || (code != 0x9c && ControlKeys.ToVirtual(code) > 0)); }
    public string BindingHelp(ControlBinding b) {
        // Mentions the preserved modifiers, since a choice replaces only the last key of a
        // combination.
        int[] prefix; string modifiersText = modifiers.TryGetValue(b.id, out prefix) && prefix.Length > 0 ? " Сохраняется сочетание: " + string.Join(" + ", prefix.Select(KeyName).ToArray()) + " + выбранная клавиша." : "";
        return b.help + modifiersText;
    }
    public string KeyLabel(ControlBinding b, int code) {
        int[] prefix;
        // With modifiers [0x1D] and code 0x2F, the label joins both names with " + "; a negative
        // code or no modifiers gives the plain name.
        return code < 0 || !modifiers.TryGetValue(b.id, out prefix) || prefix.Length <= 0 ? KeyName(code) : string.Join(" + ", prefix.Concat(new[] { code }).Select(KeyName).ToArray());
    }
    /// <summary>
    /// -1 covers both unavailable and unbound; callers need Available to tell them apart.
    /// </summary>
    public int Read(ControlBinding b) { return Available(b) ? values[b.id] : -1; }
    static int Number(string raw) {
        raw = raw.Trim();
        // Accepts 0x-prefixed hex or decimal in invariant culture: "0x1D" gives 29 and " 42 "
        // gives 42. Bad text throws FormatException or OverflowException.
        return raw.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? int.Parse(raw.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) : int.Parse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// path is Section/Key. A section runs from its header to the next header or end of text;
    /// exactly one section and one key line are required. The value stops at ';', '#' or line end
    /// and is trimmed, so "uToggleUIKey = 0x2F ; x" under [UI] reads "0x2F".
    /// </summary>
    internal static string IniValue(string text, string path) {
        string[] parts = path.Split('/');
        var sections = System.Text.RegularExpressions.Regex.Matches(text, @"(?ms)^[ \t]*\[" + System.Text.RegularExpressions.Regex.Escape(parts[0]) + @"\][^\r\n]*(?:\r?\n|$).*?(?=^[ \t]*\[|\z)");
        if (sections.Count != 1) throw new InvalidDataException("Раздел отсутствует или повторяется: " + parts[0]);
        var values = System.Text.RegularExpressions.Regex.Matches(sections[0].Value, @"(?m)^[ \t]*" + System.Text.RegularExpressions.Regex.Escape(parts[1]) + @"[ \t]*=[ \t]*([^;#\r\n]*)");
        if (values.Count != 1) throw new InvalidDataException("Настройка отсутствует или повторяется: " + path);
        return values[0].Groups[1].Value.Trim();
    }
    /// <summary>
    /// Replaces only the value, keeping spacing and trailing comments. With upsert, a missing
    /// section goes to ModSettings.IniUpsert and a missing key is appended at the end of its
    /// section.
    /// </summary>
    static string SetIni(string text, string path, string value, bool upsert = false) {
        string[] parts = path.Split('/');
        var sections = System.Text.RegularExpressions.Regex.Matches(text, @"(?ms)^[ \t]*\[" + System.Text.RegularExpressions.Regex.Escape(parts[0]) + @"\][^\r\n]*(?:\r?\n|$).*?(?=^[ \t]*\[|\z)");
        if (sections.Count == 0 && upsert) return ModSettings.IniUpsert(text, path, value);
        if (sections.Count != 1) throw new InvalidDataException("Неоднозначный раздел: " + parts[0]);
        // Group 2 is the value without trailing blanks; group 3 and the lookahead leave whitespace
        // and any comment untouched.
        var values = System.Text.RegularExpressions.Regex.Matches(sections[0].Value, @"(?m)^([ \t]*" + System.Text.RegularExpressions.Regex.Escape(parts[1]) + @"[ \t]*=[ \t]*)([^;#\r\n]*?)([ \t]*)(?=[;#\r\n]|$)");
        if (values.Count == 0 && upsert) {
            int after = sections[0].Index + sections[0].Length;
            // Line ending follows the file: CRLF if it appears anywhere, else LF.
            string separator = text.Contains("\r\n") ? "\r\n" : "\n";
            // A newline goes first only if the section does not already end with one.
            return text.Insert(after, (after > 0 && text[after - 1] != '\n' ? separator : "") + parts[1] + "=" + value + separator);
        }
        if (values.Count != 1) throw new InvalidDataException("Неоднозначная настройка: " + path);
        var group = values[0].Groups[2];
        // Group indexes are relative to the section text, so the section's own offset is added.
        int index = sections[0].Index + group.Index;
        return text.Substring(0, index) + value + text.Substring(index + group.Length);
    }
    static Dictionary<string,object> JsonObject(string text) {
        var value = FileTransaction.Json.Deserialize<Dictionary<string,object>>(text);
        if (value == null) throw new InvalidDataException("Ожидался объект настроек.");
        return value;
    }
    /// <summary>
    /// Returns the primary key code and, for combination formats, fills modifiers[b.id]. Dispatch
    /// goes by format, then the json flag, then the Wheeler file, else a plain INI number.
    /// </summary>
    int ReadValue(ControlBinding b) {
        string text = effective[b.file];
        if (b.format == "modex") {
            // Repeated fields are rejected by scanning the raw text, before deserializing, for the
            // quoted name followed by a colon.
            foreach (string key in new[] { b.key, "Open Menu Modifier" })
                if (System.Text.RegularExpressions.Regex.Matches(text, System.Text.RegularExpressions.Regex.Escape(FileTransaction.Json.Serialize(key)) + @"\s*:").Count > 1)
                    throw new InvalidDataException("Повтор поля Modex: " + key);
            var json = JsonObject(text); object o;
            // A missing key falls back to 0xd3. That fallback is accepted only when
            // KnownKeyDefaults approves the installed Modex.dll, whose bytes then become tracked
            // for Validate.
            int primary = json.TryGetValue(b.key, out o) ? Number(Convert.ToString(o, CultureInfo.InvariantCulture)) : 0xd3;
            if (!json.ContainsKey(b.key) || !json.ContainsKey("Open Menu Modifier")) {
                byte[] dll = TrackBytes("SKSE/Plugins/Modex.dll");
                if (!ModexCompatibility.KnownKeyDefaults(dll)) throw new InvalidDataException("Нет подтверждённого значения по умолчанию для этой версии Modex.");
            }
            int modifier = json.TryGetValue("Open Menu Modifier", out o) ? Number(Convert.ToString(o, CultureInfo.InvariantCulture)) : 0;
            if (modifier > 0) modifiers[b.id] = new[] { modifier };
            // A stored 0 means unbound and becomes -1.
            return primary != 0 ? primary : -1;
        }
        if (b.format == "ied") {
            // The INI holds one or two codes joined by '+', modifier first, such as 0x1D+0x2F.
            int[] parts = IniValue(text, b.key).Split('+').Select(Number).ToArray();
            if (parts.Length == 0 || parts.Length > 2) throw new InvalidDataException("Неизвестный формат сочетания IED.");
            string user = TrackOptional(IedUser); bool overrideKeys = bool.Parse(IniValue(text, "GUI/OverrideToggleKeys"));
            // Unless OverrideToggleKeys is true, toggle_keys under data.ui.data in IED's user JSON
            // replaces the INI combination. combo_key is the modifier and goes first to match INI
            // order; 0 means none.
            if (!overrideKeys && user != null) {
                object value = JsonObject(user);
                // Walks data, ui, data in turn and fails on any missing level, but a missing
                // toggle_keys simply keeps the INI value.
                foreach (string part in new[] { "data", "ui", "data" }) { var dict = value as Dictionary<string,object>; if (dict == null || !dict.TryGetValue(part, out value)) throw new InvalidDataException("Неизвестный формат настроек IED."); }
                var toggle = value as Dictionary<string,object>;
                if (toggle != null && toggle.TryGetValue("toggle_keys", out value)) {
                    var keys = value as Dictionary<string,object>;
                    if (keys == null) throw new InvalidDataException("Неизвестное сочетание IED.");
                    int first = Number(Convert.ToString(keys["key"], CultureInfo.InvariantCulture)), second = Number(Convert.ToString(keys["combo_key"], CultureInfo.InvariantCulture));
                    parts = second > 0 ? new[] { second, first } : new[] { first };
                }
            }
            // All but the last code are modifiers, with zeros dropped: [0x1D, 0x2F] gives
            // modifiers [0x1D] and returns 0x2F.
            modifiers[b.id] = parts.Take(parts.Length - 1).Where(k => k > 0).ToArray();
            return parts.Last();
        }
        // These files store virtual-key codes, mapped by ControlKeys.FromVirtual, with 0 meaning
        // unbound; improved-camera always reports modifier 42.
        if (b.format == "virtual") { if (b.id == "improved-camera") modifiers[b.id] = new[] { 42 }; int vk = Number(IniValue(text, b.key)); return vk != 0 ? ControlKeys.FromVirtual(vk) : -1; }
        if (b.json) {
            var values = FileTransaction.Json.Deserialize<List<Dictionary<string,object>>>(effective[b.file]);
            // Single throws unless exactly one preset is named Dodge.
            var preset = values.Single(x => Convert.ToString(x["name"]) == "Dodge"); int value = Number(Convert.ToString(preset[b.key], CultureInfo.InvariantCulture)); return value != 0 ? value : -1;
        }
        if (b.id == "oar") {
            // Each OAR modifier is a separate flag key (uToggleUIKeyCtrl, Shift, Alt), and each
            // nonzero flag adds its code. The primary key is then read by the plain INI path
            // below.
            modifiers[b.id] = new[]{new KeyValuePair<string,int>("Ctrl",0x1d),new KeyValuePair<string,int>("Shift",0x2a),new KeyValuePair<string,int>("Alt",0x38)}.Where(k=>Number(IniValue(text,"UI/uToggleUIKey"+k.Key))!=0).Select(k=>k.Value).ToArray();
        }
        string[] keyParts = b.key.Split('/');
        // Wheeler values need defaults and an unbound marker, both handled by WheelKey.
        if (b.file == @"SKSE/Plugins/wheeler/Controls.ini") return WheelKey(effective[b.file], keyParts[1]);
        return Number(IniValue(text, b.key));
    }
    /// <summary>
    /// Warnings only; nothing is blocked. Each available binding uses its chosen code or its
    /// current one, and negative codes are skipped.
    /// </summary>
    public string[] Conflicts(Dictionary<string,int> choices) {
        var rows = Bindings.Where(Available).Select(b => new { binding=b, key=choices.ContainsKey(b.id)?choices[b.id]:Read(b) }).Where(x=>x.key>=0).ToArray();
        var result = new List<string>();
        // Only primary keys are compared, so two different combinations on one key are still
        // reported.
        foreach (var group in rows.GroupBy(x=>x.key).Where(g=>g.Count()>1)) result.Add(KeyName(group.Key)+": "+string.Join(" / ", group.Select(x=>x.binding.title).ToArray())+". Совпадает основная клавиша; учитывай сочетания и открытое меню.");
        // Standard-control warnings are raised only for keys chosen in this call.
        foreach (var row in rows.Where(x=>choices.ContainsKey(x.binding.id))) {
            string action;
            if (StandardKeys.TryGetValue(row.key, out action))
                result.Add(row.binding.title + ": " + KeyName(row.key) + " в стандартном управлении Skyrim используется для «" + action + "». Личные назначения в игре могут отличаться.");
        }
        // Wheeler commands can clash with each other, including commands not offered here, so the
        // choices are written into a copy of the merged text and the whole command set is checked.
        if (effective.ContainsKey(@"SKSE/Plugins/wheeler/Controls.ini") && Bindings.Any(b => b.file == @"SKSE/Plugins/wheeler/Controls.ini" && Available(b))) {
            string text = effective[@"SKSE/Plugins/wheeler/Controls.ini"];
            foreach (ControlBinding wheel in Bindings.Where(b => b.file == @"SKSE/Plugins/wheeler/Controls.ini" && Available(b) && choices.ContainsKey(b.id)))
                text = ModSettings.IniUpsert(text, wheel.key, choices[wheel.id].ToString(CultureInfo.InvariantCulture));
            foreach (string conflict in WheelConflicts(text)) result.Add("Конфликт Wheeler: " + conflict + ". Колесо может выполнять только одну из этих команд. Сохранение разрешено.");
        }
        return result.ToArray();
    }
    internal static string StandardAction(int code) {
        string action;
        return StandardKeys.TryGetValue(code, out action) ? action : null;
    }
    /// <summary>
    /// When SectionGet throws InvalidDataException or the value doesn't parse, the command's
    /// default is used; the string 4294967295 gives -1, unbound.
    /// </summary>
    internal static int WheelKey(string text, string key) {
        int index = Array.IndexOf(WheelKeys, key);
        if (index < 0) throw new InvalidDataException("Неизвестная команда колеса.");
        string raw;
        try { raw = SettingsStore.SectionGet(text, "InputBindings.MKB", key); }
        catch (InvalidDataException) { return WheelDefaults[index]; }
        if (raw == "4294967295") return -1;
        int value;
        return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : WheelDefaults[index];
    }
    /// <summary>
    /// Groups bound commands (code above 0) by key. Without affectedKeys every shared key is
    /// reported; with it, only keys used by one of those commands. If toggleWheel is set to 0x12,
    /// the default of nextWheel, one line names both commands.
    /// </summary>
    internal static string[] WheelConflicts(string text, IEnumerable<string> affectedKeys = null) {
        string[] names = { "использовать / добавить предмет", "использовать / удалить предмет", "добавить колесо", "добавить сектор", "сдвинуть сектор вперёд", "сдвинуть сектор назад", "сдвинуть колесо вперёд", "сдвинуть колесо назад", "следующее колесо", "предыдущее колесо", "открыть колесо", "предыдущий предмет", "следующий предмет" };
        var actions = new Dictionary<int,List<string>>();
        var affected = new HashSet<int>();
        for (int i = 0; i < WheelKeys.Length; i++) {
            int key = WheelKey(text, WheelKeys[i]);
            if (key <= 0) continue;
            if (affectedKeys != null && affectedKeys.Contains(WheelKeys[i])) affected.Add(key);
            if (!actions.ContainsKey(key)) actions[key] = new List<string>();
            actions[key].Add(names[i]);
        }
        return actions.Where(p => p.Value.Count > 1 && (affectedKeys == null || affected.Contains(p.Key))).Select(p => KeyName(p.Key) + ": " + string.Join(" / ", p.Value)).ToArray();
    }
    public static string KeyName(int code) { int i = Array.IndexOf(Codes, code); return i < 0 ? "Код " + code : Names[i]; }
    /// <summary>
    /// Builds new contents per file without touching disk. Edits accumulate in txt, so bindings
    /// sharing a file yield a single change; choices equal to the current value are skipped.
    /// </summary>
    public List<FileChange> Plan(Dictionary<string,int> choices) {
        var txt = new Dictionary<string,string>();
        foreach (KeyValuePair<string,int> item in choices) {
            var b = Bindings.Single(x => x.id == item.Key);
            if (!Available(b) || !Supports(b, item.Value)) throw new InvalidDataException("Недоступная клавиша или мод: " + b.title);
            if (item.Value == Read(b)) continue;
            // Starts from the file's own text, not the merged effective text, so MCM defaults
            // aren't copied into the user file.
            string s = txt.ContainsKey(b.file) ? txt[b.file] : texts[b.file];
            if (b.format == "modex") {
                // Only the main key is written; an existing Open Menu Modifier is kept.
                var json = JsonObject(s); json[b.key]=item.Value; s=FileTransaction.Json.Serialize(json);
            } else if (b.format == "ied") {
                // Preserved modifiers go in front of the new key as two-digit hex ([0x1D] and 0x2F
                // give 0x1D+0x2F), and OverrideToggleKeys is set so this INI value wins over IED's
                // saved keys.
                int[] mods = modifiers[b.id];
                int[] parts = mods.Concat(new[] { item.Value }).ToArray();
                s = SetIni(s, b.key, string.Join("+", parts.Select(k => "0x" + k.ToString("X2", CultureInfo.InvariantCulture)).ToArray()));
                s = SetIni(s, "GUI/OverrideToggleKeys", "true");
            } else if (b.json) {
                var values = FileTransaction.Json.Deserialize<List<Dictionary<string,object>>>(s);
                // A negative choice is stored as 0, which ReadValue reads back as unbound.
                var preset = values.Single(x => Convert.ToString(x["name"]) == "Dodge"); preset[b.key]=item.Value<0?0:item.Value; s=FileTransaction.Json.Serialize(values);
            } else {
                string replacement = b.format == "virtual" ? "0x" + ControlKeys.ToVirtual(item.Value).ToString("X2", CultureInfo.InvariantCulture) : item.Value.ToString(CultureInfo.InvariantCulture);
                // Upsert is allowed where a read succeeds without the key present: MCM files take
                // it from defaults and Wheeler from WheelDefaults.
                s = SetIni(s, b.key, replacement, ModSettings.IsMcm(b.file) || b.file==@"SKSE/Plugins/wheeler/Controls.ini");
            }
            txt[b.file] = s;
        }
        // Each change carries its destination, the bytes seen there at load for interference
        // checks, and the new text encoded with the original's BOM.
        return txt.Select(p => new FileChange(destinations[p.Key], observed[destinations[p.Key]], EncodeLike(p.Value, original[p.Key]))).ToList();
    }
    /// <summary>
    /// Throws IOException if anything read at load differs now: the layout, the mod list text,
    /// where a tracked file resolves or its bytes, or any observed destination.
    /// </summary>
    public void Validate() {
        if (layoutError != null) throw new IOException(layoutError);
        if (File.ReadAllText(At("MO2/profiles/" + profile + "/modlist.txt")) != modlist) throw new IOException("Список модов изменился. Обнови настройки управления.");
        foreach (var p in sources) {
            // Resolution is repeated, so a newly added or removed override is caught, not only
            // edited bytes.
            string source = ModSettings.ResolveOptional(root, modlist, p.Key);
            if (source != p.Value || !FileTransaction.Equal(source == null ? null : FileTransaction.Read(At(source)), original[p.Key])) throw new IOException("Клавиши изменились в другой программе. Обнови страницу.");
        }
        foreach (var p in observed) if (!FileTransaction.Equal(FileTransaction.Read(At(p.Key)), p.Value)) throw new IOException("Назначения или пути Mod Organizer изменились. Обнови страницу.");
    }
    public void Apply(Dictionary<string,int> changes, Action guard) {
        // Plan runs first so invalid choices fail before any disk check; the delegate given to
        // Commit runs the caller's guard and repeats Validate.
        var updates = Plan(changes); Validate();
        FileTransaction.Commit(root, updates, "controls", delegate { if (guard != null) guard(); Validate(); }, null);
    }
}
