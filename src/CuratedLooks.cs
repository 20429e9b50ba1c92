/*
 * Builds the fixed outfit recipes offered for each hero sex and recognises when an edited recipe
 * still equals one of them. Make fills in the shared fields, For assembles one list of four for
 * sex 1 and a different list of four for any other sex, and IsOriginal compares a draft against a
 * recipe from those lists. Each list is ordered knight, wanderer, scholar, hunter, so callers can
 * pick a family by index or by its family field.
 */
using System;
using System.Linq;
using WelbeLio;

// Four ready-made full outfits for each hero sex.
// Defaults are rebuilt on every call, so edits to a returned recipe never reach this table.
internal static class CuratedLooks {
    /// <summary>
    /// The id joins family and sex, so Make("knight",1,…) gives "curated_knight_1". Mode is always
    /// 0 here. The params array is stored as the armor list, and C# builds a new one on each call.
    /// </summary>
    static LookRecipe Make(string family, int sex, string name, string description, params string[] pieces) {
        return new LookRecipe{
            id="curated_"+family+"_"+sex,family=family,sex=sex,name=name,
            description=description,armors=pieces,mode=0};
    }
    /// <summary>
    /// Only sex 1 gets the first list; every other value, including 0 and any unexpected number,
    /// falls through to the second.
    /// </summary>
    public static LookRecipe[] For(int sex) {
        if (sex==1) return new[]{
            Make("knight",1,"Чёрная рыцарка","Тёмная кираса, стальные сапоги и бронированные перчатки · Twilight Princess.",
                "Twilight Princess Armor.esp|0008AB","Twilight Princess Armor.esp|000845","Twilight Princess Armor.esp|0008AC","Twilight Princess Armor.esp|00084B"),
            Make("wanderer",1,"Дальний путь","Стёганый дорожный костюм, высокие сапоги и перчатки · Lass + Twilight Princess.",
                "Lass Armor.esp|000802","Lass Armor.esp|000803","Twilight Princess Armor.esp|000833"),
            Make("scholar",1,"Тайны Коллегии","Роба Дозорной, капюшон, перчатки и сапоги · Vigilant.",
                "Vigilant.esm|0A589A","Vigilant.esm|0A5874","Vigilant.esm|0A5873","Vigilant.esm|0A5871"),
            Make("hunter",1,"Охота на ведьм","Рубиновый комплект с наплечником, юбкой и брюками · Ruby Flower.",
                "DDV - Ruby flower armor.esp|00080B","DDV - Ruby flower armor.esp|000801","DDV - Ruby flower armor.esp|000811","DDV - Ruby flower armor.esp|000805","DDV - Ruby flower armor.esp|000807","DDV - Ruby flower armor.esp|000809")};
        return new[]{
            Make("knight",0,"Чёрный рыцарь","Эбонитовая броня с выразительными наплечниками и закрытым шлемом · Xyn.",
                "Xyn's Ebony Armor Standalone HDT-SMP.esp|000D62","Xyn's Ebony Armor Standalone HDT-SMP.esp|000D61",
                "Xyn's Ebony Armor Standalone HDT-SMP.esp|000D63","Xyn's Ebony Armor Standalone HDT-SMP.esp|000D64"),
            Make("wanderer",0,"Дальний путь","Стёганый дорожный костюм, высокие сапоги и кожаные перчатки · Lass.",
                "Lass Armor.esp|000802","Lass Armor.esp|000803","Skyrim.esm|013912"),
            Make("scholar",0,"Тайны Коллегии","Мужская роба Дозорного, капюшон, перчатки и сапоги · Vigilant.",
                "Vigilant.esm|0A589A","Vigilant.esm|0A5874","Vigilant.esm|0A5873","Vigilant.esm|0A5871"),
            Make("hunter",0,"Охота на ведьм","Длинная куртка, шляпа и перчатки охотника · Vigilant.",
                "Vigilant.esm|2511C8","Vigilant.esm|2511C7","Vigilant.esm|2511C9","Vigilant.esm|2511CA")};
    }
    /// <summary>
    /// True only when the original is non-null and carries a family, names and modes match, the
    /// draft has no hair or preset, and the armor lists match in order, ignoring case. A null list
    /// counts as empty. For example, ["A|1","B|2"] matches ["a|1","B|2"], but the reversed order
    /// does not.
    /// </summary>
    public static bool IsOriginal(LookRecipe original, LookRecipe draft) {
        return original!=null && original.family!=null && original.name==draft.name && original.mode==draft.mode &&
            string.IsNullOrEmpty(draft.hair) && string.IsNullOrEmpty(draft.preset) &&
            (original.armors??new string[0]).SequenceEqual(draft.armors??new string[0],StringComparer.OrdinalIgnoreCase);
    }
}
