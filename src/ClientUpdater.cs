/*
 * Fetches the update manifest, validates it and compares its version with the running assembly.
 * When asked to install and the user confirms, it streams the installer to a uniquely named
 * temporary file. The file must match the manifest's byte count and SHA-256 before it is started
 * through the shell and the window closes. Any failure after the path is chosen deletes the file
 * and rethrows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

static class ClientUpdater {
  /// <summary>
  /// Every condition must hold: the exact package name, a parseable version, a lowercase
  /// 64-character hex hash, and a size from 1024 bytes to 50 MiB. The URL must be HTTPS on the one
  /// host and default port, with no user info, query or fragment, and its path must embed
  /// version.ToString(). For example, "01.0.1" parses as 1.0.1, so only a path containing "1.0.1"
  /// matches.
  /// </summary>
  public static bool Valid(Dictionary<string, object> m) {
    Uri link; Version version;
    long bytes = (long)Data.Number(m, "bytes");
    return Data.Text(m, "package") == "SuenaPlayClientes" &&
      Version.TryParse(Data.Text(m, "versionName"), out version) &&
      Rules.Match(Data.Text(m, "sha256"), @"^[a-f0-9]{64}$") && bytes >= 1024 && bytes <= 50 * 1024 * 1024L &&
      Uri.TryCreate(Data.Text(m, "url"), UriKind.Absolute, out link) && link.Scheme == Uri.UriSchemeHttps &&
      link.Host == "media.quarevel.com" && link.IsDefaultPort &&
      link.UserInfo == "" && link.Query == "" && link.Fragment == "" &&
      link.AbsolutePath == "/suena/windows/app/suenaplay-clientes-" + version + ".exe";
  }

  public static async Task<object> Check(Session session, Form window, bool install) {
    var m = Data.Map(await session.Request(Rules.Media, "/windows/app/version.json", "GET"));
    // A missing or non-boolean "available" means no update, not an error.
    if (!m.ContainsKey("available") || !(m["available"] is bool) || !((bool)m["available"])) return new { available = false };
    if (!Valid(m)) throw new IOException("La actualización no es válida.");
    var version = Version.Parse(Data.Text(m, "versionName"));
    if (version <= Assembly.GetExecutingAssembly().GetName().Version) return new { available = false };
    if (!install) return new { available = true };
    if (MessageBox.Show(window, "¿Instalar la actualización? Se conservarán tu sesión y descargas.", "SuenaPlay", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
      return new { cancelled = true };
    long expected = (long)Data.Number(m, "bytes");
    var path = Path.Combine(Path.GetTempPath(), "SuenaPlay-" + Guid.NewGuid().ToString("N") + ".exe");
    try {
      using (var response = await session.Http.GetAsync(Data.Text(m, "url"), HttpCompletionOption.ResponseHeadersRead)) {
        response.EnsureSuccessStatusCode();
        // A declared Content-Length that differs from the manifest aborts before anything is
        // written. When the header is absent, the byte count below does the check.
        if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value != expected)
          throw new IOException("Descarga incompleta.");
        using (var input = await response.Content.ReadAsStreamAsync())
        using (var output = File.Create(path)) {
          var buffer = new byte[65536]; long total = 0; int read;
          while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0) {
            total += read;
            if (total > expected) throw new IOException("La descarga no es válida.");
            await output.WriteAsync(buffer, 0, read);
          }
          if (total != expected) throw new IOException("Descarga incompleta.");
        }
      }
      // The hash is computed after the write stream's using block has closed the file, so the
      // whole written file is compared. The comparison uses lowercase hex, the form Valid
      // requires.
      using (var hash = SHA256.Create())
      using (var input = File.OpenRead(path))
        if (BitConverter.ToString(hash.ComputeHash(input)).Replace("-", "").ToLowerInvariant() != Data.Text(m, "sha256"))
          throw new IOException("La descarga no pasó la verificación.");
      var info = new ProcessStartInfo(path) { UseShellExecute = true };
      Process.Start(info);
      window.Close();
      return new { ok = true };
    } catch { if (File.Exists(path)) File.Delete(path); throw; }
  }
}
