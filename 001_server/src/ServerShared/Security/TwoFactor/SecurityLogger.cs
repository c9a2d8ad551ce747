/*
 * Writes each security setup message to the injected ILogger, and also to the console when the
 * instance was created with logToConsole. Error and Warning entries map to LogError and
 * LogWarning, and every other entry type, such as Information, is logged as information.
 */
using Oblatix.CyveTor.Shared.ConsoleWriting;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Security.SecurityTypes;

public class SecurityLogger
{
    private readonly ILogger _logger;
    private readonly bool _logToConsole;

    public SecurityLogger(ILogger logger, bool logToConsole)
    {
        _logger = logger;
        _logToConsole = logToConsole;
    }

    public void Log(ConsoleWriterEntryType entryType, string entry)
    {
        if (entryType == ConsoleWriterEntryType.Error)
        {
            _logger.LogError(entry);
        }
        else if (entryType == ConsoleWriterEntryType.Warning)
        {
            _logger.LogWarning(entry);
        }
        else
        {
            _logger.LogInformation(entry);
        }

        if (_logToConsole)
        {
            ConsoleWriter.Write(
                entryType,
                entry,
                ConsoleLineEnding.Newline,
                ConsoleLogging.LogToConsole);
        }
    }
}
