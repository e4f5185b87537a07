/*
 * Tests launcher helpers against real files and a local HTTP server: CRC logging, version file
 * round trips and remote file existence checks.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace xyss_lanucher_54.Tests
{
    public class LauncherTests
    {
        [Fact]
        public void GetCRC_LogsTheFileCrc32()
        {
            // CRC32 of "123456789" is CBF43926
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "123456789");

            // GetCRC's result is checked only through the log, so the last log line is expected to
            // end with the uppercase hex CRC.
            ZipUtil.GetCRC(file);

            File.Delete(file);
            var lines = File.ReadAllLines(LogMgr.logFile);
            Assert.EndsWith("CBF43926", lines[lines.Length - 1]);
        }

        [Fact]
        public void NeedNewVer_IsTrueUntilUpdateZipVersionWritesTheVersionFile()
        {
            // Deleting the version file first gives NeedNewVer a known no-package state, whatever
            // earlier runs left behind.
            File.Delete(VersionCheck.versionFile);
            Assert.True(VersionCheck.NeedNewVer());

            VersionCheck.UpdateZipVersion();

            Assert.False(VersionCheck.NeedNewVer());

            // an older installed package needs the new one
            File.WriteAllText(VersionCheck.versionFile, "{\"version\":\"0\"}");
            Assert.True(VersionCheck.NeedNewVer());
        }

        [Fact]
        public void ExeVersion_IsOneWithoutFileAndReadsBackUpdateExeVersion()
        {
            // With no exe version file, ExeVersion is expected to fall back to 1.
            File.Delete(VersionCheck.exeFile);
            Assert.Equal(1, VersionCheck.ExeVersion());

            VersionCheck.UpdateExeVersion(7);

            Assert.Equal(7, VersionCheck.ExeVersion());
        }

        [Fact]
        public void HttpFileExist_IsTrueForServedFileAndFalseFor404()
        {
            // Binding to port 0 lets the OS pick a free port, which is released again and reused
            // for the HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            var server = new Thread(() =>
            {
                // Exactly two requests are served, one per assertion below; only /w54_pc_3.zip
                // answers 200, and any other path gets 404.
                for (int i = 0; i < 2; i++)
                {
                    var context = listener.GetContext();
                    context.Response.StatusCode = context.Request.Url.AbsolutePath == "/w54_pc_3.zip" ? 200 : 404;
                    context.Response.Close();
                }
            });
            server.Start();

            try
            {
                Assert.True(DownLoadUtil.HttpFileExist("http://127.0.0.1:" + port + "/w54_pc_3.zip"));
                Assert.False(DownLoadUtil.HttpFileExist("http://127.0.0.1:" + port + "/w54_pc_4.zip"));
            }
            finally
            {
                // Join waits at most five seconds, so a server thread still blocked in GetContext
                // cannot hang the test before the listener is closed.
                server.Join(5000);
                listener.Close();
            }
        }
    }
}
