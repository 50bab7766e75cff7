/*
 * Round-trips a SchedaDiabetologica through one shared XmlSerializer. It checks that known codes
 * and ddMMyyyy dates survive, that out-of-range codes fall back to default members, and that such
 * a fallback is left out when written again.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Beans.Schede;
using Xunit;

namespace BackEnd.Tests
{
    public class SchedaDiabetologicaTests
    {
        /// <summary>
        /// Building an XmlSerializer for a type is costly, so one instance is kept for the class.
        /// </summary>
        static readonly XmlSerializer Xs = new XmlSerializer(typeof(SchedaDiabetologica));

        static SchedaDiabetologica Read(string xml)
        {
            using (var r = new StringReader(xml)) return (SchedaDiabetologica)Xs.Deserialize(r);
        }

        static string Write(SchedaDiabetologica s)
        {
            using (var w = new StringWriter()) { Xs.Serialize(w, s); return w.ToString(); }
        }

        [Fact]
        public void RoundTripKeepsValuesAndMapsOutOfRangeToNonRegistrato()
        {
            // tipo_di_diabete 7 and terapia_farmaco_2 10 match no member. ipertensione 1 reads as
            // true, and "05032024" is day 05, month 03. "5/3/2024" is not in that format and
            // leaves DataBmi null.
            var s = Read("<dati><scheda><numero>12</numero></scheda><fumo>2</fumo><tipo_di_diabete>7</tipo_di_diabete>" +
                "<terapia_farmaco_2>10</terapia_farmaco_2><ipertensione>1</ipertensione><hb_glicata_data>05032024</hb_glicata_data>" +
                "<bmi_data>5/3/2024</bmi_data></dati>");
            Assert.Equal(2, (int)s.Fumo);
            Assert.Equal(SchedaDiabetologica_TipoDiabete.NON_REGISTRATO, s.TipoDiDiabete);
            Assert.Equal(SchedaDiabetologica_Terapia.NESSUNO, s.TerapiaFarmaco2);
            Assert.True(s.Ipertensione);
            Assert.Equal(new DateTime(2024, 3, 5), s.HBGlicataData);
            Assert.Null(s.DataBmi);

            var back = Read(Write(s));
            Assert.Equal(12, back.Scheda.Numero);
            Assert.Equal(s.Fumo, back.Fumo);
            Assert.Equal(SchedaDiabetologica_TipoDiabete.NON_REGISTRATO, back.TipoDiDiabete);
            Assert.Equal(new DateTime(2024, 3, 5), back.HBGlicataData);
            // NON_REGISTRATO produces no element, so reading back yields NON_REGISTRATO again
            // through the same fallback.
            Assert.DoesNotContain("<tipo_di_diabete>", Write(back));
        }
    }
}
