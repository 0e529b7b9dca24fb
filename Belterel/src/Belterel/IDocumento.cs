namespace Belterel
{
	/// <summary>
	/// Mensaje, programa, origen cualquiera de mensajes
	/// </summary>
	public interface IDocumento
	{
		/// <summary>
		/// Mapa de campos del documento
		/// </summary>
		MapaCampos Campos
		{
			get;
		}

		/// <summary>
		/// Debe incluir los documentos anexos.
		/// </summary>
		System.Collections.Generic.IList<IDocumento> Anexos
		{
			// Attachments are themselves documents, so a document can nest to any depth.
			get;
		}

	}
}
