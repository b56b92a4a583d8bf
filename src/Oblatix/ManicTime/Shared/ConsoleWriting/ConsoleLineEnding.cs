namespace Oblatix.ManicTime.Shared.ConsoleWriting;

public enum ConsoleLineEnding
{
    NewLine,
    Continue
}
