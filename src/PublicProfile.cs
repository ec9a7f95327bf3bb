/*
 * Builds a public profile from an account JSON object and can download its avatar as a round
 * bitmap. Parse keeps the passport id and avatar address only when they pass their checks,
 * dropping them to null otherwise. ReadAvatarAsync fetches the accepted address, reads at most 1
 * MiB through ReadLimited, decodes it to Bgra32 and clears alpha outside the inscribed ellipse.
 */
using System.Globalization; using System.IO; using System.Net.Http; using System.Text.Json; using System.Windows.Media.Imaging;
namespace Player.Windows.Probe;
internal sealed record PublicProfile(string Nickname,string? Passport,Uri? Avatar){
 /// <summary>
 /// The shared client sends no cookies or credentials and does not follow redirects, so a 3xx reply
 /// fails the OK check and yields null.
 /// </summary>
 static readonly HttpClient Images=new(new HttpClientHandler{UseCookies=false,UseDefaultCredentials=false,AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(8)};
 /// <summary>
 /// Takes the first text element, so a surrogate pair or a combining sequence stays whole.
 /// </summary>
 public string Initial=>StringInfo.GetNextTextElement(Nickname);
 public static PublicProfile Parse(JsonElement response){
  // The local String helper returns null for a missing key or a non-string value.
  if(!response.TryGetProperty("account",out var account)||account.ValueKind!=JsonValueKind.Object)throw new InvalidDataException(); string? String(string key)=>account.TryGetProperty(key,out var v)&&v.ValueKind==JsonValueKind.String?v.GetString():null;
  // The nickname is trimmed before the checks, so "  Ann " becomes "Ann". Length is counted in
  // UTF-16 units.
  string? nickname=String("nickname")?.Trim();if(string.IsNullOrEmpty(nickname)||nickname.Length>64||nickname.Any(char.IsControl))throw new InvalidDataException();
  // The passport id is dropped, not rejected, unless it is WELRATO followed by a number of at
  // least 1001. WELRATO0999 and WELRATO1000 become null.
  string? passport=String("publicId");if(passport is not null&&(!System.Text.RegularExpressions.Regex.IsMatch(passport,@"\APDZ[1-9][0-9]{3,9}\z")||!int.TryParse(passport.AsSpan(3),NumberStyles.None,CultureInfo.InvariantCulture,out var n)||n<1001))passport=null;
  return new(nickname,passport,AvatarAddress(String("avatarUrl"),String("id")));
 }
 /// <summary>
 /// The address needs a valid account GUID and an absolute https URL on the default port, with no
 /// user info, query, fragment, percent escapes, backslashes or dot segments.
 /// </summary>
 static Uri? AvatarAddress(string? value,string? id){if(value is null||value.Length>2048||!Guid.TryParseExact(id,"D",out var userId)||value.Contains('%')||value.Contains('\\')||value.Contains("/../")||value.Contains("/./")||!Uri.TryCreate(value,UriKind.Absolute,out var uri)||uri.Scheme!=Uri.UriSchemeHttps||!uri.IsDefaultPort||uri.UserInfo.Length!=0||uri.Query.Length!=0||uri.Fragment.Length!=0)return null;
  // Any URL that Uri would rewrite is dropped. For example, an uppercase host is lowercased in
  // AbsoluteUri and no longer matches.
  if(!string.Equals(value,uri.AbsoluteUri,StringComparison.Ordinal))return null;
  // The provider and its object identity must both be explicitly allow-listed.
  if(!System.Text.RegularExpressions.Regex.IsMatch(uri.Host,@"\A(?:[a-z0-9-]+\.)+app\.example\z")&&!System.Text.RegularExpressions.Regex.IsMatch(uri.Host,@"\A[a-z0-9-]+\.(?:cos\.[a-z0-9-]+\.myqcloud\.com|oss-[a-z0-9-]+\.aliyuncs\.com)\z"))return null;
  // The path must end in avatars/<this account's GUID, lowercase>/<16 hex digits> with a jpg, png
  // or webp extension. Any number of simple segments may come before it.
  return System.Text.RegularExpressions.Regex.IsMatch(uri.AbsolutePath,$@"\A/(?:[A-Za-z0-9_-]+/)*avatars/{userId:D}/[0-9a-f]{{16}}\.(?:jpg|png|webp)\z")?uri:null;}
 internal async Task<BitmapSource?> ReadAvatarAsync(CancellationToken token,HttpClient? client=null){
  client??=Images;
  if(!(Avatar?.IsAbsoluteUri??false))return null;using var deadline=CancellationTokenSource.CreateLinkedTokenSource(token);deadline.CancelAfter(TimeSpan.FromSeconds(8));var tokenWithTimeout=deadline.Token;
  using var request=new HttpRequestMessage(HttpMethod.Get,Avatar);
  // Headers are read first so that ReadLimited can cap the body as it streams.
  using var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,tokenWithTimeout);
  // Only the media type is compared, so parameters such as charset are ignored.
  if(response.StatusCode!=System.Net.HttpStatusCode.OK||response.Content.Headers.ContentType?.MediaType is not ("image/jpeg" or "image/png" or "image/webp"))return null;
  using var stream=await response.Content.ReadAsStreamAsync(tokenWithTimeout);using var bytes=await ReadLimited(stream,1024*1024,tokenWithTimeout);if(bytes.Length==0)return null;
  // Decoder errors are not caught here and reach the caller.
  BitmapSource frame=BitmapFrame.Create(bytes,BitmapCreateOptions.DelayCreation,BitmapCacheOption.OnDemand);
  // Converting to Bgra32 puts every pixel in 4 bytes, with alpha at offset 3.
  if(frame.Format!= System.Windows.Media.PixelFormats.Bgra32)frame=new FormatConvertedBitmap(frame,System.Windows.Media.PixelFormats.Bgra32,null,0);
  // Each coordinate is mapped to -1..1, with Max(1, size-1) guarding 1-pixel sides. A pixel
  // farther than 1 from the centre loses its alpha. In a 100×100 image, the corner (0,0) maps to
  // (-1,-1), at distance √2, and is cleared.
  byte[] pixels=new byte[frame.PixelWidth*frame.PixelHeight*4];frame.CopyPixels(pixels,frame.PixelWidth*4,0);bool transparent=false;for(int y=0;y<frame.PixelHeight;y++){int row=y*frame.PixelWidth*4;for(int x=0;x<frame.PixelWidth;x++)if(Math.Sqrt(Math.Pow(x/(double)Math.Max(1,frame.PixelWidth-1)*2-1,2)+Math.Pow(y/(double)Math.Max(1,frame.PixelHeight-1)*2-1,2))>1){pixels[row+x*4+3]=0;transparent=true;}}
  // Freezing lets the bitmap be used from threads other than the one that built it.
  if(transparent){var masked=BitmapSource.Create(frame.PixelWidth,frame.PixelHeight,frame.DpiX,frame.DpiY,System.Windows.Media.PixelFormats.Bgra32,null,pixels,frame.PixelWidth*4);masked.Freeze();return masked;}
  frame.Freeze();return frame;
 }
 /// <summary>
 /// Reads in 8 KiB chunks and throws once the total would pass the limit, so exactly limit bytes
 /// are accepted. The stream is rewound on success and disposed on failure.
 /// </summary>
 internal static async Task<MemoryStream> ReadLimited(Stream body,int limit,CancellationToken token){var bytes=new MemoryStream();try{var buffer=new byte[8192];while(true){int read=await body.ReadAsync(buffer,token);if(read==0)break;if(bytes.Length+read>limit)throw new InvalidDataException();bytes.Write(buffer,0,read);}bytes.Position=0;return bytes;}catch{bytes.Dispose();throw;}}
}
