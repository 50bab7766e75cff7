/*
 * Extends cart_immagini with one extra string, id_fascicolo, and inherits every other property
 * unchanged.
 */
using System.Data.SqlClient;
using System.Data.Common;
using log4net;
using Eu.Teltaza.MilleCommons.Utility;
namespace MilleBridge.DBModel
	{
	///<summary>
	///CART_IMMAGINI_CON_FASCICOLO
	///</summary>
	public class  cart_immagini_con_fascicolo : cart_immagini
	{
		public string id_fascicolo{get; set;}
	}
}
