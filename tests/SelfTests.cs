using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Lanravik.Tests {
    public class SelfTests {
        static int Run(string mode) {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Lanravik.exe");
            var p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + mode) { UseShellExecute = false });
            Assert.True(p.WaitForExit(60000));
            return p.ExitCode;
        }

        [Fact]
        public void SelfTestChecksPass() => Assert.Equal(0, Run("--self-test"));

        [Fact]
        public void UiSmokeSeesThePageReady() => Assert.Equal(0, Run("--ui-smoke"));

        [Fact]
        public void HostRefusesAnotherOrigin() => Assert.Equal(2, Run("chrome-extension://other/"));
    }
}
