/*
 * Extracts fields from a PDF using a mapping definition file and returns them in the response.
 * AtenderTarea reads its parameters through Parametro, builds an MDefinition from the definition
 * file and hands it, with the cleaning pattern, to a PDFMapper, which fills a dictionary page by
 * page. The results land either directly in the response's own fields or, when campo-salida is
 * given, in a new dictionary stored under that one field. Any exception, including a missing
 * parameter or a page number that is not numeric, is caught and turned into an Error response with
 * the message in "error".
 */
using System;
using System.Collections.Generic;

namespace Belterel
{
    public class ExtraerCamposPDF : IObrero
    {
        private ILog log;

        public string Nombre => "extraer-campos-pdf";

        public string Descripcion => "Extrae los campos de un archivo";


        /// <summary>
        /// Reads a task parameter as text. An empty value throws when required and otherwise falls
        /// back to defecto. The result, default included, is then rendered as a Mustache template
        /// against the request's fields, so a parameter can embed request values.
        /// </summary>
        private string Parametro(bool requerido, Tarea tarea, string parametro, string defecto = "")
        {
            string valor = tarea.Campos[parametro].ToString();
            if (valor == "")
            {
                if (requerido)
                {
                    throw new Exception("Falta el parámetro " + parametro);
                }
                else
                {
                    valor = defecto;
                }
            }
            valor = Mustache.Aplicar(valor, tarea.Solicitud.Campos.Diccionario);
            log.Debug(Nombre, parametro, valor);
            return valor;
        }

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta respuesta = new Documento(solicitud);
            try
            {
                string mapPDF             = Parametro(true, tarea, "archivo-definicion");
                string archivoPDF         = Parametro(true, tarea, "archivo-entrada");
                string campoSalida        = Parametro(false, tarea, "campo-salida");
                // The default pattern matches any character other than word characters, dot,
                // comma, at sign and hyphen.
                string regexLimpia        = Parametro(false, tarea, "regex-limpia", @"[^\w\.,@-]");
                string numeroPagina       = Parametro(false, tarea, "pagina", "1");

                log.Info(Nombre, "Captura de parametros " + mapPDF + " de " + archivoPDF);

                MDefinition defs                      = new MDefinition(mapPDF);
                bool estructuraPorZona                = defs.UseZones();
                PDFMapper mapper                      = new PDFMapper(defs, regexLimpia);
                mapper.Separator                      = "";
                IDictionary<string, object> fieldsArr;
                // With no output field, the mapper writes straight into the response's internal
                // dictionary, so extracted names share one namespace with the other response
                // fields.
                if (campoSalida.Length > 0)
                    fieldsArr = new Dictionary<string, object>();
                else
                    fieldsArr = respuesta.Campos.DiccionarioInterno;

                // "0" selects every page, iterating from 1 through NumeroPaginas inclusive. Any
                // other value is parsed as a single page number; int.Parse throws on text such as
                // "dos", which ends in the Error branch.
                if (numeroPagina == "0")
                {
                    // Todas las paginas
                    int numPaginas    = mapper.NumeroPaginas(archivoPDF);
                    for (int i = 1; i <= numPaginas; i++)
                    {
                        mapper.GetAllFields(archivoPDF, fieldsArr, i);
                    }
                }
                else
                {
                    mapper.GetAllFields(archivoPDF, fieldsArr, int.Parse(numeroPagina));
                }

                if (campoSalida != "")
                    respuesta.Campos[campoSalida] = fieldsArr;

                respuesta.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception ex)
            {
                respuesta.Campos["error"] = ex.Message;
                respuesta.ReportarError(tarea.PasoOrigen.Nombre, ex.Message);
                log.Error(Nombre, ex);
                respuesta.Estado = EstadoRespuesta.Error;
            }
            return respuesta;
        }


    }
}
