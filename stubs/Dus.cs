// Stand-in for the maker's assert helper Ixvera.Proglibs.Dus, which no registry serves: only the
// members that src/ calls.
using System;

namespace Ixvera.Proglibs.Dus
{
    public static class Dus
    {
        /// <summary>
        /// A false condition writes the message to standard error and returns.
        /// </summary>
        public static void Assert(bool condition, string message)
        {
            if (!condition)
            {
                Console.Error.WriteLine("Assertion failed: " + message);
            }
        }

        /// <summary>
        /// Never returns: the message is thrown.
        /// </summary>
        public static void Fatal(string message)
        {
            throw new InvalidOperationException("Fatal: " + message);
        }
    }
}
