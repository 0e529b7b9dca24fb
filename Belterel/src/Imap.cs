/*
 * Connects to an IMAP server over SSL, searches the inbox for messages whose subject contains
 * filtro-asunto, and appends one child response per message with its subject, sender and body. A
 * child also gets the content and name of any attachment whose file name matches the
 * filtro-adjuntos regex. When a child already holds content, the next matching attachment first
 * appends that child and continues in a new Documento built from it. The class also holds static
 * text-cleaning helpers and ClosedXML readers that turn a worksheet into dictionaries or a
 * DataTable, keyed by a header row whose names get a '_' prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MailKit;
using MailKit.Net.Imap;
using MimeKit;
using MailKit.Search;
using System.Text.RegularExpressions;
using System.Data.SqlClient;
using ClosedXML.Excel;
using System.Data;

namespace Belterel
{
	class Imap : IObrero
	{
		private ILog log;

		public string Nombre => "imap";
		public string Descripcion => "Descarga mensajes de correo y archivos adjuntos usando IMAP";

		private Stream _contents;

		/// <summary>
		/// Drops every character in Path.GetInvalidFileNameChars, for example "a/b.pdf" becomes
		/// "ab.pdf".
		/// </summary>
		private static string RemoveInvalidFileNameChars(string filename)
		{
			var invalidChars = Path.GetInvalidFileNameChars();
			return new string(filename.Where(c => !invalidChars.Contains(c)).ToArray());
		}

		public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
		{
			log = logger;

			IRespuesta resultado = new Documento(solicitud);

			// These calls run outside any try block, so a missing required parameter throws
			// straight out of AtenderTarea.
			string archivo = Parametro(true, tarea, "archivo");
			string hoja = Parametro(false, tarea, "hoja");
			string fila = Parametro(false, tarea, "fila","1");
			string camposalida = Parametro(false, tarea, "campo-salida", "contenido");

			// Conexion
			string servidor = Parametro(true, tarea, "servidor");
			// Uses int.Parse, so a non-numeric port throws a FormatException; the default is 993.
			int puerto = int.Parse(Parametro(false, tarea, "puerto", "993"));
			string usuario = Parametro(true, tarea, "usuario");
			string clave = Parametro(true, tarea, "clave");
			string campoarchivo = Parametro(false, tarea, "campo-archivo", "archivo");

			string filtroasunto = Parametro(false, tarea, "filtro-asunto");

			string campocontenido = Parametro(false, tarea, "campo-salida", "contenido");

			// The default ".*" matches any file name.
			string filtroadjuntos = Parametro(false, tarea, "filtro-adjuntos", ".*");

			string campoasunto = Parametro(false, tarea, "campo-asunto", "asunto");
			string campocuerpo = Parametro(false, tarea, "campo-cuerpo", "cuerpo");
			string camporemitente = Parametro(false, tarea, "campo-remitente", "remitente");

			using (var client = new ImapClient())
			{
				// The third argument requests an SSL connection.
				client.Connect(servidor, puerto, true);
				client.Authenticate(usuario, clave);

				// Opened read-only, so fetching messages does not change their state on the
				// server.
				client.Inbox.Open(FolderAccess.ReadOnly);
				var uids = client.Inbox.Search(SearchQuery.SubjectContains(filtroasunto));


				foreach (var uid in uids)
				{
					var message = client.Inbox.GetMessage(uid);
					IRespuesta resp = new Documento(solicitud);

					resp.Campos[campoasunto] = message.Subject;
					// From and Body are stored as MimeKit objects, not as strings.
					resp.Campos[camporemitente] = message.From;
					resp.Campos[campocuerpo] = message.Body;


					foreach (var attachment in message.Attachments)
					{

						try
						{
							// The name comes from Content-Disposition, falling back to the
							// Content-Type name; if both are null, Where throws and the catch
							// below skips the attachment.
							var fileName = RemoveInvalidFileNameChars(attachment.ContentDisposition?.FileName ?? attachment.ContentType.Name);


							// Any match anywhere in the name counts, for example "\.pdf$" selects
							// "factura.pdf".
							if (Regex.Matches(fileName, filtroadjuntos).Count > 0)
							{
								if (resp.Campos.DiccionarioInterno.ContainsKey(campocontenido)) { resp.Estado = EstadoRespuesta.Completada; resultado.AnexarRespuesta(resp); resp = new Documento(resp.ConvertirEnSolicitud()); }
								resp.Campos[campoarchivo] = fileName;
								using (var ms = new MemoryStream())
								{
									// An attached email (MessagePart) is written out whole; other
									// parts are decoded from their transfer encoding to raw bytes.
									if (attachment is MessagePart)
									{
										var rfc822 = (MessagePart)attachment;
										rfc822.Message.WriteTo(ms);
									}
									else
									{
										var part = (MimePart)attachment;
										part.Content.DecodeTo(ms);
									}
									resp.Campos[campocontenido] = ms.ToArray();
								}
							}
						}
						catch (Exception ex)
						{
							log.Error("imap", ex, "");
						}
					}
					// Every found message produces a child response, even one with no matching
					// attachment.
					resp.Estado = EstadoRespuesta.Completada;
					resultado.AnexarRespuesta(resp);
				}
			}
			// Connection, login and search failures propagate before this line; otherwise the
			// parent is always marked Completada.
			resultado.Estado = EstadoRespuesta.Completada;

			return resultado;
		}

		private string Parametro(bool requerido, Tarea tarea, string parametro, string defecto = "")
		{
			string valor = tarea.Campos[parametro].ToString();
			if (valor == "")
			{
				if (requerido)
				{
					throw new Exception("Falta el parámetro " + parametro);
				}
				valor = defecto;
			}
			valor = Mustache.Aplicar(valor, tarea.Solicitud.Campos.Diccionario);
			log.Debug(Nombre, parametro, valor);
			return valor;
		}

		public static string ToAlphaNumericOnly(string input)
		{
			// Keeps only ASCII letters and digits, for example "Fecha de pago" becomes
			// "Fechadepago".
			Regex rgx = new Regex("[^a-zA-Z0-9]");
			return rgx.Replace(input, "");
		}
		public static string ToAlphaOnly(string input)
		{
			Regex rgx = new Regex("[^a-zA-Z]");
			return rgx.Replace(input, "");
		}
		public static string ToNumericOnly(string input)
		{
			Regex rgx = new Regex("[^0-9]");
			return rgx.Replace(input, "");
		}

		//Remove line breaks from a string

		public static string RemoveLineBreaks(string text)
		{
			String replaceWith = "";
			String returnable = text.Replace("\r\n", replaceWith).Replace("\n", replaceWith).Replace("\r", replaceWith);

			return returnable;
		}

		public static string CleanInvalidXmlChars(string text)
		{
			// Only spaces and parentheses are handled, for example "Valor (COP)" becomes
			// "Valor_COP".
			text = text.Replace(" ", "_");
			text = text.Replace("(", "");
			text = text.Replace(")", "");

			return text;
		}

		public static string TrimWhiteSpaces(string text)
		{
			text = text.TrimStart(' ');
			text = text.TrimEnd(' ');
			// Trim also removes tabs and line breaks at both ends, which the space-only trims
			// above leave in place.
			text = text.Trim();

			return text;
		}
		/// <summary>
		/// Reads the letters of the cell address up to the first digit; for a single-letter column
		/// the result is the zero-based column index, so "C5" gives 2.
		/// </summary>
		private static int CellReferenceToIndex(IXLCell cell)
		{
			int index = 0;

			string reference = cell.Address.ToString().ToUpper();
			foreach (var ch in reference)
			{
				if (Char.IsLetter(ch))
				{
					var value = ch - 'A';
					index = (index == 0) ? value : ((index + 1) * 26) + value;
				}
				else
					return index;
			}
			return index;
		}
		/// <summary>
		/// When startrow is 1 the header is the first used row, otherwise the given row; data rows
		/// are the used rows after startrow, and each value is stored under its header's
		/// "_"-prefixed alphanumeric name, keeping the first value for a repeated name.
		/// </summary>
		private List<Dictionary<string, object>> ReadExcelFile(string path, string sheetname, int startrow)
		{
			List<Dictionary<string, object>> ds = new List<Dictionary<string, object>>();
			List<string> ecabezados = new List<string>();

			try
			{
				var workbook = new XLWorkbook(path);

				IXLWorksheet worksheet;
				if(sheetname == "") worksheet = workbook.Worksheets.First();
				else { 
					worksheet = workbook.Worksheets.Worksheet(sheetname);
				}

				IXLRow cabeceras;
				if (startrow == 1) cabeceras =worksheet.RowsUsed().First();
				else cabeceras = worksheet.Rows(startrow, startrow).First();

				foreach (IXLCell cell in cabeceras.CellsUsed())
				{
					string extcontenido = "_" + ToAlphaNumericOnly(cell.Value.ToString());
					ecabezados.Add(extcontenido);
				}

				int j = 0;
				foreach (var row in worksheet.RowsUsed().Where(x => x.RowNumber() > startrow))
				{
					var newrow = new Dictionary<string, object>();

					for (int i = 1; i < ecabezados.Count; i++)
					{
						try
						{
							var cell = row.Cell(i);
							int indice = CellReferenceToIndex(cell);
							string valor = cell.Value.ToString();

							string nombrecol = ecabezados[indice];
							if (!newrow.ContainsKey(nombrecol)) newrow.Add(nombrecol, valor);
						}
						catch (Exception ex)
						{
							log.Debug("ReadExcelFile", ex.GetType().Name, ex.Message);
						}
					}
					ds.Add(newrow);
				}
				workbook.Dispose();

				return ds;

			}
			catch (IOException ex)
			{
				// Only the message is carried over to the new IOException; other exceptions
				// propagate unchanged.
				throw new IOException(ex.Message);
			}

		}
		/// <summary>
		/// Builds the same header layout as ReadExcelFile, but as string-typed DataTable columns,
		/// with each value trimmed and its line breaks removed.
		/// </summary>
		private DataTable ReadExcelFileDT(string path, string sheetname, int startrow)
		{
			DataTable tabla = new DataTable();

			try
			{
				var workbook = new XLWorkbook(path);

				IXLWorksheet worksheet;
				if (sheetname == "") worksheet = workbook.Worksheets.First();
				else
				{
					worksheet = workbook.Worksheets.Worksheet(sheetname);
				}

				IXLRow cabeceras;
				if (startrow == 1) cabeceras = worksheet.RowsUsed().First();
				else cabeceras = worksheet.Rows(startrow, startrow).First();

				foreach (IXLCell cell in cabeceras.CellsUsed())
				{
					string extcontenido = "_" + ToAlphaNumericOnly(cell.Value.ToString());
					tabla.Columns.Add(extcontenido, typeof(string));
				}

				int j = 0;
				foreach (var row in worksheet.RowsUsed().Where(x => x.RowNumber() > startrow))
				{
					DataRow newrow = tabla.NewRow();

					for (int i = 1; i < tabla.Columns.Count; i++)
					{
						try
						{
							var cell = row.Cell(i);
							int indice = CellReferenceToIndex(cell);
							string valor = cell.Value.ToString();

							newrow[indice] = RemoveLineBreaks(TrimWhiteSpaces(valor));
						}
						catch (Exception ex)
						{
							log.Debug("ReadExcelFile", ex.GetType().Name, ex.Message);
						}
					}
					tabla.Rows.Add(newrow);
				}
				workbook.Dispose();
				
				return tabla;
				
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
