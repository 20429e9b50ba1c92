/*
 * Detects files in the protected mod folders that were changed outside the installer, and stops
 * the install when such a change conflicts with the target. The static helpers classify paths.
 * RuntimeStatePath picks out three fixed files, and ProtectedPath accepts paths whose first folder
 * below Prefix is in the Protected set. An instance takes one Observe call per target file, with
 * the hash and size found on disk and the recorded receipt, and then one Complete call. Observe
 * throws at once when a file differs from both its receipt and its target, while missing files are
 * only collected and reported by Complete.
 */
using System;
using System.Collections.Generic;
using System.IO;

sealed class RfadOriginalGuard {
  /// <summary>
  /// Compared ignoring case; its nine characters are also the offset where ProtectedPath starts
  /// reading the folder name.
  /// </summary>
  const string Prefix = "MO2/mods/";
  /// <summary>
  /// Set from completedInstallation; when false, Observe and Complete do nothing at all.
  /// </summary>
  readonly bool managed;
  /// <summary>
  /// missing holds, in Observe order, target paths that had a receipt but no file on disk. external
  /// starts as patchChanged, becomes true at the first changed file Observe sees, and never goes
  /// back to false.
  /// </summary>
  readonly List<string> missing = new List<string>(); bool external;
  /// <summary>
  /// Counts distinct folder names; because the set's comparer ignores case, names that differ only
  /// in case would count once.
  /// </summary>
  internal static int ProtectedCount { get {
    return Protected.Count;
  } }
  /// <summary>
  /// Whole-path matches, ignoring case, for three fixed files. Observe skips them and
  /// RfadPeerChunks never offers them to peers, so local edits to them never count as conflicts.
  /// </summary>
  internal static bool RuntimeStatePath(string path) {
    return "MO2/mods/6_2_Base/Interface/MetaSkillsMenu/MSMData.json".Equals(path, StringComparison.OrdinalIgnoreCase) ||
        "MO2/mods/6_2_Base/Interface/MetaSkillsMenu/MSMHidden.json".Equals(path, StringComparison.OrdinalIgnoreCase) ||
        "MO2/mods/Custom Skills Framework/interface/MetaSkillsMenu/MSM_FLASH_SETTINGS.json".Equals(path, StringComparison.OrdinalIgnoreCase);
  }
  /// <summary>
  /// The folder name is the segment between Prefix and the next slash. Prefix +
  /// "Name/textures/a.dds" is protected when Name is in the set, and so is Prefix +
  /// "Name/sub/meta.ini". Prefix + "Name/meta.ini" is not, because only the whole remainder after
  /// the folder is compared with meta.ini.
  /// </summary>
  internal static bool ProtectedPath(string path) {
    // Null, paths outside Prefix and a bare Prefix + "Name" with no further slash all return
    // false; the last case comes from the separator check on the next lines.
    if (path == null || !path.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return false;
    var separator = path.IndexOf('/', Prefix.Length);
    // separator is an absolute index, so the folder length is separator minus Prefix.Length. For
    // Prefix + "/x" the name is empty and is not in the set.
    return separator >= 0 && Protected.Contains(path.Substring(Prefix.Length, separator - Prefix.Length)) && !path.Substring(separator + 1).Equals("meta.ini", StringComparison.OrdinalIgnoreCase);
  }
  /// <summary>
  /// A true patchChanged lets Complete report missing files even when no file on disk differs from
  /// its receipt.
  /// </summary>
  internal RfadOriginalGuard(bool completedInstallation, bool patchChanged) { managed = completedInstallation; external = patchChanged; }
  /// <summary>
  /// The message says the original files were changed outside the launcher and that the installed
  /// files were kept without undoing those changes. It names the first conflicting path.
  /// </summary>
  static IOException Conflict(string path) {
    return new IOException("Оригинальные файлы RFAD изменены вне нашего лаунчера. Установленные файлы сохранены без отката этих изменений; дождись совместимого пакета. Первый конфликт: " + path);
  }
  /// <summary>
  /// actual is the hash found on disk, or null when the file is absent, and actualSize is its
  /// length; baseline is the recorded receipt, or null. Seed files, runtime-state files and paths
  /// outside the protected folders are skipped, and a null target returns before its path is read.
  /// </summary>
  internal void Observe(RfadFile target, string actual, long actualSize, RfadInstallReceipt baseline) {
    if (!managed || target == null || target.Policy == "seed" || RuntimeStatePath(target.Path) || !ProtectedPath(target.Path)) return;
    // An absent file matters only when a receipt says it was there. It is queued for Complete
    // instead of thrown, so absence alone ends nothing until some external change is also seen.
    if (actual == null) { if (baseline != null) missing.Add(target.Path); return; }
    // A file present without a receipt counts as changed. With receipt H1 and size 10, a disk hash
    // of H1 and size 10 returns at once, while H2 or size 11 goes on.
    var changed = baseline == null || baseline.Hash != actual || baseline.Size != actualSize;
    if (!changed) return;
    external = true;
    // A change that already equals the target hash and size leaves the file as the install wants
    // it, so it is tolerated but still sets external. Receipt H1, disk H2 and target H2 passes;
    // target H3 throws, naming this path.
    if (actual != target.Hash || actualSize != target.Size) throw Conflict(target.Path);
  }
  /// <summary>
  /// Call after the last Observe. It throws for the first missing path only while external is set,
  /// so missing files with no other change pass silently, as does any call with managed false.
  /// </summary>
  internal void Complete() { if (managed && external && missing.Count > 0) throw Conflict(missing[0]); }
  /// <summary>
  /// Top-level folder names under Prefix that ProtectedPath guards, matched ignoring case. The
  /// meta.ini exemption is applied in ProtectedPath, not here.
  /// </summary>
  static readonly HashSet<string> Protected = new HashSet<string>(new[] {
    "1stperson Parry Animation","360 Movement Behavior SE","3rd Person Dual Wield Animation Fix SSE","6_0_Base","6_2_Base",
    "A Quality World Map","AI Overhaul SSE","Abandoned Fishing Shack SSE","Actor Limit Fix","ActorBasePerkFix",
    "AddItemMenu - Ultimate Mod Explorer","Additional Hunter Camps SSE","Address Library for SKSE Plugins","Alchemy Ingredients ENB Light","Alduin's Wall - Sven Fix",
    "Allow Dialogue Progress Bugfix","Ancient Dwemer Metal - My patches - Security Overhaul SKSE - Regional Locks","Ancient Nord Stalhrim","Animated Static Reload Fix","Animation Limit Crash Fix SSE",
    "Apocalypse - Magic of Skyrim","Apocalypse - Requiem Compatibility Patch","Arctic - Frost Effects Redux","Armor and Clothing Extension","Artifacts - The Ice Blade of the Monarch [SSE]",
    "Artifacts - The Tournament of the Ten Bloods [SSE]","Assorted Mesh Fixes - SMIM - Blended Roads Patch","Audio Overhaul - Immersive Sounds Integration (AOS - ISC Compatibility Patch)","Audio Overhaul for Skyrim SE","Autorun",
    "Azura Shrine Temple SSE","Bandit Lines Expansion","Base Object Swapper","Bent Pines II","Better Combat Escape - SSE",
    "Better Container Controls for SkyUI","Better Dynamic Ash SE (official)","Better Dynamic Snow SE","Better Jumping SE","Better Power Attack Direction Control - SSE",
    "Better SkyUI Config - Smart sorting by type","Better Third Person Selection (AE - SE)","Bijin Skin - CBBE","Bits and pieces child skin","Blended Roads",
    "BodySlide and Outfit Studio","Bodyslide Output","Bogmort - Mud Monsters of Morthal Swamp","Book Covers Skyrim","Bound Armory Requiem",
    "BountyQuestsRedone","Bright Waterfall Fix for ENB","Bug Fixes SSE","Butterflies Land True","Butterflies Unchained",
    "CBBE - 3BA Vanilla Armors - No Rim Lighting","CBBE Bodyslides","CBBE Hoods","Caliente's Beautiful Bodies Enhancer -CBBE-","Candle Flame Mesh Provided by Zangdar",
    "Cannibal Draugr on Solstheim (Bloodmoon Creature Restoration Project)","Carriage and Ferry Travel Overhaul - Fixes and Winterhold","Casting_Bar","Castle Volkihar Rebuilt - SSE","Cathedral - 3D Mountain Flowers",
    "Cathedral - 3D Pine Grass","Caves_and_mines_retexture","Character Overhaul for Requiem","Chih_meridia","Classic Sprinting Redone (SKSE64)",
    "Cloaks of Skyrim SSE","CoMAP","Colored_Unique_Item_Names","Combat Music Fix SKSE","Complete Crafting Overhaul Remastered",
    "Conditional Expressions - Subtle Face Animations","Console Commands Extender","ConsoleUtilSSE","Containers and Leveled Lists Fixes - Complete Loot Overhaul","Convenient Reading UI - SE",
    "Copy and Paste in Console","Creatures Skeletons","CritterSpawn Congestion Fix","Custom Skills Framework","Daedra-tastic Rune Spells",
    "Dapper Deliveries - A Courier Overhaul","Dawnguard Arsenal SSE","Dawnguard Map Markers","Deadly Dragons","Deadly Dragons - Settings Loader",
    "Deadly Spell Impacts","Death_Counter","Detection_Meter","Dialogue_Camera_Zoom","Disable Follower Collision",
    "Diverse Werewolves Collection SE","Don't Stay in The Water","Dragon Animation Replace in Special Edition","Dragon Claws Auto-Unlock","Draw 2 - Dual Weapon Equip-Unequip Animations",
    "Drelas' Cottage","Drunk Sinking Head Idle Fix SE","DynDOLOD Bright LOD Waterfall Fix","DynDOLOD Resources SE","Dynamic Animation Replacer",
    "ENB Helper SE","ENB Input Disabler","ENB Lights For Effect Shaders","ENB Particle Lights","EVG Animation Variance",
    "EVG Conditional Idles 1.4b","EZ2C Dialogue Menu - configurable - better navigation and control","ElSopa - Medieval Anvil Embers XD Patch","Embers XD","Enhanced Blood Textures",
    "Enhanced Blood Textures SE - Settings Loader","Enhanced Reanimation","Enhanced Volumetric Lighting and Shadows (EVLaS)","Equip Enchantment Fix","Essential Favorites",
    "Expressive Facegen Morphs SE","Expressive Facial Animation -Female Edition-","Expressive Facial Animation -Male Edition-","Extended Hotkeys (Any Key Binds)","Extended UI SSE",
    "FIX_IcyShardLancePhysDamage","FYX - 3D Whiterun Tree Circle","Farmhouse Chimneys SE","Faster Reanimation - SSE","Favorite Misc Items",
    "Female_Underwear","Feminine Khajiit Textures (Grey Cat and Leopard) [CBBE]","FileAccess Interface for Skyrim SE Scripts - FISSES","First Person Camera Height Fix","First Person Sneak Strafe-Walk Stutter Fix",
    "Fix Note icon for SkyUI (SKSE64 plugin)","Fixed Mesh Lighting","FlinchingSSE","Flute Animation Fix","Font Overhaul - Natural Typefaces for Skyrim (FONTS)",
    "Forget Spell","Fuz Ro D-oh - Silent Voice","Gesture Animation Remix (DAR)","Gildergreen Regrown","Graphics Megapatch",
    "Guard Dialogue Overhaul SE","Guard Shields Reborn","HD LODs Textures SE","HQ_LODs (disable if weak pc + run reqtificator)","HQ_Riften_Trees (disable if weak pc)",
    "Half Moon Creek","Half Moon Creek - RealisticWaterTwo - Patch - SE","Happy Puzzle Pillars - Convenient activation","High Gate Ruins Puzzle Reset Fix","High Poly Male Meshes - Vanilla plus Seamless Head SSE",
    "Hunters Not Bandits","I'm Walkin' Here","Immersive Fallen Trees SSE","Immersive Sounds - Compendium","Improved Hearthfire Lighting SE",
    "Improved Traps","Inventory Functions SE","JContainers SE","JS Lockpicking UI SE","JS Unique Utopia SE - Daggers",
    "Keyboard Shortcuts Fix","Keyword Item Distributor (KID)","King Olaf's Fire Festival Not Ending Fix","Knygdir's Tomb SSE","Labyrinthian Shalidor's Maze Fixes",
    "Landscape Fixes For Grass Mods","LichLord_rework","Lively Children Animations (DAR)","Loki's Wade In Water","Lux",
    "Lux Orbis","Lux Via","MCM Helper","MCM saved settings","Mage Armor Script Fix",
    "Mainland Stalhrim - Lite Edition","Majestic Mountains","Majestic Mountains DynDoLod Pack","Mannequin Management","Marked Treasure SSE",
    "Medieval Candlehorns and Sconces","Medieval Torch","Mfg Fix","Misc Dialogue Edits","Modern Clap Bug Fix",
    "More Dialogue Options","More Informative Console","More to Say","Morgenstern's Mushroom Circles - Updated","Mount Anthor Dragon Fix",
    "NET Script Framework","NPC AI Process Position Fix - NG","NPC_Extended_Dialogues (Only_EN_Voice)","Navigator - Navmesh Fixes","Neloth's Experimental Subject Quest (DLC2TTR4a) Fix",
    "Nemesis Output","Nilheim BQ Fix","No Crime Teleport RE","No Grass In Objects","No Lockpick Activate (SKSE) - Updated",
    "No More Swirl Effects From Absorb","Nocturnal Moths","NordenUI_RFAD_Edition","Nordic...ish - A TrueHUD preset based on Nordic UI","Oblivionesque Category Icons and Effects For SkyUI SE",
    "Obsidian Weathers and Seasons","Official Master Files – Cleaned","OnHit Animations Framework - SSE","Open Animation Replacer","Optimized USSEP Valdr Quest",
    "Outfit System (Armor Look Replacer)","PapyrusUtil SE - Modders Scripting Utility Functions","Player Rotation in ShowRaceMenu","Praedy's Staves AIO","Pretty Combat Animations",
    "Priest Vendors","PrivateProfileRedirector SE - Faster game start (INI file cacher)","Project New Reign - Nemesis Unlimited Behavior Engine","Provincial Courier Service","Quest Journal Limit Bug Fixer - Recover Disappeared Quests",
    "Quest Markers Restored","Quests Are In Skyrim","Quick Light SE","Quick Light SE Alternate Meshes","QuickLoot IE",
    "RFAD_New_Alchemy","RFAD_PATCH","RFAD_UI","RS Children Overhaul","RaceMenu",
    "RaceMenu 0.4.16 Memory Leak Hotfix (SE)","Radiant Requirements MCM","Realistic Dog Sounds","Realistic Water Two SE","Regional Save Names",
    "Relationship Dialogue Overhaul - RDO SE","Relationship Dialogue Overhaul - Update and MCM","Relaxed Sneak Animations","Remember Lockpick Angle - Updated","Remove Ugly Torch Glow Special Edition",
    "Reqtificator","Requiem - Beware The Dead","Requiem - Breaking Bad","Requiem - Deadly Dragons","Requiem - Dragonborn Patch",
    "Requiem - EnhancedUndeadSummon","Requiem - LeazerBoundArmor","Requiem - The Roleplaying Overhaul","Requiem - Ultimate Combat","Requiem For A Dream - Reward",
    "Requiem for a Dream","Requiem for a Dream - Alchemy","Requiem for a Dream - Animated Armoury","Requiem for a Dream - ArtifactsOfBoethiah","Requiem for a Dream - DivineBlessings",
    "Requiem for a Dream - Enchanting","Requiem for a Dream - IceBladeOfTheMonarch","Requiem for a Dream - Kelpie","Requiem for a Dream - Lichdom patch","Requiem for a Dream - Races",
    "Requiem for a Dream - StandingStones","Requiem for a Dream - Vampirism","Requiem_for_a_Dream_-_Triumvirate_Patch","RfaD - Armory","RfaD - Awaken",
    "RfaD - Coin Purse Fix","RfaD - Graphics","RfaD - Load Screens","RfaD - Music","RfaD - New Plants",
    "RfaD - Perks Spells Items For All","RfaD - Plants","RfaD - Stalhrim addon","RfaD - Thievs Guild Choices","RfaD - Trees",
    "RfaD Armory - Overwrite","RfaD Fixes Collection","RfaD SSE","RfaD_Skill_Tree","Rift Watchtower NavFix",
    "Rudification - Rudy Candles Expanded","Rudy ENB Obsidian Weathers ADDONS and REQUiRED Files","Run For Your Lives","SC_HorseReplacer","SD's Horn Candles SE",
    "SDS_Resist_Widget","SKSE Data 2.0.20","SKSE64 ini pre-download for lazy users","SSE Display Tweaks","SSE Display Tweaks - Auto Resolution",
    "SSE Engine Fixes (skse64 plugin)","SSE Gameplay Tweaks","SSIRT v4.1","STB Active Effects","STB_Resist_Widget",
    "Sales Overflow Solved","Scaleform Translation Plus Plus","Scrambled Bugs","Security Overhaul SKSE - Add-ons","Security Overhaul SKSE - Lock Variations",
    "Security Overhaul SKSE - Regional Locks","Serana Dialogue Add-On","Serana Dialogue Edit - Skyrim Special Edition","Serana's Hood Fix","Shalidor's Maze Puzzle Sound Fix (Labyrinthian)",
    "Simple Block Sparks- Script Free","Simple Dual Sheath","Simple Horse SE","Simple Offence Suppression","Skooma Pipes",
    "SkyHUD","SkySight Skins - Ultra HD Male Textures and Real Feet Meshes (4K2K HIGH)","SkyUI","SkyUI - Ghost Item Bug Fix","Skyrim - A Mountainous Experience",
    "Skyrim 3D Signs","Skyrim Coin Replacer Redux","Skyrim Fixes Collection","Skyrim Landscape and Water Fixes","Skyrim Priority SE AE - skse plugin",
    "Skyrim Reborn - Hjaalmarch Hold","Skyrim Reborn - Whiterun Hold","Skyrim Souls RE - Updated","Skyrim Unbound Reborn","Slash_Hit_Visual_Effects",
    "Sleeping Expanded - Animations and NPC reactions","Snow Whale Bones","Solstheim - Skaal Fishing Camp","Sovngarde_Font (disable for pelinal font)","Spell Perk Item Distributor",
    "Splashes Of Skyrim","Stackable Stones of Barenziah with Optional Quest Markers","Stagger Direction Fix - SSE","Stamina of Steeds","State Your Claw",
    "Stay At The System Page - Updated","Storm Lightning for SSE and VR (Minty Lightning 2019)","Stronger Swimming Animation SE","Suffer at Kynareth's","Synthesis Output",
    "Tavern AI fix","TextGen Output","The Paarthurnax Resolution","The Path of Transcendence - Lichdom","Thunder Sounds - WiZkiD Mix -",
    "Thunderbolt - HD Lightning","To Your Face Redux","TrapSwingingWall Script Fix","Triumvirate - Mage Archetypes","Triumvirate - SE Meshes",
    "True Storms Special Edition - Thunder Rain and Weather Redone","TrueHUD - HUD Additions","Twitching Plates Fix","Tyran_ArmorandWeapon","UIExtensions",
    "Ultimate Combat SE","Ultimate Combat and Creatures Behaviour compatibility for Nemesis","Unaggressive Dragon Priests Fix","Unique Markarth Doors - Security Overhaul SKSE - Base Object Swapper","Unique Skulls HD",
    "Unique Solstheim Grass","Unofficial Skyrim Special Edition Patch","Unread Books Glow","Veydosebrom Regions","VioLens - A Killmove Mod SE",
    "WIDeadBodyCleanupScript Crash Fix","Weapon Animation (Miraak's Sword)","Weapon Animation (Nightingale Bow)","Weapon Animation (Volendrung)","Weapons Armor Clothing and Clutter Fixes",
    "Wheeler_UI","Whose Quest Is It Anyway","WoW Dragon Mounds CTD Fix","Wonders of Weather","XP32 Maximum Skeleton Special Edition - Fixed Scripts",
    "XP32 Maximum Skeleton Special Extended RFAD","XPMSSE - Nemesis - Papyrus Stack Fix","XPMSSE Left Hand Sheathe Rotation Fix","XPMSSE Weapon Styles Uncloaked","XPtrainers",
    "Yes Im Sure","[RfaD] Experience","[RfaD] Main Menu","aMidianBorn Content Addon SE","cookeh's conditional and random animations",
    "customUI","dunPOISoldiersRaidOnStart Script Tweak","moreHUD Inventory Edition","moreHUD SE","powerofthree's Papyrus Extender",
    "powerofthree's Tweaks","refrain_music_pack","refrain_whiterun_grass","remove attack cancel feature","xLODGen Resource - SSE Terrain Tamriel",
    "xLoadGen Output"}, StringComparer.OrdinalIgnoreCase);
}
