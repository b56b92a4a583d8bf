using System.Collections.Concurrent;

namespace Oblatix.ManicTime.Server.ClientStates;

/// <summary>
/// The clients' states, in memory, one a user.
/// </summary>
public class ClientStateContainer
{
    private readonly ConcurrentDictionary<int, ClientState> _clientStates = new();

    public ClientState[] GetAll() => _clientStates.Values.ToArray();
}
