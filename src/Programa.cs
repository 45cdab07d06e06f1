/*
 * Starts a local backup engine as a child process, waits until its HTTP status endpoint answers
 * with the engine marker, then shows a tray icon and opens the engine's web page in a browser app
 * window that uses a profile of its own. A named mutex keeps one launcher per session, and a
 * second launch only scans the port range for the running engine and brings its window forward.
 * While running, a one-second WinForms timer hands polling of progress, panel level and
 * notifications to the thread pool, which writes shared volatile fields. A 90 ms timer repaints
 * the icon from those fields on the UI thread. Shutdown asks the engine to stop, kills it if
 * needed, closes the browser windows and closes the log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace CopieX
{
    /// <summary>
    /// All state lives in static fields shared by the UI thread, the pool thread started by the
    /// poll timer and the background watcher threads; only log writes are serialised by a lock.
    /// </summary>
    public static class Programa
    {
        const string Titulo = "CopieX";
        // Cadena que el motor de CopieX devuelve en /api/estado.
        const string Marca = "copiex-motor";
        /// <summary>
        /// ShowWindow command that restores a minimised window; it is sent only when IsIconic
        /// reports the window minimised.
        /// </summary>
        const int SW_RESTORE = 9;

        /// <summary>
        /// Serialises log writes, because engine stdout and stderr lines arrive on separate threads
        /// from the asynchronous readers.
        /// </summary>
        static readonly object cerrojo = new object();

        static readonly string local = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CopieX");
        /// <summary>
        /// Browser profile folder passed as --user-data-dir; its path is also the substring that
        /// picks out this launcher's browser processes by command line.
        /// </summary>
        static readonly string perfil = Path.Combine(local, "ventana");

        /// <summary>
        /// Install folder (the executable's base directory); the engine, Python, icon images and
        /// the engine's working directory are all resolved from it.
        /// </summary>
        static string raiz;
        static Process motor;
        /// <summary>
        /// Port chosen for the engine at start; every later API request and the window URL are
        /// built with it.
        /// </summary>
        static int puerto;
        static NotifyIcon icono;
        static StreamWriter registro;
        /// <summary>
        /// Set first thing in Apagar, so the engine watcher, the poller and the painter stop acting
        /// while the engine is being shut down on purpose.
        /// </summary>
        static volatile bool saliendo;

        // Último aviso ya mostrado.
        static int ultimoAviso;
        /// <summary>
        /// One-second UI timer that drives RevisarAvisos on the thread pool.
        /// </summary>
        static System.Windows.Forms.Timer reloj;
        /// <summary>
        /// Hidden control created on the UI thread; pool-thread code uses its BeginInvoke to change
        /// the tray text and show balloons on that thread.
        /// </summary>
        static Control hiloUi;
        /// <summary>
        /// Its Tag is null while not paused and true after a successful pause request.
        /// </summary>
        static ToolStripMenuItem opcionPausa;

        // Icono de siempre, para el momento en que ya no se copia.
        static Icon iconoBase;
        /// <summary>
        /// Full artwork drawn in the attention state; escudoSolo is the inner image drawn inside
        /// the progress ring.
        /// </summary>
        static Bitmap escudo;
        static Bitmap escudoSolo;
        static System.Windows.Forms.Timer animacion;

        // La copia en curso, según /api/progreso; con ella se pinta el icono.
        static volatile bool consultando;
        /// <summary>
        /// True while /api/progreso reports a job name.
        /// </summary>
        static volatile bool copiando;
        /// <summary>
        /// True when the panel level reads "atencion"; the icon then gets a dot and the tooltip
        /// asks for review.
        /// </summary>
        static volatile bool atencion;
        /// <summary>
        /// Spinner angle in degrees, advanced 24 per paint while the percentage is unknown: 15
        /// paints per turn, about 1.35 s at 90 ms.
        /// </summary>
        static float giro;
        /// <summary>
        /// Poll tick counter: progress every 3rd tick (every tick while copying), panel on ticks 1,
        /// 16, 31…, notifications every 4th tick.
        /// </summary>
        static int contador;
        /// <summary>
        /// Copy progress from 0 to 1, or -1 when no total is known and the icon shows a spinner
        /// instead.
        /// </summary>
        static volatile float porcentaje = -1f;
        /// <summary>
        /// When the last copy ended; the full ring is shown for 6 seconds after it.
        /// </summary>
        static DateTime finCopia = DateTime.MinValue;
        /// <summary>
        /// Key of the last drawn state, so the icon is rebuilt only when what it shows changes.
        /// </summary>
        static string firmaPintada = "";
        /// <summary>
        /// HICON made by GetHicon that the tray currently shows; it is destroyed when replaced.
        /// </summary>
        static IntPtr manejadorActual = IntPtr.Zero;

        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr h);

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr h, int orden);

        [DllImport("user32.dll")]
        static extern bool IsIconic(IntPtr h);

        [DllImport("user32.dll")]
        static extern bool IsWindowVisible(IntPtr h);

        /// <summary>
        /// Frees the HICON from Bitmap.GetHicon, which Icon.FromHandle does not take ownership of.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool DestroyIcon(IntPtr h);

        // Cuántos píxeles por punto lógico usa la pantalla donde estoy (100%, 125%…).
        public static float Escala()
        {
            // DPI of the screen device context over 96, e.g. 120 dpi gives 1.25; any failure falls
            // back to 1, meaning no scaling.
            try { using (var g = Graphics.FromHwnd(IntPtr.Zero)) return g.DpiX / 96f; }
            catch { return 1f; }
        }

        [STAThread]
        static void Main(string[] args)
        {
            // Makes screen rectangles and cursor positions come in physical pixels, which
            // AbrirVentana divides by Escala; a failure is ignored.
            try { SetProcessDPIAware(); } catch { }
            raiz = AppDomain.CurrentDomain.BaseDirectory;

            // Accepts "segundoplano" in any case with slashes or dashes trimmed from both ends, so
            // "/segundoplano" and "--segundoplano" both work.
            bool segundoPlano = false;
            foreach (string a in args)
                if (a.Trim('/', '-').Equals("segundoplano", StringComparison.OrdinalIgnoreCase)) segundoPlano = true;

            bool nuevo;
            // "Local\" scopes the mutex to the current session; it stays owned for the whole using
            // block, which is the launcher's whole run.
            using (var mutex = new Mutex(true, "Local\\CopieX-Lanzador", out nuevo))
            {
                if (!nuevo)
                {
                    // Ya hay uno abierto: que traiga su ventana (salvo en segundo plano).
                    if (!segundoPlano)
                    {
                        // A second launch has no port of its own, so it finds the running engine
                        // by scanning the port range.
                        int p = BuscarMotor();
                        if (p > 0) AbrirVentana(p);
                    }
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Created before the log and the browser profile are written inside it.
                Directory.CreateDirectory(local);
                Inicio pantalla = null;
                try
                {
                    if (!segundoPlano)
                    {
                        pantalla = new Inicio(raiz);
                        pantalla.Show();
                        // Lets the splash paint before Arrancar blocks for up to 40 seconds.
                        Application.DoEvents();
                    }
                    // Throws when the engine can't be found or started; the catch below then shows
                    // the message.
                    Arrancar(pantalla);
                    CrearIcono();
                    if (!segundoPlano)
                    {
                        if (pantalla != null) pantalla.Estado = "Abriendo la ventana…";
                        // The window can take several seconds to appear; the thread below waits
                        // for it before closing the splash.
                        AbrirVentana(puerto);
                        // Hasta 45 s esperando a que se vea la ventana; después se
                        // cierra la pantalla de inicio.
                        Inicio pantalla2 = pantalla;
                        // Background watcher: polls VentanaVisible every 300 ms for up to 45 s,
                        // updates the splash text once after 4 s, then waits 700 ms and closes the
                        // splash through BeginInvoke, since it runs off the UI thread.
                        new Thread(() =>
                        {
                            DateTime limite = DateTime.Now.AddSeconds(45);
                            bool avisado = false;
                            // A negative difference means the deadline hasn't passed yet.
                            while (DateTime.Now - limite < TimeSpan.Zero && !VentanaVisible())
                            {
                                // limite minus 45 s is the start time, so this is true once more
                                // than 4 seconds have elapsed.
                                if (!avisado && (DateTime.Now - limite.AddSeconds(-45)).TotalSeconds > 4)
                                {
                                    avisado = true;
                                    try
                                    {
                                        pantalla2.BeginInvoke((Action)(() =>
                                            pantalla2.Estado = "Preparando la ventana. La primera vez tarda un poco más…"));
                                    }
                                    catch { }
                                }
                                Thread.Sleep(300);
                            }
                            Thread.Sleep(700);
                            try
                            {
                                pantalla2.BeginInvoke((Action)(() =>
                                {
                                    pantalla2.Close();
                                    pantalla2.Dispose();
                                }));
                            }
                            catch { }
                        }) { IsBackground = true }.Start();
                        // The watcher thread now owns the splash, so the catch below must not
                        // close it.
                        pantalla = null;
                    }
                    // Message loop with no main form; it runs until Application.Exit is called
                    // from the menu or the engine watcher.
                    Application.Run();
                }
                catch (Exception ex)
                {
                    if (pantalla != null) pantalla.Close();
                    MessageBox.Show(ex.Message, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    // Runs on every exit path, including a failed start, so a half-started engine
                    // is stopped too.
                    Apagar();
                }
            }
        }

        static void Arrancar(Inicio inicio)
        {
            string ruta = Path.Combine(local, "lanzador.log");
            try
            {
                // The log is dropped whole at start once it passes 1 MiB (1048576 bytes).
                if (File.Exists(ruta) && new FileInfo(ruta).Length > 1048576) File.Delete(ruta);
            }
            catch { }
            // Appends in UTF-8 without BOM; AutoFlush puts each line on disk right away.
            registro = new StreamWriter(ruta, true, new UTF8Encoding(false));
            registro.AutoFlush = true;
            Escribir("---- " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " arranque");

            // An engine left from an earlier run is asked to stop and given 1.5 s to release its
            // port before a new one starts.
            int anterior = BuscarMotor();
            if (anterior > 0)
            {
                // Quedó un motor abierto de antes: lo sustituyo por uno nuevo.
                try { Pedir("http://127.0.0.1:" + anterior + "/api/apagar", "POST", 2000); } catch { }
                Thread.Sleep(1500);
            }

            // The packaged engine is preferred; without it, server.py runs under a Python found by
            // BuscarPython.
            string exe = Path.Combine(raiz, "servidor", "copiex-motor.exe");
            string argumentos, previos;
            if (File.Exists(exe))
            {
                argumentos = "";
                previos = "";
            }
            else
            {
                string script = Path.Combine(raiz, "app", "server.py");
                if (!File.Exists(script))
                    throw new Exception("No encuentro el motor de CopieX (servidor\\copiex-motor.exe). Vuelve a instalar el programa.");
                if (!BuscarPython(out exe, out previos))
                    throw new Exception("No encuentro Python para ejecutar CopieX. Vuelve a instalar el programa.");
                // With the py launcher this gives -3 followed by the quoted script path; previos
                // carries its own trailing space.
                argumentos = previos + "\"" + script + "\"";
            }

            if (inicio != null) inicio.Estado = "Arrancando el motor de copias…";
            // The port is picked before launch and handed to the engine through COPIEX_PUERTO.
            puerto = PuertoLibre();
            var psi = new ProcessStartInfo(exe, argumentos);
            // UseShellExecute must be false for output redirection and custom environment
            // variables.
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WorkingDirectory = raiz;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.StandardErrorEncoding = Encoding.UTF8;
            psi.EnvironmentVariables["COPIEX_PUERTO"] = puerto.ToString();
            psi.EnvironmentVariables["COPIEX_SIN_NAVEGADOR"] = "1";
            psi.EnvironmentVariables["COPIEX_LANZADOR"] = "1";
            // Makes Python use UTF-8 for its standard streams, matching the UTF-8 readers above,
            // and skip writing .pyc files.
            psi.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
            psi.EnvironmentVariables["PYTHONDONTWRITEBYTECODE"] = "1";

            motor = new Process();
            motor.StartInfo = psi;
            // Every engine output and error line goes to the launcher log.
            motor.OutputDataReceived += (s, a) => { if (a.Data != null) Escribir(a.Data); };
            motor.ErrorDataReceived += (s, a) => { if (a.Data != null) Escribir(a.Data); };
            // A process that never started is dropped, so Apagar has nothing to stop.
            try { motor.Start(); } catch { motor = null; throw; }
            Trabajo.Asignar(motor);

            // Reading starts after the handlers are attached; unread redirected pipes could fill
            // and block the engine.
            motor.BeginOutputReadLine();
            motor.BeginErrorReadLine();

            // Engine watcher: an engine exit that was not requested by Apagar ends the launcher
            // too.
            new Thread(() =>
            {
                try { motor.WaitForExit(); } catch { return; }
                if (!saliendo)
                {
                    Escribir("El motor se ha cerrado; salgo.");
                    Application.Exit();
                }
            }) { IsBackground = true }.Start();

            // Gives the engine 40 seconds; the log hint is added only when the process has already
            // died.
            if (!EsperarMotor(puerto, 40))
                throw new Exception("CopieX no ha podido arrancar." +
                    (motor.HasExited ? "\n\nRevisa " + ruta : ""));
        }

        // Busca Python ≥ 3.9: primero el incrustado y, si no está, el del sistema.
        static bool BuscarPython(out string exe, out string previos)
        {
            // The embedded interpreter wins when present, with no extra arguments.
            previos = "";
            exe = Path.Combine(raiz, "python", "python.exe");
            if (File.Exists(exe)) return true;
            try
            {
                // The version test lives in the exit code: 0 means Python 3.9 or newer; the py
                // launcher is tried first with -3.
                var psi = new ProcessStartInfo("py", "-3 -c \"import sys; sys.exit(0 if sys.version_info >= (3, 9) else 1)\"");
                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                using (var p = Process.Start(psi))
                {
                    // Waits up to 8 s; a missing command throws and is caught, moving on to the
                    // next option.
                    if (p.WaitForExit(8000) && p.HasExited && p.ExitCode == 0)
                    {
                        exe = "py"; previos = "-3 "; return true;
                    }
                }
            }
            catch { }
            try
            {
                // Fallback: a python on PATH, checked the same way.
                var psi = new ProcessStartInfo("python", "-c \"import sys; sys.exit(0 if sys.version_info >= (3, 9) else 1)\"");
                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                using (var p = Process.Start(psi))
                {
                    if (p.WaitForExit(8000) && p.HasExited && p.ExitCode == 0)
                    {
                        exe = "python"; previos = ""; return true;
                    }
                }
            }
            catch { }
            return false;
        }

        static int PuertoLibre()
        {
            // Returns the first port from 8795 to 8805 that can be bound on loopback, the same
            // range BuscarMotor scans; the listener is stopped at once, so the port is only known
            // free at that moment.
            for (int p = 8795; p <= 8805; p++)
            {
                try
                {
                    var l = new TcpListener(IPAddress.Loopback, p);
                    l.Start(); l.Stop();
                    return p;
                }
                catch (SocketException) { }
            }
            throw new Exception("No hay ningún puerto libre entre 8795 y 8805.");
        }

        // ---------------------------------------------------------- peticiones

        static string Pedir(string url, string metodo, int ms)
        {
            // The timeout covers both connecting and reading; any HTTP or network error throws to
            // the caller.
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = metodo; req.Timeout = ms; req.ReadWriteTimeout = ms;
            // No proxy, so loopback requests go straight to the engine.
            req.Proxy = null;
            if (metodo == "POST")
            {
                // POSTs carry the X-CopieX header and an empty JSON body "{}".
                req.Headers.Add("X-CopieX", "lanzador");
                req.ContentType = "application/json";
                byte[] b = Encoding.UTF8.GetBytes("{}");
                req.ContentLength = b.Length;
                using (var s = req.GetRequestStream()) s.Write(b, 0, b.Length);
            }
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return r.ReadToEnd();
        }

        static string PedirPost(string ruta, string json)
        {
            // Always targets the current engine port under /api/, with a 5 s timeout.
            var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + puerto + "/api/" + ruta);
            req.Method = "POST";
            req.Timeout = 5000;
            req.Proxy = null;
            req.Headers.Add("X-CopieX", "lanzador");
            req.ContentType = "application/json";
            byte[] b = Encoding.UTF8.GetBytes(json);
            req.ContentLength = b.Length;
            using (var s = req.GetRequestStream()) s.Write(b, 0, b.Length);
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return r.ReadToEnd();
        }

        /// <summary>
        /// Polls /api/estado about every 250 ms until the reply contains the marker, returning
        /// false early if the engine process has exited.
        /// </summary>
        static bool EsperarMotor(int p, int segundos)
        {
            DateTime limite = DateTime.Now.AddSeconds(segundos);
            while (DateTime.Now < limite)
            {
                if (motor != null && motor.HasExited) return false;
                try
                {
                    string r = Pedir("http://127.0.0.1:" + p + "/api/estado", "GET", 800);
                    if (r.Contains(Marca)) return true;
                }
                catch { }
                // Sleeps in 25 ms slices while pumping messages so the splash stays responsive.
                for (int i = 0; i < 10; i++) { Application.DoEvents(); Thread.Sleep(25); }
            }
            return false;
        }

        /// <summary>
        /// Returns the first port in the range whose status reply holds the marker, or 0; refused
        /// ports fail fast, and silent ones cost up to 400 ms each.
        /// </summary>
        static int BuscarMotor()
        {
            for (int p = 8795; p <= 8805; p++)
            {
                try
                {
                    string r = Pedir("http://127.0.0.1:" + p + "/api/estado", "GET", 400);
                    if (r.Contains(Marca)) return p;
                }
                catch { }
            }
            return 0;
        }

        // ---------------------------------------------------------- ventana

        static string BuscarNavegador()
        {
            string x86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string programas = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string datos = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Checked in this order; the first existing file wins, and null makes AbrirVentana
            // fall back to the default browser.
            string[] candidatos =
            {
                Path.Combine(x86, "Microsoft\\Edge\\Application\\msedge.exe"),
                Path.Combine(programas, "Microsoft\\Edge\\Application\\msedge.exe"),
                Path.Combine(programas, "Google\\Chrome\\Application\\chrome.exe"),
                Path.Combine(x86, "Google\\Chrome\\Application\\chrome.exe"),
                Path.Combine(datos, "Google\\Chrome\\Application\\chrome.exe"),
            };
            foreach (string c in candidatos)
                if (File.Exists(c)) return c;
            return null;
        }

        /// <summary>
        /// ancla is appended to the URL, e.g. "#historial" opens the history view.
        /// </summary>
        static void AbrirVentana(int p, string ancla = "")
        {
            string url = "http://127.0.0.1:" + p + "/" + ancla;
            // An already visible window is just brought forward, and ancla is then not applied.
            if (TraerAlFrente()) return;

            string navegador = BuscarNavegador();
            if (navegador == null)
            {
                // Opens the URL through the shell, in the default browser.
                Process.Start(url);
                return;
            }

            Directory.CreateDirectory(perfil);
            // Marks the profile as closed cleanly before launching, so no restore prompt appears.
            MarcarCierreNormal();
            // Uses the working area of the screen under the cursor.
            Rectangle zona = Screen.FromPoint(Cursor.Position).WorkingArea;
            float escala = Escala();
            // Sizes are in logical units: a 1920×1040 area at scale 1.25 is 1536×832; 92% gives
            // 1413 capped to 1360 and 765, centred at x=88, y=33.
            int ancho = Math.Min(1360, (int)(zona.Width / escala * 0.92));
            int alto = Math.Min(880, (int)(zona.Height / escala * 0.92));
            int x = (int)(zona.Left / escala) + ((int)(zona.Width / escala) - ancho) / 2;
            int y = (int)(zona.Top / escala) + ((int)(zona.Height / escala) - alto) / 2;
            // --app opens a frameless app window, and --user-data-dir keeps it apart from the
            // user's own browser profile.
            var psi = new ProcessStartInfo(navegador,
                "--app=" + url + " --user-data-dir=\"" + perfil + "\" --window-size=" + ancho + "," + alto +
                " --window-position=" + x + "," + y +
                " --no-first-run --no-default-browser-check --disable-features=Translate --lang=es");
            psi.UseShellExecute = false;
            try
            {
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                // If the browser fails to start, the page opens in the default browser instead.
                Escribir("No se ha podido abrir la ventana: " + ex.Message);
                Process.Start(url);
            }
        }

        static List<Process> ProcesosVentana()
        {
            var lista = new List<Process>();
            try
            {
                // WMI lists browser processes by name; only those whose command line contains the
                // profile path count as this launcher's windows.
                using (var buscador = new ManagementObjectSearcher(
                    "SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name='msedge.exe' OR Name='chrome.exe'"))
                {
                    foreach (ManagementObject o in buscador.Get())
                    {
                        string linea = o["CommandLine"] as string;
                        if (linea != null && linea.IndexOf(perfil, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // A process that exits between the query and this lookup is skipped.
                            try { lista.Add(Process.GetProcessById(Convert.ToInt32(o["ProcessId"]))); }
                            catch { }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A WMI failure is logged and yields an empty list.
                Escribir("No puedo listar las ventanas: " + ex.Message);
            }
            return lista;
        }

        static bool VentanaVisible()
        {
            foreach (Process p in ProcesosVentana())
            {
                // Only processes that own a visible main window count.
                IntPtr h = p.MainWindowHandle;
                if (h != IntPtr.Zero && IsWindowVisible(h)) return true;
            }
            return false;
        }

        static bool TraerAlFrente()
        {
            foreach (Process p in ProcesosVentana())
            {
                IntPtr h = p.MainWindowHandle;
                if (h == IntPtr.Zero || !IsWindowVisible(h)) continue;
                // A minimised window is restored first, because SetForegroundWindow alone leaves
                // it minimised.
                if (IsIconic(h)) ShowWindow(h, SW_RESTORE);
                SetForegroundWindow(h);
                // Returning true stops AbrirVentana from launching a second window.
                return true;
            }
            return false;
        }

        static void CerrarVentanas()
        {
            List<Process> procesos = ProcesosVentana();
            foreach (Process p in procesos)
            {
                try
                {
                    // Asks each window to close normally first.
                    if (p.MainWindowHandle != IntPtr.Zero) p.CloseMainWindow();
                }
                catch { }
            }
            DateTime limite = DateTime.Now.AddSeconds(3);
            foreach (Process p in procesos)
            {
                try
                {
                    // All processes share one 3-second budget: later ones get what is left, or 0
                    // ms, and are killed if still running.
                    int ms = (int)Math.Max(0, (limite - DateTime.Now).TotalMilliseconds);
                    if (!p.WaitForExit(ms)) p.Kill();
                }
                catch { }
            }
            // A forced kill can leave the profile marked as crashed, so it is marked clean again
            // afterwards.
            MarcarCierreNormal();
        }

        // Deja el perfil de la ventana como cerrado bien, para que no salga el
        // aviso de restaurar páginas.
        static void MarcarCierreNormal()
        {
            // Default\Preferences is the profile's JSON settings file; if it doesn't exist yet,
            // the window was never opened.
            string preferencias = Path.Combine(perfil, "Default\\Preferences");
            try
            {
                if (!File.Exists(preferencias)) return;
                string bloqueo = Path.Combine(perfil, "lockfile");
                // A lockfile that can't be deleted means the profile is still in use, so the file
                // is left alone.
                if (File.Exists(bloqueo))
                {
                    try { File.Delete(bloqueo); }
                    catch { return; }
                }
                string antes = File.ReadAllText(preferencias, Encoding.UTF8);
                // Plain text replacement: only these exact compact spellings are changed, and
                // anything spaced differently stays as it is.
                string despues = antes
                    .Replace("\"exit_type\":\"Crashed\"", "\"exit_type\":\"Normal\"")
                    .Replace("\"exited_cleanly\":false", "\"exited_cleanly\":true");
                // Rewritten only when something changed, in UTF-8 without BOM.
                if (despues != antes) File.WriteAllText(preferencias, despues, new UTF8Encoding(false));
            }
            catch { }
        }

        // ---------------------------------------------------------- icono

        static void CrearIcono()
        {
            // Created on the UI thread so its handle belongs to that thread, and BeginInvoke from
            // the pool runs there.
            hiloUi = new Control();
            hiloUi.CreateControl();
            icono = new NotifyIcon();
            CargarIconoBase();
            icono.Icon = iconoBase;
            icono.Text = Titulo;

            var menu = new ContextMenuStrip();
            ToolStripItem abrir = menu.Items.Add("Abrir CopieX", null, (s, e) => AbrirVentana(puerto));
            // The bold item is the same action as a left click.
            abrir.Font = new Font(abrir.Font, FontStyle.Bold);
            menu.Items.Add("Copiar todo ahora", null, (s, e) =>
            {
                try
                {
                    PedirPost("trabajos/ejecutar", "{}");
                    Globo("Copias en marcha", "Te aviso al terminar.", ToolTipIcon.Info);
                }
                catch (Exception ex)
                {
                    Globo("No se han podido lanzar las copias", ex.Message, ToolTipIcon.Warning);
                }
            });
            opcionPausa = new ToolStripMenuItem("Pausar copias automáticas 1 hora");
            opcionPausa.Click += (s, e) =>
            {
                // A null Tag means not paused: send 60 minutes; otherwise 0 resumes. The Tag and
                // text change only if the request succeeded.
                bool pausar = opcionPausa.Tag == null;
                try
                {
                    PedirPost("pausar", pausar ? "{\"minutos\":60}" : "{\"minutos\":0}");
                    opcionPausa.Tag = pausar ? (object)true : null;
                    opcionPausa.Text = pausar ? "Reanudar copias automáticas" : "Pausar copias automáticas 1 hora";
                }
                catch { }
            };
            menu.Items.Add(opcionPausa);
            menu.Items.Add("Historial", null, (s, e) => AbrirVentana(puerto, "#historial"));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Salir de CopieX", null, (s, e) =>
            {
                // Leaving stops the engine through Apagar, so the user confirms first.
                if (MessageBox.Show("Si sales, las copias programadas y al vuelo no se harán hasta que vuelvas a abrir CopieX.\n\n¿Salir?",
                        Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    Application.Exit();
            });
            icono.ContextMenuStrip = menu;
            // Only the left button opens the window; the right one shows the menu.
            icono.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) AbrirVentana(puerto); };
            icono.BalloonTipClicked += (s, e) => AbrirVentana(puerto, "#historial");
            icono.Visible = true;

            reloj = new System.Windows.Forms.Timer();
            reloj.Interval = 1000;
            reloj.Tick += (s, e) =>
            {
                // Skips a tick while the previous poll is still running, since its requests can
                // take up to 5 s.
                if (consultando) return;
                consultando = true;
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { RevisarAvisos(); }
                    finally { consultando = false; }
                });
            };
            reloj.Start();

            animacion = new System.Windows.Forms.Timer();
            // The repaint rate; PintarIcono still draws only when the state key changes.
            animacion.Interval = 90;
            animacion.Tick += (s, e) => PintarIcono();
            animacion.Start();
        }

        static void CargarIconoBase()
        {
            // Small icon size in pixels, e.g. 16 at 100% scaling.
            int lado = SystemInformation.SmallIconSize.Width;
            string ico = Path.Combine(raiz, "app", "static", "img", "icono.ico");
            try
            {
                // Fallback chain: the .ico file, then the executable's own icon, then the system
                // shield.
                iconoBase = File.Exists(ico) ? new Icon(ico, lado, lado) : Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch { iconoBase = SystemIcons.Shield; }

            string grande = Path.Combine(raiz, "app", "static", "img", "copiex-256.png");
            // Large artwork, or the base icon when the image is missing or fails to load.
            try { escudo = File.Exists(grande) ? new Bitmap(grande) : iconoBase.ToBitmap(); }
            catch { escudo = iconoBase.ToBitmap(); }

            string solo = Path.Combine(raiz, "app", "static", "img", "escudo-128.png");
            // Falls back to escudo, so it is never null.
            try { escudoSolo = File.Exists(solo) ? new Bitmap(solo) : escudo; }
            catch { escudoSolo = escudo; }
        }

        static void PintarIcono()
        {
            if (icono == null || saliendo) return;
            // The done state lasts 6 seconds after a copy ends.
            bool hecho = !copiando && (DateTime.Now - finCopia).TotalSeconds < 6;
            float p = porcentaje;
            // The spinner advances only when no percentage is known.
            if (copiando && p < 0f) giro = (giro + 24f) % 360f;
            // Key examples: 43.7% gives "p43", so a known percentage repaints once per whole
            // percent; "h" done, "a" attention, "n" normal.
            string firma = copiando ? (p < 0f ? "g" + giro : "p" + (int)(p * 100f))
                : hecho ? "h" : atencion ? "a" : "n";
            if (firma == firmaPintada) return;
            firmaPintada = firma;
            if (firma == "n")
            {
                Poner(iconoBase, IntPtr.Zero);
                return;
            }

            int lado = SystemInformation.SmallIconSize.Width;
            using (var dibujo = new Bitmap(lado, lado))
            {
                using (var g = Graphics.FromImage(dibujo))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    if (copiando || hecho)
                    {
                        // Ring width is 14% of the side, at least 2 px; the ellipse is inset by
                        // half the width so the stroke stays inside the bitmap.
                        float grosor = Math.Max(2f, lado * 0.14f);
                        float medio = grosor / 2f;
                        var aro = new RectangleF(medio, medio, lado - grosor, lado - grosor);
                        using (var fondo = new SolidBrush(Color.FromArgb(12, 24, 41))) g.FillEllipse(fondo, aro);
                        float margen = grosor + lado * 0.06f;
                        g.DrawImage(escudoSolo, new RectangleF(margen, margen, lado - margen * 2f, lado - margen * 2f));
                        using (var pista = new Pen(Color.FromArgb(150, 35, 68, 111), grosor)) g.DrawEllipse(pista, aro);
                        Color color = hecho ? Color.FromArgb(60, 199, 160) : Color.FromArgb(229, 167, 61);
                        using (var lapiz = new Pen(color, grosor))
                        {
                            lapiz.StartCap = lapiz.EndCap = LineCap.Round;
                            // Done draws the full circle; unknown draws a 100° arc at the spinner
                            // angle; known sweeps from the top, e.g. 25% is 90°, with at least 12°
                            // so 0% still shows.
                            if (hecho) g.DrawEllipse(lapiz, aro);
                            else if (p < 0f) g.DrawArc(lapiz, aro, giro - 90f, 100f);
                            else g.DrawArc(lapiz, aro, -90f, Math.Max(12f, p * 360f));
                        }
                    }
                    else
                    {
                        // Attention state: full artwork with a dot covering 42% of the side in the
                        // bottom-right corner, set on a dark disc 1.2 px larger.
                        g.DrawImage(escudo, new Rectangle(0, 0, lado, lado));
                        float diametro = lado * 0.42f;
                        var circulo = new RectangleF(lado - diametro - 0.5f, lado - diametro - 0.5f, diametro, diametro);
                        using (var borde = new SolidBrush(Color.FromArgb(12, 24, 41)))
                            g.FillEllipse(borde, RectangleF.Inflate(circulo, 1.2f, 1.2f));
                        using (var ambar = new SolidBrush(Color.FromArgb(245, 158, 11)))
                            g.FillEllipse(ambar, circulo);
                    }
                }
                // GetHicon makes an unmanaged handle that outlives the bitmap; Poner keeps it and
                // destroys it later.
                IntPtr manejador = dibujo.GetHicon();
                Poner(Icon.FromHandle(manejador), manejador);
            }
        }

        static void Poner(Icon nuevo, IntPtr manejador)
        {
            // The new icon is set before the old handle is freed, so the tray never points at a
            // destroyed icon.
            icono.Icon = nuevo;
            if (manejadorActual != IntPtr.Zero) DestroyIcon(manejadorActual);
            manejadorActual = manejador;
        }

        // ---------------------------------------------------------- avisos

        static void RevisarAvisos()
        {
            // Runs on a pool thread; all results go back to the UI thread through hiloUi.
            if (saliendo) return;
            contador++;
            if (copiando || contador % 3 == 0) RevisarProgreso();

            // Tick 1 reads the panel at once, and so does the tick after a copy ends, because
            // RevisarProgreso resets the counter to 0.
            if (contador % 15 == 1)
            {
                try
                {
                    string panel = Pedir("http://127.0.0.1:" + puerto + "/api/panel", "GET", 5000);
                    Match nivel = Regex.Match(panel, "\"nivel\":\\s*\"(\\w+)\"");
                    if (nivel.Success) atencion = nivel.Groups[1].Value == "atencion";
                }
                catch { }
            }

            if (contador % 4 != 0) return;
            try
            {
                // Asks only for notifications after the last seen id; the reply's "ultimo" becomes
                // the next starting point.
                string j = Pedir("http://127.0.0.1:" + puerto + "/api/notificaciones?desde=" + ultimoAviso, "GET", 3000);
                Match ultimo = Regex.Match(j, "\"ultimo\":\\s*(\\d+)");
                if (ultimo.Success) ultimoAviso = int.Parse(ultimo.Groups[1].Value);
                // Keys must appear in the order id, titulo, texto, nivel; the string groups accept
                // escaped characters.
                foreach (Match m in Regex.Matches(j,
                    "\\{\"id\":\\s*\\d+,\\s*\"titulo\":\\s*\"((?:[^\"\\\\]|\\\\.)*)\",\\s*\"texto\":\\s*\"((?:[^\"\\\\]|\\\\.)*)\",\\s*\"nivel\":\\s*\"(\\w+)\""))
                {
                    string titulo = Desescapar(m.Groups[1].Value);
                    string texto = Desescapar(m.Groups[2].Value);
                    string nivel = m.Groups[3].Value;
                    // "error" and "aviso" pick their icons; any other level shows as information.
                    ToolTipIcon tipo = nivel == "error" ? ToolTipIcon.Error
                        : nivel == "aviso" ? ToolTipIcon.Warning : ToolTipIcon.Info;
                    hiloUi.BeginInvoke(new MethodInvoker(() => Globo(titulo, texto, tipo)));
                }
            }
            catch { }
        }

        static long Numero(string j, string campo)
        {
            // The leading quote in the pattern keeps "total" from matching inside "bytes_total"; a
            // missing field or negative number gives 0.
            Match m = Regex.Match(j, "\"" + campo + "\":\\s*(\\d+)");
            if (!m.Success) return 0;
            return long.Parse(m.Groups[1].Value);
        }

        static void RevisarProgreso()
        {
            string texto;
            try
            {
                string j = Pedir("http://127.0.0.1:" + puerto + "/api/progreso", "GET", 3000);
                // A "nombre" string in the reply is what marks a copy as running.
                Match nombre = Regex.Match(j, "\"nombre\":\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
                bool antes = copiando;
                copiando = nombre.Success;
                // On the copy-to-idle edge: start the done ring, clear attention and reset the
                // counter so the panel is read again on the next tick.
                if (antes && !copiando)
                {
                    finCopia = DateTime.Now;
                    atencion = false;
                    contador = 0;
                }
                if (copiando)
                {
                    long bytesTotal = Numero(j, "bytes_total");
                    long bytesHechos = Numero(j, "bytes_hechos");
                    long total = Numero(j, "total");
                    long hechos = Numero(j, "hechos");
                    Match fase = Regex.Match(j, "\"fase\":\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
                    string textoFase = fase.Success ? Desescapar(fase.Groups[1].Value) : "";
                    // Bytes are used only in phases starting with Copiando, Subiendo or
                    // Comprimiendo and with a byte total; e.g. 300 of 1200 bytes gives 0.25.
                    // Otherwise items: 3 of 12 is also 0.25, and no total gives -1.
                    bool porBytes = bytesTotal > 0 && (textoFase.StartsWith("Copiando") ||
                        textoFase.StartsWith("Subiendo") || textoFase.StartsWith("Comprimiendo"));
                    porcentaje = porBytes ? Math.Min(1f, (float)bytesHechos / bytesTotal)
                        : total > 0 ? Math.Min(1f, (float)hechos / total) : -1f;
                    string cual = Desescapar(nombre.Groups[1].Value);
                    string cola = porcentaje >= 0f ? " · " + (int)(porcentaje * 100f) + " %" : "";
                    texto = "CopieX · copiando " + cual + cola;
                    // NotifyIcon.Text accepts at most 63 characters. With cola " · 43 %" (7 chars)
                    // the prefix is cut to 55, then "…" and cola make exactly 63.
                    if (texto.Length > 63)
                    {
                        texto = ("CopieX · copiando " + cual).Substring(0, Math.Max(20, 62 - cola.Length)) + "…" + cola;
                        // A very long cola could still overflow, so the result is clipped once
                        // more.
                        if (texto.Length > 63) texto = texto.Substring(0, 63);
                    }
                }
                else
                {
                    texto = atencion ? "CopieX · hay copias que revisar" : "CopieX · protegiendo tus datos";
                }
            }
            catch { return; }
            hiloUi.BeginInvoke(new MethodInvoker(() => icono.Text = texto));
        }

        static string Desescapar(string s)
        {
            return Regex.Unescape(s);
        }

        static void Globo(string titulo, string texto, ToolTipIcon tipo)
        {
            // ShowBalloonTip rejects empty text, so a single space stands in; the balloon shows
            // for 6 seconds.
            try { icono.ShowBalloonTip(6000, titulo, string.IsNullOrEmpty(texto) ? " " : texto, tipo); }
            catch { }
        }

        // ---------------------------------------------------------- cierre

        static void Apagar()
        {
            saliendo = true;
            // Timers stop before the icon is disposed, so no tick touches it afterwards.
            if (reloj != null) reloj.Stop();
            if (animacion != null) animacion.Stop();
            if (icono != null)
            {
                icono.Visible = false;
                icono.Dispose();
            }
            if (motor != null && !motor.HasExited)
            {
                // Asks the engine to stop through its API, waits up to 8 s, then kills it.
                try { Pedir("http://127.0.0.1:" + puerto + "/api/apagar", "POST", 3000); } catch { }
                if (!motor.WaitForExit(8000))
                {
                    try { motor.Kill(); } catch { }
                }
            }
            // Browser windows close after the engine, and the profile is marked clean.
            CerrarVentanas();
            Escribir("---- " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " cierre");
            if (registro != null) registro.Dispose();
        }

        static void Escribir(string linea)
        {
            lock (cerrojo)
            {
                try
                {
                    // Write errors are swallowed so logging never breaks its caller.
                    if (registro != null) registro.WriteLine(linea);
                }
                catch { }
            }
        }
    }
}
