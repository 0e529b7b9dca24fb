/*
 * Sends error alerts to a set of notifiers that is built lazily on the first Alertar call.
 * Registration reads the notification channel and recipients from app settings, then each key of a
 * local ini file, then each key of a second ini file. Every source goes through Reclutar, which
 * creates one notifier per comma-separated recipient. Only the "sms" channel creates a notifier;
 * "whatsapp", "webhook" and unknown names add none. Alertar then calls every registered notifier
 * in the order they were added.
 */
using System;
using System.Collections.Generic;
using System.Configuration;

namespace Belterel
{
    public static class Campanero
    {
        /// <summary>
        /// Null until the first Alertar, which creates the list before registering, so Reclutar
        /// depends on Alertar running first.
        /// </summary>
        static List<ICampanero> campaneros;
        public static void Reclutar(string nombre, string destinatarios, string adicional)
        {
            // A null or empty recipient list gives no recipients, and empty parts are dropped,
            // e.g. "300,,301" gives two SMS notifiers.
            var arrayDestinatarios = (destinatarios ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var destinatario in arrayDestinatarios)
            {
                ICampanero nuevo = null;
                switch (nombre)
                {
                    case "sms":
                        nuevo = new CampaneroSMS();
                        break;
                    case "whatsapp":
                        // no hay campanero  de whatsapp
                        break;
                    case "webhook":
                        break;
                }
                if (nuevo != null)
                {
                    nuevo.RegistrarDestinatario(destinatario, adicional);
                    campaneros.Add(nuevo);
                }
            }
        }
        public static void RegistrarDestinatarios()
        {
            string tipoNotificacion = ConfigurationManager.AppSettings["notificacion-medio"];
            string destinatarios = ConfigurationManager.AppSettings["notificacion-destino"];  // el número al que se envía el mensaje
            var dict = IniUtil.ReadIni(System.IO.Path.Combine("..", "config", "notificar-error.ini"));
            if (tipoNotificacion != null && tipoNotificacion != "")
            {
                string url;
                // The channel's extra setting is read from the ini key "cfg-" plus the channel
                // name, e.g. "cfg-sms". It stays null when that key is absent.
                dict.TryGetValue("cfg-" + tipoNotificacion, out url);
                Reclutar(tipoNotificacion, destinatarios, url);
            }
            CargarIni(dict);
            dict = IniUtil.ReadIni(@"\\configserver.example\config\notificar-error.ini");
            CargarIni(dict);
        }

        /// <summary>
        /// Each non-"cfg-" key names a channel, and its value is the recipient list. The matching
        /// "cfg-" key supplies the extra data. For example, sms=1,2 with cfg-sms=T registers two
        /// SMS notifiers that both use T.
        /// </summary>
        private static void CargarIni(IDictionary<string, string> dict)
        {
            string msg = "";
            string detalles = "";
            foreach (string key in dict.Keys)
            {
                if (key.StartsWith("cfg-")) continue;
                dict.TryGetValue(key, out msg);
                dict.TryGetValue("cfg-" + key, out detalles);
                Reclutar(key, msg, detalles);
            }
        }

        public static void Alertar(string origen, string mensaje, object data)
        {
            // Registration happens here on the first alert only. Settings changed later are not
            // picked up.
            if (campaneros == null)
            {
                campaneros = new List<ICampanero>();
                RegistrarDestinatarios();
            }
            foreach (var campanero in campaneros)
                campanero.Alertar(origen, mensaje, data);
        }
    }
}
