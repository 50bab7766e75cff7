using System;
using System.IO;

namespace Eu.Teltaza.MilleCommons.Utility
{
    /// <summary>
    /// Nomi dei file di log scritti a parte: richieste e risposte dei servizi e file di progetto.
    /// Richiesta e risposta di una stessa chiamata hanno lo stesso istante nel nome, così si
    /// ritrovano vicine nella cartella.
    /// </summary>
    public static class LogCommon
    {
        public const string REQUEST_SUFFIX = "_REQUEST";
        public const string RESPONSE_SUFFIX = "_RESPONSE";

        private const string TIMESTAMP_FORMAT = "yyyyMMdd_HHmmss_fff";

        /// <summary>
        /// Es. ("DEMAT_INVIA", ".xml") dà "20240131_101500_123_DEMAT_INVIA_REQUEST.xml".
        /// </summary>
        public static string GetRequestFilename(string service, string fileExt)
        {
            return GetServiceFilename(service, REQUEST_SUFFIX, fileExt);
        }

        public static string GetResponseFilename(string service, string fileExt)
        {
            return GetServiceFilename(service, RESPONSE_SUFFIX, fileExt);
        }

        /// <summary>
        /// Vero se il nome (senza estensione) termina con il suffisso di richiesta o di risposta.
        /// </summary>
        public static bool IsRequestOrResponseFilename(string relFileName)
        {
            if (string.IsNullOrEmpty(relFileName))
                return false;

            string name = Path.GetFileNameWithoutExtension(relFileName);
            return name.EndsWith(REQUEST_SUFFIX, StringComparison.OrdinalIgnoreCase)
                || name.EndsWith(RESPONSE_SUFFIX, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Il nome del file preceduto dall'identificativo del progetto ("MILLESSO" e "a.xml" danno
        /// "MILLESSO_a.xml"); senza progetto il nome resta quello dato.
        /// </summary>
        public static string GetProjectFilename(string projectId, string relFileName)
        {
            return string.IsNullOrEmpty(projectId) ? relFileName : projectId + "_" + relFileName;
        }

        private static string GetServiceFilename(string service, string suffix, string fileExt)
        {
            string ext = string.IsNullOrEmpty(fileExt) ? ".xml" : (fileExt.StartsWith(".") ? fileExt : "." + fileExt);
            return DateTime.Now.ToString(TIMESTAMP_FORMAT) + "_" + service + suffix + ext;
        }
    }
}
