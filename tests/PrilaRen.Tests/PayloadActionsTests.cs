/*
 * Tests PayloadActions by running small shell scripts written into a fresh temporary directory, so
 * these tests need sh and chmod. Output lines from the actions reach the Log callback and process
 * ids reach the pids list, and the assertions read both lists. The cases cover phase filtering and
 * order, stopping at the first failure, running a file from the path with {LogDir} replaced,
 * uninstalling an existing version, and deep cloning.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using PrilaRen;
using Xunit;

namespace PrilaRen.Tests
{
    public class PayloadActionsTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "PrilaRenTests_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Log adds to this list under a lock on the list itself, so concurrent callbacks can't
        /// corrupt it.
        /// </summary>
        private readonly List<string> logged = new List<string>();
        private readonly List<int> pids = new List<int>();

        public PayloadActionsTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private void Log(string line)
        {
            lock (logged) logged.Add(line);
        }

        /// <summary>
        /// Writes an executable script into dir and returns an action that names it by bare file
        /// name, to be resolved against the directory passed to the run.
        /// </summary>
        private PayloadActionItem Script(string phase, string name, string body)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            Process.Start("chmod", "+x " + path).WaitForExit();
            return new PayloadActionItem { phase = phase, file = name };
        }

        private Task<int> Run(PayloadActions payload, string phase)
        {
            // dir is passed for both directory arguments, with run.log inside it.
            return payload.ExecutePhaseAsync(phase, dir, dir, Path.Combine(dir, "run.log"), Log, id => pids.Add(id));
        }

        [Fact]
        public async Task PhaseRunsOnlyItsOwnActionsInOrder()
        {
            var payload = new PayloadActions
            {
                type = "general",
                actions = new[]
                {
                    Script("install", "a.sh", "echo first; echo problem >&2"),
                    Script("uninstall", "b.sh", "echo removed"),
                    Script("Install", "c.sh", "echo second")
                }
            };

            // Phase matching ignores case: install and Install both run for INSTALL, and the
            // uninstall action doesn't.
            Assert.Equal(App.INSTALLER_SUCCESS, await Run(payload, "INSTALL"));

            // Lines written to standard error are logged as well.
            Assert.Contains("problem", logged);
            Assert.DoesNotContain("removed", logged);
            Assert.True(logged.IndexOf("first") >= 0 && logged.IndexOf("first") < logged.IndexOf("second"));
            // One pid is reported for each action that ran.
            Assert.Equal(2, pids.Count);
            Assert.All(pids, pid => Assert.True(pid > 0));
        }

        [Fact]
        public async Task FailureStopsThePhase()
        {
            var payload = new PayloadActions
            {
                actions = new[]
                {
                    Script("install", "fail.sh", "exit 5"),
                    Script("install", "never.sh", "echo never")
                }
            };

            // Exit codes are 8 bits wide here, so a child can't give the reboot code 3010.
            Assert.Equal(5, await Run(payload, "install"));
            // The second action never started once the first one failed.
            Assert.DoesNotContain("never", logged);
            // A phase with no actions succeeds.
            Assert.Equal(App.INSTALLER_SUCCESS, await Run(payload, "nothing"));
        }

        [Fact]
        public async Task FileOutsideBaseDirRunsFromPathWithLogDirReplaced()
        {
            var payload = new PayloadActions
            {
                actions = new[] { new PayloadActionItem { phase = "install", file = "sh", args = "-c \"echo dir={LogDir}\"" } }
            };

            // sh isn't in dir, so it is found on the path, and {LogDir} in its arguments becomes
            // dir.
            Assert.Equal(App.INSTALLER_SUCCESS, await Run(payload, "install"));
            Assert.Contains("dir=" + dir, logged);
        }

        [Fact]
        public async Task UninstallExistingRunsTheUninstallActions()
        {
            var payload = new PayloadActions
            {
                actions = new[] { Script("install", "i.sh", "echo installed"), Script("uninstall", "u.sh", "echo removed") }
            };

            // Must log the given version and run only the uninstall actions.
            int exitCode = await payload.UninstallExisting("1.2.3.4", dir, dir, Path.Combine(dir, "run.log"), Log, id => pids.Add(id));

            Assert.Equal(App.INSTALLER_SUCCESS, exitCode);
            Assert.Contains(logged, line => line.Contains("1.2.3.4"));
            Assert.Contains("removed", logged);
            Assert.DoesNotContain("installed", logged);
        }

        [Fact]
        public void CloneDeepSharesNoArrayWithTheOriginal()
        {
            var original = new PayloadActions
            {
                type = "general",
                actions = new[] { new PayloadActionItem { phase = "install", file = "a.exe", args = "/q" } }
            };

            var clone = original.CloneDeep();
            // Changing the clone's item must leave the original's item untouched, so items are
            // copied too, not only the array.
            clone.actions[0].args = "/changed";

            Assert.NotSame(original.actions, clone.actions);
            Assert.Equal("general", clone.type);
            Assert.Equal("a.exe", clone.actions[0].file);
            Assert.Equal("/q", original.actions[0].args);
        }
    }
}
