using System;
using Xunit;

namespace CopieX.Tests
{
    public class ArranqueTests
    {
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
    }
}
