/*
 * Reads an MO2 profile's enabled plugins and a wardrobe item catalog, plus per-character JSON
 * cards written by the game side, and turns them into armor, hair, face preset and saved-look
 * lists. Applying a look, clearing an outfit or undoing first validates the request against the
 * catalog, the enabled plugins, the character and the plugin file hashes, then writes a
 * per-character request JSON through FileTransaction.Commit. The game answers with receipt files,
 * which RequestStatus matches to the request by its id. All exchange files sit under a folder
 * named by a hash token of the profile, and PrepareLaunch creates that folder and profile.json
 * before launch. Parsed catalogs are cached in static fields shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using WelbeLio;

/// <summary>
/// Each instance is a snapshot: the plugin set and the modlist text are read once in the
/// constructor, while Characters, Faces and the status methods reread their files on every call.
/// </summary>
internal sealed class PlayerData {
public const string Plugin="IxleZo - Launcher Bridge.esp";
public const string Mod="IxleZo - Launcher Bridge 2.3";
/// <summary>
/// Relative to Root. Base appends the profile token, so each profile's characters, requests,
/// receipts, undo records and preferences live in their own folder.
/// </summary>
public const string Data="MO2/overwrite/SKSE/Plugins/StorageUtilData/IxleZo/";
/// <summary>
/// Token is the 16-character value from ProfileToken. Characters, RequireCharacter and CanUndo
/// reject game-side JSON whose "profile" field holds any other token.
/// </summary>
public readonly string Root,Profile,Token,Base;
public readonly Dictionary<string,WardrobeItem> Items;
public readonly HashSet<string> Plugins;
private readonly string modlist;
/// <summary>
/// Maps a plugin file name to the lowercase hex SHA-256 stored with the catalog.
/// ValidateLiveCatalog compares it with the current file before a look is queued.
/// </summary>
internal readonly Dictionary<string,string> CatalogHashes;
/// <summary>
/// Set only by the public constructor, so only instances built from the stored snapshot check
/// CatalogStore staleness in Queue.
/// </summary>
private bool runtimeCatalog;
/// <summary>
/// Ids are pasted into paths such as requests/&lt;id&gt;.json. The pattern allows 1 to 96 letters,
/// digits, underscores or hyphens, so no slash or dot can get into those paths.
/// </summary>
private static readonly Regex SafeId=new Regex("^[a-zA-Z0-9_-]{1,96}$");
/// <summary>
/// ValidatePreferences looks entries up by id and reads their mod and values. The label and value
/// arrays run in parallel, so choosing "10 строк" stores 10.
/// </summary>
public static readonly BridgeChoice[] Choices=new BridgeChoice[]{
 new BridgeChoice("ql-combat","Обыск во время боя","QuickLoot · показывать окно добычи в бою.","QuickLootIE.esp",new[]{"Скрывать","Показывать"},new[]{0,1}),
 new BridgeChoice("ql-empty","Пустые контейнеры","QuickLoot · отображение окна у пустого контейнера.","QuickLootIE.esp",new[]{"Скрывать","Показывать"},new[]{0,1}),
 new BridgeChoice("ql-mounted","Обыск верхом","QuickLoot · доступ к окну добычи в седле.","QuickLootIE.esp",new[]{"Выключен","Включён"},new[]{0,1}),
 new BridgeChoice("ql-lines","Строк в окне добычи","QuickLoot · максимальная высота списка.","QuickLootIE.esp",new[]{"5 строк","7 строк","10 строк"},new[]{5,7,10}),
 new BridgeChoice("ql-scale","Размер окна добычи","QuickLoot · размер текста и окна.","QuickLootIE.esp",new[]{"85%","100%","115%"},new[]{85,100,115}),
 new BridgeChoice("ql-sort","Порядок добычи","QuickLoot · два готовых порядка автора: стандартный и Goblin.","QuickLootIE.esp",new[]{"Стандартный","Goblin · добыча"},new[]{1,2}),
 new BridgeChoice("vl-chance","Добивания в ближнем бою","VioLens · вероятность подходящего добивания; доступность также зависит от режима мода.","VioLens SE.esp",new[]{"Выключить вероятность","Редко · 10%","Иногда · 25%","Часто · 50%"},new[]{0,10,25,50}),
 new BridgeChoice("vl-ranged","Добивания издалека","VioLens · вероятность подходящей сцены с луком или магией.","VioLens SE.esp",new[]{"Выключить вероятность","Редко · 10%","Иногда · 25%","Часто · 50%"},new[]{0,10,25,50}),
 new BridgeChoice("vl-camera","Камера добивания","VioLens · перспектива ближнего добивания.","VioLens SE.esp",new[]{"Обычная","От первого лица","От третьего лица","Умная"},new[]{0,1,2,6}),
 new BridgeChoice("vl-immunity","Добивания против героя","VioLens · запретить противникам запускать добивание игрока.","VioLens SE.esp",new[]{"Разрешить","Запретить"},new[]{0,1})
};

/// <summary>
/// SHA-256 of the UTF-8 name, hex without dashes, cut to the first 16 characters (8 bytes) and
/// lowercased. Equal names always give equal tokens, which is why Recipes reuses this for stable
/// import ids.
/// </summary>
public static string ProfileToken(string profile){
 using(System.Security.Cryptography.SHA256 h=System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(h.ComputeHash(System.Text.Encoding.UTF8.GetBytes(profile))).Replace("-","").Substring(0,16).ToLowerInvariant();
}
private static string embeddedCatalog;
private static string loadedCatalog;
/// <summary>
/// Cache of the last parsed catalog. The constructor reuses it only when handed the very same
/// string object; a catalog reread with identical text is parsed again and replaces the cache.
/// </summary>
private static Dictionary<string,WardrobeItem> loadedItems;
private static Dictionary<string,string> loadedHashes;
private static string Catalog(){ return embeddedCatalog ?? (embeddedCatalog=Assets.Text("CharacterCatalog.json")); }
/// <summary>
/// Reads the stored snapshot, passes all of it to PreviewLibrary, and returns only its character
/// catalog text for parsing.
/// </summary>
private static string Catalog(string root,string profile){
 CatalogSnapshot s=CatalogStore.Read(root,profile);
 PreviewLibrary.Use(s);
 return s.character;
}
/// <summary>
/// The chained constructor runs first; only then is the instance marked as built from the stored
/// snapshot.
/// </summary>
public PlayerData(string root,string profile):this(root,profile,Catalog(root,profile)){ runtimeCatalog=true; }
/// <summary>
/// A null catalog leaves Items and CatalogHashes empty, so armor, hair and look validation find
/// nothing, while plugin checks and preferences still work.
/// </summary>
public static PlayerData ForSettings(string root,string profile){ return new PlayerData(root,profile,null); }
internal PlayerData(string root,string profile,string catalog){
 Root=root;Profile=profile;Token=ProfileToken(profile);Base=Data+Token+"/";
 // At resolves every path through FileTransaction.Within against Root. If modlist.txt or
 // plugins.txt is missing, File throws here, so the profile must exist.
 modlist=File.ReadAllText(At("MO2/profiles/"+profile+"/modlist.txt"));
 // Only lines starting with '*' count as enabled. The marker is dropped, the name trimmed, and
 // lookups ignore case.
 Plugins=new HashSet<string>(File.ReadAllLines(At("MO2/profiles/"+profile+"/plugins.txt")).Where(s=>s.StartsWith("*")).Select(s=>s.Substring(1).Trim()),StringComparer.OrdinalIgnoreCase);
 // The base masters are added whatever plugins.txt lists, so items from them always pass the
 // Plugins checks.
 foreach(string p in new[]{"Skyrim.esm","Update.esm","Dawnguard.esm","HearthFires.esm","Dragonborn.esm"}) Plugins.Add(p);
 // The optional Skyrim.ccc adds each line that is not blank and does not start with '#'.
 string ccc=At("Skyrim.ccc"); if(File.Exists(ccc)) foreach(string l in File.ReadAllLines(ccc).Where(s=>s.Trim().Length>0 && !s.StartsWith("#"))) Plugins.Add(l.Trim());
 if(catalog==null){ Items=new Dictionary<string,WardrobeItem>(StringComparer.OrdinalIgnoreCase); CatalogHashes=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase); return; }
 // Comparing references instead of text skips reparsing when the same snapshot string is passed
 // again.
 if(object.ReferenceEquals(catalog,loadedCatalog) && loadedItems!=null){ Items=loadedItems;CatalogHashes=loadedHashes;return; }
 // The catalog must be a JSON object with an "items" list and a "plugins" map. A missing key
 // throws KeyNotFoundException out of the constructor.
 Dictionary<string,object> snapshot=FileTransaction.Json.Deserialize<Dictionary<string,object>>(catalog);
 // ToDictionary throws ArgumentException if two items have keys that differ only by case.
 Items=FileTransaction.Json.ConvertToType<List<WardrobeItem>>(snapshot["items"]).ToDictionary(x=>x.key,StringComparer.OrdinalIgnoreCase);
 CatalogHashes=new Dictionary<string,string>(FileTransaction.Json.ConvertToType<Dictionary<string,string>>(snapshot["plugins"]),StringComparer.OrdinalIgnoreCase);
 loadedCatalog=catalog;loadedItems=Items;loadedHashes=CatalogHashes;
}
private string At(string p){ return FileTransaction.Within(Root,p); }
/// <summary>
/// Needs both conditions: the bridge plugin enabled in plugins.txt, and SettingsStore reporting the
/// bridge mod active in the modlist text.
/// </summary>
public bool Connected { get { return Plugins.Contains(Plugin) && SettingsStore.Active(modlist,Mod); } }
private static bool GoodId(string id){ return id!=null && SafeId.IsMatch(id); }
/// <summary>
/// The id is written as uppercase hex padded to six digits: ("A.esp", 2048) gives "A.esp|000800".
/// Catalog keys and face part identifiers are looked up in this form.
/// </summary>
public static string FormKey(string plugin,int id){ return plugin+"|"+id.ToString("X6"); }
public static bool SameKey(string a,string b){ return string.Equals(a,b,StringComparison.OrdinalIgnoreCase); }

public PlayerCard[] Characters(){
 string dir=At(Base+"characters");
 if(!Directory.Exists(dir)) return new PlayerCard[0];
 List<PlayerCard> cards=new List<PlayerCard>();
 // A file that fails to parse is skipped, not fatal: only ArgumentException and
 // InvalidOperationException from deserialization are swallowed.
 foreach(string file in Directory.GetFiles(dir,"*.json")) try{
  PlayerCard c=FileTransaction.Json.Deserialize<PlayerCard>(File.ReadAllText(file));
  // A card is accepted only with schema 1, sex 0 or 1, a race, a valid id equal to the file name,
  // this profile's token and a non-blank name.
  if(c!=null && c.schema==1 && (c.sex==0 || c.sex==1) && !string.IsNullOrWhiteSpace(c.race) && GoodId(c.id) && c.profile==Token && Path.GetFileNameWithoutExtension(file)==c.id && !string.IsNullOrWhiteSpace(c.name)) cards.Add(c);
 }catch(ArgumentException){
 }catch(InvalidOperationException){
 }
 return cards.OrderBy(c=>c.name).ToArray();
}
/// <summary>
/// Null gives an empty string, and a key missing from the catalog is shown as the raw key.
/// </summary>
public string NameOf(string key){ WardrobeItem i; return key==null?"":(Items.TryGetValue(key,out i)? i.name:key); }
public IEnumerable<WardrobeItem> Armor(string query){
 // Both the item's plugin and its source must be enabled. The query is matched case-insensitively
 // as a substring of name, plugin and editor id joined together.
 return Items.Values.Where(i=>i.kind=="ARMO" && Plugins.Contains(i.plugin) && Plugins.Contains(i.source) && (string.IsNullOrWhiteSpace(query) || (i.name+" "+i.plugin+" "+i.editor).IndexOf(query,StringComparison.OrdinalIgnoreCase)>=0)).OrderBy(i=>i.name);
}
public IEnumerable<WardrobeItem> Hair(PlayerCard c,string query){
 // Item sex 0 fits everyone; otherwise bit (1 << card sex) must be set. Sex 0 tests bit 2 and sex
 // 1 tests bit 4, so item sex 2 fits only sex 0. An empty race list fits every race, and a null
 // card skips both tests.
 return Items.Values.Where(i=>i.kind=="HDPT" && i.partType==3 && i.playable && Plugins.Contains(i.plugin) && Plugins.Contains(i.source)
  && (c==null || ((i.sex==0 || ((i.sex&(1<<c.sex))!=0)) && (i.races==null || i.races.Length==0 || i.races.Any(r=>SameKey(r,c.race))))) && (string.IsNullOrWhiteSpace(query) || (i.name+" "+i.plugin).IndexOf(query,StringComparison.OrdinalIgnoreCase)>=0)).OrderBy(i=>i.name);
}

public FacePreset[] Faces(){
 string rel="SKSE/Plugins/CharGen/Presets";
 // Search order: overwrite, then each modlist line starting with '+' in file order, then Data/.
 // Since a logical name is listed only the first time it is seen, earlier roots win.
 IEnumerable<string> roots=new[]{"MO2/overwrite/"}.Concat(modlist.Split('\n').Select(l=>l.Trim()).Where(l=>l.StartsWith("+")).Select(l=>"MO2/mods/"+l.Substring(1)+"/")).Concat(new[]{"Data/"});
 HashSet<string> emitted=new HashSet<string>(StringComparer.OrdinalIgnoreCase); List<FacePreset> list=new List<FacePreset>();
 foreach(string rootRel in roots){
  string folder=At(rootRel+rel); if(!Directory.Exists(folder)) continue;
  foreach(string file in Directory.GetFiles(folder,"*.jslot",SearchOption.AllDirectories)){
   // The path relative to the preset folder keeps its subfolders with '/', and dropping the six
   // characters of ".jslot" gives the logical name: "sub/My_Face.jslot" becomes "sub/My_Face".
   string f=file.Substring(folder.Length+1).Replace('\\','/'), logical=f.Substring(0,f.Length-6);
   // Add runs before the prefix checks, so a skipped NRBefore_ or NRCurrent_ name also blocks
   // same-named files in later roots.
   if(!emitted.Add(logical) || logical.StartsWith("NRBefore_") || logical.StartsWith("NRCurrent_")) continue;
   FacePreset p=new FacePreset{name=logical.Replace('_',' '),path=rootRel+rel+"/"+f,logical=logical};
   try{
    // Presets over 8,000,000 bytes are not parsed. Like every check below, this puts a problem
    // message on the preset instead of dropping it.
    if(new FileInfo(file).Length>8000000) throw new InvalidDataException("Файл пресета слишком велик.");
    Dictionary<string,object> j=FileTransaction.Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(file));
    var parts=j.ContainsKey("headParts")?FileTransaction.Json.ConvertToType<List<Dictionary<string,object>>>(j["headParts"]):new List<Dictionary<string,object>>();
    if(parts.Count==0) throw new InvalidDataException("В пресете нет частей головы.");
    // sex starts with both bits (3) and is narrowed by AND with each part's nonzero sex. races
    // stays null until some part limits races.
    HashSet<string> plugins=new HashSet<string>(StringComparer.OrdinalIgnoreCase),races=null;int sex=3;
    foreach(var part in parts){
     object raw; if(!part.TryGetValue("formIdentifier",out raw)) throw new InvalidDataException("Старый формат пресета без устойчивых ссылок. Сначала пересохрани его в RaceMenu.");
     // The split is at the last '|', so "A.esp|00ABCD" needs plugin "A.esp". A '|' at index 0 or
     // none at all is rejected.
     string id=Convert.ToString(raw); int sep=id.LastIndexOf('|'); if(sep<=0) throw new InvalidDataException("Неверная ссылка на часть головы.");
     plugins.Add(id.Substring(0,sep)); WardrobeItem item; if(!Items.TryGetValue(id,out item)) throw new InvalidDataException("Часть головы отсутствует в проверенном каталоге: "+id);
     // Parts with sex 2 and 3 leave 2, so the preset fits only sex 0. Parts with 2 and 4 leave 0,
     // and FaceProblem then rejects every character.
     if(item.sex!=0) sex&=item.sex;
     if(item.races!=null && item.races.Length>0){ if(races==null) races=new HashSet<string>(item.races,StringComparer.OrdinalIgnoreCase); else races.IntersectWith(item.races); }
    }
    p.required=plugins.ToArray(); p.races=races==null?new string[0]:races.ToArray(); p.sex=sex;
    // An empty intersection means no race fits every part at once.
    if(races!=null && races.Count==0) p.problem="Части головы рассчитаны на разные расы.";
    // Runs last, so a missing-plugin message replaces the race message.
    var missing=plugins.Where(n=>!Plugins.Contains(n)).ToArray(); if(missing.Length>0) p.problem="Нужны включённые моды: "+String.Join(", ",missing);
   }catch(Exception ex){ if(!(ex is IOException) && !(ex is InvalidDataException) && !(ex is ArgumentException) && !(ex is InvalidOperationException)) throw; p.problem=ex.Message; }
   list.Add(p);
  }
 }
 return list.OrderBy(f=>f.name).ToArray();
}
/// <summary>
/// An inherent preset problem is returned even without a character; sex and race are checked only
/// when a card is given.
/// </summary>
public static string FaceProblem(FacePreset f,PlayerCard c){
 if(f==null) return null;
 if(!String.IsNullOrEmpty(f.problem)) return f.problem;
 if(c==null) return null;
 if((f.sex&(1<<c.sex)) == 0) return "Пресет рассчитан на другой пол персонажа.";
 if(f.races!=null && f.races.Length>0 && !f.races.Any(r=>SameKey(r,c.race))) return "Части головы этого пресета не подходят расе героя.";
 return null;
}

private List<LookRecipe> ReadRecipeLibrary(out byte[] original){
 string path=At("MO2/overwrite/SKSE/Plugins/StorageUtilData/IxleZo/library.json");
 // The size check runs before any bytes are read; a missing file passes it.
 if(File.Exists(path) && new FileInfo(path).Length>16000000) throw new InvalidDataException("Файл библиотеки слишком велик.");
 original=FileTransaction.Read(path);
 // A null read means no library file yet, which counts as an empty list.
 if(original==null) return new List<LookRecipe>();
 string text=FileTransaction.Decode(original);
 if(!text.TrimStart().StartsWith("[",StringComparison.Ordinal)) throw new InvalidDataException("В файле нет списка сохранённых образов.");
 List<LookRecipe> recipes=FileTransaction.Json.Deserialize<List<LookRecipe>>(text);
 if(recipes==null) throw new InvalidDataException("В файле нет списка сохранённых образов.");
 return recipes;
}
/// <summary>
/// The exception kinds that mean the library file is unreadable or malformed. Recipes turns these
/// into a warning; SaveRecipe refuses to write.
/// </summary>
private static bool RecipeLibraryReadFailure(Exception e){ return e is IOException || e is UnauthorizedAccessException || e is InvalidDataException || e is ArgumentException || e is InvalidOperationException || e is InvalidCastException; }
private static string RecipeLibraryWarning(Exception e){ return "Не удалось прочитать библиотеку образов. Исходный файл library.json сохранён; добавление образов остановлено до восстановления файла. "+e.Message; }

/// <summary>
/// Merges the curated looks for the sex, the saved library and outfits imported from
/// OutfitSystemData.json, keeps looks with sex below 0 or equal to the sex, and attaches each one's
/// problem text.
/// </summary>
public LookRecipe[] Recipes(PlayerCard hero=null,int fallbackSex=0){
 int sex=hero==null?fallbackSex:hero.sex;
 List<LookRecipe> recipes=new List<LookRecipe>(CuratedLooks.For(sex));
 string libraryWarning=null;
 byte[] libraryOriginal;
 try{ recipes.AddRange(ReadRecipeLibrary(out libraryOriginal)); }
 catch(Exception e){ if(!RecipeLibraryReadFailure(e)) throw; libraryWarning=RecipeLibraryWarning(e); }
 string outfits=ModSettings.ResolveOptional(Root,modlist,"SKSE/Plugins/OutfitSystemData.json");
 if(outfits!=null)try{
  var data=FileTransaction.Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(At(outfits)));
  foreach(var raw in FileTransaction.Json.ConvertToType<List<Dictionary<string,object>>>(data["outfits"])){
   string name=Convert.ToString(raw["name"]);
   // Outfits whose names start with "NR_" are skipped.
   if(name.StartsWith("NR_")) continue;
   // Each armor becomes a FormKey from modName and localFormId, with duplicates removed ignoring
   // case.
   string[] keys=FileTransaction.Json.ConvertToType<List<Dictionary<string,object>>>(raw["armors"]).Select(a=>FormKey(Convert.ToString(a["modName"]),Convert.ToInt32(a["localFormId"]))).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
   // The id comes from ProfileToken of the outfit name, so the same outfit keeps its id across
   // calls.
   recipes.Add(new LookRecipe{id="import_"+ProfileToken(name),name=name+" · из игры",armors=keys});
  }
 }catch(ArgumentException){
 }catch(KeyNotFoundException){
 }catch(InvalidCastException){
 }
 LookRecipe[] result=recipes.Where(r=>r!=null && (r.sex <0 || r.sex==sex)).ToArray();
 // With no hero, problems are checked against a placeholder card built from the fallback sex and a
 // fixed race key.
 PlayerCard basis=hero ?? new PlayerCard{sex=sex,race="Skyrim.esm|013746"};
 // owned is false here, so inventory is not checked in the list.
 foreach(LookRecipe r in result) r.problem=RecipeProblem(r,basis,false);
 if(libraryWarning==null) return result;
 // The placeholder look has no armors and its problem set, so it appears in the list but cannot
 // pass.
 return result.Concat(new[]{new LookRecipe{id="library_read_error",name="Сохранённые образы недоступны",description=libraryWarning,problem=libraryWarning,armors=new string[0]}}).ToArray();
}

/// <summary>
/// Returns the first problem found, or null.
/// </summary>
public string RecipeProblem(LookRecipe recipe,PlayerCard target,bool owned){
 if(recipe==null) return "Выбери образ.";
 // Valid ranges: sex -1 (any), 0 or 1; mode 0 or 1.
 if(recipe.sex<-1 || recipe.sex>1 || recipe.mode<0 || recipe.mode>1) return "У образа неверные параметры. Выбери другой или создай новый.";
 if(target!=null && recipe.sex>=0 && recipe.sex!=target.sex) return "Образ рассчитан на другой пол. Выбери подходящий вариант.";
 List<string> selected=new List<string>();
 foreach(string key in recipe.armors ?? new string[0]){
  // Each armor is checked against the ones accepted before it, so duplicates and slot overlaps
  // inside the look are caught.
  string problem=AddProblem(key,selected,target,owned);
  if(problem!=null) return NameOf(key)+": "+problem;
  selected.Add(key);
 }
 // Hair goes through ValidateItems with owned false; its exception message becomes the return
 // value.
 if(!String.IsNullOrEmpty(recipe.hair)) try{ ValidateItems(null,recipe.hair,target,false); }catch(InvalidDataException ex){ return ex.Message; }
 return null;
}
public void SaveRecipe(LookRecipe recipe,Action guard){
 // The 1 to 64 limit applies to the trimmed name.
 if(String.IsNullOrWhiteSpace(recipe.name) || recipe.name.Trim().Length>64) throw new InvalidDataException("Назови образ: от 1 до 64 символов.");
 if(recipe.sex<-1 || recipe.sex>1 || recipe.mode<0 || recipe.mode>1) throw new InvalidDataException("Неверные параметры образа.");
 // No target card, so sex, race and inventory are not checked on save.
 ValidateItems(recipe.armors,recipe.hair,null,false);
 const string path="MO2/overwrite/SKSE/Plugins/StorageUtilData/IxleZo/library.json";
 byte[] original; List<LookRecipe> recipes;
 try{
  recipes=ReadRecipeLibrary(out original);
 }catch(Exception e){
  if(!RecipeLibraryReadFailure(e)) throw;
  // An unreadable library aborts the save rather than being replaced by a list holding only the
  // new look.
  throw new InvalidDataException(RecipeLibraryWarning(e),e);
 }
 // A fresh id is always assigned, and family, description and problem are cleared before the look
 // is stored.
 recipe.id="look_"+Guid.NewGuid().ToString("N"); recipe.name=recipe.name.Trim(); recipe.family=null;recipe.description=null;recipe.problem=null; recipes.Add(recipe);
 // The change carries the bytes read above as the file's prior content.
 FileTransaction.Commit(Root,new[]{new FileChange(path,original,FileTransaction.Bytes(FileTransaction.Json.Serialize(recipes)))},"character",guard);
}
public string AddProblem(string key,IEnumerable<string> selected,PlayerCard c,bool owned){
 WardrobeItem item;
 // The checks run in a fixed order: catalog and enabled plugins, preview image, duplicate, the
 // 24-item limit, slot overlap, and ownership last.
 if(key==null || !Items.TryGetValue(key,out item) || item.kind!="ARMO" || !Plugins.Contains(item.plugin) || !Plugins.Contains(item.source)) return "Предмет недоступен в этом прохождении.";
 string imageProblem=PreviewLibrary.ArmorProblem(item,c);
 if(imageProblem!=null) return imageProblem;
 string[] keys=selected==null?new string[0]:selected.ToArray();
 if(keys.Any(k=>SameKey(k,key))) return "Этот предмет уже добавлен в комплект.";
 if(keys.Length>=24) return "В комплекте уже 24 предмета. Сначала убери один.";
 // Slots are bit masks: if another item has 0x5 and the new one 0x4, the overlap 0x4 is reported
 // by SlotNames.
 foreach(string k in keys){ WardrobeItem other; if(Items.TryGetValue(k,out other) && (other.slots&item.slots)!=0) return "Занято: «"+other.name+"» — "+SlotNames(other.slots&item.slots)+". Сначала убери его из комплекта."; }
 // Ownership is checked only in owned mode and needs the key in the card's inventory list.
 if(owned && (c==null || c.inventory==null || !c.inventory.Any(k=>SameKey(k,key)))) return "В последнем списке инвентаря этого предмета нет. Выбери «Только внешность» или обнови сведения героя.";
 return null;
}
public static string SlotNames(uint mask){
 List<string> s=new List<string>(); string[] names={"голова","волосы","тело","кисти","предплечья","амулет","кольцо","ступни","голени","щит","хвост","длинные волосы","лицо"};
 // Bit i takes the i-th name; bits past the list are shown as slot i+30. Mask 0x5 gives "голова,
 // тело".
 for(int i=0;i<32;i++) if(((int)mask&(1<<i))!=0) s.Add(i<names.Length?names[i]:"слот "+(i+30));
 return String.Join(", ",s);
}
private void ValidateItems(string[] armors,string hair,PlayerCard c,bool owned){
 var selected=new List<string>();
 // A list over 24 is rejected before any item is checked.
 if(armors!=null && armors.Length>24) throw new InvalidDataException("В одном образе можно выбрать до 24 предметов.");
 foreach(string key in armors ?? new string[0]){
  string problem=AddProblem(key,selected,c,owned); if(problem!=null) throw new InvalidDataException(problem); selected.Add(key);
 }
 if(!String.IsNullOrEmpty(hair)){
  // Hair must be a catalog HDPT with part type 3 that Hair also returns for this card, which adds
  // the playable, plugin, sex and race tests.
  WardrobeItem h; if(!Items.TryGetValue(hair,out h) || h.kind!="HDPT" || h.partType!=3 || !Hair(c,"").Any(x=>SameKey(x.key,hair))) throw new InvalidDataException("Причёска не подходит герою или её мод выключен.");
  string imageProblem=PreviewLibrary.ItemProblem(hair); if(imageProblem!=null) throw new InvalidDataException(imageProblem);
 }
}
private void ValidateLiveCatalog(IEnumerable<string> keys){
 // Hashes each distinct source plugin of the given keys once. Null keys and keys missing from
 // Items are skipped.
 foreach(string source in keys.Where(k=>k!=null && Items.ContainsKey(k)).Select(k=>Items[k].source).Distinct(StringComparer.OrdinalIgnoreCase)){
  string expected,resolved=ModSettings.ResolveOptional(Root,modlist,source);
  // A plugin that cannot be resolved in the modlist, or has no recorded hash, stops the apply.
  if(resolved==null || !CatalogHashes.TryGetValue(source,out expected)) throw new IOException("Обнови каталог: не найден плагин "+source);
  // The whole current file is hashed and compared with the catalog hash as lowercase hex.
  using(System.Security.Cryptography.SHA256 s=System.Security.Cryptography.SHA256.Create()) using(FileStream f=File.OpenRead(At(resolved))) {
   string actual=BitConverter.ToString(s.ComputeHash(f)).Replace("-","").ToLowerInvariant(); if(actual!=expected) throw new IOException("После составления каталога изменился "+source+". Применение образа остановлено до обновления каталога.");
  }
 }
}
private void RequireCharacter(PlayerCard c){
 if(!Connected) throw new InvalidOperationException("Связь с игрой ещё не установлена.");
 // The card must still appear in Characters() as reread from disk, not only be well formed.
 if(c==null || !GoodId(c.id) || c.profile!=Token || !Characters().Any(x=>x.id==c.id)) throw new InvalidOperationException("Выбери подключённого персонажа.");
}
public string ClearOutfit(PlayerCard c,Action guard){
 // There is one request file per character, so a new request replaces any pending one. The
 // returned id lets callers match it to a receipt.
 RequireCharacter(c);string path=Base+"requests/"+c.id+".json", request="r"+Guid.NewGuid().ToString("N");
 var req=new{schema=1,profile=Token,character=c.id,request=request,action="clearOutfit",outfit=0,appearance=0,sex=c.sex,race=c.race,name="Одежда из игры"};
 FileTransaction.Commit(Root,new[]{new FileChange(path,FileTransaction.Read(At(path)),FileTransaction.Bytes(FileTransaction.Json.Serialize(req)))},"character",guard);
 return request;
}
public string OutfitStatus(PlayerCard c){
 if(c==null) return "Выбери подключённого героя. Гардеробом пользоваться необязательно.";
 // Cards with bridgeVersion below 2 carry no outfit state, so a generic hint is shown.
 if(c.bridgeVersion < 2) return "Можно отключить выбранный наряд и показывать надетую в игре одежду.";
 if(c.outfitActive==1) return "Внешний наряд включён · надетая броня скрыта под ним.";
 if(c.outfitAutoSwitch==1) return "Включено автоматическое переключение внешних нарядов.";
 return "Обычная экипировка · видна одежда, которую ты надеваешь в игре.";
}
public string ClearOutfitStatus(PlayerCard c){
 // Returns null unless the pending request for this character is a clearOutfit one.
 if(c==null || !GoodId(c.id) || Value(ReadStatus(At(Base+"requests/"+c.id+".json")),"action")!="clearOutfit") return null;
 return RequestStatus(c);
}
/// <summary>
/// Returns the new request id. recipe must not be null, even for undo.
/// </summary>
public string Queue(PlayerCard c,LookRecipe recipe,FacePreset face,bool outfit,bool appearance,bool undo,Action guard){
 RequireCharacter(c);
 // Undo needs neither outfit nor appearance.
 if(!undo && !outfit && !appearance) throw new InvalidOperationException("Выбери одежду, пресет внешности или причёску.");
 if(recipe.mode < 0 || recipe.mode>1) throw new InvalidDataException("Неверный режим гардероба.");
 // All validation below applies only to apply requests; an undo request skips it and sends no
 // armors, hair or face.
 if(!undo){
  // Only instances built from the stored snapshot check CatalogStore staleness.
  if(runtimeCatalog && CatalogStore.Inspect(Root,Profile,false).stale) throw new InvalidDataException("Состав модов изменился или каталог требует проверки. Обнови каталог перед применением образа.");
  if(recipe.sex>=0 && recipe.sex!=c.sex) throw new InvalidDataException("Пол образа отличается от выбранного героя. Верни манекен «По выбранному герою» или выбери другого персонажа.");
  if(appearance && face==null && String.IsNullOrEmpty(recipe.hair)) throw new InvalidDataException("Выбери пресет внешности или причёску.");
  // Mode 1 turns on the inventory check, so every armor must be in the card's inventory list.
  ValidateItems(outfit?recipe.armors:null,appearance?recipe.hair:null,c,recipe.mode==1);
  if(outfit && (recipe.armors==null || recipe.armors.Length==0)) throw new InvalidDataException("Добавь хотя бы один предмет в наряд.");
  string problem=FaceProblem(face,c); if(appearance && problem!=null) throw new InvalidDataException(problem);
  // Hair is included only when appearance is set; a null entry is skipped inside
  // ValidateLiveCatalog.
  ValidateLiveCatalog((outfit?(recipe.armors??new string[0]):new string[0]).Concat(new[]{appearance?recipe.hair:null}));
  if(face!=null && appearance){
   // Presets are also rescanned, so a preset that changed or vanished since listing is refused.
   if(face.logical.Contains("..") || face.logical.Contains(":")) throw new InvalidDataException("Неверный путь пресета.");
   if(!Faces().Any(f=>f.path==face.path && FaceProblem(f,c)==null)) throw new InvalidDataException("Пресет изменился или недоступен. Обнови страницу.");
  }
 }
 string path=Base+"requests/"+c.id+".json", request="r"+Guid.NewGuid().ToString("N");
 string[] armors=outfit && !undo?recipe.armors:new string[0];
 // The Items indexers rely on the validation above; armor and hair keys are read only for non-undo
 // requests.
 var refs=armors.Select(k=>new{plugin=Items[k].plugin,id=Items[k].id}).ToArray(); WardrobeItem hair=appearance && !undo && !String.IsNullOrEmpty(recipe.hair)?Items[recipe.hair]:null;
 // A missing hair is sent as an empty plugin with id 0, and a missing face as an empty string.
 var q=new{schema=1,profile=Token,character=c.id,request=request,action=undo?"undo":"apply",outfit=outfit?1:0,appearance=appearance?1:0,mode=recipe.mode,armors=refs,hairPlugin=hair==null?"":hair.plugin,hairId=hair==null?0:hair.id,face=appearance && !undo && face!=null?face.logical:"",sex=c.sex,race=c.race,name=recipe.name??"Свой образ"};
 FileTransaction.Commit(Root,new[]{new FileChange(path,FileTransaction.Read(At(path)),FileTransaction.Bytes(FileTransaction.Json.Serialize(q)))},"character",guard);
 return request;
}
/// <summary>
/// Null for a missing file or one that fails to read or parse, so callers treat both the same.
/// </summary>
private Dictionary<string,object> ReadStatus(string p){ try{ return File.Exists(p)?FileTransaction.Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(p)):null; }catch(IOException){ return null; }catch(ArgumentException){ return null; }catch(InvalidOperationException){ return null; } }
/// <summary>
/// Numbers convert to strings here, so a JSON 1 compares equal to "1".
/// </summary>
private static string Value(Dictionary<string,object> d,string key){ object v; return d!=null && d.TryGetValue(key,out v)?Convert.ToString(v):""; }
public Dictionary<string,object> Receipt(PlayerCard c){ return c==null || !GoodId(c.id)?null:ReadStatus(At(Base+"receipts/"+c.id+".json")); }
public string RequestStatus(PlayerCard c){
 if(c==null) return "Загрузи героя и сохрани игру, чтобы подключить его к лаунчеру.";
 string requestPath=At(Base+"requests/"+c.id+".json"); Dictionary<string,object> receipt=Receipt(c);
 if(!File.Exists(requestPath)) return "Персонаж подключён. Сведения обновляются после загрузки и закрытия инвентаря.";
 Dictionary<string,object> request=ReadStatus(requestPath);
 if(request==null) return "Не удалось прочитать запрос образа. Отмени ожидание и выбери образ снова.";
 bool clearOutfit=Value(request,"action")=="clearOutfit";
 // A receipt counts only if its request id matches the pending request; until then the request is
 // reported as waiting.
 if(receipt==null || Value(receipt,"request")!=Value(request,"request")) return clearOutfit ? "Отключение наряда ждёт загрузки этого героя. Подожди около 20 секунд и сохрани игру." : "Образ ждёт загрузки этого героя. После применения сохрани игру.";
 string state=Value(receipt,"state");
 // The card's lastRequest must also match; otherwise the latest load did not confirm the change.
 if(state=="outfitCleared"){ if(c.lastRequest != Value(request,"request")) return "Последняя загрузка не подтверждает отключение наряда. При необходимости нажми кнопку ещё раз."; return "Внешний наряд отключён. Теперь видна надетая в игре одежда. Сохрани игру.";}
 if((state=="applied" || state=="undone") && c.lastRequest != Value(request,"request")) return "Этот образ применялся ранее. Последняя загрузка его не подтверждает; при необходимости выбери образ снова.";
 if(state=="applied") return "Образ применён в игре. Сохрани прохождение, чтобы оставить изменения.";
 if(state=="undone") return "Предыдущий образ возвращён. Сохрани игру.";
 return "Образ не применён: "+Value(receipt,"message");
}
/// <summary>
/// Undo is offered only when the undo record is valid and names this character and profile.
/// </summary>
public bool CanUndo(PlayerCard c){ if(c==null || !GoodId(c.id)) return false; Dictionary<string,object> u=ReadStatus(At(Base+"undo/"+c.id+".json")); return Value(u,"valid")=="1" && Value(u,"character")==c.id && Value(u,"profile")==Token; }
public string PreferencesStatus(){
 if(!Connected) return "Мод связи с лаунчером выключен в этом прохождении.";
 // An empty revision means no preferences have been saved yet.
 BridgePreferences prefs=Preferences(); if(String.IsNullOrEmpty(prefs.revision)) return "Выбери нужные значения. Остальные настройки останутся под управлением меню игры.";
 PlayerCard[] characters=Characters(); if(characters.Length==0) return "Настройки сохранены и ждут загрузки героя. После применения сохрани игру.";
 // A character shows applied when its card's preferences equals the saved revision, failed when
 // its settings receipt has ok "0", and waiting otherwise.
 return String.Join(" · ",characters.Select(c=>c.name+": "+(c.preferences==prefs.revision?"применены":(Value(ReadStatus(At(Base+"receipts/"+c.id+"_settings.json")),"ok")=="0"?"не удалось применить":"ждут загрузки")))) + ". После применения сохрани игру.";
}
/// <summary>
/// Commits the request file with no new content; a card with no valid id is ignored.
/// </summary>
public void Cancel(PlayerCard c,Action guard){ if(c==null||!GoodId(c.id))return; string p=Base+"requests/"+c.id+".json"; FileTransaction.Commit(Root,new[]{new FileChange(p,FileTransaction.Read(At(p)),null)},"character",guard); }

public BridgePreferences Preferences(){
 string p=At(Base+"preferences.json");
 return File.Exists(p)?FileTransaction.Json.Deserialize<BridgePreferences>(File.ReadAllText(p)):new BridgePreferences();
}
public void SavePreferences(BridgePreferences prefs,byte[] expected,Action guard){
 // A new revision on every save lets PreferencesStatus tell which characters have applied this
 // version.
 ValidatePreferences(prefs); prefs.schema=1; prefs.revision=Guid.NewGuid().ToString("N"); string p=Base+"preferences.json";
 FileTransaction.Commit(Root,new[]{new FileChange(p,expected,FileTransaction.Bytes(FileTransaction.Json.Serialize(prefs)))},"character",guard);
}
public void ValidatePreferences(BridgePreferences prefs){
 if(!Connected) throw new InvalidOperationException("Связь с игрой выключена в выбранном прохождении.");
 // Each key must be a known choice whose plugin is enabled and whose value is listed: "ql-lines"
 // accepts 7 but not 8.
 foreach(var value in prefs.values){
  BridgeChoice choice=Choices.FirstOrDefault(x=>x.id==value.Key);
  if(choice==null){
   // Three extra keys are allowed outside Choices if their value is one of ControlSettings.Codes.
   if(new[]{"ql-take","ql-all","ql-transfer"}.Contains(value.Key) && ControlSettings.Codes.Contains(value.Value)) continue;
   throw new InvalidDataException("Неизвестная настройка.");
  }
  if(!Plugins.Contains(choice.mod) || !choice.values.Contains(value.Value)) throw new InvalidDataException("Недоступная настройка: "+value.Key);
 }
}
public byte[] PreferenceBytes(){ return FileTransaction.Read(At(Base+"preferences.json")); }

/// <summary>
/// Creates the exchange folders and writes profile.json holding the current token; it returns early
/// when the file already holds exactly those bytes.
/// </summary>
public static void PrepareLaunch(string root,string profile){
 string token=ProfileToken(profile), data=Data+token+"/";
 foreach(string directory in new[]{"characters","requests","receipts","undo"}) Directory.CreateDirectory(FileTransaction.Within(root,data+directory));
 string path=FileTransaction.Within(root,"MO2/overwrite/SKSE/Plugins/StorageUtilData/IxleZo/profile.json"), text=FileTransaction.Json.Serialize(new { schema=1, token=token });
 byte[] expected=FileTransaction.Bytes(text), current=FileTransaction.Read(path);
 // The file is written whole to a ".new" file first, then swapped in with File.Replace, or moved
 // into place if no old file exists.
 if(FileTransaction.Equal(current,expected)) return; string temp=path+".new"; File.WriteAllBytes(temp,expected); if(File.Exists(path)) File.Replace(temp,path,null); else File.Move(temp,path);
}
}
