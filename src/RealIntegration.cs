/*
 * Runs an end-to-end check of the streaming service against live HTTPS endpoints using credentials
 * read as JSON from standard input. Two Session objects share one temporary folder, so the second
 * can only pass if it restores what the first saved. Each step either continues or throws through
 * Check with a message. Only after every step passes is the success report written to the output
 * path.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.Net.Http;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
static class RealIntegration {
 /// <summary>
 /// Turns any failed condition into an exception, which ends Run and still reaches the folder
 /// cleanup.
 /// </summary>
 static void Check(bool value,string message){if(!value)throw new Exception(message);}
 async public static Task Run(string output) {
  var input=Data.Map(Data.Json.DeserializeObject(Console.In.ReadToEnd()));
  // A GUID-named folder keeps concurrent runs apart; the finally block deletes it only if the
  // prefix and temp-path location still match.
  var root=Path.Combine(Path.GetTempPath(),"SuenaPlayIntegration-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(root);
  try{
   var first=new Session(root);
   var user=Data.Text(input,"username");
   // Rejects any username that is not a demo address ending in the reserved invalid domain.
   Check(user.EndsWith("@example.invalid")&&user.StartsWith("demo-"),"Solo se permite una identidad descartable de ensayo.");
   await first.Api("entrar","POST",new{username=user,password=Data.Text(input,"password")});
   first.State["email"]=user;
   await first.Api("historial","GET",null);
   var status=Data.Map(await first.Api("musica/estado","GET",null));
   Check(first.License(),"La demo no obtuvo licencia.");
   // Expiry must be about 48 hours (172,800,000 ms) ahead, within two minutes; for example,
   // expires = now + 172,850,000 passes with a 50,000 ms gap.
   Check(Math.Abs(Data.Number(status,"expires")-Data.Now-48*3600000d)<120000d,"Duración de demo incorrecta.");
   first.Save();
   // Built on the same root after Save, so Remembered shows whether the stored session was
   // reloaded.
   var second=new Session(root);
   await second.Api("perfil","GET",null);
   Check(second.Remembered&&second.License(),"La sesión no se conserva al volver a abrir.");
   var catalog=Data.Map(await second.Request(Rules.Media,"/musica/catalogo.json","GET",null));var items=Data.Array(catalog["items"]);
   Check(items.Length>100&&items.All(x=>Data.Text(Data.Map(x),"section")=="musica"&&Data.Text(Data.Map(x),"kind")=="audio"),"Catálogo no exclusivo de música.");
   // First throws if this exact id is absent from the catalogue.
   var selected=items.Select(x=>Data.Map(x)).First(x=>Data.Text(x,"id")=="eda2b2c4257b2b0d3e46");var id=Data.Text(selected,"id");
   await second.Api("musica/favoritos","POST",new{id=id,saved=true});
   var favorites=Data.Map(await second.Api("musica/favoritos","GET",null));Check(Data.Array(favorites["ids"]).Select(Convert.ToString).Contains(id),"No se guardó el favorito.");
   var link=Data.Map(await second.Request(Rules.Media,"/api/musica/enlace","POST",new{id=id}));var uri=new Uri(Data.Text(link,"url"));
   Check(uri.GetLeftPart(UriPartial.Authority)==Rules.Media&&uri.AbsolutePath.StartsWith("/suena/"),"Origen de audio inválido.");
   // The audio grant must be exactly 64 lowercase hex characters in the URL fragment.
   var grant=Regex.Match(uri.Fragment,"token=([a-f0-9]{64})");Check(grant.Success,"Falta permiso de audio.");
   await second.Request(Rules.Media,"/api/musica/entrar","POST",new{token=grant.Groups[1].Value});
   // Range 0-65535 is inclusive, so each quality must answer 206 with exactly 65536 bytes.
   foreach(var q in new string[]{"ligera","original"}){using(var req=new HttpRequestMessage(HttpMethod.Get,Rules.Media+"/suena/api/musica/archivo/"+id+"?calidad="+q)){req.Headers.TryAddWithoutValidation("Range","bytes=0-65535");using(var resp=await second.Http.SendAsync(req)){Check(resp.StatusCode==HttpStatusCode.PartialContent,"No respondió el rango de audio "+q);var bytes=await resp.Content.ReadAsByteArrayAsync();Check(bytes.Length==65536,"Rango incompleto.");}}}
   var manifest=Data.Map(await second.Request(Rules.Media,"/windows/app/version.json","GET",null));Check(manifest.ContainsKey("available"),"Falta canal de actualización Windows.");
   File.WriteAllText(output,Data.Json.Serialize(new{ok=true,realHttps=true,firstLoginHours=48,sessionRestored=true,musicOnly=true,favorites=true,lightAudioRange=true,originalAudioRange=true,windowsUpdateChannel=true,realPayment=false}),Encoding.UTF8);
   // Logs out on the server before clearing local state, then disposes both HTTP clients.
   await second.Api("salir","POST",new{});second.Logout();second.Http.Dispose();first.Http.Dispose();
  } finally {if(Path.GetFileName(root).StartsWith("SuenaPlayIntegration-")&&Path.GetFullPath(root).StartsWith(Path.GetFullPath(Path.GetTempPath()),StringComparison.OrdinalIgnoreCase))Directory.Delete(root,true);}
 }
}
