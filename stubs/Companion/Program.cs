// Stand-in for the companion program that sends FenteRa its requests, and for Windows' delivery
// of its window messages. It starts FenteRa through FenteRa's own entry point on a thread of its
// own, then reads requests from standard input, one a line, and hands each to the window's
// procedure on the window's thread, as SendMessage would. After each it prints
// RelayServerAgent.ini.
//
//   5005|5011|5013|5015 USERID PASSWORD   WM_COPYDATA with a LoginInfo
//   5010|5012|5014 TICKET                 WM_COPYDATA with a LoginInfo that holds the ticket
//   5008 STATUS                           WM_COPYDATA with a ProfileInfo
//   5006|5007|5009                        the bare message
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace FenteRa.Companion
{
    static class Program
    {
        private const int WM_COPYDATA = 0x004A;
        private const int BufferLength = 256;

        private static readonly MethodInfo WndProc =
            typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);

        static int Main()
        {
            Thread fenteRa = new Thread(() => typeof(Form1).Assembly.EntryPoint.Invoke(null, null));
            fenteRa.SetApartmentState(ApartmentState.STA);
            fenteRa.IsBackground = true;
            fenteRa.Start();

            Form window = FindHiddenWindow("QualeTo_WIFIGO", TimeSpan.FromSeconds(60));
            if (window == null)
            {
                Console.Error.WriteLine("No window titled QualeTo_WIFIGO");
                return 1;
            }

            string iniPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RelayServerAgent.ini");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                int code;
                if (words.Length == 0 || !int.TryParse(words[0], out code))
                {
                    continue;
                }
                Send(window, code, words);
                Console.WriteLine("# RelayServerAgent.ini after " + line);
                Console.WriteLine(File.Exists(iniPath) ? File.ReadAllText(iniPath) : "");
            }
            Environment.Exit(0);
            return 0;
        }

        private static Form FindHiddenWindow(string title, TimeSpan timeout)
        {
            DateTime until = DateTime.Now + timeout;
            while (DateTime.Now < until)
            {
                try
                {
                    foreach (Form form in Application.OpenForms)
                    {
                        // The window is hidden once Form1_Load has read its settings; before
                        // that a request would find no INI path.
                        if (form.IsHandleCreated && !form.Visible && form.Text == title)
                        {
                            return form;
                        }
                    }
                }
                catch (InvalidOperationException)
                {
                    // The list changed while it was read; read it again.
                }
                Thread.Sleep(100);
            }
            return null;
        }

        private static void Send(Form window, int code, string[] words)
        {
            switch (code)
            {
                case 5005:
                case 5011:
                case 5013:
                case 5015:
                    SendCopyData(window, code, LoginInfo(Word(words, 1), Word(words, 2), ""));
                    break;
                case 5010:
                case 5012:
                case 5014:
                    SendCopyData(window, code, LoginInfo("", "", Word(words, 1)));
                    break;
                case 5008:
                    Form1.ProfileInfo profile = new Form1.ProfileInfo();
                    profile.wszDeviceStatus = Buffer(Word(words, 1));
                    profile.iDeviceStatusLen = Word(words, 1).Length;
                    SendCopyData(window, code, profile);
                    break;
                default:
                    Deliver(window, code, IntPtr.Zero);
                    break;
            }
        }

        private static string Word(string[] words, int index)
        {
            return index < words.Length ? words[index] : "";
        }

        private static char[] Buffer(string text)
        {
            char[] buffer = new char[BufferLength];
            text.CopyTo(0, buffer, 0, Math.Min(text.Length, BufferLength));
            return buffer;
        }

        private static Form1.LoginInfo LoginInfo(string userID, string password, string ticket)
        {
            Form1.LoginInfo info = new Form1.LoginInfo();
            info.wszUserID = Buffer(userID);
            info.iUserIDLen = userID.Length;
            info.wszPassword = Buffer(password);
            info.iPasswordLen = password.Length;
            info.wszTicket = Buffer(ticket);
            info.iTicketLen = ticket.Length;
            return info;
        }

        /// <summary>
        /// Lays out the data and its COPYDATASTRUCT in unmanaged memory, valid for the call only.
        /// </summary>
        private static void SendCopyData(Form window, int code, object data)
        {
            int size = Marshal.SizeOf(data);
            IntPtr lpData = Marshal.AllocHGlobal(size);
            Form1.COPYDATASTRUCT copyData = new Form1.COPYDATASTRUCT();
            IntPtr lParam = Marshal.AllocHGlobal(Marshal.SizeOf(copyData));
            try
            {
                Marshal.StructureToPtr(data, lpData, false);
                copyData.dwData = (IntPtr)code;
                copyData.cbData = size;
                copyData.lpData = lpData;
                Marshal.StructureToPtr(copyData, lParam, false);
                Deliver(window, WM_COPYDATA, lParam);
            }
            finally
            {
                Marshal.FreeHGlobal(lParam);
                Marshal.FreeHGlobal(lpData);
            }
        }

        /// <summary>
        /// Runs the window procedure on the window's thread and waits for it to return.
        /// </summary>
        private static void Deliver(Form window, int msg, IntPtr lParam)
        {
            window.Invoke((MethodInvoker)delegate
            {
                object[] args = { Message.Create(window.Handle, msg, IntPtr.Zero, lParam) };
                WndProc.Invoke(window, args);
            });
        }
    }
}
