using System.ServiceProcess;
using Brinoto.Platform.Network;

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
            CanHandlePowerEvent = true;
            AutoLog = true;
        }

        protected override void OnStart(string[] args)
        {
            _host = new ServiceHost();
            _host.Start(waitForPipe: true);
        }

        /// <summary>
        /// Hands sleep and wake to the host, which re-checks the connection after a resume.
        /// </summary>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            ServiceHost host = _host;
            if (host != null)
            {
                switch (powerStatus)
                {
                    case PowerBroadcastStatus.Suspend:
                        host.ReportPowerTransition(PowerTransition.Suspending);
                        break;
                    // Every wake brings ResumeAutomatic; ResumeSuspend follows it only when
                    // someone is at the machine, so it is not reported a second time.
                    case PowerBroadcastStatus.ResumeAutomatic:
                    case PowerBroadcastStatus.ResumeCritical:
                        host.ReportPowerTransition(PowerTransition.Resumed);
                        break;
                }
            }
            return true;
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
