using System;
using System.Text;
using org.bouncycastle.crypto;
using org.bouncycastle.crypto.digests;

namespace Belterel
{
    /// <summary>
    /// Obrero encargado de encriptar un texto con varios algoritmos de BouncyCastle
    /// </summary>
    public class BCHash : IObrero
    {
        ILog log;

        public String Nombre
        {
            get { return "bc-hash"; }
        }

        public String Descripcion
        {
            get { return "Genera un Hash criptográfico a partir de una cadena de texto mediante BouncyCastle"; }
        }

        /// <summary>
        /// Errors are logged and rethrown rather than returned as an error response.
        /// </summary>
        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            var ok_return = new Documento(solicitud);
            try
            {
                string algoritmo = Parametro(false, tarea, "algoritmo");
                string de_campo = Parametro(false, tarea, "campo-entrada");
                string texto = Parametro(false, tarea, "texto");
                string a_campo = Parametro(false, tarea, "campo-salida", "contenido");
                //leer plantilla

                string salida;
                string plantilla;

                // "texto" takes precedence over "campo-entrada".
                if (texto != "")
                {
                    log.Info("Usando Texto", texto);
                    plantilla = texto;
                }
                else
                {
                    log.Info("encoder", "Plantilla en blanco");
                    plantilla = solicitud.Campos[de_campo].ToString();
                }

                // Revisar que algoritmo viene y usarlo
                log.Info("Aplicando función " + algoritmo, plantilla);
                Digest hash = null;
                // Names match case-insensitively. An empty or unknown name is not an error: the
                // input is copied to the output unchanged.
                switch(algoritmo.ToLower())
                {
                    case "sha512" : hash = new SHA512Digest(); break;
                    case "sha384" : hash = new SHA384Digest(); break;
                    case "sha256" : hash = new SHA256Digest(); break;
                    case "sha1": hash = new SHA1Digest(); break;
                    case "md5": hash = new MD5Digest(); break;
                }

                if (hash != null)
                    salida = ApplyHash(plantilla, hash);
                else
                {
                    salida = plantilla;
                    log.Info("ADVERTENCIA", "No se encontró la funcion especificada");
                }
                    
                log.Info("Salida", salida);
                //guardar resultado
                ok_return.Campos[a_campo] = salida;
                ok_return.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception ex)
            {
                log.Error("BCHASH", ex, "");
                throw ex;
            }
            return ok_return;
        }

        /// <summary>
        /// Aplica la función de hash y devuelve el resultado en hexadecimal
        /// </summary>
        /// <param name="input"></param>
        /// <param name="hash"></param>
        /// <returns></returns>
        public static string ApplyHash(string input, Digest hash)
        {
            // Convert the input string to a byte array and compute the hash.
            byte[] data = System.Text.Encoding.UTF8.GetBytes(input);
            // The text is hashed as UTF-8 bytes, so non-ASCII input gives different digests than
            // under other encodings.
            hash.update(data, 0, data.Length);

            byte[] hashed = new byte[hash.getDigestSize()];
            // doFinal also resets the digest, so the same instance can hash again afterwards.
            hash.doFinal(hashed, 0);
            
            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            StringBuilder sBuilder = new StringBuilder(hashed.Length * 2);

            // Loop through each byte of the hashed data 
            // and format each one as a hexadecimal string.
            foreach (byte thisbyte in hashed)
            {
                // Two lowercase hex digits per byte, so the output is twice the digest size. For
                // example, SHA-256 gives 64 characters and MD5 gives 32.
                sBuilder.Append(thisbyte.ToString("x2"));
            }

            // Return the hexadecimal string.
            return sBuilder.ToString();
        }

        /// <summary>
        /// Sacar un parametro de configuracion - 
        /// si es requerido, lanza una excepcion
        /// </summary>
        /// <param name="requerido"></param>
        /// <param name="tarea"></param>
        /// <param name="parametro"></param>
        /// <param name="defecto"></param>
        /// <returns></returns>
        private string Parametro(bool requerido, Tarea tarea, string parametro, string defecto = "")
        {
            // Every call reads the field through ToString, so a parameter's value is always
            // handled as text.
            string value = tarea.Campos[parametro].ToString();
            if (value == "")
            {
                if (requerido)
                {
                    throw new Exception("Falta el parámetro " + parametro);
                }
                value = defecto;
            }
            // The template is applied after defaulting, so "texto" can build the input from
            // request fields.
            value = Mustache.Aplicar(value, tarea.Solicitud.Campos.Diccionario);
            log.Debug(Nombre, parametro, value);
            return value;
        }
    }
}
