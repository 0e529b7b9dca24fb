/*
 * Blocks the calling thread for the number of milliseconds in the tiempo field. A value that is
 * not an integer ends as Error with a message. A parsed value goes straight to Thread.Sleep: 0
 * gives up the rest of the time slice, -1 waits indefinitely, and other negative values throw an
 * exception that is not caught here.
 */
using System.Threading;

namespace Belterel
{
    /// <summary>
    /// Detiene la ejecución durante un periodo determinado
    /// </summary>
    public class Esperar : IObrero
    {
        public string Nombre => "esperar";

        public string Descripcion => "Suspende la ejecución por un periodo de tiempo en milisegundos";

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            IRespuesta respuesta = new Documento(solicitud);
            int tiempoMilisegundos = 0;
            respuesta.Estado = EstadoRespuesta.Completada;
            if ( ! int.TryParse(tarea.Campos["tiempo"].ToString(), out tiempoMilisegundos) )
            {
                respuesta.Estado = EstadoRespuesta.Error;
                respuesta.Campos["error"] = "No se especificó el parámetro 'tiempo'";
            }
            else
            {
                Thread.Sleep(tiempoMilisegundos);
                respuesta.Estado = EstadoRespuesta.Completada;
            }
            return respuesta;
        }
    }
}
