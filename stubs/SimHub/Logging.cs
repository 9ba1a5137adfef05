// Stand-in for SimHub's plug-in SDK: the host's log. Lines go to the console.
using System;

namespace SimHub
{
    public static class Logging
    {
        public static readonly ConsoleLog Current = new ConsoleLog();
    }

    public sealed class ConsoleLog
    {
        public void Info(object message) { Console.WriteLine("INFO  " + message); }
        public void Error(object message) { Console.WriteLine("ERROR " + message); }
    }
}
