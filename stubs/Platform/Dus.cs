// Stand-in for the diagnostic library Ixvera.Proglibs.Dus (trace, assert, fatal), written from its
// callers: traces go to standard error; a failed Assert, Fatal and FatalException throw, so a broken
// rule is seen.
using System;

namespace Ixvera.Proglibs.Dus
{
    public class DusException : Exception
    {
        public DusException(string message, Exception inner = null) : base(message, inner) { }
    }

    public static class Dus
    {
        /// <summary>Highest trace level written (env DUS_TRACE_LEVEL, default 0: none).</summary>
        public static int TraceLevel { get; set; } =
            int.TryParse(Environment.GetEnvironmentVariable("DUS_TRACE_LEVEL"), out var level) ? level : 0;

        private static void Trace(int level, string text)
        {
            if (level <= TraceLevel)
            {
                Console.Error.WriteLine("[dus" + level + "] " + text);
            }
        }

        public static void Trace1(string text) => Trace(1, text);
        public static void Trace2(string text) => Trace(2, text);
        public static void Trace2() => Trace(2, Environment.StackTrace);
        public static void Trace3(string text) => Trace(3, text);

        public static void Assert(bool condition) => Assert(condition, "Assertion failed");

        public static void Assert(bool condition, string message)
        {
            if (!condition)
            {
                throw new DusException(message);
            }
        }

        public static void Fatal(string message) => throw new DusException(message);

        public static void FatalException(Exception e) => throw new DusException(e.Message, e);

        public static void NonFatalException(Exception e) => Console.Error.WriteLine("[dus] " + e);
    }
}
