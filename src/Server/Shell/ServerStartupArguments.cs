using System;
using System.IO;
using System.Linq;

namespace Server.Shell
{
    /// <summary>
    /// The command line: the settings file is the first argument, else settings.json in the
    /// program's folder. An appsettings.json beside the settings file, when there is one, is the
    /// web host's configuration.
    /// </summary>
    public class ServerStartupArguments
    {
        public ServerStartupArguments(string[] args)
        {
            SettingsFilePath = Path.GetFullPath(args.FirstOrDefault() ?? Path.Combine(AppContext.BaseDirectory, "settings.json"));
        }

        public string SettingsFilePath { get; }

        public string[] ConfigurationFiles => new[] { Path.Combine(Path.GetDirectoryName(SettingsFilePath)!, "appsettings.json") };
    }
}
