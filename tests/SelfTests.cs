using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Lanravik.Tests {
    public class SelfTests {
        [Fact]
        public void SelfTestChecksPass() {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Lanravik.exe");
            var p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --self-test") { UseShellExecute = false });
            Assert.True(p.WaitForExit(60000));
            Assert.Equal(0, p.ExitCode);
        }
    }
}
