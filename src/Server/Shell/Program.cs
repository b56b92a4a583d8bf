/*
 * Starts the server process. It resolves the settings file from the command line, loads the global
 * settings, and builds one web host controller that can report the time elapsed since launch.
 * Under the Windows service manager, the controller is handed to the service and Main returns once
 * the service run ends. Otherwise the host starts and blocks until Ctrl+C or SIGTERM sets the
 * shared stop event, and is then stopped and shut down, in that order.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Server.Shell
{
    public static class Program
    {
        /// <summary>
        /// On Windows, a start that is not interactive is the service manager's: the service runs
        /// the host. Elsewhere the host runs until Ctrl+C or SIGTERM.
        /// </summary>
        public static int Main(string[] args)
        {
            var appTime = Stopwatch.StartNew();
            var startupArguments = new ServerStartupArguments(args);
            var appSettings = new GlobalAppSettings(startupArguments.SettingsFilePath, new ServerSettingsScopesAccessor());
            var webHostController = new WebHostController(appSettings, () => appTime.Elapsed);

            if (HostEnvironment.Type == HostEnvironmentType.WindowsService)
            {
                ServiceBase.Run(new WebHostService(webHostController));
                return 0;
            }

            using var stopRequested = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) =>
            {
                // Cancelling the default termination keeps the process alive, so Stop and Shutdown
                // below still run; SIGTERM is handled the same way.
                e.Cancel = true;
                stopRequested.Set();
            };
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
            {
                context.Cancel = true;
                stopRequested.Set();
            });

            webHostController.Start(startupArguments, CancellationToken.None);
            stopRequested.Wait();
            webHostController.Stop();
            webHostController.Shutdown();
            return 0;
        }
    }
}
