/*
 * Sends one alert as an HTTP GET, building the URL from a stored template, the target number and
 * the URL-escaped message.
 */
using System.Net.Http;

namespace Belterel
{

    class CampaneroSMS : ICampanero
    {
        string baseurl;
        string destino;
        /// <summary>
        /// Async void: callers cannot await this or see its failures. Request errors are only
        /// written to the trace output.
        /// </summary>
        public async void Alertar(string origen, string mensaje, object data)
        {
            dynamic parametros = new
            {
                mensaje = System.Uri.EscapeDataString(mensaje),
                numero = destino,
            };
            // The message is escaped before being inserted, so spaces and symbols are safe inside
            // the URL.
            string url = Mustache.Aplicar(baseurl, parametros);

            try
            {
                HttpResponseMessage result =  await new HttpClient().GetAsync(url);
                System.Diagnostics.Trace.WriteLine(result.StatusCode.ToString());
            }
            catch (System.Exception err)
            {
                System.Diagnostics.Trace.WriteLine(err.Message);
            }
        }

        /// <summary>
        /// Called once per recipient by Campanero.Reclutar. The extra setting becomes the URL
        /// template.
        /// </summary>
        public void RegistrarDestinatario(string destinatario, string adicional)
        {
            destino = destinatario;
            baseurl = adicional;
        }
    }
}
