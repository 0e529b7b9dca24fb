using System;

namespace Belterel
{
    internal partial class Jefe
    {
        /// <summary>
        /// Entrega la tarea, en orden, a cada obrero del parámetro "obreros" (separados por comas).
        /// Cada obrero recibe la respuesta del anterior; se detiene en el primer error.
        /// </summary>
        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog log)
        {
            IRespuesta respuesta = new Documento(solicitud);
            try
            {
                // The list is rendered against the request first, so worker names can come from
                // request fields.
                string obreros = Mustache.Aplicar(tarea.Campos["obreros"].ToString(), solicitud.Campos.Diccionario);
                if (obreros == "") throw new Exception("Falta el parámetro obreros");
                ISolicitud actual = solicitud;
                foreach (string nombre in obreros.Split(','))
                {
                    // Setting Solicitud rebinds the task, so missing parameters fall back to the
                    // current request's fields.
                    tarea.Solicitud = actual;
                    log.Info(Nombre, "Delegando en " + nombre.Trim());
                    respuesta = Reclutador.BuscarObrero(nombre.Trim()).AtenderTarea(tarea, actual, log);
                    // The failing worker's response is returned as is; otherwise the last worker's
                    // response is returned.
                    if (respuesta.Estado == EstadoRespuesta.Error) break;
                    actual = respuesta.ConvertirEnSolicitud();
                }
            }
            catch (Exception ex)
            {
                log.Error(Nombre, ex);
                // respuesta is either the initial Documento or the last worker's response,
                // depending on where the exception arose.
                respuesta.ReportarError(tarea.PasoOrigen.Nombre, ex.Message);
                respuesta.Estado = EstadoRespuesta.Error;
            }
            return respuesta;
        }
    }
}
