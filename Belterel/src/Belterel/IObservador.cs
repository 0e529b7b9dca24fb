namespace Belterel
{
	/// <summary>
	/// Interfaz para una entidad visual que debe ser informada del progreso de las reglas.
	/// </summary>
	public interface IObservador
	{
		/// <summary>
		/// Indica que una regla comienza a ejecutarse
		/// </summary>
		/// <param name="regla">Nombre de la regla</param>
		/// <param name="descripcion">Descripción</param>
		void InicioRegla(string regla, string descripcion, int totalpasos);

		/// <summary>
		/// Indica que un paso comienza a tratarse.
		/// </summary>
		/// <param name="regla">Nombre de la regla del paso</param>
		/// <param name="paso">Identificador del paso</param>
		void InicioPaso(string regla, string paso, int totalpasos, int pasoactual);

		/// <summary>
		/// Indica que una tarea comienza a tratarse.
		/// </summary>
		/// <param name="regla">Nombre de la regla</param>
		/// <param name="paso">Identificador del paso</param>
		/// <param name="totaltareas">Numero de solicitudes a ser procesadas</param>
		/// <param name="tareaactual">Numero de la solicitud que sigue siendo procesada</param>
		void InicioTarea(string regla, string paso, int totaltareas, int tareaactual);

		/// <summary>
		/// Indica que una regla terminó su ejecución.
		/// </summary>
		/// <param name="regla">Regla</param>
		/// <param name="descripcion">Descripción</param>
		/// <param name="respuesta">Respuesta generada por la regla</param>
		void FinRegla(string regla, string descripcion, IRespuesta respuesta);
	}
}
