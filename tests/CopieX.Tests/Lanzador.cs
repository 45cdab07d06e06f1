using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace CopieX.Tests
{
    /// <summary>
    /// Reaches Programa's private static members through reflection. LocalApplicationData (log,
    /// browser profile) is moved to a temporary XDG_DATA_HOME before Programa is first touched.
    /// </summary>
    internal static class Lanzador
    {
        public static readonly string Datos = Temporal();
        public static readonly string Local = Path.Combine(Datos, "CopieX");
        /// <summary>The build output, CopieX.exe's folder, as Main sets raiz.</summary>
        public static readonly string Instalado = Path.GetDirectoryName(typeof(Programa).Assembly.Location);

        static readonly Type programa = Preparar();
        /// <summary>Programa's fields as a fresh process has them, restored before each start.</summary>
        static readonly Dictionary<FieldInfo, object> inicial = programa
            .GetFields(BindingFlags.NonPublic | BindingFlags.Static)
            .Where(f => !f.IsLiteral && !f.IsInitOnly)
            .ToDictionary(f => f, f => f.GetValue(null));

        static Type Preparar()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Datos);
            return typeof(Programa);
        }

        public static string Temporal()
        {
            string ruta = Path.Combine(Path.GetTempPath(), "copiex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ruta);
            return ruta;
        }

        public static object Campo(string nombre)
        {
            return programa.GetField(nombre, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        public static object Llamar(string metodo, params object[] argumentos)
        {
            try
            {
                return programa.GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public)
                    .Invoke(null, argumentos);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        /// <summary>Puts Programa back in its starting state, installed at raiz, as Main leaves it.</summary>
        public static void Reiniciar(string raiz)
        {
            Directory.CreateDirectory(Local);
            foreach (var campo in inicial) campo.Key.SetValue(null, campo.Value);
            programa.GetField("raiz", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, raiz);
        }

        /// <summary>
        /// Runs a test on a thread of its own that pumps its messages, as the launcher's UI thread
        /// does, so that what the polls hand over through hiloUi reaches the tray icon.
        /// </summary>
        public static void EnHilo(Action prueba)
        {
            Exception fallo = null;
            var hilo = new Thread(() => { try { prueba(); } catch (Exception e) { fallo = e; } });
            hilo.SetApartmentState(ApartmentState.STA);
            hilo.Start();
            if (!hilo.Join(TimeSpan.FromMinutes(2))) throw new TimeoutException("la prueba no termina");
            if (fallo != null) ExceptionDispatchInfo.Capture(fallo).Throw();
        }

        /// <summary>Pumps messages until cumplido holds, for at most 20 seconds.</summary>
        public static void Esperar(Func<bool> cumplido)
        {
            DateTime limite = DateTime.Now.AddSeconds(20);
            while (!cumplido())
            {
                if (DateTime.Now > limite) throw new TimeoutException("no se cumple a tiempo");
                Application.DoEvents();
                Thread.Sleep(50);
            }
            Application.DoEvents();
        }

        /// <summary>A job for the engine's list, in the form that the engine reads.</summary>
        public static string Trabajo(string nombre, string origen, string destino)
        {
            return "{\"nombre\": \"" + nombre + "\", \"origen\": \"" + origen + "\", \"destino\": \"" + destino + "\"}";
        }

        /// <summary>A new folder with a file of the given size and a small one in a subfolder.</summary>
        public static string Carpeta(int bytes)
        {
            string ruta = Temporal();
            var datos = new byte[bytes];
            new Random(bytes).NextBytes(datos);
            File.WriteAllBytes(Path.Combine(ruta, "datos.bin"), datos);
            Directory.CreateDirectory(Path.Combine(ruta, "notas"));
            File.WriteAllText(Path.Combine(ruta, "notas", "leeme.txt"), "copia de prueba");
            return ruta;
        }

        /// <summary>
        /// Starts the launcher with the engine from the build output and these jobs, and builds its
        /// tray icon. The poll and paint timers are stopped, so that the test drives them.
        /// </summary>
        public static NotifyIcon ArrancarConIcono(params string[] trabajos)
        {
            string lista = Path.Combine(Temporal(), "trabajos.json");
            File.WriteAllText(lista, "[" + string.Join(", ", trabajos) + "]");
            Environment.SetEnvironmentVariable("COPIEX_TRABAJOS", lista);
            Reiniciar(Instalado);
            Llamar("Arrancar", new object[] { null });
            Llamar("CrearIcono");
            ((System.Windows.Forms.Timer)Campo("reloj")).Stop();
            ((System.Windows.Forms.Timer)Campo("animacion")).Stop();
            return (NotifyIcon)Campo("icono");
        }

        public static void Pulsar(NotifyIcon icono, string opcion)
        {
            icono.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == opcion).PerformClick();
        }

        /// <summary>
        /// Collects the text of each balloon that the icon shows from now on, read off the balloon
        /// window that Mono opens for it.
        /// </summary>
        public static List<string> Globos(NotifyIcon icono)
        {
            var textos = new List<string>();
            icono.BalloonTipShown += (s, e) => textos.Add(
                Application.OpenForms.Cast<Form>().Last(f => f.GetType().Name == "BalloonWindow").Text);
            return textos;
        }

        /// <summary>The engine's reply to GET /api/ruta, through the launcher's own request.</summary>
        public static string Motor(string ruta)
        {
            return (string)Llamar("Pedir", "http://127.0.0.1:" + Campo("puerto") + "/api/" + ruta, "GET", 3000);
        }

        /// <summary>Waits until the engine has given cuantos notifications, i.e. finished that many jobs.</summary>
        public static void EsperarAvisos(int cuantos)
        {
            Esperar(() => Motor("notificaciones?desde=0").Contains("\"ultimo\": " + cuantos + ","));
        }
    }
}
