using Oblatix.ManicTime.Server.Resources;

namespace Oblatix.ManicTime.Server.ClientStates;

/// <summary>
/// What a user's client last told of itself; StopwatchState is null while no stopwatch runs.
/// </summary>
public record ClientState(int UserId, StopwatchStateResource StopwatchState);
