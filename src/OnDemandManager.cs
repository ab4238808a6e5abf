/*
 * Keeps one on-demand sync root alive for each enabled rule whose materialization is "on-demand",
 * driven by a background thread that calls Tick about once a second, or sooner when Refresh or
 * Dispose sets the wait handle. Each Tick, under one lock, compares the roots dictionary with the
 * current settings, disposing roots whose rules are gone or disabled and creating roots lazily for
 * new rules. It then runs each root's sync engine when its interval has passed or a refresh was
 * requested. liveRoots mirrors roots so Activity can read hydration progress without the lock, and
 * Status holds a display line per rule id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace SelnoLia {
public sealed class OnDemandManager : IDisposable {
/// <summary>
/// Engine is disposed before the file provider it was built over.
/// </summary>
sealed class Root : IDisposable {
public OnDemandFiles Files; public SyncEngine Engine; public Destination Target; public SyncRule Rule; public DateTime Next;
public void Dispose() { Engine.Dispose(); Files.Dispose(); }
}
/// <summary>
/// gate serializes Tick, Detach and Dispose over roots; liveRoots is a concurrent copy read outside
/// the lock by Activity.
/// </summary>
readonly object gate=new object(); readonly Dictionary<string,Root> roots=new Dictionary<string,Root>(); readonly ConcurrentDictionary<string,OnDemandFiles> liveRoots=new ConcurrentDictionary<string,OnDemandFiles>();
/// <summary>
/// refreshVersion is bumped by Refresh and compared with observedRefresh in Tick; observedRefresh
/// starts at -1 against a counter of 0, so the first Tick counts as a refresh and runs every root
/// at once.
/// </summary>
readonly Func<Destination,ISyncRemote> remoteFactory; readonly Store store; readonly AutoResetEvent wake=new AutoResetEvent(false); readonly Func<CloudFile,string,Func<bool>,Action<long,long>,string> downloader; Thread thread; volatile bool stopped; int refreshVersion; int observedRefresh=-1;
public readonly ConcurrentDictionary<string,string> Status=new ConcurrentDictionary<string,string>();
/// <summary>
/// Without a factory each destination gets a ManagedSyncRemote; acquire may stay null and is handed
/// to every OnDemandFiles as it is.
/// </summary>
public OnDemandManager(Store s, Func<Destination,ISyncRemote> factory=null, Func<CloudFile,string,Func<bool>,Action<long,long>,string> acquire=null) { downloader=acquire; store=s; remoteFactory=factory ?? (t=>new ManagedSyncRemote(t)); }
public void Start() { thread=new Thread(Loop){IsBackground=true,Name="DravoNia on-demand roots"}; thread.Start(); }
/// <summary>
/// A counter rather than a flag means a Refresh arriving while Tick runs is not lost, because Tick
/// stores only the value it sampled at its start.
/// </summary>
public void Refresh() { Interlocked.Increment(ref refreshVersion); wake.Set(); }
/// <summary>
/// Exceptions from Tick are logged and the loop keeps going; an IOException raised while logging is
/// dropped.
/// </summary>
void Loop(){ while(!stopped){ try{Tick(DateTime.UtcNow);}catch(Exception e){try{store.Log("Soubory na vyžádání: "+e.Message);}catch(IOException){}} wake.WaitOne(1000);} }
public void Tick(DateTime now){
lock(gate){
 // CompareExchange with equal values is used as an atomic read of the counter.
 int sample=Interlocked.CompareExchange(ref refreshVersion,0,0); bool refresh=sample!=observedRefresh;
 var settings=store.GetSettings();
 // When settings.Running is false this list is empty, so every existing root is treated as
 // obsolete below and disposed.
 var enabled=settings.SyncRules.Where(r=>settings.Running && r.Enabled && r.Materialization=="on-demand").ToList();
 bool Obsolete(string id){ return !enabled.Any(r=>r.Id==id); }
 // ToList snapshots the keys first because the dictionary cannot be changed while it is being
 // enumerated.
 foreach(var id in roots.Keys.Where(Obsolete).ToList()){roots[id].Dispose(); roots.Remove(id); OnDemandFiles ignored; liveRoots.TryRemove(id,out ignored); Status[id]="Pozastaveno · místní soubory zůstávají dostupné";}
 // The stopped check lets Dispose cut a pass short; observedRefresh then stays unchanged.
 foreach(var r in enabled){ if(stopped)return; Root root=null;
 try{
  // Single throws unless the rule names exactly one target and that id occurs once; the catch
  // below records the error and the rule is retried next pass. The root keeps a location-only copy
  // of the target and a clone of the rule.
  if(!roots.TryGetValue(r.Id,out root)){ var target=settings.Targets.Single(t=>t.Id==r.TargetIds.Single()); var files=new OnDemandFiles(store,r,store.Resolve(target),()=>remoteFactory(store.Resolve(target)),downloader); root=new Root{Files=files,Engine=new SyncEngine(store,null,files),Target=Store.LocationOnly(target),Rule=Json.Clone(r)}; roots.Add(r.Id,root); liveRoots[r.Id]=files; }
  // Example: a rule with IntervalSeconds 300 synced at 10:00 is skipped by every tick until 10:05
  // unless a refresh arrives.
  if(!refresh && now<root.Next) continue;
  // Next is set before Run, so a failing run still waits a full interval unless refreshed; pin
  // intent and cache collection happen only after Run returns without throwing.
  root.Next=now.AddSeconds(r.IntervalSeconds); root.Engine.Run(r,store.Resolve(root.Target),remoteFactory(store.Resolve(root.Target)),now,settings.SettleSeconds); root.Files.ApplyPinIntent(); root.Files.CollectCache(); Status[r.Id]="Připojeno · "+r.Name+" · "+DateTime.Now.ToString("HH:mm:ss");
 }catch(Exception e){ Status[r.Id]="Čeká na opakování: "+r.Name+" · "+TransferJournal.ErrorText(e); try{store.Log(r.Name+": "+e.Message);}catch(IOException){} }
}
 // Storing the sample, not the current counter, leaves any Refresh that came in mid-pass pending
 // for the next tick.
 observedRefresh=sample;
}}
/// <summary>
/// Reads liveRoots without the lock and returns clones of each activity.
/// </summary>
public List<HydrationActivity> Activity() { return liveRoots.Values.SelectMany(r=>r.Activity.Values).Select(Json.Clone).ToList(); }
public void Detach(string ruleId){
 // When no root exists yet for the rule, one is built the same way Tick builds it, so a paused or
 // disabled rule can still be detached.
 lock(gate){ Root root; if(!roots.TryGetValue(ruleId,out root)){ var settings=store.GetSettings(); var rule=settings.SyncRules.Single(r=>r.Id==ruleId); var target=settings.Targets.Single(t=>t.Id==rule.TargetIds.Single()); var files=new OnDemandFiles(store,rule,store.Resolve(target),()=>remoteFactory(store.Resolve(target)),downloader); root=new Root{Files=files,Engine=new SyncEngine(store,null,files),Target=Store.LocationOnly(target),Rule=Json.Clone(rule)}; roots.Add(ruleId,root); }
  // Settings are read again here so changes made since are kept; removing the rule keeps the next
  // Tick from creating its root again.
  root.Files.DetachKeepingFiles(); var latest=store.GetSettings(); latest.SyncRules.RemoveAll(r=>r.Id==ruleId); store.SaveSettings(latest); root.Engine.Dispose(); roots.Remove(ruleId); OnDemandFiles ignored; liveRoots.TryRemove(ruleId,out ignored); Status[ruleId]="Odpojeno · soubory zachované místně";
}}
/// <summary>
/// Sets stopped and wakes the loop so it exits, waits up to 10 seconds for the thread, then
/// disposes the roots under the lock.
/// </summary>
public void Dispose(){stopped=true; wake.Set(); if(thread!=null)thread.Join(10000); lock(gate){foreach(var root in roots.Values)root.Dispose(); roots.Clear();}}
}
static class Program {
/// <summary>
/// The profile folder defaults to the local application data folder and "--data" followed by a path
/// replaces it; "--tray" suppresses the already-running dialog.
/// </summary>
[STAThread] static void Main(string[] args) {
Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
var data=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SelnoLia");
int i=Array.IndexOf(args,"--data"); if(i>=0 && i+1<args.Length) data=Path.GetFullPath(args[i+1]);
bool tray=Array.IndexOf(args,"--tray")>=0;
StartupDiagnostics.Write(data,"Starting "+Application.ProductVersion+(tray?" in tray mode":" interactively"));
// The per-profile mutex name comes from a hash of the upper-cased full path, so one profile runs
// once while different profiles can run side by side.
bool owned; using(var instanceMutex=new Mutex(false,@"Local\SelnoLia-App"))
using(var mutex=new Mutex(true,@"Local\SelnoLia-"+Safety.TextHash(data.ToUpperInvariant()).Substring(0,24),out owned)) {
 // A second instance for the same profile exits, silently in tray mode and with a message
 // otherwise.
 if(!owned){StartupDiagnostics.Write(data,"Existing profile instance retained"); if(!tray)MessageBox.Show("SelnoLia už běží pro tento profil. Otevřete jej ikonou u hodin.","SelnoLia"); return;}
 try {
  var store=new Store(data);
  // A failed startup-shortcut migration is logged and does not stop the launch.
  try{ if(new WindowsStartup(Application.ExecutablePath,data).MigrateLegacy()) StartupDiagnostics.Write(data,"Migrated Windows startup to verified per-user shortcut"); }
  catch(Exception e){ StartupDiagnostics.Write(data,"Startup registration unchanged: "+e.Message); }
  // Services start after all are constructed; the using blocks dispose them in reverse order once
  // Application.Run returns when the form closes.
  using(var engine=new Engine(store))using(var sync=new SyncEngine(store))using(var onDemand=new OnDemandManager(store))using(var services=new ServiceCoordinator(store,engine,sync,onDemand))using(var form=new MainForm(store,engine,sync,tray,onDemand)){ engine.Start();sync.Start();onDemand.Start();services.Start();StartupDiagnostics.Write(data,"Transfer services started"); Application.Run(form); StartupDiagnostics.Write(data,"Application exited"); }
 }catch(Exception e){
 // The full exception goes to the diagnostics log while the dialog shows only its message and the
 // profile path.
 StartupDiagnostics.Write(data,"Startup failed: "+e.ToString()); MessageBox.Show("Aplikaci nelze spustit. Data nebyla automaticky přepsána.\n\n"+e.Message+"\n\nProfil: "+data+"\nU poškozeného JSON lze po ukončení aplikace obnovit odpovídající soubor .bak.","SelnoLia – chyba",MessageBoxButtons.OK,MessageBoxIcon.Error);
 } finally { mutex.ReleaseMutex(); }
}
}
}
}
