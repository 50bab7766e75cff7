
/*
 * Extends mot_ese with an IUpdater id_operazione property, which starts as "I".
 */
namespace MilleBridge.DBModel
{
	public class mot_ese_upd : mot_ese, IUpdater
	{
		public string id_operazione
		{
			get { return idOperazione; }
			set { idOperazione = value; }
		}
		
		string idOperazione = "I";
	}
}
