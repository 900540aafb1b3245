// Stand-in for the game SDK core's log, which writes to the console here.
using System;

namespace Gpp.Log
{
    public static class GppLog
    {
        public static void Log(string message) => Console.WriteLine(message);

        public static void LogException(string message) => Console.WriteLine("Error: " + message);
    }
}
