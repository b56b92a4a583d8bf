namespace Oblatix.ManicTime.Server.Resources;

/// <summary>
/// A running stopwatch of a client: its tags and its local start time.
/// </summary>
public record StopwatchStateResource(string Tags, DateTime StartTime);
