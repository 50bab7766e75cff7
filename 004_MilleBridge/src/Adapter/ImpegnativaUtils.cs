/*
 * Packs the extra fields of an Impegnativa into one comment string and reads them back. Each field
 * type has a start and a stop marker, built only from the characters in SEPARATORS. EncodeComment
 * wraps each non-empty field in its markers and joins the results. Each Get method passes its
 * type's markers to GetFromComment, which returns the text between them. EncodeComment skips types
 * missing from either dictionary, but the getters index both dictionaries directly, so their keys
 * must match.
 */
using System;
using System.Collections.Generic;
using Beans;

namespace MilleBridge.Adapter
{
    /// <summary>
    /// Utils per trattamento dell'impegnativa
    /// </summary>
    public static class ImpegnativaUtils
    {
        /// <summary>
        /// Marker characters. GetFromComment retries further along the comment when a value it
        /// extracted contains any of them.
        /// </summary>
        private readonly static char[] SEPARATORS = new char[] { '#', '@', '?', '*' };

        /// <summary>
        /// Opening markers for each field type. SAC_PROTOCOL uses the same "#@" both to open and to
        /// close.
        /// </summary>
        private static Dictionary<ExtendedImpegnativaType, string> aStart = new Dictionary<ExtendedImpegnativaType, string>()
        {
            { ExtendedImpegnativaType.NRE, "*@#" },
            { ExtendedImpegnativaType.NRBE, "##" },
            { ExtendedImpegnativaType.PINNRBE, "#*" },
            { ExtendedImpegnativaType.SAC_PROTOCOL, "#@" },
            { ExtendedImpegnativaType.PROTOCOLLO, "@?" },
            { ExtendedImpegnativaType.PROGETTO, "?#" },
            { ExtendedImpegnativaType.TIPO, "#?" }
        };

        /// <summary>
        /// Closing markers. Most are a single "@", so a value ends at the first "@" after its
        /// opening marker.
        /// </summary>
        private static Dictionary<ExtendedImpegnativaType, string> aStop = new Dictionary<ExtendedImpegnativaType, string>()
        {
            { ExtendedImpegnativaType.NRE, "@#" },
            { ExtendedImpegnativaType.NRBE, "@" },
            { ExtendedImpegnativaType.PINNRBE, "@" },
            { ExtendedImpegnativaType.SAC_PROTOCOL, "#@" },
            { ExtendedImpegnativaType.PROTOCOLLO, "@" },
            { ExtendedImpegnativaType.PROGETTO, "@" },
            { ExtendedImpegnativaType.TIPO, "@" }
        };

        /// <summary>
        /// Restituisce la stringa da inserire nel commento
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        public static String EncodeComment(Impegnativa i)
        {
            String codedComment = String.Empty;

            // Fields are appended in the order Enum.GetValues returns them, sorted by underlying
            // value; empty or null fields add nothing. Example: NRE "123" with every other field
            // empty encodes to "*@#123@#". i must not be null.
            foreach (ExtendedImpegnativaType eii in Enum.GetValues(typeof(ExtendedImpegnativaType)))
            {
                if (aStart.ContainsKey(eii) && aStop.ContainsKey(eii))
                {
                    String rawDataToInsert = "";

                    switch (eii)
                    {
                        case ExtendedImpegnativaType.NRE:
                            rawDataToInsert = i.NRE;
                            break;
                        case ExtendedImpegnativaType.NRBE:
                            rawDataToInsert = i.NRBE;
                            break;
                        case ExtendedImpegnativaType.PINNRBE:
                            rawDataToInsert = i.PINNRBE;
                            break;
                        case ExtendedImpegnativaType.SAC_PROTOCOL:
                            rawDataToInsert = i.XdImpegnativa;
                            break;
                        case ExtendedImpegnativaType.PROTOCOLLO:
                            rawDataToInsert = i.Protocollo;
                            break;
                        case ExtendedImpegnativaType.PROGETTO:
                            rawDataToInsert = i.Progetto;
                            break;
                        case ExtendedImpegnativaType.TIPO:
                            rawDataToInsert = i.TipoDematerializzazione;
                            break;
                    }

                    if (!String.IsNullOrEmpty(rawDataToInsert))
                    {
                        codedComment += aStart[eii] + rawDataToInsert + aStop[eii];
                    }
                }
            }

            return codedComment;
        }

        /// <summary>
        /// Restituisce l'xd dell'impegnativa come proveniente dal campo mm_noimpegna
        /// </summary>
        /// <param name="commento"></param>
        /// <returns></returns>
        public static String GetSACprotocol(String commento)
        {
            // Returns the SAC_PROTOCOL value, which EncodeComment takes from XdImpegnativa.
            String start = aStart[ExtendedImpegnativaType.SAC_PROTOCOL];
            String stop = aStop[ExtendedImpegnativaType.SAC_PROTOCOL];

            return GetFromComment(commento, start, stop);
        }

        /// <summary>
        /// Restiysice il codice dell'impegnativa come proveniente dal campo mm_noimpegna
        /// </summary>
        /// <param name="commento"></param>
        /// <returns></returns>
        public static String GetProtocollo(String commento)
        {
            String start = aStart[ExtendedImpegnativaType.PROTOCOLLO];
            String stop = aStop[ExtendedImpegnativaType.PROTOCOLLO];

            return GetFromComment(commento, start, stop);
        }

        /// <summary>
        /// Restituisce il NRE come proveniente dal campo mm_noimpegna
        /// </summary>
        /// <param name="commento"></param>
        /// <returns></returns>
        public static String GetNRE(String commento)
        {
            String start = aStart[ExtendedImpegnativaType.NRE];
            String stop = aStop[ExtendedImpegnativaType.NRE];

            return GetFromComment(commento, start, stop);
        }

        /// <summary>
        /// Restuituisce il NRBE come proveniente dal campo mm_noimpegna
        /// </summary>
        /// <param name="commento"></param>
        /// <returns></returns>
        public static String GetNRBE(String commento)
        {
            String start = aStart[ExtendedImpegnativaType.NRBE];
            String stop = aStop[ExtendedImpegnativaType.NRBE];

            return GetFromComment(commento, start, stop);
        }

        /// <summary>
        /// Restituisce il PIN del NRBE come proveniente dal campo mm_noimpegna
        /// </summary>
        /// <param name="commento"></param>
        /// <returns></returns>
        public static String GetPINNRBE(String commento)
        {
            String start = aStart[ExtendedImpegnativaType.PINNRBE];
            String stop = aStop[ExtendedImpegnativaType.PINNRBE];

            return GetFromComment(commento, start, stop);
        }

        /// <summary>
        /// Restiuisce il codice progetto come proveniente dal campo mm_noimpegna
        /// </summary>
        /// <param name="commento"></param>
        /// <returns></returns>
        public static String GetProgetto(String commento)
        {
            String start = aStart[ExtendedImpegnativaType.PROGETTO];
            String stop = aStop[ExtendedImpegnativaType.PROGETTO];

            return GetFromComment(commento, start, stop);
        }
        
        /// <summary>
        /// Restituisce il valore compreso tra i delimitatori start e stop del commento
        /// </summary>
        /// <param name="commento"></param>
        /// <param name="start"></param>
        /// <param name="stop"></param>
        /// <returns></returns>
        public static String GetFromComment(String commento, String start, String stop)
        {
			        // Returns the text between the first start marker and the next stop marker
			        // after it. The result is an empty string when the comment is empty or either
			        // marker is missing. start must not be null, since its length is read before
			        // the comment is checked.
			        String result = String.Empty;

            int startLength = start.Length;

            if(String.IsNullOrEmpty(commento)){
            return String.Empty;
            }

			      try{
              int indexOfStart = commento.IndexOf(start);

              if (indexOfStart >= 0)
              {
                  // The stop marker is searched for only after the whole start marker, so a marker
                  // that both opens and closes, such as "#@", is not found inside itself. Example:
                  // "#@ABC#@" gives start 0, stop 5 and the value "ABC".
                  int indexOfStop = commento.IndexOf(stop, indexOfStart + startLength);
                  if (indexOfStop > 0)
                  {
                      result = commento.Substring(indexOfStart + startLength, indexOfStop - indexOfStart - startLength);

                      // A value that holds a marker character is rejected, and the search repeats
                      // on the comment from one character past this start. Each retry begins
                      // further right, so it ends once start is no longer found. Example with the
                      // TIPO markers "#?" and "@": "#?#?A@" first yields "#?A", then the retry on
                      // "?#?A@" finds start 1 and stop 4 and returns "A".
                      if (result.IndexOfAny(SEPARATORS) != -1)
                      {
                          result = ImpegnativaUtils.GetFromComment(commento.Substring(indexOfStart + 1), start, stop);
                      }
                  }
              }
			}catch{
				throw;
			}
            return result;
        }

        /// <summary>
        /// Restuisce il tipo di ricetta da commento
        /// </summary>
        /// <param name="commento"></param>
        /// <returns></returns>
        public static String GetTipo(String commento)
        {
            // TIPO values come from TipoDematerializzazione when encoding.
            String start = aStart[ExtendedImpegnativaType.TIPO];
            String stop = aStop[ExtendedImpegnativaType.TIPO];

            return GetFromComment(commento, start, stop);
        }
    }
}
