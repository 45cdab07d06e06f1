/*
 * Checks how the launcher starts and stops its engine by calling Programa's private members
 * through Lanzador. Each test first resets Programa's static fields with Reiniciar against a root
 * folder, then calls Arrancar and finally Apagar, so that no engine process outlives the test. The
 * cases are a missing engine, a normal start whose log records the start, a request and the
 * shutdown, an engine left running from before, an engine that exits at once, and an interpreter
 * that cannot be launched at all.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;
using static CopieX.Tests.Lanzador;

namespace CopieX.Tests
{
    public class ArranqueTests
    {
        /// <summary>
        /// The launcher's log inside Local, the temporary data folder that Lanzador sets up.
        /// </summary>
        static readonly string Registro = Path.Combine(Local, "lanzador.log");

        [Fact]
        public void SinMotorInstaladoNoArranca()
        {
            // An empty temporary folder as raiz holds no engine to find.
            Reiniciar(Temporal());
            try
            {
                // Wrapping null in an array passes it as Arrancar's single argument; a bare null
                // would reach Invoke as a null argument array instead.
                var error = Assert.ThrowsAny<Exception>(() => Llamar("Arrancar", new object[] { null }));
                Assert.StartsWith("No encuentro el motor de CopieX", error.Message);
            }
            finally { Llamar("Apagar"); }
        }

        [Fact]
        public void ArrancaElMotorYLoApaga()
        {
            Reiniciar(Instalado);
            // Deleting the log means its first and last lines come from this start and this
            // shutdown only.
            File.Delete(Registro);
            // Declared outside the try so that the process can still be checked after Apagar has
            // run.
            Process motor;
            try
            {
                Llamar("Arrancar", new object[] { null });
                int puerto = (int)Campo("puerto");
                // The chosen port must fall between 8795 and 8805 inclusive.
                Assert.InRange(puerto, 8795, 8805);
                Assert.Equal(puerto, Llamar("BuscarMotor"));
                motor = (Process)Campo("motor");
            }
            finally { Llamar("Apagar"); }
            Assert.True(motor.HasExited);
            string[] lineas = File.ReadAllLines(Registro);
            Assert.EndsWith(" arranque", lineas.First());
            Assert.Contains(lineas, l => l.Contains("GET /api/estado"));
            Assert.EndsWith(" cierre", lineas.Last());
        }

        [Fact]
        public void SustituyeAlMotorQueQuedoAbierto()
        {
            Reiniciar(Instalado);
            // Starts an engine from the build output by hand, as if a previous launcher had left
            // it running.
            var psi = new ProcessStartInfo("python", "\"" + Path.Combine(Instalado, "app", "server.py") + "\"");
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = psi.RedirectStandardError = true;
            psi.EnvironmentVariables["COPIEX_PUERTO"] = Llamar("PuertoLibre").ToString();
            using (var anterior = Process.Start(psi))
            {
                try
                {
                    // Arrancar is only called once the running engine has been found.
                    Esperar(() => (int)Llamar("BuscarMotor") > 0);
                    Llamar("Arrancar", new object[] { null });
                    // Arrancar must end the old engine within five seconds and leave its own
                    // engine running in its place.
                    Assert.True(anterior.WaitForExit(5000));
                    var motor = (Process)Campo("motor");
                    Assert.False(motor.HasExited);
                    Assert.Equal(Campo("puerto"), Llamar("BuscarMotor"));
                }
                finally
                {
                    Llamar("Apagar");
                    // Kills the hand-started engine if Arrancar did not end it, so that it does
                    // not outlive the test.
                    if (!anterior.HasExited) anterior.Kill();
                }
            }
        }

        [Fact]
        public void UnMotorQueSaleEnseguidaHaceFallarElArranque()
        {
            string raiz = Temporal();
            Directory.CreateDirectory(Path.Combine(raiz, "app"));
            // A server script that exits with code 3 straight away, so the engine dies before it
            // can answer.
            File.WriteAllText(Path.Combine(raiz, "app", "server.py"), "import sys\nsys.exit(3)\n");
            Reiniciar(raiz);
            try
            {
                var error = Assert.ThrowsAny<Exception>(() => Llamar("Arrancar", new object[] { null }));
                Assert.Equal("CopieX no ha podido arrancar.\n\nRevisa " + Registro, error.Message);
            }
            finally { Llamar("Apagar"); }
        }

        [Fact]
        public void UnMotorQueNoSeLanzaDejaCerrarElRegistro()
        {
            string raiz = Temporal();
            Directory.CreateDirectory(Path.Combine(raiz, "app"));
            Directory.CreateDirectory(Path.Combine(raiz, "python"));
            // Empty files: the python.exe under raiz cannot run as a program, so starting the
            // engine fails.
            File.WriteAllText(Path.Combine(raiz, "app", "server.py"), "");
            File.WriteAllText(Path.Combine(raiz, "python", "python.exe"), "");
            Reiniciar(raiz);
            Assert.ThrowsAny<Exception>(() => Llamar("Arrancar", new object[] { null }));
            Llamar("Apagar");
            // Even after a failed launch, Apagar still writes the closing line to the log.
            Assert.EndsWith(" cierre", File.ReadAllLines(Registro).Last());
        }
    }
}
