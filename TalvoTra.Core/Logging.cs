/*
 * Formats log entries with time, thread id, level and context and sends them through Trace, after
 * a static constructor attaches a BufferedTextWriterTraceListener configured from app settings.
 * The format-string overloads build the text and pass it to the object overloads, which check the
 * static level set by SetTraceLevel before calling the private Write. Because that listener
 * buffers, entries reach the file only when Flush is called.
 */
#pragma warning disable 1591

namespace TalvoTra.Core
{
    using System;
    using System.Configuration;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Threading;

    public class Logging
    {
        /// <summary>
        /// Shared by all instances; its default is TraceLevel.Off, so nothing is written until
        /// SetTraceLevel raises it.
        /// </summary>
        private static TraceLevel _loggingLevel;

        static Logging()
        {
            try
            {
                // Major version 6 or higher reads the LogFilePathSeven key, older versions
                // LogFilePathXP; a missing or empty value means no file listener is added.
                string logFilePath = Environment.OSVersion.Version.Major >= 6 ? ConfigurationManager.AppSettings["LogFilePathSeven"] : ConfigurationManager.AppSettings["LogFilePathXP"];

                // Used when LogFileMaxSize is absent or not a valid integer; a parsed zero or
                // negative value turns the cap off.
                int logFileMaxSize = 10485760;
                int parsedMaxSize;
                if (int.TryParse(ConfigurationManager.AppSettings["LogFileMaxSize"], out parsedMaxSize))
                {
                    logFileMaxSize = parsedMaxSize;
                }

                if (string.IsNullOrEmpty(logFilePath) == false)
                {
                    // Expands %VAR% tokens before the directory is checked and created.
                    logFilePath = Environment.ExpandEnvironmentVariables(logFilePath);

                    string dir = Path.GetDirectoryName(logFilePath);
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    BufferedTextWriterTraceListener traceListener = new BufferedTextWriterTraceListener(logFilePath);
                    traceListener.MaxLogFileSize = logFileMaxSize;
                    Trace.Listeners.Add(traceListener);
                }
            }
            catch (Exception ex)
            {
                // Setup errors go to whatever Trace listeners exist and do not escape the static
                // constructor.
                Trace.WriteLine("Failed to initialize logging. " + ex);
            }
        }

        public void Flush()
        {
            if (Trace.Listeners == null)
            {
                return;
            }

            // Trace.Listeners is process-wide, so any instance flushes every listener, not only
            // the one added above.
            foreach (TraceListener listener in Trace.Listeners)
            {
                listener.Flush();
            }
        }

        /// <summary>
        /// Calls to these methods are dropped at compile time unless the calling code defines
        /// TRACE.
        /// </summary>
        [Conditional("TRACE")]
        public void Info(string context, string format, params object[] args)
        {
            try
            {
                // With no args the format text is logged as is, so braces in it are not parsed;
                // errors from bad placeholders are swallowed.
                if (args.Length > 0)
                {
                    // The object cast picks the two-argument overload instead of calling this
                    // params overload again.
                    this.Info(context, (object)string.Format(CultureInfo.InvariantCulture, format, args));
                }
                else
                {
                    this.Info(context, (object)format);
                }
            }
            catch
            {
            }
        }

        [Conditional("TRACE")]
        public void Error(string context, string format, params object[] args)
        {
            try
            {
                if (args.Length > 0)
                {
                    this.Error(context, (object)string.Format(CultureInfo.InvariantCulture, format, args));
                }
                else
                {
                    this.Error(context, (object)format);
                }
            }
            catch
            {
            }
        }

        [Conditional("TRACE")]
        public void Warning(string context, string format, params object[] args)
        {
            try
            {
                if (args.Length > 0)
                {
                    this.Warning(context, (object)string.Format(CultureInfo.InvariantCulture, format, args));
                }
                else
                {
                    this.Warning(context, (object)format);
                }
            }
            catch
            {
            }
        }

        [Conditional("TRACE")]
        public void Debug(string context, string format, params object[] args)
        {
            try
            {
                if (args.Length > 0)
                {
                    this.Debug(context, (object)string.Format(CultureInfo.InvariantCulture, format, args));
                }
                else
                {
                    this.Debug(context, (object)format);
                }
            }
            catch
            {
            }
        }

        [Conditional("TRACE")]
        public void Info(string context, object message)
        {
            string messageString = message == null ? string.Empty : message.ToString();
            // TraceLevel runs Off < Error < Warning < Info < Verbose, so an entry passes when the
            // set level is at least as detailed.
            if (_loggingLevel >= TraceLevel.Info)
            {
                this.Write(TraceLevel.Info, context, messageString);
            }
        }

        [Conditional("TRACE")]
        public void Error(string context, object message)
        {
            string messageString = message == null ? string.Empty : message.ToString();
            if (_loggingLevel >= TraceLevel.Error)
            {
                this.Write(TraceLevel.Error, context, messageString);
            }
        }

        [Conditional("TRACE")]
        public void Warning(string context, object message)
        {
            string messageString = message == null ? string.Empty : message.ToString();
            if (_loggingLevel >= TraceLevel.Warning)
            {
                this.Write(TraceLevel.Warning, context, messageString);
            }
        }

        [Conditional("TRACE")]
        public void Debug(string context, object message)
        {
            string messageString = message == null ? string.Empty : message.ToString();
            if (_loggingLevel >= TraceLevel.Verbose)
            {
                this.Write(TraceLevel.Verbose, context, messageString);
            }
        }

        /// <summary>
        /// The method to change logging trace level programmatically
        /// </summary>
        /// <param name="level">trace level</param>
        public static void SetTraceLevel(TraceLevel level)
        {
            // Takes effect for every Logging instance at once, since the field is static.
            _loggingLevel = level;
        }

        private void Write(TraceLevel level, string context, string message)
        {
            string sLevel;
            switch (level)
            {
                case TraceLevel.Error:
                    sLevel = "ERROR";
                    break;
                case TraceLevel.Warning:
                    sLevel = "WARN ";
                    break;
                case TraceLevel.Info:
                    sLevel = "INFO ";
                    break;
                case TraceLevel.Verbose:
                    sLevel = "DEBUG";
                    break;
                default:
                    // Only reached for TraceLevel.Off, which the public methods never pass; five
                    // spaces keep the width of the other labels.
                    sLevel = "     ";
                    break;
            }

            // Example: thread 7 at Info gives the time, then [07], then "INFO ", the context and
            // the message; {1,2:0#} pads ids to at least two digits.
            string result = string.Format(
                CultureInfo.InvariantCulture,
                "{0} [{1,2:0#}] {2} {3} {4}",
                DateTime.Now,
                Thread.CurrentThread.ManagedThreadId,
                sLevel,
                context,
                message);

            // Goes to every Trace listener; the buffered file listener holds it until Flush.
            Trace.WriteLine(result);
        }
    }
}
#pragma warning restore 1591
