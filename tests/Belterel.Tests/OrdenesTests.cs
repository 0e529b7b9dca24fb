/*
 * Checks two engine features. A rule file encrypted with Confidente.GuardarSecreto and saved as
 * .rxs under Motor.RutaReglas is found and run by name. A jefe step runs the obreros it lists,
 * even when one name comes from a template tag.
 */
using System.IO;
using Xunit;

namespace Belterel.Tests
{
    /// <summary>
    /// Reglas cifradas y el jefe que delega en otros obreros.
    /// </summary>
    public class OrdenesTests
    {
        /// <summary>
        /// The .rxs file holds only the GuardarSecreto output; the test passes only if
        /// Motor.Ejecutar reads it back and fills {{x}} with 1.
        /// </summary>
        [Fact]
        public void ReglaCifradaSeCargaYCorre()
        {
            string xml = "<regla xmlns=\"http://esquemas.example/schema/belterel.xsd\"><secuencia>" +
                "<paso nombre=\"p\" obrero=\"definir-variables\"><r>secreto {{x}}</r></paso></secuencia></regla>";
            Directory.CreateDirectory(Motor.RutaReglas);
            File.WriteAllText(Path.Combine(Motor.RutaReglas, "Cifrada.rxs"), Confidente.GuardarSecreto(xml));
            var r = Motor.Ejecutar("Cifrada", "x", "1");
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            Assert.Equal("secreto 1", Motor.Ultima(r).Campos["r"]);
        }

        /// <summary>
        /// {{otro}} resolves to "buscar". The regex \d+ over abc123 then gives numero "123", while
        /// texto keeps its value.
        /// </summary>
        [Fact]
        public void JefeDelegaEnLosObrerosQueNombra()
        {
            Motor.Regla("jefe",
                "<paso nombre=\"p\" obrero=\"jefe\"><obreros>definir-variables, {{otro}}</obreros>" +
                "<texto>abc123</texto><expresion>\\d+</expresion><campo-salida>numero</campo-salida></paso>");
            var r = Motor.Ejecutar("jefe", "otro", "buscar");
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            var c = Motor.Ultima(r).Campos;
            Assert.Equal("123", c["numero"]);
            Assert.Equal("abc123", c["texto"]);
        }
    }
}
