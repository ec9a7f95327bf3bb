using System.IO; using System.Text.Json;
namespace Player.Windows.Probe;
internal sealed record RecentFile(string Path,long Milliseconds);
/// <summary>
/// Everything this device remembers: history, authorized folders, favourites, cloud hosts and
/// preferences, kept as one JSON file in DataRoot.
/// </summary>
internal sealed class DeviceLibrary {
 public List<RecentFile> Recent{get;set;}=[];
 public List<string> Folders{get;set;}=[];
 public List<string> Favorites{get;set;}=[];
 public List<string> Hosts{get;set;}=[];
 public bool ReduceMotion{get;set;}
 public bool Remember{get;set;}=true;
 public static string DataRoot=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Player");
 static string StateFile=>Path.Combine(DataRoot,"library.json");
 /// <summary>
 /// A missing file, or one that does not parse into four lists, gives the defaults. I/O and access
 /// errors are thrown, so Change never overwrites a file it could not read.
 /// </summary>
 static DeviceLibrary Read(){
  byte[] bytes;try{bytes=File.ReadAllBytes(StateFile);}catch(Exception error)when(error is FileNotFoundException or DirectoryNotFoundException){return new();}
  try{var state=JsonSerializer.Deserialize<DeviceLibrary>(bytes);return state is {Recent:not null,Folders:not null,Favorites:not null,Hosts:not null}?state:new();}
  catch(JsonException){return new();}
 }
 /// <summary>
 /// Never throws: it runs while the window is built.
 /// </summary>
 public static DeviceLibrary Load(){try{return Read();}catch(Exception){return new();}}
 /// <summary>
 /// The stored state is read afresh, since another window may have saved since. It is written to a
 /// temporary file that then replaces the old one, so a failed write leaves the old file whole.
 /// </summary>
 public static DeviceLibrary Change(Action<DeviceLibrary> update){
  var state=Read();update(state);Directory.CreateDirectory(DataRoot);var temp=StateFile+".tmp";
  try{File.WriteAllBytes(temp,JsonSerializer.SerializeToUtf8Bytes(state));File.Move(temp,StateFile,true);}
  catch{File.Delete(temp);throw;}
  return state;
 }
 /// <summary>
 /// Only an existing directory named by a fully qualified local path. A network (UNC) path is not a
 /// local folder.
 /// </summary>
 public static bool IsFolder(string path)=>LocalFilePolicy.IsLocal(path)&&Directory.Exists(path);
 /// <summary>
 /// The path moves to the front with this position; paths compare case-insensitively, so each keeps
 /// one entry.
 /// </summary>
 public void Record(string path,long milliseconds){Recent.RemoveAll(r=>StringComparer.OrdinalIgnoreCase.Equals(r.Path,path));Recent.Insert(0,new(path,milliseconds));}
}
internal static class LocalFilePolicy {
 // The extensions that ChooseLocal's filter offers.
 static readonly HashSet<string> Media=new(StringComparer.OrdinalIgnoreCase){".mp4",".mkv",".mov",".avi",".webm",".mp3",".flac",".wav"};
 internal static bool IsLocal(string path)=>Path.IsPathFullyQualified(path)&&!path.StartsWith(@"\\")&&!path.StartsWith("//");
 /// <summary>
 /// Only a fully qualified local, non-UNC path with a media extension that ChooseLocal offers.
 /// </summary>
 public static bool Allows(string path)=>IsLocal(path)&&Media.Contains(Path.GetExtension(path));
}
