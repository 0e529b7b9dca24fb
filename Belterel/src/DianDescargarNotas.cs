/*
 * Downloads the events linked to an electronic document identified by trackid from the configured
 * web service, authenticating with an X509 certificate, and stores the returned XML as text in a
 * response field. The certificate is loaded from a file path and password when id-certificado is
 * empty; otherwise CertHelper.Find looks it up by that id. A valid response sets Completada. An
 * invalid response, a null response or any exception sets Error and reports the messages.
 */
using mesdian;
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using dian = mesdian.vpfe;

namespace Belterel
{
	class DianDescargarNotas : IObrero
	{
		private ILog log;
		public string Nombre => "dian-descargar-notas";
		public string Descripcion => "Descarga las notas asociadas a un documento electrónico";
		
		public IRespuesta AtenderTarea(Belterel.Tarea tarea, ISolicitud solicitud, ILog logger)
		{
			log = logger;
			IRespuesta resultado = new Documento(solicitud);

			try
			{


				string url = Parametro(false, tarea, "url", "https://vpfe-hab.dian.gov.co/WcfDianCustomerServices.svc");
				string idcertificado = Parametro(false, tarea, "id-certificado");
				// With no certificate id, ruta-certificado and clave-certificado become required,
				// so leaving all three empty throws "Falta el parámetro".
				bool usuariopassword = idcertificado == "";
				string rutacert = Parametro(usuariopassword, tarea, "ruta-certificado");
				string clavecert = Parametro(usuariopassword, tarea, "clave-certificado");

				// CUFE 
				string trackid = Parametro(true, tarea, "trackid");
				string campoSalida = Parametro(false, tarea, "campo-salida", "doc-dian");
				string esperar = Parametro(false, tarea, "tiempo-espera", "2000");

				X509Certificate2 certificado = null;
				// A non-empty file path takes priority over the certificate id when both are
				// given.
				if (rutacert != "") certificado = new X509Certificate2(rutacert, clavecert);
				else certificado = CertHelper.Find(idcertificado);

				// Reached when the lookup by id finds nothing; the exception is caught below and
				// becomes an Error response.
				if (certificado == null) throw new Exception("Certificado no encontrado " + rutacert + " " + idcertificado);



				log.Info("Descargando", trackid);
				dian.DianResponse resp = Envio.DescargarEventos(url, certificado, trackid);

				if (resp != null)
				{
					log.Debug("RESPUESTA", "Code", resp.StatusCode);
					log.Debug("RESPUESTA", "StatusDescription", resp.StatusDescription);

					if (resp.IsValid)
					{
						resultado.Estado = EstadoRespuesta.Completada;
						// The returned bytes are decoded as UTF-8 and stored as text under
						// campo-salida, which defaults to "doc-dian".
						resultado.Campos[campoSalida] = Encoding.UTF8.GetString(resp.XmlBase64Bytes);

					}
					else
					{
						// Every entry of ErrorMessage is joined with newlines and goes both into
						// the "error" field and into the reported error.
						resultado.Campos["error"] = string.Join("\n", resp.ErrorMessage);
						resultado.ReportarError(Nombre, string.Join("\n", resp.ErrorMessage));
						resultado.Estado = EstadoRespuesta.Error;
					}

				}
				else
				{
					// Si no lleva la respuesta devolver el error!!!
					resultado.Campos["error"] = "La DIAN no devolvió respuesta para " + trackid;
					resultado.ReportarError(Nombre, "La DIAN no devolvió respuesta para " + trackid);
					resultado.Estado = EstadoRespuesta.Error;
				}
			}
			catch (Exception ex)
			{
				log.Error("DESCARGAR", ex, "");
				resultado.ReportarError(Nombre, ex.Message);
				resultado.Estado = EstadoRespuesta.Error;
			}

			return resultado;
		}

		/// <summary>
		/// An empty value is rejected when required, or otherwise replaced by defecto; the chosen
		/// value is then expanded with Mustache against the request fields.
		/// </summary>
		private string Parametro(bool requerido, Tarea tarea, string parametro, string defecto = "")
		{
			string valor = tarea.Campos[parametro].ToString();
			if (valor == "")
			{
				if (requerido)
				{
					throw new Exception("Falta el parámetro " + parametro);
				}
				valor = defecto;
			}
			valor = Mustache.Aplicar(valor, tarea.Solicitud.Campos.Diccionario);
			log.Debug(Nombre, parametro, valor);
			return valor;
		}
	}
}
