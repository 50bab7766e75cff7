/*
 * Static helpers that read comu_diz through a caller-supplied MilleDbStorage to complete
 * municipality data, and that split a raw street string into street and civic number. Every lookup
 * also requires tipo equal to "10". The column constants map ISTAT to code1, province to code2,
 * region to code4, cadastral code to code7 and name to dbvdescr. GetComune and FillMissingData
 * fill an ICity. GetCodiceCatastale and GetCodiceRegione return one distinct column value through
 * the tempClass projection. Every method logs exceptions and rethrows them.
 */
using Eu.Teltaza.MilleCommons.Beans;
using log4net;
using Elvetia.SqlFilter.Criterion;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Utility;

namespace MilleBridge.Adapter
{
    public class AddressUtils
    {
        private static readonly string ISTAT_COLUMN = "code1";
        private static readonly string PROVINCIA_COLUMN = "code2";
        private static readonly string COMUNE_COLUMN = "dbvdescr";
        private static readonly string REGIONE_COLUMN = "code4";
        private static readonly string CATASTALE_COLUMN = "code7";
        private static ILog logger = LogManager.GetLogger(typeof(Adapter.AddressUtils));
        private static readonly string CODICE_COMUNE_SOPPRESSO = "-00020";

        /// <summary>
        /// Always returns a new Comune carrying the given ISTAT code and name. A blank code skips
        /// the query. CodiceCatastale and CodiceRegione are set only when some row matches.
        /// </summary>
        public static ICity GetComune(string codiceIstat, string nomeComune, MilleDbStorage storage)
        {
            try
            {
                ICity comune = new Comune();
                comune.CodiceIstat = codiceIstat;
                comune.Nome = nomeComune;
                if (string.IsNullOrWhiteSpace(codiceIstat))
                {
                    return comune;
                }

                // The COALESCE test drops rows whose code4 is null or empty, so any match carries
                // a region code.
                ICriterion whereClause = Restrictions.Eq(ISTAT_COLUMN, DbType.String, codiceIstat)
                    .And(Restrictions.Eq("tipo", DbType.String, "10")
                    .And(Restrictions.NotEq($"COALESCE( {REGIONE_COLUMN}, '' )", DbType.String, string.Empty)));

                var comuni = storage.LoadData<MilleBridge.DBModel.comu_diz>(whereClause);
                MilleBridge.DBModel.comu_diz foundComune = null;
                if (comuni != null && comuni.Count > 0)
                {
                    if (comuni.Count == 1)
                    {
                        foundComune = comuni[0];
                    }
                    else
                    {
                        if (logger.IsWarnEnabled) { logger.Warn(comuni.Count.ToString() + " comuni trovati con il codice istat " + codiceIstat); }
                        // With several rows, the last one whose code2, code4 and code6 are all
                        // filled wins. If no row has all three, the first row is kept. Example:
                        // for A (no code6), B (complete) and C (complete), C wins; for A and B
                        // both incomplete, A is kept.
                        foreach (var tempComune in comuni)
                        {
                            if (!string.IsNullOrWhiteSpace(tempComune.code2) && !string.IsNullOrWhiteSpace(tempComune.code4)
                                && !string.IsNullOrWhiteSpace(tempComune.code6))
                            {
                                foundComune = tempComune;
                            } else if(foundComune == null)
                            {
                                foundComune = tempComune;
                            }
                        }
                    }
                }

                if (foundComune != null)
                {
                    comune.CodiceCatastale = foundComune.code7;
                    comune.CodiceRegione = foundComune.code4;
                }

                return comune;
            }
            catch (Exception e)
            {
                logger.Error(e);
                throw e;
            }
        }

        /// <summary>
        /// Fills only the empty fields of municipality and never overwrites a value already set;
        /// municipality must not be null.
        /// </summary>
        public static void FillMissingData(ICity municipality, MilleDbStorage storage)
        {
            try
            {
                List<ICriterion> criteria = new List<ICriterion>();
                // Exactly one key is used, chosen by priority: ISTAT code, else cadastral code,
                // else the upper-cased name compared with Upper(dbvdescr). Each later key is added
                // only while criteria is still empty.
                if (!string.IsNullOrEmpty(municipality.CodiceIstat))
                {
                    ICriterion istatCriterion = Restrictions.Eq(ISTAT_COLUMN, DbType.String, municipality.CodiceIstat);
                    criteria.Add(istatCriterion);
                }

                if (!string.IsNullOrEmpty(municipality.CodiceCatastale) && criteria.Count == 0)
                {
                    ICriterion catastaleCriterion = Restrictions.Eq(CATASTALE_COLUMN, DbType.String, municipality.CodiceCatastale);
                    criteria.Add(catastaleCriterion);
                }

                if (!string.IsNullOrEmpty(municipality.Nome) && criteria.Count == 0)
                {
                    ICriterion descriptionCriterion = Restrictions.Eq("Upper(" + COMUNE_COLUMN + ")", DbType.String,
                    municipality.Nome.ToUpper());
                    criteria.Add(descriptionCriterion);
                }

                ICriterion whereClause = null;
                if (criteria.Count == 1)
                {
                    whereClause = criteria[0];
                }
                else if (criteria.Count > 1)
                {
                    whereClause = Restrictions.And(criteria.ToArray());
                }

                // With no ISTAT code, cadastral code or name there is nothing to search on, so no
                // query runs and nothing changes.
                if (whereClause != null)
                {
                    whereClause = Restrictions.And(whereClause, Restrictions.Eq("tipo", DbType.String, "10"));
                    var comuni = storage.LoadData<MilleBridge.DBModel.comu_diz>(whereClause);
                    // Zero or several matching rows leave municipality untouched. For example, a
                    // name shared by two municipalities fills nothing.
                    if (comuni != null && comuni.Count == 1)
                    {
                        if (string.IsNullOrEmpty(municipality.CodiceRegione))
                        {
                            municipality.CodiceRegione = comuni[0].code4;
                        }

                        if (string.IsNullOrEmpty(municipality.Provincia))
                        {
                            municipality.Provincia = comuni[0].code2;
                        }

                        if (string.IsNullOrEmpty(municipality.CodiceIstat))
                        {
                            municipality.CodiceIstat = comuni[0].code1;
                        }

                        if (string.IsNullOrEmpty(municipality.CodiceCatastale))
                        {
                            municipality.CodiceCatastale = comuni[0].code7;
                        }

                        if (string.IsNullOrEmpty(municipality.Nome))
                        {
                            municipality.Nome = comuni[0].dbvdescr;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
                throw e;
            }
        }

        /// <summary>
        /// Returns the distinct non-empty code7 for the ISTAT code. If there are several, it
        /// returns the first and logs a warning.
        /// </summary>
        public static string GetCodiceCatastale(string codiceIstat, MilleDbStorage storage)
        {
            try
            {
                ICriterion whereClause = Restrictions.Eq(ISTAT_COLUMN, DbType.String, codiceIstat)
                    .And(Restrictions.Eq("tipo", DbType.String, "10")
                    .And(Restrictions.NotEq($"COALESCE( {CATASTALE_COLUMN}, '' )", DbType.String, string.Empty)));

                // The selected column is aliased tempField, the tempClass property that receives
                // it.
                string query = $"SELECT DISTINCT {CATASTALE_COLUMN} as tempField FROM comu_diz ";
                var results = storage.LoadData<tempClass>(query, whereClause);
                string foundCodice = "";
                // A null result returns "" with a warning. An empty list skips both branches below
                // and also returns "", but without a warning.
                if (results == null)
                {
                    if(logger.IsWarnEnabled){ logger.Warn("Nessun codice Catastale trovato per la Istat " + codiceIstat); }
                    return foundCodice;
                }

                if (results.Count == 1)
                {
                    return results[0].tempField;
                }
                else if (results.Count > 0)
                {
                    foundCodice = results[0].tempField;
                    if (logger.IsWarnEnabled) { logger.Warn(results.Count.ToString() + " codici catastali trovati con codice istat " + codiceIstat); }
                }

                return foundCodice;
            }
            catch (Exception e)
            {
                logger.Error(e);
                throw e;
            }
        }

        /// <summary>
        /// Same steps as GetCodiceCatastale, keyed on code2 = provincia and returning distinct
        /// non-empty code4 values: one value is returned as is, several give the first plus a
        /// warning, and none gives "".
        /// </summary>
        public static string GetCodiceRegione(string provincia, MilleDbStorage storage)
        {
            try
            {
                ICriterion whereClause = Restrictions.Eq(PROVINCIA_COLUMN, DbType.String, provincia)
                    .And(Restrictions.Eq("tipo", DbType.String, "10")
                    .And(Restrictions.NotEq($"COALESCE( {REGIONE_COLUMN}, '' )", DbType.String, string.Empty)));

                string query = $"SELECT DISTINCT {REGIONE_COLUMN} as tempField FROM comu_diz ";
                var results = storage.LoadData<tempClass>(query, whereClause);
                string foundCodice = "";
                if (results == null)
                {
                    if (logger.IsWarnEnabled) { logger.Warn("Nessun codice regione trovato per la provincia " + provincia); }
                    return foundCodice;
                }

                if (results.Count == 1)
                {
                    return results[0].tempField;
                }
                else if (results.Count > 0)
                {
                    foundCodice = results[0].tempField;
                    if (logger.IsWarnEnabled) { logger.Warn(results.Count.ToString() + " codici regioni trovati per la provincia " + provincia); }
                }

                return foundCodice;
            }
            catch (Exception e)
            {
                logger.Error(e);
                throw e;
            }
        }

        /// <summary>
        /// Null inputs are treated as empty strings. The result always overwrites both Via and
        /// Numero.
        /// </summary>
        public static void setCivicAndAddress(IAddress address, string civres, string addressStr)
        {
            try
            {
                if (string.IsNullOrEmpty(civres))
                {
                    civres = string.Empty;
                }

                if (string.IsNullOrEmpty(addressStr))
                {
                    addressStr = string.Empty;
                }


                // When civres passes IsCivicNumber, addressStr is kept whole as the street.
                if (Utility.GenericUtils.IsCivicNumber(civres))
                {
                    address.Via = addressStr;
                    address.Numero = civres;
                }
                else
                {
                    // civres failed the check, so it is appended to addressStr with no separator.
                    // The string is split on spaces and commas, and its last token is tested
                    // again. Example: "Via Roma, 12" with empty civres gives the token "12".
                    addressStr += civres;
                    var split = addressStr.Split(new char[] { ' ', ',' });
                    civres = split[split.Length - 1];
                    if (Utility.GenericUtils.IsCivicNumber(civres))
                    {
                        // Only the trailing number is removed; digits inside the street name
                        // are kept.
                        address.Via = addressStr.Substring(0, addressStr.Length - civres.Length).TrimEnd();
                        // Continuing the example, if IsCivicNumber accepts "12", the remaining
                        // "Via Roma," loses its trailing comma to become "Via Roma".
                        if (address.Via.EndsWith(","))
                        {
                            address.Via = address.Via.TrimEnd().Remove(address.Via.Length - 1);
                        }

                        address.Numero = civres;
                    }
                    else
                    {
                        // When no trailing number is found, the whole combined string becomes Via
                        // and Numero is set to empty.
                        address.Via = addressStr;
                        address.Numero = string.Empty;
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
                throw e;
            }
        }

        /// <summary>
        /// Single-column target for the DISTINCT queries, filled through the tempField alias.
        /// </summary>
        internal class tempClass
        {
            public string tempField { get; set; }

        }
    }
}
