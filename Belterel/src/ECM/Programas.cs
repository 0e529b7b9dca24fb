/*
 * Runs an external program for a workflow step. The program path is filled from environment
 * variables, and the working directory and argument template are filled from the request's fields;
 * each argument is then quoted for the platform's command line before launch. The program is
 * either started and left running, or run for up to ten seconds with its output captured and its
 * standard output stored in a response field. Argumentos splits and fills the template token by
 * token, and Citar quotes each filled value.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Belterel
{
    public class EjecutarPrograma : IObrero
    {
        public string Descripcion { get { return "Ejecuta un programa externo con los parámetros que se le suministren"; } }

        public string Nombre { get { return "ejecutar-programa"; } }

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            IRespuesta respuesta = new Documento(solicitud);
            ILog log = logger;
          
            log.Debug(Nombre, "SOLICITUD", solicitud.ToString());
            // The program comes from the originating step's own fields, while the directory,
            // parameters and flags come from the task's fields.
            string programa = tarea.PasoOrigen.Campos["programa"].ToString();
            log.Debug(Nombre, "programa", programa);
            string directorio= tarea.Campos["directorio"].ToString();
            log.Debug(Nombre, "directorio", directorio);
            string parametros = tarea.Campos["parametros"].ToString();
            log.Debug(Nombre, "parametros", parametros);
            string mostrar_ventana=tarea.Campos["mostrar-ventana"].ToString();
            log.Debug(Nombre, "mostrar-ventana", mostrar_ventana);
            string nuevo_proceso=tarea.Campos["nuevo-proceso"].ToString();
            log.Debug(Nombre, "nuevo-proceso", nuevo_proceso);


            // An empty program ends the task with Error before anything is templated or started.
            if (programa=="") {
                log.Error(Nombre, new Exception("No se especificó el parámetro 'programa'."), "");
                respuesta.Estado = EstadoRespuesta.Error;
                return respuesta;
            }
            object entrada;
            string campoentrada = tarea.Campos["campo-entrada"].ToString();
            log.Debug(Nombre, "campoentrada", campoentrada);
            // Without an input field name, the whole request field dictionary is the template
            // data; otherwise only the named parameter field is.
            if (campoentrada == "") entrada = solicitud.Campos.Diccionario;
            else entrada = solicitud.ObtenerCampoParametros(campoentrada);
            log.Debug(Nombre, "campoentrada", entrada.ToString());
            // The program path is filled only from environment variables, never from request data.
            programa = Mustache.Aplicar(programa, Environment.GetEnvironmentVariables());
            if (directorio != "")
                directorio = Mustache.Aplicar(directorio, entrada);
            if (parametros != "")
            {
                parametros = Argumentos(parametros, entrada);
            }

            log.Info(Nombre, "Ejecutando "+programa+" "+parametros + " en "+directorio);
            // Only the exact value si starts the program without waiting; no output is captured
            // and the response gets no output field.
            if (nuevo_proceso == "si")
            {
                System.Diagnostics.Process.Start(programa,parametros);
            }
            else { 
                System.Diagnostics.Process p = new System.Diagnostics.Process();
                p.StartInfo.FileName = programa;
                p.StartInfo.Arguments = parametros;
                p.StartInfo.UseShellExecute = false;
                if (mostrar_ventana == "no")
                {
                    p.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                    p.StartInfo.CreateNoWindow = true;
                }
                else

                {
                    p.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal;
                    p.StartInfo.CreateNoWindow = false;
                }
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.WorkingDirectory = directorio;
                p.Start();
                // Both streams are drained asynchronously before waiting, so a child that fills
                // one pipe cannot block while this method waits.
                var salida = p.StandardOutput.ReadToEndAsync();
                var stderr = p.StandardError.ReadToEndAsync();
                // After ten seconds the child is killed, and the reads then complete with whatever
                // it wrote until then.
                if (!p.WaitForExit((int)TimeSpan.FromSeconds(10).TotalMilliseconds)) p.Kill();
                string output = salida.Result;
                log.Debug(Nombre, "SALIDA", output);
                log.Debug(Nombre, "STDERR", stderr.Result);
                p.Dispose();
                string campo_salida = tarea.Campos["campo-salida"].ToString();
                // Output goes to the field named by campo-salida, or to contenido when that
                // setting is empty.
                if (campo_salida=="") campo_salida = "contenido";
                respuesta.Campos[campo_salida] = output;


            }
            respuesta.Estado = EstadoRespuesta.Completada;
            return respuesta;

        }

        /// <summary>
        /// Cada argumento de la plantilla, con los campos aplicados, como un solo argumento entre comillas
        /// </summary>
        internal static string Argumentos(string plantilla, object entrada)
        {
            var argumentos = new List<string>();
            // Each match is one argument: a run of {{...}} placeholders, double-quoted segments
            // (which may hold spaces and placeholders) and other non-space characters, so -o
            // "{{ruta}} x" gives the two tokens -o and "{{ruta}} x".
            foreach (Match m in Regex.Matches(plantilla, "(?:\\{\\{.*?\\}\\}|\"(?:\\{\\{.*?\\}\\}|[^\"])*\"|[^\\s\"])+"))
            {
                // Quotes outside placeholders are removed before filling, so "{{ruta}} x" with
                // ruta = a b becomes the single value a b x.
                string valor = Mustache.Aplicar(Regex.Replace(m.Value, "(\\{\\{.*?\\}\\})|\"", "$1"), entrada);
                // A token that fills to empty is dropped unless it was quoted, so an empty
                // placeholder alone vanishes but "" stays as an explicit empty argument.
                if (valor != "" || m.Value.Contains("\""))
                    argumentos.Add(Citar(valor));
            }
            return string.Join(" ", argumentos);
        }

        /// <summary>
        /// El valor entre comillas, como lo lee un solo argumento la línea de comandos (Mono en Unix o Windows)
        /// </summary>
        internal static string Citar(string valor)
        {
            // On Unix, backslash, double quote, dollar and backtick each get a backslash, so a"b$
            // becomes "a\"b\$".
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                return "\"" + Regex.Replace(valor, "[\\\\\"$`]", "\\$0") + "\"";
            // Elsewhere, backslashes before a quote are doubled and the quote is escaped, and
            // trailing backslashes are doubled so they cannot escape the closing quote: C:\dir\
            // becomes "C:\dir\\".
            return "\"" + Regex.Replace(Regex.Replace(valor, "(\\\\*)\"", "$1$1\\\""), "(\\\\+)$", "$1$1") + "\"";
        }
    }
}
