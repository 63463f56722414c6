/*
 * Where the phone host writes: the transcript (echoed commands, screens, "[phone]" lines, "?"
 * errors and "!" crash lines) goes to standard output one whole line at a time, whichever thread
 * writes, so lines never mix; details such as stack traces go to standard error.
 */
using System;
using System.Collections.Generic;

namespace AndroidHost
{
    /// <summary>
    /// Line-at-a-time output of the host.
    /// </summary>
    internal static class Output
    {
        static readonly object gate = new object();

        /// <summary>
        /// Writes one line of the transcript.
        /// </summary>
        public static void Line(string line)
        {
            lock (gate)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
        }

        /// <summary>
        /// Writes lines of the transcript together.
        /// </summary>
        public static void Lines(IEnumerable<string> lines)
        {
            lock (gate)
            {
                foreach (var line in lines)
                {
                    Console.Out.WriteLine(line);
                }
                Console.Out.Flush();
            }
        }

        /// <summary>
        /// Writes a detail to standard error.
        /// </summary>
        public static void Detail(string text)
        {
            lock (gate)
            {
                Console.Error.WriteLine(text);
                Console.Error.Flush();
            }
        }
    }
}
