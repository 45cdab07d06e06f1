using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace CopieX.Tests
{
    public class ArranqueTests
    {
        static readonly string Registro = Path.Combine(Lanzador.Local, "lanzador.log");

        [Fact]
        public void SinMotorInstaladoNoArranca()
        {
            Lanzador.Reiniciar(Lanzador.Temporal());
            try
            {
                var error = Assert.ThrowsAny<Exception>(() => Lanzador.Llamar("Arrancar", new object[] { null }));
                Assert.StartsWith("No encuentro el motor de CopieX", error.Message);
            }
            finally { Lanzador.Llamar("Apagar"); }
        }

        [Fact]
        public void ArrancaElMotorYLoApaga()
        {
            Lanzador.Reiniciar(Lanzador.Instalado);
            File.Delete(Registro);
            Process motor;
            try
            {
                Lanzador.Llamar("Arrancar", new object[] { null });
                int puerto = (int)Lanzador.Campo("puerto");
                Assert.InRange(puerto, 8795, 8805);
                Assert.Equal(puerto, Lanzador.Llamar("BuscarMotor"));
                motor = (Process)Lanzador.Campo("motor");
            }
            finally { Lanzador.Llamar("Apagar"); }
            Assert.True(motor.HasExited);
            string[] lineas = File.ReadAllLines(Registro);
            Assert.EndsWith(" arranque", lineas.First());
            Assert.Contains(lineas, l => l.Contains("GET /api/estado"));
            Assert.EndsWith(" cierre", lineas.Last());
        }

        [Fact]
        public void SustituyeAlMotorQueQuedoAbierto()
        {
            Lanzador.Reiniciar(Lanzador.Instalado);
            var psi = new ProcessStartInfo("python", "\"" + Path.Combine(Lanzador.Instalado, "app", "server.py") + "\"");
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = psi.RedirectStandardError = true;
            psi.EnvironmentVariables["COPIEX_PUERTO"] = Lanzador.Llamar("PuertoLibre").ToString();
            using (var anterior = Process.Start(psi))
            {
                try
                {
                    for (int i = 0; i < 40 && (int)Lanzador.Llamar("BuscarMotor") == 0; i++) System.Threading.Thread.Sleep(250);
                    Lanzador.Llamar("Arrancar", new object[] { null });
                    Assert.True(anterior.WaitForExit(5000));
                    var motor = (Process)Lanzador.Campo("motor");
                    Assert.False(motor.HasExited);
                    Assert.Equal(Lanzador.Campo("puerto"), Lanzador.Llamar("BuscarMotor"));
                }
                finally
                {
                    Lanzador.Llamar("Apagar");
                    if (!anterior.HasExited) anterior.Kill();
                }
            }
        }

        [Fact]
        public void UnMotorQueSaleEnseguidaHaceFallarElArranque()
        {
            string raiz = Lanzador.Temporal();
            Directory.CreateDirectory(Path.Combine(raiz, "app"));
            File.WriteAllText(Path.Combine(raiz, "app", "server.py"), "import sys\nsys.exit(3)\n");
            Lanzador.Reiniciar(raiz);
            try
            {
                var error = Assert.ThrowsAny<Exception>(() => Lanzador.Llamar("Arrancar", new object[] { null }));
                Assert.Equal("CopieX no ha podido arrancar.\n\nRevisa " + Registro, error.Message);
            }
            finally { Lanzador.Llamar("Apagar"); }
        }
    }
}
