using System.Text.Json; using System.Windows.Controls; using Microsoft.Web.WebView2.Core; using Microsoft.Web.WebView2.Wpf;
namespace Player.Windows.Probe;
internal static class CloudNavigation {
 static readonly string[] Hosts=["player.service.example","app.example"];
 /// <summary>
 /// Only an absolute HTTPS address on one of the two official hosts, on the default port, with no
 /// user info.
 /// </summary>
 public static bool Allows(string target)=>Uri.TryCreate(target,UriKind.Absolute,out var uri)&&uri.Scheme==Uri.UriSchemeHttps&&Hosts.Contains(uri.Host)&&uri.IsDefaultPort&&uri.UserInfo.Length==0;
}
/// <summary>
/// An official web page in a WebView2 control placed in host. The page reports its state with
/// chrome.webview.postMessage({login,modal,request,account}); every navigation CloudNavigation
/// refuses is cancelled.
/// </summary>
internal sealed class CloudSurface(AssociationStore association,Grid host,string profile,Func<bool> isCurrent,Action<string> notice,Action stopped,Action<bool,bool,bool,bool>? state=null,bool privateMedia=false) : ICloudSurface {
 const string Library="https://player.service.example/library";
 readonly WebView2 view=new();
 readonly int lifecycle=association.Lifecycle;
 bool disposed,signingIn;
 public CoreWebView2 Core=>view.CoreWebView2;
 /// <summary>
 /// Fails with OperationCanceledException when the surface is no longer current, or when an unlink
 /// has begun since it was built and it does not use the public folder.
 /// </summary>
 public async Task InitializeAsync(CancellationToken cancellation){
  ObjectDisposedException.ThrowIf(disposed,this);host.Children.Add(view);
  var environment=await CoreWebView2Environment.CreateAsync(null,profile).WaitAsync(cancellation);
  if(disposed)throw new OperationCanceledException();
  await view.EnsureCoreWebView2Async(environment).WaitAsync(cancellation);
  if(disposed||!isCurrent()||association.Lifecycle!=lifecycle&&profile!=association.CurrentPath(true))throw new OperationCanceledException();
  var core=view.CoreWebView2;
  core.NavigationStarting+=(_,e)=>{if(!CloudNavigation.Allows(e.Uri))e.Cancel=true;};
  core.NavigationCompleted+=(_,e)=>{if(isCurrent())notice(e.IsSuccess?"官方页面已载入。":"官方页面无法载入，请检查网络后重试。");};
  core.ProcessFailed+=(_,e)=>{if(e.ProcessFailedKind is CoreWebView2ProcessFailedKind.BrowserProcessExited or CoreWebView2ProcessFailedKind.RenderProcessExited&&isCurrent())stopped();};
  core.WebMessageReceived+=(_,e)=>Report(e.WebMessageAsJson);
 }
 void Report(string json){
  bool login,modal,request,account;
  try{using var message=JsonDocument.Parse(json);var root=message.RootElement;bool Flag(string key)=>root.ValueKind==JsonValueKind.Object&&root.TryGetProperty(key,out var v)&&v.ValueKind==JsonValueKind.True;login=Flag("login");modal=Flag("modal");request=Flag("request");account=Flag("account");}
  catch(JsonException){return;}
  if(disposed||!isCurrent())return;
  // A sign-in completes when the account appears after the form was shown. The private media
  // surface then returns to the library, so the library replaces the sign-in flow.
  if(login)signingIn=true;
  else if(account&&signingIn){signingIn=false;if(privateMedia&&Core.Source!=Library)Navigate(Library);}
  state?.Invoke(login,modal,request,account);
 }
 public void Navigate(string target)=>Core.Navigate(target);
 public void SetZoom(double factor)=>view.ZoomFactor=factor;
 /// <summary>
 /// Closes an open dialog in the page; true when it closed one. A script that cannot run, as on a
 /// surface disposed meanwhile, closed none.
 /// </summary>
 public async Task<bool> DismissDialogAsync(){
  if(disposed||view.CoreWebView2 is not { } core)return false;
  try{return await core.ExecuteScriptAsync("(() => { const d = document.querySelector('dialog[open]'); if (!d) return false; d.close(); return true; })()")=="true";}
  catch(Exception){return false;}
 }
 /// <summary>
 /// One step back: an open dialog first, else the surface's own history. False when neither exists.
 /// </summary>
 public async Task<bool> BackInsideAsync(){
  if(await DismissDialogAsync())return true;
  if(disposed||view.CoreWebView2 is not { CanGoBack:true } core)return false;
  core.GoBack();return true;
 }
 public void Dispose(){if(disposed)return;disposed=true;view.Dispose();host.Children.Remove(view);}
}
