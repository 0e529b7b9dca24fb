using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;

namespace Belterel
{
    /// <summary>
    /// Validación por espacios de nombres (al estilo NVDL): cada parte del documento, un elemento cuyo espacio de nombres
    /// difiere del de su padre, se separa de las partes que contiene y se valida contra el esquema XSD de su espacio.
    /// &lt;esquemas&gt;&lt;factura&gt;urn:factura esquemas/factura.xsd&lt;/factura&gt;...&lt;/esquemas&gt;: espacio y archivo, como en xsi:schemaLocation.
    /// </summary>
    class Nvdl : IObrero
    {
        private ILog log;

        public string Nombre => "nvdl";

        public string Descripcion => "Valida cada parte de un documento XML contra el esquema XSD de su espacio de nombres";

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta resultado = new Documento(solicitud);

            try
            {
                string campoentrada = Parametro(false, tarea, "campo-entrada", "contenido");
                string salida = Parametro(false, tarea, "campo-salida", "errores");
                object esquemas = tarea.Campos["esquemas"];
                // "esquemas" must arrive as a nested dictionary, not text, so it is read directly
                // instead of through Parametro.
                if (!(esquemas is IDictionary<string, object>))
                    throw new Exception("No se especificó el campo esquemas");

                var conjuntos = new Dictionary<string, XmlSchemaSet>();
                foreach (var esquema in (IDictionary<string, object>)esquemas)
                {
                    // A null separator splits on any whitespace into at most two pieces.
                    // "urn:factura esquemas/factura.xsd" gives "urn:factura" and
                    // "esquemas/factura.xsd"; further spaces stay in the path.
                    string[] partes = Mustache.Aplicar(esquema.Value.ToString(), tarea.Solicitud.Campos.Diccionario).Trim().Split((char[])null, 2, StringSplitOptions.RemoveEmptyEntries);
                    if (partes.Length < 2) throw new Exception("El esquema " + esquema.Key + " debe indicar el espacio de nombres y el archivo");
                    var conjunto = new XmlSchemaSet();
                    conjunto.Add(partes[0], partes[1].Trim());
                    // Keyed by namespace, so two entries with the same namespace leave only the
                    // last one.
                    conjuntos[partes[0]] = conjunto;
                }

                object entrada = solicitud.Campos[campoentrada];
                // An XmlDocument is reserialized. Anything else goes through ToString and must be
                // XML text.
                XDocument documento = XDocument.Parse(entrada is XmlDocument ? ((XmlDocument)entrada).OuterXml : entrada.ToString());

                var errores = new List<string>();
                // The root always counts as a part because it has no parent. ToList fixes the
                // parts before any copy is edited. An element with no namespace has NamespaceName
                // "", which the split above can never produce, so such a part is always reported
                // as having no schema.
                foreach (XElement parte in documento.Descendants().Where(e => e.Parent == null || e.Parent.Name.Namespace != e.Name.Namespace).ToList())
                {
                    string espacio = parte.Name.NamespaceName;
                    if (!conjuntos.ContainsKey(espacio))
                    {
                        errores.Add(parte.Name.LocalName + ": no hay esquema para el espacio de nombres '" + espacio + "'");
                        continue;
                    }
                    // Nested parts are removed from a copy so the original tree stays whole for
                    // the parts still to come.
                    XElement copia = new XElement(parte);
                    // Each removal takes its subtree with it. Every nested part is validated on
                    // its own in its own iteration.
                    foreach (XElement interna in copia.Descendants().Where(e => e.Parent.Name.Namespace != e.Name.Namespace).ToList())
                        interna.Remove();
                    log.Info(Nombre, "Validando " + parte.Name.LocalName + " con el esquema de " + espacio);
                    // Validation errors are collected instead of thrown, so one run reports every
                    // part. Each message is prefixed with the part's local name.
                    new XDocument(copia).Validate(conjuntos[espacio], (s, e) => errores.Add(parte.Name.LocalName + ": " + e.Message));
                }

                resultado.Campos[salida] = string.Join(Environment.NewLine, errores);
                foreach (string error in errores) resultado.ReportarError(tarea.PasoOrigen.Nombre, error);
                // The state depends only on the collected errors; an empty output field means the
                // document is valid.
                resultado.Estado = errores.Count == 0 ? EstadoRespuesta.Completada : EstadoRespuesta.Error;
            }
            catch (Exception e)
            {
                log.Error("NVDL", e, "");
                resultado.Campos["error"] = e.Message;
                resultado.ReportarError(Nombre, e.Message);
                resultado.Estado = EstadoRespuesta.Error;
            }

            return resultado;
        }

        private string Parametro(bool requerido, Tarea tarea, string parametro, string defecto = "")
        {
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
