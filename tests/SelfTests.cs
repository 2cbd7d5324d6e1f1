/*
 * Runs the built Lanravik.exe under mono in three modes and checks the exit codes: 0 for the
 * self-test and the UI smoke run, and 2 when started with an origin other than its own.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Lanravik.Tests {
    public class SelfTests {
        static int Run(string mode) {
            // The exe is taken from the test assembly's folder, and App.Exit waits at most 60000
            // ms.
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Lanravik.exe");
            return App.Exit(new ProcessStartInfo("mono", "\"" + exe + "\" " + mode) { UseShellExecute = false }, 60000);
        }

        [Fact]
        public void SelfTestChecksPass() => Assert.Equal(0, Run("--self-test"));

        [Fact]
        public void UiSmokeSeesThePageReady() => Assert.Equal(0, Run("--ui-smoke"));

        [Fact]
        public void HostRefusesAnotherOrigin() => Assert.Equal(2, Run("chrome-extension://other/"));
    }
}
