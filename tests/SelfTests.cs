using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Lanravik.Tests {
    public class SelfTests {
        static int Run(string mode) {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Lanravik.exe");
            // Mono now and then hangs on its way out after Main has returned: such a run is killed and run again.
            for (var run = 0; ; run++)
                using (var p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + mode) { UseShellExecute = false })) {
                    if (p.WaitForExit(60000)) return p.ExitCode;
                    p.Kill();
                    Assert.Equal(0, run);
                }
        }

        [Fact]
        public void SelfTestChecksPass() => Assert.Equal(0, Run("--self-test"));

        [Fact]
        public void UiSmokeSeesThePageReady() => Assert.Equal(0, Run("--ui-smoke"));

        [Fact]
        public void HostRefusesAnotherOrigin() => Assert.Equal(2, Run("chrome-extension://other/"));
    }
}
