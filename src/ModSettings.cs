/*
 * Builds a fixed catalogue of mod options and reads, checks and rewrites the settings files those
 * options control, inside a mod-manager folder tree under Root. The constructor resolves each
 * option file's winning copy through the profile's modlist, keeps both its raw bytes and its text,
 * and records a load error per file instead of failing as a whole. Detect maps the loaded text
 * back to a choice index. Apply runs Plan, then ValidateSources, then FileTransaction.Commit, so
 * writes go ahead only while the modlist and every file read at load still match what was
 * captured. Most options are INI sections and keys; the camera file is JSON, the HUD text file is
 * written to several copies at once, and the voice option edits the modlist itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Web.Script.Serialization;

/// <summary>
/// Each instance is a snapshot of one profile taken at construction; the dictionaries below are
/// filled once there and later compared against the disk, so a new instance is needed to pick up
/// outside changes.
/// </summary>
internal sealed class ModSettings
{
    /// <summary>
    /// Logical paths relative to the game data folder; ResolveOptional turns each one into an
    /// actual copy under the overwrite folder, an enabled mod or Data.
    /// </summary>
    public const string Crosshair = "SKSE/Plugins/ContextualCrosshair.ini";
    public const string Compass = "SKSE/Plugins/CompassNavigationOverhaul.ini";
    public const string Hud = "MCM/Settings/TrueHUD.ini";
    public const string Tdm = "MCM/Settings/TrueDirectionalMovement.ini";
    public const string Precision = "MCM/Settings/Precision.ini";
    public const string Selection = "MCM/Settings/BetterThirdPersonSelection.ini";
    public const string ShowPlayer = "MCM/Settings/ShowPlayerInMenus.ini";
    public const string Talk = "SKSE/Plugins/SmartTalk.ini";
    public const string Compare = "SKSE/Plugins/CompareEquipmentNG.ini";
    public const string Face = "SKSE/Plugins/to_your_face.ini";
    public const string Horse = "SKSE/Plugins/HorsePower.ini";
    public const string Locks = "SKSE/Plugins/LockBashing.ini";
    public const string Souls = "SKSE/Plugins/SkyrimSoulsRE.ini";
    public const string Camera = "SKSE/Plugins/SmoothCam.json";
    public const string Dialogue = "SKSE/Plugins/AlternateConversationCamera.ini";
    public const string Noise = "SKSE/Plugins/CameraNoise.ini";
    public const string Damage = "SKSE/Plugins/FloatingDamage.ini";
    public const string Wheel = "SKSE/Plugins/wheeler/Controls.ini";
    public const string SkyHud = "Interface/skyhud/skyhud.txt";
    public readonly string Root, Profile;
    /// <summary>
    /// Modlist text captured at construction; ValidateSources compares it with the current file,
    /// and every resolution and Active check reads this copy.
    /// </summary>
    private readonly string modlist;
    /// <summary>
    /// Raw voice package and modlist bytes captured at load; Plan passes seranaModlist as the
    /// modlist's expected bytes, and ValidateSources hands seranaPackage to SeranaVoice.Validate.
    /// </summary>
    private byte[] seranaPackage, seranaModlist;
    /// <summary>
    /// Two-choice option where index 0 writes the off value and index 1 the on value; words
    /// switches the pair from "0"/"1" to "false"/"true" for files that use words.
    /// </summary>
    private static ModOption Toggle(string id, string group, string title, string help, string file, string mod, string key, bool words = false)
    { return new ModOption(id, group, title, help, file, mod, new[] { "Выключено", "Включено" }, new[] { D(key, words ? "false" : "0"), D(key, words ? "true" : "1") }); }
    /// <summary>
    /// Appends the second batch of options after the menu, camera and wheel ones; every Id must
    /// stay unique across both batches because Plan and ValidateSources find options with
    /// Options.Single.
    /// </summary>
    private static void AddExpandedOptions(List<ModOption> r)
    {
        // Only the full-pause (mode 0) and running-time (mode 2) presets are offered here, so
        // Detect returns -1 when the file holds the slow-motion preset for this menu.
        r.Add(new ModOption("pause-lockpicking", "Пауза в меню", "Взлом замков", "Полная пауза нужна для перка Ordinator «Gone in 15». Его ограничение в 15 секунд сохраняется.", Souls, "Skyrim Souls RE - Updated (Anniversary Edition)", new[] { "Полная пауза · рекомендуется", "Время идёт" }, new[] { Menus("LockpickingMenu", 0), Menus("LockpickingMenu", 2) }));
        // Each array is id, label, menu name; the menu name goes to Menus, which builds the same
        // three presets as the grouped menus in CreateOptions.
        foreach (var menu in new[] { new[] { "pause-map", "Карта", "MapMenu" }, new[] { "pause-journal", "Журнал заданий", "JournalMenu" } })
            r.Add(new ModOption(menu[0], "Пауза в меню", menu[1], "Skyrim Souls · время при открытии этого меню.", Souls, "Skyrim Souls RE - Updated (Anniversary Edition)", new[] { "Полная пауза", "Замедление", "Время идёт" }, new[] { Menus(menu[2], 0), Menus(menu[2], 1), Menus(menu[2], 2) }));
        r.Add(new ModOption("crosshair-mode", "Прицел и компас", "Когда показывать прицел", "Contextual Crosshair · видимость прицела зависит от оружия и действия.", Crosshair, "Contextual Crosshair", new[] { "По действию", "Для подходящего оружия", "При любом оружии" }, new[] { D("Crosshair/Mode", "0"), D("Crosshair/Mode", "1"), D("Crosshair/Mode", "2") }));
        r.Add(new ModOption("crosshair-spells", "Прицел и компас", "Прицел для заклинаний", "Показывать для всех заклинаний или только тех, которым нужно прицеливание.", Crosshair, "Contextual Crosshair", new[] { "Только для прицеливания", "Для всех заклинаний" }, new[] { D("Spells/Mode", "0"), D("Spells/Mode", "1") }));
        // The values are inverted because the key hides the meter: "Включён" writes
        // bHideStealthMeter=0.
        r.Add(new ModOption("sneak-indicator", "Прицел и компас", "Индикатор скрытности", "Значок-глаз показывает, заметили ли персонажа. По умолчанию включён.", SkyHud, "SkyHUD", new[] { "Выключен", "Включён" }, new[] { D("Gameplay/bHideStealthMeter", "1"), D("Gameplay/bHideStealthMeter", "0") }));
        r.Add(new ModOption("sneak-meter", "Прицел и компас", "Поведение индикатора скрытности", "Когда показывать значок-глаз, если индикатор включён.", Crosshair, "Contextual Crosshair", new[] { "По обнаружению и прицелу", "Всегда в скрытности" }, new[] { D("SneakMeter/Mode", "0"), D("SneakMeter/Mode", "1") }));
        // Each choice sets all three keys, so Detect recognises a choice only when all three
        // match; a mix such as markers shown with unknown info off matches none and yields -1.
        r.Add(new ModOption("compass-discovery", "Прицел и компас", "Неоткрытые места", "Compass Navigation Overhaul · можно скрыть места или оставить знак вопроса без названия.", Compass, "Compass Navigation Overhaul", new[] { "Скрывать", "Без спойлеров · ?", "Показывать сведения" }, new[] { D("Display/bShowUndiscoveredLocationMarkers", "0", "Display/bUndiscoveredMeansUnknownMarkers", "1", "Display/bUndiscoveredMeansUnknownInfo", "1"), D("Display/bShowUndiscoveredLocationMarkers", "1", "Display/bUndiscoveredMeansUnknownMarkers", "1", "Display/bUndiscoveredMeansUnknownInfo", "1"), D("Display/bShowUndiscoveredLocationMarkers", "1", "Display/bUndiscoveredMeansUnknownMarkers", "0", "Display/bUndiscoveredMeansUnknownInfo", "0") }));
        r.Add(Toggle("compass-enemies", "Прицел и компас", "Метки противников", "Compass Navigation Overhaul · противники на компасе.", Compass, "Compass Navigation Overhaul", "Display/bShowEnemyMarkers"));
        r.Add(new ModOption("quest-list", "Прицел и компас", "Список заданий на экране", "Compass Navigation Overhaul · подсказки об отслеживаемых заданиях.", Compass, "Compass Navigation Overhaul", new[] { "Скрыть", "Только под открытым небом", "Снаружи и в помещениях" }, new[] { D("QuestList/bShowInExteriors", "0", "QuestList/bShowInInteriors", "0"), D("QuestList/bShowInExteriors", "1", "QuestList/bShowInInteriors", "0"), D("QuestList/bShowInExteriors", "1", "QuestList/bShowInInteriors", "1") }));
        r.Add(Toggle("quest-list-combat", "Прицел и компас", "Скрывать задания с оружием", "Compass Navigation Overhaul · список исчезает, пока оружие обнажено.", Compass, "Compass Navigation Overhaul", "QuestList/bHideInCombat"));
        // Choice 0 writes only the bar key and leaves General/bEnableActorInfoBars as it is, while
        // choices 1 and 2 also force that flag to 1.
        foreach (var bar in new[] { new[] { "hud-enemies", "Полосы здоровья врагов", "uInfoBarDisplayHostiles" }, new[] { "hud-followers", "Полосы здоровья спутников", "uInfoBarDisplayTeammates" } })
            r.Add(new ModOption(bar[0], "Полосы здоровья", bar[1], "TrueHUD · когда появляются полосы над персонажами. Положение и оформление сохраняются.", Hud, "TrueHUD", new[] { "Не показывать", "После попадания", "С начала боя" }, new[] { D("ActorInfoBars/" + bar[2], "0"), D("General/bEnableActorInfoBars", "1", "ActorInfoBars/" + bar[2], "1"), D("General/bEnableActorInfoBars", "1", "ActorInfoBars/" + bar[2], "2") }));
        r.Add(Toggle("hud-bosses", "Полосы здоровья", "Отдельные полосы боссов", "TrueHUD · крупные полосы особых противников.", Hud, "TrueHUD", "General/bEnableBossBars"));
        r.Add(new ModOption("hud-loot", "Полосы здоровья", "Список полученных предметов", "TrueHUD · при отключении возвращаются обычные сообщения Skyrim.", Hud, "TrueHUD", new[] { "Обычные сообщения", "Список TrueHUD" }, new[] { D("General/bEnableRecentLoot", "0", "RecentLoot/bRecentLootHideVanillaMessage", "0"), D("General/bEnableRecentLoot", "1", "RecentLoot/bRecentLootHideVanillaMessage", "1") }));
        r.Add(Toggle("tdm-head", "Камера", "Повороты головы героя", "True Directional Movement · автоматическое слежение головой за собеседником и окружением.", Tdm, "True Directional Movement", "Headtracking/bHeadtracking"));
        r.Add(Toggle("tdm-next", "Бой и захват цели", "Следующая цель после победы", "True Directional Movement · автоматическое переключение захвата после гибели противника.", Tdm, "True Directional Movement", "TargetLock/bAutoTargetNextOnDeath"));
        foreach (var c in new[] { new[] { "tdm-arrows", "Прицеливание луком", "uTargetLockArrowAimType" }, new[] { "tdm-magic", "Прицеливание магией", "uTargetLockMissileAimType" } })
            r.Add(new ModOption(c[0], "Бой и захват цели", c[1], "True Directional Movement · помощь действует при захваченной цели. Самонаведение облегчает бой.", Tdm, "True Directional Movement", new[] { "Ручное", "С упреждением", "Самонаведение" }, new[] { D("TargetLock/" + c[2], "0"), D("TargetLock/" + c[2], "1"), D("TargetLock/" + c[2], "2") }));
        r.Add(Toggle("precision-hitstop", "Бой и захват цели", "Короткая задержка при ударе", "Precision · краткое замедление при попадании для ощущения веса удара.", Precision, "Precision", "Hitstop/bEnableHitstop"));
        r.Add(new ModOption("precision-shake", "Бой и захват цели", "Тряска камеры от ударов", "Precision · тряска от попаданий и столкновения оружия. Проверка попаданий сохраняется.", Precision, "Precision", new[] { "Выключена", "Включена" }, new[] { D("Hitstop/bEnableHitstopCameraShake", "0", "Recoil/bEnableRecoilCameraShake", "0"), D("Hitstop/bEnableHitstopCameraShake", "1", "Recoil/bEnableRecoilCameraShake", "1") }));
        r.Add(Toggle("selection-combat", "Предметы и меню", "Помощь в выборе предметов в бою", "Better Third Person Selection · помощь при наведении на предметы во время боя.", Selection, "Better Third Person Selection (AE - SE)", "General/bIsEnabledInCombat"));
        r.Add(Toggle("selection-info", "Предметы и меню", "Сведения о выбранном предмете", "Better Third Person Selection · информация в подсказке взаимодействия.", Selection, "Better Third Person Selection (AE - SE)", "Widgets/bIsItemInfoEnabled"));
        // Every choice turns hold-to-dismount on; the file decimal point is written invariantly,
        // such as "0.3", even where the label shows a comma.
        r.Add(new ModOption("dismount-hold", "Исследование", "Удержание для спешивания", "Better Third Person Selection · помогает не слезать случайно при взаимодействии верхом.", Selection, "Better Third Person Selection (AE - SE)", new[] { "Короткое · 0,3 с", "Среднее · 0,7 с", "Долгое · 1 с" }, new[] { D("General/bIsHoldToDismountEnabled", "1", "General/fHoldToDismountTime", "0.3"), D("General/bIsHoldToDismountEnabled", "1", "General/fHoldToDismountTime", "0.7"), D("General/bIsHoldToDismountEnabled", "1", "General/fHoldToDismountTime", "1") }));
        r.Add(Toggle("player-inventory", "Предметы и меню", "Герой в инвентаре", "Show Player In Menus · показывает персонажа при открытии инвентаря.", ShowPlayer, "Show Player In Menus", "GeneralSettings/bEnableInInventoryMenu"));
        r.Add(Toggle("player-magic", "Предметы и меню", "Герой в меню магии", "Show Player In Menus · показывает персонажа при выборе заклинаний.", ShowPlayer, "Show Player In Menus", "GeneralSettings/bEnableInMagicMenu"));
        r.Add(new ModOption("player-trade", "Предметы и меню", "Герой при торговле и обыске", "Show Player In Menus · отображение персонажа в торговле и контейнерах.", ShowPlayer, "Show Player In Menus", new[] { "Выключено", "Включено" }, new[] { D("GeneralSettings/bEnableInContainerMenu", "0", "GeneralSettings/bEnableInBarterMenu", "0"), D("GeneralSettings/bEnableInContainerMenu", "1", "GeneralSettings/bEnableInBarterMenu", "1") }));
        // The second choice sets a third key that the first leaves alone, so switching back to the
        // first does not reset Persistent Default Display.
        r.Add(new ModOption("compare-auto", "Предметы и меню", "Сравнение экипировки в меню", "Compare Equipment · показывать карточки сразу или по назначенной клавише.", Compare, "Compare Equipment NG", new[] { "По клавише", "Показывать сразу" }, new[] { D("InMenu/Persistent Display", "false", "InMenu/Persistent Toggle", "false"), D("InMenu/Persistent Display", "true", "InMenu/Persistent Toggle", "false", "InMenu/Persistent Default Display", "true") }));
        r.Add(Toggle("compare-world", "Предметы и меню", "Сравнение предметов в мире", "Compare Equipment · вызов карточек вне инвентаря. Функция мода предназначена для клавиатуры.", Compare, "Compare Equipment NG", "OutOfMenu/Enabled", true));
        r.Add(Toggle("talk-hold", "Диалоги", "Пропуск реплик удержанием", "Smart Talk · удержание клавиши действия последовательно пропускает ответы.", Talk, "Smart Talk - Latest Version", "DialogueSkip/bHoldToSkip"));
        r.Add(Toggle("talk-pauses", "Диалоги", "Паузы между репликами", "Smart Talk · естественные паузы между последовательными фразами.", Talk, "Smart Talk - Latest Version", "DialoguePause/bEnabled"));
        // Values are angles written straight to MaxDeviationAngle: 20, 60 or 180.
        r.Add(new ModOption("npc-comments", "Диалоги", "С какой стороны обращаются NPC", "To Your Face · ограничивает случайные обращения прохожих по направлению взгляда.", Face, "To Your Face AE", new[] { "Только прямо перед тобой", "Шире перед тобой", "Со всех сторон" }, new[] { D("Main/MaxDeviationAngle", "20"), D("Main/MaxDeviationAngle", "60"), D("Main/MaxDeviationAngle", "180") }));
        r.Add(Toggle("horse-petting", "Исследование", "Погладить лошадь вручную", "Horsepower · возможность вручную запустить взаимодействие с лошадью.", Horse, "Horsepower - Modernized Horse Riding", "Settings/bManualPetting", true));
        r.Add(Toggle("bash-open", "Исследование", "Открывать сундук после взлома", "Lock Bashing · автоматически открывает контейнер после успешного силового взлома. Сложность взлома сохраняется.", Locks, "Lock Bashing", "Main/bAutoOpenContainers"));
    }
    /// <summary>
    /// Every path whose change should trigger a reload: resolved source paths, write destinations,
    /// all HUD copies, both possible destinations of each option file, plus the voice package and
    /// the modlist. The voice pseudo-file is skipped because it has no settings file of its own.
    /// </summary>
    internal IEnumerable<string> RefreshPaths
    {
        get
        {
            // Null entries come from optional files that had no copy anywhere at load.
            return trackedPaths.Values.Where(p => p != null)
                .Concat(Destinations.Values).Concat(skyHudObserved.Keys)
                .Concat(Options.Where(o => o.File != "IxleZo/SeranaVoice")
                               .SelectMany(o => new[] { "MO2/overwrite/" + o.File, "MO2/mods/Personal Settings/" + o.File }))
                .Concat(new[] { "MO2/mods/IxleZo - Serana Original Voice/serana-voice.json", "MO2/profiles/" + Profile + "/modlist.txt" });
        }
    }
    /// <summary>
    /// Texts holds display text (defaults merged with user values for MCM files), Sources the
    /// resolved source path, Destinations the path each file is written to, and LoadErrors a
    /// message per file that failed to load.
    /// </summary>
    public readonly Dictionary<string, string> Texts = new Dictionary<string, string>(), Sources = new Dictionary<string, string>(), Destinations = new Dictionary<string, string>(), LoadErrors = new Dictionary<string,string>();
    /// <summary>
    /// Unmerged user text for each file; Plan transforms this rather than Texts, so defaults are
    /// never copied into the user file.
    /// </summary>
    private readonly Dictionary<string, string> writeTexts = new Dictionary<string, string>();
    /// <summary>
    /// Keyed by logical file, including the MCM default files, and holds the resolved path or null
    /// when an optional file was missing; trackedBytes holds the matching bytes.
    /// </summary>
    private readonly Dictionary<string, string> trackedPaths = new Dictionary<string, string>();
    /// <summary>
    /// observed is keyed by destination path, not logical file, and holds the destination's bytes
    /// at load as the expected prior content for FileChange. skyHudObserved holds each HUD copy,
    /// with null for a missing one.
    /// </summary>
    private readonly Dictionary<string, byte[]> trackedBytes = new Dictionary<string, byte[]>(), observed = new Dictionary<string, byte[]>(), skyHudObserved = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Loads only files whose options include one belonging to an active mod. Failures of one file
    /// are kept in LoadErrors so the remaining files still load.
    /// </summary>
    public ModSettings(string root, string profile)
    {
        Root = root; Profile = profile;
        modlist = File.ReadAllText(FileTransaction.Within(root, "MO2/profiles/" + profile + "/modlist.txt"));
        // Distinct files, so options sharing a file such as the camera JSON load it once.
        foreach (var file in Options.Select(o => o.File).Distinct())
            if (Options.Any(o => o.File == file && SettingsStore.Active(modlist, o.Mod)))
            {
              // The voice pseudo-file has no INI text; CaptureSeranaVoice handles it and records
              // its own errors.
              if (file == "IxleZo/SeranaVoice") CaptureSeranaVoice();
              else try
              {
                // For MCM files the defaults are read first and are optional; for other files
                // fallback stays null and is never used.
                string fallback = IsMcm(file) ? ReadTracked(DefaultFile(file), false) : null;
                // The user file is optional only for MCM files, where the defaults can supply the
                // keys; any other missing file throws FileNotFoundException, an IOException, and
                // so lands in LoadErrors.
                string text = ReadTracked(file, IsMcm(file)); Sources.Add(file, trackedPaths[file]);
                // Writes go to the existing overwrite copy when there is one, otherwise to the
                // Personal Settings mod folder, even if that copy does not exist yet.
                var destination = File.Exists(FileTransaction.Within(root, "MO2/overwrite/" + file))
                    ? "MO2/overwrite/" + file : "MO2/mods/Personal Settings/" + file;
                // The HUD file is instead written in place at its winning copy, and CaptureSkyHud
                // records every known copy for PlanSkyHud and ValidateSkyHud.
                if (file == SkyHud) { CaptureSkyHud(); destination = trackedPaths[file]; }
                Destinations.Add(file, destination);
                // The destination's bytes are captured now, separately from the source read,
                // because the two paths can differ.
                observed[destination] = FileTransaction.Read(FileTransaction.Within(root, destination)); writeTexts[file] = text;
                // For MCM files the user's values are laid over the defaults so Detect and Plan
                // see every key; for example, defaults containing [General] bX=0 with a user file
                // holding bX=1 give a text with bX=1.
                Texts.Add(file, IsMcm(file) ? MergeIni(fallback, text) : text);
              }
              catch (Exception exc) { if (!(exc is IOException || exc is InvalidDataException || exc is UnauthorizedAccessException)) throw; LoadErrors[file] = "Настройки недоступны: " + exc.Message; }
            }
    }
    /// <summary>
    /// Ordinal prefix test; only files under MCM/Settings/ use the defaults merge and upsert path.
    /// </summary>
    public static bool IsMcm(string file) { return file.StartsWith("MCM/Settings/", StringComparison.Ordinal); }
    /// <summary>
    /// Maps a user MCM file to its defaults file, for example MCM/Settings/X.ini to
    /// MCM/Config/X/settings.ini.
    /// </summary>
    public static string DefaultFile(string file) { return "MCM/Config/" + Path.GetFileNameWithoutExtension(file) + "/settings.ini"; }
    /// <summary>
    /// Resolves and reads a file, recording its path and bytes in trackedPaths and trackedBytes for
    /// ValidateSources. An optional missing file yields "" and null entries.
    /// </summary>
    private string ReadTracked(string file, bool optional)
    {
        string path = ResolveOptional(Root, modlist, file);
        if (path == null && !optional) throw new FileNotFoundException("Не найден файл настройки: " + file);
        byte[] bytes = path == null ? null : FileTransaction.Read(FileTransaction.Within(Root, path));
        trackedPaths[file] = path; trackedBytes[file] = bytes;
        return bytes == null ? "" : FileTransaction.Decode(bytes);
    }
    /// <summary>
    /// Tries the overwrite folder, then each enabled mod in modlist order, then Data, and returns
    /// the first that exists, or null. For a modlist "+A", "-B", "+C" the order is MO2/overwrite/f,
    /// MO2/mods/A/f, MO2/mods/C/f, Data/f, so disabled lines are skipped and mods listed earlier
    /// win.
    /// </summary>
    public static string ResolveOptional(string root, string modlist, string file)
    {
        var paths = new[] { "MO2/overwrite/" + file }
            .Concat(modlist.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("+")).Select(l => "MO2/mods/" + l.Substring(1) + "/" + file))
            .Concat(new[] { "Data/" + file });
        return paths.FirstOrDefault(p => File.Exists(FileTransaction.Within(root, p)));
    }
    /// <summary>
    /// Same search as ResolveOptional but throws FileNotFoundException when nothing is found; the
    /// local function lets the throw sit inside the ?? expression.
    /// </summary>
    public static string Resolve(string root, string modlist, string file)
    {
        return ResolveOptional(root, modlist, file) ?? (_missing());
        string _missing() { throw new FileNotFoundException("Не найден файл настройки: " + file); }
    }
    /// <summary>
    /// True only when the file loaded without error, its mod is active in the captured modlist,
    /// and, for the HUD file, the conflicting HUD replacement mod is not active.
    /// </summary>
    public bool Available(ModOption option)
    {
        return !LoadErrors.ContainsKey(option.File) && Texts.ContainsKey(option.File) && SettingsStore.Active(modlist, option.Mod)
            && (option.File != SkyHud || !SettingsStore.Active(modlist, "Smaller HUD with Dot Aim"));
    }
    /// <summary>
    /// The load error message takes precedence; otherwise the HUD conflict message applies to the
    /// HUD file, and any other case gets the generic disabled-mod message.
    /// </summary>
    public string UnavailableReason(ModOption option)
    {
        return !LoadErrors.ContainsKey(option.File)
            ? (option.File == SkyHud && SettingsStore.Active(modlist, "Smaller HUD with Dot Aim")
                ? "Smaller HUD with Dot Aim заменяет интерфейс сборки. Отключи его в Mod Organizer 2 для управления индикатором."
                : "Мод выключен в этом прохождении.")
            : LoadErrors[option.File];
    }
    /// <summary>
    /// Walks a dotted path through nested dictionaries, for example "standing.sideOffset". A
    /// missing or non-object step throws InvalidDataException, which Detect treats as a
    /// non-matching choice.
    /// </summary>
    private static object JsonGet(Dictionary<string, object> d, string path)
    {
        object cur = d; foreach (var part in path.Split('.')) { var m = cur as Dictionary<string, object>; if (m == null || !m.ContainsKey(part)) throw new InvalidDataException("Неизвестная настройка камеры: " + path); cur = m[part]; }
        return cur;
    }
    /// <summary>
    /// Only replaces keys that already exist, so a choice can never add new JSON entries.
    /// </summary>
    private static void JsonSet(Dictionary<string, object> d, string path, string value)
    {
        var p = path.Split('.');
        // Descends to the parent object of the last segment and requires every intermediate value
        // to be an object.
        for (int i = 0; i < p.Length - 1; i++) { if (!d.ContainsKey(p[i]) || !(d[p[i]] is Dictionary<string, object>)) throw new InvalidDataException("Неизвестная группа камеры."); d = (Dictionary<string, object>)d[p[i]]; }
        string k = p.Last(); if (!d.ContainsKey(k)) throw new InvalidDataException("Неизвестная настройка камеры.");
        // "true" and "false" become booleans, and any other string is parsed as an
        // invariant-culture double, so "-25" becomes -25.0; a non-numeric value would throw
        // FormatException.
        d[k] = value == "true" ? (object)true : value == "false" ? (object)false : double.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Sets Section/key through SettingsStore.SectionSet, with a fallback for the case where that
    /// call rejects the change with InvalidDataException.
    /// </summary>
    public static string IniSet(string text, string path, string value)
    {
        string[] p = path.Split('/');
        try { return SettingsStore.SectionSet(text, p[0], p[1], value); }
        catch (InvalidDataException)
        {
            // Multiline pattern that spans a header line up to the next line beginning with "[" or
            // the end of the text. For "[A]\r\nx=1\r\n[B]\r\n" and section A the match is
            // "[A]\r\nx=1\r\n".
            var section = new Regex(@"(?ms)^\[" + Regex.Escape(p[0]) + @"\][^\r\n]*\r?\n.*?(?=^\[|\z)");
            var found = section.Matches(text);
            // Only appends when the section occurs exactly once and the key is not already at a
            // line start in it; otherwise the original exception is rethrown unchanged.
            if (found.Count != 1 || Regex.IsMatch(found[0].Value, @"(?m)^" + Regex.Escape(p[1]) + @"\s*="))
                throw;
            var unique = found[0];
            // Inserts at the end of the section, so the example becomes
            // "[A]\r\nx=1\r\n\r\ny=2\r\n[B]\r\n" for key y and value 2.
            return text.Insert(unique.Index + unique.Length, "\r\n" + p[1] + "=" + value + "\r\n");
        }
    }
    /// <summary>
    /// Applies every key of the chosen preset to the text; the index is range-checked first so a
    /// bad index never reaches Values.
    /// </summary>
    public static string Transform(string text, ModOption option, int choice)
    {
        if (choice < 0 || choice >= option.Values.Length) throw new InvalidDataException("Неверный вариант настройки.");
        // The camera file is deserialized, edited through JsonSet and serialized again, so its
        // whole text comes back in the serializer's layout.
        if (option.File == Camera)
        {
            var json = FileTransaction.Json.Deserialize<Dictionary<string, object>>(text);
            foreach (var pair in option.Values[choice]) JsonSet(json, pair.Key, pair.Value);
            return FileTransaction.Json.Serialize(json);
        }
        // MCM text may be a user file missing whole sections, so it uses IniUpsert; other files
        // must already contain the section for IniSet.
        foreach (var pair in option.Values[choice])
            text = IsMcm(option.File) ? IniUpsert(text, pair.Key, pair.Value) : IniSet(text, pair.Key, pair.Value);
        return text;
    }
    /// <summary>
    /// Appends a new section when no header for it exists, otherwise delegates to IniSet. With
    /// empty text and General/bX=1 the result is "\r\n\r\n[General]\r\nbX=1\r\n".
    /// </summary>
    public static string IniUpsert(string text, string path, string value)
    {
        string section = path.Split('/')[0];
        var headers = Regex.Matches(text, @"(?m)^\[" + Regex.Escape(section) + @"\][^\r\n]*");
        if (headers.Count == 0) return text.TrimEnd() + "\r\n\r\n[" + section + "]\r\n" + path.Split('/')[1] + "=" + value + "\r\n";
        return IniSet(text, path, value);
    }
    /// <summary>
    /// Starts from the defaults text and upserts each key of the user text into it, tracking the
    /// current section as headers appear.
    /// </summary>
    public static string MergeIni(string defaults, string user)
    {
        string section = "", text = defaults;
        foreach (var raw in user.Split('\n'))
        {
            string line = raw.Trim();
            // Blank lines and lines starting with ";" or "#" are skipped.
            if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#")) continue;
            var header = Regex.Match(line, @"^\[([^\]]+)\]");
            if (header.Success) { section = header.Groups[1].Value; continue; }
            int equal = line.IndexOf('=');
            // Lines without "=", lines starting with "=", and keys before any section header are
            // ignored.
            if (equal <= 0 || section.Length == 0) continue;
            text = IniUpsert(text, section + "/" + line.Substring(0, equal).Trim(), line.Substring(equal + 1).Trim());
        }
        return text;
    }
    /// <summary>
    /// Returns the first choice whose every key matches the loaded text, or -1 when the option is
    /// unavailable or no choice matches fully.
    /// </summary>
    public int Detect(ModOption option)
    {
        if (!Available(option)) return -1;
        if (option.File == "IxleZo/SeranaVoice") return SeranaVoice.Detect(modlist);
        string text = Texts[option.File];
        // The JSON is parsed once here and reused for every choice and key.
        var json = option.File == Camera ? FileTransaction.Json.Deserialize<Dictionary<string, object>>(text) : null;
        for (int choice = 0; choice < option.Values.Length; choice++)
        {
            bool ok = true;
            foreach (var pair in option.Values[choice])
                try
                {
                    var path = pair.Key.Split('/');
                    // JSON values are turned into invariant strings, so a stored double 25 becomes
                    // "25" before SameValue compares it with the preset value.
                    string actual = json == null ? SettingsStore.SectionGet(text, path[0], path[1]) : Convert.ToString(JsonGet(json, pair.Key), System.Globalization.CultureInfo.InvariantCulture);
                    ok &= SettingsStore.SameValue(actual, pair.Value);
                }
                catch (InvalidDataException) { ok = false; }
            // Earlier choices win, so if two presets both match, the lower index is reported.
            if (ok) return choice;
        }
        return -1;
    }
    /// <summary>
    /// Builds the list of file changes for a set of option ids mapped to choice indexes, without
    /// touching disk. It throws before anything is written when an id is unknown, an option is
    /// unavailable, an index is out of range, or wheel keys collide.
    /// </summary>
    public List<FileChange> Plan(Dictionary<string,int> choices)
    {
        var plans = new Dictionary<string, string>();
        foreach (var item in choices)
        {
            // Single throws when the id is unknown or shared by more than one option.
            ModOption option = Options.Single(o => o.Id == item.Key);
            if (!Available(option)) { throw new InvalidOperationException(UnavailableReason(option)); }
            if (item.Value < 0 || item.Value >= option.Values.Length) throw new InvalidDataException("Неверный вариант настройки.");
            if (option.File == "IxleZo/SeranaVoice") continue;
            // Each preset key is read from the merged text, not the user text being written; the
            // result is unused, so the call serves only as a check against the full key set.
            if (IsMcm(option.File))
                foreach (var key in option.Values[item.Value].Keys)
                {
                    var path = key.Split('/');
                    SettingsStore.SectionGet(Texts[option.File], path[0], path[1]);
                }
            // Several options in one file are chained: the second transforms the output of the
            // first instead of the original user text.
            string current = plans.ContainsKey(option.File) ? plans[option.File] : writeTexts[option.File];
            plans[option.File] = Transform(current, option, item.Value);
        }
        // After all wheel options are applied, the three bindings are read back from the planned
        // text, so a clash with an unchanged binding is caught too; for example 16 for both
        // toggleWheel and nextWheel throws.
        if (plans.ContainsKey(Wheel))
        {
            var keys = new[] { "toggleWheel", "nextWheel", "prevWheel" }.Select(k => SettingsStore.SectionGet(plans[Wheel], "InputBindings.MKB", k)).ToArray();
            if (keys.Distinct().Count() != keys.Length) throw new InvalidOperationException("Для открытия, следующего и предыдущего колеса выбери разные клавиши.");
        }
        // The HUD file is left out here because PlanSkyHud writes each observed copy instead. Each
        // change carries the destination bytes captured at load.
        var changes = plans.Where(p => p.Key != SkyHud).Select(p => new FileChange(Destinations[p.Key], observed[Destinations[p.Key]], FileTransaction.Bytes(p.Value))).ToList();
        // Selects the chosen entries whose option targets the HUD file.
        foreach (var item in choices.Where(c => choices.Keys.Select(k => Options.Single(o => o.Id == k)).Single(o => o.Id == c.Key).File == SkyHud))
            changes.AddRange(PlanSkyHud(Options.Single(o => o.Id == item.Key), item.Value));
        // The voice choice rewrites the modlist, with the bytes captured by CaptureSeranaVoice as
        // its expected prior content.
        if (choices.ContainsKey("serana-voice"))
            changes.Add(new FileChange("MO2/profiles/" + Profile + "/modlist.txt", seranaModlist,
                FileTransaction.Bytes(SeranaVoice.Plan(modlist, choices["serana-voice"]))));
        return changes;
    }
    /// <summary>
    /// Throws IOException when anything read at load no longer matches the disk: the modlist text,
    /// the resolved paths, or the file bytes.
    /// </summary>
    public void ValidateSources(Dictionary<string,int> choices)
    {
        if (File.ReadAllText(FileTransaction.Within(Root, "MO2/profiles/" + Profile + "/modlist.txt")) != modlist)
            throw new IOException("Список модов изменился. Обнови страницу.");
        foreach (var file in choices.Keys.Select(k => Options.Single(o => o.Id == k).File).Distinct())
        {
            if (file == "IxleZo/SeranaVoice") SeranaVoice.Validate(Root, modlist, choices["serana-voice"], seranaPackage);
            else if (file == SkyHud) ValidateSkyHud();
            else
            {
                // A Personal Settings destination is only useful while that mod is active in the
                // profile.
                if (!Destinations[file].StartsWith("MO2/overwrite/", StringComparison.Ordinal) && !SettingsStore.Active(modlist, "Personal Settings")) throw new IOException("В прохождении отключён мод Personal Settings.");
                // When the source came from another mod and writes go to Personal Settings, the
                // source mod must not take precedence over it.
                if (Destinations[file].StartsWith("MO2/mods/Personal Settings/", StringComparison.Ordinal) && Sources[file] != null && Sources[file].StartsWith("MO2/mods/", StringComparison.Ordinal))
                {
                    // Strips the mods prefix and the "/"+file suffix to get the mod folder, for
                    // example MO2/mods/X/SKSE/Plugins/F.ini with file SKSE/Plugins/F.ini gives X.
                    string winner = Sources[file].Substring("MO2/mods/".Length); winner = winner.Substring(0, winner.Length - file.Length - 1);
                    var order = modlist.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("+")).Select(l => l.Substring(1)).ToArray();
                    // ResolveOptional takes the first enabled line, so Personal Settings listed
                    // after the source mod would stay hidden behind it.
                    if (Array.IndexOf(order, "Personal Settings") > Array.IndexOf(order, winner)) throw new IOException("Другой мод перекрывает Personal Settings. Сначала восстанови приоритет настроек в менеджере модов.");
                }
                // MCM files are checked together with their defaults file, since both feed the
                // merged text.
                foreach (var key in IsMcm(file) ? new[] { file, DefaultFile(file) } : new[] { file })
                {
                    string current = ResolveOptional(Root, modlist, key);
                    // A change of resolved path, including a file appearing or vanishing, or any
                    // byte difference counts as outside modification.
                    if (current != trackedPaths[key] || !FileTransaction.Equal(current == null ? null : FileTransaction.Read(FileTransaction.Within(Root, current)), trackedBytes[key]))
                        throw new IOException("Настройки мода изменились в игре. Обнови страницу.");
                }
            }
        }
    }
    /// <summary>
    /// Order matters: Plan rejects bad input before the disk checks, ValidateSources runs before
    /// commit, and the callback passed to Commit repeats the idle check and the source validation.
    /// </summary>
    public void Apply(Dictionary<string,int> choices)
    {
        SettingsStore.EnsureIdle();
        var changes = Plan(choices);
        ValidateSources(choices);
        FileTransaction.Commit(Root, changes, "mods", () => { SettingsStore.EnsureIdle(); ValidateSources(choices); }, null);
    }
    /// <summary>
    /// Captures the voice package and modlist bytes and runs the parse and detection once, so a
    /// broken package shows up as a load error rather than while applying.
    /// </summary>
    private void CaptureSeranaVoice()
    {
        try
        {
            seranaPackage = FileTransaction.Read(FileTransaction.Within(Root, "MO2/mods/IxleZo - Serana Original Voice/serana-voice.json"));
            SeranaVoice.ReadPackage(seranaPackage);
            // The modlist bytes are read separately from the modlist text field and later serve as
            // the expected content for the modlist change.
            seranaModlist = FileTransaction.Read(FileTransaction.Within(Root, "MO2/profiles/" + Profile + "/modlist.txt"));
            SeranaVoice.Detect(modlist);
            // An empty text entry marks the pseudo-file as loaded so Available can report it as
            // usable.
            Texts.Add("IxleZo/SeranaVoice", "");
        }
        catch (Exception exc) { if (!(exc is IOException || exc is InvalidDataException || exc is UnauthorizedAccessException)) throw; LoadErrors["IxleZo/SeranaVoice"] = exc.Message; }
    }
    /// <summary>
    /// Records the bytes of each known HUD copy plus the winning one, de-duplicated
    /// case-insensitively. Reading the stealth key from each present copy makes a copy that
    /// SectionGet cannot handle fail the load.
    /// </summary>
    private void CaptureSkyHud()
    {
        var candidates = new[] { "MO2/mods/SkyHUD/Interface/skyhud/skyhud.txt", "MO2/mods/NordenUI 16x9/Interface/skyhud/skyhud.txt", "MO2/mods/NordenUI 21x9/Interface/skyhud/skyhud.txt", "MO2/mods/Personal Settings/Interface/skyhud/skyhud.txt", "MO2/overwrite/Interface/skyhud/skyhud.txt", trackedPaths[SkyHud] };
        foreach (var path in candidates.Where(p => p != null).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            byte[] bytes = FileTransaction.Read(FileTransaction.Within(Root, path));
            if (bytes != null) SettingsStore.SectionGet(FileTransaction.Decode(bytes), "Gameplay", "bHideStealthMeter");
            // Missing copies are stored with null bytes, so ValidateSkyHud notices if one appears
            // later.
            skyHudObserved.Add(path, bytes);
        }
    }
    /// <summary>
    /// Produces one change per HUD copy that existed at load, each transformed from its own
    /// captured text, so the copies keep their other differences.
    /// </summary>
    private IEnumerable<FileChange> PlanSkyHud(ModOption option, int choice)
    {
        return skyHudObserved.Where(p => p.Value != null)
            .Select(p => new FileChange(p.Key, p.Value, FileTransaction.Bytes(Transform(FileTransaction.Decode(p.Value), option, choice))));
    }
    /// <summary>
    /// Fails if a different copy now wins resolution or any recorded copy changed, appeared or
    /// vanished.
    /// </summary>
    private void ValidateSkyHud()
    {
        if (ResolveOptional(Root, modlist, SkyHud) != trackedPaths[SkyHud]) throw new IOException("Поменялся приоритет интерфейса. Обнови страницу.");
        foreach (var pair in skyHudObserved)
            if (!FileTransaction.Equal(FileTransaction.Read(FileTransaction.Within(Root, pair.Key)), pair.Value))
                throw new IOException("Настройки интерфейса изменились. Обнови страницу.");
    }
    /// <summary>
    /// Parallel arrays: the wheel options label choice i with Keys[i] and write KeyCodes[i], so
    /// both must keep the same length and order.
    /// </summary>
    public static readonly string[] Keys = { "Mouse 4", "Mouse 5", "Q", "E", "R", "T", "G", "V", "B", "F1", "F2", "F3", "F4" };
    public static readonly int[] KeyCodes = { 259, 260, 16, 18, 19, 20, 34, 47, 48, 59, 60, 61, 62 };
    /// <summary>
    /// Declared after Keys and KeyCodes because static initializers run in textual order and
    /// CreateOptions reads both arrays.
    /// </summary>
    public static readonly ModOption[] Options = CreateOptions();
    /// <summary>
    /// Takes alternating key and value arguments, for example D("a", "0", "b", "1"); a repeated key
    /// makes Dictionary.Add throw.
    /// </summary>
    private static Dictionary<string, string> D(params string[] pairs)
    { var d = new Dictionary<string, string>(); for (int i = 0; i < pairs.Length; i += 2) d.Add(pairs[i], pairs[i + 1]); return d; }
    /// <summary>
    /// Mode 0 pauses, mode 1 slows, mode 2 lets time run, for each space-separated menu name. For
    /// "InventoryMenu MagicMenu" with mode 1, both UNPAUSED_MENUS flags and both slow-motion flags
    /// become "true" and the multiplier is set to 0.3.
    /// </summary>
    private static Dictionary<string, string> Menus(string menus, int mode)
    {
        var d = new Dictionary<string, string>();
        foreach (string m in menus.Split(' '))
        {
            d.Add("UNPAUSED_MENUS/b" + m, mode == 0 ? "false" : "true");
            d.Add("SLOWMOTION/bEnableSlowMotion_" + m, mode == 1 ? "true" : "false");
        }
        // The multiplier key is only part of the slow-motion preset, so Detect ignores it for the
        // other two modes.
        if (mode == 1) d.Add("SLOWMOTION/fSlowMotionMultiplier", "0.3");
        return d;
    }
    /// <summary>
    /// Produces dotted JSON paths for the three movement states; Motion("sideOffset", "-25") sets
    /// standing, walking and running sideOffset to -25.
    /// </summary>
    private static Dictionary<string, string> Motion(string key, string value)
    {
        var d = new Dictionary<string, string>();
        foreach (string m in new[] { "standing", "walking", "running" }) d.Add(m + "." + key, value);
        return d;
    }
    /// <summary>
    /// Builds the menu, camera, noise, damage and wheel options, then appends AddExpandedOptions.
    /// </summary>
    private static ModOption[] CreateOptions()
    {
        string soulsMod = "Skyrim Souls RE - Updated (Anniversary Edition)";
        var list = new List<ModOption> { };
        // Each group is id, label, then one or more menu names; the names are joined with spaces
        // for Menus, which splits them again.
        foreach (string[] g in new[] { new[] {
            "inventory","Инвентарь и магия","InventoryMenu","MagicMenu"}, new[] {
            "trade","Контейнеры и торговля","ContainerMenu","BarterMenu","GiftMenu"}, new[] {
            "favorites","Избранное","FavoritesMenu"}})
            list.Add(new ModOption(g[0], "Пауза в меню", g[1], "Skyrim Souls · замедление оставляет 30% обычной скорости времени.", Souls, soulsMod, new[] { "Полная пауза", "Замедление", "Время идёт" }, new[] { Menus(String.Join(" ", g.Skip(2).ToArray()), 0), Menus(String.Join(" ", g.Skip(2).ToArray()), 1), Menus(String.Join(" ", g.Skip(2).ToArray()), 2) }));
        list.Add(new ModOption("smoothing", "Камера", "Плавное следование", "SmoothCam · сглаживание движения камеры от третьего лица.", Camera, "SmoothCam", new[] { "Выключено", "Включено" }, new[] { D("enableInterp", "false"), D("enableInterp", "true") }));
        list.Add(new ModOption("camera-side", "Камера", "Положение камеры", "SmoothCam · стоя, при ходьбе и беге вне боя. Боевые ракурсы сохраняются.", Camera, "SmoothCam", new[] { "По центру", "За левым плечом", "За правым плечом" }, new[] { Motion("sideOffset", "0"), Motion("sideOffset", "-25"), Motion("sideOffset", "25") }));
        list.Add(new ModOption("camera-distance", "Камера", "Смещение по дальности", "SmoothCam · дополнительное расстояние вне боя; обычный зум колёсиком сохраняется.", Camera, "SmoothCam", new[] { "−20", "0 · без смещения", "+35" }, new[] { Motion("zoomOffset", "-20"), Motion("zoomOffset", "0"), Motion("zoomOffset", "35") }));
        list.Add(new ModOption("dialogue", "Камера", "Ракурсы в диалогах", "Кинематографический режим переключает вид между собеседниками.", Dialogue, "Improved Alternate Conversation Camera AE", new[] { "Свободная камера", "Кинематографическая" }, new[] { D("Settings/bDisableInFirstPerson", "1", "Settings/bDisableInThirdPerson", "1", "Settings/bForceFirstPerson", "0", "Settings/bForceThirdPerson", "0", "Settings/bSwitchTarget", "0"), D("Settings/bDisableInFirstPerson", "0", "Settings/bDisableInThirdPerson", "0", "Settings/bSmoothCam", "1", "Settings/bLockOn", "1", "Settings/bForceFirstPerson", "0", "Settings/bForceThirdPerson", "1", "Settings/bSwitchTarget", "1", "Settings/bSmoothTransition", "1") }));
        list.Add(new ModOption("letterbox", "Камера", "Чёрные полосы в диалогах", "Сохраняется выбранная в сборке толщина полос.", Dialogue, "Improved Alternate Conversation Camera AE", new[] { "Выключены", "Включены" }, new[] { D("Settings/bLetterBox", "0"), D("Settings/bLetterBox", "1") }));
        var noiseValues = new List<Dictionary<string, string>>();
        // Each noise level sets the enable flag plus six amplitudes: three per view. Level "0"
        // also disables the effect, and level "6" writes "6.5" for the third amplitude only.
        foreach (string level in new[] { "0", "1.5", "6" })
        {
            var choice = D("Global/bEnabled", level == "0" ? "false" : "true");
            foreach (string source in new[] { "FirstPerson", "ThirdPerson" })
                for (int degree = 1; degree <= 3; degree++) choice.Add(source + "/fAmplitude" + degree, level == "6" && degree == 3 ? "6.5" : level);
            noiseValues.Add(choice);
        }
        list.Add(new ModOption("noise", "Камера", "Покачивание камеры", "Camera Noise · движение от первого и третьего лица.", Noise, "Camera Noise", new[] { "Выключено", "Слабое", "Обычное" }, noiseValues.ToArray()));
        list.Add(new ModOption("damage", "Числа урона", "Отображение чисел", "Floating Damage · урон и восстановление здоровья.", Damage, "Floating Damage ver", new[] { "Скрыть числа", "Только урон", "Урон и лечение" }, new[] { D("Behavior/EnableHealth", "0", "Behavior/EnableMagicka", "0", "Behavior/EnableStamina", "0"), D("Behavior/EnableHealth", "1", "Behavior/EnableMagicka", "0", "Behavior/EnableStamina", "0"), D("Behavior/EnableHealth", "3", "Behavior/EnableMagicka", "0", "Behavior/EnableStamina", "0") }));
        list.Add(new ModOption("damage-size", "Числа урона", "Размер текста", "Размер обычного урона, блокирования и критических попаданий.", Damage, "Floating Damage ver", new[] { "Мелкий · 18", "Обычный · 24", "Крупный · 32" }, new[] { D("Font/Size", "18", "Font/BlockSize", "18", "Font/SneakSize", "18", "Font/CriticalSize", "18"), D("Font/Size", "24", "Font/BlockSize", "24", "Font/SneakSize", "24", "Font/CriticalSize", "24"), D("Font/Size", "32", "Font/BlockSize", "32", "Font/SneakSize", "32", "Font/CriticalSize", "32") }));
        // Each wheel option offers the shared Keys list as choices, storing the matching KeyCodes
        // value under InputBindings.MKB; Plan rejects duplicates among the three.
        foreach (string[] w in new[] { new[] {
            "wheel-open","Открыть колесо","toggleWheel"}, new[] {
            "wheel-next","Следующее колесо","nextWheel"}, new[] {
            "wheel-prev","Предыдущее колесо","prevWheel"}})
            list.Add(new ModOption(w[0], "Быстрый доступ", w[1], "Wheeler · клавиши внутри этой группы должны отличаться.", Wheel, "Wheeler_UI", Keys, KeyCodes.Select(k => D("InputBindings.MKB/" + w[2], k.ToString())).ToArray()));
        AddExpandedOptions(list);
        return list.ToArray();
    }
}
