namespace Oblatix.ManicTime.Shared.ConsoleWriting;

public static class ConsoleWriter
{
    public static IConsoleWriterOutput Output { get; set; } = new JsonSerializedConsoleWriterOutput();

    public static void Info(string text) => Output.Write(ConsoleWriterEntryType.Information, text, ConsoleLineEnding.NewLine);
}
