using System;
using System.Diagnostics;
using System.IO;

namespace SlyLanzador.Tests
{
    /// <summary>Carpetas, juegos de prueba y los programas construidos, como los corre un usuario.</summary>
    internal static class Ayuda
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Lanzador = Path.Combine(Bin, "SlyKingdom.exe");

        public static string Temporal()
        {
            string d = Path.Combine(Path.GetTempPath(), "sly_prueba_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>Un juego: un .exe, un fichero grande de bytes al azar y uno pequeño.</summary>
        public static string Juego(int grande)
        {
            string j = Temporal();
            Directory.CreateDirectory(Path.Combine(j, "datos"));
            byte[] b = new byte[grande];
            new Random(7).NextBytes(b);
            File.WriteAllBytes(Path.Combine(j, "datos", "grande.bin"), b);
            File.WriteAllText(Path.Combine(j, "leeme.txt"), "hola");
            File.Copy(Lanzador, Path.Combine(j, "Juego.exe"));
            return j;
        }

        /// <summary>Publica con crear_paquete, como lo hace quien publica.</summary>
        public static void Publica(string juego, string salida, int version, string lanzador = "")
        {
            string s;
            int rc = Corre(Path.Combine(Bin, "crear_paquete.exe"),
                "\"" + juego + "\" \"" + salida + "\" " + version + " v" + version + " Juego.exe " +
                (lanzador != "" ? "\"" + lanzador + "\"" : ""), out s);
            if (rc != 0) throw new Exception("crear_paquete: " + s);
        }

        /// <summary>
        /// Arranca un .exe con mono. Sus datos de usuario van a una carpeta propia (nueva, o
        /// <paramref name="datos"/>), para que una instalación de esta máquina no se lleve el arranque.
        /// </summary>
        public static Process Arranca(string exe, string args, string datos = null)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.WorkingDirectory = Path.GetDirectoryName(exe);
            psi.EnvironmentVariables["XDG_DATA_HOME"] = datos ?? Temporal();
            return Process.Start(psi);
        }

        public static int Corre(string exe, string args, out string salida, string datos = null)
        {
            using (Process p = Arranca(exe, args, datos))
            {
                salida = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }
}
