/*
 * Runs the web host as a Windows service. OnStart starts the controller on a background task and
 * returns at once. OnStop cancels that start and calls the controller's Stop. Errors from either
 * path are logged instead of thrown, and a failing log write is ignored.
 */
using System;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Host.WindowsService;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Logging;

namespace Server.Shell
{
    [SupportedOSPlatform("windows")]
    public class WebHostService : ServiceBase
    {
        private readonly WebHostController _webHostController;
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        public WebHostService(WebHostController webHostController)
        {
            _webHostController = webHostController;
            ServiceName = WindowsServiceHelper.ServiceName;
        }

        protected override void OnStart(string[] args)
        {
            // Start can block for a long time on the startup services, so it runs off the service
            // control thread; a failure there is only logged and does not fail OnStart.
            Task.Run(() =>
            {
                try
                {
                    _webHostController.Start(new ServerStartupArguments(args), _cancellationTokenSource.Token);
                }
                catch (Exception e)
                {
                    LogError(e);
                }
            });
        }

        protected override void OnStop()
        {
            try
            {
                // Cancelling first makes a Start that is still running stop waiting on its startup
                // services before Stop tears everything down.
                _cancellationTokenSource.Cancel();
                _webHostController.Stop();
            }
            catch (Exception e)
            {
                LogError(e);
            }
        }

        private void LogError(Exception e)
        {
            try
            {
                ApplicationLog.WriteError(e);
            }
            catch (Exception)
            {
                
            }
        }
    }
}
