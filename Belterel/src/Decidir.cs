/*
 * Picks an output value by testing one request field against a set of regular expressions,
 * switch-style. AtenderTarea reads its settings through Parametro and passes the text and the
 * "condiciones" map to BuscarCondicion. It then writes the key of the first matching pattern into
 * the output field. When nothing matches, "exigir" decides whether the task fails or falls back to
 * "por-defecto". Every exception is caught and becomes an Error state on the returned document.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Belterel
{
    class Decidir : IObrero
    {
        /// <summary>
        /// Set at the start of each AtenderTarea call. Parametro and BuscarCondicion log through
        /// it, so they can only run after that assignment.
        /// </summary>
        private ILog log;

        public string Nombre
        {
            get
            {
                return "decidir";
            }
        }

        public string Descripcion
        {
            get
            {
                return "Estructura condicional tipo Switch";
            }
        }

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta resultado = new Documento(solicitud);
            String salida;
            try
            {
                String entrada = Parametro(true, tarea, "campo-entrada");
                String texto = solicitud.Campos[entrada].ToString();
                String campoSalida = Parametro(true, tarea, "campo-salida");
                String porDefecto = Parametro(false, tarea, "por-defecto");
                // Defaults to "si". The check below compares exactly, so only lowercase "si" makes
                // a missing match fail.
                String exigir = Parametro(false, tarea, "exigir", "si");
                object condiciones = tarea.Campos["condiciones"];
                IDictionary<string, Object> opciones;
                // Must be a string-keyed map whose values are regex patterns. Any other shape,
                // including null, fails the task.
                if (condiciones is IDictionary<string, Object>)
                {
                    opciones = condiciones as IDictionary<string, Object>;
                }
                else
                {
                    throw new Exception("No se especificó el campo condiciones");
                }
                salida = BuscarCondicion(texto, opciones);
                if (salida == null) {
                    if (exigir == "si") throw new Exception("No se cunmplé ninguna de las condiciones");
                    // When no "por-defecto" is set, the chosen option is the empty string.
                    salida = porDefecto;
                }
                log.Info("DECIDIR", "Opcion elegida: " + salida);
                resultado.Campos[campoSalida] = salida;
                resultado.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception ex)
            {
                log.Error("DECIDIR", ex, "");
                resultado.ReportarError(Nombre, ex.Message);
                resultado.Estado = EstadoRespuesta.Error;
            }
            return resultado;
        }

        private String BuscarCondicion(String texto, IDictionary<string, Object> condiciones)
        {
            // Tests patterns in the dictionary's enumeration order and returns at the first hit,
            // so overlapping patterns depend on that order. Matching is unanchored: for the text
            // "AB", both "^A" and "B" match, and the key enumerated first wins. Returns null when
            // nothing matches.
            foreach (var condicion in condiciones)
            {
                Regex regex = new Regex(condicion.Value.ToString());
                log.Info("DECIDIR", "Evaluando opción: " + condicion.Value.ToString());
                Match match = regex.Match(texto);
                if (match.Success) {
                    log.Info("DECIDIR", "Texto encontrado!");
                    return condicion.Key;
                }
            }
            return null;
        }

        private String Parametro(bool requerido, Tarea tarea, String parametro, String defecto = "")
        {
            // An empty value throws when required and takes the default otherwise. The result is
            // then expanded with Mustache against the task request's fields, so defaults can hold
            // templates too.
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
