/*
 * Port and path name for one endpoint, with send and receive timeouts that are read-only and fixed
 * at 30 seconds.
 */
using System;

namespace FentaVan.RDS.WCFServices.Server
{
    public class EndpointOptions
    {
        public int Port { get; set; }

        public string HostName { get; set; }

        public TimeSpan SendTimeout { get; } = TimeSpan.FromSeconds(30);

        public TimeSpan ReceiveTimeout { get; } = TimeSpan.FromSeconds(30);
    }
}
