
/*
 * Extends comu_diz with an IUpdater id_operazione property, which starts as "I".
 */
namespace MilleBridge.DBModel
{
	public class comu_diz_upd : comu_diz, IUpdater
	{
		public string id_operazione
		{
			get { return idOperazione; }
			set { idOperazione = value; }
		}
		
		string idOperazione = "I";
	}
}
