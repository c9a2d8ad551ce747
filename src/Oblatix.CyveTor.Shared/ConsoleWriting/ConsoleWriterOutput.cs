namespace Oblatix.CyveTor.Shared.ConsoleWriting;

/// <summary>
/// Writes console entries as plain text: errors to the error stream, successes in green.
/// </summary>
public class ConsoleWriterOutput : IConsoleWriterOutput
{
    private readonly object _syncRoot = new();

    public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
    {
        lock (_syncRoot)
        {
            var writer = entryType == ConsoleWriterEntryType.Error ? Console.Error : Console.Out;
            if (entryType == ConsoleWriterEntryType.Success)
            {
                Console.ForegroundColor = ConsoleColor.Green;
            }

            writer.Write(lineEnding == ConsoleLineEnding.NewLine ? entry + Environment.NewLine : entry);
            Console.ResetColor();
        }
    }
}
