using System;
using System.Configuration;
using System.Linq;
using System.Reflection;
using Utility;

namespace BackEnd.Example
{
    /// <summary>Marks a static method int M(string[] args) as an example job, with the given name.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class JobAttribute : Attribute
    {
        public string Name { get; }
        public JobAttribute(string name) { Name = name; }
    }

    /// <summary>
    /// The example plays the host: reads the connection parameters, creates the project's classes
    /// and runs the job named on the command line, printing the result.
    /// Jobs are in the Jobs*.cs files, one per area.
    /// </summary>
    public static class Program
    {
        public static string Setting(string key) =>
            Environment.GetEnvironmentVariable("BACKEND_DB_" + key.ToUpperInvariant()) ?? ConfigurationManager.AppSettings[key];

        /// <summary>Connection parameters from the config (or environment); another database if given.</summary>
        public static DBConnectionParams Connection(string database = null) => new DBConnectionParams
        {
            HostName = Setting("host"),
            PortNumber = int.Parse(Setting("port")),
            DataBaseName = database ?? Setting("database"),
            UserName = Setting("user"),
            UserPassword = Setting("password"),
            Provider = Setting("provider"),
        };

        public static int Main(string[] args)
        {
            var jobs = typeof(Program).Assembly.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Where(m => m.GetCustomAttribute<JobAttribute>() != null).ToDictionary(m => m.GetCustomAttribute<JobAttribute>().Name);
            if (args.Length == 0 || !jobs.ContainsKey(args[0]))
            {
                Console.Error.WriteLine("uso: BackEnd.Example.exe <job> [argomenti]; job: " + string.Join(", ", jobs.Keys.OrderBy(k => k)));
                return 2;
            }
            try
            {
                return (int)jobs[args[0]].Invoke(null, new object[] { args.Skip(1).ToArray() });
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine(e.InnerException);
                return 1;
            }
        }
    }
}
