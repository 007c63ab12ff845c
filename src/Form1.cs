/*
 * Runs a hidden window that takes requests as Windows messages, turns each into an XML POST to a
 * portal or service-area server, and reports results by writing keys into RelayServerAgent.ini
 * beside the executable. WndProc copies WM_COPYDATA blocks into LoginInfo or ProfileInfo and
 * dispatches on dwData, while some request numbers arrive as bare messages with no data. The INI
 * file is the shared state: the service-area request stores AreaURL, a login stores the customer
 * ID, tickets and device ID, and logout, device listing, profile update and keep-alive read them
 * back, so service area must succeed before login and login before the rest. Most operations write
 * an outcome code to Common/Result, a three-minute timer repeats keep-alive on a pool thread, and
 * each step is appended to relay.log.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Timers;
using System.Web;
using System.Windows.Forms;
using System.Xml;
using System.Net;
using System.Net.NetworkInformation;

namespace FenteRa
{
    /// <summary>
    /// Message-driven requests run synchronously on the UI thread inside WndProc, so the sender of
    /// a message waits for the whole HTTP round trip; keep-alive also runs from the timer on a
    /// thread-pool thread, and both paths read the same INI keys.
    /// </summary>
    public class Form1 : Form
    {
        /// <summary>
        /// Declared without CharSet, so its strings marshal as ANSI; Windows creates the file,
        /// section and key as needed when writing.
        /// </summary>
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(
            string lpApplicationName, string lpKeyName, string lpString, string lpFileName);

        /// <summary>
        /// Copies the stored value, or lpDefault when the key is absent, into the buffer and cuts
        /// it to fit nSize; every caller here passes a 500-character StringBuilder, so longer
        /// stored values come back truncated.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern uint GetPrivateProfileString(string lpAppName,
                                                           string lpKeyName,
                                                           string lpDefault,
                                                           StringBuilder lpReturnedString,
                                                           uint nSize,
                                                           string lpFileName);
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        /// <summary>
        /// Sends a line to an attached debugger; Login uses it for the same masked request text it
        /// writes to the log.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern void OutputDebugString(string lpOutputstring);
        /// <summary>
        /// Standard Win32 message number for WM_COPYDATA, whose lParam points to a COPYDATASTRUCT.
        /// </summary>
        private const int WM_COPYDATA = 0x004A;
        /// <summary>
        /// These numbers play two roles: for WM_COPYDATA they are matched against dwData to pick
        /// the request, while 5006, 5007, 5008 and 5009 are also matched as raw message numbers in
        /// WndProc.
        /// </summary>
        private const int WM_GetAuthorizationRelayS = 5005;
        private const int WM_GetDeviceList = 5006;
        private const int WM_LogoutRelayS = 5007;
        private const int WM_UpdateProfile = 5008;
        private const int WM_KeepAlive = 5009;
        private const int WM_GetAuthorizationRelayS_ByTicket = 5010;
        private const int WM_GetServiceArea = 5011;
        private const int WM_GetServiceAreaByTicket = 5012;
        private const int WM_Login = 5013;
        private const int WM_LoginByTicket = 5014;
        private const int WM_Registration = 5015; 
        /// <summary>
        /// Written as the text "0" into Common/Result when an operation succeeds; the failure codes
        /// below are written the same way.
        /// </summary>
        private int iRC_SUCCESS = 0;

        /// <summary>
        /// Created in Form1_Load and switched on or off by UpdateProfile; its Elapsed handler runs
        /// on a thread-pool thread, not the UI thread.
        /// </summary>
        private System.Timers.Timer tCheckAlive;
        /// <summary>
        /// Serialises appends to relay.log between the UI thread and the timer's thread.
        /// </summary>
        private object oLogLock = new object();
        /// <summary>
        /// Base address for the two service-area requests only; Form1_Load replaces it with the INI
        /// PortalURL value when one is set.
        /// </summary>
        private string servicePortalURLRelayS = "https://portal.relayservice.example";
        /// <summary>
        /// Stays empty until Form1_Load builds it, so every INI read and write depends on Load
        /// having run first.
        /// </summary>
        private string strRelayServerAgentINIPath = "";
        /// <summary>
        /// All session values share this one section; only GetDeviceList writes elsewhere, into
        /// numbered Device_N sections.
        /// </summary>
        private string strINI_App_Common = "Common";
        private string strINI_Key_PortalURL = "PortalURL";

        private string strINI_Key_AreaURL = "AreaURL";
        private string strINI_Key_CusID = "CusID";
        private string strINI_Key_UserTicket = "UserTicket";
        private string strINI_Key_DeviceTicket = "DeviceTicket";
        private string strINI_Key_DeviceID = "DeviceID";
        private string strINI_Key_Ssoflag = "Ssoflag";
        /// <summary>
        /// Count keys pair with indexed keys: RelayCount holds n and the entries sit under
        /// Relayinfo_0 to Relayinfo_(n-1); Stun and Turn follow the same scheme.
        /// </summary>
        private string strINI_Key_RelayCount = "RelayCount";
        private string strINI_Key_Relayinfo = "Relayinfo";
        private string strINI_Key_StunCount = "StunCount";
        private string strINI_Key_Stuninfo = "Stuninfo";
        private string strINI_Key_TurnCount = "TurnCount";
        private string strINI_Key_Turninfo = "Turninfo";
        private string strINI_Key_Result = "Result";

        /// <summary>
        /// DeviceCount gives the number of Device_0, Device_1, ... sections last written by
        /// GetDeviceList.
        /// </summary>
        private string strINI_Key_DeviceCount = "DeviceCount";
        private string strINI_App_Device = "Device";
        private string strINI_Key_DeviceStatus = "DeviceStatus";
        private string strINI_Key_DeviceName = "DeviceName";
        private string strINI_Key_DeviceService = "DeviceService";
        /// <summary>
        /// Sent in every deviceservice element and as the sid value of the request cookie.
        /// </summary>
        private string strDeviceService_WG = "0005";


        /// <summary>
        /// Written through ToString, so the INI holds decimal text: 0x10 becomes "16", 0x85 becomes
        /// "133" and 0xA0 becomes "160".
        /// </summary>
        private int iRC_FAILED_GetAuthorizationRelayS = 0x00000010;
        private int iRC_FAILED_GetDeviceList = 0x00000020;
        private int iRC_FAILED_LogoutRelayS = 0x00000030;
        private int iRC_FAILED_UpdateProfile = 0x00000050;
        private int iRC_FAILED_GetServiceArea = 0x00000080;
        private int iRC_FAILED_GetServiceAreaByTicket = 0x00000085;
        private int iRC_FAILED_Login = 0x00000090;
        private int iRC_FAILED_LoginByTicket = 0x00000095;
        private int iRC_FAILED_Registration = 0x000000A0;

        /// <summary>
        /// Visible is cleared before the designer code runs so the form starts out hidden.
        /// </summary>
        public Form1()
        {
            Visible = false;
            InitializeComponent();
        }

        /// <summary>
        /// Sets up the INI path, reads the portal override, hides the window and starts the
        /// keep-alive timer.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            // Counts processes sharing this executable's process name; a count above one means
            // another copy is already running, and this form is disposed.
            if (System.Diagnostics.Process.GetProcessesByName(System.Diagnostics.Process.GetCurrentProcess().ProcessName).Length > 1)
            {
                Dispose();
            }

            // The INI path is built from the entry assembly's folder, so it follows the executable
            // rather than the working directory.
            System.Reflection.Assembly asmCurrent = System.Reflection.Assembly.GetEntryAssembly();

            string strCurrentDirectory = System.IO.Path.GetDirectoryName(asmCurrent.Location);
            strRelayServerAgentINIPath = strCurrentDirectory + "\\RelayServerAgent.ini";

            // The portal's address can be set in the INI file; the public portal is the default.
            StringBuilder sbPortalURL = new StringBuilder(500);
            // The current field value is passed as the default, so a missing PortalURL key leaves
            // the built-in address in place.
            GetPrivateProfileString(strINI_App_Common, strINI_Key_PortalURL, servicePortalURLRelayS, sbPortalURL, (UInt32)sbPortalURL.Capacity, strRelayServerAgentINIPath);
            servicePortalURLRelayS = sbPortalURL.ToString();

            // Load runs while Application.Run is showing the form, so the hide is posted to run
            // after the form is shown.
            BeginInvoke(new MethodInvoker(Hide));

            // 3 * 60 * 1000 = 180000 ms, one keep-alive cycle every three minutes; it starts here
            // even before any login has stored a ticket.
            tCheckAlive = new System.Timers.Timer(3 * 60 * 1000);
            tCheckAlive.Elapsed += new ElapsedEventHandler(OnCheckAliveTimer);
            // With AutoReset the timer keeps firing every interval until UpdateProfile sets
            // Enabled to false.
            tCheckAlive.AutoReset = true;
            tCheckAlive.Enabled = true;
        }

        /// <summary>
        /// Runs on a thread-pool thread and retries a failed keep-alive up to five times, ten
        /// seconds apart. KeepAlive is evaluated before the counter, so after five failures it is
        /// called a sixth time before the loop ends: six calls and five sleeps, about 50 seconds of
        /// waiting plus the HTTP time. A success at any call ends the loop at once.
        /// </summary>
        public void OnCheckAliveTimer(Object source, ElapsedEventArgs e)
        {
            int iRetryCount = 0;

            while (KeepAlive() == false && iRetryCount < 5)
            {
                iRetryCount = iRetryCount + 1;
                WriteLog("[KeepAlive] Failed!");
                System.Threading.Thread.Sleep(10000);
            }
        }

        /// <summary>
        /// Picks requests out of incoming messages; whatever case matches, the message is still
        /// passed on to base.WndProc afterwards, and m.Result is not set, so outcomes are reported
        /// only through the INI file.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                case WM_COPYDATA:
                {
                    // The block at lpData is only valid while this message is being handled, which
                    // is why each case copies it into a managed struct before doing any network
                    // work.
                    COPYDATASTRUCT _CopyData = (COPYDATASTRUCT)m.GetLParam(typeof(COPYDATASTRUCT));
                    // dwData carries the request number, one of the 5005 to 5015 constants; an
                    // unknown value falls through the inner switch and does nothing.
                    int _CopyDataType = _CopyData.dwData.ToInt32();
                    
                    switch (_CopyDataType)
                    {
                        case WM_GetAuthorizationRelayS:
                        {
                            // PtrToStructure copies the fixed-size block; the three length fields
                            // say how many characters of each 256-character buffer are real, so
                            // only that prefix becomes the string.
                            LoginInfo myLoginInfo = (LoginInfo)Marshal.PtrToStructure(_CopyData.lpData, typeof(LoginInfo));
                            string myUserID = new string(myLoginInfo.wszUserID, 0, myLoginInfo.iUserIDLen);
                            string myPassword = new string(myLoginInfo.wszPassword, 0, myLoginInfo.iPasswordLen);

                            GetAuthorizationRelayS(myUserID, myPassword);

                        }
                        break;
                        
                        // Ticket requests read only wszTicket and iTicketLen; the user ID and
                        // password buffers in the same block are ignored.
                        case WM_GetAuthorizationRelayS_ByTicket:
                        {
                            LoginInfo myLoginInfo = (LoginInfo)Marshal.PtrToStructure(_CopyData.lpData, typeof(LoginInfo));
                            string myTicket = new string(myLoginInfo.wszTicket, 0, myLoginInfo.iTicketLen);

                            GetAuthorizationRelaySByTicket(myTicket);

                        }
                        break;
                       
                        // The profile block carries just the device status; the rest of the update
                        // request comes from the INI file.
                        case WM_UpdateProfile:
                        {
                            ProfileInfo myProfileInfo = (ProfileInfo)Marshal.PtrToStructure(_CopyData.lpData, typeof(ProfileInfo));
                            UpdateProfile(myProfileInfo);
                        }
                        break;

                        // Same user ID and password decoding as 5005, but runs only the
                        // service-area step, not the login after it.
                        case WM_GetServiceArea:
                        {
                            LoginInfo myLoginInfo = (LoginInfo)Marshal.PtrToStructure(_CopyData.lpData, typeof(LoginInfo));
                            string myUserID = new string(myLoginInfo.wszUserID, 0, myLoginInfo.iUserIDLen);
                            string myPassword = new string(myLoginInfo.wszPassword, 0, myLoginInfo.iPasswordLen);
                            GetServiceArea(myUserID, myPassword);
                        }
                        break;

                        // Runs only the ticket-based service-area step.
                        case WM_GetServiceAreaByTicket:
                        {
                            LoginInfo myLoginInfo = (LoginInfo)Marshal.PtrToStructure(_CopyData.lpData, typeof(LoginInfo));
                            string myTicket = new string(myLoginInfo.wszTicket, 0, myLoginInfo.iTicketLen);
                            GetServiceAreaByTicket(myTicket);
                        }
                        break;

                        // Runs only the login step, which relies on an AreaURL already stored by
                        // an earlier service-area request.
                        case WM_Login:
                        {
                            LoginInfo myLoginInfo = (LoginInfo)Marshal.PtrToStructure(_CopyData.lpData, typeof(LoginInfo));
                            string myUserID = new string(myLoginInfo.wszUserID, 0, myLoginInfo.iUserIDLen);
                            string myPassword = new string(myLoginInfo.wszPassword, 0, myLoginInfo.iPasswordLen);
                            Login(myUserID, myPassword);
                        }
                        break;

                        // Ticket login, again relying on a stored AreaURL.
                        case WM_LoginByTicket:
                        {
                            LoginInfo myLoginInfo = (LoginInfo)Marshal.PtrToStructure(_CopyData.lpData, typeof(LoginInfo));
                            string myTicket = new string(myLoginInfo.wszTicket, 0, myLoginInfo.iTicketLen);
                            LoginByTicket(myTicket);
                        }
                        break;

                        // Registration uses the decoded user ID both as the account name and as
                        // the email address.
                        case WM_Registration:
                        {
                            LoginInfo myLoginInfo = (LoginInfo)Marshal.PtrToStructure(_CopyData.lpData, typeof(LoginInfo));
                            string myUserID = new string(myLoginInfo.wszUserID, 0, myLoginInfo.iUserIDLen);
                            string myPassword = new string(myLoginInfo.wszPassword, 0, myLoginInfo.iPasswordLen);
                            Registration(myUserID, myPassword);
                        }
                        break;

                    } //_CopyDataType
                }
                break; //WM_COPYDATA

                // Sent as a bare message with no data; every input comes from the INI file.
                case WM_GetDeviceList:
                {
                    GetDeviceList();
                }
                break; //WM_GetDeviceList

                case WM_LogoutRelayS:
                {
                    LogoutRelayS();
                }
                break; //WM_LogoutRelayS

                // The return value is ignored here, and unlike the timer path there is no retry.
                case WM_KeepAlive:
                {
                    KeepAlive();
                }
                break; //WM_KeepAlive

                // As a bare message 5008 does nothing; profile updates happen only through the
                // WM_COPYDATA case above, which carries the status.
                case WM_UpdateProfile:
                {
      
                }
                break; //WM_UpdateProfile

            } //m.Msg
            
            // Passing every message on keeps the form's default handling intact for both custom
            // and standard messages.
            base.WndProc(ref m);
        }

        /// <summary>
        /// Mirrors the Win32 COPYDATASTRUCT field for field so GetLParam can read it.
        /// </summary>
        public struct COPYDATASTRUCT//define structure
        {
            /// <summary>
            /// Pointer-sized, matching the native ULONG_PTR; holds the request number read by
            /// ToInt32.
            /// </summary>
            public IntPtr dwData;
            /// <summary>
            /// Byte count of the block at lpData; the handlers do not read it and rely on the fixed
            /// struct layouts instead.
            /// </summary>
            public int cbData;
            /// <summary>
            /// Points to a LoginInfo or ProfileInfo block in the sender's data, valid only during
            /// WndProc.
            /// </summary>
            public IntPtr lpData;
        }

        /// <summary>
        /// The lpData block of the login requests, laid out as the companion's C struct: each
        /// UTF-16 buffer followed by the number of characters used in it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct LoginInfo
        {
            /// <summary>
            /// ByValArray with SizeConst 256 embeds 256 UTF-16 characters (512 bytes) inline,
            /// followed by the int length.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public char[] wszUserID;
            /// <summary>
            /// Must stay between 0 and 256; the string constructor in WndProc throws for anything
            /// outside that range.
            /// </summary>
            public int iUserIDLen;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public char[] wszPassword;
            public int iPasswordLen;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public char[] wszTicket;
            public int iTicketLen;
        }

        /// <summary>
        /// The lpData block of 5008, laid out the same way.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ProfileInfo
        {
            /// <summary>
            /// Same 256-character inline buffer as in LoginInfo; the used part is taken by
            /// iDeviceStatusLen.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public char[] wszDeviceStatus;
            public int iDeviceStatusLen;
        }

        /// <summary>
        /// Parses a service-area reply whose root element is strXmlTag. On status "0" it stores
        /// AreaURL and success; on another status it stores the step's failure code; on malformed
        /// XML or a missing element it only logs and leaves Result as it was. Returns true only on
        /// status "0".
        /// </summary>
        private bool AnalyzeGetServiceAreaResponse(string strResponseXML, string strXmlTag)
        {
            bool bSuccess= false;

            XmlDocument xmlDoc = new XmlDocument();

            try
            {
                xmlDoc.LoadXml(strResponseXML);

                // SelectNodes on the document matches the root element only when its name equals
                // strXmlTag; a different root gives an empty list, Item(0) returns null and the
                // following line throws into the catch.
                XmlNodeList _responseNode = xmlDoc.SelectNodes(strXmlTag);
                string _statusString = _responseNode.Item(0).SelectNodes("status").Item(0).InnerText;


                // Ordinal, case-sensitive comparison: "0" succeeds, while " 0" or "00" count as
                // failures.
                if ( string.Compare(_statusString, "0", false) == 0 )
                {
                    string stradressString = "https://" + _responseNode.Item(0).SelectNodes("servicearea").Item(0).InnerText;
                    WritePrivateProfileString(strINI_App_Common, strINI_Key_AreaURL, stradressString, strRelayServerAgentINIPath);

                    WritePrivateProfileString(strINI_App_Common, strINI_Key_Result, iRC_SUCCESS.ToString(), strRelayServerAgentINIPath);
                    bSuccess = true;
                }
                else
                {
                    // The tag tells the two callers apart: "getserviceareabyticket" writes 0x85
                    // (133), anything else 0x80 (128).
                    int iRC_FAILED = strXmlTag == "getserviceareabyticket" ? iRC_FAILED_GetServiceAreaByTicket : iRC_FAILED_GetServiceArea;
                    WritePrivateProfileString(strINI_App_Common, strINI_Key_Result, iRC_FAILED.ToString(), strRelayServerAgentINIPath);
                }
            }
            catch
            {
                // Reached when the reply is not XML or lacks status or servicearea; Result keeps
                // whatever an earlier step wrote.
                WriteLog("[AnalyzeGetServiceAreaResponse] Get the service area URL exception!");
            }

            xmlDoc = null;
            return bSuccess;
        }

        /// <summary>
        /// Posts the user ID and password to the portal to find the service area this account
        /// belongs to, then hands the reply to AnalyzeGetServiceAreaResponse. Returns false on a
        /// failed status or on any exception from the request.
        /// </summary>
        private bool GetServiceArea(string strUserID, string strUserPW)
        {
            bool bSuccess = false;

            try
            {
                //stutas : 0 - OK, others - failed;
                string strXML = "<getservicearea>" +
                                "<userid>" + SecurityElement.Escape(strUserID) + "</userid>" +
                                "<passwd>" + SecurityElement.Escape(strUserPW) + "</passwd>" +
                                "</getservicearea>";

                // Replace finds the password by its escaped form, the exact text placed in the
                // XML, so the logged request shows *** in its place.
                WriteLog("[GetServiceArea] " + strXML.Replace("<passwd>" + SecurityElement.Escape(strUserPW) + "</passwd>", "<passwd>***</passwd>"));

                // This request and the ticket variant are the only ones sent to the portal URL;
                // all later requests go to the stored AreaURL.
                string strResponseXML = postDataForRelayServer(servicePortalURLRelayS + "/aae/getservicearea", strXML);

                WriteLog("[GetServiceArea][Response] " + strResponseXML);

                // The reply's root element must be getservicearea for the parse to succeed.
                bSuccess = AnalyzeGetServiceAreaResponse(strResponseXML, "getservicearea");
            }
            catch
            {
                WriteLog("[GetServiceArea] exception!");          
            }
            return bSuccess;
        }

        /// <summary>
        /// Ticket variant of GetServiceArea: the request root is still getservicearea, but the
        /// reply is parsed as getserviceareabyticket and posted to a different path.
        /// </summary>
        private bool GetServiceAreaByTicket(string strTicket)
        {
            bool bSuccess = false;

            try
            {
                //stutas : 0 - OK, others - failed;
                string strXML = "<getservicearea>" +
                                "<userticket>" + SecurityElement.Escape(strTicket) + "</userticket>" +
                                "</getservicearea>";

                // The ticket is masked in the log as the password is in GetServiceArea.
                WriteLog("[GetServiceAreaByTicket] " + strXML.Replace("<userticket>" + SecurityElement.Escape(strTicket) + "</userticket>", "<userticket>***</userticket>"));

                string strResponseXML = postDataForRelayServer(servicePortalURLRelayS + "/aae/getserviceareabyticket", strXML);
                
                WriteLog("[GetServiceAreaByTicket][Response] " + strResponseXML);

                // A reply whose root is getservicearea rather than getserviceareabyticket would
                // fail the parse and return false.
                bSuccess = AnalyzeGetServiceAreaResponse(strResponseXML, "getserviceareabyticket");
            }
            catch
            {
                WriteLog("[GetServiceAreaByTicket] exception!");           
            }
            return bSuccess;
        }

        /// <summary>
        /// On status "0" it copies cusid, userticket, deviceticket, deviceid and ssoflag into
        /// Common, then the relay, STUN and TURN lists, and finally writes success. Values are
        /// written one after another, so a missing element throws midway, leaving the earlier keys
        /// updated and Result untouched.
        /// </summary>
        private bool AnalyzeLoginResponse(string strResponseXML, string strXmlTag)
        {
            bool bSuccess = false;

            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                xmlDoc.LoadXml(strResponseXML);

                XmlNodeList _responseNode = xmlDoc.SelectNodes(strXmlTag);
                string _statusString = _responseNode.Item(0).SelectNodes("status").Item(0).InnerText;

                if ( string.Compare(_statusString, "0", false) == 0 )
                {
                    // Each SelectNodes(...).Item(0) returns null when the element is absent, and
                    // reading InnerText on it throws into the catch.
                    string _cusidString = _responseNode.Item(0).SelectNodes("cusid").Item(0).InnerText;
                    WritePrivateProfileString(strINI_App_Common, strINI_Key_CusID, _cusidString, strRelayServerAgentINIPath);

                    string _userticketString = _responseNode.Item(0).SelectNodes("userticket").Item(0).InnerText;
                    WritePrivateProfileString(strINI_App_Common, strINI_Key_UserTicket, _userticketString, strRelayServerAgentINIPath);

                    string _deviceticketString = _responseNode.Item(0).SelectNodes("deviceticket").Item(0).InnerText;
                    WritePrivateProfileString(strINI_App_Common, strINI_Key_DeviceTicket, _deviceticketString, strRelayServerAgentINIPath);

                    string _deviceidString = _responseNode.Item(0).SelectNodes("deviceid").Item(0).InnerText;
                    WritePrivateProfileString(strINI_App_Common, strINI_Key_DeviceID, _deviceidString, strRelayServerAgentINIPath);

                    string _ssoflagString = _responseNode.Item(0).SelectNodes("ssoflag").Item(0).InnerText;

                    WritePrivateProfileString(strINI_App_Common, strINI_Key_Ssoflag, _ssoflagString, strRelayServerAgentINIPath);

                    // Element names are case-sensitive; no relayinfo element gives a count of 0
                    // and no indexed keys.
                    XmlNodeList _relayinfoNode = _responseNode.Item(0).SelectNodes("relayinfo");
                    WritePrivateProfileString(strINI_App_Common, strINI_Key_RelayCount, _relayinfoNode.Count.ToString(), strRelayServerAgentINIPath);

                    int iRelayIndex;
                    // For two relayinfo nodes this writes RelayCount=2, Relayinfo_0 and
                    // Relayinfo_1. Higher-numbered keys from a longer earlier list are not
                    // removed, so readers must go by the count.
                    for (iRelayIndex = 0; iRelayIndex < _relayinfoNode.Count; iRelayIndex++)
                    {
                        WritePrivateProfileString(strINI_App_Common, strINI_Key_Relayinfo + "_" + iRelayIndex.ToString(), _relayinfoNode.Item(iRelayIndex).InnerText, strRelayServerAgentINIPath);
                    }

                    XmlNodeList _stuninfoNode = _responseNode.Item(0).SelectNodes("stuninfo");
                    WritePrivateProfileString(strINI_App_Common, strINI_Key_StunCount, _stuninfoNode.Count.ToString(), strRelayServerAgentINIPath);
                    int iStunIndex;
                    for (iStunIndex = 0; iStunIndex < _stuninfoNode.Count; iStunIndex++)
                    {
                        WritePrivateProfileString(strINI_App_Common, strINI_Key_Stuninfo + "_" + iStunIndex.ToString(), _stuninfoNode.Item(iStunIndex).InnerText, strRelayServerAgentINIPath);
                    }

                    XmlNodeList _turninfoNode = _responseNode.Item(0).SelectNodes("turninfo");
                    WritePrivateProfileString(strINI_App_Common, strINI_Key_TurnCount, _turninfoNode.Count.ToString(), strRelayServerAgentINIPath);
                    int iTurnIndex;
                    for (iTurnIndex = 0; iTurnIndex < _turninfoNode.Count; iTurnIndex++)
                    {
                        WritePrivateProfileString(strINI_App_Common, strINI_Key_Turninfo + "_" + iTurnIndex.ToString(), _turninfoNode.Item(iTurnIndex).InnerText, strRelayServerAgentINIPath);
                    }

                    WritePrivateProfileString(strINI_App_Common, strINI_Key_Result, iRC_SUCCESS.ToString(), strRelayServerAgentINIPath);
                    bSuccess = true;
                }
                else
                {
                    // "loginbyticket" writes 0x95 (149), anything else 0x90 (144).
                    int iRC_FAILED = strXmlTag == "loginbyticket" ? iRC_FAILED_LoginByTicket : iRC_FAILED_Login;
                    WritePrivateProfileString(strINI_App_Common, strINI_Key_Result, iRC_FAILED.ToString(), strRelayServerAgentINIPath);
                }
            }
            catch
            {
                WriteLog("[AnalyzeLoginResponse] login exception!");
            }
            xmlDoc = null;
            return bSuccess;
        }
        /// <summary>
        /// Logs in at the stored service area with the user ID, password and a device identity made
        /// from this machine's MAC hash and computer name. Returns false without sending anything,
        /// and without writing Result, when AreaURL, the MAC or the computer name is empty.
        /// </summary>
        private bool Login(string strUserID, string strUserPW)
        {
            bool bSuccess = false;

            try
            {
                StringBuilder result = new StringBuilder(500);
                // AreaURL only exists after a successful GetServiceArea or GetServiceAreaByTicket.
                GetPrivateProfileString(strINI_App_Common, strINI_Key_AreaURL, "", result, (UInt32)result.Capacity, strRelayServerAgentINIPath);
                string strServiceAreaUrl = result.ToString();


                // The MAC arrives as bare uppercase hex such as "001A2B3C4D5E"; it is lowercased
                // to "001a2b3c4d5e", hashed with MD5, and BitConverter's dashed pairs are joined
                // into 32 uppercase hex characters.
                string strMAC = GetMACAddress();
                string strComputerName = SystemInformation.ComputerName;
                // All three parts are needed for the device fields; a machine with no Ethernet or
                // Wi-Fi adapter up yields an empty MAC and skips the login.
                if (strServiceAreaUrl != "" && strMAC != "" && strComputerName != "")
                {
                    // Creates an instance of the default implementation of the MD5
                    MD5 md5Hasher = new MD5CryptoServiceProvider();

                    // Convert the input string to a byte array and compute the hash
                    byte[] arrHashBytes = md5Hasher.ComputeHash(Encoding.UTF8.GetBytes(
                                                        strMAC.ToLower()));

                    // MAC address's hash cannot contain '-'
                    string strMD5 = BitConverter.ToString(arrHashBytes).Replace("-", "");

                    // Stutas : 0 - OK, others - failed;
                    string str = "<login>" +
                                 "<userid>" + SecurityElement.Escape(strUserID) + "</userid>" +
                                 "<passwd>" + SecurityElement.Escape(strUserPW) + "</passwd>" +
                                 "<devicemd5mac>" + strMD5 + "</devicemd5mac>" +
                                 "<devicename>" + strComputerName + "</devicename>" +
                                 "<deviceservice>" + strDeviceService_WG + "</deviceservice>" +
                                 "<devicetype>01</devicetype>" +
                                 "<permission>0</permission>" + 
                                 "</login>";

                    // The same masked text goes to the log and to the debugger output.
                    string strDispayCMD = "[Login] ServiceAreaUrl :" + strServiceAreaUrl + 
                                          ", XML :" + str.Replace("<passwd>" + SecurityElement.Escape(strUserPW) + "</passwd>", "<passwd>***</passwd>");
                    WriteLog(strDispayCMD);

                    // OutputDebugString is called only here, in the password login.
                    OutputDebugString(strDispayCMD);
                    //get token
                    string strResponseXML = postDataForRelayServer(strServiceAreaUrl + "/aae/login", str);
                    WriteLog("[Login][responseXML] " + strResponseXML);

                    // The reply must have a login root element for AnalyzeLoginResponse to accept
                    // it.
                    bSuccess = AnalyzeLoginResponse(strResponseXML, "login");

                }
            }
            catch
            {
                // Catches failures of the HTTP post and of the INI read; parse problems are
                // already handled inside AnalyzeLoginResponse.
                WriteLog("[Login] exception!");
            }

            return bSuccess;
        }

        /// <summary>
        /// Same device identity and preconditions as Login, but authenticates with a user ticket
        /// instead of a password and expects a loginbyticket reply.
        /// </summary>
        private bool LoginByTicket(string strTicket)
        {
            bool bSuccess = false;

            try
            {
                StringBuilder result = new StringBuilder(500);
                GetPrivateProfileString(strINI_App_Common, strINI_Key_AreaURL, "", result, (UInt32)result.Capacity, strRelayServerAgentINIPath);
                string strServiceAreaUrl = result.ToString();


                string strMAC = GetMACAddress();
                string strComputerName = SystemInformation.ComputerName;
                if (strServiceAreaUrl != "" && strMAC != "" && strComputerName != "")
                {
                    // Creates an instance of the default implementation of the MD5
                    MD5 md5Hasher = new MD5CryptoServiceProvider();

                    // Convert the input string to a byte array and compute the hash
                    byte[] arrHashBytes = md5Hasher.ComputeHash(Encoding.UTF8.GetBytes(
                                                        strMAC.ToLower()));

                    // MAC address's hash cannot contain '-'
                    string strMD5 = BitConverter.ToString(arrHashBytes).Replace("-", "");

                    // Stutas : 0 - OK, others - failed;
                    string str = "<loginbyticket>" + 
                                 "<userticket>" + SecurityElement.Escape(strTicket) + "</userticket>" +
                                 "<devicemd5mac>" + strMD5 + "</devicemd5mac>" +
                                 "<devicename>" + strComputerName + "</devicename>" +
                                 "<deviceservice>" + strDeviceService_WG + "</deviceservice>" +
                                 "<devicetype>01</devicetype>" +
                                 "<permission>0</permission>" +
                                 "</loginbyticket>";

                    // Logged under the [Login] prefix, with the ticket masked by its escaped form.
                    string strDispayCMD = "[Login] ServiceAreaUrl :" + strServiceAreaUrl + 
                                          ", XML :" + str.Replace("<userticket>" + SecurityElement.Escape(strTicket) + "</userticket>", "<userticket>***</userticket>");
                    WriteLog(strDispayCMD);

                    //get token
                    string strResponseXML = postDataForRelayServer(strServiceAreaUrl + "/aae/loginbyticket", str);
                    WriteLog("[LoginByTicket][responseXML] " + strResponseXML);

                    // Success stores the same Common keys as the password login.
                    bSuccess = AnalyzeLoginResponse(strResponseXML, "loginbyticket");
                  
                }        
            }
            catch
            {
                WriteLog("[LoginByTicket] exception!");
            }

            return bSuccess;
        }

        /// <summary>
        /// Only the status is read: "0" writes success, any other value writes 0xA0 (160), and a
        /// missing or malformed reply just logs.
        /// </summary>
        private bool AnalyzeRegistrationResponse(string strResponseXML, string strXmlTag)
        {
            bool bSuccess = false;

            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                xmlDoc.LoadXml(strResponseXML);

                XmlNodeList _responseNode = xmlDoc.SelectNodes(strXmlTag);
                string _statusString = _responseNode.Item(0).SelectNodes("status").Item(0).InnerText;

                if ( string.Compare(_statusString, "0", false) == 0 )
                {
                    WritePrivateProfileString(strINI_App_Common, strINI_Key_Result, iRC_SUCCESS.ToString(), strRelayServerAgentINIPath);
                    bSuccess = true;
                }
                else
                {
                    WritePrivateProfileString(strINI_App_Common, strINI_Key_Result, iRC_FAILED_Registration.ToString(), strRelayServerAgentINIPath);
                }
            }
            catch
            {
                WriteLog("[AnalyzeRegistrationResponse] Register new user ID exception!");
            }

            xmlDoc = null;
            return bSuccess;
        }

        /// <summary>
        /// Creates a new account at the stored service area from a user ID and password; the other
        /// profile fields are fixed values and the email is the user ID itself.
        /// </summary>
        private bool Registration(string strUserID, string strUserPW)
        {
            bool bSuccess = false;

            try
            {
                // Unlike Login, this method does not test whether AreaURL is empty before posting.
                StringBuilder result = new StringBuilder(500);
                GetPrivateProfileString(strINI_App_Common, strINI_Key_AreaURL, "", result, (UInt32)result.Capacity, strRelayServerAgentINIPath);
                string strServiceAreaUrl = result.ToString();

                // Stutas : 0 - OK, others - failed;
                string str = "<registration>" +
                             "<userid>" + SecurityElement.Escape(strUserID) + "</userid>" +
                             "<passwd>" + SecurityElement.Escape(strUserPW) + "</passwd>" +
                             "<firstname> </firstname>" +
                             "<lastname> </lastname>" +
                             "<nickname> </nickname>" +
                             "<countrycode>USA</countrycode>" +
                             "<email>" + SecurityElement.Escape(strUserID) + "</email>" +
                             "<ssoflag>0,1</ssoflag>" +
                             "<language>tw</language>" +
                             "</registration>";

                // The password is masked in the log by its escaped form, as in GetServiceArea.
                string strDispayCMD = "[Registration] strServiceAreaUrl :" + strServiceAreaUrl + 
                                      ", XML :" + str.Replace("<passwd>" + SecurityElement.Escape(strUserPW) + "</passwd>", "<passwd>***</passwd>");
                WriteLog(strDispayCMD);

                //register new user ID
                string strResponseXML = postDataForRelayServer(strServiceAreaUrl + "/aae/registration", str);
                WriteLog("[Registration][responseXML] " + strResponseXML);

                // Returns true only when the reply's registration status is "0".
                bSuccess = AnalyzeRegistrationResponse(strResponseXML, "registration");
            }
            catch
            {
                WriteLog("[Registration] exception!");
            }

            return bSuccess;
        }

        /// <summary>
        /// Runs service area then login with the same credentials, stopping at the first failure.
        /// Its own code overwrites whatever Result the step wrote: any failure leaves 0x10 (16) and
        /// success leaves 0, so the sender cannot tell which step failed from Result alone.
        /// </summary>
        private void GetAuthorizationRelayS(string strUserID, string strUserPW)
        {
            WriteLog("[GetAuthorizationRelayS] UserID :" + strUserID + " UserPW :***");

            try
            {
                // Must come first, because Login reads the AreaURL this call stores.
                bool bSuccess = GetServiceArea(strUserID, strUserPW);
                if (bSuccess == false)
                {
                    WritePrivateProfileString(strINI_App_Common, strINI_Key_Result, iRC_FAILED_GetAuthorizationRelayS.ToString(), strRelayServerAgentINIPath);
                    return;
                }

                // Login's own result codes, 144 or 0, are overwritten on the next write.
                bSuccess = Login(strUserID, strUserPW);
                if (bSuccess == false)
                {
                    WritePrivateProfileString(strINI_App_Common, strINI_Key_Result, iRC_FAILED_GetAuthorizationRelayS.ToString(), strRelayServerAgentINIPath);
                    return;
                }

                // Written again even though the login parse already wrote 0, so the final value is
                // this method's.
                WritePrivateProfileString(strINI_App_Common, strINI_Key_Result, iRC_SUCCESS.ToString(), strRelayServerAgentINIPath);
            }
            catch
            {
                // Reached mostly through exceptions thrown while logging, since the two steps
                // catch their own errors.
                WritePrivateProfileString(strINI_App_Common, strINI_Key_Result, iRC_FAILED_GetAuthorizationRelayS.ToString(), strRelayServerAgentINIPath);
                WriteLog("[GetAuthorizationRelayS] exception!");
            }
            return;
        }

        /// <summary>
        /// Ticket version of GetAuthorizationRelayS with the same order and the same overwriting of
        /// Result by 16 or 0.
        /// </summary>
        private void GetAuthorizationRelaySByTicket(string strTicket)
        {
            WriteLog("[GetAuthorizationRelaySByTicket] Ticket :***");

            try
            {
                bool bSuccess = GetServiceAreaByTicket(strTicket);
                if (bSuccess == false)
                {
                    WritePrivateProfileString(strINI_App_Common, strINI_Key_Result, iRC_FAILED_GetAuthorizationRelayS.ToString(), strRelayServerAgentINIPath);
                    return;
                }

                bSuccess = LoginByTicket(strTicket);
                if (bSuccess == false)
                {
                    WritePrivateProfileString(strINI_App_Common, strINI_Key_Result, iRC_FAILED_GetAuthorizationRelayS.ToString(), strRelayServerAgentINIPath);
                    return;
                }

                WritePrivateProfileString(strINI_App_Common, strINI_Key_Result, iRC_SUCCESS.ToString(), strRelayServerAgentINIPath);
            }
            catch
            {
                WritePrivateProfileString(strINI_App_Common, strINI_Key_Result, iRC_FAILED_GetAuthorizationRelayS.ToString(), strRelayServerAgentINIPath);
                WriteLog("[GetAuthorizationRelaySByTicket] exception!");
            }
            return;
        }


        /// <summary>
        /// Ends the session for the stored customer, device and device ticket, writing 0 or 0x30
        /// (48) to Result. The stored tickets and IDs are left in the INI file.
        /// </summary>
        public void LogoutRelayS()
        {
            string strXML = "";
            string strRes = "";

            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                XmlNodeList responseNode = null;
                StringBuilder result = new StringBuilder(500);

                // The one StringBuilder is reused, and each GetPrivateProfileString overwrites its
                // contents, so each value is copied out with ToString before the next read.
                GetPrivateProfileString(strINI_App_Common, strINI_Key_CusID, "", result, (UInt32)result.Capacity, strRelayServerAgentINIPath);
                string strCusidNode = result.ToString();

                GetPrivateProfileString(strINI_App_Common, strINI_Key_DeviceID, "", result, (UInt32)result.Capacity, strRelayServerAgentINIPath);
                string strDeviceIdNode = result.ToString();

                GetPrivateProfileString(strINI_App_Common, strINI_Key_DeviceTicket, "", result, (UInt32)result.Capacity, strRelayServerAgentINIPath);
                string strDeviceTicket = result.ToString();

                GetPrivateProfileString(strINI_App_Common, strINI_Key_AreaURL, "", result, (UInt32)result.Capacity, strRelayServerAgentINIPath);
                string strServiceAreaUrl = result.ToString();

                // Stored values go into the XML as they came from the login reply, without
                // escaping.
                strXML = "<logout>" +
                         "<cusid>" + strCusidNode + "</cusid>" +
                         "<deviceid>" + strDeviceIdNode + "</deviceid>" +
                         "<deviceticket>" + strDeviceTicket + "</deviceticket>" +
                          "</logout>";

                strRes = postDataForRelayServer(strServiceAreaUrl + "/aae/logout", strXML);
                // A reply that is not XML throws here, outside the inner try, so the outer catch
                // writes the failure code.
                xmlDoc.LoadXml(strRes);
                try
                {
                    responseNode = xmlDoc.SelectNodes("logout");
                    string statusString = responseNode.Item(0).SelectNodes("status").Item(0).InnerText;
                    WriteLog("[LogoutRelayS] logout Status:" + statusString);

                    // A logout reply whose root is not "logout" throws on Item(0) and lands in the
                    // inner catch with the same failure code.
                    if (string.Compare(statusString, "0", false) == 0)
                    {
                        WritePrivateProfileString(strINI_App_Common, strINI_Key_Result, iRC_SUCCESS.ToString(), strRelayServerAgentINIPath);
                    }
                    else
                    {
                        WritePrivateProfileString(strINI_App_Common, strINI_Key_Result, iRC_FAILED_LogoutRelayS.ToString(), strRelayServerAgentINIPath);
                    }
                }
                catch
                {
                    WriteLog("[LogoutRelayS] logout fail!");
                    WritePrivateProfileString(strINI_App_Common, strINI_Key_Result, iRC_FAILED_LogoutRelayS.ToString(), strRelayServerAgentINIPath);
                }
                xmlDoc = null;
            }
            catch
            {
                WriteLog("[LogoutRelayS] exception");
                WritePrivateProfileString(strINI_App_Common, strINI_Key_Result, iRC_FAILED_LogoutRelayS.ToString(), strRelayServerAgentINIPath);
            }
        }

        /// <summary>
        /// Fetches the account's device profiles and writes each kept one into its own Device_N
        /// section, plus DeviceCount in Common; Result gets 0 or 0x20 (32).
        /// </summary>
        public void GetDeviceList()
        {
            string strXML = "";
            string strRes = "";

            try
            {
                XmlNodeList profileNode;
                XmlDocument xmlDoc = new XmlDocument();
                XmlNodeList responseNode = null;
                StringBuilder result = new StringBuilder(500);

                GetPrivateProfileString(strINI_App_Common, strINI_Key_CusID, "", result, (UInt32)result.Capacity, strRelayServerAgentINIPath);
                string strCusidNode = result.ToString();

                GetPrivateProfileString(strINI_App_Common, strINI_Key_UserTicket, "", result, (UInt32)result.Capacity, strRelayServerAgentINIPath);
                string strUserTicket = result.ToString();

                GetPrivateProfileString(strINI_App_Common, strINI_Key_DeviceTicket, "", result, (UInt32)result.Capacity, strRelayServerAgentINIPath);
                string strDeviceTicket = result.ToString();

                GetPrivateProfileString(strINI_App_Common, strINI_Key_AreaURL, "", result, (UInt32)result.Capacity, strRelayServerAgentINIPath);
                string strServiceAreaUrl = result.ToString();

                strXML = "<listprofile>" +
                         "<cusid>" + strCusidNode + "</cusid>" +
                         "<userticket>" + strUserTicket + "</userticket>" +
                         "<deviceticket>" + strDeviceTicket + "</deviceticket>" +
                          "</listprofile>";

                strRes = postDataForRelayServer(strServiceAreaUrl + "/aae/listprofile", strXML);
                xmlDoc.LoadXml(strRes);
                try
                {
                    responseNode = xmlDoc.SelectNodes("listprofile");
                    string statusString = responseNode.Item(0).SelectNodes("status").Item(0).InnerText;
                    WriteLog("[GetDeviceList] List Profile Status:" + statusString);
                    if (string.Compare(statusString, "0", false) == 0)
                    {
                        // An empty profile list writes DeviceCount=0 and success.
                        profileNode = responseNode.Item(0).SelectNodes("profile");
                        int iWGDeviceIndex = 0;

                        // i <= Count - 1 walks every profile, the same range as i < Count.
                        for (int i = 0; i <= profileNode.Count - 1; i++)
                        {
                            string strDeviceID = profileNode.Item(i).SelectNodes("deviceid").Item(0).InnerText;

                            // Profiles whose device ID has '1' at index 6 and '3' at index 7 are
                            // skipped. An ID shorter than eight characters throws on this
                            // indexing, and the inner catch turns that into the failure code for
                            // the whole list.
                            if (Convert.ToString(strDeviceID[6]) == "1")
                            {
                                if (Convert.ToString(strDeviceID[7]) == "3") { continue; }
                            }

                            string strDeviceStatus = profileNode.Item(i).SelectNodes("devicestatus").Item(0).InnerText;
                            string strDeviceName = profileNode.Item(i).SelectNodes("devicename").Item(0).InnerText;
                            string strDeviceService = profileNode.Item(i).SelectNodes("deviceservice").Item(0).InnerText;

                            // Numbering counts only kept devices: if profile 1 of 0..2 is skipped,
                            // profile 0 goes to Device_0 and profile 2 to Device_1. Sections
                            // numbered at or above the new count from an earlier, longer list are
                            // not removed.
                            string strDeviceSectionName = strINI_App_Device + "_" + iWGDeviceIndex.ToString();
                            WritePrivateProfileString(strDeviceSectionName, strINI_Key_DeviceID    , strDeviceID     , strRelayServerAgentINIPath);
                            WritePrivateProfileString(strDeviceSectionName, strINI_Key_DeviceStatus, strDeviceStatus , strRelayServerAgentINIPath);
                            WritePrivateProfileString(strDeviceSectionName, strINI_Key_DeviceName  , strDeviceName   , strRelayServerAgentINIPath);
                            WritePrivateProfileString(strDeviceSectionName, strINI_Key_DeviceService, strDeviceService, strRelayServerAgentINIPath);

                            iWGDeviceIndex++;
                        }

                        // The count is written after the loop, so a throw partway leaves fresh
                        // sections but the previous DeviceCount.
                        WritePrivateProfileString(strINI_App_Common, strINI_Key_DeviceCount, iWGDeviceIndex.ToString(), strRelayServerAgentINIPath);
                        WritePrivateProfileString(strINI_App_Common, strINI_Key_Result, iRC_SUCCESS.ToString(), strRelayServerAgentINIPath);
                    }
                    else
                    {
                        WritePrivateProfileString(strINI_App_Common, strINI_Key_Result, iRC_FAILED_GetDeviceList.ToString(), strRelayServerAgentINIPath);
                    }
                }
                catch
                {
                    // Inner catch: a reply without the expected listprofile structure or a short
                    // device ID.
                    WritePrivateProfileString(strINI_App_Common, strINI_Key_Result, iRC_FAILED_GetDeviceList.ToString(), strRelayServerAgentINIPath);
                    WriteLog("[GetDeviceList] exception1");
                }
                xmlDoc = null;
            }
            catch
            {
                // Outer catch: the INI reads, the HTTP post, or LoadXml on a reply that is not
                // XML.
                WritePrivateProfileString(strINI_App_Common, strINI_Key_Result, iRC_FAILED_GetDeviceList.ToString(), strRelayServerAgentINIPath);
                WriteLog("[GetDeviceList] exception2");
            }
        }

        /// <summary>
        /// Reports this machine's status, taken from the ProfileInfo block, to the service area,
        /// and switches the keep-alive timer to match; Result gets 0 or 0x50 (80).
        /// </summary>
        private void UpdateProfile(ProfileInfo m_ProfileInfo)
        {
            string strXML = "";
            string strRes = "";

            try
            {
                StringBuilder result = new StringBuilder(500);

                GetPrivateProfileString(strINI_App_Common, strINI_Key_CusID, "", result, (UInt32)result.Capacity, strRelayServerAgentINIPath);
                string strCusidNode = result.ToString();

                GetPrivateProfileString(strINI_App_Common, strINI_Key_DeviceID, "", result, (UInt32)result.Capacity, strRelayServerAgentINIPath);
                string strDeviceIdNode = result.ToString();

                GetPrivateProfileString(strINI_App_Common, strINI_Key_DeviceTicket, "", result, (UInt32)result.Capacity, strRelayServerAgentINIPath);
                string strDeviceTicket = result.ToString();

                GetPrivateProfileString(strINI_App_Common, strINI_Key_AreaURL, "", result, (UInt32)result.Capacity, strRelayServerAgentINIPath);
                string strServiceAreaUrl = result.ToString();

                string strDeviceName = SystemInformation.ComputerName;
                // Only the first iDeviceStatusLen characters are used; the value is escaped when
                // placed in the XML.
                string strDeviceStatus = new string(m_ProfileInfo.wszDeviceStatus, 0, m_ProfileInfo.iDeviceStatusLen);

                WriteLog("[UpdateProfile] CusID :" + strCusidNode + 
                                        " DeviceID :" + strDeviceIdNode +
                                        " DeviceTicket :" + strDeviceTicket +
                                        " DeviceName :" + strDeviceName +
                                        " DeviceStatus :" + strDeviceStatus);

                // The timer is switched before the request is sent, so it follows the requested
                // status even if the update then fails.
                if (string.Compare(strDeviceStatus, "2", false) == 0)//devicestatus: 0 - off line, 1 - init, 2 - on line
                {
                    tCheckAlive.Enabled = true;
                }
                else
                {
                    tCheckAlive.Enabled = false;
                }

                strXML = "<updateprofile>" + 
                         "<cusid>" + strCusidNode + "</cusid>" + 
                         "<deviceid>" + strDeviceIdNode + "</deviceid>" +
                         "<deviceticket>" + strDeviceTicket + "</deviceticket>" +
                         "<profile>" +
                         "<devicename>" + strDeviceName + "</devicename>" +
                         "<deviceservice>" + strDeviceService_WG + "</deviceservice>" +
                         "<devicestatus>" + SecurityElement.Escape(strDeviceStatus) + "</devicestatus>" +
                         "<permission>0</permission>" +
                         "</profile>" + 
                         "</updateprofile>";
                // Device name and service come from this machine and the fixed service code, not
                // from the server.
                strRes = postDataForRelayServer(strServiceAreaUrl + "/aae/updateprofile", strXML);

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(strRes);
                try
                {
                    XmlNodeList responseNode = xmlDoc.SelectNodes("updateprofile");
                    string strStatus = responseNode.Item(0).SelectNodes("status").Item(0).InnerText;
                    WriteLog("[UpdateProfile] Update Profile Status:" + strStatus);

                    if (string.Compare(strStatus, "0", false) == 0)
                    {
                        WritePrivateProfileString(strINI_App_Common, strINI_Key_Result, iRC_SUCCESS.ToString(), strRelayServerAgentINIPath);
                    }
                    else
                    {
                        WritePrivateProfileString(strINI_App_Common, strINI_Key_Result, iRC_FAILED_UpdateProfile.ToString(), strRelayServerAgentINIPath);
                    }
                }
                catch
                {
                    WriteLog("[UpdateProfile] update profile fail!");
                    WritePrivateProfileString(strINI_App_Common, strINI_Key_Result, iRC_FAILED_UpdateProfile.ToString(), strRelayServerAgentINIPath);
                }
                xmlDoc = null;
            }
            catch
            {
                WriteLog("[UpdateProfile] exception");
                WritePrivateProfileString(strINI_App_Common, strINI_Key_Result, iRC_FAILED_UpdateProfile.ToString(), strRelayServerAgentINIPath);
            }
        }

        /// <summary>
        /// Sends the stored customer ID, device ID and device ticket so the server keeps the
        /// session alive. Returns true only for status "0" and writes nothing to Result, so its
        /// outcome is seen only by OnCheckAliveTimer's retry loop and the log.
        /// </summary>
        private bool KeepAlive()
        {
            bool bSuccess = true;

            //keep the connection from being logged out.
            string strXML = "";
            string strRes = "";

            try
            {
                StringBuilder result = new StringBuilder(500);

                GetPrivateProfileString(strINI_App_Common, strINI_Key_CusID, "", result, (UInt32)result.Capacity, strRelayServerAgentINIPath);
                string strCusidNode = result.ToString();

                GetPrivateProfileString(strINI_App_Common, strINI_Key_DeviceID, "", result, (UInt32)result.Capacity, strRelayServerAgentINIPath);
                string strDeviceIdNode = result.ToString();

                GetPrivateProfileString(strINI_App_Common, strINI_Key_DeviceTicket, "", result, (UInt32)result.Capacity, strRelayServerAgentINIPath);
                string strDeviceTicket = result.ToString();

                GetPrivateProfileString(strINI_App_Common, strINI_Key_AreaURL, "", result, (UInt32)result.Capacity, strRelayServerAgentINIPath);
                string strServiceAreaUrl = result.ToString();

                // These values are logged unmasked, unlike the password and ticket in the login
                // requests.
                WriteLog("[KeepAlive] CusID :" + strCusidNode +
                                      " DeviceID :" + strDeviceIdNode +
                                      " DeviceTicket :" + strDeviceTicket);

                strXML = "<keepalive>" +
                    "<cusid>" + strCusidNode + "</cusid>" +
                    "<deviceid>" + strDeviceIdNode + "</deviceid>" +
                    "<deviceticket>" + strDeviceTicket + "</deviceticket>" +
                    "</keepalive>";
                // With no login yet, AreaURL is empty and the request fails, so the timer's
                // retries end in a false result.
                strRes = postDataForRelayServer(strServiceAreaUrl + "/aae/keepalive", strXML);
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(strRes);
                try
                {
                    XmlNodeList responseNode = xmlDoc.SelectNodes("keepalive");
                    string strStatus = responseNode.Item(0).SelectNodes("status").Item(0).InnerText;
                    WriteLog("[KeepAlive] Update Profile Status:" + strStatus);

                    // Same ordinal check as the other replies; any other status, or a reply
                    // without a keepalive root, counts as failure.
                    if (string.Compare(strStatus, "0", false) == 0)
                    {
                        bSuccess = true;
                    }
                    else
                    {
                        bSuccess = false;
                    }
                }
                catch
                {
                    WriteLog("[KeepAlive] keep alive fail!");
                    bSuccess = false;
                }
                xmlDoc = null;
            }
            catch
            {
                WriteLog("[KeepAlive] exception");
                bSuccess = false;
            }

            return bSuccess;
        }

        /// <summary>
        /// POSTs dataStr as UTF-8 to rUrl and returns the whole response body as a string.
        /// WebRequest throws a WebException for HTTP error statuses and network failures; nothing
        /// is caught here for the callers, whose own catch blocks decide what lands in Result.
        /// </summary>
        public string postDataForRelayServer(string rUrl, string dataStr)//relayServerUrl
        {

            string resultStr = "";
            try
            {
                WebRequest request = WebRequest.Create(rUrl);
                request.Method = "POST";

                // The cookie is sent as a raw header; its sid carries the fixed service code.
                request.Headers.Add("Cookie", "ONE_VER=1_0; path=/; sid=" + strDeviceService_WG);//relayCookie

                UTF8Encoding encoding = new UTF8Encoding();
                // A null, empty or whitespace-only body is not written, so the POST goes out with
                // no request body.
                if (dataStr != null && dataStr.Trim().Length > 0)
                {
                    byte[] postByteStr = encoding.GetBytes(dataStr);

                    // send request
                    request.ContentLength = postByteStr.Length;
                    Stream requestStream = request.GetRequestStream();
                    requestStream.Write(postByteStr, 0, postByteStr.Length);
                    requestStream.Close();
                }

                // get result：
                WebResponse response = request.GetResponse();
                // The response is closed in finally even when reading fails partway.
                try
                {
                    StreamReader sr = new StreamReader(response.GetResponseStream(), encoding);
                    // Only 512 of the 513 slots are filled per Read; each chunk is appended until
                    // Read returns 0 at the end of the stream.
                    char[] c = new char[513]; //read buffer, up to 512 chars per read
                    int dataLength = sr.Read(c,0, 512);
                    while (dataLength > 0)
                    {
                        String str = new String(c,0, dataLength) ;
                        resultStr += str;
                        dataLength = sr.Read(c,0,512);
                    }
                    sr = null;
                    c = null;
                }
                finally
                {
                    response.Close();
                }
                encoding = null;
                return resultStr;
            }
            catch (Exception e)
            {
                // The exception goes on to the caller, where each request method's catch logs it
                // and, for most of them, writes a failure code.
                throw e;
            }
        }

        /// <summary>
        /// Returns the address of the first Ethernet or Wi-Fi interface that is up, in the order
        /// GetAllNetworkInterfaces returns them, or an empty string when there is none.
        /// </summary>
        protected string GetMACAddress()
        {
            string mac = string.Empty;
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet 
                    || ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                {
                    if (ni.OperationalStatus == OperationalStatus.Up)
                    {
                        // PhysicalAddress.ToString gives uppercase hex with no separators, the
                        // form Login and LoginByTicket lowercase before hashing.
                        mac = ni.GetPhysicalAddress().ToString();
                        break;
                    }
                }
            }
            return mac;
        }

        /// <summary>
        /// Appends to relay.log next to the executing assembly and creates the file if absent.
        /// Exceptions from File.AppendText, such as a file held open elsewhere, are not caught here
        /// and reach the caller, even when it is inside a catch block. The keep-alive timer's thread
        /// and the UI thread take turns through oLogLock.
        /// </summary>
        private void WriteLog(string strLog)
        {
            // The month has no leading zero while the day does, for example "[2024-3-05 14:07:09]
            // " for the fifth of March.
            string strDateLine = System.DateTime.Now.ToString("[yyyy-M-dd HH:mm:ss] ");

            // Each entry is one CRLF-terminated line with the timestamp and a fixed tag ahead of
            // the message.
            string strLine = strDateLine + "[QualeTo] " + strLog + "\r\n";

            string strProgramPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // The log lives beside the executing assembly, normally the same folder as the INI
            // file.
            string filepath = System.IO.Path.GetDirectoryName(strProgramPath)+"\\relay.log";

            StreamWriter logFile;

            // The file is opened, written, flushed and closed inside the lock, so entries from
            // both threads never interleave within a line.
            lock (oLogLock)
            {
                logFile = File.AppendText(filepath);
                logFile.Write(strLine);
                logFile.Flush();
                logFile.Close();
            }
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Only objects registered in components are disposed here; the keep-alive timer is
            // created in Form1_Load and is not added to that container.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(214, 156);
            this.Name = "Form1";
            this.ShowInTaskbar = false;
            this.Text = "QualeTo_WIFIGO";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);
        }
        #endregion
    }
}
