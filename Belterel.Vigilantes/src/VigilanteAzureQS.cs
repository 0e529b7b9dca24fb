/*
 * Polls an Azure Storage queue on a dedicated thread and turns each message into a Documento for
 * the Ejecutivo. Cargar must run first, because it reads the connection string and queue name and
 * builds the queue reference that Procesar uses. Iniciar starts HiloPrincipal, which calls
 * Procesar every 200 ms until Detener sets terminado. estado records which phase the thread is in,
 * and it drives both Habilitado and how Detener stops the thread.
 */
using System;
using System.Collections.Generic;
using System.Resources;
using System.Runtime.CompilerServices;
using Microsoft.Azure;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Queue;

namespace Belterel.Vigilantes
{
	internal class VigilanteAzureQS : IVigilante
	{
		private Ejecutivo ejecutivo;
		private string nombreregla;
		/// <summary>
		/// Storage connection string, parsed by CloudStorageAccount.Parse in Cargar.
		/// </summary>
		private String cs = string.Empty;
		private String cola = string.Empty;
		private string materializar;
		private string campomensaje;
		ILog log;

		CloudStorageAccount storageAccount;
		CloudQueueClient queueClient;
		CloudQueue queue;

		System.Threading.Thread hilo = null;

		private DateTime proximaEjecucion;
		private EstadoVigilante estado;
		private Boolean terminado = false;

		public VigilanteAzureQS()
		{
			estado = EstadoVigilante.Detenido;
			log = LoggerFactory.Nuevo("azureqs");
		}

		public void Cargar(Ejecutivo ejecutivo, IDictionary<String, String> variables, string nombreregla)
		{
			this.ejecutivo = ejecutivo;
			this.nombreregla = nombreregla;
			
			// The indexer throws KeyNotFoundException when "cs" or "cola" is absent, so both keys
			// are required; materializar and campo-mensaje fall back to "" and "contenido".
			cs = variables["cs"];
			cola = variables["cola"];

			if (!variables.TryGetValue("materializar", out  materializar)) materializar = "";
			materializar = materializar.ToLower();
			log.Debug("materializar", "CONFIG", materializar);

			if (!variables.TryGetValue("campo-mensaje", out  campomensaje)) campomensaje = "contenido";
			log.Debug("campomensaje", "CONFIG", campomensaje);

			log.Info("CARGAR", "Abriendo cola " + cola);

			storageAccount = CloudStorageAccount.Parse(cs);
			queueClient = storageAccount.CreateCloudQueueClient();
			queue = queueClient.GetQueueReference(cola);
			// With encoding off, the message text is read as stored instead of being
			// Base64-decoded, so senders must put raw text on the queue.
			queue.EncodeMessage = false;
		}

		public void Procesar()
		{
			CloudQueueMessage m = null;

			try
			{
				// GetMessage returns null on an empty queue. A failure is logged and also leaves m
				// null, so this poll simply ends.
				m = queue.GetMessage();
			}
			catch (System.Exception e)
			{
				log.Error("recibir", e);
			}

			if (m != null)
			{
				try
				{
					log.Info("Recibiendo mensaje", m.Id);

					Dictionary<string,object> documento;
					
					// Only "si" parses the body as a JSON object, and it matches in any case
					// because Cargar lowered the value. For example, body {"id":5} yields the keys
					// id, regla and contenido.
					if(materializar == "si")
					{
					
						System.Web.Script.Serialization.JavaScriptSerializer ser = new System.Web.Script.Serialization.JavaScriptSerializer();
										
						documento = ser.Deserialize<Dictionary<string,object>>(m.AsString);
					}
					else
					{
						documento = new Dictionary<string, object>(); 
					}
					
					// These writes overwrite any keys of the same name from the parsed body, so
					// the rule name and the raw text are always present.
					documento["regla"] = nombreregla;
					documento[campomensaje] = m.AsString;



					IRespuesta r = ejecutivo.ProcesarSolicitud(new Documento(null, documento));

					if (r.Estado != EstadoRespuesta.Error)
					{
						// The message is deleted on success, on an error response and after an
						// exception alike, so a failed message is not retried from the queue.
						queue.DeleteMessage(m);
					}
					else
					{
						log.Info("respuesta", "Error de procesamiento del mensaje");
						queue.DeleteMessage(m);
					}
				}
				catch (System.Exception e)
				{
					log.Error("respuesta", e);
					queue.DeleteMessage(m);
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
					try
					{
						Procesar();
					}
					catch (System.Exception e)
					{
						log.Error("procesar", e);
					}
					estado = EstadoVigilante.Esperando;
					System.Threading.Thread.Sleep(200);
				}

				hilo.Abort();
			}
			catch (System.Exception e)
			{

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
			
			if(hilo != null) 
			{
				// Only a thread idle between polls is aborted. A thread in Procesando is left to
				// see terminado and leave its loop after the current message.
				if (estado == EstadoVigilante.Esperando)
				{
					log.Info("Vigilante", "Cerrando proceso en estado de espera");
					hilo.Abort();
				}
				else
				{
					log.Info("Vigilante", "Abortando procesos en ejecución");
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
			get { return "AzureQS"; }
		}

		public string Descripcion
		{
			get { return "Inicia una tarea a la llegada de un mensaje en una cola Azure Queue Services"; }
		}

		EstadoVigilante IVigilante.Estado
		{
			get { return estado; }
		}

		public bool Habilitado
		{
			// True in any state other than Detenido or Error. Setting it to true starts the thread
			// and setting it to false stops it.
			get { return estado != EstadoVigilante.Detenido && estado != EstadoVigilante.Error; }
			set { if (value) Iniciar(); else Detener(); }
		}

		public string Info
		{
			get { return Nombre + " (" + estado + ") "; }
		}
	}
}
