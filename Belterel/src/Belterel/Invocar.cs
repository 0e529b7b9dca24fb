/*
 * Loads a class from an assembly file by path, creates an instance, calls one named method on it
 * and stores the return value in a response field. AtenderTarea gathers the path, class, method
 * and optional input field through Parametro and hands them to Process, which builds the full type
 * name from the file name. Any failure becomes an error response, from a missing parameter to an
 * exception inside the called method.
 */
using Nustache.Core;
using System;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Threading.Tasks;

namespace Belterel
{
    public class Invocar : IObrero
    {

        private ILog log;

        public string Nombre => "invocar";

        public string Descripcion => "Ejecuta un metodo en un assembly externo";


        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            this.log = logger;

            IRespuesta r = new Documento(solicitud);

            try
            {
                string ruta = Parametro(true, tarea, "ruta", "");
                string clase = Parametro(true, tarea, "clase", "");
                string metodo = Parametro(true, tarea, "metodo", "");
                string campo = Parametro(false, tarea, "campo-entrada", "");
                string campoSalida = Parametro(false, tarea, "campo-salida", "resultado");
                // The target method always gets exactly one argument: the request field named by
                // campo-entrada, or null when none is given. It must therefore take one parameter.
                object[] parametros = new object[1];
                if (campo != "") parametros[0] = solicitud.Campos[campo]; else parametros[0] = null;
                object resultado = Process(ruta, clase, metodo, parametros);
                // The return value is stored as is; a void method gives null.
                r.Campos[campoSalida] = resultado;
                r.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception e)
            {
                r.Campos["error"] = e.Message;
                r.ReportarError(tarea.PasoOrigen.Nombre, e.Message);
                log.Error(Nombre, e, "");
                r.Estado = EstadoRespuesta.Error;
            }

            return r;
        }
        private string Parametro(bool requerido, Tarea tarea, string parametro, string defecto = "")
        {
            string r = tarea.Campos[parametro].ToString();
            if (r == "")
            {
                if (requerido)
                {
                    throw new Exception("Falta el parámetro " + parametro);
                }
                else
                {
                    r = defecto;
                }
            }
            r = Mustache.Aplicar(r, tarea.Solicitud.Campos.Diccionario);
            log.Debug(this.Nombre, parametro, r);
            return r;
        }
        /// <summary>
        /// The namespace is taken to be the file name, so ruta "C:\lib\Calculos.dll" with clase
        /// "Util" gives type "Calculos.Util". CreateInstanceFrom needs a public parameterless
        /// constructor. GetMethod matches a public method by name only: no match returns null and
        /// the call fails, and overloads make it throw AmbiguousMatchException. Exceptions from the
        /// called method arrive wrapped in TargetInvocationException, so the "error" field shows
        /// the wrapper's message.
        /// </summary>
        public static object Process(string rutaAssembly, string className, string methodName, object[] parameterForTheMethod)
        {
            object oRetorno = null;

            MethodInfo mi = null;

            try
            {
                // El nombre completo de la clase se forma con el nombre del archivo
                // de la DLL como espacio de nombres
                string nombreProyecto = System.IO.Path.GetFileNameWithoutExtension(rutaAssembly);
                string nombreClase = nombreProyecto + "." + className;

                // Aqui es donde se crea una instancia de la DLL ya cargada
                // para poder interactuar con ella
                System.Runtime.Remoting.ObjectHandle handle = Activator.CreateInstanceFrom(rutaAssembly, nombreClase);

                // Se obtiene el método que se desea invocar
                mi = handle.Unwrap().GetType().GetMethod(methodName);

                // Aqui se hace el llamado a la función que esta dentro de la DLL cargada dinamicamente
                oRetorno = mi.Invoke(handle.Unwrap(), parameterForTheMethod);
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return oRetorno;
        }
    }
}
