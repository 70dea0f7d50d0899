// STAND-IN: a small replacement for the maker's logging library, which no registry serves.
// It holds only the members this repository's code uses and writes each record, with its level
// and sender id, to the console and/or text files as LoggerOptions say.
using System.Text;
using RalbeRa.Standard.SimLoggerInterfaces.Records;
using RalbeRa.Standard.SimLoggerInterfaces.Settings;

namespace RalbeRa.Standard.SimLoggerInterfaces.Records
{
    /// <summary>
    /// Record levels; WriteLevels combines the levels that are written.
    /// </summary>
    [Flags]
    public enum RecordLevels
    {
        Debug = 1,
        Info = 2,
        Error = 4,
        MaxLevel = Debug | Info | Error
    }
}

namespace RalbeRa.Standard.SimLoggerInterfaces.Settings
{
    /// <summary>
    /// How a failure of the logger itself is shown.
    /// </summary>
    public enum ExceptionsDisplayTypes
    {
        /// <summary>
        /// Only the level and the message of the failure, on the standard error stream.
        /// </summary>
        OnlyLevel
    }

    public class LoggerOptions
    {
        public string DefaultSenderId { get; set; }
        public TextFilesOptions TextFilesOptions { get; set; }
        public ConsoleLogOptions ConsoleLogOptions { get; set; }
        public string OtherContainersDirectory { get; set; }
        public object OtherContainersOptions { get; set; }
    }

    public class TextFilesOptions
    {
        public bool Enabled { get; set; }
        public RecordLevels WriteLevels { get; set; }
        public ExceptionsDisplayTypes InternalExceptionsDisplay { get; set; }
        public string LogsDirectoryAbsolutePath { get; set; }
        public bool WriteToCommonFile { get; set; }
        public bool WriteToSeparateFilesByLevel { get; set; }
        public int MaxLogFileMbSize { get; set; }
    }

    public class ConsoleLogOptions
    {
        public bool Enabled { get; set; }
    }
}

namespace RalbeRa.Standard.SimLogger
{
    public class Logger
    {
        private readonly LoggerOptions options;
        private readonly object locker = new();

        public Logger(LoggerOptions options)
        {
            this.options = options ?? new LoggerOptions();
        }

        public void LogDebug(string message) => Log(RecordLevels.Debug, message);

        public void LogInfo(string message) => Log(RecordLevels.Info, message);

        public void LogError(string message) => Log(RecordLevels.Error, message);

        private void Log(RecordLevels level, string message)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{options.DefaultSenderId}] {message}";
            lock (locker)
            {
                if (options.ConsoleLogOptions?.Enabled == true)
                {
                    Console.WriteLine(line);
                }

                TextFilesOptions files = options.TextFilesOptions;
                if (files?.Enabled != true || (files.WriteLevels & level) == 0)
                {
                    return;
                }

                try
                {
                    Directory.CreateDirectory(files.LogsDirectoryAbsolutePath);
                    if (files.WriteToCommonFile)
                    {
                        Append(files, $"{options.DefaultSenderId}.log", line);
                    }
                    if (files.WriteToSeparateFilesByLevel)
                    {
                        Append(files, $"{options.DefaultSenderId}_{level}.log", line);
                    }
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine($"[{RecordLevels.Error}] {e.Message}");
                }
            }
        }

        /// <summary>
        /// A file that has reached MaxLogFileMbSize is moved aside to .old and a new one is begun.
        /// </summary>
        private static void Append(TextFilesOptions files, string fileName, string line)
        {
            string path = Path.Combine(files.LogsDirectoryAbsolutePath, fileName);
            if (files.MaxLogFileMbSize > 0 && File.Exists(path) && new FileInfo(path).Length >= files.MaxLogFileMbSize * 1024L * 1024L)
            {
                File.Move(path, path + ".old", true);
            }
            File.AppendAllText(path, line + Environment.NewLine, Encoding.UTF8);
        }
    }
}
