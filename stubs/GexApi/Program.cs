// Stand-in for the gamma-exposure data service: dotnet run --project stubs/GexApi -- <data folder> <port>
using System;
using System.Threading;

namespace GexApi
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: GexApi <data folder> <port>");
                return 2;
            }
            using var server = new GexApiServer(args[0], int.Parse(args[1]));
            server.Start();
            Console.WriteLine($"GexApi serving {args[0]} on {server.Url}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
