using System.ServiceProcess;

namespace Brinoto.Service
{
    /// <summary>
    /// Runs the host under the Service Control Manager. Stop and shutdown share one teardown so the
    /// host is stopped and disposed once.
    /// </summary>
    public sealed class BrinotoWindowsService : ServiceBase
    {
        private ServiceHost _host;

        public BrinotoWindowsService()
        {
            ServiceName = "Brinoto";
            CanStop = true;
            CanPauseAndContinue = false;
            CanShutdown = true;
            AutoLog = true;
        }

        protected override void OnStart(string[] args)
        {
            _host = new ServiceHost();
            _host.Start(waitForPipe: true);
        }

        protected override void OnStop()
        {
            StopHost();
        }

        protected override void OnShutdown()
        {
            StopHost();
        }

        private void StopHost()
        {
            // Clearing the field before stopping means a second stop, or a shutdown after a stop,
            // finds null and does nothing.
            ServiceHost host = _host;
            _host = null;
            if (host != null)
            {
                host.Stop();
                host.Dispose();
            }
        }
    }
}
