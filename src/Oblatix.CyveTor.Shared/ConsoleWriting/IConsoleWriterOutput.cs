/*
 * Receives every entry ConsoleWriter writes; swapped by setting ConsoleWriter.Output.
 */
namespace Oblatix.CyveTor.Shared.ConsoleWriting;

public interface IConsoleWriterOutput
{
    void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding);
}
