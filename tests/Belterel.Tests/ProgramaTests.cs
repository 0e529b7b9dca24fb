/*
 * Starts the built program under mono as a separate process and talks to it over HTTP, the way a
 * user runs it. Iniciar launches the executable from the repository build output with standard
 * input and output redirected. Esperar polls a URL until the listener answers. Each test ends by
 * closing standard input or sending SIGTERM, then checks that the process exits within the allowed
 * time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using Xunit;

namespace Belterel.Tests
{
    /// <summary>
    /// El programa iniciado como lo inicia un usuario, con la regla de ejemplo, atendiendo por HTTP.
    /// </summary>
    public class ProgramaTests
    {
        /// <summary>
        /// Walks five levels up from the test output folder to reach the repository root, so it
        /// depends on the test binaries staying at that depth.
        /// </summary>
        static string Raiz => Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));

        static Process Iniciar(string carpeta = null)
        {
            // Without a folder, the program runs from its own project folder, which holds the
            // sample rule that the first test copies.
            carpeta = carpeta ?? Path.Combine(Raiz, "Belterel.Vigilantes");
            string exe = Path.Combine(Raiz, "Belterel.Vigilantes", "bin", "Debug", "net48", "Belterel.Vigilantes.exe");
            return Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"")
            {
                WorkingDirectory = carpeta,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
        }

        static string Esperar(HttpClient http, string url)
        {
            // Up to 300 attempts 200 ms apart, about one minute, while the program starts its
            // listener. A failed request surfaces from .Result as AggregateException, and null
            // comes back if the program never answers.
            for (int i = 0; i < 300; i++)
            {
                try { return http.GetStringAsync(url).Result; }
                catch (AggregateException) { Thread.Sleep(200); }
            }
            return null;
        }

        [Fact]
        public void ArrancaAtiendeHttpYSeDetieneAlCerrarSuEntrada()
        {
            // la regla de ejemplo, una que termina en Error y un reloj cuyo intervalo falla, en la carpeta de reglas de la carpeta de trabajo
            string carpeta = Motor.Temporal(), reglas = Path.Combine(carpeta, "reglas");
            Directory.CreateDirectory(reglas);
            File.Copy(Path.Combine(Raiz, "Belterel.Vigilantes", "reglas", "saludo.rx"), Path.Combine(reglas, "saludo.rx"));
            File.WriteAllText(Path.Combine(reglas, "falla.rx"), "<regla xmlns=\"http://esquemas.example/schema/belterel.xsd\"><evento><tipo>http</tipo></evento>" +
                "<secuencia><paso nombre=\"leer\" obrero=\"leer-archivo\"><ruta>/no/existe</ruta></paso></secuencia></regla>");
            File.WriteAllText(Path.Combine(reglas, "reloj.rx"), "<regla xmlns=\"http://esquemas.example/schema/belterel.xsd\"><evento><tipo>reloj</tipo><intervalo>-1</intervalo></evento>" +
                "<secuencia><paso nombre=\"saludar\" obrero=\"definir-variables\"><saludo>Hola</saludo></paso></secuencia></regla>");
            using (var programa = Iniciar(carpeta))
            using (var http = new HttpClient())
            {
                string url = "http://127.0.0.1:8777/ejecutar/";
                string get = Esperar(http, url + "?regla=saludo&nombre=Ana%20Maria");
                Assert.Equal("Hola Ana Maria", get);

                var formulario = new StringContent("regla=saludo&nombre=Luis+P", Encoding.UTF8, "application/x-www-form-urlencoded");
                // Clears the charset parameter so the request carries a bare form content type.
                formulario.Headers.ContentType.CharSet = null;
                Assert.Equal("Hola Luis P", http.PostAsync(url, formulario).Result.Content.ReadAsStringAsync().Result);

                var json = new StringContent("{\"regla\":\"saludo\",\"nombre\":\"Eva\"}", Encoding.UTF8, "application/json");
                Assert.Equal("Hola Eva", http.PostAsync(url, json).Result.Content.ReadAsStringAsync().Result);
                // With an empty POST body, the rule and its fields come from the query string
                // alone.
                Assert.Equal("Hola Ana", http.PostAsync(url + "?regla=saludo&nombre=Ana", new ByteArrayContent(new byte[0])).Result.Content.ReadAsStringAsync().Result);

                string sinEntrada = http.GetStringAsync(url + "?regla=saludo").Result;
                Assert.Contains("Los siguientes campos no se indicaron en la solicitud: nombre", sinEntrada);
                // A rule whose step fails must answer with a JSON body whose estado is Error and
                // whose errores text starts with the failing step's name.
                Assert.StartsWith("{\"estado\":\"Error\",\"errores\":\"leer: ", http.GetStringAsync(url + "?regla=falla").Result);

                // Closing standard input is the shutdown signal under test; exit code 0 is
                // expected within 20 seconds.
                programa.StandardInput.Close();
                Assert.True(programa.WaitForExit(20000));
                Assert.Equal(0, programa.ExitCode);
            }
        }

        [Fact]
        public void SigtermDetieneLosVigilantesAntesDeSalir()
        {
            using (var programa = Iniciar())
            using (var http = new HttpClient())
            {
                Assert.Equal("Hola Belterel!", Esperar(http, "http://127.0.0.1:8777/hello/"));
                // Sends SIGTERM through the kill command; afterwards the last line of standard
                // output must be the stop message.
                Process.Start("kill", "-TERM " + programa.Id).WaitForExit();
                Assert.True(programa.WaitForExit(20000));
                Assert.EndsWith("Belterel detenido", programa.StandardOutput.ReadToEnd().Trim());
            }
        }
    }
}
