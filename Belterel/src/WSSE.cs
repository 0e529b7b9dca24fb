/*
 * Produces WSSE authentication values: a creation timestamp, a random nonce and password digests,
 * as uppercase hex and partly as Base64. AtenderTarea reads the password and timestamp format
 * through Parametro and derives everything from a fresh GUID and SHA-256. It returns the values as
 * wsse-* fields of a new Documento; any failure is logged and reported as an error response
 * instead of thrown.
 */
using System;
using System.Text;
using System.Xml.Schema;
using System.Diagnostics;
using System.Web.Script.Serialization;
using System.Xml.Xsl;
using System.Security.Cryptography;


namespace Belterel
{
    class WSSENonce : IObrero
    {
        private ILog log;
        #region IObrero Members

        public string Nombre
        {
            get { return "wsse-nonce"; }
        }

        public string Descripcion
        {
            get { return "Genera los datos de autenticación para el protocolo WSSE (Nonce)"; }
        }

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta respuesta = new Documento(solicitud);

            try
            {
                // pwd is required: an empty value throws, and the catch below turns that into an
                // error response.
                string pass = Parametro(true, tarea, "pwd", "");
                // The default format ends in zzz, so the local offset with a colon, such as
                // -05:00, follows the milliseconds.
                string fmt = Parametro(false, tarea, "fmt", "yyyy-MM-ddTHH:mm:ss.fffzzz" );
                DateTime now = DateTime.Now;
                string created = now.ToString(fmt);
                string guid = Guid.NewGuid().ToString();
                // nonce is the 64-character hex form of the GUID's SHA-256 digest; nonceb64 is the
                // 44-character Base64 form of that same digest.
                string nonce = GetSHA256String(guid);
                string nonceb64 = GetSHA256Base64(guid);
                string pwd = GetSHA256String(pass);
                // The combined digest hashes the hex nonce, then the timestamp, then the plain
                // password, concatenated in that order; changing the order changes both outputs.
                string noncepwd = GetSHA256String(nonce + created + pass);
                string noncepwdb64 = GetSHA256Base64(nonce + created + pass);
                
                respuesta.Campos["wsse-guid"] = guid;
                respuesta.Campos["wsse-created"] = created;
                respuesta.Campos["wsse-nonce"] = nonce.TrimEnd('=');
                respuesta.Campos["wsse-nonce-b64"] = nonceb64;
                respuesta.Campos["wsse-pwd"] = pwd.TrimEnd('=');
                respuesta.Campos["wsse-noncepwd"] = noncepwd.TrimEnd('=');
                respuesta.Campos["wsse-noncepwd-b64"] = noncepwdb64;
                respuesta.Estado = EstadoRespuesta.Completada;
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

        protected string GetSHA1String(string phrase)
        {
            SHA1 sha1 = new SHA1CryptoServiceProvider();
            byte[] encodedPassword = sha1.ComputeHash(Encoding.UTF8.GetBytes(phrase));
            return Convert.ToBase64String(encodedPassword);
        }

        protected string GetSHA256String(string phrase)
        {
            SHA256 sha256 = new SHA256CryptoServiceProvider();
            byte[] encodedPassword = sha256.ComputeHash(Encoding.UTF8.GetBytes(phrase));
            return ByteArrayToString(encodedPassword);
        }

        protected string GetSHA256Base64(string phrase)
        {
            SHA256 sha256 = new SHA256CryptoServiceProvider();
            byte[] encodedPassword = sha256.ComputeHash(Encoding.UTF8.GetBytes(phrase));
            return Convert.ToBase64String(encodedPassword);
        }

        /// <summary>
        /// BitConverter yields uppercase byte pairs joined by dashes, e.g. {0x0A, 0xFF} gives
        /// "0A-FF", which becomes "0AFF".
        /// </summary>
        public static string ByteArrayToString(byte[] ba)
        {
            return BitConverter.ToString(ba).Replace("-", "");
        }

        /// <summary>
        /// An empty field falls back to defecto, or throws when requerido. The result, default
        /// included, is then expanded against the request fields, and the pwd value is masked in
        /// the debug log.
        /// </summary>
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
            log.Debug(Nombre, parametro, parametro == "pwd" ? "****" : resultado);
            return resultado;
        }
    }
}
