using System.Collections.Generic;

namespace Belterel
{
	/// <summary>
	/// Interfaz de una tabla de un archivo plano o una base de datos.
	/// </summary>
	interface ITabla
	{
		/// <summary>
		/// Mapa de nombres de campos y valores para el registro indicado
		/// </summary>
		/// <param name="llave"></param>
		/// <returns></returns>
		IDictionary<string, string> ObtenerRegistro(string llave);
	}
}
