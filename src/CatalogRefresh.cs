/*
 * Rebuilds a profile's catalog as a separate job that reports only through files beside its job
 * file. It captures the installed sources, reuses or re-audits model files, derives health notes
 * for items and writes a new generation folder whose outputs are hashed into a manifest. Model
 * auditing runs in a child process that is given a JSON request file and read back through sibling
 * .progress, .jsonl, .done, .current and .error files. A child that crashes on one model gets that
 * model marked as an error, and the remaining models go to a fresh batch. Run checks for
 * cancellation between steps and rechecks sources and the runtime fingerprint before saving, so a
 * changed install aborts the job instead of publishing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Security.Cryptography;

/// <summary>
/// Job settings deserialized by Run from the job file; full makes Run skip both the up-to-date
/// shortcut and cache reuse, so every model is audited again.
/// </summary>
internal sealed class CatalogJob {
    public string root;
    public string profile;
    public bool full;
}

/// <summary>
/// One audit outcome per model, read from the worker's JSON lines; AuditModels accepts only status
/// "ok", "invisible" or "error" and overwrites model with its normalized path.
/// </summary>
internal sealed class CatalogModelResult {
    public string model;
    public string status;
    public string error;
    public string file;
    /// <summary>
    /// Texture notes that Health joins with "; " into the per-model texture entry when the array is
    /// non-empty.
    /// </summary>
    public string[] textures;
    public Dictionary<string, string> dependencies;
}

internal static class CatalogRefresh {
    /// <summary>
    /// Canonical key for model paths: null becomes "", backslashes become slashes and letters are
    /// lowercased, so "Meshes\Armor\X.NIF" and "meshes/armor/x.nif" both give "meshes/armor/x.nif".
    /// </summary>
    static string Normal(string path) { return (path ?? "").Replace('\\', '/').ToLowerInvariant(); }

    /// <summary>
    /// Exit codes arrive as signed ints, so the unchecked cast lets them match these four unsigned
    /// values; a match is the only nonzero exit that AuditModels tolerates as a crash on one model.
    /// </summary>
    static bool NativeModelFault(int exitCode) {
        uint code = unchecked((uint)exitCode);
        return code == 0xC0000005 || code == 0xC0000409 || code == 0xC0000374 || code == 0xC00000FD;
    }

    /// <summary>
    /// Returns null when the worker left no .error file; otherwise builds the message from the
    /// file's first non-blank line, trimmed and cut to 600 characters, or a fallback text if every
    /// line is blank.
    /// </summary>
    static string WorkerFailure(string audit) {
        string error = audit + ".error";
        if (!File.Exists(error)) return null;
        string detail = File.ReadLines(error).FirstOrDefault(line => !string.IsNullOrWhiteSpace(line)) ?? "Подробности сохранены в журнале проверки.";
        detail = detail.Trim();
        if (detail.Length > 600) detail = detail.Substring(0, 600);
        return "Не удалось запустить или завершить проверку моделей. Прежний каталог сохранён. " + detail;
    }

    /// <summary>
    /// Fills completed until it has a result for every requested model, running one worker per
    /// round; the caller may prefill completed with reused results, cancel is expected to throw to
    /// stop, and start and timeout replace the default launch and the 30-minute per-round limit.
    /// </summary>
    internal static void AuditModels(string root,string profile,string[] models,Dictionary<string,CatalogModelResult> completed,Action cancel,Action<string> progress,Func<string,ProcessStartInfo> start=null,TimeSpan? timeout=null) {
        // Duplicates are detected after normalization: "A\b.nif" and "a/B.nif" collapse to one
        // entry, so the count differs from models.Length and the set is rejected, as are blank
        // paths and prefilled keys outside the set.
        var wanted=new HashSet<string>(models.Select(Normal),StringComparer.OrdinalIgnoreCase);
        if(wanted.Count!=models.Length||wanted.Any(string.IsNullOrWhiteSpace)||completed.Keys.Any(k=>!wanted.Contains(k)))throw new InvalidDataException("Неверный набор моделей для проверки.");
        bool progressed=false;
        // The loop always runs at least once, even for an empty model list, because `progressed`
        // starts false. An empty batch still starts the worker, which checks that the preview
        // runtime loads; the empty-batch check below then leaves the loop.
        while(completed.Count<wanted.Count||!progressed){
            cancel();
            // Each round asks only for models still lacking a result, so a round after a crash
            // resumes past the model that crashed.
            var batch=wanted.Where(m=>!completed.ContainsKey(m)).ToArray();
            var currentBatch=new HashSet<string>(batch,StringComparer.OrdinalIgnoreCase);
            // A fresh GUID per round keeps the sibling result files of earlier rounds from being
            // mistaken for this one's.
            string request=Path.Combine(root,"IxleZo","Cache","Preview","catalog-"+Guid.NewGuid().ToString("N")+".json");
            Directory.CreateDirectory(Path.GetDirectoryName(request));
            CatalogStore.Atomic(request,CatalogStore.Json().Serialize(new PreviewRequest{root=root,profile=profile,models=batch}));
            int before=completed.Count;
            // By default the same executable is started in --preview-audit mode with the request
            // path as its only argument.
            var info=start==null?new ProcessStartInfo(Assembly.GetExecutingAssembly().Location,"--preview-audit \""+request+"\"")
                {UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Path.GetDirectoryName(request)}:start(request);
            int exitCode;
            using(var process=Process.Start(info)){
                DateTime deadline=DateTime.UtcNow.Add(timeout??TimeSpan.FromMinutes(30));
                // Polls every 350 ms so cancellation, the deadline and progress updates are
                // handled while the worker runs.
                try{while(!process.WaitForExit(350)){
                    cancel();
                    if(DateTime.UtcNow>deadline)throw new IOException("Проверка моделей превысила время ожидания. Прежний каталог сохранён.");
                    int attempted=0;
                    // The progress file may be mid-write; read errors are ignored and a failed
                    // parse leaves attempted at 0.
                    try{if(File.Exists(request+".progress"))int.TryParse(File.ReadAllText(request+".progress"),out attempted);}catch(IOException){}
                    // The worker's count is clamped to the batch size: with 10 models done before,
                    // a batch of 5 and a reported 7, the display shows 15.
                    progress("Проверяем модели: "+(before+Math.Max(0,Math.Min(batch.Length,attempted)))+" / "+wanted.Count+". Можно отменить без потери прежнего каталога.");
                }}catch{
                    // Any exception, including cancellation or timeout, kills the worker and waits
                    // up to five seconds before rethrowing; an already exited process raises
                    // InvalidOperationException, which is ignored.
                    try{if(!process.HasExited){process.Kill();process.WaitForExit(5000);}}catch(InvalidOperationException){}
                    throw;
                }
                exitCode=process.ExitCode;
            }
            cancel();
            // A worker-written .error file outranks the exit code and any partial results.
            string workerError=WorkerFailure(request);
            if(workerError!=null)throw new IOException(workerError);

            bool nativeFailure=NativeModelFault(exitCode);
            bool tolerateIncompleteTail=false;
            var batchResults=new Dictionary<string,CatalogModelResult>(StringComparer.OrdinalIgnoreCase);
            string[] lines=File.Exists(request+".jsonl")?File.ReadAllLines(request+".jsonl"):new string[0];
            for(int i=0;i<lines.Length;i++){
                CatalogModelResult record;
                try{record=CatalogStore.Json().Deserialize<CatalogModelResult>(lines[i]);}catch(ArgumentException){
                    // An unparsable line is tolerated only as the last line after a crash exit,
                    // where the worker may have died while writing it; it is dropped and recorded
                    // in tolerateIncompleteTail.
                    if(nativeFailure&&i==lines.Length-1){tolerateIncompleteTail=true;break;}
                    throw new InvalidDataException("Повреждён результат проверки модели. Прежний каталог сохранён.");
                }
                string model=record==null?"":Normal(record.model);
                // Each record must name a model of this batch, carry a known status and appear
                // once; anything else rejects the whole round.
                if(record==null||!currentBatch.Contains(model)||!new[]{"ok","invisible","error"}.Contains(record.status)||batchResults.ContainsKey(model))
                    throw new InvalidDataException("Некорректный результат проверки модели. Прежний каталог сохранён.");
                record.model=model;
                batchResults.Add(model,record);
            }
            if(exitCode==0){
                int reported=-1;
                // A clean exit must be confirmed by a .done count equal to the batch size and by
                // exactly one result per batch model.
                if(!File.Exists(request+".done")||!int.TryParse(File.ReadAllText(request+".done"),out reported)||reported!=batch.Length||batchResults.Count!=batch.Length)throw new IOException("Проверка моделей не подтвердила завершение. Прежний каталог сохранён.");
            }else{
                if(!nativeFailure)throw new IOException("Проверка моделей прервана (код "+exitCode+"). Прежний каталог сохранён.");
                // After a crash, .current names the model being read at that moment; without it
                // the crash cannot be pinned on a model.
                string current=File.Exists(request+".current")?Normal(File.ReadAllText(request+".current")):null;
                if(current==null||!currentBatch.Contains(current))throw new IOException("Проверка моделей прервана до чтения ресурса. Прежний каталог сохранён.");
                // If the named model already has a result while the output is truncated or
                // complete, the crash cannot be attributed to it, so the round fails.
                if(batchResults.ContainsKey(current)&&(tolerateIncompleteTail||batchResults.Count==batch.Length))throw new IOException("Проверка моделей не подтвердила завершение. Прежний каталог сохранён.");
                // Example: a batch of 5 crashes on its third model after two records; the third is
                // recorded as an error, giving 3 results, and the next round audits the last 2.
                if(!batchResults.ContainsKey(current))batchResults.Add(current,new CatalogModelResult{model=current,status="error",error="Изолированный загрузчик завершился при чтении этой модели. Она недоступна для примерки."});
                if(batchResults.Count==0)throw new IOException("Проверка моделей не продвинулась. Прежний каталог сохранён.");
            }
            // Keys cannot clash here, because the batch excluded models already in completed.
            foreach(var item in batchResults)completed.Add(item.Key,item.Value);
            progressed=true;

            // An empty batch means only the worker's startup was checked; after one successful
            // round the loop ends.
            if(batch.Length==0){progress("Компоненты примерочной проверены.");break;}
            // A non-empty round that added nothing would repeat forever, so it fails instead.
            if(completed.Count<=before)throw new IOException("Проверка моделей не продвинулась. Прежний каталог сохранён.");
            progress("Проверены модели: "+completed.Count+" / "+wanted.Count+". Прежний каталог сохраняется до завершения всей проверки.");
        }
    }

    /// <summary>
    /// Combines the build's own item issues with audit results: per-model errors, invisible models
    /// and texture notes, then item messages derived from the models each item uses.
    /// </summary>
    internal static PreviewHealth Health(CatalogBuild build,IEnumerable<CatalogModelResult> records){
        var health=new PreviewHealth();
        foreach(var issue in build.issues)health.items[issue.Key.ToLowerInvariant()]=issue.Value;
        foreach(var result in records){
            string key=Normal(result.model);
            if(result.status=="error")health.models[key]=result.error??"Модель недоступна";
            if(result.status=="invisible")health.invisible[key]="No visible shader geometry";
            if(result.textures!=null&&result.textures.Length>0)health.textures[key]=string.Join("; ",result.textures);
        }
        // Only ARMO and HDPT items are judged; their messages overwrite any issue already copied
        // for the same lowercased key.
        foreach(var item in build.document.items.Where(i=>i.kind=="ARMO"||i.kind=="HDPT")){
            PreviewPart[] parts;var models=build.parts.TryGetValue(item.key,out parts)?
                parts.SelectMany(p=>new[]{p.male,p.female} ).Where(p=>!string.IsNullOrWhiteSpace(p)).Select(Normal).Distinct().ToArray():new string[0];
            // An item with no models gets one of two messages, chosen by whether it comes from the
            // one plugin named here.
            if(models.Length==0)health.items[item.key.ToLowerInvariant()]=item.plugin=="Animated Wings Ultimate.esp"
                ?"Эти крылья создаются эффектом мода. Выбирай их в меню Animated Wings, а не как одежду в примерочной."
                :"У предмета нет модели надетой вещи. Для служебных предметов и эффектов используй меню соответствующего мода.";
            else if(item.kind=="HDPT"&&models.Any(health.models.ContainsKey))health.items[item.key.ToLowerInvariant()]="В установленной сборке отсутствует часть модели этой причёски. Выбери другой вариант.";
            else if(models.All(health.invisible.ContainsKey))health.items[item.key.ToLowerInvariant()]="Эта модель не содержит видимых деталей. Она не используется как самостоятельная вещь в примерочной.";
        }
        return health;
    }

    /// <summary>
    /// Never throws: failures end in a .error file and a nonzero exit code, and success writes the
    /// resulting manifest to .done.
    /// </summary>
    public static void Run(string job){
        try{
            var request=CatalogStore.Json().Deserialize<CatalogJob>(File.ReadAllText(job));
            string root=Path.GetFullPath(request.root);
            // The job file must lie inside root/IxleZo/Catalog. The trailing separator
            // stops a sibling folder whose name merely starts with "Catalog" from matching.
            if(!Path.GetFullPath(job).StartsWith(Path.Combine(root,"IxleZo","Catalog")+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Неверный путь задания каталога.");
            // Cancellation is requested by creating a .cancel file beside the job; every cancel()
            // call throws once it exists.
            Action cancel=delegate{
                if(File.Exists(job+".cancel"))throw new OperationCanceledException("Обновление отменено. Прежний каталог сохранён.");
            };
            DateTime last=DateTime.MinValue;
            // Progress writes are limited to one per 250 ms; the first call always writes because
            // last starts at MinValue.
            Action<string> progress=delegate(string message){
                if((DateTime.UtcNow-last).TotalMilliseconds>=250){CatalogStore.Atomic(job+".progress",message);last=DateTime.UtcNow;}
            };
            cancel();
            SettingsStore.EnsureIdle();
            string runtime=PreviewRuntime.Fingerprint(root);
            CatalogSource source=CatalogStore.Capture(root,request.profile,true,progress,cancel);
            CatalogSnapshot current=CatalogStore.Read(root,request.profile);
            // Shortcut when the stored catalog has no warning, a compatible runtime and an
            // identical source stamp and resources: the models are not audited again.
            if(!request.full&&current.warning==null&&CatalogModelCache.RuntimeCompatible(current.manifest,runtime)
                &&current.manifest.source.stamp==source.stamp&&CatalogModelCache.SameResources(source,current.manifest.source)){
                // An empty model list still starts the worker once, so a broken preview runtime
                // fails the shortcut as well.
                AuditModels(root,request.profile,new string[0],new Dictionary<string,CatalogModelResult>(StringComparer.OrdinalIgnoreCase),cancel,progress);
                cancel();
                SettingsStore.EnsureIdle();
                if(PreviewRuntime.Fingerprint(root)!=runtime)
                    throw new IOException("Компоненты примерочной изменились во время проверки. Прежний каталог сохранён; повтори обновление.");
                // The serialize and deserialize round trip yields a separate manifest, so setting
                // modelsReused leaves current.manifest unchanged.
                var unchanged=CatalogStore.Json().Deserialize<CatalogManifest>(CatalogStore.Json().Serialize(current.manifest));
                unchanged.modelsReused=unchanged.models;
                CatalogStore.Atomic(job+".done",CatalogStore.Json().Serialize(unchanged));
                CatalogStore.Atomic(job+".progress","Каталог уже актуален. Повторная проверка моделей не потребовалась.");
                return;
            }
            CatalogBuild built=CatalogReader.Build(root,source,progress,cancel);
            var models=built.parts.Values.SelectMany(p=>p).SelectMany(p=>new[]{p.male,p.female}).Where(p=>!string.IsNullOrWhiteSpace(p)).Select(Normal).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            var reusedModels=request.full?new Dictionary<string,CatalogModelResult>(StringComparer.OrdinalIgnoreCase):
                CatalogModelCache.Reuse(root,request.profile,source,current,models,cancel,progress);
            int reused=reusedModels.Count;
            progress("Повторно используем проверку моделей: "+reused+" / "+models.Length+". Новых или изменённых: "+(models.Length-reused));
            AuditModels(root,request.profile,models,reusedModels,cancel,progress);
            cancel();
            // reusedModels now holds every model's result, because AuditModels adds the new
            // results to the dictionary it was given.
            var health=Health(built,reusedModels.Values);
            progress("Сверяем файлы перед сохранением каталога…");
            // A second capture after the long audit catches mod files changed meanwhile; any
            // change aborts instead of saving stale results.
            var verified=CatalogStore.Capture(root,request.profile,true,progress,cancel);
            if(verified.stamp!=source.stamp||verified.resources!=source.resources)
                throw new IOException("Файлы сборки изменились во время проверки. Прежний каталог сохранён; повтори обновление.");
            if(PreviewRuntime.Fingerprint(root)!=runtime)
                throw new IOException("Компоненты примерочной изменились во время проверки. Прежний каталог сохранён; повтори обновление.");
            foreach(var plugin in built.document.plugins){
                cancel();
                // Each plugin file is hashed again and compared with the hash recorded when it was
                // read.
                if(Maintenance.HashFile(FileTransaction.Within(root,source.paths[plugin.Key]))!=plugin.Value)
                    throw new IOException("Плагин изменился после чтения: "+plugin.Key);
            }
            string id=Guid.NewGuid().ToString("N");
            string genRoot=CatalogStore.Generation(CatalogStore.Folder(root,request.profile),id);
            Directory.CreateDirectory(genRoot);
            // The order of values must match CatalogStore.Files, because the loop below pairs them
            // by index.
            string[] values=new string[]{CatalogStore.Json().Serialize(built.document),CatalogStore.Json().Serialize(built.parts),
                CatalogStore.Json().Serialize(built.races),CatalogStore.Json().Serialize(health)};
            var manifest=new CatalogManifest{profile=request.profile,source=source,generation=id,created=DateTime.Now.ToString("dd.MM.yyyy HH:mm"),
                items=built.document.items.Count(i=>i.kind=="ARMO"),models=models.Length,unavailable=health.models.Count,auditVersion=2,modelsReused=reused,runtimeFingerprint=runtime};
            for(int i=0;i<CatalogStore.Files.Length;i++){
                string file=Path.Combine(genRoot,CatalogStore.Files[i]);
                CatalogStore.Atomic(file,values[i]);manifest.hashes[CatalogStore.Files[i]]=Maintenance.HashFile(file);
            }
            // The full audit results are stored and hashed too, so a later refresh can reuse them.
            CatalogStore.Atomic(Path.Combine(genRoot,"model-results.json"),CatalogStore.Json().Serialize(reusedModels.Values.ToArray()));
            manifest.hashes["model-results.json"]=Maintenance.HashFile(Path.Combine(genRoot,"model-results.json"));
            // The callback repeats the cancel, idle, stamp and fingerprint checks, since the
            // install can change between the writes above and publishing.
            CatalogStore.Publish(root,request.profile,id,manifest,delegate{
                cancel();SettingsStore.EnsureIdle();
                if(CatalogStore.Capture(root,request.profile,false,null,null).stamp!=source.stamp)
                    throw new IOException("Состав модов изменился перед сохранением.");
                if(PreviewRuntime.Fingerprint(root)!=runtime)
                    throw new IOException("Компоненты примерочной изменились перед сохранением. Прежний каталог сохранён.");
            });
            CatalogStore.Atomic(job+".done",CatalogStore.Json().Serialize(manifest));
            CatalogStore.Atomic(job+".progress","Каталог обновлён. Прежняя версия сохранена.");
        }catch(Exception ex){
            // Exit code 2 marks cancellation and 1 any other failure; the exception message goes
            // into the .error file.
            CatalogStore.Atomic(job+".error",ex.Message);Environment.ExitCode=ex is OperationCanceledException?2:1;
        }
    }
}
