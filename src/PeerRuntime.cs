/*
 * Keeps one peer-sharing session per content kind ("velrelix" or "rfad"), each tied to a folder,
 * and tracks the user's sharing preferences on disk. ConfigureKind registers a Context and starts
 * a one-second timer. Maintain then queues Load on the thread pool: Load tries the disk cache,
 * then fetches a catalog, and Adopt turns the catalog into a PeerSession. Every check of shared
 * state happens under gate. Generation numbers and the Live check make results from replaced or
 * retired contexts fall away quietly, and Retire cancels and disposes detached work off-thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

/// <summary>
/// All members are static, so there is one runtime per process, and Shutdown or ResetForTests is
/// the only way to clear it.
/// </summary>
internal static class PeerRuntime
{
 private static readonly object gate = new object();
 private static readonly Dictionary<string, Context> contexts = new Dictionary<string, Context>(StringComparer.Ordinal);
 /// <summary>
 /// The limit reads the upload rate through the Preferences getter on each query, so a saved change
 /// takes effect without rebuilding sessions.
 /// </summary>
 private static readonly PeerUploadLimit uploadLimit = new PeerUploadLimit(delegate { return Preferences.UploadKiB; });
 private static PeerPreferences preferences;
 private static string selected = "velrelix";
 private static Timer timer;
 private static bool active;
 /// <summary>
 /// generation is a process-wide counter; each new or reset Context takes the next value as its
 /// epoch. pendingWork counts actions started by Queue that have not finished.
 /// </summary>
 private static int generation, pendingWork;
 /// <summary>
 /// Byte totals of sessions already disposed, kept so Received and Sent do not drop when a session
 /// ends.
 /// </summary>
 private static long retiredReceived, retiredSent;
 internal static string TestDirectory;
 internal static Func<string, string, CancellationToken, PeerCatalog> TestLoader;
 internal static Func<string, string, CancellationToken, PeerCatalog> TestCacheLoader;
 internal static Func<bool> TestActivated;
 internal static Func<PeerCatalog, PeerSession> TestSessionFactory;
 internal static Func<DateTime> TestClock;
 internal static bool SkipDiskCacheForTests;
 private static DateTime Now { get { return TestClock == null ? DateTime.UtcNow : TestClock.Invoke(); } }
 private static string DirectoryPath { get { return TestDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelbeLio/P2P"); } }
 /// <summary>
 /// A missing file or folder gives default preferences. Any other failure gives preferences with
 /// both Download and Share off. Such failures include a size outside 2–4095 bytes, bad JSON,
 /// Format other than 1, UploadKiB outside 256–16384, or a non-boolean flag.
 /// </summary>
 private static PeerPreferences LoadPreferences()
 {
  string file=Path.Combine(DirectoryPath,"preferences.json");
  try{
   string raw;
   using(FileStream stream=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read)){if(stream.Length<2||stream.Length>=4096)throw new InvalidDataException();using(StreamReader reader=new StreamReader(stream,System.Text.Encoding.UTF8,true))raw=reader.ReadToEnd();}
   Dictionary<string,object> d=new JavaScriptSerializer().DeserializeObject(raw) as Dictionary<string,object>;object f,u,ds,sh;if(d==null||!d.TryGetValue("Format",out f)||!(f is int)||(int)f!=1||!d.TryGetValue("UploadKiB",out u)||!(u is int)||(int)u<256||(int)u>16384||!d.TryGetValue("Download",out ds)||!(ds is bool)||!d.TryGetValue("Share",out sh)||!(sh is bool))throw new InvalidDataException();return new PeerPreferences{Download=(bool)ds,Share=(bool)sh,UploadKiB=(int)u};
  }catch(FileNotFoundException){return new PeerPreferences();}catch(DirectoryNotFoundException){return new PeerPreferences();}catch{return new PeerPreferences{Download=false,Share=false};}
 }
 internal static PeerPreferences Preferences
 {
  get
  {
   // Returns a copy so callers cannot change the cached instance outside the lock.
   lock(gate){if(preferences==null)preferences=LoadPreferences();return new PeerPreferences{Download=preferences.Download,Share=preferences.Share,UploadKiB=preferences.UploadKiB};}
  }
 }
 /// <summary>
 /// Rejects null or an out-of-range UploadKiB before touching disk. It then writes the file, caches
 /// a copy, and clears every NextAttempt so the Maintain call runs a load for each context at once.
 /// </summary>
 internal static void Save(PeerPreferences value)
 {
  if(value==null||value.UploadKiB<256||value.UploadKiB>16384)throw new ArgumentOutOfRangeException("UploadKiB");
  lock(gate)
  {
   Directory.CreateDirectory(DirectoryPath);
   string file=Path.Combine(DirectoryPath,"preferences.json");
   FileTransaction.Write(file,System.Text.Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value)));
   preferences=new PeerPreferences{Download=value.Download,Share=value.Share,UploadKiB=value.UploadKiB};
   foreach(Context c in contexts.Values)c.NextAttempt=DateTime.MinValue;
  }
  Maintain(null);
 }
 /// <summary>
 /// Null unless the runtime is active and the last configured kind has a session.
 /// </summary>
 internal static PeerSession Current { get { Context c; lock(gate)return active&&contexts.TryGetValue(selected,out c)?c.Session:null; } }
 internal static PeerSession[] Sessions { get { lock(gate)return active?contexts.Values.Select(delegate(Context c){return c.Session;}).Where(delegate(PeerSession c){return c!=null;}).ToArray():new PeerSession[0]; } }
 /// <summary>
 /// Live session counters plus retired totals. A session moves its bytes into the retired totals
 /// only after disposal, inside DisposeSession.
 /// </summary>
 internal static long Received { get { lock(gate)return retiredReceived+contexts.Values.Where(delegate(Context c){return c.Session!=null;}).Sum(delegate(Context c){return c.Session.Received;}); } }
 internal static long Sent { get { lock(gate)return retiredSent+contexts.Values.Where(delegate(Context c){return c.Session!=null;}).Sum(delegate(Context c){return c.Session.Sent;}); } }
 internal static int Connected { get { return Sessions.Sum(delegate(PeerSession s){return s.Connected;}); } }
 internal static PeerSession CurrentFor(string directory){return For("velrelix",directory);}
 internal static PeerSession ForRfad(string directory){return For("rfad",directory);}
 /// <summary>
 /// Matches the folder case-insensitively against the context's full path, and returns nothing
 /// while downloads are switched off in preferences.
 /// </summary>
 private static PeerSession For(string kind,string directory)
 {
  string key=Path.GetFullPath(directory);
  lock(gate){Context c;return active&&Preferences.Download&&contexts.TryGetValue(kind,out c)&&string.Equals(c.Root,key,StringComparison.OrdinalIgnoreCase)?c.Session:null;}
 }
 /// <summary>
 /// Messages are chosen by priority: sharing off, any connected peer, any pending peer, any
 /// available session, no contexts, the first recorded problem when there are no sessions, then a
 /// fallback.
 /// </summary>
 internal static string Status
 {
  get
  {
   PeerPreferences policy=Preferences;
   if(!policy.Download&&!policy.Share)return "Обмен выключен";
   PeerSession[] sessions=Sessions;
   if(sessions.Any(delegate(PeerSession s){return s.Connected>0;}))return "Игроки подключены · готовы к передаче";
   if(sessions.Any(delegate(PeerSession s){return s.Pending>0;}))return "Игроки найдены · устанавливаем соединение";
   if(sessions.Any(delegate(PeerSession s){return s.Available;}))return "Сервер обмена доступен · ожидаем подключений";
   lock(gate)
   {
    if(contexts.Count==0)return "Выбери папку сборки для обмена";
    if(sessions.Length==0){string problem=contexts.Values.Select(delegate(Context c){return c.Problem;}).FirstOrDefault(delegate(string x){return x!=null;});if(problem!=null)return problem;}
   }
   if(sessions.Length>0)return "Связь с обменом восстанавливается автоматически";
   return policy.Share?"Готовим список файлов для обмена":"Скачивание у игроков включено · подключимся при загрузке";
  }
 }
 internal static string Details
 {
  get
  {
   // Context fields are copied inside the lock. The text, including session.Status, is built later
   // by the deferred delegates, outside the lock.
   PeerPreferences policy=Preferences;KeyValuePair<string,Func<string>>[] rows;lock(gate)rows=contexts.Values.OrderBy(delegate(Context c){return c.Kind;}).Select(delegate(Context c){string name=c.Kind=="rfad"?"RFAD":"VELRELIX";string problem=c.Problem;PeerSession session=c.Session;bool eligible=policy.Share||(policy.Download&&c.Installer);return new KeyValuePair<string,Func<string>>(name,delegate{if(!eligible)return "раздача выключена";if(session==null)return problem??"подготовка списка файлов";return session.Status+" · найдено: "+session.Discovered+", подключается: "+session.Pending;});}).ToArray();
   return string.Join(Environment.NewLine,rows.Select(delegate(KeyValuePair<string,Func<string>> row){return row.Key+" · "+row.Value();}));
  }
 }
 private static void Log(Context c,string value){PeerDiagnostics.Record(DirectoryPath,c.Kind,value);}
 /// <summary>
 /// Writes only when the context is still registered and still on the given epoch, so a stale load
 /// cannot overwrite a newer message.
 /// </summary>
 private static void Problem(Context c,int epoch,string value){lock(gate)if(Live(c)&&c.Generation==epoch)c.Problem=value;}
 internal static void Configure(string directory,bool install=false){ConfigureKind("velrelix",directory,install);}
 internal static void ConfigureRfad(string directory,bool install=false){ConfigureKind("rfad",directory,install);}
 private static void ConfigureKind(string kind,string directory,bool install)
 {
  // A new Context with a fresh generation is made only when the kind is absent or its root
  // differs. For the same root only Installer is updated, which keeps the existing session. The
  // timer fires first after 1 s, then every 1 s.
  string path=Path.GetFullPath(directory);Context old=null;lock(gate){active=true;selected=kind;Context c;if(!contexts.TryGetValue(kind,out c)||!string.Equals(c.Root,path,StringComparison.OrdinalIgnoreCase)){old=c;c=new Context{Kind=kind,Root=path,Generation=++generation,Installer=install};contexts[kind]=c;}else c.Installer=install;if(timer==null)timer=new Timer(Maintain,null,1000,1000);}
  Retire(old);
  Maintain(null);
 }
 internal static void Forget(string kind,string directory)
 {
  // A null directory removes the kind whatever its root. Otherwise the root must match
  // case-insensitively.
  Context old=null;string path=directory==null?null:Path.GetFullPath(directory);lock(gate){Context c;if(contexts.TryGetValue(kind,out c)&&(path==null||string.Equals(c.Root,path,StringComparison.OrdinalIgnoreCase))){old=c;contexts.Remove(kind);}}
  Retire(old);
 }
 /// <summary>
 /// Uses reference equality, so a Context replaced under the same kind counts as dead even though
 /// its Kind still matches.
 /// </summary>
 private static bool Live(Context c){Context x;return active&&contexts.TryGetValue(c.Kind,out x)&&object.ReferenceEquals(x,c);}
 /// <summary>
 /// The counter is raised before the task starts and lowered in finally, so PendingForTests reaches
 /// zero only after every queued action has ended.
 /// </summary>
 private static void Queue(Action action){Interlocked.Increment(ref pendingWork);Task.Run(delegate{try{action();}finally{Interlocked.Decrement(ref pendingWork);}});}
 private static void DisposeSession(PeerSession session)
 {
  if(session==null)return;
  try{session.Dispose();}finally{lock(gate){retiredReceived+=session.Received;retiredSent+=session.Sent;}}
 }
 /// <summary>
 /// The loader and session are detached right away. Cancellation and disposal run on the thread
 /// pool, so callers holding no lock are not blocked by slow disposal.
 /// </summary>
 private static void Retire(Context c)
 {
  if(c==null)return;
  CancellationTokenSource cancel=c.Loader;PeerSession session=c.Session;c.Loader=null;c.Session=null;
  Queue(delegate{if(cancel!=null)try{cancel.Cancel();}catch(ObjectDisposedException){}DisposeSession(session);});
 }
 /// <summary>
 /// The cache folder name is a hash of the lower-cased full path; kinds other than velrelix prefix
 /// their name and a newline so two kinds on one folder get separate caches.
 /// </summary>
 private static string Cache(string kind,string directory){string path=Path.GetFullPath(directory).ToLowerInvariant();if(kind!="velrelix")path=kind+"\n"+path;return Path.Combine(DirectoryPath,"catalogs",DistributionProtocol.Hash(System.Text.Encoding.UTF8.GetBytes(path)));}
 internal static void Remember(string directory,byte[] envelope,byte[] compressed,DistributionIndex index,DistributionRelease release)
 {RememberCatalog(new PeerCatalog{Kind="velrelix",Root=directory,Envelope=envelope,Compressed=compressed,Index=index,Release=release});}
 internal static void RememberRfad(string directory,byte[] envelope,byte[] compressed,RfadIndex index,RfadRelease release)
 {RememberCatalog(new PeerCatalog{Kind="rfad",Root=directory,Envelope=envelope,Compressed=compressed,RfadIndex=index,RfadRelease=release});}
 /// <summary>
 /// Ignores catalogs for a kind or folder that is not currently configured. The epoch taken here
 /// lets Adopt reject the catalog if the context is reset before the queued work runs.
 /// </summary>
 private static void RememberCatalog(PeerCatalog catalog)
 {
  Context c;int epoch;string root=Path.GetFullPath(catalog.Root);lock(gate){if(!active||!contexts.TryGetValue(catalog.Kind,out c)||!string.Equals(c.Root,root,StringComparison.OrdinalIgnoreCase))return;epoch=c.Generation;}
  Queue(delegate{try{Adopt(c,epoch,catalog);SaveCache(c,catalog);}catch(IOException){}catch(UnauthorizedAccessException){}});
 }
 private static PeerCatalog Fetch(string kind,string directory,CancellationToken stop)
 {
  if(TestLoader!=null)return TestLoader(kind,directory,stop);
  if(kind=="rfad"){RfadPeerCatalog v=RfadCatalog.FetchPeerCatalog(directory,stop);return new PeerCatalog{Kind=kind,Root=directory,Envelope=v.Envelope,Compressed=v.Compressed,RfadIndex=v.Index,RfadRelease=v.Release};}
  return DistributionChannel.FetchPeerCatalog(directory,stop);
 }
 /// <summary>
 /// CacheGate keeps reading and writing of one context's cache folder from overlapping. Size
 /// limits: index under 64 KiB; manifest at most 48 MiB for rfad and 192 MiB otherwise. A missing
 /// or oversized file gives null, while decode failures propagate to Load.
 /// </summary>
 private static PeerCatalog ReadCache(Context c,CancellationToken stop)
 {
  if(TestCacheLoader!=null)return TestCacheLoader(c.Kind,c.Root,stop);
  if(SkipDiskCacheForTests)return null;
  lock(c.CacheGate){
   string dir=Cache(c.Kind,c.Root),indexPath=Path.Combine(dir,"index.json"),releasePath=Path.Combine(dir,"manifest.gz");
   if(!File.Exists(indexPath)||!File.Exists(releasePath)||new FileInfo(indexPath).Length>=65536||new FileInfo(releasePath).Length>(c.Kind=="rfad"?50331648:201326592))return null;
   byte[] envelope=File.ReadAllBytes(indexPath),compressed=File.ReadAllBytes(releasePath);
   if(c.Kind=="rfad"){RfadIndex index=RfadCatalog.DecodeIndex(envelope,DistributionChannel.PublicKey);RfadRelease release=RfadCatalog.DecodeRelease(index,compressed,DistributionChannel.PublicKey,c.Root,stop);return new PeerCatalog{Kind=c.Kind,Root=c.Root,Envelope=envelope,Compressed=compressed,RfadIndex=index,RfadRelease=release};}
   DistributionIndex velrelixIndex=DistributionChannel.DecodeIndex(envelope,DistributionChannel.PublicKey);DistributionRelease velrelixRelease=DistributionChannel.DecodeRelease(velrelixIndex,compressed,DistributionChannel.PublicKey,c.Root,stop);return new PeerCatalog{Kind=c.Kind,Root=c.Root,Envelope=envelope,Compressed=compressed,Index=velrelixIndex,Release=velrelixRelease};
  }
 }
 private static void SaveCache(Context c,PeerCatalog catalog)
 {
  if(SkipDiskCacheForTests||catalog.Envelope==null||catalog.Compressed==null)return;
  lock(c.CacheGate)
  {
   // Writes only if this catalog is still the one the context adopted, so a superseded catalog is
   // never persisted over a newer one.
   lock(gate)if(!Live(c)||c.Catalog!=catalog.Hash)return;
   try
   {
    string dir=Cache(c.Kind,c.Root);Directory.CreateDirectory(dir);
    FileTransaction.Write(Path.Combine(dir,"manifest.gz"),catalog.Compressed);
    FileTransaction.Write(Path.Combine(dir,"index.json"),catalog.Envelope);
   }catch(IOException){}catch(UnauthorizedAccessException){}
  }
 }
 /// <summary>
 /// Sharing turns on every context. Download alone turns on only contexts configured as installers.
 /// </summary>
 private static bool Eligible(Context c){PeerPreferences policy=Preferences;return policy.Share||(policy.Download&&c.Installer);}
 private static void Adopt(Context c,int epoch,PeerCatalog catalog)
 {
  // Any mismatch throws IOException, which RememberCatalog swallows and Load logs as a failure.
  if(catalog==null||catalog.Kind!=c.Kind||!string.Equals(Path.GetFullPath(catalog.Root),c.Root,StringComparison.OrdinalIgnoreCase)||!DistributionProtocol.Digest(catalog.Hash))throw new IOException("Неверный каталог обмена.");
  // This early check avoids building a session that would be discarded. A lower Sequence is
  // refused, and an equal one is accepted only when the hash differs.
  lock(gate)if(!Live(c)||c.Generation!=epoch||!Eligible(c)||catalog.Sequence<c.Sequence||(c.Session!=null&&c.Catalog==catalog.Hash))return;
  // The session is built outside the lock, so the conditions are checked again below before it is
  // installed.
  PeerSession old=null,session=TestSessionFactory==null?(c.Kind=="rfad"?new PeerSession(c.Root,catalog.RfadRelease,catalog.Hash,delegate{return Preferences;},new PeerCoordinator(),delegate(string message){Log(c,message);},uploadLimit):new PeerSession(c.Root,catalog.Release,catalog.Hash,delegate{return Preferences;},new PeerCoordinator(),delegate(string message){Log(c,message);},uploadLimit)):TestSessionFactory(catalog);
  lock(gate)if(Live(c)&&c.Generation==epoch&&Eligible(c)&&catalog.Sequence>=c.Sequence&&(c.Session==null||c.Catalog!=catalog.Hash)){old=c.Session;c.Session=session;c.Catalog=catalog.Hash;c.Sequence=catalog.Sequence;c.Problem=null;session=null;}
  // One of these is always null: either the replaced session or, if the recheck failed, the unused
  // new one.
  DisposeSession(old);DisposeSession(session);
 }
 private static void Maintain(object ignored)
 {
  List<LoadWork> work=new List<LoadWork>();List<Context> stale=new List<Context>();
  lock(gate)
  {
   if(!active)return;
   foreach(Context c in contexts.Values)
   {
    // An ineligible context hands its session and loader to a throwaway Context for Retire. It
    // also takes a new generation so any load still in flight is ignored when it finishes, and its
    // Sequence is reset to 0 so a later catalog of any sequence can be adopted.
    if(!Eligible(c)){if(c.Session!=null||c.Loading){stale.Add(new Context{Session=c.Session,Loader=c.Loader});c.Session=null;c.Loader=null;c.Loading=false;c.Generation=++generation;c.Catalog=null;c.Sequence=0;}continue;}
    if(c.Loading||c.NextAttempt>Now)continue;
    // Each load gets its own token that cancels itself after 90 seconds.
    c.Loading=true;c.Loader=new CancellationTokenSource(90000);work.Add(new LoadWork{Context=c,Generation=c.Generation,Cancel=c.Loader});
   }
  }
  foreach(Context c in stale)Retire(c);
  foreach(LoadWork item in work){LoadWork captured=item;Queue(delegate{Load(captured.Context,captured.Generation,captured.Cancel);});}
 }
 /// <summary>
 /// The cache is read only when no session exists, so a session can start before the network fetch.
 /// The fetched catalog is always adopted and saved afterwards.
 /// </summary>
 private static void Load(Context c,int epoch,CancellationTokenSource cancel)
 {
  bool success=false;
  try
  {
   if(!(TestActivated==null?AccessClient.Activated:TestActivated.Invoke())){Problem(c,epoch,"Для обмена нужна активация лаунчера");Log(c,"activation_required");return;}
   bool needCachedRestore;lock(gate)needCachedRestore=Live(c)&&c.Generation==epoch&&c.Session==null;
   if(needCachedRestore)
   {
    try{PeerCatalog cached=ReadCache(c,cancel.Token);if(cached!=null){cancel.Token.ThrowIfCancellationRequested();Adopt(c,epoch,cached);Log(c,"catalog_cache_accepted");}}
    catch(OperationCanceledException){throw;}catch(Exception ex){Log(c,"catalog_cache_rejected "+PeerDiagnostics.Failure(ex));}
   }
   cancel.Token.ThrowIfCancellationRequested();
   PeerCatalog remote=Fetch(c.Kind,c.Root,cancel.Token);cancel.Token.ThrowIfCancellationRequested();Adopt(c,epoch,remote);SaveCache(c,remote);success=true;Problem(c,epoch,null);Log(c,"catalog_refresh_ok");
  }catch(OperationCanceledException){Problem(c,epoch,"Подготовка обмена прервана · повторим автоматически");Log(c,"catalog_load_cancelled");}catch(Exception ex){Problem(c,epoch,"Список файлов обмена недоступен · повторим автоматически");Log(c,"catalog_load_failed "+PeerDiagnostics.Failure(ex));}
  finally
  {
   // Only the load that still owns c.Loader updates the schedule. Success waits 1800 s. Failures
   // cap at 5, giving delays of 5, 10, 20, 40, then 60 s (5·16 = 80 is capped).
   lock(gate)if(Live(c)&&c.Generation==epoch&&object.ReferenceEquals(c.Loader,cancel)){c.Loading=false;c.Loader=null;c.Failures=success?0:Math.Min(c.Failures+1,5);c.NextAttempt=Now.AddSeconds(success?1800:Math.Min(60,5*(1<<Math.Max(0,c.Failures-1))));}
   cancel.Dispose();
  }
 }
 /// <summary>
 /// Catalog holds the hash of the adopted catalog, and Sequence holds its sequence. Generation is
 /// the epoch checked by every background step, and Loading blocks a second concurrent load.
 /// </summary>
 private sealed class Context{internal string Kind,Root,Catalog,Problem;internal long Sequence;internal int Generation,Failures;internal bool Installer,Loading;internal DateTime NextAttempt;internal PeerSession Session;internal CancellationTokenSource Loader;internal readonly object CacheGate=new object();}
 private sealed class LoadWork{internal Context Context;internal int Generation;internal CancellationTokenSource Cancel;}
 internal static void Shutdown()
 {
  Context[] old;Timer t;
  // Bumping generation and clearing contexts makes every running Load fail its Live check, so none
  // of them can install a session after shutdown.
  lock(gate){active=false;generation++;old=contexts.Values.ToArray();contexts.Clear();t=timer;timer=null;}
  if(t!=null)t.Dispose();foreach(Context c in old)Retire(c);
 }
 internal static void TickForTests(){Maintain(null);}
 internal static int PendingForTests{get{return Volatile.Read(ref pendingWork);}}
 internal static void ResetForTests()
 {
  Shutdown();
  // Waits up to 10 s for queued background work to drain before clearing the test hooks it might
  // still use.
  if(!SpinWait.SpinUntil(delegate{return PendingForTests==0;},10000))throw new IOException("Обмен не завершил тестовые операции.");
  lock(gate){preferences=null;selected="velrelix";retiredReceived=retiredSent=0;TestCacheLoader=null;TestLoader=null;TestActivated=null;TestSessionFactory=null;TestClock=null;SkipDiskCacheForTests=false;TestDirectory=null;}
 }
}
