/*
 * Shows debug and warning message boxes, reads the debug switches and debug level from the
 * national properties, and lets a user pick a file whose text is returned in place of a service
 * exchange. The public MsgDbg overloads format a message and filter it by the configured level.
 * The private MsgDbg then shows it only when the general "debug" switch is yes.
 * ShowWarningAndAskConfirmationToExit and GetForcedExchangeFile change their behaviour according
 * to the mw_gate develop setting and the per-project forced settings. Settings are read again on
 * every call.
 */
using System;
using System.Windows.Forms;
using System.Data.OleDb;
using System.IO;
using Elvetia.Millewin.Contract;
using Eu.Teltaza.MilleCommons.Utility;
using Eu.Teltaza.MilleCommons.Beans;
using DAO.Millewin;

namespace DAO_BASE
{
    public class DebugMessageManager : IDebugMessageManager
    {
        /// <summary>
        /// The message is kept only if its level is at or above the configured level, compared by
        /// LogLevel's numeric values. Levels below ERROR get the Information icon, and ERROR and
        /// above get Hand. Display still depends on the private MsgDbg check.
        /// </summary>
        public void MsgDbg(string functionName, string message, LogLevel logLevel)
        {
            try
            {
                if (logLevel >= GetMillewinDebugLevel())
                {
                    MessageBoxIcon messageBoxIcon = (logLevel < LogLevel.ERROR) ? MessageBoxIcon.Information : MessageBoxIcon.Hand;
                    MsgDbg("Tipo messaggio:  " + logLevel.ToString() + 
                        "\r\n\r\nApplicazione:      PDS" + 
                        "\r\nFunzione:             " + functionName + "\r\n\r\n\r\n" + 
                        "MESSAGGIO: \r\n" + message + "\r\n\r\n\r\n", 
                        messageBoxIcon);
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Builds a label from the source file name without extension, the function name and the
        /// line number. For example, "C:\src\Foo.cs", "Run" and 42 give "Foo.Run() (riga 42)". With
        /// all the defaults the label is ".() (riga 0)".
        /// </summary>
        public void MsgDbg(string message, LogLevel logLevel, string functionName = "", string sourceFilePath = "", int sourceLineNumber = 0)
        {
            try
            {
                string filename = System.IO.Path.GetFileNameWithoutExtension(sourceFilePath);
                MsgDbg(filename + "." + functionName + "() (riga " + sourceLineNumber + ")", 
                    message, 
                    logLevel);
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Returns true when the caller should stop, and false only when a developer machine
        /// answers Yes to continuing. A debug message always replaces the title, and an empty title
        /// or body gets a default. An exception before the dialog leaves true.
        /// </summary>
        public bool ShowWarningAndAskConfirmationToExit(string messageHeader, string messageBody, string title, bool isDebugMessage)
        {
            bool retValue = true;
            try
            {
                if (isDebugMessage)
                {
                    title = "PDS DEVELOP SYSTEM";
                }

                if (string.IsNullOrEmpty(title))
                {
                    title = "ATTENZIONE!";
                }
                if (string.IsNullOrEmpty(messageBody))
                {
                    messageBody = "Impossibile proseguire l'operazione";
                }

                // On a non-develop machine only messageHeader is shown, never the body. Debug
                // messages go through MsgDbg at ERROR, so they appear only if the debug level and
                // switch allow it.
                if (!IsGateDeveloping())
                {
                    // Lato client: Solo messaggio di errore e rollback
                    if (!isDebugMessage)
                    {
                        // Compatibilità 
                        TopMostMessageBox.Show(messageHeader, title);
                    }
                    else
                    {
                        // Nuova gestione
                        MsgDbg(messageHeader, LogLevel.ERROR);
                    }
                    retValue = true;
                }
                else
                {
                    // Lato sistemista: Messaggio di errore + chiedi se proseguire
                    messageHeader += "\r\n\r\n" + messageBody +
                        "\r\n\r\n                                   ------------------------------" + 
                        "\r\n\r\n                                      MACCHINA DI SVILUPPO" + 
                        "\r\n  (HKLM/SOFTWARE/Elvetia-Teltaza/mw_gate/develop = yes)" + 
                        "\r\n\r\n          PROSEGUIRE UGUALMENTE L''OPERAZIONE PER DEBUG?   ";

                    // Yes means "continue anyway", so the result is false ("do not exit"). No or
                    // closing the box gives true.
                    DialogResult userSelection = TopMostMessageBox.Show(messageHeader, title, MessageBoxButtons.YesNo);
                    if (userSelection == DialogResult.Yes)
                    {
                        retValue = false;
                    }
                    else
                    {
                        retValue = true;
                    }
                }
            }
            catch (Exception)
            { }

            return retValue;
        }

        /// <summary>
        /// Returns the selected file's text. It returns null when the setting projectId +
        /// "_forced_" + "request" or "response" (for example "P1_forced_response") is not yes, when
        /// the dialog is cancelled, or when reading fails. A read failure also sends an ERROR debug
        /// message. filterIndex preselects one of the three filters, with JSON first.
        /// </summary>
        public string GetForcedExchangeFile(string projectId, string servizio, bool getResponseType = true, int filterIndex = 2) // filterIndex (1-based): JSON<1> -> XML<2> -> ANY<3>
        {
            string retValue = string.Empty;
            string xmlContents = null;
            string forcedType = getResponseType ? "response" : "request";
            string forcedWord = getResponseType ? "risposta" : "invio";

            try
            {
                string isGetForcedMwGateKeyValue = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mw_gate", projectId + "_forced_" + forcedType);
                if (!string.IsNullOrEmpty(isGetForcedMwGateKeyValue) && isGetForcedMwGateKeyValue.ToLower().Equals("yes"))
                {
                    // I nuovi servizi "chiamati" da Millewin devono essere espressi in JSON e non più in XML; manteniamo la possibilità di restituire XML
                    retValue = DialogOpen("Seleziona xml_" + forcedType + " per simulare " + forcedWord + " del servizio " + servizio, "JSON files (*.json)|*.json|XML files (*.xml)|*.xml|All files (*.*)|*.*", filterIndex);
                    // An empty path means the dialog was cancelled or threw.
                    if (!string.IsNullOrEmpty(retValue))
                    {
                        xmlContents = File.ReadAllText(retValue);
                    }
                }
            }
            catch (Exception ex)
            {
                MsgDbg("eccezione nella forced " + forcedType + ": " + ex.Message, LogLevel.ERROR);
            }
            return xmlContents;
        }

        /// <summary>
        /// Reads "debug" from the section with an empty name. Only "yes" in any case counts; a
        /// missing value or an error gives false.
        /// </summary>
        public bool IsMwDebugging()
        {
            try
            {
                string isDebugging = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", "debug");
                if (!string.IsNullOrEmpty(isDebugging) && isDebugging.ToLower().Equals("yes"))
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Runs the same check against mw_gate "debug". DebugLogManager uses it to decide on
        /// request and response files.
        /// </summary>
        public bool IsGateDebugging()
        {
            try
            {
                string isDebugging = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mw_gate", "debug");
                if (!string.IsNullOrEmpty(isDebugging) && isDebugging.ToLower().Equals("yes"))
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Runs the same check against mw_gate "develop". It switches
        /// ShowWarningAndAskConfirmationToExit to the Yes/No prompt.
        /// </summary>
        public bool IsGateDeveloping()
        {
            try
            {
                string isDeveloping = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mw_gate", "develop");
                if (!string.IsNullOrEmpty(isDeveloping) && isDeveloping.ToLower().Equals("yes"))
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
        public bool IsGateLogging()
        {
            try
            {
                string isLoggable = (string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForNation("mw_gate", "log");
                if (!string.IsNullOrEmpty(isLoggable) && isLoggable.ToLower().Equals("yes"))
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #region Private functions

        /// <summary>
        /// Final gate for every formatted message: it is shown only when the general debug switch
        /// is yes, in a topmost box whose title includes the setup version.
        /// </summary>
        private void MsgDbg(string message, System.Windows.Forms.MessageBoxIcon messageBoxIcon)
        {
            try
            {
                if (IsMwDebugging())
                {
                    TopMostMessageBox.Show(message, ("PDS DEBUG SYSTEM" + " - " + DaoTools.GetSetupVersion()), MessageBoxButtons.OK, messageBoxIcon);
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Upper-cases the debug_level setting. A missing value (null) or a failed lookup keeps the
        /// fallback "ERR".
        /// </summary>
        private string GetMillewinDebugLevelString()
        {
            string debugLevel = "ERR";
            try
            {
                debugLevel = ((string)DAO.Millewin.ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", "debug_level"))?.ToUpper() ?? debugLevel;
            }
            catch (Exception)
            { }

            return debugLevel;
        }

        /// <summary>
        /// Enum.Parse is case-sensitive here and receives the upper-cased text. Any text that is
        /// not a LogLevel member name throws and leaves ERROR, and an empty setting also leaves
        /// ERROR.
        /// </summary>
        private LogLevel GetMillewinDebugLevel()
        {
            LogLevel logLevel = LogLevel.ERROR;
            try
            {
                string debugLevel = GetMillewinDebugLevelString();
                if (!string.IsNullOrEmpty(debugLevel))
                    logLevel = (LogLevel)Enum.Parse(typeof(LogLevel), debugLevel);
            }
            catch (Exception)
            { }

            return logLevel;
        }

        /// <summary>
        /// OpenFileDialog needs a single-threaded apartment, so the dialog runs on a new STA
        /// thread. The caller blocks on Join until the dialog closes, which makes reading the
        /// captured retValue afterwards safe from a race. An empty filter falls back to all files,
        /// and errors return an empty string.
        /// </summary>
        private string DialogOpen(string title, string filter, int filterIndex = 2)
        {
            string retValue = string.Empty;
            System.Threading.Thread openFileDialogThread = new System.Threading.Thread(() =>
            {
                try
                {
                    OpenFileDialog ofd = new OpenFileDialog();
                    ofd.Title = title;
                    if (!string.IsNullOrEmpty(filter))
                    {
                        ofd.Filter = filter;
                    }
                    else
                    {
                        ofd.Filter = "All files (*.*)|*.*";
                    }
                    ofd.FilterIndex = filterIndex;
                    ofd.RestoreDirectory = true;

                    if (ofd.ShowDialog() == DialogResult.OK)
                    {
                        retValue = ofd.FileName;
                    }
                }
                catch (Exception)
                {
                    retValue = string.Empty;
                }
            });

            openFileDialogThread.SetApartmentState(System.Threading.ApartmentState.STA);
            openFileDialogThread.Start();
            openFileDialogThread.Join(); //wait for the thread to join - means open file dialog is closed

            return retValue;
        }

        #endregion
    }

}
