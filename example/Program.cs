using System;
using System.Configuration;
using System.IO;
using System.Xml.Serialization;
using Beans.Schede;

namespace BackEnd.Example
{
    /// <summary>
    /// L'esempio fa la parte del programma ospite: legge i parametri di connessione, crea le classi
    /// del progetto ed esegue il job indicato sulla riga di comando, stampando il risultato.
    /// </summary>
    public static class Program
    {
        static string Setting(string key) =>
            Environment.GetEnvironmentVariable("BACKEND_DB_" + key.ToUpperInvariant()) ?? ConfigurationManager.AppSettings[key];

        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("uso: BackEnd.Example.exe <job> [argomenti]   (vedi README)");
                return 2;
            }
            string job = args[0];
            switch (job)
            {
                case "scheda-diabetologica":
                    {
                        // legge la scheda dal file XML, ne stampa i campi e la riscrive (secondo argomento, o a video)
                        var xs = new XmlSerializer(typeof(SchedaDiabetologica));
                        SchedaDiabetologica s;
                        using (var r = File.OpenRead(args[1])) s = (SchedaDiabetologica)xs.Deserialize(r);
                        foreach (var p in typeof(SchedaDiabetologica).GetProperties())
                            if (char.IsUpper(p.Name[0])) Console.WriteLine("{0} = {1}", p.Name, p.GetValue(s));
                        using (var w = args.Length > 2 ? (TextWriter)new StreamWriter(args[2]) : Console.Out) xs.Serialize(w, s);
                        Console.WriteLine();
                        return 0;
                    }
                default:
                    Console.Error.WriteLine("job sconosciuto: " + job);
                    return 2;
            }
        }
    }
}
