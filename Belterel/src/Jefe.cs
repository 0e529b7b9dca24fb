/*
 * Gives the partial Jefe worker its name "jefe" and a description, which says it hands the
 * execution of a task to other workers.
 */
using System.Xml.Serialization;
using eLog = System.Diagnostics.EventLog;

namespace Belterel
{
    internal partial class Jefe : IObrero
    {
        public string Descripcion
        {
            get
            {
                return "Delega la ejecución de una tarea en otros obreros";
            }
        }

        public string Nombre
        {
            get
            {
                return "jefe";
            }
        }
    }
}
