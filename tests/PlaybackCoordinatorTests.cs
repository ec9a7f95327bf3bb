namespace Player.Windows.Probe.Tests;
public class PlaybackCoordinatorTests {
 sealed class Local(bool plays=true,bool pauseThrows=false,bool disposeThrows=false) : ILocalSurface {
  public int Disposed; public string? Played; public bool? Paused;
  public bool Play(string path){Played=path;return plays;}
  public void SetPaused(bool paused){if(pauseThrows)throw new InvalidOperationException();Paused=paused;}
  public void Dispose(){Disposed++;if(disposeThrows)throw new IOException();}
 }
 sealed class Cloud(Task initialized) : ICloudSurface {
  public int Disposed; public string? Navigated; public CancellationToken Token;
  public Task InitializeAsync(CancellationToken cancellation){Token=cancellation;return initialized;}
  public void Navigate(string target)=>Navigated=target;
  public void Dispose()=>Disposed++;
 }
 const string Library="https://player.service.example/library";
 [Fact] public void AnOpenLocalSurfaceIsReadyAndASecondOpenDisposesTheFirst(){
  using var playback=new PlaybackCoordinator();var first=new Local();Func<bool>? firstCurrent=null;
  Assert.Equal(OpenResult.Ready,playback.OpenLocal(current=>{firstCurrent=current;Assert.True(current());return first;},"/media/a.mp4"));
  Assert.Equal("/media/a.mp4",first.Played);Assert.True(playback.HasLocal);
  Assert.True(playback.SetLocalPaused(true));Assert.True(first.Paused);
  var second=new Local();
  Assert.Equal(OpenResult.Ready,playback.OpenLocal(_=>second,"/media/b.mp4"));
  Assert.Equal(1,first.Disposed);Assert.False(firstCurrent!());Assert.Equal(0,second.Disposed);
 }
 [Fact] public void ASurfaceThatCannotPlayEndsFailedAndDisposed(){
  using var playback=new PlaybackCoordinator();var surface=new Local(plays:false);
  Assert.Equal(OpenResult.Failed,playback.OpenLocal(_=>surface,"/media/a.mp4"));
  Assert.Equal(1,surface.Disposed);Assert.False(playback.HasLocal);
 }
 [Fact] public void APauseThatThrowsTearsTheSurfaceDown(){
  using var playback=new PlaybackCoordinator();var surface=new Local(pauseThrows:true);
  playback.OpenLocal(_=>surface,"/media/a.mp4");
  Assert.False(playback.SetLocalPaused(true));
  Assert.Equal(1,surface.Disposed);Assert.False(playback.HasLocal);
 }
 [Fact] public void AfterAFailedDisposeStopKeepsReportingFailure(){
  var playback=new PlaybackCoordinator();
  playback.OpenLocal(_=>new Local(disposeThrows:true),"/media/a.mp4");
  Assert.False(playback.Stop());Assert.False(playback.Stop());
  Assert.Equal(OpenResult.Failed,playback.OpenLocal(_=>new Local(),"/media/b.mp4"));
  playback.Dispose();
  Assert.Equal(OpenResult.Closed,playback.OpenLocal(_=>new Local(),"/media/b.mp4"));
 }
 [Fact] public async Task ACloudOpenStoppedOrReplacedWhileInitialisingIsSupersededAndLeavesTheNewerOwnerAlone(){
  using var playback=new PlaybackCoordinator();
  var pending=new TaskCompletionSource();var old=new Cloud(pending.Task);
  var opening=playback.OpenCloudAsync(_=>old,Library);
  var newer=new Local();Assert.Equal(OpenResult.Ready,playback.OpenLocal(_=>newer,"/media/a.mp4"));
  Assert.True(old.Token.IsCancellationRequested);
  Assert.Equal(OpenResult.Superseded,await opening);
  Assert.Equal(1,old.Disposed);Assert.Null(old.Navigated);Assert.Equal(0,newer.Disposed);Assert.True(playback.HasLocal);
  var stopped=new Cloud(new TaskCompletionSource().Task);
  var again=playback.OpenCloudAsync(_=>stopped,Library);
  Assert.True(playback.Stop());
  Assert.Equal(OpenResult.Superseded,await again);Assert.Null(stopped.Navigated);
  var ready=new Cloud(Task.CompletedTask);
  Assert.Equal(OpenResult.Ready,await playback.OpenCloudAsync(_=>ready,Library));Assert.Equal(Library,ready.Navigated);
 }
 [Fact] public async Task AnInitialisationPastItsTimeoutEndsFailed(){
  using var playback=new PlaybackCoordinator(TimeSpan.FromMilliseconds(50));var slow=new Cloud(new TaskCompletionSource().Task);
  Assert.Equal(OpenResult.Failed,await playback.OpenCloudAsync(_=>slow,Library));
  Assert.Equal(1,slow.Disposed);Assert.Null(slow.Navigated);
 }
}
