using System.Windows.Controls;
namespace Player.Windows.Probe;
/// <summary>
/// A MediaElement placed in host that plays a local file or an opened direct link. The surface owns
/// the remote media from the moment it is built and releases it on Dispose.
/// </summary>
internal sealed class LocalSurface : ILocalSurface {
 readonly Grid host; readonly AuthorizedMedia? remote;
 readonly MediaElement media=new(){LoadedBehavior=MediaState.Manual,UnloadedBehavior=MediaState.Manual};
 public LocalSurface(Grid host,Action failed,Action ended,long resume,AuthorizedMedia? remote,Action started){
  this.host=host;this.remote=remote;
  // The saved position applies only when it lies inside the media.
  media.MediaOpened+=(_,_)=>{if(resume>0&&media.NaturalDuration.HasTimeSpan&&resume<media.NaturalDuration.TimeSpan.TotalMilliseconds)media.Position=TimeSpan.FromMilliseconds(resume);Started=true;started();};
  media.MediaEnded+=(_,_)=>ended();
  media.MediaFailed+=(_,_)=>failed();
  host.Children.Add(media);
 }
 public bool Started{get;private set;}
 public long Time=>(long)media.Position.TotalMilliseconds;
 /// <summary>
 /// A remote surface plays its media's address and is given an empty path. False when there is
 /// nothing to open.
 /// </summary>
 public bool Play(string path){
  var source=remote?.Address??(path.Length>0?new Uri(path):null);
  if(source is null)return false;
  media.Source=source;media.Play();return true;
 }
 public void SetPaused(bool paused){if(paused)media.Pause();else media.Play();}
 public void Dispose(){media.Stop();media.Close();host.Children.Remove(media);remote?.Release();}
}
