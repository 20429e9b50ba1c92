/*
 * Decides at startup whether the running launcher keeps its own UI, forwards to the installed
 * executable in the root, or relaunches from a hash-named copy in the root's runtime folder, and
 * then starts that process. Plan is a pure decision that takes readiness and validate-and-hash
 * functions as parameters; StartIfNeeded supplies IsReady and ValidateExecutable, then rechecks
 * hashes before starting anything. ValidateExecutable parses the PE and CLI headers, checks the
 * product name and returns a digest that Plan and the copy step compare. Failures classified by
 * Unavailable become false or a user-facing IOException, while other exceptions propagate.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Media;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Security.Principal;
using System.Security.Permissions;
using System.Security.Permissions;
using System.Security.RightsManagement;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.TextFormatting;
using System.Windows.Shapes;
using System.Reflection;
using System.Web.Script.Serialization;
using System.IO.Compression;
using Path = System.IO.Path;

internal static class LauncherHost {
    internal const string InstalledName="WELBELIO.exe";
    /// <summary>
    /// Compares full paths with trailing separators trimmed and case ignored, so a path with a
    /// trailing backslash and its upper-case form without one count as equal.
    /// </summary>
    private static bool SamePath(string a,string b){string x=Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);return string.Equals(x,Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar),StringComparison.OrdinalIgnoreCase);}
    /// <summary>
    /// Exceptions meaning a file or path cannot be used; callers turn these into false and let any
    /// other exception propagate.
    /// </summary>
    private static bool Unavailable(Exception e){return e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is InvalidOperationException || e is System.Security.SecurityException || e is BadImageFormatException;}
    /// <summary>
    /// Isolation is needed when the executable sits directly in the root folder itself.
    /// </summary>
    public static bool NeedsIsolation(string root,string executable){return SamePath(Path.GetDirectoryName(Path.GetFullPath(executable)),root);}
    /// <summary>
    /// Any one of three markers counts as an installation layout; unusable paths count as no
    /// layout.
    /// </summary>
    internal static bool HasInstallationLayout(string root){try{return File.Exists(DistributionProtocol.SafePath(root,"SkyrimSE.exe",true))||File.Exists(DistributionProtocol.SafePath(root,"MO2/ModOrganizer.ini",true))||Directory.Exists(DistributionProtocol.SafePath(root,".velrelix-update",true));}catch(Exception e){if(!Unavailable(e))throw;return false;}}
    internal static string ResolveRoot(string root,bool explicitRoot,string remembered){
        root=Path.GetFullPath(root);
        // The given root wins when it was explicit, already looks installed, or nothing is
        // remembered; the remembered root is used only when it has a layout, so a given empty
        // folder with a remembered installed folder resolves to the remembered one.
        if(explicitRoot||HasInstallationLayout(root)||string.IsNullOrWhiteSpace(remembered))return root;
        if(!HasInstallationLayout(remembered))return root;
        return Path.GetFullPath(remembered);
    }
    /// <summary>
    /// A pending update or setup marker, whether a file or a directory, blocks readiness before the
    /// installed-state check is consulted.
    /// </summary>
    public static bool IsReady(string root){
        try {
            foreach(string rel in new[]{".velrelix-update/pending.json",".velrelix-update/setup-pending.json"}) {
                string marker=DistributionProtocol.SafePath(root,rel,true);
                if(File.Exists(marker)||Directory.Exists(marker))return false;
            }
            return DistributionSetup.Installed(root);
        } catch(Exception e){ if(!Unavailable(e))throw; return false; }
    }
    /// <summary>
    /// Readiness is checked before the executable is validated; unavailability during validation is
    /// rewrapped as IOException with the original as inner exception.
    /// </summary>
    public static string GetInstalledExecutable(string root){if(!IsReady(root))throw new IOException("Сборка ещё не готова к запуску. Заверши установку или восстановление файлов.");try{string path=DistributionProtocol.SafePath(root,InstalledName,true);ValidateExecutable(path);return path;}catch(Exception e){if(!Unavailable(e))throw;throw new IOException("Установленный лаунчер отсутствует или повреждён. Выполни проверку файлов сборки.",e);}}
    public static bool CanUseInstalledLauncher(string root){try{if(NeedsProfileSetup(root))return false;GetInstalledExecutable(root);return true;}catch(Exception e){if(!Unavailable(e))throw;return false;}}
    /// <summary>
    /// Here failures mean setup is still needed; unlike Unavailable, InvalidDataException counts,
    /// while InvalidOperationException and BadImageFormatException propagate.
    /// </summary>
    internal static bool NeedsProfileSetup(string root){try{return HasInstallationLayout(root)&&!IsReady(root);}catch(Exception e){if(e is IOException || e is InvalidDataException || e is UnauthorizedAccessException || e is ArgumentException || e is System.Security.SecurityException)return true;throw;}}
    /// <summary>
    /// Compares all four file-version parts of the running and the installed executable; the same
    /// file, or any unavailable file, yields false.
    /// </summary>
    internal static bool NewerThanInstalled(string root,string executable){string recorded=Path.Combine(Path.GetFullPath(root),InstalledName);if(SamePath(recorded,executable))return false;try{ValidateExecutable(executable);ValidateExecutable(recorded);FileVersionInfo actual=FileVersionInfo.GetVersionInfo(executable);FileVersionInfo current=FileVersionInfo.GetVersionInfo(recorded);Version a=new Version(actual.FileMajorPart,actual.FileMinorPart,actual.FileBuildPart,actual.FilePrivatePart);Version b=new Version(current.FileMajorPart,current.FileMinorPart,current.FileBuildPart,current.FilePrivatePart);return a>b;}catch(Exception e){if(!Unavailable(e))throw;return false;}}
    /// <summary>
    /// Checks count against Length minus offset instead of adding them, so a huge header value
    /// cannot overflow the sum.
    /// </summary>
    private static void Bounds(Stream stream,long offset,long count){if(offset<0||count<0||offset>stream.Length||count>stream.Length-offset)throw new IOException("Повреждена структура файла лаунчера.");}
    private static uint U32(BinaryReader reader,long offset){Bounds(reader.BaseStream,offset,4);reader.BaseStream.Position=offset;return reader.ReadUInt32();}
    private static ushort U16(BinaryReader reader,long offset){Bounds(reader.BaseStream,offset,2);reader.BaseStream.Position=offset;return reader.ReadUInt16();}
    /// <summary>
    /// Maps an RVA to a file offset through the 40-byte section headers, reading virtual address,
    /// raw size and raw pointer; the whole requested size must lie in one section's raw data, so
    /// with virtual address 0x2000 and raw pointer 0x200, RVA 0x2008 maps to 0x208.
    /// </summary>
    private static long Rva(BinaryReader reader,uint rva,uint size,long sections,int count){for(int i=0;i<count;i++){long h=sections+i*40;uint virt=U32(reader,h+12);uint span=U32(reader,h+16);uint data=U32(reader,h+20);if(rva>=virt&&rva-virt<=span&&size<=span-(rva-virt)){long p=data+(rva-virt);Bounds(reader.BaseStream,p,size);return p;}}throw new IOException("Не найдены данные управляемого лаунчера.");}
    /// <summary>
    /// Parses the file as a managed executable: the path without its long-path prefix must stay
    /// under 260 characters and the size between 1 KB and 512 MB; DOS and PE signatures must match,
    /// the image must be executable, not a DLL, with 1 to 96 sections; the optional header magic
    /// selects PE32 or PE32+, whose data directories must reach the CLI entry; the CLI header must
    /// be IL-only, not native-entry, with a nonzero MethodDef entry token, and its metadata must
    /// begin with the metadata signature.
    /// </summary>
    internal static string ValidateExecutable(string path){path=FileTransaction.NativePath(path);string display=path.StartsWith(@"\\?\UNC\",StringComparison.OrdinalIgnoreCase)?@"\\"+path.Substring(8):path.StartsWith(@"\\?\",StringComparison.Ordinal)?path.Substring(4):path;if(display.Length>=260)throw new IOException("Слишком длинный путь к лаунчеру. Перемести его в папку с более коротким путём.");using(FileStream file=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)){if(file.Length<1024||file.Length>512L*1024*1024)throw new IOException("Неверный размер файла лаунчера.");using(BinaryReader reader=new BinaryReader(file,Encoding.UTF8,true)){if(U16(reader,0)!=0x5A4D)throw new IOException("Файл лаунчера не является EXE.");long pe=U32(reader,0x3C);if(U32(reader,pe)!=0x00004550)throw new IOException("Повреждён заголовок лаунчера.");int count=U16(reader,pe+6),opt=U16(reader,pe+20),flags=U16(reader,pe+22);if(count<1||count>96||(flags&2)==0||(flags&0x2000)!=0)throw new IOException("Ожидается исполняемый файл лаунчера, а не библиотека.");long optPosition=pe+24; ushort magic=U16(reader,optPosition); int dir=magic==0x20B?112:magic==0x10B?96:0;if(dir==0||opt<dir+120||U32(reader,optPosition+dir-4)<15)throw new IOException("В файле нет управляемого приложения.");long sections=optPosition+opt;Bounds(file,sections,count*40);uint cliSize=U32(reader,optPosition+dir+112+4);if(cliSize<72)throw new IOException("Повреждён заголовок .NET лаунчера.");uint cliRva=U32(reader,optPosition+dir+112);long cli=Rva(reader,cliRva,72,sections,count);uint fileFlags=U32(reader,cli+16),token=U32(reader,cli+20);if(U32(reader,cli)<72||(fileFlags&1)==0||(fileFlags&16)!=0||(token&0xFF000000)!=0x06000000||(token&0xFFFFFF)==0)throw new IOException("В файле нет точки запуска .NET лаунчера.");uint metaSize=U32(reader,cli+12);if(metaSize<16)throw new IOException("Повреждены данные .NET лаунчера.");long meta=Rva(reader,U32(reader,cli+8),metaSize,sections,count);if(U32(reader,meta)!=0x424A5342)throw new IOException("Повреждены данные .NET лаунчера.");}
    // The assembly name must also load and ProductName must match exactly; the stream is rewound
    // so the returned digest covers the whole file.
    AssemblyName assembly=AssemblyName.GetAssemblyName(display);if(string.IsNullOrWhiteSpace(assembly.Name)||FileVersionInfo.GetVersionInfo(path).ProductName!="WELBELIO")throw new IOException("Это не лаунчер WELBELIO.");file.Position=0;return VideoAsset.Digest(file);}}
    /// <summary>
    /// Accepts only 64 lowercase hex characters; upper-case digits are rejected rather than
    /// normalized.
    /// </summary>
    private static string CheckedHash(string hash){if(hash==null||hash.Length!=64)throw new IOException("Не удалось проверить файл лаунчера.");foreach(char v in hash){bool digit=v>='0'&&v<='9';bool lower=v>='a'&&v<='f';if(!digit&&!lower)throw new IOException("Не удалось проверить файл лаунчера.");}return hash;}
    internal static LauncherHostPlan Plan(string root,string executable,Func<string,bool> ready,Func<string,string> validateAndHash,bool keepCurrent=false){
        root=Path.GetFullPath(root);executable=Path.GetFullPath(executable);
        // With keepCurrent the running file is never forwarded: it either stays or is isolated
        // under its own hash.
        if(keepCurrent)return NeedsIsolation(root,executable)?Isolation(root,executable,CheckedHash(validateAndHash(executable))):new LauncherHostPlan(LauncherHostAction.Stay,root,executable,null,null,null);
        string recorded=Path.Combine(root,InstalledName);string work=Path.Combine(root,"IxleZo","Runtime");string recordedHash=null;
        // A recorded executable that fails validation leaves recordedHash null, so the plan falls
        // through to the first-install branch below.
        if(ready(root)){try{recordedHash=CheckedHash(validateAndHash(recorded));}catch(Exception e){if(!Unavailable(e))throw;}}
        if(recordedHash!=null){
            // Running the recorded file from the root itself leads to isolation under the recorded
            // hash.
            if(SamePath(executable,recorded))return Isolation(root,executable,recordedHash);
            // A copy already in the runtime folder stays only if its hash equals the recorded one;
            // a stale copy is forwarded to the recorded executable.
            if(SamePath(Path.GetDirectoryName(executable),work)){try{if(CheckedHash(validateAndHash(executable))==recordedHash)return new LauncherHostPlan(LauncherHostAction.Stay,root,executable,null,null,recordedHash);}catch(Exception e){if(!Unavailable(e))throw;}}
            return new LauncherHostPlan(LauncherHostAction.ForwardInstalled,root,executable,recorded,root,recordedHash);
        }
        // Первая установка и восстановление испорченной сборки: следующий запуск получает уже
        // готовый рабочий файл. Так обновления сразу начинают проходить через новый лаунчер.
        return NeedsIsolation(root,executable)?Isolation(root,executable,CheckedHash(validateAndHash(executable))):new LauncherHostPlan(LauncherHostAction.Stay,root,executable,null,null,null);
    }
    /// <summary>
    /// The copy's name uses the first 16 hash characters, so identical content maps to the same
    /// file and StartIfNeeded can reuse it.
    /// </summary>
    private static LauncherHostPlan Isolation(string root,string source,string hash){string workDir=Path.Combine(root,"IxleZo","Runtime");return new LauncherHostPlan(LauncherHostAction.Isolate,root,source,Path.Combine(workDir,"WelbeLio-"+hash.Substring(0,16)+".exe"),workDir,hash);}
    /// <summary>
    /// Backslashes trailing the root are doubled before the closing quote so the quote stays a
    /// delimiter; a root of C:\ becomes --root "C:\\", which parses back to C:\.
    /// </summary>
    internal static string RootArguments(string root){if(LauncherEntryProcessContext.Active)return LauncherEntryProcessContext.Arguments(root);string full=Path.GetFullPath(root);string trimmed=full.TrimEnd('\\');return "--root \""+trimmed+new string('\\',(full.Length-trimmed.Length)*2)+"\"";}
    // Возвращает true, если процесс заменён другим файлом и текущий не должен открывать UI.
    public static bool StartIfNeeded(string root){
        // The running file is kept rather than forwarded when a self-update bootstrap was
        // accepted, profile setup is still needed, or it is newer than the installed executable.
        string current=Assembly.GetExecutingAssembly().Location;bool selfUpdate=LauncherSelfUpdate.BootstrapAccepted;
        LauncherHostPlan plan=Plan(root,current,IsReady,ValidateExecutable,selfUpdate||NeedsProfileSetup(root)||NewerThanInstalled(root,current));if(plan.Action==LauncherHostAction.Stay)return false;
        // Re-resolves the installed executable and requires the same path and hash as the plan, so
        // a file replaced between planning and starting is refused; returning true tells the
        // caller not to open its own UI.
        if(plan.Action==LauncherHostAction.ForwardInstalled){string workingPath=GetInstalledExecutable(plan.Root);if(!SamePath(workingPath,plan.Target)||ValidateExecutable(workingPath)!=plan.Hash)throw new IOException("Лаунчер обновился во время запуска. Открой его ещё раз.");using(Process p=Process.Start(new ProcessStartInfo(workingPath,RootArguments(plan.Root)){WorkingDirectory=plan.Root,UseShellExecute=false})){if(p==null)throw new IOException("Не удалось открыть установленный лаунчер.");}return true;}
        string runtimeDir=DistributionProtocol.SafePath(plan.Root,"IxleZo/Runtime",true);Directory.CreateDirectory(runtimeDir);string target=DistributionProtocol.SafePath(plan.Root,"IxleZo/Runtime/"+Path.GetFileName(plan.Target),true);string expectedHash=plan.Hash;
        // An existing copy is reused only when its digest equals the expected hash.
        bool reuse=false;if(File.Exists(target))using(FileStream existing=File.OpenRead(target))reuse=VideoAsset.Digest(existing)==expectedHash;
        // Copies to a unique temporary name, checks the copied digest, then replaces or moves it
        // into place; the finally block removes the temporary file if any step fails.
        if(!reuse){string tempTarget=target+"."+Guid.NewGuid().ToString("N")+".tmp";try{File.Copy(current,tempTarget);using(FileStream existing=File.OpenRead(tempTarget))if(VideoAsset.Digest(existing)!=expectedHash)throw new IOException("Файл лаунчера изменился при подготовке окна. Повтори запуск.");if(File.Exists(target))File.Replace(tempTarget,target,null,true);else File.Move(tempTarget,target);}finally{if(File.Exists(tempTarget))File.Delete(tempTarget);}}
        // The copy starts with the runtime folder as working directory and the same root
        // arguments.
        using(Process p=Process.Start(new ProcessStartInfo(target,RootArguments(plan.Root)){WorkingDirectory=runtimeDir,UseShellExecute=false})){if(p==null)throw new IOException("Не удалось открыть окно лаунчера.");}return true;
    }
}
