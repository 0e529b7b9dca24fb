using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Belterel.Vigilantes
{
	/// <summary>
	/// Watcher that serves one connection at a time: it reads one message, runs the rule, writes
	/// one reply line and closes.
	/// </summary>
	internal class VigilanteTCP : IVigilante
	{
		private Ejecutivo ejecutivo;
		private string nombreregla;
		private string campomensaje;
		ILog log;
		TcpListener server = null;
		System.Threading.Thread hilo = null;
		private EstadoVigilante estado;
		private Boolean terminado = false;

		public VigilanteTCP()
		{
			estado = EstadoVigilante.Detenido;
			log = LoggerFactory.Nuevo("tcp");
		}

		public void Cargar(Ejecutivo ejecutivo, IDictionary<String, String> variables, string nombreregla)
		{
			try
			{
				this.ejecutivo = ejecutivo;
				this.nombreregla = nombreregla;
				string puerto = variables["puerto"];
				string ip = variables["ip"];
				// An empty "ip" binds to the first IPv4 address of the host.
				if (ip == "")
					ip = VigilanteTCPXML.GetLocalIPAddress();
				if (!variables.TryGetValue("campo-mensaje", out campomensaje)) campomensaje = "contenido";
				log.Info("CARGAR", "Abriendo servidor TCP en " + ip + ":" + puerto);
				server = new TcpListener(IPAddress.Parse(ip), int.Parse(puerto));
			}
			catch (Exception e)
			{
				log.Error("Cargar", e);
				// After a failure server may stay null, and Iniciar then returns without starting
				// a thread.
				estado = EstadoVigilante.Error;
			}
		}

		/// <summary>
		/// Atiende una conexión: lo que llega en ella es un mensaje, la respuesta de la regla vuelve por el socket
		/// </summary>
		public void Procesar()
		{
			using (TcpClient client = server.AcceptTcpClient())
			{
				NetworkStream stream = client.GetStream();
				byte[] bytes = new byte[8192];
				System.IO.MemoryStream mensaje = new System.IO.MemoryStream();
				do
				{
					int leidos = stream.Read(bytes, 0, bytes.Length);
					// Zero bytes means the peer closed its side, so the message ends there.
					if (leidos == 0) break;
					mensaje.Write(bytes, 0, leidos);
				} while (client.Client.Poll(500000, SelectMode.SelectRead)); // tcp-send no cierra su envío: el mensaje termina tras medio segundo sin datos nuevos

				Dictionary<string, object> documento = new Dictionary<string, object>();
				documento["regla"] = nombreregla;
				// The whole message is decoded once after reading, so a UTF-8 character split
				// across reads stays intact.
				documento[campomensaje] = Encoding.UTF8.GetString(mensaje.ToArray());
				IRespuesta r = ejecutivo.ProcesarSolicitud(new Documento(null, documento));
				if (r.Estado == EstadoRespuesta.Error)
					log.Info("respuesta", "Error de procesamiento del mensaje");

				string s;
				// With annexes, the reply comes from the last one: its result field if
				// CampoResultado is set, otherwise all its fields serialized.
				if (r.Anexos.Count > 0)
				{
					var anexo = r.Anexos[r.Anexos.Count - 1];
					var ra = (IRespuesta)anexo;
					if (ra.CampoResultado != "")
						s = anexo.Campos[ra.CampoResultado].ToString();
					else
						s = anexo.Campos.Serializar();
				}
				else
					s = r.Serializar();

				byte[] msg = Encoding.UTF8.GetBytes(s + "\r\n");
				stream.Write(msg, 0, msg.Length);
				log.Debug("result", "", s);
			}
		}

		public void HiloPrincipal()
		{
			try
			{
				server.Start();
				while (!terminado)
				{
					estado = EstadoVigilante.Esperando;
					try
					{
						Procesar();
					}
					catch (Exception e)
					{
						// Detener stops the listener, which makes the blocked AcceptTcpClient
						// throw. terminado is already true, so nothing is logged and the loop
						// exits.
						if (!terminado) log.Error("Procesar", e);
					}
				}
			}
			catch (Exception e)
			{
				log.Error(Nombre, e, "HiloPrincipal");
				estado = EstadoVigilante.Error;
			}
		}

		public void Iniciar()
		{
			if (server == null) return;
			terminado = false;
			estado = EstadoVigilante.Esperando;
			hilo = new System.Threading.Thread(HiloPrincipal);
			// A background thread does not keep the process alive.
			hilo.IsBackground = true;
			hilo.Start();
		}

		public void Detener()
		{
			terminado = true;
			if (server != null)
				server.Stop();
			estado = EstadoVigilante.Detenido;
		}

		public string Nombre
		{
			get { return "tcp"; }
		}

		public string Descripcion
		{
			get { return "Inicia una tarea con cada mensaje que llega a través de un socket TCP"; }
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
