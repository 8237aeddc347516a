using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace SlyLanzador
{
    /// <summary>
    /// La ventana del lanzador. El Actualizador trabaja en un segundo plano y un
    /// reloj enseña su estado; al acabar, JUGAR o REINTENTAR. Si esta carpeta no
    /// tiene instalación (o se pidió --instalar), ofrece instalar.
    /// </summary>
    internal class Ventana : Form
    {
        private readonly Label titulo = new Label();
        private readonly Label lblTexto = new Label();
        private readonly ProgressBar barra = new ProgressBar();
        private readonly Label lblDetalle = new Label();
        private readonly CheckBox escritorio = new CheckBox();
        private readonly Button boton = new Button();
        private readonly LinkLabel idioma = new LinkLabel();
        private readonly System.Windows.Forms.Timer reloj = new System.Windows.Forms.Timer();

        private readonly bool instalar;     // la vista de instalar en vez de la de actualizar
        private string fallo = "";          // lo que salió mal al instalar
        private Actualizador act;           // null si falta la dirección de descargas
        private Thread hilo;
        private bool trabajando;

        public Ventana()
        {
            Text = Instalador.Nombre;
            ClientSize = new Size(520, 220);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            titulo.Font = new Font(Font.FontFamily, 18, FontStyle.Bold);
            titulo.SetBounds(20, 15, 480, 36);
            lblTexto.SetBounds(20, 58, 480, 36);
            barra.SetBounds(20, 98, 480, 22);
            barra.Maximum = 1000;
            lblDetalle.SetBounds(20, 126, 480, 20);
            escritorio.SetBounds(20, 100, 480, 24);
            boton.SetBounds(340, 162, 160, 40);
            boton.Font = new Font(Font.FontFamily, 12, FontStyle.Bold);
            boton.Click += Pulsa;
            idioma.SetBounds(20, 176, 150, 20);
            idioma.LinkClicked += delegate { Idioma.Ingles = !Idioma.Ingles; Textos(); };
            Controls.AddRange(new Control[] { titulo, lblTexto, barra, lblDetalle, escritorio, boton, idioma });
            reloj.Interval = 250;
            reloj.Tick += Mira;

            Telemetria.Envia("abre_ventana", 0);
            instalar = !Instalador.Instalado(Programa.Carpeta) ||
                Array.IndexOf(Environment.GetCommandLineArgs(), "--instalar") >= 0;
            string url = Programa.Url();
            // Sin dirección no se intenta nada: Textos dice que falta.
            if (!instalar && url != "")
            {
                act = new Actualizador(url, Programa.Carpeta);
                act.log = Apunta(Programa.Carpeta);
                Arranca();
            }
            Textos();
        }

        /// <summary>Un log que se añade a lanzador.log de esa carpeta.</summary>
        private static Action<string> Apunta(string carpeta)
        {
            string ruta = Path.Combine(carpeta, "lanzador.log");
            object cerrojo = new object();     // los hilos del motor escriben a la vez
            return delegate(string s)
            {
                lock (cerrojo)
                {
                    try { File.AppendAllText(ruta, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + s + Environment.NewLine); }
                    catch { }
                }
            };
        }

        private void Arranca()
        {
            trabajando = true;
            hilo = new Thread(Trabaja);
            hilo.IsBackground = true;
            hilo.Start();
            reloj.Start();
        }

        /// <summary>En segundo plano: primero el propio lanzador, después el juego.</summary>
        private void Trabaja()
        {
            // Recién cambiado el lanzador no se vuelve a mirar.
            if (!Programa.RecienActualizado && act.LanzadorNuevo(Application.ExecutablePath) != null)
            {
                act.estado = Estado.LanzadorNuevo;
                return;
            }
            act.Ejecuta();
        }

        private void Mira(object sender, EventArgs e)
        {
            act.MideVelocidad();
            if (!hilo.IsAlive)
            {
                reloj.Stop();
                trabajando = false;
                if (act.estado == Estado.LanzadorNuevo)
                {
                    CambiaLanzador();
                    return;
                }
                Telemetria.Envia("fin_" + act.estado.ToString().ToLowerInvariant(), Telemetria.Segundos);
            }
            Textos();
        }

        /// <summary>Con el juego ya aquí se puede jugar, aunque no haya conexión.</summary>
        private bool PuedeJugar
        {
            get { return act.estado == Estado.Listo || (act.estado == Estado.SinConexion && act.ejecutable != ""); }
        }

        /// <summary>Pone todos los textos en el idioma elegido.</summary>
        private void Textos()
        {
            titulo.Text = Instalador.Nombre;
            idioma.Text = Idioma.T("English", "Español");
            escritorio.Text = Idioma.T("Crear un acceso en el escritorio", "Create a desktop shortcut");
            escritorio.Visible = instalar;
            barra.Visible = act != null;
            lblDetalle.Visible = trabajando;
            if (instalar)
            {
                lblTexto.Text = fallo != "" ? fallo : Idioma.T(
                    Instalador.Nombre + " se instalará en " + Instalador.CarpetaPorDefecto,
                    Instalador.Nombre + " will be installed in " + Instalador.CarpetaPorDefecto);
                boton.Text = Idioma.T("INSTALAR", "INSTALL");
                return;
            }
            if (act == null)
            {
                lblTexto.Text = Idioma.Motor("Falta la dirección de descargas (lanzador.ini).");
                boton.Visible = false;
                return;
            }
            lblTexto.Text = Idioma.Motor(act.texto);
            bool bajando = act.estado == Estado.Descargando;
            long hecho = bajando ? Interlocked.Read(ref act.bajado) : Interlocked.Read(ref act.comprobados);
            long total = bajando ? act.aBajar : act.aComprobar;
            barra.Value = act.estado == Estado.Listo ? barra.Maximum :
                total > 0 ? (int)Math.Min(barra.Maximum, hecho * barra.Maximum / total) : 0;
            string d = Actualizador.Mb(hecho) + Idioma.T(" de ", " of ") + Actualizador.Mb(total);
            if (bajando)
            {
                d += "  ·  " + act.mbps.ToString("0.0") + " MB/s  ·  " + Idioma.T("archivos ", "files ") +
                     act.ficherosHechos + "/" + act.ficherosTotal;
                if (act.trozosTotal > 0) d += "  ·  " + Idioma.T("trozos ", "pieces ") + act.trozosHechos + "/" + act.trozosTotal;
            }
            lblDetalle.Text = d;
            boton.Visible = !trabajando;
            boton.Text = PuedeJugar ? Idioma.T("JUGAR", "PLAY") : Idioma.T("REINTENTAR", "RETRY");
        }

        private void Pulsa(object sender, EventArgs e)
        {
            if (instalar)
            {
                Instala();
            }
            else if (!PuedeJugar)
            {
                // REINTENTAR: el motor aprovecha lo que ya llegó.
                Arranca();
                Textos();
            }
            else
            {
                ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(act.carpetaJuego, act.ejecutable));
                psi.WorkingDirectory = act.carpetaJuego;
                Process.Start(psi);
                Telemetria.EnviaYEspera("juega", Telemetria.Segundos);
                Close();
            }
        }

        /// <summary>Instala en la carpeta de siempre y arranca desde allí.</summary>
        private void Instala()
        {
            try
            {
                string exe = Instalador.Instala(Instalador.CarpetaPorDefecto, escritorio.Checked,
                    Apunta(Instalador.CarpetaPorDefecto));
                Telemetria.EnviaYEspera("instala", escritorio.Checked ? 1 : 0);
                ProcessStartInfo psi = new ProcessStartInfo(exe);
                psi.WorkingDirectory = Instalador.CarpetaPorDefecto;
                Process.Start(psi);
                Close();
            }
            catch (Exception ex)
            {
                fallo = Idioma.T("No se pudo instalar: ", "Could not install: ") + ex.Message;
                Textos();
            }
        }

        /// <summary>
        /// El .exe en uso no se puede pisar: un cmd espera a que este proceso se
        /// cierre, pone el .nuevo en su sitio y lo arranca con --actualizado.
        /// </summary>
        private void CambiaLanzador()
        {
            string exe = Application.ExecutablePath;
            try
            {
                Process.Start(new ProcessStartInfo("cmd.exe",
                    "/c timeout /t 2 /nobreak > nul & move /y \"" + exe + ".nuevo\" \"" + exe +
                    "\" & start \"\" \"" + exe + "\" --actualizado")
                { CreateNoWindow = true, UseShellExecute = false,
                  WindowStyle = ProcessWindowStyle.Hidden });
            }
            catch { }
            Telemetria.EnviaYEspera("lanzador_nuevo", Actualizador.VersionLanzador);
            Close();
        }
    }
}
