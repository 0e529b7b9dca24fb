/*
 * Writes each incoming request to the log in three forms, each rebuilt from the request fields: a
 * mescgi.exe command line, a local GET URL and a POST body. The rule field "regla" leads the first
 * two forms and is skipped in their loops so it isn't repeated.
 */
using System;
using System.Text;
using System.Linq;
using System.Net.NetworkInformation;

namespace Belterel
{
    /// <summary>
    /// Helper estático con funciones comunes sobre bitácoras
    /// </summary>
    public static class LogHelper
    {
        public static void RegistrarSolicitud(ILog log, ISolicitud inicial) {
            log.Seccion(" =========== Atendiendo nueva solicitud ============ ");
            // A failure while formatting is logged under "registrar-solicitud" instead of reaching
            // the caller. The forms after the failing one are not written.
            try
            {
                SolicitudMescgi(log, inicial);
                SolicitudGet(log, inicial);
                SolicitudPost(log, inicial);
            }
            catch (Exception ex)
            {
                log.Error("registrar-solicitud", ex, "");
            }
        }

        private static void SolicitudMescgi(ILog log, ISolicitud inicial)
        {
            StringBuilder sb = new StringBuilder("mescgi.exe regla=" + inicial.Campos["regla"] + " ");
            foreach (var parametro in inicial.Campos.Diccionario)
            {
                if (parametro.Key != "regla") sb.Append(parametro.Key +"="+ ValorParametroCgi(parametro.Value)+ " ");
            }
            log.Info("SOLICITUD-MESCGI", sb.ToString());
        }

        private static string ValorParametroCgi(object val)
        {
            try
            {
                if(val != null)
                {
                    // A value containing spaces is wrapped in double quotes so it reads as one
                    // argument. A null value, or one whose ToString throws, becomes empty.
                    if (val.ToString().Contains(" ")) return "\""+val.ToString()+"\"";
                    return val.ToString();
                }
                return "";
            }
            catch
            {
                return "";
            }
        }

        private static void SolicitudGet(ILog log, ISolicitud inicial)
        {
            StringBuilder sb = new StringBuilder("http://localhost:8777/ejecutar?regla=" + inicial.Campos["regla"]);
            foreach (var parametro in inicial.Campos.Diccionario)
            {
                if (parametro.Key != "regla") sb.Append("&" + parametro.Key + "=" + ValorParametroGet(parametro.Value));
            }
            log.Info("SOLICITUD-GET", sb.ToString());
        }

        private static string ValorParametroGet(object val)
        {
            // Values are percent-escaped, so "a b" becomes "a%20b" and null becomes empty. Keys
            // are appended as they are.
            return (val != null)?Uri.EscapeDataString(val.ToString()):"";
        }

        private static void SolicitudPost(ILog log, ISolicitud inicial)
        {
            StringBuilder sb = new StringBuilder();
            // A "contenido" field is logged as the raw body. Without it, all internal fields are
            // serialized to JSON.
            if (inicial.Campos.DiccionarioInterno.ContainsKey("contenido"))
                sb.Append(inicial.Campos["contenido"]);
            else
                sb.Append(JsonUtil.Serialize(inicial.Campos.DiccionarioInterno));
            log.Info("SOLICITUD-POST", sb.ToString());
        }

    }

}
