/*
 * Hosts the two WCF services of the publish/subscribe server. The parameterless constructor loads
 * a log4net file and an appSettings file from a config folder two levels above the executable.
 * Init checks both endpoint options and builds a net.tcp ServiceHost for each one. Start opens the
 * hosts, and Close aborts the subscriber channels before it shuts the hosts down. Calls must come
 * in that order, since Start throws unless Init has set both hosts. Both hosts share the binding
 * limits from PrepareBinding and the same throttling values, and the static CloseSender lets the
 * services drop a caller's channel after a delay.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Timers;
using log4net;
using log4net.Config;
using FentaVan.RDS.Properties;
using FentaVan.RDS.Utils.Network;
using FentaVan.RDS.WCFInterface.Contracts;
using FentaVan.RDS.WCFServices.Services;
using ServiceHost = System.ServiceModel.ServiceHost;
using Timer = System.Timers.Timer;

namespace FentaVan.RDS.WCFServices.Server
{
    public class CommunicationServer : ICommunicationServer
    {
        /// <summary>
        /// The same limit is kept in long and int form because the buffer pool and received-message
        /// sizes are long, while the buffer size and reader quotas are int.
        /// </summary>
        private const long MaxValueLong = 20971520;
        private const int MaxValueInt = 20971520;
        private static readonly ILog Logger = LogManager.GetLogger(typeof(CommunicationServer));

        /// <summary>
        /// Both hosts stay null until Init runs, and Start checks them to enforce the call order.
        /// </summary>
        private ServiceHost publishServiceHost;
        private ServiceHost subscribeServiceHost;

        public CommunicationServer()
        {
            try
            {
                // GetEntryAssembly can return null when the runtime is started from unmanaged
                // code. In that case no config is loaded, and the early return also skips
                // WriteLogHeader.
                var entryAssemblyLocation = Assembly.GetEntryAssembly()?.Location;
                if (entryAssemblyLocation == null)
                {
                    Logger.Warn("Could not find the application path. Skipping config file search.");
                    return;
                }
                var appPath = Path.GetDirectoryName(entryAssemblyLocation);
                // The paths are relative to the executable folder and use Windows separators. For
                // example, an exe in C:\app\bin\x64 leads to files in C:\app\config.
                var configFilePath = appPath + @"\..\..\config\WCFServices.config";
                var log4NetConfigFile = appPath + @"\..\..\config\WCF_Log4Net.config";
                if (File.Exists(log4NetConfigFile))
                {
                    XmlConfigurator.Configure(new FileInfo(log4NetConfigFile));
                    Logger.Debug($"Using log4net config file {log4NetConfigFile}");
                }
                else
                {
                    Logger.Warn($"Config file {log4NetConfigFile} not found");
                }

                if (File.Exists(configFilePath))
                {
                    // set config path
                    var exeConf = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                    // The exe's own .config is pointed at the external file as its appSettings
                    // source, rather than copying the settings across.
                    exeConf.AppSettings.File = configFilePath;
                    // Saving writes the redirect to disk, which InitWatcher depends on because it
                    // reads the configuration file through OpenExeConfiguration. RefreshSection
                    // then drops the cached appSettings so that ConfigurationManager.AppSettings
                    // picks up the new values.
                    exeConf.Save(ConfigurationSaveMode.Modified);
                    ConfigurationManager.RefreshSection("appSettings");
                    Logger.Debug($"Using config file {configFilePath}");
                }
                else
                {
                    Logger.Warn($"Config file {configFilePath} not found");
                }

                WriteLogHeader(log4NetConfigFile, configFilePath);
            }
            catch (Exception ex)
            {
                Logger.Error("Unexpected error in Communication server constructor: ", ex);
                // Any failure while finding or applying the config ends the process with exit code
                // 1.
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// This constructor only writes the log header with the given paths and loads no
        /// configuration itself.
        /// </summary>
        public CommunicationServer(string log4NetConfigFile, string configFile)
        {
            WriteLogHeader(log4NetConfigFile, configFile);
        }

        public void Init(EndpointOptions publisherOptions, EndpointOptions subscriberOptions)
        {
            // Looks up the host name to listen on through NetworkInfo, then hands it to the
            // overload below, which throws if the result is empty or whitespace.
            var localhost = NetworkInfo.ServerHostname(false, "NetworkAdapter", "Hostname");
            Init(publisherOptions, subscriberOptions, localhost);
        }

        /// <summary>
        /// Writes all infos to log file
        /// </summary>
        private static void WriteLogHeader(string log4NetConfigFile, string configFile)
        {
            // Failures while building the header are only logged, so a missing resource or a
            // failed identity lookup does not stop startup.
            try
            {
                Logger.Info(new string('#', 80));
                Logger.Info("Starting XUS WCF Services");
                Logger.Info(new string('-', 80));
                Logger.Info("Executable: " + Assembly.GetExecutingAssembly().GetName().CodeBase);
                Logger.Debug("Log4Net config file: " + log4NetConfigFile);
                Logger.Debug("Config file " + configFile);

                // Reports the bitness of the running process, not of the operating system.
                var bits = Environment.Is64BitProcess ? "64" : "32";

                Logger.Info($"Version: {Assembly.GetExecutingAssembly().GetName().Version}");
                Logger.Info($"Build date: {Resources.build_date}");
                Logger.Info($"Git-Info: {Resources.git_version}");
                Logger.Info($"User: {WindowsIdentity.GetCurrent().Name}");
                Logger.Info($"Application: {bits}bit");
                Logger.Info(new string('-', 80));
            }
            catch (Exception e)
            {
                Logger.Error("Error during log header building: ", e);
            }
        }

        public void Init(EndpointOptions publisherOptions, EndpointOptions subscriberOptions, string serverHostName)
        {           
            // Validation runs before any host is created, so invalid options leave both host
            // fields untouched.
            ValidateOptions(publisherOptions);
            ValidateOptions(subscriberOptions);

            // The comparison ignores case, so "Publisher" and "publisher" are rejected as equal
            // even when their ports differ.
            if (publisherOptions.HostName.Equals(subscriberOptions.HostName, StringComparison.InvariantCultureIgnoreCase))
            {
                throw new ArgumentException("Publisher and subscriber host names must have different values.");
            }

            if (string.IsNullOrWhiteSpace(serverHostName))
            {
                throw new ArgumentException("Server host name cannot be null or empty", nameof(serverHostName));
            }

            Logger.Info("Listening on server host name: " + serverHostName);

            var publisherServiceHostName =  ResolveServiceHostName(publisherOptions, serverHostName);
            var subscriberServiceHostName = ResolveServiceHostName(subscriberOptions, serverHostName);

            Logger.Debug("Uri for publisher: " + publisherServiceHostName);
            Logger.Debug("Uri for subscriber: " + subscriberServiceHostName);

            // The publisher is hosted first. If building the subscriber host then throws,
            // subscribeServiceHost stays null and Start will still refuse to run.
            HostPublishService(new Uri(publisherServiceHostName), publisherOptions.SendTimeout, publisherOptions.ReceiveTimeout);
            HostSubscriptionService(new Uri(subscriberServiceHostName), subscriberOptions.SendTimeout, subscriberOptions.ReceiveTimeout);
        }

        public void Start()
        {
            // Checking both fields catches both a missing Init and an Init that failed partway.
            if (publishServiceHost == null || subscribeServiceHost == null)
            {
                throw new InvalidOperationException("Server was not initialized. Call Init method before using this one.");
            }

            publishServiceHost.Open();
            subscribeServiceHost.Open();
        }

        public void Close()
        {
            //Aborting all subscribers for now to force reconnection fromthe client side
            Parallel.ForEach(Filter.GetAllSubscribers(), x => (x as System.ServiceModel.ICommunicationObject)?.Abort());

            // The hosts are closed only after the subscriber channels have been aborted.
            // CloseProxy aborts a host instead of closing it when the host is faulted or closing
            // fails.
            CloseProxy(publishServiceHost);
            CloseProxy(subscribeServiceHost);
        }

        private static void ValidateOptions(EndpointOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options), "Options cannot be null");
            }

            // Any port from 0 to 65535 is accepted, including 0. For example, 7001 passes and
            // 70000 throws.
            if (options.Port < 0 || options.Port > 65535)
            {
                throw new ArgumentException("Port value is out of range.", nameof(EndpointOptions.Port));
            }

            if (string.IsNullOrWhiteSpace(options.HostName))
            {
                throw new ArgumentException("Host name cannot be null or empty.", nameof(EndpointOptions.HostName));
            }
        }

        private static void PrepareBinding(ref System.ServiceModel.NetTcpBinding tcpBinding, TimeSpan sendTimeout, TimeSpan receiveTimeout)
        {
            //Setting the Max pool size same as max received size.
            tcpBinding.MaxBufferPoolSize = MaxValueLong;
            //This is set based on what the two ends sends across to atleast a single host.
            tcpBinding.MaxBufferSize = MaxValueInt;
            //This size handles the schema information on the data contract specified by the service interface
            tcpBinding.MaxReceivedMessageSize = MaxValueLong;
            //This is set based on the client request XML size if it exceeds this will fail. Unlike a webservce, you cannot set Unbounded value to this. WebServices support unlimited.
            tcpBinding.ReaderQuotas.MaxArrayLength = MaxValueInt;
            tcpBinding.ReaderQuotas.MaxStringContentLength = MaxValueInt;
            // MaxDepth and MaxBytesPerRead are fixed values that do not follow the shared size
            // limit.
            tcpBinding.ReaderQuotas.MaxDepth = 32;
            tcpBinding.ReaderQuotas.MaxBytesPerRead = 4096;
            tcpBinding.ReaderQuotas.MaxNameTableCharCount = MaxValueInt;
            // The send and receive timeouts come from EndpointOptions, which has no setters for
            // them, so both are 30 seconds. The close and open timeouts are fixed here.
            tcpBinding.ReceiveTimeout = receiveTimeout;
            tcpBinding.SendTimeout = sendTimeout;
            tcpBinding.CloseTimeout = TimeSpan.FromSeconds(30);
            tcpBinding.OpenTimeout = TimeSpan.FromSeconds(30);
            // Port sharing routes the net.tcp listener through the Windows Net.Tcp Port Sharing
            // Service, so several listeners can use one port under different paths.
            tcpBinding.PortSharingEnabled = true;
            // Up to 1000 connections per endpoint, and up to 1000 pending connection requests
            // queued before new ones are refused.
            tcpBinding.MaxConnections = 1000;
            tcpBinding.ListenBacklog = 1000;
        }

        private static string ResolveServiceHostName(EndpointOptions options, string serverHostName)
        {
            // The endpoint's HostName becomes the URI path, while serverHostName is the network
            // host that is actually bound.
            return $"net.tcp://{serverHostName}:{options.Port}/{options.HostName}";
        }

        /// <summary>
        /// Close is tried only on objects that are not faulted, because closing a faulted
        /// communication object throws. Any exception during close falls back to Abort.
        /// Communication and timeout errors are logged and swallowed, while all other exceptions
        /// are rethrown after the abort.
        /// </summary>
        private static void CloseProxy(System.ServiceModel.ICommunicationObject proxy)
        {
            try
            {
                if (proxy == null)
                {
                    return;
                }

                if (proxy.State != System.ServiceModel.CommunicationState.Faulted)
                {
                    proxy.Close();
                }
                else
                {
                    proxy.Abort();
                }
            }
            catch (System.ServiceModel.CommunicationException)
            {
                proxy?.Abort();
                Logger.Error("Communication error while closing communication object.");
            }
            catch (TimeoutException)
            {
                proxy?.Abort();
                Logger.Error("Timeout error while closing communication object.");
            }
            catch (Exception)
            {
                proxy?.Abort();
                throw;
            }
        }

        private void HostSubscriptionService(Uri fullServiceHostName, TimeSpan sendTimeout, TimeSpan receiveTimeout)
        {
            subscribeServiceHost = new ServiceHost(typeof(SubscriptionService), fullServiceHostName);

            // Transport security mode None with reliable sessions off. Exact host name comparison
            // means clients must address the server by the same host name that appears in the URI.
            var netTcpBinding = new System.ServiceModel.NetTcpBinding(System.ServiceModel.SecurityMode.None, false)
            {
                Namespace = "http://vendor.example/retus",
                HostNameComparisonMode = System.ServiceModel.HostNameComparisonMode.Exact
            };

            //limit amounts of threads and connections to prevent dos attacks
            var throttle = new System.ServiceModel.Description.ServiceThrottlingBehavior
            {
                MaxConcurrentCalls = 512,
                MaxConcurrentInstances = 512,
                MaxConcurrentSessions = 512,
            };

            // Each host gets its own throttle object, so the limit of 512 applies to each host
            // separately, not to both together.
            subscribeServiceHost.Description.Behaviors.Add(throttle);

            PrepareBinding(ref netTcpBinding, sendTimeout, receiveTimeout);

            var smb = subscribeServiceHost.Description.Behaviors.Find<System.ServiceModel.Description.ServiceMetadataBehavior>() ??
                      new System.ServiceModel.Description.ServiceMetadataBehavior();

            // HTTP GET metadata is switched off, and no metadata endpoint is added.
            smb.HttpGetEnabled = false;
            subscribeServiceHost.Description.Behaviors.Add(smb);
            // The subscription endpoint listens at the host's base address.
            subscribeServiceHost.AddServiceEndpoint(typeof(ISubscriptionService), netTcpBinding, fullServiceHostName);
        }

        private void HostPublishService(Uri fullServiceHostName, TimeSpan sendTimeout, TimeSpan receiveTimeout)
        {
            publishServiceHost = new ServiceHost(typeof(PublishingService), fullServiceHostName);

            // Watcher settings are loaded during Init, so they are in place before the host opens
            // and serves its first call. They depend on the appSettings redirect done in the
            // parameterless constructor.
            PublishingService.InitWatcher();

            //Creating a net.tcp binding with the interface
            var netTcpBinding = new System.ServiceModel.NetTcpBinding(System.ServiceModel.SecurityMode.None, false)
            {
                Namespace = "http://vendor.example/retus", 
                HostNameComparisonMode = System.ServiceModel.HostNameComparisonMode.Exact
            };

            PrepareBinding(ref netTcpBinding, sendTimeout, receiveTimeout);

            //limit amounts of threads and connections to prevent dos attacks
            var throttle = new System.ServiceModel.Description.ServiceThrottlingBehavior
            {
                MaxConcurrentCalls = 512,
                MaxConcurrentInstances = 512,
                MaxConcurrentSessions = 512,
            };

            publishServiceHost.Description.Behaviors.Add(throttle);

            var smb = publishServiceHost.Description.Behaviors.Find<System.ServiceModel.Description.ServiceMetadataBehavior>() ??
                      new System.ServiceModel.Description.ServiceMetadataBehavior();

            smb.HttpGetEnabled = false;
            publishServiceHost.Description.Behaviors.Add(smb);
            // Unlike the subscription endpoint, this passes the URI twice, as both the endpoint
            // address and the listen URI.
            publishServiceHost.AddServiceEndpoint(typeof(IPublishingService), netTcpBinding, fullServiceHostName, fullServiceHostName);
        }

        /// <summary>
        /// Starts a one-shot timer (AutoReset is false) that ends the caller's channel after the
        /// given interval in milliseconds, 5000 by default, so the reply to the current call can go
        /// out first. The method returns at once, and the Elapsed handler runs on a thread-pool
        /// thread.
        /// </summary>
        public static void CloseSender(System.ServiceModel.IContextChannel msgSender, double interval = 5000)
        {
            //Waiting until the client receives the ACK then aborting the channel.
            var timer = new Timer
            {
                Interval = interval,
                AutoReset = false,
            };

            timer.Elapsed += delegate (object sender, ElapsedEventArgs args)
            {
                Logger.Debug($"Try closing sender: {msgSender.RemoteAddress}");
                // Abort tears the channel down at once, and the Close that follows is given five
                // seconds.
                msgSender.Abort();
                msgSender.Close(TimeSpan.FromSeconds(5));
            };

            timer.Start();
        }
    }
}
