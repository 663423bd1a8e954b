/*
 * Static diagnostic log written to one file. Prepare must run first. When logging is on, Prepare
 * recreates the file with a header of the time, platform and OS version, and it turns logging off
 * if that fails. Each Add then opens the file for append, writes one line prefixed with the UTC
 * time and closes it, so no file stays open between calls. Until Prepare turns logging on, Add
 * does nothing.
 */
using System;
using System.IO;

namespace BelriZo
{
    public class Log
    {
        private static bool useLog = false;
        private static String logFileName = "diag.log";
        static StreamWriter logFile;

        /// <summary>
        /// Formats the value as zero-padded year-month-day, T, then hour:minute:second with a Z
        /// suffix and no fractions. The Z is added without any conversion, so callers must pass a
        /// UTC value.
        /// </summary>
        public static String DateTimeToCanonicalRepresentation(DateTime dateTime)
        {
            return (dateTime.Year.ToString("0000") + "-" +
                    dateTime.Month.ToString("00") + "-" +
                    dateTime.Day.ToString("00") + "T" +
                    dateTime.Hour.ToString("00") + ":" +
                    dateTime.Minute.ToString("00") + ":" +
                    dateTime.Second.ToString("00") + "Z");
        }

        public static String NowInCanonicalRepresentation()
        {
            return DateTimeToCanonicalRepresentation(DateTime.Now.ToUniversalTime());
        }

        public static void Prepare(bool _useLog, String _logFileName = "diag.log")
        {
            useLog = _useLog;
            logFileName = _logFileName;

            if (useLog)
            {
                try
                {
                    // Opened without append, so an earlier log at this path is replaced.
                    logFile = new System.IO.StreamWriter(logFileName);
                    logFile.WriteLine("log: " + _logFileName);
                    logFile.WriteLine(NowInCanonicalRepresentation());
                    logFile.WriteLine("platform: " + Environment.OSVersion.Platform);
                    logFile.WriteLine("   major: " + Environment.OSVersion.Version.Major);
                    logFile.WriteLine("   minor: " + Environment.OSVersion.Version.Minor);
                    logFile.Close();
                }
                catch
                {
                    // A failure while creating the file or writing the header turns off every
                    // later Add.
                    useLog = false;
                }
            }
        }

        public static void Add(String _message)
        {
            if (useLog)
            {
                _message = NowInCanonicalRepresentation() + " : " + _message;

                logFile = new System.IO.StreamWriter(logFileName, true);
                logFile.WriteLine(_message);
                logFile.Close();
            }
        }

        public static void Add(Exception _exception)
        {
            Add(_exception, "");
        }

        public static void Add(Exception _exception, String _where)
        {
            // With an empty location, as from the one-argument overload, the line starts with a
            // space before the exception type.
            Add(_where + " " + _exception.GetType().FullName + ": " + _exception.Message + Environment.NewLine + _exception.StackTrace);
        }
    }
}
