using System;
using System.IO;
using System.Linq;
using Utility;

namespace BackEnd.Example
{
    static class JobsUtility
    {
        /// <summary>cf-cipher CF_PAZIENTE CF_MEDICO: encrypts the tax code with the doctor's one and decrypts it.</summary>
        [Job("cf-cipher")]
        static int CfCipher(string[] args)
        {
            string cifrato = Tools.Encipher(args[0], args[1]);
            Console.WriteLine("cifrato   = " + cifrato);
            Console.WriteLine("decifrato = " + Tools.Decipher(cifrato, args[1]));
            return 0;
        }

        /// <summary>cf-decode CODICE CF_MEDICO: the patient's tax code from the encrypted code (first digit = seventh character).</summary>
        [Job("cf-decode")]
        static int CfDecode(string[] args)
        {
            Console.WriteLine(Tools.decodeCfPaziente(args[0], args[1]));
            return 0;
        }

        /// <summary>contact TIPO VALORE: checks a contact (EMAIL, PEC, TELEFONO_CELLULARE, TELEFONO).</summary>
        [Job("contact")]
        static int Contact(string[] args)
        {
            var tipo = (Tools.ContactAddressType)Enum.Parse(typeof(Tools.ContactAddressType), args[0], true);
            bool valido = Tools.IsValid(args[1], tipo, out string errMsg, out string infoMsg);
            Console.WriteLine("valido = {0}\nerrore = {1}\ninfo   = {2}", valido, errMsg, infoMsg);
            return valido ? 0 : 1;
        }

        /// <summary>xslt FILE.xml FOGLIO.xsl: transforms the XML with the sheet (name in the program's XSLT folder, or path of a file).</summary>
        [Job("xslt")]
        static int Xslt(string[] args)
        {
            string foglio = File.Exists(args[1]) ? Path.GetFullPath(args[1]) : args[1];
            Console.WriteLine(Tools.XsltTransformCore(File.ReadAllText(args[0]), foglio));
            return 0;
        }

        /// <summary>xml-nodes FILE.xml: the XML nodes as a tree shows them (VisualNode), with their attributes.</summary>
        [Job("xml-nodes")]
        static int XmlNodes(string[] args)
        {
            foreach (VisualNode n in new XmlParser(File.ReadAllText(args[0])).GetVisualNodeList())
                Console.WriteLine(n + string.Concat(n.Attributes.Keys.Cast<string>().OrderBy(k => k).Select(k => $" {k}=\"{n.Attributes[k]}\"")));
            return 0;
        }

        /// <summary>registry-images [IMGDIR [IMGSCR1]]: writes (if given) and reads back the ImgDir and imgscr1 options in the registry.</summary>
        [Job("registry-images")]
        static int RegistryImages(string[] args)
        {
            string opzioni = @"SOFTWARE\Elvetia-Teltaza\OPZIONI";
            if (args.Length > 0) Tools.RegistrySet(Tools.HKLM(), opzioni, "ImgDir", args[0]);
            if (args.Length > 1) Tools.RegistrySet(Tools.HKLM(), opzioni, "imgscr1", args[1]);
            Console.WriteLine("ImgDir  = " + RegistryUtility.GetMainImagePathFromRegistry());
            Console.WriteLine("imgscr1 = " + string.Join(" | ", RegistryUtility.ImageAdditionalPaths()));
            return 0;
        }

        /// <summary>region [CODICE]: writes (if given) and reads back the REGIONE registry option, with the region name.</summary>
        [Job("region")]
        static int Region(string[] args)
        {
            if (args.Length > 0) Tools.RegistrySet(Tools.HKLM(), Tools.RegistryElvetiaKey() + "OPZIONI", "REGIONE", args[0]);
            string codice = Tools.GetRegionCodeFromRegistry();
            Console.WriteLine("REGIONE = {0} ({1})", codice, Tools.GetRegionNameFromRegionCode(codice));
            return 0;
        }

        /// <summary>deflate FILE: compresses the file (deflate), decompresses it and compares with the original.</summary>
        [Job("deflate")]
        static int Deflate(string[] args)
        {
            byte[] dati = File.ReadAllBytes(args[0]);
            byte[] compressi = Tools.DeflateData(dati);
            byte[] decompressi = Tools.DecompressData(compressi);
            Console.WriteLine("byte: {0} -> compressi {1} -> decompressi {2}; uguali = {3}", dati.Length, compressi.Length, decompressi.Length, dati.SequenceEqual(decompressi));
            return 0;
        }
    }
}
