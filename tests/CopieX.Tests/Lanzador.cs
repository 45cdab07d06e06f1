using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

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
    }
}
