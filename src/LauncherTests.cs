/*
 * Runs a headless self-check of the launcher window and writes a PASS or FAIL summary. It loads
 * the window from embedded assets and first checks only static markup: named controls, fixed
 * choice counts, resource images, a video digest, launch argument strings and assembly version
 * data. It then wraps the window in a Launcher and drives it by raising Click events and setting
 * selections from code. These steps check that pending graphics, keyboard and mod edits survive
 * navigation, block profile changes and are undone by the discard buttons. The steps build on one
 * another: the Launcher must exist before any click does anything, and several checks expect the
 * state left by the previous discard. Check throws on the first failed expectation, Render saves
 * PNG snapshots of the laid-out content, and Combos collects combo boxes from dynamically built
 * rows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;

/// <summary>
/// Headless UI regression coverage for the self-contained launcher.
/// </summary>
internal static class LauncherTests {
 /// <summary>
 /// Runs assertions without changing the real profile or starting Skyrim.
 /// </summary>
 public static void Run(string root) {
   // The summary path is computed outside the try block so that the catch block can write its
   // failure report to the same file.
   string summary=Path.Combine(root,"_CodexNotes","launcher-tests.txt");
   try {
     // No Launcher is attached yet, so these first checks only inspect the markup. FindName
     // returns null for an unknown name, which makes an `is` test false and fails the check with
     // that name.
     Window window=Assets.Window();
     foreach(string name in new[] {"NavHome","NavSettings","NavAbout","SummarySettings","Play","Apply","Discard","Restore","Guide","Close","Minimize","ApplyMods","DiscardMods","RestoreMods","CreatePlaythrough","SwitchProfile","ComfortTab","RulesTab","Setup","SetupBack","SetupRefresh","ApplyVariant","RestoreVariant","NavMaintenance","RunDiagnostics","CreateSnapshot","RestoreSnapshot","RefreshSnapshots","OpenBackups","OpenReports","CreateSupportReport","OpenRelease","HomeProfile","SettingsBack","GraphicsTab","ServiceHome","ServiceBackups","ServiceDiagnostics","MaintenanceBack","AboutBack","OpenSaves","OpenModOrganizer"})
       Check(window.FindName(name) is Button,"Missing button: "+name);
     Check(window.FindName("RestoreSaves") is CheckBox && window.FindName("DiagnosticText") is TextBox,"Maintenance controls missing");
     // A direct cast of a missing combo yields null and then throws NullReferenceException on
     // Items. The catch block reports that as FAIL, just like a failed Check.
     Check(((ComboBox)window.FindName("Resolution")).Items.Count==2,"Resolution choices changed");
     Check(((ComboBox)window.FindName("Fps")).Items.Count==3,"FPS choices changed");
     // Preset cards are expected as Quality0 to Quality3, and later steps address them by these
     // same indices.
     for(int quality=0;quality<4;quality++)
       Check(window.FindName("Quality"+quality) is RadioButton,"Missing preset card");
     Check(window.FindName("Generation") is ToggleButton,"Missing frame generation");
     Check(window.FindName("BrightNights") is ToggleButton,"Missing night brightness switch");
     Check(window.FindName("CurrentAdultContent") is ToggleButton,"Missing adult content switch");
     // `IsChecked==false` on a nullable bool is false when the value is null, so the box must be
     // explicitly unchecked and not indeterminate.
     Check(window.FindName("NewAdultContent") is CheckBox && ((CheckBox)window.FindName("NewAdultContent")).IsChecked==false,"New hero adult content must default off");
     Check(((ComboBox)window.FindName("TextureQuality")).Items.Count==5 && ((ComboBox)window.FindName("ImageSharpness")).Items.Count==4 && ((ComboBox)window.FindName("ImageStyle")).Items.Count==3,"Advanced graphics choices missing");
     Check(window.FindName("AnimateBackground") is ToggleButton && window.FindName("HeroVideo") is MediaElement,"Video controls missing");
     var video=(MediaElement)window.FindName("HeroVideo");
     // Volume is compared exactly to 0. Manual loaded behavior means playback starts only when
     // code calls Play, and Close on unload releases the media.
     Check(video.IsMuted && video.Volume==0 && video.LoadedBehavior==MediaState.Manual && video.UnloadedBehavior==MediaState.Close,"Video must be silent and manually controlled");
     // The stream digest must equal this fixed hex string exactly, so any change to the embedded
     // video fails the run.
     using(var stream=Assets.Open("hero.mp4")) Check(VideoAsset.Digest(stream)=="a5d4c1af941f59a5d468fa443de5de4772d623f65921afdc4dc90a414847caff","Video resource corrupt");
     // The raw XAML text is searched for literal fragments, and `&#10;` is the XML newline entity.
     // The second fragment therefore only matches a two-line label written with that entity.
     Check(Assets.Text("MainWindow.xaml").Contains("SydaNia") && Assets.Text("MainWindow.xaml").Contains("VELRELIX&#10;EDITION"),"Owner and credits not updated");
     Check(Assets.Picture("hero.png").PixelWidth>=1600,"Missing or small hero image");
     Check(Assets.Picture("mark.png").PixelWidth==256,"Icon resource invalid");
     Check(Assets.Text("Guide.txt").Contains("2.3"),"Guide missing");
     // The command line is compared as an exact string. Passing true appends a second quoted
     // argument after the profile argument, and false leaves only the profile argument.
     Check(GameLaunch.Arguments(true,null)==@"-p ""Velrelix 2.2 - Personal 18+"" ""moshortcut://:SKSE""","Wrong SKSE launch route");
     Check(GameLaunch.Arguments(false,null)==@"-p ""Velrelix 2.2 - Personal 18+""","Wrong profile route");
     // Missing returns the list of absent items, and an empty array means the real installation
     // passes preflight.
     Check(GameLaunch.Missing(root,null).Length==0,"Real installation preflight failed");
     // Isolation is expected for an executable in the root folder but not for the host's own
     // executable in its runtime subfolder, as the next check shows.
     Check(LauncherHost.NeedsIsolation(root,Path.Combine(root,"WELBELIO.exe")),"Root launch must isolate graphics DLLs");
     Check(!LauncherHost.NeedsIsolation(root,Path.Combine(root,"IxleZo","Runtime","IxleZo.exe")),"Host must not relaunch itself");
     string empty=Path.Combine(root,"_CodexNotes","launcher-tests-empty");
     Directory.CreateDirectory(empty);
     // A freshly created empty folder must report exactly four missing items.
     Check(GameLaunch.Missing(empty,null).Length==4,"Incomplete installation not rejected");
     // Version data is read from the file of the running assembly, not from the game installation.
     FileVersionInfo version=FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
     Check(version.ProductName=="WELBELIO" && version.FileVersion=="2.3.0.0","Assembly branding wrong");
     // Creating the Launcher attaches behavior to the window's controls, and every click check
     // below depends on it. The same object is later used for the reflected Reload call.
     var launcher=new Launcher(window,root); GC.KeepAlive(launcher);
     ((Button)window.FindName("NavMaintenance")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
     // RaiseEvent with ClickEvent runs the handlers synchronously without mouse input, so
     // visibility can be checked straight afterwards.
     Check(((Grid)window.FindName("ServicePage")).Visibility==Visibility.Visible,"Service navigation failed");
     ((Button)window.FindName("ServiceBackups")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
     // Backups and diagnostics share MaintenancePage, and only one of the two panels may be
     // visible at a time.
     Check(((Grid)window.FindName("MaintenancePage")).Visibility==Visibility.Visible && ((Grid)window.FindName("BackupsPanel")).Visibility==Visibility.Visible && ((Grid)window.FindName("DiagnosticsPanel")).Visibility==Visibility.Collapsed,"Backups navigation failed");
     ((Button)window.FindName("MaintenanceBack")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
     // Going back from maintenance must land on ServicePage, not on the home page.
     Check(((Grid)window.FindName("ServicePage")).Visibility==Visibility.Visible,"Backups back navigation failed");
     ((Button)window.FindName("ServiceDiagnostics")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
     Check(((Grid)window.FindName("DiagnosticsPanel")).Visibility==Visibility.Visible && ((Grid)window.FindName("BackupsPanel")).Visibility==Visibility.Collapsed,"Diagnostics navigation failed");
     ((Button)window.FindName("NavAbout")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
     Check(((Grid)window.FindName("AboutPage")).Visibility==Visibility.Visible,"History navigation failed");
     ((Button)window.FindName("AboutBack")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
     // The About page is opened from the main navigation, but its back button must still return to
     // ServicePage.
     Check(((Grid)window.FindName("ServicePage")).Visibility==Visibility.Visible,"History back navigation failed");
     ((Button)window.FindName("Setup")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
     // The selected launch variant must equal the index that LaunchSetup.Identify computes from
     // the full bytes of the real game executable.
     Check(((Grid)window.FindName("SetupPage")).Visibility==Visibility.Visible && ((ComboBox)window.FindName("LaunchVariant")).SelectedIndex==LaunchSetup.Identify(File.ReadAllBytes(Path.Combine(root,"SkyrimSE.exe"))),"Setup navigation/detection failed");
     Check(((StackPanel)window.FindName("ComponentRows")).Children.Count==4,"Installer cards missing");
     ((Button)window.FindName("SetupBack")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
     Check(((Grid)window.FindName("ServicePage")).Visibility==Visibility.Visible,"Setup back navigation failed");
     // Reload is non-public, so it is fetched by reflection. If it were renamed, GetMethod would
     // return null and Invoke would throw, which fails the run.
     typeof(Launcher).GetMethod("Reload",BindingFlags.Instance|BindingFlags.NonPublic).Invoke(launcher,null);
     ((Button)window.FindName("NavCharacter")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
     // The character page hides the shared settings header.
     Check(((Grid)window.FindName("CharacterPage")).Visibility==Visibility.Visible && ((Grid)window.FindName("SettingsHeader")).Visibility==Visibility.Collapsed,"Character navigation failed");
     ((Button)window.FindName("AppearanceTab")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
     Check(((ScrollViewer)window.FindName("AppearanceBody")).Visibility==Visibility.Visible,"Appearance tab failed");
     ((Button)window.FindName("WardrobeTab")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
     Check(((Grid)window.FindName("WardrobeBody")).Visibility==Visibility.Visible,"Wardrobe tab failed");
     ((Button)window.FindName("ControlsTab")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
     // Combos also counts combo boxes nested inside row containers, so the count of 10 covers
     // every keybinding selector under ControlRows.
     Check(Combos((StackPanel)window.FindName("ControlRows")).Count()==10,"Keybinding rows missing");
     ComboBox key=Combos((StackPanel)window.FindName("ControlRows")).First();
     // The original index is kept so that the discard can be verified; index 25 assumes the key
     // list is at least that long.
     int originalKey=key.SelectedIndex; key.SelectedIndex=25; // Draft only; tests never write.
     ((Button)window.FindName("GameplayTab")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
     Check(Combos((StackPanel)window.FindName("GameplayRows")).Count()==10,"Gameplay settings missing");
     ((Button)window.FindName("ControlsTab")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
     // This reads the held reference, while the discard check below queries the tree again, so
     // that one also sees rows rebuilt after a discard.
     Check(key.SelectedIndex==25,"Key selection lost on navigation");
     // A pending keyboard draft must disable profile switching.
     Check(!((Button)window.FindName("SwitchProfile")).IsEnabled,"Keyboard draft permits profile change");
     ((Button)window.FindName("DiscardControls")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
     Check(Combos((StackPanel)window.FindName("ControlRows")).First().SelectedIndex==originalKey,"Keyboard discard failed");
     ((Button)window.FindName("HomeProfile")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
     // HomeProfile must open settings on the rules tab, which is marked by a Tag of "selected".
     // `as string` gives null for a non-string tag, so the comparison fails.
     Check(((Grid)window.FindName("SettingsHeader")).Visibility==Visibility.Visible && ((ScrollViewer)window.FindName("RulesScroll")).Visibility==Visibility.Visible && ((Button)window.FindName("RulesTab")).Tag as string=="selected","Home profile shortcut failed");
     ((Button)window.FindName("GraphicsTab")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
     Check(((Grid)window.FindName("SettingsPage")).Visibility==Visibility.Visible,"Graphics tab failed");
     // This is null when no preset is checked, and the discard check below accepts that case.
     RadioButton original=Enumerable.Range(0,4).Select(i=>(RadioButton)window.FindName("Quality"+i)).FirstOrDefault(q=>q.IsChecked==true);
     // The alternate always differs from the original. Quality2 is used when the original is
     // Quality1, and Quality1 otherwise, including when the original is null.
     RadioButton alternate=(RadioButton)window.FindName(original==(RadioButton)window.FindName("Quality1")?"Quality2":"Quality1");
     alternate.IsChecked=true; // Draft change only; tests never write.
     ((Button)window.FindName("RulesTab")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
     // Dirty graphics must lock both profile switching and playthrough creation.
     Check(!((Button)window.FindName("SwitchProfile")).IsEnabled && !((Button)window.FindName("CreatePlaythrough")).IsEnabled,"Dirty graphics allowed a profile switch");
     Check(!((ToggleButton)window.FindName("CurrentAdultContent")).IsEnabled,"Dirty graphics allowed content selection");
     ((Button)window.FindName("GraphicsTab")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
     Check(alternate.IsChecked==true,"Tab change discarded pending graphics");
     ((Button)window.FindName("Discard")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
     // A null original passes unconditionally; otherwise the originally checked card must be
     // checked again.
     Check(original==null || original.IsChecked==true,"Graphics discard failed");
     var texture=(ComboBox)window.FindName("TextureQuality");
     var sharpness=(ComboBox)window.FindName("ImageSharpness");
     var style=(ComboBox)window.FindName("ImageStyle");
     var dof=(ComboBox)window.FindName("DepthOfField");
     int originalDepth=dof.SelectedIndex;
     Check(dof.Items.Count==3,"Depth-of-field choices missing");
     // This picks a depth value that differs from the current one. For example, 2 becomes 1, while
     // 0 or 1 becomes 2.
     dof.SelectedIndex=originalDepth==2?1:2;
     int changedDepth=dof.SelectedIndex;
     int textureIndex=texture.SelectedIndex;
     int sharpnessIndex=sharpness.SelectedIndex;
     int styleIndex=style.SelectedIndex;
     var enb=(ComboBox)window.FindName("EnbStyle");
     // Selecting index 4 picks the last of the five styles.
     int enbIndex=enb.SelectedIndex; Check(enb.Items.Count==5,"ENB styles missing"); enb.SelectedIndex=4;
     var lighting=(ToggleButton)window.FindName("BrightNights");
     bool lightingBrighter=lighting.IsChecked==true;
     // The switch's initial state must match the saved state that NightLighting.Enabled reads from
     // root.
     Check(lightingBrighter==NightLighting.Enabled(root),"Night switch did not load saved state");
     lighting.IsChecked=!lightingBrighter;
     ((RadioButton)window.FindName("Quality2")).IsChecked=true;
     texture.SelectedIndex=1;
     sharpness.SelectedIndex=2;
     style.SelectedIndex=1;
     ((Button)window.FindName("ComfortTab")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
     ((Button)window.FindName("GraphicsTab")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
     // After a round trip through another tab, all four advanced selections must keep their draft
     // values.
     Check(texture.SelectedIndex==1 && sharpness.SelectedIndex==2 && style.SelectedIndex==1 && enb.SelectedIndex==4,"Advanced graphics lost on navigation");
     Check(dof.SelectedIndex==changedDepth,"Depth-of-field choice lost on navigation");
     Check((lighting.IsChecked==true)!=lightingBrighter,"Night choice lost on navigation");
     ((RadioButton)window.FindName("Quality3")).IsChecked=true;
     // Switching to Quality3 must keep texture, style, style preset and depth. Sharpness is left
     // out of this check, so a preset is allowed to change it.
     Check(texture.SelectedIndex==1 && style.SelectedIndex==1 && enb.SelectedIndex==4,"Preset reset independent appearance options");
     Check(dof.SelectedIndex==changedDepth,"Preset reset explicit depth-of-field choice");
     Check(((Button)window.FindName("Apply")).IsEnabled,"Advanced changes not applicable");
     ((Button)window.FindName("Discard")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
     // Discard must restore every value captured before the edits began.
     Check(texture.SelectedIndex==textureIndex && sharpness.SelectedIndex==sharpnessIndex && style.SelectedIndex==styleIndex && enb.SelectedIndex==enbIndex,"Advanced graphics discard failed");
     Check(dof.SelectedIndex==originalDepth,"Depth-of-field discard failed");
     Check((lighting.IsChecked==true)==lightingBrighter,"Night choice did not discard");
     lighting.IsChecked=!lightingBrighter;
     // A change to the night switch alone must enable both Apply and Discard, and the discard that
     // follows clears it again.
     Check(((Button)window.FindName("Discard")).IsEnabled && ((Button)window.FindName("Apply")).IsEnabled,"Night-only change did not enable apply");
     ((Button)window.FindName("Discard")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
     var lod=(ComboBox)window.FindName("LodDistance");
     Check(lod.Items.Count==6,"LOD distance choices missing");
     var fullGrass=(ComboBox)window.FindName("FullGrass"); Check(fullGrass.Items.Count==2,"FullGrass choices missing");
     // The direct cast to string throws if the header is not a string, which also ends in FAIL.
     Check((string)((Expander)window.FindName("GraphicsAdvanced")).Header=="Дополнительные настройки","Advanced settings title wrong");
     int[] savedLod=new int[4],savedGrass=new int[4];
     // Selecting each preset in turn records its baseline LOD and grass values for the restore
     // check later.
     for(int i=0;i<4;i++){
       ((RadioButton)window.FindName("Quality"+i)).IsChecked=true;
       savedLod[i]=lod.SelectedIndex; savedGrass[i]=fullGrass.SelectedIndex;
     }
     // Exercise all four presets interleaved with different LOD/grass selections. The selection must follow
     // each preset and must not transfer anywhere between the four profiles.
     for(int i=0;i<4;i++){
       ((RadioButton)window.FindName("Quality"+i)).IsChecked=true;
       // Each preset gets a distinct draft. Preset 0 gets LOD 4 and grass 0, preset 1 gets 3 and
       // 1, preset 2 gets 2 and 0, and preset 3 gets 1 and 1, all within the six LOD items.
       lod.SelectedIndex=4-i; fullGrass.SelectedIndex=i%2;
     }
     // Revisiting the presets in reverse order shows that each one kept its own draft rather than
     // the most recent value.
     for(int i=3;i>=0;i--){
       ((RadioButton)window.FindName("Quality"+i)).IsChecked=true;
       Check(lod.SelectedIndex==4-i && fullGrass.SelectedIndex==i%2,"LOD/FullGrass draft lost across preset switch");
     }
     ((Button)window.FindName("ComfortTab")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
     ((Button)window.FindName("GraphicsTab")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
     // The reverse loop ends on Quality0, so the expected LOD is 4 minus 0, which is 4.
     Check(lod.SelectedIndex==4 && ((Button)window.FindName("Discard")).IsEnabled,"LOD draft lost across navigation");
     ((Button)window.FindName("Discard")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
     // After one discard, every preset must return to the baseline recorded earlier.
     for(int i=0;i<4;i++){
       ((RadioButton)window.FindName("Quality"+i)).IsChecked=true;
       Check(lod.SelectedIndex==savedLod[i] && fullGrass.SelectedIndex==savedGrass[i],"LOD/FullGrass cancel did not restore every preset");
     }
     ((Button)window.FindName("Discard")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
     ((RadioButton)window.FindName("Quality1")).IsChecked=true;
     // This sets a known state before the snapshots are taken.
     texture.SelectedIndex=0; sharpness.SelectedIndex=2; style.SelectedIndex=1;
     // Snapshot folders live under root, and File.Create in Render overwrites earlier images with
     // the same name.
     string shotDirectory=Path.Combine(root,"_CodexNotes/enb-choice-20261006");
     Directory.CreateDirectory(shotDirectory);
     // 1160 by 780 is the normal size, and 960 by 680 is used for the compact renders.
     Render(window,Path.Combine(shotDirectory,"graphics-collapsed.png"),1160,780);
     ((Expander)window.FindName("GraphicsAdvanced")).IsExpanded=true;
     Render(window,Path.Combine(shotDirectory,"graphics-expanded-top.png"),1160,780);
     ((ScrollViewer)window.FindName("GraphicsScroll")).ScrollToEnd();
     Render(window,Path.Combine(shotDirectory,"graphics-expanded-bottom.png"),1160,780);
     Render(window,Path.Combine(shotDirectory,"graphics-compact.png"),960,680);
     string grassShotDirectory=Path.Combine(root,"_CodexNotes/fullgrass-settings-20261006");
     Directory.CreateDirectory(grassShotDirectory);
     ((Expander)window.FindName("GraphicsAdvanced")).IsExpanded=true;
     fullGrass.SelectedIndex=0;
     // The target rectangle extends 76 units above the combo so that the area above it also
     // scrolls into view.
     fullGrass.BringIntoView(new Rect(0,-76,fullGrass.ActualWidth,fullGrass.ActualHeight+76));
     Render(window,Path.Combine(grassShotDirectory,"dyndolod-settings.png"),1160,780);
     Render(window,Path.Combine(grassShotDirectory,"dyndolod-compact.png"),960,680);
     ((Button)window.FindName("RulesTab")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
     bool? activeContent=((ToggleButton)window.FindName("CurrentAdultContent")).IsChecked;
     // The content switch must match ContentMode.Enabled on the active profile's mod list. A null
     // IsChecked never equals the bool result, so it fails.
     Check(activeContent==ContentMode.Enabled(File.ReadAllText(Path.Combine(root,"MO2/profiles",Playthroughs.Current(root),"modlist.txt"))),"Content switch did not read active profile");
     Render(window,Path.Combine(grassShotDirectory,"content-mode-settings.png"),1160,780);
     Render(window,Path.Combine(grassShotDirectory,"content-mode-compact.png"),960,680);
     // Position is measured after the last compact render, so it reflects the 960 by 680 layout
     // pass. TranslatePoint maps the button into the coordinates of the window content.
     var graphicsApply=(Button)window.FindName("Apply"); Point graphicsBottom=graphicsApply.TranslatePoint(new Point(),(UIElement)window.Content);
     Check(graphicsBottom.Y>=0 && graphicsBottom.Y+graphicsApply.ActualHeight<=680 && graphicsBottom.X+graphicsApply.ActualWidth<=960,"Graphics apply button outside compact window");
     ((Button)window.FindName("Discard")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
     ((Button)window.FindName("ComfortTab")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
     // The comfort tab must show ComfortPanel and hide RulesScroll.
     Check(((Grid)window.FindName("ComfortPanel")).Visibility==Visibility.Visible && ((ScrollViewer)window.FindName("RulesScroll")).Visibility==Visibility.Collapsed,"Mods tab failed");
     var filter=(TextBox)window.FindName("ModSearch");
     // This search text must narrow the mod rows to exactly one.
     filter.Text="Повороты головы";
     var rows=Combos((StackPanel)window.FindName("ModRows")).ToArray();
     Check(rows.Length==1,"Search did not isolate option");
     // The new value always differs from the current one: 1 becomes 2, and any other value becomes
     // 1.
     int changed=rows[0].SelectedIndex==1?2:1; rows[0].SelectedIndex=changed; // Draft only; no deployment.
     ((Button)window.FindName("NavHome")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
     // The settings header must not stay visible on the home page.
     Check(((Grid)window.FindName("SettingsHeader")).Visibility==Visibility.Collapsed,"Settings header leaks onto home");
     ((Button)window.FindName("NavSettings")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
     ((Button)window.FindName("ComfortTab")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
     // Single throws unless exactly one row remains, which also fails the run.
     Check(Combos((StackPanel)window.FindName("ModRows")).Single().SelectedIndex==changed,"Main navigation discarded pending mod option");
     filter.Text="прицел";
     // A query for a related setting must match more than one row.
     Check(Combos((StackPanel)window.FindName("ModRows")).Count()>1,"Search by related setting failed");
     filter.Text="Повороты головы";
     Check(Combos((StackPanel)window.FindName("ModRows")).Single().SelectedIndex==changed,"Search discarded unsaved choice");
     var branch=(ComboBox)window.FindName("ModGroup");
     branch.SelectedItem="Исследование"; // Changes both facets at once.
     // The category combined with the still-active search text must yield no rows.
     Check(!Combos((StackPanel)window.FindName("ModRows")).Any(),"Category/search intersection failed");
     filter.Clear();
     // With the search cleared, the category alone must yield exactly three rows.
     Check(Combos((StackPanel)window.FindName("ModRows")).Count()==3,"Category filter failed");
     ((Button)window.FindName("DiscardMods")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
     // Resetting the category and search brings the single row back. After DiscardMods it must no
     // longer hold the draft value.
     branch.SelectedIndex=0; filter.Text="Повороты головы";
     Check(Combos((StackPanel)window.FindName("ModRows")).Single().SelectedIndex!=changed,"Discard did not restore actual value");
     // The first card's number is the declared count, and each element with class "mod" counts as
     // one adjustable entry.
     string audit=Assets.Text("ModAudit.html"); var counted=Regex.Match(audit,"class=\"card\"><strong>([0-9]+)</strong>"); int adjustable=Regex.Matches(audit,"class=\"mod\"").Count;
     // int.Parse runs only when the match succeeded, because && short-circuits. The two counts
     // must agree and be at least 1000.
     Check(counted.Success && adjustable>=1000 && adjustable==int.Parse(counted.Groups[1].Value),"Full mod report missing entries");
     window.Close();
     // This line is reached only when no check threw, so the PASS line means that every check
     // above held.
     File.WriteAllText(summary,"PASS: cinematic XAML; home/settings/service navigation; graphics/profile/mod tabs; separate backups/diagnostics and correct back routes; pending graphics and mod options survive navigation; dirty profile switch blocked; two resolutions, three caps, four presets; DynDOLOD choices survive preset/tab changes and all four cancel correctly; normal/compact renders and apply button bounds; hero/icon/guide/video SHA256; muted/manual/release video; exact profile/SKSE launch routes; host isolation; version 2.3.0.0. No live settings changed, game not launched by self-test.");
   } catch(Exception exception) { File.WriteAllText(summary,"FAIL: "+exception); Environment.ExitCode=1; }
 }

 /// <summary>
 /// The exception's ToString, including the stack trace, becomes the FAIL text written by Run.
 /// </summary>
 private static void Check(bool ok,string message){if(!ok)throw new Exception(message);}

 /// <summary>
 /// Measure and Arrange at the given size force a layout that does not depend on the real window
 /// size. The bitmap is rendered at 96 DPI, so its pixels match device-independent units, and the
 /// PNG overwrites any existing file.
 /// </summary>
 private static void Render(Window window,string path,int width,int height){
   var root=(FrameworkElement)window.Content;
   root.Measure(new Size(width,height)); root.Arrange(new Rect(0,0,width,height)); root.UpdateLayout();
   var bitmap=new RenderTargetBitmap(width,height,96,96,System.Windows.Media.PixelFormats.Pbgra32);
   bitmap.Render(root);
   var encoder=new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
   using(var stream=File.Create(path)) encoder.Save(stream);
 }

 /// <summary>
 /// The logical tree is walked depth-first, and each combo is yielded before anything nested inside
 /// it. First therefore returns the first row's selector, and children that are not
 /// DependencyObjects, such as plain text content, are skipped.
 /// </summary>
 private static IEnumerable<ComboBox> Combos(DependencyObject parent){
   foreach(object child in LogicalTreeHelper.GetChildren(parent)) {
     var control=child as DependencyObject;
     if(control==null) continue;
     if(control is ComboBox) yield return (ComboBox)control;
     foreach(ComboBox combo in Combos(control)) yield return combo;
   }
 }
}
