/*
 * Hosts the web interface in a WebView2 control, serving the bundled page files from embedded
 * resources under a single app origin and refusing navigation anywhere else. The page drives the
 * host with JSON web messages handled by Command, which dispatches to catalog, playback, download
 * and account work and answers with the page's request number. The host pushes events such as
 * license state, download progress and revocation through Send, which stays silent until the page
 * reports ready. Playback URLs are random per-run keys in the streams map, and Resource resolves
 * each one either to a locally encrypted file or to a proxied media request. A generation counter
 * is bumped on login, logout and revocation, so in-flight playback, preparation and downloads can
 * detect that the session changed and stop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// Shared fields such as streams, tracks, downloads and generation are read and written by event
/// handlers and async continuations without locks; the only explicit background work is the
/// encryption task in Download, whose progress callback posts back to the form with BeginInvoke.
/// </summary>
internal sealed class ClientWindow : Form{
    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window,int attribute,ref int value,int size);
    /// <summary>
    /// Runs after base so Handle is valid; the variables named dark and corners are passed to the
    /// window manager, the returned status codes are ignored, and any exception from the native
    /// call is swallowed so the window still opens with its default frame.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e){
        base.OnHandleCreated(e);
        try{
            int dark=1;
            DwmSetWindowAttribute(Handle,20,ref dark,4);
            DwmSetWindowAttribute(Handle,19,ref dark,4);
            int corners=2;
            DwmSetWindowAttribute(Handle,33,ref corners,4);
        }catch{}
    }
    /// <summary>
    /// Design view: uses a throwaway temp folder and refuses every account, playback and download
    /// action.
    /// </summary>
    readonly bool preview;
    /// <summary>
    /// Root for the browser profile, session data, per-account download index and encrypted audio
    /// files.
    /// </summary>
    readonly string folder;
    readonly Session session;
    WebView2 view=null!;
    /// <summary>
    /// Set only when the page sends the ready action and never cleared; Send and the timer do
    /// nothing before it.
    /// </summary>
    bool ready;
    bool closing;
    /// <summary>
    /// Allows one download at a time; Download resets it in its finally block.
    /// </summary>
    bool downloading;
    bool fullScreen;
    /// <summary>
    /// Captured as owner by streaming, preparation and download work and compared again after
    /// awaits, so results that belong to an earlier session are dropped.
    /// </summary>
    int generation;
    /// <summary>
    /// These three are captured on entering full screen and restored on leaving it.
    /// </summary>
    FormBorderStyle savedBorder;
    FormWindowState savedWindow;
    Rectangle savedBounds;
    NotifyIcon tray=null!;
    System.Windows.Forms.Timer timer=null!;
    /// <summary>
    /// Maps random 32-hex keys to a media path or an "offline:"-prefixed track id; cleared on every
    /// session change and whenever it grows past 500 entries.
    /// </summary>
    readonly Dictionary<string,string> streams=new();
    /// <summary>
    /// Catalog items keyed by 20-hex id and rebuilt by Catalog; Play and Download accept only ids
    /// found here.
    /// </summary>
    readonly Dictionary<string,Dictionary<string,object?>> tracks=new();
    Bitmap? preparedReceipt;
    /// <summary>
    /// Index of downloaded ids to their seed, byte size, creation time and title, belonging to
    /// downloadsAccount and loaded lazily by LoadDownloads.
    /// </summary>
    Dictionary<string,object?> downloads=new();
    string downloadsAccount="";
    /// <summary>
    /// Keeps timer ticks from starting a second CheckSession while one is still awaiting.
    /// </summary>
    bool checking;
    /// <summary>
    /// A normal run uses a fixed folder under local application data, while preview gets a new
    /// GUID-named temp folder and so never sees saved sessions or downloads. Sizes are clamped to
    /// the working area: on a 1366x728 area the minimum is 680x500 and the start size is 1366x728.
    /// The browser starts on Shown, once the handle exists, and closing saves the session before
    /// disposing the tray icon.
    /// </summary>
    public ClientWindow(bool preview)
    {this.preview=preview;folder=preview?Path.Combine(Path.GetTempPath(),"SuenaPlayPreview-"+Guid.NewGuid().ToString("N")):Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SuenaPlayClientes");session=new Session(folder);Text=preview?"SuenaPlay · Vista de diseño":"SuenaPlay";AutoScaleMode=AutoScaleMode.Dpi;Rectangle area=Screen.PrimaryScreen!.WorkingArea;MinimumSize=new Size(Math.Min(680,area.Width),Math.Min(500,area.Height));Size=new Size(Math.Min(1380,area.Width),Math.Min(900,area.Height));StartPosition=FormStartPosition.CenterScreen;BackColor=Color.FromArgb(10,15,13);Icon=AppIcon();Shown+=async(_,_)=>await Start();FormClosing+=(_,_)=>{closing=true;session.Save();tray?.Dispose();preparedReceipt?.Dispose();};}
    /// <summary>
    /// A missing resource gives a null stream, which the Icon constructor rejects, so any load
    /// failure falls back to the generic application icon.
    /// </summary>
    public static Icon AppIcon()
    {try{return new Icon(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("SuenaPlay.ico")!);}catch{return SystemIcons.Application;}}
    /// <summary>
    /// The browser profile lives in a Navegador subfolder. Navigation is cancelled unless the URI's
    /// scheme and authority exactly match the app origin, new windows are marked handled so none
    /// open, and permissions and downloads are refused. The request filter sends every request to
    /// that origin through Resource, so the page and its streams are answered by the host.
    /// </summary>
    async Task Start()
    {view=new WebView2{Dock=DockStyle.Fill,DefaultBackgroundColor=BackColor};Controls.Add(view);try{var env=await CoreWebView2Environment.CreateAsync(null,Path.Combine(folder,"Navegador"));await view.EnsureCoreWebView2Async(env);view.CoreWebView2.Settings.AreDevToolsEnabled=false;view.CoreWebView2.Settings.AreDefaultContextMenusEnabled=false;view.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled=false;view.CoreWebView2.Settings.IsPasswordAutosaveEnabled=false;view.CoreWebView2.Settings.IsGeneralAutofillEnabled=false;view.CoreWebView2.Settings.IsStatusBarEnabled=false;view.CoreWebView2.Settings.IsWebMessageEnabled=true;view.CoreWebView2.NavigationStarting+=(_,e)=>{if(!Uri.TryCreate(e.Uri,UriKind.Absolute,out Uri? u)||u.GetLeftPart(UriPartial.Authority)!=Rules.Local)e.Cancel=true;};view.CoreWebView2.NewWindowRequested+=(_,e)=>e.Handled=true;view.CoreWebView2.PermissionRequested+=(_,e)=>e.State=CoreWebView2PermissionState.Deny;view.CoreWebView2.DownloadStarting+=(_,e)=>e.Cancel=true;view.CoreWebView2.ContainsFullScreenElementChanged+=(_,_)=>SetFullScreen(view.CoreWebView2.ContainsFullScreenElement);view.CoreWebView2.WebMessageReceived+=Command;view.CoreWebView2.AddWebResourceRequestedFilter(Rules.Local+"/*",CoreWebView2WebResourceContext.All);view.CoreWebView2.WebResourceRequested+=Resource;view.CoreWebView2.Navigate(Rules.Local+"/");
        // Each tray item posts a control message, so it does nothing until the page is ready.
        // Every 5000 ms the timer re-sends license state for a remembered live session and stores
        // lastWall as the larger of the stored value and the current time, so that value only
        // moves forward; CheckSession runs on every tick and applies its own guards.
        tray=new NotifyIcon{Icon=Icon,Text="SuenaPlay",Visible=true};ContextMenuStrip menu=new();menu.Items.Add("Abrir SuenaPlay",null,(_,_)=>Restore());menu.Items.Add("Reproducir / Pausa",null,(_,_)=>Send(new{type="control",action="toggle"}));menu.Items.Add("Anterior",null,(_,_)=>Send(new{type="control",action="previous"}));menu.Items.Add("Siguiente",null,(_,_)=>Send(new{type="control",action="next"}));menu.Items.Add("Cambiar modo",null,(_,_)=>Send(new{type="control",action="mode"}));menu.Items.Add("Salir",null,(_,_)=>Close());tray.ContextMenuStrip=menu;tray.DoubleClick+=(_,_)=>Restore();timer=new System.Windows.Forms.Timer{Interval=5000};timer.Tick+=async(_,_)=>{if(ready&&!preview&&session.Remembered&&!session.Revoked){Send(new{type="license",value=session.License()});session.State["lastWall"]=Math.Max(Data.Number(session.State,"lastWall"),Data.Now);session.Save();}await CheckSession();};timer.Start();}
        catch{Controls.Clear();FlowLayoutPanel p=new(){Dock=DockStyle.Fill,Padding=new Padding(50),FlowDirection=FlowDirection.TopDown};p.Controls.Add(new Label{Text="SuenaPlay necesita Microsoft Edge WebView2.\nInstálalo desde Microsoft y vuelve a abrir el programa.",ForeColor=Color.White,AutoSize=true,Font=new Font("Segoe UI",14)});Button b=new(){Text="Abrir descarga oficial de Microsoft",AutoSize=true};b.Click+=(_,_)=>OpenExternal("https://developer.microsoft.com/microsoft-edge/webview2/");p.Controls.Add(b);Controls.Add(p);}
    }
    /// <summary>
    /// Show comes first so a hidden window reappears before it leaves the minimized state.
    /// </summary>
    void Restore(){Show();WindowState=FormWindowState.Normal;Activate();}
    void SetFullScreen(bool value)
    {
        // Repeated notifications with the same value return here, so the saved bounds are never
        // overwritten by the full-screen ones.
        if(value==fullScreen)return;
        fullScreen=value;
        if(value)
        {
            savedBorder=FormBorderStyle;
            savedWindow=WindowState;
            savedBounds=Bounds;
            // Switching to Normal first lets the screen-sized Bounds apply directly instead of
            // being kept as the restore size of a maximized window.
            WindowState=FormWindowState.Normal;
            FormBorderStyle=FormBorderStyle.None;
            Bounds=Screen.FromControl(this).Bounds;
        }
        else
        {
            // Border, then bounds, then state: a window that was maximized goes back to maximized
            // with its earlier normal bounds as the restore size.
            FormBorderStyle=savedBorder;
            Bounds=savedBounds;
            WindowState=savedWindow;
        }
    }
    protected override void WndProc(ref Message m)
    {
        if(m.Msg==0x319)
        {
            // The command sits in the high word of LParam, masked to 11 bits; for example, an
            // LParam of 0x000E0000 gives 0xE, which maps to toggle.
            int command=(int)m.LParam>>16&0x7ff;
            string? action=command==0xd?"pause":command==0xc?"previous":command==0xb?"next":command==0xe?"toggle":null;
            if(action!=null)
            {
                Send(new{type="control",action});
                // A result of 1 marks the command as handled; commands not in the mapping fall
                // through to the default processing.
                m.Result=new IntPtr(1);
                return;
            }
        }
        base.WndProc(ref m);
    }
    /// <summary>
    /// Messages are dropped rather than queued when the page is not ready, the form is closing or
    /// the core is not created yet.
    /// </summary>
    void Send(object value){if(ready&&!closing&&view!=null&&view.CoreWebView2!=null)view.CoreWebView2.PostWebMessageAsJson(Data.Json.Serialize(value));}
    /// <summary>
    /// Chosen by suffix only; any other path, including "/", is served as HTML.
    /// </summary>
    static string Mime(string path)=>path.EndsWith(".gif")?"image/gif":path.EndsWith(".png")?"image/png":path.EndsWith(".js")?"text/javascript; charset=utf-8":path.EndsWith(".css")?"text/css; charset=utf-8":path.EndsWith(".svg")?"image/svg+xml":"text/html; charset=utf-8";
    async void Resource(object? sender,CoreWebView2WebResourceRequestedEventArgs e)
    {
        // The deferral keeps WebView2 waiting for a response until the finally block completes it,
        // which runs on every path, including the early returns.
        CoreWebView2Deferral deferral=e.GetDeferral();
        try
        {
            Uri uri=new(e.Request.Uri);
            string path=uri.AbsolutePath;
            // Only these exact paths map to embedded resources; the last fallback name is reached
            // only for "/style.css".
            if(path=="/suena.js"||path=="/"||path=="/compras.js"||path=="/app.js"||path=="/desktop.js"||path=="/desktop.css"||path=="/logo.svg"||path=="/style.css"||path=="/mascota.gif"||path=="/mascota.png"||path=="/discover.js")
            {
                string resourceName=path=="/suena.js"?"Suena.js":path=="/"?"Interfaz.html":path=="/compras.js"?"Compras.js":path=="/app.js"?"App.js":path=="/desktop.js"?"Escritorio.js":path=="/desktop.css"?"Escritorio.css":path=="/logo.svg"?"Logo.svg":path=="/mascota.gif"?"Mascota.gif":path=="/mascota.png"?"Mascota.png":path=="/discover.js"?"Descubrir.js":"Style.css";
                Stream? resource=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
                // Scripts may come only from this origin, images from here, the media server or
                // data URIs, and audio from here or blob URLs, while connect-src 'none' blocks
                // fetch and XHR, so the page can reach the host only through web messages.
                e.Response=view.CoreWebView2.Environment.CreateWebResourceResponse(resource,200,"OK","Content-Type: "+Mime(path)+"\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nContent-Security-Policy: default-src 'none'; script-src 'self'; style-src 'self' 'unsafe-inline'; img-src 'self' "+Rules.Media+" data:; media-src 'self' blob:; connect-src 'none'; base-uri 'none'; object-src 'none'; frame-src 'none'; form-action 'none'\r\n");
            }
            else if(Rules.Match(path,"^/stream/[a-f0-9]{32}$"))
            {
                // La interfaz solo conoce una clave aleatoria de esta ejecución.
                int owner=generation;
                // Substring(8) drops the "/stream/" prefix, leaving the 32-hex key. An unknown key
                // or a revoked session becomes a 401 with an empty body, and the page receives a
                // playbackError message.
                if(!streams.TryGetValue(path.Substring(8),out string target)||session.Revoked)throw new ApiFailure(401,"Sesión no disponible.","");
                string? range=e.Request.Headers.Contains("Range")?e.Request.Headers.GetHeader("Range"):null;
                if(target.StartsWith("offline:"))
                {
                    // "offline:" is also 8 characters long, so the remainder is the 20-hex track
                    // id.
                    string id=target.Substring(8);Dictionary<string,object?>? meta=Entry(id);
                    if(meta==null||!session.License())throw new ApiFailure(403,"La autorización de Música no está vigente.","");
                    long size=(long)Data.Number(meta,"bytes");Tuple<long,long> interval;
                    try{interval=Rules.Range(range,size);}catch{e.Response=view.CoreWebView2.Environment.CreateWebResourceResponse(new MemoryStream(),416,"Range Not Satisfiable","Content-Range: bytes */"+size+"\r\n");return;}
                    // The reader decrypts with the stored seed and an account:id context, and it
                    // is given a check that becomes false once the generation changes or the
                    // license lapses.
                    var audio=new EncryptedAudio(AudioFile(id),Convert.FromBase64String(Data.Text(meta,"seed")),session.Account+":"+id,size,()=>generation==owner&&session.License());
                    // The interval is inclusive: a range of bytes=100-199 on a 1000-byte file
                    // starts at 100, sends 100 bytes and replies 206 with "bytes 100-199/1000";
                    // with no Range header the reply is 200 without Content-Range.
                    audio.Position=interval.Item1;long length=interval.Item2-interval.Item1+1;
                    string headers="Content-Type: audio/mpeg\r\nAccept-Ranges: bytes\r\nCache-Control: no-store\r\nContent-Length: "+length+"\r\n"+(range==null?"":"Content-Range: bytes "+interval.Item1+"-"+interval.Item2+"/"+size+"\r\n");
                    e.Response=view.CoreWebView2.Environment.CreateWebResourceResponse(new LimitedStream(audio,length),range==null?200:206,"OK",headers);
                    return;
                }
                // A remote path that fails the media path rule throws a plain exception, which
                // ends in the generic 503 reply.
                if(!Rules.MediaPath(target))throw new Exception();
                var req=new HttpRequestMessage(HttpMethod.Get,Rules.Media+"/suena"+target);
                // The header is parsed against an unbounded size only to reject malformed values
                // before it is forwarded unchanged.
                if(range!=null){Rules.Range(range,long.MaxValue);req.Headers.TryAddWithoutValidation("Range",range);}
                // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                // streamed through instead of being buffered.
                var response=await session.Http.SendAsync(req,HttpCompletionOption.ResponseHeadersRead);req.Dispose();
                if(!response.IsSuccessStatusCode){int code=(int)response.StatusCode;response.Dispose();throw new ApiFailure(code,"No se puede reproducir este contenido. Comprueba tu acceso.","");}
                // The session may have changed while the request was pending; a stale response is
                // disposed and refused.
                if(owner!=generation){response.Dispose();throw new ApiFailure(401,"Sesión no disponible.","");}
                Stream input=await response.Content.ReadAsStreamAsync();
                string forwarded="Cache-Control: no-store\r\nAccept-Ranges: bytes\r\nContent-Type: "+(response.Content.Headers.ContentType==null?"application/octet-stream":response.Content.Headers.ContentType.ToString())+"\r\n";
                if(response.Content.Headers.ContentLength.HasValue)forwarded+="Content-Length: "+response.Content.Headers.ContentLength.Value+"\r\n";
                if(response.Content.Headers.ContentRange!=null)forwarded+="Content-Range: "+response.Content.Headers.ContentRange+"\r\n";
                // The upstream status (200 or 206) and length are passed through; an unknown
                // length is bounded only by long.MaxValue.
                e.Response=view.CoreWebView2.Environment.CreateWebResourceResponse(new LimitedStream(input,response.Content.Headers.ContentLength??long.MaxValue,response),(int)response.StatusCode,"OK",forwarded);
            }
            else e.Response=view.CoreWebView2.Environment.CreateWebResourceResponse(new MemoryStream(),404,"Not Found","");
        }
        catch(ApiFailure f){e.Response=view.CoreWebView2.Environment.CreateWebResourceResponse(new MemoryStream(),f.Status,"Unavailable","");Send(new{type="playbackError",message=f.Message});}
        catch{e.Response=view.CoreWebView2.Environment.CreateWebResourceResponse(new MemoryStream(),503,"Unavailable","");Send(new{type="playbackError",message="No hay conexión con el servidor. Puedes escuchar las canciones descargadas."});}
        finally{deferral.Complete();}
    }
    /// <summary>
    /// Accepts only offline ids or valid media paths. Past 500 keys the whole map is cleared, so
    /// every earlier stream URL then gets a 401.
    /// </summary>
    string StreamUrl(string path)
    {if(!path.StartsWith("offline:")&&!Rules.MediaPath(path))throw new Exception("Ruta de reproducción no válida.");if(streams.Count>500)streams.Clear();string key=Guid.NewGuid().ToString("N");streams[key]=path;return Rules.Local+"/stream/"+key;}
    /// <summary>
    /// Two steps: the server returns a link, which must be on the media server, carry no user info
    /// and sit under /suena/; then the token from its fragment is posted to the matching entry
    /// endpoint. Music sends the id, a rental sends it as code.
    /// </summary>
    async Task Grant(bool music,string id){var payload=Data.Map(await session.Request(Rules.Media,music?"/api/musica/enlace":"/api/reproduccion/enlace","POST",music?(object)new{id}:new{code=id}));
        if(!Uri.TryCreate(Data.Text(payload,"url"),UriKind.Absolute,out Uri? uri)||uri.GetLeftPart(UriPartial.Authority)!=Rules.Media||uri.UserInfo!=""||!uri.AbsolutePath.StartsWith("/suena/"))throw new Exception("Enlace de reproducción inválido.");
        // The token must be exactly 64 lowercase hex characters, either first in the fragment or
        // after an ampersand, and end at an ampersand or at the end of the fragment.
        var m=System.Text.RegularExpressions.Regex.Match(uri.Fragment,"(?:^#|&)token=([a-f0-9]{64})(?:&|$)");
        if(!m.Success)throw new Exception("Enlace incompleto.");await session.Request(Rules.Media,music?"/api/musica/entrar":"/api/reproduccion/entrar","POST",new{token=m.Groups[1].Value});}
    async Task Prepare(string path,int owner)
    {if(!Rules.MediaPath(path))throw new Exception();
        // At most 240 polls 1500 ms apart, about six minutes of waiting plus request time; a
        // session change or closing cancels the wait between polls.
        for(int i=0;i<240;i++)
        {if(owner!=generation||closing)throw new Exception("Reproducción cancelada.");var response=await session.Request(Rules.Media,path,"POST",new{});var state=Data.Map(response);if(Data.Text(state,"state")=="ready")return;await Task.Delay(1500);}
        throw new Exception("La preparación está tardando. Vuelve a intentarlo en unos minutos.");}
    async Task<object?> Play(string id)
    {
        if(!Rules.Match(id,"^[a-f0-9]{20}$")||!tracks.TryGetValue(id,out var track))throw new Exception("Canción no disponible.");
        // A downloaded copy wins whenever the index has the id and the license holds, and then no
        // network call is made.
        LoadDownloads();SweepDownloads();if(Entry(id)!=null&&session.License())return new{url=StreamUrl("offline:"+id),offline=true,kind="audio"};
        // Audio is prepared at the lighter quality and other kinds in compatible mode, and the
        // same query string is used for the stream path.
        await Grant(true,id);bool audio=Data.Text(track,"kind")=="audio";string q=audio?"?calidad=ligera":"?compatible=1";await Prepare("/api/musica/preparar/"+id+q,generation);return new{url=StreamUrl("/api/musica/archivo/"+id+q),offline=false,kind=audio?"audio":"video"};
    }
    /// <summary>
    /// Reloads only when the account differs from the one already loaded; each account has its own
    /// index file named by a hash.
    /// </summary>
    void LoadDownloads(){if(downloadsAccount==session.Account)return;downloadsAccount=session.Account;downloads=Data.Read(Path.Combine(folder,"descargas-"+Data.Hash(downloadsAccount)+".bin"));}
    /// <summary>
    /// The file name hashes account:id, so the same track downloaded by two accounts maps to two
    /// different files.
    /// </summary>
    string AudioFile(string id)=>Path.Combine(folder,"Audio",Data.Hash(session.Account+":"+id)+".enc");
    Dictionary<string,object?>? Entry(string id){return downloads.TryGetValue(id,out object? value)?Data.Map(value):null;}
    void SaveDownloads(){Data.Protect(Path.Combine(folder,"descargas-"+Data.Hash(downloadsAccount)+".bin"),downloads);}
    /// <summary>
    /// Does nothing without a positive trusted time or expiry. Otherwise it drops entries that
    /// Rules.RemoveDownload flags or whose file is gone, iterating over a copy of the keys because
    /// it removes while looping, and writes the index only if something changed.
    /// </summary>
    void SweepDownloads()
    {
        long now=session.TrustedNow();if(now<=0||Data.Number(session.State,"expires")<=0)return;bool changed=false;
        foreach(string id in new List<string>(downloads.Keys))
        {
            Dictionary<string,object?>? meta=Entry(id);
            if(Rules.RemoveDownload(now,Data.Number(session.State,"expires"),Data.Number(session.State,"resetAt"),Data.Number(meta,"created"))||!File.Exists(AudioFile(id)))
            {
                string file=AudioFile(id);if(File.Exists(file))File.Delete(file);downloads.Remove(id);changed=true;
            }
        }
        if(changed)SaveDownloads();
    }
    async Task<object?> Download(string id)
    {
        if(downloading)throw new Exception("Espera a que termine la descarga actual.");
        if(!tracks.TryGetValue(id,out var track)||Data.Text(track,"kind")!="audio")throw new Exception("Solo se descargan canciones.");
        // Music state is refreshed from the server before the license check, so downloading needs
        // a connection.
        await session.Api("musica/estado","GET",null);LoadDownloads();SweepDownloads();if(!session.License())throw new Exception("Necesitas un plan de Música activo.");
        // A track already in the index is reported as done without downloading it again.
        if(Entry(id)!=null)return new{id};
        // Checked again here: another download may have started while this one awaited the state.
        if(downloading)throw new Exception("Espera a que termine la descarga actual.");downloading=true;int owner=generation;string account=session.Account;
        // Data is written to a .partial file and moved into place only after every check passes.
        Directory.CreateDirectory(Path.Combine(folder,"Audio"));string final=AudioFile(id);string part=final+".partial";
        try
        {
            // El archivo no se entrega a WebView2. El host lo copia localmente y lo cifra con una
            // semilla nueva generada para cada descarga.
            await Grant(true,id);
            await Prepare("/api/musica/preparar/"+id+"?calidad=original",owner);
            using(var response=await session.Http.GetAsync(Rules.Media+"/suena/api/musica/archivo/"+id+"?calidad=original",HttpCompletionOption.ResponseHeadersRead))
            {
                if(!response.IsSuccessStatusCode)throw new Exception("No se pudo descargar esta canción.");
                // The size must be declared and between 1 byte and 500 MiB (524,288,000 bytes).
                long bytes=response.Content.Headers.ContentLength??0;if(bytes<=0||bytes>500L*1024*1024)throw new Exception("Esta descarga supera el espacio permitido.");
                DriveInfo drive=new(Path.GetPathRoot(folder)??folder);if(!Rules.DownloadFits(drive.AvailableFreeSpace,drive.TotalSize,bytes))throw new Exception("No hay espacio suficiente en tu equipo.");
                // Each download gets a fresh 32-byte seed, which is stored in the index entry
                // below.
                byte[] seed=Data.Bytes(32);
                using(var input=await response.Content.ReadAsStreamAsync())
                    await Task.Run(()=>EncryptedAudio.Write(part,new CheckedInput(input,()=>owner==generation&&session.License(),bytes,percent=>{if(!closing)BeginInvoke((Action)delegate{Send(new{type="downloadProgress",id,percent=Math.Round(percent)});});}),seed,account+":"+id));
                if(owner!=generation||account!=session.Account||!session.License())throw new Exception("La sesión cambió durante la descarga.");
                // Builds a reader over the finished part file with the same seed, context and
                // size; if that constructor throws, the download fails before the move.
                using(var check=new EncryptedAudio(part,seed,account+":"+id,bytes,()=>true)) { }
                if(File.Exists(final))File.Delete(final);File.Move(part,final);
                // Serializing and deserializing turns the anonymous object into the dictionary
                // form that Entry and the sweep read; created comes from trusted time so later
                // sweeps can age the entry.
                downloads[id]=Data.Map(Data.Json.DeserializeObject(Data.Json.Serialize(new{seed=Convert.ToBase64String(seed),bytes,created=session.TrustedNow(),title=Data.Text(track,"title")})));SaveDownloads();
                Send(new{type="downloaded",id});return new{id};
            }
        }
        finally{downloading=false;if(File.Exists(part))File.Delete(part);}
    }
    async Task<object?> Catalog()
    {
        // The previous catalog's ids are recorded so that tracks appearing for the first time can
        // be flagged below.
        Dictionary<string,object?> cached=Data.Map(session.Cached("catalog"));
        HashSet<string> oldIds=new HashSet<string>(Data.Array(cached.ContainsKey("items")?cached["items"]:null).Select(x=>Data.Text(Data.Map(x),"id")));
        bool online=false;
        object? fresh;
        try
        {
            fresh=await session.Request(Rules.Media,"/musica/catalogo.json","GET",null);
            session.Cache("catalog",fresh);
            online=true;
        }
        catch{fresh=cached;}
        // Cleared even when offline, then rebuilt from whichever payload was used, keeping only
        // audio items in the music section with a 20-hex id.
        tracks.Clear();
        var payload=Data.Map(fresh);
        foreach(var value in Data.Array(payload.ContainsKey("items")?payload["items"]:null))
        {
            var item=Data.Map(value);string id=Data.Text(item,"id");
            if(Rules.Match(id,"^[a-f0-9]{20}$")&&Data.Text(item,"section")=="musica"&&Data.Text(item,"kind")=="audio")tracks[id]=item;
        }
        var flags=Data.Map(session.Cached("newCatalog"));
        // Flags expire after 604,800,000 ms (seven days) or when their track leaves the catalog.
        foreach(string key in new List<string>(flags.Keys))if(!tracks.ContainsKey(key)||Data.Number(flags,key)<Data.Now-604800000L)flags.Remove(key);
        // New ids are flagged only on a live fetch that had an earlier catalog to compare with, so
        // the very first load flags nothing.
        if(online&&oldIds.Count>0)
        {
            foreach(string id in tracks.Keys.Where(x=>!oldIds.Contains(x)))flags[id]=Data.Now;
        }
        session.Cache("newCatalog",flags);
        return new{items=tracks.Values.ToArray(),online,updated=Data.Text(Data.Map(fresh),"updated"),newTracks=flags.Keys.ToArray()};
    }
    /// <summary>
    /// Runs a full Catalog, including the network fetch, and returns its first 30 items.
    /// </summary>
    async Task<object?> Highlights()
    {await Catalog();return new{items=tracks.Values.Take(30).ToArray()};}
    object LocalState()
    {
        // Sweeping first keeps the reported downloads consistent with the files on disk.
        LoadDownloads();SweepDownloads();
        var downloaded=downloads.Keys.ToArray();
        return new{remembered=session.Remembered&&!session.Revoked,name=Data.Text(session.State,"name"),email=Data.Text(session.State,"email"),canPlay=session.License(),expires=Data.Number(session.State,"expires"),downloads=downloaded,history=session.State.ContainsKey("history")?session.State["history"]:null,player=session.Account!=""?session.Cached(session.Account+":player"):null};
    }
    async Task CheckSession()
    {
        // Skipped while a check is running, before the page is ready, in preview, or when there is
        // no live remembered session.
        if(checking||!ready||preview||!session.Remembered||session.Revoked)return;checking=true;
        try
        {
            await session.Api("perfil","GET",null);
            // The profile is fetched on every tick but music state at most once every 60,000 ms;
            // for example, 90,000 ms after the last check it is fetched again and checked is
            // reset.
            if(Data.Now-Data.Number(session.State,"checked")>60000)
            {
                await session.Api("musica/estado","GET",null);
                session.State["checked"]=Data.Now;
                LoadDownloads();SweepDownloads();
            }
            Send(new{type="license",value=session.License()});
        }
        catch(ApiFailure f){if(f.Status==401){generation++;streams.Clear();Send(new{type="revoked",message="Tu sesión terminó o la cuenta se abrió en otro dispositivo. Inicia sesión de nuevo."});}}
        catch{}
        finally{checking=false;}
    }
    /// <summary>
    /// Only URLs passing Rules.External are handed to the shell.
    /// </summary>
    void OpenExternal(string url)
    {if(!Rules.External(url))throw new Exception("Este enlace no está permitido.");Process.Start(new ProcessStartInfo(url){UseShellExecute=true});}
    async void Command(object? sender,CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages from any other source, or longer than 300,000 characters, are ignored without a
        // reply.
        if(e.Source!=Rules.Local+"/"||e.WebMessageAsJson.Length>300000)return;
        Dictionary<string,object?> message;try{message=Data.Map(Data.Json.DeserializeObject(e.WebMessageAsJson));}catch{return;}
        string request=Data.Text(message,"request"),action=Data.Text(message,"action");
        // Every reply echoes this 1 to 10 digit request number, so a message without one gets no
        // reply at all.
        if(!Rules.Match(request,"^\\d{1,10}$"))return;
        object payload=message.ContainsKey("payload")?message["payload"]:null;
        Dictionary<string,object?> body=Data.Map(payload);
        try
        {
            object? result;
            // This is the only place that sets ready; preview returns a fixed placeholder state
            // instead of account data.
            if(action=="ready"){ready=true;result=new{preview,state=preview?(object)new{name="Vista de diseño",remembered=false}:LocalState()};}
            else if(action=="catalog")result=await Catalog();
            else if(action=="highlights")result=await Highlights();
            else if(action=="movies")result=new object[0];
            else if(action=="contactDistributor")
            {
                var response=Data.Map(await session.Api("distribuidor","GET",null));
                string phone=Data.Text(response,"phone");
                // The number must be 8 to 15 digits before it is put into the messaging URI opened
                // by the shell.
                if(!Rules.Match(phone,"^\\d{8,15}$"))throw new Exception("Tu distribuidor aún no registró un celular.");
                Process.Start(new ProcessStartInfo("whatsapp://send?phone="+phone){UseShellExecute=true});
                result=new{ok=true};
            }
            else if(action=="external")throw new Exception("Enlace no disponible.");
            else if(action=="login")
            {
                if(preview)throw new Exception("Esta vista no inicia sesión en una cuenta real.");
                // The old session is ended and its stream keys invalidated before the new login,
                // so nothing from the previous account carries over if the login fails.
                generation++;streams.Clear();session.Logout();
                await session.Api("entrar","POST",new{username=Data.Text(body,"email"),password=Data.Text(body,"password")});
                session.State["email"]=Data.Text(body,"email");
                await session.Api("historial","GET",null);
                // A music state failure still lets the login succeed unless it is a 401.
                try{await session.Api("musica/estado","GET",null);}
                catch(ApiFailure apiFailure){if(apiFailure.Status==401) throw;}
                result=LocalState();
            }
            else if(action=="register")
            {
                throw new Exception("Operación no disponible en SuenaPlay.");
            }
            else if(action=="recover")
            {
                throw new Exception("Operación no disponible en SuenaPlay.");
            }
            else if(action=="logout")
            {
                generation++;streams.Clear();
                // Server logout is best effort; the local logout below always runs.
                if(!preview)try{await session.Api("salir","POST",new{});}catch{}
                session.Logout();
                result=new{ok=true};
            }
            else if(action=="state")result=LocalState();
            else if(action=="playerState")
            {
                // Rules.Player derives the saved value from the body and the current tracks, and
                // it is cached per account.
                if(preview||!session.Remembered||session.Revoked||session.Account=="")throw new Exception("Inicia sesión.");session.Cache(session.Account+":player",Rules.Player(body,tracks));result=new{ok=true};
            }
            else if(action=="api")
            {
                if(preview)throw new Exception("La vista de diseño no modifica cuentas ni pedidos.");
                if(!session.Remembered||session.Revoked)throw new ApiFailure(401,"Inicia sesión.","");
                string route=Data.Text(body,"route"),method=Data.Text(body,"method");
                // These routes have their own actions or are refused, so the generic route cannot
                // reach them.
                if(new[]{"entrar","registro","salir","clave/solicitar"}.Contains(route))throw new Exception("Operación no disponible.");
                // Las consultas GET se guardan para usarlas sin conexión; las escrituras exigen conexión.
                try{result=await session.Api(route,method,body.ContainsKey("body")?body["body"]:null);if(method=="GET")session.Cache(session.Account+":"+route,new{value=result});}
                catch(ApiFailure){throw;}
                catch(OperationCanceledException){throw;}
                catch{if(method!="GET")throw;Dictionary<string,object?> offline=Data.Map(session.Cached(session.Account+":"+route));if(!offline.ContainsKey("value"))throw;result=offline["value"];if(result is Dictionary<string,object?> value)value["_offline"]=true;}
            }
            else if(action=="play")
            {if(preview)throw new Exception("La vista de diseño no reproduce desde tu cuenta.");result=await Play(Data.Text(body,"id"));}
            else if(action=="download")
            {
                if(preview)throw new Exception("La vista de diseño no descarga canciones.");
                result=await Download(Data.Text(body,"id"));
            }
            else if(action=="removeDownload")
            {
                // Removal validates the id format but needs no license or connection.
                string id=Data.Text(body,"id");if(!Rules.Match(id,"^[a-f0-9]{20}$"))throw new Exception();
                LoadDownloads();string file=AudioFile(id);if(File.Exists(file))File.Delete(file);downloads.Remove(id);SaveDownloads();result=new{ok=true};
            }
            else if(action=="movie")
            {
                if(preview)throw new Exception("La vista de diseño no reproduce alquileres.");
                string code=Data.Text(body,"code");
                // The code must be 1 to 8 digits; access is granted before the checkout is
                // fetched.
                if(!Rules.Match(code,"^\\d{1,8}$"))throw new Exception("Película no disponible.");
                await Grant(false,code);
                result=await session.Request(Rules.Media,"/api/reproducciones/"+code,"GET",null);
            }
            else if(action=="movieFile")
                throw new Exception("Operación no disponible en SuenaPlay.");
            else if(action=="tracks")
                throw new Exception("Operación no disponible en SuenaPlay.");
            else if(action=="subtitle")
                throw new Exception("Operación no disponible en SuenaPlay.");
            else if(action=="receipt")
                throw new Exception("Operación no disponible en SuenaPlay.");
            else if(action=="shareReceipt")
            {
                // The URL must pass Rules.External and its host must be one of the two listed
                // messaging hosts.
                string url=Data.Text(body,"url");if(!Rules.External(url)||!new[]{"wa.me","api.whatsapp.com"}.Contains(new Uri(url).Host))throw new Exception();
                if(preparedReceipt==null)throw new Exception("Selecciona primero un comprobante.");
                Clipboard.SetImage(preparedReceipt);OpenExternal(url);result=new{ok=true};
            }
            else if(action=="update")
            {
                if(preview)throw new Exception();
                // install defaults to false when the page omits it.
                result=await CheckUpdate(Convert.ToBoolean(body.ContainsKey("install")?body["install"]:false));
            }
            else throw new Exception("Acción no disponible.");
            Send(new{request=request,ok=true,result=result});
        }
        catch(Exception x)
        {
            // Revocation is announced only when a 401 arrives and the session reports itself
            // revoked; the failed request still gets its own error reply below.
            if(x is ApiFailure failure&&failure.Status==401&&session.Revoked)
            {generation++;streams.Clear();Send(new{type="revoked",message="Tu sesión terminó o la cuenta se abrió en otro dispositivo."});}
            // Network and timeout failures get a fixed offline message, and any message over 300
            // characters is replaced with a generic one.
            string error=x is HttpRequestException or TaskCanceledException?"No se pudo conectar con el servidor. Puedes abrir tus descargas con una cuenta recordada.":x.Message;
            if(error.Length>300)error="No se pudo completar la operación.";
            Send(new{request=request,ok=false,message=error});
        }
    }
    /// <summary>
    /// Update checks and installs are delegated to ClientUpdater with the current session and this
    /// form.
    /// </summary>
    async Task<object?> CheckUpdate(bool install)=>await ClientUpdater.Check(session,this,install);
}
