/*
 * Polls an Amazon SQS queue from a dedicated thread and hands each message body to the Ejecutivo.
 * Cargar builds the client from the queue URL, access key and secret, taking the region from the
 * URL host, and prepares one receive request that every poll reuses. HiloPrincipal runs Procesar
 * synchronously every second until Detener sets terminado. Procesar handles one received batch
 * and, when borrar is set, deletes each message after its rule succeeds.
 */
using System;
using System.Collections.Generic;

using Amazon;
using Amazon.SQS;
using Amazon.SQS.Model;

namespace Belterel.Vigilantes
{
	internal class VigilanteSQS : IVigilante
	{
		private Ejecutivo ejecutivo;
		private string nombreregla;
		private ILog Log;

		private AmazonSQSClient sqsClient;
		private ReceiveMessageRequest receiveMessageRequest;

		public String QueueUrl { get; set; }
		public String AccessKey { get; set; }
		public String Secret { get; set; }

		System.Threading.Thread hilo = null;

		private DateTime proximaEjecucion;
		private EstadoVigilante estado;
		private Boolean terminado = false;
		/// <summary>
		/// Whether handled messages are deleted; defaults to true.
		/// </summary>
		private bool borrar = true;

		private string materializar;
		private string campomensaje;
		/// <summary>
		/// Batch size for the receive request. 0 leaves the SDK default in place.
		/// </summary>
		private int maxmensajes;

		public VigilanteSQS()
		{
			estado = EstadoVigilante.Detenido;
			Log = LoggerFactory.Nuevo("sqs");
		}

		public static RegionEndpoint ConvertToRegionEndpoint(String regionName)
		{

			return RegionEndpoint.GetBySystemName(regionName);
		}

		RegionEndpoint getRegionFromSQSURL(String url)
		{
			try
			{
				String regionName = url.Split('.')[1];

				return ConvertToRegionEndpoint(regionName);
			}
			catch (Exception e)
			{
				// Any failure, including a URL with no dot, is rethrown with the URL in its
				// message, so Cargar fails.
				throw new Exception("No se puede obtener la region de la URL " + url, e);
			}
		}

		public void Cargar(Ejecutivo ejecutivo, IDictionary<String, String> variables, string nombreregla)
		{
			this.ejecutivo = ejecutivo;
			this.nombreregla = nombreregla;
			QueueUrl = variables["url"];
			Log.Debug("SQS", "url", QueueUrl);
			AccessKey = variables["access-key"];
			Log.Debug("SQS", "access-key", AccessKey);
			Secret = variables["secret"];
			Log.Debug("SQS", "secret", "********");

			sqsClient = new AmazonSQSClient(AccessKey, Secret, getRegionFromSQSURL(QueueUrl));

			receiveMessageRequest = new ReceiveMessageRequest();
			receiveMessageRequest.QueueUrl = QueueUrl;

			if (!variables.TryGetValue("materializar", out  materializar)) materializar = "";
			materializar = materializar.ToLower();
			Log.Debug("SQS", "materializar", materializar);

			if (!variables.TryGetValue("campo-mensaje", out  campomensaje)) campomensaje = "contenido";
			Log.Debug("SQS", "campo-mensaje", campomensaje);

			var borrarstr = "si";
			if (variables.TryGetValue("borrar", out borrarstr)) Log.Debug("SQS", "borrar", borrarstr);
			else borrarstr = "si";
			// Only "si", in any case, keeps deletion on. Any other value, such as "no" or "true",
			// turns it off.
			borrar = borrarstr.ToLower() == "si";

			maxmensajes = 0;
			var strmaxmensajes = "";
			// A missing or non-numeric max-mensajes leaves maxmensajes at 0, so the request keeps
			// its default size.
			if (variables.TryGetValue("max-mensajes", out strmaxmensajes)) Int32.TryParse(strmaxmensajes, out maxmensajes);
			Log.Debug("SQS", "max-mensajes", strmaxmensajes);

			if (maxmensajes > 0) receiveMessageRequest.MaxNumberOfMessages = maxmensajes;
		}

		public async System.Threading.Tasks.Task Procesar ()
		{
			ReceiveMessageResponse response = await sqsClient.ReceiveMessageAsync(receiveMessageRequest);

			foreach (var message in response.Messages)
			{
				try
				{
					// The rule receives only its name and the message body, stored under
					// campomensaje.
					ejecutivo.ProcesarSolicitud(new Documento(null, "regla", nombreregla, campomensaje, message.Body));

					// Deletion uses the receipt handle from this receive. A message that is not
					// deleted, because borrar is off or processing threw, becomes visible on the
					// queue again after its visibility timeout and is received again.
					if (borrar)
						await sqsClient.DeleteMessageAsync(QueueUrl, message.ReceiptHandle);
				}
				catch (Exception ex)
				{
					// A failure in one message is logged and the loop moves on to the rest of the
					// batch.
					Log.Error("VigilanteSQS.Procesar", ex, "El mensaje debe ser borrado manualmente en la consola de SQS");
				}
			}

		}

		public void HiloPrincipal()
		{

			try
			{
				while (!terminado)
				{
					estado = EstadoVigilante.Procesando;
					// Wait blocks this thread until the batch is done. A failed receive surfaces
					// here as an exception, which ends the loop and leaves estado at Error.
					Procesar().Wait();
					estado = EstadoVigilante.Esperando;
					System.Threading.Thread.Sleep(1000);
				}

				hilo.Abort();
			}
			catch (Exception e)
			{
				estado = EstadoVigilante.Error;

				Log.Error("SQS", e);

				hilo.Abort();
			}
		}

		public void Iniciar()
		{
			terminado = false;
			estado = EstadoVigilante.Esperando;
			hilo = new System.Threading.Thread(HiloPrincipal);
			hilo.Start();
		}

		public void Detener()
		{
			terminado = true;
			if (hilo != null)
			{
				if (estado == EstadoVigilante.Esperando)
				{
					Log.Info("Vigilante", "Cerrando proceso en estado de espera");
					hilo.Abort();
				}
				else
				{
					Log.Info("Vigilante", "Abortando procesos en ejecución");
				}
				estado = EstadoVigilante.Detenido;
			}
		}

		public DateTime ProximaEjecucion
		{
			get
			{
				return proximaEjecucion;
			}
			set
			{
				lock (this)
				{
					proximaEjecucion = value;
				}
			}
		}

		public string Nombre
		{
			get { return "AmazonSQS"; }
		}

		public string Descripcion
		{
			get { return "Inicia una tarea a la llegada de un mensaje en una cola Amazon SQS"; }
		}

		EstadoVigilante IVigilante.Estado
		{
			get { return estado; }
		}

		public bool Habilitado
		{
			get { return estado != EstadoVigilante.Detenido && estado != EstadoVigilante.Error; }
			set { if (value) Iniciar(); else Detener(); }
		}

		public string Info
		{
			get { return Nombre + " (" + estado + ") "; }
		}
	}

}
