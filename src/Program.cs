/*
 * Starts the desktop client: forces TLS 1.2, asks for DPI awareness, and with exactly two
 * arguments runs a test mode that writes its result to the given path. Otherwise it opens the main
 * window under a per-user named mutex, so only one copy runs, with a separate mutex for preview.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.Runtime.InteropServices;
internal static class Program {
  [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
  [STAThread] static void Main(string[] args) {
    System.Net.ServicePointManager.SecurityProtocol=System.Net.SecurityProtocolType.Tls12;
    try{SetProcessDPIAware();}catch{}
    // The file receives the exception text only on failure; the exit code tells success from
    // failure.
    if(args.Length==2&&args[0]=="--self-test"){try{SelfTest.Run(args[1]);Environment.Exit(0);}catch(Exception ex){File.WriteAllText(args[1],ex.ToString());Environment.Exit(1);}return;}
    if(args.Length==2&&args[0]=="--integration-test"){try{RealIntegration.Run(args[1]).GetAwaiter().GetResult();}catch(Exception ex){File.WriteAllText(args[1],Data.Json.Serialize(new{ok=false,error=ex.Message}));Environment.Exit(1);}return;}
    Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
    // "Local\\" scopes the mutex to this login session. If it was not newly created, another copy
    // holds it, so this one shows a message and exits.
    bool preview=args.Contains("--preview");bool created;using(var mutex=new Mutex(true,"Local\\SuenaPlayClientes-"+Environment.UserName+(preview?"-preview":""),out created)){if(!created){MessageBox.Show("SuenaPlay ya está abierto. Puedes encontrarlo en la barra de tareas o junto al reloj.","SuenaPlay");return;}Application.Run(new ClientWindow(preview));}
  }
}
