/*
 * Keeps at most one playback surface, local or cloud, alive at a time. Each open stops the
 * previous Owner, makes a new Owner current, and gives the factory a callback that stays true only
 * while that owner is current and the coordinator is open, so a replaced surface can tell. A
 * failed cleanup sets a flag that never clears, after which Stop with nothing to stop returns
 * false and every open fails. Dispose closes the coordinator for good.
 */
namespace Player.Windows.Probe;
public enum OpenResult { Ready, Failed, Superseded, Closed }
public interface ILocalSurface : IDisposable { bool Play(string path); void SetPaused(bool paused); }
public interface ICloudSurface : IDisposable { Task InitializeAsync(CancellationToken cancellation); void Navigate(string target); }
public sealed class PlaybackCoordinator : IDisposable {
 private sealed class Owner {
  public IDisposable? Surface;
  public readonly CancellationTokenSource Cancellation=new();
 }
 private Owner? current; private bool closed,cleanupFailed; private readonly TimeSpan initializationTimeout;
 public PlaybackCoordinator(TimeSpan? initializationTimeout=null)=>this.initializationTimeout=initializationTimeout??TimeSpan.FromSeconds(30);
 public bool HasLocal=>current?.Surface is ILocalSurface;
 private bool IsCurrent(Owner owner)=>!closed&&ReferenceEquals(current,owner);
 public bool Stop(){
  var previous=current;current=null;if(previous==null)return !cleanupFailed;
  // Dispose still runs if Cancel throws, and the token source is disposed either way.
  try{try{previous.Cancellation.Cancel();}finally{previous.Surface?.Dispose();}return true;}catch{cleanupFailed=true;return false;}finally{previous.Cancellation.Dispose();}
 }
 public OpenResult OpenLocal(Func<Func<bool>,ILocalSurface> create,string path){
  if(closed)return OpenResult.Closed;Owner? next=null;
  // The owner is made current before create runs, so the callback already reports true during
  // construction. A false from Play is turned into a throw so the catch tears the surface down.
  try{if(!Stop())return OpenResult.Failed;next=new Owner();current=next;var surface=create(()=>IsCurrent(next));next.Surface=surface;if(!surface.Play(path))throw new InvalidOperationException();return OpenResult.Ready;}
  catch{if(next!=null&&IsCurrent(next))Stop();return OpenResult.Failed;}
 }
 public async Task<OpenResult> OpenCloudAsync(Func<Func<bool>,ICloudSurface> create,string target){
  if(closed)return OpenResult.Closed;
  if(!CloudNavigation.Allows(target))return OpenResult.Failed;
  Owner? next=null;
  // WaitAsync throws after initializationTimeout (30 seconds by default), or when Stop cancels the
  // token. Another open or Dispose can run during the await, so currency is checked again. If this
  // owner has been replaced, the failure reports Superseded and leaves the new owner alone.
  try{ if(!Stop())return OpenResult.Failed; next=new Owner();current=next;var surface=create(()=>IsCurrent(next));next.Surface=surface;var token=next.Cancellation.Token;await surface.InitializeAsync(token).WaitAsync(initializationTimeout,token);if(!IsCurrent(next))return OpenResult.Superseded;surface.Navigate(target);return OpenResult.Ready;}
  catch{if(next!=null&&!IsCurrent(next))return OpenResult.Superseded;if(next!=null)Stop();return OpenResult.Failed;}
 }
 /// <summary>
 /// With no local surface this does nothing and returns true. A throwing surface is stopped.
 /// </summary>
 public bool SetLocalPaused(bool paused){ try{if(current?.Surface is ILocalSurface local)local.SetPaused(paused);return true;}catch{Stop();return false;} }
 public void Dispose(){if(closed)return;closed=true;Stop();}
}
