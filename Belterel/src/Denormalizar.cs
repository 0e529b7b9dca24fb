using System;
using System.Collections;
using System.Collections.Generic;


namespace Belterel
{
    /// <summary>
    /// Worker "denormalizar": turns a request field holding a list or a JSON array into one
    /// sub-response per element.
    /// </summary>
    class Denormalizar : IObrero
    {
        private ILog log;
        #region IObrero Members

        public string Nombre
        {
            get { return "denormalizar"; }
        }

        public string Descripcion
        {
            get { return "Convierte una lista (o un arreglo JSON) de un campo en una tarea por cada elemento, con sus llaves como campos"; }
        }

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta respuesta = new Documento(solicitud);

            try
            {
                string campoentrada = Parametro(true, tarea, "campo-entrada", "");
                string camposalida = Parametro(false, tarea, "campo-salida", "valor");
                object lista = solicitud.Campos[campoentrada];
                // An empty string yields no elements, so the state stays Inoperante. Any other
                // string is parsed as JSON.
                if (lista is string)
                    lista = (string)lista == "" ? new object[0] : JsonUtil.Parse((string)lista);
                // A single object or scalar is wrapped as one element. A missing field (null) also
                // ends up here and yields one element whose value is null.
                if (lista is IDictionary<string, object> || !(lista is IEnumerable))
                    lista = new object[] { lista };

                respuesta.Estado = EstadoRespuesta.Inoperante;
                foreach (object elemento in (IEnumerable)lista)
                {
                    IRespuesta subres;
                    // A dictionary's keys become fields; any other value is stored under
                    // campo-salida, which defaults to "valor".
                    if (elemento is IDictionary<string, object>)
                        subres = new Documento(solicitud, (IDictionary<string, object>)elemento);
                    else
                        subres = new Documento(solicitud, camposalida, elemento);
                    subres.Estado = EstadoRespuesta.Completada;
                    respuesta.AnexarRespuesta(subres);
                    respuesta.Estado = EstadoRespuesta.Completada;
                }
                log.Info(Nombre, respuesta.Anexos.Count + " elementos");
            }
            catch (Exception e)
            {
                log.Error("DENORMALIZAR", e, "");
                respuesta.ReportarError(Nombre, e.Message);
                respuesta.Estado = EstadoRespuesta.Error;
            }

            return respuesta;
        }
        #endregion

        private string Parametro(bool requerido, Tarea tarea, string parametro, string defecto = "")
        {
            string resultado = tarea.Campos[parametro].ToString();
            if (resultado=="")
            {
                if (requerido)
                {
                    throw new Exception("Falta el parámetro " + parametro);
                }
                resultado = defecto;
            }
            resultado = Mustache.Aplicar(resultado, tarea.Solicitud.Campos.Diccionario);
            log.Debug(Nombre, parametro, resultado);
            return resultado;
        }
    }
}
