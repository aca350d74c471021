// Stand-in for SQL Server (see README): starts one server on 127.0.0.1 from T-SQL scripts.
//   mono SqlServerStandIn.exe --port 14330 --script std.sql [--script more.sql] [--name STD] [--backup-dir DIR]
using System;
using System.IO;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var engine = new Engine();
            int port = 1433;
            try
            {
                for (int i = 0; i + 1 < args.Length; i += 2)
                {
                    switch (args[i])
                    {
                        case "--port": port = int.Parse(args[i + 1]); break;
                        case "--name": engine.State.ServerName = args[i + 1]; break;
                        case "--backup-dir":
                            engine.State.BackupDirectory = Path.GetFullPath(args[i + 1]);
                            Directory.CreateDirectory(engine.State.BackupDirectory);
                            break;
                        case "--script": engine.RunScript(File.ReadAllText(args[i + 1])); break;
                        default: throw new ArgumentException("unknown option " + args[i]);
                    }
                }
            }
            catch (SqlError e)
            {
                Console.Error.WriteLine("script failed: Msg " + e.Number + ": " + e.Message);
                return 1;
            }
            var listener = new TdsListener(engine, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in '" + engine.State.ServerName + "' listening on 127.0.0.1," + listener.Port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
