/*
 * Runs the Windows service build under mono-service: one test starts it, calls both endpoints,
 * stops it with a signal and reads its log; the other holds port 7001 and expects the service to
 * quit.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Backend.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void ServiceStartsUnderMonoServiceAnswersAndStops()
        {
            var lockFile = Path.Combine(Path.GetTempPath(), "WCFWindowsService.tests.lock");
            // A lock file left from an earlier run is removed, so the process id read from it
            // later is this run's.
            File.Delete(lockFile);
            using (new ProgramProcess("mono-service", $"-l:{lockFile} {Path.Combine(ProgramProcess.Bin, "WCFWindowsService.exe")}"))
            {
                ProgramProcess.WaitForPorts(true, 7001, 7002);
                Assert.True(Publisher.Call(publisher => publisher.Ping()));
                using (var subscriber = new Subscriber())
                {
                    Assert.True(subscriber.Channel.Ping());
                }
                Assert.Contains("DBConnString", File.ReadAllText(Path.Combine(ProgramProcess.Bin, "WCFWindowsService.exe.config")));

                // Without --no-daemon, mono-service runs the service in the background, so the
                // process to signal is the one whose id the lock file holds; kill sends SIGTERM.
                Process.Start("kill", File.ReadAllText(lockFile).Trim()).WaitForExit();

                ProgramProcess.WaitForPorts(false, 7001, 7002);
                Assert.EndsWith("Server closed", File.ReadAllText(Path.Combine(ProgramProcess.Root, "xuslight_wcf.log")).TrimEnd());
            }
        }

        [Fact]
        public void ServiceStartFailsWhenThePublisherPortIsTaken()
        {
            var listener = new TcpListener(IPAddress.Any, 7001);
            listener.Start();
            try
            {
                // --no-daemon keeps the service in the started process, so its exit can be
                // awaited; a lock file of its own avoids the other test's.
                using (var service = new ProgramProcess("mono-service", $"--no-daemon -l:{Path.Combine(Path.GetTempPath(), "WCFWindowsService.taken.lock")} {Path.Combine(ProgramProcess.Bin, "WCFWindowsService.exe")}"))
                {
                    Assert.True(service.WaitForExit(30), "the service runs with no server listening");
                }
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
