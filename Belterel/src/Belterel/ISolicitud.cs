namespace Belterel
{
	/// <summary>
	/// Solicitud a resovler
	/// </summary>
	public interface ISolicitud : IDocumento
	{
		/// <summary>
		/// Points to another request, so requests can form a chain back to their source.
		/// </summary>
		ISolicitud Origen
		{
			get;
		}

		string Semilla
		{
			get;
		}

		string ValorSemilla
		{
			get;
		}

		/// <summary>
		/// Obtiene un campo con parámetros embebido en el xml de la solicitud.
		/// </summary>
		/// <param name="campoparams"></param>
		object ObtenerCampoParametros(string campoparams);
	}
}
