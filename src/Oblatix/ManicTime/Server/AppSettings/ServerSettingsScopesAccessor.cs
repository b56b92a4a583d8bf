using System.Threading;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.AppSettings;

// From IHttpContextAccessor: Provides an accessor for the System.Threading.ExecutionContext's
// logical call context. This is useful for sharing mutable state across the call flow while also flowing across async boundaries.
public class ServerSettingsScopesAccessor : ISettingsScopesAccessor
{
    private static readonly AsyncLocal<ScopesHolder?> _currentScopes = new AsyncLocal<ScopesHolder?>();

    public SettingsScope[]? Scopes
    {
        get => _currentScopes.Value?.Scopes;
        set
        {
            var holder = _currentScopes.Value;
            if (holder != null)
            {
                // Clear current scopes trapped in the AsyncLocals, as its done.
                holder.Scopes = null;
            }

            if (value != null)
            {
                // Use an object indirection to hold the scopes in the AsyncLocal,
                // so it can be cleared in all ExecutionContexts when its cleared.
                _currentScopes.Value = new ScopesHolder() { Scopes = value };
            }
        }
    }

    private class ScopesHolder
    {
        public SettingsScope[]? Scopes;
    }
}
