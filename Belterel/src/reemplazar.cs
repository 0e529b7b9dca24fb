/*
 * Replaces every match of a regular expression and stores the result in an output field.
 * AtenderTarea reads its parameters through Parametro, takes the text from "texto" or else from
 * the request's input field, and returns a new Documento marked Completada, or Error with the
 * message reported under the step's name.
 */
using System;

namespace Belterel
{
    class Reemplazar : IObrero
    {
        private ILog log;

        public string Nombre => "reemplazar";

        public string Descripcion => "Reemplaza una Expresion Regular dentro de un campo";


        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta respuesta = new Documento(solicitud);
            respuesta.Estado = EstadoRespuesta.Inoperante;

            try
            {
                string campoEntrada   = Parametro(false, tarea, "campo-entrada", "contenido");
                string campoSalida    = Parametro(false, tarea, "campo-salida", "contenido");
                string texto          = Parametro(false, tarea, "texto", "");
                // The pattern passes through Mustache like every parameter, so it may embed
                // request fields. An invalid pattern throws in the Regex constructor and ends in
                // the Error state.
                string expresion      = Parametro(true,  tarea, "expresion", "");
                string reemplazo      = Parametro(false, tarea, "reemplazo", "");


                System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(expresion);
                if (texto == "")
                    texto =  solicitud.Campos[campoEntrada].ToString();
                log.Info("Texto", texto);
                // Every match is replaced, and the replacement may use group references such as
                // $1. With expresion "\d" and reemplazo "#", "a1b2" becomes "a#b#"; no match
                // leaves the text unchanged.
                string resultado = regex.Replace(texto, reemplazo);
                log.Info("Reemplazado", resultado);

                respuesta.Campos[campoSalida] = resultado;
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
