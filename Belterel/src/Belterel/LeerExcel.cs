/*
 * Reads a worksheet with ClosedXML and returns its rows as an indented JSON array of objects in
 * one response field. AtenderTarea resolves the file, sheet, header row and output field through
 * Parametro and calls ReadExcelFile. That method names columns from the header row and maps each
 * later row's cells to those names. CellReferenceToIndex turns a cell address into a zero-based
 * column index, which keeps names and values aligned when header cells are blank. ReadExcelFileDT
 * follows the same steps into a DataTable, and the static string helpers clean header text and
 * cell values.
 */
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using System.Data;
using Newtonsoft.Json;

namespace Belterel
{
    class LeerExcel : IObrero
    {

        private ILog log;
        private Stream _contents = null;

        public string Nombre => "leer-excel";

        public string Descripcion => "Obtiene un rango de un archivo Excel y lo convierte en JSON";

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            this.log = logger;

            IRespuesta r = new Documento(solicitud);

            try
            {
                string file = Parametro(true, tarea, "archivo", "");
                string hoja = Parametro(false, tarea, "hoja", "");
                // fila is parsed with int.Parse, so a non-numeric value ends the task in error.
                string fila = Parametro(false, tarea, "fila", "1");
                string campoSalida = Parametro(false, tarea, "campo-salida", "contenido");
                var dt = this.ReadExcelFile(file, hoja, int.Parse(fila));

                // Serializar las filas como un arreglo de objetos JSON
                string resultado = JsonConvert.SerializeObject(dt, Newtonsoft.Json.Formatting.Indented);

                // The field holds the JSON as a string, not as a parsed structure.
                r.Campos[campoSalida] = resultado;
                r.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception e)
            {
                // Errors are reported under this worker's own name rather than the task's source
                // step, and no "error" field is set.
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
            r = Mustache.Aplicar(r, tarea.Solicitud.Campos.Diccionario);
            log.Debug(this.Nombre, parametro, r);
            return r;
        }

        /// <summary>
        /// Keeps only ASCII letters and digits, so accented letters are dropped as well: "Año 1"
        /// gives "Ao1".
        /// </summary>
        public static string ToAlphaNumericOnly(string input)
        {
            System.Text.RegularExpressions.Regex rgx = new System.Text.RegularExpressions.Regex("[^a-zA-Z0-9]");
            return rgx.Replace(input, "");
        }
        public static string ToAlphaOnly(string input)
        {
            System.Text.RegularExpressions.Regex rgx = new System.Text.RegularExpressions.Regex("[^a-zA-Z]");
            return rgx.Replace(input, "");
        }
        public static string ToNumericOnly(string input)
        {
            System.Text.RegularExpressions.Regex rgx = new System.Text.RegularExpressions.Regex("[^0-9]");
            return rgx.Replace(input, "");
        }
        public static string RemoveLineBreaks(string text)
        {
            string cleaned;
            string emptyString = "";
            // Line breaks are deleted, not replaced by spaces: "a\nb" becomes "ab".
            cleaned = text.Replace("\r\n", emptyString).Replace("\n", emptyString).Replace("\r", emptyString);
            return cleaned;
        }
        public static string CleanInvalidXmlChars(string text)
        {
            // Spaces become underscores and parentheses are dropped: "Total (USD)" gives
            // "Total_USD".
            text = text.Replace(" ", "_");
            text = text.Replace("(", "");
            text = text.Replace(")", "");

            return text;
        }
        public static string TrimWhiteSpaces(string text)
        {
            // The result is the same as text.Trim(): leading and trailing white space of any kind
            // is removed.
            text = text.TrimStart(' ');
            text = text.TrimEnd(' ');
            text = text.Trim();
            return text;
        }

        /// <summary>
        /// Reads the letters of the address as a base-26 number with A=0, stopping at the first
        /// non-letter. "A5" gives 0, "C5" gives 2, and "AA3" gives (0+1)*26+0 = 26.
        /// </summary>
        private static int CellReferenceToIndex(IXLCell cell)
        {
            int index = -1;
            string reference = cell.Address.ToString().ToUpper();
            foreach (char ch in reference)
            {
                if (Char.IsLetter(ch))
                {
                    int value = (int)ch - (int)'A';
                    index = (index == -1) ? value : ((index + 1) * 26) + value;
                }
                else
                {
                    return index;
                }
            }
            return index;
        }

        private List<Dictionary<string, object>> ReadExcelFile(string path, string sheetname, int startrow)
        {
            List<Dictionary<string, object>> listOfRows = new List<Dictionary<string, object>>();
            List<string> colnames = new List<string>();
            try
            {
                var workbook = new XLWorkbook(path);
                var worksheet = sheetname == "" ? workbook.Worksheets.First() : workbook.Worksheets.Worksheet(sheetname);
                IXLRow headers;
                // Row 1 means the first used row, which is lower when the sheet starts with blank
                // rows. Any other number takes that exact row as the header.
                if (startrow == 1) headers = worksheet.RowsUsed().First(); else headers = worksheet.Rows(startrow, startrow).First();
                foreach (var cell in headers.CellsUsed())
                {
                    // Names are "_" plus the alphanumeric header text, e.g. "Fecha alta" becomes
                    // "_Fechaalta". A header starting with a digit still gives a name starting
                    // with "_".
                    var colname = "_" + ToAlphaNumericOnly(cell.Value.ToString());

                    while (colnames.Count < CellReferenceToIndex(cell)) colnames.Add("_");
                    colnames.Add(colname);
                }
                // Only used rows below the header row become data rows.
                foreach (var row in worksheet.RowsUsed().Where(x => x.RowNumber() > startrow))
                {
                    Dictionary<string, object> rowObject = new Dictionary<string, object>();
                    int columnIndex = 1;
                    while (columnIndex <= colnames.Count)
                    {
                        try
                        {
                            // row.Cell is 1-based and CellReferenceToIndex is 0-based, so column n
                            // reads colnames[n-1]. All padding columns share the name "_", so only
                            // the first of them is kept in a row.
                            var cell = row.Cell(columnIndex++);
                            var columnNumber = CellReferenceToIndex(cell);
                            var value = cell.Value.ToString();
                            var keyname = colnames[columnNumber];
                            if (!rowObject.ContainsKey(keyname)) rowObject.Add(keyname, value);
                        }
                        catch (Exception ex)
                        {
                            // A failure on one cell is logged at debug level and leaves that cell
                            // out of the row object without stopping the row.
                            log.Debug("ReadExcelFile", ex.GetType().Name, ex.Message);
                        };
                    }
                    listOfRows.Add(rowObject);
                }
                workbook.Dispose();
                return listOfRows;
            }
            catch (IOException ex)
            {
                // An IOException, such as from a locked file, is rethrown as a new IOException
                // with the same message. Other exceptions pass through unchanged.
                throw new IOException(ex.Message);
            }
        }

        /// <summary>
        /// Handles the header and rows the same way as ReadExcelFile, but into a DataTable. Padding
        /// columns added without a name get DataTable's automatic names such as "Column1". Each
        /// value is trimmed and stripped of line breaks before being stored by zero-based column
        /// index.
        /// </summary>
        private DataTable ReadExcelFileDT(string path, string sheetname, int startrow)
        {
            DataTable dataTable = new DataTable();
            DataRow dataRow;
            try
            {
                var workbook = new XLWorkbook(path);
                var worksheet = sheetname == "" ? workbook.Worksheets.First() : workbook.Worksheets.Worksheet(sheetname);
                IXLRow headers;
                if (startrow == 1) headers = worksheet.RowsUsed().First(); else headers = worksheet.Rows(startrow, startrow).First();
                foreach (var cell in headers.CellsUsed())
                {
                    var colname = "_" + ToAlphaNumericOnly(cell.Value.ToString());

                    while (dataTable.Columns.Count < CellReferenceToIndex(cell)) dataTable.Columns.Add();
                    dataTable.Columns.Add(colname, typeof(string));
                }
                foreach (var row in worksheet.RowsUsed().Where(x => x.RowNumber() > startrow))
                {
                    dataRow = dataTable.NewRow();
                    int columnIndex = 1;
                    while (columnIndex <= dataTable.Columns.Count)
                    {
                        try
                        {
                            var cell = row.Cell(columnIndex++);
                            var columnNumber = CellReferenceToIndex(cell);
                            var value = cell.Value.ToString();
                            dataRow[columnNumber] = RemoveLineBreaks(TrimWhiteSpaces(value));
                        }
                        catch (Exception ex)
                        {
                            log.Debug("ReadExcelFile", ex.GetType().Name, ex.Message);
                        };
                    }
                    dataTable.Rows.Add(dataRow);
                }
                workbook.Dispose();
                return dataTable;
            }
            catch (IOException ex)
            {
                throw new IOException(ex.Message);
            }
        }
        public void LoadStream(Stream contents)
        {
            _contents = contents;
        }
    }
}
