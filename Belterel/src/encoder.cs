/*
 * Transforms a text with an encoding or decoding function and stores the result in one response
 * field. AtenderTarea first picks the source text. It uses the texto parameter if present;
 * otherwise a template, given inline or read from a file, rendered against the values of
 * campo-entrada or the whole request; otherwise the raw request field named by campo-entrada. It
 * then applies the function named by funcion, with SimpleJSON supplying the escaping for
 * "jsonescape". Exceptions are logged and rethrown, so this step does not report errors through
 * the response.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Belterel
{
    /// <summary>
    /// Cambia la forma en que se codifica un campo
    /// </summary>
    public class Encoder : IObrero
    {
        private ILog log;

        public string Nombre => "encoder";

        public  string Descripcion => "Cambia la codificacion de un parámetro";

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log          = logger;
            IRespuesta respuesta = new Documento(solicitud);
            try
            {
                string funcion      = Parametro(false, tarea, "funcion");
                string campo        = Parametro(false, tarea, "campo-entrada");
                string texto        = Parametro(false, tarea, "texto");
                // plantilla is read raw rather than through Parametro, so the template is rendered
                // only once, below, against the chosen values.
                string plantilla    = tarea.Campos["plantilla"].ToString();
                string planArchivo  = Parametro(false, tarea, "archivo-plantilla");
                string campoSalida  = Parametro(false, tarea, "campo-salida", "contenido");
                string str;

                string salida = "";
                if (texto != "")
                {
                    log.Info("Usando Texto", texto);
                    str = texto;
                }
                else
                {
                    if (plantilla == "" && planArchivo != "")
                    {
                        log.Info("Leyendo plantilla", planArchivo);
                        plantilla = File.ReadAllText(planArchivo);
                    }
                    if (plantilla != "")
                    {
                        object campoValores;
                        if (campo != "")
                            campoValores = tarea.ObtenerCampoParametros(campo);
                        else
                            campoValores = solicitud.Campos.Diccionario;

                        // When the chosen values are null, the template text is used unchanged.
                        if (campoValores == null)
                            str = plantilla;
                        else
                            str = Mustache.Aplicar(plantilla, campoValores);
                    }
                    else
                    {
                        log.Info("encoder", "Plantilla en blanco");
                        str = solicitud.Campos[campo].ToString();
                    }
                }
                log.Info("Aplicando función " + funcion, str);
                // Worked values for the text "hi": base64 gives "aGk=", base64s drops the padding
                // to give "aGk", and hex gives "6869". base64decode throws FormatException on text
                // that is not Base64.
                if (funcion == "base64" || funcion == "base64encode")
                    salida = Convert.ToBase64String(Encoding.UTF8.GetBytes(str));
                else if (funcion == "base64s")
                    salida = Convert.ToBase64String(Encoding.UTF8.GetBytes(str)).TrimEnd('=');
                else if (funcion == "base64decode")
                    salida = Encoding.UTF8.GetString(Convert.FromBase64String(str));
                else if (funcion == "urlencode")
                    salida = Uri.EscapeDataString(str);
                else if (funcion == "urldecode")
                    salida = Uri.UnescapeDataString(str);
                else if (funcion == "jsonescape")
                    salida = SimpleJSON.EscapeString(str);
                else if (funcion == "htmldecode")
                    salida = WebUtility.HtmlDecode(str);
                else if (funcion == "htmlencode")
                    salida = WebUtility.HtmlEncode(str);
                else if (funcion == "hex" || funcion == "hexencode")
                    salida = BitConverter.ToString(Encoding.UTF8.GetBytes(str)).Replace("-", "");
                else
                {
                    // An unknown or empty function name passes the text through unchanged and only
                    // logs a warning.
                    salida = str;
                    log.Info("ADVERTENCIA", "No se encontró la funcion especificada");
                }
                log.Info("Salida", salida);
                respuesta.Campos[campoSalida] = salida;
                respuesta.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception ex)
            {
                log.Error("ENCODER", ex);
                throw ex;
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

    /// <summary>
    /// Escapes a string for use inside a JSON string literal; the surrounding quotes are not added.
    /// </summary>
    public class SimpleJSON
    {
        /// <summary>
        /// Decides whether the character at i must be escaped. That covers control characters below
        /// space, the double quote and backslash, a high surrogate not followed by a low one, and a
        /// low surrogate not preceded by a high one. It also covers the line and paragraph
        /// separators, and a slash right after '&lt;', so "&lt;/" becomes "&lt;\/".
        /// </summary>
        private static bool NeedEscape(string src, int i)
        {
            char c = src[i];
            return c < ' ' || c == '"' || c == '\\'
                  || (c >= '\uD800' && c <= '\uDBFF' && (i == src.Length - 1 || (src[i + 1] < '\uDC00' || src[i + 1] > '\uDFFF')))
                  || (c >= '\uDC00' && c <= '\uDFFF' && (i == 0 || (src[i - 1] < '\uD800' || src[i - 1] > '\uDBFF')))
                  || c == '\u2028' // Line separator
                  || c == '\u2029' // Paragraph separator
                  || c == '/' && i > 0 && src[i - 1] == '<'; // Break up "</script>"
        }

        public static string EscapeString(string src)
        {
            var sb = new StringBuilder();
            int start = 0, i = 0;

            // Each unescaped run is copied in one Append, from start up to the escaped character,
            // and start then moves past that character. The final Append copies the tail after the
            // last escape.
            for (; i < src.Length; i++)
                if (NeedEscape(src, i))
                {
                    sb.Append(src, start, i - start);

                    switch (src[i])
                    {
                        case '\b':
                            sb.Append("\\b");
                            break;
                        case '\f':
                            sb.Append("\\f");
                            break;
                        case '\n':
                            sb.Append("\\n");
                            break;
                        case '\r':
                            sb.Append("\\r");
                            break;
                        case '\t':
                            sb.Append("\\t");
                            break;
                        case '\"':
                            sb.Append("\\\"");
                            break;
                        case '\\':
                            sb.Append("\\\\");
                            break;
                        case '/':
                            sb.Append("\\/");
                            break;
                        default:
                            sb.Append("\\u");
                            sb.Append(((int)src[i]).ToString("x04"));
                            break;
                    }

                    start = i + 1;
                }

            sb.Append(src, start, src.Length - start);

            return sb.ToString();
        }
    }
}
