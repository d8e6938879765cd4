/*
 * Tests that drive the running program through a Window helper, checking what each action returns
 * or the message it refuses with. Result sends an action with an optional payload and returns its
 * value, while Refusal returns the refusal message instead. Type sends a raw line without waiting,
 * and Next or Line then wait for a matching message or output line. Most tests need ready then
 * login first, which SignedIn does. xdotool presses keys and reads window sizes, and the offline
 * test stops the server and calls Client.Server again in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

// Each test starts the program with its window (under the display) and the stand-in server running.
public class WindowTests {
  /// <summary>
  /// Song is a catalog id used by the favorite, play and download checks, and App is the origin
  /// that pages and scripts are requested from.
  /// </summary>
  const string Song = "eda2b2c4257b2b0d3e46", App = "https://app.suenaplay.invalid";
  static Dictionary<string, object> Map(object value) => Data.Map(value);
  /// <summary>
  /// ready has to come before login. The window is returned open, so the caller's using statement
  /// disposes it.
  /// </summary>
  static Window SignedIn(string email = "ana@example.invalid", string password = "ana-clave-2024") {
    var window = new Window(); window.Result("ready"); window.Result("login", new { email, password }); return window;
  }

  [Fact]
  public void ServesThePageFromResourcesAndNothingElse() {
    using (var window = new Window()) {
      Assert.Equal(200, window.Page["status"]); Assert.Contains("Content-Type: text/html", Data.Text(window.Page, "headers")); Assert.True((int)window.Page["bytes"] > 0);
      var script = window.Get(App + "/suena.js");
      Assert.Equal(200, script["status"]); Assert.Contains("Content-Type: text/javascript", Data.Text(script, "headers"));
      // A source map is not among the resources and gets 404, while the page and script above get
      // 200.
      Assert.Equal(404, window.Get(App + "/app.js.map")["status"]);
    }
  }

  [Fact]
  public void LoginShowsTheServersRefusalThenTheAccountAndLogoutForgetsIt() {
    using (var window = new Window()) {
      Assert.Equal(false, Map(Map(window.Result("ready"))["state"])["remembered"]);
      // A wrong password is refused with the server's message, and the right one then logs in.
      Assert.Equal("Correo o contraseña incorrectos.", window.Refusal("login", new { email = "ana@example.invalid", password = "mala" }));
      var state = Map(window.Result("login", new { email = "ana@example.invalid", password = "ana-clave-2024" }));
      // This account cannot play, and the play and download refusals further down depend on that.
      Assert.Equal(true, state["remembered"]); Assert.Equal("Ana Pérez", state["name"]); Assert.Equal(false, state["canPlay"]);
      window.Result("logout");
      Assert.Equal(false, Map(window.Result("state"))["remembered"]);
    }
  }

  [Fact]
  public void CatalogAndApiAnswerFromTheCacheWhenTheServerIsGone() {
    using (var window = SignedIn()) {
      // The online catalog is kept so its item count can be compared with the cached copy later.
      var online = Map(window.Result("catalog"));
      Assert.Equal(true, online["online"]); Assert.True(Data.Array(online["items"]).Length > 100);
      Assert.Equal(30, Data.Array(Map(window.Result("highlights"))["items"]).Length);
      // Saving Song as a favorite while online puts it in the GET reply, which is then served from
      // the cache after the server stops.
      window.Result("api", new { route = "musica/favoritos", method = "POST", body = new { id = Song, saved = true } });
      Assert.Contains(Song, Data.Array(Map(window.Result("api", new { route = "musica/favoritos", method = "GET" }))["ids"]));
      Assert.Equal("Operación no disponible.", window.Refusal("api", new { route = "musica/pedido", method = "GET" }));
      Client.Server("stop");
      try {
        var offline = Map(window.Result("catalog"));
        // With the server stopped, catalog reports online false but returns as many items as
        // before.
        Assert.Equal(false, offline["online"]); Assert.Equal(Data.Array(online["items"]).Length, Data.Array(offline["items"]).Length);
        var favorites = Map(window.Result("api", new { route = "musica/favoritos", method = "GET" }));
        // A cached GET is marked _offline, but a POST has no cached answer and fails with a
        // connection message.
        Assert.Equal(true, favorites["_offline"]); Assert.Contains(Song, Data.Array(favorites["ids"]));
        Assert.StartsWith("No se pudo conectar", window.Refusal("api", new { route = "musica/favoritos", method = "POST", body = new { id = Song, saved = false } }));
      } finally { Client.Server(""); }
    }
  }

  [Fact]
  public void PlayerStateIsKeptPerAccountAndShownByState() {
    using (var window = SignedIn()) {
      var ids = Data.Array(Map(window.Result("catalog"))["items"]).Take(2).Select(x => Data.Text(Map(x), "id")).ToArray();
      // index 2 points at ids[1] in the sent list. The invalid id is dropped, which leaves two ids
      // and moves the index to 1.
      window.Result("playerState", new { ids = new[] { ids[0], "no-es-un-id", ids[1] }, index = 2, position = 33.5, mode = 4, volume = 0 });
      var player = Map(Map(window.Result("state"))["player"]);
      // The position comes back as a decimal, so the expected value is 33.5m.
      Assert.Equal(ids, Data.Array(player["ids"]).Cast<string>().ToArray()); Assert.Equal(1, player["index"]); Assert.Equal(4, player["mode"]); Assert.Equal(33.5m, player["position"]);
    }
  }

  [Fact]
  public void PlayAndDownloadStopAtTheLicenceAndUnknownStreamsAreRefused() {
    using (var window = SignedIn()) {
      window.Result("catalog");
      Assert.Equal("Necesitas un plan de Música activo.", window.Refusal("play", new { id = Song }));
      Assert.Equal("Necesitas un plan de Música activo.", window.Refusal("download", new { id = Song }));
      // An id in the right form that is not in the catalog is refused as unavailable.
      Assert.Equal("Canción no disponible.", window.Refusal("play", new { id = "0000000000000000000a" }));
      // A raw stream request for an unknown 32-hex id produces a playbackError message and a
      // resource reply with status 401.
      window.Type("GET " + App + "/stream/0123456789abcdef0123456789abcdef bytes=0-99");
      Assert.Equal("Sesión no disponible.", Data.Text(window.Next(m => Data.Text(m, "type") == "playbackError"), "message"));
      Assert.Equal(401, window.Next(m => m.ContainsKey("resource"))["status"]);
      window.Result("removeDownload", new { id = Song });
      Assert.Equal(Array.Empty<object>(), Data.Array(Map(window.Result("state"))["downloads"]));
    }
  }

  [Fact]
  public void DistributorAndRentalRefusals() {
    using (var window = SignedIn()) {
      Assert.Equal("Tu distribuidor aún no registró un celular.", window.Refusal("contactDistributor"));
      Assert.Equal("Este alquiler aún no está pagado.", window.Refusal("movie", new { code = "123" }));
      // A code holding a path segment is refused as an unavailable movie, not as an unpaid rental.
      Assert.Equal("Película no disponible.", window.Refusal("movie", new { code = "../1" }));
    }
  }

  [Fact]
  public void UpdateIsOfferedThenInstalledAfterTheConfirmation() {
    using (var window = SignedIn()) {
      // With install false, update only reports that an update exists.
      Assert.Equal(true, Map(window.Result("update", new { install = false }))["available"]);
      // The request is typed raw so the test does not block waiting for a reply while the
      // confirmation box is open.
      window.Type(Data.Json.Serialize(new { request = "90", action = "update", payload = new { install = true } }));
      // The confirmation box takes the keyboard focus; Return presses its OK button.
      for (int i = 0; i < 20 && !window.Exited(1); i++) Process.Start("xdotool", "key Return").WaitForExit();
      // The installer's output line appears, and the program then has to exit within 10.
      window.Line(line => line.Contains("Instalador de SuenaPlay"));
      Assert.True(window.Exited(10));
    }
  }

  [Fact]
  public async Task ALoginElsewhereRevokesTheSessionOnTheNextCheck() {
    using (var window = SignedIn()) {
      // Logging into the same account from a separate client makes the program's next session
      // check send revoked and forget the login.
      using (var http = new HttpClient())
        (await http.PostAsync("https://media.quarevel.com/suena/api/entrar", new StringContent(Data.Json.Serialize(new { username = "ana@example.invalid", password = "ana-clave-2024" }), Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
      window.Next(m => Data.Text(m, "type") == "revoked", 20);
      Assert.Equal(false, Map(window.Result("state"))["remembered"]);
    }
  }

  [Fact]
  public void PageFullScreenFillsTheScreenAndLeavingItRestoresTheWindow() {
    // X runs xdotool with the given arguments and returns its trimmed standard output.
    string X(string arguments) { using (var p = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true })) return p.StandardOutput.ReadToEnd().Trim(); }
    // Size reads the WxH geometry of the window whose name is exactly SuenaPlay.
    string Size() => Regex.Match(X("search --name ^SuenaPlay$ getwindowgeometry"), @"Geometry: (\S+)").Groups[1].Value;
    using (var window = new Window()) {
      window.Result("ready"); var normal = Size();
      // The stand-in handles lines in order, so the reply to state comes after the switch.
      window.Type("fullscreen on"); window.Result("state");
      // getdisplaygeometry prints width and height separated by a space, so the space is replaced
      // to match the WxH form.
      Assert.Equal(X("getdisplaygeometry").Replace(' ', 'x'), Size());
      window.Type("fullscreen off"); window.Result("state");
      Assert.Equal(normal, Size());
    }
  }

  [Fact]
  public void PreviewAndTheOtherActionsRefuseWhatTheyMust() {
    // In preview mode, login, api and download are refused with their own messages.
    using (var window = new Window("--preview")) {
      Assert.Equal(true, Map(window.Result("ready"))["preview"]);
      Assert.Equal("Esta vista no inicia sesión en una cuenta real.", window.Refusal("login", new { email = "ana@example.invalid", password = "ana-clave-2024" }));
      Assert.Equal("La vista de diseño no modifica cuentas ni pedidos.", window.Refusal("api", new { route = "perfil", method = "GET" }));
      Assert.Equal("La vista de diseño no descarga canciones.", window.Refusal("download", new { id = Song }));
      // Each listed action gets the same refusal, while an unknown action name gets a different
      // message.
      foreach (var action in new[] { "register", "recover", "movieFile", "tracks", "subtitle", "receipt" }) Assert.Equal("Operación no disponible en SuenaPlay.", window.Refusal(action));
      Assert.Equal("Acción no disponible.", window.Refusal("borrarTodo"));
      // movies returns an empty list in preview.
      Assert.Empty(Data.Array(window.Result("movies")));
    }
  }
}
