/*
 * End-to-end tests of FenteRa through Companion.exe against the Python portal script
 * stubs/portal.py. The Portal fixture starts that script once for the class on a free loopback
 * port. Before each test, the constructor writes a fresh RelayServerAgent.ini pointing at that
 * port and deletes relay.log. Send then runs the companion under mono with request lines on its
 * input and splits its output into the INI text printed after each request. Value reads single
 * keys from those snapshots, and each test instance uses its own random user ID so accounts in the
 * shared portal never collide.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Threading;
using Xunit;

namespace FenteRa.Tests
{
    /// <summary>
    /// Runs the relay portal stand-in on a free port of this machine for the tests.
    /// </summary>
    public sealed class Portal : IDisposable
    {
        /// <summary>
        /// Passed to the portal script on its command line and compared with the INI's Relayinfo_n,
        /// Stuninfo_0 and Turninfo_0 entries, so their order and text must match what the tests
        /// expect.
        /// </summary>
        public static readonly string[] Relays = { "relay1.localhost:3478", "relay2.localhost:3478" };
        public const string Stun = "stun.localhost:3478";
        public const string Turn = "turn.localhost:3478";

        private readonly Process process;

        public int Port { get; }

        public Portal()
        {
            // Port 0 makes the system choose a free port; the listener is stopped at once so the
            // script can bind that port itself.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            string script = Path.Combine(RepositoryRoot(), "stubs", "portal.py");
            string arguments = string.Format("\"{0}\" {1} --relay {2} --relay {3} --stun {4} --turn {5}",
                                             script, Port, Relays[0], Relays[1], Stun, Turn);
            process = Process.Start(new ProcessStartInfo("python3", arguments)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
            });
            // The empty handler with BeginErrorReadLine keeps draining the script's standard
            // error, so a full pipe cannot stall it.
            process.ErrorDataReceived += (sender, e) => { };
            process.BeginErrorReadLine();

            // Polls every 100 ms until a TCP connect succeeds; once 20 seconds have passed or the
            // script has exited, the filter no longer matches and the SocketException escapes from
            // the constructor.
            for (DateTime until = DateTime.Now.AddSeconds(20); ; Thread.Sleep(100))
            {
                try
                {
                    new TcpClient("127.0.0.1", Port).Close();
                    return;
                }
                catch (SocketException) when (DateTime.Now < until && !process.HasExited)
                {
                }
            }
        }

        private static string RepositoryRoot()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs parent by parent until a folder holds stubs/portal.py; TrimEnd is needed
            // because BaseDirectory ends in a separator, e.g. "/r/tests/bin/" trims to
            // "/r/tests/bin" whose parent is "/r/tests".
            while (!File.Exists(Path.Combine(folder, "stubs", "portal.py")))
            {
                folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
            }
            return folder;
        }

        /// <summary>
        /// Logs a device in at the portal directly, as another program of the user would.
        /// </summary>
        public void LogIn(string userID, string password, string deviceMac, string deviceType)
        {
            // Only the password is escaped, so its < and & arrive as entities; deviceMac fills
            // both the MAC and the device name, which is why DeviceName later reads "laptop".
            using (WebClient client = new WebClient())
            {
                client.UploadString(string.Format("https://localhost:{0}/aae/login", Port),
                    "<login><userid>" + userID + "</userid><passwd>" + SecurityElement.Escape(password) + "</passwd>" +
                    "<devicemd5mac>" + deviceMac + "</devicemd5mac><devicename>" + deviceMac + "</devicename>" +
                    "<deviceservice>0005</deviceservice><devicetype>" + deviceType + "</devicetype></login>");
            }
        }

        public void Dispose()
        {
            // Waiting after Kill ensures the script has ended before the test run goes on.
            process.Kill();
            process.WaitForExit();
        }
    }

    /// <summary>
    /// Each test drives FenteRa through the companion stand-in, which starts it and sends it one
    /// request a line, against the portal stand-in.
    /// </summary>
    public class JobTests : IClassFixture<Portal>
    {
        // XML's special characters, so that the masking in relay.log must match the escaped text.
        private const string Password = "Se<cr>et&1";

        /// <summary>
        /// The companion is started from this folder, so these are the same files it prints and
        /// FenteRa writes.
        /// </summary>
        private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string IniPath = Path.Combine(Folder, "RelayServerAgent.ini");
        private static readonly string LogPath = Path.Combine(Folder, "relay.log");

        private readonly Portal portal;
        /// <summary>
        /// xUnit builds a new instance for every test, so every test registers a new 16-character
        /// user.
        /// </summary>
        private readonly string user = "user" + Guid.NewGuid().ToString("N").Substring(0, 12);

        public JobTests(Portal portal)
        {
            this.portal = portal;
            // Runs before every test, so no INI key or log line carries over from an earlier test.
            NewIni();
            File.Delete(LogPath);
        }

        /// <summary>
        /// A RelayServerAgent.ini that points FenteRa at the portal stand-in and holds nothing else.
        /// </summary>
        private void NewIni()
        {
            // Written with \n endings; Value strips any \r the program adds on rewrite.
            File.WriteAllText(IniPath, "[Common]\nPortalURL=https://localhost:" + portal.Port + "\n");
        }

        [Fact]
        public void Registration_AddsTheUser_AndRefusesATakenID()
        {
            // ini[0] is the area request, ini[1] the first registration (0) and ini[2] the repeat
            // with the same ID, refused with 160.
            List<string> ini = Send("5011 " + user + " " + Password, "5015 " + user + " " + Password, "5015 " + user + " other");

            Assert.Equal("0", Value(ini[1], "Common", "Result"));
            Assert.Equal("160", Value(ini[2], "Common", "Result"));
        }

        [Fact]
        public void ServiceAreaAndLogin_WriteTheSession_AndMaskThePassword()
        {
            List<string> ini = Send("5011 " + user + " " + Password, "5015 " + user + " " + Password,
                                    "5013 " + user + " " + Password, "5013 " + user + " wrong");

            // AreaURL is already set after the first request, 5011.
            Assert.Equal("https://localhost:" + portal.Port, Value(ini[0], "Common", "AreaURL"));
            Assert.Equal("0", Value(ini[2], "Common", "Result"));
            foreach (string key in new[] { "CusID", "UserTicket", "DeviceTicket", "DeviceID" })
            {
                Assert.NotEqual("", Value(ini[2], "Common", key));
            }
            // ini[2] is the 5013 login; the relay at index 1 must be the second one given to the
            // portal.
            Assert.Equal("0,1", Value(ini[2], "Common", "Ssoflag"));
            Assert.Equal("2", Value(ini[2], "Common", "RelayCount"));
            Assert.Equal(Portal.Relays[1], Value(ini[2], "Common", "Relayinfo_1"));
            Assert.Equal("1", Value(ini[2], "Common", "StunCount"));
            Assert.Equal(Portal.Stun, Value(ini[2], "Common", "Stuninfo_0"));
            Assert.Equal("1", Value(ini[2], "Common", "TurnCount"));
            Assert.Equal(Portal.Turn, Value(ini[2], "Common", "Turninfo_0"));
            // A wrong password at login gives 144, unlike the 16 the 5005 request gives.
            Assert.Equal("144", Value(ini[3], "Common", "Result"));

            string log = File.ReadAllText(LogPath);
            Assert.Contains("<passwd>***</passwd>", log);
            Assert.DoesNotContain(SecurityElement.Escape(Password), log);
        }

        [Fact]
        public void Authorisation_LogsIn_AndGives16ForAWrongPassword()
        {
            // The user is registered first, then the INI is reset, so 5005 must find AreaURL on
            // its own, as ini[0] checks.
            Send("5011 " + user + " " + Password, "5015 " + user + " " + Password);
            NewIni();

            List<string> ini = Send("5005 " + user + " " + Password, "5005 " + user + " wrong");

            Assert.Equal("0", Value(ini[0], "Common", "Result"));
            Assert.Equal("https://localhost:" + portal.Port, Value(ini[0], "Common", "AreaURL"));
            Assert.NotEqual("", Value(ini[0], "Common", "DeviceTicket"));
            Assert.Equal("16", Value(ini[1], "Common", "Result"));
        }

        [Fact]
        public void Tickets_AuthoriseAndLogIn_MaskingTheTicket_AndAnUnknownTicketIsRefused()
        {
            // The last snapshot is the one after 5013, which holds the user ticket; the log is
            // cleared so the masking check covers only the ticket requests.
            string ticket = Value(LogIn().Last(), "Common", "UserTicket");
            File.Delete(LogPath);

            List<string> ini = Send("5012 " + ticket, "5014 " + ticket, "5010 " + ticket,
                                    "5010 unknown", "5012 unknown", "5014 unknown");

            // Results come in request order: the three known-ticket requests succeed, while an
            // unknown ticket gives 16 for 5010, 133 for 5012 and 149 for 5014.
            Assert.Equal(new[] { "0", "0", "0", "16", "133", "149" }, ini.Select(i => Value(i, "Common", "Result")));
            string log = File.ReadAllText(LogPath);
            Assert.Contains("<userticket>***</userticket>", log);
            Assert.DoesNotContain(ticket, log);
        }

        [Fact]
        public void DeviceList_WritesTheDevices_LeavingOutType13()
        {
            LogIn();
            // Three devices are logged in: the test's own, a type 13 one and a type 01 one; only
            // two must be listed.
            portal.LogIn(user, Password, "television", "13");
            portal.LogIn(user, Password, "laptop", "01");

            string ini = Send("5006").Single();

            Assert.Equal("0", Value(ini, "Common", "Result"));
            Assert.Equal("2", Value(ini, "Common", "DeviceCount"));
            // Device_0 is the device FenteRa itself logged in, and an empty Device_2 shows no
            // third section.
            Assert.Equal(Value(ini, "Common", "DeviceID"), Value(ini, "Device_0", "DeviceID"));
            Assert.Equal("laptop", Value(ini, "Device_1", "DeviceName"));
            Assert.Equal("", Value(ini, "Device_2", "DeviceID"));
        }

        [Fact]
        public void UpdateProfile_ReachesThePortal()
        {
            // The three sign-up requests come first, so index 3 is the 5008 answer and index 4 the
            // device list after it.
            List<string> ini = LogIn("5008 2", "5006");

            Assert.Equal("0", Value(ini[3], "Common", "Result"));
            Assert.Equal("2", Value(ini[4], "Device_0", "DeviceStatus"));
        }

        [Fact]
        public void KeepAlive_KeepsTheSession_AndLeavesResult()
        {
            // The repeated registration sets Result to 160; ini[4] still holding 160 shows 5009
            // does not write Result, so its outcome is checked in the log.
            List<string> ini = LogIn("5015 " + user + " " + Password, "5009");

            Assert.Equal("160", Value(ini[4], "Common", "Result"));
            Assert.Contains("[KeepAlive] Update Profile Status:0", File.ReadAllText(LogPath));
        }

        [Fact]
        public void Logout_EndsTheSession_AndASecondLogoutGives48()
        {
            // ini[3] is the first logout and ini[4] the second, which finds no session and gives
            // 48.
            List<string> ini = LogIn("5007", "5007");

            Assert.Equal("0", Value(ini[3], "Common", "Result"));
            Assert.Equal("48", Value(ini[4], "Common", "Result"));
        }

        /// <summary>
        /// Registers the test's user, logs it in, then sends the requests; gives the INI file
        /// after each of the five or more.
        /// </summary>
        private List<string> LogIn(params string[] requests)
        {
            string[] signUp = { "5011 " + user + " " + Password, "5015 " + user + " " + Password, "5013 " + user + " " + Password };
            List<string> ini = Send(signUp.Concat(requests).ToArray());
            // Index 2 is the 5013 login; a failure here stops the test before its own requests are
            // checked.
            Assert.Equal("0", Value(ini[2], "Common", "Result"));
            return ini;
        }

        /// <summary>
        /// Runs the companion with the requests on its input; gives RelayServerAgent.ini as it
        /// printed it after each.
        /// </summary>
        private static List<string> Send(params string[] requests)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(Folder, "Companion.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // Asks Mono to match file paths regardless of case and separator style.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process companion = Process.Start(start))
            {
                companion.ErrorDataReceived += (sender, e) => { };
                companion.BeginErrorReadLine();
                // All requests are written and input closed, so the companion's ReadLine returns
                // null after the last one and it exits.
                companion.StandardInput.Write(string.Join("\n", requests) + "\n");
                companion.StandardInput.Close();
                // Reading all output before waiting avoids a deadlock on a full output pipe.
                string output = companion.StandardOutput.ReadToEnd();
                Assert.True(companion.WaitForExit(60000));
                // Skip(1) drops the text before the first marker; each piece starts with the
                // request text, which Value ignores because no section has been seen yet.
                List<string> ini = output.Split(new[] { "# RelayServerAgent.ini after " }, StringSplitOptions.None).Skip(1).ToList();
                // The counts differ if any line was skipped by the companion for not starting with
                // a number, or if it stopped early.
                Assert.Equal(requests.Length, ini.Count);
                return ini;
            }
        }

        /// <summary>
        /// The value of the key in the section of the INI text, or "" where there is none.
        /// </summary>
        private static string Value(string ini, string section, string key)
        {
            string current = null;
            // The first matching key in the section wins; for example "[Device_1]" sets the
            // section to Device_1, and "DeviceName=laptop" then gives "laptop".
            foreach (string line in ini.Split('\n').Select(l => l.TrimEnd('\r')))
            {
                if (line.StartsWith("["))
                {
                    current = line.Trim('[', ']');
                }
                else if (current == section && line.StartsWith(key + "="))
                {
                    return line.Substring(key.Length + 1);
                }
            }
            return "";
        }
    }
}
