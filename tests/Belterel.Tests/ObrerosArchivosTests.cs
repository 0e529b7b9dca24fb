/*
 * Runs each file and text obrero through a rule of one or a few steps and checks the fields,
 * messages and files it leaves behind. Paso builds the step XML, Motor.Regla writes it under a
 * rule name unique to the test, Motor.Ejecutar runs it with the given input fields, and the
 * assertions read Motor.Ultima, the last step's response. In these tests that response still holds
 * the fields set by earlier steps. Input files are made in fresh folders from Motor.Temporal, so
 * tests do not see each other's files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Belterel.Tests
{
    /// <summary>
    /// Obreros de archivos y texto: reemplazar, leer-fin-archivo, extraer-log, reportar, separar-archivo,
    /// dividir-archivo, mover, valor-letras, denormalizar y vbscript.
    /// </summary>
    public class ObrerosArchivosTests
    {
        /// <summary>
        /// Goes five folders up from the folder holding the test binaries. With binaries in
        /// tests/Belterel.Tests/bin/Debug/net48, that is the folder holding both stubs and tests.
        /// </summary>
        static string Raiz => Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
        /// <summary>
        /// The cscript program under stubs, handed to the vbscript step as its programa.
        /// </summary>
        static string Cscript => Path.Combine(Raiz, "stubs", "cscript");
        /// <summary>
        /// The expected values assume that leer-fin-archivo and dividir-archivo join lines with
        /// this value; the vbscript output uses \n instead.
        /// </summary>
        static readonly string NL = Environment.NewLine;

        /// <summary>
        /// parametros goes in verbatim, so it must be well-formed XML with any &lt; or &amp;
        /// already escaped. nombre defaults to p.
        /// </summary>
        static string Paso(string obrero, string parametros, string nombre = "p") =>
            "<paso nombre=\"" + nombre + "\" obrero=\"" + obrero + "\">" + parametros + "</paso>";

        /// <summary>
        /// Gives one string per annex of r, in annex order, taken from the named field of each
        /// annex.
        /// </summary>
        static string[] Valores(IRespuesta r, string campo) => r.Anexos.Select(a => a.Campos[campo].ToString()).ToArray();

        [Fact]
        public void ReemplazarCambiaCadaCoincidenciaDelTextoODelCampo()
        {
            // Step uno matches (\d+) and writes [$1] into marcado, turning a1 b22  c333 into a[1]
            // b[22]  c[333]. Step dos reads marcado and, having no campo-salida, writes to
            // contenido; \s+ folds the double space into a single ;.
            Motor.Regla("archivos-reemplazar",
                Paso("reemplazar", "<texto>{{{lista}}}</texto><expresion>(\\d+)</expresion><reemplazo>[$1]</reemplazo><campo-salida>marcado</campo-salida>", "uno") +
                Paso("reemplazar", "<campo-entrada>marcado</campo-entrada><expresion>\\s+</expresion><reemplazo>;</reemplazo>", "dos"));
            var r = Motor.Ejecutar("archivos-reemplazar", "lista", "a1 b22  c333");
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            Assert.Equal("a[1] b[22]  c[333]", Motor.Ultima(r).Campos["marcado"]);
            Assert.Equal("a[1];b[22];c[333]", Motor.Ultima(r).Campos["contenido"]);
        }

        [Fact]
        public void LeerFinArchivoDaLasUltimasLineas()
        {
            string archivo = Path.Combine(Motor.Temporal(), "log.txt");
            File.WriteAllLines(archivo, new[] { "l1", "l2", "l3", "l4", "l5" });
            // dos keeps the last 2 of the 5 lines in fin. todas has no lineas, so it returns all
            // five in contenido, joined by NL with no trailing break.
            Motor.Regla("archivos-leer-fin",
                Paso("leer-fin-archivo", "<ruta>{{archivo}}</ruta><lineas>2</lineas><campo-salida>fin</campo-salida>", "dos") +
                Paso("leer-fin-archivo", "<ruta>{{archivo}}</ruta>", "todas"));
            var r = Motor.Ejecutar("archivos-leer-fin", "archivo", archivo);
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            Assert.Equal("l4" + NL + "l5", Motor.Ultima(r).Campos["fin"]);
            Assert.Equal("l1" + NL + "l2" + NL + "l3" + NL + "l4" + NL + "l5", Motor.Ultima(r).Campos["contenido"]);
        }

        [Fact]
        public void ExtraerLogFiltraPorTextoYFechas()
        {
            string historia = Path.Combine(Motor.Temporal(), "historia.log");
            var dia = new DateTime(2026, 3, 10, 8, 0, 0);
            // Tab-separated history lines. The test reads back the second column as semilla and
            // the last as detalle.
            File.WriteAllLines(historia, new[] {
                dia + "\tclave=1\tCompletada\tventas\tDefinirVariables\t1\tpaso\t",
                dia.AddHours(2) + "\tclave=2\tError\tventas\tBuscar\t2\tpaso\tfallo",
                dia.AddHours(4) + "\tclave=3\tCompletada\tcompras\tBuscar\t3\tpaso\t",
                dia.AddDays(1) + "\tclave=4\tCompletada\tventas\tBuscar\t4\tpaso\t" });
            Motor.Regla("archivos-extraer-log",
                Paso("extraer-log", "<ruta>{{historia}}</ruta><filtro>ventas</filtro><desde>{{desde}}</desde><hasta>{{hasta}}</hasta>"));
            // Filter ventas drops the compras line, and the range 08:00 to 13:00 drops the
            // next-day line, which leaves clave=1 and clave=2. The file and desde/hasta both use
            // the same current-culture DateTime text.
            var r = Motor.Ejecutar("archivos-extraer-log", "historia", historia, "desde", dia.ToString(), "hasta", dia.AddHours(5).ToString());
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            // contenido holds a JSON array of objects, one per kept line.
            var filas = ((System.Collections.IEnumerable)JsonUtil.Parse(Motor.Ultima(r).Campos["contenido"].ToString())).Cast<IDictionary<string, object>>().ToList();
            Assert.Equal(new[] { "clave=1", "clave=2" }, filas.Select(f => f["semilla"].ToString()));
            Assert.Equal("fallo", filas[1]["detalle"]);
        }

        [Fact]
        public void ExtraerLogLeeLaHistoriaDelDiaSinRutaYFallaSinArchivo()
        {
            // A fresh marker, so only lines written by this test match the filter in the shared
            // daily history.
            string marca = "m" + Guid.NewGuid().ToString("N");
            Motor.Regla("archivos-log-previo", Paso("definir-variables", "<x>1</x>"), contrato: "<entradas>marca</entradas>");
            // This run only has to leave a history line carrying marca=<marker>, which its
            // contract lists as an input.
            Motor.Ejecutar("archivos-log-previo", "marca", marca);
            // With no ruta, the step reads the day's history; formato text/plain returns plain
            // text instead of the JSON parsed in the test above.
            Motor.Regla("archivos-log-dia", Paso("extraer-log", "<filtro>{{marca}}</filtro><formato>text/plain</formato>"));
            var r = Motor.Ejecutar("archivos-log-dia", "marca", marca);
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            Assert.Contains("marca=" + marca, Motor.Ultima(r).Campos["contenido"].ToString());

            Motor.Regla("archivos-log-falta", Paso("extraer-log", "<ruta>{{historia}}</ruta>"));
            // A fresh empty folder, so the file cannot exist; the error field names it.
            r = Motor.Ejecutar("archivos-log-falta", "historia", Path.Combine(Motor.Temporal(), "historia.log"));
            Assert.Equal(EstadoRespuesta.Error, r.Estado);
            Assert.Contains("historia.log", Motor.Ultima(r).Campos["error"].ToString());
        }

        [Fact]
        public void ReportarAgregaMensajeAdvertenciaYErrorQueTermina()
        {
            // The step name prefixes each text. Plain reportar goes to Mensajes, advertencia to
            // Advertencias and error to Errores, and error also ends the rule, so nunca never
            // runs.
            Motor.Regla("archivos-reportar",
                Paso("reportar", "<mensaje>Hola {{nombre}}</mensaje>", "saludo") +
                Paso("reportar", "<mensaje>Ojo {{nombre}}</mensaje><tipo>advertencia</tipo>", "aviso") +
                Paso("reportar", "<mensaje>Mal {{nombre}}</mensaje><tipo>error</tipo>", "falla") +
                Paso("definir-variables", "<nunca>1</nunca>", "nunca"));
            var r = Motor.Ejecutar("archivos-reportar", "nombre", "Ana");
            Assert.Equal(EstadoRespuesta.Error, r.Estado);
            Assert.Equal(new[] { "saludo", "aviso", "falla" }, r.Anexos.Select(a => ((IRespuesta)a).Tarea.PasoOrigen.Nombre));
            var pasos = r.Anexos.Cast<IRespuesta>().ToList();
            Assert.Equal("saludo: Hola Ana", pasos[0].Mensajes.Trim());
            Assert.Equal("aviso: Ojo Ana", pasos[1].Advertencias.Trim());
            Assert.Contains("falla: Mal Ana", pasos[2].Errores);
        }

        [Fact]
        public void SepararArchivoDaUnaPartePorSeparadorQueIterarRecorre()
        {
            string carpeta = Motor.Temporal();
            File.WriteAllLines(Path.Combine(carpeta, "facturas.txt"), new[] { "FACTURA 1", "a", "FACTURA 2", "b", "c" });
            File.WriteAllLines(Path.Combine(carpeta, "guiones.txt"), new[] { "x", "----", "y", "----", "----", "z" });
            // ^FACTURA starts a new part and stays in it, so the file splits into FACTURA 1 + a
            // and FACTURA 2 + b + c. The iterar step then turns each part's line breaks into |,
            // and the expected values show that no break trails a part.
            Motor.Regla("archivos-separar",
                Paso("separar-archivo", "<ruta>{{carpeta}}/facturas.txt</ruta><separador>^FACTURA</separador>") +
                "<paso nombre=\"cada\" obrero=\"reemplazar\" iterar=\"si\"><expresion>\\r?\\n</expresion><reemplazo>|</reemplazo></paso>");
            var r = Motor.Ejecutar("archivos-separar", "carpeta", carpeta);
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            Assert.Equal(new[] { "FACTURA 1|a", "FACTURA 2|b|c" }, Valores(Motor.Ultima(r), "contenido"));

            // With incluir-separador=no, the ---- lines are dropped, and the two adjacent
            // separators between y and z yield no empty part, giving x, y, z.
            Motor.Regla("archivos-separar-sin",
                Paso("separar-archivo", "<ruta>{{carpeta}}/guiones.txt</ruta><separador>^-+$</separador><incluir-separador>no</incluir-separador><campo-salida>parte</campo-salida>"));
            r = Motor.Ejecutar("archivos-separar-sin", "carpeta", carpeta);
            Assert.Equal(new[] { "x", "y", "z" }, Valores(Motor.Ultima(r), "parte"));
        }

        [Fact]
        public void DividirArchivoEscribeArchivosDeNLineas()
        {
            string carpeta = Motor.Temporal();
            string destino = Path.Combine(carpeta, "partes");
            File.WriteAllLines(Path.Combine(carpeta, "datos.csv"), new[] { "1", "2", "3", "4", "5" });
            // Five lines in parts of 2 give datos-1.csv (1,2), datos-2.csv (3,4) and datos-3.csv
            // (5), each part ending with a line break. The leer step then reads each part through
            // its annex's archivo field.
            Motor.Regla("archivos-dividir",
                Paso("dividir-archivo", "<ruta>{{carpeta}}/datos.csv</ruta><lineas>2</lineas><destino>{{carpeta}}/partes</destino>") +
                "<paso nombre=\"leer\" obrero=\"leer-archivo\" iterar=\"si\"><ruta>{{archivo}}</ruta></paso>");
            var r = Motor.Ejecutar("archivos-dividir", "carpeta", carpeta);
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            // GetFiles gives no guaranteed order, hence the sort.
            Assert.Equal(new[] { "datos-1.csv", "datos-2.csv", "datos-3.csv" }, Directory.GetFiles(destino).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(new[] { "1" + NL + "2" + NL, "3" + NL + "4" + NL, "5" + NL }, Valores(Motor.Ultima(r), "contenido"));
        }

        [Fact]
        public void MoverLlevaLosArchivosDelFiltroOUnoSoloReemplazando()
        {
            string origen = Motor.Temporal(), destino = Motor.Temporal();
            foreach (var n in new[] { "a.txt", "b.txt", "c.log" }) File.WriteAllText(Path.Combine(origen, n), n);
            File.WriteAllText(Path.Combine(destino, "viejo.log"), "viejo");
            // varios moves every *.txt file from origen by pattern. uno moves a single full path
            // and, with reemplazar=si, overwrites viejo.log, which then holds the text of c.log.
            Motor.Regla("archivos-mover",
                Paso("mover", "<ruta>{{origen}}</ruta><archivo>*.txt</archivo><destino>{{destino}}</destino>", "varios") +
                Paso("mover", "<archivo>{{origen}}/c.log</archivo><destino>{{destino}}/viejo.log</destino><reemplazar>si</reemplazar>", "uno"));
            var r = Motor.Ejecutar("archivos-mover", "origen", origen, "destino", destino);
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            Assert.Empty(Directory.GetFiles(origen));
            Assert.Equal(new[] { "a.txt", "b.txt", "viejo.log" }, Directory.GetFiles(destino).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal("c.log", File.ReadAllText(Path.Combine(destino, "viejo.log")));

            // Sin reemplazar el destino existente no se mueve: se sigue, o se aborta con error si abortar=si
            File.WriteAllText(Path.Combine(origen, "a.txt"), "nuevo");
            Motor.Regla("archivos-mover-abortar",
                Paso("mover", "<ruta>{{origen}}</ruta><archivo>a.txt</archivo><destino>{{destino}}</destino>", "sigue") +
                Paso("mover", "<ruta>{{origen}}</ruta><archivo>a.txt</archivo><destino>{{destino}}</destino><abortar>si</abortar>", "aborta"));
            // Both steps meet the a.txt already moved above, and the destination copy keeps its
            // first content, the text a.txt.
            r = Motor.Ejecutar("archivos-mover-abortar", "origen", origen, "destino", destino);
            Assert.Equal(EstadoRespuesta.Error, r.Estado);
            Assert.Equal(new[] { "sigue", "aborta" }, r.Anexos.Select(a => ((IRespuesta)a).Tarea.PasoOrigen.Nombre));
            Assert.Equal("a.txt", File.ReadAllText(Path.Combine(destino, "a.txt")));
        }

        [Fact]
        public void ValorLetrasEscribeElValorConCentavos()
        {
            // separador-decimal=, makes . a group mark, so 1.250.300,45 reads as 1250300.45 and
            // lands in the default field letras. Exact millions and billions take de pesos, 21.01
            // gives veintiún with a singular centavo, and moneda gives the singular and plural
            // forms, separated by a comma.
            Motor.Regla("archivos-valor-letras",
                Paso("valor-letras", "<valor>{{total}}</valor><separador-decimal>,</separador-decimal>", "total") +
                Paso("valor-letras", "<valor>2000000</valor><campo-salida>millones</campo-salida>", "millones") +
                Paso("valor-letras", "<valor>1000000000000</valor><campo-salida>billon</campo-salida>", "billon") +
                Paso("valor-letras", "<valor>2000000000000</valor><campo-salida>billones</campo-salida>", "billones") +
                Paso("valor-letras", "<valor>21.01</valor><campo-salida>uno</campo-salida>", "uno") +
                Paso("valor-letras", "<valor>1</valor><moneda>dólar,dólares</moneda><campo-salida>dolar</campo-salida>", "dolar"));
            var r = Motor.Ejecutar("archivos-valor-letras", "total", "1.250.300,45");
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            var u = Motor.Ultima(r);
            Assert.Equal("un millón doscientos cincuenta mil trescientos pesos con cuarenta y cinco centavos", u.Campos["letras"]);
            Assert.Equal("dos millones de pesos", u.Campos["millones"]);
            Assert.Equal("un billón de pesos", u.Campos["billon"]);
            Assert.Equal("dos billones de pesos", u.Campos["billones"]);
            Assert.Equal("veintiún pesos con un centavo", u.Campos["uno"]);
            Assert.Equal("un dólar", u.Campos["dolar"]);

            // A word instead of digits fails the total step with a number-format error.
            r = Motor.Ejecutar("archivos-valor-letras", "total", "mil");
            Assert.Equal(EstadoRespuesta.Error, r.Estado);
            Assert.Contains("formato de numero", Motor.Ultima(r).Errores);
        }

        [Fact]
        public void DenormalizarDaUnAnexoPorElementoDeLaListaOJson()
        {
            // The rows go in as real objects, not text: the field value is the list itself.
            var filas = new List<Dictionary<string, object>> {
                new Dictionary<string, object> { { "id", 1 }, { "nombre", "Ana" } },
                new Dictionary<string, object> { { "id", 2 }, { "nombre", "Luis" } } };
            Motor.Regla("archivos-denormalizar",
                Paso("denormalizar", "<campo-entrada>registro</campo-entrada>") +
                "<paso nombre=\"cada\" obrero=\"definir-variables\" iterar=\"si\"><linea>{{id}}-{{nombre}}</linea></paso>");
            // Each row becomes an annex whose keys are fields, so the iterar step reads {{id}} and
            // {{nombre}} once per row.
            var r = Motor.Ejecutar("archivos-denormalizar", "registro", filas);
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            Assert.Equal(new[] { "1-Ana", "2-Luis" }, Valores(Motor.Ultima(r), "linea"));

            // The same kind of rows given as a JSON array string give the same shape of result.
            r = Motor.Ejecutar("archivos-denormalizar", "registro", "[{\"id\":7,\"nombre\":\"Eva\"},{\"id\":8,\"nombre\":\"Iris\"}]");
            Assert.Equal(new[] { "7-Eva", "8-Iris" }, Valores(Motor.Ultima(r), "linea"));

            Motor.Regla("archivos-denormalizar-valores", Paso("denormalizar", "<campo-entrada>lista</campo-entrada><campo-salida>n</campo-salida>"));
            // An array of plain values puts each one in the campo-salida field n, one annex per
            // value.
            r = Motor.Ejecutar("archivos-denormalizar-valores", "lista", "[3,4,5]");
            Assert.Equal(new[] { "3", "4", "5" }, Valores(Motor.Ultima(r), "n"));
        }

        [Fact]
        public void VBScriptDaLaSalidaYElCodigoComoEstado()
        {
            string carpeta = Motor.Temporal();
            File.WriteAllText(Path.Combine(carpeta, "saludo.vbs"),
                "' saluda a cada argumento\r\nWScript.Echo \"Hola \" & WScript.Arguments(0)\r\nWScript.Echo \"Hola \" & WScript.Arguments(1)\r\nWScript.Quit 0\r\n");
            File.WriteAllText(Path.Combine(carpeta, "falla.vbs"), "WScript.Echo \"parcial\"\r\nWScript.Quit 3\r\n");
            Motor.Regla("archivos-vbscript",
                Paso("vbscript", "<programa>" + Cscript + "</programa><archivo>{{carpeta}}/{{script}}</archivo><argumentos>{{uno}} {{dos}}</argumentos><campo-salida>salida</campo-salida>"));
            // Output lines are joined with \n, not NL, and the output ends with one.
            var r = Motor.Ejecutar("archivos-vbscript", "carpeta", carpeta, "script", "saludo.vbs", "uno", "Ana", "dos", "Luis");
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            Assert.Equal("Hola Ana\nHola Luis\n", Motor.Ultima(r).Campos["salida"]);
            // A substituted value with a space, Ana Maria, still reaches the script as a single
            // argument, so the second greeting is still Luis.
            r = Motor.Ejecutar("archivos-vbscript", "carpeta", carpeta, "script", "saludo.vbs", "uno", "Ana Maria", "dos", "Luis");
            Assert.Equal("Hola Ana Maria\nHola Luis\n", Motor.Ultima(r).Campos["salida"]);

            // Exit code 3 makes the step an Error, yet its partial output is still saved and
            // Errores names the code.
            r = Motor.Ejecutar("archivos-vbscript", "carpeta", carpeta, "script", "falla.vbs");
            Assert.Equal(EstadoRespuesta.Error, r.Estado);
            Assert.Equal("parcial\n", Motor.Ultima(r).Campos["salida"]);
            Assert.Contains("código 3", Motor.Ultima(r).Errores);
        }

        [Theory]
        [InlineData("reemplazar", "<texto>abc</texto>", "expresion")]
        [InlineData("leer-fin-archivo", "<lineas>2</lineas>", "ruta")]
        [InlineData("reportar", "<tipo>advertencia</tipo>", "mensaje")]
        [InlineData("separar-archivo", "<ruta>x.txt</ruta>", "separador")]
        [InlineData("dividir-archivo", "<ruta>x.txt</ruta><destino>partes</destino>", "lineas")]
        [InlineData("mover", "<archivo>x.txt</archivo>", "destino")]
        [InlineData("valor-letras", "<moneda>peso</moneda>", "valor")]
        [InlineData("denormalizar", "<campo-salida>x</campo-salida>", "campo-entrada")]
        [InlineData("vbscript", "<argumentos>a</argumentos>", "archivo")]
        public void ParametroRequeridoVacioDaError(string obrero, string parametros, string falta)
        {
            // Each case supplies its other parameters and leaves the named one as an empty
            // element, so the expected error comes from that parameter alone. The rule name
            // includes the obrero so the cases do not overwrite each other's rule file.
            Motor.Regla("archivos-falta-" + obrero, Paso(obrero, parametros + "<" + falta + "></" + falta + ">"));
            var r = Motor.Ejecutar("archivos-falta-" + obrero);
            Assert.Equal(EstadoRespuesta.Error, r.Estado);
            Assert.Contains("Falta el parámetro " + falta, Motor.Ultima(r).Errores);
        }
    }
}
