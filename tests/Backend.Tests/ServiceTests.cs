using System.Diagnostics;
using System.IO;
using Xunit;

namespace Backend.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void ServiceStartsUnderMonoServiceAnswersAndStops()
        {
            var lockFile = Path.Combine(Path.GetTempPath(), "WCFWindowsService.tests.lock");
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

                Process.Start("kill", File.ReadAllText(lockFile).Trim()).WaitForExit();

                ProgramProcess.WaitForPorts(false, 7001, 7002);
                Assert.EndsWith("Server closed", File.ReadAllText(Path.Combine(ProgramProcess.Root, "xuslight_wcf.log")).TrimEnd());
            }
        }
    }
}
