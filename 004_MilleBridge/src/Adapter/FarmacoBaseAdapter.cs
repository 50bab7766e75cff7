/*
 * Looks up medicines in the mn_v_prodotti view and related tables through Storage, and turns each
 * row into a FarmacoBase via MappaFarmaco. MappaFarmaco can run further queries for the ATC
 * description, the active-ingredient description and the price. Searches by code list, name,
 * active ingredient or fixed filters all share that mapping, and GetDPC reads code lists from
 * mn_v_tbl_generica and passes them back into the code-list lookup. The remaining methods read
 * mn_v_tbl_note_prescrizione to translate between note identifiers and law-reference codes, in
 * both directions. The product lookups log and rethrow errors; the note methods have no try block.
 */
using Beans;
using Beans.Interface;
using log4net;
using MilleBridge.Adapter.Abstract;
using Elvetia.SqlFilter.Criterion;
using System;
using System.Collections.Generic;
using System.Data;
using Utility;
using DBM = MilleBridge.DBModel;

namespace MilleBridge.Adapter
{
	public class FarmacoBaseAdapter : AbstractAdapter, Interface.IFarmacoAdapter<IFarmacoBase>
	{
		private static readonly ILog logger = LogManager.GetLogger(typeof(FarmacoBaseAdapter));

		public FarmacoBaseAdapter(DBConnectionParams BackEnd) : base(BackEnd)
		{
			
		}
				
		/// <summary>
		/// Wraps the list overload and returns a product only when exactly one matches, so no match
		/// and duplicate matches both give null.
		/// </summary>
		public IFarmacoBase GetFarmacoByMinsan(string codiceMinsan)
		{
			try
			{
				if (string.IsNullOrEmpty(codiceMinsan))
				{
					return null;
				}
				IFarmacoBase farmaco = null;
				List<string> lista = new List<string> { codiceMinsan };
				List<IFarmacoBase> farmachi = GetFarmacoByMinsan(lista);
				if (farmachi != null && farmachi.Count == 1)
				{
					farmaco = farmachi[0];
				}
				return farmaco;
			}
			catch (Exception ex)
			{
				logger.Error(this, ex);
				throw ex;
			}
		}

		/// <summary>
		/// A null list gives null and an empty list an empty one. Codes are
		/// copied into an object list because In takes List&lt;object&gt;.
		/// </summary>
		public List<IFarmacoBase> GetFarmacoByMinsan(List<string> codiceMinsan)
		{
			try
			{
				if (codiceMinsan == null)
				{
					return null;
				}
				List<IFarmacoBase> farmachi = new List<IFarmacoBase>();
				if (codiceMinsan.Count == 0)
				{
					return farmachi;
				}

				List<object> lista = new List<object>();
				foreach (var item in codiceMinsan)
				{
					lista.Add(item);
				}

				// Example: the codes X and Y become a single In filter on codice_prodotto. Each
				// matching row is then mapped with full lookups, so the number of extra queries
				// grows with the size of the result.
				ICriterion criterio = Elvetia.SqlFilter.Criterion.Restrictions.In("mn_v_prodotti.codice_prodotto", DbType.String, lista);

				List<DBM.mn_v_prodotti> medici = Storage.LoadData<DBM.mn_v_prodotti>(criterio);
				foreach (var mnV in medici)
				{
					FarmacoBase medic = MappaFarmaco(mnV);
					if (medic != null)
					{
						farmachi.Add(medic);
					}
				}

				return farmachi;
			}
			catch (Exception ex)
			{
				logger.Error(this, ex);
				throw ex;
			}
		}

		/// <summary>
		/// Exact mode compares descrizione with Eq. Otherwise the name is wrapped in % on both
		/// sides for ILike, so "abc" matches any description that contains it.
		/// </summary>
		public List<IFarmacoBase> GetFarmacoByName(string name, bool isNameExact)
		{
			try
			{
				List<IFarmacoBase> farmachi = new List<IFarmacoBase>();
				ICriterion criterio = null;
				if (isNameExact)
				{
					criterio = Elvetia.SqlFilter.Criterion.Restrictions.Eq("mn_v_prodotti.descrizione", DbType.String, name);
				}
				else
				{
					criterio = Elvetia.SqlFilter.Criterion.Restrictions.ILike("mn_v_prodotti.descrizione", "%" + name + "%");
				}

				List<DBM.mn_v_prodotti> medici = Storage.LoadData<DBM.mn_v_prodotti>(criterio);
				foreach (var mnV in medici)
				{
					FarmacoBase medic = MappaFarmaco(mnV);
					if (medic != null)
					{
						farmachi.Add(medic);
					}
				}

				return farmachi;
			}
			catch (Exception ex)
			{
				logger.Error(this, ex);
				throw ex;
			}
		}

		/// <summary>
		/// With recuperaDescrizioni set, each product can cost up to three more queries. Two of
		/// them fetch the ATC and active-ingredient descriptions from active mn_v_tbl_generica rows
		/// whose trimmed codice matches, and the third fetches the price from mn_prodotti_fast.
		/// Each value is filled only when exactly one row matches; otherwise it stays unset.
		/// </summary>
		private FarmacoBase MappaFarmaco(DBM.mn_v_prodotti mnv, bool recuperaDescrizioni = true)
		{
			try
			{
				FarmacoBase farmaco = new FarmacoBase();
				farmaco.CodiceMinsan = mnv.codice_prodotto;
				farmaco.Nome = mnv.descrizione;
				if (!string.IsNullOrEmpty(mnv.codice_atc))
				{
					farmaco.ATC = new ATCcode();
					farmaco.ATC.CodiceAtc = mnv.codice_atc;
					if (recuperaDescrizioni)
					{
						ICriterion criterio = Elvetia.SqlFilter.Criterion.Restrictions.And(new List<ICriterion> {
														Elvetia.SqlFilter.Criterion.Restrictions.Eq("record_attivo", DbType.String, "S"),
														Elvetia.SqlFilter.Criterion.Restrictions.Eq("tipo", DbType.String, "ATC"),
														Elvetia.SqlFilter.Criterion.Restrictions.Eq("trim(codice)", DbType.String, mnv.codice_atc)
						}.ToArray());

						List<DBM.mn_v_tbl_generica> lista = Storage.LoadData<DBM.mn_v_tbl_generica>(criterio);
						if (lista.Count == 1)
						{
							farmaco.ATC.Descrizione = lista[0].descrizione;
						}
					}
				}
				if (!string.IsNullOrEmpty(mnv.co_attivo))
				{
					farmaco.Principio_Attivo.CodicePrincipioAttivo = mnv.co_attivo;
					if (recuperaDescrizioni)
					{
						ICriterion criterio = Elvetia.SqlFilter.Criterion.Restrictions.And(new List<ICriterion> {
														Elvetia.SqlFilter.Criterion.Restrictions.Eq("record_attivo", DbType.String, "S"),
														Elvetia.SqlFilter.Criterion.Restrictions.Eq("tipo", DbType.String, "ATTIVI"),
														Elvetia.SqlFilter.Criterion.Restrictions.Eq("trim(codice)", DbType.String, mnv.co_attivo)
						}.ToArray());

						List<DBM.mn_v_tbl_generica> lista = Storage.LoadData<DBM.mn_v_tbl_generica>(criterio);
						if (lista.Count == 1)
						{
							farmaco.Principio_Attivo.Descrizione = lista[0].descrizione;
						}
					}
				}

				// The price is looked up only when the product code is present and lookups are
				// enabled. It is set only when exactly one mn_prodotti_fast row matches and
				// euro_pz1 has a value, and it is stored as that value's ToString text.
				if (!string.IsNullOrEmpty(mnv.codice_prodotto) & recuperaDescrizioni)
				{
					ICriterion criterio = Elvetia.SqlFilter.Criterion.Restrictions.Eq("codice_prodotto",DbType.String,mnv.codice_prodotto);
					
					List<DBM.mn_prodotti_fast> lista = Storage.LoadData<DBM.mn_prodotti_fast>(criterio);
					if (lista.Count == 1)
					{
						if (lista[0].euro_pz1.HasValue)
						{
							farmaco.Prezzo = lista[0].euro_pz1.Value.ToString();
						}
					}
				}

				return farmaco;
			}
			catch (Exception ex)
			{
				logger.Error(this, ex);
				throw ex;
			}
		}

		/// <summary>
		/// Picks DPC rows by a prefix of codice. With both codes, the prefix is region+ASL, so "R"
		/// and "A" give "RA%"; if that finds nothing, the query is retried with region+"000%". With
		/// only a region, the region+"000%" query runs directly. With neither code, every DPC row
		/// is read. With an ASL but no region, no branch applies, lista stays empty and an empty
		/// list is returned.
		/// </summary>
		public List<IFarmacoBase> GetDPC(string codiceRegione, string codiceASL)
		{
			try
			{
				List<IFarmacoBase> farmaci = new List<IFarmacoBase>();
				List<DBM.mn_v_tbl_generica> lista = new List<DBM.mn_v_tbl_generica>();

				List<ICriterion> criterios = new List<ICriterion>();
				criterios.Add(Elvetia.SqlFilter.Criterion.Restrictions.Eq("tipo", DbType.String, "DPC"));
				if (!string.IsNullOrEmpty(codiceRegione) && !string.IsNullOrEmpty(codiceASL))
				{
					criterios.Add(Elvetia.SqlFilter.Criterion.Restrictions.Like("codice", codiceRegione + codiceASL + "%"));
					ICriterion critAnd = null;
					if (criterios.Count > 0)
					{
						if (criterios.Count > 1)
							critAnd = Elvetia.SqlFilter.Criterion.Restrictions.And(criterios.ToArray());
						else
							critAnd = criterios[0];
					}
					string from = "select * from  mn_v_tbl_generica ";
					string order = " order by codice";
					lista = Storage.LoadData<DBM.mn_v_tbl_generica>(from, critAnd, order);
					if (lista == null)
					{
						lista = new List<DBM.mn_v_tbl_generica>();
					}
				}
				if ((lista.Count == 0 && !string.IsNullOrEmpty(codiceRegione)) || (!string.IsNullOrEmpty(codiceRegione) && string.IsNullOrEmpty(codiceASL)))
				{
					criterios = new List<ICriterion>();
					criterios.Add(Elvetia.SqlFilter.Criterion.Restrictions.Eq("tipo", DbType.String, "DPC"));
					criterios.Add(Elvetia.SqlFilter.Criterion.Restrictions.Like("codice", codiceRegione + "000%"));
					ICriterion critAnd = Elvetia.SqlFilter.Criterion.Restrictions.And(criterios.ToArray());
					string from = "select * from  mn_v_tbl_generica ";
					string order = " order by codice";
					lista = Storage.LoadData<DBM.mn_v_tbl_generica>(from, critAnd, order);

				}
				else if (string.IsNullOrEmpty(codiceRegione) && string.IsNullOrEmpty(codiceASL))
				{
					string from = "select * from  mn_v_tbl_generica ";
					string order = " order by codice";
					lista = Storage.LoadData<DBM.mn_v_tbl_generica>(from, Elvetia.SqlFilter.Criterion.Restrictions.Eq("tipo", DbType.String, "DPC"), order);
				}

				// Only the fallback query and the all-rows query can leave lista null at this
				// point, because a null from the first query is replaced with an empty list.
				if (lista == null)
				{
					return null;
				}
				foreach (var dpc in lista)
				{
					if (!string.IsNullOrEmpty(dpc.estesa))
					{
						// estesa holds comma-separated product codes. Quotes and line breaks are
						// stripped before the split, so quoted codes A and B spread over two lines
						// become the list A, B. Each row's codes are resolved in one
						// GetFarmacoByMinsan call and appended, so a code listed in several rows
						// appears once for each of them.
						List<string> minsanList = new List<string>(dpc.estesa.Replace("\"","").Replace("\n","").Replace("\r","").Split( new char[] { ',' }));
						List<IFarmacoBase> infoFarmaco = GetFarmacoByMinsan(minsanList);
						if (infoFarmaco != null && infoFarmaco.Count > 0)
						{
							farmaci.AddRange(infoFarmaco);
						}
					}
				}

				return farmaci;
			}
			catch (Exception ex)
			{
				logger.Error(ex);
				throw ex;
			}
		}

		public List<IFarmacoBase> GetPsicotropi()
		{
			try
			{
				List<IFarmacoBase> farmaci = new List<IFarmacoBase>();
				string from = "select p.* from mn_v_prodotti p join mn_prodotti_fast f on p.codice_prodotto = f.codice_prodotto ";
				// A product qualifies when any one of three conditions holds: its stupef value is
				// in this list, its mn_prodotti_fast prescriv equals the given value, or its
				// co_attivo is in the next list. The join means a product with no mn_prodotti_fast
				// row is left out.
				List<object> stupef = new List<object> { "36", "37", "38", "39", "40" , "22", "23", "24"};
				List<object> coAttivo = new List<object> { "230001", "248100", "46801", "748100", "240001" };
				ICriterion critAnd = Elvetia.SqlFilter.Criterion.Restrictions.Or( new List<ICriterion>{
										Elvetia.SqlFilter.Criterion.Restrictions.In("p.stupef", DbType.String, stupef),
										Elvetia.SqlFilter.Criterion.Restrictions.Eq("f.prescriv", DbType.String, "74"),
										Elvetia.SqlFilter.Criterion.Restrictions.In("p.co_attivo", DbType.String, coAttivo)
					}.ToArray());

				List<DBM.mn_v_prodotti> lista = Storage.LoadData<DBM.mn_v_prodotti>(from, critAnd);
				foreach (var mnV in lista)
				{
					FarmacoBase infoFarmaco = MappaFarmaco(mnV);
					if (infoFarmaco != null)
					{
						farmaci.Add(infoFarmaco);
					}
				}

				return farmaci;
			}
			catch (Exception ex)
			{
				logger.Error(ex);
				throw ex;
			}
		}

		public List<IFarmacoBase> GetFarmaciByPrincipioAttivo(string principioAttivo)
		{
			try
			{
				List<IFarmacoBase> farmaci = new List<IFarmacoBase>();
				ICriterion critAnd = Elvetia.SqlFilter.Criterion.Restrictions.Eq("co_attivo",DbType.String, principioAttivo);
				List<DBM.mn_v_prodotti> lista = Storage.LoadData<DBM.mn_v_prodotti>(critAnd);
				foreach (var mnV in lista)
				{
					FarmacoBase infoFarmaco = MappaFarmaco(mnV);
					if (infoFarmaco != null)
					{
						farmaci.Add(infoFarmaco);
					}
				}

				return farmaci;
			}
			catch (Exception ex)
			{
				logger.Error(ex);
				throw ex;
			}
		}

		public List<IFarmacoBase> GetEparine()
		{
			try
			{
				List<IFarmacoBase> farmaci = new List<IFarmacoBase>();
				// Matches ATC codes that start with this prefix. Mapping skips the extra lookups,
				// so the ATC description, the active-ingredient description and the price stay
				// unset.
				ICriterion critAnd = Elvetia.SqlFilter.Criterion.Restrictions.Like("codice_atc", "B01AB%");
				List<DBM.mn_v_prodotti> lista = Storage.LoadData<DBM.mn_v_prodotti>(critAnd);
				foreach (var mnV in lista)
				{
					FarmacoBase infoFarmaco = MappaFarmaco(mnV,false);
					if (infoFarmaco != null)
					{
						farmaci.Add(infoFarmaco);
					}
				}

				return farmaci;
			}
			catch (Exception ex)
			{
				logger.Error(ex);
				throw ex;
			}
		}

		public List<IFarmacoBase> GetFarmaceuticaPresidi()
		{
			try
			{
				List<IFarmacoBase> farmaci = new List<IFarmacoBase>();
				// Keeps products whose ATC code has a first character that sorts before "A" in the
				// database's string order. As in GetEparine, no extra lookups are made.
				ICriterion critAnd = Elvetia.SqlFilter.Criterion.Restrictions.Lt("substr(codice_atc, 1, 1)", DbType.String, "A");
				List<DBM.mn_v_prodotti> lista = Storage.LoadData<DBM.mn_v_prodotti>(critAnd);
				foreach (var mnV in lista)
				{
					FarmacoBase infoFarmaco = MappaFarmaco(mnV, false);
					if (infoFarmaco != null)
					{
						farmaci.Add(infoFarmaco);
					}
				}

				return farmaci;
			}
			catch (Exception ex)
			{
				logger.Error(ex);
				throw ex;
			}
		}

		/// <summary>
		/// Builds a map from the trimmed id_nota_prescrizione to its codes. Without lista_id, the
		/// whole numeri_richiamo_legge value is one code. With lista_id, the value is split on '|'
		/// and blank parts are dropped, so "a||b" gives [a, b]. When descrizione contains '+' and
		/// lista_id is set, a value with no '|' yields an empty list. Dictionary.Add throws if a
		/// trimmed ID repeats.
		/// </summary>
		public Dictionary<string, List<string>> GetNoteAifaTranscode()
		{
			Dictionary<string, List<string>> noteAifa = new Dictionary<string, List<string>>();

			// N.B. CONSIDERIAMO LE NOTE AIFA SOLO QUELLE CON "numeri_richiamo_legge" NON NULLO E DIVERSO DA "."
			ICriterion critAnd = null;
			critAnd = Elvetia.SqlFilter.Criterion.Restrictions.And(new List<ICriterion>{
				Elvetia.SqlFilter.Criterion.Restrictions.IsNotNull("numeri_richiamo_legge"),
				Elvetia.SqlFilter.Criterion.Restrictions.NotEq("numeri_richiamo_legge", DbType.String, "."),
				Elvetia.SqlFilter.Criterion.Restrictions.NotEq("numeri_richiamo_legge", DbType.String, string.Empty)
			}.ToArray());

			List<DBM.mn_v_tbl_note_prescrizione> lista = Storage.LoadData<DBM.mn_v_tbl_note_prescrizione>(critAnd);

			foreach (var l in lista)
			{
				List<string> idCodNota = new List<string>();

				if (!l.descrizione.Contains("+"))
				{
					if (string.IsNullOrWhiteSpace(l.lista_id))
					{
						idCodNota.Add(l.numeri_richiamo_legge);
					}
					else
					{
						if (l.numeri_richiamo_legge.Contains("|"))
						{
							string[] codNote = l.numeri_richiamo_legge.Split('|');
							if (codNote != null)
							{
								foreach (var codNota in codNote)
								{
									if (!string.IsNullOrWhiteSpace(codNota))
									{
										idCodNota.Add(codNota);
									}
								}
							}
						}
						else
						{
							idCodNota.Add(l.numeri_richiamo_legge);
						}
					}
				}
				else
				{
					if (string.IsNullOrWhiteSpace(l.lista_id))
					{
						idCodNota.Add(l.numeri_richiamo_legge);
					}
					else
					{
						if (l.numeri_richiamo_legge.Contains("|"))
						{
							string[] codNote = l.numeri_richiamo_legge.Split('|');
							if (codNote != null)
							{
								foreach (var codNota in codNote)
								{
									if (!string.IsNullOrWhiteSpace(codNota))
									{
										idCodNota.Add(codNota);
									}
								}
							}
						}
					}

				}
				noteAifa.Add(l.id_nota_prescrizione.Trim(), idCodNota);
			}

			return noteAifa;
		}

		/// <summary>
		/// Applies in code the same filter that GetNoteAifaTranscode applies in its query. It
		/// returns null for a blank ID, for anything other than one matching row, and for a blank
		/// or "." numeri_richiamo_legge.
		/// </summary>
		public KeyValuePair<string, List<string>>? GetNotaAifaFromIdMw(string idMwNota)
		{
			if (string.IsNullOrWhiteSpace(idMwNota))
			{
				return null;
			}
			// N.B. CONSIDERIAMO LE NOTE AIFA SOLO QUELLE CON "numeri_richiamo_legge" NON NULLO E DIVERSO DA "."

			ICriterion critAnd = Elvetia.SqlFilter.Criterion.Restrictions.Eq("id_nota_prescrizione", DbType.String, idMwNota);

			List<DBM.mn_v_tbl_note_prescrizione> lista = Storage.LoadData<DBM.mn_v_tbl_note_prescrizione>(critAnd);

			if (lista == null)
			{
				return null;
			}
			if (lista.Count != 1)
			{
				return null;
			}

			if (string.IsNullOrWhiteSpace(lista[0].numeri_richiamo_legge))
			{
				return null;
			}

			if (lista[0].numeri_richiamo_legge.Trim() == ".")
			{
				return null;
			}

			// Without '+', the key is the row's id_nota_prescrizione as stored, untrimmed, unlike
			// the keys in GetNoteAifaTranscode.
			if (!lista[0].descrizione.Contains("+"))
			{
				List<string> idCodNota = new List<string>();
				if (string.IsNullOrWhiteSpace(lista[0].lista_id))
				{
					idCodNota.Add(lista[0].numeri_richiamo_legge);
				}
				else
				{
					// With lista_id set and no pipe, the whole value is added, as in the
					// GetNoteAifaTranscode plain branch.
					if (lista[0].numeri_richiamo_legge.Contains("|"))
					{
						string[] codNote = lista[0].numeri_richiamo_legge.Split('|');
						if (codNote != null)
						{
							foreach (var codNota in codNote)
							{
								if (!string.IsNullOrWhiteSpace(codNota))
								{
									idCodNota.Add(codNota);
								}
							}
						}
					}
					else
					{
						idCodNota.Add(lista[0].numeri_richiamo_legge);
					}
				}

				return new KeyValuePair<string, List<string>>(lista[0].id_nota_prescrizione, idCodNota);
			}
			else
			{
				// With '+', the key is the text of descrizione before the first '+', trimmed, so
				// "P + Q" gives "P". As in the transcode map, a lista_id with no '|' in the value
				// leaves the list empty.
				List<string> idCodNota = new List<string>();
				if (string.IsNullOrWhiteSpace(lista[0].lista_id))
				{
					idCodNota.Add(lista[0].numeri_richiamo_legge);
				}
				else
				{
					if (lista[0].numeri_richiamo_legge.Contains("|"))
					{
						string[] codNote = lista[0].numeri_richiamo_legge.Split('|');
						if (codNote != null)
						{
							foreach (var codNota in codNote)
							{
								if (!string.IsNullOrWhiteSpace(codNota))
								{
									idCodNota.Add(codNota);
								}
							}
						}
					}
				}
				return new KeyValuePair<string, List<string>>(lista[0].descrizione.Substring(0, lista[0].descrizione.IndexOf("+")).Trim(), idCodNota);
			}
		}


		/// <summary>
		/// Looks up the note whose numeri_richiamo_legge equals the given code and whose
		/// descrizione starts with NOTA. It returns null unless exactly one row matches.
		/// </summary>
		public string GetIdMwFromNotaAifa(string codiceNotaAifa)
		{
			if (string.IsNullOrWhiteSpace(codiceNotaAifa))
			{
				return null;
			}

			ICriterion critAnd = Elvetia.SqlFilter.Criterion.Restrictions.Eq("numeri_richiamo_legge", DbType.String, codiceNotaAifa).And(Elvetia.SqlFilter.Criterion.Restrictions.Like("descrizione","NOTA%"));

			List<DBM.mn_v_tbl_note_prescrizione> lista = Storage.LoadData<DBM.mn_v_tbl_note_prescrizione>(critAnd);

			if (lista != null && lista.Count == 1)
			{
				return lista[0].id_nota_prescrizione;
			}

			return null;
		}

		/// <summary>
		/// Maps each numeri_richiamo_legge to its id_nota_prescrizione, for rows whose descrizione
		/// starts with NOTA and whose value is not ".". Two rows with the same value make
		/// Dictionary.Add throw.
		/// </summary>
		public Dictionary<string, string> GetIdMwNoteAifa()
		{
			Dictionary<string, string> codIdMw = new Dictionary<string, string>();

			// N.B. CONSIDERIAMO LE NOTE AIFA SOLO QUELLE CON "numeri_richiamo_legge" NON NULLO E DIVERSO DA "."

			ICriterion critAnd = Elvetia.SqlFilter.Criterion.Restrictions.Like("descrizione", "NOTA%").And(Elvetia.SqlFilter.Criterion.Restrictions.NotEq("numeri_richiamo_legge", DbType.String, "."));

			List<DBM.mn_v_tbl_note_prescrizione> lista = Storage.LoadData<DBM.mn_v_tbl_note_prescrizione>(critAnd);

			if (lista != null)
			{
				foreach (var nota in lista)
				{
					codIdMw.Add(nota.numeri_richiamo_legge,nota.id_nota_prescrizione);
				}
			}

			return codIdMw;
		}
				
	}
}
