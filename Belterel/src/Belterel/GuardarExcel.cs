using ClosedXML.Excel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Newtonsoft.Json;

namespace Belterel
{
    /// <summary>
    /// Writes records to one sheet, starting with a header row. An existing workbook is kept, and
    /// only the named sheet is replaced.
    /// </summary>
    class GuardarExcel : IObrero
    {

        private ILog log;

        public string Nombre => "guardar-excel";

        public string Descripcion => "Escribe una lista de registros (o un arreglo JSON) en una hoja de un archivo Excel";

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            this.log = logger;

            IRespuesta r = new Documento(solicitud);

            try
            {
                string file = Parametro(true, tarea, "archivo", "");
                string hoja = Parametro(false, tarea, "hoja", "Hoja1");
                string fila = Parametro(false, tarea, "fila", "1");
                string campoEntrada = Parametro(false, tarea, "campo-entrada", "registro");
                // The records come from the request fields, while the parameters come from the
                // task.
                var filas = this.LeerRegistros(solicitud.Campos[campoEntrada], campoEntrada);
                this.WriteExcelFile(file, hoja, int.Parse(fila), filas);
                log.Info(Nombre, filas.Count + " registros escritos en " + file);
                r.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception e)
            {
                log.Error("EXCEL", e, "");
                r.ReportarError(Nombre, e.Message);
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
            // Templates are applied after the default is chosen, so defaults may hold placeholders
            // too.
            r = Mustache.Aplicar(r, tarea.Solicitud.Campos.Diccionario);
            log.Debug(this.Nombre, parametro, r);
            return r;
        }

        // Acepta una lista de diccionarios (como la de mysql con normalizar) o un arreglo JSON de objetos (como el de leer-excel)
        private List<Dictionary<string, object>> LeerRegistros(object valor, string campo)
        {
            List<Dictionary<string, object>> filas = null;
            // The string test must come before the IEnumerable test, because a string is also
            // IEnumerable and would yield no dictionaries.
            if (valor is string)
                filas = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>((string)valor);
            else if (valor is IEnumerable)
                filas = ((IEnumerable)valor).OfType<IDictionary<string, object>>().Select(d => d.ToDictionary(x => x.Key, x => x.Value)).ToList();
            // Elements that are not string-keyed dictionaries are dropped. A list with none of
            // them gives an empty sheet, not an error.
            if (filas == null)
                throw new Exception("El campo " + campo + " no contiene una lista de registros");
            return filas;
        }

        private void WriteExcelFile(string path, string sheetname, int startrow, List<Dictionary<string, object>> rows)
        {
            using (var workbook = File.Exists(path) ? new XLWorkbook(path) : new XLWorkbook())
            {
                if (workbook.Worksheets.Contains(sheetname)) workbook.Worksheets.Delete(sheetname);
                var worksheet = workbook.Worksheets.Add(sheetname);
                // Columns follow the order in which keys first appear across all rows: rows {a,b}
                // and {b,c} give a, b, c.
                List<string> colnames = rows.SelectMany(x => x.Keys).Distinct().ToList();
                for (int c = 0; c < colnames.Count; c++)
                {
                    worksheet.Cell(startrow, c + 1).SetValue(colnames[c]);
                    for (int f = 0; f < rows.Count; f++)
                    {
                        object value;
                        // Missing keys, null and DBNull leave the cell empty.
                        if (rows[f].TryGetValue(colnames[c], out value) && value != null && !(value is DBNull))
                            worksheet.Cell(startrow + f + 1, c + 1).SetValue(value);
                    }
                }
                workbook.SaveAs(path);
            }
        }
    }
}
