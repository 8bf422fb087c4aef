/*
 * Checks that ClosePcSyncIfExists ends a running process named like the PC sync tool. The copy
 * sleeps for 60 seconds, so it must exit within five seconds of the call; the finally block kills
 * it and deletes the folder either way.
 */
using System.Diagnostics;
using System.IO;
using NClientSync;
using Xunit;

namespace NClientSync.Tests
{
    [Collection("Process state")]
    public class ClosePcSyncTests
    {
        [Fact]
        public void KillsARunningPcSync2()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, "PcSync2");
            // The test needs a Unix system that has /bin/sleep.
            File.Copy("/bin/sleep", exe);
            Process pcSync = Process.Start(exe, "60");
            try
            {
                new NPIMClientSync().ClosePcSyncIfExists();
                Assert.True(pcSync.WaitForExit(5000));
            }
            finally
            {
                if (!pcSync.HasExited) pcSync.Kill();
                Directory.Delete(dir, true);
            }
        }
    }
}
