/*
 * Tests run the built tool the way the bundle does and check its exit code, its log and its
 * event-log entries. Each test instance gets its own temporary work folder, created with the log
 * folder in the constructor and deleted with everything in it in Dispose. RunTool starts a child
 * mono process in that folder. RunToolBesideFakeBundle also keeps a long-running sh process alive
 * whose command line imitates a bundle, so the tool's process check finds it. RunToolInProcess
 * calls the entry point directly, because the installer-mutex test needs the mutex shared within
 * one process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace PrematureUpdateBlocker.Tests
{
    /// <summary>
    /// Runs the built tool as the bundle does, a child mono process in a fresh work folder, and reads
    /// its exit code, its log and Mono's file-backed event log. One class, so that runs never overlap.
    /// </summary>
    public class ToolRunTests : IDisposable
    {
        // -1 as a process exit code, as the parent sees it.
        private const int Blocked = 255;
        /// <summary>
        /// On Unix "C:" is an ordinary folder name, so Path.Combine puts this path inside the work
        /// folder.
        /// </summary>
        private const string LogFolder = "C:/Users/Public/Documents/Brimerel_InstrumentAgent/Logs/installer";
        /// <summary>
        /// Sits under the Updates folder, so the tool treats it as an automatic update, unlike the
        /// Downloads path used below.
        /// </summary>
        private const string UpdateInstaller = @"C:\Users\Public\Documents\Brimerel_InstrumentAgent\Updates\1.2\setup.exe";
        /// <summary>
        /// The last log line, expected even when the tool skips or stops on an error.
        /// </summary>
        private const string EndingLine = "Ending [Premature-Update-Blocker] Tool";

        /// <summary>
        /// A new GUID per test instance keeps runs from sharing logs; "N" gives 32 hex digits with
        /// no dashes.
        /// </summary>
        private readonly string _workFolder = Path.Combine(Path.GetTempPath(), "update-blocker-" + Guid.NewGuid().ToString("N"));

        public ToolRunTests()
        {
            // Created up front because, as MissingLogFolder_GoesToEventLogAndBlocks shows, the
            // tool falls back to the event log when this folder is missing.
            Directory.CreateDirectory(Path.Combine(_workFolder, LogFolder));
        }

        public void Dispose()
        {
            Directory.Delete(_workFolder, true);
        }

        private int RunTool(params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrematureUpdateBlocker.exe");
            // Each argument is quoted, so a path arrives as a single argument.
            var start = new ProcessStartInfo("mono", $"\"{exe}\" " + string.Join(" ", args.Select(a => $"\"{a}\"")))
            {
                WorkingDirectory = _workFolder,
                UseShellExecute = false
            };
            // Lets Mono resolve the tool's backslash paths, in any letter case, as Unix paths.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Makes Mono's EventLog write entries as files under work/eventlog, which the
            // event-log test reads.
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(_workFolder, "eventlog");
            using (Process tool = Process.Start(start))
            {
                tool.WaitForExit();
                return tool.ExitCode;
            }
        }

        // sh stays as the fake bundle's process, with the arguments after the script in its command line.
        // Mono splits these arguments as a shell does, so the installer path is written with "/".
        private int RunToolBesideFakeBundle(string bundleInstaller, params string[] args)
        {
            // "x" fills $0, so the -burn.clean.room argument is an ordinary positional parameter
            // that still shows in the process's command line.
            using (Process bundle = Process.Start(new ProcessStartInfo("/bin/sh", $"-c \"sleep 30; :\" x -burn.clean.room={bundleInstaller}") { UseShellExecute = false }))
            {
                try
                {
                    return RunTool(args);
                }
                finally
                {
                    // Killed in finally so the sleeping sh cannot show up in the process list of a
                    // later test.
                    bundle.Kill();
                }
            }
        }

        // Runs the tool's entry point inside the test process, where Mono shares a named mutex.
        private int RunToolInProcess(params string[] args)
        {
            // The current directory is process-wide, so it is saved here and restored after the
            // run.
            string testFolder = Environment.CurrentDirectory;
            Environment.CurrentDirectory = _workFolder;
            try
            {
                // The tool has to report its result through Environment.ExitCode, which is read on
                // the next line.
                typeof(Logger).Assembly.EntryPoint.Invoke(null, new object[] { args });
                return Environment.ExitCode;
            }
            finally
            {
                // Reset so that a -1 left by the tool does not carry into the next run or into the
                // test host's own exit code.
                Environment.ExitCode = 0;
                Environment.CurrentDirectory = testFolder;
            }
        }

        private string ReadLog()
        {
            // Single fails the test unless exactly one log file exists; TrimEnd drops the trailing
            // newline so that EndsWith can match.
            return File.ReadAllText(Directory.GetFiles(Path.Combine(_workFolder, LogFolder)).Single()).TrimEnd();
        }

        [Fact]
        public void OperationOtherThanInstall_IsSkipped()
        {
            Assert.Equal(0, RunTool("repair", UpdateInstaller));
            string log = ReadLog();
            Assert.Contains("The detected operation to perform is not an installation. Skipping execution of tool", log);
            Assert.EndsWith(EndingLine, log);
        }

        [Fact]
        public void InstallerOutsideUpdateFolder_IsSkipped()
        {
            Assert.Equal(0, RunTool("install", @"C:\Users\someone\Downloads\setup.exe"));
            Assert.Contains("is not an automatic update from the service. Skipping execution of tool", ReadLog());
        }

        [Fact]
        public void MissingLogFolder_GoesToEventLogAndBlocks()
        {
            // Removing the "C:" folder removes the whole log folder tree.
            Directory.Delete(Path.Combine(_workFolder, "C:"), true);
            Assert.Equal(Blocked, RunTool("install", UpdateInstaller));
            Assert.False(Directory.Exists(Path.Combine(_workFolder, LogFolder)));
            string entries = string.Concat(Directory.GetFiles(Path.Combine(_workFolder, "eventlog", "Application")).Select(File.ReadAllText));
            Assert.Contains("The tool was not able to create a log in the computer.", entries);
        }

        [Fact]
        public void MissingArgument_Blocks()
        {
            Assert.Equal(Blocked, RunTool("install"));
            string log = ReadLog();
            Assert.Contains("An error was detected in the tool", log);
            Assert.EndsWith(EndingLine, log);
        }

        [Fact]
        public void NoOtherBundleAndFreeInstaller_AllowsUpdate()
        {
            // Only the bundle's own process runs, and the update folder check ignores letter case.
            Assert.Equal(0, RunToolBesideFakeBundle("C:/x/BrimerelAlmanacAgentInstaller.exe", "install", UpdateInstaller.ToUpper()));

            string log = ReadLog();
            Assert.Contains("There are no other installers running on the system", log);
            Assert.Contains("The install service is free", log);
            Assert.Contains("The tool will allow the current update process", log);
        }

        [Fact]
        public void AnotherBundleRunning_BlocksUpdate()
        {
            // Same fake bundle as the allowing test except for the installer name, and here the
            // tool blocks.
            Assert.Equal(Blocked, RunToolBesideFakeBundle("C:/x/a.exe", "install", UpdateInstaller));

            string log = ReadLog();
            // The quotes from the start line are gone, because sh received "sleep 30; :" as a
            // single argument.
            Assert.Contains("Process [0]: /bin/sh -c sleep 30; : x -burn.clean.room=C:/x/a.exe", log);
            Assert.Contains("The tool will proceed to block the current update process", log);
        }

        [Fact]
        public void InstallerMutex_BlocksWhileHeldAndAllowsWhenFree()
        {
            using (var installerMutex = new Mutex(false, @"Global\_MSIExecute"))
            using (var held = new ManualResetEvent(false))
            using (var release = new ManualResetEvent(false))
            {
                // A mutex is owned by the thread that takes it. If the test thread held it, the
                // tool running on that same thread could acquire it again and see the service as
                // free.
                var holder = new Thread(() =>
                {
                    installerMutex.WaitOne();
                    held.Set();
                    release.WaitOne();
                    installerMutex.ReleaseMutex();
                });
                holder.Start();
                held.WaitOne();
                try
                {
                    // In-process the exit code is the raw -1, not 255.
                    Assert.Equal(-1, RunToolInProcess("install", UpdateInstaller));
                    Assert.Contains("The install service is busy", ReadLog());
                }
                finally
                {
                    // Released in finally, so the holder thread ends even if an assertion fails.
                    release.Set();
                    holder.Join();
                }

                // This run shares the work folder with the blocked run above, so with ReadLog's
                // Single it passes only if both runs wrote into the same log file.
                Assert.Equal(0, RunToolInProcess("install", UpdateInstaller));
                Assert.Contains("The install service is free", ReadLog());
            }
        }
    }
}
