/*
 * Checks that the ZTO part's OpenWeb hands its waybill URL to xdg-open. A script placed first on
 * PATH records the argument it receives in a file, and the test polls for that file. PATH is
 * restored and the folder deleted even when the assertion fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Tests
{
    public class OpenWebTests
    {
        [Fact]
        public void OpenWebHandsTheBrowserThePartsUrl()
        {
            // A stand-in xdg-open on the PATH writes the URL it is handed to a file.
            string strDir = Path.Combine(Path.GetTempPath(), "openweb" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(strDir);
            string strOut = Path.Combine(strDir, "url.txt");
            string strScript = Path.Combine(strDir, "xdg-open");
            // The script writes a .tmp file and then renames it, so the polling loop never reads a
            // half-written url.txt.
            File.WriteAllText(strScript, "#!/bin/sh\necho \"$1\" > " + strOut + ".tmp && mv " + strOut + ".tmp " + strOut + "\n");
            Process.Start("chmod", "+x " + strScript).WaitForExit();
            string strPath = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", strDir + ":" + strPath);
            try
            {
                new QueryInZTO.DataSpiderBuilder().OpenWeb("123456");
                // Polls up to 100 times at 100 ms, about ten seconds, because the script runs in
                // its own process.
                for (int i = 0; i < 100 && !File.Exists(strOut); i++)
                {
                    Thread.Sleep(100);
                }
                // echo adds a newline, so the expected text ends with "\n".
                Assert.Equal("http://www.zto.cn/bill.asp?id=123456\n", File.ReadAllText(strOut));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", strPath);
                Directory.Delete(strDir, true);
            }
        }
    }
}
