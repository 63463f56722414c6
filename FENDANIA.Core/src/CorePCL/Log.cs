/*
 * Application log. Every line goes to the logger set by Init (the debug output when none is set)
 * and is also kept in a bounded in-memory buffer, so the log can be shown or sent from the app.
 */
using System;
using System.Collections.Generic;

namespace CorePCL
{
    public interface ILogger
    {
        void WriteLine(string line);
    }

    public class Log
    {
        const int maxLines = 2000;

        readonly LinkedList<string> lines = new LinkedList<string>();
        ILogger logger;

        public static Log Instance { get; } = new Log();

        public void Init(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// The kept lines, oldest first.
        /// </summary>
        public string Text
        {
            get
            {
                lock (lines)
                {
                    return string.Join(Environment.NewLine, lines);
                }
            }
        }

        public static void WriteLine(string line)
        {
            Instance.Write(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}", DateTime.Now, line));
        }

        public static void WriteLine(string line, string category)
        {
            WriteLine(string.Format("[{0}] {1}", category, line));
        }

        void Write(string line)
        {
            lock (lines)
            {
                lines.AddLast(line);
                if (lines.Count > maxLines)
                {
                    lines.RemoveFirst();
                }
            }
            if (logger != null)
            {
                logger.WriteLine(line);
            }
            else
            {
                System.Diagnostics.Debug.WriteLine(line);
            }
        }
    }
}
