namespace Oblatix.CyveTor.Shared.ConsoleWriting;

/// <summary>
/// Where a console entry goes.
/// </summary>
public enum ConsoleLogging
{
    LogToConsole
}
