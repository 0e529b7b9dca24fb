/*
 * Applies an XSLT stylesheet file to an XML document and stores the transformed text in an output
 * field. The XML is the task field named by campo-entrada, default contenido. When that name
 * expands to empty, the XML is read from the file named by archivo. The stylesheet is loaded and
 * compiled anew on every call. Failures are logged, reported under this worker's Nombre and set
 * the state to Error.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Xsl;

namespace Belterel
{
    class ObreroXSL : IObrero
    {
        private ILog log;

        public string Nombre => "xsl";

        public string Descripcion => "Tranforma un documento XML mediante una plantilla XSLT";

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta resultado = new Documento(solicitud);

            string exigirok = "si";
            string salida = "valido";

            try
            {

                string campoentrada = Parametro(false, tarea, "campo-entrada", "contenido");
                string archentrada = "";
                string contentrada = "";

                if (campoentrada == "")
                    archentrada = Parametro(true, tarea, "archivo");
                else
                    contentrada = Parametro(true, tarea, campoentrada);

                string archplantilla = Parametro(true, tarea, "archivo-plantilla");
                salida = Parametro(false, tarea, "campo-salida", "contenido");

                var documento = new XmlDocument();
                if (archentrada != "") documento.Load(archentrada); else documento.LoadXml(contentrada);
                var transform = new XmlDocument();

                var sb = new StringBuilder();
                // The writer is disposed before the StringBuilder is read, so all buffered output
                // has been flushed into it.
                using (var writer = XmlWriter.Create(sb))
                {
                    XslCompiledTransform myXslTrans = new XslCompiledTransform();
                    myXslTrans.Load(archplantilla);
                    myXslTrans.Transform(documento, writer);
                }

                resultado.Campos[salida] = sb.ToString();

                resultado.Estado = EstadoRespuesta.Completada;

            }
            catch (Exception e)
            {
                log.Error("XSL", e, "");
                resultado.ReportarError(Nombre, e.Message);
                if (exigirok == "si")
                    resultado.Estado = EstadoRespuesta.Error;

            }

            return resultado;
        }

        private string Parametro(bool requerido, Tarea tarea, string parametro, string defecto = "")
        {
            // Shared lookup: empty values take the default or throw for required names, then are
            // expanded against the request fields and logged.
            string resultado = tarea.Campos[parametro].ToString();
            if (resultado == "")
            {
                if (requerido)
                {
                    throw new Exception("Falta el parámetro " + parametro);
                }
                else
                {
                    resultado = defecto;
                }
            }
            resultado = Mustache.Aplicar(resultado, tarea.Solicitud.Campos.Diccionario);
            log.Debug(Nombre, parametro, resultado);
            return resultado;
        }

    }


}
