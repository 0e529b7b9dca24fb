/*
 * Re-encodes a request field. The content is first turned into bytes as "codificacion-entrada"
 * says, then those bytes are rendered as "codificacion-salida" says and stored in the output
 * field. Both field names default to "contenido", so by default the value is replaced under the
 * same name. Errors are logged and rethrown rather than marked on the response.
 */
using System;
using System.Text;

namespace Belterel
{
    public class Transcoder : IObrero
    {
        private ILog log;

        public string Nombre
        {
            get
            {
                return "transcoder";
            }
        }

        public string Descripcion
        {
            get
            {
                return "Convierte de una codificación a otra";
            }
        }

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta resultado = new Documento(solicitud);
            try
            {
                String entrada = Parametro(false, tarea, "campo-entrada", "contenido");
                String salida = Parametro(false, tarea, "campo-salida", "contenido");
                String codificacionentrada = Parametro(false, tarea, "codificacion-entrada", "utf-8");
                String codificacionsalida = Parametro(true, tarea, "codificacion-salida");
                Object contenido = solicitud.Campos[entrada];
                byte[] continput;
                // Input modes: "base64" decodes text, "bin" expects a byte array, and "utf-8", the
                // default, encodes text as UTF-8. Any other name is looked up with
                // Encoding.GetEncoding and used to encode the text.
                if (codificacionentrada == "base64") continput = Convert.FromBase64String(contenido.ToString()); else if (codificacionentrada == "bin") continput = (byte[])contenido; else if (codificacionentrada == "utf-8") continput = System.Text.Encoding.UTF8.GetBytes(contenido.ToString()); else continput = System.Text.Encoding.GetEncoding(codificacionentrada).GetBytes(contenido.ToString());
                Object contenidooutput;
                // Output modes: "base64"; "base64s" drops the padding (bytes "ab" give "YWI=",
                // then "YWI"); "hex" gives uppercase digits without dashes ("hola" as UTF-8 gives
                // "686F6C61"); "bin" keeps the byte array; any other name decodes the bytes to
                // text with that encoding.
                if (codificacionsalida == "base64") contenidooutput = Convert.ToBase64String(continput);
                else if (codificacionsalida == "base64s") contenidooutput = Convert.ToBase64String(continput).TrimEnd('=');
                else if (codificacionsalida == "hex") contenidooutput = BitConverter.ToString(continput).Replace("-", "");
                else if (codificacionsalida == "bin") contenidooutput = continput;
                else { contenidooutput = System.Text.Encoding.GetEncoding(codificacionsalida).GetString(continput); }
                log.Info("Salida", contenidooutput.GetType().FullName);
                // Logs the byte count of the decoded input, not the size of the output.
                log.Info("Tamaño", continput.Length.ToString());
                resultado.Campos[salida] = contenidooutput;
                resultado.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception e)
            {
                log.Error("TRANSCODER", e, "");
                throw e;
            }
            return resultado;
        }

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
