/*
 * Drives the server's lifetime. Start sets the cipher key and IV and opens the log. Initialize
 * then builds the host settings and the Autofac container and initializes the resolved web host,
 * after which Start starts the host and blocks on the startup services. Stop tears down in
 * reverse: stop the host, dispose it, stop the startup services with a bounded wait, then stop the
 * profiler, each step isolated so one failure does not skip the rest. The locator, host and
 * startup-controller fields carry state from Start to Stop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Host.WindowsService;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Ioc;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Logging.LogEntries;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Screenshots;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Server.Shell
{
    public class WebHostController
    {
        private readonly GlobalAppSettings _appSettings;
        private readonly Func<TimeSpan> _getAppTime;
        /// <summary>
        /// Set once by Initialize, and a non-null value also acts as the already-initialized flag.
        /// </summary>
        private IServiceLocator _serviceLocator;
        private IWebHost _webHost;
        /// <summary>
        /// Assigned only after the host has started; Stop uses null-conditional calls so it copes
        /// with a Start that failed earlier.
        /// </summary>
        private StartupServiceController _startupServiceController;

        internal IServiceLocator ServiceLocator => _serviceLocator;

        public WebHostController(
            GlobalAppSettings appSettings, 
            Func<TimeSpan> getAppTime)
        {
            _appSettings = appSettings;
            _getAppTime = getAppTime;
        }

        /// <summary>
        /// Sets the cipher's key material, opens the log, builds the container and the web host,
        /// then starts the host and the startup services.
        /// </summary>
        public void Start(ServerStartupArguments startupArguments, CancellationToken cancellationToken)
        {
            var applicationStartTime = DateTimeOffset.Now;
            // Key and IV must be set before anything later calls TripleDesCipher, whose Encrypt
            // and Decrypt throw otherwise.
            KeyMaterial.SetKey();
            KeyMaterial.SetIv();
            // The log is opened before Initialize because Initialize's finally block writes to it
            // even when setup throws.
            ApplicationLog.Initialize(_appSettings.GetSnapshotForGlobalScope().LogsDir());

            Initialize<Startup>(applicationStartTime, startupArguments, Array.Empty<Assembly>(), startupArguments.ConfigurationFiles);
            // Cancellation is checked only after the container is built, so a cancelled start
            // leaves an initialized but unstarted host.
            cancellationToken.ThrowIfCancellationRequested();

            _webHost.Start();
            _startupServiceController = _serviceLocator.GetInstance<StartupServiceController>();
            // Blocks until the startup services have started; a cancelled token makes Wait throw
            // OperationCanceledException, and a faulted task makes it throw AggregateException.
            _startupServiceController.StartAllServicesAsync(cancellationToken).Wait(cancellationToken);
        }

        public void Stop()
        {
            try
            {
                using (Profiler.NewTask("WebHostController.Stop"))
                {
                    // Each step runs in its own ExecuteAndLogError, so a failure is logged and the
                    // next step still runs.
                    ExecuteAndLogError(() => { _webHost?.Stop(); });
                    ExecuteAndLogError(() =>
                    {
                        // _webHost is cleared only when it is disposable; a host that is not
                        // disposable stays referenced.
                        if (_webHost is IDisposable disposable)
                        {
                            disposable.Dispose();
                            _webHost = null;
                        }
                    });
                    ExecuteAndLogError(() =>
                    {
                        using var cts = new CancellationTokenSource();
                        // The token caps the wait at three minutes, while the services themselves
                        // get one minute to stop; if the cap is hit, Wait throws and the error is
                        // logged.
                        cts.CancelAfter(TimeSpan.FromMinutes(3));

                        _startupServiceController?.StopAllServicesAsync(TimeSpan.FromMinutes(1), cts.Token).Wait(cts.Token);
                    });
                }

                ExecuteAndLogError(() =>
                {
                    ProfilerController.Stop(_getAppTime);
                });
            }
            finally
            {
                // Sits in finally, so the stopped message is printed even when something outside
                // the guarded steps throws.
                ConsoleWriter.Info("ManicTime server " + SystemInfo.Current.ApplicationVersionString + " stopped.");
            }
        }

        /// <summary>
        /// Catches and logs any exception, which keeps the shutdown steps independent of each
        /// other.
        /// </summary>
        private void ExecuteAndLogError(Action a)
        {
            try
            {
                a();
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }

        public void Initialize<TStartup>(
            DateTimeOffset applicationStartTime,
            ServerStartupArguments startupArguments,
            Assembly[] additionalControllerAssemblies,
            IEnumerable<string> configurationFiles)
            where TStartup : class
        {
            // A second call throws instead of building a new container and host over the live
            // ones.
            if (_serviceLocator != null)
            {
                throw new InvalidOperationException("Already initialized.");
            }

            // Relative paths used later resolve against the main assembly's folder, not the
            // working directory the process was launched from.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(MainAssembly.Current.Location));

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                WindowsServiceHelper.Initialize(_appSettings);
            }

            FileServer.Initialize(_appSettings);

            var snapshot = _appSettings.GetSnapshot();
            // These run before the try, so a failure here skips the start entries written in the
            // finally block.
            EnsureDirectoryExists(snapshot.DataDir());
            EnsureDirectoryExists(snapshot.LogsDir());

            ProcessInfo.ProcessInfoLog.Disabled = true;

            try
            {
                Console.WriteLine("ManicTime server " + SystemInfo.Current.ApplicationVersionString + " started.");

                // Defaults apply to each missing setting: with no settings at all the
                // configuration is ("http", "+", 8080, "").
                var protocol = snapshot.Get<string>("web.host.protocol") ?? "http";
                var hostName = snapshot.Get<string>("web.host.hostName") ?? "+";
                var configuration = new WebHostConfiguration(
                    protocol,
                    hostName,
                    snapshot.Get<int?>("web.host.portNumber") ?? 8080,
                    snapshot.Get<string>("web.host.virtualDir") ?? "");

                StorageConfigurationService.DefaultProviderName = "SQLite";
                ScreenshotStorageConfigurationService.DefaultProviderName = "LocalDisk";

                // The container receives the configuration, arguments and settings as instances
                // and takes in the assemblies that hold WebModule and SharedModule.
                _serviceLocator = new AutofacConfigurator()
                    .WithInstance(configuration)
                    .WithInstance(startupArguments)
                    .WithInstance(_appSettings)
                    .WithAssembly(typeof(WebModule).Assembly)
                    .WithAssembly(typeof(SharedModule).Assembly)
                    .Configure();

                // _serviceLocator is already set at this point, so if host initialization fails, a
                // later call still throws "Already initialized."
                _webHost = _serviceLocator.GetInstance<IWebHost>();
                _webHost.Initialize<TStartup>(additionalControllerAssemblies, configurationFiles);
            }
            finally
            {
                // Runs even when setup throws, so the log records the start attempt with the
                // interactive flag, host type and minimum activity date.
                ApplicationLog.WriteInfo(new ApplicationStartLogEntry());
                ApplicationLog.WriteInfo("Interactive: " + Environment.UserInteractive);
                ApplicationLog.WriteInfo("Host environment type: " + HostEnvironment.Type);

                var minActivityDate = snapshot.MinActivityDate();
                if (minActivityDate != null)
                {
                    // Formatted with the invariant culture so the logged date does not depend on
                    // the machine locale.
                    ApplicationLog.WriteInfo("Minimum activity date: {0}", minActivityDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// Only writes the stop log entry; stopping the host and the services is done by Stop.
        /// </summary>
        public void Shutdown()
        {
            ApplicationLog.WriteInfo(new ApplicationStopLogEntry());
        }

        /// <summary>
        /// Prints a message and creates the directory only when it is missing; CreateDirectory also
        /// creates any missing parent folders.
        /// </summary>
        private static void EnsureDirectoryExists(string directoryPath)
        {
            if (!Directory.Exists(directoryPath))
            {
                Console.WriteLine(@"Creating directory: {0}", directoryPath);
                Directory.CreateDirectory(directoryPath);
            }
        }
    }
}
