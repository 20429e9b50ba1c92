/*
 * Answers preview questions from three JSON tables: catalog parts per item key, a parent for each
 * race key, and health lists for broken items, broken models, texture warnings and invisible
 * models. The tables load lazily from bundled assets until Use swaps in a catalog snapshot. Match
 * filters an item's parts by race, and ArmorProblem combines item health, race match, the model
 * for the hero's sex and model health into one blocking message, or null.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using WelbeLio;

internal static class PreviewLibrary
{
    /// <summary>
    /// The snapshot last loaded by Use, compared by reference so the same object is not parsed
    /// again.
    /// </summary>
    private static CatalogSnapshot active;
    /// <summary>
    /// Item keys are compared without regard to case; the serializer's size limit is raised so the
    /// large bundled catalog can be read.
    /// </summary>
    private static Lazy<Dictionary<string, PreviewPart[]>> parts =
        new Lazy<Dictionary<string, PreviewPart[]>>(() =>
        {
            var serializer = new JavaScriptSerializer { MaxJsonLength = 64000000 };
            return new Dictionary<string, PreviewPart[]>(
                serializer.Deserialize<Dictionary<string, PreviewPart[]>>(Assets.Text("PreviewCatalog.json")),
                StringComparer.OrdinalIgnoreCase);
        });
    /// <summary>
    /// Maps a race key to its parent race key; Match walks these links when matching armor.
    /// </summary>
    private static Lazy<Dictionary<string, string>> parents =
        new Lazy<Dictionary<string, string>>(() => new Dictionary<string, string>(
            FileTransaction.Json.Deserialize<Dictionary<string, string>>(Assets.Text("PreviewRaces.json")),
            StringComparer.OrdinalIgnoreCase));
    private static Lazy<PreviewHealth> health =
        new Lazy<PreviewHealth>(() => FileTransaction.Json.Deserialize<PreviewHealth>(
            Assets.Text("PreviewHealth.json")));

    /// <summary>
    /// All three tables are parsed before any field is replaced, so a parse failure leaves the
    /// previous tables in use and active unchanged.
    /// </summary>
    public static void Use(CatalogSnapshot snapshot)
    {
        if (object.ReferenceEquals(active, snapshot)) return;
        var modelParts = new Dictionary<string, PreviewPart[]>(
            CatalogStore.Json().Deserialize<Dictionary<string, PreviewPart[]>>(snapshot.parts),
            StringComparer.OrdinalIgnoreCase);
        var races = new Dictionary<string, string>(
            CatalogStore.Json().Deserialize<Dictionary<string, string>>(snapshot.races),
            StringComparer.OrdinalIgnoreCase);
        var preview = CatalogStore.Json().Deserialize<PreviewHealth>(snapshot.health);
        parts = new Lazy<Dictionary<string, PreviewPart[]>>(() => modelParts);
        parents = new Lazy<Dictionary<string, string>>(() => races);
        health = new Lazy<PreviewHealth>(() => preview);
        active = snapshot;
    }

    private static string Normal(string model)
    {
        // Null becomes empty, and backslashes turn into slashes before lowercasing, so Data\A.nif
        // and data/a.NIF give the same health lookup key.
        return (model ?? "").Replace('\\', '/').ToLowerInvariant();
    }

    public static string ItemProblem(string key)
    {
        string problem;
        // The health dictionaries use the default case-sensitive comparer, so the key is
        // lowercased here; a null key gives null.
        return key != null && health.Value.items.TryGetValue(key.ToLowerInvariant(), out problem)
            ? problem : null;
    }

    public static string ModelProblem(string model)
    {
        string problem;
        return health.Value.models.TryGetValue(Normal(model), out problem) ? problem : null;
    }

    public static bool TextureWarning(string model)
    {
        return health.Value.textures.ContainsKey(Normal(model));
    }

    public static bool Invisible(string model)
    {
        return health.Value.invisible.ContainsKey(Normal(model));
    }

    public static bool Contains(string key)
    {
        return key != null && parts.Value.ContainsKey(key);
    }

    /// <summary>
    /// Returns an empty array for a null or unknown key; parts with no race list match any race.
    /// </summary>
    public static PreviewPart[] Match(string key, string race, bool armor)
    {
        PreviewPart[] input;
        if (key == null || !parts.Value.TryGetValue(key, out input)) return new PreviewPart[0];
        var races = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The start race is added first; with armor false the loop stops right after it, so only
        // an exact race matches. With armor true it follows parents until one is missing, the key
        // is empty, or Add returns false on a repeated race, which ends a cycle. Example: race A
        // whose parent is B gives the set {A, B}, so a part listing only B matches A.
        for (string current = race; !string.IsNullOrEmpty(current) && races.Add(current) &&
             armor != false; )
        {
            string parent;
            if (!parents.Value.TryGetValue(current, out parent)) break;
            current = parent;
        }
        return Array.FindAll(input, p => p.races == null || p.races.Length == 0 ||
            Array.Exists(p.races, r => races.Contains(r)));
    }

    /// <summary>
    /// Returns null when nothing blocks the item, otherwise the first message found, checked in the
    /// order below.
    /// </summary>
    public static string ArmorProblem(WardrobeItem item, PlayerCard hero)
    {
        string problem = ItemProblem(item.key);
        if (problem != null) return problem;
        // With no hero race, or an item missing from the catalog, only the item-level health check
        // applies.
        if (hero == null || string.IsNullOrEmpty(hero.race) || !Contains(item.key)) return null;
        PreviewPart[] candidates = Match(item.key, hero.race, true);
        if (candidates.Length == 0)
            return "Этот предмет предназначен для другой расы или существа и не подходит выбранному герою.";
        // Takes the female path for sex 1 and the male path for any other value, dropping blanks,
        // so a broken model for the other sex does not block.
        string[] models = Array.FindAll(Array.ConvertAll(candidates, p =>
            hero.sex == 1 ? p.female : p.male),
            p => !string.IsNullOrWhiteSpace(p));
        if (models.Length == 0) return "У предмета нет модели для пола выбранного героя.";
        // One broken model among the candidates is enough to block the item.
        if (Array.Exists(models, p => ModelProblem(p) != null))
            return "Модель для выбранного героя недоступна или повреждена. Этот предмет нельзя добавить в образ.";
        // Blocks only when every remaining model is listed as invisible; one visible model lets
        // the item through.
        if (Array.TrueForAll(models, Invisible))
            return "У предмета нет видимой модели для выбранного героя. Его нельзя использовать в примерочной.";
        return null;
    }
}

/// <summary>
/// The four health tables; only the keys of textures and invisible are read, while items and models
/// also carry the message that is returned.
/// </summary>
internal sealed class PreviewHealth
{
    public Dictionary<string, string> items = new Dictionary<string, string>();
    public Dictionary<string, string> models = new Dictionary<string, string>();
    public Dictionary<string, string> textures = new Dictionary<string, string>();
    public Dictionary<string, string> invisible = new Dictionary<string, string>();
}
