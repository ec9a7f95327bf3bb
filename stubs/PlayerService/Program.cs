// Stand-in for the official player service (player.service.example and app.example), a sign-in
// service that can't be had here. It is not that service: it serves the pages and the API the
// player uses, with accounts and sessions kept in memory, so the player's code can run against it.
// Start: dotnet run --project stubs/PlayerService -- --urls https://127.0.0.1:5443
using System.Collections.Concurrent; using System.Net; using System.Security.Cryptography; using System.Text;
var app=WebApplication.CreateBuilder(args).Build();
var sessions=new ConcurrentDictionary<string,Account>();var nextPublicId=1000;
const string Cookie="player_session";
const string Version="stand-in-1";
const string Terms="用户服务协议（替身服务）\n本文由本地替身服务提供，仅用于在本机运行播放器，不是正式协议。";
const string Privacy="隐私政策（替身服务）\n本文由本地替身服务提供，仅用于在本机运行播放器，不是正式政策。";
Account? Current(HttpContext context)=>context.Request.Cookies.TryGetValue(Cookie,out var token)&&sessions.TryGetValue(token,out var account)?account:null;

// Each page reports {login, modal, request, account} to the player whenever one of them changes.
const string Report="""
<script>
let state={login:false,modal:false,request:false,account:false};
function report(change){state={...state,...change};window.chrome?.webview?.postMessage(state);state.request=false;}
document.addEventListener('click',e=>{
  if(e.target.id==='terms'){e.preventDefault();document.getElementById('terms-dialog').showModal();report({modal:true});}
  if(e.target.id==='close'){e.preventDefault();report({request:true});}
});
document.addEventListener('close',e=>{if(e.target.id==='terms-dialog')report({modal:false});},true);
</script>
""";
const string SignIn="""
<form id="sign-in" method="post" action="/api/player-session/sign-in">
  <label>昵称 <input name="nickname" maxlength="64" required></label> <button>登录</button>
</form>
<p><a href="#" id="terms">用户服务协议</a> · <a href="#" id="close">关闭</a></p>
<dialog id="terms-dialog"><pre id="terms-text"></pre><form method="dialog"><button>关闭</button></form></dialog>
""";
IResult Page(string title,string body)=>Results.Content($"""
<!doctype html><html lang="zh-CN"><head><meta charset="utf-8"><title>{title}</title>{Report}</head><body>
<h1>{title}</h1>{body}</body></html>
""","text/html; charset=utf-8");
string TermsScript=$"<script>document.getElementById('terms-text').textContent={System.Text.Json.JsonSerializer.Serialize(Terms)};</script>";

app.MapGet("/library",(HttpContext context)=>Current(context) is { } account
 ? Page("云盘",$$"""
<p>{{WebUtility.HtmlEncode(account.nickname)}}</p><h2>私有媒体</h2><ul id="media"></ul><p>暂无私有媒体。</p>
<form method="post" action="/api/player-session/sign-out"><button>退出登录</button></form>
<script>addEventListener('load',()=>report({account:true}));</script>
""")
 : Page("通行证登录",SignIn+TermsScript+"<script>addEventListener('load',()=>report({login:true}));</script>"));

// The settings page reads its own session from auth/me, the response the player watches.
app.MapGet("/settings",()=>Page("账号与昵称","<div id=\"profile\"></div><div id=\"form\" hidden>"+SignIn+"</div>"+TermsScript+"""
<script>
fetch('/api/player-session/auth/me').then(async r=>{
  if(r.status===401){document.getElementById('form').hidden=false;report({login:true});return;}
  const {account}=await r.json();const p=document.getElementById('profile');
  p.textContent='昵称：'+account.nickname+' · 通行证：'+account.publicId;report({account:true});
});
</script>
"""));

app.MapPost("/api/player-session/sign-in",async(HttpContext context)=>{
 var form=await context.Request.ReadFormAsync();var nickname=form["nickname"].ToString().Trim();
 if(nickname.Length is 0 or > 64||nickname.Any(char.IsControl))return Results.BadRequest("昵称须为 1 到 64 个字符。");
 var token=Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
 sessions[token]=new(Guid.NewGuid().ToString("D"),nickname,"PDZ"+Interlocked.Increment(ref nextPublicId));
 context.Response.Cookies.Append(Cookie,token,new(){HttpOnly=true,Secure=true,SameSite=SameSiteMode.Lax});
 return Results.Redirect("/settings");
});
app.MapPost("/api/player-session/sign-out",(HttpContext context)=>{
 if(context.Request.Cookies.TryGetValue(Cookie,out var token))sessions.TryRemove(token,out _);
 context.Response.Cookies.Delete(Cookie);return Results.Redirect("/library");
});
app.MapGet("/api/player-session/auth/me",(HttpContext context)=>Current(context) is { } account?Results.Json(new{account}):Results.Unauthorized());

// The manifest's hash is the SHA-256 of the terms followed by the privacy text, in UTF-8.
app.MapGet("/api/player-session/legal/manifest",()=>Results.Json(new{version=Version,sha256=Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Terms+Privacy)))}));
app.MapGet("/api/player-session/legal/documents/terms",()=>Results.Json(new{version=Version,code="terms",plainText=Terms}));
app.MapGet("/api/player-session/legal/documents/privacy",()=>Results.Json(new{version=Version,code="privacy",plainText=Privacy}));
app.Run();

record Account(string id,string nickname,string publicId);
