/*
 * Keeps the launcher's interface language as a cached flag. The flag is loaded lazily from
 * idioma.txt in the program folder, or from the Windows UI culture when that file is absent, and
 * written back whenever it is set. T picks a Spanish or English string by that flag, and Motor
 * maps known Spanish engine messages to English, returning unmatched text unchanged.
 */
using System;
using System.Globalization;
using System.IO;

namespace SlyLanzador
{
    /// <summary>Idioma de la interfaz del lanzador (Español / English). Se recuerda en idioma.txt.</summary>
    internal static class Idioma
    {
        /// <summary>
        /// -1 means not loaded yet, 0 means Spanish and 1 means English.
        /// </summary>
        private static int ing = -1;

        public static bool Ingles
        {
            get
            {
                if (ing < 0)
                {
                    // Spanish is set before reading, so a failed read leaves Spanish and the file
                    // is not read again on later calls.
                    ing = 0;
                    try
                    {
                        string f = Path.Combine(Programa.Carpeta, "idioma.txt");
                        // Only "en" after trimming, in any letter case, counts as English; any
                        // other file content means Spanish.
                        if (File.Exists(f))
                            ing = File.ReadAllText(f).Trim().ToLowerInvariant() == "en" ? 1 : 0;
                        else
                            // Primera vez: el idioma de Windows.
                            ing = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "es" ? 0 : 1;
                    }
                    catch { }
                }
                return ing == 1;
            }
            set
            {
                // The cached value changes even if writing the file fails, so the choice then
                // lasts only for this run.
                ing = value ? 1 : 0;
                try { File.WriteAllText(Path.Combine(Programa.Carpeta, "idioma.txt"), value ? "en" : "es"); }
                catch { }
            }
        }

        /// <summary>Código del idioma ("en" / "es").</summary>
        public static string Codigo { get { return Ingles ? "en" : "es"; } }

        public static string T(string es, string en)
        {
            return Ingles ? en : es;
        }

        /// <summary>Traduce los textos de progreso y de error que vienen del motor de actualización.</summary>
        public static string Motor(string s)
        {
            // In Spanish mode, and for null or empty input, the text is returned as given.
            if (!Ingles || string.IsNullOrEmpty(s)) return s;
            string[,] pares =
            {
                { "Buscando actualizaciones...", "Checking for updates..." },
                { "Actualizando el lanzador...", "Updating the launcher..." },
                { "No se pudo conectar para buscar actualizaciones.", "Could not connect to check for updates." },
                { "No se pudo conectar para descargar el juego.", "Could not connect to download the game." },
                { "Comprobando los archivos del juego...", "Checking the game files..." },
                { "Comprobando la instalación...", "Checking the installation..." },
                { "Preparando la actualización (comparando con lo que ya tienes)...", "Preparing the update (comparing with what you have)..." },
                { "La descarga se cortó. Pulsa REINTENTAR (lo ya bajado no se repite).", "The download stopped. Press RETRY (what you already have is kept)." },
                { "Falta la dirección de descargas (lanzador.ini).", "The download address is missing (lanzador.ini)." },
            };
            for (int i = 0; i < pares.GetLength(0); i++) if (s == pares[i, 0]) return pares[i, 1];
            // Each Substring offset equals its prefix length, so the remainder is kept; for
            // example "Descargando el juego 3/10" becomes "Downloading the game 3/10".
            if (s.StartsWith("Descargando la actualización ")) return "Downloading update " + s.Substring(29);
            if (s.StartsWith("Descargando el juego ")) return "Downloading the game " + s.Substring(21);
            if (s.StartsWith("El juego está al día (")) return "The game is up to date (" + s.Substring(22);
            if (s.StartsWith("Algo salió mal: ")) return "Something went wrong: " + s.Substring(16);
            return s;
        }
    }
}
