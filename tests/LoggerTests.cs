/*
 * Checks that Logger formats a message into the test service's log file under Logs and writes its
 * closing line when closed. Console.Out and Console.Error are saved and restored around the calls,
 * so whatever the logger does with them does not outlast the test.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Calranex.ACI.Utils.Logger;
using Xunit;

// The Logger, the registry and the stand-ins are shared by the whole process: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calranex.ACI.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void WritelineFormatsIntoTheSourcesLogFile()
        {
            TextWriter console = Console.Out, error = Console.Error;
            try
            {
                Logger.Init(Logger.eLogSource.LOG_SOURCE_TEST_SERVICE, Assembly.GetExecutingAssembly());
                Logger.Writeline("policy {0} has {1} EPGs", "tn-Acme", 3);
                Logger.CloseLogger();
            }
            finally
            {
                Console.SetOut(console);
                Console.SetError(error);
            }

            // The newest matching file is taken, since earlier runs may have left others in the
            // same folder.
            var log = new DirectoryInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs"))
                .GetFiles("Calranex_APIC_Test_Service-*.log").OrderByDescending(f => f.LastWriteTime).First();
            string text = File.ReadAllText(log.FullName);
            Assert.Contains("policy tn-Acme has 3 EPGs", text);
            Assert.Contains("Stopping Logging", text);
        }
    }
}
