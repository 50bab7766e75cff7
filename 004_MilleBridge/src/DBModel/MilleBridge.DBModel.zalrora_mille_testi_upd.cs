
/*
 * Extends mille_testi with an IUpdater id_operazione property, which starts as "I".
 */
namespace MilleBridge.DBModel
{
	public class mille_testi_upd : mille_testi, IUpdater
	{
		public string id_operazione
		{
			get { return idOperazione; }
			set { idOperazione = value; }
		}
		
		string idOperazione = "I";
	}
}
