/*
 * Drives the tray icon against the real engine. Most tests run on EnHilo's message-pumping thread.
 * ArrancarConIcono writes a job list, starts the engine and builds the icon with its timers
 * stopped, so each test calls RevisarProgreso, RevisarAvisos and PintarIcono itself. Between those
 * calls the tests read Programa's fields with Campo, and they ask the engine through Motor what
 * state it reports, which gives the value the icon should show. Menu options are clicked by their
 * visible text, and balloons are captured as they appear.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;
using static CopieX.Tests.Lanzador;

namespace CopieX.Tests
{
    public class BandejaTests
    {
        /// <summary>
        /// A job name long enough to push the icon text past 63 characters: "CopieX · copiando "
        /// (18) plus this name (59) is 77.
        /// </summary>
        const string Largo = "Copia semanal de todos los documentos de la oficina central";

        [Fact]
        public void CopiarTodoAhoraCopiaLosArchivosYAvisaSiYaEstaCopiando()
        {
            // A one-megabyte file keeps the first copy running while the second click is made.
            string origen = Carpeta(1000000), destino = Path.Combine(Temporal(), "copia");
            EnHilo(() =>
            {
                var icono = ArrancarConIcono(Trabajo("Fotos", origen, destino));
                var globos = Globos(icono);
                try
                {
                    Pulsar(icono, "Copiar todo ahora");
                    Pulsar(icono, "Copiar todo ahora");
                    // Waiting for the one job's notification means both balloons have been shown
                    // and the copy is complete before the files are compared.
                    EsperarAvisos(1);
                    Assert.Equal("Te aviso al terminar.", globos[0]);
                    // The second click, made while copying, must give a balloon that mentions 409.
                    Assert.Contains("409", globos[1]);
                }
                finally { Llamar("Apagar"); }
            });
            // Compares the large file and the small file in the subfolder byte for byte.
            foreach (string archivo in new[] { "datos.bin", Path.Combine("notas", "leeme.txt") })
                Assert.Equal(File.ReadAllBytes(Path.Combine(origen, archivo)), File.ReadAllBytes(Path.Combine(destino, archivo)));
        }

        /// <summary>
        /// Reads a whole number written as "campo": digits, with one space after the colon; when
        /// the field is absent the captured group is empty and long.Parse throws, which is why the
        /// caller checks for bytes_total first.
        /// </summary>
        static long Numero(string j, string campo)
        {
            return long.Parse(Regex.Match(j, "\"" + campo + "\": (\\d+)").Groups[1].Value);
        }

        [Fact]
        public void ElTextoDeLaBandejaSigueLaCopia()
        {
            string destino = Temporal();
            EnHilo(() =>
            {
                // Two jobs of 1.5 MB each, so that both the short text form and the shortened long
                // text form can be seen while copying.
                var icono = ArrancarConIcono(Trabajo("Fotos", Carpeta(1500000), Path.Combine(destino, "1")),
                    Trabajo(Largo, Carpeta(1500000), Path.Combine(destino, "2")));
                try
                {
                    Pulsar(icono, "Copiar todo ahora");
                    var vistos = new HashSet<string>();
                    Esperar(() =>
                    {
                        // Reading the engine's progress before and after the launcher's own read
                        // brackets the value it took; for example 300000/3000000 before and
                        // 600000/3000000 after means porcentaje must lie between 0.1 and 0.2.
                        string antes = Motor("progreso");
                        Llamar("RevisarProgreso");
                        string despues = Motor("progreso");
                        // Lets the work handed to the UI thread update the icon text before it is
                        // read.
                        Application.DoEvents();
                        float p = (float)Campo("porcentaje");
                        // Skips the rounds taken while nothing is copying, or while either reply
                        // has no byte totals yet.
                        if (!(bool)Campo("copiando") || !antes.Contains("\"bytes_total\"") || !despues.Contains("\"bytes_total\"")) return false;
                        Assert.InRange(p, (float)Numero(antes, "bytes_hechos") / Numero(antes, "bytes_total"),
                            (float)Numero(despues, "bytes_hechos") / Numero(despues, "bytes_total"));
                        // The suffix truncates the fraction: p = 0.427 gives (int)42.7 = 42, so "
                        // · 42 %".
                        string cola = " · " + (int)(p * 100f) + " %";
                        if (icono.Text.StartsWith("CopieX · copiando Fotos"))
                            Assert.Equal("CopieX · copiando Fotos" + cola, icono.Text);
                        else
                        {
                            // With a seven-character suffix, the first 55 characters are kept,
                            // followed by "…" and the suffix: 55 + 1 + 7 = 63.
                            Assert.Equal(("CopieX · copiando " + Largo).Substring(0, 62 - cola.Length) + "…" + cola, icono.Text);
                            Assert.Equal(63, icono.Text.Length);
                        }
                        // The first 24 characters are "CopieX · copiando Fotos " for one job and
                        // "CopieX · copiando Copia " for the other, so the wait ends once both
                        // jobs have been seen copying.
                        vistos.Add(icono.Text.Substring(0, 24));
                        return vistos.Count == 2;
                    });
                    EsperarAvisos(2);
                    Llamar("RevisarProgreso");
                    Application.DoEvents();
                    // Once both jobs have finished, the text goes back to the idle phrase.
                    Assert.Equal("CopieX · protegiendo tus datos", icono.Text);
                }
                finally { Llamar("Apagar"); }
            });
        }

        /// <summary>Whether the icon has a pixel of about that colour.</summary>
        static bool Tiene(Icon icono, Color color)
        {
            // Checks every pixel and stops at the first one that is nearly opaque (alpha above
            // 200) and within 24 of the target on each of red, green and blue.
            using (var b = icono.ToBitmap())
                for (int x = 0; x < b.Width; x++)
                    for (int y = 0; y < b.Height; y++)
                    {
                        Color c = b.GetPixel(x, y);
                        if (c.A > 200 && Math.Abs(c.R - color.R) < 25 && Math.Abs(c.G - color.G) < 25 && Math.Abs(c.B - color.B) < 25)
                            return true;
                    }
            return false;
        }

        [Fact]
        public void ElIconoPintaElAroElFinYLaAtencion()
        {
            // Gold is expected while a copy is in progress, green once copying has finished, and
            // amber once a failure calls for attention.
            Color oro = Color.FromArgb(229, 167, 61), verde = Color.FromArgb(60, 199, 160), ambar = Color.FromArgb(245, 158, 11);
            EnHilo(() =>
            {
                // The second job's source folder does not exist, so that job fails and later
                // raises attention.
                var icono = ArrancarConIcono(Trabajo("Fotos", Carpeta(1500000), Temporal()),
                    Trabajo("Falta", Path.Combine(Temporal(), "no-existe"), Temporal()));
                try
                {
                    Pulsar(icono, "Copiar todo ahora");
                    var aros = new HashSet<string>();
                    Esperar(() =>
                    {
                        Llamar("RevisarProgreso");
                        Llamar("PintarIcono");
                        string firma = (string)Campo("firmaPintada");
                        // Each new signature starting with "p" is a repaint in progress; each one
                        // must show gold and no green, and three different ones must be seen.
                        if (firma.StartsWith("p") && aros.Add(firma))
                            Assert.True(Tiene(icono.Icon, oro) && !Tiene(icono.Icon, verde));
                        return aros.Count >= 3;
                    });
                    EsperarAvisos(2);
                    Llamar("RevisarProgreso");
                    Llamar("PintarIcono");
                    // With both jobs done and no notices read yet, the signature is "h" and the
                    // icon turns green.
                    Assert.Equal("h", Campo("firmaPintada"));
                    Assert.True(Tiene(icono.Icon, verde) && !Tiene(icono.Icon, oro));
                    // Reading the notices picks up the failed job, after which the icon must be
                    // repainted with signature "a" in amber.
                    Llamar("RevisarAvisos");
                    Esperar(() => { Llamar("PintarIcono"); return (string)Campo("firmaPintada") == "a"; });
                    Assert.True(Tiene(icono.Icon, ambar) && !Tiene(icono.Icon, verde));
                }
                finally { Llamar("Apagar"); }
            });
        }

        [Fact]
        public void LaAtencionYLosAvisosDelMotorSeTomanUnaVez()
        {
            EnHilo(() =>
            {
                // One small job that succeeds and one whose source is missing give exactly two
                // engine notifications.
                var icono = ArrancarConIcono(Trabajo("Fotos", Carpeta(1000), Temporal()),
                    Trabajo("Falta", Path.Combine(Temporal(), "no-existe"), Temporal()));
                var globos = Globos(icono);
                try
                {
                    Pulsar(icono, "Copiar todo ahora");
                    EsperarAvisos(2);
                    // Clears the balloon shown by the click, so that only balloons raised by the
                    // notices are counted.
                    globos.Clear();
                    // Four checks in a row must show each of the two notifications once, not once
                    // per check.
                    for (int i = 0; i < 4; i++) Llamar("RevisarAvisos");
                    Esperar(() => globos.Count == 2);
                    Assert.True((bool)Campo("atencion"));
                    Assert.Equal("CopieX · hay copias que revisar", icono.Text);
                    Assert.Equal(2, Campo("ultimoAviso"));
                    Assert.Equal("Fotos: 2 archivos copiados", globos[0]);
                    Assert.StartsWith("Falta: fallida: no existe la carpeta de origen", globos[1]);
                    // A second round of checks with nothing new must add no balloon and leave
                    // ultimoAviso at 2.
                    for (int i = 0; i < 4; i++) Llamar("RevisarAvisos");
                    // Pumps messages so that any extra balloon would have had time to appear.
                    for (int i = 0; i < 10; i++) Application.DoEvents();
                    Assert.Equal(2, globos.Count);
                    Assert.Equal(2, Campo("ultimoAviso"));
                }
                finally { Llamar("Apagar"); }
            });
        }

        [Fact]
        public void PausarYReanudarLasCopiasAutomaticas()
        {
            EnHilo(() =>
            {
                var icono = ArrancarConIcono();
                try
                {
                    // The engine's state reports the pause in minutes: 60 after pausing, 0 after
                    // resuming.
                    Pulsar(icono, "Pausar copias automáticas 1 hora");
                    Assert.Contains("\"pausa_minutos\": 60", Motor("estado"));
                    Pulsar(icono, "Reanudar copias automáticas");
                    Assert.Contains("\"pausa_minutos\": 0", Motor("estado"));
                    // After resuming, the menu offers the pause option again.
                    Assert.Contains(icono.ContextMenuStrip.Items.Cast<ToolStripItem>(), i => i.Text == "Pausar copias automáticas 1 hora");
                }
                finally { Llamar("Apagar"); }
            });
        }

        [Fact]
        public void AbrirEHistorialAbrenLaVentanaDelMotor()
        {
            string carpeta = Path.Combine(Datos, "Google", "Chrome", "Application"), llamadas = Path.Combine(Temporal(), "llamadas");
            Directory.CreateDirectory(carpeta);
            // A shell script that appends each argument it receives, one per line, to the llamadas
            // file.
            File.WriteAllText(Path.Combine(carpeta, "chrome.exe"), "#!/bin/sh\nprintf '%s\\n' \"$@\" >> " + llamadas + "\n");
            System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(carpeta, "chrome.exe")).WaitForExit();
            EnHilo(() =>
            {
                var icono = ArrancarConIcono();
                try
                {
                    string app = "--app=http://127.0.0.1:" + Campo("puerto") + "/";
                    Pulsar(icono, "Abrir CopieX");
                    Pulsar(icono, "Historial");
                    // Waits until both clicks have each started the browser once.
                    Esperar(() => File.Exists(llamadas) && File.ReadAllLines(llamadas).Count(l => l.StartsWith("--app=")) == 2);
                    string[] lineas = File.ReadAllLines(llamadas);
                    // Opening the main window uses the engine's root address, and opening the
                    // history adds #historial.
                    Assert.Equal(new[] { app, app + "#historial" }, lineas.Where(l => l.StartsWith("--app=")));
                    // Both windows use the browser profile under Local/ventana and are given a
                    // numeric size and position.
                    Assert.Equal(2, lineas.Count(l => l == "--user-data-dir=" + Path.Combine(Local, "ventana")));
                    Assert.Equal(2, lineas.Count(l => Regex.IsMatch(l, "^--window-size=\\d+,\\d+$")));
                    Assert.Equal(2, lineas.Count(l => Regex.IsMatch(l, "^--window-position=\\d+,\\d+$")));
                }
                finally { Llamar("Apagar"); }
            });
        }

        [Fact]
        public void MarcarCierreNormalDejaElPerfilComoCerradoBien()
        {
            // No engine is started; only raiz is reset, before the browser profile is edited.
            Reiniciar(Instalado);
            string preferencias = Path.Combine(Local, "ventana", "Default", "Preferences");
            Directory.CreateDirectory(Path.GetDirectoryName(preferencias));
            File.WriteAllText(preferencias, "{\"profile\":{\"exit_type\":\"Crashed\",\"exited_cleanly\":false}}");
            Llamar("MarcarCierreNormal");
            // Only the two exit fields change; the JSON must otherwise come back exactly as
            // written, without any reformatting.
            Assert.Equal("{\"profile\":{\"exit_type\":\"Normal\",\"exited_cleanly\":true}}", File.ReadAllText(preferencias));
        }
    }
}
