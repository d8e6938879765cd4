/*
 * Runs an end-to-end self-test inside a unique temporary folder. It covers URL and API rules, HTTP
 * byte ranges, encrypted offline audio, licence and session persistence, server status handling
 * through a fake HTTP handler, the saved player queue, cookies and update-manifest validation.
 * Check and Reject count each passing assertion and throw on the first failure, so the summary at
 * output is written only when everything passed. The finally block always attempts to remove the
 * test folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

static class SelfTest {
  /// <summary>
  /// A false condition throws with the label; only passing assertions increment count.
  /// </summary>
  static int count; static void Check(bool value, string message) { if (!value) throw new Exception("Fallo: " + message); count++; }
  /// <summary>
  /// Passes when the action throws any exception, including one from a nested Check, and fails when
  /// it returns normally.
  /// </summary>
  static void Reject(Action action, string message) { try { action(); } catch { count++; return; } throw new Exception("No rechazó: " + message); }
  public static void Run(string output) {
    var folder = Path.Combine(Path.GetTempPath(), "SuenaPlayTest-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(folder);
    try {
      Check(Rules.Trusted("https://media.quarevel.com/api/musica/archivo/abc"), "host de medios");
      // Each of these must be refused: plain HTTP, a lookalike host suffix, user info before the
      // host, a non-default port, and the file and javascript schemes.
      foreach (var item in new[] { "http://quarevel.com", "https://quarevel.com.evil.test/", "https://evil.test@quarevel.com/", "https://quarevel.com:444/", "file:///C:/Windows", "javascript:alert(1)" })
        Check(!Rules.Trusted(item), "rechazo de origen " + item);
      Check(Rules.Api("musica/favoritos", "POST"), "favoritos permitido");
      Check(!Rules.Api("admin/empleados", "POST"), "admin bloqueado");
      Check(!Rules.Api("series/pedido", "POST"), "series fuera");
      Check(!Rules.MediaPath("/api/video/../../privado"), "sin escape de rutas");
      Check(!Rules.External("https://evil.test/?url=https://wa.me"), "enlace externo restringido");
      Check(Rules.DownloadFits(85899345920L, 137438953472L, 12582912L), "espacio disponible sin cuota de biblioteca");
      Check(!Rules.DownloadFits(314572800L, 137438953472L, 1024L), "reserva de almacenamiento");
      // The third case feeds long.MaxValue twice and must still be refused; its label names it the
      // overflow case.
      Check(!Rules.DownloadFits(long.MaxValue, 137438953472L, long.MaxValue), "sin desbordamiento de espacio");
      // Ranges resolve against a length of 100. "bytes=-5" is the last five bytes, 95..99;
      // "bytes=20-" runs to 99; "bytes=5-999" has its end clamped to 99.
      foreach (var item in new[] { Tuple.Create("bytes=2-8", 2L, 8L), Tuple.Create("bytes=-5", 95L, 99L), Tuple.Create("bytes=20-", 20L, 99L), Tuple.Create("bytes=5-999", 5L, 99L) }) {
        var range = Rules.Range(item.Item1, 100); Check(range.Item1 == item.Item2 && range.Item2 == item.Item3, "rangos HTTP");
      }
      // The rejected forms are a start past the end, a zero-length suffix, a reversed range,
      // several ranges, and a missing unit.
      foreach (var range in new[] { "bytes=200-", "bytes=-0", "bytes=5-2", "bytes=1-2,3-4", "none" }) Reject(() => Rules.Range(range, 100), "rango inválido");

      // 210000 plaintext bytes are encrypted with a 32-byte key under the context string
      // "cuenta:cancion". The same file read with a different context string must fail.
      var plain = Data.Bytes(210000); var key = Data.Bytes(32); var file = Path.Combine(folder, "test.enc");
      EncryptedAudio.Write(file, new MemoryStream(plain), key, "cuenta:cancion");
      bool allowed = true;
      using (var audio = new EncryptedAudio(file, key, "cuenta:cancion", plain.Length, () => allowed)) {
        // The offsets sit at or just below multiples of 65536, so the reads start at and cross
        // those boundaries. At 209000 the 1000-byte read ends exactly at 210000.
        foreach (var offset in new[] { 0, 65520, 65536, 131040, 209000 }) {
          audio.Position = offset; var part = new byte[Math.Min(1000, plain.Length - offset)]; var read = audio.Read(part, 0, part.Length);
          Check(read == part.Length && part.SequenceEqual(plain.Skip(offset).Take(read)), "lectura cifrada con salto " + offset);
        }
        // Turning the callback false after successful reads must make the very next Read throw.
        allowed = false; Reject(() => audio.Read(new byte[1], 0, 1), "licencia vencida durante lectura");
      }
      using (var audio = new EncryptedAudio(file, key, "otra-cuenta:cancion", plain.Length, () => true))
        Reject(() => audio.Read(new byte[20], 0, 20), "cuenta equivocada");
      // Flipping one byte at offset 200 of the file must make a read at the start fail rather than
      // return altered audio.
      var altered = File.ReadAllBytes(file); altered[200] ^= 42; File.WriteAllBytes(file, altered);
      using (var audio = new EncryptedAudio(file, key, "cuenta:cancion", plain.Length, () => true))
        Reject(() => audio.Read(new byte[40], 0, 40), "bloque alterado");

      var session = new Session(Path.Combine(folder, "session"));
      session.State["name"] = "Cuenta de prueba"; session.State["email"] = "test@example.invalid";
      session.State["account"] = new string('a', 64); session.State["active"] = true;
      session.State["serverNow"] = Data.Now; session.State["confirmedWall"] = Data.Now;
      session.State["expires"] = Data.Now + 90L * 24 * 3600000; session.State["verifyAt"] = Data.Now + 88L * 24 * 3600000;
      Check(session.License(), "licencia acumulada tres meses");
      session.Save(); var restarted = new Session(session.Folder);
      Check(restarted.Remembered && restarted.License(), "cuenta y licencia tras reinicio");
      session.State["expires"] = Data.Now - 5000; Check(!session.License(), "bloqueo al vencer");
      session.State["expires"] = Data.Now + 30L * 24 * 3600000; Check(session.License(), "renovación devuelve acceso");
      // Setting lastWall 600000 ahead of now simulates a clock that went backwards, which must
      // deny access. It is restored before the revocation check.
      session.State["lastWall"] = Data.Now + 600000; Check(!session.License(), "reloj retrocedido");
      session.State["lastWall"] = Data.Now;
      session.Revoke(); Check(!session.License() && session.Revoked, "revocación bloquea");
      session.Logout(); Check(!session.Remembered, "cierre elimina cuenta recordada");
      // restarted.Folder is the same folder as session's, and the saved file must not contain the
      // e-mail address as UTF-8 text.
      var saved = File.ReadAllBytes(Path.Combine(restarted.Folder, "sesion.bin")); Check(!Encoding.UTF8.GetString(saved).Contains("test@example.invalid"), "manifiesto no guarda identidad en claro");

      var now = Data.Now; var active = now - 5L * 24 * 3600000;
      // The four cases follow their labels: kept on day five, cleaned on day fifteen, nothing
      // deleted when the clock values are 0 and 1, and old keys cleared after a late renewal.
      Check(!Rules.RemoveDownload(now, active, 0, active - 86400000L), "conservación al quinto día");
      Check(Rules.RemoveDownload(now, now - 15L * 24 * 3600000, 0, 1), "limpieza al día quince");
      Check(!Rules.RemoveDownload(0, 1, 0, 1), "no borrar con reloj no verificado");
      Check(Rules.RemoveDownload(now, now + 86400000L, now - 1000L, now - 2000L), "renovación tardía limpia claves antiguas");

      var fixture = new FixtureTransport(); var api = new Session(Path.Combine(folder, "api"));
      // After the swap, every request api makes returns fixture.Json with fixture.Status. Each
      // later Api call therefore sees whatever reply was set just before it.
      api.Http.Dispose(); api.Http = new System.Net.Http.HttpClient(fixture);
      api.State["name"] = "Prueba"; api.State["email"] = "test@example.invalid";
      fixture.Json = Data.Json.Serialize(new { active = true, expires = Data.Now + 90L * 24 * 3600000, offline = new { account = new string('b', 64), serverNow = Data.Now, verifyAt = Data.Now + 88L * 24 * 3600000, resetAt = 0 } });
      api.Api("musica/estado", "GET").GetAwaiter().GetResult();
      var oldExpires = Data.Number(api.State, "expires");
      Check(api.License(), "estado del servidor activa licencia");
      fixture.Json = Data.Json.Serialize(new { active = false, expires = (object)null, offline = new { account = new string('b', 64), serverNow = Data.Now, verifyAt = Data.Now, resetAt = 0 } });
      api.Api("musica/estado", "GET").GetAwaiter().GetResult();
      // An inactive status with null expires must remove access while keeping the expiry stored
      // from the earlier reply.
      Check(!api.License() && Data.Number(api.State, "expires") == oldExpires, "estado vencido conserva fecha para limpiar");
      // A 401 whose body has no code must throw but leave the account unrevoked. Only the 401
      // carrying SESSION_INVALID must revoke and deny the licence.
      fixture.Json = Data.Json.Serialize(new { error = "Conexión no disponible" }); fixture.Status = 401;
      Reject(() => api.Api("perfil", "GET").GetAwaiter().GetResult(), "401 del proxy");
      Check(!api.Revoked, "un proxy no revoca la cuenta guardada");
      fixture.Json = Data.Json.Serialize(new { error = "Sesión sustituida", code = "SESSION_INVALID" }); fixture.Status = 401;
      Reject(() => api.Api("perfil", "GET").GetAwaiter().GetResult(), "401 de sesión sustituida");
      Check(api.Revoked && !api.License(), "401 revoca autorización local");

      var s1 = new string('a', 20); var s2 = new string('b', 20); var i1 = new string('c', 20);
      var catalog = new Dictionary<string, Dictionary<string, object>> {
        {s1, new Dictionary<string, object>{{"section", "musica"}, {"kind", "audio"}}},
        {s2, new Dictionary<string, object>{{"section", "musica"}, {"kind", "audio"}}},
        {i1, new Dictionary<string, object>{{"section", "infantil-audio"}, {"kind", "audio"}}}
      };
      // Rules.Player's result is round-tripped through JSON to get plain maps. From s1, i1, s2 the
      // child-section id i1 is dropped, leaving two ids, while position 80, volume 0 and mode 4
      // survive.
      var ordinary = Data.Map(Data.Json.DeserializeObject(Data.Json.Serialize(Rules.Player(new Dictionary<string, object> { {"ids", new object[] { s1, i1, s2 }}, {"index", 0}, {"position", 80}, {"mode", 4}, {"volume", 0} }, catalog))));
      Check(Data.Array(ordinary["ids"]).Length == 2 && Data.Number(ordinary, "position") == 80, "cola guardada excluye módulo infantil");
      Check(Data.Number(ordinary, "volume") == 0 && Data.Number(ordinary, "mode") == 4, "conserva volumen cero y modo DJ");
      // The queue is cached under one account key plus ":player"; reading another account's key
      // must return an empty map.
      api.Cache(new string('b', 64) + ":player", ordinary);
      var cached = Data.Map(api.Cached(new string('b', 64) + ":player"));
      Check(Data.Array(cached["ids"]).Length == 2, "cola cifrada se recupera tras guardar");
      Check(Data.Map(api.Cached(new string('a', 64) + ":player")).Count == 0, "cola no se comparte entre cuentas");
      // Each path must be refused for both POST and GET.
      foreach (var path in new[] { "registro", "clave/solicitar", "pedido", "compras/crear", "musica/pedido", "musica/recomendaciones?modulo=infantil" })
        Check(!Rules.Api(path, "POST") && !Rules.Api(path, "GET"), "SuenaPlay bloquea función ajena: " + path);
      Check(Rules.MediaPath("/api/musica/archivo/" + s1 + "?calidad=ligera"), "audio ligero permitido");
      Check(!Rules.MediaPath("/api/video/123"), "vídeo bloqueado");
      Check(!Rules.External("https://checkout.wompi.co/"), "sin navegador de compras");
      var cookieSession = new Session(Path.Combine(folder, "cookie-test"));
      // The cookie is scoped to path "/suena". After Save and reload it must still be sent under
      // that path and must not be sent for a request outside it.
      cookieSession.Cookies.Add(new Uri("https://media.quarevel.com/suena/"), new System.Net.Cookie("suena_session", new string('c', 64), "/suena") { Secure = true, HttpOnly = true });
      cookieSession.Save(); var restoredCookies = new Session(cookieSession.Folder);
      Check(restoredCookies.Cookies.GetCookies(new Uri("https://media.quarevel.com/suena/api/perfil"))["suena_session"] != null, "cookie de ruta SuenaPlay restaurada");
      Check(restoredCookies.Cookies.GetCookies(new Uri("https://media.quarevel.com/api/perfil"))["suena_session"] == null, "cookie no se envía a VelleLor");
      var update = new Dictionary<string, object> { {"package", "SuenaPlayClientes"}, {"versionName", "1.0.1"}, {"sha256", new string('a', 64)}, {"bytes", 2048}, {"url", "https://media.quarevel.com/suena/windows/app/suenaplay-clientes-1.0.1.exe"} };
      Check(ClientUpdater.Valid(update), "canal propio de actualización");
      update["package"] = "SuenaPlayPanel"; Check(!ClientUpdater.Valid(update), "no instala panel en reproductor");
      // Uri normalizes "../", so this URL's AbsolutePath becomes "/suena/windows/archivo.exe" and
      // fails Valid's exact path match.
      update["package"] = "SuenaPlayClientes"; update["url"] = "https://media.quarevel.com/suena/windows/app/../archivo.exe";
      Check(!ClientUpdater.Valid(update), "ruta de actualización estricta");
      // Reached only if no Check or Reject threw; count is the number of assertions that passed.
      File.WriteAllText(output, "OK · " + count + " comprobaciones: orígenes, permisos, rangos, cifrado, saltos, manipulación, cuenta, licencia, reinicio, revocación, cookies, actualizador y cola.\r\n", Encoding.UTF8);
    } finally {
      var full = Path.GetFullPath(folder);
      // Deletion happens only when the resolved folder lies under the temp directory and keeps the
      // test prefix. Any other path is left untouched.
      if (full.StartsWith(Path.GetFullPath(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase) && Path.GetFileName(full).StartsWith("SuenaPlayTest-")) {
        foreach (var item in Directory.GetFiles(full, "*", SearchOption.AllDirectories)) File.Delete(item);
        // Files go first, then directories in order of longest path first. A child's path is
        // always longer than its parent's, so each directory is empty when the non-recursive
        // Delete reaches it.
        foreach (var item in Directory.GetDirectories(full, "*", SearchOption.AllDirectories).OrderByDescending(x => x.Length)) Directory.Delete(item);
        Directory.Delete(full);
      }
    }
  }
}

/// <summary>
/// Test HTTP handler that ignores the request and answers every call with the current Json body and
/// Status code. Both are public fields, so a test can change the reply between calls.
/// </summary>
sealed class FixtureTransport : System.Net.Http.HttpMessageHandler {
  public string Json = "{}"; public int Status = 200;
  protected override System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage> SendAsync(System.Net.Http.HttpRequestMessage request, System.Threading.CancellationToken token) {
    var response = new System.Net.Http.HttpResponseMessage((System.Net.HttpStatusCode)Status) { Content = new System.Net.Http.StringContent(Json, Encoding.UTF8, "application/json") };
    return System.Threading.Tasks.Task.FromResult(response);
  }
}
