/*
 * Hands out loggers that format each message with the caller's formatter. Each logger passes the
 * message, with its level name and category, to one shared file writer.
 */
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Shared.Logging;

/// <summary>
/// Gives loggers that write to the log file.
/// </summary>
public sealed class FileLoggerProvider(FileLoggerWriter writer) : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new FileLogger(writer, categoryName);

    /// <summary>
    /// Leaves the writer open, since the loggers share one writer that the provider did not create.
    /// </summary>
    public void Dispose()
    {
    }

    private sealed class FileLogger(FileLoggerWriter writer, string categoryName) : ILogger
    {
        /// <summary>
        /// Scopes are not recorded.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
            {
                writer.Write(logLevel.ToString(), categoryName, formatter(state, exception), exception);
            }
        }
    }
}
