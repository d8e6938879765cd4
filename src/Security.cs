/*
 * Checks and performs the client's server calls, keeps session state encrypted on disk, and
 * decides local rules for offline licence time, download space, player state and byte ranges.
 * Rules holds stateless checks. Data holds the JSON, hashing and DPAPI file helpers. Session owns
 * the cookie container, the HttpClient and the State dictionary that its methods read, change and
 * save. Api checks a route with Rules.Api, sends it through Request, then folds status and history
 * replies into State. License and TrustedNow estimate server time from the last confirmed server
 * clock plus elapsed local time, and Revoke bumps Epoch so that replies to requests started before
 * it are discarded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
internal static class Rules {
  public const string Local="https://app.suenaplay.invalid";
  public const string Public="https://media.quarevel.com";
  public const string Customer="https://media.quarevel.com";
  public const string Media="https://media.quarevel.com";
  public static bool Match(string value,string pattern){return Regex.IsMatch(value??"",pattern);}
  /// <summary>
  /// Accepts only absolute https URLs with no user info whose scheme, host and any non-default
  /// port, as given by GetLeftPart(Authority), exactly equal one of the four constants.
  /// </summary>
  public static bool Trusted(string value){Uri u;return Uri.TryCreate(value,UriKind.Absolute,out u)&&u.Scheme=="https"&&u.UserInfo==""&&new[]{Local,Public,Customer,Media}.Any(x=>u.GetLeftPart(UriPartial.Authority)==x);}
  public static bool External(string value){return false;}
  /// <summary>
  /// The route must equal a listed entry exactly, query string included, so
  /// "musica/recomendaciones" alone is refused; the method comparison is case-sensitive.
  /// </summary>
  public static bool Api(string route,string method){if(!new[]{"GET","POST"}.Contains(method))return false;var get=new[]{"historial","perfil","distribuidor","musica/estado","musica/favoritos","musica/listas","musica/recientes","musica/recomendaciones?modulo=musica"};var post=new[]{"entrar","salir","musica/favoritos","musica/listas","musica/escuchado"};return (method=="GET"?get:post).Contains(route);}
  public static bool MediaPath(string route){return Match(route,@"^/api/musica/(?:archivo|preparar)/[a-f0-9]{20}(?:\?calidad=(?:original|ligera))?$");}
  /// <summary>
  /// The reserve is 2% of the disk, clamped between 256 MiB and 1 GiB, and the margin is 1% of the
  /// download plus 1 MiB. Example: free 10 GiB, total 100 GiB gives a reserve of 1 GiB and 9 GiB
  /// available; an 8 GiB download needs a margin of about 82.9 MiB, and 1 GiB is left, so it fits.
  /// </summary>
  public static bool DownloadFits(long free,long total,long bytes){if(bytes<=0||free<0||total<=0)return false;long reserve=Math.Max(256L*1024*1024,Math.Min(1024L*1024*1024,total/50));long available=free-reserve;long margin=bytes/100+1048576L;return available>0&&bytes<=available&&margin<=available-bytes;}
  /// <summary>
  /// All times are Unix milliseconds. A download goes 15 days (1,296,000,000 ms) after expiry, or
  /// at once if it was created before the reset time; a zero now or expiry never removes it.
  /// </summary>
  public static bool RemoveDownload(long now,double expires,double reset,double created){return now>0&&expires>0&&(now>=expires+15*24*60*60*1000.0||created<reset);}
  /// <summary>
  /// Takes at most 2000 ids and returns a default empty state if the index is out of range or its
  /// id is not in the catalog. Otherwise it keeps only 20-hex-digit catalog ids with the same
  /// section and kind as the current item, and finds the index again with IndexOf in that filtered
  /// list, so it is -1 if the current id fails the pattern. It clamps position to 0..43200, mode to
  /// 0..4 and volume to 0..100; muted is true only for a real boolean true.
  /// </summary>
  public static object Player(Dictionary<string,object> input,Dictionary<string,Dictionary<string,object>> catalog){var ids=Data.Array(input.TryGetValue("ids",out var raw)?raw:null).Select(x=>Convert.ToString(x)).Take(2000).ToArray();var index=(int)Data.Number(input,"index");if(index<0||index>=ids.Length||!catalog.ContainsKey(ids[index]))return new{ids=new string[0],index=-1,position=0,mode=0,volume=80,muted=false};var id=ids[index];var section=Data.Text(catalog[id],"section");var kind=Data.Text(catalog[id],"kind");var valid=ids.Where(x=>Match(x,"^[a-f0-9]{20}$")&&catalog.ContainsKey(x)&&Data.Text(catalog[x],"section")==section&&Data.Text(catalog[x],"kind")==kind).ToArray();var position=Data.Number(input,"position");if(double.IsInfinity(position)||double.IsNaN(position))position=0;return new{ids=valid,index=Array.IndexOf(valid,id),position=Math.Max(0,Math.Min(43200,position)),mode=Math.Max(0,Math.Min(4,(int)Data.Number(input,"mode"))),volume=Math.Max(0,Math.Min(100,(int)Data.Number(input,"volume"))),muted=input.ContainsKey("muted")&&input["muted"] is bool && (bool)input["muted"]};}
  /// <summary>
  /// Turns one "bytes=a-b" header into an inclusive start and end. Example with size 1000: no
  /// header gives 0..999, "bytes=-300" gives 700..999 (a suffix longer than the file starts at 0),
  /// and "bytes=200-5000" clamps to 200..999. Multiple ranges, both parts empty, a start at or past
  /// the size, or end before start all throw ArgumentException.
  /// </summary>
  public static Tuple<long,long> Range(string value,long size){if(size<=0)throw new ArgumentException("Archivo vacío");if(string.IsNullOrEmpty(value))return Tuple.Create(0L,size-1);var m=Regex.Match(value,@"^bytes=(\d*)-(\d*)$");if(!m.Success||m.Groups[1].Value==""&&m.Groups[2].Value=="")throw new ArgumentException("Rango inválido");long start,end;if(m.Groups[1].Value==""){if(!long.TryParse(m.Groups[2].Value,out end)||end<=0)throw new ArgumentException();start=Math.Max(0,size-end);end=size-1;}else{if(!long.TryParse(m.Groups[1].Value,out start))throw new ArgumentException();end=size-1;if(m.Groups[2].Value!=""&&!long.TryParse(m.Groups[2].Value,out end))throw new ArgumentException();end=Math.Min(size-1,end);}if(start<0||start>=size||end<start)throw new ArgumentException("Rango fuera del archivo");return Tuple.Create(start,end);}
}
internal static class Data {
  public static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=32*1024*1024,RecursionLimit=100};
  /// <summary>
  /// Non-object values become an empty dictionary, so callers can look up keys without null checks.
  /// </summary>
  public static Dictionary<string,object> Map(object value){return value as Dictionary<string,object>??new Dictionary<string,object>();}
  public static string Text(Dictionary<string,object> v,string key){object value;return v.TryGetValue(key,out value)&&value!=null?Convert.ToString(value,System.Globalization.CultureInfo.InvariantCulture):"";}
  /// <summary>
  /// Missing, null or unparseable values give 0; invariant culture keeps "." as the decimal point.
  /// </summary>
  public static double Number(Dictionary<string,object> v,string key){double value;return double.TryParse(Text(v,key),System.Globalization.NumberStyles.Any,System.Globalization.CultureInfo.InvariantCulture,out value)?value:0;}
  public static object[] Array(object value){return value as object[]??new object[0];}
  /// <summary>
  /// Gives lowercase hex SHA-256 of the UTF-8 text, used here to build file names.
  /// </summary>
  public static string Hash(string s){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-","").ToLowerInvariant();}
  public static byte[] Bytes(int n){var b=new byte[n];using(var r=RandomNumberGenerator.Create())r.GetBytes(b);return b;}
  public static long Now{get{return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();}}
  /// <summary>
  /// DPAPI entropy: data protected with one purpose string can be unprotected only with the same
  /// string.
  /// </summary>
  public static byte[] Entropy(string s){return Encoding.UTF8.GetBytes("SuenaPlayClientes/v1/"+s);}
  /// <summary>
  /// Encrypts for the current Windows user and writes a .tmp file first, then swaps it in with
  /// File.Replace, or Move on the first write, so a failed write leaves the previous file whole.
  /// </summary>
  public static void Protect(string path,object value){var data=Encoding.UTF8.GetBytes(Json.Serialize(value));var secret=ProtectedData.Protect(data,Entropy("state"),DataProtectionScope.CurrentUser);File.WriteAllBytes(path+".tmp",secret);if(File.Exists(path))File.Replace(path+".tmp",path,null);else File.Move(path+".tmp",path);}
  /// <summary>
  /// Any failure (missing file, another user's data, altered bytes, bad JSON) yields an empty
  /// dictionary, so unreadable state reads as no state.
  /// </summary>
  public static Dictionary<string,object> Read(string path){try{return Map(Json.DeserializeObject(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path),Entropy("state"),DataProtectionScope.CurrentUser))));}catch{return new Dictionary<string,object>();}}
}
/// <summary>
/// SessionInvalid is set only for status 401 with code exactly SESSION_INVALID; other 401s do not
/// make Api revoke.
/// </summary>
internal sealed class ApiFailure:Exception {public readonly int Status;public readonly bool SessionInvalid;public ApiFailure(int status,string message,string code=""):base(message){Status=status;SessionInvalid=status==401&&code=="SESSION_INVALID";}}
internal sealed class Session {
  /// <summary>
  /// Epoch counts revocations, and Request compares it across its awaits. State is the dictionary
  /// saved to sesion.bin.
  /// </summary>
  public readonly string Folder;public HttpClient Http;public CookieContainer Cookies=new CookieContainer();public Dictionary<string,object> State;public int Epoch;
  public string Account{get{return Data.Text(State,"account");}}
  public bool Remembered{get{return Data.Text(State,"name")!=""&&Data.Text(State,"email")!="";}}
  public bool Revoked{get{return State.ContainsKey("revoked")&&Convert.ToBoolean(State["revoked"]);}}
  public Session(string folder){
    Folder=folder;Directory.CreateDirectory(folder);State=Data.Read(Path.Combine(folder,"sesion.bin"));
    // Only cookies whose stored origin is Customer or Media are restored, rebuilt as HttpOnly and
    // Secure under path /suena; a stored expiry of 0 means a session cookie. A malformed entry is
    // skipped by the catch without stopping the loop.
    foreach(var raw in Data.Array(State.ContainsKey("cookies")?State["cookies"]:null)){var c=Data.Map(raw);try{var origin=Data.Text(c,"origin");if(!new[]{Rules.Customer,Rules.Media}.Contains(origin))continue;var cookie=new Cookie(Data.Text(c,"name"),Data.Text(c,"value"),"/suena"){HttpOnly=true,Secure=true};var exp=Data.Number(c,"expires");if(exp>0)cookie.Expires=DateTimeOffset.FromUnixTimeMilliseconds((long)exp).UtcDateTime;Cookies.Add(new Uri(origin+"/suena/"),cookie);}catch{}}
    // Redirects are not followed, so every request stays on the origin Request checked.
    Http=new HttpClient(new HttpClientHandler{CookieContainer=Cookies,AllowAutoRedirect=false,AutomaticDecompression=DecompressionMethods.GZip|DecompressionMethods.Deflate}){Timeout=TimeSpan.FromSeconds(25)};Http.DefaultRequestHeaders.UserAgent.ParseAdd("SuenaPlayWindows/1.0.3");
  }
  /// <summary>
  /// Distinct avoids saving a cookie twice when the origins are the same. Expired cookies are
  /// dropped, and session cookies (Expires is MinValue) are stored as 0, which the constructor
  /// reads as no expiry.
  /// </summary>
  public void Save(){var cookies=new List<object>();foreach(var origin in new[]{Rules.Customer,Rules.Media}.Distinct()){foreach(Cookie c in Cookies.GetCookies(new Uri(origin+"/suena/"))){if(c.Expired)continue;cookies.Add(new{name=c.Name,value=c.Value,origin=origin,expires=c.Expires==DateTime.MinValue?0L:new DateTimeOffset(c.Expires.ToUniversalTime()).ToUnixTimeMilliseconds()});}}State["cookies"]=cookies;Data.Protect(Path.Combine(Folder,"sesion.bin"),State);}
  /// <summary>
  /// Epoch rises first so that in-flight requests drop their replies. Cookies and client are
  /// replaced, while name and email stay in State, so Remembered still holds but Revoked makes
  /// License false.
  /// </summary>
  public void Revoke(){Epoch++;State["revoked"]=true;State["active"]=false;State.Remove("cookies");Cookies=new CookieContainer();Http.Dispose();Http=new HttpClient(new HttpClientHandler{CookieContainer=Cookies,AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(25)};Save();}
  /// <summary>
  /// Revoke saves the revoked state first; Clear then wipes everything and saves an empty map.
  /// </summary>
  public void Logout(){Revoke();State.Clear();Save();}
  public async Task<object> Request(string origin,string path,string method,object payload=null){
    if(!new[]{Rules.Customer,Rules.Media,Rules.Public}.Contains(origin))throw new Exception("Destino inválido.");
    var captured=Epoch;var req=new HttpRequestMessage(new HttpMethod(method),origin+"/suena"+path);
    // A POST always carries a JSON body, "{}" when the payload is null; a GET never does.
    try{req.Headers.Add("Origin",origin);if(method=="POST")req.Content=new StringContent(Data.Json.Serialize(payload??new{}),Encoding.UTF8,"application/json");
      // Reading headers first lets Content-Length be checked before the body is loaded; bodies
      // with no length are checked by character count after reading.
      using(var response=await Http.SendAsync(req,HttpCompletionOption.ResponseHeadersRead)){
        if(response.Content.Headers.ContentLength>32L*1024*1024)throw new Exception("Respuesta demasiado grande.");
        var text=await response.Content.ReadAsStringAsync();
        // If Revoke ran during the awaits, the reply belongs to the old session and is dropped
        // before Save can write its cookies back.
        if(captured!=Epoch)throw new OperationCanceledException("La sesión cambió. Vuelve a intentarlo.");
        if(text.Length>32*1024*1024)throw new Exception("Respuesta demasiado grande.");
        object data;try{data=Data.Json.DeserializeObject(text);}catch{throw new Exception("El servidor no respondió correctamente. Intenta de nuevo.");}
        if(!response.IsSuccessStatusCode){var error=Data.Map(data);throw new ApiFailure((int)response.StatusCode,Data.Text(error,"error")==""?"No se pudo completar la solicitud.":Data.Text(error,"error"),Data.Text(error,"code"));}
        // Saving after each successful reply keeps cookies the server set.
        Save();return data;
      }
    }finally{req.Dispose();}
  }
  public async Task<object> Api(string route,string method,object body=null){
    if(!Rules.Api(route,method))throw new Exception("Operación no disponible.");
    try{
      var data=await Request(Rules.Customer,"/api/"+route,method,body);
      // The account must be 64 lowercase hex digits. Expiry is kept in a per-account file named by
      // the account's hash; when the reply has no positive expiry, the last stored value is reused
      // (0 if none). serverNow and confirmedWall are recorded together as the anchor for License
      // and TrustedNow, and switching from one known account to another drops "personal".
      if(route=="musica/estado"){var response=Data.Map(data);var offline=Data.Map(response.ContainsKey("offline")?response["offline"]:null);var previous=Account;var account=Data.Text(offline,"account");if(!Rules.Match(account,"^[a-f0-9]{64}$"))throw new Exception("No se pudo verificar la autorización de Música.");var licensePath=Path.Combine(Folder,"licencia-"+Data.Hash(account)+".bin");var expires=Data.Number(response,"expires");if(expires>0)Data.Protect(licensePath,new{expires=expires});else expires=Data.Number(Data.Read(licensePath),"expires");State["active"]=response.ContainsKey("active")&&Convert.ToBoolean(response["active"]);State["expires"]=expires;State["account"]=account;State["serverNow"]=Data.Number(offline,"serverNow");State["confirmedWall"]=Data.Now;State["lastWall"]=Data.Now;State["verifyAt"]=Data.Number(offline,"verifyAt");State["resetAt"]=Data.Number(offline,"resetAt");State["revoked"]=false;if(previous!=""&&previous!=Account)State.Remove("personal");Save();}
      // The profile name saved here, together with the email, is what Remembered checks.
      if(route=="historial"){var response=Data.Map(data);State["name"]=Data.Text(Data.Map(response["profile"]),"name");State["history"]=data;State["revoked"]=false;Save();}
      return data;
    }catch(ApiFailure ex){if(ex.SessionInvalid&&route!="entrar"&&route!="registro"&&route!="clave/solicitar")Revoke();throw;}
  }
  /// <summary>
  /// Example: serverNow 1,000,000, confirmedWall 5,000,000, local now 5,060,000 gives an estimate
  /// of 1,060,000, licensed if below expires. A local clock more than 120,000 ms behind the largest
  /// wall time seen returns false. lastWall only moves forward here and is saved on the next Save.
  /// </summary>
  public bool License(){
    if(Revoked||!Remembered||Account==""||!State.ContainsKey("active")||!Convert.ToBoolean(State["active"]))return false;
    double serverNow=Data.Number(State,"serverNow"),confirmed=Data.Number(State,"confirmedWall"),last=Data.Number(State,"lastWall");
    if(serverNow<=0||confirmed<=0||Data.Now+120000<Math.Max(confirmed,last))return false;
    State["lastWall"]=Math.Max(last,Data.Now);
    return serverNow+Math.Max(0,Data.Now-confirmed)<Data.Number(State,"expires");
  }
  /// <summary>
  /// Uses the same estimate as License; returns 0 with no anchor or a clock set back, and leaves
  /// lastWall unchanged.
  /// </summary>
  public long TrustedNow(){double confirmed=Data.Number(State,"confirmedWall"),serverNow=Data.Number(State,"serverNow");if(serverNow<=0||Data.Now+120000<Math.Max(confirmed,Data.Number(State,"lastWall")))return 0;return (long)(serverNow+Math.Max(0,Data.Now-confirmed));}
  /// <summary>
  /// Cache files are named by the hash of the name; an absent or unreadable one reads as an empty
  /// map.
  /// </summary>
  public object Cached(string name){return Data.Read(Path.Combine(Folder,Data.Hash(name)+".bin"));}
  public void Cache(string name,object data){Data.Protect(Path.Combine(Folder,Data.Hash(name)+".bin"),data);}
}
