/*
 * Runs a regular expression over a text and turns the outcome into a response state governed by
 * the exigir parameter. The text comes from the texto parameter or, when that is empty, from a
 * field of the request. Only the first match is used, and its value is written to the output
 * field. The response starts as Inoperante and the branches below decide whether it ends as
 * Completada, Error or Cancelada; exceptions are reported and end as Error.
 */
using System;

namespace Belterel
{
    class Buscar : IObrero
    {
        private ILog log;

        public string Nombre => "buscar";

        public string Descripcion => "Busca una Expresion Regular dentro de un campo";


        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta respuesta = new Documento(solicitud);
            // The state stays Inoperante only when nothing matches and exigir holds some value
            // other than "si", "evitar" or "no", e.g. "tal vez".
            respuesta.Estado = EstadoRespuesta.Inoperante;

            try
            {
                string campoEntrada   = Parametro(false, tarea, "campo-entrada", "contenido");
                string campoSalida    = Parametro(false, tarea, "campo-salida", "contenido");
                string exigir         = Parametro(false, tarea, "exigir", "no").ToLower();
                string texto          = Parametro(false, tarea, "texto", "");
                string expresion      = Parametro(true,  tarea, "expresion", "");


                // The expression is templated like every other parameter, so it can be built from
                // request values. An invalid pattern makes the Regex constructor throw, which ends
                // in the Error branch.
                System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(expresion);
                if (texto == "")
                    texto =  solicitud.Campos[campoEntrada].ToString();
                log.Info("Texto", texto);
                var match = regex.Match(texto);
                
                if (match.Success)
                {
                    log.Info("Encontrado", match.Value);
                    // "evitar" means a match is unwanted. The state becomes Error, yet the matched
                    // text is still stored in the output field.
                    if (exigir == "evitar")
                        respuesta.Estado = EstadoRespuesta.Error;
                    else 
                        respuesta.Estado = EstadoRespuesta.Completada;                            

                    respuesta.Campos[campoSalida] = match.Value;
                }
                else
                {
                    log.Info("Buscar", "No Encontrado");
                    // "si" means a match is required. Returning early leaves the output field
                    // unset and the state Cancelada.
                    if (exigir == "si" )
                    {
                        respuesta.Estado = EstadoRespuesta.Cancelada;
                        return respuesta;
                    }
                     
                    if ( exigir == "evitar" || exigir == "no") 
                        respuesta.Estado = EstadoRespuesta.Completada;                    
                }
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
