using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Belterel
{
    /// <summary>
    /// Un sistema de cola de espera para una regla
    /// recibe las solicitudes y despacha una a la vez
    /// </summary>
    public class Turnero
    {
        Ejecutivo ejecutivo;
        public Ejecutivo Ejecutivo { get => ejecutivo; }

        BlockingCollection<ISolicitud> cola = new BlockingCollection<ISolicitud>();

        public Turnero(Ejecutivo ejecutivo)
        {
            this.ejecutivo = ejecutivo;
            // The worker starts in the constructor, so requests queued right after construction
            // are already consumed.
            IniciarHilo();
        }

        public void PedirTurno(ISolicitud solicitud)
        {
            cola.Add(solicitud);
        }

        private void IniciarHilo()
        {
            // Take blocks while the queue is empty. Requests run one at a time in arrival order,
            // and the loop never exits.
            Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    ISolicitud solicitud = cola.Take();
                    ejecutivo.ProcesarSolicitud(solicitud);
                }
            });
        }

    }
}
