/*
 * Loads the current terms and privacy texts by hosting a short-lived CloudSurface in the given
 * grid, navigating it to the library page and running a script there that fetches a manifest and
 * both documents from the same origin. The script stores its outcome in a window global, which the
 * C# side polls until it is no longer null, then parses the three-element array and hands it to
 * Validate. A linked token with a 24-second deadline bounds every await, and the surface is handed
 * that deadline's Cancel as a callback.
 */
using System.IO; using System.Text.Json; using System.Windows.Controls;
namespace Player.Windows.Probe;
internal sealed record OfficialDocuments(string Version,string Terms,string Privacy){
 public static async Task<OfficialDocuments> ReadAsync(AssociationStore association,Grid host,CancellationToken token){
  // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
  // NavigationCompleted handler when TrySetResult is called.
  using var deadline=CancellationTokenSource.CreateLinkedTokenSource(token); deadline.CancelAfter(TimeSpan.FromSeconds(24));var ct=deadline.Token;var loaded=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
  using var surface=new CloudSurface(association,host,association.CurrentPath(true),()=>!ct.IsCancellationRequested,_=>{},deadline.Cancel);
  try{
  // Only the first TrySet call counts, so a completion that fails or lands on another address
  // faults the wait, and later navigations are ignored.
  await surface.InitializeAsync(ct).WaitAsync(ct);var core=surface.Core;core.NavigationCompleted+=(_,e)=>{ if(e.IsSuccess&&core.Source=="https://app.example/library") loaded.TrySetResult(); else loaded.TrySetException(new IOException());};
  surface.Navigate("https://app.example/library");
  await loaded.Task.WaitAsync(ct);
  // Each fetch throws on a non-OK status, a non-JSON type, a declared or streamed body over 1 MiB,
  // or invalid UTF-8. Any throw sets the global to false instead of an array.
  await core.ExecuteScriptAsync("""
(() => {
  async function read(part) {
    const r = await fetch('/api/player-session/legal/' + part, {
      credentials:'omit', mode:'same-origin', redirect:'error', cache:'no-store',
      signal:AbortSignal.timeout(15000), headers:{accept:'application/json','x-player-request':'1'}
    });
    const length = r.headers.get('content-length');
    if (!r.ok || !r.body || r.headers.get('content-type')?.split(';')[0].trim().toLowerCase() !== 'application/json' ||
        (length !== null && (!/^\d+$/.test(length) || Number(length)>1048576))) throw Error();
    const reader=r.body.getReader(), decoder=new TextDecoder('utf-8',{fatal:true});
    let size=0, text='';
    try {
      for (;;) {
        const {done,value}=await reader.read(); if(done) break;
        size+=value.byteLength; if(size>1048576) throw Error();
        text+=decoder.decode(value,{stream:true});
      }
      return JSON.parse(text+decoder.decode());
    } finally { await reader.cancel().catch(()=>{}); reader.releaseLock(); }
  }
  window.__welratoPublicLegalResult=null;
  Promise.all(['manifest','documents/terms','documents/privacy'].map(read))
    .then(([m,t,p]) => { window.__welratoPublicLegalResult=[
      {version:m.version,sha256:m.sha256},
      {version:t.version,code:t.code,plainText:t.plainText},
      {version:p.version,code:p.code,plainText:p.plainText}]; })
    .catch(() => { window.__welratoPublicLegalResult=false; });
})()
""").WaitAsync(ct);
  // Give the settled JavaScript scope time to run before bounded result awaits.
  string? result;
  // ExecuteScriptAsync returns the value as JSON text, so "null" means the script is still
  // pending. Leaving the page would lose the global, so that throws. Both false and an array end
  // the loop.
  do {
   await Task.Delay(150,ct);
   if(core.Source!="https://app.example/library")throw new InvalidDataException();
   result=await core.ExecuteScriptAsync("window.__welratoPublicLegalResult").WaitAsync(ct);
  } while(result=="null");
  if(result.Length>3200000)throw new InvalidDataException();using var data=JsonDocument.Parse(result); var root=data.RootElement;
  // A script failure arrives as "false", which parses to a non-array and is rejected here.
  if(root.ValueKind!=JsonValueKind.Array||root.GetArrayLength()!=3)throw new InvalidDataException();
  return Validate(root[0],root[1],root[2]);
  }finally{deadline.Cancel();}
 }
 internal static OfficialDocuments Validate(JsonElement manifest,JsonElement terms,JsonElement privacy){
  string version=manifest.GetProperty("version").GetString()??"";
  // GetProperty throws on a missing key. A JSON null text is caught by IsNullOrEmpty. Each
  // document must carry the expected code and the manifest's exact version, and may hold only tab,
  // newline and carriage return as control characters.
  string Body(JsonElement doc,string code){string text=doc.GetProperty("plainText").GetString();if(doc.GetProperty("code").GetString()!=code||doc.GetProperty("version").GetString()!=version||string.IsNullOrEmpty(text)||text.Length>200000||text.Any(c=>c==127||(c<32&&c!='\t'&&c!='\n'&&c!='\r')))throw new InvalidDataException();return text;}
  string hash=manifest.GetProperty("sha256").GetString()??"";
  // Version must be 1 to 80 characters with no control characters. The hash is checked only for
  // its shape of 64 lowercase hex digits and is not kept.
  if(version.Length is > 80 or 0||version.Any(c=>c<' '||c==127)||!System.Text.RegularExpressions.Regex.IsMatch(hash,@"\A[0-9a-f]{64}\z"))throw new InvalidDataException();
  return new(version,Body(terms,"terms"),Body(privacy,"privacy"));
 }
}
