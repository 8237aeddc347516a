using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace SlyLanzador
{
    internal static class Programa
    {
        // Dirección por defecto de las descargas. Se puede cambiar SIN reinstalar
        // poniendo un archivo lanzador.ini junto al lanzador con la línea  url=https://...
        public const string UrlPorDefecto = "https://descargas.example";

        public static bool RecienActualizado = false;

        [STAThread]
        private static int Main(string[] args)
        {
            // Computed before any other branch so every path, including the window, can read it;
            // the flag may appear anywhere in the arguments.
            RecienActualizado = Array.IndexOf(args, "--actualizado") >= 0;
            bool consola = args.Length >= 3 && args[0] == "--consola";

            // Uninstall takes priority over every other flag and never falls through to install,
            // console or window mode.
            if (Array.IndexOf(args, "--desinstalar") >= 0)
            {
                Application.EnableVisualStyles();
                Instalador.Desinstala();
                return 0;
            }
            // Si ya está instalado, el acceso directo apunta aquí; lanza desde su sitio.
            if (!Instalador.Instalado(Carpeta) && Array.IndexOf(args, "--instalar") < 0 && !consola)
            {
                // When this copy is not the installed one but an installation exists in the
                // default folder, hand off to that executable instead of opening a second launcher
                // here. Console mode is never handed off: it updates the folder it was given.
                string enInstal = Path.Combine(Instalador.CarpetaPorDefecto, Instalador.Exe);
                if (File.Exists(enInstal) && Instalador.Instalado(Instalador.CarpetaPorDefecto))
                {
                    // Cuenta los lanzamientos.
                    Telemetria.EnviaYEspera("abre_ya_instalado", 0);
                    // If starting the installed copy throws, the exception is swallowed and
                    // execution continues into console or window mode from this copy.
                    try
                    {
                        ProcessStartInfo psi = new ProcessStartInfo(enInstal);
                        // The working directory is set to the install folder so the started copy
                        // runs from its own location, not the caller's.
                        psi.WorkingDirectory = Instalador.CarpetaPorDefecto;
                        Process.Start(psi);
                        return 0;
                    }
                    catch { }
                }
            }

            // Modo sin ventana.
            if (consola)
            {
                // Console mode needs at least three arguments, and the first must be exactly
                // --consola; the second and third are passed as given.
                Actualizador act = new Actualizador(args[1], args[2]);
                act.reparar = Array.IndexOf(args, "--reparar") >= 0;
                act.log = delegate(string s) { Console.WriteLine("[lanzador] " + s); };
                act.Ejecuta();
                Console.WriteLine("ESTADO " + act.estado + " | " + act.texto);
                // The exit code is 0 only when the final state is Listo, so scripts can detect any
                // failure.
                return act.estado == Estado.Listo ? 0 : 1;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Ventana());
            return 0;
        }

        public static string Carpeta
        {
            // This is the folder of the running executable, not the current directory, so
            // lanzador.ini and idioma.txt are looked up next to the launcher.
            get { return Path.GetDirectoryName(Application.ExecutablePath); }
        }

        public static string Url()
        {
            try
            {
                string ini = Path.Combine(Carpeta, "lanzador.ini");
                if (File.Exists(ini))
                {
                    foreach (string l in File.ReadAllLines(ini))
                    {
                        string t = l.Trim();
                        if (t.StartsWith("url=", StringComparison.OrdinalIgnoreCase))
                            return t.Substring(4).Trim();
                    }
                }
            }
            catch { }
            // A missing file, unreadable file or no url= line all fall back to the default.
            return UrlPorDefecto;
        }
    }
}
