using System;

namespace MilleBridge.DBModel
{
	/// <summary>
	/// Rappresenta una versione nel microcatalogo
	/// </summary>
	public class versione
	{
		/// <summary>
		/// Nome della versione
		/// </summary>
		public String chiave { get; set; }
		/// <summary>
		/// Valore della versione
		/// </summary>
		public String valore { get; set; }
		/// <summary>
		/// Data dell'ultimo aggiornamento
		/// </summary>
		public DateTime data_upd { get; set; }
	}
}
