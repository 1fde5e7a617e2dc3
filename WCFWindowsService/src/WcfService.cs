/*
 * Runs a communication server as a Windows service. The constructor finds two config files
 * relative to the executable, configures log4net from one, and redirects appSettings to the other
 * when it exists. OnStart passes both paths to the server, sets up publisher and subscriber
 * endpoints, and starts it, while OnStop closes it. Constructor errors are only logged, so the
 * object is still built and both paths may remain null.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using log4net;
using log4net.Config;
using FentaVan.RDS.WCFServices.Server;

namespace WCFWindowsService
{
    public partial class WcfService : ServiceBase
    {
        private ICommunicationServer server;
        private readonly string configFile;
        private readonly string log4NetConfigFile;
        private static readonly ILog Logger = LogManager.GetLogger(typeof(WcfService));
        
        public WcfService()
        {
            try
            {
                InitializeComponent();
                var exe = Assembly.GetEntryAssembly()?.Location;
                // A null location leaves both path fields null, and OnStart then hands those nulls
                // to the server.
                if (exe == null)
                {
                    Logger.Warn("Did not find file path for executables. Skip loading config files.");
                    return;
                }
                // For an executable in C:\App\bin\x64, the paths below resolve to C:\App\config.
                var path = Path.GetDirectoryName(exe);
                //For Windows x64
                configFile = path + @"\..\..\config\xuslight_wcf.config";
                log4NetConfigFile = path + @"\..\..\config\xuslight_wcf_log4net.config";
                // log4net is configured before the Debug calls below so that they use this
                // configuration.
                XmlConfigurator.Configure(new FileInfo(log4NetConfigFile));
                Logger.Debug("Using log4net config file " + log4NetConfigFile);
                Logger.Debug("Using config file " + configFile);
                //Configure your config file if not done using app.config file
                if (File.Exists(configFile))
                {
                    var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                    // Redirects appSettings to the shared file, when it exists. Save writes that
                    // redirect into the executable's own config.
                    config.AppSettings.File = configFile;
                    config.Save(ConfigurationSaveMode.Modified);
                    // Without this refresh, later reads of appSettings could return the cached
                    // values from before the redirect.
                    ConfigurationManager.RefreshSection("appSettings");
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, and the exception is swallowed.
                Logger.Error("Unexpected error during service initialization: " + ex.Message);
            }
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                server = new CommunicationServer(log4NetConfigFile, configFile);
                server.Init(new EndpointOptions {HostName = "Publisher", Port = 7001},
                    new EndpointOptions {HostName = "Subscriber", Port = 7002});
                server.Start();
                Logger.Info("Server started.");
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
                Logger.Error(ex.InnerException?.Message);
                // The server is null if its constructor threw. Otherwise the partly started server
                // is closed, and the start fails.
                server?.Close();
                throw;
            }
        }

        protected override void OnStop()
        {
            try
            {
                // The server is null when OnStart never created it.
                server?.Close();
                Logger.Info("Server closed");
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
                Logger.Error(ex.InnerException?.Message);
                server?.Close();
            }
        }
    }
}
