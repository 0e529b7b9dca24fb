namespace Belterel
{
	/// <summary>
	/// Interfaz de un registro de bitacoras
	/// </summary>
	public interface ILog
	{
		/// <summary>
		/// Crea un encabezado de sección en el log
		/// </summary>
		/// <param name="nombre">Fecha de inicio e información del sistema</param>
		void Seccion(string nombre);

		/// <summary>
		/// Agrega un mensaje informativo al log
		/// </summary>
		/// <param name="origen">Identificador del programa que ejecuta la tarea</param>
		/// <param name="mensaje"></param>
		void Info(string origen, string mensaje);

		/// <summary>
		/// Agrega un mensaje de depuración al log
		/// </summary>
		/// <param name="origen">Identificador del programa que ejecuta la tarea</param>
		/// <param name="tipo">Categoría del registro de depuración</param>
		/// <param name="mensaje"></param>
		void Debug(string origen, string tipo, string mensaje);

		/// <summary>
		/// Agrega el registro de una excepción con un mensaje opcional en el área de errores.
		/// </summary>
		/// <param name="origen">Identificador del programa que ejecuta la tarea</param>
		/// <param name="err">Excepción a ser registrada</param>
		/// <param name="adicional">Información adicional sobre las condiciones en las que ocurrió el error</param>
		void Error(string origen, System.Exception err, string adicional = "");

		/// <summary>
		/// Agrega un error con mensaje al log.
		/// </summary>
		/// <param name="origen">Identificador del programa que ejecuta la tarea</param>
		/// <param name="mensaje">Mensaje de error</param>
		void Error(string origen, string mensaje);

		/// <summary>
		/// Cantidad de detalles que deben ser incluidos en el registro.
		/// </summary>
		NivelReporte Nivel
		{
			get;
			// Settable after creation, so callers can raise or lower detail without replacing the
			// log.
			set;
		}

		/// <summary>
		/// Registra un mensaje del proceso orientado al usuario
		/// </summary>
		/// <param name="origen">Identificador del programa que ejecuta la tarea</param>
		/// <param name="tipo">Categoría del mensaje para el usuario</param>
		/// <param name="mensaje"></param>
		void MensajeUsuario(string origen, string tipo, string mensaje);

		/// <summary>
		/// Reporta información general del sistema (diagnóstico)
		/// </summary>
		void ReportarEntorno();
	}
}
