/*
 * Picks how the agent runs from the first command-line argument. With /i or /u it registers or
 * removes the Windows service through the framework installer. With /console it runs the agent in
 * the console, and with no argument it runs as a Windows service; any other first argument does
 * nothing. Both hosting paths first set the working directory and then call
 * NWindowsService.InitializeForSingleInstance with two callbacks. The console path fills only the
 * first callback and the service path only the second.
 */
using System;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using ZENMETRA.Common.Localization.ResourcePool;
using ZENMETRA.Common.Types.Patterns;
using ZENMETRA.Platform.Services.Hosting.Execution;
using ZENMETRA.Platform.Services.Hosting.WinServices;
using ZENMETRA.Services.Agent.Resource;
using ZENMETRA.Services.Agent.Service;

namespace ZENMETRA.Services.Agent
{
    internal static class Program
    {
        #region [ Methods ]

        private static void Main(string[] args)
        {
            // Installer : ZENMETRA.Services.Agent /i
            // Uninstaller : ZENMETRA.Services.Agent /u
            // Console : ZENMETRA.Services.Agent /console
            if (args.Length > 0)
            {
                // The argument is trimmed and lower-cased, so " /I " also selects install.
                if (args[0].Trim().ToLowerInvariant() == "/i")
                {
                    // The installer is given this assembly's own path. A failure is reported and
                    // ends the process with exit code 1.
                    try { ManagedInstallerClass.InstallHelper(new[] { "/i", Assembly.GetExecutingAssembly().Location }); }
                    catch (Exception ex) { Console.Error.WriteLine(ex.Message); Environment.ExitCode = 1; }
                }
                else if (args[0].Trim().ToLowerInvariant() == "/u")
                {
                    try { ManagedInstallerClass.InstallHelper(new[] { "/u", Assembly.GetExecutingAssembly().Location }); }
                    catch (Exception ex) { Console.Error.WriteLine(ex.Message); Environment.ExitCode = 1; }
                }
                else if (args[0].Trim().ToLower() == "/console")
                {
                    // This pins relative file paths to the executable's folder, whatever directory
                    // the process was launched from.
                    Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
                    NWindowsService.InitializeForSingleInstance(args, () =>
                    {
                        // A new AgentServiceStarter is built here rather than the NSingleton
                        // instance the service path uses; its constructor sets up localization and
                        // tracing.
                        NWindowsService.StartConsole(new INWcfServiceStarter[] { new AgentServiceStarter { Args = args } });
                    }, () => { }, null, null);
                }
            }
            else
            {
                Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);

                NWindowsService.InitializeForSingleInstance(args, () => { }, () =>
                {
                    // ServiceBase.Run blocks, sending service control requests to
                    // AgentWindowsService until the service stops.
                    ServiceBase.Run(new AgentWindowsService { Args = args });
                }, null, null);
            }
        }

        #endregion
    }
}
