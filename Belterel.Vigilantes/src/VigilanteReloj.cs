/*
 * Fires its rule at a fixed interval: Iniciar starts a thread that sends the Ejecutivo a Documento
 * with the rule name and the current time, then sleeps Intervalo seconds, repeating until Detener
 * sets terminado. It also keeps a per-rule map of last execution dates, with helpers that compare,
 * save and reload that map as a small JSON file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Belterel.Vigilantes
{
	internal class VigilanteReloj : IVigilante
	{
		private Ejecutivo ejecutivo;
		private string nombreregla;
		private ILog Log;

		System.Threading.Thread hilo = null;

		private DateTime proximaEjecucion;
		private EstadoVigilante estado;
		/// <summary>
		/// Seconds between runs, read from the required "intervalo" setting.
		/// </summary>
		public int Intervalo { get; set; }

		private Boolean terminado = false;

		/// <summary>
		/// Maps a rule name to its last recorded execution time. The comparison, save and load
		/// helpers all share this map.
		/// </summary>
		Dictionary<string, DateTime> controlfechas = new Dictionary<string, DateTime>();

		public VigilanteReloj()
		{
			estado = EstadoVigilante.Detenido;
		}

		public void Cargar(Ejecutivo ejecutivo, IDictionary<String, String> variables, string nombreregla)
		{
			// int.Parse throws when "intervalo" is missing or not an integer, so Cargar fails
			// before the rule name is stored.
			Intervalo = int.Parse(variables["intervalo"]);
			this.nombreregla = nombreregla;
			this.ejecutivo = ejecutivo;
			Log = LoggerFactory.Nuevo("vigilante-reloj");
		}

		void GuardarFechaRegla(string regla, DateTime ultimafecha)
		{
			var fecharegla = FechaRegla(regla);

			// A date is kept only if it is later than the stored one plus one second. For example,
			// a stored 10:00:00 rejects 10:00:01 and accepts 10:00:02. Each accepted date rewrites
			// the file named after the rule plus "-estado.json", relative to the working
			// directory.
			if (ultimafecha > fecharegla)
			{
				controlfechas[regla] = ultimafecha;
				GuardarFechas(regla + "-estado.json");
			}
		}

		DateTime FechaRegla(string regla)
		{
			try
			{
				// A missing key throws and falls into the catch, which returns the fixed default
				// start date.
				var changeTime = Convert.ToDateTime(controlfechas[regla]);
				return changeTime.AddSeconds(1);
			}
			catch
			{
				return FechaInicioPorDefecto();
			}
		}

		DateTime FechaInicioPorDefecto()
		{
			return new DateTime(2017, 3, 10);
		}

		void GuardarFechas(string archivo)
		{
			try
			{
				// Each entry is written as "key": "yyyy-MM-dd HH:mm:ss", so fractions of a second
				// are not saved and reload as zero.
				var elementos = controlfechas.Select(d => string.Format("\"{0}\": \"{1:yyyy-MM-dd HH:mm:ss}\"", d.Key, d.Value));
				var json = "{" + string.Join(",", elementos) + "}";
				System.IO.File.WriteAllText(archivo, json);
			}
			catch (Exception e)
			{
				Log.Error("Guardar Fechas", e);
			}
		}

		void CargarFechas(string archivo)
		{
			try
			{
				Log.Info("Cargar Fechas", "Cargando ultima fecha de ejecución desde " + archivo);

				if (System.IO.File.Exists(archivo))
				{
					var text = System.IO.File.ReadAllText(archivo);
					var dictionary = (new System.Web.Script.Serialization.JavaScriptSerializer()).Deserialize<Dictionary<string, string>>(text);

					// The map is cleared before it is refilled, so a parse failure partway through
					// leaves only the entries read so far.
					controlfechas.Clear();

					foreach (var kv in dictionary)
						controlfechas.Add(kv.Key, Convert.ToDateTime(kv.Value));

					Log.Info("Cargar Fechas", text);
				}
				else
				{
					Log.Info("Cargar Fechas", "El archivo no existe, usando fecha de inicio por defecto " + FechaInicioPorDefecto().ToString());
				}
			}
			catch (Exception e)
			{
				Log.Error("Cargar Fechas", e);
			}
		}

		public void Procesar()
		{
			ejecutivo.ProcesarSolicitud(new Documento(null, "regla", nombreregla, "__fechaactual", DateTime.Now));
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
					catch (Exception e)
					{
						Log.Error("Procesar", e);
					}

					estado = EstadoVigilante.Esperando;
					// For example, Intervalo 30 sets the next run to now plus 30 s and sleeps
					// 30000 ms.
					proximaEjecucion = System.DateTime.Now.AddSeconds(Intervalo);
					// The product is a plain int. An Intervalo above 2147483 overflows, and a
					// negative result makes Sleep throw, which ends the loop in the Error state.
					// Intervalo 0 runs the rule back to back.
					System.Threading.Thread.Sleep(Intervalo*1000);
				}

				hilo.Abort();
			}
			catch (Exception e)
			{
				estado = EstadoVigilante.Error;
				if (!terminado) Log.Error("HiloPrincipal", e);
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
			get { return "Reloj"; }
		}

		public string Descripcion
		{
			get { return "Inicia una tarea en un tiempo regular"; }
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
			get { return Nombre + " (" + estado + ") " + Intervalo; }
		}
	}
}
