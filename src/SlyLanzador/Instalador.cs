using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SlyLanzador
{
    /// <summary>
    /// Instalación y desinstalación de Sly Kingdom.
    ///
    /// Instalar deja el juego como el de cualquier otro: carpeta en
    /// %LOCALAPPDATA%\Programs\Sly Kingdom, acceso en el menú Inicio,
    /// entrada en "Aplicaciones" de Windows y desinstalador propio.
    /// No pide administrador: todo va en la carpeta del usuario, así no
    /// salta el aviso UAC.
    /// </summary>
    static class Instalador
    {
        public const string Nombre = "Sly Kingdom";
        public const string Exe = "SlyKingdom.exe";
        public const string Marca = ".sly_instalado";
        public const string ClaveDesinstalar =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SlyKingdom";

        /// <summary>La carpeta típica de una instalación de Windows.</summary>
        public static string CarpetaPorDefecto
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "Programs", Nombre);
            }
        }

        /// <summary>¿Esa carpeta contiene ya una instalación?</summary>
        public static bool Instalado(string carpeta)
        {
            // Any one of the three counts as installed: the marker file, a lanzador.ini, or a
            // "juego" folder, so a folder used before the marker existed is still recognised.
            return File.Exists(Path.Combine(carpeta, Marca))
                || File.Exists(Path.Combine(carpeta, "lanzador.ini"))
                || Directory.Exists(Path.Combine(carpeta, "juego"));
        }

        /// <summary>
        /// Copia el lanzador a <paramref name="destino"/> y deja los accesos.
        /// Devuelve la ruta del <c>.exe</c> instalado.
        /// </summary>
        public static string Instala(string destino, bool escritorio, Action<string> log)
        {
            Directory.CreateDirectory(destino);

            string destinoExe = Path.Combine(destino, Exe);
            string miExe = Application.ExecutablePath;
            // Comparing full paths without case lets the installed copy run the install again;
            // copying a file onto itself would fail because the running .exe is locked.
            if (!string.Equals(Path.GetFullPath(miExe), Path.GetFullPath(destinoExe),
                StringComparison.OrdinalIgnoreCase))
            {
                // Overwrite is true so that installing again over an older launcher replaces it.
                File.Copy(miExe, destinoExe, true);
            }

            // Desinstala checks for this marker to decide whether the whole folder may be removed.
            File.WriteAllText(Path.Combine(destino, Marca),
                "instalado " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") +
                " v" + Actualizador.VersionLanzador);

            // menú Inicio
            string lnk = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.Programs), Nombre + ".lnk");
            // Acceso swallows every error, so a missing shortcut never stops the registry entry
            // below from being written.
            Acceso(lnk, destinoExe, destino);

            if (escritorio)
            {
                Acceso(Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.DesktopDirectory), Nombre + ".lnk"),
                    destinoExe, destino);
            }

            // Aplicaciones instaladas de Windows
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(ClaveDesinstalar))
            {
                k.SetValue("DisplayName", Nombre);
                k.SetValue("DisplayIcon", destinoExe);
                k.SetValue("Publisher", "Lumen Works");
                k.SetValue("DisplayVersion", "1.0." + Actualizador.VersionLanzador);
                k.SetValue("InstallLocation", destino);
                // The path is quoted because it can contain spaces; Windows runs this string, and
                // --desinstalar is what leads to Desinstala.
                k.SetValue("UninstallString", "\"" + destinoExe + "\" --desinstalar");
                // NoModify and NoRepair hide those buttons in the installed programs list, leaving
                // only uninstall.
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // EstimatedSize is read in KiB, so 2100000 shows as about 2 GB.
                k.SetValue("EstimatedSize", 2100000, RegistryValueKind.DWord); // KiB
            }

            if (log != null)
            {
                log("instalado en " + destino +
                    (escritorio ? " (con acceso en el escritorio)" : string.Empty));
            }
            return destinoExe;
        }

        /// <summary>
        /// Crea un acceso directo (.lnk) sin librerías externas: WScript.Shell
        /// por reflexión — es código COM del propio Windows, no un ensamblado
        /// de terceros.
        /// </summary>
        private static void Acceso(string lnk, string exe, string carpeta)
        {
            try
            {
                // Late binding through the ProgID needs no interop reference; on a machine without
                // WScript.Shell, t is null and CreateInstance throws into the catch.
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(t);
                object acc = t.InvokeMember("CreateShortcut",
                    BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                Type ta = acc.GetType();
                ta.InvokeMember("TargetPath", BindingFlags.SetProperty, null, acc,
                    new object[] { exe });
                ta.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, acc,
                    new object[] { carpeta });
                // ",0" picks the first icon stored in the executable.
                ta.InvokeMember("IconLocation", BindingFlags.SetProperty, null, acc,
                    new object[] { exe + ",0" });
                ta.InvokeMember("Description", BindingFlags.SetProperty, null, acc,
                    new object[] { Nombre + " Online" });
                ta.InvokeMember("Save", BindingFlags.InvokeMethod, null, acc, null);
            }
            catch
            {
                // El acceso directo es un extra; que falle no rompe la instalación.
            }
        }

        /// <summary>
        /// Desinstala: cierra el juego, quita accesos, registro y la carpeta
        /// del juego. No puede borrar su propio .exe (está en uso), así que
        /// lo hace un cmd que espera a que se cierre.
        /// </summary>
        public static void Desinstala()
        {
            // The folder comes from the running executable, so uninstalling acts on wherever this
            // copy lives, not on CarpetaPorDefecto.
            string carpeta = Path.GetDirectoryName(Application.ExecutablePath);

            DialogResult r = MessageBox.Show(
                "¿Desinstalar " + Nombre + "?\n\n" +
                "Se borrará el juego de " + carpeta + ".\n" +
                "Tu cuenta y tus personajes NO se pierden: están en el servidor.",
                Nombre, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes) { return; }

            // matar el juego si sigue corriendo
            try
            {
                foreach (Process p in Process.GetProcesses())
                {
                    try
                    {
                        // Reading MainModule throws for processes of other users or other bitness,
                        // so the inner catch skips them and the loop goes on.
                        if (p.MainModule != null && p.MainModule.FileName.StartsWith(
                            Path.Combine(carpeta, "juego"),
                            StringComparison.OrdinalIgnoreCase))
                        {
                            p.Kill();
                            // Waiting up to 5 s gives the process time to release its files before
                            // the "juego" folder is deleted below.
                            p.WaitForExit(5000);
                        }
                    }
                    catch { }
                }
            }
            catch { }

            // accesos
            foreach (string lnk in new[] {
                Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.Programs), Nombre + ".lnk"),
                Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.DesktopDirectory), Nombre + ".lnk") })
            {
                // Both places are tried even if the install made no desktop shortcut; a missing
                // file is simply skipped.
                try { if (File.Exists(lnk)) { File.Delete(lnk); } }
                catch { }
            }

            // registro
            try { Registry.CurrentUser.DeleteSubKeyTree(ClaveDesinstalar, false); }
            catch { }

            // carpeta del juego (desde aquí se puede, el .exe no está dentro)
            try { Directory.Delete(Path.Combine(carpeta, "juego"), true); }
            catch { }

            // El lanzador: si se instaló en su carpeta propia, toda la
            // carpeta es mía y se borra entera. Si se ejecutó en mitad de
            // una carpeta ajena, solo se quitan sus archivos.
            bool propia = File.Exists(Path.Combine(carpeta, Marca)) &&
                string.Equals(Path.GetFileName(carpeta.TrimEnd('\\')), Nombre,
                    StringComparison.OrdinalIgnoreCase);
            // rmdir of the whole folder runs only when both the marker exists and the folder is
            // named exactly like Nombre; otherwise only the three launcher files are deleted, so
            // foreign files nearby survive.
            string borrar = propia
                ? "rmdir /s /q \"" + carpeta + "\""
                : "del /f /q \"" + Path.Combine(carpeta, Exe) + "\" \"" +
                  Path.Combine(carpeta, Marca) + "\" \"" +
                  Path.Combine(carpeta, "lanzador.log") + "\"";

            // cmd waits 2 s so this process can exit and release its .exe before the delete runs;
            // if it has not exited by then, the delete fails silently.
            try
            {
                // Un retardo y a borrar; el cmd sobrevive a este proceso.
                Process.Start(new ProcessStartInfo("cmd.exe",
                    "/c timeout /t 2 /nobreak > nul & " + borrar)
                { CreateNoWindow = true, UseShellExecute = false,
                  WindowStyle = ProcessWindowStyle.Hidden });
            }
            catch { }

            // This message is shown before the delayed delete has run, so the launcher files may
            // still be there at this point.
            MessageBox.Show("Sly Kingdom se ha desinstalado.", Nombre);
        }
    }
}
