namespace MilleBridge.DBModel
{
	/// <summary>
	/// Tabella dei codici transcodificati
	/// </summary>
	public class transcod
	{
		/// <summary>
		/// Tipo Codice
		/// </summary>
		public string tipo_cod { get; set; }
		/// <summary>
		/// Codice esterno
		/// </summary>
		public string codice_es { get; set; }
		/// <summary>
		/// Branca esterna
		/// </summary>
		public string branca_es { get; set; }
		/// <summary>
		/// Codice Elvetia
		/// </summary>
		public string codice_mw { get; set; }
		/// <summary>
		/// Branca Elvetia
		/// </summary>
		public string branca_mw { get; set; }
		/// <summary>
		/// Gestione
		/// </summary>
		public string gestione { get; set; }
	}
}
