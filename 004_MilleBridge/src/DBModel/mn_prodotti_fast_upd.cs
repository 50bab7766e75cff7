/*
 * Adds an operation id and region code to mn_prodotti_fast for IUpdater.
 */
namespace MilleBridge.DBModel
{
	public class mn_prodotti_fast_upd : mn_prodotti_fast, IUpdater
	{
		public string id_operazione { get; set; }
		public string codice_regione { get; set; }
	}
}
