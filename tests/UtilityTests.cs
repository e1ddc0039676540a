using System;
using System.Diagnostics;
using System.IO;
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
            Assert.Equal(3, RunProgram("/bin/sh", "-c \"echo one; echo two; exit 3\"", dir, null, false, pipes));
            Assert.Equal(new[] { "one", "two" }, pipes.GetOutputLines());
            Assert.Throws<Exception>(() => RunProgram("/bin/sh", "-c \"exit 4\"", dir));
            Assert.Equal(0, RunProgram("/bin/sh", "-c true", dir));
        }

        [Fact]
        public void RunAirShellRunsTheInstalledHip()
        {
            Assert.Throws<Exception>(() => SetAirShellPath(dir));
            File.WriteAllText(FilePath("hip.exe"), "#!/bin/sh\necho \"args: $*\"\n");
            Process.Start("chmod", "+x " + FilePath("hip.exe")).WaitForExit();
            SetAirShellPath(dir);
            Assert.Equal(new[] { "args: -s status now" }, RunAirShell("status now"));
        }
    }
}
