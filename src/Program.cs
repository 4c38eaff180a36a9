using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Management;
using System.Security.AccessControl;
using System.Threading;

namespace PrematureUpdateBlocker
{
    class Program
    {
        private static Logger _log;
        static void Main(string[] args)
        {
            // INITIALIZE LOG

            try
            {
                // Everything after this point relies on _log being set; if it cannot be created,
                // the tool exits before reading any arguments.
                _log = new Logger();
            }
            catch
            {
                Logger.AddEventLog("The tool was not able to create a log in the computer.\nLogging is crucial to track update operations so PrematureUpdateBlocker will stop and trigger failure to the Almanac installer");
                // A nonzero exit code is what makes the calling bundle fail the update.
                Environment.ExitCode = -1;
                return;
            }

            // START TOOL LOGIC

            try
            {
                _log.WriteLog("Starting [Premature-Update-Blocker] Tool");

                // This is set before any checks so that the skip paths below return with success
                // and the update goes ahead.
                Environment.ExitCode = 0; // success

                // -----------------------------------------------------------------------
                // N-1 VALIDATION ZONE
                // This Almanac bundle contains an "Executecommand" with a reference to
                // this tool. If this tool is properly copied into Almanac N-1, then it
                // will fail the execution of the bundle if any issue is detected in the
                // installer system, the update process or execution path of the installer.
                // On such execution fails, since this tool will exit prematurely, the
                // only way to execute it is by manually proceed to uninstall and install
                // a version that contains an updated version of the tool or that doesn't
                // contains the Executecommand package.
                //
                // The validation goes as following (by priority, being 1 the first):
                // 1. Installation Operation flag = install
                // 2. Execution path is within IA "Update" root, since the bundle must be run as part of the
                //    background update process when SA (or ND/AppHost) detects Almanac updates
                // 3. No other "wixbundle" processes exist and Msiexec is not marked busy
                // -----------------------------------------------------------------------
                // READ ARGS AND VALIDATE FLOW CONDITIONS
                if (InstallOperationInvalid(args[0]))
                {
                    // When the operation is not an install, the tool returns with exit code 0 and
                    // does not block the update.
                    return;
                }
                // Missing arguments throw here or above, which the catch turns into exit code -1.
                if (!IsInstallerExecutedFromUpdatePath(args[1]))
                {
                    return;
                }
                
                // The short-circuit means the installer mutex is only probed when no other bundle
                // process was found.
                if (AnotherWixBundleIsRunning() || !IsInstallerServiceFree())
                {
                    _log.WriteLog("The tool detected an ongoing installation on the system");
                    _log.WriteLog(
                        "The tool will proceed to block the current update process on the Almanac installer to prevent conflict on concurrent installations");
                    Environment.ExitCode = -1;
                }
                else
                {
                    _log.WriteLog("The tool didn't detect any ongoing installation on the system");
                    _log.WriteLog("The tool will allow the current update process on the Almanac installer");
                }
                return;
            }
            catch (Exception ex)
            {
                // if the code reaches here, this probably means that this tool is missing in N-1 or its build type has changed and it
                // doesn't comply with its use
                Environment.ExitCode = -1; // cancel process of the wixbundle
                _log.WriteLog($"An error was detected in the tool. Exception details: {ex.Message}");
                _log.WriteLog($"Exception StackTrace:\n{ex.StackTrace}");
            }
            finally
            {
                // This runs on every path after the logger exists, including the early returns, so
                // each log ends with this line.
                _log.WriteLog($"Ending [Premature-Update-Blocker] Tool");
            }
        }

        private static bool InstallOperationInvalid(string operationCommand)
        {
            _log.WriteLog($"The operation action passed from the bundle is: {operationCommand}");
            if (operationCommand != "install")
            {
                _log.WriteLog($"The detected operation to perform is not an installation. Skipping execution of tool");
                return true;
            }

            _log.WriteLog("Install operation detected from bundle. Proceeding execution of tool");
            return false;
        }

        private static bool IsInstallerExecutedFromUpdatePath(string setupInstallerPath)
        {
            _log.WriteLog("Checking the original execution path of the Almanac intaller");
            _log.WriteLog($"The path where this installer is being called is: '{setupInstallerPath}'");
            // This is a case-insensitive substring match, so any path containing the update folder
            // passes, not only paths that start with it.
            if (setupInstallerPath.ToLower().Contains(
                    @"C:\Users\Public\Documents\Brimerel_InstrumentAgent\Updates".ToLower()))
            {
                _log.WriteLog(
                    "Tool detected an automatic background update from the Almanac service. Proceeding execution of tool");
                return true;
            }

            _log.WriteLog(
                "Tool detected that the execution of the Almanac installer is not an automatic update from the service. Skipping execution of tool");
            return false;
        }

        private static bool AnotherWixBundleIsRunning()
        {
            _log.WriteLog("Checking the existance of other installers running on the system");
            // Get all the running process with the command "-burn"
            // but then remove the ones it found from this installer because it's already checked earlier
            List<string> processesFound = GetWixBundleProcessCmdLines().Where(command => !command.Contains("BrimerelAlmanacAgentInstaller")).ToList();

            // An empty list, including one returned after a swallowed query error, counts as no
            // other installer.
            bool installerFound = processesFound.Count > 0;
            if (!installerFound)
                _log.WriteLog("There are no other installers running on the system");
            else
            {
                _log.WriteLog($"There are currently other {processesFound.Count} installers running on the system");
                _log.WriteLog("The list is the following:");
                for (int i = 0; i < processesFound.Count; i++)
                {
                    _log.WriteLog($"Process [{i}]: {processesFound[i]}");
                }
            }

            return installerFound;
        }

        private static List<string> GetWixBundleProcessCmdLines()
        {
            // List of command lines
            List<string> commandLines = new List<string>();

            try
            {
                // Create a search query to get all wixbundle processes
                // Bundle Processes can run in "one of 3 modes": install, repair, modify
                // We need to determine if there exists a bundle running in any of those modes
                string query = "SELECT CommandLine FROM Win32_Process WHERE CommandLine LIKE '%-burn.clean.room=%'";

                using (var searcher = new ManagementObjectSearcher(query))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    foreach (ManagementBaseObject result in results)
                    {
                        // CommandLine can be null for processes the query cannot read, and a null
                        // entry then reaches the Contains filter in the caller.
                        string commandLine = result["CommandLine"]?.ToString();

                        commandLines.Add(commandLine);
                    }
                }
            }
            //Get this exception when a 64-bit process wants to get information from a 32-bit process
            catch (Win32Exception ex) when (ex.ErrorCode == -2147467259)
            {
                // The code is working, so not have to do anything if ErrorCode == -2147467259
            }
            catch (InvalidOperationException)
            {

            }

            return commandLines;
        }

        public static bool IsInstallerServiceFree()
        {
            _log.WriteLog("Checking the state of the Microsoft installer service");
            // Open the existing global mutex of the ms installer

            bool isServiceFree;

            try
            {
                Mutex mutex = Mutex.OpenExisting("Global\\_MSIExecute",
                    MutexRights.Modify | MutexRights.Synchronize);
                // Waits at most one second. A true result means the mutex is now held by this
                // thread and must be released.
                isServiceFree = mutex.WaitOne(new TimeSpan(0, 0, 1), false);

                // If the wait timed out, the mutex is not owned, so this call throws, and the
                // general catch below reports the service as busy.
                mutex.ReleaseMutex();
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                //service is free to use because the mutex is not being used
                isServiceFree = true;
            }
            catch (ObjectDisposedException)
            {
                isServiceFree = true;
            }
            catch (Exception)
            {
                // Any other failure, including access denied on open, is treated as busy, so the
                // update is blocked.
                isServiceFree = false;
            }

            _log.WriteLog(isServiceFree
                ? "The install service is free. There is no active installation running"
                : "The install service is busy. There is an active installation running");

            return isServiceFree;
        }
    }
}
