/*
 * Writes a file to disk from a request. The content is either raw bytes from a request field, or
 * text taken from a template file or a request field and rendered with Mustache.Aplicar. Settings
 * are read directly from the task's fields, without a Parametro helper. Every path built from a
 * template goes through EnSuCarpeta, which rejects paths that leave the folder fixed by the
 * template's literal prefix. ObtenerCampoParametros lets one request field, parsed from XML or
 * JSON text when needed, replace the whole field dictionary as the rendering model.
 */
using System;
using System.IO;

namespace Belterel
{
	/// <summary>
    /// Guarda contenido en un archivo en el disco
    /// </summary>
    public class GuardarArchivo : IObrero
    {
        private ILog log;
        public string Descripcion
        {
            get
            {
                return "Guarda el contenido de la solicitud en un archivo en el disco";
            }
        }

        public string Nombre
        {
            get
            {
                return "guardar-archivo";
            }
        }

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta respuesta = new Documento(solicitud);
            log.Debug(Nombre, "SOLICITUD", solicitud.ToString());
            try
            {
                string plantilla = tarea.Campos["plantilla"].ToString();
                string campo = tarea.Campos["campo"].ToString();
                string codificacion = tarea.Campos["codificacion-contenido"].ToString();
                // Each helper builds and returns its own response, which replaces this one. If a
                // helper throws, the catch below fills in the original response instead.
                if (codificacion == "bin")
                    respuesta = GuardarBinario(tarea, solicitud, campo, codificacion);
                else
                    respuesta = GuardarTexto(tarea, solicitud, plantilla, campo, codificacion);
            }
            catch (Exception err)
            {
                respuesta.Campos["error"] = err.Message;
                respuesta.ReportarError(tarea.PasoOrigen.Nombre, err.Message);
                log.Error(Nombre, err);
                respuesta.Estado = EstadoRespuesta.Error;
            }
            return respuesta;
        }

        private IRespuesta GuardarBinario(Tarea tarea, ISolicitud solicitud, string campo, string codificacion)
        {
            IRespuesta respuesta = new Documento(solicitud);
            // The field must hold a byte[]; any other type makes the cast below throw, which ends
            // in an Error response.
            object cont = solicitud.Campos[campo];
            string ruta = tarea.Campos["ruta"].ToString();
            // The raw task value serves as the template: it is rendered against the request fields
            // and then checked to stay inside the template's folder.
            ruta = EnSuCarpeta(ruta, Mustache.Aplicar(ruta, solicitud.Campos.Diccionario));
            log.Info(Nombre, "Guardando en archivo binario " + ruta);

            // Missing parent folders are created; CreateDirectory does nothing when they already
            // exist.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ruta)));
            File.WriteAllBytes(ruta, (byte[])cont);
            
            log.Info(Nombre, "Exitoso!");
            respuesta.Estado = EstadoRespuesta.Completada;
            return respuesta;
        }

        private IRespuesta GuardarTexto(Tarea tarea, ISolicitud solicitud, string plantilla, string campo, string codificacion)
        {
            log.Info(Nombre, "Guardando en archivo texto");
            IRespuesta respuesta = new Documento(solicitud);
            string cont = "";
            // A template file takes priority over a field. Its path is rendered with the request
            // fields and checked with EnSuCarpeta before the file is read.
            if (plantilla != "")
            {
                plantilla = EnSuCarpeta(plantilla, Mustache.Aplicar(plantilla, solicitud.Campos.Diccionario));
                log.Info(Nombre, "Cargando contenido desde archivo " + plantilla);
                // A missing template file is only logged. cont stays empty, and the no-content
                // branch below sets the state.
                if (File.Exists(plantilla))
                    cont = File.ReadAllText(plantilla);
                else
                    log.Error(Nombre, new Exception("El archivo especificado como plantilla no existe."), plantilla);
            }
            else
            {
                if (campo == "")
                {
                    log.Info(Nombre, "No se indicó el campo que se debe utilizar. Se usará el campo por defecto 'contenido'");
                    campo = "contenido";
                }
                object valor = solicitud.Campos[campo];
                // An XmlDocument is written as its OuterXml markup, and any other value uses
                // ToString.
                if (valor is System.Xml.XmlDocument)
                    cont = ((System.Xml.XmlDocument)valor).OuterXml;
                else
                    cont = valor.ToString();
            }
            if (cont != "")
            {
                string campoparams = tarea.Campos["campo-parametros"].ToString();
                string codificacionsalida = tarea.Campos["codificacion-salida"].ToString();
                object parametros = solicitud.Campos.Diccionario;
                // When campo-parametros is set, both the content and the path are rendered against
                // that single field's value instead of the whole request.
                if (campoparams != "")
                {
                    log.Info(Nombre, "Usando campo parametros " + campoparams);
                    parametros = ObtenerCampoParametros(solicitud, campoparams);
                }
                string salida = Mustache.Aplicar(cont, parametros);

                string ruta = tarea.Campos["ruta"].ToString();
                // The path is rendered with the same model as the content, so when
                // campo-parametros is set, a "{{id}}" in the path is looked up in that field.
                ruta = EnSuCarpeta(ruta, Mustache.Aplicar(ruta, parametros));
                log.Info(Nombre, "Guardando en archivo " + ruta);
                string campoarchivo = tarea.Campos["campo-archivo"].ToString();
                if (campoarchivo != "")
                    respuesta.Campos[campoarchivo] = ruta;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ruta)));
                // In base64 mode the rendered text is decoded and written as bytes. Invalid base64
                // throws, and the task ends in Error.
                if (codificacion == "base64")
                {
                    File.WriteAllBytes(ruta, Convert.FromBase64String(salida));
                }
                else
                {
                    // UTF-8 is the default. "ansi" selects Encoding.Default, and "utf-16" selects
                    // little-endian Unicode. Encoding.UTF8 writes a byte-order mark, which
                    // LeerArchivo strips when it reads the file.
                    System.Text.Encoding encoding = System.Text.Encoding.UTF8;
                    if (codificacionsalida.ToLower() == "ascii")
                        encoding = System.Text.Encoding.ASCII;
                    if (codificacionsalida.ToLower() == "ansi")
                        encoding = System.Text.Encoding.Default;
                    if (codificacionsalida.ToLower() == "utf-16")
                        encoding = System.Text.Encoding.Unicode;
                    File.WriteAllText(ruta, salida, encoding);
                }
                log.Info(Nombre, "Exitoso!");
                respuesta.Estado = EstadoRespuesta.Completada;
            }
            else
            {
                log.Info(Nombre, "Error! No se especificó el campo " + campo);
                // "exigir" is read from the request's fields, not the task's, and compared
                // ignoring case. Only "si" makes empty content an Error, and no file is written in
                // either case.
                string exigir = solicitud.Campos["exigir"].ToString();
                if (exigir.ToLower() == "si")
                    respuesta.Estado = EstadoRespuesta.Error;
                else
                    respuesta.Estado = EstadoRespuesta.Completada;
            }
            return respuesta;
        }

        /// <summary>
        /// La ruta aplicada, si los campos no la sacan de la carpeta que nombra el texto de la plantilla antes del primer campo
        /// (la carpeta de trabajo si ese texto no nombra una); una plantilla sin campos o que empieza con uno no tiene esa carpeta
        /// </summary>
        internal static string EnSuCarpeta(string plantilla, string ruta)
        {
            // Example: the template "salida/{{id}}.txt" has its first field at index 7. The prefix
            // "salida/" plus "_" resolves to "<working folder>/salida/_", whose folder gets a
            // trailing separator. The "_" makes a prefix that ends in a separator name that folder
            // itself, while "ab{{x}}" yields the working folder. An index of 0 or -1 returns the
            // path unchecked.
            int campo = plantilla.IndexOf("{{");
            if (campo <= 0) return ruta;
            string carpeta = Path.GetDirectoryName(Path.GetFullPath(plantilla.Substring(0, campo) + "_")).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The comparison is ordinal, so it is case-sensitive. The trailing separator keeps
            // "salida2" from passing as inside "salida", while a rendered "salida/../x.txt"
            // resolves outside the folder and throws.
            if (!Path.GetFullPath(ruta).StartsWith(carpeta, StringComparison.Ordinal))
                throw new Exception("La ruta " + ruta + " sale de la carpeta " + carpeta);
            return ruta;
        }

        /// <summary>
        /// A non-blank string whose first non-space character is '&lt;' is parsed as XML, and one
        /// starting with '{' or '[' is parsed as JSON; any other string is returned as it is. A
        /// stored XmlDocument yields its root element, and other objects are returned unchanged.
        /// Parse errors reach AtenderTarea's catch.
        /// </summary>
        private object ObtenerCampoParametros(ISolicitud solicitud, string campoparams)
        {
            object original = solicitud.Campos[campoparams];
            if (original.GetType().Equals(typeof(string)) && original.ToString().Trim() != "")
            {
                string ss = original.ToString().TrimStart().Substring(0, 1);
                if (ss == "<")
                {
                    System.Xml.XmlDocument d = new System.Xml.XmlDocument();
                    d.LoadXml(original.ToString());
                    return d;
                }
                if (ss == "{" || ss == "[")
                {
                    return JsonUtil.Parse(original.ToString());
                }
            }
            if (original.GetType().Equals(typeof(System.Xml.XmlDocument)))
            {
                return ((System.Xml.XmlDocument)original).DocumentElement;
            }
            else
                return original;
        }
    }
}
