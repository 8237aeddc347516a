/*
 * Each test runs one launcher job end to end, mostly through the built executables under mono. The
 * jobs are the console download, the window download configured by lanzador.ini, installation with
 * its uninstall registry entry, and the self-update check.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace SlyLanzador.Tests
{
    /// <summary>Cada trabajo del lanzador, una vez, como lo hace quien lo usa.</summary>
    public class TrabajosTests
    {
        [Fact]
        public void ConsolaBajaElJuegoPublicado()
        {
            string juego = Ayuda.Juego(600000), pub = Ayuda.Temporal(), dest = Ayuda.Temporal();
            Ayuda.Publica(juego, pub, 1);
            // hay una instalación en la carpeta de siempre (un .exe que sale solo): la consola no se la pasa
            string datos = Ayuda.Temporal(), instalada = Path.Combine(datos, "Programs", Instalador.Nombre);
            Directory.CreateDirectory(instalada);
            File.Copy(Path.Combine(Ayuda.Bin, "crear_paquete.exe"), Path.Combine(instalada, Instalador.Exe));
            File.WriteAllText(Path.Combine(instalada, Instalador.Marca), "");

            string salida;
            // Passing datos as the user data folder makes the launcher see the prepared
            // installation under Programs. The console still has to do the download itself, exit 0
            // and report ESTADO Listo.
            int rc = Ayuda.Corre(Ayuda.Lanzador, "--consola \"" + pub + "\" \"" + dest + "\"", out salida, datos);

            Assert.Equal(0, rc);
            Assert.Contains("ESTADO Listo", salida);
            foreach (string f in new[] { "Juego.exe", "leeme.txt", Path.Combine("datos", "grande.bin") })
                Assert.Equal(File.ReadAllBytes(Path.Combine(juego, f)), File.ReadAllBytes(Path.Combine(dest, "juego", f)));
        }

        [Fact]
        public void VentanaBajaElJuegoDeLanzadorIni()
        {
            string juego = Ayuda.Juego(300000), pub = Ayuda.Temporal(), dir = Ayuda.Temporal();
            Ayuda.Publica(juego, pub, 3);
            string exe = Path.Combine(dir, "SlyKingdom.exe");
            File.Copy(Ayuda.Lanzador, exe);
            File.WriteAllText(Path.Combine(dir, "lanzador.ini"), "url=" + pub + "\n");

            string marca = Path.Combine(dir, "juego", ".sly_instalado.json");
            using (Process p = Ayuda.Arranca(exe, ""))
            {
                // Polls every 500 ms, up to 120 times (about one minute), until the mark names v3.
                // The window then stays open waiting for a click, so it is killed.
                for (int i = 0; i < 120 && !(File.Exists(marca) && File.ReadAllText(marca).Contains("\"v3\"")); i++)
                    Thread.Sleep(500);
                if (!p.HasExited) p.Kill();
            }
            Assert.Contains("\"nombre\":\"v3\"", File.ReadAllText(marca));
            Assert.Contains("LISTO: v3", File.ReadAllText(Path.Combine(dir, "lanzador.log")));
        }

        [Fact]
        public void InstalaDejaExeMarcaYDesinstalador()
        {
            string dir = Ayuda.Temporal();
            try
            {
                // A null log is passed in place of the lanzador.log writer.
                string exe = Instalador.Instala(dir, false, null);

                Assert.True(File.Exists(exe));
                Assert.True(Instalador.Instalado(dir));
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Instalador.ClaveDesinstalar))
                    Assert.EndsWith("--desinstalar", (string)k.GetValue("UninstallString"));
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(Instalador.ClaveDesinstalar, false); }
        }

        [Fact]
        public void LanzadorNuevoSoloSiCoincideConLoPublicado()
        {
            string pub = Ayuda.Temporal(), dir = Ayuda.Temporal(), vacio = Ayuda.Temporal();
            string actual = Path.Combine(dir, "SlyKingdom.exe");
            string json = Path.Combine(pub, "lanzador.json");

            // un lanzador cuyo 4o digito es 8
            string ocho = Ayuda.Temporal();
            AssemblyName n = new AssemblyName("SlyKingdom") { Version = new System.Version(1, 0, 0, 8) };
            AssemblyBuilder ab = AppDomain.CurrentDomain.DefineDynamicAssembly(n, AssemblyBuilderAccess.Save, ocho);
            ab.DefineDynamicModule("SlyKingdom", "SlyKingdom.exe");
            ab.Save("SlyKingdom.exe");
            Ayuda.Publica(vacio, pub, 1, Path.Combine(ocho, "SlyKingdom.exe"));
            Assert.Equal(actual + ".nuevo", new Actualizador(pub, dir).LanzadorNuevo(actual));

            // la huella no es la de lanzador.json
            File.WriteAllText(json, File.ReadAllText(json).Replace("\"sha256\":\"", "\"sha256\":\"0"));
            Assert.Null(new Actualizador(pub, dir).LanzadorNuevo(actual));

            // lanzador.json dice 8 pero el .exe es el 7
            Ayuda.Publica(vacio, pub, 1, Ayuda.Lanzador);
            // The hash now matches the real launcher, but the version in lanzador.json disagrees
            // with the file's own version. The result must be null, and no .nuevo file may be left
            // behind.
            File.WriteAllText(json, File.ReadAllText(json).Replace("\"version\":7", "\"version\":8"));
            Assert.Null(new Actualizador(pub, dir).LanzadorNuevo(actual));
            Assert.False(File.Exists(actual + ".nuevo"));
        }
    }
}
