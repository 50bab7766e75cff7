/*
 * Maps a diabetes record to and from an XML document whose root element is dati. The document
 * holds a nested scheda header, coded answers, yes/no flags, measured values and their dates. Each
 * datum lives in a typed PascalCase property that the serializer ignores, and a lowercase twin
 * carries the XmlElement name and converts between the typed value and its XML text. Enum codes
 * travel as integers, flags as "1"/"0", dates as eight-digit ddMMyyyy strings, and the header's
 * last-change time adds a time part. Reading is lenient: out-of-range codes, blank flags and
 * unreadable dates fall back to a default or null, but flag text that XmlConvert rejects throws.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace Beans.Schede
{
    /// <summary>
    /// Calling code uses the typed properties, while XmlSerializer sees only the lowercase
    /// wrappers. A new field therefore needs both a typed property marked XmlIgnore and a wrapper
    /// with an XmlElement name, or it never reaches the XML.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "dati")]
    public class SchedaDiabetologica
    {
        /// <summary>
        /// Creates the header so Scheda is not null on a fresh instance. XmlSerializer runs this
        /// constructor before reading, then replaces the header through the scheda setter when the
        /// element is present.
        /// </summary>
        public SchedaDiabetologica()
        {
            Scheda = new SchedaType();
        }

        /// <summary>
        /// Holds the same reference that the scheda wrapper reads and writes, so changes through
        /// either name are the same object.
        /// </summary>
        [XmlIgnore]
        public SchedaType Scheda { get; set; }

        /// <summary>
        /// When left unset, the enum holds its zero value, and the fumo wrapper turns that into
        /// null on output.
        /// </summary>
        [XmlIgnore]
        public SchedaDiabetologica_Fumo Fumo { get; set; }

        [XmlIgnore]
        public SchedaDiabetologica_TipoDiabete TipoDiDiabete { get; set; }

        [XmlIgnore]
        public SchedaDiabetologica_Gestione Gestione { get; set; }

        /// <summary>
        /// Both therapy slots share one enum type and the same range rule in their wrappers.
        /// </summary>
        [XmlIgnore]
        public SchedaDiabetologica_Terapia TerapiaFarmaco1 { get; set; }

        [XmlIgnore]
        public SchedaDiabetologica_Terapia TerapiaFarmaco2 { get; set; }

        /// <summary>
        /// Each flag below starts as false and is written as "0" unless set.
        /// </summary>
        [XmlIgnore]
        public bool Ipertensione { get; set; }

        [XmlIgnore]
        public bool Vasculopatia { get; set; }

        [XmlIgnore]
        public bool Nefropatia { get; set; }

        [XmlIgnore]
        public bool Dislipidemie { get; set; }

        [XmlIgnore]
        public bool Arteriopatia { get; set; }

        [XmlIgnore]
        public bool Neuropatia { get; set; }

        [XmlIgnore]
        public bool Cardiopatia { get; set; }

        [XmlIgnore]
        public bool Retinopatia { get; set; }

        [XmlIgnore]
        public bool PiedeDiabetico { get; set; }

        [XmlIgnore]
        public bool Distrofie { get; set; }

        [XmlIgnore]
        public bool Statine { get; set; }

        [XmlIgnore]
        public bool Antipertensivi { get; set; }

        [XmlIgnore]
        public bool Antiaggreganti { get; set; }

        /// <summary>
        /// Free text and the measured values below are stored as strings with no numeric parsing,
        /// so whatever text is read is written back unchanged.
        /// </summary>
        [XmlIgnore]
        public string Altro { get; set; }

        [XmlIgnore]
        public string HbGlicata { get; set; }

        /// <summary>
        /// Each nullable date pairs with the value before it. Null means no date is recorded, and
        /// the matching element is then left out of the output.
        /// </summary>
        [XmlIgnore]
        public DateTime? HBGlicataData { get; set; }

        [XmlIgnore]
        public string Bmi { get; set; }

        [XmlIgnore]
        public DateTime? DataBmi { get; set; }

        [XmlIgnore]
        public string Ldl { get; set; }

        [XmlIgnore]
        public DateTime? DataLdl { get; set; }

        [XmlIgnore]
        public string Circonferenza { get; set; }

        [XmlIgnore]
        public DateTime? DataCirconferenza { get; set; }

        /// <summary>
        /// The two plan dates stand alone, without a paired value.
        /// </summary>
        [XmlIgnore]
        public DateTime? DataPianoRilascio { get; set; }

        [XmlIgnore]
        public DateTime? DataPianoRevisione { get; set; }

        /// <summary>
        /// Exposes the header under the element name scheda, passing the reference straight
        /// through.
        /// </summary>
        [XmlElement(ElementName = "scheda")]
        public SchedaType scheda { get { return Scheda; } set { Scheda = value; } }

        /// <summary>
        /// Integer form of Fumo as it appears in the XML.
        /// </summary>
        [XmlElement("fumo")]
        public int? fumo {
            get
            {
                // A code of zero or below counts as not recorded and yields null, so only positive
                // codes are written.
                if ((int)Fumo > 0)
                    return (int)Fumo;
                else
                    return null;
            }
            set
            {
                // Any number below 3 is cast straight to the enum, including zero and negatives. A
                // missing or larger value becomes NON_REGISTRATO: for example, 2 is kept and 5 is
                // replaced.
                if (value.HasValue && value.Value < 3)
                    Fumo = (SchedaDiabetologica_Fumo)value.Value;
                else
                    Fumo = SchedaDiabetologica_Fumo.NON_REGISTRATO;
            }
        }

        [XmlElement("tipo_di_diabete")]
        public int? tipo_di_diabete
        {
            get
            {
                // Same rule as fumo: only a positive code is written, and zero or less gives null.
                if ((int)TipoDiDiabete > 0)
                    return (int)TipoDiDiabete;
                else
                    return null;
            }
            set
            {
                // Uses the same scheme as fumo with an upper bound of 4, so 3 is kept as a code
                // and 4 becomes NON_REGISTRATO.
                if (value.HasValue && value.Value < 4)
                    TipoDiDiabete = (SchedaDiabetologica_TipoDiabete)value.Value;
                else
                    TipoDiDiabete = SchedaDiabetologica_TipoDiabete.NON_REGISTRATO;
            }
        }

        [XmlElement("gestione")]
        public int? gestione
        {
            get
            {
                if ((int)Gestione > 0)
                    return (int)Gestione;
                else
                    return null;
            }
            set
            {
                // Accepts codes up to 6. A value of 7 or more, or a missing element, becomes
                // NON_REGISTRATO.
                if (value.HasValue && value.Value < 7)
                    Gestione = (SchedaDiabetologica_Gestione)value.Value;
                else
                    Gestione = SchedaDiabetologica_Gestione.NON_REGISTRATO;
            }
        }


        [XmlElement("terapia_farmaco_1")]
        public int? terapia_farmaco_1
        {
            get
            {
                // A code of zero or less is written as null, the same as for the coded fields
                // above.
                if ((int)TerapiaFarmaco1 > 0)
                    return (int)TerapiaFarmaco1;
                else
                    return null;
            }
            set
            {
                // Codes up to 9 are cast. Anything else, including a missing value, falls back to
                // NESSUNO rather than NON_REGISTRATO.
                if (value.HasValue && value.Value < 10)
                    TerapiaFarmaco1 = (SchedaDiabetologica_Terapia)value.Value;
                else
                    TerapiaFarmaco1 = SchedaDiabetologica_Terapia.NESSUNO;
            }
        }

        [XmlElement("terapia_farmaco_2")]
        public int? terapia_farmaco_2
        {
            get
            {
                // Like the first slot, a code of zero or less is written as null.
                if ((int)TerapiaFarmaco2 > 0)
                    return (int)TerapiaFarmaco2;
                else
                    return null;
            }
            set
            {
                // The bound here is below 10. A read of 10 or more becomes NESSUNO.
                if (value.HasValue && value.Value < 10)
                    TerapiaFarmaco2 = (SchedaDiabetologica_Terapia)value.Value;
                else
                    TerapiaFarmaco2 = SchedaDiabetologica_Terapia.NESSUNO;
            }
        }

        /// <summary>
        /// Every flag wrapper follows this shape: the getter never returns null, so the element is
        /// always present in the output as "1" or "0".
        /// </summary>
        [XmlElement("ipertensione", IsNullable = false)]
        public string ipertensione
        {
            get
            {
                return Ipertensione ? "1" : "0";
            }
            set
            {
                // Empty or whitespace text reads as false. Any other text goes to
                // XmlConvert.ToBoolean, which accepts true, false, 1 and 0 and throws
                // FormatException otherwise, so a value such as yes stops deserialization.
                if (string.IsNullOrWhiteSpace(value))
                    Ipertensione = false;
                else
                    Ipertensione = XmlConvert.ToBoolean(value);
            }
        }

        [XmlElement("vasculopatia", IsNullable = false)]
        public string vasculopatia
        {
            get
            {
                return Vasculopatia ? "1" : "0";
            }
            set
            {
                // Blank text means false; other text must be a valid XML boolean, as for
                // ipertensione.
                if (string.IsNullOrWhiteSpace(value))
                    Vasculopatia = false;
                else
                    Vasculopatia = XmlConvert.ToBoolean(value);
            }
        }

        [XmlElement("nefropatia", IsNullable = false)]
        public string nefropatia
        {
            get
            {
                return Nefropatia ? "1" : "0";
            }
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                    Nefropatia = false;
                else
                    Nefropatia = XmlConvert.ToBoolean(value);
            }
        }

        [XmlElement("dislipidemie", IsNullable = false)]
        public string dislipidemie
        {
            get
            {
                return Dislipidemie ? "1" : "0";
            }
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                    Dislipidemie = false;
                else
                    Dislipidemie = XmlConvert.ToBoolean(value);
            }
        }

        [XmlElement("arteriopatia", IsNullable = false)]
        public string arteriopatia
        {
            get
            {
                return Arteriopatia ? "1" : "0";
            }
            set
            {
                // Reads exactly like the other flags: blank is false, and unrecognised text
                // throws.
                if (string.IsNullOrWhiteSpace(value))
                    Arteriopatia = false;
                else
                    Arteriopatia = XmlConvert.ToBoolean(value);
            }
        }

        [XmlElement("neuropatia", IsNullable = false)]
        public string neuropatia
        {
            get
            {
                return Neuropatia ? "1" : "0";
            }
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                    Neuropatia = false;
                else
                    Neuropatia = XmlConvert.ToBoolean(value);
            }
        }

        [XmlElement("cardiopatia", IsNullable = false)]
        public string cardiopatia
        {
            get
            {
                return Cardiopatia ? "1" : "0";
            }
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                    Cardiopatia = false;
                else
                    Cardiopatia = XmlConvert.ToBoolean(value);
            }
        }

        [XmlElement("retinopatia", IsNullable = false)]
        public string retinopatia
        {
            get
            {
                return Retinopatia ? "1" : "0";
            }
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                    Retinopatia = false;
                else
                    Retinopatia = XmlConvert.ToBoolean(value);
            }
        }

        [XmlElement("piede_diabetico", IsNullable = false)]
        public string piede_diabetico
        {
            get
            {
                return PiedeDiabetico ? "1" : "0";
            }
            set
            {
                // A missing element never reaches this setter, so the flag keeps its constructor
                // default of false.
                if (string.IsNullOrWhiteSpace(value))
                    PiedeDiabetico = false;
                else
                    PiedeDiabetico = XmlConvert.ToBoolean(value);
            }
        }

        [XmlElement("distrofie", IsNullable = false)]
        public string distrofie
        {
            get
            {
                return Distrofie ? "1" : "0";
            }
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                    Distrofie = false;
                else
                    Distrofie = XmlConvert.ToBoolean(value);
            }
        }

        [XmlElement("statine", IsNullable = false)]
        public string statine
        {
            get
            {
                return Statine ? "1" : "0";
            }
            set
            {
                // Reads like the other flags; because the getter writes "1" or "0", a value read
                // as true round-trips as "1".
                if (string.IsNullOrWhiteSpace(value))
                    Statine = false;
                else
                    Statine = XmlConvert.ToBoolean(value);
            }
        }

        [XmlElement("antipertensivi", IsNullable = false)]
        public string antipertensivi
        {
            get
            {
                return Antipertensivi ? "1" : "0";
            }
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                    Antipertensivi = false;
                else
                    Antipertensivi = XmlConvert.ToBoolean(value);
            }
        }

        [XmlElement("antiaggreganti", IsNullable = false)]
        public string antiaggreganti
        {
            get
            {
                return Antiaggreganti ? "1" : "0";
            }
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                    Antiaggreganti = false;
                else
                    Antiaggreganti = XmlConvert.ToBoolean(value);
            }
        }

        /// <summary>
        /// Passed through as is. Because the element is marked not nullable, a null value omits the
        /// element instead of writing an empty nil marker.
        /// </summary>
        [XmlElement("altro", IsNullable = false)]
        public string altro { get { return Altro; } set { Altro = value; } }

        /// <summary>
        /// Kept verbatim, so any decimal separator or unit is whatever the source supplied.
        /// </summary>
        [XmlElement("hb_glicata_valore", IsNullable = false)]
        public string hb_glicata_valore { get { return HbGlicata; } set { HbGlicata = value; } }

        /// <summary>
        /// Every date wrapper below shares this shape: format on write, tolerant exact parse on
        /// read.
        /// </summary>
        [XmlElement("hb_glicata_data", IsNullable = false)]
        public string hb_glicata_data
        {
            get
            {
                // Writes eight digits with no separators and no time: two for the day, two for the
                // month and four for the year.
                if (HBGlicataData.HasValue)
                    return HBGlicataData.Value.ToString("ddMMyyyy");
                else
                    return null;
            }
            set
            {
                // Blank text clears the date rather than attempting a parse.
                if (string.IsNullOrWhiteSpace(value))
                    HBGlicataData = null;
                else
                {
                    DateTime t;
                    // The text must match the pattern exactly, and DateTimeStyles.None rejects
                    // surrounding spaces. A day beyond the month's length, such as 31 in a 30-day
                    // month, also fails. In either case null is stored and no error is raised.
                    if (DateTime.TryParseExact(value, "ddMMyyyy", System.Globalization.CultureInfo.GetCultureInfo("it-IT"), System.Globalization.DateTimeStyles.None, out t))
                    {
                        HBGlicataData = t;
                    }
                    else
                        HBGlicataData = null;
                }
            }
        }

        /// <summary>
        /// Kept as text, and written back unchanged, like the other measured values.
        /// </summary>
        [XmlElement("bmi_valore", IsNullable = false)]
        public string bmi_valore { get { return Bmi; } set { Bmi = value; } }


        [XmlElement("bmi_data", IsNullable = false)]
        public string bmi_data
        {
            get
            {
                // A null date gives a null string, so bmi_data is omitted from the output.
                if (DataBmi.HasValue)
                    return DataBmi.Value.ToString("ddMMyyyy");
                else
                    return null;
            }
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                    DataBmi = null;
                else
                {
                    DateTime t;
                    // A failed parse stores null, so an unreadable bmi date is dropped the next
                    // time the record is written.
                    if (DateTime.TryParseExact(value, "ddMMyyyy", System.Globalization.CultureInfo.GetCultureInfo("it-IT"), System.Globalization.DateTimeStyles.None, out t))
                    {
                        DataBmi = t;
                    }
                    else
                        DataBmi = null;
                }
            }
        }

        [XmlElement("ldl_valore", IsNullable = false)]
        public string ldl_valore { get { return Ldl; } set { Ldl = value; } }

        [XmlElement("ldl_data", IsNullable = false)]
        public string ldl_data
        {
            get
            {
                // Formats with the same eight-digit day, month, year pattern as the other dates.
                if (DataLdl.HasValue)
                    return DataLdl.Value.ToString("ddMMyyyy");
                else
                    return null;
            }
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                    DataLdl = null;
                else
                {
                    DateTime t;
                    // Same exact parse as the other dates; a mismatch leaves DataLdl null instead
                    // of throwing.
                    if (DateTime.TryParseExact(value, "ddMMyyyy", System.Globalization.CultureInfo.GetCultureInfo("it-IT"), System.Globalization.DateTimeStyles.None, out t))
                    {
                        DataLdl = t;
                    }
                    else
                        DataLdl = null;
                }
            }
        }

        [XmlElement("circonferenza_valore", IsNullable = false)]
        public string circonferenza_valore { get { return Circonferenza; } set { Circonferenza = value; } }

        [XmlElement("circonferenza_data", IsNullable = false)]
        public string circonferenza_data
        {
            get
            {
                if (DataCirconferenza.HasValue)
                    return DataCirconferenza.Value.ToString("ddMMyyyy");
                else
                    return null;
            }
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                    DataCirconferenza = null;
                else
                {
                    DateTime t;
                    // An unreadable date silently becomes null, so the value element may be
                    // written without its date.
                    if (DateTime.TryParseExact(value, "ddMMyyyy", System.Globalization.CultureInfo.GetCultureInfo("it-IT"), System.Globalization.DateTimeStyles.None, out t))
                    {
                        DataCirconferenza = t;
                    }
                    else
                        DataCirconferenza = null;
                }
            }
        }

        [XmlElement("piano_rilascio_data", IsNullable = false)]
        public string piano_rilascio_data
        {
            get
            {
                // Null here omits the element; otherwise eight digits with no time part.
                if (DataPianoRilascio.HasValue)
                    return DataPianoRilascio.Value.ToString("ddMMyyyy");
                else
                    return null;
            }
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                    DataPianoRilascio = null;
                else
                {
                    DateTime t;
                    // Parsed exactly like the measurement dates, with a failure storing null.
                    if (DateTime.TryParseExact(value, "ddMMyyyy", System.Globalization.CultureInfo.GetCultureInfo("it-IT"), System.Globalization.DateTimeStyles.None, out t))
                    {
                        DataPianoRilascio = t;
                    }
                    else
                        DataPianoRilascio = null;
                }
            }
        }

        [XmlElement("piano_revisione_data", IsNullable = false)]
        public string piano_revisione_data
        {
            get
            {
                if (DataPianoRevisione.HasValue)
                    return DataPianoRevisione.Value.ToString("ddMMyyyy");
                else
                    return null;
            }
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                    DataPianoRevisione = null;
                else
                {
                    DateTime t;
                    // Same rule again: only the exact eight-digit form is kept, and anything else
                    // becomes null.
                    if (DateTime.TryParseExact(value, "ddMMyyyy", System.Globalization.CultureInfo.GetCultureInfo("it-IT"), System.Globalization.DateTimeStyles.None, out t))
                    {
                        DataPianoRevisione = t;
                    }
                    else
                        DataPianoRevisione = null;
                }
            }
        }

    }

    /// <summary>
    /// Header of the record, holding the number, year, month, revision and time of last change.
    /// These are serialized as children of the scheda element, through the same ignored-property
    /// and wrapper pairing as the outer class.
    /// </summary>
    [Serializable]
    public class SchedaType
    {
        [XmlIgnore]
        public int? Numero { get; set; }

        [XmlIgnore]
        public int? Anno { get; set; }

        [XmlIgnore]
        public int? Mese { get; set; }

        [XmlIgnore]
        public int? Rev { get; set; }

        [XmlIgnore]
        public DateTime? UltimaModifica { get; set; }

        /// <summary>
        /// The integer wrappers pass the value through unchanged. Element text that is not a number
        /// makes XmlSerializer fail, because no fallback exists here.
        /// </summary>
        [XmlElement("numero")]
        public int? numero { get { return Numero; } set { Numero = value; } }

        [XmlElement("anno")]
        public int? anno { get { return Anno; } set { Anno = value; } }

        [XmlElement("mese")]
        public int? mese { get { return Mese; } set { Mese = value; } }

        [XmlElement("rev")]
        public int? rev { get { return Rev; } set { Rev = value; } }

        [XmlElement("ultima_modifica")]
        public string ultima_modifica
        {
            get
            {
                // Written as the eight date digits, a space, then a 24-hour time, so two in the
                // afternoon appears as 14:00:00.
                if (UltimaModifica.HasValue)
                    return UltimaModifica.Value.ToString("ddMMyyyy HH:mm:ss");
                else
                    return null;
            }
            set
            {
                // Only null or empty counts as blank here. Whitespace-only text goes on to
                // parsing, fails, and ends as null as well.
                if (string.IsNullOrEmpty(value))
                    UltimaModifica = null;
                else
                {
                    DateTime t;
                    // Both the full form and the bare eight-digit date are accepted. The date-only
                    // form yields midnight, so a later write adds 00:00:00 to it.
                    if (DateTime.TryParseExact(value, new[] { "ddMMyyyy HH:mm:ss", "ddMMyyyy" }, System.Globalization.CultureInfo.GetCultureInfo("it-IT"), System.Globalization.DateTimeStyles.None, out t))
                    {
                        UltimaModifica = t;
                    }
                    else
                        UltimaModifica = null;
                }
            }
        }


    }
}
