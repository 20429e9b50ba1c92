/*
 * Runs an offscreen test pass and writes one PASS or FAIL line to a log under the given root. The
 * first phase checks the recipe data for two sexes across ten race keys. Later phases drive a real
 * launcher window: they select each curated look, wait for its preview, save PNG renders, and then
 * check that switching heroes carries the chosen theme over while keeping an edited draft. The
 * phase string records where a failure happened, and any exception lands in the catch, which logs
 * it and sets exit code 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WelbeLio;

// Offscreen checks: every default must be present and compatible for each base race and sex,
// appear on the correct mannequin, and be rendered to PNG reports.
internal static class CuratedLooksTests {
    /// <summary>
    /// Lets reflection reach the launcher's non-public instance members, Reload and outfitPieces.
    /// </summary>
    static readonly BindingFlags flags=BindingFlags.Instance|BindingFlags.NonPublic;
    /// <summary>
    /// Failures are exceptions, so the first failed check ends the run and is reported with the
    /// current phase.
    /// </summary>
    static void Check(bool value,string message){ if(!value) throw new Exception(message); }
    /// <summary>
    /// Pumps the dispatcher inside a nested frame so the preview can progress on this same thread.
    /// A timer polls the status text every 100 ms and stops when it starts with the expected prefix
    /// or after 100 seconds, and the final Check fails with whatever status was showing.
    /// </summary>
    static void Wait(Window w){
        var frame=new System.Windows.Threading.DispatcherFrame();var timer=new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromMilliseconds(100)};
        bool done=false;DateTime until=DateTime.UtcNow.AddSeconds(100);
        timer.Tick+=delegate{done=((TextBlock)w.FindName("PreviewStatus")).Text.StartsWith("Реальные модели вещей");
            if(done||DateTime.UtcNow>until){timer.Stop();frame.Continue=false;}};
        timer.Start();System.Windows.Threading.Dispatcher.PushFrame(frame);
        Check(done,"Preview incomplete: "+((TextBlock)w.FindName("PreviewStatus")).Text);
    }
    public static void Run(string root){
        // The log path is fixed before the try so both the pass and fail branches can write to it.
        string phase="recipes",log=Path.Combine(root,"_CodexNotes/curated-looks-tests.txt");Window window=null;
        try{
            var data=new PlayerData(root,Playthroughs.Current(root));
            // Both cards share one race and differ only in sex; they are reused in the window
            // phases and the scholar check.
            var male=new PlayerCard{schema=1,id="curated_m",name="Примерка",race="Skyrim.esm|013746",raceName="Норд",sex=0};
            var female=new PlayerCard{schema=1,id="curated_f",name="Примерка",race=male.race,raceName="Норд",sex=1};
            int tested=0;
            // The range yields ten keys formatted as six uppercase hex digits, from
            // "Skyrim.esm|013740" to "Skyrim.esm|013749", giving twenty sex/race pairs.
            foreach(int sex in new[]{0,1}) foreach(string race in Enumerable.Range(0x013740,10).Select(id=>"Skyrim.esm|"+id.ToString("X6"))){
                // Entries with a family set are kept, and exactly four must remain for every pair.
                var hero=new PlayerCard{sex=sex,race=race};var defaults=data.Recipes(hero,0).Where(r=>r.family!=null).ToArray();
                Check(defaults.Length==4,"Four defaults not retained");
                foreach(var recipe in defaults){
                    Check(recipe.sex==sex && recipe.problem==null,"Unavailable curated set for "+race+"/"+sex+": "+recipe.problem);
                    Check(recipe.armors.Length>=3 && recipe.mode==0 && recipe.hair==null && recipe.preset==null,"Recipe modifies appearance or stats unexpectedly");
                    var added=new System.Collections.Generic.List<string>();
                    foreach(string key in recipe.armors){
                        // Each piece is checked against the pieces already accepted and only then
                        // added, so overlaps between pieces in one recipe are caught in order.
                        Check(data.AddProblem(key,added,hero,false)==null,"Invalid combination");
                        // The model path checked depends on the hero's sex.
                        foreach(var part in PreviewLibrary.Match(key,race,true)){ string path=sex==1?part.female:part.male;
                            Check(!PreviewLibrary.TextureWarning(path),"Texture warning in curated model: "+path);}
                        added.Add(key);
                    }
                    tested++;
                }
            }
            // Regression: identical Vigilant skeleton, but its male and female silhouettes differ.
            foreach(int sex in new[]{0,1}){
                var scholar=CuratedLooks.For(sex).Single(r=>r.family=="scholar");
                string[] pieces=scholar.armors;
                // Single requires exactly one piece whose slot mask has the bit with value 4 set;
                // zero or several such pieces throw.
                string body=pieces.Single(k=>(data.Items[k].slots&4u)!=0);
                // Passes if any matched part has differing male and female paths; the shared race
                // key is used for both sexes.
                Check(PreviewLibrary.Match(body,male.race,true).Any(p=>!string.Equals(p.male,p.female,StringComparison.OrdinalIgnoreCase)),
                    "Scholar body uses one shared silhouette for both sexes");
            }
            // Regression: a caller's editable copy must not mutate the immutable factory default.
            var untouched=CuratedLooks.For(0)[0];untouched.armors[0]="altered";
            Check(CuratedLooks.For(0)[0].armors[0]!="altered","Curated default mutated");
            phase="window";
            window=Assets.Window();var app=new Launcher(window,root);
            // Reload is called through reflection before navigating to the character page.
            typeof(Launcher).GetMethod("Reload",flags).Invoke(app,null);
            ((Button)window.FindName("NavCharacter")).RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            var selector=(ComboBox)window.FindName("CharacterChoice");
            // The two test cards are added straight to the selector rather than coming from saved
            // data.
            selector.Items.Add(male);selector.Items.Add(female);
            var library=(ListBox)window.FindName("LookLibrary");
            foreach(var hero in new[]{male,female}){
                selector.SelectedItem=hero;
                Check(library.Items.OfType<LookRecipe>().Count(r=>r.family!=null && r.sex==hero.sex)==4,"Wrong sex library");
                foreach(var recipe in library.Items.OfType<LookRecipe>().Where(r=>r.family!=null).ToArray()){
                    // Setting the phase to the recipe id makes a failure name the exact look being
                    // previewed.
                    phase=recipe.id;library.SelectedItem=recipe;Wait(window);
                    Check(((ListBox)window.FindName("WornSelection")).Items.Count==recipe.armors.Length,"Incomplete outfit selection");
                    Check(((CheckBox)window.FindName("ApplyAppearance")).IsChecked!=true,"Ready-made clothes change face or hair");
                    var content=(FrameworkElement)window.Content;
                    // Measuring and arranging at 1160×780 gives the content a layout without the
                    // window ever being shown.
                    content.Measure(new Size(1160,780));content.Arrange(new Rect(0,0,1160,780));content.UpdateLayout();
                    // Same fixed transform/native 3D pipeline as StartAppearancePreview and its head-preview hotkey
                    // (not the live menu's perspective-distorted head), but off-screen/cloned so no game state changes.
                    var preview=(Viewport3D)window.FindName("OutfitPreview");
                    var clone=new Viewport3D{Width=340,Height=470,Camera=new System.Windows.Media.Media3D.PerspectiveCamera(new System.Windows.Media.Media3D.Point3D(0,-230,74),new System.Windows.Media.Media3D.Vector3D(0,230,-7),new System.Windows.Media.Media3D.Vector3D(0,0,1),35)};
                    // Freezable clones copy each model and transform into new visuals, so
                    // rendering the clone leaves the live preview untouched.
                    foreach(System.Windows.Media.Media3D.ModelVisual3D v in preview.Children) clone.Children.Add(new System.Windows.Media.Media3D.ModelVisual3D{Content=v.Content.Clone(),Transform=v.Transform.Clone()});
                    var border=new Border{Width=340,Height=470,Background=new SolidColorBrush(Color.FromRgb(19,29,33)),Child=clone};
                    border.Measure(new Size(340,470));border.Arrange(new Rect(0,0,340,470));border.UpdateLayout();
                    // Renders at 96 dpi, so the bitmap's pixel size equals the border's 340×470
                    // layout size.
                    var bitmap=new RenderTargetBitmap(340,470,96,96,PixelFormats.Pbgra32);bitmap.Render(border);
                    var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    // Files are named after the recipe id, so each of the eight looks gets its own
                    // report image.
                    using(var stream=File.Create(Path.Combine(root,"IxleZo/Reports/"+recipe.id+".png"))) encoder.Save(stream);
                    // Action/context clarity in a real window: same hero card, mannequin and left Состав panel.
                    var full=new RenderTargetBitmap(1160,780,96,96,PixelFormats.Pbgra32);full.Render(content);
                    encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(full));
                    using(var stream=File.Create(Path.Combine(root,"_CodexNotes/"+recipe.id+"-ui.png"))) encoder.Save(stream);
                }
            }
            phase="auto switch";
            // Selecting the male knight first sets up the sex switch; the next line must move the
            // selection to the female knight.
            selector.SelectedItem=male;library.SelectedItem=library.Items.OfType<LookRecipe>().First(r=>r.family=="knight");
            selector.SelectedItem=female;
            Check(((LookRecipe)library.SelectedItem).family=="knight" && ((LookRecipe)library.SelectedItem).sex==1,"Selected theme not switched to female");
            var worn=((ListBox)window.FindName("WornSelection")).Items.OfType<WardrobeItem>().Select(i=>i.key).ToArray();
            // The worn list must equal the female knight's pieces in the same order, with nothing
            // left over from the male set.
            Check(worn.SequenceEqual(CuratedLooks.For(1)[0].armors),"Stale male pieces after switch");
            phase="edited draft";
            // Reads the launcher's private piece list by reflection; the cast assumes it is a
            // List<string>.
            var chosen=(System.Collections.Generic.List<string>)typeof(Launcher).GetField("outfitPieces",flags).GetValue(app);
            // Dropping the last piece and renaming makes the draft differ from the curated knight
            // in both armors and name.
            chosen.RemoveAt(chosen.Count-1);((TextBox)window.FindName("LookName")).Text="Мой вариант";
            // The snapshot is taken before switching back, so the next check can compare the list
            // against its pre-switch state.
            var edited=chosen.ToArray();selector.SelectedItem=male;
            Check(chosen.SequenceEqual(edited) && ((TextBox)window.FindName("LookName")).Text=="Мой вариант","Hero switch erased custom draft");
            Check(library.Items.OfType<LookRecipe>().Count(r=>r.family!=null && r.sex==0)==4,"Male presets not displayed for modified draft");
            window.Close();window=null;
            // Only the combination count is computed; the rest of the message is fixed text.
            File.WriteAllText(log,"PASS: 8 curated looks; "+tested+
                " valid race/sex/set combinations across 10 base races; present geometry/textures and non-overlapping slots; eight actual WPF outfit renders; exactly four gender-specific defaults; selected original theme follows hero sex; modified draft preserved; defaults return isolated copies; clothes do not change face/hair or stats by default. No live game, save, recipe library or request written.");
        }catch(Exception e){File.WriteAllText(log,"FAIL at "+phase+": "+e);Environment.ExitCode=1;}
        finally{if(window!=null)window.Close();}
    }
}
