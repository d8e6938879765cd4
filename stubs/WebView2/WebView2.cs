/*
 * Plain stand-in for the WebView2 renderer (the control and CoreWebView2), used to run the program
 * off Windows. It renders nothing. Standard input plays the page, one line each: a JSON web message
 * ("{..."), "GET <url> [<range>]", "fullscreen on|off", "close". Standard output shows what the host
 * sends: each PostWebMessageAsJson, and one JSON line per resource request (status, headers, bytes,
 * SHA-256 of the body). Lines are handled one at a time on the UI thread; end of input does nothing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
namespace Microsoft.Web.WebView2.Core{
#pragma warning disable CS0067 // the events a page would cause but this stand-in never raises
public sealed class CoreWebView2{
    internal CoreWebView2(CoreWebView2Environment environment){Environment=environment;}
    readonly List<Regex> filters=new();
    static readonly object gate=new();
    Task navigation=Task.CompletedTask;
    public CoreWebView2Environment Environment{get;}
    public CoreWebView2Settings Settings{get;}=new();
    public bool ContainsFullScreenElement{get;private set;}
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
    public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
    public event EventHandler<object> ContainsFullScreenElementChanged;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
    public void AddWebResourceRequestedFilter(string uri,CoreWebView2WebResourceContext context)=>filters.Add(new Regex("^"+Regex.Escape(uri).Replace("\\*",".*")+"$"));
    public void Navigate(string uri){var e=new CoreWebView2NavigationStartingEventArgs{Uri=uri};NavigationStarting?.Invoke(this,e);if(e.Cancel)Print(new{navigation=uri,cancelled=true});else navigation=Get(uri,null);}
    public void PostWebMessageAsJson(string webMessageAsJson)=>Print(webMessageAsJson);
    internal static void Print(object line){string text=line as string??new JavaScriptSerializer().Serialize(line);lock(gate){Console.Out.WriteLine(text);Console.Out.Flush();}}
    // Runs on the UI thread, after the page's own navigation request has printed its line.
    internal async Task Play(string line,Action close){
        await navigation;
        if(line=="close")close();
        else if(line.StartsWith("{")){if(Settings.IsWebMessageEnabled)WebMessageReceived?.Invoke(this,new(){Source="https://app.suenaplay.invalid/",WebMessageAsJson=line});}
        else if(line=="fullscreen on"||line=="fullscreen off"){ContainsFullScreenElement=line=="fullscreen on";ContainsFullScreenElementChanged?.Invoke(this,null);}
        else if(line.StartsWith("GET ")&&line.Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries) is {Length:2 or 3} p)await Get(p[1],p.Length==3?p[2]:null);
        else Console.Error.WriteLine("WebView2 stand-in: line not understood: "+line);
    }
    async Task Get(string url,string range){
        if(!filters.Exists(f=>f.IsMatch(url))){Print(new{resource=url,status=0,error="no filter matches this url"});return;}
        var e=new CoreWebView2WebResourceRequestedEventArgs();e.Request.Uri=url;if(range!=null)e.Request.Headers.Map["Range"]=range;
        WebResourceRequested?.Invoke(this,e);
        if(e.Deferral!=null)await e.Deferral.Done.Task;
        var r=e.Response;
        if(r==null){Print(new{resource=url,status=0,error="no response was set"});return;}
        Print(await Task.Run(()=>Read(url,r)));
    }
    static object Read(string url,CoreWebView2WebResourceResponse r){
        long n=0;using var sha=SHA256.Create();
        try{
            using(var s=r.Content)if(s!=null){var b=new byte[65536];int k;while((k=s.Read(b,0,b.Length))>0){sha.TransformBlock(b,0,k,null,0);n+=k;}}
            sha.TransformFinalBlock(new byte[0],0,0);
            return new{resource=url,status=r.StatusCode,headers=r.Headers,bytes=n,sha256=BitConverter.ToString(sha.Hash).Replace("-","").ToLowerInvariant()};
        }
        catch(Exception x){return new{resource=url,status=r.StatusCode,headers=r.Headers,bytes=n,error=x.GetType().Name+": "+x.Message};}
    }
}
}
namespace Microsoft.Web.WebView2.WinForms{
public class WebView2:Control{
    public Color DefaultBackgroundColor{get;set;}
    public CoreWebView2 CoreWebView2{get;private set;}
    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment=null){
        if(CoreWebView2==null){CoreWebView2=new CoreWebView2(environment);CreateControl();new Thread(ReadInput){IsBackground=true,Name="WebView2 stand-in input"}.Start();}
        return Task.CompletedTask;
    }
    // Each line is marshalled to the UI thread and finished (a GET until its line is printed)
    // before the next one is read.
    void ReadInput(){
        for(string read;(read=Console.In.ReadLine())!=null;){
            string line=read.Trim();if(line.Length==0)continue;
            var done=new TaskCompletionSource<bool>();
            try{BeginInvoke((Action)(async()=>{
                try{await CoreWebView2.Play(line,()=>FindForm()?.Close());}catch(Exception x){Console.Error.WriteLine(x);}
                done.TrySetResult(true);
            }));}catch{return;}
            done.Task.Wait();
        }
    }
}
}
