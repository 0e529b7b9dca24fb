/*
 * Hashes a text with the algorithm named by algoritmo and stores the hex digest in the response.
 * The text is the texto parameter or, when that is empty, the request field named by
 * campo-entrada. Errors are logged and rethrown rather than reported on the response.
 */
using Cliver;
using mesdian.vpfe;
using Newtonsoft.Json.Bson;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Belterel
{
    public class Hash : IObrero
    {
        ILog log;
        public string Nombre => "hash";
        public string Descripcion => "Genera un Hash criptográfico a partir de una cadena de texto";

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta resp = new Documento(solicitud);
            try
            {
                // Every parameter is optional. An empty algoritmo matches no case, so the output
                // is the input text unchanged.
                string Algoritmo = Parametro(false, tarea, "algoritmo");
                string CampoEntrada = Parametro(false, tarea, "campo-entrada");
                string TextoEntrada = Parametro(false, tarea, "texto");
                string CampoSalida = Parametro(false, tarea, "campo-salida", "contenido");
                string MayusMinus = Parametro(false, tarea, "mayusculas", "no").ToLower();

                string texto;
                string hash = "";
                if (TextoEntrada != "")
                {
                    log.Info("Usando Texto", TextoEntrada);
                    texto = TextoEntrada;
                }
                else
                {
                    log.Info("encoder", "Plantilla en blanco");
                    // This reads from the request's fields, not the task's.
                    texto = solicitud.Campos[CampoEntrada].ToString();
                }

                log.Info("Aplicando función "+Algoritmo, texto);

                HashAlgorithm hashfun=null;
                // Names are compared after ToLower, and an unknown name leaves hashfun null.
                switch (Algoritmo.ToLower())
                {
                    case "sha512":
                        hashfun =  SHA512.Create();
                        break;
                    case "sha384":
                        hashfun = SHA384.Create();
                        break;
                    case "sha256":
                        hashfun = SHA256.Create();
                        break;
                    case "sha1":
                        hashfun = SHA1.Create();
                        break;
                    case "md5":
                        hashfun=MD5.Create();
                        break;
                }

                if (hashfun != null)
                {
                    // Text is encoded as UTF-8, unlike the ASCII encoding in DianCude, so
                    // non-ASCII text hashes differently there. The output has two lowercase hex
                    // digits per byte: 64 characters for sha256 and 32 for md5.
                    var hashCode = hashfun.ComputeHash(Encoding.UTF8.GetBytes(texto));
                    StringBuilder sb = new StringBuilder(hashCode.Length * 2);
                    foreach (byte b in hashCode)
                    {
                        sb.Append(b.ToString("x2"));
                    }
                    hash = sb.ToString();
                } else
                {
                    hash = texto;
                    log.Info("ADVERTENCIA", "No se encontró la funcion especificada");
                }
                log.Info("Salida", hash);

                // mayusculas was lower-cased on reading, so "SI" also gives upper-case hex; any
                // other value keeps lower case.
                if (MayusMinus == "si")
                    resp.Campos[CampoSalida] = hash.ToUpper();
                else
                    resp.Campos[CampoSalida] = hash;

                resp.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception exc)
            {
                log.Error("ENCODER", exc, "");
                throw exc;
            }

            return resp;
        }


        /// <summary>
        /// Empty fields fall back to the default before Mustache.Aplicar runs. Nothing is masked in
        /// the debug log.
        /// </summary>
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
                    valor = defecto;
            }
            valor  = Mustache.Aplicar(valor, tarea.Solicitud.Campos.Diccionario);
            log.Debug(Nombre, parametro, valor);
            return valor;
        }

    }
}
