/*
 * Routes application messages to one sink at a time. Before UseLoggerFactory sets Logger, Write
 * goes straight to the shared file writer; afterwards it goes through the logger of the fixed
 * category. The error methods also print the message to the console, whichever sink is active.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Oblatix.CyveTor.Shared.ConsoleWriting;

namespace Oblatix.CyveTor.Shared.Logging;

/// <summary>
/// The application's own log: into the log file from the start, and through the web host's logging once it is built.
/// Errors are also shown at the console.
/// </summary>
public static class ApplicationLog
{
    private const string Category = "CyraRel";

    internal static FileLoggerWriter? Writer { get; set; }

    internal static ILogger? Logger { get; private set; }

    internal static void UseLoggerFactory(ILoggerFactory loggerFactory) => Logger = loggerFactory.CreateLogger(Category);

    public static void WriteInfo(string message) => Write(LogLevel.Information, message, null);

    public static void WriteInfo(string format, params object[] args) =>
        WriteInfo(string.Format(CultureInfo.InvariantCulture, format, args));

    /// <summary>
    /// Logs the entry's type name followed by its JSON, written with default Newtonsoft settings.
    /// </summary>
    public static void WriteInfo(object logEntry) =>
        WriteInfo(logEntry.GetType().Name + " " + JsonConvert.SerializeObject(logEntry));

    public static void WriteError(Exception exception)
    {
        Write(LogLevel.Error, exception.Message, exception);
        ConsoleWriter.Error(exception.Message);
    }

    public static void WriteError(string message)
    {
        Write(LogLevel.Error, message, null);
        ConsoleWriter.Error(message);
    }

    private static void Write(LogLevel level, string message, Exception? exception)
    {
        if (Logger != null)
        {
            // The message is passed as an argument of a fixed template, so braces inside it are
            // not read as placeholders.
            Logger.Log(level, exception, "{Message}", message);
        }
        else
        {
            // With neither sink set, the message is dropped.
            Writer?.Write(level.ToString(), Category, message, exception);
        }
    }
}
