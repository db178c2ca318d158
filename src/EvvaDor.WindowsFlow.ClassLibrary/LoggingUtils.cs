/*
 * Sends one message to the console, appends it to a text file, mirrors it into the robot's
 * execution.log and then passes it to an optional ILogger, in that order. Failures of the file
 * write and of the mirror are caught and reported on the console, so the later outputs still run.
 * The file write shares one process-wide lock.
 */
using Microsoft.Extensions.Logging;
using System;
using System.IO;

namespace EvvaDor.WindowsFlow.ClassLibrary
{
    public static class LoggingUtils
    {
        public static void Log(string filePath, string message, ILogger logger = null, LogLevel logLevel = LogLevel.Information)
        {

            // Timestamps use DateTime.Now in the current culture's default format, for both the
            // console and the file.
            Console.WriteLine($"{DateTime.Now}: {message}");


            LogToFile(filePath, message);
            // Also copied into the robot's execution.log - see ExecutionLog. A failure there
            // must not stop the rest of the logging.
            try
            {
                ExecutionLog.Mirror(filePath, logLevel, message);
            }
            catch (Exception logException)
            {
                Console.WriteLine("Execution log failed: " + logException.Message);
            }

            // A null logger or a level the logger has disabled skips only this step. The console
            // and the file get the message whatever logLevel is.
            LogToLogger(logger, logLevel, message);
        }

        private static void LogToLogger(ILogger logger, LogLevel logLevel, string message)
        {
            if (logger == null)
            {
                return; // No logger instance. Do not log.
            }

            if (!logger.IsEnabled(logLevel))
            {
                return; // Log level not set. Do not log.
            }

            // LogLevel.None has no case here, so it writes nothing to the logger.
            switch (logLevel)
            {
                case LogLevel.Trace:
                    logger.LogTrace(message);
                    break;
                case LogLevel.Debug:
                    logger.LogDebug(message);
                    break;
                case LogLevel.Information:
                    logger.LogInformation(message);
                    break;
                case LogLevel.Warning:
                    logger.LogWarning(message);
                    break;
                case LogLevel.Error:
                    logger.LogError(message);
                    break;
                case LogLevel.Critical:
                    logger.LogCritical(message);
                    break;
            }
        }

        private static void LogToFile(string filePath, string text)
        {
            try
            {
                // The lock orders writes only within this process. StreamWriter with append set to
                // true creates the file if it is missing.
                lock (_lock)
                {
                    using StreamWriter writer = new StreamWriter(filePath, true);
                    writer.WriteLine($"{DateTime.Now}: {text}");
                }
            }
            catch (Exception ex)
            {

                Console.WriteLine("Logging failed: " + ex.Message);
            }
        }

        private static Object _lock = new Object();
    }
}
