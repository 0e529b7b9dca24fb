/*
 * Exercises the template helpers available inside a rule step. Each test registers a rule with
 * Motor.Regla and runs it with Motor.Ejecutar, passing alternating field names and values. It then
 * reads the fields the last step produced from Motor.Ultima(r).Campos. The first test gives one
 * field to each helper: a lookup table written as a semicolon-separated CSV under the working
 * directory, and JSON and INI files in a scratch folder. The second checks that double braces
 * HTML-escape a value and triple braces insert it unchanged.
 */
using System.IO;
using Xunit;

namespace Belterel.Tests
{
    /// <summary>
    /// Funciones de plantilla de Mustache.Aplicar, usadas desde una regla.
    /// </summary>
    public class PlantillasTests
    {
        [Fact]
        public void LasFuncionesDePlantillaRindenEnUnaRegla()
        {
            string carpeta = Motor.Temporal();
            Directory.CreateDirectory("tablas");
            // The CSV has a header row and blank lines between records, and the lookup by codigo
            // must still reach the mx row past them.
            File.WriteAllText(Path.Combine("tablas", "paises.csv"), "codigo;nombre\nco;Colombia\n\n\nmx;Mexico\n");
            File.WriteAllText(Path.Combine(carpeta, "d.json"), "{\"clave\":\"de json\"}");
            File.WriteAllText(Path.Combine(carpeta, "d.ini"), "k=de ini\n");
            // Registered first so the belterel block helper in the next rule can run it by name
            // and render its saludo field from the nombre given in the tag.
            Motor.Regla("plantilla-interna", "<paso nombre=\"p\" obrero=\"definir-variables\"><saludo>hola {{nombre}}</saludo></paso>");
            Motor.Regla("plantillas",
                "<paso nombre=\"p\" obrero=\"definir-variables\">" +
                "<pais>{{buscar t=\"paises\" i=codigo c=\"nombre\"}}</pais>" +
                "<pais2>{{buscar \"paises\" codigo \"nombre\"}}</pais2>" +
                "<fecha>{{format-date f format=\"yyyy-MM-dd\"}}</fecha>" +
                "<hora>{{format-time h format=\"HH:mm\"}}</hora>" +
                "<numero>{{format-number n format=\"0\"}}</numero>" +
                "<dv>{{dian-dv nit}}</dv>" +
                "<json>{{#json-file json}}{{clave}}{{/json-file}}</json>" +
                "<ini>{{#ini-file ini}}{{k}}{{/ini-file}}</ini>" +
                "<otra>{{#belterel regla=\"plantilla-interna\" nombre=\"Ana\"}}{{saludo}}{{/belterel}}</otra>" +
                "<sql>{{sql-quote s}}</sql></paso>");
            // Arguments alternate name and value. The h value embeds a date and a time in free
            // text, and the assertion below expects only the HH:mm part back.
            var r = Motor.Ejecutar("plantillas", "codigo", "mx", "f", "25/12/2024", "h", "el 3/1/2024 a las 14:35", "n", "1234",
                "nit", "900373913", "json", Path.Combine(carpeta, "d.json"), "ini", Path.Combine(carpeta, "d.ini"), "s", "O'Hara");
            var c = Motor.Ultima(r).Campos;
            Assert.Equal("Mexico", c["pais"]);
            Assert.Equal("Mexico", c["pais2"]);
            Assert.Equal("2024-12-25", c["fecha"]);
            Assert.Equal("14:35", c["hora"]);
            Assert.Equal("1234", c["numero"]);
            Assert.Equal("4", c["dv"]);
            Assert.Equal("de json", c["json"]);
            Assert.Equal("de ini", c["ini"]);
            Assert.Equal("hola Ana", c["otra"]);
            Assert.Equal("O''Hara", c["sql"]);

            // dian-dv con un NIT escrito con separadores de miles
            Motor.Regla("plantilla-dv", "<paso nombre=\"p\" obrero=\"definir-variables\"><dv>{{dian-dv nit}}</dv></paso>");
            // The same value written with dots as thousands separators must give the same result
            // as the plain digits above.
            Assert.Equal("4", Motor.Ultima(Motor.Ejecutar("plantilla-dv", "nit", "900.373.913")).Campos["dv"]);
        }

        [Fact]
        public void LlavesDobleEscapanYTriplesNo()
        {
            Motor.Regla("plantilla-escape", "<paso nombre=\"p\" obrero=\"definir-variables\"><a>{{x}}</a><b>{{{x}}}</b></paso>");
            var c = Motor.Ultima(Motor.Ejecutar("plantilla-escape", "x", "<y&z>")).Campos;
            Assert.Equal("&lt;y&amp;z&gt;", c["a"]);
            Assert.Equal("<y&z>", c["b"]);
        }
    }
}
