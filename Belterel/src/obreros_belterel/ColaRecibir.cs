using System;

namespace Belterel
{
    /// <summary>
    /// Este es un obrero que implementa una cola asincrónica de mensajería genérica
    /// </summary>
    class ColaRecibir : IObrero
    {

        public String Nombre
        {
            get { return "cola-recibir"; }
        }

        public String Descripcion
        {
            get { return "Recibe un mensaje a través de una cola asincrónica genérica definida por configuración"; }
        }

        /// <summary>
        /// crea el obrero que atiende la cola
        /// </summary>
        /// <returns></returns>
        IObrero CrearObrero()
        {
            return new MSMQRecibir();
        }

        /// <summary>
        /// este sí es especial, le coloca la configuración al objeto tarea recibido
        /// </summary>
        /// <param name="tarea"></param>
        void AdaptarTarea(Tarea tarea)
        {
            // The "cola" field is a template filled from the request fields, so each request can
            // pick a different entry of the "colas" configuration section.
            var cola = Mustache.Aplicar(tarea.Campos["cola"].ToString(), tarea.Solicitud.Campos.Diccionario);
            Informador.AdaptarConfig(tarea.Campos.Diccionario, tarea.Campos.DiccionarioInterno, "colas", cola);
        }

        /// <summary>
        /// como siempre
        /// </summary>
        /// <param name="tarea"></param>
        /// <param name="solicitud"></param>
        /// <param name="logger"></param>
        /// <returns></returns>
        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            var obrero = CrearObrero();
            // Must run before delegating, so the receiving worker gets the task with the chosen
            // queue's configuration already merged into its fields.
            AdaptarTarea(tarea);
            return obrero.AtenderTarea(tarea, solicitud, logger);
        }

    }
}
