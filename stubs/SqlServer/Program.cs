// Starts the SQL Server stand-in (see TdsServer.cs):
// dotnet run --project stubs/SqlServer -- [port] [data folder] [script.sql]
using System;
using System.IO;
using System.Threading;

namespace SqlServerStub
{
    public class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
            string folder = args.Length > 1 ? args[1] : "data";
            var server = new TdsServer(port, folder);
            if (args.Length > 2)
            {
                server.RunScript(File.ReadAllText(args[2]));
            }
            server.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}, databases in {1}", server.Port, Path.GetFullPath(folder));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
