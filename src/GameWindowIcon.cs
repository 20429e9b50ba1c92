/*
 * Keeps a custom icon on the game's main window from a separate hidden helper process. Start
 * relaunches this assembly with the game root and a start-time cutoff. Run, inside that helper,
 * takes a per-root mutex, extracts the embedded icon to a cache file, loads it into an Icons pair
 * and waits for a matching game process. It then reapplies the icons to that process's windows
 * every two seconds until the game exits, logging outcomes under the root.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

internal static class GameWindowIcon
{
/// <summary>
/// These are WM_GETICON and WM_SETICON; a wParam of 0 selects the small icon and 1 the large one.
/// </summary>
private const uint GetIcon = 127, SetIcon = 128;
[DllImport("user32.dll", CharSet=CharSet.Unicode, SetLastError=true)] static extern IntPtr LoadImageW(IntPtr module,string name,uint type,int cx,int cy,uint flags);
[DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr icon);
[DllImport("user32.dll", SetLastError=true)] static extern IntPtr SendMessageTimeoutW(IntPtr window,uint message,IntPtr wParam,IntPtr lParam,uint flags,uint timeout,out IntPtr result);
[DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window,out uint pid);
[DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr window);
[DllImport("user32.dll")] static extern IntPtr GetWindow(IntPtr window,uint command);
[DllImport("user32.dll",CharSet=CharSet.Unicode)] static extern int GetClassNameW(IntPtr window,System.Text.StringBuilder name,int max);
private delegate bool EnumWindow(IntPtr window,IntPtr state);
[DllImport("user32.dll")] static extern bool EnumWindows(EnumWindow callback,IntPtr state);

/// <summary>
/// True only for the game executable directly in root, compared as full paths ignoring case; the
/// same file name in a subfolder such as root\MO2 does not match.
/// </summary>
internal static bool MatchExecutable(string root,string executable)
{ return string.Equals(Path.GetFullPath(Path.Combine(root,"SkyrimSE.exe")),Path.GetFullPath(executable),StringComparison.OrdinalIgnoreCase); }
private static void Log(string root,string text)
{
 // Any I/O error here is swallowed, so a failing log cannot stop the helper.
 try{Directory.CreateDirectory(Path.Combine(root,"_CodexNotes"));File.AppendAllText(Path.Combine(root,"_CodexNotes","game-window-icon.log"),DateTime.Now.ToString("s")+" "+text+Environment.NewLine);}catch{}
}
internal static string Extract(string root)
{
 byte[] data;using(Stream input=Assets.Open("game.ico")){using(MemoryStream bytes=new MemoryStream()){input.CopyTo(bytes);data=bytes.ToArray();}}
 // The file name carries the first 16 characters of the content hash, so changed embedded bytes
 // produce a new cache file.
 string cache=Path.Combine(root,"IxleZo","Cache","game-"+Maintenance.Hash(data).Substring(0,16)+".ico");
 Directory.CreateDirectory(Path.GetDirectoryName(cache));
 // Rewrites whenever the cached bytes differ, which also repairs a corrupted cache. Writing a
 // unique temp file and then replacing or moving it keeps a half-written icon off the cache path.
 if(!FileTransaction.Equal(FileTransaction.Read(cache),data))
 {
  string temp=cache+"."+Guid.NewGuid().ToString("N")+".tmp";
  try{File.WriteAllBytes(temp,data);if(File.Exists(cache))File.Replace(temp,cache,null,true);else File.Move(temp,cache);}
  finally{if(File.Exists(temp))File.Delete(temp);}
 }
 return cache;
}
public static void Start(string root)
{
 try{
  // The trailing separator is trimmed so it cannot escape the closing quote. The cutoff is ten
  // seconds before now in UTC ticks, so a game launched just before the helper still qualifies.
  ProcessStartInfo info=new ProcessStartInfo(Assembly.GetExecutingAssembly().Location,"--game-icon \""+root.TrimEnd(Path.DirectorySeparatorChar)+"\" "+DateTime.UtcNow.AddSeconds(-10).Ticks);
  info.UseShellExecute=false;info.CreateNoWindow=true;info.WindowStyle=ProcessWindowStyle.Hidden;info.WorkingDirectory=Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
  using(Process helper=Process.Start(info)){ if(helper==null) throw new IOException("Icon helper did not start"); }
 }catch(Exception e){Log(root,"Could not start icon helper: "+e.Message);}
}
internal static IntPtr ReadIcon(IntPtr window,int size)
{
 // Returns zero both when the window has no icon of that size and when the call fails, hangs or
 // exceeds 300 ms.
 IntPtr result; if(SendMessageTimeoutW(window,GetIcon,new IntPtr(size),IntPtr.Zero,0x0002|0x0020,300,out result)==IntPtr.Zero) return IntPtr.Zero; return result;
}
internal static bool Apply(IntPtr window,int expectedPid,Icons icons)
{
 // The owner is rechecked before each send because a window handle can be reused by another
 // process in between. Success also requires reading back the exact handles just set.
 uint pid; GetWindowThreadProcessId(window,out pid); if(pid!=(uint)expectedPid) return false;
 IntPtr result;
 if(SendMessageTimeoutW(window,SetIcon,IntPtr.Zero,icons.Small,0x0002|0x0020,500,out result)==IntPtr.Zero) return false;
 GetWindowThreadProcessId(window,out pid); if(pid!=(uint)expectedPid) return false;
 if(SendMessageTimeoutW(window,SetIcon,new IntPtr(1),icons.Large,0x0002|0x0020,500,out result)==IntPtr.Zero) return false;
 return ReadIcon(window,0)==icons.Small && ReadIcon(window,1)==icons.Large;
}
private static List<IntPtr> Windows(int pid)
{
 List<IntPtr> windows=new List<IntPtr>();
 // Keeps visible windows of pid that have no owner window (GetWindow command 4) and carry the
 // game's class name; the callback always returns true, so every top-level window is examined.
 EnumWindows(delegate(IntPtr w,IntPtr unused){
  uint owner; GetWindowThreadProcessId(w,out owner);
  if((int)owner==pid && IsWindowVisible(w) && GetWindow(w,4)==IntPtr.Zero)
  {
   System.Text.StringBuilder name=new System.Text.StringBuilder(256); GetClassNameW(w,name,name.Capacity);
   if(name.ToString()=="Skyrim Special Edition") windows.Add(w);
  }
  return true;
 },IntPtr.Zero);
 return windows;
}
public static void Run(string root,long sinceTicks)
{
 // The mutex name derives from the lower-cased full root path, so a second helper for the same
 // folder exits at once.
 bool created; string id=Maintenance.Hash(System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(root).ToLowerInvariant())).Substring(0,16);
 using(System.Threading.Mutex mutex=new System.Threading.Mutex(true,@"Local\IxleZo.GameIcon."+id,out created)){ if(!created) return;
 try{
  string path=Extract(root);
  using(Icons icons=new Icons(path))
  {
   DateTime deadline=DateTime.UtcNow.AddMinutes(3);Process process=null;
   // Polls once a second for up to three minutes. Processes whose start time or module cannot be
   // read are skipped, and every candidate not kept is disposed.
   while(process==null && DateTime.UtcNow<deadline)
   {
    foreach(Process candidate in Process.GetProcessesByName("SkyrimSE"))
    {
     bool keep=false;try{try{ if(candidate.StartTime.ToUniversalTime().Ticks>=sinceTicks && MatchExecutable(root,candidate.MainModule.FileName)){process=candidate;keep=true;break;}}catch(Win32Exception){}catch(InvalidOperationException){}}finally{if(!keep)candidate.Dispose();}
    }
    if(process==null)System.Threading.Thread.Sleep(1000);
   }
   if(process==null){Log(root,"No matching Skyrim process within 3 minutes; helper exited.");return;}
   using(process)
   {
    Log(root,"Watching SkyrimSE PID "+process.Id);HashSet<IntPtr> verified=new HashSet<IntPtr>();HashSet<IntPtr> retries=new HashSet<IntPtr>();
    while(!process.HasExited)
    {
     foreach(IntPtr window in Windows(process.Id))
     {
      // Icons that the game later replaces are restored on the next pass. The verified and retries
      // sets only stop repeated log lines for the same window.
      if(ReadIcon(window,0)==icons.Small && ReadIcon(window,1)==icons.Large)continue;
      bool ok=Apply(window,process.Id,icons);
      if(ok){if(verified.Add(window))Log(root,"Window icons verified; PID "+process.Id+", HWND "+window.ToInt64());}
      else if(retries.Add(window))Log(root,"Window icon not accepted yet; will retry. PID "+process.Id);
     }
     System.Threading.Thread.Sleep(2000);
    }
    Log(root,"Skyrim exited; icon helper finished.");
   }
  }
 }catch(Exception e){Log(root,"Icon helper: "+e.Message);}
 }
}
internal sealed class Icons : IDisposable
{
 internal IntPtr Small;
 internal IntPtr Large;
 public Icons(string path)
 {
  // If either load fails, the one that succeeded is freed before the exception is thrown.
  Small=LoadImageW(IntPtr.Zero,path,1,32,32,0x10);
  Large=LoadImageW(IntPtr.Zero,path,1,256,256,0x10);
  if(Small==IntPtr.Zero || Large==IntPtr.Zero){Dispose();throw new IOException("Не удалось загрузить иконку игры.");}
 }
 public void Dispose()
 {
  if(Small!=IntPtr.Zero){DestroyIcon(Small);Small=IntPtr.Zero;}
  if(Large!=IntPtr.Zero){DestroyIcon(Large);Large=IntPtr.Zero;}
 }
}
}

internal static class GameWindowIconTests
{
private static void Check(bool ok,string text){if(!ok)throw new Exception(text);}
/// <summary>
/// Writes PASS, or FAIL with the exception, to a results file and sets exit code 1; the first
/// failed Check ends the run.
/// </summary>
public static void Run(string root)
{
 string result=Path.Combine(root,"_CodexNotes","game-window-icon-tests.txt");
 try{
  string cacheRoot=Path.Combine(root,"_CodexNotes","game-icon-test-"+Guid.NewGuid().ToString("N"));
  Directory.CreateDirectory(cacheRoot);
  string icon=GameWindowIcon.Extract(cacheRoot);
  Check(new FileInfo(icon).Length>1000,"Embedded ICO missing");
  string icoHash=Maintenance.HashFile(icon);
  // Overwriting the cache with text must make the next Extract restore identical content.
  File.WriteAllText(icon,"broken");Check(Maintenance.HashFile(GameWindowIcon.Extract(cacheRoot))==icoHash,"Corrupt icon cache not repaired");
  Check(GameWindowIcon.MatchExecutable(root,Path.Combine(root,"SkyrimSE.exe")),"Correct game path rejected");
  Check(!GameWindowIcon.MatchExecutable(root,Path.Combine(root,"MO2","SkyrimSE.exe")),"Foreign game path accepted");
  using(GameWindowIcon.Icons icons=new GameWindowIcon.Icons(icon))
  using(System.Windows.Interop.HwndSource source=new System.Windows.Interop.HwndSource(new System.Windows.Interop.HwndSourceParameters("IxleZo icon test"){WindowStyle=0,Width=32,Height=32}))
  {
   // A native window owned by this process must be refused for pid+1 and accepted for the real
   // pid.
   int pid=Process.GetCurrentProcess().Id;Check(!GameWindowIcon.Apply(source.Handle,pid+1,icons),"Wrong process accepted");
   Check(GameWindowIcon.Apply(source.Handle,pid,icons),"WM_SETICON failed");
   Check(GameWindowIcon.ReadIcon(source.Handle,0)==icons.Small&&GameWindowIcon.ReadIcon(source.Handle,1)==icons.Large,"Icons not retrievable");
  }
  File.WriteAllText(result,"PASS: embedded multi-size icon extraction and corrupt-cache repair; exact executable path isolation; process ownership validation; large/small WM_SETICON and WM_GETICON roundtrip on an isolated native window. No game binary or settings changed.");
 }catch(Exception e){File.WriteAllText(result,"FAIL: "+e);Environment.ExitCode=1;}
}
}
