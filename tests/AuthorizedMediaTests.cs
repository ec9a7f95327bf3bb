using System.Net;
namespace Player.Windows.Probe.Tests;
public class AuthorizedMediaTests {
 sealed class Answer(HttpStatusCode status,string type) : HttpMessageHandler {
  public HttpRequestMessage? Seen;
  protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken token){Seen=request;var content=new ByteArrayContent([1,2,3]);content.Headers.ContentType=new(type);return Task.FromResult(new HttpResponseMessage(status){Content=content});}
 }
 [Fact] public void TryAddressAcceptsOnlyHttpsWithoutCredentialsAndWithAllowedQueryKeys(){
  Assert.True(AuthorizedMedia.TryAddress("https://cdn.example.org/v/film.mp4?quality=hd&lang=zh&format=mp4",out var address));
  Assert.Equal("cdn.example.org",address.Host);
  Assert.True(AuthorizedMedia.TryAddress("https://cdn.example.org/film.mp4",out _));
  Assert.False(AuthorizedMedia.TryAddress("http://cdn.example.org/film.mp4",out _));
  Assert.False(AuthorizedMedia.TryAddress("https://user:secret@cdn.example.org/film.mp4",out _));
  Assert.False(AuthorizedMedia.TryAddress("https://cdn.example.org/film.mp4?quality=hd&token=abc",out _));
  Assert.False(AuthorizedMedia.TryAddress("/film.mp4",out _));
 }
 [Fact] public async Task OpenAsyncHoldsAVideoResponseAndRefusesAPageOrAnError(){
  var link=new Uri("https://cdn.example.org/film.mp4?quality=hd");
  var video=new Answer(HttpStatusCode.OK,"video/mp4");
  var media=await AuthorizedMedia.OpenAsync(link,CancellationToken.None,new HttpClient(video));
  Assert.Equal("cdn.example.org",media.Host);Assert.Equal(link,video.Seen!.RequestUri);Assert.Equal(HttpMethod.Get,video.Seen.Method);
  media.Release();media.Release();
  await Assert.ThrowsAsync<NotSupportedException>(()=>AuthorizedMedia.OpenAsync(link,CancellationToken.None,new HttpClient(new Answer(HttpStatusCode.OK,"text/html"))));
  await Assert.ThrowsAsync<HttpRequestException>(()=>AuthorizedMedia.OpenAsync(link,CancellationToken.None,new HttpClient(new Answer(HttpStatusCode.NotFound,"video/mp4"))));
 }
}
