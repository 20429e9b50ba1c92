/*
 * Builds the mod manager's command line and starts it, either to open the manager alone or to
 * launch the game through it. Start keeps a fixed order: distribution readiness, a
 * no-running-process check, pending save recovery, the required-file check and graphics profile
 * activation. Managed configurations then get fixes and validation before the manager starts.
 * Several steps receive SettingsStore.EnsureIdle as a callback so they can recheck idleness before
 * writing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

internal static class GameLaunch {
  public static string Arguments(bool game, string profile=null) { return "-p \""+(profile??"Velrelix 2.2 - Personal 18+")+"\""+(game ? " \"moshortcut://:SKSE\"" : ""); }
  /// <summary>
  /// Returns the relative paths that do not exist under root, with slashes converted to the
  /// platform separator. An empty array means every required file is present.
  /// </summary>
  public static string[] Missing(string root, string profile=null) {
    // Refuse to start the game without the executables and without a MO2 modlist for the
    // active profile.
    return new[] { "SkyrimSE.exe","skse64_loader.exe","MO2/ModOrganizer.exe","MO2/profiles/"+(profile??"Velrelix 2.2 - Personal 18+")+"/modlist.txt" }.Where(p=>!File.Exists(Path.Combine(root,p.Replace('/',Path.DirectorySeparatorChar)))).ToArray();
  }
  public static void Start(SettingsStore store, bool game) {
    DistributionUpdate.EnsureReady(store.Root);
    // No INI that this launcher reads may be written while any Skyrim/MO2 process is alive.
    SettingsStore.EnsureIdle();
    // Opening only the manager returns before the file check and all profile preparation.
    if(!game) { PortableTools.OpenOrganizer(store); return; }
    // The missing list is computed before recovery, but it is thrown only after any pending save
    // import has been recovered.
    string[] missing=Missing(store.Root,store.ProfileName);
    if(SaveImport.HasPendingRecovery(store.Root)) SaveImport.Recover(store.Root,SettingsStore.EnsureIdle);
    if(missing.Length>0) throw new FileNotFoundException("Не найдены файлы сборки: "+string.Join(", ",missing)+". Лаунчер должен находиться в папке Skyrim.");
    GraphicsProfileSync.Activate(store,SettingsStore.EnsureIdle);
    // This flag gates fixes, grass, combat and content validation, and combat synchronization.
    // Separators, tool preparation and neural rendering checks run either way.
    bool managed=ProfilePolicy.IsManagedConfiguration(store.Root,store.ProfileName);
    if(managed) CollectionFixes.ApplyInstalled(store.Root);
    ProfileSeparators.Apply(store.Root,store.ProfileName);
    if(managed) FullGrass.ValidateConfiguration(store,store.Read(0));
    if(managed) CombatChoices.ValidateProfile(store.Root,store.ProfileName);
    if(managed) ContentMode.Validate(store.Root,store.Read(0),File.ReadAllText(store.At("MO2/profiles/"+store.ProfileName+"/plugins.txt")));
    PortableTools.Prepare(store);
    if(managed) CombatCompatibility.Synchronize(store.Root,store.ProfileName,SettingsStore.EnsureIdle);
    if(game) PlayerData.PrepareLaunch(store.Root,store.ProfileName);
    if(game) ContentCatalogCompatibility.Prepare(store.Root);
    NeuralRendering.ValidateLaunch(store);
    // The manager runs from its own folder without the shell and starts minimized.
    Process child=Process.Start(new ProcessStartInfo(store.At("MO2/ModOrganizer.exe"),Arguments(game,store.ProfileName)){WorkingDirectory=store.At("MO2"),UseShellExecute=false,WindowStyle=ProcessWindowStyle.Minimized});
    if(child==null) throw new IOException("Не удалось открыть менеджер сборки.");
    // Disposing releases only the process handle. The launcher does not wait for the manager to
    // exit.
    child.Dispose();
    if(game) GameWindowIcon.Start(store.Root);
  }
}
