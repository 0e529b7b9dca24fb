/*
 * Tests local workers of the rule engine, mostly one worker group per test. Each test writes
 * fixture files into a folder from Motor.Temporal, registers a rule built from paso elements made
 * by P, and runs it with Motor.Ejecutar using alternating name and value inputs. It then checks
 * the response state and the fields of single steps. Paso finds a step's fields by the step name
 * on its anexo response and uses Single, so a step looked up this way needs a name unique within
 * its rule. That is why P takes an optional name when one worker appears twice.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Xunit;

namespace Belterel.Tests
{
    /// <summary>
    /// Obreros de variables, archivos, texto y flujo, cada uno en una regla.
    /// </summary>
    public class ObrerosLocalesTests
    {
        /// <summary>Un paso de regla: nombre = obrero salvo que se indique otro.</summary>
        internal static string P(string obrero, string parametros, string nombre = null, string atributos = "") =>
            "<paso nombre=\"" + (nombre ?? obrero) + "\" obrero=\"" + obrero + "\"" + atributos + ">" + parametros + "</paso>";

        /// <summary>Respuesta del paso con ese nombre.</summary>
        internal static MapaCampos Paso(IRespuesta r, string nombre) =>
            r.Anexos.Cast<IRespuesta>().Single(a => a.Tarea.PasoOrigen.Nombre == nombre).Campos;

        /// <summary>
        /// Puts the state and error text into the assertion message, so a failed run shows why
        /// rather than only reporting false.
        /// </summary>
        internal static void Completada(IRespuesta r) => Assert.True(r.Estado == EstadoRespuesta.Completada, r.Estado + ": " + r.Errores);

        /// <summary>
        /// Covers defining fields from templates, filling defaults, and loading fields from ini,
        /// json and a config file written by Confidente.
        /// </summary>
        [Fact]
        public void VariablesSeDefinenCompletanYCarganDeIniJsonYConfig()
        {
            string c = Motor.Temporal();
            // The ini has a section header and a ; comment line, which the test expects to be
            // skipped, plus a line without =, which is expected to come back as field error-ini-1
            // holding the raw line instead of failing the step.
            File.WriteAllText(Path.Combine(c, "v.ini"), "[seccion]\n; nota\nhost = srv1\nsin igual\n");
            File.WriteAllText(Path.Combine(c, "v.json"), "{\"puerto\": 8080, \"usuario\": \"ana\"}");
            // cargar-config must undo Confidente.GuardarSecreto before parsing the json, because
            // the test expects the clave field to come back as plain text.
            File.WriteAllText(Path.Combine(c, "v.cfg"), Confidente.GuardarSecreto("{\"clave\": \"secreta\"}"));
            // The value itself contains = and ;, and the assertion shows DotEnv.Load keeps
            // everything after the first = on the line as the value.
            File.WriteAllText(Path.Combine(c, ".env"), "BELTEREL_PRUEBA_CS=Server=a;Port=1\n");
            var env = new System.Collections.Generic.Dictionary<string, object>();
            DotEnv.Load(Path.Combine(c, ".env"), env);
            Assert.Equal("Server=a;Port=1", env["BELTEREL_PRUEBA_CS"]);
            Motor.Regla("locales-variables",
                P("definir-variables", "<saludo>Hola {{nombre}}</saludo><fijo>1</fijo>") +
                P("variables-defecto", "<nombre>nadie</nombre><pais>CO</pais>") +
                P("cargar-variables", "<ruta>" + c + "/v.ini</ruta>", "ini") +
                P("cargar-variables", "<ruta>" + c + "/v.json</ruta><formato>json</formato>", "json") +
                P("cargar-config", "<ruta>" + c + "/v.cfg</ruta>"));
            // nombre is set as an input before any step runs, so every {{nombre}} below resolves
            // to it.
            var r = Motor.Ejecutar("locales-variables", "nombre", "Ana");
            Completada(r);
            Assert.Equal("Hola Ana", Paso(r, "definir-variables")["saludo"]);
            Assert.Equal("1", Paso(r, "definir-variables")["fijo"]);
            var defecto = Paso(r, "variables-defecto");
            // variables-defecto leaves the input nombre as it was instead of replacing it with
            // nadie, and only adds pais, which was missing.
            Assert.Equal("Ana", defecto["nombre"]);
            Assert.Equal("CO", defecto["pais"]);
            Assert.Equal("srv1", Paso(r, "ini")["host"]);
            Assert.Equal("sin igual", Paso(r, "ini")["error-ini-1"]);
            // json numbers stay numeric: the assertion compares against the int 8080, not the
            // string.
            Assert.Equal(8080, Paso(r, "json")["puerto"]);
            Assert.Equal("ana", Paso(r, "json")["usuario"]);
            Assert.Equal("secreta", Paso(r, "cargar-config")["clave"]);
        }

        /// <summary>
        /// Covers ejecutar-regla with its three usar-entradas modes and an asynchronous call that
        /// writes a file.
        /// </summary>
        [Fact]
        public void EjecutarReglaPasaEntradasDevuelveSalidasYCorreAsincrona()
        {
            string c = Motor.Temporal();
            // The sub rule writes a and b between brackets, so an empty slot on either side of |
            // shows which input did not reach it.
            Motor.Regla("locales-sub", P("definir-variables", "<x>[{{a}}|{{b}}]</x>"));
            Motor.Regla("locales-sub-archivo", P("guardar-archivo", "<ruta>{{destino}}</ruta><campo>a</campo>"));
            Motor.Regla("locales-llamar",
                P("ejecutar-regla", "<regla>locales-sub</regla><usar-entradas>si</usar-entradas><campo-entrada>a</campo-entrada><campo-salida>x</campo-salida>", "si") +
                P("ejecutar-regla", "<regla>locales-sub</regla><campo-salida>x</campo-salida>", "todas") +
                P("ejecutar-regla", "<regla>locales-sub</regla><usar-entradas>ninguna</usar-entradas><campo-salida>x</campo-salida>", "ninguna") +
                P("ejecutar-regla", "<regla>locales-sub-archivo</regla><asincrono>si</asincrono>", "asincrona"));
            string destino = Path.Combine(c, "asincrona.txt");
            var r = Motor.Ejecutar("locales-llamar", "a", "1", "b", "2", "destino", destino, "ruta-reglas", Motor.RutaReglas);
            Completada(r);
            // With usar-entradas si and campo-entrada a, only a reaches the sub rule, giving [1|].
            // Without usar-entradas both inputs pass, giving [1|2]. With ninguna neither passes,
            // giving [|].
            Assert.Equal("[1|]", Paso(r, "si")["x"]);
            Assert.Equal("[1|2]", Paso(r, "todas")["x"]);
            Assert.Equal("[|]", Paso(r, "ninguna")["x"]);
            // The asynchronous step returns before the sub rule runs, and its fields carry the
            // caller's rule name rather than any sub rule output.
            Assert.Equal("locales-llamar", Paso(r, "asincrona")["regla"]);
            // Polls up to 50 times at 100 ms, about five seconds in all, waiting for the
            // background rule to write the file before reading it.
            for (int i = 0; i < 50 && !File.Exists(destino); i++) Thread.Sleep(100);
            Assert.Equal("1", File.ReadAllText(destino));
        }

        [Fact]
        public void SecuenciaAnidadaCorreSusPasosYEntregaElUltimo()
        {
            // Fields set inside the secuencia flow onward: b is built from a, c from b, and the
            // step after the block still sees c.
            Motor.Regla("locales-secuencia",
                P("definir-variables", "<a>1</a>", "antes") +
                "<secuencia nombre=\"sub\">" + P("definir-variables", "<b>{{a}}2</b>", "s1") + P("definir-variables", "<c>{{b}}3</c>", "s2") + "</secuencia>" +
                P("definir-variables", "<d>{{c}}4</d>", "despues"));
            var r = Motor.Ejecutar("locales-secuencia");
            Completada(r);
            // The block is found as a step named sub, and its response carries c from its last
            // inner step: 1, then 12, then 123. The final step appends 4.
            Assert.Equal("123", Paso(r, "sub")["c"]);
            Assert.Equal("1234", Motor.Ultima(r).Campos["d"]);
        }

        [Fact]
        public void InvocarLlamaUnMetodoDeUnEnsambladoEnDisco()
        {
            string c = Motor.Temporal();
            string dll = Path.Combine(c, "Contador.dll");
            // GenerateInMemory false with OutputAssembly writes the compiled library to disk,
            // which the invocar step needs because it loads the assembly from a path.
            var opciones = new CompilerParameters { OutputAssembly = dll, GenerateInMemory = false };
            var compilado = CodeDomProvider.CreateProvider("CSharp").CompileAssemblyFromSource(opciones,
                "namespace Contador { public class Bytes { public string Contar(byte[] datos) { return \"bytes:\" + datos.Length; } } }");
            Assert.False(compilado.Errors.HasErrors);
            // Three bytes, so Contar should report a length of 3.
            File.WriteAllBytes(Path.Combine(c, "d.bin"), new byte[] { 1, 2, 3 });
            // leer-archivo with formato-salida bin puts a byte array in contenido, and invocar
            // passes that field as the argument to Bytes.Contar.
            Motor.Regla("locales-invocar",
                P("leer-archivo", "<ruta>" + c + "/d.bin</ruta><formato-salida>bin</formato-salida>") +
                P("invocar", "<ruta>" + dll + "</ruta><clase>Bytes</clase><metodo>Contar</metodo><campo-entrada>contenido</campo-entrada>"));
            var r = Motor.Ejecutar("locales-invocar");
            Completada(r);
            Assert.Equal("bytes:3", Motor.Ultima(r).Campos["resultado"]);
        }

        [Fact]
        public void ArchivosSeGuardanYLeenEnCadaFormato()
        {
            string c = Motor.Temporal();
            File.WriteAllText(Path.Combine(c, "plantilla.txt"), "Hola {{nombre}}");
            File.WriteAllText(Path.Combine(c, "secreto.cfg"), Confidente.GuardarSecreto("oculto"));
            // The plantilla step renders the template file and also expands {{nombre}} in the
            // target path, then reports the written path in the archivo field. The texto step
            // later reads that same file back.
            Motor.Regla("locales-archivos",
                P("guardar-archivo", "<plantilla>" + c + "/plantilla.txt</plantilla><ruta>" + c + "/{{nombre}}.txt</ruta><campo-archivo>archivo</campo-archivo>", "plantilla") +
                P("guardar-archivo", "<campo>dato</campo><ruta>" + c + "/b64.bin</ruta><codificacion-contenido>base64</codificacion-contenido>", "base64") +
                P("guardar-variables", "<ruta>" + c + "/vars.json</ruta><campo>nombre</campo>") +
                P("guardar-variables", "<ruta>locales-vars.bin</ruta><campo>dato</campo><codificacion>base64</codificacion>", "vars-base64") +
                P("leer-archivo", "<ruta>" + c + "/Ana.txt</ruta><campo-salida>texto</campo-salida>", "texto") +
                P("leer-archivo", "<ruta>" + c + "/b64.bin</ruta><formato-salida>base64</formato-salida>", "leido64") +
                P("leer-archivo", "<ruta>locales-vars.bin</ruta><formato-salida>bin</formato-salida>", "bin") +
                P("guardar-archivo", "<ruta>" + c + "/copia.bin</ruta><campo>contenido</campo><codificacion-contenido>bin</codificacion-contenido>", "guardar-bin") +
                P("leer-archivo", "<ruta>" + c + "/secreto.cfg</ruta><codificacion>config</codificacion>", "config") +
                P("esperar", "<tiempo>50</tiempo>"));
            // dato is base64 text that the test pairs with the bytes 1, 2, 3. Written with base64
            // content encoding and read back as base64, it round-trips to the same text.
            var r = Motor.Ejecutar("locales-archivos", "nombre", "Ana", "dato", "AQID");
            Completada(r);
            Assert.Equal(c + "/Ana.txt", Paso(r, "plantilla")["archivo"]);
            // guardar-variables with a single campo writes just that value as a json string,
            // quotes included.
            Assert.Equal("\"Ana\"", File.ReadAllText(Path.Combine(c, "vars.json")));
            Assert.Equal("Hola Ana", Paso(r, "texto")["texto"]);
            Assert.Equal("AQID", Paso(r, "leido64")["contenido"]);
            // locales-vars.bin has no folder, so the write and the read resolve it the same way.
            // Its bytes then go into copia.bin through contenido with bin encoding.
            Assert.Equal(new byte[] { 1, 2, 3 }, Paso(r, "bin")["contenido"]);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(c, "copia.bin")));
            // codificacion config undoes GuardarSecreto on read, so contenido holds the original
            // text.
            Assert.Equal("oculto", Paso(r, "config")["contenido"]);

            // un campo con .. no saca la ruta de la carpeta que nombra la regla, ni para escribir ni para leer la plantilla
            foreach (var paso in new[] { P("guardar-archivo", "<ruta>" + c + "/sub/{{nombre}}.txt</ruta><campo>dato</campo>"),
                P("guardar-archivo", "<ruta>" + c + "/sub/{{nombre}}.bin</ruta><campo>b</campo><codificacion-contenido>bin</codificacion-contenido>"),
                P("guardar-archivo", "<plantilla>" + c + "/sub/{{nombre}}.txt</plantilla><ruta>" + c + "/sub/copia.txt</ruta>"),
                P("guardar-variables", "<ruta>" + c + "/sub/{{nombre}}.json</ruta>") })
            {
                // The same rule name is registered again for each case, so each run uses only that
                // case's single step.
                Motor.Regla("locales-fuera", paso);
                // nombre starts with ../, so sub/{{nombre}} would resolve to c itself. Each run
                // must end in Error.
                Assert.Equal(EstadoRespuesta.Error, Motor.Ejecutar("locales-fuera", "nombre", "../Ana", "dato", "x", "b", new byte[] { 1 }).Estado);
            }
            // c/sub/../Ana.txt is the file written earlier with the greeting. It still holding
            // that greeting, and not x, shows the first case wrote nothing there.
            Assert.Equal("Hola Ana", File.ReadAllText(Path.Combine(c, "Ana.txt")));
            // The other escaped targets, and the copy the template case would have written, must
            // not exist.
            Assert.False(File.Exists(Path.Combine(c, "Ana.bin")) || File.Exists(Path.Combine(c, "Ana.json")) || File.Exists(Path.Combine(c, "sub", "copia.txt")));
        }

        [Fact]
        public void EncoderAplicaCadaFuncion()
        {
            // Each row holds a function, an input and the expected output. base64s is expected to
            // give the base64 text without the trailing padding.
            string[,] casos = {
                { "base64", "añ?", "YcOxPw==" }, { "base64encode", "añ?", "YcOxPw==" }, { "base64s", "añ?", "YcOxPw" },
                { "base64decode", "YcOxPw==", "añ?" }, { "urlencode", "a b&c", "a%20b%26c" }, { "urldecode", "a%20b%26c", "a b&c" },
                { "jsonescape", "di \"x\"\n", "di \\\"x\\\"\\n" }, { "htmlencode", "<a&b>", "&lt;a&amp;b&gt;" },
                { "htmldecode", "&lt;a&amp;b&gt;", "<a&b>" }, { "hex", "AB", "4142" }, { "hexencode", "AB", "4142" } };
            string pasos = "";
            // Step fi reads ei and writes si, so one rule covers every row, and the inputs below
            // are built from the same index.
            for (int i = 0; i < casos.GetLength(0); i++)
                pasos += P("encoder", "<funcion>" + casos[i, 0] + "</funcion><campo-entrada>e" + i + "</campo-entrada><campo-salida>s" + i + "</campo-salida>", "f" + i);
            // The plantilla step fills [{{a}}] from the json input and base64-encodes the result.
            // With no funcion, the text passes into contenido unchanged.
            Motor.Regla("locales-encoder", pasos +
                P("encoder", "<plantilla>[{{a}}]</plantilla><campo-entrada>json</campo-entrada><funcion>base64</funcion>", "plantilla") +
                P("encoder", "<texto>tal cual</texto>", "sin-funcion"));
            // Flattens the rows into e0, input0, e1, input1 and so on, then appends the json input
            // the plantilla step reads.
            var campos = Enumerable.Range(0, casos.GetLength(0)).SelectMany(i => new object[] { "e" + i, casos[i, 1] }).Concat(new object[] { "json", "{\"a\":\"x\"}" });
            var r = Motor.Ejecutar("locales-encoder", campos.ToArray());
            Completada(r);
            // Every si is read from the last response, so fields set by earlier encoder steps must
            // carry forward to it.
            var ultima = Motor.Ultima(r).Campos;
            for (int i = 0; i < casos.GetLength(0); i++)
                Assert.Equal(casos[i, 2], ultima["s" + i]);
            Assert.Equal("W3hd", Paso(r, "plantilla")["contenido"]);
            // sin-funcion is the last step to set contenido, so its value replaces the plantilla
            // step's in the final fields.
            Assert.Equal("tal cual", ultima["contenido"]);
        }

        [Fact]
        public void TextoSeBuscaDecideSerializaYMaterializa()
        {
            // exigir si requires a match, so 123 goes to numero. exigir evitar requires no match,
            // and nota has no error in it. buscar-no has no exigir, and the rule still completes.
            Motor.Regla("locales-texto",
                P("buscar", "<texto>pedido 123 listo</texto><expresion>\\d+</expresion><exigir>si</exigir><campo-salida>numero</campo-salida>", "buscar-si") +
                P("buscar", "<campo-entrada>nota</campo-entrada><expresion>error</expresion><exigir>evitar</exigir>", "buscar-evitar") +
                P("buscar", "<texto>abc</texto><expresion>z</expresion>", "buscar-no") +
                P("decidir", "<campo-entrada>numero</campo-entrada><campo-salida>tipo</campo-salida><condiciones><letras>^[a-z]+$</letras><cifras>^\\d+$</cifras></condiciones>") +
                P("decidir", "<campo-entrada>nota</campo-entrada><campo-salida>otro</campo-salida><exigir>no</exigir><por-defecto>ninguno</por-defecto><condiciones><x>^\\d+$</x></condiciones>", "decidir-defecto") +
                P("materializar", "<texto>{\"a\": 1, \"b\": [\"x\", \"y\"]}</texto><campo-salida>objeto</campo-salida>", "json") +
                P("materializar", "<campo-entrada>xml</campo-entrada><formato>text/xml</formato><campo-salida>doc</campo-salida>", "xml") +
                P("serializar", "<campo-entrada>objeto</campo-entrada><campo-salida>json-texto</campo-salida>", "a-json") +
                P("serializar", "<campo-entrada>doc</campo-entrada><campo-salida>xml-texto</campo-salida>", "a-xml"));
            var r = Motor.Ejecutar("locales-texto", "nota", "todo bien", "xml", "<r><i>1</i></r>");
            Completada(r);
            Assert.Equal("123", Paso(r, "buscar-si")["numero"]);
            Assert.Equal("cifras", Paso(r, "decidir")["tipo"]);
            Assert.Equal("ninguno", Paso(r, "decidir-defecto")["otro"]);
            Assert.IsType<XmlDocument>(Paso(r, "xml")["doc"]);
            var c = Motor.Ultima(r).Campos;
            // Serializing back gives json without spaces, so the round trip is not byte-equal to
            // the original text.
            Assert.Equal("{\"a\":1,\"b\":[\"x\",\"y\"]}", c["json-texto"]);
            Assert.Equal("<r><i>1</i></r>", c["xml-texto"]);
        }

        [Fact]
        public void BuscarYBuscarArchivoSegunExigir()
        {
            string c = Motor.Temporal();
            File.WriteAllText(Path.Combine(c, "hay.txt"), "");
            // Each case runs its worker followed by a definir-variables step, and each row gives
            // the state the run must end in.
            var casos = new (string obrero, string parametros, EstadoRespuesta estado)[] {
                ("buscar", "<texto>abc</texto><expresion>z</expresion><exigir>si</exigir>", EstadoRespuesta.Error),
                ("buscar", "<texto>abc</texto><expresion>b</expresion><exigir>evitar</exigir>", EstadoRespuesta.Error),
                ("buscar", "<texto>abc</texto><expresion>z</expresion><exigir>quizas</exigir>", EstadoRespuesta.Inoperante),
                ("buscar-archivo", "<ruta>" + c + "/nada.txt</ruta><exigir>si</exigir>", EstadoRespuesta.Error),
                ("buscar-archivo", "<ruta>" + c + "/nada.txt</ruta>", EstadoRespuesta.Inoperante),
                ("buscar-archivo", "<ruta>" + c + "/hay.txt</ruta><exigir>evitar</exigir>", EstadoRespuesta.Error),
                ("buscar-archivo", "<ruta>" + c + "/nada.txt</ruta><exigir>evitar</exigir>", EstadoRespuesta.Completada) };
            for (int i = 0; i < casos.Length; i++)
            {
                Motor.Regla("locales-exigir-" + i, P(casos[i].obrero, casos[i].parametros) + P("definir-variables", "<x>1</x>"));
                var r = Motor.Ejecutar("locales-exigir-" + i);
                Assert.Equal(casos[i].estado, r.Estado);
                // The anexo count shows whether the rule went on: 2 when the first step completed,
                // 1 when it stopped at Error or Inoperante.
                Assert.Equal(casos[i].estado == EstadoRespuesta.Completada ? 2 : 1, r.Anexos.Count);
            }
        }

        [Fact]
        public void ArchivosSeListanBuscanCopianComprimenYBorran()
        {
            // c holds the source files and copia receives copies, so deletes and archives in one
            // folder can be checked against the other.
            string c = Motor.Temporal(), copia = Motor.Temporal();
            foreach (var n in new[] { "a.txt", "b.txt", "c.log" }) File.WriteAllText(Path.Combine(c, n), n);
            Directory.CreateDirectory(Path.Combine(copia, "sub"));
            // sub/d.txt exists before the copies are made, and the borrar step with subdirs must
            // remove it too.
            File.WriteAllText(Path.Combine(copia, "sub", "d.txt"), "d");
            // Shared by two steps that zip the *.zip files in c into c/zips.zip. On the second run
            // zips.zip is both one of the inputs and the target, and the rule must still complete.
            string zips = "<ruta>" + c + "</ruta><filtro>*.zip</filtro><destino>" + c + "/zips.zip</destino>";
            Motor.Regla("locales-disco",
                P("listar-archivos", "<ruta>" + c + "</ruta><filtro>*.txt</filtro>") +
                P("buscar-archivo", "<ruta>" + c + "</ruta><filtro>*.log</filtro><exigir>si</exigir>") +
                P("copiar", "<ruta>" + c + "</ruta><archivo>*.txt</archivo><destino>" + copia + "</destino>") +
                P("copiar", "<archivo>" + c + "/c.log</archivo><destino>" + copia + "/c.log</destino>", "copiar-uno") +
                P("comprimir", "<ruta>" + copia + "</ruta><destino>" + c + "/todo.zip</destino>") +
                P("comprimir", "<ruta>" + copia + "</ruta><destino>" + c + "/lote{{nro-lote}}.zip</destino><lote>2</lote>", "lotes") +
                P("comprimir", zips, "zips") + P("comprimir", zips, "zips-otra-vez") +
                P("borrar", "<ruta>" + copia + "</ruta><archivo>*.txt</archivo><subdirs>si</subdirs>") +
                P("borrar", "<archivo>" + c + "/c.log</archivo>", "borrar-uno"));
            var r = Motor.Ejecutar("locales-disco");
            Completada(r);
            // The listing step is the first anexo, and its own anexos hold one response per
            // matched file. They are sorted before comparing so the assertion does not depend on
            // listing order.
            Assert.Equal(new[] { "a.txt", "b.txt" }, ((IRespuesta)r.Anexos[0]).Anexos.Select(a => a.Campos["archivo"].ToString()).OrderBy(n => n));
            Assert.Equal(c + "/c.log", Paso(r, "buscar-archivo")["archivo"]);
            // destino in the step result is only the file name, not the full path.
            Assert.Equal("todo.zip", Paso(r, "comprimir")["destino"]);
            // Zip entries store their names as plain bytes in their headers, so decoding the
            // archive as ASCII is enough to find a.txt, b.txt and c.log, the names copia held at
            // that point.
            string zip = System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(c, "todo.zip")));
            Assert.True(new[] { "a.txt", "b.txt", "c.log" }.All(zip.Contains));
            var lotes = (IRespuesta)r.Anexos.Cast<IRespuesta>().Single(a => a.Tarea.PasoOrigen.Nombre == "lotes");
            // With lote 2 the files are split into two archives. {{nro-lote}} numbers them 1 and
            // 2, and each batch gets its own anexo.
            Assert.Equal(new[] { "lote1.zip", "lote2.zip" }, lotes.Anexos.Select(a => a.Campos["destino"].ToString()));
            // After borrar with subdirs, only c.log remains at copia's top level. The single-file
            // borrar has removed c/c.log.
            Assert.Equal(new[] { "c.log" }, Directory.GetFiles(copia).Select(Path.GetFileName));
            Assert.False(File.Exists(Path.Combine(c, "c.log")));
            Assert.False(File.Exists(Path.Combine(copia, "sub", "d.txt")));
        }

        [Fact]
        public void MarkdownYProgramaExterno()
        {
            Motor.Regla("locales-md-programa",
                P("markdown", "<campo-entrada>md</campo-entrada><campo-salida>html</campo-salida>") +
                P("ejecutar-programa", "<programa>/usr/bin/printf</programa><parametros>[%s] {{nombre}}</parametros><campo-salida>salida</campo-salida>", "un-argumento") +
                P("ejecutar-programa", "<programa>/bin/sh</programa><parametros>-c \"head -c 200000 /dev/zero 1>&amp;2; echo fin\"</parametros><campo-salida>salida</campo-salida>", "stderr") +
                P("ejecutar-programa", "<programa>/bin/sh</programa><parametros>-c \"echo {{saludo}}; echo aviso 1>&amp;2\"</parametros><campo-salida>salida</campo-salida>"));
            // Running on a task lets Wait bound the whole run at 30 seconds, so a blocked external
            // program fails the test instead of hanging it.
            var t = System.Threading.Tasks.Task.Run(() => Motor.Ejecutar("locales-md-programa", "md", "# Titulo\n\nHola *mundo*", "saludo", "hola", "nombre", "Ana Maria"));
            Assert.True(t.Wait(30000));
            var r = t.Result;
            Completada(r);
            Assert.Equal("<h1>Titulo</h1>\n<p>Hola <em>mundo</em></p>\n", Paso(r, "markdown")["html"]);
            Assert.Equal("[Ana Maria]", Paso(r, "un-argumento")["salida"]);
            Assert.Equal("fin\n", Paso(r, "stderr")["salida"]);
            Assert.Equal("hola\n", Motor.Ultima(r).Campos["salida"]);
        }

        [Fact]
        public void ExtraerCamposDeUnArchivoDeAnchoFijo()
        {
            string c = Motor.Temporal();
            File.WriteAllText(Path.Combine(c, "mapa.xml"),
                "<Definicion><Mappings><PositionMap name=\"factura\">" +
                "<ParamPos line=\"1\" col=\"1\" length=\"5\" param=\"numero\" type=\"TEXT\"/>" +
                "<ParamPos line=\"1\" col=\"7\" length=\"9\" param=\"cliente\"/>" +
                "<ParamPos label=\"NIT\" col=\"5\" length=\"11\" param=\"nit\" type=\"NIT\"/>" +
                "<ParamPos regex=\"\\d{4}-\\d{2}-\\d{2}\" param=\"fecha\" type=\"DATE\"/>" +
                "<ParamPos zone=\"items\" col=\"1\" length=\"2\" param=\"codigo\"/>" +
                "<ParamPos zone=\"items\" col=\"7\" length=\"8\" param=\"valor\" type=\"NUMBER\"/>" +
                "</PositionMap></Mappings><Zones><Zone name=\"items\" begin=\"4\" end-on-blank=\"si\"/></Zones></Definicion>");
            File.WriteAllText(Path.Combine(c, "factura.txt"),
                "F0001 ACME S.A.  \nNIT 900373913-4  \nFecha 2024-05-17\nA1    1.500,50 \nB2    20,00    \n\nfin\n");
            Motor.Regla("locales-extraer",
                P("extraer-campos", "<archivo-definicion>" + c + "/mapa.xml</archivo-definicion><archivo-entrada>" + c + "/factura.txt</archivo-entrada>"));
            var r = Motor.Ejecutar("locales-extraer");
            Completada(r);
            var campos = Motor.Ultima(r).Campos;
            Assert.Equal("F0001", campos["numero"]);
            Assert.Equal("ACME S.A.", campos["cliente"]);
            // Column 5, length 11 on the NIT line gives 900373913-4, and type NIT is expected to
            // drop the part after the hyphen.
            Assert.Equal("900373913", campos["nit"]);
            Assert.Equal("2024-05-17", campos["fecha"]);
            Assert.Equal("2", campos["items-count"]);
            var items = ((System.Collections.IEnumerable)campos["items"]).Cast<System.Collections.Generic.Dictionary<string, object>>().ToList();
            // NUMBER reads dot thousands and comma decimals, so 1.500,50 becomes 1500.50 and 20,00
            // becomes 20.00.
            Assert.Equal(new[] { "A1:1500.50", "B2:20.00" }, items.Select(i => i["codigo"] + ":" + i["valor"]));

            // un valor negativo conserva el signo
            File.WriteAllText(Path.Combine(c, "factura.txt"), "F0002 ACME S.A.  \n\n\nC3    -20,00   \n\n");
            items = ((System.Collections.IEnumerable)Motor.Ultima(Motor.Ejecutar("locales-extraer")).Campos["items"]).Cast<System.Collections.Generic.Dictionary<string, object>>().ToList();
            Assert.Equal("-20.00", items[0]["valor"]);
        }

        /// <summary>
        /// Each row runs one worker with missing or partial parameters and names a fragment the
        /// error text must contain.
        /// </summary>
        [Theory]
        [InlineData("cargar-variables", "", "Falta el parámetro ruta")]
        [InlineData("cargar-config", "", "Falta el parámetro ruta")]
        [InlineData("invocar", "", "Falta el parámetro ruta")]
        [InlineData("guardar-variables", "", "Falta el parámetro ruta")]
        [InlineData("leer-archivo", "", "Falta el parámetro ruta")]
        [InlineData("esperar", "", "Paso fallido")]
        [InlineData("transcoder", "", "Falta el parámetro codificacion-salida")]
        [InlineData("serializar", "", "Falta el parámetro campo-entrada")]
        [InlineData("materializar", "", "Parameter name: contenido")]
        [InlineData("buscar", "<texto>a</texto>", "Falta el parámetro expresion")]
        [InlineData("decidir", "<campo-entrada>a</campo-entrada>", "Falta el parámetro campo-salida")]
        [InlineData("decidir", "<campo-entrada>a</campo-entrada><campo-salida>b</campo-salida>", "No se especificó el campo condiciones")]
        [InlineData("listar-archivos", "", "Falta el parámetro ruta")]
        [InlineData("buscar-archivo", "", "Falta el parámetro ruta")]
        [InlineData("borrar", "", "Falta el parámetro archivo")]
        [InlineData("copiar", "<archivo>x</archivo>", "Falta el parámetro destino")]
        [InlineData("comprimir", "<ruta>/tmp</ruta>", "Falta el parámetro destino")]
        [InlineData("markdown", "", "Falta el parámetro campo-entrada")]
        [InlineData("ejecutar-programa", "", "Paso fallido")]
        [InlineData("extraer-campos", "", "Falta el parámetro archivo-definicion")]
        public void ParametroRequeridoVacioDaError(string obrero, string parametros, string mensaje)
        {
            // The parameter length is part of the rule name, so the two decidir rows register
            // distinct rules.
            string regla = "locales-falta-" + obrero + parametros.Length;
            Motor.Regla(regla, P(obrero, parametros));
            var r = Motor.Ejecutar(regla);
            Assert.Equal(EstadoRespuesta.Error, r.Estado);
            // The message may come in r.Errores or in the last step's error field, so both are
            // concatenated before the Contains check.
            Assert.Contains(mensaje, r.Errores + Motor.Ultima(r).Campos["error"]);
        }
    }
}
