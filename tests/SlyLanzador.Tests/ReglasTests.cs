/*
 * Sample games from Ayuda are published with crear_paquete, and the tests then drive Actualizador
 * in the same process through Baja. They check piece-by-piece rebuilds, removal of dropped files,
 * repair mode and the retry of a broken compressed download. Two run the built launcher in console
 * mode, or test the Cortador cutting rules and the Idioma translation of engine messages directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using SlyTrozos;
using Xunit;

namespace SlyLanzador.Tests
{
    /// <summary>Las reglas en que se apoyan los trabajos.</summary>
    public class ReglasTests
    {
        /// <summary>
        /// Runs one full pass on the calling thread and fails the test unless it ends in Listo. It
        /// returns the updater so callers can inspect counters such as trozosTotal, bajado and
        /// ficherosTotal.
        /// </summary>
        private static Actualizador Baja(string pub, string dest, bool reparar = false)
        {
            Actualizador a = new Actualizador(pub, dest);
            a.reparar = reparar;
            a.Ejecuta();
            Assert.Equal(Estado.Listo, a.estado);
            return a;
        }

        [Fact]
        public void PocoCambioSeRehacePorTrozosYLoQueSaleSeBorra()
        {
            string juego = Ayuda.Juego(2000000), pub = Ayuda.Temporal(), dest = Ayuda.Temporal();
            Ayuda.Publica(juego, pub, 1);
            Baja(pub, dest);

            string grande = Path.Combine(juego, "datos", "grande.bin");
            List<byte> b = new List<byte>(File.ReadAllBytes(grande));
            // Inserting 5000 zero bytes at the one-million mark shifts every later byte. Only cuts
            // that follow content, not fixed offsets, let most of the old pieces be reused from
            // the installed copy.
            b.InsertRange(1000000, new byte[5000]);
            File.WriteAllBytes(grande, b.ToArray());
            File.Delete(Path.Combine(juego, "leeme.txt"));
            Ayuda.Publica(juego, pub, 2);
            Actualizador a = Baja(pub, dest);

            Assert.True(a.trozosTotal > 0);
            // Downloaded bytes must stay below a quarter of the second published file's compressed
            // size, which shows that most of it came from local pieces.
            Assert.True(a.bajado < Actualizador.LeeVersion(File.ReadAllText(Path.Combine(pub, "pc", "version.json"))).archivos[1].tamgz / 4);
            Assert.Equal(b.ToArray(), File.ReadAllBytes(Path.Combine(dest, "juego", "datos", "grande.bin")));
            // leeme.txt is not in v2, so the update pass must delete it from the installed game.
            Assert.False(File.Exists(Path.Combine(dest, "juego", "leeme.txt")));
        }

        [Fact]
        public void RepararMiraLoQueUnaPasadaNormalDaPorBueno()
        {
            string juego = Ayuda.Juego(100000), pub = Ayuda.Temporal(), dest = Ayuda.Temporal();
            Ayuda.Publica(juego, pub, 1);
            Baja(pub, dest);
            // una fecha en segundos justos, que mono pueda volver a poner igual, y que quede apuntada
            string f = Path.Combine(dest, "juego", "datos", "grande.bin");
            DateTime fecha = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(f, fecha);
            Baja(pub, dest);
            // Zeros of the same length plus the recorded timestamp leave size and date matching
            // the mark in .sly_instalado.json. A normal pass therefore trusts the file and fetches
            // nothing (0 files), while repair mode rehashes it and fetches exactly 1.
            File.WriteAllBytes(f, new byte[100000]);
            File.SetLastWriteTimeUtc(f, fecha);

            Assert.Equal(0, Baja(pub, dest).ficherosTotal);
            Assert.Equal(new byte[100000], File.ReadAllBytes(f));
            Assert.Equal(1, Baja(pub, dest, true).ficherosTotal);
            Assert.Equal(File.ReadAllBytes(Path.Combine(juego, "datos", "grande.bin")), File.ReadAllBytes(f));
        }

        [Fact]
        public void UnComprimidoBajadoQueNoSeDescomprimeSeBajaOtraVez()
        {
            string juego = Ayuda.Juego(100000), pub = Ayuda.Temporal(), dest = Ayuda.Temporal();
            Ayuda.Publica(juego, pub, 1);
            // lo que quedó de una descarga: el tamaño entero, pero ceros
            Fichero f = Actualizador.LeeVersion(File.ReadAllText(Path.Combine(pub, "pc", "version.json"))).archivos[1];
            // This is the path where a downloaded .gz is kept, named by the file's sha256. Filling
            // it with tamgz zeros gives it the right size but no valid gzip content, so the pass
            // must notice the failure and download it again rather than reuse it.
            string raw = Path.Combine(dest, "juego", ".sly_descargas", f.sha256 + ".gz");
            Directory.CreateDirectory(Path.GetDirectoryName(raw));
            File.WriteAllBytes(raw, new byte[f.tamgz]);

            Baja(pub, dest);
            Assert.Equal(File.ReadAllBytes(Path.Combine(juego, "datos", "grande.bin")), File.ReadAllBytes(Path.Combine(dest, "juego", "datos", "grande.bin")));
        }

        [Fact]
        public void SinServidorEsSinConexionYSale1()
        {
            // Listening on port 0 gets a free port from the system, and stopping at once leaves
            // that port with no listener, so the connection is refused.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int puerto = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();

            string salida;
            // In console mode the arguments are the download address and the destination folder.
            // An unreachable address must give exit code 1 and an ESTADO SinConexion line on
            // standard output.
            int rc = Ayuda.Corre(Ayuda.Lanzador, "--consola http://127.0.0.1:" + puerto + " \"" + Ayuda.Temporal() + "\"", out salida);

            Assert.Equal(1, rc);
            Assert.Contains("ESTADO SinConexion", salida);
        }

        /// <summary>
        /// Writes the bytes to a file so that Cortador.Corta goes through its file-reading path;
        /// the second argument is passed as null.
        /// </summary>
        private static List<Trozo> Corta(byte[] datos)
        {
            string f = Path.Combine(Ayuda.Temporal(), "f");
            File.WriteAllBytes(f, datos);
            return Cortador.Corta(f, null);
        }

        [Fact]
        public void LosCortesSiguenAlContenido()
        {
            byte[] a = new byte[3000000];
            new Random(3).NextBytes(a);
            List<byte> b = new List<byte>(a);
            // A 3-byte insertion in the middle may change at most the two pieces around it. Every
            // other piece must keep its sha.
            b.InsertRange(1500000, new byte[] { 1, 2, 3 });

            HashSet<string> antes = new HashSet<string>();
            foreach (Trozo t in Corta(a)) antes.Add(t.sha);
            List<Trozo> despues = Corta(b.ToArray());
            int iguales = 0;
            foreach (Trozo t in despues) if (antes.Contains(t.sha)) iguales++;

            Assert.True(despues.Count > 10);
            Assert.True(iguales >= despues.Count - 2);
        }

        [Fact]
        public void CortarPorElBufferDaLoMismoQueDeUnaVez()
        {
            byte[] a = new byte[5 * 1024 * 1024 + 12345];
            new Random(5).NextBytes(a);
            List<int> deUnaVez = new List<int>();
            // Each Corte call returns the length of the next piece, taken over all remaining
            // bytes. pos then advances by that length, giving the reference cuts for the whole
            // array held in memory.
            for (int pos = 0; pos < a.Length; pos += deUnaVez[deUnaVez.Count - 1])
                deUnaVez.Add(Cortador.Corte(a, pos, a.Length - pos));

            List<int> porBuffer = new List<int>();
            foreach (Trozo t in Corta(a)) porBuffer.Add(t.tam);

            Assert.Equal(deUnaVez, porBuffer);
        }

        [Fact]
        public void MotorTraduceYGuardaElFinal()
        {
            // The finally block deletes idioma.txt from Programa.Carpeta, so the English choice
            // made here does not carry over to later runs.
            Idioma.Ingles = true;
            try
            {
                Assert.Equal("Downloading update v2...", Idioma.Motor("Descargando la actualización v2..."));
                Assert.Equal("Downloading the game v1...", Idioma.Motor("Descargando el juego v1..."));
                Assert.Equal("The game is up to date (v3).", Idioma.Motor("El juego está al día (v3)."));
                // Only the known Spanish prefix is translated; the free text after it, here the
                // disk error, is kept as it came.
                Assert.Equal("Something went wrong: disco lleno", Idioma.Motor("Algo salió mal: disco lleno"));
            }
            finally { File.Delete(Path.Combine(Programa.Carpeta, "idioma.txt")); }
        }
    }
}
