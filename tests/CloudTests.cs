namespace Player.Windows.Probe.Tests;
public class CloudTests {
 [Fact] public async Task CloudNavigationAllowsOnlyTheOfficialHostsOverHttps(){
  Assert.True(CloudNavigation.Allows("https://player.service.example/library"));
  Assert.True(CloudNavigation.Allows("https://app.example/library"));
  Assert.True(CloudNavigation.Allows("https://APP.example:443/library"));
  Assert.False(CloudNavigation.Allows("http://player.service.example/library"));
  Assert.False(CloudNavigation.Allows("https://evil.example/library"));
  Assert.False(CloudNavigation.Allows("https://sub.app.example/library"));
  Assert.False(CloudNavigation.Allows("https://player.service.example:8443/library"));
  Assert.False(CloudNavigation.Allows("https://user@player.service.example/library"));
  Assert.False(CloudNavigation.Allows("/library"));
  using var playback=new PlaybackCoordinator();var created=false;
  Assert.Equal(OpenResult.Failed,await playback.OpenCloudAsync(_=>{created=true;throw new InvalidOperationException();},"https://evil.example/library"));
  Assert.False(created);
 }
 [Fact] public async Task AnUnlinkRemovesTheAccountFolderKeepsThePublicOneAndSurvivesARestart(){
  var root=Directory.CreateTempSubdirectory().FullName;
  using(var store=new AssociationStore(root)){
   var account=store.CurrentPath();var publicData=store.CurrentPath(true);
   Assert.NotEqual(account,publicData);
   Directory.CreateDirectory(Path.Combine(account,"EBWebView"));File.WriteAllText(Path.Combine(account,"EBWebView","Cookies"),"x");
   Directory.CreateDirectory(publicData);File.WriteAllText(Path.Combine(root,"library.json"),"{}");
   Assert.False(store.Pending);
   store.Begin();
   Assert.True(store.Pending);
   Assert.Throws<InvalidOperationException>(()=>store.CurrentPath());
   Assert.Equal(publicData,store.CurrentPath(true));
  }
  using(var restarted=new AssociationStore(root)){
   Assert.True(restarted.Pending);
   await restarted.FinishAsync();
   Assert.False(restarted.Pending);
   Assert.False(Directory.Exists(restarted.CurrentPath()));
   Assert.True(Directory.Exists(restarted.CurrentPath(true)));Assert.True(File.Exists(Path.Combine(root,"library.json")));
  }
 }
}
