/*
 * Checks how Ejecutivo runs a rule's steps, end to end. Each test writes a rule file with
 * Motor.Regla, runs it with Motor.Ejecutar and inspects the returned response, whose Anexos hold,
 * in order, one response per step that ran, as the tests count them. The cases cover fields
 * carried from step to step, steps skipped after an error, contingencias with and without
 * continuar and recuperar, iteration over annexes, nested secuencias, asynchronous steps, and the
 * history and request logs. Each test uses its own rule name because all rules share the folder
 * Motor.RutaReglas.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Belterel.Tests
{
    /// <summary>
    /// Flujo de pasos de una regla en el Ejecutivo.
    /// </summary>
    public class MotorTests
    {
        /// <summary>
        /// A buscar step that searches b in abc with exigir=evitar; every test that uses it expects
        /// this step to fail.
        /// </summary>
        const string Falla = "<paso nombre=\"falla\" obrero=\"buscar\"><texto>abc</texto><expresion>b</expresion><exigir>evitar</exigir></paso>";

        [Fact]
        public void PasosEncadenadosPasanSusCamposAlSiguiente()
        {
            Motor.Regla("flujo-cadena",
                "<paso nombre=\"uno\" obrero=\"definir-variables\"><a>x{{entrada}}</a></paso>" +
                "<paso nombre=\"dos\" obrero=\"definir-variables\"><b>{{a}}-y</b></paso>");
            // The first step sets a = x1 and the second sets b = x1-y; Motor.Ultima reads the last
            // step's response.
            var r = Motor.Ejecutar("flujo-cadena", "entrada", "1");
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            Assert.Equal("x1-y", Motor.Ultima(r).Campos["b"]);
            Assert.Equal(2, r.Anexos.Count);
        }

        [Fact]
        public void UnErrorSaltaLosPasosYCorreLaContingencia()
        {
            Motor.Regla("flujo-contingencia", Falla +
                "<paso nombre=\"nunca\" obrero=\"definir-variables\"><n>1</n></paso>" +
                "<contingencia nombre=\"aviso\" obrero=\"definir-variables\"><aviso>fallo</aviso></contingencia>" +
                "<paso nombre=\"tampoco\" obrero=\"definir-variables\"><t>1</t></paso>");
            // After falla, both nunca and tampoco are skipped, even though tampoco comes after the
            // contingencia; aviso still runs, and the rule keeps the Error state.
            var r = Motor.Ejecutar("flujo-contingencia");
            Assert.Equal(EstadoRespuesta.Error, r.Estado);
            Assert.Equal(new[] { "falla", "aviso" }, r.Anexos.Select(a => ((IRespuesta)a).Tarea.PasoOrigen.Nombre));
            Assert.Equal("fallo", Motor.Ultima(r).Campos["aviso"]);
        }

        [Fact]
        public void ContingenciaQueContinuaYRecuperaSigueElFlujo()
        {
            Motor.Regla("flujo-recupera", Falla +
                "<contingencia nombre=\"arreglo\" obrero=\"definir-variables\" continuar=\"si\" recuperar=\"si\"><arreglo>si</arreglo></contingencia>" +
                "<paso nombre=\"despues\" obrero=\"definir-variables\"><d>{{arreglo}}</d></paso>");
            // With continuar and recuperar together, despues runs after the contingencia, sees its
            // arreglo field and clears the Error, so the annexes are falla, arreglo and despues.
            var r = Motor.Ejecutar("flujo-recupera");
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            Assert.Equal("si", Motor.Ultima(r).Campos["d"]);
            Assert.Equal(3, r.Anexos.Count);
        }

        [Fact]
        public void ContingenciaSinRecuperarDejaElErrorYNoCorreTrasExito()
        {
            Motor.Regla("flujo-sin-recuperar",
                "<contingencia nombre=\"temprana\" obrero=\"definir-variables\"><x>1</x></contingencia>" + Falla +
                "<contingencia nombre=\"sigue\" obrero=\"definir-variables\" continuar=\"si\"><x>2</x></contingencia>" +
                "<paso nombre=\"despues\" obrero=\"definir-variables\"><d>1</d></paso>");
            // temprana sits before the failure and does not run. sigue runs, but with continuar
            // and no recuperar, despues is still skipped and the state stays Error.
            var r = Motor.Ejecutar("flujo-sin-recuperar");
            Assert.Equal(EstadoRespuesta.Error, r.Estado);
            Assert.Equal(new[] { "falla", "sigue" }, r.Anexos.Select(a => ((IRespuesta)a).Tarea.PasoOrigen.Nombre));

            // Sin error ningún paso aplica: no es un fallo, tampoco por Procesar.
            Motor.Regla("flujo-solo-contingencia", "<contingencia nombre=\"c\" obrero=\"definir-variables\"><x>1</x></contingencia>");
            Assert.Equal(EstadoRespuesta.Pendiente, Motor.Ejecutar("flujo-solo-contingencia").Estado);
            var p = new Ejecutivo(Motor.RutaReglas, "^flujo-solo-contingencia$").Procesar(new Documento(null, "regla", "flujo-solo-contingencia"));
            Assert.Equal(EstadoRespuesta.Pendiente, p.Estado);
            Assert.Empty(p.Anexos);
        }

        [Fact]
        public void IterarAtiendeCadaAnexoConSusCampos()
        {
            string carpeta = Motor.Temporal();
            File.WriteAllText(Path.Combine(carpeta, "a.txt"), "1");
            File.WriteAllText(Path.Combine(carpeta, "b.txt"), "2");
            Motor.Regla("flujo-iterar",
                "<paso nombre=\"listar\" obrero=\"listar-archivos\"><ruta>" + carpeta + "</ruta><filtro>*.txt</filtro></paso>" +
                "<paso nombre=\"cada\" obrero=\"definir-variables\" iterar=\"si\"><visto>{{__iter}}</visto></paso>");
            // listar-archivos gives one annex per .txt file, and the iterar step runs once per
            // annex; the values checked are the files' contents, 1 and 2, in that order.
            var r = Motor.Ejecutar("flujo-iterar");
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            var cada = Motor.Ultima(r);
            Assert.Equal(new[] { "1", "2" }, cada.Anexos.Select(a => a.Campos["visto"].ToString()));
        }

        [Fact]
        public void SecuenciaAnidadaCorreSusPasos()
        {
            Motor.Regla("flujo-secuencia",
                "<paso nombre=\"antes\" obrero=\"definir-variables\"><a>1</a></paso>" +
                "<secuencia nombre=\"sub\"><paso nombre=\"s1\" obrero=\"definir-variables\"><b>{{a}}2</b></paso>" +
                "<paso nombre=\"s2\" obrero=\"definir-variables\"><c>{{b}}3</c></paso></secuencia>" +
                "<paso nombre=\"despues\" obrero=\"definir-variables\"><d>{{c}}4</d></paso>");
            // Fields flow into and out of the nested secuencia: a=1, b=12, c=123, and then despues
            // reads c to give d=1234.
            var r = Motor.Ejecutar("flujo-secuencia");
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            Assert.Equal("1234", Motor.Ultima(r).Campos["d"]);
        }

        [Fact]
        public void PasoAsincronoDevuelveAidYCorreAparte()
        {
            string carpeta = Motor.Temporal();
            Motor.Regla("flujo-asincrono",
                "<paso nombre=\"antes\" obrero=\"definir-variables\"><mensaje>hecho</mensaje></paso>" +
                "<paso nombre=\"lento\" obrero=\"guardar-archivo\" asincrono=\"si\"><ruta>" + carpeta + "/{{aid}}.txt</ruta><campo>mensaje</campo></paso>");
            var r = Motor.Ejecutar("flujo-asincrono");
            // The aid field comes back in the immediate response while lento runs apart, so the
            // file name is known before the file exists.
            string archivo = Path.Combine(carpeta, r.Campos["aid"] + ".txt");
            // Polls for about 5 s at most. The extra 200 ms lets the write finish before the
            // content is read.
            for (int i = 0; i < 50 && !File.Exists(archivo); i++) Thread.Sleep(100);
            Thread.Sleep(200);
            Assert.Equal("hecho", File.ReadAllText(archivo));
        }

        [Fact]
        public void HistoriaYLogDeLaSolicitudSeEscriben()
        {
            Motor.Regla("flujo-historia", "<paso nombre=\"callado\" obrero=\"definir-variables\" silencioso=\"si\"><secreto>zz{{clave}}</secreto></paso>",
                contrato: "<entradas>clave</entradas>");
            // The contract lists clave as an input, and the history line is expected to carry it
            // as clave=k42 along with the final state.
            var r = Motor.Ejecutar("flujo-historia", "clave", "k42");
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            // Logs are read from the log folder under the current directory, in a subfolder named
            // for today's date.
            string dia = Path.Combine(Path.GetFullPath("log"), DateTime.Now.ToString("yyyyMMdd"));
            Assert.Contains(File.ReadAllLines(Path.Combine(dia, "historia.log")), l => l.Contains("clave=k42") && l.Contains("Completada"));
            // The request log's name holds the rule name and the seed value. silencioso=si keeps
            // the step's zzk42 value out of that log.
            string solicitud = Directory.GetFiles(dia, "flujo-historia*k42*.log").Single();
            Assert.DoesNotContain("zzk42", File.ReadAllText(solicitud));
        }
    }
}
