/*
 * Writes log entries as text appended to a file in a Logs folder under the app-data folder. The
 * file name is fixed by the construction time, so one instance always appends to one file. Each
 * Log call formats the entry first, then under a lock resolves the folder, creating it when
 * missing, and appends. Every level is enabled and scopes are not supported.
 */
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Linq;

namespace Lightning.WPF.Logging;

public class FileLogger : ILogger
{
    /// <summary>
    /// Its round-trip timestamp names this instance's log file.
    /// </summary>
    private readonly DateTime loggerConstructedUTC;
    private object logLock = new();
    public FileLogger()
    {
        loggerConstructedUTC = DateTime.UtcNow;
    }

    public IDisposable BeginScope<TState>(TState state)
    {
        return null;
    }

    public bool IsEnabled(LogLevel logLevel)
    {
        return true;
    }

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
    {
        // Entry holds level, current UTC time in O format, formatted text, and only the
        // exception's type name when one is given.
        string message = $"{logLevel} - {DateTime.UtcNow:O}: {formatter(state, exception)}{((exception != null) ? $" {exception.GetType()}" : "")}{Environment.NewLine}";
        // Serializes appends from concurrent threads on this instance to the shared file.
        lock (logLock)
        {
            string logFolder = GetLogFolder();
            // Colons and dots in the O timestamp become dashes, since colons are invalid in
            // Windows file names.
            string logFileName = $"{loggerConstructedUTC:O}".Replace(":", "-").Replace(".", "-");
            string logFilePath = Path.Join(logFolder, $"LightningLog-{logFileName}.txt");

            using StreamWriter writer = File.AppendText(logFilePath);
            writer.WriteLine(message);
        }
    }

    /// <summary>
    /// Creates the app folder, then its Logs subfolder, when either is missing.
    /// </summary>
    public static string GetLogFolder()
    {
        string valrelioLightningAppDataFolder = Path.Join(Constants.AppDataFolderPath, Constants.AppName);

        if (!Directory.Exists(valrelioLightningAppDataFolder))
        {
            Directory.CreateDirectory(valrelioLightningAppDataFolder);
        }

        string logFolderPath = Path.Join(valrelioLightningAppDataFolder, "Logs");

        // Create Logs folder if it doesn't exist
        if (!Directory.Exists(logFolderPath))
        {
            Directory.CreateDirectory(logFolderPath);
        }

        return logFolderPath;
    }
}
