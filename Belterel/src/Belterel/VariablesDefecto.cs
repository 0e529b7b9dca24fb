/*
 * Fills in default values for request variables. Each field declared on the originating step is a
 * candidate, and each one whose request value is empty has its value rendered as a Mustache
 * template against the request fields and written to the response. Variables that already have a
 * value are left alone and only logged.
 */
using System;
using System.Collections.Generic;

namespace Belterel
{
    internal class VariablesDefecto : IObrero
    {

        #region IObrero implementation 

        public string Nombre { get { return "variables-defecto"; } }

        public string Descripcion { get { return "Establece los valores por defecto de una seria de variables, en caso que de no estén incluidas en la solicitud"; } }

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            ILog log = logger;
            IRespuesta r = new Documento(solicitud);
            try
            {
                IDictionary<string, object> diccionario = tarea.Solicitud.Campos.Diccionario;
                // Iterates the step's own field dictionary, so the step's fields supply both the
                // variable names and their default templates.
                foreach (KeyValuePair<string, object> o in tarea.PasoOrigen.Campos.DiccionarioInterno)
                {
                    if (solicitud.Campos[o.Key] == "")
                    {
                        string v = Mustache.Aplicar(o.Value.ToString(), diccionario);
                        r.Campos[o.Key] = v;
                        log.Info("VARIABLE", o.Key + ": " + v);
                    }
                    else
                    {
                        log.Info("VARIABLE", o.Key + " ya está definida.");
                    }
                }
                r.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception ex)
            {
                // An error stops the loop; defaults already written stay in the response, which is
                // marked Error and reported under the step's name.
                r.Campos["error"] = ex.Message;
                r.ReportarError(tarea.PasoOrigen.Nombre, ex.Message);
                log.Error(Nombre, ex, "");
                r.Estado = EstadoRespuesta.Error;
            }
            log.Debug(Nombre, "RESPUESTA", r.ToString());
            return r;
        }

        #endregion
    }
}
