/*
 * Entry point for the publish/subscribe server: it builds the server, sets up a publisher endpoint
 * on port 7001 and a subscriber endpoint on port 7002 with path names "Publisher" and
 * "Subscriber", opens both, then blocks the main thread forever so the hosts keep listening.
 */
using System;
using System.Security.Principal;
using System.Threading;
using log4net;
using log4net.Config;
using FentaVan.RDS.Properties;
using FentaVan.RDS.WCFServices.Server;
using LogManager = log4net.LogManager;

namespace FentaVan.RDS.WCFServices
{
    internal class MainClass
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof (MainClass));

        public static void Main(string[] args)
        {
            // Declared outside the try so the catch block can close any hosts that already exist
            // when Init or Start throws.
            ICommunicationServer pubSubServer = null;

            try
            {
                pubSubServer = new CommunicationServer();
               
                // Init checks both option sets and builds the two hosts but does not open them, so
                // Start has to follow it.
                pubSubServer.Init(
                    new EndpointOptions
                    {
                        HostName = "Publisher",
                        Port = 7001
                    },
                    new EndpointOptions
                    {
                        HostName = "Subscriber",
                        Port = 7002
                    });
                pubSubServer.Start();

                Logger.Info("Server started.");

                // The service hosts handle calls on their own threads, so blocking here is what
                // keeps the process alive.
                Thread.Sleep(Timeout.Infinite);

                pubSubServer.Close();
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
                // The null-conditional means a missing inner exception logs null instead of
                // throwing a second time inside the handler.
                Logger.Error(e.InnerException?.Message);
                pubSubServer?.Close();
            }
        }
    }
}
