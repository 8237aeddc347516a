using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace SlyLanzador
{
    /// <summary>
    /// Estado del lanzador (mirando, descargando, listo...).
    /// </summary>
    public enum Estado
    {
        Mirando, Descargando, Listo, SinConexion, Error, LanzadorNuevo
    }

    /// <summary>
    /// Telemetría del lanzador: cada aviso lleva el identificador del equipo
    /// (<c>s</c>), el paso, un valor y el idioma elegido (<c>l</c>).
    /// </summary>
    static class Telemetria
    {
        public const string Url = "https://slykingdom.example/api/ev";
        private static readonly DateTime inicio = DateTime.UtcNow;
        private static string id;

        /// <summary>
        /// Identificador del equipo: leído del disco y creado la primera vez.
        /// </summary>
        private static string Id()
        {
            // The id is cached on first use, so the disk is read at most once per run unless both
            // reads fail.
            if (id != null) { return id; }
            string[] rutas = new string[] {
                Path.Combine(Programa.Carpeta, "id_lanzador.txt"),
                Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "SlyKingdom", "id_lanzador.txt")
            };
            foreach (string r in rutas)
            {
                try
                {
                    if (File.Exists(r))
                    {
                        string v = File.ReadAllText(r).Trim();
                        // The length check rejects empty or edited files; a rejected value is
                        // replaced by a new id below.
                        if (v.Length >= 6 && v.Length <= 16) { id = v; return id; }
                    }
                }
                catch { }
            }
            // The first 12 hex characters of a GUID fit inside the 6–16 range accepted on read, so
            // the id reads back next time.
            id = Guid.NewGuid().ToString("N").Substring(0, 12);
            foreach (string r in rutas)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(r));
                    File.WriteAllText(r, id);
                    // It is written to the first location that succeeds; the LocalApplicationData
                    // copy is used only if the launcher folder cannot be written.
                    break;
                }
                catch { }
            }
            return id;
        }

        /// <summary>Segundos desde que se abrió el lanzador.</summary>
        public static int Segundos { get { return (int)(DateTime.UtcNow - inicio).TotalSeconds; } }

        /// <summary>
        /// Manda un aviso, sin esperar respuesta: si no hay red o el servidor
        /// no contesta, el lanzador sigue igual. En un hilo aparte y sin
        /// reintentar.
        ///
        /// El campo <c>l</c> lleva el idioma elegido en el lanzador
        /// (<c>Idioma.Codigo</c>), no el del sistema operativo.
        /// </summary>
        public static void Envia(string paso, int valor)
        {
            // The JSON is built by concatenation with no escaping, so paso and Idioma.Codigo must
            // not contain quotes or backslashes.
            string json = "{\"s\":\"" + Id() + "\",\"e\":\"lanzador\",\"d\":\"" + paso +
                          "\",\"v\":" + valor + ",\"o\":\"lanzador\",\"m\":false,\"l\":\"" +
                          Idioma.Codigo + "\"}";
            Thread th = new Thread(delegate()
            {
                try
                {
                    // Where TLS 1.3 is unknown, setting it throws and the fallback keeps TLS 1.2 alone.
                    try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls13 | SecurityProtocolType.Tls12; }
                    catch
                    {
                        try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
                    }
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Url);
                    req.Method = "POST";
                    req.ContentType = "application/json";
                    req.Timeout = 4000;
                    req.ReadWriteTimeout = 4000;
                    req.UserAgent = "SlyKingdomLanzador/" + Actualizador.VersionLanzador;
                    byte[] b = Encoding.UTF8.GetBytes(json);
                    req.ContentLength = b.Length;
                    using (Stream f = req.GetRequestStream())
                    {
                        f.Write(b, 0, b.Length);
                    }
                    // The response is disposed unread so the connection is released; any HTTP
                    // error just ends up in the catch.
                    using (WebResponse r = req.GetResponse()) { }
                }
                catch { }
            });
            // As a background thread it does not keep the process alive, so a send still in
            // progress is dropped on exit; EnviaYEspera exists for that case.
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>
        /// Como <c>Envia</c> pero después espera un rato, para que el aviso
        /// tenga tiempo de salir antes de que el lanzador se cierre.
        /// </summary>
        public static void EnviaYEspera(string paso, int valor)
        {
            Envia(paso, valor);
            // 1.5 s is shorter than the 4 s timeouts, so a slow server can still lose the event.
            System.Threading.Thread.Sleep(1500);
        }
    }
}
