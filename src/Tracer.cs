using System;

namespace Lanrora.Logger
{
    /// <summary>
    /// Writes one line a call to standard error, tagged with its source and level.
    /// </summary>
    public class Tracer
    {
        public static readonly Tracer Install = new Tracer("Install");

        private readonly string _source;

        private Tracer(string source)
        {
            _source = source;
        }

        public void Trace(string format, params object[] args)
        {
            Write("Trace", null, format, args);
        }

        public void Error(Exception x, string format, params object[] args)
        {
            Write("Error", x, format, args);
        }

        /// <summary>
        /// An error that is expected now and then and handled by the caller.
        /// </summary>
        public void UninterestingError(Exception x, string format, params object[] args)
        {
            Write("UninterestingError", x, format, args);
        }

        /// <summary>
        /// Logs only; the caller goes on after it.
        /// </summary>
        public void AssertFailed(string message)
        {
            Write("AssertFailed", null, message);
        }

        /// <summary>
        /// The text is formatted only when arguments are given, so a text that holds braces of
        /// its own, such as a path with a {GUID}, is written as it is.
        /// </summary>
        private void Write(string level, Exception? x, string format, params object[] args)
        {
            string text = args.Length == 0 ? format : string.Format(format, args);
            if (x != null)
                text += ": " + x.Message;
            Console.Error.WriteLine("{0} {1}: {2}", _source, level, text);
        }
    }
}
