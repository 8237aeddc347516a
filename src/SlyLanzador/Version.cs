using System.Collections.Generic;

namespace SlyLanzador
{
    /// <summary>Lo que dice pc/version.json: la versión publicada y sus ficheros.</summary>
    public class Version
    {
        public int version;
        public string nombre = "";
        public string fecha = "";
        public string ejecutable = "";
        public List<Fichero> archivos = new List<Fichero>();

        /// <summary>Lo que ocupa la versión entera, sin comprimir.</summary>
        public long Total()
        {
            long t = 0;
            foreach (Fichero f in archivos) t += f.tam;
            return t;
        }
    }

    /// <summary>Un fichero publicado y, si se rehace por trozos, su plan.</summary>
    public class Fichero
    {
        public string ruta;
        public long tam;
        public string sha256;
        public long tamgz;
        public bool lista;          // hay pc/listas/<sha256>.gz: se puede rehacer por trozos

        // el plan por trozos (Planea)
        public bool porTrozos;
        public List<TrozoL> trozos;
        public Dictionary<string, SlyTrozos.Trozo> locales;   // sha -> donde esta en el fichero viejo
        public long gzFaltan;       // bytes comprimidos de los trozos que faltan
    }

    /// <summary>Una línea de la lista de trozos: sha tam tamgz.</summary>
    public class TrozoL
    {
        public string sha;
        public int tam;
        public long tamgz;
    }

    /// <summary>Lo que hay bajado en juego/.sly_instalado.json.</summary>
    public class Instalado
    {
        public int version;
        public string nombre = "";
        public Dictionary<string, Marca> ficheros = new Dictionary<string, Marca>();

        /// <summary>Cómo estaba un fichero cuando se dio por bueno.</summary>
        public class Marca
        {
            public long tam;
            public string sha256;
            public long fecha;      // LastWriteTimeUtc.Ticks
        }
    }
}
