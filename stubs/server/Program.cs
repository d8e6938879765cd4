// Stand-in for the music service's server (used for tries and tests), not the real service. It also stands in for
// the licence server and grants no music plan to anybody: musica/estado always answers active:false, expires:0, and
// music links and rentals are refused. Every reply is JSON. State lives in memory per account.
// Arguments (or environment variables): --cuentas FILE --instalador EXE --cert PEM --key PEM [--ip 127.0.0.1] [--puerto 443]
using System.Net;using System.Reflection;using System.Security.Cryptography;using System.Security.Cryptography.X509Certificates;using System.Text;using System.Text.Encodings.Web;using System.Text.Json;
var b=WebApplication.CreateBuilder(args);var cfg=b.Configuration;
string Need(string k)=>cfg[k] is {Length:>0} v?Path.GetFullPath(v):throw new ArgumentException("Falta --"+k);
var cert=X509Certificate2.CreateFromPemFile(Need("cert"),Need("key"));var inst=Need("instalador");
var accounts=JsonSerializer.Deserialize<List<Cuenta>>(File.ReadAllText(Need("cuentas")),new JsonSerializerOptions{ReadCommentHandling=JsonCommentHandling.Skip,AllowTrailingCommas=true,PropertyNameCaseInsensitive=true});
b.WebHost.ConfigureKestrel(k=>k.Listen(IPAddress.Parse(cfg["ip"]??"127.0.0.1"),int.Parse(cfg["puerto"]??"443"),l=>l.UseHttps(cert)));
b.Logging.AddFilter("Microsoft.AspNetCore",LogLevel.Warning).AddSimpleConsole(o=>o.SingleLine=true);b.Services.ConfigureHttpJsonOptions(o=>o.SerializerOptions.Encoder=JavaScriptEncoder.UnsafeRelaxedJsonEscaping);
var app=b.Build();
string Hex(string s,int n)=>Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(s)))[..n];
long Now()=>DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
// Catalogue made in code: 120 songs, ids from a hash, titles from two word lists.
string[] w1={"Luna","Sol","Río","Noche","Mar","Fuego","Cielo","Viento","Camino","Sueño","Lluvia","Ciudad"},w2={"de Plata","Dorado","sin Fin","Lejano","de Papel","Eterno","Azul","del Sur","Perdido","Nuevo"},w3={"Los Sustitutos","Marea Alta","Dúo Prueba","Banda Demo","Clara Ensayo","Trío Local"};
var items=Enumerable.Range(0,120).Select(i=>new Item(i==0?"eda2b2c4257b2b0d3e46":Hex("pista-"+i,20),"musica","audio",$"{w1[i%12]} {w2[i/12%10]}",w3[i%6],150+i*37%150)).ToArray();
var byId=items.ToDictionary(x=>x.id);var updated=DateTimeOffset.UtcNow.ToString("o");
var gate=new object();var live=new Dictionary<string,Cuenta>();var replaced=new HashSet<string>();
IResult J(object o,int s=200)=>Results.Json(o,statusCode:s);
IResult E(int s,string m,string code=null)=>J(code==null?new{error=m}:new{error=m,code},s);
string S(JsonElement e,string k)=>e.ValueKind==JsonValueKind.Object&&e.TryGetProperty(k,out var v)&&v.ValueKind==JsonValueKind.String?v.GetString():"";
string[] Ids(JsonElement e,string k)=>e.ValueKind==JsonValueKind.Object&&e.TryGetProperty(k,out var v)&&v.ValueKind==JsonValueKind.Array?v.EnumerateArray().Where(x=>x.ValueKind==JsonValueKind.String).Select(x=>x.GetString()).Where(byId.ContainsKey).Distinct().Take(1000).ToArray():[];
// Authenticated routes run under one lock; a token replaced by a newer login answers SESSION_INVALID.
IResult Auth(HttpContext c,Func<Cuenta,IResult> f){lock(gate){var t=c.Request.Cookies["suena_session"];if(t!=null&&live.TryGetValue(t,out var a))return f(a);return t!=null&&replaced.Contains(t)?E(401,"Tu sesión se abrió en otro dispositivo.","SESSION_INVALID"):E(401,"Inicia sesión.");}}
(string v,byte[] d) Inst()=>(AssemblyName.GetAssemblyName(inst).Version.ToString(3),File.ReadAllBytes(inst));
// Foreign origins on POST are refused; errors without a body (404, 405, 400, exceptions) get a JSON body.
app.Use(async(c,next)=>{
  if(c.Request.Method=="POST"&&c.Request.Headers.Origin.Count>0&&c.Request.Headers.Origin!="https://media.quarevel.com"){await E(403,"Origen no permitido.").ExecuteAsync(c);return;}
  try{await next();}catch(Exception x) when(!c.Response.HasStarted){app.Logger.LogError(x,"{p}",c.Request.Path);c.Response.Clear();c.Response.StatusCode=x is BadHttpRequestException h?h.StatusCode:500;}
  var s=c.Response.StatusCode;if(!c.Response.HasStarted&&s>=400)await E(s,s==404?"No encontrado.":s==405?"Método no permitido.":s<500?"Solicitud no válida.":"Error del servidor.").ExecuteAsync(c);
  app.Logger.LogInformation("{m} {p}{q} {s}",c.Request.Method,c.Request.Path,c.Request.QueryString,s);});
var g=app.MapGroup("/suena");var api=g.MapGroup("/api");
api.MapPost("/entrar",(HttpContext c,JsonElement body)=>{lock(gate){
  var a=accounts.FirstOrDefault(x=>string.Equals(x.Email,S(body,"username").Trim(),StringComparison.OrdinalIgnoreCase));
  if(a==null||a.Password!=S(body,"password"))return E(401,"Correo o contraseña incorrectos.");
  if(a.Token!=null){live.Remove(a.Token);replaced.Add(a.Token);}
  a.Token=Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));live[a.Token]=a;
  c.Response.Cookies.Append("suena_session",a.Token,new CookieOptions{Path="/suena",Secure=true,HttpOnly=true});return J(new{ok=true,name=a.Name});}});
api.MapPost("/salir",(HttpContext c)=>Auth(c,a=>{live.Remove(a.Token);a.Token=null;c.Response.Cookies.Delete("suena_session",new CookieOptions{Path="/suena",Secure=true,HttpOnly=true});return J(new{ok=true});}));
api.MapGet("/historial",(HttpContext c)=>Auth(c,a=>J(new{profile=new{name=a.Name},recent=a.Recent.Take(20).Select(x=>byId[x]).ToArray()})));
api.MapGet("/perfil",(HttpContext c)=>Auth(c,a=>J(new{name=a.Name,email=a.Email})));
api.MapGet("/distribuidor",(HttpContext c)=>Auth(c,a=>J(new{phone=a.Phone??""})));
api.MapGet("/musica/estado",(HttpContext c)=>Auth(c,a=>{var n=Now();return J(new{active=false,expires=0,offline=new{account=Hex(a.Email.ToLowerInvariant(),64),serverNow=n,verifyAt=n+6*3600000L,resetAt=0}});}));
api.MapGet("/musica/favoritos",(HttpContext c)=>Auth(c,a=>J(new{ids=a.Fav.ToArray()})));
api.MapPost("/musica/favoritos",(HttpContext c,JsonElement body)=>Auth(c,a=>{var id=S(body,"id");if(!byId.ContainsKey(id))return E(404,"Canción no encontrada.");
  var saved=body.TryGetProperty("saved",out var v)&&v.ValueKind==JsonValueKind.True;a.Fav.Remove(id);if(saved)a.Fav.Add(id);return J(new{ids=a.Fav.ToArray()});}));
object Lists(Cuenta a)=>new{lists=a.Lists.Select(x=>new{name=x.Key,ids=x.Value}).ToArray()};
api.MapGet("/musica/listas",(HttpContext c)=>Auth(c,a=>J(Lists(a))));
api.MapPost("/musica/listas",(HttpContext c,JsonElement body)=>Auth(c,a=>{var n=S(body,"name").Trim();if(n==""||n.Length>80)return E(400,"Nombre de lista no válido.");a.Lists[n]=Ids(body,"ids");return J(Lists(a));}));
api.MapPost("/musica/escuchado",(HttpContext c,JsonElement body)=>Auth(c,a=>{var id=S(body,"id");if(!byId.ContainsKey(id))return E(404,"Canción no encontrada.");a.Recent.Remove(id);a.Recent.Insert(0,id);if(a.Recent.Count>50)a.Recent.RemoveAt(50);return J(new{ok=true});}));
api.MapGet("/musica/recientes",(HttpContext c)=>Auth(c,a=>J(new{ids=a.Recent.ToArray(),items=a.Recent.Select(x=>byId[x]).ToArray()})));
api.MapGet("/musica/recomendaciones",(HttpContext c)=>Auth(c,a=>c.Request.Query["modulo"]!="musica"?E(400,"Módulo no disponible."):J(new{items=items.Where(x=>!a.Recent.Contains(x.id)&&!a.Fav.Contains(x.id)).OrderBy(x=>Hex(a.Email+x.id,16)).Take(12).ToArray()})));
api.MapPost("/musica/enlace",(HttpContext c)=>Auth(c,a=>E(403,"Necesitas un plan de Música activo.")));
api.MapPost("/reproduccion/enlace",(HttpContext c)=>Auth(c,a=>E(403,"Este alquiler aún no está pagado.")));
g.MapGet("/musica/catalogo.json",()=>J(new{items,updated}));
g.MapGet("/windows/app/version.json",()=>{var(v,d)=Inst();return J(new{available=true,package="SuenaPlayClientes",versionName=v,bytes=d.Length,sha256=Convert.ToHexStringLower(SHA256.HashData(d)),url=$"https://media.quarevel.com/suena/windows/app/suenaplay-clientes-{v}.exe"});});
g.MapGet("/windows/app/suenaplay-clientes-{v}.exe",(string v)=>{var(n,d)=Inst();return v==n?Results.Bytes(d,"application/octet-stream"):E(404,"No encontrado.");});
app.Run();
record Item(string id,string section,string kind,string title,string artist,int duration);
class Cuenta{public string Name{get;set;}public string Email{get;set;}public string Password{get;set;}public string Phone{get;set;}public string Token;public List<string> Fav=[],Recent=[];public Dictionary<string,string[]> Lists=[];}
