using System.Collections.Generic;

namespace Belterel.Vigilantes
{
    public enum EstadoVigilante
    {
        Detenido,
        Esperando,
        Procesando,
        Error
    }

    /// <summary>
    /// Convierte eventos en solicitudes para el ejecutivo
    /// </summary>
    public interface IVigilante
    {
        string Nombre { get; }
        string Descripcion { get; }
        EstadoVigilante Estado { get; }
        bool Habilitado { get; set; }
        string Info { get; }
        /// <summary>
        /// Receives the executive and the rule's variables. The queue watchers read their settings
        /// here, so it must run before Iniciar.
        /// </summary>
        void Cargar(Ejecutivo ejecutivo, IDictionary<string, string> variables, string nombreregla);
        void Iniciar();
        void Detener();
    }
}
