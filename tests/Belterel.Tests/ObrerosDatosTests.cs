/*
 * Runs the database and spreadsheet workers end to end against a local MariaDB and temporary
 * files. A static Lazy seeds the schema once per test process, and every test constructor reads
 * it, so no test runs before the tables exist. Each check goes through Paso, which registers a
 * one-step rule and runs it. The tests reuse rule names with new step bodies and rely on each
 * Regla call setting what the next run executes. Results come from the response Motor.Ultima
 * returns: a single-row select puts its values on that response's Campos, and a multi-row select
 * puts one response per row in Anexos.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Belterel.Tests
{
    /// <summary>
    /// Obreros de bases de datos y Excel: mysql, conexion-odbc, oracle* (contra MariaDB por el sustituto de Oracle),
    /// sql-server, conexion-oledb, leer-excel y guardar-excel. MariaDB es el que arranca .ci/run en 127.0.0.1:18706.
    /// </summary>
    public class ObrerosDatosTests
    {
        /// <summary>
        /// The MySqlConnection in Preparar and every mysql and oracle step below use this string,
        /// so both kinds of worker see the same seeded tables.
        /// </summary>
        const string Cs = "Server=127.0.0.1;Port=18706;Database=belterel;User Id=belterel;Password=belterel;";
        /// <summary>
        /// ODBC form of the same server and credentials; it needs a driver registered under the
        /// name in braces, and the ODBC test passes it both inside odbc and inside cs.
        /// </summary>
        const string Odbc = "Driver={MariaDB Unicode};Server=127.0.0.1;Port=18706;Database=belterel;User=belterel;Password=belterel;";
        /// <summary>
        /// Lazy in its default thread-safe mode runs Preparar at most once per process, even if
        /// tests start in parallel; if Preparar throws, the exception is cached and rethrown to
        /// every later test.
        /// </summary>
        static readonly Lazy<bool> preparada = new Lazy<bool>(Preparar);

        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test; reading Value
        /// triggers the one-time setup and fails the test unless setup returned true.
        /// </summary>
        public ObrerosDatosTests() { Assert.True(preparada.Value); }

        /// <summary>
        /// datos_clientes is dropped and recreated on each run, so its three rows, the zero visitas
        /// and the first name padded with two trailing spaces are always fresh. datos_notas and
        /// datos_archivos are only created when missing, so their rows survive between runs; the
        /// tests that use them filter by GUID-derived marks to skip old rows.
        /// </summary>
        static bool Preparar()
        {
            using (var conn = new MySqlConnection(Cs))
            {
                conn.Open();
                // The procedure is dropped and recreated so the current body replaces any earlier
                // one; it sets its OUT count and then returns a result set, which lets the
                // oracle-sp test check salidas and anexos in one call.
                foreach (string sql in new[] {
                    "DROP TABLE IF EXISTS datos_clientes",
                    "CREATE TABLE datos_clientes (id INT PRIMARY KEY, nombre VARCHAR(50), ciudad VARCHAR(50), visitas INT)",
                    "INSERT INTO datos_clientes VALUES (1, 'Ana  ', 'Cali', 0), (2, 'Luis', 'Cali', 0), (3, 'Marta', 'Pasto', 0)",
                    "CREATE TABLE IF NOT EXISTS datos_notas (id INT AUTO_INCREMENT PRIMARY KEY, texto VARCHAR(50))",
                    "CREATE TABLE IF NOT EXISTS datos_archivos (nombre VARCHAR(80), datos LONGBLOB, texto LONGTEXT, fecha DATETIME DEFAULT NOW())",
                    "DROP PROCEDURE IF EXISTS datos_contar",
                    "CREATE PROCEDURE datos_contar(IN p_ciudad VARCHAR(50), OUT p_total INT) BEGIN " +
                    "SELECT COUNT(*) INTO p_total FROM datos_clientes WHERE ciudad = p_ciudad; " +
                    "SELECT id, nombre FROM datos_clientes WHERE ciudad = p_ciudad ORDER BY id; END" })
                    new MySqlCommand(sql, conn).ExecuteNonQuery();
            }
            return true;
        }

        /// <summary>
        /// Puts parametros in a single step named p with the given obrero, registers it as rule
        /// regla and runs it with campos, which are alternating field name and value pairs. obrero
        /// goes into the attribute unescaped, so it must not contain a quote; parametros is raw
        /// XML, so an ampersand or angle bracket in it must be escaped.
        /// </summary>
        static IRespuesta Paso(string regla, string obrero, string parametros, params object[] campos)
        {
            Motor.Regla(regla, "<paso nombre=\"p\" obrero=\"" + obrero + "\">" + parametros + "</paso>");
            return Motor.Ultima(Motor.Ejecutar(regla, campos));
        }

        /// <summary>
        /// Reads one field from each attached response, in order, as text; an anexo without the
        /// field throws KeyNotFoundException, and no anexos gives an empty array.
        /// </summary>
        static string[] Columna(IRespuesta r, string campo) => r.Anexos.Select(a => a.Campos[campo].ToString()).ToArray();

        [Fact]
        public void MysqlSeleccionUnAnexoPorFilaUnaFilaSolaYNormalizar()
        {
            // The placeholder sits inside quotes in the SQL; each run fills it from its ciudad
            // field.
            string sql = "<cs>" + Cs + "</cs><sql>SELECT id, nombre FROM datos_clientes WHERE ciudad = '{{ciudad}}' ORDER BY id</sql>";
            // Cali matches two rows, so each row becomes its own anexo, and the padded first name
            // comes back with its trailing spaces.
            var r = Paso("datos-mysql", "mysql", sql, "ciudad", "Cali");
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            Assert.Equal(new[] { "Ana  ", "Luis" }, Columna(r, "nombre"));

            // Pasto matches one row, whose columns land directly on the response's Campos, with no
            // anexos.
            r = Paso("datos-mysql", "mysql", sql, "ciudad", "Pasto");
            Assert.Equal("Marta", r.Campos["nombre"]);
            Assert.Empty(r.Anexos);

            // With no match the mysql worker still completes; the oracle worker instead reports
            // Inoperante on an empty select unless told otherwise.
            r = Paso("datos-mysql", "mysql", sql, "ciudad", "Lima");
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            Assert.Empty(r.Anexos);

            // With normalizar and campo-salida the rows come back as one list of dictionaries
            // under clientes instead of anexos; the ids are boxed ints, so the expected values are
            // ints and not strings.
            r = Paso("datos-mysql-normal", "mysql", sql + "<normalizar>si</normalizar><campo-salida>clientes</campo-salida>", "ciudad", "Cali");
            var lista = (List<Dictionary<string, object>>)r.Campos["clientes"];
            Assert.Equal(new object[] { 1, 2 }, lista.Select(d => d["id"]));
            // An empty result still creates the field, as an empty list.
            r = Paso("datos-mysql-normal", "mysql", sql + "<normalizar>si</normalizar><campo-salida>clientes</campo-salida>", "ciudad", "Lima");
            Assert.Empty((List<Dictionary<string, object>>)r.Campos["clientes"]);
        }

        [Fact]
        public void MysqlInsertaYConsultaDesdeArchivoConCampoParametros()
        {
            // Ten hex characters of a new GUID tag this run's rows, because datos_notas keeps rows
            // from earlier runs.
            string marca = Guid.NewGuid().ToString("N").Substring(0, 10);
            // The same placeholder used twice inserts two identical rows; seleccion no runs the
            // statement without reading rows back.
            var r = Paso("datos-mysql-insertar", "mysql", "<cs>" + Cs + "</cs><sql>INSERT INTO datos_notas (texto) VALUES ('{{t}}'), ('{{t}}')</sql><seleccion>no</seleccion>", "t", marca);
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);

            string archivo = Path.Combine(Motor.Temporal(), "consulta.sql");
            // The query file spans several lines and uses a placeholder named texto, which no run
            // field supplies directly.
            File.WriteAllText(archivo, "SELECT id, texto\nFROM datos_notas\nWHERE texto = '{{texto}}'");
            // campo-parametros points at filtro, a dictionary whose keys fill the file's
            // placeholders, so texto takes the mark and both inserted rows match.
            r = Paso("datos-mysql-archivo", "mysql", "<cs>" + Cs + "</cs><archivo-consulta>" + archivo + "</archivo-consulta><campo-parametros>filtro</campo-parametros>",
                "filtro", new Dictionary<string, object> { { "texto", marca } });
            Assert.Equal(new[] { marca, marca }, Columna(r, "texto"));

            // los valores llegan a la base como parámetros, tal como vienen
            string nota = "O'Brien & C:\\notas\\" + marca.Substring(0, 4);
            // The note mixes an apostrophe, an ampersand and backslashes; both rows coming back
            // unchanged shows that none of these acted as SQL quoting or escapes.
            Paso("datos-mysql-insertar", "mysql", "<cs>" + Cs + "</cs><sql>INSERT INTO datos_notas (texto) VALUES ('{{t}}'), ('{{t}}')</sql><seleccion>no</seleccion>", "t", nota);
            r = Paso("datos-mysql-archivo", "mysql", "<cs>" + Cs + "</cs><archivo-consulta>" + archivo + "</archivo-consulta><campo-parametros>filtro</campo-parametros>",
                "filtro", new Dictionary<string, object> { { "texto", nota } });
            Assert.Equal(new[] { nota, nota }, Columna(r, "texto"));

            // la consulta llega tal como está escrita: saltos de línea y tabuladores de un literal no cambian
            File.WriteAllText(archivo, "-- eco\r\nSELECT 'a\r\n\tb' AS eco");
            // The file starts with a line comment and uses CRLF line ends; the select returns one
            // row, so eco is read straight from Campos.
            Assert.Equal("a\r\n\tb", Paso("datos-mysql-archivo", "mysql", "<cs>" + Cs + "</cs><archivo-consulta>" + archivo + "</archivo-consulta>").Campos["eco"]);
        }

        [Fact]
        public void MysqlErroresDejanElMensaje()
        {
            // The server's message is kept in the error field; MariaDB's wording for a missing
            // table contains the checked phrase.
            var r = Paso("datos-mysql-error", "mysql", "<cs>" + Cs + "</cs><sql>SELECT * FROM datos_no_existe</sql>");
            Assert.Equal(EstadoRespuesta.Error, r.Estado);
            Assert.Contains("doesn't exist", r.Campos["error"].ToString());

            // Nothing listens on this port, and the three-second timeout bounds the failed
            // connect; only a non-empty message is required, since its wording comes from the
            // client library.
            r = Paso("datos-mysql-error", "mysql", "<cs>Server=127.0.0.1;Port=18799;User Id=x;Password=y;Connection Timeout=3</cs><sql>SELECT 1</sql>");
            Assert.Equal(EstadoRespuesta.Error, r.Estado);
            Assert.NotEqual("", r.Campos["error"]);
        }

        [Fact]
        public void OdbcSeleccionaLimpiaActualizaYExigeCadena()
        {
            // Placeholders are not used here; the city is written into the SQL itself.
            string sql = "<odbc>" + Odbc + "</odbc><sql>SELECT id, nombre FROM datos_clientes WHERE ciudad = 'Cali' ORDER BY id</sql>";
            var r = Paso("datos-odbc", "conexion-odbc", sql);
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            Assert.Equal(new[] { "Ana  ", "Luis" }, Columna(r, "nombre"));
            // limpiar trims the padded first name, while the second name is already bare and stays
            // as is.
            r = Paso("datos-odbc", "conexion-odbc", sql + "<limpiar>si</limpiar>");
            Assert.Equal(new[] { "Ana", "Luis" }, Columna(r, "nombre"));

            // cs is accepted in place of odbc; the id placeholder sits unquoted and the value is
            // passed as the text 3.
            r = Paso("datos-odbc", "conexion-odbc", "<cs>" + Odbc + "</cs><sql>SELECT nombre FROM datos_clientes WHERE id = {{id}}</sql>", "id", "3");
            Assert.Equal("Marta", r.Campos["nombre"]);
            // un comentario de línea deja el resto de la consulta; el valor llega como parámetro
            r = Paso("datos-odbc-eco", "conexion-odbc", "<cs>" + Odbc + "</cs><sql>-- eco\nSELECT '{{t}}' AS eco, 'a&#13;\n\tb' AS literal</sql>", "t", "O'Brien C:\\");
            // The character reference &#13; becomes a real carriage return when the step XML is
            // parsed, so the literal reads back as CR, LF, tab.
            Assert.Equal("O'Brien C:\\", r.Campos["eco"]);
            Assert.Equal("a\r\n\tb", r.Campos["literal"]);

            // With seleccion no the worker puts the affected row count in sqlResult; Cali has
            // exactly two seeded rows and visitas + 1 always changes them, so the count is 2 on
            // every run.
            r = Paso("datos-odbc-cambio", "conexion-odbc", "<odbc>" + Odbc + "</odbc><sql>UPDATE datos_clientes SET visitas = visitas + 1 WHERE ciudad = 'Cali'</sql><seleccion>no</seleccion>");
            Assert.Equal(2, r.Campos["sqlResult"]);

            // Neither cs nor odbc is given, and the expected message names only cs.
            r = Paso("datos-odbc-sin-cs", "conexion-odbc", "<sql>SELECT 1</sql>");
            Assert.Equal(EstadoRespuesta.Error, r.Estado);
            Assert.Equal("Falta el parámetro cs", r.Campos["error"]);
        }

        [Fact]
        public void OracleBlobGuardaYOracleConsultaDevuelveBase64NombreYFecha()
        {
            // A fresh name per run, because datos_archivos keeps old rows; the .bin suffix is what
            // __extension later reports.
            string nombre = Guid.NewGuid().ToString("N").Substring(0, 8) + ".bin";
            // The :1 marker is bound to the contenido field; bytes are stored as given, so the
            // bytes 1, 2 and 250 read back as base64 AQL6.
            var r = Paso("datos-oracle-blob", "oracle-blob", "<cs>" + Cs + "</cs><sql>INSERT INTO datos_archivos (nombre, datos) VALUES ('{{nombre}}', :1)</sql>",
                "nombre", nombre, "contenido", new byte[] { 1, 2, 250 });
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            // A second row under the same name, this time from a string rather than bytes, so the
            // select below returns two anexos.
            Paso("datos-oracle-blob", "oracle-blob", "<cs>" + Cs + "</cs><sql>INSERT INTO datos_archivos (nombre, datos) VALUES ('{{nombre}}', :1)</sql>",
                "nombre", nombre, "contenido", "ab");

            // archivo, nombrearchivo and fecha name the columns the worker turns into __archivo as
            // base64, __extension from the file name, and __fecha.
            string consulta = "<cs>" + Cs + "</cs><sql>SELECT nombre, datos, fecha FROM datos_archivos WHERE nombre = '{{nombre}}'</sql><archivo>datos</archivo><nombrearchivo>nombre</nombrearchivo><fecha>fecha</fecha>";
            r = Paso("datos-oracle", "oracle", consulta, "nombre", nombre);
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            // una cadena se guarda con sus bytes UTF-16, como lo hace OracleBlob.GetBytes
            Assert.Equal(new[] { "AQL6", "YQBiAA==" }, Columna(r, "__archivo"));
            Assert.Equal(new[] { ".bin", ".bin" }, Columna(r, "__extension"));
            // fecha comes from the column's NOW() default, since neither insert sets it.
            Assert.IsType<DateTime>(r.Anexos[0].Campos["__fecha"]);
            // el marcador :1 antes de un campo de la solicitud
            Paso("datos-oracle-blob", "oracle-blob", "<cs>" + Cs + "</cs><sql>UPDATE datos_archivos SET datos = :1 WHERE nombre = '{{nombre}}'</sql>",
                "nombre", nombre, "contenido", new byte[] { 7 });
            // The update matched both rows sharing the name, so both now read back as the single
            // byte 7, base64 Bw==.
            Assert.Equal(new[] { "Bw==", "Bw==" }, Columna(Paso("datos-oracle", "oracle", consulta, "nombre", nombre), "__archivo"));

            // seleccion NO in capitals works like no; the delete completes with no anexos and
            // removes this run's rows.
            r = Paso("datos-oracle-cambio", "oracle", "<cs>" + Cs + "</cs><sql>DELETE FROM datos_archivos WHERE nombre = '{{nombre}}'</sql><seleccion>NO</seleccion>", "nombre", nombre);
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            Assert.Empty(r.Anexos);
        }

        [Fact]
        public void OracleVaciaAdvierteOFallaYErroresDeParametros()
        {
            string sql = "<cs>" + Cs + "</cs><sql>SELECT nombre FROM datos_archivos WHERE nombre = 'ninguno'</sql>";
            // An empty select makes the oracle worker report Inoperante by default.
            Assert.Equal(EstadoRespuesta.Inoperante, Paso("datos-oracle-vacia", "oracle", sql).Estado);
            // abortar-vacia no turns the empty case into a plain completion.
            Assert.Equal(EstadoRespuesta.Completada, Paso("datos-oracle-vacia", "oracle", sql + "<abortar-vacia>no</abortar-vacia>").Estado);
            // error-vacia si turns the empty case into an error instead.
            Assert.Equal(EstadoRespuesta.Error, Paso("datos-oracle-vacia", "oracle", sql + "<error-vacia>si</error-vacia>").Estado);
            // A statement run with seleccion NO that matches nothing is not treated as an empty
            // select and completes.
            Assert.Equal(EstadoRespuesta.Completada, Paso("datos-oracle-nada", "oracle", "<cs>" + Cs + "</cs><sql>DELETE FROM datos_archivos WHERE nombre = 'ninguno'</sql><seleccion>NO</seleccion>").Estado);

            // A missing cs, a missing sql and a server-side error each end in Error rather than
            // escaping Ejecutar as an exception.
            Assert.Equal(EstadoRespuesta.Error, Paso("datos-oracle-sin-cs", "oracle", "<sql>SELECT 1</sql>").Estado);
            Assert.Equal(EstadoRespuesta.Error, Paso("datos-blob-sin-sql", "oracle-blob", "<cs>" + Cs + "</cs>", "contenido", "x").Estado);
            Assert.Equal(EstadoRespuesta.Error, Paso("datos-oracle-mal", "oracle", "<cs>" + Cs + "</cs><sql>SELECT * FROM datos_no_existe</sql>").Estado);
        }

        [Fact]
        public void OracleClobGuardaTextoYExigeSql()
        {
            string nombre = Guid.NewGuid().ToString("N").Substring(0, 8) + ".txt";
            // campo-entrada makes nota the value for :1 in place of contenido; the accented and ñ
            // letters check that non-ASCII text survives the LONGTEXT column.
            var r = Paso("datos-oracle-clob", "oracle-clob", "<cs>" + Cs + "</cs><sql>INSERT INTO datos_archivos (nombre, texto) VALUES ('{{nombre}}', :1)</sql><campo-entrada>nota</campo-entrada>",
                "nombre", nombre, "nota", "Código: ñandú");
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            // The select returns one row, so texto is read from Campos.
            r = Paso("datos-oracle-texto", "oracle", "<cs>" + Cs + "</cs><sql>SELECT texto FROM datos_archivos WHERE nombre = '{{nombre}}'</sql>", "nombre", nombre);
            Assert.Equal("Código: ñandú", r.Campos["texto"]);
            // A name with an apostrophe and a backslash has to round-trip through the nombre
            // placeholder in both the insert and the select.
            string otro = "O'Brien\\" + nombre;
            Paso("datos-oracle-clob", "oracle-clob", "<cs>" + Cs + "</cs><sql>INSERT INTO datos_archivos (nombre, texto) VALUES ('{{nombre}}', :1)</sql><campo-entrada>nota</campo-entrada>",
                "nombre", otro, "nota", "x");
            r = Paso("datos-oracle-texto", "oracle", "<cs>" + Cs + "</cs><sql>SELECT nombre FROM datos_archivos WHERE nombre = '{{nombre}}'</sql>", "nombre", otro);
            Assert.Equal(otro, r.Campos["nombre"]);

            // Without a sql element the step fails, even though a contenido value is present.
            r = Paso("datos-clob-sin-sql", "oracle-clob", "<cs>" + Cs + "</cs>", "contenido", "x");
            Assert.Equal(EstadoRespuesta.Error, r.Estado);
        }

        [Fact]
        public void OracleSPDevuelveSalidasYRegistros()
        {
            // The children of parametros are named after the procedure's IN parameters and filled
            // from the template; salidas lists the OUT parameters to copy into Campos.
            string pasos = "<cs>" + Cs + "</cs><procedimiento>datos_contar</procedimiento><parametros><p_ciudad>{{ciudad}}</p_ciudad></parametros><salidas>p_total</salidas>";
            var r = Paso("datos-oracle-sp", "oracle-sp", pasos, "ciudad", "Cali");
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            // Cali has two rows, so p_total is 2; it is compared as text because its boxed type is
            // not pinned. The rows of the procedure's result set become anexos with ids 1 and 2.
            Assert.Equal("2", r.Campos["p_total"].ToString());
            Assert.Equal(new[] { "1", "2" }, Columna(r, "id"));

            // Lima matches nothing, so the OUT value is 0 and the empty result set yields no
            // anexos.
            r = Paso("datos-oracle-sp", "oracle-sp", pasos, "ciudad", "Lima");
            Assert.Equal("0", r.Campos["p_total"].ToString());
            Assert.Empty(r.Anexos);

            // For an unknown procedure only the presence of the server's error text is checked.
            r = Paso("datos-oracle-sp-mal", "oracle-sp", "<cs>" + Cs + "</cs><procedimiento>datos_no_existe</procedimiento>");
            Assert.Equal(EstadoRespuesta.Error, r.Estado);
            Assert.NotEqual("", r.Campos["error"]);
        }

        [Fact]
        public void SqlServerInalcanzableRespondeError()
        {
            // Nothing listens on this port; Connect Timeout=3 keeps the failing connection short.
            string cs = "<cs>Server=127.0.0.1,18709;User Id=sa;Password=x;Connect Timeout=3</cs><sql>SELECT 1</sql>";
            var r = Paso("datos-sqlserver", "sql-server", cs);
            Assert.Equal(EstadoRespuesta.Error, r.Estado);
            Assert.NotEqual("", r.Campos["error"]);
            // The path for statements that return no rows fails the same way.
            Assert.Equal(EstadoRespuesta.Error, Paso("datos-sqlserver-no", "sql-server", cs + "<seleccion>no</seleccion>").Estado);
            // A missing sql is an error even when a cs is given.
            Assert.Equal(EstadoRespuesta.Error, Paso("datos-sqlserver-sin-sql", "sql-server", "<cs>x</cs>").Estado);
        }

        [Fact]
        public void OleDbRespondeErrorEnMono()
        {
            // Only the word OleDb in the error text is checked, not what caused the failure.
            var r = Paso("datos-oledb", "conexion-oledb", "<cs>Provider=SQLOLEDB;Data Source=127.0.0.1</cs><sql>SELECT 1</sql>");
            Assert.Equal(EstadoRespuesta.Error, r.Estado);
            Assert.Contains("OleDb", r.Campos["error"].ToString());
        }

        [Fact]
        public void GuardarExcelYLeerExcelDanLasFilasDeVuelta()
        {
            // Both workbooks are written to a temporary folder.
            string carpeta = Motor.Temporal(), libro = Path.Combine(carpeta, "clientes.xlsx");
            // Builds "1 AS c1" through "28 AS c28"; 28 columns run past Z into AA and AB, so the
            // checks on c27 and c28 cover two-letter column names.
            string columnas = string.Join(", ", Enumerable.Range(1, 28).Select(i => i + " AS c" + i));
            // One rule with three steps: the select with normalizar, a save to sheet Datos, and a
            // read of that sheet. UNION ALL produces two identical rows.
            Motor.Regla("datos-excel",
                "<paso nombre=\"q\" obrero=\"mysql\"><cs>" + Cs + "</cs><sql>SELECT " + columnas + " UNION ALL SELECT " + columnas + "</sql><normalizar>si</normalizar></paso>" +
                "<paso nombre=\"g\" obrero=\"guardar-excel\"><archivo>" + libro + "</archivo><hoja>Datos</hoja></paso>" +
                "<paso nombre=\"l\" obrero=\"leer-excel\"><archivo>" + libro + "</archivo><hoja>Datos</hoja></paso>");
            var r = Motor.Ejecutar("datos-excel");
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            // leer-excel returns the rows as a JSON array in contenido; each header becomes a key
            // with a leading underscore, and cell values come back as strings.
            var filas = JArray.Parse(Motor.Ultima(r).Campos["contenido"].ToString());
            Assert.Equal(2, filas.Count);
            Assert.Equal(28, ((JObject)filas[1]).Count);
            Assert.Equal("27", (string)filas[1]["_c27"]);
            Assert.Equal("28", (string)filas[1]["_c28"]);

            // un arreglo JSON (como el de leer-excel) en otra hoja del mismo libro; el texto queda texto
            r = Paso("datos-guardar-json", "guardar-excel", "<archivo>" + libro + "</archivo><hoja>Notas</hoja><campo-entrada>json</campo-entrada>",
                "json", "[{\"nombre\":\"Ana\",\"nota\":\"05\"},{\"nombre\":\"Luis\"}]");
            // A second sheet in the same workbook, built from a JSON string whose second object
            // has no nota.
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            r = Paso("datos-leer-notas", "leer-excel", "<archivo>" + libro + "</archivo><hoja>Notas</hoja><campo-salida>notas</campo-salida>");
            var notas = JArray.Parse(r.Campos["notas"].ToString());
            // "05" stays text instead of becoming the number 5, and the missing nota reads back as
            // an empty string.
            Assert.Equal(new[] { "Ana", "Luis" }, notas.Select(n => (string)n["_nombre"]));
            Assert.Equal(new[] { "05", "" }, notas.Select(n => (string)n["_nota"]));
            // Reading Datos again still gives two rows, so adding Notas left the first sheet
            // intact.
            r = Paso("datos-leer-notas", "leer-excel", "<archivo>" + libro + "</archivo><hoja>Datos</hoja>");
            Assert.Equal(2, JArray.Parse(r.Campos["contenido"].ToString()).Count);

            // una celda en blanco en el encabezado no corre las columnas que siguen
            string hueco = Path.Combine(carpeta, "hueco.xlsx");
            // Written directly with ClosedXML to get a header with B1 blank and a data row with B2
            // blank.
            using (var wb = new ClosedXML.Excel.XLWorkbook())
            {
                var ws = wb.Worksheets.Add("Hueco");
                ws.Cell(1, 1).Value = "Nombre"; ws.Cell(1, 3).Value = "Edad"; ws.Cell(1, 4).Value = "Ciudad";
                ws.Cell(2, 1).Value = "Ana"; ws.Cell(2, 3).Value = "30"; ws.Cell(2, 4).Value = "Cali";
                wb.SaveAs(hueco);
            }
            // With no hoja given, the workbook's only sheet is read; only its first row is
            // checked.
            var fila = (JObject)JArray.Parse(Paso("datos-leer-hueco", "leer-excel", "<archivo>" + hueco + "</archivo>").Campos["contenido"].ToString())[0];
            // Each value stays under its own header: Edad comes from column C and Ciudad from
            // column D, not shifted into the blank B.
            Assert.Equal(new[] { "Ana", "30", "Cali" }, new[] { (string)fila["_Nombre"], (string)fila["_Edad"], (string)fila["_Ciudad"] });
        }

        [Fact]
        public void ExcelErrores()
        {
            // Path of a workbook that none of these steps manages to create.
            string libro = Path.Combine(Motor.Temporal(), "x.xlsx");
            // campo-entrada names a field the run never supplies, so the save fails and leaves no
            // file behind.
            Assert.Equal(EstadoRespuesta.Error, Paso("datos-guardar-nada", "guardar-excel", "<archivo>" + libro + "</archivo><campo-entrada>nada</campo-entrada>").Estado);
            Assert.False(File.Exists(libro));
            // An empty JSON array with no archivo still fails for lack of a path.
            Assert.Equal(EstadoRespuesta.Error, Paso("datos-guardar-sin-archivo", "guardar-excel", "<campo-entrada>json</campo-entrada>", "json", "[]").Estado);
            // Reading a workbook that was never written is an error.
            Assert.Equal(EstadoRespuesta.Error, Paso("datos-leer-sin-libro", "leer-excel", "<archivo>" + libro + "</archivo>").Estado);
        }
    }
}
