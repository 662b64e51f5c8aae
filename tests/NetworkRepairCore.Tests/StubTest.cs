using System;
using System.IO;
using NetworkRepairCoreUtil;
using Xunit;

// The tests share the services' fixed ports, the process's current directory and the registry.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NetworkRepairCore.Tests
{
    /// <summary>
    /// Gives each test a temp folder with an empty company file and its own stand-in state
    /// (firewall, rules, services), and stops the stand-in services afterwards.
    /// </summary>
    public abstract class StubTest : IDisposable
    {
        protected static readonly string StubsDir = FindStubs();
        protected static readonly string InstalledProgram = Path.Combine(StubsDir, "InstalledProgram.exe");
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "nrtest-" + Guid.NewGuid().ToString("N"));
        protected readonly string CompanyFile;

        protected StubTest()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("NETWORKREPAIR_STUB_STATE", Path.Combine(Folder, "state"));
            CompanyFile = Path.Combine(Folder, "company.qbw");
            File.WriteAllText(CompanyFile, "");
        }

        protected static string Run(string command)
        {
            return new QBConnectivity().RunCommand(command);
        }

        protected static void AddRule(string service, int port)
        {
            Run("netsh advfirewall firewall add rule name=" + service + " dir=in action=allow protocol=TCP localport=" + port);
        }

        public void Dispose()
        {
            Run("sc stop QBCFMonitorService");
            Run("sc stop QBDBMgrN");
            Directory.Delete(Folder, true);
        }

        private static string FindStubs()
        {
            for (DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                if (File.Exists(Path.Combine(dir.FullName, "stubs", "sc")))
                {
                    return Path.Combine(dir.FullName, "stubs");
                }
            }
            throw new DirectoryNotFoundException("stubs/");
        }
    }
}
