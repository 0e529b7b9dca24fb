/*
 * Builds and controls the set of watchers that trigger rule execution. The constructor loads the
 * rules through an Ejecutivo and creates one HTTP watcher plus one watcher per rule whose event
 * type is recognised. Iniciar, Detener, Ejecutando and Info then act on that whole list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Belterel.Vigilantes
{
    public class Supervisor
    {
        Ejecutivo ejecutivo;
        public Ejecutivo Ejecutivo { get => ejecutivo; }
        IList<IVigilante> vigilantes = new List<IVigilante>();
        string ruta;
        public Supervisor(string rutareglas, string filtro_reglas = "")
        {
            ruta = rutareglas;
            ejecutivo = new Ejecutivo(rutareglas, filtro_reglas, "", "");
            // ruta must be assigned before this call because CrearVigilantes builds the HTTP
            // watcher from it.
            CrearVigilantes(ejecutivo);
        }
        public void Iniciar()
        {
            // All serves as a loop here: the lambda always returns true, so it never stops early
            // and every watcher is started.
            vigilantes.All(v => { v.Iniciar(); return true; });
        }

        public void Detener()
        {
            vigilantes.All(v => { v.Detener(); return true; });
        }

        public bool Ejecutando { get {
                // Running means at least one watcher is in a state other than Detenido, so a
                // watcher in Error still counts as running.
                var v = vigilantes.FirstOrDefault(x => x.Estado != EstadoVigilante.Detenido);
                return v != null;
            }
            set { if (value) Iniciar(); else Detener(); } }

        public string Info { get {
                string s = "";
                foreach (var v in vigilantes)
                {
                    s += v.Info + Environment.NewLine;
                }
                return s;
            } }

        public void CrearVigilantes(Ejecutivo ejecutivo)
        {
            ILog log = LoggerFactory.Nuevo("supervisor");
            log.Info("Creando Vigilante", "http");
            vigilantes.Add(new VigilanteHTTP(ruta));
			
            foreach (Regla regla in ejecutivo.Reglas)
            {
                // Rules with no event fields are skipped without logging. The event's "tipo" value
                // picks the watcher class, and an unrecognised value leaves v null.
                if (regla.CamposEvento.Count > 0)
                {
                    string tipo = regla.CamposEvento["tipo"];
                    IVigilante v = null;
                    switch (tipo)
                    {
                        case "inicio":
                            v = new VigilanteInicio();
                            break;
                        case "reloj":
                            v = new VigilanteReloj();
                            break;
                        case "carpeta":
                            v = new VigilanteCarpeta();
                            break;
						case "cola":
                            v = new VigilanteCola();
                            break;
						case "amazon-sqs":
                            v = new VigilanteSQS();
                            break;
						case "azure-qs":
                            v = new VigilanteAzureQS();
                            break;
						case "msmq":
                            v = new VigilanteMSMQ();
                            break;
						case "tcp":
                            v = new VigilanteTCP();
                            break;
						case "tcp-xml":
                            v = new VigilanteTCPXML();
                            break;
                    }
                    if (v != null)
                    {
                        log.Info("Creando vigilante", tipo+" - regla: "+regla.Nombre);
                        // The watcher joins the list before Cargar hands it the rule's event
                        // fields and name.
                        vigilantes.Add(v);
                        v.Cargar(ejecutivo, regla.CamposEvento, regla.Nombre);
                    }
                    else
                    {
                        log.Info("Regla sin evento",regla.Nombre);
                    }
                }
            }
        }
    }
}
