// Stand-in for the trading platform's SDK (TradingPlatform.BusinessLayer): the platform core's
// logger, which writes each line to the console.
using System;

namespace TradingPlatform.BusinessLayer
{
    public enum LoggingLevel
    {
        System,
        Verbose
    }

    public sealed class Core
    {
        public static Core Instance { get; } = new Core();

        public Loggers Loggers { get; } = new Loggers();
    }

    public sealed class Loggers
    {
        public void Log(string message, LoggingLevel level)
        {
            Console.WriteLine($"[{level}] {message}");
        }
    }
}
