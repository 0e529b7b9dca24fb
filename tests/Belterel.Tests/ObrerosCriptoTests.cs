/*
 * Checks hashing, symmetric and RSA encryption, and re-encoding workers by building rules whose
 * step strings come from helpers in ObrerosLocalesTests. Expected values are computed
 * independently with .NET cryptography classes or written as literals. Most tests put many steps
 * in one rule and read every output field from the response given by Motor.Ultima. One test also
 * reads that run's log file to check that plaintext is not written.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;
using static Belterel.Tests.ObrerosLocalesTests;

namespace Belterel.Tests
{
    /// <summary>
    /// Obreros de hash, cifrado y codificación, cada uno en una regla.
    /// </summary>
    public class ObrerosCriptoTests
    {
        /// <summary>
        /// Hex-text key passed to the AES steps through &lt;llave&gt;.
        /// </summary>
        const string Llave = "000102030405060708090a0b0c0d0e0f101112131415161718191a1b1c1d1e1f";

        /// <summary>
        /// Reference digest of the UTF-8 bytes as lowercase hex, two digits per byte, used as the
        /// expected value for both hash workers.
        /// </summary>
        static string Hex(HashAlgorithm h, string texto) =>
            string.Concat(h.ComputeHash(Encoding.UTF8.GetBytes(texto)).Select(b => b.ToString("x2")));

        [Fact]
        public void HashYBcHashConCadaAlgoritmo()
        {
            // Each algorithm gets one hash step and one bc-hash step, each writing to its own
            // output field named after the algorithm.
            var algoritmos = new (string nombre, HashAlgorithm h)[] { ("sha512", SHA512.Create()), ("sha384", SHA384.Create()), ("sha256", SHA256.Create()), ("sha1", SHA1.Create()), ("md5", MD5.Create()) };
            string pasos = "";
            foreach (var a in algoritmos)
                pasos += P("hash", "<algoritmo>" + a.nombre + "</algoritmo><campo-entrada>dato</campo-entrada><campo-salida>h-" + a.nombre + "</campo-salida>", "h-" + a.nombre) +
                    P("bc-hash", "<algoritmo>" + a.nombre + "</algoritmo><campo-entrada>dato</campo-entrada><campo-salida>bc-" + a.nombre + "</campo-salida>", "bc-" + a.nombre);
            Motor.Regla("cripto-hash", pasos +
                P("hash", "<algoritmo>md5</algoritmo><texto>abc</texto><mayusculas>si</mayusculas>", "mayusculas") +
                P("bc-hash", "<algoritmo>otro</algoritmo><texto>abc</texto>", "sin-algoritmo"));
            // The input includes ñ, so the expected digests only match if the steps hash UTF-8
            // bytes.
            var r = Motor.Ejecutar("cripto-hash", "dato", "año 2024");
            Completada(r);
            var c = Motor.Ultima(r).Campos;
            foreach (var a in algoritmos)
            {
                Assert.Equal(Hex(a.h, "año 2024"), c["h-" + a.nombre]);
                Assert.Equal(Hex(a.h, "año 2024"), c["bc-" + a.nombre]);
            }
            // Uppercase MD5 of "abc", read from the step named "mayusculas" rather than the final
            // response.
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", Paso(r, "mayusculas")["contenido"]);
            // With an unrecognized algorithm the last step's contenido is still the plain text
            // "abc", and the rule completes.
            Assert.Equal("abc", c["contenido"]);
        }

        [Fact]
        public void CryptYDecryptIdaYVueltaConAesYRsa()
        {
            string privada, publica;
            // The keys go to the steps as input fields. Triple braces insert them unescaped, so
            // their XML markup reaches <llave> intact.
            using (var rsa = new RSACryptoServiceProvider(1024)) { privada = rsa.ToXmlString(true); publica = rsa.ToXmlString(false); }
            Motor.Regla("cripto-ida-vuelta",
                P("crypt", "<algoritmo>aes</algoritmo><campo-entrada>dato</campo-entrada><llave>" + Llave + "</llave><campo-salida>aes64</campo-salida><codificacion-salida>base64</codificacion-salida>") +
                P("decrypt", "<algoritmo>aes</algoritmo><campo-entrada>aes64</campo-entrada><codificacion-entrada>base64</codificacion-entrada><llave>" + Llave + "</llave><campo-salida>de-aes64</campo-salida>") +
                P("crypt", "<algoritmo>aes</algoritmo><texto>{{{dato}}}</texto><llave>" + Llave + "</llave><campo-salida>aeshex</campo-salida><codificacion-salida>hex</codificacion-salida>", "crypt-hex") +
                P("decrypt", "<algoritmo>aes</algoritmo><campo-entrada>aeshex</campo-entrada><codificacion-entrada>hex</codificacion-entrada><llave>" + Llave + "</llave><campo-salida>de-aeshex</campo-salida><codificacion-salida>utf-8</codificacion-salida>", "decrypt-hex") +
                P("crypt", "<algoritmo>rsa</algoritmo><campo-entrada>dato</campo-entrada><llave>{{{publica}}}</llave><campo-salida>rsa</campo-salida><codificacion-salida>bin</codificacion-salida>", "crypt-rsa") +
                P("decrypt", "<algoritmo>rsa</algoritmo><campo-entrada>rsa</campo-entrada><codificacion-entrada>bin</codificacion-entrada><llave>{{{privada}}}</llave><campo-salida>de-rsa</campo-salida>", "decrypt-rsa"));
            var r = Motor.Ejecutar("cripto-ida-vuelta", "dato", "mensaje secreto ñ", "publica", publica, "privada", privada);
            Completada(r);
            var c = Motor.Ultima(r).Campos;
            Assert.Equal("mensaje secreto ñ", c["de-aes64"]);
            // The 18 UTF-8 bytes of the input become 32 bytes of ciphertext, two 16-byte blocks,
            // which gives 64 uppercase hex digits.
            Assert.Matches("^[0-9A-F]{64}$", c["aeshex"].ToString());
            Assert.Equal("mensaje secreto ñ", c["de-aeshex"]);
            // A 1024-bit RSA key gives 1024 / 8 = 128 bytes of ciphertext, kept as a byte array
            // because of the bin encoding.
            Assert.Equal(128, ((byte[])c["rsa"]).Length);
            Assert.Equal("mensaje secreto ñ", c["de-rsa"]);

            // Con las codificaciones por defecto la ida y vuelta funciona, y ni el texto ni lo descifrado quedan en el log.
            string secreto = Guid.NewGuid().ToString("N");
            // No encoding parameters are given, so both steps use their defaults. The decrypt step
            // has no output field, so its result lands in contenido.
            Motor.Regla("cripto-defecto", P("crypt", "<algoritmo>aes</algoritmo><texto>{{{dato}}}</texto><llave>" + Llave + "</llave><campo-salida>cifrado</campo-salida>") +
                P("decrypt", "<algoritmo>aes</algoritmo><campo-entrada>cifrado</campo-entrada><llave>" + Llave + "</llave>"));
            r = Motor.Ejecutar("cripto-defecto", "dato", secreto);
            Completada(r);
            Assert.Equal(secreto, Motor.Ultima(r).Campos["contenido"]);
            // Expects exactly one log file for this run, under a folder named after today's date,
            // whose name contains the rule name and the secret.
            string log = System.IO.File.ReadAllText(System.IO.Directory.GetFiles(System.IO.Path.Combine(System.IO.Path.GetFullPath("log"), DateTime.Now.ToString("yyyyMMdd")), "cripto-defecto*" + secreto + "*.log").Single());
            Assert.DoesNotContain("Texto: " + secreto, log);
            Assert.DoesNotContain("texto: " + secreto, log);
            Assert.DoesNotContain("Salida: " + secreto, log);
        }

        [Fact]
        public void DecryptConAesEcbYCbcDeLlaveTexto()
        {
            // The 32 ASCII characters are used directly as a 32-byte AES-256 key. Their first 16
            // give the AES-128 key.
            string llave32 = "0123456789abcdef0123456789ABCDEF", texto = "un texto de mas de dieciseis bytes";
            Func<CipherMode, string, string> cifrar = (modo, llave) =>
            {
                using (var aes = Aes.Create())
                {
                    // Zero padding turns the 34-byte text into 48 bytes, so the equality checks
                    // below require the steps to drop the trailing zeros.
                    aes.Mode = modo; aes.Padding = PaddingMode.Zeros; aes.Key = Encoding.ASCII.GetBytes(llave); aes.IV = new byte[16];
                    var datos = Encoding.UTF8.GetBytes(texto);
                    return Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(datos, 0, datos.Length));
                }
            };
            string pasos = "";
            // Each step is named after its algorithm and reads the input field of the same name.
            foreach (var alg in new[] { "aes-256-ecb", "aes-256-cbc", "aes-128-ecb" })
                pasos += P("decrypt", "<algoritmo>" + alg + "</algoritmo><campo-entrada>" + alg + "</campo-entrada><codificacion-entrada>base64</codificacion-entrada><llave>" + llave32 + "</llave><campo-salida>de-" + alg + "</campo-salida>", alg);
            Motor.Regla("cripto-aes-texto", pasos);
            var r = Motor.Ejecutar("cripto-aes-texto", "aes-256-ecb", cifrar(CipherMode.ECB, llave32),
                "aes-256-cbc", cifrar(CipherMode.CBC, llave32), "aes-128-ecb", cifrar(CipherMode.ECB, llave32.Substring(0, 16)));
            Completada(r);
            var c = Motor.Ultima(r).Campos;
            Assert.Equal(texto, c["de-aes-256-ecb"]);
            Assert.Equal(texto, c["de-aes-256-cbc"]);
            Assert.Equal(texto, c["de-aes-128-ecb"]);
        }

        [Fact]
        public void TranscoderCambiaLaCodificacion()
        {
            Motor.Regla("cripto-transcoder",
                P("transcoder", "<codificacion-salida>base64</codificacion-salida><campo-salida>b64</campo-salida>", "a-base64") +
                P("transcoder", "<campo-entrada>b64</campo-entrada><codificacion-entrada>base64</codificacion-entrada><codificacion-salida>hex</codificacion-salida><campo-salida>hex</campo-salida>", "a-hex") +
                P("transcoder", "<campo-entrada>b64</campo-entrada><codificacion-entrada>base64</codificacion-entrada><codificacion-salida>base64s</codificacion-salida><campo-salida>b64s</campo-salida>", "a-base64s") +
                P("transcoder", "<codificacion-salida>bin</codificacion-salida><campo-salida>bytes</campo-salida>", "a-bin") +
                P("transcoder", "<campo-entrada>bytes</campo-entrada><codificacion-entrada>bin</codificacion-entrada><codificacion-salida>iso-8859-1</codificacion-salida><campo-salida>latin</campo-salida>", "a-latin") +
                P("transcoder", "<campo-entrada>latin</campo-entrada><codificacion-entrada>iso-8859-1</codificacion-entrada><codificacion-salida>utf-8</codificacion-salida><campo-salida>vuelta</campo-salida>", "vuelta"));
            // Steps with no <campo-entrada> read contenido. "añ" is the UTF-8 bytes 61 C3 B1,
            // which give base64 "YcOx" and hex "61C3B1".
            var r = Motor.Ejecutar("cripto-transcoder", "contenido", "añ");
            Completada(r);
            var c = Motor.Ultima(r).Campos;
            Assert.Equal("YcOx", c["b64"]);
            Assert.Equal("61C3B1", c["hex"]);
            Assert.Equal(new byte[] { 0x61, 0xC3, 0xB1 }, c["bytes"]);
            // Reading 61 C3 B1 as ISO-8859-1 gives one character per byte, "aÃ±". Re-encoding
            // those as ISO-8859-1 and decoding as UTF-8 restores "añ".
            Assert.Equal("aÃ±", c["latin"]);
            Assert.Equal("añ", c["vuelta"]);
        }

        [Theory]
        [InlineData("crypt", "<texto>a</texto>", "Falta el parámetro llave")]
        [InlineData("crypt", "<llave>00</llave>", "Falta el parámetro texto")]
        [InlineData("decrypt", "<texto>a</texto>", "Falta el parámetro llave")]
        public void CifradoSinParametroRequeridoDaError(string obrero, string parametros, string mensaje)
        {
            // The parameter length keeps the two crypt cases apart: "<texto>a</texto>" is 16
            // characters and "<llave>00</llave>" is 17.
            string regla = "cripto-falta-" + obrero + parametros.Length;
            Motor.Regla(regla, P(obrero, parametros));
            var r = Motor.Ejecutar(regla);
            Assert.Equal(EstadoRespuesta.Error, r.Estado);
            Assert.Contains(mensaje, r.Errores);
        }
    }
}
