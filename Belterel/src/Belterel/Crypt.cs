/*
 * Encrypts one value for a task step. Settings come from the task's fields through Parametro,
 * which falls back to defaults and renders each setting through Mustache against the request
 * fields. The plaintext comes from texto or from the request field named by campo-entrada, and the
 * input encoding turns it into bytes. The bytes go through AES or RSA, and the ciphertext is
 * encoded into a single response field. The log field must be assigned before the first Parametro
 * call, because Parametro writes to it.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Belterel
{
    public class Crypt : IObrero
    {
        #region IObrero implementation 

        private ILog log;

        public string Nombre { get { return "crypt"; } }

        public string Descripcion { get { return "Encripta una cadena con un algoritmo especificado"; } }

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta r = new Documento(solicitud);
            try
            {
                string algoritmo = Parametro(false, tarea, "algoritmo", "");
                string campoEntrada = Parametro(false, tarea, "campo-entrada", "");
                string codificacionEntrada = Parametro(false, tarea, "codificacion-entrada", "utf-8");
                // texto is required only when campo-entrada is empty; when both are set, texto
                // wins in the branch below.
                string texto = Parametro(campoEntrada == "", tarea, "texto", "");
                // For aes, llave is a hex string; for rsa, it is an RSA key in XML form.
                string llave = Parametro(true, tarea, "llave", "");
                string campoSalida = Parametro(false, tarea, "campo-salida", "contenido");
                string codificacionSalida = Parametro(false, tarea, "codificacion-salida", "base64");

                object valor;
                object salida=null;
                if (texto != "")
                {
                    log.Info("Usando Texto", "****");
                    valor = texto;
                }
                else
                {
                    log.Info("crypt", "Plantilla en blanco");
                    valor = solicitud.Campos[campoEntrada];
                }

                log.Info("usando algoritmo ", algoritmo);
                byte[] entrada;
                // bin needs the request field to hold a byte array, since a string from texto
                // fails the cast; utf-8 and text behave the same; any other name goes to
                // Encoding.GetEncoding, which throws for unknown names.
                if (codificacionEntrada == "base64")
                    entrada = System.Convert.FromBase64String(valor.ToString());
                else if (codificacionEntrada == "bin")
                    entrada = (byte[])valor;
                else if (codificacionEntrada == "utf-8")
                    entrada = System.Text.Encoding.UTF8.GetBytes(valor.ToString());
                else if (codificacionEntrada == "text")
                    entrada = System.Text.Encoding.UTF8.GetBytes(valor.ToString());
                else if (codificacionEntrada == "hex")
                    entrada = StringToByteArray(valor.ToString());
                else
                    entrada = System.Text.Encoding.GetEncoding(codificacionEntrada).GetBytes(valor.ToString());

                byte[] s = null;
                switch (algoritmo.ToLower())
                {
                    case "aes":
                        s = AESEncode(entrada, llave);
                        break;
                    case "rsa":
                        s = RSAEncode(entrada, llave);
                        break;
                }
                if (s!=null)
                {
                    // For 16 bytes, base64 gives 24 characters ending in "==", base64s gives the
                    // same 22 without the padding, hex gives 32 uppercase digits with
                    // BitConverter's dashes removed, and bin gives the raw array.
                    if (codificacionSalida == "base64")
                        salida = System.Convert.ToBase64String(s);
                    else if (codificacionSalida == "base64s")
                        salida = System.Convert.ToBase64String(s).TrimEnd('=');
                    else if (codificacionSalida == "hex")
                        salida = System.BitConverter.ToString(s).Replace("-", "");
                    else if (codificacionSalida == "bin")
                        salida = s;
                    else
                        salida = System.Text.Encoding.GetEncoding(codificacionSalida).GetString(s);
                }
                else
                {
                    // With no matching algorithm the input passes through as a string, and the
                    // step still completes.
                    salida= valor.ToString();
                    log.Info("ADVERTENCIA", "No se encontró al algortimo especificado");
                }
                log.Info("Salida", salida.ToString());

                r.Campos[campoSalida] = salida;
                r.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception ex)
            {
                // Errors are logged and rethrown, so the failure reaches the caller instead of
                // being reported on the response.
                log.Error("CRYPT", ex, "");
                throw ex;
            }
            return r;
        }

        /// <summary>
        /// An empty field counts as missing: it throws when requerido and otherwise falls back to
        /// defecto. The result, defaults included, is then rendered through Mustache, and llave and
        /// texto are masked in the debug log.
        /// </summary>
        private string Parametro(bool requerido, Tarea tarea, string parametro, string defecto = "")
        {
            string p = tarea.Campos[parametro].ToString();
            if (p == "")
            {
                if (requerido)
                    throw new Exception("Falta el parámetro " + parametro);
                p = defecto;
            }
            p = Mustache.Aplicar(p, tarea.Solicitud.Campos.Diccionario);
            log.Debug(Nombre, parametro, parametro == "llave" || parametro == "texto" ? "****" : p);
            return p;
        }

        #endregion
        /// <summary>
        /// The false argument selects PKCS#1 v1.5 padding, matching DeCrypt.RSADecode, and the
        /// message must fit in one RSA block.
        /// </summary>
        private byte[] RSAEncode(byte[] msg, string key)
        {
            RSACryptoServiceProvider r = new RSACryptoServiceProvider();
            r.FromXmlString(key);
            return r.Encrypt(msg, false);
        }
        /// <summary>
        /// "0aFF" gives {0x0A, 0xFF}; an odd length throws on the last single digit, where
        /// Substring runs past the end.
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            int NumberChars = hex.Length;
            byte[] bytes = new byte[NumberChars / 2];
            for (int i = 0; i < NumberChars; i += 2)
                bytes[i / 2] = System.Convert.ToByte(hex.Substring(i, 2), 16);
            return bytes;
        }
        /// <summary>
        /// Uses CBC with zero padding, so a 20-byte message gives 32 bytes of ciphertext. The hex
        /// key must decode to 16, 24 or 32 bytes. DeCrypt.AESDecode uses the same mode, padding,
        /// key parsing and IV, which the two need to round-trip.
        /// </summary>
        public byte[] AESEncode(byte[] msg, string key)
        {
            byte[] encrypted;

            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.Zeros;
                aes.Key =  StringToByteArray(key);
                aes.IV = new byte[16];
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(msg, 0, msg.Length);
                        // Closing the stream flushes the final padded block into ms before ms is
                        // read.
                        cs.Close();
                    }
                    encrypted = ms.ToArray();
                }
            }
            return encrypted;
        }
    }
}
