/*
 * Writes Error and Information entries to the console as one JSON object per line, with Key set to
 * the entry type and Value to the accumulated text. Writes are serialized by a lock, so concurrent
 * callers cannot interleave partial lines.
 */
using System;
using System.Text;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.ConsoleWriting
{
    public class JsonSerializedConsoleWriterOutput : IConsoleWriterOutput
    {
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Holds text from Continue writes until a NewLine write flushes it; shared across calls
        /// and guarded by _syncRoot.
        /// </summary>
        private readonly StringBuilder _continueOutputBuffer = new StringBuilder();

        public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
        {
            lock (_syncRoot)
            {
                // Any other entry type is dropped without touching the buffer, so it neither
                // appears nor flushes pending text.
                if (entryType != ConsoleWriterEntryType.Error && entryType != ConsoleWriterEntryType.Information)
                {
                    return;
                }

                _continueOutputBuffer.Append(entry);

                switch (lineEnding)
                {
                    case ConsoleLineEnding.NewLine:
                        // Example: Write(Information, "a", Continue) then Write(Information, "b",
                        // NewLine) prints one object with Key "Information" and Value "ab"; the
                        // key comes from the entry that ends the line.
                        Console.WriteLine(JsonConvert.SerializeObject(new { Key = entryType.ToString(), Value = _continueOutputBuffer.ToString() }));
                        _continueOutputBuffer.Clear();
                        break;
                    case ConsoleLineEnding.Continue:
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(lineEnding), lineEnding, null);
                }
            }
        }
    }
}
