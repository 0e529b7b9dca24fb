/*
 * Runs the rule attached to the step that produced this task, using a new Ejecutivo rooted at the
 * rules folder. The last annex of that run becomes this task's response. Errors are logged and
 * rethrown.
 */
using System;
using System.Security.Cryptography;

namespace Belterel
{
    class EjecutarSecuencia : IObrero
    {
        ILog log;
        public string Nombre => "#ejecutar-secuencia";
        public string Descripcion => "Ejecuta una Secuencia dentro de una regla";

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta resp = new Documento(solicitud);
            try
            {
                string rutaReglas = System.Configuration.ConfigurationManager.AppSettings["ruta-reglas"];
                // Without a ruta-reglas app setting, the folder is ../reglas, relative to the
                // working directory.
                if (rutaReglas == null) rutaReglas = System.IO.Path.Combine("..", "reglas");

                Ejecutivo ejecutivo = new Ejecutivo(rutaReglas, "", "", "");

                ISolicitud solicitudSecuencia = solicitud;

                // The origin step must be a Secuencia, or this cast throws.
                Secuencia origen = (Secuencia) tarea.PasoOrigen;

                ejecutivo.IniciarLog(solicitud.ValorSemilla);
                IRespuesta respuesta = ejecutivo.EjecutarRegla(solicitudSecuencia, origen.Regla);
                // Count-1 needs at least one annex from the run, and the cast needs that annex to
                // be an IRespuesta.
                IDocumento procesada = respuesta.Anexos[respuesta.Anexos.Count-1];
                return (IRespuesta)procesada;
            }
            catch (Exception exc)
            {
                log.Error("EJECUTAR", exc, "");
                throw exc;
            }
        }


    }
}
