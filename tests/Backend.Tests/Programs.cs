/*
 * Starts built programs from the project root as child processes, gathers their output and error
 * into one buffer, and waits on their TCP ports. ConsoleServer adds a wait for ports 7001 and 7002
 * to open after start and to be free again after stop. The collection definition has xUnit share
 * one such server among all classes naming the collection. Parallel tests are off for the
 * assembly, since the tests share these ports and the database.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    /// <summary>
    /// A program of bin/x64 run under Mono from the project root, as the README starts it.
    /// </summary>
    public class ProgramProcess : IDisposable
    {
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        public static readonly string Bin = Path.Combine(Root, "bin", "x64");

        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();

        public ProgramProcess(string command, string arguments)
        {
            var start = new ProcessStartInfo(command, arguments)
            {
                WorkingDirectory = Root,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // Makes Mono map file paths with backslashes or the wrong letter case onto the files
            // that exist.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            process = Process.Start(start);
            // The two handlers can fire on separate threads, so both append under the lock that
            // Output also takes; the end of each stream comes as a null line and adds an empty
            // one.
            process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        public bool WaitForExit(int seconds)
        {
            return process.WaitForExit(seconds * 1000);
        }

        public static string Setting(string key)
        {
            var map = new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(Bin, "FentaVan.RDS.WCFServices.exe.config") };
            return ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None).AppSettings.Settings[key].Value;
        }

        public static bool PortOpen(int port)
        {
            using (var client = new TcpClient())
            {
                try
                {
                    client.Connect("localhost", port);
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }
        }

        public static void WaitForPorts(bool open, params int[] ports)
        {
            // One 30-second deadline covers all the ports together, polled every 200 ms; passing
            // it fails the test through the assertion.
            var deadline = DateTime.Now.AddSeconds(30);
            foreach (var port in ports)
            {
                while (PortOpen(port) != open)
                {
                    Assert.True(DateTime.Now < deadline, $"port {port} did not become {(open ? "open" : "free")}");
                    Thread.Sleep(200);
                }
            }
        }

        public virtual void Dispose()
        {
            if (!process.HasExited)
            {
                process.Kill();
            }
            // Waits even after Kill, so the process is gone before the caller goes on to check its
            // ports.
            process.WaitForExit();
        }

        private static string FindRoot(string directory)
        {
            while (!File.Exists(Path.Combine(directory, "Backend.sln")))
            {
                // The trailing separator is trimmed first: for a path ending in one,
                // GetDirectoryName only drops the separator and the loop would not climb.
                directory = Path.GetDirectoryName(directory.TrimEnd(Path.DirectorySeparatorChar));
            }
            return directory;
        }
    }

    /// <summary>
    /// The console server, started once for the tests of the "console server" collection.
    /// </summary>
    public sealed class ConsoleServer : ProgramProcess
    {
        public ConsoleServer() : base("mono", Path.Combine(Bin, "FentaVan.RDS.WCFServices.exe"))
        {
            WaitForPorts(true, 7001, 7002);
        }

        public override void Dispose()
        {
            base.Dispose();
            // Waiting for 7001 and 7002 to be free lets tests outside the collection, which start
            // the Windows service on the same ports, bind them.
            WaitForPorts(false, 7001, 7002);
        }
    }

    [CollectionDefinition("console server")]
    public class ConsoleServerCollection : ICollectionFixture<ConsoleServer>
    {
    }
}
