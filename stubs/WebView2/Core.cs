/*
 * Plain stand-in for the WebView2 renderer (Microsoft.Web.WebView2.Core), used to run the program
 * off Windows. It renders nothing: the WinForms control plays the page from standard input and
 * prints what the host sends. Only the members the client calls exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
namespace Microsoft.Web.WebView2.Core{
public enum CoreWebView2PermissionState{Deny}
/// <summary>
/// Only All exists here, unlike WebView2, which also names each resource kind such as Document,
/// Image and Media.
/// </summary>
public enum CoreWebView2WebResourceContext{All}
public sealed class CoreWebView2Environment{
    /// <summary>
    /// Both folders are ignored and this always succeeds, unlike WebView2, which throws when no
    /// runtime is installed.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder=null,string userDataFolder=null)=>Task.FromResult(new CoreWebView2Environment());
    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content,int statusCode,string reasonPhrase,string headers)=>new(){Content=content,StatusCode=statusCode,ReasonPhrase=reasonPhrase,Headers=headers};
}
/// <summary>
/// These are internal fields here, unlike WebView2's public properties, whose Headers is a header
/// collection rather than a string.
/// </summary>
public sealed class CoreWebView2WebResourceResponse{internal Stream Content;internal int StatusCode;internal string ReasonPhrase,Headers;}
public sealed class CoreWebView2Settings{
    public bool AreDevToolsEnabled{get;set;}public bool AreDefaultContextMenusEnabled{get;set;}public bool AreBrowserAcceleratorKeysEnabled{get;set;}
    public bool IsPasswordAutosaveEnabled{get;set;}public bool IsGeneralAutofillEnabled{get;set;}public bool IsStatusBarEnabled{get;set;}public bool IsWebMessageEnabled{get;set;}=true;
}
public sealed class CoreWebView2Deferral{internal readonly TaskCompletionSource<bool> Done=new();public void Complete()=>Done.TrySetResult(true);}
public sealed class CoreWebView2HttpRequestHeaders{
    internal readonly Dictionary<string,string> Map=new(StringComparer.OrdinalIgnoreCase);
    public bool Contains(string name)=>Map.ContainsKey(name);
    public string GetHeader(string name)=>Map[name];
}
public sealed class CoreWebView2WebResourceRequest{public string Uri{get;internal set;}public CoreWebView2HttpRequestHeaders Headers{get;}=new();}
public sealed class CoreWebView2WebResourceRequestedEventArgs:EventArgs{
    internal CoreWebView2Deferral Deferral;
    public CoreWebView2WebResourceRequest Request{get;}=new();
    public CoreWebView2WebResourceResponse Response{get;set;}
    public CoreWebView2Deferral GetDeferral()=>Deferral??=new();
}
public sealed class CoreWebView2NavigationStartingEventArgs:EventArgs{public string Uri{get;internal set;}public bool Cancel{get;set;}}
public sealed class CoreWebView2NewWindowRequestedEventArgs:EventArgs{public bool Handled{get;set;}}
public sealed class CoreWebView2PermissionRequestedEventArgs:EventArgs{public CoreWebView2PermissionState State{get;set;}}
public sealed class CoreWebView2DownloadStartingEventArgs:EventArgs{public bool Cancel{get;set;}}
public sealed class CoreWebView2WebMessageReceivedEventArgs:EventArgs{public string Source{get;internal set;}public string WebMessageAsJson{get;internal set;}}
}
