using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Belterel;

namespace Belterel.Tests
{
    /// <summary>
    /// Corre reglas como las corre el programa: obreros reclutados una vez y un Ejecutivo sobre la carpeta de reglas.
    /// </summary>
    public static class Motor
    {
        static readonly object candado = new object();
        static bool reclutados;

        public static string RutaReglas => Path.GetFullPath(ConfigurationManager.AppSettings["ruta-reglas"]);

        public static void Reclutar()
        {
            // xUnit may run test classes in parallel; the lock makes ReclutarTodos run only once
            // per process.
            lock (candado)
            {
                if (!reclutados) Reclutador.ReclutarTodos();
                reclutados = true;
            }
        }

        /// <summary>Escribe la regla (solo su secuencia, o el documento completo) en la carpeta de reglas.</summary>
        public static string Regla(string nombre, string cuerpo, string evento = "", string contrato = "")
        {
            Directory.CreateDirectory(RutaReglas);
            // evento and contrato are pasted in unescaped, so they must be XML fragments, such as
            // the contrato "<entradas>clave</entradas>".
            string xml = cuerpo.TrimStart().StartsWith("<regla") ? cuerpo :
                "<regla xmlns=\"http://esquemas.example/schema/belterel.xsd\"><evento>" + evento + "</evento><contrato>" + contrato +
                "</contrato><secuencia>" + cuerpo + "</secuencia></regla>";
            string ruta = Path.Combine(RutaReglas, nombre + ".rx");
            File.WriteAllText(ruta, xml);
            return ruta;
        }

        public static IRespuesta Ejecutar(string regla, params object[] campos)
        {
            Reclutar();
            // Anchored so the pattern picks only the rule with exactly this name, not others whose
            // names contain it.
            var ejecutivo = new Ejecutivo(RutaReglas, "^" + regla + "$");
            // The request starts with the "regla" field, then the caller's name/value pairs:
            // Ejecutar("x", "entrada", "1") gives regla=x, entrada=1.
            return ejecutivo.ProcesarSolicitud(new Documento(null, new object[] { "regla", regla }.Concat(campos).ToArray()));
        }

        /// <summary>Respuesta del último paso.</summary>
        public static IRespuesta Ultima(IRespuesta respuesta) => (IRespuesta)respuesta.Anexos.Last();

        public static string Temporal()
        {
            string ruta = Path.Combine(Path.GetTempPath(), "belterel-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ruta);
            return ruta;
        }
    }
}
