using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace SlyTrozos
{
    /// <summary>
    /// crear_paquete: publica una carpeta del juego tal y como la lee el lanzador.
    /// Deja pc/version.json, cada fichero entero en pc/archivos, su lista de trozos
    /// en pc/listas y los trozos en pc/trozos; con el .exe del lanzador, tambien
    /// lanzador.json y el .exe. Lo que ya estaba publicado se queda.
    /// </summary>
    public static class Paquete
    {
        private static int Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.WriteLine("uso: crear_paquete <carpeta del juego> <carpeta publicada> <version> <nombre> <ejecutable> [lanzador.exe]");
                return 2;
            }
            string juego = Path.GetFullPath(args[0]);
            string pc = Path.Combine(args[1], "pc");
            foreach (string d in new string[] { "archivos", "listas", "trozos" })
            {
                Directory.CreateDirectory(Path.Combine(pc, d));
            }

            List<object> archivos = new List<object>();
            string[] rutas = Directory.GetFiles(juego, "*", SearchOption.AllDirectories);
            Array.Sort(rutas, StringComparer.Ordinal);
            foreach (string ruta in rutas)
            {
                string rel = ruta.Substring(juego.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
                string sha = Sha(ruta);
                long tam = new FileInfo(ruta).Length;
                long tamgz;
                using (FileStream fs = File.OpenRead(ruta))
                {
                    tamgz = Comprime(fs, Path.Combine(pc, "archivos", sha + ".gz"));
                }

                // Los trozos se guardan mientras se corta, con los mismos cortes que hara el lanzador.
                // Un trozo que es el fichero entero ya esta en pc/archivos y no lleva lista.
                StringBuilder lista = new StringBuilder();
                List<Trozo> trozos = Cortador.Corta(ruta, delegate(Trozo t, byte[] buf, int ini)
                {
                    if (t.tam == tam) return;
                    long gz = Comprime(new MemoryStream(buf, ini, t.tam), Path.Combine(pc, "trozos", t.sha + ".gz"));
                    lista.Append(t.sha + " " + t.tam + " " + gz + "\n");
                });
                if (trozos.Count > 1)
                {
                    Comprime(new MemoryStream(Encoding.UTF8.GetBytes(lista.ToString())), Path.Combine(pc, "listas", sha + ".gz"));
                }

                Dictionary<string, object> f = new Dictionary<string, object>();
                f["ruta"] = rel;
                f["tam"] = tam;
                f["sha256"] = sha;
                f["tamgz"] = tamgz;
                f["lista"] = trozos.Count > 1 ? 1 : 0;
                archivos.Add(f);
                Console.WriteLine(rel + ": " + trozos.Count + " trozos");
            }

            // version.json va al final: hasta aqui el lanzador sigue viendo la version anterior.
            Dictionary<string, object> v = new Dictionary<string, object>();
            v["version"] = int.Parse(args[2]);
            v["nombre"] = args[3];
            v["fecha"] = DateTime.Now.ToString("yyyy-MM-dd");
            v["ejecutable"] = args[4];
            v["archivos"] = archivos;
            Escribe(Path.Combine(pc, "version.json"), v);
            Console.WriteLine("publicada " + args[3] + ": " + archivos.Count + " ficheros");

            if (args.Length > 5)
            {
                // El lanzador compara el 4o digito de su version con este numero.
                string exe = args[5];
                string archivo = "lanzador/" + Path.GetFileName(exe);
                Directory.CreateDirectory(Path.Combine(args[1], "lanzador"));
                File.Copy(exe, Path.Combine(args[1], archivo), true);
                Dictionary<string, object> l = new Dictionary<string, object>();
                l["version"] = AssemblyName.GetAssemblyName(exe).Version.Revision;
                l["sha256"] = Sha(exe);
                l["archivo"] = archivo;
                Escribe(Path.Combine(args[1], "lanzador.json"), l);
                Console.WriteLine("lanzador v" + l["version"] + " publicado");
            }
            return 0;
        }

        /// <summary>Guarda <paramref name="origen"/> comprimido si aun no esta y devuelve lo que ocupa.</summary>
        private static long Comprime(Stream origen, string destino)
        {
            if (!File.Exists(destino))
            {
                using (FileStream s = File.Create(destino))
                using (GZipStream gz = new GZipStream(s, CompressionMode.Compress))
                {
                    origen.CopyTo(gz);
                }
            }
            return new FileInfo(destino).Length;
        }

        private static string Sha(string ruta)
        {
            using (FileStream fs = File.OpenRead(ruta))
            using (SHA256 h = SHA256.Create())
            {
                return Cortador.Hex(h.ComputeHash(fs));
            }
        }

        private static void Escribe(string ruta, Dictionary<string, object> d)
        {
            File.WriteAllText(ruta, new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(d), Encoding.UTF8);
        }
    }
}
