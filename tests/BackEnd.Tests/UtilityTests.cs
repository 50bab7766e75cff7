/*
 * Tests for the Utility helpers: the tax-code cipher, contact validation, XSLT and XML parsing,
 * registry lookups, deflate compression and SOAP body extraction. Fixture files come from
 * data/utility beside the test binaries. The registry test writes real values under HKLM. It
 * captures the previous values first and restores them in a finally block, so a failed assertion
 * still leaves the machine as it was.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Microsoft.Win32;
using Utility;
using Xunit;
using T = Utility.Tools.ContactAddressType;

namespace BackEnd.Tests
{
    public class UtilityTests
    {
        /// <summary>
        /// Resolves against the base directory, not the working directory, so the data folder must
        /// be copied next to the test assembly.
        /// </summary>
        static string Data(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "utility", name);

        [Fact]
        public void TaxCodeEnciphersWithDoctorsCodeAndDecodesBack()
        {
            const string medico = "BNCGPP60B02F205X";
            // the seventh character travels in clear in front; the rest is enciphered with the doctor's code
            Assert.Equal("2F42GZZ3BUCKVUS", Tools.Encipher("RSSMRA0A01H501U", medico));
            Assert.Equal("RSSMRA80A01H501U", Tools.decodeCfPaziente("82F42GZZ3BUCKVUS", medico));
            // upper-cased; what is not a letter or digit stays and takes no key character
            Assert.Equal("RSS MRA", Tools.Decipher(Tools.Encipher("rss mra", medico), medico));
        }

        /// <summary>
        /// Each contact type gets one accepted and one rejected value; UNK accepts anything.
        /// </summary>
        [Theory]
        [InlineData(T.EMAIL, "mario.rossi@example.it", true)]
        [InlineData(T.EMAIL, "mario.rossi@", false)]
        [InlineData(T.PEC, "studio@pec.example.it", true)]
        [InlineData(T.PEC, "studio pec.it", false)]
        [InlineData(T.TELEFONO_CELLULARE, "+39 333 1234567", true)]
        [InlineData(T.TELEFONO_CELLULARE, "0333123456", false)]
        [InlineData(T.TELEFONO, "06 123456", true)]
        [InlineData(T.TELEFONO, "06-12", false)]
        [InlineData(T.UNK, "x", true)]
        public void ContactIsCheckedByItsType(T tipo, string valore, bool valido)
        {
            Assert.Equal(valido, Tools.IsValid(valore, tipo, out string errMsg, out string infoMsg));
            // An empty error message means valid: IsValid fills errMsg exactly when it returns
            // false.
            Assert.Equal(valido, errMsg == "");
            // Only the unknown type yields an informational message, even though it is accepted.
            Assert.Equal(tipo == T.UNK, infoMsg != "");
        }

        [Fact]
        public void XsltTransformsWithStylesheet()
        {
            // a rooted name is taken as it is, instead of inside the program's XSLT folder
            string xml = Tools.XsltTransformCore(File.ReadAllText(Data("paziente.xml")), Data("paziente.xsl"));
            Assert.Equal("<anagrafica cf=\"RSSMRA80A01H501U\"><recapito tipo=\"EMAIL\">m@x.it</recapito></anagrafica>", Tools.RemoveXmlDeclaration(xml));
            // a bare name is looked up in <program dir>/XSLT (upper case: Linux tells it from the DAO's xslt/)
            Assert.Equal(xml, Tools.XsltTransformCore(File.ReadAllText(Data("paziente.xml")), "paziente.xsl"));
            // A bare name missing from the XSLT folder surfaces as an IOException, such as
            // file-not-found.
            Assert.ThrowsAny<IOException>(() => Tools.XsltTransformCore("<a/>", "nessuno.xsl"));
        }

        [Fact]
        public void XmlParserListsNodesInDocumentOrder()
        {
            var nodes = new XmlParser(File.ReadAllText(Data("paziente.xml"))).GetVisualNodeList();
            // The XML comment node comes first, and text nodes are listed as their own entries;
            // ToString indents two spaces per nesting level.
            Assert.Equal(new[] { "#comment", "paziente", "  nome", "    Mario", "  contatto", "    m@x.it" }, nodes.Select(n => n.ToString()));
            // Index 1 is the paziente element, whose attributes are exposed by name.
            Assert.Equal("M", nodes[1].Attributes["sesso"]);
            Assert.Throws<XmlException>(() => new XmlParser("<a><b></a>"));
        }

        [Fact]
        public void ImageDirsAndRegionAreReadFromRegistry()
        {
            string teltaza = @"SOFTWARE\Elvetia-Teltaza\OPZIONI", dedalus = Tools.RegistryElvetiaKey() + "OPZIONI";
            // The old value is null when the key or the value is absent; the finally block uses
            // this to choose between restoring and deleting.
            var old = new[] { (teltaza, "ImgDir"), (teltaza, "imgscr1"), (dedalus, "REGIONE") }
                .Select(v => (v.Item1, v.Item2, Registry.LocalMachine.OpenSubKey(v.Item1)?.GetValue(v.Item2))).ToList();
            try
            {
                Tools.RegistrySet(Tools.HKLM(), teltaza, "ImgDir", "/srv/img");
                Tools.RegistrySet(Tools.HKLM(), teltaza, "imgscr1", @"c:\x;;d:\y;");
                Tools.RegistrySet(Tools.HKLM(), dedalus, "REGIONE", "030");
                Assert.Equal("/srv/img", RegistryUtility.GetMainImagePathFromRegistry());
                // The list c:\x;;d:\y; splits on semicolons and is upper-cased; the empty entry
                // between the two paths is kept, but the trailing one is dropped.
                Assert.Equal(new[] { @"C:\X", "", @"D:\Y" }, RegistryUtility.ImageAdditionalPaths());
                Assert.Equal("030", Tools.GetRegionCodeFromRegistry());
                Registry.LocalMachine.OpenSubKey(teltaza, true).DeleteValue("ImgDir");
                // A missing value reads as an empty string rather than null.
                Assert.Equal("", RegistryUtility.GetMainImagePathFromRegistry());
            }
            finally
            {
                // DeleteValue with false does not throw when the value is already gone.
                foreach (var (key, name, value) in old)
                    using (var k = Registry.LocalMachine.OpenSubKey(key, true))
                        if (value != null) k.SetValue(name, value); else k.DeleteValue(name, false);
            }
        }

        [Fact]
        public void DeflateRoundTrip()
        {
            byte[] data = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("paziente;", 100)));
            byte[] z = Tools.DeflateData(data);
            // The 900 bytes of repeated text must shrink below 90.
            Assert.True(z.Length < data.Length / 10);
            Assert.Equal(data, Tools.DecompressData(z));
            // data that is not deflate: IOException under Mono, InvalidDataException under .NET
            Assert.ThrowsAny<SystemException>(() => Tools.DecompressData(Encoding.UTF8.GetBytes("non compresso")));
        }

        // Tools.GetSoapBody: an envelope with an empty Body gives "" (it threw NullReferenceException),
        // and a Body with content still gives that content.
        [Fact]
        public void SoapBodyOfEnvelopeWithEmptyBodyIsEmpty()
        {
            const string env = "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>{0}</soap:Body></soap:Envelope>";
            // With nothing inside Body the result is an empty string.
            Assert.Equal("", Tools.GetSoapBody(string.Format(env, "")));
            // Content comes back as <doc /> rather than <doc/>, so the body is re-serialized as
            // XML rather than cut out of the input text.
            Assert.Equal("<doc />", Tools.GetSoapBody(string.Format(env, "<doc/>")));
        }
    }
}
