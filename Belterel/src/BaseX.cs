using System;
using System.IO;
using System.Xml;
using org.basex.core;
using org.basex.io;
using org.basex.io.serial;
using org.basex.query;
using org.basex.query.value;
using org.basex.query.value.node;

namespace Belterel
{
	class BaseX : IObrero
	{
		private ILog log;
		public string Nombre => "basex";
		public string Descripcion => "Ejecuta una consulta XQuery sobre un documento XML con BaseX";

		public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
		{
			log = logger;

			IRespuesta resultado = new Documento(solicitud);

			try
			{
				// A missing query throws here. The catch below then records it as an Error
				// response instead of letting it propagate.
				string consulta = Parametro(true, tarea, "consulta");
				string campoentrada = Parametro(false, tarea, "campo-entrada", "");
				string archivoentrada = Parametro(false, tarea, "archivo-entrada", "");
				string salida = Parametro(false, tarea, "campo-salida", "contenido");

				string xml = "";
				if (campoentrada != "")
				{
					object valor = solicitud.Campos[campoentrada];
					// An XmlDocument contributes its markup. Any other value contributes its
					// ToString() text.
					xml = valor is XmlDocument ? ((XmlDocument)valor).OuterXml : valor.ToString();
				}
				else if (archivoentrada != "")
					xml = File.ReadAllText(archivoentrada);

				using (QueryProcessor proc = new QueryProcessor(consulta, new Context()))
				{
					// The context item is set only when some XML text was found. With neither an
					// input field nor a file, the query runs with no context document.
					if (xml != "") proc.context(new DBNode(new IOContent(xml)));
					Value valor = proc.value();
					string texto = valor.serialize(new SerializerOptions()).ToString();
					log.Debug(Nombre, "Resultado", texto);
					resultado.Campos[salida] = texto;
				}
				resultado.Estado = EstadoRespuesta.Completada;
			}
			catch (Exception ex)
			{
				log.Error("BASEX", ex, "");
				resultado.ReportarError(Nombre, ex.Message);
				resultado.Campos["error"] = ex.Message;
				resultado.Estado = EstadoRespuesta.Error;
			}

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
			// Parameter values are expanded against the request fields, so a task can take them
			// from the request.
			valor = Mustache.Aplicar(valor, tarea.Solicitud.Campos.Diccionario);
			log.Debug(Nombre, parametro, valor);
			return valor;
		}
	}
}
