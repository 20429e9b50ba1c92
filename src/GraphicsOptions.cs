/*
 * Stores, checks and reconciles the player's texture-set and depth-of-field choices in a small
 * JSON file, and labels presets that differ from their defaults. Read detects the current texture
 * set and depth of field and returns them unchanged as the choices when no file exists. Otherwise
 * it checks each field's presence and type, validates the values, and lets the current state
 * replace any saved choice whose state changed since saving. Remember only builds a FileChange
 * pairing the current file bytes with new JSON; the caller applies it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

// Remember the player's texture and depth-of-field choice without replacing
// installed ENB profiles.  Saved values never invent a texture or a depth of
// field; invalid personal content and options are rejected.
sealed class GraphicsOptions
{
 public const string Path="IxleZo/graphics-options.json";
 /// <summary>
 /// A choice of -1 means no explicit choice, so the preset default applies; texture values range 0
 /// to 3, and depth of field -1 to 1.
 /// </summary>
 public int Format=1, TextureChoice=-1, TextureAtSave, DepthOfFieldChoice=-1;
 public bool DepthOfFieldAtSave;

 public static void Validate(GraphicsOptions value)
 {
  if(value==null
   || value.Format!=1
   || value.TextureChoice<-1 || value.TextureChoice>3
   || value.TextureAtSave<0 || value.TextureAtSave>3
   || value.DepthOfFieldChoice<-1 || value.DepthOfFieldChoice>1)
   throw new InvalidDataException("Повреждены сохранённые настройки графики.");
  // An explicit choice must equal the state recorded at save. For example, TextureChoice 2 with
  // TextureAtSave 1 is rejected, while TextureChoice -1 accepts any TextureAtSave.
  if((value.TextureChoice>=0 && value.TextureChoice!=value.TextureAtSave)
   || (value.DepthOfFieldChoice>=0 && (value.DepthOfFieldChoice==1)!=value.DepthOfFieldAtSave))
   throw new InvalidDataException("Сохранённые настройки графики не согласованы.");
 }

 public static int ResolveTexture(int choice,int preset)
 {
  if(choice<-1 || choice>3)
   throw new InvalidDataException("Выбери качество текстур.");
  // For example, choice -1 with preset 2 yields DefaultTexture(2), and choice 1 yields 1 whatever
  // the preset.
  return choice>=0 ? choice : SettingsStore.DefaultTexture(preset);
 }

 public static bool ActualDepthOfField(SettingsStore s)
 {
  bool value;
  // A missing or non-boolean EnableDepthOfField value in the EFFECT section throws.
  if(!bool.TryParse(SettingsStore.SectionGet(s.Read(4),"EFFECT","EnableDepthOfField"),out value))
   throw new InvalidDataException("Не удалось прочитать глубину резкости ENB.");
  return value;
 }

 public static GraphicsOptions Read(SettingsStore s)
 {
  int actualTexture=s.DetectTexture();
  // A negative detection result is treated as several texture sets being enabled at once.
  if(actualTexture<0) throw new InvalidDataException(
   "Одновременно включено несколько наборов текстур. Оставь один набор в Mod Organizer.");
  bool actualDof=ActualDepthOfField(s);
  string path=Maintenance.SafePath(s.Root,Path);
  if(!File.Exists(path))return new GraphicsOptions{TextureChoice=actualTexture,TextureAtSave=actualTexture,DepthOfFieldChoice=actualDof?1:0,DepthOfFieldAtSave=actualDof};
  // Files over 16384 bytes are rejected before they are read.
  if(new FileInfo(path).Length>16384) throw new InvalidDataException(
   "Слишком большой файл настроек графики.");
  try
  {
   string raw=File.ReadAllText(path);
   var fields=FileTransaction.Json.Deserialize<Dictionary<string,object>>(raw);
   string[] required={"Format","TextureChoice","TextureAtSave","DepthOfFieldChoice"};
   // Raw field types are checked before the typed deserialize; otherwise a missing field would
   // silently take its initializer default, such as Format 1 or choice -1.
   if(fields==null || required.Any(key=>!fields.ContainsKey(key) || !(fields[key] is int))
    || !fields.ContainsKey("DepthOfFieldAtSave") || !(fields["DepthOfFieldAtSave"] is bool))
    throw new InvalidDataException("Неполные сохранённые настройки графики.");
   var value=FileTransaction.Json.Deserialize<GraphicsOptions>(raw);
   Validate(value);
   // If the texture set changed since saving, the current state wins and the saved choice is reset
   // to it.
   if(actualTexture!=value.TextureAtSave)
   {
    value.TextureChoice=actualTexture;value.TextureAtSave=actualTexture;
   }
   if(actualDof!=value.DepthOfFieldAtSave)
   {
    value.DepthOfFieldChoice=actualDof?1:0;value.DepthOfFieldAtSave=actualDof;
   }
   return value;
  }
  catch(ArgumentException e)
  {
   throw new InvalidDataException("Не удалось прочитать сохранённые настройки графики.",e);
  }
 }

 public static FileChange Remember(SettingsStore s,int textureChoice,int textureActual,int depthOfFieldChoice,bool actualDof)
 {
  var value=new GraphicsOptions{TextureChoice=textureChoice,TextureAtSave=textureActual,DepthOfFieldChoice=depthOfFieldChoice,DepthOfFieldAtSave=actualDof};
  Validate(value);
  // The before-image is the current file content, which lets the caller's transaction detect or
  // undo the change.
  return new FileChange(Path,FileTransaction.Read(Maintenance.SafePath(s.Root,Path)),
   FileTransaction.Bytes(FileTransaction.Json.Serialize(value)));
 }

 public static string[] Deviations(int preset,int texture,LodPreferences lod)
 {
  // A preset outside 0 to 3 has no defaults to compare with, so it reports no deviations.
  if(preset<0 || preset>3)return new string[0];
  var notes=new List<string>();
  if(texture>=0 && texture!=SettingsStore.DefaultTexture(preset))notes.Add("свои текстуры");
  if(lod!=null)
  {
   // Effective distance values are compared pairwise with the preset's values using SameValue, and
   // any mismatch adds one note.
   if(!LodSettings.Effective(lod,preset).Zip(LodSettings.Values(preset),SettingsStore.SameValue).All(v=>v))
    notes.Add("своя дальность");
   if(lod.Grass[preset])notes.Add("FullGrass включён");
  }
  return notes.ToArray();
 }

 public static string PresetLabel(int preset,int texture,LodPreferences lod)
 {
  // A negative preset is labelled as custom settings; otherwise the preset name gets a suffix when
  // any deviation exists.
  return preset<0 ? "Свои настройки" : SettingsStore.Names[preset]+(Deviations(preset,texture,lod).Length>0 ? " · изменён" : "");
 }
}
