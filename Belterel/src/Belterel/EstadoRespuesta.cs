namespace Belterel
{
	/// <summary>
	/// Indica el estado de la respuesta. Completada implica que terminó exitosamente.
	/// </summary>
	public enum EstadoRespuesta
	{
		Pendiente,
		Procesando,
		/// <summary>
		/// Only this value means the response finished successfully.
		/// </summary>
		Completada,
		Cancelada,
		Inoperante,
		Error
	}
}
