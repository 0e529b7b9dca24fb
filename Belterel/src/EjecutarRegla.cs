/*
 * Runs another named rule through a new Ejecutivo and maps its results back into the current
 * response. AtenderTarea builds a child request from the incoming one according to "usar-entradas"
 * and stamps the rule name on it. It then either starts the rule on a background thread or runs it
 * and waits. In the waiting case it copies the chosen output fields and, unless told not to, the
 * child's state and errors. Exceptions are logged and rethrown rather than turned into an Error
 * state.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Threading;

namespace Belterel
{
    class EjecutarRegla : IObrero
    {
        private ILog log;

        public string Nombre
        {
            get
            {
                return "ejecutar-regla";
            }
        }

        public string Descripcion
        {
            get
            {
                return "Ejecuta una Regla";
            }
        }

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta resultado = new Documento(solicitud);
            try
            {
                String entrada = Parametro(false, tarea, "campo-entrada");
                String salida = Parametro(false, tarea, "campo-salida");
                String nombre = Parametro(true, tarea, "regla");
                String ignorar = Parametro(false, tarea, "ignorar", "no");
                String ignorarEstado = Parametro(false, tarea, "ignorar-estado", "no");
                String asincrono = Parametro(false, tarea, "asincrono", "no");
                String rutaReglas = Parametro(false, tarea, "ruta-reglas");
                String usarEntradas = Parametro(false, tarea, "usar-entradas", "todas");
                // An empty "ruta-reglas" setting falls back to the application config value under
                // the same key.
                if (rutaReglas == "") rutaReglas = ConfigurationManager.AppSettings["ruta-reglas"];
                Ejecutivo ejecutivo = new Ejecutivo(rutaReglas);
                ISolicitud nuevasol = null;
                IDictionary<string, object> entradas = new Dictionary<string, Object>();
                // "si" copies only the fields listed in "campo-entrada", split on commas without
                // trimming, so "a, b" asks for a field named " b". "todas", the default, copies
                // the whole request. Any other value starts the child with no fields.
                switch (usarEntradas)
                {
                    case "si":
                        String[] camposentrada = entrada.Split(',');
                        for (int i = 0; i < camposentrada.Length; i++)
                        {
                            string campo = camposentrada[i];
                            entradas[campo] = solicitud.Campos[campo];
                        }
                        nuevasol = new Documento(null, entradas);
                        break;
                    case "todas":
                        nuevasol = new Documento(solicitud);

                        break;
                    default:
                        nuevasol = new Documento(null, entradas);
                        break;
                }
                // Assigned after the copy, so it overrides any "regla" field carried over from the
                // incoming request.
                nuevasol.Campos["regla"] = nombre;
                if (asincrono.ToLower() == "si")
                {
                    // The thread argument is ignored and the child's response is never read. Its
                    // outcome and errors therefore never reach this task, which reports Completada
                    // at once with no output fields.
                    Thread tr = new Thread(
                    new ParameterizedThreadStart((t) => ejecutivo.ProcesarSolicitud(nuevasol))
                    );
                    tr.Start();
                    resultado.Estado = EstadoRespuesta.Completada;
                    return resultado;
                }
                else
                {
                    IRespuesta solsalida = ejecutivo.ProcesarSolicitud(nuevasol);
                    if (ignorar.ToLower() == "no")
                    {
                        IDocumento docsalida;
                        // When the child response carries attachments, outputs are read from the
                        // last one; otherwise they come from the response itself.
                        if (solsalida.Anexos.Count > 0) docsalida = solsalida.Anexos[solsalida.Anexos.Count - 1];
                        else docsalida = solsalida;
                        // Each comma-separated name in "campo-salida" is copied under the same
                        // name, untrimmed.
                        foreach (var campo in salida.Split(','))
                        {
                            resultado.Campos[campo] = docsalida.Campos[campo];
                        }
                        // Compared exactly, so only lowercase "si" masks the child's state,
                        // whereas "ignorar" and "asincrono" are lowercased first.
                        if (ignorarEstado == "si") {
                            resultado.Estado = EstadoRespuesta.Completada;
                        }
                        else
                        {
                            resultado.Estado = solsalida.Estado;
                            if (solsalida.Estado == EstadoRespuesta.Error)
                            {
                                log.Debug("EJECUTAR-REGLA", "Error", solsalida.Errores);
                                resultado.Campos["error"] = solsalida.Errores;
                                resultado.ReportarError(solsalida.PasoError, solsalida.Errores);
                            }
                        }
                        return resultado;
                    }
                    else return (Documento)solicitud;
                }
            }
            catch (Exception e)
            {
                log.Error("EJECUTAR", e, "");
                throw e;
            }
        }

        /// <summary>
        /// An empty value throws when required and takes the default otherwise, then the result is
        /// expanded with Mustache against the task request's fields.
        /// </summary>
        private String Parametro(bool requerido, Tarea tarea, String parametro, String defecto = "")
        {
            String valor = tarea.Campos[parametro].ToString();
            if (valor == "")
            {
                if (requerido)
                {
                    throw new Exception("Falta el parámetro " + parametro);
                }
                valor = defecto;
            }
            valor = Mustache.Aplicar(valor, tarea.Solicitud.Campos.Diccionario);
            log.Debug(Nombre, parametro, valor);
            return valor;
        }

    }
}
