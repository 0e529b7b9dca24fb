/*
 * Fires its rule once when started: Iniciar launches a thread that sends a single Documento with
 * the rule name and the current time to the Ejecutivo, then ends. Cargar only stores the Ejecutivo
 * and rule name and creates the logger, so it must run before Iniciar.
 */
using System;
using System.Collections.Generic;

namespace Belterel.Vigilantes
{
	internal class VigilanteInicio : IVigilante
	{
		private Ejecutivo ejecutivo;
		private string nombreregla;
		private ILog Log;

		System.Threading.Thread hilo = null;

		private DateTime proximaEjecucion;
		private EstadoVigilante estado;
		private Boolean terminado = false;

		public VigilanteInicio()
		{
			estado = EstadoVigilante.Detenido;
		}

		public void Cargar(Ejecutivo ejecutivo, IDictionary<String, String> variables, string nombreregla)
		{
			this.nombreregla = nombreregla;
			this.ejecutivo = ejecutivo;
			Log = LoggerFactory.Nuevo("vigilante-inicio");
		}

		public void Procesar()
		{
			// The Documento holds two pairs: regla with the rule name, and __fechaactual with the
			// local time of the call.
			ejecutivo.ProcesarSolicitud(new Documento(null, "regla", nombreregla, "__fechaactual", DateTime.Now));


		}

		public void HiloPrincipal()
		{
			try
			{
				estado = EstadoVigilante.Procesando;
				Procesar();
				// After the single run the state returns to Detenido, so Habilitado reads false
				// once the rule has fired.
				estado = EstadoVigilante.Detenido;
			}
			catch (Exception e)
			{
				estado = EstadoVigilante.Error;
				// Errors raised after Detener has set terminado are not logged.
				if (!terminado) Log.Error("HiloPrincipal", e);
			}
		}

		public void Iniciar()
		{
			// terminado is not reset here, so after a Detener it stays true and only suppresses
			// error logging on later runs.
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
			get { return "inicio"; }
		}

		public string Descripcion
		{
			get { return "Inicia una tarea al cargar Belterel"; }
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
