/*
 * Two self-test runners drive the launcher's private members by name through reflection, so
 * renaming any of those fields or methods breaks them only at run time. Each runner writes a PASS
 * or FAIL report file and sets the process exit code to 1 on failure. The video runner builds a
 * launcher without its constructor and steps the hero video through start, pause, loop, release
 * and failure. The wardrobe runner first checks armor and hair against every sex and race pair,
 * then drives a real launcher window. The rest are a preferences holder, a slot-overlap highlight
 * converter, and update and peer contracts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using WelbeLio;
internal static class VideoBackgroundTests {
 /// <summary>
 /// The counter is incremented before the test, so "FAIL after N checks" names the failing check as
 /// number N; a non-check exception leaves N as the count that passed.
 /// </summary>
 static int checks;static void Check(bool ok,string why){checks++;if(!ok)throw new Exception(why);}
 static readonly BindingFlags Flags=BindingFlags.Instance|BindingFlags.NonPublic;
 /// <summary>
 /// Get, Set and Call look up non-public instance members of Launcher by exact name and return null
 /// or throw if the name is not found.
 /// </summary>
 static object Get(Launcher l,string name){return typeof(Launcher).GetField(name,Flags).GetValue(l);}
 static void Set(Launcher l,string name,object value){typeof(Launcher).GetField(name,Flags).SetValue(l,value);}
 static object Call(Launcher l,string name,params object[] args){return typeof(Launcher).GetMethod(name,Flags).Invoke(l,args);}
 static string Digest(string path){using(FileStream file=File.OpenRead(path))return VideoAsset.Digest(file);}
 public static void Run(string directory){
  // The "N" format gives the Guid as 32 hex digits without hyphens, so each run gets its own
  // scratch directory and cannot reuse an earlier cache.
  string temp=Path.Combine(directory,"video-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(temp);
  string report=Path.Combine(directory,"video-background-tests.txt");Window fixture=null;Launcher l=null;checks=0;
  // WPF windows and controls must be created on a single-threaded apartment thread, so the runner
  // stops before touching any UI.
  try{Check(Thread.CurrentThread.GetApartmentState()==ApartmentState.STA,"STA runner required");
   // 1. Default-on is read-only until an explicit opt-out/opt-in exists.
   string preference=Path.Combine(temp,"animated-background.txt");Check(VideoBackgroundPreference.Enabled(preference)&&!File.Exists(preference),"Missing preference must enable hero without writing a preference");
   // Comparing the Base64 of the bytes before and after the call proves that Enabled only reads
   // the file and never rewrites it, even with a trailing line break present.
   File.WriteAllText(preference,"off\r\n");byte[] bytes=File.ReadAllBytes(preference);Check(!VideoBackgroundPreference.Enabled(preference),"Explicit off must remain off");Check(Convert.ToBase64String(bytes)==Convert.ToBase64String(File.ReadAllBytes(preference)),"Reading preference changed it");File.WriteAllText(preference,"on");Check(VideoBackgroundPreference.Enabled(preference),"Saved on not restored");
   // 2. Pinned resources come from the embedded assets.
   using(Stream s=Assets.Open("hero.mp4"))Check(VideoAsset.Digest(s)=="a5d4c1af941f59a5d468fa443de5de4772d623f65921afdc4dc90a414847caff","Embedded video hash differs");
   using(Stream s=Assets.Open("hero.png"))Check(VideoAsset.Digest(s)=="fd81e861809de50e7956c82f12df419552486ec11e1ac3c2349b96d0cf0c8454","Poster resource differs from reviewed blurred frame");
   // The decoded poster must be exactly 1920 by 1080 pixels.
   BitmapImage poster=Assets.Picture("hero.png");Check(poster.PixelWidth==1920&&poster.PixelHeight==1080,"Poster resolution differs");
   // 3. Extraction, cache reuse, and corruption repair.
   string media=VideoAsset.Extract(temp);Check(Digest(media)=="a5d4c1af941f59a5d468fa443de5de4772d623f65921afdc4dc90a414847caff","Extracted movie differs");DateTime access=File.GetLastWriteTimeUtc(media);Check(VideoAsset.Extract(temp)==media&&File.GetLastWriteTimeUtc(media)==access,"Valid cache was needlessly rewritten");File.WriteAllText(media,"corrupt isolated media cache");Check(VideoAsset.Extract(temp)==media&&Digest(media)=="a5d4c1af941f59a5d468fa443de5de4772d623f65921afdc4dc90a414847caff","Corrupt cache not repaired from verified resource");Check(Directory.GetFiles(Path.GetDirectoryName(media),"*.tmp").Length==0,"Temporary cache file left behind");
   // 4. Real launcher wiring with a hidden synthetic fixture.
   fixture=Assets.Window();Check(!fixture.IsVisible,"Fixture window unexpectedly visible");Image art=(Image)fixture.FindName("HeroArt");art.Source=poster;MediaElement video=(MediaElement)fixture.FindName("HeroVideo");Check(video.IsMuted&&video.Volume==0&&video.LoadedBehavior==MediaState.Manual&&video.UnloadedBehavior==MediaState.Close,"Silent/manual/close media contract changed");Check(video.Effect==null&&art.Effect==null,"Runtime blur would duplicate baked blur");
   // GetUninitializedObject skips the Launcher constructor, so only the five fields set here hold
   // values and every other field keeps its default; the methods called next must cope with that.
   l=(Launcher)FormatterServices.GetUninitializedObject(typeof(Launcher));Set(l,"window",fixture);Set(l,"store",new SettingsStore(temp,null));Set(l,"currentPage","Home");Set(l,"animated",true);Call(l,"InitVideo");Call(l,"StartVideo");Uri source=video.Source;Check(source!=null&&video.Visibility==Visibility.Visible&&video.IsMuted&&video.Volume==0,"Start did not prepare silent video");
   // ReferenceEquals checks that the same Uri object is kept, not just an equal address, so pause
   // and resume must not reassign Source.
   Call(l,"PauseVideo");Check((bool)Get(l,"videoPaused")&&ReferenceEquals(source,video.Source),"Pause released/replaced media source");Call(l,"StartVideo");Check(!(bool)Get(l,"videoPaused")&&ReferenceEquals(source,video.Source),"Resume reopened source");
   // animationRunning is set first so that LoopVideo acts; the position is moved to 12 seconds and
   // must come back to zero on the same source.
   Set(l,"animationRunning",true);video.Position=TimeSpan.FromSeconds(12);Call(l,"LoopVideo");Check(video.Position==TimeSpan.Zero&&ReferenceEquals(source,video.Source),"Loop did not rewind existing source");
   // Minimizing only pauses: the flag becomes true and the source object stays, unlike the busy,
   // page, opt-out and shutdown cases below, which clear it.
   fixture.WindowState=WindowState.Minimized;Call(l,"RefreshAnimation");Check((bool)Get(l,"videoPaused")&&ReferenceEquals(source,video.Source),"Minimize failed to pause while retaining source");
   // Each release case restarts the video first, so every check starts from a playing state.
   fixture.WindowState=WindowState.Normal;Call(l,"StartVideo");
   // A busy launcher must clear the source and collapse the element, not just pause it.
   Set(l,"busy",true);Call(l,"RefreshAnimation");Check(video.Source==null&&video.Visibility==Visibility.Collapsed,"Busy/game path retained decoder");
   Set(l,"busy",false);Call(l,"StartVideo");
   // Any page other than Home counts as leaving the hero area.
   Set(l,"currentPage","Settings");Call(l,"RefreshAnimation");Check(video.Source==null,"Leaving home retained decoder");
   Set(l,"currentPage","Home");Call(l,"StartVideo");
   Set(l,"animated",false);Call(l,"RefreshAnimation");Check(video.Source==null,"Opt-out retained decoder");
   Set(l,"animated",true);Call(l,"StartVideo");
   // StopAnimation must both clear the source and reset animationRunning.
   Call(l,"StopAnimation");Check(video.Source==null&&!(bool)Get(l,"animationRunning"),"Window shutdown path retained decoder");
   // 5. Normal open/decode/render failure has a durable, non-looping static fallback.
   Call(l,"StartVideo");Call(l,"VideoFailure",new InvalidDataException("isolated decode failure"));Check((bool)Get(l,"videoFailed")&&video.Source==null&&ReferenceEquals(art.Source,poster),"Failure did not retain static fallback");Check(((TextBlock)fixture.FindName("VideoBackgroundStatus")).Text.Contains("статичная"),"Fallback status absent");
   // After a failure, neither a new start nor a loop may set a source again, so the static poster
   // stays in place.
   Call(l,"StartVideo");Call(l,"LoopVideo");Check(video.Source==null,"Failure caused repeat decoder retry");
   Check(!fixture.IsVisible,"Media fixture displayed a window");
   // Reached only when every earlier check passed; the count shows how many ran.
   File.WriteAllText(report,"PASS "+checks+" checks: default-on/read-only saved preference; pinned embedded movie/poster; extraction/reuse/corruption repair; no runtime blur; muted manual media; source-preserving pause/resume; loop; minimize pause; busy/navigation/opt-out/shutdown decoder release; static failure fallback. Hidden synthetic fixture; real MediaElement rendering/decoder completion and gameplay not claimed.");
  }catch(Exception ex){File.WriteAllText(report,"FAIL after "+checks+" checks: "+ex);Environment.ExitCode=1;}
  finally{if(l!=null){try{Call(l,"StopAnimation");}catch{}}if(fixture!=null)fixture.Close();}
 }
}
/// <summary>
/// Both lists start as empty arrays rather than null.
/// </summary>
internal sealed class WardrobePreferences {
 public string[] favorites=new string[0];
 public string[] recent=new string[0];
}
/// <summary>
/// Returns a highlight brush when two wardrobe items share a slot bit and a transparent brush
/// otherwise.
/// </summary>
internal sealed class OutfitConflictConverter : IMultiValueConverter {
 public object Convert(object[] values,Type target,object parameter,CultureInfo culture){
  WardrobeItem a=values[0] as WardrobeItem;WardrobeItem b=values[1] as WardrobeItem;
  // Slots are bit masks: 4 and 6 give 4&6=4, which is non-zero and so highlighted; 4 and 8 give 0,
  // which is transparent. A value that is not a WardrobeItem also yields transparent.
  if(a==null||b==null||(a.slots&b.slots)==0)return Brushes.Transparent;
  return new SolidColorBrush(Color.FromRgb(207,183,135));
 }
 /// <summary>
 /// Only one-way binding is supported.
 /// </summary>
 public object[] ConvertBack(object value,Type[] targets,object parameter,CultureInfo culture){throw new NotSupportedException();}
}
internal static class WardrobeStateTests {
 static readonly BindingFlags flags=BindingFlags.Instance|BindingFlags.NonPublic;
 static void Check(bool ok,string message){if(!ok)throw new Exception(message);}
 /// <summary>
 /// Runs a nested dispatcher loop until the preview worker has caught up, so bindings and
 /// background renders settle before the next check.
 /// </summary>
 static void Wait(Window w,Launcher l){
  // The timer ticks every 100 ms against a 120-second deadline, which allows about 1200 polls
  // before giving up.
  DispatcherFrame frame=new DispatcherFrame();DispatcherTimer timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(100)};bool done=false;DateTime until=DateTime.UtcNow.AddSeconds(120);
  // Settled means previewRevision equals previewCompletedRevision; the frame also exits on
  // timeout, and the check after PushFrame then fails.
  timer.Tick+=(s,e)=>{done=(int)typeof(Launcher).GetField("previewRevision",flags).GetValue(l)==(int)typeof(Launcher).GetField("previewCompletedRevision",flags).GetValue(l);if(done||DateTime.UtcNow>until){timer.Stop();frame.Continue=false;}};
  timer.Start();Dispatcher.PushFrame(frame);Check(done,"Preview did not settle");
 }
 static void Image(Window w,string root,string name){
  // The root element is laid out at 1160 by 780 by hand so that it renders even though the window
  // is never shown.
  FrameworkElement element=(FrameworkElement)w.Content;element.Measure(new Size(1160,780));element.Arrange(new Rect(0,0,1160,780));element.UpdateLayout();
  RenderTargetBitmap bitmap=new RenderTargetBitmap(1160,780,96,96,PixelFormats.Pbgra32);bitmap.Render(element);
  PngBitmapEncoder enc=new PngBitmapEncoder();enc.Frames.Add(BitmapFrame.Create(bitmap));
  using(FileStream file=File.Create(Path.Combine(root,"IxleZo/Reports/"+name+".png")))enc.Save(file);
 }
 /// <summary>
 /// DraftLook is read through reflection each time, so it reflects the launcher's current state.
 /// </summary>
 static LookRecipe Draft(Launcher l){return (LookRecipe)typeof(Launcher).GetMethod("DraftLook",flags).Invoke(l,null);}
 public static void Run(string root){
  Window w=null;string stage="matrix";string report=Path.Combine(root,"_CodexNotes/wardrobe-state-tests.txt");
  try{PlayerData data=new PlayerData(root,Playthroughs.Current(root));int accepted=0,blocked=0,hairs=0,pairs=0;
   // Ten race keys are built from consecutive values, each formatted as six uppercase hex digits
   // after the plugin prefix, and each is paired with both sexes, giving 20 contexts.
   foreach(int sex in new[]{0,1})foreach(string race in Enumerable.Range(0x13740,10).Select(n=>"Skyrim.esm|"+n.ToString("X6"))){
    PlayerCard card=new PlayerCard{sex=sex,race=race};
    // A null reason means the armor is offered. An offered item needs at least one non-blank model
    // for the chosen sex (1 selects female, otherwise male), every model must load without a
    // problem, and at least one must be visible.
    foreach(WardrobeItem item in data.Armor("")){pairs++;string reason=data.AddProblem(item.key,new string[0],card,false);if(reason!=null){blocked++;continue;}accepted++;var parts=PreviewLibrary.Match(item.key,race,true);Func<PreviewPart,string> model=p=>sex==1?p.female:p.male;string[] files=parts.Select(model).Where(p=>!string.IsNullOrWhiteSpace(p)).ToArray();Check(files.Length>0&&files.All(p=>PreviewLibrary.ModelProblem(p)==null)&&!files.All(PreviewLibrary.Invisible),"Unusable armor offered: "+item.key+" / "+race+" / "+sex);}
    // Hair sex is a bit mask where 0 means any: sex 0 tests bit 1 and sex 1 tests bit 2. A null or
    // empty race list means any race.
    foreach(WardrobeItem hair in data.Hair(card,"")){hairs++;Check(hair.sex==0||(hair.sex&(1<<sex))!=0,"Wrong sex hair offered");Check(hair.races==null||hair.races.Length==0||hair.races.Any(r=>PlayerData.SameKey(r,race)),"Wrong race hair offered");}
   }
   // Reload is called directly to fill the launcher's data before navigation.
   stage="window";w=Assets.Window();Launcher l=new Launcher(w,root);typeof(Launcher).GetMethod("Reload",flags).Invoke(l,null);
   ((Button)w.FindName("NavCharacter")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));ComboBox chooser=(ComboBox)w.FindName("CharacterChoice");ComboBox body=(ComboBox)w.FindName("PreviewBody");ListBox library=(ListBox)w.FindName("LookLibrary");
   // The connected hero is male (sex 0), so the female override tested next conflicts with it.
   PlayerCard hero=new PlayerCard{schema=1,id="wardrobe_state_m",profile=data.Token,name="Проверка",race="Skyrim.esm|013746",raceName="Норд",sex=0};chooser.Items.Add(hero);chooser.SelectedItem=hero;library.SelectedItem=library.Items.OfType<LookRecipe>().Single(r=>r.family=="knight");Wait(w,l);
   // The preview command must change genders even while the connected draft is
   // male; otherwise the missing female Service set falls back to male pixels.
   stage="reported manual switch";body.SelectedIndex=2;Wait(w,l);Check(((TextBlock)w.FindName("LookHeading")).Text=="ЖЕНСКИЕ ОБРАЗЫ","Heading still male after manual switch");Check(library.Items.OfType<LookRecipe>().Count(r=>r.family!=null&&r.sex==1)==4,"Male library on female mannequin");Check(((LookRecipe)library.SelectedItem).sex==1&&((LookRecipe)library.SelectedItem).family=="knight","Theme did not adapt");
   // The female draft must equal the first curated female look, and applying must be blocked
   // because the hero's sex differs.
   Check(Draft(l).armors.SequenceEqual(CuratedLooks.For(1)[0].armors)&&Draft(l).sex==1,"Female draft contains male set");Check(!((Button)w.FindName("QueueLook")).IsEnabled&&((TextBlock)w.FindName("CharacterStatus")).Text.Contains("другой пол"),"Mismatched hero can apply preview");
   Check(((TextBlock)w.FindName("PreviewStatus")).Text.StartsWith("Реальные модели"),"Female knight cannot render");Image(w,root,"wardrobe-state-female-knight");
   // A face preset of the other sex must be reported as unavailable by the converter.
   stage="female hair context";((Button)w.FindName("AppearanceTab")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));ComboBox hairChoice=(ComboBox)w.FindName("HairChoice");Check(hairChoice.Items.OfType<WardrobeItem>().All(h=>h.sex==0||(h.sex&2)!=0),"Male hair listed for female mannequin");FacePreset preset=new FacePreset{sex=1};Check(!(bool)new FaceAvailabilityConverter(new PlayerCard{sex=1},false).Convert(preset,typeof(bool),null,null),"Wrong sex face enabled");
   // Index 0 is automatic mode, which follows the male hero again.
   body.SelectedIndex=0;Wait(w,l);Check(Draft(l).sex==0&&((LookRecipe)library.SelectedItem).sex==0,"Automatic mode did not restore male set");
   // The last outfit piece is removed to make a hand-edited draft. Switching sex must keep that
   // edit, refuse to save it, and explain the missing model.
   stage="edited draft";List<string> pieces=(List<string>)typeof(Launcher).GetField("outfitPieces",flags).GetValue(l);pieces.RemoveAt(pieces.Count-1);string[] edited=pieces.ToArray();body.SelectedIndex=2;Wait(w,l);Check(pieces.SequenceEqual(edited),"Manual sex switch erased edited draft");Check(!((Button)w.FindName("SaveLook")).IsEnabled,"Incomplete female Xyn draft can be saved as valid");Check(((TextBlock)w.FindName("PreviewStatus")).Text.IndexOf("не удалось",StringComparison.OrdinalIgnoreCase)>=0,"Missing model not explained");
   // Cached preview files are keyed by the profile, a bar, and the model path.
   var previewFiles=(Dictionary<string,string>)typeof(Launcher).GetField("previewFiles",flags).GetValue(l);string bodyPath=previewFiles[data.Profile+"|@mannequin/actors/character/character assets/femalebody_1.nif"];
   // The cached mesh is read as an ignored int, then a scope count; each scope holds a texture
   // path, a vertex count and a triangle count, followed by vertices*20 + triangles*12 bytes. For
   // example, 100 vertices and 50 triangles skip 2600 bytes.
   HashSet<string> bodyTextures=new HashSet<string>();using(BinaryReader r=new BinaryReader(File.OpenRead(bodyPath))){r.ReadInt32();int scopes=r.ReadInt32();for(int scope=0;scope<scopes;scope++){bodyTextures.Add(r.ReadString());int vertices=r.ReadInt32();int triangles=r.ReadInt32();r.BaseStream.Position+=vertices*20+triangles*12;}}
   // The scene must hold at least one mesh textured with one of the body's own textures. The cast
   // assumes every mesh uses a DiffuseMaterial.
   Model3DGroup scene=(Model3DGroup)typeof(Launcher).GetField("previewScene",flags).GetValue(l);Check(scene.Children.OfType<GeometryModel3D>().Any(m=>((DiffuseMaterial)m.Material).Brush is ImageBrush brush&&brush.ImageSource is BitmapImage source&&bodyTextures.Contains(source.UriSource.LocalPath)),"Failed body mesh left gray holes instead of clothed mannequin");
   Image(w,root,"wardrobe-state-invalid-draft");
   ((Button)w.FindName("PreviewFull")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));Image(w,root,"wardrobe-state-invalid-draft");
   // Reserve/equipment race regression: actors/character/FemaleBody_1.nif can
   // contain an original Skyrim.esm body slot even when its clothing is Xyn.
   // All slots in that file are equipment; prove the reserve body cannot veto it.
   stage="shared equipment and reserve mesh";var slots=(Dictionary<string,uint>)typeof(Launcher).GetField("previewModelSlots",flags).GetValue(l);string modelKey="@shared-body-fixture";slots[modelKey]=(uint)4;previewFiles[data.Profile+"|"+modelKey]=bodyPath;
   // Slot value 4 marks the fixture key as equipment that reuses the body mesh; the finally block
   // removes both entries so later stages never see the fixture.
   try{typeof(Launcher).GetMethod("RenderPreview",flags).Invoke(l,new object[]{new[]{bodyPath}});Check(scene.Children.OfType<GeometryModel3D>().Any(m=>((DiffuseMaterial)m.Material).Brush is ImageBrush),"Equipment using original body geometry was hidden with reserve");}
   finally{slots.Remove(modelKey);previewFiles.Remove(data.Profile+"|"+modelKey);}
   // Index -1 clears the hero, so no connected character remains.
   stage="no connected hero";chooser.SelectedIndex=-1;body.SelectedIndex=2;library.SelectedItem=library.Items.OfType<LookRecipe>().Single(r=>r.family=="knight");Wait(w,l);
   TextBox search=(TextBox)w.FindName("ArmorSearch");search.Text="Эбонитовая броня";ListBox results=(ListBox)w.FindName("ArmorResults");results.SelectedItem=results.Items.OfType<WardrobeItem>().First(i=>i.plugin.StartsWith("Xyn"));Check(!((Button)w.FindName("AddArmor")).IsEnabled,"Unavailable female armor can be added without hero");
   // Four switches happen without waiting and end on female; only the last request's result may
   // reach the status and the library.
   stage="rapid context changes";body.SelectedIndex=1;body.SelectedIndex=2;body.SelectedIndex=1;body.SelectedIndex=2;Wait(w,l);Check(((TextBlock)w.FindName("PreviewStatus")).Text.StartsWith("Реальные модели"),"Stale worker overwrote current preview");Check(((LookRecipe)library.SelectedItem).sex==1,"Rapid switch stale library");
   // Choosing a hero must reset the body choice to automatic.
   stage="new hero restores automatic";chooser.SelectedItem=hero;Wait(w,l);Check(body.SelectedIndex==0&&Draft(l).sex==0,"Selecting hero retains other-sex override");
   // Body index is sex+1 (1 male, 2 female). The recipes are copied to an array first because
   // selecting a recipe may rebuild the Items list.
   stage="complete presets across manual contexts";foreach(int sex in new[]{0,1}){body.SelectedIndex=sex+1;foreach(LookRecipe recipe in library.Items.OfType<LookRecipe>().Where(r=>r.family!=null).ToArray()){library.SelectedItem=recipe;Wait(w,l);Check(Draft(l).sex==sex&&((TextBlock)w.FindName("PreviewStatus")).Text.StartsWith("Реальные модели"),"Manual ready-made look broken: "+recipe.id);Image(w,root,"wardrobe-state-"+recipe.id);}}
   // w is set to null after closing so the finally block does not close it a second time.
   w.Close();w=null;File.WriteAllText(report,"PASS: "+pairs+" armor/race/sex combinations ("+accepted+" accepted, "+blocked+" blocked), "+hairs+" race/sex hair entries; manual female preview with connected male hero reproducer; all eight manual presets rendered; coherent heading/library/draft/hair; mismatch apply guard; invalid edited draft preserved and blocked; missing armor falls back to original underwear body; no-hero add validation; incompatible face guard; rapid worker changes; hero selection returns automatic mode. No live save or outfit request written.");
  }catch(Exception ex){File.WriteAllText(report,"FAIL at "+stage+": "+ex);Environment.ExitCode=1;}
  finally{if(w!=null)w.Close();}
 }
}
internal enum FileVerificationMode{Quick,Full}
/// <summary>
/// Reads a descriptor as bytes and downloads to a destination given an expected byte count, with
/// both calls cancellable.
/// </summary>
internal interface ILauncherUpdateTransport{
 byte[] ReadDescriptor(Uri uri,CancellationToken stop);
 void Download(Uri uri,string destination,long bytes,CancellationToken stop);
}
/// <summary>
/// Peer sessions follow join, repeated polls with the connected peer list, SDP signals addressed to
/// a target, then leave.
/// </summary>
internal interface IPeerCoordinator{
 PeerJoin Join(string catalog,bool share,CancellationToken stop);
 PeerPoll Poll(string session,bool share,string[] connected,CancellationToken stop);
 void Signal(string session,string target,string kind,string sdp,CancellationToken stop);
 void Leave(string session,CancellationToken stop);
}
internal enum LauncherHostAction{Stay,ForwardInstalled,Isolate}
/// <summary>
/// None comes first, so a default-initialized value means no failure.
/// </summary>
internal enum PeerWireFailure{
 None,NativeStateFailed,IncomingAttachFailed,ChannelClosed,MessageCallbackException,
 InvalidFrameSize,InvalidRequestSize,RequestNotPermitted,ConcurrentUpload,InvalidRequestHash,UnsolicitedFrame,
 PayloadOverflow,InvalidFrameKind,ServeException,
 FirstByteTimeout,PayloadIdleTimeout,TotalTimeout,FetchCancelled,FetchException,
 DuplicateChannel,AuthorizationExpired,InvalidContent
}
