/*
 * Whether a console entry ends with a line break; Newline is an alias of NewLine.
 */
namespace Oblatix.CyveTor.Shared.ConsoleWriting;

public enum ConsoleLineEnding
{
    NewLine,
    Newline = NewLine,
    NoLine
}
