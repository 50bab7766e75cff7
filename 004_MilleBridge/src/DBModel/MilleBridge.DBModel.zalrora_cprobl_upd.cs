
/*
 * Extends cprobl with an IUpdater id_operazione property, which starts as "I".
 */
namespace MilleBridge.DBModel
{
	public class cprobl_upd : cprobl, IUpdater
	{
		public string id_operazione
		{
			get { return idOperazione; }
			set { idOperazione = value; }
		}
		
		string idOperazione = "I";
	}
}
