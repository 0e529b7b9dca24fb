/*
 * Watches an MSMQ queue from a dedicated thread and hands each message to the Ejecutivo as a
 * Documento. Cargar reads the queue path and the optional field names and opens the queue. Iniciar
 * then starts HiloPrincipal, which calls Procesar every 200 ms until Detener sets terminado.
 * Procesar peeks at the head message, runs the rule, and only afterwards removes the message with
 * Receive, so the message stays on the queue while the rule runs.
 */
using System;
using System.Collections.Generic;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Messaging;

namespace Belterel.Vigilantes
{
	internal class VigilanteMSMQ : IVigilante
	{
		private Ejecutivo ejecutivo;
		private string nombreregla;
		private String cola = string.Empty;
		private string materializar;
		private string campomensaje;
		private string campoetiqueta;
		ILog log;

		System.Messaging.MessageQueue msMq;
		System.Threading.Thread hilo = null;

		private DateTime proximaEjecucion;
		private EstadoVigilante estado;
		private Boolean terminado = false;

		public VigilanteMSMQ()
		{
			estado = EstadoVigilante.Detenido;
			log = LoggerFactory.Nuevo("msmq");
		}

		public void Cargar(Ejecutivo ejecutivo, IDictionary<String, String> variables, string nombreregla)
		{
			this.ejecutivo = ejecutivo;
			this.nombreregla = nombreregla;

			// "cola" is required, since the indexer throws when it is missing. The three optional
			// keys fall back to "", "contenido" and "etiqueta".
			cola = variables["cola"];

			if (!variables.TryGetValue("materializar", out  materializar)) materializar = "";
			materializar = materializar.ToLower();
			log.Debug("materializar", "CONFIG", materializar);

			if (!variables.TryGetValue("campo-mensaje", out  campomensaje)) campomensaje = "contenido";
			log.Debug("campomensaje", "CONFIG", campomensaje);

			if (!variables.TryGetValue("campo-etiqueta", out  campoetiqueta)) campoetiqueta = "etiqueta";
			log.Debug("campoetiqueta", "CONFIG", campoetiqueta);

			log.Info("CARGAR", "Abriendo cola " + cola);

			msMq = new System.Messaging.MessageQueue(cola);
		}

		public void Procesar()
		{
			// The formatter is set again on every call, including after the queue object was
			// recreated on error, so Body is always read as an XML-serialized string.
			msMq.Formatter = new XmlMessageFormatter(new Type[] { typeof(String) });

			Message m = null;
			try
			{
				// Peek waits up to one minute without removing the message. A timeout raises
				// IOTimeout, which is treated as an empty queue.
				m = msMq.Peek(new TimeSpan(0, 1, 0));
			}
			catch (MessageQueueException mqe)
			{
				if (mqe.MessageQueueErrorCode == MessageQueueErrorCode.IOTimeout)
				{
				}
				else
				{
					log.Error("peek", mqe);

					// Any other queue error closes and reopens the queue at the same path. m stays
					// null, so nothing is processed this round.
					msMq.Close();
					msMq = null;

					log.Info("RECIBIR", "Abriendo de nuevo cola " + cola);

					msMq = new System.Messaging.MessageQueue(cola);
				}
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

					if(materializar == "si")
					{
						System.Web.Script.Serialization.JavaScriptSerializer ser = new System.Web.Script.Serialization.JavaScriptSerializer();
										
						// With materializar set to "si", the string body must be a JSON object.
						// Its keys become fields, and the fixed fields below overwrite any
						// duplicates.
						documento = ser.Deserialize<Dictionary<string,object>>(m.Body.ToString());
					}
					else
					{
						documento = new Dictionary<string, object>(); 
					}
					
					documento["regla"] = nombreregla;
					documento[campoetiqueta] = m.Label;
					// __msgid passes the MSMQ message id to the rule alongside the label and the
					// raw body.
					documento["__msgid"] = m.Id;
					documento[campomensaje] = m.Body.ToString();



					IRespuesta r = ejecutivo.ProcesarSolicitud(new Documento(null, documento));
					
					if (r.Estado != EstadoRespuesta.Error)
					{
						// Receive takes the current head of the queue, which is expected to be the
						// message just peeked. It runs on success, on an error response and after
						// an exception alike.
						msMq.Receive();
					}
					else {
						log.Info("respuesta", "Error de procesamiento del mensaje");
						msMq.Receive();
					}
				}
				catch (System.Exception e)
				{
					log.Error("respuesta", e);
					msMq.Receive();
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
			if (hilo != null && terminado) hilo.Abort(); // el hilo detenido que aún no termina no sigue junto al nuevo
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
					log.Info("Vigilante", "Cerrando proceso en estado de espera");
					// Only an idle thread is aborted. A thread that is processing finishes its
					// current message and then sees terminado.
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
			get { return "MSMQ"; }
		}

		public string Descripcion
		{
			get { return "Inicia una tarea a la llegada de un mensaje en una cola MSMQ"; }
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
