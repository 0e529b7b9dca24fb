namespace Belterel
{
	/// <summary>
	/// Interfaz para el bus de mensajes campanero.
	/// Se encarga de enviar los mensajes que por algún motivo no pudieron ser enviados. 
	/// </summary>
	/// <remarks>
	/// El campanero no sabe de emails. 
	/// Deja listos los archivos que llegan a un buzón para ser enviadas, el cliente es el responsable de hacer el envío final.
	/// </remarks>
	public interface ICampanero
	{
		/// <summary>
		/// Registers a recipient with an extra value; the campanero never sends email itself, and
		/// final delivery stays with the client.
		/// </summary>
		void RegistrarDestinatario(string destinatario, string adicional);

		/// <summary>
		/// Incluye un mensaje en el buzón indicado, con los datos dados.
		/// </summary>
		/// <param name="origen"></param>
		/// <param name="mensaje"></param>
		/// <param name="data"></param>
		void Alertar(string origen, string mensaje, object data);
	}
}
