using System.Text.Json;
namespace Player.Windows.Probe.Tests;
public class OfficialDocumentsTests {
 const string Hash="0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
 static OfficialDocuments Validate(string version="2026-01",string hash=Hash,string termsVersion="2026-01",string termsCode="terms",string termsText="条款\n\t第一条"){
  JsonElement Json(object value)=>JsonSerializer.SerializeToElement(value);
  return OfficialDocuments.Validate(Json(new{version,sha256=hash}),Json(new{version=termsVersion,code=termsCode,plainText=termsText}),Json(new{version,code="privacy",plainText="隐私\r\n政策"}));
 }
 [Fact] public void ThreePartsSharingAVersionPass(){
  var documents=Validate();
  Assert.Equal("2026-01",documents.Version);Assert.Equal("条款\n\t第一条",documents.Terms);Assert.Equal("隐私\r\n政策",documents.Privacy);
 }
 [Fact] public void MismatchedOrMalformedPartsAreRefused(){
  Assert.Throws<InvalidDataException>(()=>Validate(termsVersion:"2025-12"));
  Assert.Throws<InvalidDataException>(()=>Validate(hash:Hash.ToUpperInvariant()));
  Assert.Throws<InvalidDataException>(()=>Validate(hash:Hash[1..]));
  Assert.Throws<InvalidDataException>(()=>Validate(termsCode:"privacy"));
  Assert.Throws<InvalidDataException>(()=>Validate(termsText:"条款\u0001"));
  Assert.Throws<InvalidDataException>(()=>Validate(termsText:"条款\u007f"));
 }
}
