using System;
using System.Collections.Generic;

namespace MilleBridge.DBModel
{
	public class tab_acc_ctlg : tab_acc, ICatalogue
	{

		/// <summary>
		/// Elenco di campi Custom per i quali condizionare gli upd/del
		/// Ad esempio non mi deve aggiornare la TAB_ acc quando è linkata e/o proveniente da Catalogo Regionle
		/// </summary>
		private Dictionary<String, String> CustomCondition = new Dictionary<string, string>()
		{
			{ "acc_status","acc_status <> 'O' " },
			{"acc_descr","acc_status <> 'O' AND acc_descr <> acc_orig AND acc_descr <> '' " },
			{"acc_costo","acc_status <> 'O' AND acc_costo <> acc_costo_orig AND acc_costo <> '' " },
			{"acc_tipo","acc_status <> 'O' AND acc_tipo <> acc_tipo_orig AND acc_tipo <> '' " },
			{"acc_prn","acc_status <> 'O' AND acc_prn <> acc_prn_orig AND acc_prn <> '' " },
			{"acc_norma","acc_status <> 'O' AND  COALESCE(acc_norma,'') <> '' " },
			
		};

		/// <summary>
		/// Campi Custom da passare in fase di UPD, siccome il bean è figlio di tabacc non ha i campi custom come attributi
		/// </summary>
		private string _custom_cloumns = "|acc_short|";
        /// <summary>
        /// Column used to mark deleted rows; shared with gru_acc_ctlg and lnk_acc_ctlg.
        /// </summary>
        private string _delete_marker_cloumn = "data_upd";

        /// <summary>
        /// Exposes the field rules above: each value is an SQL fragment that must hold before that
        /// column may be updated or deleted, so the text has to stay valid SQL.
        /// </summary>
        public Dictionary<string, string> PreserveCustomCondition => CustomCondition;

        /// <summary>
        /// Names are wrapped in pipes, e.g. "|acc_short|", so a lookup can match a whole name
        /// without hitting a longer one that contains it.
        /// </summary>
        public string custom_cloumns => _custom_cloumns;
        public string delete_marker_cloumn => _delete_marker_cloumn;
    }
}
