/*
 * Plain data objects for wardrobe items, player cards, look recipes, face presets and bridge
 * settings, built from serialized data. Their fields are public and lower-case so a serializer can
 * fill them, and ToString supplies display text from each object's name.
 */
using System.Collections.Generic;

namespace WelbeLio {
  internal sealed class WardrobeItem {
    public string key, plugin, name, editor, kind, source;
    /// <summary>
    /// armorType defaults to -1, which stays in place when the data does not set it.
    /// </summary>
    public int id, sex, partType, armorType = -1;
    public bool playable;
    public uint slots;
    public string[] races;
    public override string ToString() { return name; }
  }

  internal sealed class PlayerCard {
    public int schema, sex, bridgeVersion, outfitActive, outfitAutoSwitch;
    public string id, name, race, raceName, profile, lastRequest, preferences;
    public string[] worn, inventory;
    public string hair, outfitName;
    public override string ToString() { return name + " · " + raceName; }
  }

  internal sealed class LookRecipe {
    public string id, name, preset, hair, photo, family, description;
    public string problem;
    public string[] armors;
    public int sex = -1, mode;
    /// <summary>
    /// ScriptIgnore keeps these computed display properties out of JavaScriptSerializer output.
    /// </summary>
    [System.Web.Script.Serialization.ScriptIgnore]
    public string Title { get { return name; } }
    [System.Web.Script.Serialization.ScriptIgnore]
    public string Subtitle {
      // With no family, a fixed custom-look label is shown. Otherwise sex 1 selects the female
      // label and any other value the male label, followed by the item count, with a null armors
      // array counting as 0.
      get { return family == null ? "Свой образ" :
          (sex == 1 ? "Женский" : "Мужской") + " · предметов: " + (armors == null ? 0 : armors.Length); }
    }
    public override string ToString() { return name; }
  }

  internal sealed class FacePreset {
    public string name, path, logical, problem;
    public int sex = 3;
    public string[] required, races;
    public override string ToString() { return name; }
  }

  internal sealed class BridgePreferences {
    public int schema = 1;
    public string revision = "";
    /// <summary>
    /// Initialized so a fresh instance always has an empty dictionary rather than null.
    /// </summary>
    public Dictionary<string, int> values = new Dictionary<string, int>();
  }

  internal sealed class BridgeChoice {
    public string id, title, help, mod; public string[] labels; public int[] values;
    /// <summary>
    /// The values are taken as params, so callers list them inline after the labels array.
    /// </summary>
    public BridgeChoice(string id, string title, string help, string mod, string[] labels, params int[] values) {
      this.id = id; this.title = title; this.help = help; this.mod = mod; this.labels = labels; this.values = values;
    }
  }
}
