// Part of the stand-in market-data server (see QuoteServer.cs): its command line.
using System;
using System.IO;
using System.Threading;

namespace QuoteServer
{
    /// <summary>
    /// QuoteServer.exe [port] [--quotes FILE] [--user NAME] [--password WORD] [--version V] [--link URL] [--host NAME]
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 18080;
            string quotes = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "quotes.txt");
            string user = "demo", password = "secret", version = "1.2", link = "http://localhost:18080/download/DrataVio.zip", host = "localhost";
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--quotes": quotes = args[++i]; break;
                    case "--user": user = args[++i]; break;
                    case "--password": password = args[++i]; break;
                    case "--version": version = args[++i]; break;
                    case "--link": link = args[++i]; break;
                    case "--host": host = args[++i]; break;
                    default: port = int.Parse(args[i]); break;
                }
            }
            QuoteServer server = new QuoteServer(quotes, user, password, version, link);
            server.Start(port, host);
            Console.WriteLine("QuoteServer listening on http://" + host + ":" + port + "/ (streams on ports " + (port + 1) + "-" + (port + 5) + "), account " + user);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
