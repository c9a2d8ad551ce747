/*
 * The kinds of console entry; Information, Warn and Err are aliases of equal value.
 */
namespace Oblatix.CyveTor.Shared.ConsoleWriting;

public enum ConsoleWriterEntryType
{
    Info,
    Information = Info,
    Success,
    Warning,
    Warn = Warning,
    Error,
    Err = Error
}
