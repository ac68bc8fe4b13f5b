/*
 * Creates a new CSV file in a Logs folder beside the executable, writes a header row, and appends
 * rows through Logger. LogTime prefixes each row with the local time of day, so the first column
 * matches a leading Time header.
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection;

namespace MyoServer
{
    public class DataLogger
    {
        private Logger _logger;

        /// <summary>
        /// The file name is YYYYMMDD-HHMMSS followed by logFile and .csv; for example, a logFile of
        /// Gyroscope gives a name ending in Gyroscope.csv. The header row is written on every
        /// construction.
        /// </summary>
        public DataLogger(string logFile, string header)
        {
            // get logging directoy from current directory
            string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The folder is found from the executable's location, not from the working directory.
            directory = Path.Combine(directory, "Logs");

            // ensure directory exists
            try
            {
                // Does nothing when the folder already exists; errors are ignored.
                Directory.CreateDirectory(directory);
            }
            catch
            {
            }

            // create file name for logger
            string fileName = DateTime.Now.Year.ToString("D4") +
                              DateTime.Now.Month.ToString("D2") +
                              DateTime.Now.Day.ToString("D2") +
                              "-" +
                              DateTime.Now.Hour.ToString("D2") +
                              DateTime.Now.Minute.ToString("D2") +
                              DateTime.Now.Second.ToString("D2") +
                              logFile +
                              ".csv";

            // create logger
            _logger = new Logger(Path.Combine(directory, fileName), true);

            // add header
            _logger.LogData(header);
        }

        public void Log(string logEvent)
        {
            _logger.LogData(logEvent);
        }

        public void LogTime(string logEvent)
        {
            // The time of day is written as HH:MM:SS.mmm, for example 09:05:03.007, with
            // milliseconds padded to three digits; the date appears only in the file name.
            string log = String.Format("{0}:{1}:{2}.{3}",
                                            DateTime.Now.Hour.ToString("D2"),
                                            DateTime.Now.Minute.ToString("D2"),
                                            DateTime.Now.Second.ToString("D2"),
                                            DateTime.Now.Millisecond.ToString("D3"));
            _logger.LogData(log + "," + logEvent);
        }

        public void Close()
        {
            _logger.Close();
        }
    }
}
