/*
 * Drives the launcher's graphics settings page in a real WPF window against a throwaway copy of
 * the install, and writes PASS or FAIL to a report file. Run builds the fixture folder, seeds
 * saved graphics choices, reloads the launcher through reflection, then switches quality tiers,
 * combo boxes and navigation, checking drafts, the private dirty flag and Discard after each step.
 * The helpers find named controls, raise Click events without showing the window, and walk the
 * logical tree for text. A final byte comparison proves none of the edits reached disk, and the
 * finally block clears the dirty flag before closing the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
internal static class GraphicsUiTests
{
    static void Check(bool ok, string why){ if(!ok) throw new Exception(why); }
    /// <summary>
    /// FindName searches the window's namescope; a missing name and a control of the wrong type
    /// both throw, so the failure message names the control.
    /// </summary>
    static T Control<T>(Window w,string name) where T:class{ var c=w.FindName(name) as T; if(c==null) throw new Exception("Missing graphics control: "+name); return c; }
    /// <summary>
    /// Raising ClickEvent directly runs the button's handlers even though the window is never
    /// shown.
    /// </summary>
    static void Click(Window w,string name){ Control<Button>(w,name).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); }
    static void Text(SettingsStore s,string path,string text){ FileTransaction.Write(s.At(path),FileTransaction.Bytes(text)); }
    /// <summary>
    /// The dirty field is private, so it is read by reflection; if it cannot be found, the
    /// exception becomes a FAIL report.
    /// </summary>
    static bool Dirty(Launcher launcher){ return (bool)typeof(Launcher).GetField("dirty",BindingFlags.Instance|BindingFlags.NonPublic).GetValue(launcher); }
    /// <summary>
    /// Depth-first walk of the logical tree that yields TextBlocks at any depth; children that are
    /// not DependencyObjects, such as plain strings, are skipped.
    /// </summary>
    static IEnumerable<TextBlock> TextBlocks(DependencyObject root)
    {
        foreach(var child in LogicalTreeHelper.GetChildren(root)){
            var element=child as DependencyObject;
            if(element==null) continue;
            var text=element as TextBlock; if(text!=null) yield return text;
            foreach(var nested in TextBlocks(element)) yield return nested;
        }
    }
    public static void Run(string root)
    {
        // Every outcome, PASS or FAIL, is written to this one file.
        var report=Path.Combine(root,"_CodexNotes/graphics-ui-tests.txt");
        // Both are declared outside the try so the finally block can clear the dirty flag and
        // close the window even after a failed check.
        Window window=null; Launcher launcher=null;
        try{
            // WPF controls need an STA thread, so the test stops here instead of failing inside
            // window construction.
            Check(Thread.CurrentThread.GetApartmentState()==ApartmentState.STA,"Graphics UI tests require an STA runner");
            var real=new SettingsStore(root,null); string source=root, partial="_CodexNotes/graphics-ui-";
            // A new GUID folder per run keeps runs apart and keeps the real install untouched.
            // The loop below copies each real target into it.
            var test=new SettingsStore(Path.Combine(source,partial+Guid.NewGuid().ToString("N")),null);
            // Each target is copied byte for byte from the real install; a missing real file
            // throws and the run reports FAIL.
            foreach(var path in test.Targets) FileTransaction.Write(test.At(path),File.ReadAllBytes(real.At(path)));
            foreach(var path in new[]{"SkyrimSE.exe","skse64_loader.exe","MO2/ModOrganizer.exe"}) Text(test,path,"existence-only fixture; never executed"); Text(test,"_CodexNotes/launcher-profile.txt",test.ProfileName);
            Text(test,"MO2/profiles/"+test.ProfileName+"/plugins.txt","*Skyrim.esm\r\n*NAT-ENB.esp\r\n"); Text(test,"MO2/profiles/"+test.ProfileName+"/loadorder.txt","Skyrim.esm\r\nNAT-ENB.esp\r\n");
            Text(test,"_CodexNotes/animated-background.txt","off");
            // The planned texts line up by index with Targets, because entries 0 and 4 are edited
            // next and the loop below writes planned[i] to Targets[i].
            var planned=test.PlanAdvanced("2560x1440","120",2,false,2,1,0,null);
            planned[0]=FullGrass.Select(planned[0],false); planned[4]=SettingsStore.SectionSetOrAdd(planned[4],"EFFECT","EnableDepthOfField","false",false);
            for(int i=0;i<planned.Length;i++) Text(test,test.Targets[i],planned[i]);
            var seed=GraphicsOptions.Remember(test,2,2,0,false); FileTransaction.Write(test.At(seed.Path),seed.After);
            // Both baselines are taken after seeding, so the final check compares against the
            // saved state rather than an empty folder.
            var before=test.Snapshot(); var file=test.At("IxleZo/graphics-options.json"); var beforeFile=File.ReadAllBytes(file);
            window=Assets.Window(); launcher=new Launcher(window,test.Root);
            // Reload is private and is invoked so the launcher reads the fixture before any
            // control is checked.
            typeof(Launcher).GetMethod("Reload",BindingFlags.Instance|BindingFlags.NonPublic).Invoke(launcher,null);
            var texture=Control<ComboBox>(window,"TextureQuality"); var dof=Control<ComboBox>(window,"DepthOfField"); var lod=Control<ComboBox>(window,"LodDistance"); var grass=Control<ComboBox>(window,"FullGrass");
            Check(Control<RadioButton>(window,"Quality2").IsChecked==true && texture.SelectedIndex==3,"A fixed texture equal to High's default was converted to follow-preset");
            Check(dof.Items.Count==3 && dof.SelectedIndex==1 && !Dirty(launcher),"Saved explicit DOF or initial clean state is wrong");
            Check(TextBlocks(window).Any(t=>t.Text.Contains("Графика сохраняется для выбранного профиля")),"UI does not explain profile graphics scope");
            // Changing only DOF must mark the page dirty and enable Discard.
            dof.SelectedIndex=2; Check(Dirty(launcher) && Control<Button>(window,"Discard").IsEnabled,"DOF-only edit is not tracked");
            Click(window,"NavHome"); Click(window,"NavSettings");
            Check(dof.SelectedIndex==2 && texture.SelectedIndex==3,"Graphics navigation lost independent drafts");
            Control<RadioButton>(window,"Quality0").IsChecked=true; Check(texture.SelectedIndex==3 && dof.SelectedIndex==2,"Lower preset reset a fixed texture or DOF");
            Check(Control<TextBlock>(window,"GraphicsOverview").Text.Contains("изменён") && Control<TextBlock>(window,"GraphicsOverview").Text.Contains("свои текстуры"),"Effective graphics summary conceals texture deviation");
            Control<RadioButton>(window,"Quality3").IsChecked=true; Check(texture.SelectedIndex==3 && dof.SelectedIndex==2,"Ultra reset independent options");
            Click(window,"Discard"); Check(Control<RadioButton>(window,"Quality2").IsChecked==true && texture.SelectedIndex==3 && dof.SelectedIndex==1 && !Dirty(launcher),"Discard failed to restore saved fixed texture, DOF and quality");
            // Switching texture from the saved index 3 to index 0 must count as a change.
            texture.SelectedIndex=0; Check(Dirty(launcher),"Follow/fixed intent equality was ignored"); Control<RadioButton>(window,"Quality1").IsChecked=true;
            Click(window,"NavHome"); Click(window,"NavSettings"); Check(texture.SelectedIndex==0,"Explicit follow choice was lost across preset/navigation");
            Click(window,"Discard"); Check(texture.SelectedIndex==3 && !Dirty(launcher),"Discard lost the original fixed choice");
            // Each tier must start with LOD and grass at index 0; tier i then gets LOD 4-i and
            // grass i%2, so Quality1 holds LOD 3 with grass 1 and Quality3 holds LOD 1 with grass
            // 1.
            for(int i=0;i<4;i++)
            {
                Control<RadioButton>(window,"Quality"+i).IsChecked=true; Check(lod.SelectedIndex==0 && grass.SelectedIndex==0,"Fresh tier extras were not baseline/off");
                lod.SelectedIndex=4-i; grass.SelectedIndex=i%2;
            }
            // Reading the tiers back in reverse ends on Quality0, which is why the next check
            // expects LOD 4 and grass 0.
            for(int i=3;i>=0;i--){ Control<RadioButton>(window,"Quality"+i).IsChecked=true; Check(lod.SelectedIndex==4-i && grass.SelectedIndex==i%2,"Per-tier LOD/FullGrass draft leaked or was lost"); }
            Click(window,"NavHome"); Click(window,"NavSettings"); Check(lod.SelectedIndex==4 && grass.SelectedIndex==0 && Dirty(launcher),"Navigation lost per-tier extras");
            // The loop leaves Quality3 selected.
            Click(window,"Discard"); for(int i=0;i<4;i++){ Control<RadioButton>(window,"Quality"+i).IsChecked=true; Check(lod.SelectedIndex==0 && grass.SelectedIndex==0,"Discard did not reset all tier drafts"); }
            // The checking loop above leaves Quality3 selected, so a second discard is needed
            // to return to the saved tier.
            Click(window,"Discard"); Check(!Dirty(launcher) && texture.SelectedIndex==3 && dof.SelectedIndex==1,"Final graphics state is not the saved state");
            // Zip pairs the snapshots by position, so every entry must be unchanged in the same
            // order, and the options file must also be byte-identical.
            Check(before.Zip(test.Snapshot(),(left,right)=>left.SequenceEqual(right)).All(x=>x) && beforeFile.SequenceEqual(File.ReadAllBytes(file)),"Draft/navigation/discard wrote graphics files");
            File.WriteAllText(report,"PASS: offscreen real WPF/controller reload; fixed texture equal to default stays fixed; DOF-only dirty state; follow-vs-fixed intent; independent choices survive preset/navigation; effective deviation summary; per-tier LOD/FullGrass; discard restores every tier; global graphics explanation; no graphics-file writes. No Show, Apply, Play, network request, game execution or visual/FPS validation. Minimal graphics fixture; unrelated mod settings may be unavailable.");
        }catch(Exception failure){ Directory.CreateDirectory(Path.GetDirectoryName(report)); File.WriteAllText(report,"FAIL: "+failure); Environment.ExitCode=1; }
        finally{ if(launcher!=null) typeof(Launcher).GetField("dirty",BindingFlags.Instance|BindingFlags.NonPublic).SetValue(launcher,false); if(window!=null) window.Close(); }
    }
}
