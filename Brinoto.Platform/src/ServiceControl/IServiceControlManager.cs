using System;

namespace Brinoto.Platform.ServiceControl
{
    /// <summary>
    /// Asks the service control manager about one service and starts or stops it. Every
    /// failure, a timeout included, is a <see cref="PlatformQueryException"/>.
    /// </summary>
    public interface IServiceControlManager
    {
        WindowsServiceState QueryState(string serviceName);

        /// <summary>Returns once the service runs; a service already running is left as it is.</summary>
        void Start(string serviceName, TimeSpan timeout);

        /// <summary>Returns once the service has stopped; a service already stopped is left as it is.</summary>
        void Stop(string serviceName, TimeSpan timeout);
    }
}
