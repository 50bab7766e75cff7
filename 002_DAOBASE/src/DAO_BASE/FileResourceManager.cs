/*
 * Reads resources as UTF-8 text files from the xslt folder under the application base directory
 * and returns an empty string when the file is missing. remove and add store nothing and return
 * true.
 */
using System;
using System.Text;
using Elvetia.Millewin.Contract;
using System.IO;

namespace DAO_BASE
{
    public class FileResourceManager : IResourceManager
    {
        public string getResource(string key)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.Combine("xslt", key));
            if (File.Exists(path))
                return File.ReadAllText(path,Encoding.UTF8);
            else
                return string.Empty;
        }

        public bool remove(string key)
        {
            return true;
        }

        public bool add(string key, string value, bool replace = false)
        {
            return true;
        }
    }
}
