/*
 * Calls exports of the native rgregole.dll through P/Invoke and wraps some of them so the returned
 * ANSI char pointers become managed strings. The wrappers get a native session handle from the
 * nested Session class. Session calls init_gs once for each (regione, asl) pair, caches the
 * handle, and writes the installed program versions into opzioni_locali through db_sql_exec_s when
 * the handle is first stored. get_opzione_rgregole_s first probes the dll for its export and
 * returns the caller's initial value when the export is missing.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Collections.Concurrent;
using Elvetia.Millewin.Contract;
using DAO.Millewin;
using Utility;

namespace DAO_BASE
{
    public class RGRegole
    {
        /// <summary>
        /// These kernel32 imports are used only by EntryPointExists, which checks for an export
        /// without binding to it. FreeLibrary is exposed under the C# name UnloadLibrary.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "LoadLibrary", SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32", EntryPoint = "FreeLibrary", SetLastError = true)]
        private static extern void UnloadLibrary(IntPtr intPtr);

        [DllImport("kernel32", EntryPoint = "GetProcAddress", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern UIntPtr GetProcAddress(IntPtr hModule, string procName);

        /// <summary>
        /// Returns a session handle for a region and ASL. Session.Handle treats zero as failure and
        /// does not cache it.
        /// </summary>
        [DllImport("rgregole.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]// EP
        public static extern int init_gs(string regione, string asl);

        [DllImport("rgregole.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)] // EP
        public static extern int db_sql_exec_s(int pSessione, string sql);

        [DllImport("rgregole.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)] // EP
        public static unsafe extern sbyte* codice_esenzione_libretto_to_mw(string cod_ese_libretto, string codice_regione);

        [DllImport("rgregole.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)] // EP
        public static unsafe extern sbyte* codice_esenzione_mw_to_libretto(string cod_ese_mw, string icd9_mw, string codice_regione);

        [DllImport("rgregole.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)] // EP
        public static unsafe extern sbyte* codice_esenzione_mw_to_reg(string cod_ese_mw, string codice_regione, string asl_medico);


        /// <summary>
        /// This import sets no CharSet, so the default Ansi string marshaling applies, the same as
        /// the imports that state it.
        /// </summary>
        [DllImport("rgregole.dll", CallingConvention = CallingConvention.StdCall)] // EP
        public static unsafe extern sbyte* codice_esenzione_reg_to_mw_s(int pSessione, string cod_ese_reg, string codice_regione, string asl_medico, string errore);

        [DllImport("rgregole.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)] // EP
        public static unsafe extern sbyte* codice_esenzione_reg_to_mw(string cod_ese_reg, string codice_regione, string asl_medico, string error);


        [DllImport("rgregole.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)] // EP
        public static extern int get_in_giovani_s(IntPtr sessione, string sCode_, string codice_fiscale_);

        [DllImport("rgregole.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)] // EP
        public static extern int get_in_bl_s(IntPtr sessione, string sCode_, string codice_fiscale_);

        /// <summary>
        /// The import is bound under a private name so the public wrapper can keep the export's
        /// name. Calling it when the dll lacks the export would throw EntryPointNotFoundException,
        /// so the wrapper probes first.
        /// </summary>
        [DllImport("rgregole.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, EntryPoint = "get_opzione_rgregole_s")]
        private static unsafe extern sbyte* get_opzione_rgregole_s_dll(int sessionHandle, string key, string initialValue, string param_1, string param_2, string param_3);

        /// <summary>
        /// Loads the dll, looks up the export and frees the module reference again, so every probe
        /// pays for one load and free. The method returns true only for a non-zero procedure
        /// address.
        /// </summary>
        private static bool EntryPointExists(string procName)
        {
            var intPtr = LoadLibrary("rgregole.dll");
            var procPtr = GetProcAddress(intPtr, procName);
            UnloadLibrary(intPtr);
            return procPtr != UIntPtr.Zero;
        }
        /// <summary>
        /// This overload takes the same name as the native import and resolves the session handle
        /// from the region and ASL before calling it.
        /// </summary>
        public static unsafe string codice_esenzione_reg_to_mw_s(string cod_ese_reg, string codice_regione, string asl_medico, ref string errore)
        {
            string rv = string.Empty;
            sbyte* cod_ese_mw = codice_esenzione_reg_to_mw_s(Session.Handle(codice_regione, asl_medico), cod_ese_reg, codice_regione, asl_medico, errore);
            // new string(sbyte*) reads bytes up to the terminating zero. A null pointer gives null
            // rather than an empty string.
            rv = ((IntPtr)cod_ese_mw == IntPtr.Zero) ? null : new string(cod_ese_mw);
            return rv;
        }

        /// <summary>
        /// Returns initialValue unchanged when the export is missing. Otherwise the dll's answer
        /// replaces it, even when that answer is null. For example, with initialValue "1", a
        /// missing export gives "1", but a null pointer from the dll gives null.
        /// </summary>
        public static unsafe string get_opzione_rgregole_s(string key, string initialValue, string regione, string asl, string param_1, string param_2, string param_3)
        {
            string rv = initialValue;
            if (EntryPointExists("get_opzione_rgregole_s"))
            {
                sbyte* optVal = get_opzione_rgregole_s_dll(Session.Handle(regione, asl), key, initialValue, param_1, param_2, param_3);
                rv = ((IntPtr)optVal == IntPtr.Zero) ? null : new string(optVal);
            }
            return rv;
        }

        private static class Session
        {
            /// <summary>
            /// The cache is created lazily in Handle. Its tuple keys may hold nulls: region-level
            /// and nation-level lookups in RegistryPropertiesManager pass null for asl, or for both
            /// values, and each combination gets its own cached session.
            /// </summary>
            private static ConcurrentDictionary<(string regione, string asl), int> _handles;

            /// <summary>
            /// Doubles single quotes and maps null to an empty string so the value can sit inside a
            /// quoted SQL literal. For example, 1.0'b becomes 1.0''b.
            /// </summary>
            private static string EscapeSql(string value)
            {
                return (value ?? string.Empty).Replace("'", "''");
            }

            internal static int Handle(string regione, string asl)
            {
                _handles = _handles ?? new ConcurrentDictionary<(string regione, string asl), int>();
                // On a cache hit the stored handle is returned and init_gs is not called.
                if (!_handles.TryGetValue((regione, asl), out int handle))
                {
                    // When init_gs returns zero, nothing is cached and the zero left by the failed
                    // TryGetValue is returned, so the next call tries init_gs again.
                    int newHandle = RGRegole.init_gs(regione, asl);
                    if (newHandle != 0)
                    {
                        // If another thread stored a handle for the same pair first, GetOrAdd
                        // returns that handle instead of newHandle.
                        handle = _handles.GetOrAdd((regione, asl), newHandle);
                        // L'handle è nuovo: avvalora le opzioni locali con le versioni installate
                        bool isNewHandle = handle.Equals(newHandle);
                        // Only the thread whose handle was stored writes the version rows, so the
                        // rows are written once for each cached pair.
                        if (isNewHandle)
                        {
                            // Any failure here is swallowed, such as a missing file, a non-string
                            // property or a SQL error. The handle stays cached and is still
                            // returned, and the options are not retried for that pair.
                            try
                            {
                                var sqlSetLicenceOptions = string.Empty;
                                // The first two versions come from the file version resources of
                                // mw_gate.ocx and millewin.exe in the application path. The patch
                                // and setup versions come from nation-level properties.
                                string mwGatePath = Path.Combine(RegistryUtility.GetAppPath(), "mw_gate.ocx");
                                var millewinGateVer = FileVersionInfo.GetVersionInfo(mwGatePath).FileVersion;
                                var millewinVer = FileVersionInfo.GetVersionInfo(Path.Combine(RegistryUtility.GetAppPath(), "millewin.exe")).FileVersion;
                                var millewinPatchVer = ManagerProxy.getInstance().PropertiesManager.getResourceForNation("VERSIONI", "Patch_MW");
                                var millewinSetupVer = ManagerProxy.getInstance().PropertiesManager.getResourceForNation("VERSIONI", "Setup_MW");

                                // Each option is deleted before it is inserted, so a row is
                                // replaced instead of duplicated. All eight statements go to the
                                // dll as one newline-separated batch in a single call.
                                sqlSetLicenceOptions = "DELETE FROM opzioni_locali WHERE opzione = 'mw_gate_version';" + Environment.NewLine;
                                sqlSetLicenceOptions += $"INSERT INTO opzioni_locali (opzione, valore) VALUES ('mw_gate_version', '{EscapeSql(millewinGateVer)}');" + Environment.NewLine;

                                sqlSetLicenceOptions += "DELETE FROM opzioni_locali WHERE opzione = 'mw_version';" + Environment.NewLine;
                                sqlSetLicenceOptions += $"INSERT INTO opzioni_locali (opzione, valore) VALUES ('mw_version', '{EscapeSql(millewinVer)}');" + Environment.NewLine;

                                sqlSetLicenceOptions += "DELETE FROM opzioni_locali WHERE opzione = 'mw_patch_version';" + Environment.NewLine;
                                sqlSetLicenceOptions += $"INSERT INTO opzioni_locali (opzione, valore) VALUES ('mw_patch_version', '{EscapeSql((string)millewinPatchVer)}');" + Environment.NewLine;

                                sqlSetLicenceOptions += "DELETE FROM opzioni_locali WHERE opzione = 'mw_setup_version';" + Environment.NewLine;
                                sqlSetLicenceOptions += $"INSERT INTO opzioni_locali (opzione, valore) VALUES ('mw_setup_version', '{EscapeSql((string)millewinSetupVer)}');" + Environment.NewLine;

                                RGRegole.db_sql_exec_s(handle, sqlSetLicenceOptions);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
                // The result is zero when init_gs failed, and otherwise the cached handle.
                return handle;
            }
        }
    }
}
