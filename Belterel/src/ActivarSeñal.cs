/*
 * Runs an XQuery query through BaseX for a task and stores the serialized result in the response
 * field named by the señal parameter. AtenderTarea reads its parameters through Parametro, which
 * expands each one with Mustache against the request fields. EjecutarConsulta then prepends an
 * external declaration for each listed variable, sets an optional XML context item and binds the
 * variables through EntregarVariables. ConvertirValor serves both the context and the variables:
 * it turns XML documents and text starting with '<' into DBNode values, and dictionaries into JSON
 * text. Any exception is caught in AtenderTarea and becomes an error response.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Xml;
using System.Xml.Serialization;
using org.basex.io.serial;
using org.basex.query;
using org.basex.query.value;
using org.basex.query.value.node;

using mesdian;
using org.basex.core;
using org.basex.io;
using System.Web.Script.Serialization;

namespace Belterel
{
	class ActivarSeñal : IObrero
	{
		/// <summary>
		/// Assigned at the start of each AtenderTarea call, before any private helper that logs
		/// through it runs.
		/// </summary>
		private ILog log;
		public string Nombre => "activar-señal";
		public string Descripcion => "Ejecuta Consultas XQuery para activar una señal";


		public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
		{
			log = logger;

			IRespuesta resultado = new Documento(solicitud);

			try
			{
				string variablesentrada = Parametro(false, tarea,"variables-entrada", "");  
				// Defaults to the expanded parameter text; a non-empty campo-entrada replaces it
				// with the raw request field, which may be an XmlDocument or a dictionary rather
				// than a string.
				object contexto = Parametro(false, tarea,"contexto","");

				string campoentrada = Parametro(false, tarea,"campo-entrada","");
				if (campoentrada != "") contexto = solicitud.Campos[campoentrada];

				// A missing required parameter throws from Parametro and ends in the catch below
				// as an Error response.
				string senal = Parametro(true, tarea,"señal");
				string consulta = Parametro(true, tarea,"consulta");

				Value resp = EjecutarConsulta(tarea, consulta, contexto, variablesentrada);
				SerializerOptions opt = new SerializerOptions();
				org.basex.io.@out.ArrayOutput serializado = resp.serialize(opt);

				log.Debug("SEÑAL","Result", serializado.ToString());

				resultado.Campos[senal] = serializado.ToString();
				resultado.Estado = EstadoRespuesta.Completada;

			}
			catch (Exception ex)
			{
				log.Error("SEÑAL", ex, "");
				resultado.ReportarError(Nombre, ex.Message);
				// Both the outer message and any inner message are reported, but only the outer
				// one goes into __error.
				if (ex.InnerException != null) resultado.ReportarError(Nombre, ex.InnerException.Message);

				resultado.Campos["__error"] = ex.Message;
				resultado.Estado = EstadoRespuesta.Error;
			}

			return resultado;
		}

		/// <summary>
		/// valor must not be null, since GetType and ToString are called on it; the first branch
		/// matches only the exact XmlDocument type.
		/// </summary>
		private object ConvertirValor(object valor)
		{
			object valnodo;

			if (valor.GetType().Equals(typeof(XmlDocument)))
			{
				// Only DocumentElement.OuterXml is parsed, so anything outside the root element is
				// not included in the node.
				IO ioin = new IOContent(((XmlDocument)valor).DocumentElement.OuterXml);
				DBNode cxmlnodo = new DBNode(ioin);

				valnodo = cxmlnodo;
			}
			else if (valor is Dictionary<string, object>)
			{
				JavaScriptSerializer jSearializer = new JavaScriptSerializer();
				// The limit is raised so that large dictionaries do not exceed the serializer's
				// default maximum length.
				jSearializer.MaxJsonLength = int.MaxValue;
				valnodo = jSearializer.Serialize(valor);
			}
			else
			{
				string valstr = valor.ToString();
				if (valstr != "")
				{
					// The first non-whitespace character decides: "  <a/>" is tried as XML, while
					// "abc" is kept as it is; the empty check above keeps Substring from running
					// on "".
					string primero = valstr.TrimStart().Substring(0, 1);
					if (primero == "<")
					{
						// Podría ser xml
						try
						{
							// If parsing fails, the exception is swallowed and the original object
							// is returned, so text such as "<5 items" still reaches the query as a
							// string.
							IO ioin = new IOContent(valstr);
							DBNode cxmlnodo = new DBNode(ioin);

							valnodo =cxmlnodo;
						}
						catch (Exception) { valnodo = valor; }
					}
					else
					{
						valnodo = valor;
					}
				}
				else
				{
					valnodo = valor;
				}
			}

			return valnodo;
		}

		/// <summary>
		/// Reads the field from tarea.Solicitud; if conversion throws, the error is logged and the
		/// raw field value is returned.
		/// </summary>
		private object ConvertirVariable(Tarea tarea, string campo)
		{
			object valor = tarea.Solicitud.Campos[campo];
			try
			{
				valor = ConvertirValor(valor);
			}
			catch (Exception ex)
			{
				log.Error("Variables", ex, campo);
			}

			return valor;
		}

		/// <summary>
		/// Each name is bound separately, so an error on one is logged and the rest are still
		/// bound; empty entries from ",," or a trailing comma are skipped.
		/// </summary>
		private void EntregarVariables(Tarea tarea, string variables, QueryProcessor proc)
		{
			string[] variablespasar = variables.Split(',');

			foreach (string variable in variablespasar)
			{
				try
				{
					if (variable.Trim() == "") continue;
					
					object valor = ConvertirVariable(tarea, variable);

					// Only DBNode values are bound as nodes; everything else, including JSON
					// produced from dictionaries, is bound as its ToString text.
					if (valor is DBNode)
					{
						log.Debug(Nombre, "VARIABLES", "Asignando variable tipo NODO: " + variable);
						proc.bind(variable, (DBNode)valor);
					}
					else
					{
						log.Debug(Nombre, "VARIABLES", "Asignando variable tipo CADENA: " + variable + "=" + valor.ToString());
						proc.bind(variable, valor.ToString());
					}
				}
				catch (Exception ex)
				{
					log.Error("Variables", ex, variable);
				}
			}
		}

		/// <summary>
		/// For variables "a,b" the query is prefixed with "declare variable $a external :=
		/// ();declare variable $b external := ();", so each variable defaults to the empty sequence
		/// when it is not bound.
		/// </summary>
		private Value EjecutarConsulta(Tarea tarea, string consulta, object contexto, string variables)
		{
			Context ctx = new Context();

			string variablest = "";
			foreach (string variable in variables.Split(','))
				if (variable.Trim() != "") variablest = variablest + "declare variable $" + variable + " external := ();";

			consulta = variablest + consulta;

			Value resultado;

			using (QueryProcessor proc = new QueryProcessor(consulta, ctx))
			{
				// An empty context means no context item, and a value that does not convert to a
				// DBNode is ignored.
				if (contexto.ToString() != "")
				{
					try
					{
						object entrada = ConvertirValor(contexto);
						if (entrada is DBNode) proc.context(entrada);
					}
					catch (Exception ex)
					{
						log.Error("Contexto", ex, "");
					}
				}

				EntregarVariables(tarea, variables, proc);

				// Relative paths in the query, such as doc() arguments, resolve against the
				// process's current directory.
				proc.sc.baseURI(Environment.CurrentDirectory + @"\.");
				resultado = proc.value();
			}
			return resultado;
		}

		/// <summary>
		/// An empty value is rejected when required, or otherwise replaced by defecto; the chosen
		/// value is then expanded with Mustache against the request fields and logged at debug
		/// level.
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
				valor = defecto;
			}
			valor = Mustache.Aplicar(valor, tarea.Solicitud.Campos.Diccionario);
			log.Debug(Nombre, parametro, valor);
			return valor;
		}

	}


}
