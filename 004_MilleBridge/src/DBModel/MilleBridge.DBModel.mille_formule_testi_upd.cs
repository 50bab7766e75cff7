
/*
 * Extends mille_formule_testi with an IUpdater id_operazione property, which starts as "I" until
 * it is set.
 */
namespace MilleBridge.DBModel
{
	public class mille_formule_testi_upd : mille_formule_testi, IUpdater
	{
		public string id_operazione
		{
			get { return idOperazione; }
			set { idOperazione = value; }
		}
		
		string idOperazione = "I";
	}
}
