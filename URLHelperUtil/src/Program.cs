using System;
using System.Linq;

namespace URLHelperUtil
{
    class Program
    {
        static int Main(string[] args)
        {
            int argc = args == null ? 0 : args.Length;
            if (argc >= 1)
            {
                // SAVEMAP needs a path and an address; an optional fourth argument is appended as
                // ":port", giving "host:port" for parsing.
                if ("SAVEMAP".Equals(args[0], StringComparison.CurrentCultureIgnoreCase) && argc >= 3)
                {
                    // A comma means a list of addresses, and any port argument is ignored; each
                    // item must then carry its own port or take the default.
                    if (args[2].IndexOf(',') == -1)
                    {
                        string address = args[2];
                        if (argc > 3)
                        {
                            address += ":" + args[3];
                        }
                        
                        var server_info = URLHelper.LinesToMapServerInfos(new string[] { address });
                        URLHelper.WriteMapServers(args[1], server_info);
                    } else
                    {
                        var server_info = URLHelper.LinesToMapServerInfos(args[2].Split(','));
                        URLHelper.WriteMapServers(args[1], server_info);
                    }
                    return 0;
                } else if ("LOAD_ACODE".Equals(args[0], StringComparison.CurrentCultureIgnoreCase))
                {
                    if (argc == 3)
                    {
                        URLHelper.PrintActivationCode(args[1], args[2]);
                        return 0;
                    }
                } else if ("SAVE_ACODE".Equals(args[0], StringComparison.CurrentCultureIgnoreCase))
                {
                    if (argc == 3)
                    {
                        URLHelper.SaveActivationCode(args[1], args[2]);
                        return 0;
                    }
                }
            }
            // Reached for unknown commands and wrong argument counts, including LOAD_ACODE with
            // its required output file missing.
            var commandLine = args == null ? null : String.Join(";", args);
            Console.WriteLine($"Got command line: {commandLine}");
            Console.WriteLine("--- Usage: 'URLHelper SAVEMAP [path] [address] [port]' ---");
            Console.WriteLine("--- Usage: 'URLHelper LOAD_ACODE [path]' ---");
            Console.WriteLine("--- Usage: 'URLHelper SAVE_ACODE [path] [code]' ---");
            // A nonzero code signals bad usage to the calling setup script.
            return 99;
        }
    }
}
