using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static IxvaBex.Utility.Utility;

namespace IxvaBex.Tests
{
    public class UtilityTests : TempFolder
    {
        [Fact]
        public void RunProgramCapturesOutputAndFailsOnItsExitCodeWhenAsked()
        {
            var pipes = new Pipes("test");
            // Passing false returns the nonzero code 3. With the defaults, a nonzero exit throws.
            Assert.Equal(3, RunProgram("/bin/sh", "-c \"echo one; echo two; exit 3\"", dir, null, false, pipes));
            Assert.Equal(new[] { "one", "two" }, pipes.GetOutputLines());
            Assert.Throws<Exception>(() => RunProgram("/bin/sh", "-c \"exit 4\"", dir));
            Assert.Equal(0, RunProgram("/bin/sh", "-c true", dir));

            // More than a pipe holds, on stderr before stdout ends.
            var big = new Pipes("big");
            // 200000 bytes on stderr fill the pipe unless it is drained while stdout is read. The
            // 10 s wait turns a hang into a failure. Only stdout lines are captured.
            Assert.True(Task.Run(() => RunProgram("/bin/sh", "-c \"head -c 200000 /dev/zero >&2; echo done\"", dir, null, true, big)).Wait(10000));
            Assert.Equal(new[] { "done" }, big.GetOutputLines());
        }

        [Fact]
        public void ABuildEnvironmentSetsVariablesTheParentAlreadyHas()
        {
            // PATH is already set in the parent, so giving it again must not fail.
            var env = new Dictionary<string, string> { { "PATH", Environment.GetEnvironmentVariable("PATH") }, { "X", "1" } };
            Assert.Equal(0, RunProgram("/bin/sh", "-c \"test $X = 1\"", dir, env));
            var program = new RunKillableProgram("/bin/sh", "-c \"test $X = 1\"", dir, env, false);
            Assert.True(program.process.WaitForExit(5000));
            Assert.Equal(0, program.process.ExitCode);
        }

        [Fact]
        public void KillGivesTheOutputOfAProgramThatEndsInItsGraceSecond()
        {
            // More than a pipe holds, then it waits, and ends 0.3 s after it is asked to close.
            var program = new RunKillableProgram("/bin/sh",
                "-c \"trap 'sleep 0.3; exit' TERM; yes | head -c 100000; echo done; touch ready; sleep 9 >/dev/null 2>&1 & wait\"", dir);
            // Waits at most 250 × 20 ms = 5 s for the script to reach its wait.
            for (int i = 0; i < 250 && !File.Exists(FilePath("ready")); i++)
                Thread.Sleep(20);
            // The TERM trap holds the script 0.3 s, and its earlier output must still be returned.
            program.Kill(out bool wasStillRunning, out string[] output);
            Assert.True(wasStillRunning);
            Assert.Equal("done", output.Last());
        }

        [Fact]
        public void RunAirShellRunsTheInstalledHip()
        {
            // With no hip.exe in the folder, the path is refused.
            Assert.Throws<Exception>(() => SetAirShellPath(dir));
            File.WriteAllText(FilePath("hip.exe"), "#!/bin/sh\necho \"args: $*\"\n");
            Process.Start("chmod", "+x " + FilePath("hip.exe")).WaitForExit();
            SetAirShellPath(dir);
            // The given arguments follow "-s", and stdout comes back as lines.
            Assert.Equal(new[] { "args: -s status now" }, RunAirShell("status now"));
        }
    }
}
