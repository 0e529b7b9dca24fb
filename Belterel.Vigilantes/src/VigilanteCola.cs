/*
 * Generic queue watcher that forwards everything to a concrete watcher, which is always a
 * VigilanteMSMQ here. Cargar must run first, since it creates that watcher and the other members
 * forward to it.
 */
using System.Collections.Generic;
using System.Xml.Schema;

namespace Belterel.Vigilantes
{
	class VigilanteCola: IVigilante {
		ILog log;
    public string Nombre => "cola";
		public string Descripcion => "Recibe mensajes de una cola genérica configurable";

    public EstadoVigilante Estado => elegido.Estado;
    public bool Habilitado { get => elegido.Habilitado; set => elegido.Habilitado = value; }

		public string Info => elegido.Info;

    IVigilante elegido = null;

		public VigilanteCola() {
				log = LoggerFactory.Nuevo("cola");
		}
    private IVigilante CrearElegido() {
				log.Info("CREAR","Creando vigilante MSMQ");
        return new VigilanteMSMQ();
    }

		/// <summary>
		/// Works on a copy so the rule's own variables stay untouched. The "cola" value names the
		/// queue; Informador.AdaptarConfig receives the copy, the "colas" section and that name,
		/// and a failure is only logged before loading continues.
		/// </summary>
		IDictionary<string,string> AdaptarParametros (IDictionary<string,string> variables) {
				//Creamos un clon del diccionario de variables para no alterar lo que viene
				Dictionary<string,string> clon = new Dictionary<string, string>(variables);

				//Agrego la config
				string cola = variables["cola"];
				log.Info("PARAMETROS","Cargando variables para la cola " + cola);
				if ( Informador.AdaptarConfig(clon,"colas",cola) ) log.Info("PARAMETROS","Configuracion cargada exitosamente");
				else log.Info("PARAMETROS","No se pudo cargar la configuracion de la cola");

				foreach ( KeyValuePair<string,string> tupla in clon ) {
						log.Debug("VARIABLES",tupla.Key,tupla.Value);
				}
				return clon;
		}


    public void Cargar(Ejecutivo ejecutivo, IDictionary<string, string> variables, string nombreregla)
    {
			// Created only once, so a repeated Cargar reloads the same inner watcher.
			if ( elegido == null) elegido = CrearElegido();
      elegido.Cargar(ejecutivo,AdaptarParametros(variables), nombreregla);
    }

    public void Detener()
    {
			elegido.Detener();
    }

    public void Iniciar()
    {
			elegido.Iniciar();
    }
  }
}
