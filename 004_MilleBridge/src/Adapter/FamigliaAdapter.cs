/*
 * Reads and writes family records in DBModel.famiglie through the base class's Storage, turning
 * rows into Beans.Famiglia objects and back. The lookups filter by family code or by update date
 * and map each row with the one-argument MappaFamiglia. GetDbModel goes the other way: it builds a
 * row, but only when the code is not found in the database, and queues it in a dictionary the
 * caller owns. GetFamiliari joins patient rows on the shared family code to list the other members
 * of a family.
 */
using Beans;
using MilleBridge.Adapter.Abstract;
using MilleBridge.Adapter.Interface;
using MilleBridge.DBModel;
using log4net;
using Elvetia.SqlFilter.Criterion;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Utility;

namespace MilleBridge.Adapter
{

	#region CLASSES

	/// <summary>
	/// Adapter per la classe Famiglia
	/// </summary>
	public class FamigliaAdapter : AbstractAdapter, IFamigliaAdapter<Famiglia>
	{

		#region LOGGER

		private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(AllegatiAdapter));

		#endregion LOGGER

		#region COSTRUTTORE
		public FamigliaAdapter(DBConnectionParams BackEnd) : base(BackEnd)
		{
		}

		#endregion

		#region METODI

		#region "Recupero"
		/// <summary>
		/// Returns null for an empty ID, and also when the query finds no row or more than one, so
		/// only a unique match is mapped.
		/// </summary>
		public Famiglia GetFamigliaByID(string idFamiglia)
		{
			try
			{
				Famiglia famiglia = null;
				if (!string.IsNullOrEmpty(idFamiglia))
				{
					ICriterion criterio = Elvetia.SqlFilter.Criterion.Restrictions.Eq("cod_fam", DbType.String, idFamiglia);

					List<DBModel.famiglie> famiglie = Storage.LoadData<DBModel.famiglie>(criterio);
					if (famiglie.Count == 1)
					{
						famiglia = MappaFamiglia(famiglie[0]);
					}
				}
				return famiglia;
			}
			catch (Exception ex)
			{
				logger.Error(this, ex);
				throw ex;
			}
		}


		/// <summary>
		/// With a date, only rows whose data_upd is strictly later are returned; without one,
		/// critAnd stays null and LoadData receives no criterion. The crits entries are joined with
		/// And only when there are several; a single entry is used as it is.
		/// </summary>
		public List<Famiglia> GetFamiglie(DateTime? dataAggiornamento)
		{
			try
			{
				List<Famiglia> famiglie = new List<Famiglia>();
				List<ICriterion> crits = new List<ICriterion>();
				if (dataAggiornamento != null)
				{
					crits.Add(Elvetia.SqlFilter.Criterion.Restrictions.Gt("data_upd", DbType.DateTime, dataAggiornamento.Value));
				}

				ICriterion critAnd = null;

				if (crits.Count > 0)
				{
					if (crits.Count > 1)
						critAnd = Elvetia.SqlFilter.Criterion.Restrictions.And(crits.ToArray());
					else
						critAnd = crits[0];
				}

				List<DBModel.famiglie> lista = Storage.LoadData<DBModel.famiglie>(critAnd);

				if (lista.Count > 0)
				{
					foreach (var fam in lista)
					{
						Famiglia famig = MappaFamiglia(fam);
						if (famig != null)
							famiglie.Add(famig);
					}
				}

				return famiglie;
			}
			catch (Exception ex)
			{
				logger.Error(this, ex);
				throw ex;
			}
		}

		#endregion

		#region "Mapping"
		private Famiglia MappaFamiglia(DBModel.famiglie fam)
		{
			return new Famiglia()
			{
				Id = fam.cod_fam,
				Info = fam.notafam,
				DataAggiornamento = fam.data_upd
			};
		}



		/// <summary>
		/// When the bean has no update date, data_upd and time_last both take the same DateTime.Now
		/// reading, so the two stay equal. userid is the medic ID passed in.
		/// </summary>
		private DBModel.famiglie MappaFamiglia(Beans.Famiglia FamigliaPaziente, string idMedico, bool conCodeCapo)
		{
			DBModel.famiglie fam = new DBModel.famiglie();
			fam.cod_fam = FamigliaPaziente.Id;
			fam.notafam = FamigliaPaziente.Info;
			if (FamigliaPaziente.DataAggiornamento.HasValue)
			{
				fam.data_upd = FamigliaPaziente.DataAggiornamento.Value;
				fam.time_last = FamigliaPaziente.DataAggiornamento.Value;
			}
			else
			{
				var now = DateTime.Now;
				fam.data_upd = now;
				fam.time_last = now;
			}
			fam.userid = idMedico;

			return fam;
		}
		#endregion

		/// <summary>
		/// Any exception is logged and turned into false, so callers cannot tell a failure from a
		/// plain false result.
		/// </summary>
		public bool UpdateCapoFamiglia(string idFamiglia, string idCapoFamiglia)
		{
			try
			{
				return Storage.UpdateTabellaFamiglie(idFamiglia, idCapoFamiglia);
			}
			catch (Exception ex)
			{
				logger.Error(this, ex);
				return false;
			}
		}

		public void GetDbModel(Famiglia famigliaPaziente, Beans.Interface.IIdMw idMedico, Beans.Interface.IIdMw idPaziente, Dictionary<Type, IList> dizDbModel, bool aggiornaCapo)
		{
			try
			{
				DBModel.famiglie famiglia = null;
				// A row is built only for a non-empty ID that GetFamigliaByID does not resolve.
				// That method also returns null when several rows match, so several matches lead
				// here as well.
				if ((famigliaPaziente != null) && (!string.IsNullOrEmpty(famigliaPaziente.Id)) && GetFamigliaByID(famigliaPaziente.Id) == null)
				{
					famiglia = MappaFamiglia(famigliaPaziente, idMedico.IdStr, false);
				}

				if (famiglia != null)
				{
					// The row passes through LenghtChecker.GetInsertableObject before
					// AddToDictionary queues it in dizDbModel. Nothing is written to the database
					// here, and exceptions are only logged.
					famiglia = (DBModel.famiglie)LenghtChecker.GetInsertableObject(famiglia, true);
					AddToDictionary(dizDbModel, famiglia);
				}
			}
			catch (Exception ex)
			{
				logger.Error(this, ex);
			}
		}

		public List<string> GetFamiliari(string codicePaziente)
		{
			List<string> codPazFamiliari = new List<string>();
			try
			{
				// Joins nos_002 to itself on cod_fam and leaves out the patient's own row, so the
				// result holds the other patients with the same family code. The criterion also
				// requires a non-null cod_fam. On error, whatever codes were gathered so far are
				// returned.
				string query = "SELECT pazFamiliari.* FROM nos_002 p JOIN nos_002 pazFamiliari on p.cod_fam = pazFamiliari.cod_fam and p.codice <> pazFamiliari.codice ";
				ICriterion crit = Elvetia.SqlFilter.Criterion.Restrictions.And(new List<ICriterion> { Elvetia.SqlFilter.Criterion.Restrictions.IsNotNull("p.cod_fam"), Elvetia.SqlFilter.Criterion.Restrictions.Eq("p.codice", DbType.String, codicePaziente) }.ToArray());
				var lista = Storage.LoadData<DBModel.nos_002>(query, crit);
				foreach (var item in lista)
				{
					codPazFamiliari.Add(item.codice);
				}
			}
			catch (Exception ex)
			{
				logger.Error(ex);
			}
			return codPazFamiliari;
		}

		#endregion

	}
	#endregion
}
