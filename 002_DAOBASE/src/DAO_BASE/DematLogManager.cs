/*
 * Static shortcuts that forward request and response logging to the debug log manager held by the
 * proxy singleton, turning the unique-filename flag into the overwrite flag.
 */
using DAO.Millewin;
using Elvetia.Millewin.Contract;
using System;

namespace DAO_BASE
{
    public static class DematLogManager
    {
        [Obsolete("Funzione provvisoria -> salva solo lato millewin! Implementare log4net per salvataggio anche su milleLight", false)]
        public static void LogRequest(string logString, string project, string service, bool bGetUniqueFilename, string fileExt = ".xml")
        {
            // bGetUniqueFilename true gives preserve mode; false gives overwrite mode.
            DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogRequest(logString, project, service, fileExt, !bGetUniqueFilename);
        }

        [Obsolete("Funzione provvisoria -> salva solo lato millewin! Implementare log4net per salvataggio anche su milleLight", false)]
        public static void LogResponse(string logString, string project, string service, bool bGetUniqueFilename, string fileExt = ".xml")
        {
            DAO.Millewin.ManagerProxy.getInstance().DebugLogManager.LogResponse(logString, project, service, fileExt, !bGetUniqueFilename);
        }
    }
}
