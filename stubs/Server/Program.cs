/*
 * Starts the portal stand-in on 127.0.0.1: dotnet run --project stubs/Server -- [PORT] [RIDERS-FILE].
 */
using System;
using System.IO;
using System.Threading;

namespace Server
{
    static class Program
    {
        static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            var ridersFile = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "riders.txt");
            using (var portal = new Portal(port, ridersFile, Console.WriteLine))
            {
                Console.WriteLine("portal stand-in on " + portal.Address + ", riders from " + ridersFile);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
