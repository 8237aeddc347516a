// Stand-in for the game (not part of the launcher): the smallest window that says it is the
// game and shows the arguments it got. servir.sh builds it and publishes it with crear_paquete.
using System;
using System.Windows.Forms;

static class Juego
{
    [STAThread]
    static void Main(string[] args)
    {
        Form f = new Form();
        f.Text = "Sly Kingdom (juego de prueba)";
        Label l = new Label();
        l.Dock = DockStyle.Fill;
        l.Text = "Soy el juego de prueba.\nArgumentos: " + string.Join(" ", args) +
                 "\nCarpeta: " + Environment.CurrentDirectory;
        f.Controls.Add(l);
        Application.Run(f);
    }
}
