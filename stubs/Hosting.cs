// Stands in for the maker's framework (service hosting): only the members the agent calls.
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using ZENMETRA.Platform.Services.Hosting.Execution;

namespace ZENMETRA.Platform.Services.Hosting.Execution
{
    public interface INWcfServiceStarter
    {
        bool IsStarted();
        string ServiceName { get; set; }
        bool Start();
        void Stop();
    }
}

namespace ZENMETRA.Platform.Services.Hosting.WinServices
{
    public abstract class NWindowsService : ServiceBase
    {
        protected NWindowsService()
        {
            ServiceName = GetServiceName();
        }

        protected abstract string GetServiceName();

        protected abstract IEnumerable<INWcfServiceStarter> GetWcfServiceStarter();

        protected override void OnStart(string[] args)
        {
            foreach (var starter in GetWcfServiceStarter())
                starter.Start();
        }

        /// <summary>
        /// Runs first and then second unless another instance of the same name holds the lock
        /// file; then anotherInstanceRunning runs instead (by default a line on the console).
        /// instanceName defaults to the entry assembly's name.
        /// </summary>
        public static void InitializeForSingleInstance(string[] args, Action first, Action second,
            Action anotherInstanceRunning, string instanceName)
        {
            var name = instanceName ?? Assembly.GetEntryAssembly().GetName().Name;
            var lockPath = Path.Combine(Path.GetTempPath(), name + ".instance.lock");
            using (var lockFile = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                try
                {
                    lockFile.Lock(0, 1);
                }
                catch (IOException)
                {
                    (anotherInstanceRunning ?? (() => Console.WriteLine(name + " is already running.")))();
                    return;
                }
                first();
                second();
            }
        }

        /// <summary>Starts each starter, waits for Enter or the end of input, then stops each.</summary>
        public static void StartConsole(INWcfServiceStarter[] starters)
        {
            foreach (var starter in starters)
                starter.Start();
            Console.WriteLine(string.Join(", ", starters.Select(s => s.ServiceName)) + " is running. Press Enter to stop.");
            Console.ReadLine();
            foreach (var starter in starters)
                starter.Stop();
        }
    }
}

namespace ZENMETRA.Platform.Services.Hosting.WinServiceInstaller
{
    /// <summary>Installs the service under LocalSystem, started automatically.</summary>
    public abstract class NWindowsServiceInstaller : Installer
    {
        protected NWindowsServiceInstaller()
        {
            Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
            Installers.Add(new ServiceInstaller
            {
                ServiceName = GetBaseServiceName(),
                Description = GetInstallerDescription(),
                StartType = ServiceStartMode.Automatic
            });
        }

        protected abstract string GetBaseServiceName();

        protected abstract string GetInstallerDescription();
    }
}
