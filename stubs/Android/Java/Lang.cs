/*
 * Stands in for the Java.Lang part of Mono.Android that the Android head touches: Java.Lang.Object
 * (the base of every bound Android class; the Android head disposes a Drawable through it) and
 * Java.Lang.Throwable (the base of Java exceptions; the Android head calls PrintStackTrace on
 * ActivityNotFoundException). There is no Java VM behind them: an Object is a plain .NET object and
 * a Throwable a plain .NET exception.
 */
using System;

namespace Java.Lang
{
    /// <summary>
    /// The base of the bound Android classes. Disposing it releases nothing, as there is no Java
    /// peer.
    /// </summary>
    public class Object : IDisposable
    {
        /// <summary>
        /// Releases the (absent) Java peer.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases what a subclass holds.
        /// </summary>
        /// <param name="disposing">True when called from <see cref="Dispose()"/>.</param>
        protected virtual void Dispose(bool disposing)
        {
        }
    }

    /// <summary>
    /// The base of the Java exceptions: a .NET exception, so it can be caught as one.
    /// </summary>
    public class Throwable : Exception
    {
        /// <summary>
        /// Creates a throwable with no message.
        /// </summary>
        public Throwable()
        {
        }

        /// <summary>
        /// Creates a throwable with a message.
        /// </summary>
        /// <param name="message">What went wrong.</param>
        public Throwable(string message) : base(message)
        {
        }

        /// <summary>
        /// Writes this exception and its stack trace to standard error, as Java does.
        /// </summary>
        public void PrintStackTrace()
        {
            Console.Error.WriteLine(ToString());
        }
    }
}
