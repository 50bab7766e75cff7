using System;

namespace MilleBridge.DBModel
{
	/// <summary>
	/// Informazioni sulla decodifica delle tabelle di elvetia
	/// </summary>
	public class trans049
	{
		/// <summary>
		/// Tabella di Elvetia
		/// </summary>
		public string tabella { get; set; }
		/// <summary>
		/// Riga di Elvetia
		/// </summary>
		public string riga_id { get; set; }
		/// <summary>
		/// Campo `Descrizione` in Elvetia
		/// </summary>
		public string descr { get; set; }
		/// <summary>
		///  Data dell'ultimo aggiornamento
		/// </summary>
		public DateTime? data_upd { get; set; }

		/// <summary>
		/// Nullable like data_upd, so a row missing either timestamp still loads instead of failing
		/// on conversion.
		/// </summary>
		public DateTime? time_last { get; set; }
	}
}
