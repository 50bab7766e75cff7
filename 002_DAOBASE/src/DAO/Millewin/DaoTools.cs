/*
 * Collects static helpers used by the DAO layer. They build logging delegates that write both to a
 * log file and to the on-screen debug messages, and insert audit rows into log_accessi and
 * log_operazioni. They delete a prescription together with its detail records, turn a prescription
 * XML into a regional CDA through a chain of XSLT transforms, and fill IHE/ebXML registry metadata
 * with fresh UUIDs and per-project codes. They also work out which doctor is the "intestatario" of
 * a send, read credentials, proxy settings and JSON code dictionaries, and show dialogs that pick
 * an e-mail or phone contact out of the patient XML. Shared services are reached through
 * ManagerProxy.getInstance(). The class itself keeps only the logger set up in the static
 * constructor and the setupVersion field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using Beans;
using Beans.Commons;
using Eu.Teltaza.MilleCommons.Beans;
using Eu.Teltaza.MilleCommons.Beans.Beans;
using Eu.Teltaza.MilleCommons.Utility;
using log4net;
using Microsoft.Win32;
using MilleBridge;
using Elvetia.Millewin.Contract;
using Newtonsoft.Json;
using Utility;
using MilleCommons = Eu.Teltaza.MilleCommons.Utility.MilleUtils;

namespace DAO.Millewin
{
    public static class DaoTools
    {
        // logger
        static ILog toolsLogger;

        /// <summary>
        /// GetSetupVersion reads the registry only while this field still holds the empty string;
        /// otherwise it goes straight to its final return.
        /// </summary>
        static string setupVersion = string.Empty;

        /// <summary>
        /// Runs once, before the first use of any member of the class. It registers the log
        /// configuration file with the "DAO_BASE" repository and then takes the "ToolsLogger"
        /// logger from it. Every toolsLogger.Error call in the methods below depends on this having
        /// run.
        /// </summary>
        static DaoTools()
        {
            // The path is the application base directory plus "logCfg" plus "DAO_BASE.log.xml", so
            // the configuration file is expected in a logCfg folder next to the executable.
            string logConfigPath = System.IO.Path.Combine(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logCfg"), "DAO_BASE.log.xml");
            Elvetia.Log.LoggerManager.AddToLogger("DAO_BASE", new System.IO.FileInfo(logConfigPath));
            // Uses the same repository name that was registered on the line above, so this logger
            // picks up the settings of that configuration file.
            toolsLogger = LogManager.GetLogger("DAO_BASE", "ToolsLogger");
        }

        /// <summary>
        /// Function to retrieve the delegate to be used for logging by the calling DAO
        /// </summary>
        /// <param name="repoName">the id of the project caller</param>
        /// <returns>the delegate pointer</returns>
        public static LogExFunction GetLogFunction(string repoName)
        {
            // The returned lambda captures repoName. Each call writes the full text to the debug
            // log file under that repository, then shows a possibly shortened copy as a debug
            // message tagged with loggerName.
            return (logString, logLevel, loggerName, ex) =>
            {
                // Nothing is logged when there is neither text nor an exception. A null or empty
                // logString still gets logged when an exception is passed, because the exception's
                // message and stack trace supply the content.
                if (!string.IsNullOrEmpty(logString) || ex != null)
                {
                    // 1. Compose the string to log (including stacktrace)
                    logString = (ex?.Message?.Equals(logString) ?? true) ? logString : string.Join(Environment.NewLine, new string[] { logString, ex?.Message });
                    // By this point the text is unchanged when there is no exception or when the
                    // exception message equals it; otherwise it is the original text and the
                    // message joined by a newline. For example, "Save failed" with exception
                    // "timeout" becomes "Save failed", newline, "timeout". Then, when the
                    // exception carries a stack trace, a blank line, the header "STACK TRACE:" and
                    // the trace are appended.
                    logString += !string.IsNullOrWhiteSpace(ex?.StackTrace) ? Environment.NewLine + Environment.NewLine + "STACK TRACE:" + Environment.NewLine + ex?.StackTrace : string.Empty;

                    // 2. Log on log file
                    ManagerProxy.getInstance().DebugLogManager.Log(logString, logLevel, repoName, loggerName);

                    // 3. Visualize as message
                    int maxCharsInATextBox = 1000;
                    // Only the displayed copy is cut; the log file call above already received the
                    // whole text. The test is strictly "less than", so a 999-character text is
                    // shown as is, while a 1000-character or 1500-character text becomes its first
                    // 1000 characters followed by " [...]".
                    logString = (logString.Length < maxCharsInATextBox ? logString : logString.Substring(0, maxCharsInATextBox) + " [...]");
                    // loggerName goes to MsgDbg as the first argument, and the shortened text as
                    // the message.
                    ManagerProxy.getInstance().DebugMessageManager.MsgDbg(loggerName, logString, logLevel);
                }
            };
        }

        /// <summary>
        /// Function to retrieve the delegate to be used for directly writing log files to be retrieved from the GUI, by the calling DAO
        /// </summary>
        /// <param name="projectId">the id of the project caller</param>
        /// <returns>the delegate pointer</returns>
        public static LogFileFunction GetLogFileFunction(string projectId)
        {
            // The lambda captures projectId and turns the caller's relative file name into a
            // per-project file name through LogCommon.GetProjectFilename. The overwrite flag is
            // passed through unchanged.
            return (logString, relFileName, bOverwriteMode) =>
            {
                ManagerProxy.getInstance().DebugLogManager.LogFile(logString, LogCommon.GetProjectFilename(projectId, relFileName), bOverwriteMode);
            };
        }

        /// <summary>
        /// This common wrapper function makes integration logging easier
        /// </summary>
        /// <param name="projectIdForLog"></param>
        /// <param name="projectIdForLogFile"></param>
        /// <returns></returns>
        public static DelegateLogHelper GetLogHelper(string projectIdForLog, string projectIdForLogFile = null)
        {
            // When no separate project id is given for log files, the same id serves for both
            // delegates.
            projectIdForLogFile = projectIdForLogFile ?? projectIdForLog;
            // The helper wraps the two delegates built above, so callers get message logging and
            // file dumping bound to their project ids in a single object.
            return new DelegateLogHelper(GetLogFunction(projectIdForLog), GetLogFileFunction(projectIdForLogFile));
        }

        /// <summary>
        /// Writes one audit row to log_accessi with the user's id, surname, name and fiscal code,
        /// the outcome, the machine identifier from the OPZIONI properties, the local machine name,
        /// the operation, description, failure code and application. Each value goes through
        /// ToQuote before it is concatenated into the SQL text.
        /// </summary>
        public static void DB_InsertIntoTableLogAccessi(Beans.IUser selectedUser, string applicazione, string operazione, string esito, string descrizione, string fail_code, DBConnectionParams ConnectionParams)
        {
            using (MilleDbStorage dbAccess = new MilleDbStorage(ConnectionParams))
            {
                // The machine identifier comes from the OPZIONI resource. The explicit string cast
                // throws InvalidCastException if the resource holds any other type.
                string mcchn_idntfctr = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("OPZIONI", "mcchn_idntfctr");
                string machineName = Environment.MachineName;

                // The VALUES list must follow the column list one for one: esito is the fifth
                // value even though it comes later among the method's parameters. Moving a column
                // without moving its value would store fields in the wrong columns.
                string query = "INSERT INTO log_accessi " +
                    "(userid, cognome, nome, cf, esito, macchina_id, nome_computer, operazione, descrizione, fail_code, applicazione)" +
                    " VALUES (" + selectedUser.IdMw.IdStr.ToQuote() + ", " + selectedUser.Cognome.ToQuote() + ", " + selectedUser.Nome.ToQuote() + ", " + selectedUser.CodiceFiscale.ToQuote() + ", " + esito.ToQuote() + ", " + mcchn_idntfctr.ToQuote() +
                    ", " + machineName.ToQuote() + ", " + operazione.ToQuote() + ", " + descrizione.ToQuote() + ", " + fail_code.ToQuote() + ", " + applicazione.ToQuote() + ")";

                // The statement runs inside the using block, so the storage object is disposed
                // right after the insert, whether it succeeds or throws.
                dbAccess.SqlExecute(query);
            }
        }

        /// <summary>
        /// Writes one row to log_operazioni. userId is first wrapped in IdMwUser so the stored
        /// value is its IdStr form, and codice and cfPaziente become the SQL keyword null,
        /// unquoted, when they are null or empty.
        /// </summary>
        public static void DB_InsertIntoTableLogOperazioni(string userId, string codice, string cfPaziente, string operazione, string descrizione, DBConnectionParams ConnectionParams)
        {
            using (MilleDbStorage dbAccess = new MilleDbStorage(ConnectionParams))
            {
                string mcchn_idntfctr = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("OPZIONI", "mcchn_idntfctr");
                string machineName = Environment.MachineName;

                // Worked case: codice "" and cfPaziente "ABC" give "..., null, 'ABC', ..." in the
                // VALUES list, assuming ToQuote wraps in single quotes. The column list starts
                // with operazione and descrizione, so the values must keep that order too.
                string query =
                    "INSERT INTO log_operazioni " +
                    "(   operazione, descrizione, userid, codice, cf_paziente, macchina_id, nome_computer)" +
                    "VALUES (" +
                    operazione.ToQuote() + ", " +
                    descrizione.ToQuote() + ", " +
                    new Beans.IdMwUser(userId).IdStr.ToQuote() + ", " +
                    (string.IsNullOrEmpty(codice) ? "null" : codice.ToQuote()) + ", " +
                    (string.IsNullOrEmpty(cfPaziente) ? "null" : cfPaziente.ToQuote()) + ", " +
                    mcchn_idntfctr.ToQuote() + ", " +
                    machineName.ToQuote() + ")";

                // Runs the insert; disposing the storage at the end of the using block releases it
                // even if SqlExecute throws.
                dbAccess.SqlExecute(query);
            }
        }

        /// <summary>
        /// Loads the prescription head by id and patient, deletes it, then walks its detail rows
        /// and deletes the linked therapy, exam or rehabilitation record depending on the
        /// prescription type. Any exception is shown as a debug error and rethrown to the caller.
        /// </summary>
        public static void CancellaImpegnativaInMillewin(string prescriptionId, Beans.IdMwPatient idMwPatient, Beans.IdMwUser idMwUser)
        {
            try
            {
                // Connection parameters are taken from the configured DSN connection string, and
                // the same object is reused for every adapter opened below.
                DBConnectionParams param = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());
                using (MilleBridge.Adapter.ImpegnativaAdapter prescrizioneDatabase = new MilleBridge.Adapter.ImpegnativaAdapter(param))
                {
                    // cancellazione della testa della ricetta su Millewin
                    Beans.Impegnativa imp = prescrizioneDatabase.GetImpegnativaByID(prescriptionId, idMwPatient.IdStr);
                    // If no prescription matches the id and patient, the method returns without
                    // doing anything and without an error.
                    if (imp != null)
                    {
                        // se trovata, agisco altrimenti chissenefrega
                        imp.EnableRegister();
                        // EnableRegister is called and the update time set to now before the head
                        // goes to Delete, and each detail row is prepared the same way further
                        // down.
                        imp.DataAggiornamento = DateTime.Now;
                        // The head is deleted before its details, but the loop below keeps working
                        // on the in-memory ListaIdDettagli of the object already loaded, so the
                        // detail ids stay available after the delete.
                        prescrizioneDatabase.Delete(new List<Beans.Impegnativa>() { imp }, idMwUser, true);
                        // Each detail row's IdPrescrizione is used as the key to look up the
                        // related record for the same patient. The row object itself is not passed
                        // to Delete.
                        foreach (Beans.RigaImpegnativa riga in imp.ListaIdDettagli)
                        {
                            // cancellazione dei dettagli su Millewin
                            riga.EnableRegister();
                            riga.DataAggiornamento = DateTime.Now;
                            // Only three prescription types are handled: Farmaceutica deletes
                            // therapies, Specialistica deletes exams and Riabilitazione deletes
                            // requests. Rows of any other type are left in place.
                            if (imp.TipoRicetta.Equals(Beans.TipoImpegnativa.Farmaceutica))
                            {
                                // cancellazione delle righe dal DB
                                using (MilleBridge.Adapter.TerapiaAdapter terapiaDatabase = new MilleBridge.Adapter.TerapiaAdapter(param))
                                {
                                    // A new TerapiaAdapter is opened and disposed for every detail
                                    // row rather than once per prescription.
                                    Beans.Terapia t = terapiaDatabase.GetTerapiaByID(riga.IdPrescrizione, idMwPatient.IdStr);
                                    terapiaDatabase.Delete(new List<Beans.Terapia>() { t }, idMwUser, true);
                                }
                            }
                            else if (imp.TipoRicetta.Equals(Beans.TipoImpegnativa.Specialistica))
                            {
                                // cancellazione delle righe dal DB
                                using (MilleBridge.Adapter.AccertamentoPrescrAdapter accertamentoDatabase = new MilleBridge.Adapter.AccertamentoPrescrAdapter(param))
                                {
                                    Beans.Accertamento a = accertamentoDatabase.GetAccertamentoByID(riga.IdPrescrizione, idMwPatient.IdStr);
                                    // An exam is deleted only when both its short and normal
                                    // result values are blank, so exams that already have a result
                                    // are kept. A null lookup also passes this test, because a?.
                                    // yields null for both properties.
                                    if (string.IsNullOrWhiteSpace(a?.ValoreBreve) &&
                                        string.IsNullOrWhiteSpace(a?.ValoreNormale))
                                    {
                                        // accertamento senza risultati
                                        accertamentoDatabase.Delete(new List<Beans.Accertamento>() { a }, idMwUser, true);
                                    }
                                }
                            }
                            else if (imp.TipoRicetta.Equals(Beans.TipoImpegnativa.Riabilitazione))
                            {
                                // cancellazione delle righe dal DB
                                using (MilleBridge.Adapter.RiabilitazioneAdapter riabilitazioneDatabase = new MilleBridge.Adapter.RiabilitazioneAdapter(param))
                                {
                                    // Rehabilitation rows are looked up by the detail's
                                    // IdPrescrizione and deleted one at a time, each with its own
                                    // adapter.
                                    Beans.Richiesta r = riabilitazioneDatabase.GetRiabilitazioneByID(riga.IdPrescrizione, idMwPatient.IdStr);
                                    riabilitazioneDatabase.Delete(new List<Beans.Richiesta>() { r }, idMwUser, true);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception excep)
            {
                // loggo
                ManagerProxy.getInstance().DebugMessageManager.MsgDbg("ATTENZIONE: cancellazione impegnativa " + prescriptionId + " dal db di Millewin fallita (" + excep.Message + ").", LogLevel.Error);
                // A bare throw rethrows the same exception with its original stack trace, after
                // the debug message above has reported which prescription failed.
                throw;
            }
        }

        /// <summary>
        /// Builds a regional CDA from a queued prescription. It decodes or regenerates the
        /// prescription XML and resolves the titolare, firmatario and intestatario doctors. Then it
        /// runs GetMwPrescriptionPost, writes the NRE, applies the requests-to-exams stylesheet,
        /// rejects free-text prescriptions if that is disallowed, applies the CDA stylesheet and
        /// finally adds display stylesheet instructions. Intermediate results are dumped to log
        /// files along the way.
        /// </summary>
        public static string GetCdaVeneto(Dictionary<string, Beans.Commons.QueueParameter> parametri, string idProgetto, IMillewin millewin)
        {
            // inizializzo alcuni parametri...
            // per il progetto occorre disgiungere il tipo di contesto MilleBridge da quello generico, che viene:
            // 1. dato a priori dal parametro del main, nel caso delle code MilleBridge (sincronizzate)
            // 2. dato a posteriori dal valore di un parametro, nel caso delle code di altri progetti
            string progetto = idProgetto.Equals("MILLEBRIDGE") ? idProgetto : parametri.GetParameter("Progetto").ToUpper();

            // servizio is later passed to RegionalizzaCdaVeneto. A value other than SATPS, SATSSI,
            // SATPE or SATCER makes GetXsltPerCda throw, and that exception is caught there, so
            // the CDA is still returned but without a stylesheet instruction.
            string servizio = parametri.GetParameter("Servizio");
            string idImpegnativaMw = parametri.GetParameter("IdImpegnativaMw");
            string idAssistitoMw = parametri.GetParameter("IdAssistitoMw");
            Beans.IdMwUser idIntestatarioMw = Beans.IdMwUser.GetIdMw(parametri.GetParameter("IdIntestatarioMw"));
            string tipoImpegnativa = parametri.GetParameter("TipoImpegnativa");
            // This flag is compared only with the exact string "false" further down. "False", an
            // empty string or a missing parameter all allow free-text prescriptions to be sent.
            string inviaRicetteATestoLibero = parametri.GetParameter("InviaRicetteATestoLibero");
            // The parameter holds Base64 text that is decoded to bytes and read as ISO-8859-1. An
            // empty Base64 value decodes to zero bytes and so to an empty string, which triggers
            // the regeneration on the next line.
            string publImpegnativa = System.Text.Encoding.GetEncoding("ISO-8859-1").GetString(Convert.FromBase64String(parametri.GetParameter("PublImpegnativa")));
            // When the queue did not carry the XML, it is regenerated from the patient and
            // prescription ids.
            if (string.IsNullOrEmpty(publImpegnativa))
                publImpegnativa = Elvetia.Millewin.Contract.Globals.Millewin.GeneraPublImpegnativaString(idAssistitoMw, idImpegnativaMw);

            // leggo il publ_impegnativa di Millewin in un xmldoc e faccio alcune valutazioni/calcoli preliminari
            XmlDocument xmlDomImpegnativa = new XmlDocument();
            // LoadXml throws XmlException if the decoded or regenerated text is not well-formed
            // XML.
            xmlDomImpegnativa.LoadXml(publImpegnativa);
            // The root element name becomes the first step of every relative path used below, for
            // example "<root>/Elenco_pazienti/PAZIENTE/id_paziente_mw".
            string docElem = xmlDomImpegnativa.DocumentElement.Name;
            string idAssistitoMwBis = MilleCommons.GetValue(xmlDomImpegnativa, docElem + "/Elenco_pazienti/PAZIENTE/id_paziente_mw");
            // An empty patient id inside the XML is taken to mean the prescription has already
            // been deleted. The XML is dumped to a file and CDACommonDataException stops the
            // build.
            if (idAssistitoMwBis == string.Empty)
            {
                // caso in cui la prescrizione è cancellata, quindi impossibile funzionare
                toolsLogger.Error(System.Reflection.MethodBase.GetCurrentMethod().Name + ": GeneraPublImpegnativaString(" + idAssistitoMw + ", " + idImpegnativaMw + ") fallita (prescrizione già cancellata nel db)");
                // The dump file name includes the prescription id as converted by
                // ConvertToHexIfNeeded with argument 7, so separate failures write to separate
                // files.
                ManagerProxy.getInstance().DebugLogManager.LogFile(xmlDomImpegnativa.OuterXml, "GeneraPublImpegnativaString_" + Utility.Tools.ConvertToHexIfNeeded(idImpegnativaMw, 7) + ".xml", true);
                throw new CDACommonDataException("la prescrizione risulta già cancellata nel db");
            }
            // The titolare and firmatario ids are read from the IMPEGNATIVA element of the
            // original XML and resolved to full User objects through millewin.GetProfessionista.
            Beans.IdMwUser idTitolareMw = Beans.IdMwUser.GetIdMw(MilleCommons.GetValue(xmlDomImpegnativa, docElem + "/Elenco_impegnative/IMPEGNATIVA/id_medico_titolare_mw"));
            Beans.User titolare = millewin.GetProfessionista(idTitolareMw);
            Beans.IdMwUser idFirmatario = Beans.IdMwUser.GetIdMw(MilleCommons.GetValue(xmlDomImpegnativa, docElem + "/Elenco_impegnative/IMPEGNATIVA/id_medico_firmatario_impegnativa_mw"));
            Beans.User firmatario = millewin.GetProfessionista(idFirmatario);
            // The firmatario acts as the sending doctor and the titolare as the patient's holder.
            // The credential code is empty because the INTESTATARIO_INVIO_FROM_PDS branch of
            // GetIntestatarioCorrente does not read it.
            Beans.User intestatario = GetIntestatarioCorrente(IntestatarioTypes.INTESTATARIO_INVIO_FROM_PDS, firmatario, titolare, "", millewin);

            // opero la trasformazione xslt
            xmlDomImpegnativa = MilleCommons.GetMwPrescriptionPost(progetto, publImpegnativa, parametri.EncodeParameters().DecodeFromParamsXml(), titolare.GetUserDemat(), firmatario.GetUserDemat(), intestatario.GetUserDemat());

            // valuto se la ricetta è a testo libero
            string nre = parametri.GetParameter("Nre");
            // The NRE is taken from "Nre" first and, only when that is empty, from
            // "IupPreassegnato".
            if (string.IsNullOrEmpty(nre))
            {
                // in assenza di nre, provo con il parametro iupPreassegnato
                nre = parametri.GetParameter("IupPreassegnato");
            }
            if (!string.IsNullOrEmpty(nre))
            {
                // A 16-character value gets the firmatario's fiscal code prefixed before it is
                // stored in @id_aggiuntivo; a value of any other length is stored as is. The path
                // still starts with docElem read from the original XML, so it assumes the
                // transformed document keeps that root name.
                if (nre.Length == 16)
                    MilleCommons.SetValue(xmlDomImpegnativa, docElem + "/Elenco_impegnative/IMPEGNATIVA/@id_aggiuntivo", firmatario.CodiceFiscale + nre);
                else
                    MilleCommons.SetValue(xmlDomImpegnativa, docElem + "/Elenco_impegnative/IMPEGNATIVA/@id_aggiuntivo", nre);
            }
            else
            {
                // With no NRE at all, only a debug error is shown and the build goes on without
                // setting id_aggiuntivo.
                ManagerProxy.getInstance().DebugMessageManager.MsgDbg("NRE non trovato nei parametri", LogLevel.Error);
            }

            // opero la trasformazione xslt
            xmlDomImpegnativa = XsltTransform(xmlDomImpegnativa, "MW_RICHIESTE_to_ACCERTAMENTI.xsl");

            // After the requests-to-exams transform, a document with neither a prescribed-exams
            // list nor a prescribed-drugs list is treated as a free-text prescription.
            if (MilleCommons.GetOccurrences(xmlDomImpegnativa, docElem + "/Elenco_prescrizioni_accertamenti") == 0 && MilleCommons.GetOccurrences(xmlDomImpegnativa, docElem + "/Elenco_prescrizioni_farmaci") == 0)
            {
                // Free text is refused only when the parameter is exactly "false"; in every other
                // case the free-text document continues to the CDA transform.
                if (inviaRicetteATestoLibero == "false")
                {
                    // non posso mandare prescrizioni a testo libero
                    toolsLogger.Error(System.Reflection.MethodBase.GetCurrentMethod().Name + ": ricetta a testo libero");
                    throw new CDACommonDataException("ricetta a testo libero");
                }
            }

            // This dump captures the document between the two transforms, which helps find out
            // which stylesheet produced a given element.
            ManagerProxy.getInstance().DebugLogManager.LogFile(xmlDomImpegnativa.InnerXml, "CdaVeneto_mw_prescription_post.xml", true);

            // opero le altre trasformazioni xslt
            xmlDomImpegnativa = XsltTransform(xmlDomImpegnativa, "MW_PUBL_IMPEGNATIVA_to_CDA2_X1V1.xsl");

            // opero la regionalizzazione del cda regionale appena generato
            xmlDomImpegnativa = RegionalizzaCdaVeneto(xmlDomImpegnativa, idProgetto, servizio);

            ManagerProxy.getInstance().DebugLogManager.LogFile(xmlDomImpegnativa.InnerXml, "CdaVeneto_external_prescription.xml", true);

            // OuterXml of the whole document is returned, so it includes the xml-stylesheet
            // processing instructions that RegionalizzaCdaVeneto placed before the root.
            return xmlDomImpegnativa.OuterXml;
        }

        /// <summary>
        /// Metodo di supporto al metodo GetCdaVeneto per la regionalizzazione dei cda di Veneto
        /// </summary>
        /// <param name="xmlEndDoc"></param>
        /// <param name="idProgetto"></param>
        /// <param name="servizio"></param>
        /// <returns></returns>
        public static XmlDocument RegionalizzaCdaVeneto(XmlDocument xmlEndDoc, string idProgetto, string servizio)
        {
            // caricamento xslt di visualizzazione
            try
            {
                // Any project other than SICILIA gets one stylesheet instruction, looked up with
                // an empty suffix. SICILIA gets two, titled PRINT and VIEW. Any exception in here
                // is only logged, and the document is returned with whatever instructions were
                // added before the failure.
                if (idProgetto != "SICILIA")
                {
                    // Worked case: project "VENETO" with service "SATPE" reads the registry value
                    // "VENETO_xsl_path_pe".
                    string xsltFilePath = GetXsltPerCda(idProgetto, servizio, string.Empty);
                    if (!string.IsNullOrEmpty(xsltFilePath))
                    {
                        // The instruction reads type="text/xsl" href="<path>". Inserting it before
                        // the document element places it after any XML declaration and ahead of
                        // the root, where browsers look for it.
                        XmlProcessingInstruction xsltInstruction = xmlEndDoc.CreateProcessingInstruction("xml-stylesheet", "type=\"text/xsl\" href=\"" + xsltFilePath + "\"");
                        xmlEndDoc.InsertBefore(xsltInstruction, xmlEndDoc.DocumentElement);
                    }
                }
                else
                {
                    // Sicilia
                    string valPrint = "PRINT";
                    string valView = "VIEW";
                    // The suffixes start as "_PRINT" and "_VIEW" and select separate registry
                    // values for the printing and the viewing stylesheet.
                    string suffPrint = "_" + valPrint;
                    string suffView = "_" + valView;
                    // For SATPE the CDA's own code/@code is inserted into both suffixes, so each
                    // prescription document code can have its own stylesheets.
                    if (servizio == "SATPE")
                    {
                        // Temporary extra code only for Sicilia SATPE
                        string code = MilleCommons.GetValue(xmlEndDoc, xmlEndDoc.DocumentElement.Name + "/code/@code");
                        // Worked case: code "57833-6" turns the suffixes into "_57833-6_PRINT" and
                        // "_57833-6_VIEW", and the registry value read becomes
                        // "SICILIA_xsl_path_pe_57833-6_PRINT".
                        suffPrint = "_" + code + suffPrint;
                        suffView = "_" + code + suffView;
                    }
                    // The PRINT instruction is inserted first. The VIEW one is then also inserted
                    // right before the root, so the final order is PRINT, VIEW, root.
                    string path = GetXsltPerCda(idProgetto, servizio, suffPrint);
                    if (!string.IsNullOrEmpty(path))
                    {
                        XmlProcessingInstruction xsltInstruction = xmlEndDoc.CreateProcessingInstruction("xml-stylesheet", "type=\"text/xsl\" href=\"" + path + "\" title=\"" + valPrint + "\"");
                        xmlEndDoc.InsertBefore(xsltInstruction, xmlEndDoc.DocumentElement);
                    }
                    // If the PRINT value is missing, GetXsltPerCda throws and jumps to the catch
                    // below, so the VIEW instruction is not added either.
                    path = GetXsltPerCda(idProgetto, servizio, suffView);
                    if (!string.IsNullOrEmpty(path))
                    {
                        XmlProcessingInstruction xsltInstruction = xmlEndDoc.CreateProcessingInstruction("xml-stylesheet", "type=\"text/xsl\" href=\"" + path + "\" title=\"" + valView + "\"");
                        xmlEndDoc.InsertBefore(xsltInstruction, xmlEndDoc.DocumentElement);
                    }
                }
            }
            catch (Exception)
            {
                // The same message is logged whatever went wrong, whether an unknown service or a
                // missing registry value.
                toolsLogger.Error(System.Reflection.MethodBase.GetCurrentMethod().Name + ": xslt di visualizzazione non trovato");
            }

            return xmlEndDoc;
        }

        /// <summary>
        /// Builds the registry value name project + "_xsl_path_" + gate + suffix, reads it from the
        /// local machine hive and returns it in lower case. An unknown service and a missing key or
        /// value both end in an exception.
        /// </summary>
        private static string GetXsltPerCda(string idProgetto, string servizio, string suffisso)
        {
            string path = null;
            string nomeGate = null;

            // Service codes map to short gate names: SATPS to ps, SATSSI to ssi, SATPE to pe,
            // SATCER to cer. Any other code, including null, is logged and rejected with an
            // exception.
            switch (servizio)
            {
                case "SATPS":
                    nomeGate = "ps";
                    break;
                case "SATSSI":
                    nomeGate = "ssi";
                    break;
                case "SATPE":
                    nomeGate = "pe";
                    break;
                case "SATCER":
                    nomeGate = "cer";
                    break;
                default:
                    toolsLogger.Error(System.Reflection.MethodBase.GetCurrentMethod().Name + ": tipo servizio (" + servizio + ") non previsto");
                    throw new Exception("tipo servizio (" + servizio + ") non previsto");
            }

            // The settings key is opened read-only from HKEY_LOCAL_MACHINE.
            RegistryKey rootKey = Registry.LocalMachine;
            RegistryKey regKeyImpostazioni = rootKey.OpenSubKey(@"SOFTWARE\Elvetia-Dedalus\mw_gate", false);
            try
            {
                // If the key is missing, OpenSubKey returns null; if the value is missing,
                // GetValue returns null. Either way the call chain throws inside this try and is
                // turned into the configuration error below. The result is lower-cased, so the
                // returned path is in lower case.
                path = regKeyImpostazioni.GetValue(idProgetto + "_xsl_path_" + nomeGate + suffisso).ToString().ToLower();
            }
            catch (Exception)
            {
                toolsLogger.Error(System.Reflection.MethodBase.GetCurrentMethod().Name + ": eccezione");
                // The message names the value without the suffix, so a missing "_PRINT" or "_VIEW"
                // value is reported under the base name.
                throw new Exception("errore di configurazione: xslt (" + idProgetto + "_xsl_path_" + nomeGate + ") non trovato nei registri");
            }

            return path;
        }

        private static void AddFirmatario(XmlDocument cdaXd, Beans.IdMwUser idFirmatario, IMillewin millewin)
        {
            string docElem = cdaXd.DocumentElement.Name;
            string xPathFirmatario = docElem + "/" + "Intestazione" + "/" + "MEDICO_INVIANTE";
            string note = "medico firmatario (nel caso di utenti collaboratori è il medico che appare nel timbro, negli altri casi è l''utente corrente)";
            Beans.IUser utenteCorrente = new Beans.User();
            if (idFirmatario.IdEsa.Equals(millewin.User.IdMw.IdEsa))
            {
                // il firmatario è l'utente corrente
                utenteCorrente = millewin.User;
            }
            else
            {
                utenteCorrente = millewin.GetProfessionista(idFirmatario);
            }

            MilleCommons.SetValue(cdaXd, xPathFirmatario + "/@nota", note);
            MilleCommons.SetValue(cdaXd, xPathFirmatario + "/MMG/codice_regionale_mmg", utenteCorrente.CodiceRegionale);
            MilleCommons.SetValue(cdaXd, xPathFirmatario + "/MMG/PERSONA/codice_fiscale", utenteCorrente.CodiceFiscale);
            MilleCommons.SetValue(cdaXd, xPathFirmatario + "/MMG/PERSONA/cognome", utenteCorrente.Cognome);
            MilleCommons.SetValue(cdaXd, xPathFirmatario + "/MMG/PERSONA/nome_persona", utenteCorrente.Nome);
            MilleCommons.SetValue(cdaXd, xPathFirmatario + "/MMG/ASL_DI_CONVENZIONE/ASL/codice_asl", utenteCorrente.CodiceAsl);
            MilleCommons.SetValue(cdaXd, xPathFirmatario + "/MMG/ASL_DI_CONVENZIONE/ASL/codice_regione", utenteCorrente.CodiceRegione);
        }

        private static void AddIntestatario(XmlDocument cdaXd, Beans.IdMwUser idIntestatarioMw, IMillewin millewin)
        {
            string docElem = cdaXd.DocumentElement.Name;
            string xPathIntestatario = docElem + "/" + "Intestazione" + "/" + "MEDICO_INTESTATARIO";
            string note = "medico censito dalla ASL, INTESTATARIO dei lotti NRE (coincide con firmatario tranne che nel caso di sostituti ''puri'')";
            Beans.IUser utenteCorrente = new Beans.User();
            if (idIntestatarioMw.IdEsa.Equals(millewin.User.IdMw.IdEsa))
            {
                // l'intestatario è l'utente corrente
                utenteCorrente = millewin.User;
            }
            else
            {
                utenteCorrente = millewin.GetProfessionista(idIntestatarioMw);
            }

            MilleCommons.SetValue(cdaXd, xPathIntestatario + "/@nota", note);
            MilleCommons.SetValue(cdaXd, xPathIntestatario + "/MMG/codice_regionale_mmg", utenteCorrente.CodiceRegionale);
            MilleCommons.SetValue(cdaXd, xPathIntestatario + "/MMG/PERSONA/codice_fiscale", utenteCorrente.CodiceFiscale);
            MilleCommons.SetValue(cdaXd, xPathIntestatario + "/MMG/PERSONA/cognome", utenteCorrente.Cognome);
            MilleCommons.SetValue(cdaXd, xPathIntestatario + "/MMG/PERSONA/nome_persona", utenteCorrente.Nome);
            MilleCommons.SetValue(cdaXd, xPathIntestatario + "/MMG/ASL_DI_CONVENZIONE/ASL/codice_asl", utenteCorrente.CodiceAsl);
            MilleCommons.SetValue(cdaXd, xPathIntestatario + "/MMG/ASL_DI_CONVENZIONE/ASL/codice_regione", utenteCorrente.CodiceRegione);
        }

        /// <summary>
        /// Builds IHE registry metadata for a document. It transforms the patient XML into an
        /// anagrafica, adds the sending-software data, and transforms again into a
        /// RegistryObjectList skeleton. It then links the skeleton's parts with two new UUIDs,
        /// computes the submission set unique id, reads code and id from the CDA, and writes class,
        /// type and content-type codes chosen by project and service. Each stage runs in its own
        /// try block that logs a numbered "eccezione" message and rethrows.
        /// </summary>
        public static string GetMetadatiIHE(string idAssistitoMw, string xmlAssistitoMw, IPractitioner intestatarioMw, string idProgetto, string servizio, string document, DocumentTypes documentTypes, Dictionary<string, string> regParams)
        {
            // inizializzo variabili locali
            int[] occurrences = new int[] {
                0,      // XPATH_CLASSIFICATION_OCCURRENCES,
                0,      // XPATH_EXTERNAL_IDENTIFIER_OCCURRENCES,
                0       // EXTERNAL_IDENTIFIER_FIND_VALUE_OCCURRENCE,
            };

            // All code fields start empty. Those not assigned by the project and service branches
            // below are still written into the metadata later, as empty strings.
            string nreRegione = string.Empty;
            string nreAsl = string.Empty;
            string nreRegionale = string.Empty;
            string nre = string.Empty;
            string docCode = string.Empty;
            string typeCode = string.Empty;
            string code = string.Empty;
            string typeCodeContext = string.Empty;
            string classCode = string.Empty;
            string classCodeName = string.Empty;
            string classCodeContext = string.Empty;
            string contentTypeCode = string.Empty;
            string contentTypeCodeName = string.Empty;
            string contentTypeCodeContext = string.Empty;
            string codiceProgetto = string.Empty;
            string contestoProgetto = string.Empty;
            XmlDocument newXmlDom;
            XmlNamespaceManager xnscRegistryObjectList;
            string xPathRegistryObjectList;

            // A null or empty patient XML is rejected before any transform runs.
            if (string.IsNullOrEmpty(xmlAssistitoMw))
            {
                toolsLogger.Error(System.Reflection.MethodBase.GetCurrentMethod().Name + ": xml dell'anagrafica non definito");
                throw new Exception("xml dell'anagrafica non definito");
            }
            try
            {
                // Both stylesheets are resolved through XsltManager and applied with the shared
                // XmlResolver, so relative includes inside them resolve the same way.
                string xmlCommonsUri = ManagerProxy.getInstance().XsltManager.getResource("MW_PUBL_PAZIENTE_to_ANAGRAFICA.xsl");
                string xmlAnagrafica = MilleCommons.TransformXml(xmlAssistitoMw, xmlCommonsUri, ManagerProxy.getInstance().XmlResolver);
                newXmlDom = new XmlDocument();
                newXmlDom.LoadXml(xmlAnagrafica);

                string mcchn_idntfctr = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("OPZIONI", "mcchn_idntfctr");

                // The sending-software block is added from regParams, then the project id is
                // written under Intestazione/SOFTWARE_INVIANTE so the second stylesheet can read
                // it.
                newXmlDom = MilleCommons.AddSoftwareInvianteToMwPrescriptionXd_SAFE(newXmlDom, regParams);
                MilleCommons.SetValue(newXmlDom, MilleCommons.DocumentElement(newXmlDom) + "/Intestazione/SOFTWARE_INVIANTE/id_progetto", idProgetto);

                // The second transform yields the registry document. All the rim: paths below are
                // built on its root name.
                xmlCommonsUri = ManagerProxy.getInstance().XsltManager.getResource("TODO_X1V1_MW_to_SATCPR.xsl");
                xmlAnagrafica = MilleCommons.TransformXml(newXmlDom.OuterXml, xmlCommonsUri, ManagerProxy.getInstance().XmlResolver);
                newXmlDom = new XmlDocument();
                newXmlDom.LoadXml(xmlAnagrafica);
            }
            catch (Exception excep)
            {
                toolsLogger.Error(System.Reflection.MethodBase.GetCurrentMethod().Name + ": eccezione 2 (" + excep.Message + ")");
                throw excep;
            }

            // recupero i dati dell'intestatario dell'invio
            try
            {
                // The intestatario's codes feed the default submission set id. CodiceRegione and
                // CodiceRegionale lose their leading zeros: "050" becomes "50" and "0012345"
                // becomes "12345", while CodiceAsl is kept as is. A null intestatario stops the
                // method.
                if (intestatarioMw != null)
                {
                    nreRegione = intestatarioMw.CodiceRegione?.TrimStart('0');
                    nreRegionale = intestatarioMw.CodiceRegionale?.TrimStart('0');
                    nreAsl = intestatarioMw.CodiceAsl;
                }
                else
                {
                    // This exception is thrown inside the try, so the catch below logs it a second
                    // time as "eccezione 3" before rethrowing.
                    toolsLogger.Error(System.Reflection.MethodBase.GetCurrentMethod().Name + ": intestatario invio non definito");
                    throw new Exception("intestatario invio non definito");
                }
            }
            catch (Exception excep)
            {
                toolsLogger.Error(System.Reflection.MethodBase.GetCurrentMethod().Name + ": eccezione 3 (" + excep.Message + ")");
                throw excep;
            }

            try
            {
                // Both prefixes are bound on the registry document's own NameTable, and every
                // namespaced SetValue, GetValue and GetOccurrences call below takes this manager.
                xnscRegistryObjectList = new XmlNamespaceManager(newXmlDom.NameTable);
                xnscRegistryObjectList.AddNamespace("lcm", "urn:oasis:names:tc:ebxml-regrep:xsd:lcm:3.0");
                xnscRegistryObjectList.AddNamespace("rim", "urn:oasis:names:tc:ebxml-regrep:xsd:rim:3.0");
                // The base path is the root name as it appears, including any prefix, followed by
                // "/rim:RegistryObjectList".
                xPathRegistryObjectList = newXmlDom.DocumentElement.Name + "/" + "rim:RegistryObjectList";
            }
            catch (Exception excep)
            {
                toolsLogger.Error(System.Reflection.MethodBase.GetCurrentMethod().Name + ": eccezione 4 (" + excep.Message + ")");
                throw excep;
            }

            try
            {
                // costruzione universal-unique-identifier
                string registryPackage_uuid = "urn:uuid:" + System.Guid.NewGuid().ToString();

                // #RegistryPackage#
                MilleCommons.SetValue(newXmlDom, xnscRegistryObjectList, xPathRegistryObjectList + "/" + "rim:RegistryPackage" + "/@id", registryPackage_uuid);
                // The occurrences array works as scratch space. Slot 0 counts Classification
                // children, slot 1 counts ExternalIdentifier children, and slot 2 holds the
                // 1-based position of the submission set uniqueId identifier. The loops start at 1
                // because XPath positions do, so a count of 3 sets [1], [2] and [3].
                occurrences[0] = MilleCommons.GetOccurrences(newXmlDom, xnscRegistryObjectList, xPathRegistryObjectList + "/" + "rim:RegistryPackage" + "/" + "rim:Classification");
                for (int occ = 1; occ <= occurrences[0]; occ++)
                {
                    MilleCommons.SetValue(newXmlDom, xnscRegistryObjectList, xPathRegistryObjectList + "/" + "rim:RegistryPackage" + "/" + "rim:Classification[" + occ + "]" + "/@classifiedObject", registryPackage_uuid);
                }
                // Slot 2 is reset to 0 so that, if no identifier matches, the check further down
                // throws instead of writing to a wrong position.
                occurrences[2] = 0;
                // Every ExternalIdentifier of the package gets the package UUID as registryObject.
                // The one whose localized name is "XDSSubmissionSet.uniqueId" is remembered, and
                // if several match, the last one wins.
                occurrences[1] = MilleCommons.GetOccurrences(newXmlDom, xnscRegistryObjectList, xPathRegistryObjectList + "/" + "rim:RegistryPackage" + "/" + "rim:ExternalIdentifier");
                for (int occ = 1; occ <= occurrences[1]; occ++)
                {
                    MilleCommons.SetValue(newXmlDom, xnscRegistryObjectList, xPathRegistryObjectList + "/" + "rim:RegistryPackage" + "/" + "rim:ExternalIdentifier" + "[" + occ + "]" + "/@registryObject", registryPackage_uuid);
                    // GetValue's result is compared with Equals, so the match is exact and
                    // case-sensitive.
                    if (MilleCommons.GetValue(newXmlDom, xnscRegistryObjectList, xPathRegistryObjectList + "/" + "rim:RegistryPackage" + "/" + "rim:ExternalIdentifier" + "[" + occ + "]" + "/" + "rim:Name" + "/" + "rim:LocalizedString" + "/@value").Equals("XDSSubmissionSet.uniqueId"))
                    {
                        occurrences[2] = occ;
                    }
                }

                // #Classification#
                MilleCommons.SetValue(newXmlDom, xnscRegistryObjectList, xPathRegistryObjectList + "/" + "rim:Classification" + "/@classifiedObject", registryPackage_uuid);

                // #Association#
                MilleCommons.SetValue(newXmlDom, xnscRegistryObjectList, xPathRegistryObjectList + "/" + "rim:Association" + "/@sourceObject", registryPackage_uuid);

                // The Association written above takes the package UUID as its sourceObject. This
                // second UUID identifies the document entry and becomes the Association's
                // targetObject, so the submission set points at the document.
                string extrinsicObject_uuid = "urn:uuid:" + System.Guid.NewGuid().ToString();

                // #ExtrinsicObject#
                MilleCommons.SetValue(newXmlDom, xnscRegistryObjectList, xPathRegistryObjectList + "/" + "rim:ExtrinsicObject" + "/@id", extrinsicObject_uuid);
                // The same wiring as for the package: every Classification and ExternalIdentifier
                // under ExtrinsicObject is pointed at the ExtrinsicObject UUID by 1-based
                // position.
                occurrences[0] = MilleCommons.GetOccurrences(newXmlDom, xnscRegistryObjectList, xPathRegistryObjectList + "/" + "rim:ExtrinsicObject" + "/" + "rim:Classification");
                for (int occ = 1; occ <= occurrences[0]; occ++)
                {
                    MilleCommons.SetValue(newXmlDom, xnscRegistryObjectList, xPathRegistryObjectList + "/" + "rim:ExtrinsicObject" + "/" + "rim:Classification[" + occ + "]" + "/@classifiedObject", extrinsicObject_uuid);
                }
                occurrences[1] = MilleCommons.GetOccurrences(newXmlDom, xnscRegistryObjectList, xPathRegistryObjectList + "/" + "rim:ExtrinsicObject" + "/" + "rim:ExternalIdentifier");
                for (int occ = 1; occ <= occurrences[1]; occ++)
                {
                    MilleCommons.SetValue(newXmlDom, xnscRegistryObjectList, xPathRegistryObjectList + "/" + "rim:ExtrinsicObject" + "/" + "rim:ExternalIdentifier" + "[" + occ + "]" + "/@registryObject", extrinsicObject_uuid);
                }

                // #Association#
                MilleCommons.SetValue(newXmlDom, xnscRegistryObjectList, xPathRegistryObjectList + "/" + "rim:Association" + "/@targetObject", extrinsicObject_uuid);

                // generazione id (caso standard):
                string computerId = Utility.Tools.GetNumericalId(15);
                // This "2" is used only in the default uniqueId format below, together with the
                // 15-character result of GetNumericalId.
                string acceptedDocTypeCode = "2";

                string submissionSet_uniqueId = string.Empty;
                // AOSTA_FSE uses the patient's fiscal code and a timestamp in the yyyyMMdd.HHmmss
                // format, joined to a fixed root by "^".
                if (idProgetto.Equals("AOSTA_FSE"))
                {
                    string timestamp = DateTime.Now.ToString("yyyyMMdd.HHmmss");
                    // The fiscal code is read with a fixed path starting at Publ_Paziente from the
                    // raw patient XML string, not from the transformed document.
                    string codFis = MilleCommons.GetValue(xmlAssistitoMw, "Publ_Paziente/Elenco_pazienti/PAZIENTE/PERSONA/codice_fiscale");
                    if (string.IsNullOrEmpty(codFis))
                    {
                        Random rand = new Random();
                        // Without a fiscal code, a random number from 0 to 999 takes its place, so
                        // the id stays unique mostly because of the timestamp.
                        codFis = rand.Next(0, 1000).ToString();
                    }
                    // Result shape: "<root>^<fiscal code>.<yyyyMMdd>.<HHmmss>".
                    submissionSet_uniqueId = "2.16.840.1.113883.2.9.2.20.4.3" + "^" + codFis + "." + timestamp;
                }
                else if (idProgetto.Equals("UMBRIA"))
                {
                    string idProduttore = "1";
                    string idDocumento = "2";
                    // UMBRIA appends producer "1", document "2", the intestatario's fiscal code,
                    // then the date and the time, each taken from its own DateTime.Now call.
                    submissionSet_uniqueId = "2.16.840.1.113883.2.9.2.100.4.5." + idProduttore + "." + idDocumento + "." + intestatarioMw.CodiceFiscale + "." + DateTime.Now.ToString("yyyyMMdd") + "." + DateTime.Now.ToString("HHmmss");
                }
                else
                {
                    // Worked case: region "50", ASL "101", regional code "12345" and a 15-digit
                    // computer id give "2.16.840.1.113883.2.9.50.4.21.101.2.12345.<id>". Null
                    // codes concatenate as empty text.
                    submissionSet_uniqueId = "2.16.840.1.113883.2.9." + nreRegione + ".4.21." + nreAsl + "." + acceptedDocTypeCode + "." + nreRegionale + "." + computerId;
                }

                // The uniqueId is written only at the position found earlier. If the skeleton has
                // no identifier named XDSSubmissionSet.uniqueId, the method throws.
                if (occurrences[2] != 0)
                {
                    MilleCommons.SetValue(newXmlDom, xnscRegistryObjectList, xPathRegistryObjectList + "/" + "rim:RegistryPackage" + "/" + "rim:ExternalIdentifier" + "[" + occurrences[2] + "]" + "/@value", submissionSet_uniqueId);
                }
                else
                {
                    toolsLogger.Error(System.Reflection.MethodBase.GetCurrentMethod().Name + ": SubmissionSet_uniqueId non definito");
                    throw new Exception("SubmissionSet_uniqueId non definito");
                }
            }
            catch (Exception excep)
            {
                toolsLogger.Error(System.Reflection.MethodBase.GetCurrentMethod().Name + ": eccezione 5 (" + excep.Message + ")");
                throw excep;
            }

            try
            {
                // Only a CDA is parsed here. The document code and the id root and extension are
                // read in the HL7 v3 namespace under the prefix dns.
                if (documentTypes == DocumentTypes.CDA)
                {
                    // leggo gli attributi dai metadati regionali
                    XmlDocument documentXdom = new XmlDocument();
                    documentXdom.LoadXml(document);
                    XmlNamespaceManager nsmgr = new XmlNamespaceManager(documentXdom.NameTable);
                    nsmgr.AddNamespace("dns", "urn:hl7-org:v3");
                    nsmgr.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
                    // For a root named ClinicalDocument in the default namespace the paths start
                    // with "dns:ClinicalDocument".
                    string docElement = "dns:" + documentXdom.DocumentElement.Name;
                    docCode = MilleCommons.GetValue(documentXdom, nsmgr, docElement + "/dns:code/@code");
                    string id_root = MilleCommons.GetValue(documentXdom, nsmgr, docElement + "/" + "dns:id/@root");
                    string id_extension = MilleCommons.GetValue(documentXdom, nsmgr, docElement + "/" + "dns:id/@extension");

                    // abruzzo riceve solo l''extension, gli altri anche il root
                    if (idProgetto == "ABRUZZO")
                    {
                        // ABRUZZO receives only the extension. Other projects receive
                        // root^extension, for example "R^E", or just the root when the extension
                        // is empty.
                        nre = id_extension;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(id_extension))
                        {
                            nre = id_root + "^" + id_extension;
                        }
                        else
                        {
                            nre = id_root;
                        }
                    }

                    // Regione Valle d'Aosta: livello di riservatezza
                    if (idProgetto == "AOSTA_FSE")
                    {
                        // For AOSTA_FSE the CDA's confidentiality code and display name are copied
                        // into the ExtrinsicObject classification with the scheme given in the
                        // path, and its codingScheme slot gets a fixed OID.
                        string confidentialityCode = MilleCommons.GetValue(documentXdom, nsmgr, docElement + "/dns:confidentialityCode/@code");
                        string confidentialityDisplayName = MilleCommons.GetValue(documentXdom, nsmgr, docElement + "/dns:confidentialityCode/@displayName");
                        MilleCommons.SetValue(newXmlDom, xnscRegistryObjectList, xPathRegistryObjectList + "/" + "rim:ExtrinsicObject" + "/" + "rim:Classification[@classificationScheme=\"urn:uuid:f4f85eac-e6cb-4883-b524-f2705394840f\"]" + "/@nodeRepresentation", confidentialityCode);
                        MilleCommons.SetValue(newXmlDom, xnscRegistryObjectList, xPathRegistryObjectList + "/" + "rim:ExtrinsicObject" + "/" + "rim:Classification[@classificationScheme=\"urn:uuid:f4f85eac-e6cb-4883-b524-f2705394840f\"]" + "/" + "rim:Name" + "/" + "rim:LocalizedString" + "/@value", confidentialityDisplayName);
                        MilleCommons.SetValue(newXmlDom, xnscRegistryObjectList, xPathRegistryObjectList + "/" + "rim:ExtrinsicObject" + "/" + "rim:Classification[@classificationScheme=\"urn:uuid:f4f85eac-e6cb-4883-b524-f2705394840f\"]" + "/" + "rim:Slot[@name=\"codingScheme\"]" + "/" + "rim:ValueList" + "/" + "rim:Value", "2.16.840.1.113883.5.25");
                    }
                }
                else
                {
                    nre = "TODO";
                    docCode = "TODO";
                }
            }
            catch (Exception excep)
            {
                toolsLogger.Error(System.Reflection.MethodBase.GetCurrentMethod().Name + ": eccezione 6 (" + excep.Message + ")");
                throw excep;
            }

            try
            {
                // ABRUZZO uses "RMMG_130" as both project code and context, with a fixed class
                // code. SATPS and SATSSI have fixed type and content-type codes. For SATPE the
                // type code is the CDA document code itself.
                if (idProgetto == "ABRUZZO")
                {
                    codiceProgetto = "RMMG_130";
                    contestoProgetto = "RMMG_130";
                    classCodeName = "Clinical Patient Record";
                    classCode = "Clinical Patient Record";
                    classCodeContext = contestoProgetto + " classCodes";
                    // Any other ABRUZZO service leaves code, typeCode and the content-type fields
                    // empty, while the class fields above are still written.
                    if (servizio == "SATPS")
                    {
                        code = "Patient Summary";
                        typeCode = "MMG-PatientSummary";
                        typeCodeContext = contestoProgetto + " typeCodes";
                        contentTypeCodeName = code;
                        contentTypeCode = codiceProgetto + "_ctc001";
                        contentTypeCodeContext = contestoProgetto + " contentTypeCodes";
                    }
                    else if (servizio == "SATSSI")
                    {
                        code = "Scheda Sanitaria Individuale";
                        typeCode = "MMG-SSI";
                        typeCodeContext = contestoProgetto + " typeCodes";
                        contentTypeCodeName = code;
                        contentTypeCode = codiceProgetto + "_ctc002";
                        contentTypeCodeContext = contestoProgetto + " contentTypeCodes";
                    }
                    else if (servizio == "SATPE")
                    {
                        // Six document codes are mapped to a label and to content type ctc003 to
                        // ctc008: for example "57833-6" gives "Prescrizione Farmaceutica" with
                        // "RMMG_130_ctc003", and "57834-4" gives "Richiesta Trasporto" with
                        // "RMMG_130_ctc008". An unmatched code leaves the label and the content
                        // type empty.
                        typeCode = docCode;
                        if (docCode == "57833-6")
                        {
                            code = "Prescrizione Farmaceutica";
                            typeCodeContext = "LOINC";
                            contentTypeCodeName = code;
                            contentTypeCode = codiceProgetto + "_ctc003";
                            contentTypeCodeContext = contestoProgetto + " contentTypeCodes";
                        }
                        else if (docCode == "57832-8")
                        {
                            code = "Prescrizione Specialistica";
                            typeCodeContext = "LOINC";
                            contentTypeCodeName = code;
                            contentTypeCode = codiceProgetto + "_ctc004";
                            contentTypeCodeContext = contestoProgetto + " contentTypeCodes";
                        }
                        else if (docCode == "57831-0")
                        {
                            code = "Prescrizione Riabilitativa";
                            typeCodeContext = "LOINC";
                            contentTypeCodeName = code;
                            contentTypeCode = codiceProgetto + "_ctc005";
                            contentTypeCodeContext = contestoProgetto + " contentTypeCodes";
                        }
                        else if (docCode == "57830-2")
                        {
                            code = "Prescrizione di Ricovero";
                            typeCodeContext = "LOINC";
                            contentTypeCodeName = code;
                            contentTypeCode = codiceProgetto + "_ctc006";
                            contentTypeCodeContext = contestoProgetto + " contentTypeCodes";
                        }
                        else if (docCode == "57829-4")
                        {
                            code = "Presidi e Ausili";
                            typeCodeContext = "LOINC";
                            contentTypeCodeName = code;
                            contentTypeCode = codiceProgetto + "_ctc007";
                            contentTypeCodeContext = contestoProgetto + " contentTypeCodes";
                        }
                        else if (docCode == "57834-4")
                        {
                            code = "Richiesta Trasporto";
                            typeCodeContext = "LOINC";
                            contentTypeCodeName = code;
                            contentTypeCode = codiceProgetto + "_ctc008";
                            contentTypeCodeContext = contestoProgetto + " contentTypeCodes";
                        }
                    }
                }
                else if (idProgetto == "DOGE" || idProgetto == "DOGE_INSIEL" || idProgetto == "DOGE_SOLINFO" ||
                    idProgetto == "DOGE_SIGMA" || idProgetto == "PD_ULSS16" || idProgetto == "PD_ULSS15" || idProgetto == "INTEROSP" ||
                    idProgetto == "VI_ULSS5" || idProgetto == "TORTONA" || (idProgetto == "BOLZANO" && servizio != "SATPS"))
                {
                    // These projects share the "DOGE" context and the "doge" code. BOLZANO joins
                    // them for every service except SATPS, which falls into the X1V1 group below.
                    contestoProgetto = "DOGE";
                    codiceProgetto = "doge";

                    // SATPS and SATSSI share content type "doge_ctc_0130" and differ only in label
                    // and type code.
                    if (servizio == "SATPS")
                    {
                        contentTypeCodeName = "MMG";
                        contentTypeCode = codiceProgetto + "_ctc_0130";
                        contentTypeCodeContext = contestoProgetto + " contentTypeCodes v1";
                        code = "Patient Summary";
                        typeCode = "MMG-PatientSummary";
                        typeCodeContext = contestoProgetto + " typeCodes";
                    }
                    else if (servizio == "SATSSI")
                    {
                        contentTypeCodeName = "MMG";
                        contentTypeCode = codiceProgetto + "_ctc_0130";
                        contentTypeCodeContext = contestoProgetto + " contentTypeCodes v1";
                        code = "Scheda Sanitaria Individuale";
                        typeCode = "MMG-SSI";
                        typeCodeContext = contestoProgetto + " typeCodes";
                    }
                    else if (servizio == "SATPE")
                    {
                        // For SATPE the content type is fixed at "doge_ctc003", and the type and
                        // class codes depend on the document code.
                        contentTypeCodeName = "Prescrizione Elettronica";
                        contentTypeCode = codiceProgetto + "_ctc003";
                        contentTypeCodeContext = contestoProgetto + " contentTypeCodes";
                        // Worked case: "57832-8" gives typeCode "doge_tc003" and classCode
                        // "doge_cc002". An unmatched document code leaves the type and class
                        // fields empty.
                        if (docCode == "57833-6")
                        {
                            code = "Prescrizione Farmaceutica";
                            typeCode = codiceProgetto + "_tc004";
                            typeCodeContext = contestoProgetto + " typeCodes";
                            classCodeName = "Prescrizione Farmaceutica";
                            classCode = codiceProgetto + "_cc003";
                            classCodeContext = contestoProgetto + " classCodes";
                        }
                        else if (docCode == "57832-8")
                        {
                            code = "Prescrizione Specialistica";
                            typeCode = codiceProgetto + "_tc003";
                            typeCodeContext = contestoProgetto + " typeCodes";
                            classCodeName = "Prescrizione Specialistica";
                            classCode = codiceProgetto + "_cc002";
                            classCodeContext = contestoProgetto + " classCodes";
                        }
                        else if (docCode == "57831-0")
                        {
                            code = "Prescrizione Riabilitativa";
                            typeCode = codiceProgetto + "_tc007";
                            typeCodeContext = contestoProgetto + " typeCodes";
                            classCodeName = "Prescrizione Riabilitativa";
                            classCode = codiceProgetto + "_cc007";
                            classCodeContext = contestoProgetto + " classCodes";
                        }
                        else if (docCode == "57830-2")
                        {
                            code = "Prescrizione di Ricovero";
                            typeCode = codiceProgetto + "_tc008";
                            typeCodeContext = contestoProgetto + " typeCodes";
                            classCodeName = "Prescrizione di Ricovero";
                            classCode = codiceProgetto + "_cc008";
                            classCodeContext = contestoProgetto + " classCodes";
                        }
                        else if (docCode == "57829-4")
                        {
                            code = "Prescrizione Presidi Ausili";
                            typeCode = codiceProgetto + "_tc009";
                            typeCodeContext = contestoProgetto + " typeCodes";
                            classCodeName = "Prescrizione Presidi Ausili";
                            classCode = codiceProgetto + "_cc009";
                            classCodeContext = contestoProgetto + " classCodes";
                        }
                        else if (docCode == "57834-4")
                        {
                            code = "Richiesta di Trasporto";
                            typeCode = codiceProgetto + "_tc010";
                            typeCodeContext = contestoProgetto + " typeCodes";
                            classCodeName = "Richiesta di Trasporto";
                            classCode = codiceProgetto + "_cc010";
                            classCodeContext = contestoProgetto + " classCodes";
                        }
                    }
                }
                else if (idProgetto == "UMBRIA" || idProgetto == "SICILIA" || idProgetto == "CALEIDO" || idProgetto == "MILLEBRIDGE" ||
                    idProgetto == "AGRIGENTO" || idProgetto == "AOSTA_FSE" || idProgetto == "MARCHE" || (idProgetto == "BOLZANO" && servizio == "SATPS"))
                {
                    // UMBRIA gets context "Regione Umbria" with code "100". The other projects in
                    // this group use "X1V1" and "x1v1", so the default content type becomes
                    // "100_ctc_0130" or "x1v1_ctc_0130".
                    if (idProgetto == "UMBRIA")
                    {
                        contestoProgetto = "Regione Umbria";
                        codiceProgetto = "100";
                    }
                    else
                    {
                        contestoProgetto = "X1V1";
                        codiceProgetto = "x1v1";
                    }
                    // These content-type defaults hold for every service in the group except SATPS
                    // for UMBRIA and MARCHE, which override them just below.
                    contentTypeCodeName = "MMG";
                    contentTypeCode = codiceProgetto + "_ctc_0130";
                    contentTypeCodeContext = contestoProgetto + " contentTypeCodes v1";

                    // UMBRIA and MARCHE SATPS documents get their own class, type and content-type
                    // codes plus a format classification that differs by region. Other projects'
                    // SATPS documents set only label, type and context, and keep the defaults
                    // above.
                    if (servizio == "SATPS")
                    {
                        // Regione Umbria e Regione Marche
                        if (idProgetto == "UMBRIA" || idProgetto == "MARCHE")
                        {
                            classCodeName = "Sommario";
                            classCode = "SUM";
                            classCodeContext = "2.16.840.1.113883.2.9.3.3.6.1.5";
                            code = "Profilo Sanitario Sintetico";
                            typeCode = "60591-5";
                            typeCodeContext = "2.16.840.1.113883.6.1";
                            contentTypeCodeName = "Consulto";
                            contentTypeCode = "CON";
                            contentTypeCodeContext = "2.16.840.1.113883.2.9.3.3.6.1.4";
                            // The format classification is found by its scheme attribute. Its
                            // nodeRepresentation, localized name and codingScheme slot are
                            // overwritten in the registry document directly, not through the
                            // variables written later.
                            if (idProgetto == "UMBRIA")
                            {
                                // Regione Umbria
                                MilleCommons.SetValue(newXmlDom, xnscRegistryObjectList, xPathRegistryObjectList + "/" + "rim:ExtrinsicObject" + "/" + "rim:Classification[@classificationScheme=\"urn:uuid:a09d5840-386c-46f2-b5ad-9c3699a4309d\"]" + "/@nodeRepresentation", "2.16.840.1.113883.2.9.10.2.4.1.1");
                                MilleCommons.SetValue(newXmlDom, xnscRegistryObjectList, xPathRegistryObjectList + "/" + "rim:ExtrinsicObject" + "/" + "rim:Classification[@classificationScheme=\"urn:uuid:a09d5840-386c-46f2-b5ad-9c3699a4309d\"]" + "/" + "rim:Name" + "/" + "rim:LocalizedString" + "/@value", "Profilo Sanitario Sintetico");
                                MilleCommons.SetValue(newXmlDom, xnscRegistryObjectList, xPathRegistryObjectList + "/" + "rim:ExtrinsicObject" + "/" + "rim:Classification[@classificationScheme=\"urn:uuid:a09d5840-386c-46f2-b5ad-9c3699a4309d\"]" + "/" + "rim:Slot[@name=\"codingScheme\"]" + "/" + "rim:ValueList" + "/" + "rim:Value", "2.16.840.1.113883.2.9.3.3.6.1.6");
                            }
                            else if (idProgetto == "MARCHE")
                            {
                                // Regione Marche
                                MilleCommons.SetValue(newXmlDom, xnscRegistryObjectList, xPathRegistryObjectList + "/" + "rim:ExtrinsicObject" + "/" + "rim:Classification[@classificationScheme=\"urn:uuid:a09d5840-386c-46f2-b5ad-9c3699a4309d\"]" + "/@nodeRepresentation", "CDAR2/IHE 1.0");
                                MilleCommons.SetValue(newXmlDom, xnscRegistryObjectList, xPathRegistryObjectList + "/" + "rim:ExtrinsicObject" + "/" + "rim:Classification[@classificationScheme=\"urn:uuid:a09d5840-386c-46f2-b5ad-9c3699a4309d\"]" + "/" + "rim:Name" + "/" + "rim:LocalizedString" + "/@value", "CDAR2");
                                MilleCommons.SetValue(newXmlDom, xnscRegistryObjectList, xPathRegistryObjectList + "/" + "rim:ExtrinsicObject" + "/" + "rim:Classification[@classificationScheme=\"urn:uuid:a09d5840-386c-46f2-b5ad-9c3699a4309d\"]" + "/" + "rim:Slot[@name=\"codingScheme\"]" + "/" + "rim:ValueList" + "/" + "rim:Value", "RegioneMarche");
                            }
                        }
                        else
                        {
                            // For projects other than UMBRIA and MARCHE, SATPS leaves the class
                            // fields empty.
                            code = "Patient Summary";
                            typeCode = "60591-5";
                            typeCodeContext = "2.16.840.1.113883.6.1";
                        }
                    }
                    else if (servizio == "SATSSI")
                    {
                        code = "Profilo Sanitario Sintetico";
                        typeCode = "60591-3";
                        typeCodeContext = "2.16.840.1.113883.6.1";
                    }
                    else if (servizio == "SATCER")
                    {
                        code = "Certificato di Malattia";
                        typeCode = codiceProgetto + "_tc_030001";
                        typeCodeContext = contestoProgetto + " typeCodes v1";
                    }
                    else if (servizio == "SATPE")
                    {
                        // SATPE sets class code "<code>_cc_2001", for example "x1v1_cc_2001". The
                        // type code starts as the CDA document code and is replaced for AOSTA_FSE.
                        classCodeName = "Prescrizione";
                        classCode = codiceProgetto + "_cc_2001";
                        classCodeContext = contestoProgetto + " classCodes v1";
                        typeCode = docCode;
                        // Regione Valle d'Aosta
                        if (idProgetto == "AOSTA_FSE")
                        {
                            MilleCommons.SetValue(newXmlDom, xnscRegistryObjectList, xPathRegistryObjectList + "/" + "rim:ExtrinsicObject" + "/" + "rim:Classification[@classificationScheme=\"urn:uuid:a09d5840-386c-46f2-b5ad-9c3699a4309d\"]" + "/@nodeRepresentation", "PDF");
                            MilleCommons.SetValue(newXmlDom, xnscRegistryObjectList, xPathRegistryObjectList + "/" + "rim:ExtrinsicObject" + "/" + "rim:Classification[@classificationScheme=\"urn:uuid:a09d5840-386c-46f2-b5ad-9c3699a4309d\"]" + "/" + "rim:Name" + "/" + "rim:LocalizedString" + "/@value", "PDF");
                            MilleCommons.SetValue(newXmlDom, xnscRegistryObjectList, xPathRegistryObjectList + "/" + "rim:ExtrinsicObject" + "/" + "rim:Classification[@classificationScheme=\"urn:uuid:a09d5840-386c-46f2-b5ad-9c3699a4309d\"]" + "/" + "rim:Slot[@name=\"codingScheme\"]" + "/" + "rim:ValueList" + "/" + "rim:Value", "2.16.840.1.113883.2.9.3.3.6.1.6");

                            // For AOSTA_FSE only "57833-6" is treated as a drug memo with
                            // "x1v1_tc_700000". Any other document code is labelled as a
                            // specialist memo with "x1v1_tc_700001".
                            if (docCode == "57833-6")
                            {
                                code = "Promemoria Prescrizione Farmaceutica";
                                typeCode = "x1v1_tc_700000";
                            }
                            else
                            {
                                code = "Promemoria Prescrizione Specialistica";
                                typeCode = "x1v1_tc_700001";
                            }
                            typeCodeContext = "X1V1 typeCodes v1";
                        }
                        else
                        {
                            // Other projects keep the document code as type code and pick only the
                            // label from six known codes; an unmatched code leaves the label
                            // empty.
                            typeCodeContext = "2.16.840.1.113883.6.1";
                            if (docCode == "57833-6")
                            {
                                code = "Prescrizione farmaceutica";
                            }
                            else if (docCode == "57832-8")
                            {
                                code = "Prescrizione specialistica";
                            }
                            else if (docCode == "57831-0")
                            {
                                code = "Prescrizione riabilitativa";
                            }
                            else if (docCode == "57830-2")
                            {
                                code = "Prescrizione ricovero";
                            }
                            else if (docCode == "57829-4")
                            {
                                code = "Prescrizione presidi/ausili";
                            }
                            else if (docCode == "57834-4")
                            {
                                code = "Prescrizione di trasporto";
                            }
                        }
                    }
                }
                else
                {
                    // A project missing from all three lists, for example "VENETO", is refused
                    // here. This throw is caught and logged again as "eccezione 7" before being
                    // rethrown.
                    toolsLogger.Error(System.Reflection.MethodBase.GetCurrentMethod().Name + ": progetto (" + idProgetto + ") non implementato");
                    throw new Exception("progetto (" + idProgetto + ") non implementato");
                }
            }
            catch (Exception excep)
            {
                toolsLogger.Error(System.Reflection.MethodBase.GetCurrentMethod().Name + ": eccezione 7 (" + excep.Message + ")");
                throw excep;
            }

            try
            {
                // The NRE built earlier becomes the value of the document entry uniqueId, and the
                // identifier is selected by its localized name rather than by position.
                MilleCommons.SetValue(newXmlDom, xnscRegistryObjectList, xPathRegistryObjectList + "/" + "rim:ExtrinsicObject" + "/" + "rim:ExternalIdentifier" + "[rim:Name/rim:LocalizedString/@value=\"XDSDocumentEntry.uniqueId\"]" + "/@value", nre);

                MilleCommons.SetValue(newXmlDom, xnscRegistryObjectList, xPathRegistryObjectList + "/" + "rim:ExtrinsicObject" + "/" + "rim:Classification[@classificationScheme=\"urn:uuid:41a5887f-8865-4c09-adf7-e362475b143a\"]" + "/@nodeRepresentation", classCode);
                MilleCommons.SetValue(newXmlDom, xnscRegistryObjectList, xPathRegistryObjectList + "/" + "rim:ExtrinsicObject" + "/" + "rim:Classification[@classificationScheme=\"urn:uuid:41a5887f-8865-4c09-adf7-e362475b143a\"]" + "/" + "rim:Name" + "/" + "rim:LocalizedString" + "/@value", classCodeName);
                MilleCommons.SetValue(newXmlDom, xnscRegistryObjectList, xPathRegistryObjectList + "/" + "rim:ExtrinsicObject" + "/" + "rim:Classification[@classificationScheme=\"urn:uuid:41a5887f-8865-4c09-adf7-e362475b143a\"]" + "/" + "rim:Slot[@name=\"codingScheme\"]" + "/" + "rim:ValueList" + "/" + "rim:Value", classCodeContext);

                // The type classification gets typeCode, its label and its coding context. All
                // three are written even when the branches above left them empty.
                MilleCommons.SetValue(newXmlDom, xnscRegistryObjectList, xPathRegistryObjectList + "/" + "rim:ExtrinsicObject" + "/" + "rim:Classification[@classificationScheme=\"urn:uuid:f0306f51-975f-434e-a61c-c59651d33983\"]" + "/@nodeRepresentation", typeCode);
                MilleCommons.SetValue(newXmlDom, xnscRegistryObjectList, xPathRegistryObjectList + "/" + "rim:ExtrinsicObject" + "/" + "rim:Classification[@classificationScheme=\"urn:uuid:f0306f51-975f-434e-a61c-c59651d33983\"]" + "/" + "rim:Name" + "/" + "rim:LocalizedString" + "/@value", code);
                MilleCommons.SetValue(newXmlDom, xnscRegistryObjectList, xPathRegistryObjectList + "/" + "rim:ExtrinsicObject" + "/" + "rim:Classification[@classificationScheme=\"urn:uuid:f0306f51-975f-434e-a61c-c59651d33983\"]" + "/" + "rim:Slot[@name=\"codingScheme\"]" + "/" + "rim:ValueList" + "/" + "rim:Value", typeCodeContext);

                // The content type goes on the RegistryPackage, meaning the submission set, while
                // class and type go on the ExtrinsicObject, meaning the document entry.
                MilleCommons.SetValue(newXmlDom, xnscRegistryObjectList, xPathRegistryObjectList + "/" + "rim:RegistryPackage" + "/" + "rim:Classification[@classificationScheme=\"urn:uuid:aa543740-bdda-424e-8c96-df4873be8500\"]" + "/@nodeRepresentation", contentTypeCode);
                MilleCommons.SetValue(newXmlDom, xnscRegistryObjectList, xPathRegistryObjectList + "/" + "rim:RegistryPackage" + "/" + "rim:Classification[@classificationScheme=\"urn:uuid:aa543740-bdda-424e-8c96-df4873be8500\"]" + "/" + "rim:Name" + "/" + "rim:LocalizedString" + "/@value", contentTypeCodeName);
                MilleCommons.SetValue(newXmlDom, xnscRegistryObjectList, xPathRegistryObjectList + "/" + "rim:RegistryPackage" + "/" + "rim:Classification[@classificationScheme=\"urn:uuid:aa543740-bdda-424e-8c96-df4873be8500\"]" + "/" + "rim:Slot[@name=\"codingScheme\"]" + "/" + "rim:ValueList" + "/" + "rim:Value", contentTypeCodeContext);
            }
            catch (Exception excep)
            {
                toolsLogger.Error(System.Reflection.MethodBase.GetCurrentMethod().Name + ": eccezione 8 (" + excep.Message + ")");
                throw excep;
            }

            // Settings - Umbria
            try
            {
                // For UMBRIA a process-state classification is set: SATPE gives "3" with "Ricetta
                // da erogare", and every other service gives "4" with "Ricetta annullata dal
                // prescrittore".
                if (idProgetto.Equals("UMBRIA"))
                {
                    string stato = servizio == "SATPE" ? "3" : "4";
                    string descrizioneStato = servizio == "SATPE" ? "Ricetta da erogare" : "Ricetta annullata dal prescrittore";
                    string codingScheme = "XDSDocumentEntry.statoProcesso";

                    MilleCommons.SetValue(newXmlDom, xnscRegistryObjectList, xPathRegistryObjectList + "/" + "rim:ExtrinsicObject" + "/" + "rim:Classification[@classificationScheme=\"urn:uuid:8caa0d47-e7b0-41c2-b49a-1e273d48966f\"]" + "/@nodeRepresentation", stato);
                    MilleCommons.SetValue(newXmlDom, xnscRegistryObjectList, xPathRegistryObjectList + "/" + "rim:ExtrinsicObject" + "/" + "rim:Classification[@classificationScheme=\"urn:uuid:8caa0d47-e7b0-41c2-b49a-1e273d48966f\"]" + "/" + "rim:Name" + "/" + "rim:LocalizedString" + "/@value", descrizioneStato);
                    MilleCommons.SetValue(newXmlDom, xnscRegistryObjectList, xPathRegistryObjectList + "/" + "rim:ExtrinsicObject" + "/" + "rim:Classification[@classificationScheme=\"urn:uuid:8caa0d47-e7b0-41c2-b49a-1e273d48966f\"]" + "/" + "rim:Slot[@name=\"codingScheme\"]" + "/" + "rim:ValueList" + "/" + "rim:Value", codingScheme);
                }
            }
            catch (Exception excep)
            {
                toolsLogger.Error(System.Reflection.MethodBase.GetCurrentMethod().Name + ": eccezione 8 (" + excep.Message + ")");
                throw excep;
            }

            // The whole registry document is returned as text, including the UUIDs generated in
            // this call, so each call yields new ids.
            return newXmlDom.OuterXml;
        }

        /// <summary>
        /// Picks the doctor who acts as "intestatario" for the given purpose. The firma, gate and
        /// MEF types, and any other unhandled value, only show a debug error and return null. The
        /// send, actual-credential and potential-credential types return the sending doctor when
        /// that doctor qualifies; otherwise they fall back to
        /// GetIntestatarioPerSostitutoNonIntestatario.
        /// </summary>
        public static Beans.User GetIntestatarioCorrente(IntestatarioTypes intestatarioType, Beans.User medicoInviante, Beans.User titolareAssistito, string codiceFonteCredenziali, IMillewin millewin, bool isPinRequired = false, string idAssistitoMw = "")
        {
            Beans.User intestatarioCorrente = null;

            bool assistitoInCarico = titolareAssistito.IdMw != null;
            // A doctor whose Tipo is Intestatario qualifies directly for every handled purpose,
            // without any further checks.
            bool utenteCorrenteIntestatarioDefinitivo = (medicoInviante.Tipo == TipoUtente.Intestatario);
            bool utenteValido = false;
            bool utenteCreditenzialiValide = false;

            // These three types are listed but not resolved. The caller receives null and only a
            // debug message explains why.
            if (intestatarioType == IntestatarioTypes.INTESTATARIO_FIRMA)
            {
                ManagerProxy.getInstance().DebugMessageManager.MsgDbg("ATTENZIONE: tipo intestatario " + intestatarioType.ToString() + " non gestito.", LogLevel.Error);
            }
            else if (intestatarioType == IntestatarioTypes.INTESTATARIO_GATE)
            {
                ManagerProxy.getInstance().DebugMessageManager.MsgDbg("ATTENZIONE: tipo intestatario " + intestatarioType.ToString() + " non gestito.", LogLevel.Error);
            }
            else if (intestatarioType == IntestatarioTypes.INTESTATARIO_MEF)
            {
                ManagerProxy.getInstance().DebugMessageManager.MsgDbg("ATTENZIONE: tipo intestatario " + intestatarioType.ToString() + " non gestito.", LogLevel.Error);
            }
            else if (intestatarioType == IntestatarioTypes.INTESTATARIO_INVIO_FROM_PDS)
            {
                // A definitive intestatario is used as is. Otherwise the per-associate option
                // "ho_miei_nre" for the sending doctor's fiscal code decides, and only the exact
                // text "true" counts.
                if (utenteCorrenteIntestatarioDefinitivo)
                {
                    intestatarioCorrente = medicoInviante;
                }
                else
                {
                    // Serve a intercettare il caso in cui lo studio abbia deciso di associarsi a una m.a. da lasciare come intestatario
                    bool optMmgForzato = millewin.GetOpzionePerAssociante(medicoInviante.CodiceFiscale, "ho_miei_nre") == "true";

                    // verifico che l'utente corrente sia un intestatario definitivo
                    utenteValido = utenteCorrenteIntestatarioDefinitivo || optMmgForzato;
                    // In this branch the definitive flag is already known to be false, so
                    // utenteValido equals the option alone: "true" keeps the sending doctor, and
                    // anything else falls back to the holder-based choice.
                    intestatarioCorrente = utenteValido ? medicoInviante : GetIntestatarioPerSostitutoNonIntestatario(titolareAssistito, millewin, idAssistitoMw);
                }
            }
            else if (intestatarioType == IntestatarioTypes.INTESTATARIO_CREDENZIALI_EFFETTIVO)
            {
                // Without a credential source code nothing is looked up, and the method returns
                // null after the debug message.
                if (string.IsNullOrEmpty(codiceFonteCredenziali))
                {
                    ManagerProxy.getInstance().DebugMessageManager.MsgDbg("Impossibile recuperare INTESTATARIO_CREDENZIALI in assenza del codice fonte", LogLevel.Error);
                }
                else
                {
                    // verifico la credenziali presenti...
                    Beans.Credenziali credenzialiUtenteCorrente;
                    System.Security.Cryptography.X509Certificates.X509Certificate2 certificate;

                    // recupero credenziali dell'utente per la funzione di invio NRE effettivo
                    credenzialiUtenteCorrente = EncryptedCredentialsWrapper.GetCredenziali(codiceFonteCredenziali, isPinRequired, medicoInviante.CodiceFiscale, millewin.User,
                                                                out certificate, "_uid", true);

                    // verifico la completezza delle credenziali
                    utenteCreditenzialiValide = IsCredenzialiComplete(credenzialiUtenteCorrente, isPinRequired);

                    // The sending doctor is kept when definitive or when the stored credentials
                    // are complete, with the PIN counting only if isPinRequired. Otherwise the
                    // holder-based fallback decides.
                    intestatarioCorrente = utenteCorrenteIntestatarioDefinitivo ? medicoInviante : utenteCreditenzialiValide ? medicoInviante : GetIntestatarioPerSostitutoNonIntestatario(titolareAssistito, millewin, idAssistitoMw);
                }
            }
            else if (intestatarioType == IntestatarioTypes.INTESTATARIO_CREDENZIALI_POTENZIALE)
            {
                // verifico se il medico corrente è un sostituto censito, oppure intestatario definitivo
                bool utenteCorrenteSostituitoCensitoAsl = medicoInviante.IsSostitutoCensitoAsl;
                // The sending doctor is kept when definitive or when registered with the ASL as a
                // substitute; otherwise the holder-based fallback decides.
                intestatarioCorrente = utenteCorrenteIntestatarioDefinitivo ? medicoInviante : utenteCorrenteSostituitoCensitoAsl ? medicoInviante : GetIntestatarioPerSostitutoNonIntestatario(titolareAssistito, millewin, idAssistitoMw);
            }
            else
            {
                ManagerProxy.getInstance().DebugMessageManager.MsgDbg("ATTENZIONE: tipo intestatario " + intestatarioType.ToString() + " non gestito.", LogLevel.Error);
            }

            // The result can be null for unhandled types, for a missing credential code and when
            // the fallback finds nobody.
            return intestatarioCorrente;
        }

        /// <summary>
        /// Resolves the intestatario from the patient's holder. A holder who is not a guest is
        /// returned. A guest holder is replaced by the reference doctor read from the patient's
        /// id_titolare_riferimento attribute. Without a holder id, an Associante current user gets
        /// the master holder from the options. Any other case returns null.
        /// </summary>
        private static Beans.User GetIntestatarioPerSostitutoNonIntestatario(Beans.User titolareAssistito, IMillewin millewin, string idAssistitoMw)
        {
            Beans.User intestatarioCorrente = null;
            Beans.User medicoTitolareRiferimentoPrincipaleOspite = null;

            // --------- se il medico è un sostituto MA non un intestatario potenziale recupero i dati di intestatario da titolare-riferimento_principale_ospite
            if (!string.IsNullOrEmpty(titolareAssistito.IdMw.IdEsa) && titolareAssistito.SonoOspite)
            {
                // Without a patient id, LeggiAttributo reads from whatever patient millewin
                // already has selected.
                if (!string.IsNullOrEmpty(idAssistitoMw))
                {
                    // serve a settare il paziente giusto
                    millewin.SelectSingleLight(new Beans.IdMwPatient(idAssistitoMw));
                }
                // non ho sostituti intestatari effettivi
                string idTitolareRiferimento = millewin.LeggiAttributo("id_titolare_riferimento");
                // The attribute value is turned into an id with GetIdMw and resolved to a full
                // User. This runs only for guest holders.
                medicoTitolareRiferimentoPrincipaleOspite = millewin.GetProfessionista(Beans.IdMwUser.GetIdMw(idTitolareRiferimento));
            }
            //----------

            // recupero nominativo da inserire come intestatario emulando il comportamento nativo di Millewin
            if (!string.IsNullOrEmpty(titolareAssistito.IdMw.IdEsa) && !titolareAssistito.SonoOspite)
            {
                // The holder is used only when it has a non-empty IdEsa and is not marked as a
                // guest.
                intestatarioCorrente = titolareAssistito;
            }
            else if (!string.IsNullOrEmpty(titolareAssistito.IdMw.IdEsa) && titolareAssistito.SonoOspite)
            {
                // For a guest holder the reference doctor fetched above is returned, and this may
                // be null if that lookup found nobody.
                intestatarioCorrente = medicoTitolareRiferimentoPrincipaleOspite;
            }
            else if (millewin.User.Tipo == TipoUtente.Associante)
            {
                // ad ogni sostituto in attesa di intestatario effettivo, assegna il titolare master
                Beans.IdMwUser userid_titolare_master = new Beans.IdMwUser(millewin.GetOpzione(TipoOpzione.GESTIONE_UTENTE, "userid_titolare_master"));
                // The master holder's user id comes from the GESTIONE_UTENTE option
                // "userid_titolare_master" and is resolved to a full User through
                // GetProfessionista.
                intestatarioCorrente = millewin.GetProfessionista(userid_titolare_master);
            }

            // Null is returned when the holder has no id and the current user is not an
            // Associante.
            return intestatarioCorrente;
        }

        /// <summary>
        /// Restituisce la descrizione relativa ad una struttura ASL a partire dal suo codice.
        /// </summary>
        /// <param name="codiceStruttura">Il codice della struttura</param>
        /// <returns>Una stringa contenente la descrizione relativa al codice</returns>
        public static string GetDescrizioneStrutturaDaCodiceStruttura(string codiceStruttura)
        {
            // Unknown codes, including null, which matches no case in a string switch, give an
            // empty string after a debug error.
            string toReturn = string.Empty;
            switch (codiceStruttura)
            {
                case "100102":
                    toReturn = "Distretto Alto Tevere Umbro";
                    break;
                case "100103":
                    toReturn = "Distretto Alto Chiascio";
                    break;
                case "100203":
                    toReturn = "Distretto di Perugia";
                    break;
                case "100204":
                    toReturn = "Distretto di Assisi";
                    break;
                case "100206":
                    toReturn = "Distretto Trasimeno";
                    break;
                case "100207":
                    toReturn = "Distretto Todi-Marsciano";
                    break;
                case "100301":
                    toReturn = "Distretto Valnerina";
                    break;
                case "100303":
                    toReturn = "Distretto di Foligno";
                    break;
                case "100304":
                    toReturn = "Distretto di Spoleto";
                    break;
                case "100410":
                    toReturn = "Distretto di Orvieto";
                    break;
                case "100411":
                    toReturn = "Distretto Narni-Amelia";
                    break;
                case "100412":
                    toReturn = "Distretto di Terni";
                    break;
                // The default branch only reports the unknown code. The caller still gets the
                // empty string set at the start.
                default:
                    ManagerProxy.getInstance().DebugMessageManager.MsgDbg("ATTENZIONE: codice struttura " + codiceStruttura + " non gestito.", LogLevel.Error);
                    break;
            }
            return toReturn;
        }

        /// <summary>
        /// Restituisce la stringa contenente il dizionario Json richiesto
        /// </summary>
        /// <param name="dictionaryName">Il tipo dizionario da ottenere</param>
        /// <returns>La stringa Json relativa al dizionario</returns>
        public static string GetFseDictionary(string dictionaryName)
        {
            // The file name is built from the dictionary name, so "typeCodes" reads
            // "..\FSE_2.0\fse_typeCodes.json" as resolved by XsltManager.getResource.
            return ManagerProxy.getInstance().XsltManager.getResource(@"..\FSE_2.0\fse_" + dictionaryName + ".json");
        }

        #region Helper Metodi Interni

        /// <summary>
        /// The JSON must be a flat object of string codes to string descriptions. The file is read
        /// and parsed again on every call, since no result is cached.
        /// </summary>
        private static Dictionary<string, string> GetFseCodeToDescriptionDictionary(string dictionaryName)
        {
            string jsonFileStr = GetFseDictionary(dictionaryName);
            Dictionary<string, string> resultDictionary = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonFileStr);
            return resultDictionary;
        }

        /// <summary>
        /// Deserializza la stringa Json restituita da <see cref="GetFseDictionary(string)"/> e restituisce
        /// il corrispondente dizionario invertito (con chiave descrizione)
        /// </summary>
        /// <param name="dictionaryName">Il tipo dizionario da ottenere</param>
        /// <returns>Il dizionario con chiave descrizione</returns>
        private static Dictionary<string, string> GetFseDescriptionToCodeDictionary(string dictionaryName)
        {
            string jsonFileStr = GetFseDictionary(dictionaryName);
            Dictionary<string, string> typeCodesCodeDictionary = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonFileStr);
            // Grouping by description before building the dictionary avoids a duplicate-key
            // exception when two codes share a description; the code that comes first in the file
            // wins. For example {"A":"X","B":"X"} becomes {"X":"A"}.
            var descriptionDictionary =
                    typeCodesCodeDictionary
                    .GroupBy(kvp => kvp.Value)
                    .ToDictionary(g => g.Key, g => g.First().Key);
            return descriptionDictionary;
        }
        #endregion

        #region Metodi Pubblici per Dizionari DTO

        /// <summary>
        /// Restituisce la descrizione corrispondente ad una tipologia di documento disponibile nel dizionario typeCodes
        /// </summary>
        /// <param name="code">Il codice del documento</param>
        /// <returns>Descrizione corrispondente al codice, null se il codice non è disponibile nelle keys nel Dizionario</returns>
        public static string GetTypeCodeValue(string code)
        {
            var dictName = "typeCodes";
            var fseDictionary = GetFseCodeToDescriptionDictionary(dictName);
            // TryGetValue gives null for an unknown code. A null code makes the Dictionary lookup
            // throw ArgumentNullException.
            return fseDictionary.TryGetValue(code, out string value) ? value : null;
        }

        /// <summary>
        /// Restituisce il codice corrispondente ad una tipologia di documento disponibile nel dizionario typeCodes invertito
        /// </summary>
        /// <param name="description">La descrizione del documento</param>
        /// <returns>Codice corrispondente alla descrizione, null se la descrizione non è disponibile tra le keys del Dizionario invertito</returns>
        public static string GetTypeCodeKey(string description)
        {
            var dictName = "typeCodes";
            var fseDictionary = GetFseDescriptionToCodeDictionary(dictName);
            // The lookup goes through the inverted dictionary, so for shared descriptions it
            // returns the first code listed in the file.
            return fseDictionary.TryGetValue(description, out string key) ? key : null;
        }

        /// <summary>
        /// Restituisce la descrizione corrispondente ad una tipologia di documento disponibile nel dizionario classCodes
        /// </summary>
        /// <param name="code">Il codice del documento</param>
        /// <returns>Descrizione corrispondente al codice, null se il codice non è disponibile nelle keys nel Dizionario</returns>
        public static string GetClassCodeValue(string code)
        {
            var dictName = "classCodes";
            var fseDictionary = GetFseCodeToDescriptionDictionary(dictName);
            return fseDictionary.TryGetValue(code, out string value) ? value : null;
        }

        /// <summary>
        /// Restituisce il codice corrispondente ad una tipologia di documento disponibile nel dizionario classCodes invertito
        /// </summary>
        /// <param name="description">La descrizione del documento</param>
        /// <returns>Codice corrispondente alla descrizione, null se la descrizione non è disponibile tra le keys del Dizionario invertito</returns>
        public static string GetClassCodeKey(string description)
        {
            var dictName = "classCodes";
            var fseDictionary = GetFseDescriptionToCodeDictionary(dictName);
            return fseDictionary.TryGetValue(description, out string key) ? key : null;
        }

        /// <summary>
        /// Restituisce la descrizione corrispondente ad una tipologia di documento disponibile nel dizionario practiceSettingCodes
        /// </summary>
        /// <param name="code">Il codice del documento</param>
        /// <returns>Descrizione corrispondente al codice, null se il codice non è disponibile nelle keys nel Dizionario</returns>
        public static string GetPracticeSettingValue(string code)
        {
            var dictName = "practiceSettingCodes";
            var fseDictionary = GetFseCodeToDescriptionDictionary(dictName);
            return fseDictionary.TryGetValue(code, out string value) ? value : null;
        }

        /// <summary>
        /// Restituisce il codice corrispondente ad una tipologia di documento disponibile nel dizionario practiceSettingCodes invertito
        /// </summary>
        /// <param name="description">La descrizione del documento</param>
        /// <returns>Codice corrispondente alla descrizione, null se la descrizione non è disponibile tra le keys del Dizionario invertito</returns>
        public static string GetPracticeSettingCodeKey(string description)
        {
            var dictName = "practiceSettingCodes";
            var fseDictionary = GetFseDescriptionToCodeDictionary(dictName);
            return fseDictionary.TryGetValue(description, out string key) ? key : null;
        }

        /// <summary>
        /// Restituisce la descrizione corrispondente ad una tipologia di documento disponibile nel dizionario activeTypeCodes
        /// </summary>
        /// <param name="code">Il codice del documento</param>
        /// <returns>Descrizione corrispondente al codice, null se il codice non è disponibile nelle keys nel Dizionario</returns>
        public static string GetActiveTypeCodeValue(string code)
        {
            var dictName = "activeTypeCodes";
            var fseDictionary = GetFseCodeToDescriptionDictionary(dictName);
            return fseDictionary.TryGetValue(code, out string value) ? value : null;
        }

        /// <summary>
        /// Restituisce il codice corrispondente ad una tipologia di documento disponibile nel dizionario activeTypeCodes invertito
        /// </summary>
        /// <param name="description">La descrizione del documento</param>
        /// <returns>Codice corrispondente alla descrizione, null se la descrizione non è disponibile tra le keys del Dizionario invertito</returns>
        public static string GetActiveTypeCodeKey(string description)
        {
            var dictName = "activeTypeCodes";
            var fseDictionary = GetFseDescriptionToCodeDictionary(dictName);
            return fseDictionary.TryGetValue(description, out string key) ? key : null;
        }


        /// <summary>
        /// Restituisce la descrizione corrispondente ad una tipologia di documento disponibile nel dizionario managedTypeCodes
        /// </summary>
        /// <param name="code">Il codice del documento</param>
        /// <returns>Descrizione corrispondente al codice, null se il codice non è disponibile nelle keys nel Dizionario</returns>
        public static string GetManagedTypeCodeValue(string code)
        {
            var dictName = "managedTypeCodes";
            var fseDictionary = GetFseCodeToDescriptionDictionary(dictName);
            return fseDictionary.TryGetValue(code, out string value) ? value : null;
        }

        /// <summary>
        /// Restituisce il codice corrispondente ad una tipologia di documento disponibile nel dizionario managedTypeCodes invertito
        /// </summary>
        /// <param name="description">La descrizione del documento</param>
        /// <returns>Codice corrispondente alla descrizione, null se la descrizione non è disponibile tra le keys del Dizionario invertito</returns>
        public static string GetManagedTypeCodeKey(string description)
        {
            var dictName = "managedTypeCodes";
            var fseDictionary = GetFseDescriptionToCodeDictionary(dictName);
            return fseDictionary.TryGetValue(description, out string key) ? key : null;
        }

        /// <summary>
        /// Loads the credentials and then adds proxy settings from the OPZIONI options. Only the
        /// exact value "no" for proxydisabled turns the proxy on; with any other value the proxy
        /// server, user and password stay as the wrapper returned them.
        /// </summary>
        public static Beans.Credenziali GetCredenzialsWithProxyByMillewin(string idCredenziali, string codiceFiscaleIntestatario, bool isPinRequired, IMillewin millewin)
        {
            Beans.Credenziali credenziali;
            System.Security.Cryptography.X509Certificates.X509Certificate2 certificate;
            credenziali = EncryptedCredentialsWrapper.GetCredenziali(idCredenziali, isPinRequired, codiceFiscaleIntestatario, millewin.User, out certificate, "_uid", true);
            // Here "no" means "not disabled", so a missing option leaves the proxy off.
            credenziali.ProxyEnabled = millewin.GetOpzione(TipoOpzione.OPZIONI, "OPZIONI\\proxydisabled") == "no";
            if (credenziali.ProxyEnabled)
            {
                credenziali.ProxyServer = millewin.GetOpzione(TipoOpzione.OPZIONI, "OPZIONI\\proxyserver");
                credenziali.ProxyUsername = millewin.GetOpzione(TipoOpzione.OPZIONI, "OPZIONI\\proxyusername");
                credenziali.ProxyPassword = millewin.GetOpzione(TipoOpzione.OPZIONI, "OPZIONI\\proxypassword");
            }
            return credenziali;
        }

        /// <summary>
        /// Reads a user option for this machine. It takes the machine identifier from the registry,
        /// maps it to a user id through the options table, and returns the first stored value of
        /// the lower-cased key for that user, or null when there is none.
        /// </summary>
        internal static string q(string chiave, DBConnectionParams _backEnd)
        {
            String risposta = String.Empty;
            string userid = String.Empty;
            // A missing registry key or value leaves userid empty or null. Both end up as an empty
            // string inside the quoted SQL below.
            using (var localKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Elvetia-Dedalus\\OPZIONI"))
            {
                if (localKey != null)
                { userid = localKey.GetValue("mcchn_idntfctr") as string; }
            }


            using (MilleDbStorage ms = new MilleDbStorage(_backEnd))
            {
                // Searches for the options row whose value is this machine identifier; single
                // quotes are doubled before concatenation.
                var res2 = ms.GetGenericUserOpzioni(" opzione = 'opzioni\\mcchn_idntfctr' and valore = '" + userid?.Replace("'", "''") + "'");
                // Only a single match replaces the id. With no match or several, the raw machine
                // identifier itself is used as the user id in the next query.
                if (res2.Count == 1)
                    userid = res2[0].userid;

                // Keys are stored in lower case, so "OPZIONI\proxyserver" is looked up as
                // "opzioni\proxyserver".
                chiave = chiave.ToLower();
                var res = ms.GetGenericUserOpzioni(" userid = '" + userid?.Replace("'", "''") + "' AND opzione = '" + chiave.Replace("'", "''") + "'");
                // When several rows match, the first one returned decides.
                risposta = res.FirstOrDefault()?.valore;
            }

            return risposta;
        }

        /// <summary>
        /// Returns a WebProxy built from the machine's user options, or null when the proxy is not
        /// enabled. Each option is read through q, which runs its own database queries.
        /// </summary>
        public static System.Net.WebProxy GetProxy(DBConnectionParams backEnd)
        {
            WebProxy proxyObj = null;

            // recupero delle informazioni di configurazione proxy
            bool proxyEnabled = "no".Equals(q("OPZIONI\\proxydisabled", backEnd));
            // Only the exact value "no" for proxydisabled enables the proxy, so a missing option
            // means no proxy.
            if (proxyEnabled)
            {
                // Proxy attivo
                string proxyAddress = q("OPZIONI\\proxyserver", backEnd);
                string proxyPassword = q("OPZIONI\\proxypassword", backEnd);
                string proxyUsername = q("OPZIONI\\proxyusername", backEnd);
                // The second argument makes local addresses bypass the proxy.
                proxyObj = new WebProxy(proxyAddress, true);
                // Custom credentials are used only when both user name and password are set;
                // otherwise the proxy authenticates with the current Windows user's default
                // credentials.
                if (!string.IsNullOrEmpty(proxyUsername) && !string.IsNullOrEmpty(proxyPassword))
                {
                    // setto le credenziali custom
                    proxyObj.Credentials = new NetworkCredential(proxyUsername, proxyPassword);
                }
                else
                {
                    // setto le credenziali di default
                    proxyObj.UseDefaultCredentials = true;
                }
            }
            return proxyObj;
        }

        /// <summary>
        /// Restituisce le credenziali (uid, pwd, pin) necessarie per un invio in Demat
        /// </summary>
        /// <param name="projectId">L'identificativo del progetto</param>
        /// <param name="fasciaC">True: Fascia C</param>
        /// <param name="codiceFiscaleIntestatario">Il codice fiscale dell'intestatario dell'invio</param>
        /// <param name="millewin">L'oggetto contenente le informazioni di Millewin</param>
        /// <returns>Credenziali (uid, pwd, pin)</returns>
        public static Credentials GetCredenzialiPerDemat(string projectId, bool fasciaC, string codiceFiscaleIntestatario, IMillewin millewin)
        {
            // Chooses the credential source with GetIdCredenzialiPerDemat. The source "BOLZANO",
            // compared case-insensitively, reads credentials from user options. Any other source
            // goes through the encrypted wrapper with the PIN required. The result is finally
            // narrowed to the Credentials for that source and fiscal code.
            Beans.Credenziali credenziali;
            string codiceFonteCredenziali = GetIdCredenzialiPerDemat(projectId, fasciaC);
            // Since GetIdCredenzialiPerDemat returns the project id unchanged for unlisted
            // projects, this branch is taken for project "BOLZANO" whatever fasciaC is.
            if (codiceFonteCredenziali.ToUpper().Equals("BOLZANO"))
            {
                credenziali = BOLZANO_GetCredenzialiPerDemat(millewin);
            }
            else
            {
                credenziali = GetCredenzialsWithProxyByMillewin(codiceFonteCredenziali, codiceFiscaleIntestatario, true, millewin);
            }

            // GetCredenzialiDemat receives the same source code and fiscal code used for the
            // lookup.
            Credentials credenzialIntestatario = credenziali.GetCredenzialiDemat(codiceFonteCredenziali, codiceFiscaleIntestatario);

            return credenzialIntestatario;
        }

        /// <summary>
        /// Questa funzione è ad uso esclusivo di Demat perchè serve a:
        /// 1. intercettare il progetto
        /// 2. intercettare il fatto che, conseguentemente, la ricetta sia di fascia C
        /// </summary>
        /// <param name="projectId">Identificativo del progetto</param>
        /// <param name="fasciaC">True: Fascia C</param>
        /// <returns>Identificativo per le credenziali di Demat</returns>
        public static string GetIdCredenzialiPerDemat(string projectId, bool fasciaC)
        {
            // MEF and SARDEGNA go to a shared source. PIEMONTE and UMBRIA go to that same source
            // only for fascia C, and otherwise to their own project id. Every other project uses
            // its own id. For example ("UMBRIA", true) gives the shared source and ("UMBRIA",
            // false) gives "UMBRIA".
            string codiceFonteCredenziali;
            if (projectId.Equals("MEF") || projectId.Equals("SARDEGNA"))
            {
                codiceFonteCredenziali = "sogei";
            }
            else
            {
                if (projectId.Equals("PIEMONTE") || projectId.Equals("UMBRIA"))
                {
                    codiceFonteCredenziali = fasciaC ? "sogei" : projectId;
                }
                else
                {
                    codiceFonteCredenziali = projectId;
                }
            }
            return codiceFonteCredenziali;
        }

        /// <summary>
        /// This is the reverse of the Demat rule. Fascia C uses the project id, while other
        /// prescriptions from MEF or VENETO use the shared source. For example ("VENETO", false)
        /// gives the shared source and ("VENETO", true) gives "VENETO".
        /// </summary>
        public static string GetIdCredenzialiPerNRx(string projectId, bool fasciaC)
        {
            string codiceFonteCredenziali;
            if (fasciaC)
            {
                codiceFonteCredenziali = projectId;
            }
            else
            {
                if (projectId.Equals("MEF") || projectId.Equals("VENETO"))
                {
                    codiceFonteCredenziali = "sogei";
                }
                else
                {
                    codiceFonteCredenziali = projectId;
                }
            }
            return codiceFonteCredenziali;
        }


        /// <summary>
        /// The holder is resolved only when its id has an IdEsa; otherwise null is passed on. The
        /// intestatario is chosen with the actual-credential rule, and its fiscal code selects the
        /// credentials returned here.
        /// </summary>
        public static Beans.Credenziali GetCredenziali(string projectId, Beans.User utenteCorrenteMw, Beans.IdMwUser idTitolareAssistitoMw, bool isPinRequired, IMillewin millewin)
        {
            Beans.User titolareAssistito = null;
            if (!string.IsNullOrEmpty(idTitolareAssistitoMw.IdEsa))
            {
                titolareAssistito = millewin.GetProfessionista(idTitolareAssistitoMw);
            }

            // GetIntestatarioCorrente already reads credentials internally for the
            // actual-credential check. The line below then reads them again for the chosen fiscal
            // code.
            string codiceFiscaleIntestatario = GetIntestatarioCorrente(IntestatarioTypes.INTESTATARIO_CREDENZIALI_EFFETTIVO, utenteCorrenteMw, titolareAssistito, projectId, millewin).CodiceFiscale;
            Beans.Credenziali credenziali;
            System.Security.Cryptography.X509Certificates.X509Certificate2 certificate;
            credenziali = EncryptedCredentialsWrapper.GetCredenziali(projectId, isPinRequired, codiceFiscaleIntestatario, millewin.User, out certificate, "_uid", true);

            return credenziali;
        }

        /// <summary>
        /// User name and password must both be non-empty. The PIN counts only when isPinRequired is
        /// true, so empty PIN with isPinRequired false still gives true.
        /// </summary>
        public static bool IsCredenzialiComplete(Beans.Credenziali credenziali, bool isPinRequired)
        {
            return  !string.IsNullOrEmpty(credenziali.Username) &&
                    !string.IsNullOrEmpty(credenziali.Password) &&
                    (!isPinRequired || !string.IsNullOrEmpty(credenziali.Pincode));
        }

        /// <summary>
        /// Builds credentials from user options: user name from "BOLZANO_uid_1", password joined
        /// from the numbered parts, empty PIN, and proxy settings as in
        /// GetCredenzialsWithProxyByMillewin.
        /// </summary>
        private static Beans.Credenziali BOLZANO_GetCredenzialiPerDemat(IMillewin millewin)
        {
            string pwd = "";
            // Parts "BOLZANO_pwd_1" to "BOLZANO_pwd_99" are appended in order until the first null
            // or empty one. For example "ab", "cd" and then an empty third part give "abcd".
            for (int i = 1; i < 100; i++)
            {
                string item = millewin.GetOpzione(TipoOpzione.GESTIONE_UTENTE, "BOLZANO_pwd_" + i);
                if (item == null || item.Length == 0)
                    break;
                pwd += item;
            }

            // The PIN is set to an empty string, so a completeness check that requires a PIN would
            // fail for these credentials.
            Beans.Credenziali toReturn = new Beans.Credenziali
            {
                Username = millewin.GetOpzione(TipoOpzione.GESTIONE_UTENTE, "BOLZANO_uid_1"),
                Password = pwd,
                Pincode = string.Empty,
            };

            // The same proxy rule as elsewhere in this class: only "no" for proxydisabled enables
            // it.
            toReturn.ProxyEnabled = millewin.GetOpzione(TipoOpzione.OPZIONI, "OPZIONI\\proxydisabled") == "no";
            if (toReturn.ProxyEnabled)
            {
                toReturn.ProxyServer = millewin.GetOpzione(TipoOpzione.OPZIONI, "OPZIONI\\proxyserver");
                toReturn.ProxyUsername = millewin.GetOpzione(TipoOpzione.OPZIONI, "OPZIONI\\proxyusername");
                toReturn.ProxyPassword = millewin.GetOpzione(TipoOpzione.OPZIONI, "OPZIONI\\proxypassword");
            }
            return toReturn;
        }

        /// <summary>
        /// Questa funzione serve, ad esempio, ad eliminare il pincode dalla ram nel caso in cui l'utente
        /// decida di annullare l'operazione.
        /// </summary>
        public static void RemoveTokenFromDictionary(string tokenName, string cfIntestatario)
        {
            // Removes the named token stored for that fiscal code from the token manager's
            // in-memory store.
            ManagerProxy.getInstance().TokenManager.RemoveToken(tokenName, cfIntestatario);
        }

        /// <summary>
        /// An easy way to retrieve the setup version number string.
        /// </summary>
        /// <returns></returns>
        public static string GetSetupVersion()
        {
            // Returns "Setup: <Setup_MW> - Patch: <Patch_MW>" from the versions registry key, for
            // example "Setup: S - Patch: P". A missing key, or any exception such as a missing
            // value, gives an empty string.
            if (setupVersion == string.Empty)
            {
                try
                {
                    RegistryKey rootKey = Registry.LocalMachine;
                    RegistryKey regKeyVersion = rootKey.OpenSubKey(@"SOFTWARE\Elvetia-Dedalus\VERSIONI", false);
                    // A missing key returns an empty string straight away, without reaching the
                    // catch block below.
                    if (regKeyVersion == null)
                        return "";
                    // If either value is missing, GetValue returns null and ToString throws. The
                    // empty catch swallows that, and the method returns an empty string.
                    string patchMw = regKeyVersion.GetValue("Patch_MW").ToString();
                    string setupMw = regKeyVersion.GetValue("Setup_MW").ToString();
                    return string.Format("Setup: {0} - Patch: {1}", setupMw, patchMw);
                }
                catch (Exception)
                {
                }
            }
            return "";
        }

        /// <summary>
        /// Procedura attiva solo per gli sviluppatori che lanci il debugger all'atto dell'avvio del DAO. L'impostazione avviene da regedit con valore "develop_auto_launch_debugger=yes".
        /// </summary>
        public static void LaunchDebugger()
        {
            // 1 - recupero la property dalle chiavi di registro settate dallo sviluppatore in mw_gate
            if ("yes".Equals(ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mw_gate", "develop_auto_launch_debugger")) && !System.Diagnostics.Debugger.IsAttached)
            {
                // 2 - attivo un nuovo processo di debug di visual studio
                System.Diagnostics.Debugger.Launch();
            }
        }

        /// <summary>
        /// Process the password of the addons registered
        /// </summary>
        /// <param name="addonId">string to match for the addon to add as user license</param>
        /// <param name="cfIntestatario">cf of the intestatario</param>
        /// <param name="activationCode">activationCode if available</param>
        public static void RegisterAddon(string addonId, string cfIntestatario, string activationCode)
        {
            // Leading zeros are trimmed from the addon id, so "0042" maps to the key ending
            // "ELEM_42".
            string keyToCheck = "Gestore_Invio_Ricezione\\JAMCLIENT\\ELEM_" + addonId.TrimStart('0');
            // The addon is enabled only when its key already has a tipo_trasmissione property, so
            // unknown addon ids are ignored quietly.
            if (ManagerProxy.getInstance().PropertiesManager.getResourceForNation(keyToCheck, "tipo_trasmissione") != null)
            {
                ManagerProxy.getInstance().PropertiesManager.setResourceForNation(keyToCheck, "Enable", "1");
                // A license is stored only for an activation code of at least 9 characters that is
                // not the placeholder "CODICE_UNICO_REGIONALE".
                if (!string.IsNullOrWhiteSpace(activationCode) && activationCode.Length >= 9
                    && !activationCode.Equals("CODICE_UNICO_REGIONALE"))
                {
                    // The license goes under the per-user key for the intestatario's fiscal code.
                    // It is the first 9 characters of the code, then the fiscal code, then the
                    // rest: "ABCDEFGHI123" with fiscal code "CF" becomes "ABCDEFGHICF123".
                    keyToCheck = keyToCheck + "\\Conn\\Users\\" + cfIntestatario;
                    // inserisco in posizione 10 il codice fiscale dell intestatario
                    ManagerProxy.getInstance().PropertiesManager.setResourceForNation(keyToCheck, "license_key", activationCode.Substring(0, 9) + cfIntestatario + activationCode.Substring(9));
                    // tenabled is set to "1" only together with a stored license key.
                    ManagerProxy.getInstance().PropertiesManager.setResourceForNation(keyToCheck, "tenabled", "1");
                }
            }
        }

        /// <summary>
        /// Mostra una textbox (con select element box superiore) per l'indirizzo email da selezionare dalla lista dei contatti presenti nel publ_impegnativa.
        /// </summary>
        /// <returns></returns>
        public static bool GetEmailAddress(string xmlPublImpegnativa, Silent silent, bool askToSave, out string selectedAddress, string defaultEmailAddress = "")
        {
            // 1 - recupero lista contatti
            List<Contact> contacts = ExtractContactsFromPublImpegnativa(xmlPublImpegnativa);
            // The patient is always the first contact that ExtractContactsFromPublImpegnativa
            // returns, with the role "assistito". That method throws ArgumentNullException on
            // empty XML before anything is shown.
            Contact assistito = contacts?.FirstOrDefault(c => c.role.Equals("assistito"));
            // With a name the prompt ends " relativa all'assistito <name>:"; without one it ends
            // with a bare ":".
            string assistitoFullName = !string.IsNullOrWhiteSpace(assistito?.fullName) ? " relativa all'assistito " + assistito?.fullName + ":" : ":";

            // 2 - valorizzo la funzione di visualizzazione
            return GetContactAddress("Selezionare l'indirizzo e-mail per l'invio della notifica" + assistitoFullName, "Inserire l'indirizzo e-mail per l'invio della notifica" + assistitoFullName,
                     "E-MAIL", "e-mail", xmlPublImpegnativa, silent, askToSave, out selectedAddress, "Invia e-mail", "Non inviare e-mail",
                     defaultEmailAddress, 250);
        }

        /// <summary>
        /// Mostra una textbox (con select element box superiore) per l'indirizzo sms da selezionare dalla lista dei contatti presenti nel publ_impegnativa.
        /// </summary>
        /// <returns></returns>
        public static bool GetSmsNumber(string xmlPublImpegnativa, Silent silent, bool askToSave, out string selectedAddress, string defaultSmsNumber = "")
        {
            // 1 - recupero lista contatti
            List<Contact> contacts = ExtractContactsFromPublImpegnativa(xmlPublImpegnativa);
            // The "telefono_cellulare" tag passed below becomes TELEFONO_CELLULARE after
            // upper-casing, which is the mobile-number key in each contact's address dictionary.
            Contact assistito = contacts?.FirstOrDefault(c => c.role.Equals("assistito"));
            string assistitoFullName = !string.IsNullOrWhiteSpace(assistito?.fullName) ? " relativa all'assistito " + assistito?.fullName + ":" : ":";

            // 2 - valorizzo la funzione di visualizzazione
            return GetContactAddress("Selezionare il numero di cellulare per l'invio dell'SMS" + assistitoFullName, "Inserire il numero di cellulare per l'invio dell'SMS" + assistitoFullName,
                "SMS", "telefono_cellulare", xmlPublImpegnativa, silent, askToSave, out selectedAddress, "Invia SMS", "Non inviare SMS",
                defaultSmsNumber, 250);
        }

        /// <summary>
        /// Mostra una textbox (con select element box superiore) per la selezione del contatto relativo all'indirizzo di tipo <paramref name="contactTypeTag">contactTypeTag</paramref> presenti nel publ_impegnativa.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="messageToUseIfNoValidAddress"></param>
        /// <param name="title"></param>
        /// <param name="contactTypeTag"></param>
        /// <param name="xmlPublImpegnativa"></param>
        /// <param name="silent"></param>
        /// <param name="askToSave"></param>
        /// <param name="selectedAddress"></param>
        /// <param name="buttonOkText"></param>
        /// <param name="buttonCancelText"></param>
        /// <param name="defaultAddress"></param>
        /// <param name="textBoxLength">Default value: 250 - To do not allow any text edit: 0 - To unlimit text edit size: -1</param>
        /// <returns></returns>
        public static bool GetContactAddress(string message, string messageToUseIfNoValidAddress, string title, string contactTypeTag, string xmlPublImpegnativa, Silent silent, 
            bool askToSave, out string selectedAddress, string buttonOkText = "Ok", string buttonCancelText = "Cancel", string defaultAddress = "", int textBoxLength = 250)
        {
            // 1 - from xml publ_impegnativa recupero la lista dei contatti
            List<Contact> contacts = ExtractContactsFromPublImpegnativa(xmlPublImpegnativa);
            // The tag is mapped to the enum by dropping hyphens and upper-casing, so "e-mail"
            // becomes EMAIL.
            Utility.Tools.ContactAddressType addressType;
            // The parse result is ignored. If the text matches no member, addressType keeps the
            // enum's default value and later dictionary lookups use that value.
            Enum.TryParse(contactTypeTag.Replace("-", "").ToUpper(), out addressType);
            int selectedIndex; string typedText;

            // 2 - mostro all'utente il form di selezione se necessario, oppure restituisco il valore in modalità silente
            var addressesInserted =  GetContactAddress(message, messageToUseIfNoValidAddress, title, addressType, contacts, silent, askToSave, out selectedIndex, out typedText, buttonOkText, buttonCancelText,
                                                defaultAddress, textBoxLength);

            // 3 - effettuo check in caso di selezione e restituisco l'indirizzo come parametro di output
            int maxIndexPlusAltroRecapito = contacts.Count - 1;
            // An index inside contacts selects that contact's stored address for the type. Any
            // other value, meaning -1 for none or contacts.Count for the custom entry, returns the
            // typed text. For example, with 3 contacts an index of 3 returns the typed text.
            selectedAddress = (0 <= selectedIndex && selectedIndex <= maxIndexPlusAltroRecapito ? contacts[selectedIndex].contactAddresses[addressType] : typedText);

            // 4 - ritorno TRUE in caso di successo, altrimenti FALSE
            return addressesInserted;
        }


        /// <summary>
        /// Filters the contacts that have a valid address of the given type and builds aligned
        /// display strings plus an "Altro recapito" custom entry. It then either picks a contact
        /// silently or shows a dialog until the choice is valid. Optionally it saves a typed
        /// address into the chosen contact's patient record. It returns whether a valid address was
        /// chosen.
        /// </summary>
        public static bool GetContactAddress(string message, string messageToUseIfNoValidAddress, string title, Utility.Tools.ContactAddressType addressType, List<Contact> contacts, Silent silent,
            bool askToSave, out int selectedIndex, out string typedText, string buttonOkText = "Ok", string buttonCancelText = "Cancel", string defaultAddress = "", int textBoxLength = 250)
        {
            // 0 pre-selects the first entry when there is no default address; -1 marks a default
            // address that has not yet been found in the list.
            var containsDefaultAddress = string.IsNullOrWhiteSpace(defaultAddress) ? 0 : -1;

            // 1 - estrapolo gli assistiti (ed eventualmente i tutori di riferimento) che hanno un recapito valido (di output)
            Contact assistito = contacts.FirstOrDefault(c => c.role.Equals("assistito") || c.role.Equals("paziente"));
            List<string> selectElements = new List<string>();
            // Keys are display strings and values are indexes into contacts. Two identical display
            // strings make Add throw ArgumentException.
            Dictionary<string, int> selectElementsValidIndexAddress = new Dictionary<string, int>();
            List<Contact> contactsFiltered = new List<Contact>();
            int maxLengthChoose = 0;
            int maxLengthUpdate = 0;

            // 4 - cerco i contatti con indirizzo utile alle proprie esigenze
            for (int i = 0; i < contacts.Count; i++)
            {
                string fullName = contacts[i].fullName?.Trim();
                string role = contacts[i].role?.Trim();
                string contactAddress = contacts[i].contactAddresses[addressType]?.Trim();
                bool isUnderagePatientContact = contacts[i].isUnderage;
                // Roles other than the patient are shown without underscores, so "care_giver"
                // appears as " (caregiver)". The patient appears as " (assistito minorenne)" when
                // underage, and otherwise with no suffix.
                string contactRole = !string.IsNullOrWhiteSpace(role) && !role.Equals("assistito") && !role.Equals("paziente") ? " (" + role.Replace("_", "") + ")" : (isUnderagePatientContact ? " (assistito minorenne)" : string.Empty);

                // A contact is offered when it has an address that passes IsValid for the type.
                // Parents, meaning the roles "padre" and "madre", are offered only when the
                // patient is underage.
                if (!string.IsNullOrWhiteSpace(contactAddress) && Utility.Tools.IsValid(contactAddress, addressType, out string messageError, out string htmlRichClass) &&
                    ((assistito.isUnderage ||
                        !new string[] { "padre", "madre" }.Contains(role)))) // caso 1: contatto con recapito valido; caso 2: genitori da escludere se l'assistito è maggiorenne
                {
                    // The display text reads "<name><role>:   <address>", and the value remembers
                    // where the contact sits in the full list.
                    selectElementsValidIndexAddress.Add(string.Concat(fullName, contactRole, ":   ", contactAddress), i); // mostro in select list il contatto + recapito scelto
                    contactsFiltered.Add(contacts[i]);
                    // The label width up to the colon is tracked so every entry can later be
                    // padded to the same column.
                    int size = (fullName + contactRole + ":").Length;
                    maxLengthChoose = size > maxLengthChoose ? size : maxLengthChoose;
                    // A matching default address pre-selects its own entry, whose position is the
                    // count minus one right after the Add.
                    if (!string.IsNullOrWhiteSpace(defaultAddress) && defaultAddress.Equals(contactAddress))
                        containsDefaultAddress = selectElementsValidIndexAddress.Count - 1;
                }

                // selectElements lists every contact, valid or not, in the original order, with
                // "[vuoto]" for an empty address. Its positions therefore match positions in
                // contacts, which the save step relies on.
                string namePlusAddress = !string.IsNullOrWhiteSpace(contactAddress) ? contactAddress : "[vuoto]";
                selectElements.Add(string.Concat(fullName, contactRole, ":   ", namePlusAddress));
                int sizeUpdate = (fullName + contactRole + ":").Length;
                maxLengthUpdate = sizeUpdate > maxLengthUpdate ? sizeUpdate : maxLengthUpdate;
            }

            // 5 - inserisco l'opzione per l'indirizzo custom
            selectElementsValidIndexAddress.Add(selectElementsValidIndexAddress.Count > 0 ? "Altro recapito: " : "", selectElementsValidIndexAddress.Count);
            int sizeChoose = ("Altro recapito:").Length;
            maxLengthChoose = sizeChoose > maxLengthChoose ? sizeChoose : maxLengthChoose;
            // A default address that matched no entry pre-selects the custom entry, so the typed
            // default shows in its text box. With no default, the 0 set earlier stays.
            containsDefaultAddress = containsDefaultAddress > -1 ? containsDefaultAddress : selectElementsValidIndexAddress.Count - 1;

            // 6 - formatto gli elementi della select in modo da allinearli
            selectElementsValidIndexAddress = selectElementsValidIndexAddress.ToDictionary(kv => kv.Key.Replace(":", ":".PadRight(maxLengthChoose - kv.Key.IndexOf(":"))), kv => kv.Value);
            // Each colon is replaced by a colon padded to reach the common width. Worked case:
            // width 20 and a label whose colon is at index 3 pad ":" to 17 characters, so the text
            // after it starts at column 20 on every line.
            selectElements = selectElements.Select(i => i.Replace(":", ":".PadRight(maxLengthUpdate - i.IndexOf(":")))).ToList();

            bool hasValidContactsForSilentExecution;
            bool validSelectedAddresses;

            // 7 - in caso di passaggio in modalità silente popolo automaticamente i parametri di output
            if (!silent.Equals(Silent.Always))
            {
                // With Always the choice is automatic. With IfNotAmbiguous it is automatic only
                // when exactly one contact is valid and that contact is the patient. With Never a
                // dialog is always shown.
                hasValidContactsForSilentExecution = silent.Equals(Silent.IfNotAmbiguous) && contactsFiltered.Count.Equals(1) &&
                    (contactsFiltered[0].role.Equals("assistito") || contactsFiltered[0].role.Equals("paziente"));
            }
            else hasValidContactsForSilentExecution = true; 

            if (hasValidContactsForSilentExecution)
            {
                // The patient's address is preferred. Without one the first caregiver, then tutor,
                // then father, then mother among the valid contacts is taken.
                var assistitoContact = contactsFiltered.FirstOrDefault(c => c.role.Equals("assistito") || c.role.Equals("paziente"));
                if (assistitoContact == null)
                {
                    // 7a - se non ci sono recapiti per l'assistito, recupero i recapiti nell'ordine: 1) caregiver; 2) tutore; 3) genitori
                    assistitoContact = contactsFiltered.FirstOrDefault(c => c.role.StartsWith("care_giver")) ??
                        contactsFiltered.FirstOrDefault(c => c.role.StartsWith("tutore") ) ??
                        contactsFiltered.FirstOrDefault(c => c.role.Equals("padre")) ??
                        contactsFiltered.FirstOrDefault(c => c.role.Equals("madre"));
                }
                Contact defaultContact = assistitoContact;
                validSelectedAddresses = defaultContact == null ? false : true;
                // The chosen contact is located in the unfiltered list by idMw, so selectedIndex
                // matches the index test in the outer overload. -1 means nothing valid was found.
                selectedIndex = validSelectedAddresses ? contacts.FindIndex(c => c.idMw.Equals(defaultContact.idMw)) : -1; // cerco indice nella lista originale dei contatti (anzichè quella filtrata)
                typedText = string.Empty;
            }
            else
            {
                // 8 - mostro il form con recapito di default preselezionato (se presente nella select list) e, in caso di mancanza di recapito valido, lo mostro come stringa custom inseribile nella textbox
                int lastIndex = selectElementsValidIndexAddress.Count - 1;
                int[] selectTextLength = new int[selectElementsValidIndexAddress.Count];
                selectTextLength[lastIndex] = textBoxLength;
                bool selectBoxAndTextBoxValidated = false; // ripropongo la finestra finché il recapito inserito non è valido
                bool controlFailed;

                do
                {
                    string message1 = selectElementsValidIndexAddress.Count > 1 ? message : messageToUseIfNoValidAddress;
                    // OK means a choice was made. Right after the call, a pick below lastIndex is
                    // turned through the dictionary value into an index into contacts, while the
                    // custom entry maps to selectElements.Count, which equals contacts.Count and
                    // so falls outside the outer overload's range.
                    validSelectedAddresses = TopMostMessageBox.Show(message1, title, selectElementsValidIndexAddress.Select(i => i.Key).ToArray(), selectTextLength, out int selectedIndexFromElementBox, out typedText, MessageBoxButtons.OKCancel,
                                        new string[] { buttonOkText, buttonCancelText }, containsDefaultAddress, defaultAddress) == DialogResult.OK;

                    // restuisco parametri di output per ogni caso
                    selectedIndex = (selectedIndexFromElementBox < lastIndex ? selectElementsValidIndexAddress.ElementAt(selectedIndexFromElementBox).Value : selectElements.Count);

                    // check indirizzo mail/sms vuoto o non valido (controllo solo l'ultimo textbox manuale)
                    controlFailed = (validSelectedAddresses && selectedIndexFromElementBox == lastIndex && textBoxLength > 0);
                    // Typed text is checked only when OK was pressed on the editable custom entry.
                    // Empty text warns and repeats the dialog. Invalid text shows the validator's
                    // message and repeats, with that text kept in the box. Anything else,
                    // including Cancel, ends the loop.
                    if (controlFailed && string.IsNullOrWhiteSpace(typedText))
                        TopMostMessageBox.Show("Inserire un recapito valido", "ATTENZIONE", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    else if (controlFailed && !Utility.Tools.IsValid(typedText, addressType, out string messageError, out string htmlRichClass))
                    {
                        TopMostMessageBox.Show(messageError, "ATTENZIONE", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        // se non va bene ripropongo il valore inserito
                        defaultAddress = typedText;
                        containsDefaultAddress = lastIndex;
                    }
                    else
                        selectBoxAndTextBoxValidated = true;

                    // The Cancel index is cleared only when the cancel button's text is "annulla",
                    // compared case-insensitively. With other button texts the mapped index is
                    // kept.
                    if (buttonCancelText.ToLower().Equals("annulla") && !validSelectedAddresses)
                    {
                        selectedIndex = -1;
                    }
                }
                while (!selectBoxAndTextBoxValidated);

                // 9 - verifico se devo fare l'update
                if (controlFailed & askToSave)
                {
                    // After the loop, controlFailed still true means OK was pressed on a custom
                    // address that passed validation, so that typed address is offered for saving.
                    // Only e-mail, mobile and phone can be saved.
                    if (!addressType.Equals(Utility.Tools.ContactAddressType.EMAIL) && !addressType.Equals(Utility.Tools.ContactAddressType.TELEFONO_CELLULARE) && !addressType.Equals(Utility.Tools.ContactAddressType.TELEFONO))
                        ManagerProxy.getInstance().DebugMessageManager.MsgDbg(string.Format("Non è consentito il salvataggio del contatto nel db: tipo recapito non gestito {0}", addressType), LogLevel.Warning);
                    else
                    {
                        bool updateContact = false;
                        bool updatedContact = false;
                        do
                        {
                            string message2 = "Desideri aggiornare in anagrafica uno dei seguenti recapiti, sovrascrivendolo con il nuovo valore inserito: " + typedText + "?";
                            // The buttons are swapped in meaning: OK reads "send without
                            // updating", and Cancel reads "update and send". So a Cancel result is
                            // what sets updateContact.
                            updateContact = TopMostMessageBox.Show(message2, title, selectElements.ToArray(), new int[selectElements.Count], out int selectedIndexFromElementBox, out string typedInnerTextForResult, MessageBoxButtons.OKCancel,
                                            new string[] { "Invia senza aggiornare il recapito in anagrafica", "Aggiorna il recapito in anagrafica e invia" }) == DialogResult.Cancel;
                            // Asking to update without picking a contact shows a hint, and the
                            // loop shows the list again.
                            if (updateContact && selectedIndexFromElementBox.Equals(-1))
                            {
                                TopMostMessageBox.Show("Selezionare il recapito da aggiornare", title);
                            }
                            else if (updateContact)
                            {
                                // The pick indexes contacts directly, because selectElements lists
                                // every contact in the original order.
                                string fullName = contacts[selectedIndexFromElementBox].fullName;
                                string role = contacts[selectedIndexFromElementBox].role;
                                string addressNameToUpdate = !string.IsNullOrWhiteSpace(contacts[selectedIndexFromElementBox].contactAddresses[addressType]) ? contacts[selectedIndexFromElementBox].contactAddresses[addressType] : "[vuoto]";
                                string colouredMessage2Entry1 = "\"" + addressType.ToString().Replace("_", " ") + "\"";
                                // Yes saves the address and ends the loop. No leaves
                                // updatedContact false, so the list is shown again while an update
                                // is still requested.
                                if (updatedContact = TopMostMessageBox.Show("Nell'anagrafica di " + fullName + " (" + role + "), il recapito " + colouredMessage2Entry1 + ": \n\n     " + addressNameToUpdate + " \n\nverrà aggiornato con il nuovo valore: \n\n     " + typedText + Environment.NewLine + Environment.NewLine + "Confermi?", "ATTENZIONE",
                                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                                {
                                    // Connection parameters come from the configured DSN; a
                                    // storage object on them stays open for the whole update.
                                    var paramsDb = GenericUtils.GetParamsFromMillePs_dsn(GenericUtils.MilleDbCnnString());
                                    using (new MilleDbStorage(paramsDb))
                                    {
                                        // Without a usable patient id nothing is saved. Because
                                        // the user already confirmed, updatedContact is true and
                                        // the loop still ends.
                                        string hexId = contacts[selectedIndexFromElementBox].idMw.HexToString();
                                        if (!string.IsNullOrWhiteSpace(hexId))
                                        {
                                            MilleBridge.Adapter.PazienteAdapter patient = new MilleBridge.Adapter.PazienteAdapter(paramsDb);
                                            Beans.IPaziente pz = patient.GetPatientFromId(hexId);

                                            // impostazione recapito...
                                            if (addressType.Equals(Utility.Tools.ContactAddressType.EMAIL)) pz.Email = typedText;
                                            else if (addressType.Equals(Utility.Tools.ContactAddressType.TELEFONO_CELLULARE)) pz.Cellulare = typedText;
                                            else if (addressType.Equals(Utility.Tools.ContactAddressType.TELEFONO)) pz.Telefono = typedText;
                                            else ManagerProxy.getInstance().DebugMessageManager.MsgDbg(string.Format("Contatto non salvato nel db: tipo contatto non gestito ({0})", addressType), LogLevel.Warning);
                                            // The patient record is stored with the new e-mail,
                                            // mobile or phone set just above.
                                            patient.StorePatient(pz, false, false);
                                        }
                                    }
                                }
                            }
                        } while (updateContact && !updatedContact);
                    }
                }
            }

            // The value reports whether a valid address was chosen. The address itself is returned
            // through selectedIndex and typedText.
            return validSelectedAddresses;
        }

        /// <summary>
        /// Parses the prescription XML into contacts. The patient comes first with role
        /// "assistito", followed by each reference person from Elenco_riferimenti with its
        /// tipo_riferimento role. Each contact holds e-mail, mobile and phone. Null or empty input
        /// throws ArgumentNullException, and malformed XML makes XDocument.Parse throw.
        /// </summary>
        public static List<Contact> ExtractContactsFromPublImpegnativa(string xmlPublImpegnativa)
        {
            var contacts = new List<Contact>();
            if (!string.IsNullOrEmpty(xmlPublImpegnativa))
            {
                XDocument doc = XDocument.Parse(xmlPublImpegnativa);
                if (doc != null)
                {
                    // The first PAZIENTE under any Elenco_pazienti is the patient. The patient
                    // entry is added even when none exists, with empty addresses.
                    var datiAssistito = doc.Descendants("Elenco_pazienti")?.Descendants("PAZIENTE")?.FirstOrDefault();

                    // 1 - recupero i dati dell assistito e li aggiungo alla lista
                    string dataNascita = datiAssistito?.Descendants("PERSONA")?.Descendants("NASCITA")?.Descendants("data_evento")?.FirstOrDefault()?.Value.Trim(); // data nascita assistito
                    // The tags read are "e-mail", "telefono_cellulare" and "numero_telefono". A
                    // missing tag gives an empty string, not null.
                    string emailAssistito = datiAssistito?.Descendants("PERSONA")?.Descendants("e-mail")?.FirstOrDefault()?.Value.Trim() ?? string.Empty;
                    string cellulareAssistito = datiAssistito?.Descendants("PERSONA")?.Descendants("telefono_cellulare")?.FirstOrDefault()?.Value.Trim() ?? string.Empty;
                    string telefonoAssistito = datiAssistito?.Descendants("PERSONA")?.Descendants("numero_telefono")?.FirstOrDefault()?.Value.Trim() ?? string.Empty;
                    // Each contact's dictionary holds exactly these three keys. A lookup with any
                    // other address type throws KeyNotFoundException.
                    var contactAddresses = new Dictionary<Utility.Tools.ContactAddressType, string>() { { Utility.Tools.ContactAddressType.EMAIL, emailAssistito }, { Utility.Tools.ContactAddressType.TELEFONO_CELLULARE, cellulareAssistito }, { Utility.Tools.ContactAddressType.TELEFONO, telefonoAssistito } };
                    // The name is the capitalized given name, a space and the upper-cased surname.
                    // The id comes from a child id_paziente_mw element or else from an attribute
                    // of that name. The patient counts as underage when a parsable birth date plus
                    // 18 years is after today, and an unparsable date counts as adult.
                    contacts.Add(new Contact()
                    {
                        fullName = MilleUtils.CapitalizeWords(datiAssistito?.Descendants("PERSONA")?.Descendants("nome_persona")?.FirstOrDefault()?.Value.Trim(), false) + " " + datiAssistito?.Descendants("PERSONA")?.Descendants("cognome")?.FirstOrDefault()?.Value?.Trim().ToUpper(),

                        // caso in cui nel publ_impegnativa è compilato il gruppo PAZIENTE/Elenco pazienti
                        idMw = datiAssistito?.Descendants("id_paziente_mw").FirstOrDefault()?.Value?.Trim() ?? datiAssistito?.Attribute("id_paziente_mw")?.Value?.Trim(),
                        role = "assistito",
                        contactAddresses = contactAddresses,
                        isUnderage = DateTime.TryParse(dataNascita, out DateTime dt) && dt.AddYears(18) > DateTime.Today
                    }
                   );

                    // 2 - recupero i dati dei riferimenti e li aggiungo alla lista
                    IEnumerable<XElement> datiRiferimenti = doc.Descendants("Elenco_riferimenti")?.Descendants("PAZIENTE");
                    // Reference people are collected from every Elenco_riferimenti element in the
                    // document.
                    if (datiRiferimenti.Any())
                    {
                        foreach (XElement element in datiRiferimenti)
                        {
                            // caso in cui nel publ_impegnativa è compilato il gruppo PAZIENTE/Elenco_riferimenti
                            var emailRif = element?.Descendants("PERSONA")?.Descendants("e-mail")?.FirstOrDefault()?.Value.Trim() ?? string.Empty;
                            var cellulareRif = element?.Descendants("PERSONA")?.Descendants("telefono_cellulare")?.FirstOrDefault()?.Value.Trim() ?? string.Empty;
                            var telefonoRif = element?.Descendants("PERSONA")?.Descendants("numero_telefono")?.FirstOrDefault()?.Value.Trim() ?? string.Empty;
                            var cAddresses = new Dictionary<Utility.Tools.ContactAddressType, string>() { { Utility.Tools.ContactAddressType.EMAIL, emailRif }, { Utility.Tools.ContactAddressType.TELEFONO_CELLULARE, cellulareRif }, { Utility.Tools.ContactAddressType.TELEFONO, telefonoRif } };
                            // Reference contacts are never marked underage, and their role comes
                            // straight from the tipo_riferimento attribute, so it may be null.
                            contacts.Add(new Contact()
                            {
                                fullName = MilleUtils.CapitalizeWords(element?.Descendants("PERSONA")?.Descendants("nome_persona")?.FirstOrDefault()?.Value?.Trim(), false) + " " + element?.Descendants("PERSONA")?.Descendants("cognome")?.FirstOrDefault()?.Value?.Trim()?.ToUpper(),
                                idMw = element?.Descendants("id_paziente_mw")?.FirstOrDefault()?.Value?.Trim(),
                                role = element?.Attribute("tipo_riferimento")?.Value?.Trim(),
                                contactAddresses = cAddresses,
                                isUnderage = false,
                            }
                            );
                        }
                    }
                }
            }
            else
            {
                // Raised for null and for empty input alike, before any parsing.
                throw new ArgumentNullException();
            }
            return contacts;
        }


        /// <summary>
        /// Keeps contacts with a valid mobile number or, failing that, a valid landline number.
        /// Parents are kept only when the patient is underage.
        /// </summary>
        public static List<Contact> GetValidPhoneContacts(List<Contact> contacts)
        {
            // Only the role "assistito" is looked for here, unlike the dialog code, which also
            // accepts "paziente".
            Contact assistito = contacts.FirstOrDefault(c => c.role.Equals("assistito"));
            List<Contact> selectElementsValidContact = new List<Contact>();
            foreach (Contact c in contacts)
            {
                // 1 - Recupero recapiti e tipo 
                string role = c.role?.Trim();
                string cellulareAssistito = c.contactAddresses[Utility.Tools.ContactAddressType.TELEFONO_CELLULARE];
                string telefonoAssistito = c.contactAddresses[Utility.Tools.ContactAddressType.TELEFONO];

                // 2 - cerco i contatti cellulari/telefono validi
                if (assistito.isUnderage || !new string[] { "padre", "madre" }.Contains(role)) // genitori da escludere se l'assistito è maggiorenne
                {
                    // A valid mobile number is enough; the landline is checked only when the
                    // mobile is missing or invalid, and a contact is added at most once.
                    if (!string.IsNullOrWhiteSpace(cellulareAssistito) && Utility.Tools.IsValid(cellulareAssistito, Utility.Tools.ContactAddressType.TELEFONO_CELLULARE, out string _, out string _))      // caso 1: Cellulare valido 
                    {
                        selectElementsValidContact.Add(c);
                    }
                    else if (!string.IsNullOrWhiteSpace(telefonoAssistito) && Utility.Tools.IsValid(telefonoAssistito, Utility.Tools.ContactAddressType.TELEFONO, out string _, out string _)) // caso 2: Telefono valido 
                    {
                        selectElementsValidContact.Add(c);
                    }
                }
            }
            return selectElementsValidContact;
        }


        /// <summary>
        /// Keeps contacts with a valid e-mail address, with the same rule about parents as
        /// GetValidPhoneContacts.
        /// </summary>
        public static List<Contact> GetValidEmailContacts(List<Contact> contacts)
        {
            Contact assistito = contacts.FirstOrDefault(c => c.role.Equals("assistito"));
            List<Contact> selectElementsValidContact = new List<Contact>();
            foreach (Contact c in contacts)
            {
                // 1 - Recupero recapiti e tipo 
                string role = c.role?.Trim();
                string emailAssistito = c.contactAddresses[Utility.Tools.ContactAddressType.EMAIL];

                // 2 - cerco i contatti email validi
                if (assistito.isUnderage || !new string[] { "padre", "madre" }.Contains(role)) // genitori da escludere se l'assistito è maggiorenne
                {
                    // The address must be non-blank and pass IsValid for EMAIL; the validator's
                    // message and class outputs are discarded.
                    if (!string.IsNullOrWhiteSpace(emailAssistito) && Utility.Tools.IsValid(emailAssistito, Utility.Tools.ContactAddressType.EMAIL, out string _, out string _))      // Email valida 
                    {
                        selectElementsValidContact.Add(c);
                    }
                }
            }
            return selectElementsValidContact;
        }

        /// <summary>
        /// Each wrapper dumps its input and its output to fixed file names around the core
        /// transform. Successive transforms, such as those in GetCdaVeneto, therefore write to the
        /// same two file names.
        /// </summary>
        public static XmlDocument XsltTransform(XmlDocument inputXdom, string xsltRelFileName)
        {
            // The input is dumped before the transform, so it remains available even if the
            // transform throws.
            ManagerProxy.getInstance().DebugLogManager.LogFile(inputXdom, "pds_xml_input.xml", true);
            XmlDocument outputXdom = Utility.Tools.XsltTransformCore(inputXdom, xsltRelFileName);
            ManagerProxy.getInstance().DebugLogManager.LogFile(outputXdom, "pds_xml_output.xml", true);
            return outputXdom;
        }

        public static XmlDocument XsltTransformWithEnableDocumentFunction(XmlDocument inputXdom, string xsltRelFileName)
        {
            ManagerProxy.getInstance().DebugLogManager.LogFile(inputXdom, "pds_xml_input.xml", true);
            XmlDocument outputXdom = Utility.Tools.XsltTransformWithEnableDocumentFunctionCore(inputXdom, xsltRelFileName);
            ManagerProxy.getInstance().DebugLogManager.LogFile(outputXdom, "pds_xml_output.xml", true);
            return outputXdom;
        }

        public static XmlDocument XsltTransformWithEnableDocumentFunction(XmlDocument inputXdom, XmlReader xslt)
        {
            ManagerProxy.getInstance().DebugLogManager.LogFile(inputXdom, "pds_xml_input.xml", true);
            XmlDocument outputXdom = Utility.Tools.XsltTransformWithEnableDocumentFunctionCore(inputXdom, xslt);
            ManagerProxy.getInstance().DebugLogManager.LogFile(outputXdom, "pds_xml_output.xml", true);
            return outputXdom;
        }

        /// <summary>
        /// The string overload passes enableDocumentFunction on to the core transform, which
        /// decides whether the stylesheet may use document().
        /// </summary>
        public static string XsltTransform(string xml, string xsltRelFileName, bool enableDocumentFunction = false)
        {
            ManagerProxy.getInstance().DebugLogManager.LogFile(xml, "pds_xml_input.xml", true);
            string outputXml = Utility.Tools.XsltTransformCore(xml, xsltRelFileName, enableDocumentFunction);
            ManagerProxy.getInstance().DebugLogManager.LogFile(outputXml, "pds_xml_output.xml", true);
            return outputXml;
        }

        /// <summary>
        /// The output is dumped as "pds_xml_output.html" so the rendered result can be opened in a
        /// browser.
        /// </summary>
        public static string XsltTransformToHtml(string xml, string xsltRelFileName, bool enableDocumentFunction = false)
        {
            ManagerProxy.getInstance().DebugLogManager.LogFile(xml, "pds_xml_input.xml", true);
            string outputXml = Utility.Tools.XsltTransformString(xml, xsltRelFileName);
            ManagerProxy.getInstance().DebugLogManager.LogFile(outputXml, "pds_xml_output.html", true);
            return outputXml;
        }

        /// <summary>
        /// Reads the global SYNC_Enabled property and passes it, together with the user id, to the
        /// storage's own IsSyncEnabled check.
        /// </summary>
        public static bool IsSyncEnabled(string userIdStr, DBConnectionParams dbParams)
        {
            using (MilleDbStorage MilleDb = new MilleDbStorage(dbParams))
            {
                bool syncEnabled;
                // The cast throws InvalidCastException if the property holds something other than
                // a string.
                string bSyncEnabled = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", "SYNC_Enabled");
                if (!bool.TryParse(bSyncEnabled, out syncEnabled))
                {
                    syncEnabled = false;
                }
                // bool.TryParse ignores case, so "true" and "True" enable sync. Anything else, or
                // a missing value, passes false.
                return MilleDb.IsSyncEnabled(userIdStr, syncEnabled);
            }
        }

        #endregion

        /// <summary>
        /// One person that a notice can be sent to, built by ExtractContactsFromPublImpegnativa and
        /// consumed by the contact dialogs and the validity filters.
        /// </summary>
        public class Contact
        {
            public string fullName;
            public string idMw;
            public string role;
            /// <summary>
            /// Keyed by address type. ExtractContactsFromPublImpegnativa fills EMAIL,
            /// TELEFONO_CELLULARE and TELEFONO, each possibly as an empty string.
            /// </summary>
            public Dictionary<Utility.Tools.ContactAddressType, string> contactAddresses;
            /// <summary>
            /// Set only for the patient entry, from the birth date. Reference people always get
            /// false.
            /// </summary>
            public bool isUnderage;
        }

        /// <summary>
        /// Only CDA makes GetMetadatiIHE parse the document for its code and id.
        /// </summary>
        public enum DocumentTypes
        {
            CDA = 0,
            XML_ANNULLAMENTO_DEMAT = 1,
            XML_ANNULLAMENTO_DPCM = 2,
        }

        /// <summary>
        /// GetIntestatarioCorrente resolves only INTESTATARIO_INVIO_FROM_PDS,
        /// INTESTATARIO_CREDENZIALI_EFFETTIVO and INTESTATARIO_CREDENZIALI_POTENZIALE. Every other
        /// value returns null with a debug message.
        /// </summary>
        public enum IntestatarioTypes
        {
            UNDEFINED = 0,
            INTESTATARIO_FIRMA = 1,
            INTESTATARIO_GATE = 2,
            INTESTATARIO_MEF = 3,
            INTESTATARIO_INVIO_FROM_PDS = 4,
            INTESTATARIO_CREDENZIALI_EFFETTIVO = 5,
            INTESTATARIO_CREDENZIALI_POTENZIALE = 6,
        }

        /// <summary>
        /// Controls the contact dialog: Never always shows it, Always picks automatically, and
        /// IfNotAmbiguous picks automatically only when the patient is the single valid contact.
        /// </summary>
        public enum Silent
        {
            Never = 0,
            Always = 1,
            IfNotAmbiguous = 2,
        }
    }
}
