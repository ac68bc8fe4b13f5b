/*
 * Wraps an append-mode text file. When enabled at construction, it opens the file with AutoFlush
 * so each LogData line reaches disk at once. Close or the finalizer flushes and releases the
 * writer and turns logging off.
 */
using System;
using System.IO;

namespace MyoServer
{
    public class Logger
    {
        private StreamWriter logFile;

        private String logFileName;

        public bool loggingEnabled
        { get; set; }

        public Logger(string fileName, bool enabled)
        {
            logFileName = fileName;
            loggingEnabled = enabled;

            if (loggingEnabled)
            {
                logFile = File.AppendText(logFileName);
                logFile.AutoFlush = true;
            }
        }

        ~Logger()
        {
            loggingEnabled = false;

            if (logFile != null)
            {
                try
                {
                    logFile.Flush();
                    logFile.Dispose();
                }
                catch
                {
                }

                logFile = null;
            }
        }

        public void LogData(string data)
        {
            // After Close, loggingEnabled is false, so later calls write nothing instead of
            // touching the released writer.
            if (loggingEnabled)
            {
                logFile.WriteLine(data);
            }
        }

        public void Close()
        {
            loggingEnabled = false;

            // Clearing logFile makes a second Close, or a later finalizer run, a no-op.
            if (logFile != null)
            {
                try
                {
                    logFile.Flush();
                    logFile.Dispose();
                }
                catch
                {
                }

                logFile = null;
            }
        }
    }
}
