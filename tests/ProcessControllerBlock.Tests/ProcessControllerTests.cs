/*
 * Tests the process controller against real processes. Each test copies sleep from PATH into its
 * own temporary folder under a unique name, starts it, writes a ProcessConfigurationT.config with
 * per-name time limits into the same folder, and starts controllers on that folder with a Duration
 * of 1. Dispose stops every registered controller, kills any of the test's processes still
 * running, and deletes the folder. Timing rests on fixed sleeps of a few seconds and on WaitFor,
 * which polls for up to ten seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace ProcessControllerBlock.Tests
{
    /// <summary>
    /// The controller kills every process of a name, so each test names only copies of sleep that it
    /// started itself, under a unique name, and kills them when done.
    /// </summary>
    public class ProcessControllerTests : IDisposable
    {
        private string folder = Directory.CreateTempSubdirectory("pcb").FullName;
        private string settingsFile;
        /// <summary>
        /// Each process a test starts is kept here so that Dispose can kill it even when an
        /// assertion fails.
        /// </summary>
        private List<Process> processes = new List<Process>();
        private List<ProcessController> controllers = new List<ProcessController>();

        public ProcessControllerTests()
        {
            this.settingsFile = Path.Combine(this.folder, "ProcessConfigurationT.config");
        }

        public void Dispose()
        {
            foreach (ProcessController controller in this.controllers)
            {
                controller.Stop();
            }

            foreach (Process process in this.processes)
            {
                if (!process.HasExited)
                {
                    process.Kill();
                }
            }

            Directory.Delete(this.folder, true);
        }

        [Fact]
        public void KillsOnlyProcessesOverTheirTime()
        {
            string name = NewName();
            string otherName = NewName();
            Process overLimit = this.StartProcess(name);
            Process withinLimit = this.StartProcess(otherName);
            // The first limit names a folder path with an .exe suffix, and the test expects it to
            // match the bare process name. The second process gets an hour, so it must outlive the
            // first.
            this.WriteSettings(Limit("some/dir/" + name + ".exe", 1) + Limit(otherName, 3600));
            this.StartController();

            Assert.True(WaitFor(() => overLimit.HasExited));
            Assert.False(withinLimit.HasExited);
        }

        [Fact]
        public void FollowsTheSettingsFileWhenWrittenAndDeleted()
        {
            string name = NewName();
            Process first = this.StartProcess(name);
            this.StartController();
            // There is no settings file yet, so there are no limits and nothing may be killed
            // during these 2.5 seconds.
            Thread.Sleep(2500);
            Assert.False(first.HasExited);

            this.WriteSettings(Limit(name, 1));
            Assert.True(WaitFor(() => first.HasExited));

            // a partly written file keeps the last settings
            File.WriteAllText(this.settingsFile, "<ProcessConfigurationT><TimeLim");
            Thread.Sleep(2500);
            // This process starts after the broken write, so it is only killed if the earlier
            // 1-second limit is still in force.
            Process second = this.StartProcess(name);
            Assert.True(WaitFor(() => second.HasExited));

            // the reload waits a second before it reads
            File.Delete(this.settingsFile);
            Thread.Sleep(2500);
            Process third = this.StartProcess(name);
            Thread.Sleep(3000);
            // After the delete, the 1-second limit no longer applies, so the process must survive
            // three seconds.
            Assert.False(third.HasExited);
        }

        [Fact]
        public void LeavesProcessesAloneAfterStop()
        {
            string name = NewName();
            this.WriteSettings(Limit(name, 1));
            // Stop follows Start at once. A process started two seconds later with a 1-second
            // limit must still be running three seconds after that.
            this.StartController().Stop();
            Thread.Sleep(2000);

            Process process = this.StartProcess(name);
            Thread.Sleep(3000);
            Assert.False(process.HasExited);
        }

        [Fact]
        public void InvalidSettingsFileThrowsFromTheConstructor()
        {
            File.WriteAllText(this.settingsFile, "<ProcessConfigurationT><TimeLimits>");

            // The controller is not registered for Dispose here because the constructor is
            // expected to throw.
            Assert.Throws<InvalidOperationException>(() => new ProcessController(this.NewParameter()));
        }

        [Fact]
        public void SettingsWithoutTimeLimitsLoadAsNoLimits()
        {
            this.WriteSettings(Limit(NewName(), 1));
            this.StartController();

            // a reload that throws on the thread pool ends the test run itself
            File.WriteAllText(this.settingsFile, "<ProcessConfigurationT />");
            Thread.Sleep(2500);
            // A new controller loads the file without TimeLimits in its constructor. The test has
            // no assertions and passes as long as nothing throws.
            this.StartController();
        }

        /// <summary>
        /// The name is "pcb" plus at most nine digits, so it is at most 12 characters long.
        /// </summary>
        private static string NewName()
        {
            // Linux matches process names on their first 15 characters only.
            return "pcb" + Random.Shared.Next(1000000000);
        }

        private static string Limit(string processName, int time)
        {
            return "<ProcessTimeLimitT><ProcessName>" + processName + "</ProcessName><Time>" + time + "</Time></ProcessTimeLimitT>";
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // WaitFor polls every 100 ms until the deadline, then checks once more, so the result
            // reflects the state at the end.
            DateTime deadline = DateTime.Now.AddSeconds(10);
            while (!condition() && DateTime.Now < deadline)
            {
                Thread.Sleep(100);
            }

            return condition();
        }

        private void WriteSettings(string limits)
        {
            File.WriteAllText(this.settingsFile, "<ProcessConfigurationT><TimeLimits>" + limits + "</TimeLimits></ProcessConfigurationT>");
        }

        private Process StartProcess(string name)
        {
            // a copy of sleep from PATH in the test's own folder, so that its process carries the unique name
            string sleepFolder = Array.Find(Environment.GetEnvironmentVariable("PATH").Split(':'), (string pathFolder) => File.Exists(Path.Combine(pathFolder, "sleep")));
            // PATH is split on ':', so this helper assumes a Unix-like system where sleep is found
            // on PATH.
            string binary = Path.Combine(this.folder, name);
            File.Copy(Path.Combine(sleepFolder, "sleep"), binary, true);
            // An argument of 600 keeps the copy alive for ten minutes, far longer than any test.
            Process process = Process.Start(binary, "600");
            this.processes.Add(process);
            return process;
        }

        private ProcessControllerParameterT NewParameter()
        {
            ProcessControllerParameterT parameter = new ProcessControllerParameterT();
            parameter.ConfigurationPath = this.folder;
            parameter.Duration = 1;
            return parameter;
        }

        private ProcessController StartController()
        {
            ProcessController controller = new ProcessController(this.NewParameter());
            controller.Start();
            // Registered controllers are stopped in Dispose.
            this.controllers.Add(controller);
            return controller;
        }
    }
}
