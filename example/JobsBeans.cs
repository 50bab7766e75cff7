/*
 * Round-trips the sheet through one XmlSerializer: it deserializes args[0], prints the nested
 * Scheda's properties and then the root's, and serializes the same object back.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Beans.Schede;

namespace BackEnd.Example
{
    static class JobsBeans
    {
        /// <summary>scheda-diabetologica FILE.xml [USCITA.xml]: reads the sheet, prints its fields, writes it back.</summary>
        [Job("scheda-diabetologica")]
        static int SchedaDiabetologica(string[] args)
        {
            var xs = new XmlSerializer(typeof(SchedaDiabetologica));
            SchedaDiabetologica s;
            using (var r = File.OpenRead(args[0])) s = (SchedaDiabetologica)xs.Deserialize(r);
            // Only names starting uppercase are printed, and "Scheda" is skipped, so the nested
            // object is not also printed as a single line.
            foreach (var o in new object[] { s.Scheda, s })
                foreach (var p in o.GetType().GetProperties())
                    if (char.IsUpper(p.Name[0]) && p.Name != "Scheda") Console.WriteLine("{0} = {1}", p.Name, p.GetValue(o));
            using (var w = args.Length > 1 ? (TextWriter)new StreamWriter(args[1]) : Console.Out) xs.Serialize(w, s);
            Console.WriteLine();
            return 0;
        }
    }
}
