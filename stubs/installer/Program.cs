// Stand-in for the SuenaPlay installer served by the music service's server stand-in (used for tries and tests),
// not the real installer: it only says that it ran and exits 0.
static class Program{static int Main(){System.Console.WriteLine("Instalador de SuenaPlay "+typeof(Program).Assembly.GetName().Version.ToString(3)+" (sustituto) ejecutado.");return 0;}}
