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
using Newtonsoft.Json.Linq;
using static BackEnd.Example.JobsPatient;

namespace BackEnd.Example
{
    /// <summary>
    /// The DaoTools (002) helpers that the host's DAO plug-ins call: deletion of a referral
    /// from the database, Veneto CDA, IHE metadata for the FSE with the FSE 2.0 dictionaries, service
    /// credentials with the proxy, contact to send the prescription to. The host is the HostMillewin stand-in;
    /// the DaoTools database is the one in freenetsrv.ini, which the jobs write from the example's parameters.
    /// </summary>
    static class JobsDaoTools
    {
        /// <summary>dao-cancella-impegnativa FILE.json USERID [ID]: saves the file's referral with its tests,
        /// deletes referral ID (by default the file's one) with CancellaImpegnativaInMillewin and reads back what is left.</summary>
        [Job("dao-cancella-impegnativa")]
        static int CancellaImpegnativa(string[] a)
        {
            JobsRemoteUpdate.Dsn();
            var j = JObject.Parse(File.ReadAllText(a[0]));
            var imp = j["Impegnativa"].ToObject<Impegnativa>(Newtonsoft.Json.JsonSerializer.Create(Json));
            var acc = j["Accertamenti"].ToObject<List<Accertamento>>(Newtonsoft.Json.JsonSerializer.Create(Json));
            var impegnative = new ImpegnativaAdapter(Program.Connection());
            var accertamenti = new AccertamentoPrescrAdapter(Program.Connection());
            Console.WriteLine("salvate: impegnativa " + impegnative.Store(new List<Impegnativa> { imp }, false) + ", accertamenti " + accertamenti.Store(acc, false));

            string id = a.Length > 2 ? a[2] : imp.Id, paziente = imp.IdPazienteMw.IdStr;
            Console.WriteLine("impegnativa " + id + (impegnative.GetImpegnativaByID(id, paziente) == null ? " non trovata: nulla da cancellare" : " trovata"));
            DaoTools.CancellaImpegnativaInMillewin(id, new IdMwPatient(paziente), new IdMwUser(a[1]));

            Console.WriteLine("impegnativa " + imp.Id + (impegnative.GetImpegnativaByID(imp.Id, paziente) == null ? " cancellata" : " presente"));
            foreach (var x in acc)
            {
                var letto = accertamenti.GetAccertamentoByID(x.Id, paziente);
                Console.WriteLine("accertamento " + x.Id + (letto == null ? " cancellato" : " presente" + (string.IsNullOrWhiteSpace(letto.ValoreBreve) ? "" : " (risultato " + letto.ValoreBreve + ")")));
            }
            return 0;
        }

        /// <summary>dao-cda-veneto PUBL_IMPEGNATIVA.xml PARAMETRI.json [OUT.xml]: the file's queue parameters plus the prescription
        /// (PublImpegnativa, base64 in ISO-8859-1, as the host queues it) to GetCdaVeneto, which completes it,
        /// turns it into the CDA2 and regionalizes it (RegionalizzaCdaVeneto); prints the CDA.</summary>
        [Job("dao-cda-veneto")]
        static int CdaVeneto(string[] a)
        {
            var parametri = JObject.Parse(File.ReadAllText(a[1])).Properties()
                .ToDictionary(p => p.Name, p => new QueueParameter { Value = (string)p.Value });
            parametri["PublImpegnativa"] = new QueueParameter { Value = Convert.ToBase64String(File.ReadAllBytes(a[0])) };
            string cda = DaoTools.GetCdaVeneto(parametri, "VENETO", Host(null));
            if (a.Length > 2) File.WriteAllText(a[2], cda);
            Console.WriteLine(System.Xml.Linq.XDocument.Parse(cda));
            return 0;
        }

        /// <summary>dao-metadati-ihe PROGETTO SERVIZIO USERID PUBL_PAZIENTE.xml CDA.xml [OUT.xml]: the IHE metadata for sending
        /// the document (GetMetadatiIHE, owner USERID) and their codes in the FSE 2.0 dictionaries (GetFseDictionary).</summary>
        [Job("dao-metadati-ihe")]
        static int MetadatiIhe(string[] a)
        {
            var intestatario = Host(a[2]).User as User;
            var regParams = new Dictionary<string, string> { ["nome_software"] = "BackEnd.Example" };
            string paziente = File.ReadAllText(a[3], Encoding.GetEncoding("ISO-8859-1"));
            string xml = DaoTools.GetMetadatiIHE(Eu.Teltaza.MilleCommons.Utility.MilleUtils.GetValue(paziente, "/*/Elenco_pazienti/PAZIENTE/id_paziente_mw"), paziente,
                intestatario, a[0], a[1], File.ReadAllText(a[4]), DaoTools.DocumentTypes.CDA, regParams);
            if (a.Length > 5) File.WriteAllText(a[5], xml);

            var d = new XmlDocument();
            d.LoadXml(xml);
            var ns = new XmlNamespaceManager(d.NameTable);
            ns.AddNamespace("rim", "urn:oasis:names:tc:ebxml-regrep:xsd:rim:3.0");
            foreach (XmlElement e in d.SelectNodes("//rim:ExternalIdentifier", ns))
                Console.WriteLine(e.SelectSingleNode("rim:Name/rim:LocalizedString/@value", ns).Value + " = " + e.GetAttribute("value"));
            string Codice(string schema, string parte) => d.SelectSingleNode("//rim:Classification[@classificationScheme='urn:uuid:" + schema + "']/" + parte, ns)?.Value;
            foreach (var (nome, schema) in new[] { ("classCode", "41a5887f-8865-4c09-adf7-e362475b143a"), ("typeCode", "f0306f51-975f-434e-a61c-c59651d33983"), ("contentTypeCode", "aa543740-bdda-424e-8c96-df4873be8500") })
                Console.WriteLine(nome + " = " + Codice(schema, "@nodeRepresentation") + " \"" + Codice(schema, "rim:Name/rim:LocalizedString/@value") + "\" (" + Codice(schema, "rim:Slot/rim:ValueList/rim:Value/text()") + ")");

            string typeCode = Codice("f0306f51-975f-434e-a61c-c59651d33983", "@nodeRepresentation"), classe = Codice("41a5887f-8865-4c09-adf7-e362475b143a", "rim:Name/rim:LocalizedString/@value");
            Console.WriteLine("FSE 2.0 typeCodes: " + typeCode + " = " + (DaoTools.GetTypeCodeValue(typeCode) ?? "(non nel dizionario)"));
            Console.WriteLine("FSE 2.0 managedTypeCodes: " + typeCode + (DaoTools.GetManagedTypeCodeValue(typeCode) == null ? " non gestito" : " gestito"));
            Console.WriteLine("FSE 2.0 classCodes: \"" + classe + "\" = " + (DaoTools.GetClassCodeKey(classe) ?? "(non nel dizionario)"));
            return 0;
        }

        /// <summary>dao-credenziali-servizio PROGETTO FASCIA_C USERID [TITOLARE]: which credentials the service uses (Demat, NRx), those
        /// of the actual owner (GetCredenziali, IsCredenzialiComplete with the pin), those for Demat with the user's
        /// proxy (GetCredenzialiPerDemat, GetCredenzialsWithProxyByMillewin) and the workstation's proxy (GetProxy).</summary>
        [Job("dao-credenziali-servizio")]
        static int CredenzialiServizio(string[] a)
        {
            JobsRemoteUpdate.Dsn();
            bool fasciaC = bool.Parse(a[1]);
            var host = Host(a[2]);
            var utente = (User)host.User;
            string fonte = DaoTools.GetIdCredenzialiPerDemat(a[0], fasciaC);
            Console.WriteLine("fonte delle credenziali: Demat " + fonte + ", NRx " + DaoTools.GetIdCredenzialiPerNRx(a[0], fasciaC));

            var c = DaoTools.GetCredenziali(fonte, utente, new IdMwUser(a.Length > 3 ? a[3] : a[2]), true, host);
            Console.WriteLine("GetCredenziali: utente={0} password={1} pin={2} complete={3}", c.Username, c.Password, c.Pincode, DaoTools.IsCredenzialiComplete(c, true));

            var demat = DaoTools.GetCredenzialiPerDemat(a[0], fasciaC, utente.CodiceFiscale, host);
            Console.WriteLine("GetCredenzialiPerDemat: utente={0} password={1} pin={2} proxy={3} {4} {5}", demat.Username, demat.Password, demat.Pincode,
                demat.ProxyEnabled, demat.ProxyServer, demat.ProxyUsername);

            var proxy = DaoTools.GetProxy(Program.Connection());
            Console.WriteLine("GetProxy: " + (proxy == null ? "nessun proxy" : proxy.Address + " utente " + ((System.Net.NetworkCredential)proxy.Credentials)?.UserName));
            return 0;
        }

        /// <summary>dao-contatti PUBL_IMPEGNATIVA.xml: the prescription's contacts (ExtractContactsFromPublImpegnativa), those with
        /// a valid e-mail or phone, and the e-mail and mobile to send it to, chosen without a window (GetEmailAddress,
        /// GetSmsNumber with Silent.Always).</summary>
        [Job("dao-contatti")]
        static int Contatti(string[] a)
        {
            string xml = File.ReadAllText(a[0], Encoding.GetEncoding("ISO-8859-1"));
            var contatti = DaoTools.ExtractContactsFromPublImpegnativa(xml);
            foreach (var c in contatti)
                Console.WriteLine("{0} ({1}{2}) {3}: {4}", c.role, c.fullName, c.isUnderage ? ", minorenne" : "", c.idMw,
                    string.Join(", ", c.contactAddresses.Select(x => x.Key + "=" + x.Value)));
            Console.WriteLine("e-mail valide: " + string.Join(", ", DaoTools.GetValidEmailContacts(contatti).Select(c => c.fullName)));
            Console.WriteLine("telefoni validi: " + string.Join(", ", DaoTools.GetValidPhoneContacts(contatti).Select(c => c.fullName)));
            bool email = DaoTools.GetEmailAddress(xml, DaoTools.Silent.Always, false, out string indirizzo);
            bool sms = DaoTools.GetSmsNumber(xml, DaoTools.Silent.Always, false, out string numero);
            Console.WriteLine("GetEmailAddress: " + email + " " + indirizzo);
            Console.WriteLine("GetSmsNumber: " + sms + " " + numero);
            return email || sms ? 0 : 1;
        }

        /// <summary>The host stand-in logged in with the given user (or none).</summary>
        static HostMillewin Host(string userid) => new HostMillewin(Program.Connection(), userid);
    }
}
