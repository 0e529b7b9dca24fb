/*
 * Adds a user message of a chosen kind. AtenderTarea reads the required "mensaje" and the "tipo"
 * (lowercased, default "mensaje") through Parametro, logs them for the user under the step's name,
 * then reports them on a new Documento.
 */
using System;

namespace Belterel
{
    class Reportar : IObrero
    {
        private ILog log;

        public string Nombre => "reportar";

        public string Descripcion => "Agrega un mensaje, una advertencia o un error a la respuesta y al log del usuario";


        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta respuesta = new Documento(solicitud);

            try
            {
                string mensaje        = Parametro(true,  tarea, "mensaje", "");
                string tipo           = Parametro(false, tarea, "tipo", "mensaje").ToLower();

                // Logged before the branch, so an error is also written to the user's log.
                log.MensajeUsuario(tarea.PasoOrigen.Nombre, tipo, mensaje);
                // An "error" kind returns early with the Error state, without reaching Completada.
                if (tipo == "error")
                {
                    respuesta.ReportarError(tarea.PasoOrigen.Nombre, mensaje);
                    respuesta.Estado = EstadoRespuesta.Error;
                    return respuesta;
                }
                // Any kind other than "error" or "advertencia", including a misspelled one, is
                // reported as a plain message.
                if (tipo == "advertencia")
                    respuesta.ReportarAdvertencia(tarea.PasoOrigen.Nombre, mensaje);
                else
                    respuesta.ReportarMensaje(tarea.PasoOrigen.Nombre, mensaje);
                respuesta.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception ex)
            {
                respuesta.ReportarError(tarea.PasoOrigen.Nombre, ex.Message);
                log.Error(Nombre, ex);
                respuesta.Estado = EstadoRespuesta.Error;
            }
            return respuesta;
        }

        private string Parametro(bool requerido, Tarea tarea, string parametro, string defecto = "")
        {
            string valor = tarea.Campos[parametro].ToString();
            if (valor == "")
            {
                if (requerido)
                {
                    throw new Exception("Falta el parámetro " + parametro);
                }
                else
                {
                    valor = defecto;
                }
            }
            valor = Mustache.Aplicar(valor, tarea.Solicitud.Campos.Diccionario);
            log.Debug(Nombre, parametro, valor);
            return valor;
        }
    }
}
