/*
 * Turns a web request (body, parameters, content type) into a request document, runs it through
 * one shared rule executor and returns the serialized result.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;

namespace Belterel
{
    /// <summary>
    /// Atiende peticiones web ejecutando la regla solicitada con el ejecutivo de la carpeta de reglas
    /// </summary>
    public static class WebHelper
    {
        /// <summary>
        /// Built on first use from the configured rule folder and reused for every later call.
        /// Lazy's default mode builds it only once, even when first calls arrive concurrently.
        /// </summary>
        static readonly Lazy<Ejecutivo> ejecutivo = new Lazy<Ejecutivo>(() => new Ejecutivo(ConfigurationManager.AppSettings["ruta-reglas"], "", "", ""));

        public static string AtenderPeticion(NameValueCollection parametros, string contenido, string contentType)
        {
            Documento solicitud = new Documento(null);
            solicitud.Campos["contenido"] = contenido;
            // A query or form parameter named contenido overwrites the raw body stored just above.
            foreach (string clave in parametros.AllKeys)
                solicitud.Campos[clave] = parametros[clave];
            // Only a JSON object body is merged, and its top-level keys override parameters with
            // the same name. Arrays and other JSON values stay only in contenido.
            if (contentType != null && contentType.Contains("json") && contenido.TrimStart().StartsWith("{"))
            {
                foreach (var kv in JsonUtil.Parse<Dictionary<string, object>>(contenido))
                    solicitud.Campos[kv.Key] = kv.Value;
            }
            IRespuesta respuesta = ejecutivo.Value.ProcesarSolicitud(solicitud);
            // On error, returns a small JSON object with the state and the trimmed error text
            // instead of the response.
            if (respuesta.Estado == EstadoRespuesta.Error)
                return JsonUtil.Serialize(new Dictionary<string, object> { { "estado", respuesta.Estado.ToString() }, { "errores", respuesta.Errores.Trim() } });
            // When the rules attached sub-responses, only the last one is returned.
            if (respuesta.Anexos.Count > 0)
                return ((IRespuesta)respuesta.Anexos[respuesta.Anexos.Count - 1]).Serializar();
            return respuesta.Serializar();
        }

        /// <summary>
        /// Follows the same last-sub-response rule as AtenderPeticion and returns the field
        /// dictionary, but has no separate error branch.
        /// </summary>
        public static object EjecutarSolicitud(Dictionary<string, object> argumentos)
        {
            IRespuesta respuesta = ejecutivo.Value.ProcesarSolicitud(new Documento(null, argumentos));
            if (respuesta.Anexos.Count > 0)
                return respuesta.Anexos[respuesta.Anexos.Count - 1].Campos.Diccionario;
            return respuesta.Campos.Diccionario;
        }
    }
}
