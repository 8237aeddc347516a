using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SlyTrozos
{
    /// <summary>
    /// Un trozo (o el archivo entero): posición en el archivo original,
    /// longitud y hash.
    /// </summary>
    public struct Trozo
    {
        public long pos;
        public int tam;
        public string sha;
    }

    /// <summary>
    /// Corte por contenido (FastCDC): mira el propio fichero, con una tabla
    /// de "dientes" (gear) que da un número por cada byte que pasa. Cuando
    /// ese número cae en una forma concreta se abre un trozo nuevo.
    ///
    /// No hay posiciones fijas: como los límites vienen del CONTENIDO y
    /// no del desplazamiento, un hueco metido en medio del archivo solo
    /// estropea los trozos que lo tocan. El resto queda idéntico y no se
    /// descarga otra vez.
    ///
    /// Las dos rutas de corte tienen que ser las mismas: si no, cada
    /// actualización te invalida el local y baja todo otra vez.
    /// </summary>
    public static class Cortador
    {
        /// <summary>
        /// Min, Medio and Max bound every chunk: only the last piece of a file can be shorter than
        /// Min, and no chunk ever exceeds Max.
        /// </summary>
        public const int Min = 16 * 1024;
        public const int Medio = 64 * 1024;
        public const int Max = 256 * 1024;

        // Máscaras de FastCDC: más estricta antes del tamaño medio, más
        // relajada después, así los trozos no se amontonan en ninguno de
        // los dos extremos.
        private const ulong MascaraS = 0x0003590703530000UL;
        /// <summary>
        /// MascaraL has fewer bits set than MascaraS, so past Medio a cut becomes more likely and
        /// sizes drift back toward the middle.
        /// </summary>
        private const ulong MascaraL = 0x0000D90003530000UL;

        /// <summary>
        /// Los "dientes" de FastCDC: 256 números de 64 bits, uno para cada
        /// valor posible del byte. El generador es fijo, porque la tabla
        /// tiene que ser siempre la misma.
        /// </summary>
        private static readonly ulong[] Gear = HazGear();

        /// <summary>
        /// Same seed and same mixing steps give the same 256 values on every run and machine;
        /// changing any constant moves every cut and makes all stored chunks stale.
        /// </summary>
        private static ulong[] HazGear()
        {
            ulong[] g = new ulong[256];
            ulong e = 6535226432533276657UL;
            for (int i = 0; i < 256; i++)
            {
                e += 0x9E3779B97F4A7C15UL;
                ulong x = e;
                x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9UL;
                x = (x ^ (x >> 27)) * 0x94D049BB133111EBUL;
                g[i] = x ^ (x >> 31);
            }
            return g;
        }

        /// <summary>
        /// Longitud del trozo que empieza en buf+<paramref name="ini"/> y
        /// tiene <paramref name="n"/> bytes como mucho. Es FastCDC: hasta
        /// el mínimo no se mira nada, a partir de ahí manda el corte del
        /// contenido sobre la tabla <c>Gear</c> y, si nunca cae en su
        /// sitio, el tamaño máximo lo zanja.
        /// </summary>
        public static int Corte(byte[] buf, int ini, int n)
        {
            // Input of Min bytes or fewer becomes a single chunk; this is also where the tail of a
            // file lands.
            if (n <= Min)
            {
                return n;
            }
            int fin = Math.Min(n, Max);
            int mitad = Math.Min(n, Medio);
            ulong h = 0;
            // Hashing starts at Min and h starts at 0, so the result depends only on the bytes
            // from ini+Min onward; no state carries over from the previous chunk.
            int i = Min;
            while (i < mitad)
            {
                // The shift pushes older bytes out of the 64 bits, so the test looks at a sliding
                // window of recent content.
                h = (h << 1) + Gear[buf[ini + i]];
                if ((h & MascaraS) == 0)
                {
                    // i + 1 includes the byte that matched; for example, a match at i = 20000
                    // gives a chunk of 20001 bytes.
                    return i + 1;
                }
                i++;
            }
            while (i < fin)
            {
                h = (h << 1) + Gear[buf[ini + i]];
                if ((h & MascaraL) == 0)
                {
                    return i + 1;
                }
                i++;
            }
            return fin;
        }

        /// <summary>
        /// Corta <paramref name="ruta"/> en trozos por contenido y
        /// devuelve cada trozo con su hash.
        ///
        /// En memoria de a 2 MiB como mucho: un trozo nunca pasa de
        /// 256 KiB, así que siempre hay un buffer entero delante y el
        /// resultado es el mismo que si se cortara todo de golpe.
        ///
        /// <paramref name="cada"/>, si no es null, se llama con cada trozo,
        /// el buffer y el desplazamiento donde empieza, para quedarse con
        /// sus bytes. Ese rango del buffer sólo vale durante esa llamada.
        /// </summary>
        public static List<Trozo> Corta(string ruta, Action<Trozo, byte[], int> cada)
        {
            List<Trozo> trozos = new List<Trozo>();

            const int CHUNK = 2 * 1024 * 1024;
            byte[] buf = new byte[CHUNK];
            int lleno = 0;   // bytes cargados
            int pos = 0;     // desde dónde corta
            long offset = 0;

            using (FileStream fs = File.OpenRead(ruta))
            using (SHA256 sha = SHA256.Create())
            {
                bool fin = false;
                while (true)
                {
                    // Refilling whenever fewer than Max bytes are left means Corte always sees
                    // either Max bytes or the true end of the file, so cuts match those of a
                    // single whole-file pass.
                    if (!fin && lleno - pos < Max)
                    {
                        if (pos > 0)
                        {
                            // que el trozo en curso quede cargado entero
                            Buffer.BlockCopy(buf, pos, buf, 0, lleno - pos);
                            // The moved bytes sit at the start, so pos resets to 0 and lleno
                            // counts only what is still uncut.
                            lleno -= pos;
                            pos = 0;
                        }
                        while (lleno < CHUNK)
                        {
                            int r = fs.Read(buf, lleno, CHUNK - lleno);
                            // Read returning 0 marks the end of the file; fin stops further
                            // refills and the remaining bytes are drained chunk by chunk.
                            if (r <= 0)
                            {
                                fin = true;
                                break;
                            }
                            lleno += r;
                        }
                    }

                    int rest = lleno - pos;
                    // An empty file yields an empty list.
                    if (rest <= 0)
                    {
                        break;
                    }
                    int len = Corte(buf, pos, rest);
                    Trozo t = new Trozo();
                    t.pos = offset;
                    t.tam = len;
                    // The same SHA256 instance is reused; ComputeHash starts fresh on every call,
                    // so each hash covers only its own range.
                    t.sha = Hex(sha.ComputeHash(buf, pos, len));
                    trozos.Add(t);
                    if (cada != null)
                    {
                        // The next refill shifts buf, so the callback must copy whatever it needs
                        // before returning.
                        cada(t, buf, pos);
                    }
                    pos += len;
                    offset += len;
                }
            }
            return trozos;
        }

        public static string Hex(byte[] b)
        {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b)
            {
                // x2 gives lowercase, two digits per byte: a SHA-256 hash becomes 64 characters.
                sb.Append(x.ToString("x2"));
            }
            return sb.ToString();
        }

    }
}
