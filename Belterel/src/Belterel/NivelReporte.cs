namespace Belterel
{
	/// <summary>
	/// Ordered from least to most detail; each level includes everything recorded by the levels
	/// before it.
	/// </summary>
	public enum NivelReporte
	{
		/// <summary>
		/// Silencio total: no registra ningún evento en log.
		/// </summary>
		Silencio,

		/// <summary>
		/// Sólo registra errores
		/// </summary>
		Error,

		/// <summary>
		/// Registra por lo menos errores y mensajes informativos
		/// </summary>
		Info,

		/// <summary>
		/// Registra cualquier evento del proceso
		/// </summary>
		Todo
	}
}
