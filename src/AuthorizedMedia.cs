using System.Net.Http;
namespace Player.Windows.Probe;
/// <summary>
/// A direct media link that has been checked and opened. It holds the open response until Release.
/// </summary>
internal sealed class AuthorizedMedia {
 static readonly HttpClient Client=new(new HttpClientHandler{UseCookies=false,UseDefaultCredentials=false});
 static readonly string[] QueryKeys=["quality","lang","format"];
 HttpResponseMessage? response;
 AuthorizedMedia(Uri address,HttpResponseMessage response){Address=address;this.response=response;}
 public Uri Address{get;}
 public string Host=>Address.Host;
 /// <summary>
 /// Only an absolute HTTPS address with a host and no user info, whose query names no key but
 /// quality, lang and format.
 /// </summary>
 public static bool TryAddress(string text,out Uri address){
  address=null!;
  if(!Uri.TryCreate(text,UriKind.Absolute,out var uri)||uri.Scheme!=Uri.UriSchemeHttps||uri.Host.Length==0||uri.UserInfo.Length!=0)return false;
  if(uri.Query.Length>1&&!uri.Query[1..].Split('&').All(part=>QueryKeys.Contains(part.Split('=')[0])))return false;
  address=uri;return true;
 }
 /// <summary>
 /// The response is read up to its headers within 15 seconds. A status that is not success throws
 /// HttpRequestException and a type that is not audio or video throws NotSupportedException.
 /// </summary>
 public static async Task<AuthorizedMedia> OpenAsync(Uri address,CancellationToken token,HttpClient? client=null){
  client??=Client;
  using var deadline=CancellationTokenSource.CreateLinkedTokenSource(token);deadline.CancelAfter(TimeSpan.FromSeconds(15));
  using var request=new HttpRequestMessage(HttpMethod.Get,address);
  var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,deadline.Token);
  try{
   response.EnsureSuccessStatusCode();
   if(response.Content.Headers.ContentType?.MediaType is not { } type||!(type.StartsWith("audio/",StringComparison.OrdinalIgnoreCase)||type.StartsWith("video/",StringComparison.OrdinalIgnoreCase)))throw new NotSupportedException();
   return new(address,response);
  }catch{response.Dispose();throw;}
 }
 /// <summary>
 /// Disposes the held response; later calls do nothing.
 /// </summary>
 public void Release()=>Interlocked.Exchange(ref response,null)?.Dispose();
}
