namespace Belterel
{
	/// <summary>
	/// Entidad que realiza tareas
	/// </summary>
	public interface IObrero
	{
		/// <summary>
		/// Clave para identificar al obrero en las reglas
		/// </summary>
		string Nombre
		{
			// Rules look the worker up by this key, so changing it breaks any rule that names it.
			get;
		}

		/// <summary>
		/// Descripción del obrero
		/// </summary>
		string Descripcion
		{
			get;
		}

		/// <summary>
		/// Procesa una tarea registrando los eventos en el log.
		/// </summary>
		/// <param name="tarea">Tarea que va a ser procesada</param>	
		IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger);
	}
}
