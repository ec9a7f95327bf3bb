using System.IO;
namespace Player.Windows.Probe;
/// <summary>
/// The WebView2 user-data folders under the device root: the account's, and a separate public one
/// that reads legal documents without the account. An unlink is marked pending in a file before
/// anything is deleted, so it survives a restart until FinishAsync completes it.
/// </summary>
internal sealed class AssociationStore(string root) : IDisposable {
 // One cleanup step at a time in this window.
 readonly SemaphoreSlim gate=new(1,1);
 string Marker=>Path.Combine(root,"unlink.pending");
 string Account=>Path.Combine(root,"WebView2Account");
 /// <summary>
 /// Raised by Begin, so a surface built before an unlink can see that it belongs to an older
 /// lifecycle.
 /// </summary>
 internal int Lifecycle{get;private set;}
 public bool Pending=>File.Exists(Marker);
 /// <summary>
 /// The account folder is refused while an unlink is pending.
 /// </summary>
 public string CurrentPath(bool publicData=false){
  if(publicData)return Path.Combine(root,"WebView2Public");
  if(Pending)throw new InvalidOperationException("本机账户清理未完成。");
  return Account;
 }
 public void Begin(){gate.Wait();try{Lifecycle++;Directory.CreateDirectory(root);File.WriteAllText(Marker,DateTimeOffset.UtcNow.ToString("O"));}finally{gate.Release();}}
 /// <summary>
 /// Files still held by closing browser processes are retried for up to 15 seconds, then a
 /// TimeoutException carries the reason shown to the user. Other I/O and access errors pass through.
 /// </summary>
 public async Task FinishAsync(){
  await gate.WaitAsync();
  try{
   var clock=System.Diagnostics.Stopwatch.StartNew();
   while(true){
    try{await Task.Run(()=>{if(Directory.Exists(Account))Directory.Delete(Account,true);});break;}
    // Sharing and lock violations and a folder refilled while it was emptied mean a process still
    // holds it.
    catch(IOException error)when((error.HResult&0xFFFF) is 32 or 33 or 145){if(clock.Elapsed>TimeSpan.FromSeconds(15))throw new TimeoutException("浏览器进程仍在使用账户资料。");}
    await Task.Delay(250);
   }
   File.Delete(Marker);
  }finally{gate.Release();}
 }
 public void Dispose()=>gate.Dispose();
}
