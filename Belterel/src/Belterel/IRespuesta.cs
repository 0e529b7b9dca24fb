using System.Xml.Serialization;

namespace Belterel
{
#pragma warning disable 1591

	/// <summary>
	/// Datos de respuesta de la regla.
	/// </summary>
	public interface IRespuesta : IDocumento
	{
		/// <summary>
		/// The request this response answers; ConvertirEnSolicitud builds a separate request from
		/// the response.
		/// </summary>
		ISolicitud Solicitud
		{
			get;
		}

		string AtendidaPor
		{
			get;
			set;
		}

		/// <summary>
		/// Último paso de la regla al se finaliza la ejecución antes de completarse exitosamente.
		/// </summary>
		string PasoError
		{
			// Holds the step where execution stopped early, so it has meaning only when Estado is
			// not Completada.
			get;
			set;
		}

		/// <summary>
		/// Nombre de la última regla solicitada para la ejecución del xml.
		/// </summary>
		string ReglaAplicada
		{
			get;
			set;
		}

		Tarea Tarea
		{
			get;
			set;
		}

		/// <summary>
		/// Anexa la información de otra respuesta.
		/// </summary>
		/// <param name="respuesta">Respuesta a ser anexada</param>
		void AnexarRespuesta(IRespuesta respuesta);

		/// <summary>
		/// Estado de la respuesta en su flujo.
		/// </summary>
		EstadoRespuesta Estado
		{
			// Only Completada means success; Pendiente and Procesando are intermediate, and the
			// rest end without success.
			get;
			set;
		}

		/// <summary>
		/// Agrega un error al registro.
		/// </summary>
		/// <param name="paso">Identificador del paso</param>
		/// <param name="mensaje">Mensaje de error</param>
		void ReportarError(string paso, string mensaje);

		/// <summary>
		/// Listado de errores registrados, cada uno en una línea.
		/// </summary>
		string Errores
		{
			// One error per line, so a message that contains line breaks reads as several entries.
			get;
		}

		/// <summary>
		/// Agrega una advertencia al registro.
		/// </summary>
		/// <param name="paso"></param>
		/// <param name="mensaje"></param>
		void ReportarAdvertencia(string paso, string mensaje);

		/// <summary>
		/// Listado de advertencias registrados, cada una en una línea.
		/// </summary>
		string Advertencias
		{
			get;
		}

		/// <summary>
		/// Listado de mensajes informativos del desarrollo de la ejecución.
		/// </summary>
		string Mensajes
		{
			get;
		}

		/// <summary>
		/// Agrega un mensaje informativo al registro.
		/// </summary>
		/// <param name="mensaje"></param>
		void ReportarMensaje(string paso, string mensaje);

		/// <summary>
		/// Crea una solicitud con la información de la respuesta. 
		/// </summary>
		ISolicitud ConvertirEnSolicitud();

		/// <summary>
		/// Campo XML específico donde están los datos generados para entregar a la respuesta.
		/// </summary>
		string CampoResultado
		{
			// Names the XML field that holds the output; read it together with TipoResultado to
			// interpret the content.
			get;
		}

		/// <summary>
		/// Tipo de informacion que está almacenada en el nodo CampoResultado
		/// </summary>
		string TipoResultado
		{
			get;
		}

		string Serializar();
	}
}
