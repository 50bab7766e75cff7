using System;
using System.IO;

namespace Eu.Teltaza.MilleCommons.Utility
{
    /// <summary>
    /// Names of the separate log files: service requests and responses, and project files.
    /// Request and response of the same call have the same timestamp in the name, so they
    /// sit next to each other in the folder.
    /// </summary>
    public static class LogCommon
    {
        public const string REQUEST_SUFFIX = "_REQUEST";
        public const string RESPONSE_SUFFIX = "_RESPONSE";

        private const string TIMESTAMP_FORMAT = "yyyyMMdd_HHmmss_fff";

        /// <summary>
        /// E.g. ("DEMAT_INVIA", ".xml") gives "20240131_101500_123_DEMAT_INVIA_REQUEST.xml".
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
        /// True if the name (without extension) ends with the request or response suffix.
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
        /// The file name prefixed with the project identifier ("MILLESSO" and "a.xml" give
        /// "MILLESSO_a.xml"); without a project the name stays as given.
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
