/*
 * Runs the built host under dotnet in a fresh temporary folder and talks to it over stdin and
 * stdout. Every message in both directions is a 4-byte length followed by that many bytes of UTF-8
 * JSON. Each case fills the folder in setUp, sends commands in talk, and then has WithHost kill
 * the host's process tree and delete the folder. Some cases also copy the UDM files in, so that
 * the host can find and start a UDM that answers on the bridge port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace UDMHost.Tests {
    // Runs the built host as the browser does, each case in a fresh folder; the cases share port 8765, so they stay in one class.
    public class HostTests {
        /// <summary>
        /// These files are copied as one set, into either UDM_App or the host's own folder.
        /// </summary>
        static readonly string[] UdmFiles = { "UDM.exe", "UDM.exe.dll", "UDM.exe.runtimeconfig.json" };

        static void Copy(string to, params string[] names) {
            Directory.CreateDirectory(to);
            // Sources come from the test output directory. File.Copy without overwrite throws if a
            // name already exists in the target.
            foreach (string name in names) File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(to, name));
        }

        // setUp fills the host's folder before the host starts; afterwards the host and the UDM.exe it started are ended.
        static void WithHost(Action<string> setUp, Action<Process, string> talk) {
            // The "N" format is 32 hex digits without hyphens, so each run gets its own folder.
            string dir = Path.Combine(Path.GetTempPath(), "udmhost-" + Guid.NewGuid().ToString("N"));
            Copy(dir, "UDMHost.dll", "UDMHost.runtimeconfig.json");
            setUp(dir);
            var psi = new ProcessStartInfo("dotnet", Path.Combine(dir, "UDMHost.dll"));
            psi.WorkingDirectory = dir;
            // HOME and the working directory both point at this folder, which is where the cases
            // place UDM_App.
            psi.Environment["HOME"] = dir;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            Process host = Process.Start(psi);
            try {
                talk(host, dir);
            } finally {
                // Killing the whole tree also ends any UDM.exe the host launched; otherwise it
                // would keep port 8765 and skew the later cases.
                host.Kill(true);
                host.WaitForExit();
                Directory.Delete(dir, true);
            }
        }

        static void WriteLength(Process host, int length) {
            // BitConverter uses the machine's byte order, so on little-endian hardware the length
            // 14 is sent as 0E 00 00 00.
            host.StandardInput.BaseStream.Write(BitConverter.GetBytes(length), 0, 4);
            host.StandardInput.BaseStream.Flush();
        }

        static string Ask(Process host, string cmd) {
            // The command is spliced in unescaped, so it must be a plain word; "ping" gives
            // {"cmd":"ping"}, which is 14 bytes.
            byte[] data = Encoding.UTF8.GetBytes("{\"cmd\":\"" + cmd + "\"}");
            WriteLength(host, data.Length);
            host.StandardInput.BaseStream.Write(data, 0, data.Length);
            host.StandardInput.BaseStream.Flush();
            byte[] length = new byte[4];
            // This blocks until all 4 bytes arrive and throws EndOfStreamException if the host
            // closes stdout first.
            host.StandardOutput.BaseStream.ReadExactly(length);
            byte[] reply = new byte[BitConverter.ToInt32(length, 0)];
            host.StandardOutput.BaseStream.ReadExactly(reply);
            return Encoding.UTF8.GetString(reply);
        }

        [Fact]
        public void WithoutUdm_LaunchIsNotFound_OtherCommandIsOk() {
            WithHost(dir => {}, (host, dir) => {
                // A launch failure does not end the session, since the next command still gets an
                // answer.
                Assert.Equal("{\"ok\":false,\"error\":\"udm_not_found\",\"message\":\"UDM.exe not found\"}", Ask(host, "launch"));
                Assert.Equal("{\"ok\":true}", Ask(host, "hello"));
            });
        }

        [Fact]
        public void Launch_UdmNotRunnable_SpawnFailed() {
            WithHost(dir => {
                Directory.CreateDirectory(Path.Combine(dir, "UDM_App"));
                // An empty file passes the existence check but cannot run, so the reply names its
                // full path.
                File.WriteAllText(Path.Combine(dir, "UDM_App", "UDM.exe"), "");
            }, (host, dir) => {
                string reply = Ask(host, "launch");
                Assert.StartsWith("{\"ok\":false,\"error\":\"spawn_failed\",\"message\":\"", reply);
                Assert.Contains(Path.Combine(dir, "UDM_App", "UDM.exe"), reply);
            });
        }

        [Fact]
        public void Launch_StartsUdm_ThenPingSeesItRunning() {
            WithHost(dir => {}, (host, dir) => {
                // Port 8765 is empty at first, and the second launch reports started false because
                // UDM already answers.
                Assert.Equal("{\"ok\":true,\"running\":false}", Ask(host, "ping"));
                Copy(Path.Combine(dir, "UDM_App"), UdmFiles);
                Assert.Equal("{\"ok\":true,\"started\":true}", Ask(host, "launch"));
                Assert.Equal("{\"ok\":true,\"running\":true}", Ask(host, "ping"));
                Assert.Equal("{\"ok\":true,\"started\":false}", Ask(host, "launch"));
            });
        }

        [Fact]
        public void Start_LaunchesUdmFromOwnFolder() {
            WithHost(dir => Copy(dir, UdmFiles), (host, dir) => {
                string reply = "";
                // This polls up to 50 times at 200 ms, about 10 seconds, waiting for the host's
                // own startup launch.
                for (int i = 0; i < 50 && !reply.Contains("true}"); i++) {
                    Thread.Sleep(200);
                    reply = Ask(host, "ping");
                }
                Assert.Equal("{\"ok\":true,\"running\":true}", reply);
            });
        }

        [Fact]
        public void Ping_OtherServerOnBridgePort_IsNotUdm() {
            // A foreign server on the bridge port returns another app name, so a ping counts as
            // running only when the body says UDM.
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:8765/");
            listener.Start();
            Task.Run(() => {
                while (true) {
                    HttpListenerContext ctx = listener.GetContext();
                    ctx.Response.OutputStream.Write(Encoding.UTF8.GetBytes("{\"app\":\"Other\"}"));
                    ctx.Response.Close();
                }
            });
            try {
                WithHost(dir => {}, (host, dir) => Assert.Equal("{\"ok\":true,\"running\":false}", Ask(host, "ping")));
            } finally { listener.Close(); }
        }

        [Theory]
        [InlineData(null)]
        [InlineData(0)]
        [InlineData(1000001)]
        public void Host_Ends_OnClosedStdinOrLengthOutOfRange(int? length) {
            WithHost(dir => {}, (host, dir) => {
                // The null case closes stdin, while 0 and 1000001 are lengths the host must reject
                // by exiting.
                if (length == null) host.StandardInput.Close(); else WriteLength(host, length.Value);
                // WaitForExit returns false if the host is still running after 10 seconds.
                Assert.True(host.WaitForExit(10000));
            });
        }
    }
}
