using System.Runtime.CompilerServices;
namespace Player.Windows.Probe.Tests;
static class TestData {
 // Runs before any test touches DeviceLibrary: the per-user data folder (LocalApplicationData
 // follows XDG_DATA_HOME on Linux) is a fresh temporary folder, so no run reads or writes a real
 // user's data.
 [ModuleInitializer] internal static void UseTemporaryDataFolder(){
  var root=Directory.CreateTempSubdirectory("player-tests-");
  Environment.SetEnvironmentVariable("XDG_DATA_HOME",root.FullName);
 }
}
public class DeviceLibraryTests {
 // Deletes only a data root inside the temporary folder, never a real user's.
 static void Reset(){Assert.StartsWith(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!,DeviceLibrary.DataRoot);if(Directory.Exists(DeviceLibrary.DataRoot))Directory.Delete(DeviceLibrary.DataRoot,true);}
 [Fact] public void ChangesComeBackFromAFreshLoadWithOneRecentEntryPerPathNewestFirst(){
  Reset();
  DeviceLibrary.Change(state=>{state.Record("/media/a.mp4",1000);state.Favorites.Insert(0,"/media/a.mp4");state.Folders.Insert(0,"/media");state.ReduceMotion=true;state.Remember=false;});
  DeviceLibrary.Change(state=>state.Record("/media/b.mp4",5));
  var returned=DeviceLibrary.Change(state=>state.Record("/MEDIA/A.mp4",2000));
  var loaded=DeviceLibrary.Load();
  Assert.Equal([new RecentFile("/MEDIA/A.mp4",2000),new RecentFile("/media/b.mp4",5)],loaded.Recent);
  Assert.Equal(returned.Recent,loaded.Recent);
  Assert.Equal(["/media/a.mp4"],loaded.Favorites);Assert.Equal(["/media"],loaded.Folders);
  Assert.True(loaded.ReduceMotion);Assert.False(loaded.Remember);
 }
 [Fact] public void AnUnreadableFileLoadsAsTheDefaults(){
  foreach(var text in new[]{"{not json","""{"Recent":null,"Folders":[],"Favorites":[],"Hosts":[]}"""}){
   Reset();Directory.CreateDirectory(DeviceLibrary.DataRoot);File.WriteAllText(Path.Combine(DeviceLibrary.DataRoot,"library.json"),text);
   var loaded=DeviceLibrary.Load();
   Assert.Empty(loaded.Recent);Assert.Empty(loaded.Folders);Assert.Empty(loaded.Favorites);Assert.Empty(loaded.Hosts);Assert.True(loaded.Remember);Assert.False(loaded.ReduceMotion);
  }
 }
 [Fact] public void IsFolderAcceptsOnlyAnExistingLocalDirectory(){
  var dir=Directory.CreateTempSubdirectory().FullName;var file=Path.Combine(dir,"a.mp4");File.WriteAllText(file,"");
  Assert.True(DeviceLibrary.IsFolder(dir));
  Assert.False(DeviceLibrary.IsFolder(file));
  Assert.False(DeviceLibrary.IsFolder(Path.Combine(dir,"missing")));
  Assert.False(DeviceLibrary.IsFolder(Path.GetRelativePath(Environment.CurrentDirectory,dir)));
  Assert.False(DeviceLibrary.IsFolder("//server/share"));
 }
 [Fact] public void LocalFilePolicyAllowsOnlyLocalMediaFiles(){
  Assert.True(LocalFilePolicy.Allows("/media/Film.MKV"));Assert.True(LocalFilePolicy.Allows("/media/song.flac"));
  Assert.False(LocalFilePolicy.Allows("/media/notes.txt"));
  Assert.False(LocalFilePolicy.Allows("/media/noextension"));
  Assert.False(LocalFilePolicy.Allows("media/film.mp4"));
  Assert.False(LocalFilePolicy.Allows("//server/share/film.mp4"));
  Assert.False(LocalFilePolicy.Allows(@"\\server\share\film.mp4"));
 }
}
