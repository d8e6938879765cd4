using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// The window tests share the stand-in server and its accounts, and one of them stops it for a while.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the built SuenaPlay.exe as a process, through Mono off Windows.</summary>
static class Client {
  public static string Root => Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
  public static string Exe => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SuenaPlay.exe");
  public static string Last;
  public static Process Start(string arguments, bool input = false, string data = null) {
    bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
    var info = new ProcessStartInfo(windows ? Exe : "mono", (windows ? "" : "\"" + Exe + "\" ") + arguments) { UseShellExecute = false, RedirectStandardInput = input, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetTempPath() };
    // Under Mono the culture follows LANG: a Spanish (Colombia) user, who writes 33,5 for 33.5.
    info.EnvironmentVariables["LANG"] = "es_CO.UTF-8";
    // Under Mono the per-user folder (local application data) follows XDG_DATA_HOME.
    if (data != null) { info.EnvironmentVariables["XDG_DATA_HOME"] = data; info.EnvironmentVariables["LOCALAPPDATA"] = data; }
    return Process.Start(info);
  }
  public static Process Run(string arguments, string stdin = null) {
    var process = Start(arguments, stdin != null);
    if (stdin != null) { process.StandardInput.Write(stdin); process.StandardInput.Close(); }
    var error = process.StandardError.ReadToEndAsync();
    Last = process.StandardOutput.ReadToEnd() + error.Result; process.WaitForExit(120000); return process;
  }
  /// <summary>Runs stubs/start-server.sh with the given argument (empty starts it).</summary>
  public static void Server(string argument) { using (var p = Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(Root, "stubs", "start-server.sh") + "\" " + argument) { UseShellExecute = false })) p.WaitForExit(); }
}

/// <summary>
/// The program with its main window, driven as the page drives it: lines typed to the WebView2
/// stand-in's standard input, and the host's replies and events read from its output.
/// </summary>
sealed class Window : IDisposable {
  readonly Process process; readonly BlockingCollection<string> lines = new BlockingCollection<string>(); int next;
  public readonly string Data = Path.Combine(Path.GetTempPath(), "SuenaPlayWindow-" + Guid.NewGuid().ToString("N"));
  public readonly Dictionary<string, object> Page;
  public Window(string arguments = "") {
    process = Client.Start(arguments, true, Data);
    new Thread(() => { for (string line; (line = process.StandardOutput.ReadLine()) != null;) lines.Add(line); lines.CompleteAdding(); }) { IsBackground = true }.Start();
    Page = Next(m => m.ContainsKey("resource"));
  }
  public void Type(string line) { process.StandardInput.WriteLine(line); process.StandardInput.Flush(); }
  /// <summary>The next output line that passes the check, skipping the others; fails after the time.</summary>
  public string Line(Func<string, bool> match, int seconds = 30) {
    var until = DateTime.UtcNow.AddSeconds(seconds);
    while (lines.TryTake(out var line, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds))) if (match(line)) return line;
    throw new TimeoutException("No llegó la línea esperada.");
  }
  public Dictionary<string, object> Next(Func<Dictionary<string, object>, bool> match, int seconds = 30) {
    Dictionary<string, object> Parse(string line) { try { return global::Data.Map(global::Data.Json.DeserializeObject(line)); } catch { return new Dictionary<string, object>(); } }
    return Parse(Line(line => match(Parse(line)), seconds));
  }
  public Dictionary<string, object> Get(string url, string range = null) { Type("GET " + url + (range == null ? "" : " " + range)); return Next(m => global::Data.Text(m, "resource") == url); }
  /// <summary>Sends one action as the page does and returns the host's reply to it.</summary>
  public Dictionary<string, object> Call(string action, object payload = null) {
    var request = (++next).ToString();
    Type(global::Data.Json.Serialize(new { request, action, payload }));
    return Next(m => global::Data.Text(m, "request") == request);
  }
  public object Result(string action, object payload = null) { var reply = Call(action, payload); Assert.True((bool)reply["ok"], global::Data.Text(reply, "message")); return reply["result"]; }
  public string Refusal(string action, object payload = null) { var reply = Call(action, payload); Assert.False((bool)reply["ok"]); return global::Data.Text(reply, "message"); }
  public bool Exited(int seconds) => process.WaitForExit(seconds * 1000);
  public void Dispose() {
    try { if (!process.HasExited) { Type("close"); if (!process.WaitForExit(10000)) process.Kill(); } } catch { }
    try { Directory.Delete(Data, true); } catch { }
  }
}
