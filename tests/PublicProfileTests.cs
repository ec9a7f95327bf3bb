using System.Text.Json;
namespace Player.Windows.Probe.Tests;
public class PublicProfileTests {
 const string Id="3f2504e0-4f89-41d3-9a0c-0305e82c3301";
 static PublicProfile Parse(string nickname="  小明 ",string? publicId="PDZ1001",string? avatar=null)=>
  PublicProfile.Parse(JsonSerializer.SerializeToElement(new{account=new{id=Id,nickname,publicId,avatarUrl=avatar}}));
 [Fact] public void TheNicknameIsTrimmedAndAMissingOrOverlongOneIsRefused(){
  Assert.Equal("小明",Parse().Nickname);Assert.Equal("小",Parse().Initial);
  Assert.Throws<InvalidDataException>(()=>Parse(nickname:"   "));
  Assert.Throws<InvalidDataException>(()=>Parse(nickname:new string('名',65)));
  Assert.Throws<InvalidDataException>(()=>PublicProfile.Parse(JsonSerializer.SerializeToElement(new{account=new{id=Id}})));
  Assert.Throws<InvalidDataException>(()=>PublicProfile.Parse(JsonSerializer.SerializeToElement(new{nickname="小明"})));
 }
 [Fact] public void ThePassportIdIsKeptFrom1001Up(){
  Assert.Equal("PDZ1001",Parse().Passport);Assert.Equal("PDZ123456",Parse(publicId:"PDZ123456").Passport);
  Assert.Null(Parse(publicId:"PDZ1000").Passport);Assert.Null(Parse(publicId:"PDZ0999").Passport);Assert.Null(Parse(publicId:"XYZ2000").Passport);
 }
 [Fact] public void AnAvatarIsKeptOnlyOnAnAllowedHostUnderThisAccountsIdPath(){
  var kept=$"https://img.app.example/u/avatars/{Id}/0123456789abcdef.png";
  Assert.Equal(new Uri(kept),Parse(avatar:kept).Avatar);
  Assert.Null(Parse(avatar:$"https://img.other.example/u/avatars/{Id}/0123456789abcdef.png").Avatar);
  Assert.Null(Parse(avatar:$"https://img.app.example/u/avatars/{Guid.NewGuid()}/0123456789abcdef.png").Avatar);
  Assert.Null(Parse(avatar:$"http://img.app.example/u/avatars/{Id}/0123456789abcdef.png").Avatar);
  Assert.Null(Parse(avatar:kept+"?size=2").Avatar);
  Assert.Null(Parse(avatar:$"https://img.app.example/u/../avatars/{Id}/0123456789abcdef.png").Avatar);
 }
 [Fact] public async Task ReadLimitedRefusesABodyOverItsLimitWithoutALength(){
  using var within=await PublicProfile.ReadLimited(new BufferedStream(new MemoryStream(new byte[20000])),20000,CancellationToken.None);
  Assert.Equal(20000,within.Length);Assert.Equal(0,within.Position);
  await Assert.ThrowsAsync<InvalidDataException>(()=>PublicProfile.ReadLimited(new BufferedStream(new MemoryStream(new byte[20001])),20000,CancellationToken.None));
 }
}
