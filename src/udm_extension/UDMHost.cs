/*
 * Runs as a stdio host that reads length-prefixed JSON requests, answers "ping" and "launch"
 * commands, and starts a local UDM.exe when its HTTP bridge on the loopback port does not answer.
 * Main first tries a silent launch, then loops: ReadMessage decodes a frame, ExtractJsonValue
 * pulls out "cmd", PingBridge probes the bridge, FindUdmExe locates the executable, and
 * SendMessage writes the reply in the same framing. The loop ends when input closes or a frame is
 * rejected, and any exception ends the host without a reply.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Threading;

namespace UDMHost {
    class Program {
        /// <summary>
        /// Loopback port where PingBridge requests /ping.
        /// </summary>
        const int BRIDGE_PORT = 8765;

        static void Main(string[] args) {
            try {
                AutoLaunchUdmIfClosed();
                while (true) {
                    string msg = ReadMessage();
                    // Null means the input stream closed or the frame length was rejected, so the
                    // host exits.
                    if (msg == null) break;
                    string cmd = ExtractJsonValue(msg, "cmd");
                    if (cmd == "ping") {
                        bool running = PingBridge();
                        SendMessage("{\"ok\":true,\"running\":" + (running ? "true" : "false") + "}");
                    } else if (cmd == "launch") {
                        // A bridge that already answers yields started:false, and no second
                        // process is spawned.
                        if (PingBridge()) {
                            SendMessage("{\"ok\":true,\"started\":false}");
                        } else {
                            string exe = FindUdmExe();
                            if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) {
                                SendMessage("{\"ok\":false,\"error\":\"udm_not_found\",\"message\":\"UDM.exe not found\"}");
                            } else {
                                try {
                                    var psi = new System.Diagnostics.ProcessStartInfo(exe, "--minimized");
                                    psi.WorkingDirectory = Path.GetDirectoryName(exe);
                                    psi.UseShellExecute = false;
                                    System.Diagnostics.Process.Start(psi);
                                } catch (Exception ex) {
                                    SendMessage("{\"ok\":false,\"error\":\"spawn_failed\",\"message\":\"" + Escape(ex.Message) + "\"}");
                                    // Skips the wait and the success reply, so this request gets
                                    // only the error reply.
                                    continue;
                                }
                                bool up = false;
                                // Polls every 300 ms for up to 20 s, and each probe may add up to
                                // its 800 ms timeout; started:false means the process was spawned
                                // but the bridge was not confirmed in time.
                                var deadline = DateTime.Now.AddSeconds(20);
                                while (DateTime.Now < deadline) {
                                    Thread.Sleep(300);
                                    if (PingBridge()) { up = true; break; }
                                }
                                SendMessage("{\"ok\":true,\"started\":" + (up ? "true" : "false") + "}");
                            }
                        }
                    } else {
                        // An unknown command, or a missing one for which ExtractJsonValue returns
                        // "", gets a bare ok reply.
                        SendMessage("{\"ok\":true}");
                    }
                }
            } catch {}
        }

        static string ReadMessage() {
            Stream stdin = Console.OpenStandardInput();
            byte[] lenBuf = new byte[4];
            int read = 0;
            // Stream.Read may return fewer bytes than asked, so it loops until all 4 length bytes
            // arrive.
            while (read < 4) {
                int n = stdin.Read(lenBuf, read, 4 - read);
                if (n <= 0) return null;
                read += n;
            }
            // BitConverter uses machine byte order; on little-endian Windows the bytes 10 00 00 00
            // give 16.
            int len = BitConverter.ToInt32(lenBuf, 0);
            // Zero, negative or over 1,000,000 byte lengths return null, which ends the session.
            if (len <= 0 || len > 1000000) return null;
            byte[] buf = new byte[len];
            read = 0;
            while (read < len) {
                int n = stdin.Read(buf, read, len - read);
                if (n <= 0) return null;
                read += n;
            }
            return Encoding.UTF8.GetString(buf);
        }

        static void SendMessage(string json) {
            Stream stdout = Console.OpenStandardOutput();
            byte[] data = Encoding.UTF8.GetBytes(json);
            // Same 4-byte prefix as input: the 11-byte {"ok":true} is preceded by 0B 00 00 00 on
            // little-endian.
            byte[] lenBuf = BitConverter.GetBytes(data.Length);
            stdout.Write(lenBuf, 0, 4);
            stdout.Write(data, 0, data.Length);
            stdout.Flush();
        }

        static bool PingBridge() {
            try {
                var req = WebRequest.Create("http://127.0.0.1:" + BRIDGE_PORT + "/ping");
                req.Timeout = 800;
                req.Method = "GET";
                using (var resp = (HttpWebResponse)req.GetResponse()) {
                    if (resp.StatusCode == HttpStatusCode.OK) {
                        using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
                            string body = sr.ReadToEnd();
                            // A 200 reply counts only if the body contains both quoted tokens
                            // somewhere; it is not parsed as JSON. Refusals, timeouts and
                            // non-success statuses end in the catch and return false.
                            return body.Contains("\"app\"") && body.Contains("\"UDM\"");
                        }
                    }
                }
            } catch {}
            return false;
        }

        /// <summary>
        /// Same spawn as the launch command, but errors are swallowed and nothing waits for the
        /// bridge.
        /// </summary>
        static void AutoLaunchUdmIfClosed() {
            try {
                if (PingBridge()) return;
                string exe = FindUdmExe();
                if (!string.IsNullOrEmpty(exe) && File.Exists(exe)) {
                    var psi = new System.Diagnostics.ProcessStartInfo(exe, "--minimized");
                    psi.WorkingDirectory = Path.GetDirectoryName(exe);
                    psi.UseShellExecute = false;
                    System.Diagnostics.Process.Start(psi);
                }
            } catch {}
        }

        /// <summary>
        /// Checks in order the host's own folder, its UDM_App subfolder, the per-user Programs
        /// folder, Program Files and Program Files (x86); the first existing path wins, else null.
        /// </summary>
        static string FindUdmExe() {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string p1 = Path.Combine(baseDir, "UDM.exe");
            if (File.Exists(p1)) return p1;
            string p2 = Path.Combine(baseDir, "UDM_App", "UDM.exe");
            if (File.Exists(p2)) return p2;
            string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string p3 = Path.Combine(localApp, "Programs", "UDM", "UDM.exe");
            if (File.Exists(p3)) return p3;
            string progFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string p4 = Path.Combine(progFiles, "UDM", "UDM.exe");
            if (File.Exists(p4)) return p4;
            string progFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string p5 = Path.Combine(progFilesX86, "UDM", "UDM.exe");
            if (File.Exists(p5)) return p5;
            return null;
        }

        /// <summary>
        /// Finds the first occurrence of the quoted key, then returns the text between the next two
        /// quotes after the colon, e.g. {"cmd":"ping"} gives ping; "" if any piece is missing.
        /// </summary>
        static string ExtractJsonValue(string json, string key) {
            string search = "\"" + key + "\"";
            int idx = json.IndexOf(search);
            if (idx < 0) return "";
            int colon = json.IndexOf(':', idx + search.Length);
            if (colon < 0) return "";
            int q1 = json.IndexOf('"', colon + 1);
            if (q1 < 0) return "";
            int q2 = json.IndexOf('"', q1 + 1);
            if (q2 < 0) return "";
            return json.Substring(q1 + 1, q2 - q1 - 1);
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslashes added for quotes
        /// are not doubled again.
        /// </summary>
        static string Escape(string s) {
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
