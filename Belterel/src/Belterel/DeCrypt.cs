/*
 * Decrypts one value for a task step and mirrors Crypt. Settings come from the task's fields
 * through Parametro. The ciphertext comes from texto or from the request field named by
 * campo-entrada, and the input encoding, base64 by default here, turns it into bytes. The bytes go
 * through one of the AES variants or RSA, and the result is encoded into a single response field,
 * with text outputs stripped of trailing control characters. The aes mode reverses Crypt's aes
 * mode with a hex key, while the aes-256 and aes-128 modes take the key as plain ASCII characters.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Belterel
{
    public class DeCrypt : IObrero
    {
        #region IObrero implementation 

        private ILog log;

        public string Nombre { get { return "decrypt"; } }

        public string Descripcion { get { return "Desencripta una cadena con un algoritmo especificado"; } }


        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta r = new Documento(solicitud);
            try
            {
                string algoritmo = Parametro(false, tarea, "algoritmo", "");
                string campoEntrada = Parametro(false, tarea, "campo-entrada", "");
                string codificacionEntrada = Parametro(false, tarea, "codificacion-entrada", "base64");
                string texto = Parametro(campoEntrada == "", tarea, "texto", "");
                string llave = Parametro(true, tarea, "llave", "");
                string campoSalida = Parametro(false, tarea, "campo-salida", "contenido");
                // An empty output encoding means text in the platform's default encoding, trimmed
                // by TrimPadding.
                string codificacionSalida = Parametro(false, tarea, "codificacion-salida", "");

                object valor;
                object resultado = null;
                if (texto != "")
                {
                    log.Info("Usando Texto", texto);
                    valor = texto;
                }
                else
                {
                    log.Info("decrypt", "Plantilla en blanco");
                    valor = solicitud.Campos[campoEntrada];
                }

                log.Info("usando algoritmo ", algoritmo);
                byte[] entrada;
                // Uses the same mapping as Crypt; bin works only when the request field holds a
                // byte array.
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

                byte[] salida = null;
                // The match is case-insensitive, and any other name leaves salida null.
                switch (algoritmo.ToLower())
                {
                    case "aes":
                        salida = AESDecode(entrada, llave);
                        break;
                    // These modes use only the first 32 or 16 characters of llave, and a shorter
                    // llave throws in Substring; aes and rsa use the whole value.
                    case "aes-256-ecb":
                        salida = AES256ECBDecrypt(entrada, llave.Substring(0, 32));
                        break;
                    case "aes-256-cbc":
                        salida = AES256CBCDecrypt(entrada, llave.Substring(0, 32));
                        break;
                    case "aes-128-ecb":
                        salida = AES128ECBDecrypt(entrada, llave.Substring(0, 16));
                        break;
                    case "rsa":
                        salida = RSADecode(entrada, llave);
                        break;
                        
                }
                if (salida != null)
                {
                    // Text outputs go through TrimPadding because zero-padded decryption keeps the
                    // trailing zero bytes added at encryption; base64, base64s, hex and bin keep
                    // those bytes.
                    if (codificacionSalida == "base64")
                        resultado = System.Convert.ToBase64String(salida);
                    else if (codificacionSalida == "base64s")
                        resultado = System.Convert.ToBase64String(salida).TrimEnd('=');
                    else if (codificacionSalida == "hex")
                        resultado = System.BitConverter.ToString(salida).Replace("-", "");
                    else if (codificacionSalida == "bin")
                        resultado = salida;
                    else if (codificacionSalida == "")
                        resultado = TrimPadding(System.Text.Encoding.Default.GetString(salida));
                    else
                        resultado = TrimPadding(System.Text.Encoding.GetEncoding(codificacionSalida).GetString(salida));
                }
                else
                {
                    // With no matching algorithm the input passes through unchanged as a string,
                    // and the step still completes.
                    resultado = valor.ToString();
                    log.Info("ADVERTENCIA", "No se encontró al algortimo especificado");
                }
                log.Info("Salida", "****");

                r.Campos[campoSalida] = resultado;
                r.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception ex)
            {
                log.Error("DECRYPT", ex, "");
                // Errors are logged and rethrown, so the caller sees the failure.
                throw ex;
            }
            return r;
        }

        /// <summary>
        /// Works like Crypt's Parametro but writes nothing to the log: an empty value means
        /// missing, requerido throws, otherwise defecto is used, and then the value is rendered
        /// through Mustache against the request fields.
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
            return p;
        }

        #endregion

        /// <summary>
        /// Quita el padding en una cadena
        /// </summary>
        /// <param name="s">la cadena s</param>
        private static string TrimPadding(string s)
        {
            string ss = s;
            // Trims trailing characters with codes 0 to 31 one code at a time in ascending order,
            // so "abc\n\0" becomes "abc", but "abc\0\n" becomes "abc\0" because the zero is
            // checked before the newline is removed.
            for (int i = 0; i <= 31; i++)
            {
                ss = ss.TrimEnd((char)i);
            }
            return ss;
        }
        /// <summary>
        /// The XML key must hold the private parameters, and false selects PKCS#1 v1.5 padding to
        /// match Crypt.RSAEncode.
        /// </summary>
        private byte[] RSADecode(byte[] msg, string key)
        {
            RSACryptoServiceProvider r = new RSACryptoServiceProvider();
            r.FromXmlString(key);
            return r.Decrypt(msg, false);
        }
        /// <summary>
        /// First removes every Unicode "Other" category character, such as line breaks and tabs, so
        /// a hex key or value split across lines still parses; then it turns each pair of digits
        /// into a byte.
        /// </summary>
        public static byte[] StringToByteArray(string hexstr)
        {
            string ss = System.Text.RegularExpressions.Regex.Replace(hexstr, @"\p{C}+", string.Empty);

            int NumberChars = ss.Length;
            byte[] bytes = new byte[NumberChars / 2];
            for (int i = 0; i < NumberChars; i += 2)
            {
                try
                {
                    bytes[i / 2] = System.Convert.ToByte(ss.Substring(i, 2), 16);
                }
                catch (Exception ex)
                {
                    // Reports the position in the cleaned string; for example, "0aZZ" fails at pos
                    // 2.
                    throw new Exception("No se pudo convertir pos: " + i.ToString(), ex);
                }
            }
            return bytes;
        }
        /// <summary>
        /// Inverse of Crypt.AESEncode, with the same CBC mode, zero padding, hex key and IV. Zero
        /// padding is not removed on decryption, so the output keeps trailing zeros for
        /// TrimPadding. The ciphertext must be whole 16-byte blocks.
        /// </summary>
        public byte[] AESDecode(byte[] msg, string key)
        {
            byte[] decrypted;

            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.Zeros;

                aes.Key = StringToByteArray(key);
                aes.IV = new byte[16];

                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(msg, 0, msg.Length);
                        cs.Close();
                    }
                    decrypted = ms.ToArray();
                }
            }
            return decrypted;
        }

        public static byte[] AES256ECBEncrypt(byte[] src, string key32bytes)
        {
            byte[] KeyBytes = System.Text.Encoding.ASCII.GetBytes(key32bytes);
            RijndaelManaged RijndaelCipher = new RijndaelManaged();
            RijndaelCipher.Mode = System.Security.Cryptography.CipherMode.ECB;
            RijndaelCipher.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
            RijndaelCipher.KeySize = 256;

            using (ICryptoTransform cryptor = RijndaelCipher.CreateEncryptor(KeyBytes, null))
            {
                byte[] arrEncrypted = cryptor.TransformFinalBlock(src, 0, src.Length);
                cryptor.Dispose();
                return arrEncrypted;
            }
        }

        /// <summary>
        /// ECB with the ASCII bytes of 32 characters as the key, one byte per character, with
        /// non-ASCII characters becoming '?'. The IV argument is null because ECB uses none, and
        /// zero padding leaves trailing zeros in the result.
        /// </summary>
        public static byte[] AES256ECBDecrypt(byte[] src, string key32bytes)
        {
            RijndaelManaged cipher = new RijndaelManaged();
            byte[] keyBytes = System.Text.Encoding.ASCII.GetBytes(key32bytes);
            cipher.KeySize = 256;
            cipher.Padding = System.Security.Cryptography.PaddingMode.Zeros;
            cipher.Mode = System.Security.Cryptography.CipherMode.ECB;

            using (ICryptoTransform cryptor = cipher.CreateDecryptor(keyBytes, null))
            {
                byte[] arrDecrypted = cryptor.TransformFinalBlock(src, 0, src.Length);
                cryptor.Dispose();
                return arrDecrypted;
            }
        }

        /// <summary>
        /// Same as AES256ECBDecrypt but in CBC mode, which takes a 16-byte IV; the ciphertext must
        /// have been made with the same key and IV.
        /// </summary>
        public static byte[] AES256CBCDecrypt(byte[] src, string key32bytes)
        {
            RijndaelManaged cipher = new RijndaelManaged();
            byte[] keyBytes = System.Text.Encoding.ASCII.GetBytes(key32bytes);
            cipher.KeySize = 256;
            cipher.Padding = System.Security.Cryptography.PaddingMode.Zeros;
            cipher.Mode = System.Security.Cryptography.CipherMode.CBC;

            using (ICryptoTransform cryptor = cipher.CreateDecryptor(keyBytes, new byte[16]))
            {
                byte[] arrDecrypted = cryptor.TransformFinalBlock(src, 0, src.Length);
                cryptor.Dispose();
                return arrDecrypted;
            }
        }

        /// <summary>
        /// The 128-bit form of AES256ECBDecrypt: 16 ASCII characters give the 16 key bytes that
        /// KeySize 128 expects.
        /// </summary>
        public static byte[] AES128ECBDecrypt(byte[] src, string key16bytes)
        {
            RijndaelManaged cipher = new RijndaelManaged();
            byte[] keyBytes = System.Text.Encoding.ASCII.GetBytes(key16bytes);
            cipher.KeySize = 128;
            cipher.Padding = System.Security.Cryptography.PaddingMode.Zeros;
            cipher.Mode = System.Security.Cryptography.CipherMode.ECB;

            using (ICryptoTransform cryptor = cipher.CreateDecryptor(keyBytes, null))
            {
                byte[] arrDecrypted = cryptor.TransformFinalBlock(src, 0, src.Length);
                cryptor.Dispose();
                return arrDecrypted;
            }
        }
    }
}
