
/*
 * Extends tab_vac with an IUpdater id_operazione property, which starts as "I", and an extra
 * co_regione string.
 */
namespace MilleBridge.DBModel
{
	public class tab_vac_upd : tab_vac, IUpdater
	{
		public string id_operazione
		{
			get { return idOperazione; }
			set { idOperazione = value; }
		}
		
		public string co_regione { get; set; }
		
		string idOperazione = "I";
	}
}
