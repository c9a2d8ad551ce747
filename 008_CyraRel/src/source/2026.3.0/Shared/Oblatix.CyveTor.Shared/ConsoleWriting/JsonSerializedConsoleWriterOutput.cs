/*
 * Turns console output into one JSON object per completed line, with the entry type as emitter and
 * the text as message; only Error and Info entries are kept. Text written without a line ending
 * waits in a buffer guarded by a lock.
 */
using System;
using System.Text;
using Newtonsoft.Json;

namespace Oblatix.CyveTor.Shared.ConsoleWriting
{
    public class JsonSerializedConsoleWriterOutput : IConsoleWriterOutput
    {
        public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
        {
            lock (_syncRoot)
            {
                if (entryType != ConsoleWriterEntryType.Error && entryType != ConsoleWriterEntryType.Info)
                    return;

                _continueOutputBuffer.Append(entry);

                switch (lineEnding)
                {
                    case ConsoleLineEnding.NewLine: // line is finished
                        // Info "Loading" with NoLine, then Info " done" with NewLine, prints
                        // {"emitter":"Info","message":"Loading done"}; the emitter comes from the
                        // entry that ends the line.
                        Console.WriteLine(JsonConvert.SerializeObject(new
                        {
                            emitter = entryType.ToString(),
                            message = _continueOutputBuffer.ToString()
                        }));
                        _continueOutputBuffer.Clear();
                        break;

                    case ConsoleLineEnding.NoLine: // line is not finished
                        return;

                    default:
                        throw new ArgumentOutOfRangeException(nameof(lineEnding), lineEnding, null);
                }
            }
        }

        private readonly object _syncRoot = new object();

        private readonly StringBuilder _continueOutputBuffer = new StringBuilder();
    }
}
