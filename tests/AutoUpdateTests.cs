/*
 * Exercises AutoUpdateManager's periodic check against descriptor files served by StandIns.Server,
 * and through a local HTTP proxy. Check starts a manager, waits until a log condition holds, and
 * stops the manager in a finally block, so a wait that times out still leaves no checker running
 * into later tests. Each test counts the relevant log lines before it starts, because the log
 * keeps entries from every test in the run. Proxy is a minimal listener: it first answers 407,
 * then forwards the retried request to the server, and records each request line together with the
 * login it carried.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Agent.Data.Remote;
using Agent.SnmpService.Manager;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The auto-update check, through AutoUpdateManager against the config server stand-in's
    /// update descriptors, checking every second.
    /// </summary>
    public class AutoUpdateTests
    {
        private const string Checked = "Autoupdate config file downloaded";
        private const string Failed = "Error while running autoupdate. Error details";

        /// <summary>
        /// Descriptor resolves a file name against the server's files URI, giving the absolute
        /// address the manager downloads.
        /// </summary>
        private static string Descriptor(string name)
        {
            return new Uri(StandIns.Server.FilesUri, name).ToString();
        }

        /// <summary>
        /// The manager must be started before waiting and stopped afterwards. The stop in finally
        /// matters because StopEndsTheChecks measures the log after Check returns.
        /// </summary>
        private static void Check(AutoUpdateManager updates, Func<bool> until)
        {
            updates.Start();
            try
            {
                StandIns.WaitFor(until, 30);
            }
            finally
            {
                updates.Stop();
            }
        }

        [Fact]
        public void ANewerVersionIsDownloadedAndItsInstallFailureLogged()
        {
            // The installer is deleted first, so File.Exists afterwards proves this run downloaded
            // it.
            var installer = Path.Combine(Path.GetTempPath(), "SharpAutoUpdater", "agent-setup.msi");
            File.Delete(installer);
            var failures = StandIns.Count(Failed);

            // The wait needs both the download message and a failure newer than the count taken
            // earlier, so the attempted install is covered too.
            Check(new AutoUpdateManager(Descriptor("AgentUpdate.xml"), 1, null), () => StandIns.Logged("Autoupdater downloaded new installation to " + installer) && StandIns.Logged(Failed, failures));

            Assert.True(StandIns.Logged("Autoupdate found new 99.0.0.0 version"));
            Assert.True(File.Exists(installer));
        }

        [Fact]
        public void AVersionThatIsNotNewerIsNotDownloaded()
        {
            var downloads = StandIns.Count("Autoupdater downloaded new installation");
            var checks = StandIns.Count(Checked);

            Check(new AutoUpdateManager(Descriptor("AgentUpdate-old.xml"), 1, null), () => StandIns.Logged(Checked, checks));

            // The "not newer" descriptor must add no download message after the starting count.
            Assert.False(StandIns.Logged("Autoupdater downloaded new installation", downloads));
        }

        [Fact]
        public void AnUnreachableServerIsLoggedAndCheckedAgain()
        {
            var failures = StandIns.Count(Failed);

            // The threshold is one above the starting count, so a single failed check does not end
            // the wait; the check has to run again.
            Check(new AutoUpdateManager("http://127.0.0.1:18799/AgentUpdate.xml", 1, null), () => StandIns.Logged(Failed, failures + 1));
        }

        [Fact]
        public void AManualProxyIsUsedWithItsLogin()
        {
            // Loopback addresses never go through a proxy, so the server is named by a host
            // name that only the proxy knows.
            var descriptor = Descriptor("AgentUpdate-old.xml").Replace("127.0.0.1", Proxy.ServerName);
            using (var proxy = new Proxy())
            {
                var checks = StandIns.Count(Checked + " using Proxy");

                Check(new AutoUpdateManager(descriptor, 1, null, ProxyAuthentication.Basic, "http://127.0.0.1:" + proxy.Port, "agent", "secret"),
                    () => StandIns.Logged(Checked + " using Proxy", checks));

                // HTTP Basic credentials are the base64 of "user:password", which is the form the
                // proxy records from the Proxy-Authorization header.
                var login = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("agent:secret"));
                // A request sent to a proxy names the absolute URI, which is why the whole
                // descriptor address appears in the recorded request line.
                Assert.Contains("GET " + descriptor + " HTTP/1.1 " + login, proxy.Requests);
            }
        }

        [Fact]
        public void StopEndsTheChecks()
        {
            var updates = new AutoUpdateManager(Descriptor("AgentUpdate-old.xml"), 1, null);
            var checks = StandIns.Count(Checked);
            Check(updates, () => StandIns.Logged(Checked, checks));

            var stopped = StandIns.Count(Checked);
            // The pause spans more than two 1-second intervals, so an unchanged count shows Stop
            // ended the periodic checks.
            Thread.Sleep(2500);
            Assert.Equal(stopped, StandIns.Count(Checked));
        }

        /// <summary>
        /// An HTTP proxy that asks for a login (407) and then fetches what it is asked for from
        /// the config server stand-in, which it knows as ServerName, keeping each request line
        /// with the login it came with.
        /// </summary>
        private sealed class Proxy : IDisposable
        {
            public const string ServerName = "config-server.test";

            /// <summary>
            /// Port 0 lets the operating system choose a free port, and the Port property reads
            /// that choice back after Start.
            /// </summary>
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            public readonly List<string> Requests = new List<string>();

            public Proxy()
            {
                _listener.Start();
                // The background thread lets the test process exit even while Serve is blocked in
                // AcceptTcpClient.
                new Thread(Serve) { IsBackground = true }.Start();
            }

            public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

            private void Serve()
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        // When Dispose stops the listener, AcceptTcpClient throws, and the catch
                        // returns, which ends the thread.
                        client = _listener.AcceptTcpClient();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    using (client)
                    using (var stream = client.GetStream())
                    {
                        var reader = new StreamReader(stream);
                        var request = reader.ReadLine();
                        string line, login = null;
                        // Headers are read up to the blank line that ends them, and only
                        // Proxy-Authorization is kept. A null login means the client sent no
                        // credentials.
                        while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                            if (line.StartsWith("Proxy-Authorization:", StringComparison.OrdinalIgnoreCase))
                                login = line.Substring("Proxy-Authorization:".Length).Trim();
                        // Requests is read by the test thread while this thread adds to it, hence
                        // the lock.
                        lock (Requests)
                            Requests.Add(request + " " + login);

                        // With a login, the request's URI has ServerName swapped back to the
                        // loopback address and is fetched with Proxy = null, so the fetch does not
                        // go through a proxy again. Without a login the body is empty.
                        var body = login == null ? new byte[0] : new WebClient { Proxy = null }.DownloadData(request.Split(' ')[1].Replace(ServerName, "127.0.0.1"));
                        // The 407 with a Basic challenge is what prompts the client to send the
                        // request again with its credentials.
                        var head = login == null ? "HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"proxy\"\r\n" : "HTTP/1.1 200 OK\r\n";
                        // Content-Length and Connection: close let the client read exactly the
                        // body and then open a new connection, which matches this loop's one
                        // request per accepted client.
                        var bytes = Encoding.ASCII.GetBytes(head + "Content-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                        stream.Write(bytes, 0, bytes.Length);
                        stream.Write(body, 0, body.Length);
                    }
                }
            }

            public void Dispose()
            {
                _listener.Stop();
            }
        }
    }
}
