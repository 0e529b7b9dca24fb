using System;

namespace Belterel
{
    // Obreros registrados por Reclutador.ReclutarTodos() que aún no se han escrito: cada uno se reemplaza por su clase real.

    class Reemplazar : IObrero
    {
        public string Nombre => "reemplazar";
        public string Descripcion => "sin implementar";
        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger) => throw new NotSupportedException("sin implementar");
    }

    class LeerFinArchivo : IObrero
    {
        public string Nombre => "leer-fin-archivo";
        public string Descripcion => "sin implementar";
        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger) => throw new NotSupportedException("sin implementar");
    }

    class ExtraerLog : IObrero
    {
        public string Nombre => "extraer-log";
        public string Descripcion => "sin implementar";
        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger) => throw new NotSupportedException("sin implementar");
    }

    class Reportar : IObrero
    {
        public string Nombre => "reportar";
        public string Descripcion => "sin implementar";
        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger) => throw new NotSupportedException("sin implementar");
    }

    class SepararArchivo : IObrero
    {
        public string Nombre => "separar-archivo";
        public string Descripcion => "sin implementar";
        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger) => throw new NotSupportedException("sin implementar");
    }

    class DividirArchivo : IObrero
    {
        public string Nombre => "dividir-archivo";
        public string Descripcion => "sin implementar";
        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger) => throw new NotSupportedException("sin implementar");
    }

    class Mover : IObrero
    {
        public string Nombre => "mover";
        public string Descripcion => "sin implementar";
        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger) => throw new NotSupportedException("sin implementar");
    }

    class Nvdl : IObrero
    {
        public string Nombre => "nvdl";
        public string Descripcion => "sin implementar";
        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger) => throw new NotSupportedException("sin implementar");
    }

    class XadesEpes : IObrero
    {
        public string Nombre => "xades-epes";
        public string Descripcion => "sin implementar";
        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger) => throw new NotSupportedException("sin implementar");
    }

    class DianCufe : IObrero
    {
        public string Nombre => "dian-cufe";
        public string Descripcion => "sin implementar";
        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger) => throw new NotSupportedException("sin implementar");
    }

    class DianCune : IObrero
    {
        public string Nombre => "dian-cune";
        public string Descripcion => "sin implementar";
        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger) => throw new NotSupportedException("sin implementar");
    }

    class DianEnviarNomina : IObrero
    {
        public string Nombre => "dian-enviar-nomina";
        public string Descripcion => "sin implementar";
        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger) => throw new NotSupportedException("sin implementar");
    }

    class BaseX : IObrero
    {
        public string Nombre => "basex";
        public string Descripcion => "sin implementar";
        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger) => throw new NotSupportedException("sin implementar");
    }

    class Denormalizar : IObrero
    {
        public string Nombre => "denormalizar";
        public string Descripcion => "sin implementar";
        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger) => throw new NotSupportedException("sin implementar");
    }

    class VBScript : IObrero
    {
        public string Nombre => "vbscript";
        public string Descripcion => "sin implementar";
        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger) => throw new NotSupportedException("sin implementar");
    }

    class GuardarExcel : IObrero
    {
        public string Nombre => "guardar-excel";
        public string Descripcion => "sin implementar";
        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger) => throw new NotSupportedException("sin implementar");
    }

    class OracleClob : IObrero
    {
        public string Nombre => "oracle-clob";
        public string Descripcion => "sin implementar";
        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger) => throw new NotSupportedException("sin implementar");
    }

    class OracleSP : IObrero
    {
        public string Nombre => "oracle-sp";
        public string Descripcion => "sin implementar";
        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger) => throw new NotSupportedException("sin implementar");
    }

    class ValorLetras : IObrero
    {
        public string Nombre => "valor-letras";
        public string Descripcion => "sin implementar";
        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger) => throw new NotSupportedException("sin implementar");
    }

}
