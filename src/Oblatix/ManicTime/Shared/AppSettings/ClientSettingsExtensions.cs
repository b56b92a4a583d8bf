/*
 * Reads and writes client settings under "clientSettings". When no scope sets them, reading
 * returns settings built with null rather than null itself.
 */
using Oblatix.ManicTime.Server.ClientSettings;

namespace Oblatix.ManicTime.Shared.AppSettings;

public static class ClientSettingsExtensions
{
    private const string Key = "clientSettings";

    public static ServerClientSettings GetClientSettings(this IAppSettingsReader settings)
        => settings.Get<ServerClientSettings>(Key) ?? new ServerClientSettings(null);

    public static void SetClientSettings(this AppSettingsUpdater updater, ServerClientSettings clientSettings)
        => updater.Set(Key, clientSettings);
}
