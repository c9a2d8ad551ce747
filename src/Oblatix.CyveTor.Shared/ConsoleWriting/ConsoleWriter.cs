namespace Oblatix.CyveTor.Shared.ConsoleWriting;

/// <summary>
/// Writes messages for the person at the console, through the output chosen at start (plain text or JSON).
/// </summary>
public static class ConsoleWriter
{
    public static IConsoleWriterOutput Output { get; set; } = new ConsoleWriterOutput();

    public static void Info(string text) => Output.Write(ConsoleWriterEntryType.Info, text, ConsoleLineEnding.NewLine);

    public static void Success(string text) => Output.Write(ConsoleWriterEntryType.Success, text, ConsoleLineEnding.NewLine);

    public static void Error(string text) => Output.Write(ConsoleWriterEntryType.Error, text, ConsoleLineEnding.NewLine);

    public static void Write(ConsoleWriterEntryType entryType, string text, ConsoleLineEnding lineEnding, ConsoleLogging logging) =>
        Output.Write(entryType, text, lineEnding);
}
