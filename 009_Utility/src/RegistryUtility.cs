/*
 * Reads folder locations from the Windows registry under HKEY_LOCAL_MACHINE: an application folder
 * from an App Paths entry, and image folders from an options key. GetRegKeyOpzioni opens that
 * options key with write access, creating it first when absent, and both image methods read their
 * values through it. Each method rethrows any exception raised during its registry work.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;

namespace Utility
{
    public class RegistryUtility
    {
        /// <summary>
        /// Returns the folder from the "Path" value, or null when the key, the value or its text is
        /// missing, or when the folder does not exist on disk.
        /// </summary>
        public static string GetAppPath()
        {
            string ret = null;
            try
            {
                RegistryKey rk = Registry.LocalMachine;
                // The key is opened read-only, since it is only read.
                RegistryKey sd = rk.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\MILLEWIN.EXE", false);
                if (sd != null)
                {
                    var v = sd.GetValue("Path");
                    if (v != null)
                    {
                        var s = v.ToString();
                        if (!String.IsNullOrEmpty(s))
                        {
                            // Only the text before the first semicolon is kept, e.g.
                            // "C:\App;C:\Lib" gives "C:\App".
                            if (s.Contains(";"))
                            {
                                ret = s.Substring(0, s.IndexOf(";"));
                            }
                            else
                                ret = s;
                        }
                    }
                }
                // A folder named in the registry but absent on disk is reported as null, the same
                // as a missing value.
                if (!String.IsNullOrEmpty(ret))
                {
                    if (!Directory.Exists(ret))
                        ret = null;
                }

            }
            catch (Exception ex)
            {
                throw ex;
            }
            return ret;
        }

        /// <summary>
        /// Write access to HKEY_LOCAL_MACHINE needs elevated rights, so opening or creating the key
        /// can throw; the returned key is not disposed here.
        /// </summary>
        public static RegistryKey GetRegKeyOpzioni()
        {
            try
            {
                RegistryKey rk = Registry.LocalMachine;
                RegistryKey sd = rk.OpenSubKey(@"SOFTWARE\Elvetia-Teltaza\OPZIONI", true);
                if (sd == null)
                {
                    // The key is reopened after creation so that the caller gets a writable
                    // handle; the key returned by CreateSubKey is discarded.
                    rk.CreateSubKey(@"SOFTWARE\Elvetia-Teltaza\OPZIONI");
                    sd = rk.OpenSubKey(@"SOFTWARE\Elvetia-Teltaza\OPZIONI", true);
                }
                return sd;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Percorso della directory immagini. Se non presente in registry
        /// ritorna ""
        /// </summary>
        public static string GetMainImagePathFromRegistry()
        {
            string pathImmagini = "";
            try
            {
                var rks = GetRegKeyOpzioni();
                var imgdir = rks.GetValue("ImgDir");
                // A missing "ImgDir" value leaves the default "".
                if (imgdir != null)
                    pathImmagini = imgdir.ToString();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return pathImmagini;
        }

        /// <summary>
        /// Lista degli eventuali percorsi aggiuntivi per le immagini
        /// </summary>
        public static List<string> ImageAdditionalPaths()
        {
            List<string> imgAddPaths = new List<string>();
            try
            {
                var rks = GetRegKeyOpzioni();
                var additionalPathsReg = rks.GetValue("imgscr1");
                if (additionalPathsReg != null)
                {
                    var s = additionalPathsReg.ToString();
                    if (!string.IsNullOrWhiteSpace(s))
                    {
                        // Each semicolon-separated piece is upper-cased and added; e.g. "a;;b;"
                        // yields "A", "", "B", because empty pieces between separators are kept
                        // but a trailing empty piece fails the length check.
                        while (s.Contains(";"))
                        {
                            var p = s.Substring(0, s.IndexOf(";"));
                            imgAddPaths.Add(p.ToUpperInvariant());
                            s = s.Substring(s.IndexOf(";") + 1);
                        }
                        if (s.Length > 0)
                            imgAddPaths.Add(s.ToUpperInvariant());
                    }

                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return imgAddPaths;
        }

    }
}
