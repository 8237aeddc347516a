/*
 * Brings a local game folder up to date with a published manifest, read either from a web server
 * or from a plain folder path, on a background thread while a window polls the public status
 * fields. Ejecuta reads pc/version.json through LeeVersion, checks each listed file against the
 * local copy and the .sly_instalado.json record, and plans chunk patches with Planea for files
 * flagged lista. It then hands the missing files to worker threads that run PonFichero, which
 * either rebuilds a file from old local chunks plus downloaded ones (BajaTrozos, Reconstruye) or
 * fetches the whole gzip with resumable BajaA, checking SHA-256 before moving it into place.
 * Progress counters are shared across threads through Interlocked, and the installed record is
 * saved even after a failed run so finished files pass the cheap check next time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;

namespace SlyLanzador
{
    /// <summary>
    /// Lo que sabe del servidor y de mi carpeta: qué versión hay, qué me falta y cómo bajarlo.
    /// Corre en un segundo plano; la pantalla pregunta su estado y su texto.
    /// </summary>
    public class Actualizador
    {
        /// <summary>La versión de este lanzador. Suba el lanzador y sube esto.</summary>
        public const int VersionLanzador = 7;

        /// <summary>
        /// One serializer is shared by the manifest, the launcher descriptor and the installed
        /// record; MaxJsonLength is raised because the default limit would reject a manifest that
        /// lists many files.
        /// </summary>
        private static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        // lo que la ventana pregunta
        public volatile Estado estado = Estado.Mirando;
        /// <summary>
        /// The window reads this while the worker thread writes it; volatile makes the latest value
        /// visible without locking.
        /// </summary>
        public volatile string texto = "Buscando actualizaciones...";
        /// <summary>
        /// Several download threads update both byte counters through Interlocked; aBajar can grow
        /// during a download when a chunked file falls back to a whole download.
        /// </summary>
        public long bajado;       // bytes comprimidos ya bajados
        public long aBajar;       // bytes comprimidos a bajar
        // El avance de la COMPROBACION: cuando la parte en comun es grande, esta suele ser la fase
        // larga y la barra ha de moverse mas que los numeros de abajo.
        public long comprobados;
        /// <summary>
        /// Reset and reused for two phases in Ejecuta: first the total size of every published
        /// file, then only the size of the existing local files that Planea will cut into chunks.
        /// </summary>
        public long aComprobar;
        public volatile int ficherosHechos;
        /// <summary>
        /// Number of files in the download queue, not of all published files.
        /// </summary>
        public volatile int ficherosTotal;
        /// <summary>
        /// Also counts chunk files already on disk from an earlier attempt, which BajaTrozos skips
        /// but still counts as done.
        /// </summary>
        public int trozosHechos;    // de los TROZOS que faltan (no de los ficheros)
        public int trozosTotal;
        /// <summary>
        /// Chunk threads per file; with hilos at 3 this allows up to 48 simultaneous requests, the
        /// same number as the connection limit set in the constructor.
        /// </summary>
        public int TrozosALaVez = 16; // cuantos trozos se bajan a la vez del mismo fichero
        public string nombreVersion = "";
        /// <summary>
        /// Set from the manifest, or, when offline, to an .exe found in the game folder; it stays
        /// empty when there is nothing to launch.
        /// </summary>
        public string ejecutable = "";

        public double mbps;       // a cuanto se baja, medido sobre los ultimos segundos
        /// <summary>
        /// MinValue means no sample has been taken yet.
        /// </summary>
        private DateTime tMuestra = DateTime.MinValue;
        private long bMuestra;

        /// <summary>
        /// The constructor trims trailing slashes and backslashes so Url can add exactly one
        /// separator.
        /// </summary>
        public readonly string baseUrl;    // https://... o la carpeta (una unidad de red tambien vale)
        public readonly string carpeta;    // la carpeta de AL LADO: donde estan juego y lanzador
        public readonly string carpetaJuego; // mi carpeta del juego dentro de la comun
        /// <summary>
        /// Ejecuta never starts more threads than there are files to fetch, and always starts at
        /// least one.
        /// </summary>
        public int hilos = 3;              // ficheros que se bajan a la vez
        /// <summary>
        /// When set, the installed record is ignored for the cheap check and every file of the
        /// right size is hashed.
        /// </summary>
        public bool reparar;               // comprobarlo todo aunque conste como bajado
        /// <summary>
        /// The default is a no-op delegate, so callers never need a null check before logging.
        /// </summary>
        public Action<string> log = delegate { };

        public Actualizador(string baseUrl, string carpeta)
        {
            this.baseUrl = baseUrl.TrimEnd('/', '\\');
            this.carpeta = carpeta;
            this.carpetaJuego = Path.Combine(carpeta, "juego");
            // El servidor no admite el protocolo viejo (SSL3/TLS1.0) y el .NET 4 no lo negocia solo.
            try { ServicePointManager.SecurityProtocol =
                  SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
            catch { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
            // Raises the framework's default per-host limit of two connections so the parallel
            // whole-file and chunk threads are not queued behind each other.
            ServicePointManager.DefaultConnectionLimit = 48;
        }

        /// <summary>Velocidad de bajada, medida sobre los ultimos segundos.</summary>
        public void MideVelocidad()
        {
            // The first call only stores a sample. Later calls less than a second apart return
            // unchanged, so the rate always covers at least one second.
            DateTime ahora = DateTime.UtcNow;
            if (tMuestra == DateTime.MinValue) { tMuestra = ahora; bMuestra = Interlocked.Read(ref bajado); return; }
            double seg = (ahora - tMuestra).TotalSeconds;
            if (seg < 1) return;
            long b = Interlocked.Read(ref bajado);
            // Bytes since the last sample, in MiB per second; Math.Max keeps the value at zero or
            // above when Ejecuta resets bajado between samples.
            double aho = Math.Max(0, b - bMuestra) / 1048576.0 / seg;
            // Exponential smoothing: with a previous 1.0 and a new sample of 2.0 (4 MiB in 2 s),
            // the shown value becomes 0.6 + 0.8 = 1.4.
            mbps = mbps <= 0 ? aho : mbps * 0.6 + aho * 0.4;
            tMuestra = ahora; bMuestra = b;
        }

        bool EsWeb { get { return baseUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                                   baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase); } }
        /// <summary>
        /// Web paths keep forward slashes. Folder paths convert them to the platform separator, so
        /// 'pc/version.json' becomes a file two levels under the base folder.
        /// </summary>
        string Url(string rel) { return EsWeb ? baseUrl + "/" + rel : Path.Combine(baseUrl, rel.Replace('/', Path.DirectorySeparatorChar)); }

        string LeeTexto(string rel)
        {
            if (!EsWeb) return File.ReadAllText(Url(rel), System.Text.Encoding.UTF8);
            // The tick count added as a query string makes every request URL distinct, so an
            // intermediate cache cannot answer with an old copy.
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(Url(rel) + "?t=" + DateTime.UtcNow.Ticks);
            // The 15-second limits keep a dead connection from stalling the check; a timeout
            // surfaces as an exception that callers catch.
            r.Timeout = 15000; r.ReadWriteTimeout = 15000; r.UserAgent = "SlyKingdomLanzador/" + VersionLanzador;
            using (WebResponse resp = r.GetResponse())
            using (StreamReader rd = new StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8))
                return rd.ReadToEnd();
        }

        // ------------------------------------------------------------------ version.json

        public static Version LeeVersion(string txt)
        {
            // version, ejecutable and archivos are required and a missing key throws; nombre and
            // fecha are optional.
            Dictionary<string, object> d = json.Deserialize<Dictionary<string, object>>(txt);
            Version v = new Version();
            v.version = Convert.ToInt32(d["version"]);
            if (d.ContainsKey("nombre")) v.nombre = Convert.ToString(d["nombre"]);
            if (d.ContainsKey("fecha")) v.fecha = Convert.ToString(d["fecha"]);
            v.ejecutable = Convert.ToString(d["ejecutable"]);
            // Each entry needs ruta, tam, sha256 and tamgz. The hash is lowercased so it compares
            // equal to Hex output, and lista counts only when it is exactly 1.
            foreach (object o in (ArrayList)d["archivos"])
            {
                Dictionary<string, object> f = (Dictionary<string, object>)o;
                v.archivos.Add(new Fichero {
                    ruta = Convert.ToString(f["ruta"]),
                    tam = Convert.ToInt64(f["tam"]),
                    sha256 = Convert.ToString(f["sha256"]).ToLowerInvariant(),
                    tamgz = Convert.ToInt64(f["tamgz"]),
                    lista = f.ContainsKey("lista") && Convert.ToInt32(f["lista"]) == 1
                });
            }
            return v;
        }

        /// <summary>Comprueba si el lanzador publicado es mas nuevo que este. Si lo es, lo baja a "nombre.nuevo" y
        /// devuelve su ruta: el que esta corriendo se cambiara a SI MISMO no puede (Windows tiene el .exe usado)
        /// y lo cambia un bat al salir.</summary>
        public string LanzadorNuevo(string exeActual)
        {
            // Any failure, including no connection, returns null so the current launcher keeps
            // running.
            try
            {
                Dictionary<string, object> d = json.Deserialize<Dictionary<string, object>>(LeeTexto("lanzador.json"));
                int v = Convert.ToInt32(d["version"]);
                if (v <= VersionLanzador) return null;
                string sha = Convert.ToString(d["sha256"]).ToLowerInvariant();
                string nuevo = exeActual + ".nuevo";
                log("hay lanzador nuevo (v" + v + "): se baja");
                texto = "Actualizando el lanzador...";
                // f is null, so this download is neither resumed nor counted in the progress
                // bytes.
                BajaA(Convert.ToString(d["archivo"]), nuevo, false, null);
                // A hash mismatch deletes the download and keeps this launcher.
                if (Sha(nuevo) != sha) { File.Delete(nuevo); log("el lanzador bajado no coincide: se sigue con este"); return null; }
                // Que lo publicado diga ser mas reciente NO basta: se mira tambien la version de dentro del .exe
                // bajado, para no "actualizarse" una y otra vez a la misma version que ya tiene.
                int interior = -1; try { interior = System.Reflection.AssemblyName.GetAssemblyName(nuevo).Version.Revision; } catch { } // el 4o digito de la version .NET
                // A file that cannot be read as an assembly leaves interior at -1, which this
                // check always rejects.
                if (interior <= VersionLanzador) { File.Delete(nuevo); log("el lanzador publicado dice v" + v + " pero por dentro es v" + interior + ": NO se cambia (se sigue con este)"); return null; }
                return nuevo;
            } catch (Exception e) { log("no se pudo mirar el lanzador: " + e.Message); return null; }
        }

        // ---------------------------------------------------------------------------
        // El trabajo entero, en un segundo plano.

        public void Ejecuta()
        {
            // Any unexpected exception ends in Estado.Error with its message in texto.
            try
            {
                estado = Estado.Mirando; texto = "Buscando actualizaciones...";
                Version pub;
                // If the manifest cannot be read, the previous installed record picks the message,
                // and with a recorded version the game can still start from its local .exe.
                try { pub = LeeVersion(LeeTexto("pc/version.json")); }
                catch (Exception e)
                {
                    log("sin conexion con " + baseUrl + ": " + e.Message);
                    Instalado ti = LeeInstalado();
                    estado = Estado.SinConexion;
                    texto = ti.version > 0 ? "No se pudo conectar para buscar actualizaciones." : "No se pudo conectar para descargar el juego.";
                    ejecutable = ti.version > 0 && ti.ficheros.Count > 0 ? EjecutableInstalado() : "";
                    return;
                }
                nombreVersion = pub.nombre; ejecutable = pub.ejecutable;
                Directory.CreateDirectory(carpetaJuego);
                // A missing or unreadable record gives an empty Instalado, which sends every file
                // through a full hash.
                Instalado ins = LeeInstalado();
                log("version publicada " + pub.nombre + " (" + pub.archivos.Count + " ficheros, " + Mb(pub.Total()) +
                    "); instalada " + (ins.version > 0 ? ins.nombre : "ninguna") + (reparar ? "; REPARAR: se comprueba todo" : ""));

                // ¿Que falta? Un fichero que consta como bajado y cuya fecha no se ha movido NO se vuelve a mirar.
                texto = reparar ? "Comprobando los archivos del juego..." : "Comprobando la instalación...";
                List<Fichero> faltan = new List<Fichero>();
                aComprobar = 0; comprobados = 0;
                foreach (Fichero f in pub.archivos) aComprobar += f.tam;
                // Lo que ya esta bien se apunta aqui; lo que se baje se va añadiendo.
                Instalado nuevo = new Instalado { version = ins.version, nombre = ins.nombre };
                foreach (Fichero f in pub.archivos)
                {
                    string local = Local(f.ruta);
                    FileInfo fi = new FileInfo(local);
                    bool listo = false;
                    // Only files of exactly the published size are considered. The cheap check
                    // needs the recorded size, write time in ticks and hash to all match;
                    // otherwise the file is hashed in full.
                    if (fi.Exists && fi.Length == f.tam)
                    {
                        Instalado.Marca m;
                        if (!reparar && ins.ficheros.TryGetValue(f.ruta, out m) && m.tam == f.tam &&
                            m.fecha == fi.LastWriteTimeUtc.Ticks && m.sha256 == f.sha256) listo = true;
                        else if (Sha(local) == f.sha256) listo = true;
                    }
                    // Counted whether or not the file was ready, so the check bar reaches
                    // aComprobar.
                    Interlocked.Add(ref comprobados, f.tam);
                    // The mark stores the current write time so the next run can skip hashing this
                    // file.
                    if (listo) nuevo.ficheros[f.ruta] = new Instalado.Marca { tam = f.tam, sha256 = f.sha256, fecha = fi.LastWriteTimeUtc.Ticks };
                    else faltan.Add(f);
                }
                // Sum of the whole compressed sizes, kept only to report how much chunking saved.
                long gzNormal = 0; foreach (Fichero f in faltan) gzNormal += f.tamgz;

                // La ruta por trozos: solo lo que aun no esta bajado, y solo de los ficheros que ya estan,
                // porque con una version entera cambiada entera no se gana nada (y se paga el analisis).
                aComprobar = 0; comprobados = 0;
                // Second-phase total: the bytes of the existing local files that Planea will read.
                foreach (Fichero f in faltan) if (f.lista && Existe(f)) aComprobar += new FileInfo(Local(f.ruta)).Length;
                if (aComprobar > 0) texto = "Preparando la actualización (comparando con lo que ya tienes)...";
                foreach (Fichero f in faltan)
                {
                    if (!f.lista || !Existe(f)) continue;
                    // A failed plan, for example no chunk list on the server or a bad line in it,
                    // only leaves the file for a whole download.
                    try { Planea(f); }
                    catch (Exception e) { f.porTrozos = false; log("sin trozos para " + f.ruta + " (" + e.Message + "): se baja entero"); }
                }

                if (faltan.Count > 0)
                {
                    estado = Estado.Descargando; aBajar = 0; bajado = 0; ficherosHechos = 0; ficherosTotal = faltan.Count;
                    trozosHechos = 0; trozosTotal = 0;
                    // Counts only chunks still missing, without duplicates within a file.
                    foreach (Fichero f in faltan) if (f.porTrozos) trozosTotal += TrozosQueFaltan(f).Count;
                    // Chunked files count only their missing compressed chunks; the others count
                    // their whole gzip size.
                    foreach (Fichero f in faltan) aBajar += f.porTrozos ? f.gzFaltan : f.tamgz;
                    log("hay que bajar " + faltan.Count + " ficheros: " + Mb(aBajar) + " comprimidos" +
                        (aBajar < gzNormal ? " (enteros serian " + Mb(gzNormal) + ": el resto se aprovecha de lo que ya tienes)" : ""));
                    texto = "Descargando " + (ins.version > 0 ? "la actualización " : "el juego ") + pub.nombre + "...";

                    // Descarga + comprobacion + escritura en paralelo (Fichero para poder reintentar).
                    string dDesc = Path.Combine(carpetaJuego, ".sly_descargas");
                    // .sly_descargas holds partial gzips, temporary outputs and the trozos
                    // subfolder. It survives a failed run so BajaA and BajaTrozos can resume from
                    // it.
                    Directory.CreateDirectory(dDesc);
                    // All workers drain this queue, each taking the queue's own lock.
                    Queue<Fichero> cola = new Queue<Fichero>(faltan);
                    List<string> errores = new List<string>();
                    // For example, hilos 3 with 2 files gives 2 threads.
                    int hilosReales = Math.Max(1, Math.Min(hilos, faltan.Count));
                    Thread[] ts = new Thread[hilosReales];
                    for (int i = 0; i < ts.Length; i++)
                    {
                        ts[i] = new Thread(delegate()
                        {
                            while (true)
                            {
                                Fichero f;
                                // A worker stops taking files once any error is recorded, so a
                                // failure ends the run after the files already in progress.
                                lock (cola) { if (cola.Count == 0 || errores.Count > 0) break; f = cola.Dequeue(); }
                                try
                                {
                                    // Entries with the same content share their temp files,
                                    // so they take turns.
                                    lock (string.Intern(f.sha256)) PonFichero(f, dDesc);
                                    // The mark is taken after the file is in place, so its write
                                    // time matches what the next run will see.
                                    FileInfo fi = new FileInfo(Local(f.ruta));
                                    // All workers share nuevo, so writes to its dictionary are
                                    // locked.
                                    lock (nuevo) nuevo.ficheros[f.ruta] = new Instalado.Marca { tam = f.tam, sha256 = f.sha256, fecha = fi.LastWriteTimeUtc.Ticks };
                                    Interlocked.Increment(ref ficherosHechos);
                                }
                                catch (Exception e) { lock (errores) errores.Add(f.ruta + ": " + e.Message); }
                            }
                        });
                        // Background threads do not keep the process alive if the window closes.
                        ts[i].IsBackground = true; ts[i].Start();
                    }
                    foreach (Thread t in ts) t.Join();
                    // Saved even on error, so files finished in this run pass the cheap check next
                    // time; version and nombre still hold the old values until the run completes.
                    lock (nuevo) GuardaInstalado(nuevo);
                    if (errores.Count > 0)
                    {
                        log("ERROR al bajar: " + errores[0]);
                        estado = Estado.Error;
                        texto = "La descarga se cortó. Pulsa REINTENTAR (lo ya bajado no se repite).";
                        return;
                    }
                    // Removed only after a complete download; a failure to delete is ignored.
                    try { Directory.Delete(dDesc, true); } catch { }
                }

                // Lo que sale de la version anterior y ya no esta se borra.
                int borrados = 0; HashSet<string> vigentes = new HashSet<string>();
                foreach (Fichero f in pub.archivos) vigentes.Add(f.ruta);
                // Any path in the previous record that the new manifest no longer lists is
                // deleted; an error on a single file is ignored.
                foreach (string r in ins.ficheros.Keys)
                {
                    if (vigentes.Contains(r)) continue;
                    try { string l = Local(r); if (File.Exists(l)) { File.Delete(l); borrados++; } } catch { }
                }
                if (borrados > 0) log("borrados " + borrados + " ficheros que ya no estan en la version");

                // The record takes the published version only now, after every file is in place.
                nuevo.version = pub.version; nuevo.nombre = pub.nombre;
                GuardaInstalado(nuevo);
                estado = Estado.Listo;
                texto = "El juego está al día (" + pub.nombre + ").";
                log("LISTO: " + pub.nombre + (faltan.Count > 0 ? " (" + faltan.Count + " ficheros nuevos)" : " (nada que bajar)"));
            }
            catch (Exception e)
            {
                log("ERROR: " + e);
                estado = Estado.Error;
                texto = "Algo salió mal: " + e.Message;
            }
        }

        // ------------------------------------------------------------------ instalado

        string RutaInstalado { get { return Path.Combine(carpetaJuego, ".sly_instalado.json"); } }

        /// <summary>
        /// Returns an empty record when the file is missing or cannot be parsed; a parse failure is
        /// logged.
        /// </summary>
        Instalado LeeInstalado()
        {
            try { if (File.Exists(RutaInstalado)) return json.Deserialize<Instalado>(File.ReadAllText(RutaInstalado, System.Text.Encoding.UTF8)); }
            catch (Exception e) { log("no se pudo leer lo instalado (" + e.Message + "): se comprueba todo"); }
            return new Instalado();
        }
        void GuardaInstalado(Instalado i)
        {
            // Writing to a .tmp first means a partly written JSON never takes the place of the
            // previous record.
            string tmp = RutaInstalado + ".tmp";
            File.WriteAllText(tmp, json.Serialize(i), System.Text.Encoding.UTF8);
            // File.Move fails when the target exists, so the old record is deleted first.
            if (File.Exists(RutaInstalado)) File.Delete(RutaInstalado);
            File.Move(tmp, RutaInstalado);
        }

        /// <summary>El .exe que hay en la carpeta del juego, por si no se conecta pero el juego ya esta bajado.</summary>
        string EjecutableInstalado()
        {
            // Returns the file name, not the full path, of the first listed .exe whose name does
            // not contain 'crash'; returns empty if there is none or the folder cannot be listed.
            try { foreach (string f in Directory.GetFiles(carpetaJuego, "*.exe"))
                { string n = Path.GetFileName(f).ToLowerInvariant(); if (!n.Contains("crash") && !n.Contains("unitycrash")) return Path.GetFileName(f); } }
            catch { }
            return "";
        }

        // ------------------------------------------------------------------ ficheros del juego

        string Local(string ruta)
        {
            // '..' and similar parts are resolved before the check, so a ruta such as '../x'
            // resolves beside carpetaJuego and throws.
            string l = Path.GetFullPath(Path.Combine(carpetaJuego, ruta.Replace('/', Path.DirectorySeparatorChar)));
            if (!l.StartsWith(Path.GetFullPath(carpetaJuego), StringComparison.OrdinalIgnoreCase))
                throw new Exception("ruta fuera de la carpeta del juego: " + ruta);
            return l;
        }

        /// <summary>
        /// Zero-length files and rutas that Local rejects count as absent, so they are never
        /// chunk-planned.
        /// </summary>
        bool Existe(Fichero f)
        {
            try { FileInfo fi = new FileInfo(Local(f.ruta)); return fi.Exists && fi.Length > 0; } catch { return false; }
        }

        // ------------------------------------------------------------------ por trozos

        void Planea(Fichero f)
        {
            // The chunk list is fetched by the file's whole-content hash and gunzipped. Each line
            // is 'sha size gzsize', and lines with fewer than three fields, such as an empty last
            // line, are skipped.
            string txt = System.Text.Encoding.UTF8.GetString(Gunzip(BajaBytes("pc/listas/" + f.sha256 + ".gz")));
            List<TrozoL> lista = new List<TrozoL>();
            foreach (string linea in txt.Split('\n'))
            {
                string[] p = linea.Trim().Split(' ');
                if (p.Length < 3) continue;
                // A badly formed number throws, and Ejecuta catches it and falls back to a whole
                // download.
                lista.Add(new TrozoL { sha = p[0], tam = int.Parse(p[1]), tamgz = long.Parse(p[2]) });
            }
            Dictionary<string, SlyTrozos.Trozo> locales = new Dictionary<string, SlyTrozos.Trozo>();
            // The callback adds each chunk's size to the progress bar; for a chunk hash that
            // repeats, only its first position is kept.
            foreach (SlyTrozos.Trozo t in SlyTrozos.Cortador.Corta(Local(f.ruta), delegate(SlyTrozos.Trozo tr, byte[] d, int n) { Interlocked.Add(ref comprobados, tr.tam); })) if (!locales.ContainsKey(t.sha)) locales[t.sha] = t;
            long aBajarDeVeras = 0, gzDeVeras = 0; int haceFalta = 0;
            HashSet<string> yaContados = new HashSet<string>();
            // Distinct remote chunks that are not found locally; a hash listed twice is counted
            // once because it is fetched once.
            foreach (TrozoL t in lista) if (!locales.ContainsKey(t.sha) && yaContados.Add(t.sha)) { aBajarDeVeras += t.tam; gzDeVeras += t.tamgz; haceFalta++; }
            // More than 60 % new data goes whole: for a 100 MB file with 70 MB of new chunks,
            // chunking is dropped.
            if (aBajarDeVeras > f.tam * 0.6)
            {
                f.porTrozos = false;
                log(f.ruta + ": cambio el " + (100 * aBajarDeVeras / Math.Max(1, f.tam)) + " %: se baja entero");
                return;
            }
            // Kept on the Fichero for BajaTrozos and Reconstruye, which run later on a worker
            // thread.
            f.porTrozos = true; f.trozos = lista; f.locales = locales; f.gzFaltan = gzDeVeras;
            log(f.ruta + ": por trozos, faltan " + haceFalta + " de " + lista.Count + " (" + Mb(gzDeVeras) + " comprimidos en vez de " + Mb(f.tamgz) + ")");
        }

        /// <summary>Los trozos DISTINTOS de un fichero que aun no estan bajados.</summary>
        static List<TrozoL> TrozosQueFaltan(Fichero f)
        {
            List<TrozoL> r = new List<TrozoL>();
            // Empty for a file that was never planned.
            if (f.trozos == null || f.locales == null) return r;
            HashSet<string> v = new HashSet<string>();
            foreach (TrozoL t in f.trozos) if (!f.locales.ContainsKey(t.sha) && v.Add(t.sha)) r.Add(t);
            return r;
        }

        /// <summary>
        /// Fetches every missing chunk of one file into dT in parallel, checking each before
        /// saving, and throws if any chunk still fails after its retries.
        /// </summary>
        void BajaTrozos(Fichero f, string dT)
        {
            List<TrozoL> pend = new List<TrozoL>();
            foreach (TrozoL t in TrozosQueFaltan(f))
            {
                string raw = Path.Combine(dT, t.sha + ".gz");
                // Chunks already saved in dT by an earlier attempt count as downloaded and are
                // skipped.
                if (File.Exists(raw)) { Interlocked.Add(ref bajado, new FileInfo(raw).Length); Interlocked.Increment(ref trozosHechos); continue; }
                pend.Add(t);
            }
            if (pend.Count == 0) return;
            // sig starts at -1 so the first Interlocked.Increment hands out index 0; each index
            // goes to exactly one thread.
            DateTime t0 = DateTime.UtcNow; int sig = -1;
            Exception fallo = null;
            int nh = Math.Max(1, Math.Min(TrozosALaVez, pend.Count));
            Thread[] ts = new Thread[nh];
            for (int i = 0; i < ts.Length; i++)
            {
                ts[i] = new Thread(delegate()
                {
                    while (true)
                    {
                        int a = Interlocked.Increment(ref sig);
                        // Threads stop picking new chunks once any chunk has failed.
                        if (a >= pend.Count || fallo != null) return;
                        TrozoL t = pend[a];
                        string raw = Path.Combine(dT, t.sha + ".gz");
                        // Up to four attempts per chunk, with waits of 500, 1000 and 1500 ms
                        // between them.
                        int intentos = 1;
                        while (true)
                        {
                            try
                            {
                                // se baja primero y se comprueba ANTES de guardar: un trozo malo no se guarda nunca
                                byte[] gz = BajaBytes("pc/trozos/" + t.sha + ".gz");
                                byte[] pl = Gunzip(gz);
                                using (SHA256 sh = SHA256.Create())
                                    if (pl.Length != t.tam || Hex(sh.ComputeHash(pl)) != t.sha) throw new Exception("un trozo llego mal");
                                // cada hilo lo guarda con nombre temporal propio para no pisarse
                                string r = raw + "." + Thread.CurrentThread.ManagedThreadId + ".part";
                                File.WriteAllBytes(r, gz);
                                // If the move fails but the final file exists, the chunk counts as
                                // saved; otherwise the error goes to the retry.
                                try { File.Move(r, raw); } catch { try { File.Delete(r); } catch { } if (!File.Exists(raw)) throw; }
                                Interlocked.Add(ref bajado, gz.Length); Interlocked.Increment(ref trozosHechos);
                                break;
                            }
                            catch (Exception e) { if (intentos >= 4) { fallo = e; return; } Thread.Sleep(500 * intentos); }
                            intentos++;
                        }
                    }
                });
                ts[i].IsBackground = true; ts[i].Start();
            }
            foreach (Thread t in ts) t.Join();
            // The first recorded failure is rethrown to Reconstruye, and from there to PonFichero.
            if (fallo != null) throw new Exception("trozos: " + fallo.Message);
            log(f.ruta + ": " + pend.Count + " trozos bajados en " + (DateTime.UtcNow - t0).TotalSeconds.ToString("0.0") + " s (" + nh + " a la vez)");
        }

        /// <summary>
        /// Writes the new file to a temporary path from old and downloaded chunks, checks its whole
        /// hash, then replaces the old file.
        /// </summary>
        void Reconstruye(Fichero f, string dDesc)
        {
            // tmp is the same path that PonFichero uses for a whole download, which is why callers
            // serialize work by hash.
            string dest = Local(f.ruta), tmp = Path.Combine(dDesc, f.sha256 + ".tmp");
            string dT = Path.Combine(dDesc, "trozos"); Directory.CreateDirectory(dT);
            // All missing chunks are on disk before writing starts, so the assembly below reads
            // them from dT.
            BajaTrozos(f, dT);
            string sha;
            using (FileStream viejo = File.OpenRead(dest))
            using (FileStream nuevo = File.Create(tmp))
            using (SHA256 h = SHA256.Create())
            {
                byte[] buf = new byte[256 * 1024];
                // Chunks are written in list order; each comes from its recorded position in the
                // old file or from the saved download.
                foreach (TrozoL t in f.trozos)
                {
                    // mio points at buf for local chunks and at a fresh array for remote ones.
                    byte[] mio = buf; int n;
                    SlyTrozos.Trozo local;
                    if (f.locales.TryGetValue(t.sha, out local))
                    {
                        viejo.Seek(local.pos, SeekOrigin.Begin); n = 0;
                        // Read can return fewer bytes than asked, so it loops until the whole
                        // chunk is in buf.
                        while (n < local.tam) { int r = viejo.Read(buf, n, local.tam - n); if (r <= 0) throw new Exception("el fichero viejo se acabo antes de tiempo"); n += r; }
                    }
                    else { mio = TrozoRemoto(t, dT); n = mio.Length; }
                    // Hashing while writing avoids reading the rebuilt file a second time.
                    h.TransformBlock(mio, 0, n, null, 0);
                    nuevo.Write(mio, 0, n);
                }
                h.TransformFinalBlock(buf, 0, 0);
                sha = Hex(h.Hash);
            }
            // A mismatch discards the output and leaves the old file untouched.
            if (sha != f.sha256) { File.Delete(tmp); throw new Exception("la huella del fichero rehecho no coincide"); }
            File.Delete(dest); File.Move(tmp, dest);
        }

        byte[] TrozoRemoto(TrozoL t, string dT)
        {
            string raw = Path.Combine(dT, t.sha + ".gz"); // el raw se guarda: si la conexion se corta se reanuda
            byte[] gz;
            // Reuses the saved gzip when present; otherwise it downloads, saves and counts it.
            if (File.Exists(raw)) gz = File.ReadAllBytes(raw);
            else { gz = BajaBytes("pc/trozos/" + t.sha + ".gz"); File.WriteAllBytes(raw, gz); Interlocked.Add(ref bajado, gz.Length); }
            byte[] pl = Gunzip(gz);
            using (SHA256 h = SHA256.Create())
                if (pl.Length != t.tam || Hex(h.ComputeHash(pl)) != t.sha) { File.Delete(raw); throw new Exception("un trozo llego mal"); }
            return pl;
        }

        byte[] BajaBytes(string rel)
        {
            if (!EsWeb) return File.ReadAllBytes(Url(rel));
            // The whole body is buffered in memory and nothing is resumed, so an interrupted call
            // starts over.
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(Url(rel));
            r.Timeout = 20000; r.ReadWriteTimeout = 30000; r.UserAgent = "SlyKingdomLanzador/" + VersionLanzador;
            using (WebResponse resp = r.GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
        }

        /// <summary>
        /// Decompresses fully into memory; data that is not valid gzip throws.
        /// </summary>
        static byte[] Gunzip(byte[] gz)
        {
            using (MemoryStream ms = new MemoryStream(gz))
            using (GZipStream gs = new GZipStream(ms, CompressionMode.Decompress))
            using (MemoryStream o = new MemoryStream()) { gs.CopyTo(o); return o.ToArray(); }
        }

        // ------------------------------------------------------------------ un fichero

        void PonFichero(Fichero f, string dDesc)
        {
            string raw = Path.Combine(dDesc, f.sha256 + ".gz"); // referencia y comprimido temporal, en la carpeta de DENTRO
            // Up to four attempts, with waits of 1, 2 and 3 seconds between them.
            for (int intento = 1; ; intento++)
            {
                try
                {
                    if (f.porTrozos)
                    {
                        // The first chunked failure rethrows into the retry below. From the second
                        // attempt on, a failure switches the file to a whole download and adds its
                        // gzip size to aBajar.
                        try { Reconstruye(f, dDesc); break; }
                        catch (Exception e)
                        {
                            if (intento < 2) throw;
                            log("por trozos no salio (" + e.Message + "): " + f.ruta + " se baja entero");
                            f.porTrozos = false;
                            Interlocked.Add(ref aBajar, f.tamgz);
                        }
                    }
                    // Resumes a partial gzip left in dDesc by an earlier attempt or run.
                    BajaA("pc/archivos/" + f.sha256 + ".gz", raw, true, f);
                    string tmp = Path.Combine(dDesc, f.sha256 + ".tmp");
                    string sha;
                    try
                    {
                        using (FileStream raw_ = File.OpenRead(raw))
                        using (GZipStream gz = new GZipStream(raw_, CompressionMode.Decompress))
                        using (FileStream salida = File.Create(tmp))
                        using (SHA256 h = SHA256.Create())
                        {
                            byte[] buf = new byte[64 * 1024]; int n;
                            // Unpacks and hashes in a single pass.
                            while ((n = gz.Read(buf, 0, buf.Length)) > 0) { h.TransformBlock(buf, 0, n, null, 0); salida.Write(buf, 0, n); }
                            h.TransformFinalBlock(buf, 0, 0);
                            sha = Hex(h.Hash);
                        }
                        if (sha != f.sha256) throw new Exception("la huella no coincide");
                    }
                    // Both the unpacked temp and the compressed download are deleted when they do
                    // not unpack or on mismatch, so the retry cannot resume from corrupt data.
                    catch { File.Delete(tmp); File.Delete(raw); throw; }
                    string dest = Local(f.ruta);
                    // The destination folder may not exist yet for a new file, and the old copy is
                    // removed because File.Move does not overwrite.
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    if (File.Exists(dest)) File.Delete(dest);
                    File.Move(tmp, dest);
                    File.Delete(raw);
                    break;
                }
                catch (Exception e)
                {
                    if (intento >= 4) throw;
                    log("reintento " + intento + " de " + f.ruta + ": " + e.Message);
                    Thread.Sleep(1000 * intento);
                }
            }
        }

        /// <summary>Baja un fichero del servidor. Reanuda si ya hay un pedazo (rel es relativo a la carpeta base).</summary>
        void BajaA(string rel, string destino, bool reanuda, Fichero f)
        {
            // ya is the size already on disk when resuming is asked for, and zero otherwise.
            long ya = reanuda && File.Exists(destino) ? new FileInfo(destino).Length : 0;
            // f is null for the launcher download, which skips these size checks and the progress
            // counting.
            if (f != null && ya > f.tamgz) { File.Delete(destino); ya = 0; }   // un sobrante
            // A complete gzip from earlier counts as downloaded without any request.
            if (f != null && ya == f.tamgz) { Interlocked.Add(ref bajado, ya); return; }

            if (!EsWeb)
            {
                using (FileStream entrada = File.OpenRead(Url(rel)))
                using (FileStream salida = new FileStream(destino, ya > 0 ? FileMode.Append : FileMode.Create))
                {
                    entrada.Seek(ya, SeekOrigin.Begin);
                    // The resumed part is counted once here, and Copia counts only the new bytes.
                    if (f != null) Interlocked.Add(ref bajado, ya);
                    Copia(entrada, salida, f != null);
                }
                return;
            }
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Url(rel));
            req.Timeout = 20000; req.ReadWriteTimeout = 30000; req.UserAgent = "SlyKingdomLanzador/" + VersionLanzador;
            // Asks the server only for the bytes from ya onward.
            if (ya > 0) req.AddRange(ya);
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            {
                bool parte = resp.StatusCode == HttpStatusCode.PartialContent;
                // A server that ignores the range answers with the whole file instead of 206, so
                // the file is rewritten from the start.
                if (ya > 0 && !parte) ya = 0;
                if (f != null) Interlocked.Add(ref bajado, ya);
                using (Stream entrada = resp.GetResponseStream())
                using (FileStream salida = new FileStream(destino, ya > 0 ? FileMode.Append : FileMode.Create))
                    Copia(entrada, salida, f != null);
            }
        }

        /// <summary>
        /// Adds each written block to bajado only when the caller tracks progress.
        /// </summary>
        void Copia(Stream entrada, Stream salida, bool cuenta)
        {
            byte[] buf = new byte[64 * 1024]; int n;
            while ((n = entrada.Read(buf, 0, buf.Length)) > 0)
            {
                salida.Write(buf, 0, n);
                if (cuenta) Interlocked.Add(ref bajado, n);
            }
        }

        // ------------------------------------------------------------------ utilidades

        public static string Sha(string ruta)
        {
            // Lowercase hex of the file's SHA-256, the same form as the manifest hashes after
            // LeeVersion lowercases them.
            using (FileStream fs = File.OpenRead(ruta)) using (SHA256 h = SHA256.Create()) return Hex(h.ComputeHash(fs));
        }

        /// <summary>
        /// Two lowercase hex digits per byte, for example {0x0A, 0xFF} gives '0aff'.
        /// </summary>
        static string Hex(byte[] b)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Divides by 1048576 and keeps one decimal: 1572864 bytes gives 1.5 MB, with the current
        /// culture's decimal separator.
        /// </summary>
        public static string Mb(long b) { return (b / 1048576.0).ToString("0.0") + " MB"; }
    }
}
