/*
 * Implements IObservador with every callback left empty, for use where an observer is required but
 * rule, step and task progress should be ignored.
 */
namespace Belterel
{
    public class ObservadorCiego : IObservador
    {
        public void FinRegla(string regla, string descripcion, IRespuesta respuesta)
        {
        }

        public void InicioPaso(string regla, string paso, int totalpasos, int pasoactual)
        {
        }

        public void InicioRegla(string regla, string descripcion, int totalpasos)
        {
        }

        public void InicioTarea(string regla, string paso, int totaltareas, int tareaactual)
        {
        }
    }
}
