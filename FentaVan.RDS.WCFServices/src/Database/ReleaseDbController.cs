/*
 * Queries PostgreSQL for release records and builds download URIs for them. One method returns the
 * single newest XDPAD release, and the other returns the newest complete release for each app type
 * under a given name. Both read the connection string from the executable's appSettings and open a
 * new connection on each call. Each row is mapped into a data object, with file names passed
 * through GetDownloadUri and, in the first method, status text passed through GetReleaseState.
 * Both public methods return a list object even when the query fails.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using log4net;
using Npgsql;
using FentaVan.RDS.Utils.DateTimeUtils;
using FentaVan.RDS.Utils.Network;
using FentaVan.RDS.WCFServices.Database.Data;
using Newtonsoft.Json;


namespace FentaVan.RDS.WCFServices.Database
{
    /// <summary>
    /// Reads the newest release records from PostgreSQL and turns file names into download URIs.
    /// </summary>
    public class ReleaseDbController : IReleaseDbController
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ReleaseDbController));

        /// <summary>
        /// Holds the result of the latest GetAllReleases call and is returned to its caller as the
        /// same instance.
        /// </summary>
        readonly List<ReleaseData> releaseList;
        readonly List<ReleaseDataV2> releaseV2List;

        /// <summary>
        /// Both lists are created once here and then reused by every later call.
        /// </summary>
        public ReleaseDbController()
        {
            releaseList = new List<ReleaseData>();
            releaseV2List = new List<ReleaseDataV2>();
        }

        /// <summary>
        /// Any failure is logged and swallowed; the caller then gets the list as it stands, which
        /// may be empty or partly filled.
        /// </summary>
        public List<ReleaseData> GetAllReleases()
        {
            try
            {
               var configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                Logger.Debug("Start fetching releases from database...");
               // A missing DBConnString key makes Settings return null, so reading Value throws
               // and the empty list is returned through the catch.
               string connectionString =
               configuration.AppSettings.Settings["DBConnString"].Value.Trim();

               // The list field is cleared and refilled on each call, and the same instance is
               // returned, so earlier callers see later results.
               releaseList.Clear();
               // The using blocks dispose the reader, command and connection even when a row
               // throws partway through the loop.
               using (
               NpgsqlConnection conn = new NpgsqlConnection(connectionString)
               )
               {
                   conn.Open();
                   Logger.Debug("Database connected: " + conn.State);
                   // LIMIT 1 means at most one row is read. Versions are compared as integer
                   // arrays, so "10.2" ranks above "9.9", where a text sort would put "9.9" first.
                   // A version part that is not an integer makes the cast fail, and that failure
                   // is caught below.
                   using (
                   NpgsqlCommand
                       command =
                           new NpgsqlCommand(
                               "SELECT xentryreleases.checksum, name, signature, validfrom, validtill, status, size, fod.filename,  installedsizesetup FROM xentryreleases LEFT JOIN filesondisc fod ON xentryreleases.checksum = fod.checksum WHERE (apptype='XDPAD') ORDER BY string_to_array(version, '.')::int[] DESC LIMIT 1;", conn)
                   )
                   {
                       Logger.DebugFormat("Executing SQL commoand: '{0}'", command.CommandText);
                       using (
                       NpgsqlDataReader
                           dataReader =
                               command.ExecuteReader()
                       )
                       {
                           while (dataReader.Read())
                           {
                               // Convert.ToString turns a NULL column into "". A release with no
                               // joined filename therefore gets a URI ending in "releases/".
                               // Convert.ToInt64 throws on a NULL size or time column, which ends
                               // the loop.
                               ReleaseData item = new ReleaseData {
                                   InfoUri = "",
                                   Checksum =
                                   Convert.ToString(dataReader["checksum"]),
                                  DownloadUri =
                                   GetDownloadUri("releases",
                                   Convert.ToString(dataReader["filename"])),
                                   ReleaseName =
                                   Convert.ToString(dataReader["name"]),
                                   Signature =
                                   Convert.ToString(dataReader["signature"]),
                               ValidFrom =
                               DateTimeConvert.TimeFromUnixTimeMs(Convert
                                       .ToInt64(dataReader["validfrom"])),
                               ValidTill =
                               DateTimeConvert.TimeFromUnixTimeMs(Convert
                                       .ToInt64(dataReader["validtill"])),
                                   TaskState = ETaskState.Complete,
                                   ReleaseState = GetReleaseState(Convert.ToString(dataReader["status"])),
                                   Progress = 100,
				   FileSize = Convert.ToInt64(dataReader["size"]),
                                   InstalledSetupSize = Convert.ToInt64(dataReader["installedsizesetup"]),
                                   Locked = false
                               };
                               releaseList.Add(item);
                           }
                       }
                   }
               }
               // The list is serialized before Debug is called, so the JSON is built whatever the
               // log level.
               Logger.Debug(JsonConvert.SerializeObject(releaseList));
            }
            catch (Exception exception)
            {
                // The inner message is appended with no separator. When there is no inner
                // exception, the ?. result is null and adds nothing.
                Logger.Error("Error during database connection: " + exception.Message + exception.InnerException?.Message);
            }
            return releaseList;
        }

        public List<ReleaseDataV2> GetAllReleasesV2(string appType)
        {
            // The fresh list is returned, while the field copy collects the same items for the
            // lifetime of this instance.
            var newReleaseList = new List<ReleaseDataV2>();
            try
            {
               var configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
               Logger.Debug("Start fetching releases from database for apptype " + appType + " ...");
               string connectionString = configuration.AppSettings.Settings["DBConnString"].Value.Trim() + ";Username=DB_USER;Password=DB_PASSWORD";

               releaseV2List.Clear();
               using (NpgsqlConnection conn = new NpgsqlConnection(connectionString))
               {
                   conn.Open();
                   Logger.Debug("Database connected: " + conn.State);
                   // The filter runs before row_number, so only rows with state 'Complete' are
                   // ranked. rn=1 then keeps the highest version per apptype, and each apptype
                   // whose info name matches appType gives one row.
                   using (NpgsqlCommand command = new NpgsqlCommand(
                       "SELECT * FROM (SELECT xentryreleases.checksum, signature, size, installedsizesetup, xentryreleases.fullpath, apptype, version, filesondisc.filename, state, row_number() over (PARTITION BY apptype ORDER BY string_to_array(version, '.')::int[] DESC) AS rn, apptypeinfo.name FROM xentryreleases LEFT JOIN filesondisc ON xentryreleases.checksum = filesondisc.checksum LEFT JOIN fod ON fod.tid = filesondisc.tid LEFT JOIN apptypeinfo ON apptype = apptypeinfo.releasetype WHERE (apptypeinfo.name = @apptype AND state='Complete')) AS rel WHERE rel.rn=1;", conn)
                   )
                   {
                       // The type name is bound as a parameter and never spliced into the SQL
                       // text.
                       command.Parameters.AddWithValue("apptype", appType);
                       // The logged text shows the @apptype placeholder, not the bound value. The
                       // earlier Debug line carries the value.
                       Logger.DebugFormat("Executing SQL commoand: '{0}'", command.CommandText);
                       using (
                       NpgsqlDataReader dataReader = command.ExecuteReader())
                       {
                           while (dataReader.Read())
                           {
                               ReleaseDataV2 item = new ReleaseDataV2 {
                                   Checksum = Convert.ToString(dataReader["checksum"]),
                                   DownloadUri = GetDownloadUri("releases", Convert.ToString(dataReader["filename"])),
                                   Signature = Convert.ToString(dataReader["signature"]),
                                   FileSize = Convert.ToInt64(dataReader["size"]),
                                   InstalledSetupSize = Convert.ToInt64(dataReader["installedsizesetup"]),
                                   AppType = Convert.ToString(dataReader["apptype"]),
                                   Version = Convert.ToString(dataReader["version"])
		               };
                               newReleaseList.Add(item);
                               releaseV2List.Add(item);
                           }
                       }
                   }
               }
               Logger.Debug(JsonConvert.SerializeObject(newReleaseList));
            }
            catch (Exception exception)
            {
                Logger.Error("Error during database connection: " + exception.Message + exception.InnerException?.Message);
            }
            // After a failure this holds the rows that were added before the exception, or nothing
            // if the failure came first.
            return newReleaseList;
        }

        /// <summary>
        /// Joins a base address, a sub path and a file path into one forward-slash URI.
        /// </summary>
        static string GetDownloadUri(string localUrl, string downloadPath)
        {
            try
            {
                var configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                string downloadUriPrefix = null;
                try
                {
                    // A missing key makes the indexer return null. The ?. and ?? operators then
                    // turn that into "", so the hostname branch runs.
                    downloadUriPrefix =
                        configuration.AppSettings?.Settings["DownloadURIPrefix"]?.Value ??
                        "";
                    // Without a configured prefix, the URI is formed from the server hostname over
                    // plain http.
                    if (string.IsNullOrEmpty(downloadUriPrefix))
                    {
                        string serverHostname = NetworkInfo.ServerHostname(checkWorkGroup: true,
                            defaultAdapterXpath: "DownloadNetworkAdapter",
                            defaultHostnameXpath: "Hostname"
                        );
                        downloadUriPrefix = "http://" + serverHostname + "/";
                    }
                    else
                    {
                        if (!downloadUriPrefix.EndsWith("/"))
                        {
                            downloadUriPrefix += "/";
                        }
                    }
                }
                catch (Exception exception)
                {
                    // After this failure the prefix may still be null, which concatenates as
                    // empty, giving a relative URI.
                    Logger.ErrorFormat("Error while getting Download host: {0}. {1}", exception.Message, exception.InnerException?.Message);
                }

                // Spaces and both slash kinds are trimmed so exactly one separator joins the
                // parts.
                char[] charsToTrim = { ' ', '/', '\\' };

                localUrl = localUrl.Trim(charsToTrim);
                // An empty localUrl gets no slash, so the prefix and path are not separated by
                // "//".
                if (localUrl.Length > 0)
                {
                    localUrl += "/";
                }

                downloadPath = downloadPath.Trim(charsToTrim);

                return (downloadUriPrefix + localUrl + downloadPath).Replace('\\', '/');
            }
            catch (Exception e)
            {
                // A null localUrl or downloadPath makes Trim throw and ends up here.
                Logger.ErrorFormat("Could net build Download Uri from ({0},{1}): {2}", localUrl, downloadPath, e.Message);
                // A failure yields an empty URI rather than an exception.
                return "";
            }
        }

        /// <summary>
        /// Status keys are matched case sensitively; any other value throws ArgumentException.
        /// </summary>
        static EReleaseState GetReleaseState(string status)
        {
            // The mapping is rebuilt on every call. There is no entry for a NULL status, which
            // Convert.ToString gives as "". Such a row throws, and the read loop in GetAllReleases
            // stops.
            Dictionary<string, EReleaseState> stateMapping = new Dictionary<string, EReleaseState>
            {
                {"WITHDRAWN", EReleaseState.Withdrawn},
                {"READY_TO_DOWNLOAD", EReleaseState.ReadyToDownload},
                {"READY_TO_INSTALL", EReleaseState.ReadyToInstall},
                {"DELETE", EReleaseState.Delete}
            };

            // ContainsKey followed by the indexer looks the key up twice. The result is the same
            // as a single lookup.
            if (stateMapping.ContainsKey(status))
            {
                return stateMapping[status];
            }
            throw new ArgumentException("Could not find ReleaseState for " + status);
        }
    }
}
