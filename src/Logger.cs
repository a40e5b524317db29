/*
 * Writes the add-in's log through a private NLog LogFactory that is built once, when the class is
 * first used. The factory loads NLog.Config.xml from the assembly's folder if that file exists.
 * Otherwise it builds a configuration in code that sends every level to one file per machine and
 * user, in a log folder found through the registry. The static fields are initialised in textual
 * order, so _logFactory exists before _logger and LogFile are derived from it.
 */
using System;
using System.IO;
using System.Reflection;

using Autodesk.Revit.UI;

using Valbevel.RalraVia.Utils;

using NLog;
using NLog.Config;
using NLog.Targets;


namespace Valbevel.RalraVia
{
    public static class Logger
    {
        /// <summary>
        /// If building the factory throws, the exception surfaces as a TypeInitializationException
        /// on the first use of Logger, and on every later use as well.
        /// </summary>
        private static readonly LogFactory _logFactory = GetLogFactory();
        private static readonly NLog.Logger _logger = _logFactory.GetCurrentClassLogger();

        /// <summary>
        /// Holds the rendered file name of the target named "file". It is an empty string when no
        /// such target exists or reading it fails. It is computed once, so a date-based name
        /// reflects the day the class was initialised.
        /// </summary>
        public static string LogFile = GetLogFilePath();

        public static void Info(string message)
        {
            _logger.Info(message);
        }

        public static void Info(string callerMethodName, string message)
        {
            if (!string.IsNullOrEmpty(callerMethodName))
            {
                _logger.Info(callerMethodName + ": " + message);
            }
            else
            {
                _logger.Info(message);
            }
        }

        public static void Debug(string message)
        {
            _logger.Debug(message);
        }

        public static void Trace(string message)
        {
            _logger.Trace(message);
        }

        public static void Error(string callerMethodName, string message)
        {
            LogErrorInternal(callerMethodName, message);
        }

        public static void ErrorException(string callerMethodName, string message, Exception exception)
        {
            LogErrorInternal(callerMethodName, message, exception);
        }

        public static void ErrorException(string callerMethodName, Exception exception)
        {
            ErrorException(callerMethodName, string.Empty, exception);
        }

        private static void LogErrorInternal(string callerMethodName, string message, Exception exception = null)
        {
            if (!string.IsNullOrEmpty(callerMethodName))
            {
                message = callerMethodName + ": " + message;
            }

            // Each error becomes a block: an empty line, a "---> " header, optionally the
            // exception, and a closing "^^^" line. Each of these is logged as a separate Error
            // event.
            _logger.Error("");
            _logger.Error("---> " + message);
            if (exception != null)
            {
                _logger.Error("---> exception:");
                _logger.Error(exception);
            }

            _logger.Error("^^^");
        }

        private static string GetLogFilePath()
        {
            string logFilePath = string.Empty;
            try
            {
                LoggingConfiguration loggingConfig = _logFactory.Configuration;

                if (loggingConfig != null)
                {
                    // The cast throws if the target named "file" is not a FileTarget, and the
                    // catch below turns that into an empty path.
                    FileTarget fileTarget = (FileTarget)loggingConfig.FindTargetByName("file");
                    if (fileTarget == null)
                    {
                        return logFilePath;
                    }

                    // FileName is a layout, so it is rendered against an event stamped now to
                    // resolve any date renderers into a concrete path.
                    var logEventInfo = new LogEventInfo { TimeStamp = DateTime.Now };
                    logFilePath = fileTarget.FileName.Render(logEventInfo); ;
                }

                return logFilePath;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static LogFactory GetLogFactory()
        {
            string configFilePath = GetNLogConfigFilePath();
            if (!File.Exists(configFilePath))
            {
                return new LogFactory(CreateLoggingConfig());
            }

            return new LogFactory(new XmlLoggingConfiguration(configFilePath));
        }

        private static string GetNLogConfigFilePath()
        {
            string configFilePath = Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ??
                Directory.GetCurrentDirectory(), "NLog.Config.xml");
            return configFilePath;
        }

        private static LoggingConfiguration CreateLoggingConfig()
        {
            string logFolderPath = GetLogPathFromRegistry();
            // For example, machine WS1 and user user1 give "WS1#user1.log".
            string logFileName = Environment.MachineName + "#" + Environment.UserName + ".log";

            string logFilePath = Path.Combine(logFolderPath, logFileName);

            var loggingConfig = new LoggingConfiguration();

            var fileTarget = new FileTarget();
            loggingConfig.AddTarget("file", fileTarget);

            fileTarget.FileName = logFilePath;
            // Archiving starts once the file passes 10485760 bytes (10 MiB), and at most 3 archive
            // files are kept.
            fileTarget.ArchiveAboveSize = 10485760;
            fileTarget.MaxArchiveFiles = 3;

            var rule = new LoggingRule("*", LogLevel.Trace, fileTarget);
            loggingConfig.LoggingRules.Add(rule);
            return loggingConfig;
        }

        private static string GetLogPathFromRegistry()
        {
            string loadPath = RegistryTools.GetServerPathFromRegistry();
            if (string.IsNullOrEmpty(loadPath))
            {
                throw new Exception("Не установлен путь к плагину в реестре!");
            }

            // The registry value is treated as a file path: the log folder is a "log" subfolder of
            // the directory that contains it.
            return Path.Combine(Path.GetDirectoryName(loadPath), "log");
        }
    }
}
