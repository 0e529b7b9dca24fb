using System;

namespace Belterel
{
    // Obreros registrados por Reclutador.ReclutarTodos() que aún no se han escrito: cada uno se reemplaza por su clase real.

    class ObreroSOAP : IObrero
    {
        public string Nombre => "soap";
        public string Descripcion => "sin implementar";
        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger) => throw new NotSupportedException("sin implementar");
    }

    class ObreroREST : IObrero
    {
        public string Nombre => "rest";
        public string Descripcion => "sin implementar";
        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger) => throw new NotSupportedException("sin implementar");
    }

    class MensajeFCM : IObrero
    {
        public string Nombre => "mensaje-fcm";
        public string Descripcion => "sin implementar";
        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger) => throw new NotSupportedException("sin implementar");
    }

    class SFTPDownload : IObrero
    {
        public string Nombre => "sftp-download";
        public string Descripcion => "sin implementar";
        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger) => throw new NotSupportedException("sin implementar");
    }

}
