namespace Oblatix.CyveTor.Shared.ConsoleWriting;

public enum ConsoleWriterEntryType
{
    Info,
    Success,
    Error
}
