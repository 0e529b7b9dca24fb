/*
 * Copies every field of the originating step into the response, rendering each as a Mustache
 * template against the request's fields and logging it as it is set. Because the values come
 * straight from the step's fields rather than through Parametro, there is no required field and no
 * default. Any exception marks the response as Error and stores its message.
 */
using System;
using System.Collections.Generic;

namespace Belterel
{
    class DefinirVariables : IObrero
    {

        public string Nombre => "definir-variables";

        public string Descripcion => "Establece el valor de las variables que se usarán en los pasos siguientes";

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            ILog log = logger;
            IRespuesta respuesta = new Documento(solicitud);
            try
            {
                IDictionary<string, object> diccionario = tarea.Solicitud.Campos.Diccionario;
                foreach (var variable in tarea.PasoOrigen.Campos.DiccionarioInterno)
                {
                    string valor = Mustache.Aplicar(variable.Value.ToString(), diccionario);
                    respuesta.Campos[variable.Key] = valor;
                    log.Info("VARIABLE", variable.Key + ": " + valor);
                }
                respuesta.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception ex)
            {
                respuesta.Campos["error"] = ex.Message;
                respuesta.ReportarError(tarea.PasoOrigen.Nombre, ex.Message);
                log.Error(Nombre, ex);
                respuesta.Estado = EstadoRespuesta.Error;
            }
            log.Debug(Nombre, "RESPUESTA", respuesta.ToString());
            return respuesta;
        }
    }
}
