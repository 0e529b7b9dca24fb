using System;

namespace Belterel
{
    /// <summary>
    /// Trabajo que un obrero realiza para un paso sobre una solicitud.
    /// Sus campos son los parámetros del paso, con los campos de la solicitud como respaldo.
    /// </summary>
    public class Tarea
    {
        private ISolicitud solicitud;
        private Paso pasoOrigen;

        /// <summary>
        /// Campos is built by Enlazar, which runs from the setters only, so it is null until
        /// Solicitud or PasoOrigen has been assigned.
        /// </summary>
        public Tarea(string nombreObrero, ISolicitud solicitud, Paso paso)
        {
            Id = Guid.NewGuid().ToString();
            NombreObrero = nombreObrero;
            pasoOrigen = paso;
            // The field is set directly above, so Enlazar runs only once here, with both the step
            // and the request known.
            Solicitud = solicitud;
        }

        public string Id { get; private set; }
        public string NombreObrero { get; private set; }
        public MapaCampos Campos { get; private set; }

        public Paso PasoOrigen
        {
            get { return pasoOrigen; }
            set { pasoOrigen = value; Enlazar(); }
        }

        public ISolicitud Solicitud
        {
            get { return solicitud; }
            set { solicitud = value; Enlazar(); }
        }

        /// <summary>
        /// Los parámetros del paso ganan; un parámetro ausente o vacío se toma de la solicitud actual.
        /// </summary>
        private void Enlazar()
        {
            // A missing step or request is passed as null, leaving one source for the map.
            MapaCampos nuevos = new MapaCampos(pasoOrigen == null ? null : pasoOrigen.Campos, solicitud == null ? null : solicitud.Campos);
            // Rebinding carries the previous map into the new one, so values set on the task
            // survive a change of request.
            if (Campos != null) nuevos.CopiarDesde(Campos);
            Campos = nuevos;
        }

        public object ObtenerCampoParametros(string campo)
        {
            // A throwaway Documento holding only this field reuses Documento's parameter lookup
            // for a single value.
            Documento parametros = new Documento(null);
            parametros.Campos[campo] = Campos[campo];
            return parametros.ObtenerCampoParametros(campo);
        }
    }
}
