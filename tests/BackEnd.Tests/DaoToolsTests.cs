/*
 * Calls DaoTools' static helpers against the test database, with HostMillewin built per user as
 * the host. Before each test the constructor writes the DSN, clears every row tied to the two test
 * users and the test patient, and inserts a holder and a substitute. Dispose runs the same
 * cleanup. The referral publication in Publ is read once and shared. Tests that need variants
 * apply string Replace calls to it, which return new strings and leave Publ unchanged. Registry
 * switches use DaoTests.RegValue so their old values come back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Beans;
using Beans.Commons;
using DAO.Millewin;
using Elvetia.Millewin.Host;
using MilleBridge.Adapter;
using Xunit;
using RegValue = BackEnd.Tests.DaoTests.RegValue;

namespace BackEnd.Tests
{
    /// <summary>
    /// DaoTools' helpers for the DAO plug-ins, as the example's dao-* jobs call them: the host is the
    /// HostMillewin stand-in, DaoTools' own database comes from freenetsrv.ini (the test database).
    /// A holder DTTMED1 and his substitute DTTSOS1; registry values are put back as found.
    /// </summary>
    public class DaoToolsTests : IDisposable
    {
        /// <summary>
        /// The patient id is stored as codice in the cart_* tables, and Cleanup deletes by it.
        /// </summary>
        const string Titolare = "DTTMED1", Sostituto = "DTTSOS1", Paziente = "PZ0000000000000000DTT1";
        static readonly string Publ = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "daotools", "publ-impegnativa.xml"));

        public DaoToolsTests()
        {
            // WriteDsn runs first so that DaoTools' own connections, configured from
            // freenetsrv.ini, reach the test database.
            Db.WriteDsn();
            // Cleanup before the inserts removes rows left by an interrupted run.
            Cleanup();
            // The holder has type 'T' and a regional code. The substitute has type 'S' and a NULL
            // code. Both share ut_usl '501'.
            Db.Exec("INSERT INTO users (userid, nomeuser, cognomeuser, tipo_utente, ut_cf, codice_regionale, ut_usl) VALUES " +
                    "('" + Titolare + "', 'LUCA', 'Verdi', 'T', 'VRDLCU70A01L736T', '123456', '501'), ('" + Sostituto + "', 'ANNA', 'Bruni', 'S', 'BRQKHN14N58O066S', NULL, '501')");
        }

        public void Dispose() => Cleanup();

        static void Cleanup() =>
            Db.Exec("DELETE FROM users WHERE userid IN ('" + Titolare + "', '" + Sostituto + "'); DELETE FROM user_opzioni WHERE userid IN ('" + Titolare + "', '" + Sostituto + "');" +
                    "DELETE FROM cart_impegnative WHERE codice = '" + Paziente + "'; DELETE FROM cart_righe_impegnative WHERE codice = '" + Paziente + "';" +
                    "DELETE FROM cart_accert WHERE codice = '" + Paziente + "'");

        /// <summary>
        /// The CDA test calls Host with a null userid.
        /// </summary>
        static HostMillewin Host(string userid) => new HostMillewin(Db.Params(), userid);

        [Fact]
        public void CancellaImpegnativaDeletesHeaderAndExamsWithoutResults()
        {
            // Each referral row points at an exam through IdPrescrizione, which is the link the
            // delete follows.
            var imp = new Impegnativa(true)
            {
                Id = "DTTIMP1", IdPazienteMw = new IdMwPatient(Paziente), IdMedico = new IdMwUser(Sostituto), Data = new DateTime(2024, 3, 1), TipoRicetta = TipoImpegnativa.Specialistica,
                ListaIdDettagli = new List<RigaImpegnativa>
                {
                    new RigaImpegnativa(true) { Id = "DTTRI01", IdPrescrizione = "DTTAC01", PrescrizioneNumero = 1 },
                    new RigaImpegnativa(true) { Id = "DTTRI02", IdPrescrizione = "DTTAC02", PrescrizioneNumero = 2 },
                },
            };
            // Only the second exam carries a result (ValoreBreve "92"), which decides which exam
            // survives the delete.
            var acc = new List<Accertamento>
            {
                new Accertamento { Id = "DTTAC01", IdPazienteMw = new IdMwPatient(Paziente), IdMedico = new IdMwUser(Sostituto), CodiceAccertamento = "89.52", Nome = "ELETTROCARDIOGRAMMA" },
                new Accertamento { Id = "DTTAC02", IdPazienteMw = new IdMwPatient(Paziente), IdMedico = new IdMwUser(Sostituto), CodiceAccertamento = "90.27.1", Nome = "GLUCOSIO", ValoreBreve = "92" },
            };
            var impegnative = new ImpegnativaAdapter(Db.Params());
            var accertamenti = new AccertamentoPrescrAdapter(Db.Params());
            Assert.True(impegnative.Store(new List<Impegnativa> { imp }, false));
            Assert.True(accertamenti.Store(acc, false));

            // an id that is not in the archive: nothing happens
            DaoTools.CancellaImpegnativaInMillewin("DTTIMP9", new IdMwPatient(Paziente), new IdMwUser(Sostituto));
            Assert.NotNull(impegnative.GetImpegnativaByID("DTTIMP1", Paziente));

            // The delete removes the referral header and the exam without a result. The exam with
            // a result stays, as the asserts show.
            DaoTools.CancellaImpegnativaInMillewin("DTTIMP1", new IdMwPatient(Paziente), new IdMwUser(Sostituto));
            Assert.Null(impegnative.GetImpegnativaByID("DTTIMP1", Paziente));
            Assert.Null(accertamenti.GetAccertamentoByID("DTTAC01", Paziente));
            Assert.Equal("92", accertamenti.GetAccertamentoByID("DTTAC02", Paziente).ValoreBreve);
        }

        [Fact]
        public void CdaVenetoFromPublishedReferral()
        {
            // Each string is wrapped in a QueueParameter. The publication travels as base64 of its
            // ISO-8859-1 bytes.
            Dictionary<string, QueueParameter> Parametri(string publ) => new Dictionary<string, string>
            {
                ["Progetto"] = "veneto", ["Servizio"] = "SATPE", ["Nre"] = "050A01234567890", ["InviaRicetteATestoLibero"] = "false",
                ["PublImpegnativa"] = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(publ)),
            }.ToDictionary(p => p.Key, p => new QueueParameter { Value = p.Value });

            // The stylesheet URL comes from the registry. The expected href is the lower-cased
            // form of this value.
            using (new RegValue("mw_gate", "VENETO_xsl_path_pe", "https://fse.example.it/xsl/CDA2_PE.xsl"))
            {
                var cda = new XmlDocument();
                cda.LoadXml(DaoTools.GetCdaVeneto(Parametri(Publ), "VENETO", Host(null)));
                var ns = new XmlNamespaceManager(cda.NameTable);
                ns.AddNamespace("v3", "urn:hl7-org:v3");
                Assert.Equal("type=\"text/xsl\" href=\"https://fse.example.it/xsl/cda2_pe.xsl\"", cda.SelectSingleNode("processing-instruction('xml-stylesheet')").Value);
                Assert.Equal("050A01234567890", cda.SelectSingleNode("/v3:ClinicalDocument/v3:id/@extension", ns).Value);
                Assert.Equal("57832-8", cda.SelectSingleNode("/v3:ClinicalDocument/v3:code/@code", ns).Value);
                // signed by the substitute, NRE holder is the patient's holder
                Assert.Equal("BRQKHN14N58O066S", cda.SelectSingleNode("//v3:author//v3:id/@extension", ns).Value);
                Assert.Equal("VRDLCU70A01L736T", cda.SelectSingleNode("//v3:participant//v3:id/@extension", ns).Value);
                // Each requested service is rendered as its code, its name and "x" followed by the
                // quantity.
                Assert.Equal("89.52 ELETTROCARDIOGRAMMA x1", cda.SelectSingleNode("//v3:item", ns).InnerText);

                // no requested services: a free-text referral, refused when InviaRicetteATestoLibero is "false"
                var e = Assert.Throws<CDACommonDataException>(() => DaoTools.GetCdaVeneto(Parametri(Publ.Replace("<RICHIESTA>", "<!--").Replace("</RICHIESTA>", "-->")), "VENETO", Host(null)));
                Assert.Equal("ricetta a testo libero", e.Message);
            }
        }

        [Fact]
        public void MetadatiIheWithFseDictionaryCodes()
        {
            // This is a minimal patient publication with only the id and tax code that the
            // metadata needs.
            const string paziente = "<Publ_Paziente><Elenco_pazienti><PAZIENTE><id_paziente_mw>" + Paziente + "</id_paziente_mw><PERSONA><codice_fiscale>BNCLCU85M41L736X</codice_fiscale></PERSONA></PAZIENTE></Elenco_pazienti></Publ_Paziente>";
            const string cda = "<ClinicalDocument xmlns='urn:hl7-org:v3'><id root='2.16.840.1.113883.2.9.4.3.9' extension='050A01234567890'/><code code='57832-8'/></ClinicalDocument>";
            // The region, ASL and regional code here feed the submission-set uniqueId checked
            // below.
            var intestatario = new User { CodiceFiscale = "VRDLCU70A01L736T", CodiceRegione = "050", CodiceAsl = "501", CodiceRegionale = "123456" };

            var d = new XmlDocument();
            // the machine id is read (a missing value would go to rgregole.dll)
            using (new RegValue("OPZIONI", "mcchn_idntfctr", "POSTAZIONE-DTT"))
                d.LoadXml(DaoTools.GetMetadatiIHE(Paziente, paziente, intestatario, "MILLEBRIDGE", "SATPE", cda, DaoTools.DocumentTypes.CDA, new Dictionary<string, string> { ["nome_software"] = "BackEnd.Tests" }));
            var ns = new XmlNamespaceManager(d.NameTable);
            ns.AddNamespace("rim", "urn:oasis:names:tc:ebxml-regrep:xsd:rim:3.0");
            string Id(string nome) => d.SelectSingleNode("//rim:ExternalIdentifier[rim:Name/rim:LocalizedString/@value='" + nome + "']/@value", ns).Value;
            string Codice(string schema) => d.SelectSingleNode("//rim:Classification[@classificationScheme='urn:uuid:" + schema + "']/@nodeRepresentation", ns).Value;
            // The uniqueId is built as root, then region "050" written as 50, then ASL 501, then
            // 2, then regional code 123456, then 15 digits.
            Assert.Matches(@"^2\.16\.840\.1\.113883\.2\.9\.50\.4\.21\.501\.2\.123456\.\d{15}$", Id("XDSSubmissionSet.uniqueId"));
            // The document uniqueId joins the CDA id's root and extension with '^'.
            Assert.Equal("2.16.840.1.113883.2.9.4.3.9^050A01234567890", Id("XDSDocumentEntry.uniqueId"));
            // The patient id is the tax code from the patient publication, followed by an ISO
            // assigning-authority suffix.
            Assert.Equal("BNCLCU85M41L736X^^^&2.16.840.1.113883.2.9.4.3.2&ISO", Id("XDSDocumentEntry.patientId"));
            Assert.Equal("57832-8", Codice("f0306f51-975f-434e-a61c-c59651d33983"));
            Assert.Equal("x1v1_cc_2001", Codice("41a5887f-8865-4c09-adf7-e362475b143a"));
            // the same codes in the FSE 2.0 dictionaries
            Assert.Equal("Prescrizione per prestazioni diagnostiche o specialistiche ambulatoriali", DaoTools.GetTypeCodeValue("57832-8"));
            Assert.Equal("57832-8", DaoTools.GetManagedTypeCodeKey("Prescrizione per prestazioni diagnostiche o specialistiche ambulatoriali"));
            Assert.Equal("PRS", DaoTools.GetClassCodeKey("Prescrizione"));
            // A code missing from the type dictionary gives null.
            Assert.Null(DaoTools.GetTypeCodeValue("x1v1_cc_2001"));

            using (new RegValue("OPZIONI", "mcchn_idntfctr", "POSTAZIONE-DTT"))
            {
                // A project other than the one above raises a plain Exception naming the project.
                var e = Assert.Throws<Exception>(() => DaoTools.GetMetadatiIHE(Paziente, paziente, intestatario, "LAZIO", "SATPE", cda, DaoTools.DocumentTypes.CDA, null));
                Assert.Equal("progetto (LAZIO) non implementato", e.Message);
            }
        }

        [Fact]
        public void CredentialsForAServiceWithProxy()
        {
            // MEF maps to "sogei". PIEMONTE and VENETO map to themselves with the flags given.
            Assert.Equal("sogei|PIEMONTE|VENETO", DaoTools.GetIdCredenzialiPerDemat("MEF", false) + "|" + DaoTools.GetIdCredenzialiPerDemat("PIEMONTE", false) + "|" + DaoTools.GetIdCredenzialiPerDemat("VENETO", true));
            // For NRx, VENETO gives "sogei" with false and "VENETO" with true.
            Assert.Equal("sogei|VENETO", DaoTools.GetIdCredenzialiPerNRx("VENETO", false) + "|" + DaoTools.GetIdCredenzialiPerNRx("VENETO", true));
            // Proxy settings are per-user rows whose option names carry the "opzioni\" prefix. The
            // backslash is escaped in the C# literal.
            Db.Exec("INSERT INTO user_opzioni (userid, opzione, valore) VALUES ('" + Titolare + "', 'opzioni\\mcchn_idntfctr', 'POSTAZIONE-DTT'), ('" + Titolare + "', 'opzioni\\proxydisabled', 'no')," +
                    "('" + Titolare + "', 'opzioni\\proxyserver', 'http://proxy.example.it:3128'), ('" + Titolare + "', 'opzioni\\proxyusername', 'proxyuser'), ('" + Titolare + "', 'opzioni\\proxypassword', 'proxypwd')");
            // Credentials are encrypted on write, while encryption is switched off for reading.
            using (new RegValue("mw_gate", "CREDENZIALI_DTTEST_attiva_criptazione", "yes"))
            using (new RegValue("mw_gate", "CREDENZIALI_DTTEST_attiva_criptazione_in_lettura", "no"))
            using (new RegValue("OPZIONI", "mcchn_idntfctr", "POSTAZIONE-DTT"))
            {
                var titolare = Host(Titolare);
                EncryptedCredentialsWrapper.SetCredenziali("DTTEST", true, null, titolare.User, new Credenziali { Username = "lverdi", Password = "Segreta1", Pincode = "1234" }, Db.Params());

                var c = DaoTools.GetCredenziali("DTTEST", (User)titolare.User, new IdMwUser(Titolare), true, titolare);
                Assert.Equal("lverdi|Segreta1|1234", c.Username + "|" + c.Password + "|" + c.Pincode);
                Assert.True(DaoTools.IsCredenzialiComplete(c, true));
                var demat = DaoTools.GetCredenzialiPerDemat("DTTEST", false, "VRDLCU70A01L736T", titolare);
                // Demat credentials merge the stored credentials with the user's proxy options.
                // The proxy is enabled because proxydisabled is 'no'.
                Assert.Equal("lverdi|Segreta1|1234|True|http://proxy.example.it:3128|proxyuser", string.Join("|", demat.Username, demat.Password, demat.Pincode, demat.ProxyEnabled, demat.ProxyServer, demat.ProxyUsername));
                var proxy = DaoTools.GetProxy(Db.Params());
                // The address reads back with a trailing '/' because it comes back as a Uri.
                Assert.Equal("http://proxy.example.it:3128/|proxyuser", proxy.Address + "|" + ((System.Net.NetworkCredential)proxy.Credentials).UserName);

                // the substitute has no credentials of his own: incomplete, and Demat falls back to his tax code
                var sostituto = Host(Sostituto);
                Assert.False(DaoTools.IsCredenzialiComplete(DaoTools.GetCredenziali("DTTEST", (User)sostituto.User, new IdMwUser(Sostituto), true, sostituto), true));
                var vuote = DaoTools.GetCredenzialsWithProxyByMillewin("DTTEST", "BRQKHN14N58O066S", true, sostituto);
                // With nothing stored, the username falls back to the tax code, the password is
                // empty and the proxy is off.
                Assert.Equal("BRQKHN14N58O066S||False", vuote.GetCredenzialiDemat("DTTEST", "BRQKHN14N58O066S").Username + "|" + vuote.Password + "|" + vuote.ProxyEnabled);
            }
        }

        [Fact]
        public void ContactForTheReferralChosenSilently()
        {
            // The contacts come back in publication order: the patient first, then the care giver.
            var contatti = DaoTools.ExtractContactsFromPublImpegnativa(Publ);
            Assert.Equal("assistito Lucia BIANCHI|care_giver Paolo BIANCHI", string.Join("|", contatti.Select(c => c.role + " " + c.fullName)));
            // Both e-mail addresses are valid, but only one phone number is.
            Assert.Equal(2, DaoTools.GetValidEmailContacts(contatti).Count);
            Assert.Single(DaoTools.GetValidPhoneContacts(contatti));
            // Silent.Always picks a contact without asking. The patient's own e-mail and mobile
            // number win here.
            Assert.True(DaoTools.GetEmailAddress(Publ, DaoTools.Silent.Always, false, out string email));
            Assert.True(DaoTools.GetSmsNumber(Publ, DaoTools.Silent.Always, false, out string sms));
            Assert.Equal("lucia.bianchi@example.it|3331234567", email + "|" + sms);

            // the patient's own contacts are not valid: the e-mail goes to the care giver, no mobile number at all
            string errata = Publ.Replace("lucia.bianchi@example.it", "lucia.bianchi@").Replace("3331234567", "0333123456");
            Assert.True(DaoTools.GetEmailAddress(errata, DaoTools.Silent.Always, false, out email));
            Assert.False(DaoTools.GetSmsNumber(errata, DaoTools.Silent.Always, false, out sms));
            Assert.Equal("paolo.bianchi@example.it|", email + "|" + sms);
        }
    }
}
