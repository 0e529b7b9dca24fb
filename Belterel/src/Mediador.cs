/*
 * Reversible string encryption. Complicar turns UTF-8 text into AES-CBC ciphertext with zero
 * padding and returns it as Base64; Simplificar undoes those steps in reverse. Both take the same
 * key from LaRespuestaQueTodosBuscan, so Simplificar expects text produced by Complicar.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO;

namespace Belterel
{
    /// <summary>
    /// Helper estático de encriptaciones
    /// </summary>
    internal static class Mediador
    {
        /// <summary>
        /// Repeats each char of llave by the count at the same index in contar, then keeps the
        /// first 32 chars. The concatenation must reach 32 chars or Substring throws. The 32 ASCII
        /// bytes give a 256-bit AES key.
        /// </summary>
        private static string LaRespuestaQueTodosBuscan()
        {
            char[] llave = {'P','L','A','C','E','H','O'};
            int[] contar = {1, 2, 3, 5, 7, 9, 11};

            string palabra = "";
            for (var i = 0; i < llave.Length; i++)
            {
                palabra = palabra + new string(llave[i], contar[i]);
            }
            return palabra.Substring(0, 32);
        }


        private static byte[] AESEncode(byte[] msg, byte[] key)
        {
            byte[] msgencoded;
            using (Aes encryptor = Aes.Create())
            {
                encryptor.Mode = CipherMode.CBC;
                // Zero padding fills the last 16-byte block with 0x00 bytes, which is why
                // Simplificar trims trailing NUL chars. A plaintext that itself ends in NULs loses
                // them on the way back.
                encryptor.Padding = PaddingMode.Zeros;
                encryptor.Key = key;
                encryptor.IV = new byte[0x10];
                using (MemoryStream mem = new MemoryStream())
                {
                    using (CryptoStream crypto = new CryptoStream(mem, encryptor.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        var bytes = msg;
                        crypto.Write(bytes, 0, bytes.Length);
                        // Closing the CryptoStream writes the final padded block into mem. Reading
                        // mem before this would miss that block.
                        crypto.Close();
                    }
                    msgencoded = mem.ToArray();
                }
            }
            return msgencoded;
        }

        private static byte[] AESDecode(byte[] msg, byte[] key)
        {
            byte[] msgdecoded;
            using (Aes decryptor = Aes.Create())
            {
                decryptor.Mode = CipherMode.CBC;
                decryptor.Padding = PaddingMode.Zeros;
                decryptor.Key = key;
                // Decryption must use the same mode, padding, key and IV as AESEncode, or the
                // bytes come out wrong.
                decryptor.IV = new byte[0x10];
                using (MemoryStream mem = new MemoryStream())
                {
                    using (CryptoStream crypto = new CryptoStream(mem, decryptor.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        crypto.Write(msg, 0, msg.Length);
                        crypto.Close();
                    }
                    msgdecoded = mem.ToArray();
                }
            }
            return msgdecoded;
        }

        internal static string Complicar(string cualquiercosa)
        {
            byte[] textoakodificar = System.Text.Encoding.UTF8.GetBytes(cualquiercosa);
            byte[] password = System.Text.Encoding.ASCII.GetBytes(LaRespuestaQueTodosBuscan());
            byte[] encoded = AESEncode(textoakodificar, password);
            return Convert.ToBase64String(encoded);
        }

        internal static string Simplificar(string enredo)
        {
            byte[] textoakodificar = Convert.FromBase64String(enredo);
            byte[] password = System.Text.Encoding.ASCII.GetBytes(LaRespuestaQueTodosBuscan());
            byte[] decoded = AESDecode(textoakodificar, password);
            return System.Text.Encoding.UTF8.GetString(decoded).TrimEnd('\0');
        }
    }

}
