/*
 * Drives rule processing: rules are loaded from a directory, each incoming request is tested
 * against every rule, and the matching rules run their steps. A step becomes a task that an
 * obrero, found by name through Reclutador, carries out either once or once per attachment. Each
 * step's response is converted into the request for the next step, and the state it leaves decides
 * which later steps apply. Finished runs are written to a tab-separated history log and, when an
 * expediente queue and type are configured, sent as a JSON record through a ColaEnviar obrero. The
 * Log field is shared by these methods and replaced at the start of each Procesar or
 * ProcesarSolicitud call, while the observer receives progress callbacks throughout.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO; // Para Directorio y archivos...
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Belterel
{

    /// <summary>
    /// El ejecutivo es el responsable del procesamiento de reglas.
    /// Cuando inicia solicitud recibida, identifica las reglas que aplican 
    /// sobre esa solicitud y la manda a atender a los distintos obreros de la fábrica.
    /// </summary>
    public class Ejecutivo 
    {

        /// <summary>
        /// Exposes the live list itself, so changes made through it affect which rules later
        /// requests are matched against.
        /// </summary>
        public List<Regla> Reglas { get { return reglas; } }

        public Regla BuscarRegla(string nombre)
        {
            // Returns the first rule with exactly that name, or null; several rules may share a
            // name because loading does not check names.
            return reglas.Find(r => r.Nombre == nombre);
        }

        /// <summary>
        /// The processing methods test rules in this list order, which puts all .rx files before
        /// all .rxs files, each group in file-system enumeration order.
        /// </summary>
        private List<Regla> reglas = new List<Regla>();
        private string ruta;
        /// <summary>
        /// Both expediente settings must be non-empty for results to be queued; in this class the
        /// type acts only as that switch.
        /// </summary>
        private string tipoexpediente = "";
        private string colaexpediente = "";
        ILog Log;
        /// <summary>
        /// Construye un ejecutivo tomando su configuración desde un directorio
        /// </summary>
        /// <param name="rutareglas">Directorio en el que se encuentran reglas en formato xml</param>
        /// <param name="filtro_reglas">Filtro de nombres de reglas por cargar</param>
        public Ejecutivo(string rutareglas, string filtro_reglas = "", string tipoexpediente = "",string colaexpediente="")
        {
            // The logger must exist before CargarReglas runs, since loading logs each file; the
            // level it has now is the one restored after silent steps.
            Log = LoggerFactory.Nuevo("ejecutivo");
            nivelInicial = Log.Nivel;
            ruta = rutareglas;
            // Empty arguments fall back to the cola-expediente and tipo-expediente app settings,
            // which may themselves be absent and leave null.
            if (colaexpediente != "")
                this.colaexpediente = colaexpediente;
            else
                this.colaexpediente = ConfigurationManager.AppSettings["cola-expediente"];
            if (tipoexpediente != "")
                this.tipoexpediente = tipoexpediente;
            else this.tipoexpediente = ConfigurationManager.AppSettings["tipo-expediente"];
            CargarReglas(rutareglas, filtro_reglas);
        }
        /// <summary>
        /// Only one observer is held at a time; InvitarObservador replaces this default.
        /// </summary>
        private IObservador observador = new ObservadorCiego();
        private NivelReporte nivelInicial;

        /// <summary>
        /// Replaces the shared logger, which the processing methods replace again for each request.
        /// </summary>
        public ILog IniciarLog(string nombre)
        {
            Log = LoggerFactory.Nuevo(nombre);
            return Log;
        }
        public string Status()
        {
            // Lists the rule names, each followed by a newline.
            string resultado = "";
            foreach (Regla regla in reglas)
            {
                resultado = resultado + regla.Nombre + Environment.NewLine;
            }

            return resultado;
        }

        public void InvitarObservador(IObservador observador)
        {
            this.observador = observador;
        }

        /// <summary>
        /// Appends rules rather than replacing them, so a second call on the same directory loads
        /// the same rules again. A file whose name without extension does not match filtro_reglas
        /// as a regular expression is skipped, and an empty filter loads all files. A file that
        /// fails to load is logged and skipped without stopping the rest.
        /// </summary>
        public void CargarReglas(string ruta, string filtro_reglas = "")
        {
            Log.Info("Cargar Reglas", "Cargando Reglas desde: " + ruta);
            foreach (string archivo in Directory.EnumerateFiles(ruta, "*.rx"))
            {

                try
                {
                    Log.Info("Cargar Reglas", "Cargando " + archivo);
                    if (filtro_reglas == "" || System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileNameWithoutExtension(archivo), filtro_reglas))
                        reglas.Add(new Regla(archivo));
                }
                catch (Exception ex)
                {
                    Log.Error("Cargar Reglas", ex, archivo);
                }

            }
            // Files with the .rxs extension are read as text and passed through
            // Mediador.Simplificar before parsing, and each rule is named after its file.
            foreach (string archivo in Directory.EnumerateFiles(ruta, "*.rxs"))
            {

                try
                {
                    Log.Info("Cargar Reglas", "Cargando " + archivo);
                    if (filtro_reglas == "" || System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileNameWithoutExtension(archivo), filtro_reglas))
                    {
                        string cifrado = File.ReadAllText(archivo);
                        string contenido = Mediador.Simplificar(cifrado);
                        reglas.Add(new Regla(Path.GetFileNameWithoutExtension(archivo), contenido));
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Cargar Reglas", ex, "");
                }

            }
            Log.Info("Cargar Reglas", reglas.Count.ToString() + " Reglas cargadas.");
        }

        private string SerializarTarea(Tarea tarea)
        {
            return tarea.Campos.Serializar();
        }

        private string NombreSemaforo(string nombrelocal)
        {
            return "Global\\" + nombrelocal;
        }

        /// <summary>
        /// Runs one task and returns a response, except when no obrero has the task's name, in
        /// which case it returns null. Any exception is turned into an Error response that names
        /// the step and carries the exception message, including the one thrown here for a state
        /// other than Completada or Inoperante.
        /// </summary>
        private IRespuesta AtenderTarea(Paso paso, Tarea tarea, ISolicitud solicitud, ILog log)
        {
            IRespuesta respuesta = null;
            try
            {

                // The observer is given the attachment count plus one as the total and 1 as the
                // index, even when the step does not iterate.
                observador.InicioTarea(paso.ReglaOrigen.Nombre, paso.Nombre, solicitud.Anexos.Count + 1, 1);
                log.Seccion(paso.Nombre);
                log.Info("Atender Tarea", "Atendiendo: " + tarea.Id + " - Responsable: " + tarea .NombreObrero);
                IObrero obrero = Reclutador.BuscarObrero(tarea.NombreObrero);
                if (obrero == null)
                {
                    log.Info("Atender Tarea", "Obrero no encontrado: " + tarea.NombreObrero);
                    return null;
                }
                // A silent step mutes the passed log; other steps restore the constructor logger's
                // level, so one silent step does not mute the steps after it.
                if (paso.Silencioso) log.Nivel = NivelReporte.Silencio;
                else log.Nivel = nivelInicial;
                // With attachments and an iterating step, the obrero runs once per attachment and
                // the main request itself is not processed.
                if (solicitud.Anexos.Count > 0 && paso.Iterar)
                {

                    log.Info("Atender Tarea", "Procesando Solicitud Múltiple");
                    respuesta = new Documento(solicitud);
                    respuesta.Tarea = tarea;
                    int indice = 0;
                    foreach (ISolicitud itera in solicitud.Anexos)
                    {
                        indice++;
                        observador.InicioTarea(paso.ReglaOrigen.Nombre, paso.Nombre, solicitud.Anexos.Count + 1, indice);
                        // Each attachment is told its 1-based position, so the second one gets
                        // __iter = 2.
                        itera.Campos["__iter"] = indice;
                        log.Debug("Atender Tarea", "solicitud", itera.Campos.Serializar());
                        // The same task object is reused for every attachment, so its Solicitud
                        // ends as the last one processed.
                        tarea.Solicitud = itera;
                        IRespuesta resp = obrero.AtenderTarea(tarea, itera, log);
                        tarea.Campos["__tarea"] = tarea.Id;

                        resp.AtendidaPor = obrero.GetType().Name;
                        resp.ReglaAplicada = tarea.PasoOrigen.Nombre;
                        resp.Tarea = tarea;
                        respuesta.AnexarRespuesta(resp);
                        // The aggregate takes the state of the latest attachment, and the first
                        // Error stops the loop and names this step; with three attachments where
                        // the second fails, the third never runs.
                        respuesta.Estado = resp.Estado;

                        if (respuesta.Estado == EstadoRespuesta.Error)
                        {
                            respuesta.PasoError = paso.Nombre;
                            break;
                        }
                    }
                }
                else
                {
                    log.Info("Atender Tarea", "Procesando Solicitud");
                    log.Debug("Atender Tarea", "Solicitud", solicitud.Campos.Serializar());
                    respuesta = obrero.AtenderTarea(tarea, solicitud, log);

                    respuesta.AtendidaPor = obrero.GetType().Name;
                    respuesta.ReglaAplicada = tarea.PasoOrigen.Nombre;
                    respuesta.Tarea = tarea;
                    log.Info("Atender Tarea", "Respuesta Generada");

                }

                // Completada and Inoperante pass; any other state, such as Pendiente or an Error
                // from the obrero, is thrown so the catch below reports it the same way.
                if (respuesta.Estado == EstadoRespuesta.Completada)
                {
                    log.Info("Atender Tarea", "Exitosa!");
                }
                else if (respuesta.Estado == EstadoRespuesta.Inoperante)
                {

                }
                else
                {
                    throw new Exception("Paso fallido " + paso.Nombre);
                }
                log.Info("Salida", respuesta.Campos.Serializar());
            }
            catch (Exception ex)
            {
                log.Error("Atender Tarea " + tarea.Id, ex, "");
                // When the obrero itself threw there is no response yet, so a new one is built
                // around the request.
                if (respuesta == null)
                {
                    respuesta = new Documento(solicitud);
                    respuesta.Tarea = tarea;
                }
                respuesta.Estado = EstadoRespuesta.Error;
                respuesta.PasoError = paso.Nombre;
                respuesta.ReportarError(paso.Nombre, ex.Message);
                if (ex.InnerException != null)
                    respuesta.ReportarError("Ejecutivo", ex.InnerException.Message);
            }

            return respuesta;
        }


        /// <summary>
        /// Atiende una solicitud inicial y ejecuta las reglas que apliquen para ella
        /// </summary>
        /// <param name="inicial">Solicitud por atender</param>
        /// <returns></returns>
        public IRespuesta Procesar(ISolicitud inicial)
        {

            // Runs every applicable rule over the steps in that rule's Pasos list, without
            // following Siguiente. The current request carries over between rules, so a later rule
            // is tested against the previous rule's last output, while environment setup and
            // validation still use the initial request.
            try
            {
                string regla = inicial.Campos["regla"].ToString();
                // The shared logger is replaced with one named after the request's seed value.
                Log = LoggerFactory.Nuevo(inicial.ValorSemilla);
                bool algunaaplica = false;
                IRespuesta resultado = null;
                IRespuesta respuesta = new Documento(inicial);
                ISolicitud actual = inicial;
                respuesta.AtendidaPor = GetType().Name;
                Log.Info("Procesar Solicitud", regla);
                Log.Debug("Procesar", "Solicitud", inicial.ToString());
                // Procesa la solicitud con esta regla
                foreach (Regla regla_actual in reglas)
                {

                    if (regla_actual.Aplica(actual))
                    {
                        regla_actual.AplicarEntorno(regla_actual, inicial);
                        if (regla_actual.RequiereValidar) regla_actual.ValidarSolicitud(inicial);
                        
                        algunaaplica = true;


                        observador.InicioRegla(regla_actual.Nombre, "", regla_actual.Pasos.Count);

                        EstadoRespuesta estado = EstadoRespuesta.Pendiente;
                        int indicepaso = 0;
                        foreach (Paso paso in regla_actual.Pasos)
                        {
                            indicepaso++;
                            observador.InicioPaso(paso.ReglaOrigen.Nombre, paso.Nombre, regla_actual.Pasos.Count, indicepaso);
                            // Steps are chosen by the state left by the last non-contingency step,
                            // starting from Pendiente for each rule.
                            if (!paso.Aplica(estado, actual))
                            {
                                continue; // El paso no aplica para esta solicitud. Seguir con el else
                            }
                            Tarea tarea = CrearTarea(paso, actual);
                            respuesta.Tarea = tarea;
                            if (tarea != null)
                            {


                                IRespuesta respuestapaso = AtenderTarea(paso, tarea, actual, Log);
                                respuesta.AnexarRespuesta(respuestapaso);
                                if (respuestapaso != null)
                                {
                                    resultado = respuestapaso;
                                    // A contingency step's state neither becomes the overall state
                                    // nor decides which later steps apply.
                                    if (!paso.EsContingencia)
                                        respuesta.Estado = respuestapaso.Estado;
                                    if (respuestapaso.Estado == EstadoRespuesta.Inoperante)
                                    {
                                        // Inoperante ends this rule's steps, but later rules are
                                        // still tested.
                                        break; // Inoperante implica que terminó el flujo
                                    }

                                }
                                if (respuestapaso == null || (respuestapaso.Estado != EstadoRespuesta.Completada))
                                {
                                    Log.Error("Procesar solicitud", new Exception("Fallo la ejecución de la tarea"), "Falló la tarea " + tarea.Id);
                                    // resultado can be Completada here only when this step
                                    // returned null; in that case the earlier step's response is
                                    // marked Error.
                                    if (resultado.Estado == EstadoRespuesta.Completada) resultado.Estado = EstadoRespuesta.Error;
                                }
                                if (!paso.EsContingencia)
                                    estado = resultado.Estado;
                                // The step's response becomes the request for the next step.
                                actual = respuestapaso.ConvertirEnSolicitud();
                            }
                            else
                            {

                                Log.Error("Procesar solicitud", new Exception("No se pudo crear la tarea"), "No se pudo crear una Tarea para la solicitud");
                                continue;
                            }


                        }

                        (resultado ?? respuesta).Estado = estado;
                        // The last step's response, or the aggregate when no step ran, is what
                        // gets recorded, after the rule's final state was written onto it.
                        RegistrarResultado(inicial, resultado ?? respuesta);

                        observador.FinRegla(regla_actual.Nombre, respuesta.Errores + Environment.NewLine + respuesta.Mensajes + Environment.NewLine + respuesta.Advertencias, respuesta);

                    }
                }
                // When no rule applies, only an error is logged and the returned aggregate holds
                // no step responses.
                if (!algunaaplica)
                    Log.Error("Procesar solicitud", new Exception("No se aplicó ninguna regla"), "Ninguna regla aplica para la solicitud");
                return respuesta;
            }
            catch (Exception ex)
            {
                Log.Error("Procesar", ex, "Error iniciando la ejecución de la regla");
                IRespuesta respuesta = new Documento(inicial);
                respuesta.ReportarError("inicio", ex.Message);
                respuesta.Estado = EstadoRespuesta.Error;
                observador.FinRegla("", respuesta.Errores + Environment.NewLine + respuesta.Mensajes + Environment.NewLine + respuesta.Advertencias, respuesta);
                return respuesta;
            }
        }

        /// <summary>
        /// Atiende una solicitud inicial y ejecuta las reglas que apliquen para ella
        /// </summary>
        /// <param name="inicial">Solicitud por atender</param>
        /// <returns></returns>
        public IRespuesta ProcesarSolicitud(ISolicitud inicial)
        {

            // Each applicable rule runs through EjecutarRegla from its first step along the
            // Siguiente chain, and every rule is tested against the unchanged initial request.
            // When several rules apply, only the last one's response is returned. When none
            // applies, the thrown error becomes an Error response in the catch below.
            try
            {
                string regla = inicial.Campos["regla"].ToString();
                Log = LoggerFactory.Nuevo(inicial.ValorSemilla);
                LogHelper.RegistrarSolicitud(Log, inicial);
                bool algunaaplica = false;
                IRespuesta respuesta = null;
                Log.Info("Procesar Solicitud", regla);
                Log.Debug("Procesar", "Solicitud", inicial.ToString());
                // Procesa la solicitud con esta regla


                foreach (Regla regla_i in reglas)
                {
                    if (regla_i.Aplica(inicial))
                    {
                        regla_i.AplicarEntorno(regla_i, inicial);
                        if (regla_i.RequiereValidar) regla_i.ValidarSolicitud(inicial);
                        algunaaplica = true;
                        respuesta = EjecutarRegla(inicial, regla_i);
                    }
                }
                if (!algunaaplica)
                {
                    Exception error = new Exception("No se aplicó ninguna regla");
                    Log.Error("Procesar solicitud", error, "Ninguna regla aplica para la solicitud");
                    throw error;
                }

                // EjecutarRegla already notified the observer for the rule; this second FinRegla
                // is labeled with the request's regla field.
                observador.FinRegla(regla, respuesta.Errores + Environment.NewLine + respuesta.Mensajes + Environment.NewLine + respuesta.Advertencias, respuesta);
                

                
                return respuesta;
            }
            catch (Exception ex)
            {
                Log.Error("Procesar", ex, "Error iniciando la ejecución de la regla");
                IRespuesta respuesta = new Documento(inicial);
                respuesta.ReportarError("inicio", ex.Message);
                respuesta.Estado = EstadoRespuesta.Error;
                observador.FinRegla("", respuesta.Errores + Environment.NewLine + respuesta.Mensajes + Environment.NewLine + respuesta.Advertencias, respuesta);
                return respuesta;
            }
        }


        /// <summary>
        /// Starts at the rule's first step, so a rule with no steps fails on Pasos[0]. The rule's
        /// campo-resultado and tipo-resultado are copied into the response only after the result is
        /// recorded and FinRegla is called.
        /// </summary>
        public IRespuesta EjecutarRegla(ISolicitud inicial, Regla regla)
        {
            observador.InicioRegla(regla.Nombre, "", regla.Pasos.Count);
            IRespuesta respuesta = ProcesarPaso(inicial, regla.Pasos[0]);

            RegistrarResultado(inicial, respuesta);

            observador.FinRegla(regla.Nombre, respuesta.Errores + Environment.NewLine + respuesta.Mensajes + Environment.NewLine + respuesta.Advertencias, respuesta);
            respuesta.Campos["campo-resultado"] = regla.CamposEvento["campo-resultado"];
            respuesta.Campos["tipo-resultado"] = regla.CamposEvento["tipo-resultado"];
            return respuesta;

        }


        /// <summary>
        /// Runs a single step without following the chain and records its result. Asynchronous
        /// steps use it, and it logs to its own logger named after the step and seed instead of the
        /// shared one.
        /// </summary>
        public IRespuesta ProcesarPasoUnico(ISolicitud inicial, Paso primero)
        {

            ILog Log = LoggerFactory.Nuevo(primero.Nombre + "-" + inicial.ValorSemilla);

            IRespuesta resultado = null;
            Log.Info("Procesar Paso", "Regla: " + inicial.Campos["regla"].ToString() + " Paso: " + primero.Nombre);
            Log.Debug("Procesar Paso", "Solicitud", inicial.ToString());
            Tarea tarea = CrearTarea(primero, inicial);
            if (tarea == null)
            {
                Log.Error("Procesar solicitud", new Exception("No se pudo crear la tarea"), "No se pudo crear una Tarea para la solicitud");
                return null;
            }

            resultado = AtenderTarea(primero, tarea, inicial, Log);
            RegistrarResultado(inicial, resultado);
            resultado.Tarea = tarea;
            return resultado;


        }

        /// <summary>
        /// The background thread does not keep the process alive and nothing waits for it, so its
        /// outcome shows only in the records written by ProcesarPasoUnico.
        /// </summary>
        private void IniciarAsincrono(ISolicitud solicitud, Paso paso)
        {
            Thread hilo = new Thread(new ParameterizedThreadStart(t => ProcesarPasoUnico(solicitud, paso)));
            hilo.IsBackground = true;
            hilo.Start();
        }
        /// <summary>
        /// Atiende una solicitud inicial y ejecuta las reglas que apliquen para ella
        /// </summary>
        /// <param name="inicial">Solicitud por atender</param>
        /// <returns></returns>
        public IRespuesta ProcesarPaso(ISolicitud inicial, Paso primero, bool seguir = true)
        {
            // Walks the step chain from primero through Siguiente, building one aggregate
            // response. estado holds the state of the last non-contingency or recovering step and
            // decides through Paso.Aplica which steps run, so steps meant for failures can be
            // picked after one. With seguir false, the walk passes over steps that do not apply
            // and stops after the first one that does.
            Paso paso = primero;
            ISolicitud actual = inicial;

            IRespuesta resultado = null;
            IRespuesta respuestaAnterior = null;
            IRespuesta respuesta = new Documento(inicial);
            respuesta.AtendidaPor = GetType().Name;
            EstadoRespuesta estado = EstadoRespuesta.Pendiente;
            // Progress totals use the whole rule's step count even when starting mid-chain, and
            // the index also counts skipped steps.
            int totalPasos = primero.ReglaOrigen.Pasos.Count;
            int indicepaso = 0;

            while (paso != null)
            {
                indicepaso++;
                observador.InicioPaso(paso.ReglaOrigen.Nombre, paso.Nombre, totalPasos, indicepaso);
                if (!paso.Aplica(estado, actual))
                {
                    paso = paso.Siguiente;
                    continue; // El paso no aplica para esta solicitud. Seguir con el else
                }
                IRespuesta respuestapaso = null;
                Tarea tarea = null;
                // An asynchronous step gets a new GUID as aid in both the current request and the
                // aggregate, and runs on its own thread. Its place in the flow is taken by the
                // previous step's response, so estado and the next request stay as they were.
                // Procesando is overwritten below by that response's state unless there is none or
                // the step is a contingency without Recuperar.
                if (paso.Asincrono)
                {
                    string aid = System.Guid.NewGuid().ToString();
                    actual.Campos["aid"] = aid;
                    respuesta.Campos["aid"] = aid;

                    Log.Info("ASINCRONO", "Ejecutando asincronicamente el paso " + paso.Nombre);
                    Log.Info("ASINCRONO", "Identificador de proceso: " + aid);
                    IniciarAsincrono(actual, paso);
                    Log.Info("ASINCRONO", "Iniciado: " + aid);
                    respuesta.Estado = EstadoRespuesta.Procesando;
                    respuestapaso = respuestaAnterior;
                }
                else
                {
                    tarea = CrearTarea(paso, actual);
                    if (tarea == null)
                    {
                        Log.Error("Procesar solicitud", new Exception("No se pudo crear la tarea"), "No se pudo crear una Tarea para la solicitud");
                        paso = paso.Siguiente;
                        continue;
                    }
                    respuesta.Tarea = tarea;
                    respuestapaso = AtenderTarea(paso, tarea, actual, Log);
                    respuesta.AnexarRespuesta(respuestapaso);
                    // The latest step that reports a failing step name sets PasoError on the
                    // aggregate.
                    if (respuestapaso?.PasoError != null) respuesta.PasoError = respuestapaso.PasoError;

                }

                // A contingency step without Continuar ends the walk right after it runs, before
                // its result touches the aggregate state.
                if (paso.EsContingencia && !paso.Continuar)
                {
                    break;
                }

                if (respuestapaso != null)
                {
                    resultado = respuestapaso;
                    // Contingency steps change the aggregate and flow state only when marked
                    // Recuperar.
                    if (!paso.EsContingencia || paso.Recuperar)
                        respuesta.Estado = respuestapaso.Estado;
                    if (respuestapaso.Estado == EstadoRespuesta.Inoperante)
                    {
                        break; // Inoperante implica que terminó el flujo
                    }

                }
                // A null response, as from an asynchronous first step or a missing obrero, counts
                // as a failure; an earlier Completada result is then changed to Error.
                if (respuestapaso == null || (respuestapaso.Estado != EstadoRespuesta.Completada))
                {
                    if (tarea != null)
                        Log.Error("Procesar solicitud", new Exception("Fallo la ejecución de la tarea"), "Falló la tarea " + tarea.Id);
                    else
                        Log.Error("Procesar solicitud", new Exception("Fallo la ejecución de la tarea"), "Falló la tarea");
                    if (resultado != null && resultado.Estado == EstadoRespuesta.Completada)
                        resultado.Estado = EstadoRespuesta.Error;

                }
                if ((!paso.EsContingencia || paso.Recuperar) && resultado != null)
                    estado = resultado.Estado;

                // Only a non-null response replaces the request, so after a step with no response
                // the next step sees the same request.
                respuestaAnterior = respuestapaso;
                if (respuestapaso != null)
                    actual = respuestapaso.ConvertirEnSolicitud();
                if (seguir)
                    paso = paso.Siguiente;
                else paso = null;
            }
            return respuesta;



        }


        /// <summary>
        /// History is written before the expediente record; an exception escaping the history step
        /// skips the expediente, and neither failure reaches the caller.
        /// </summary>
        private void RegistrarResultado(ISolicitud inicial, IRespuesta respuesta)
        {
            try
            {
                RegistrarHistoria(inicial, respuesta);
                RegistrarExpediente(inicial, respuesta);
            }
            catch (Exception ex)
            {
                Log.Error("registrar-resultado", ex, "");
            }
        }
        /// <summary>
        /// Text longer than JsonUtil.MaxJsonLength is replaced by a fixed marker in the queued
        /// record.
        /// </summary>
        private static string JsonSafe(string s)
        {
            if (s.Length > JsonUtil.MaxJsonLength) return "******** too long ********";
            else return s;
        }

        private void RegistrarExpediente(ISolicitud inicial, IRespuesta respuesta)
        {

            // Queuing is off unless both the expediente type and the queue name are set.
            if (tipoexpediente == null || tipoexpediente == "" || colaexpediente == null || colaexpediente == "") return;
            try
            {
                // lastpaso needs respuesta.Tarea; a response without a task throws here, and the
                // record is then only logged as an error.
                dynamic jsonmanual = new
                {
                    carpeta = NombreCarpeta(),
                    generadoutc = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss.fff"),
                    folio = inicial.Semilla,
                    entrada = inicial.Campos.Diccionario,
                    estadofinal = respuesta.Estado.ToString(),
                    regla = respuesta.ReglaAplicada,
                    atendidapor = respuesta.AtendidaPor,
                    lastpaso = respuesta.Tarea.PasoOrigen.Nombre,
                    errorenpaso = respuesta.PasoError,
                    errores = JsonSafe(respuesta.Errores),
                    advertencias = JsonSafe(respuesta.Advertencias),
                    mensajes = JsonSafe(respuesta.Mensajes)
                };
                // The record is sent through a ColaEnviar obrero like any other task: cola names
                // the queue, etiqueta holds the applied rule and mensaje holds the JSON. The
                // queue's response is assigned only to the local parameter, so the caller's
                // response is untouched.
                ISolicitud solicitud = new Documento(inicial);
                solicitud.Campos["cola"] = colaexpediente;
                solicitud.Campos["etiqueta"] = respuesta.ReglaAplicada;
                JavaScriptSerializer js = new JavaScriptSerializer();
                solicitud.Campos["mensaje"] = js.Serialize(jsonmanual);
                IObrero cola = new ColaEnviar();
                Tarea tarea = new Tarea(cola.Nombre, solicitud, null);

                respuesta = cola.AtenderTarea(tarea, solicitud, Log);
            }
            catch (Exception ex)
            {
                Log.Error("Expediente", ex, "");
            }
        }

        string nombreCarpeta = null;
        /// <summary>
        /// Resolved once and cached: the carpeta-expediente app setting, or the working directory
        /// at the first call when that setting is absent.
        /// </summary>
        private string NombreCarpeta()
        {
            if (nombreCarpeta == null)
                nombreCarpeta = ConfigurationManager.AppSettings["carpeta-expediente"];
            if (nombreCarpeta == null)
                nombreCarpeta = Environment.CurrentDirectory;
            return nombreCarpeta;
        }
        private void RegistrarHistoria(ISolicitud inicial, IRespuesta respuesta)
        {
            // Inoperante runs leave no history line.
            if (respuesta.Estado == EstadoRespuesta.Inoperante) return;

            try
            {
                // Builds one tab-separated line: time, seed, state, rule, handler, task id, step
                // name, then messages, warnings and errors. In that last detail CR is dropped and
                // LF and tab become |, so a two-line message a, b is written as a|b and the line
                // keeps its columns.
                StringBuilder linea = new StringBuilder();
                // The history logger must be a FileLog; any other type fails the cast and only an
                // error is logged.
                FileLog historia = (FileLog)LoggerFactory.LogArchivo("historia");
                linea.Append(DateTime.Now.ToString());
                linea.Append('\t');
                linea.Append(inicial.Semilla);
                linea.Append('\t');
                if (respuesta != null)
                {
                    linea.Append(respuesta.Estado.ToString());
                    linea.Append('\t');
                    linea.Append(respuesta.ReglaAplicada);
                    linea.Append('\t');
                    linea.Append(respuesta.AtendidaPor);
                    linea.Append('\t');
                    if (respuesta.Tarea != null)
                    {
                        linea.Append(respuesta.Tarea.Id);
                        linea.Append('\t');
                        linea.Append(respuesta.Tarea.PasoOrigen.Nombre);
                        linea.Append('\t');
                        string detalle = respuesta.Mensajes + respuesta.Advertencias + respuesta.Errores;
                        linea.Append(detalle.Replace("\r", "").Replace('\n', '|').Replace('\t', '|'));
                    }


                }
                historia.WriteLine(linea.ToString());
            }
            catch (Exception ex)
            {
                Log.Error("HISTORIA", ex, "");
            }
        }

        /// <summary>
        /// Crea la primera tarea que debe realizarse para el paso
        /// </summary>
        /// <param name="paso"></param>
        /// <returns></returns>
        private Tarea CrearTarea(Paso paso, ISolicitud solicitud)
        {
            // A task is always created, and the step is set as PasoOrigen, which EjecutarPrograma
            // and the result recording read.
            Tarea tarea = new Tarea(paso.NombreObrero, solicitud, paso);
            tarea.PasoOrigen = paso;
            return tarea;
        }
    }
}
