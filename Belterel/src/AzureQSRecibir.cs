/*
 * Takes one message from an Azure Storage queue, writes its text into a response field, optionally
 * spreads the top-level entries of a JSON object into separate fields, and then deletes the
 * message. Missing required parameters and storage errors are logged and rethrown rather than
 * being turned into an error response.
 */
using System;
using System.Collections.Generic;

using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Queue;

namespace Belterel
{
	class AzureQSRecibir : IObrero
	{
		private ILog log;
		public string Nombre => "azureqs-recibir";
		public string Descripcion => "Recibe un mensaje de una cola Azure Queue Service";

		public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
		{
			log = logger;
			IRespuesta resultado = new Documento(solicitud);

			try
			{
				string colanombre = Parametro(true, tarea, "cola");
				string cs = Parametro(true, tarea, "cs");

				string camposalida = Parametro(false, tarea, "campo-salida", "contenido");
				string materializar = Parametro(false, tarea, "materializar");

				CloudStorageAccount cuenta = CloudStorageAccount.Parse(cs);
				CloudQueueClient queueClient = cuenta.CreateCloudQueueClient();
				CloudQueue queue = queueClient.GetQueueReference(colanombre);
				// With EncodeMessage false, the body is read as raw text instead of being
				// Base64-decoded.
				queue.EncodeMessage = false;

				log.Info(Nombre, "Recibiendo mensaje.");

				CloudQueueMessage mensaje = null;

				try
				{
					// GetMessage returns null on an empty queue; no field or state is then set on
					// the response.
					mensaje = queue.GetMessage();

					if (mensaje!=null)
					{
						log.Info("Recibiendo mensaje", mensaje.Id);
						resultado.Campos[camposalida] = mensaje.AsString;

						//Manejo de mensajes Json
						if (materializar == "si")
						{
							Dictionary<string, object> dcto;
							System.Web.Script.Serialization.JavaScriptSerializer oSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
							dcto = oSerializer.Deserialize<Dictionary<string, object>>(mensaje.AsString);
							// Runs only when materializar is exactly "si"; JSON keys overwrite
							// existing fields, including the output field.
							foreach (var campo in dcto) resultado.Campos[campo.Key] = campo.Value;
						}

						log.Info(Nombre, "Mensaje recibido.");
						resultado.Estado = EstadoRespuesta.Completada;
					}
				}
				finally
				{
					// The delete sits in finally, so a received message is removed even when JSON
					// parsing fails.
					if (mensaje != null) queue.DeleteMessage(mensaje);
				}
			}
			catch (Exception ex)
			{
				log.Error("AzureQS Recibir", ex, "");
				throw ex;
			}

			return resultado;
		}
		/// <summary>
		/// An empty value is rejected when required, or otherwise replaced by defecto; the chosen
		/// value is then expanded with Mustache against the request fields.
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
