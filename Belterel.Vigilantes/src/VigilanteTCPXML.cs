/*
 * Serves a TCP port where a client sends a stream of XML documents and gets back one reply line
 * per document. Cargar resolves the address and port and creates the listener. HiloPrincipal
 * starts the listener and calls Procesar in a loop; each call accepts one client and serves it
 * until the stream ends or fails. Each document is wrapped with the rule name into a Documento and
 * run through the Ejecutivo, and the result is written back as UTF-8 text ending in CR LF. Detener
 * stops the listener, which also interrupts a blocked accept.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;

namespace Belterel.Vigilantes
{
	internal class VigilanteTCPXML : IVigilante
	{
		private Ejecutivo ejecutivo;
		private string nombreregla;
		private String puerto;
		private String ip;
		private string materializar;
		private string campomensaje;
		private string camporesultado;
		ILog log;
		TcpListener server = null;
		System.Threading.Thread hilo = null;
		private DateTime proximaEjecucion;
		private EstadoVigilante estado;
		private Boolean terminado = false;

		public VigilanteTCPXML()
		{
			estado = EstadoVigilante.Detenido;
			log = LoggerFactory.Nuevo("tcp-xml");
		}

		/// <summary>
		/// Returns the first IPv4 address that DNS resolves for the local host name, and throws
		/// when there is none.
		/// </summary>
		public static string GetLocalIPAddress()
		{
			var host = Dns.GetHostEntry(Dns.GetHostName());
			foreach (var ip in host.AddressList)
			{
				if (ip.AddressFamily == AddressFamily.InterNetwork)
				{
					return ip.ToString();
				}
			}
			throw new Exception("No network adapters with an IPv4 address in the system!");
		}

		public void Cargar(Ejecutivo ejecutivo, IDictionary<String, String> variables, string nombreregla)
		{
			try
			{
				this.ejecutivo = ejecutivo;
				this.nombreregla = nombreregla;

				// Both "puerto" and "ip" are required keys. An empty ip selects the local IPv4
				// address.
				puerto = variables["puerto"];
				ip = variables["ip"];

				//// Set the IpAddress property to dynamically assigned address
				if (ip == "") {
					ip = GetLocalIPAddress();
				}

				if (!variables.TryGetValue("campo-mensaje", out campomensaje)) campomensaje = "contenido";
				log.Debug("campomensaje", "CONFIG", campomensaje);

				log.Info("CARGAR", "Abriendo servidor TCP en " + ip + ":" + puerto);

				// Create an instance of the TcpListener class.
				IPAddress localAddr = IPAddress.Parse(ip);
				server = new TcpListener(localAddr, int.Parse(puerto));


			}
			catch (Exception e)
			{
				// A failure here, such as a missing key or a non-numeric port, is only printed.
				// server stays null, so HiloPrincipal later fails at server.Start and logs that
				// error.
				Console.WriteLine("Error en Cargar: {0}", e.Message);
			}

		}

		public void Procesar()
		{
			// Buffer for reading data
			const int readBufferSize = 256;

			Byte[] bytes = new Byte[readBufferSize];

			// Enter the listening loop.
			Console.Write("Waiting for a connection... ");

			// Perform a blocking call to accept requests.
			// You could also use server.AcceptSocket() here.
			TcpClient client = server.AcceptTcpClient();
			Console.WriteLine("Connected!");

			// Get a stream object for reading and writing
			NetworkStream stream = client.GetStream();

			// The reader splits the network stream into successive XmlDocument values. A null from
			// GetNext ends the current batch of documents.
			TCPXMLReader xreader = new TCPXMLReader(stream);

			while (true) // conexion persistente
			{
				try
				{
					XmlDocument xdoc = xreader.GetNext();

					while(xdoc != null)
					{
						var xml = xdoc.OuterXml;

						Console.WriteLine(xml);

						Console.WriteLine("End of Message.");

						Dictionary<string,object> documento = new Dictionary<string, object>();
						

						documento["regla"] = nombreregla;
						// The document's outer XML text, not its parsed content, is passed under
						// campomensaje.
						documento[campomensaje] = xml;

						IRespuesta r = ejecutivo.ProcesarSolicitud(new Documento(null, documento));

						Console.WriteLine("Belterel finished.");

						if (r.Estado != EstadoRespuesta.Error)
						{
								Console.WriteLine("Success!!");
						}
						else
						{
							Console.WriteLine("Error!");
							log.Info("respuesta", "Error de procesamiento del mensaje");
						}

						string s;
						// The reply comes from the last attachment when there is one: its
						// CampoResultado field if that is named, otherwise all of its fields
						// serialized. With no attachments, the whole response is serialized. For
						// example, with three anexos and CampoResultado "total", the reply is
						// Campos["total"] of the third.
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

						byte[] msg = System.Text.Encoding.UTF8.GetBytes(s);
						stream.Write(msg, 0, msg.Length);
						// CR (13) and LF (10) end each reply so the client can read replies line
						// by line.
						stream.WriteByte(13);
						stream.WriteByte(10);
						Console.WriteLine("Sent: {0}", s);


						log.Debug("result", "", s);
						xdoc = xreader.GetNext();
					}

					// When the reader has no more documents, the loop ends if the socket reports
					// itself disconnected; otherwise it asks the reader again.
					if (!server.Server.Connected) {
						Console.WriteLine("Disconnected!!!");
						break; //salir del loop de mensajes
					}
				}
				catch (Exception e)
				{
					log.Error("Main loop", e);
					Console.WriteLine("Loop error: {0}", e.Message);
					// Any error, including one from the Ejecutivo, ends this connection. The
					// client is then closed, and HiloPrincipal goes back to waiting for the next
					// one.
					break; //salir del loop de mensajes
				}
			}
			
			client.Close();
		}

		public void HiloPrincipal()
		{
			try
			{
				// One listener serves all connections in turn. Only one client is handled at a
				// time, because Procesar blocks until that client's loop ends.
				server.Start();

				//wait for a connection

				while (!terminado)
				{
					estado = EstadoVigilante.Procesando;
					Procesar();
					estado = EstadoVigilante.Esperando;
					System.Threading.Thread.Sleep(200);
				}
				server.Stop();
				hilo.Abort();
			}
			catch (Exception e)
			{
				log.Error(Nombre, e, "HiloPrincipal");
			}
		}

		public void Iniciar()
		{
			terminado = false;
			estado = EstadoVigilante.Esperando;
			hilo = new System.Threading.Thread(HiloPrincipal);
			hilo.IsBackground = true; // corresponde a isDaemon
			hilo.Start();
		}

		public void Detener()
		{
			terminado = true;
			// Stopping the listener first makes a blocked AcceptTcpClient throw, which lets the
			// thread leave Procesar. The exception is logged by HiloPrincipal's catch.
			if (server != null)
				server.Stop();
			
			if (hilo != null)
			{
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
			get { return "tcp-xml"; }
		}

		public string Descripcion
		{
			get { return "Inicia una tarea a la llegada de un mensaje a través de un socket TCP"; }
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
