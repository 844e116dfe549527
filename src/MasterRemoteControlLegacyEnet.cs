/*
 * Drives a remote unit through the native MasterRemote.dll and finds units on the network by UDP
 * broadcast. Most operations on a connected unit first take the class-wide writer lock and check
 * the inherited bConnected flag. They then either call a dll file command or go through
 * SendRemoteMessage, which arms a user-event mask, sends the request, polls acknowledgements and
 * events, and disarms the mask again. Connect or ConnectTo must succeed before those calls act,
 * while Disconnect, LoadOS and a failed CheckConnStatus clear the flag. The low-level Command,
 * SendCmdPkt, VarLenCommand and xlCommand send one command and spin on its acknowledgement without
 * the lock or the connection check.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace MasterRemoteConnection
{
    /// <summary>
    /// Members count up from IPL = 0 without gaps, so SPL is 1 and RendalorLogo is 5; inserting or
    /// reordering members changes the number behind any int cast.
    /// </summary>
    public enum binFileType
    {
        IPL = 0,
        SPL,
        BOOT,
        OS,
        AtaBoot,
        RendalorLogo
    }

    /// <summary>
    /// bConnected and ipAddress are inherited from MasterRemoteAdapter; this class sets bConnected
    /// in Connect, ConnectTo, Disconnect, CheckConnStatus and LoadOS, and the file and message
    /// methods read it before talking to the unit.
    /// </summary>
    internal class MasterRemoteControlLegacyEnet : MasterRemoteAdapter
    {
        #region Legacy MasterRemote typedefs

        // Mirror MasterRemote.h macros:
        private const ushort MASTERREMOTE_NONE = 0;
        /// <summary>
        /// Request category of nearly every tRemoteCmd sent here; SendRemoteMessage also forces it
        /// onto both event-mask commands, whatever request type the caller passed.
        /// </summary>
        private const ushort REQ_COMMAND = 1;

        /// <summary>
        /// SendRemoteMessage sends this before and after each request, with xlValue holding the
        /// event mask to arm or disarm.
        /// </summary>
        private const ushort CMD_SET_USR_EVT_MASK = 160;    // CMD_SET_USR_EVT_MSK

        private const ushort CMD_GET_CURRENT_DIR = 245;
        private const ushort EVT_CODE_FILE = 128;

        private const ushort APP_ID_NULL = 0;

        private const ushort EVT_CODE_INFO = 1024;

        private const ushort CMD_GET_UNIT_NAME = 75;

        private const ushort CMD_GET_BRD_INFO = 69;

        private const ushort CMD_GET_DEVICE_VERSION = 79;
        private const ushort EVT_CODE_NOTIFY = 32;          // Notification of hardware and firmware data

        private const ushort CMD_START_UPDATE_OS = 22;

        private const ushort CMD_GET = 261;

        private const ushort APP_CMD_SAVE_DATA = 4102;

        private const ushort REQ_CHANGE_BASE_PARAM = 4096;
        private const ushort EVT_CODE_PARAM = 2;

        private const ushort CMD_GET_INT_SER_NUM = 52;

        /// <summary>
        /// GetAppMode sends this with BASE_PARAM_CURRENT_APP as the value, so the acknowledgement's
        /// xlValue is what it returns.
        /// </summary>
        private const ushort CMD_GET_PARAM_VAL = 1;

        private const ushort BASE_PARAM_CURRENT_APP = 14;
        private const ushort CMD_CHANGE_DIR = 246;

        /// <summary>
        /// SendRemoteMessage returns this for every local failure (not connected, a poll error, the
        /// arming timeout) and otherwise the unit's acknowledgement value, so a unit answer of -1
        /// looks the same as a local failure.
        /// </summary>
        private const long REMOTE_ACK_FAILURE = -1;
        private const long REMOTE_ACK_SUCCESS = 0;

        // Lock wait of the locked calls: as long as the SCPI adapter waits for a unit's answer.
        private const int clTimeOutMilliSeconds = 30000;

        private const ushort CMD_MD = 260;

        private const ushort CMD_PUT = 262;

        /// <summary>
        /// Shares the value 4096 with REQ_CHANGE_BASE_PARAM; they do not clash because one goes in
        /// usCmd and the other in usReqType.
        /// </summary>
        private const ushort APP_CMD_STOP_MEAS = 4096;

        // Mirror target application definition of startup/stop measurement
        private const ushort APP_CMD_START_MEAS = 4097;

        #endregion

        private int iIF;
        /// <summary>
        /// Set only by a successful ConnectTo; Connect leaves it unchanged.
        /// </summary>
        private int iConnectionType;

        /// <summary>
        /// Static, so every instance shares one lock; only the writer side is used, making it a
        /// mutual exclusion that ReaderWriterLock lets the same thread re-enter, and a wait longer
        /// than the timeout throws ApplicationException.
        /// </summary>
        private static System.Threading.ReaderWriterLock rwlock = new System.Threading.ReaderWriterLock();

        #region MasterRemote dll imports

        /// <summary>
        /// Without a CharSet the strings are marshalled as ANSI, the platform-invoke default.
        /// </summary>
        [DllImport("MasterRemote.dll", EntryPoint = "MasterRemoteConnect")]
        public static extern int RemoteConnect(string ipAddr);

        [DllImport("MasterRemote.dll", EntryPoint = "MasterRemoteClose")]
        public static extern void dllClose();

        [DllImport("MasterRemote.dll", EntryPoint = "MasterRemoteSelectIF")]
        public static extern int SelectIF(int IFace);

        [DllImport("MasterRemote.dll", EntryPoint = "MasterRemoteFileCmd")]
        public static extern int RemoteFileCmd(ushort command, string hostFile, string targetFile);

        [DllImport("MasterRemote.dll", EntryPoint = "MasterRemoteSendCmd")]
        public static extern int RemoteSendCmd(ref tRemoteCmd pCmd);

        /// <summary>
        /// Read here as 0 (MASTERREMOTE_NONE) while no acknowledgement is waiting; callers take the
        /// reply from the struct passed by ref.
        /// </summary>
        [DllImport("MasterRemote.dll", EntryPoint = "MasterRemotePollCmdAck")]
        public static extern int RemotePollCmdAck(ref tRemoteCmd pCmd);

        [DllImport("MasterRemote.dll", EntryPoint = "MasterRemoteSendCmdBuf")]
        public static extern int RemoteSendCmdBuf(uint cmd, byte[] pbBuf, int iSize);

        [DllImport("MasterRemote.dll", EntryPoint = "MasterRemoteLoadOS")]
        public static extern int RemoteLoadOS(string pcFile, string ipAddr);

        [DllImport("MasterRemote.dll", EntryPoint = "MasterRemoteGetProgress")]
        public static extern int dllRemoteGetProgress();

        /// <summary>
        /// Read here as -1 on error, 0 when no event is waiting and any other value when pEvent
        /// holds an event.
        /// </summary>
        [DllImport("MasterRemote.dll", EntryPoint = "MasterRemotePollEvt")]
        public static extern int RemotePollEvt(out tUsrEvt param);

        [DllImport("MasterRemote.dll", EntryPoint = "MasterRemoteAckEvt")]
        public static extern int RemoteAckEvt(ref tUsrEvt param);

        [DllImport("MasterRemote.dll", EntryPoint = "MasterRemoteGetIF")]
        public static extern int RemoteGetIF();

        [DllImport("MasterRemote.dll", EntryPoint = "MasterRemoteGetBootstrapBoardID")]
        public static extern int RemoteGetBootstrapBoardID(string IPAddress);

        [DllImport("MasterRemote.dll", EntryPoint = "MasterRemoteSendKey")]
        public static extern int MasterRemoteSendKey(byte key);

        #endregion MasterRemote dll imports

        #region Interface implementation

        /// <summary>
        /// Closes the dll side without the lock and without clearing bConnected; Disconnect does
        /// both.
        /// </summary>
        public override void Close()
        {
            dllClose();
        }

        public override int RemoteGetProgress()
        {
            // Takes no lock, so it can be read while LoadOS holds the writer lock.
            return dllRemoteGetProgress();
        }

        public override int StopMeas()
        {
            rwlock.AcquireWriterLock(clTimeOutMilliSeconds);
            tUsrEvt pEvent;
            // MASTERREMOTE_NONE as the wanted event makes SendRemoteMessage return at the
            // request's acknowledgement; the long result is cast to int, keeping its low 32 bits.
            int result = (int)(SendRemoteMessage(REQ_COMMAND, APP_CMD_STOP_MEAS, 14, MASTERREMOTE_NONE, APP_ID_NULL, out pEvent, null));
            rwlock.ReleaseWriterLock();
            return result;
        }

        public override int StartMeas()
        {
            rwlock.AcquireWriterLock(clTimeOutMilliSeconds);
            tUsrEvt pEvent;
            // Same path as StopMeas, differing only in the command code.
            int result = (int)(SendRemoteMessage(REQ_COMMAND, APP_CMD_START_MEAS, 14, MASTERREMOTE_NONE, APP_ID_NULL, out pEvent, null));
            rwlock.ReleaseWriterLock();
            return result;
        }

        /// <summary>
        /// Neither locks, checks bConnected nor arms an event mask; it spins on RemotePollCmdAck
        /// with no sleep or limit, so it returns only once an acknowledgement arrives, and its
        /// xlValue is truncated to int.
        /// </summary>
        public override int Command(int cmd, long xlValue)
        {
            tRemoteCmd aCmd;

            aCmd.usReqType = REQ_COMMAND;
            aCmd.usCmd = (ushort)cmd;
            aCmd.xlValue = xlValue;
            RemoteSendCmd(ref aCmd);
            while (RemotePollCmdAck(ref aCmd) == MASTERREMOTE_NONE) ;
            return (int)aCmd.xlValue;
        }

        /// <summary>
        /// Like Command but the caller picks the request category; both values are cast to ushort,
        /// so 65537 becomes 1.
        /// </summary>
        public override int SendCmdPkt(int usReqType, int usCmdParam, long xlValue)
        {
            //	Post Command to Master
            tRemoteCmd aCmd;

            aCmd.usReqType = (ushort)usReqType;
            aCmd.usCmd = (ushort)usCmdParam;
            aCmd.xlValue = xlValue;
            RemoteSendCmd(ref aCmd);

            // Poll Command Acknowledge Message
            while (RemotePollCmdAck(ref aCmd) == MASTERREMOTE_NONE) ;
            return (int)aCmd.xlValue;
        }

        public override int VarLenCommand(ushort cmd, byte[] bArray, int iLength)
        {
            tRemoteCmd aCmd;

            // Zeroed because it serves only to receive the acknowledgement; the command itself
            // goes out as cmd plus the first iLength bytes of bArray.
            aCmd = default(tRemoteCmd);

            RemoteSendCmdBuf(cmd, bArray, iLength);
            while (RemotePollCmdAck(ref aCmd) == MASTERREMOTE_NONE) ;
            return (int)aCmd.xlValue;
        }

        /// <summary>
        /// Returns the full 64-bit acknowledgement value, where Command truncates it to int.
        /// </summary>
        public override long xlCommand(int cmd, long xlValue)
        {
            tRemoteCmd aCmd;

            aCmd.usReqType = REQ_COMMAND;
            aCmd.usCmd = (ushort)cmd;
            aCmd.xlValue = xlValue;
            RemoteSendCmd(ref aCmd);
            while (RemotePollCmdAck(ref aCmd) == MASTERREMOTE_NONE) ;
            return aCmd.xlValue;
        }

        public override int FilePut(string hostFile, string targetFile)
        {
            // -2 comes back when no connection is open; otherwise the dll's own result is passed
            // through unchanged.
            int result = -2;
            if (bConnected)
            {
                rwlock.AcquireWriterLock(clTimeOutMilliSeconds);
                result = RemoteFileCmd(CMD_PUT, hostFile, targetFile);
                rwlock.ReleaseWriterLock();
            }
            return result;
        }

        public int Untar(string targetFile)
        {
            int result = -2;
            if (bConnected)
            {
                rwlock.AcquireWriterLock(clTimeOutMilliSeconds);
                // Uses the file-command entry point with no host file; only the target path goes
                // to the unit.
                result = RemoteFileCmd(266, null, targetFile);
                rwlock.ReleaseWriterLock();
            }
            return result;

        }

        public override int FileDelete(string targetFile)
        {
            int result = -2;
            if (bConnected)
            {
                rwlock.AcquireWriterLock(clTimeOutMilliSeconds);
                result = RemoteFileCmd(259, null, targetFile);
                rwlock.ReleaseWriterLock();
            }
            return result;
        }

        public override int MakeDir(string targetFile)
        {
            int result = -2;
            if (bConnected)
            {
                rwlock.AcquireWriterLock(clTimeOutMilliSeconds);
                result = RemoteFileCmd(CMD_MD, null, targetFile);
                rwlock.ReleaseWriterLock();
            }
            return result;
        }

        public override int FileExist(string targetFile)
        {
            int result = -2;
            if (bConnected)
            {
                rwlock.AcquireWriterLock(clTimeOutMilliSeconds);
                // The dll's return value is passed back as is, with no mapping to true or false
                // here.
                result = RemoteFileCmd(269, null, targetFile);
                rwlock.ReleaseWriterLock();
            }
            return result;
        }

        public override int DelDir(String targetFile)
        {
            tRemoteCmd aCmd;
            aCmd = default(tRemoteCmd);

            int result = -2;
            if (bConnected)
            {
                rwlock.AcquireWriterLock(clTimeOutMilliSeconds);
                // The buffer holds the encoded characters and their terminator, so the unit sees a
                // C string and the length stays within the array.
                byte[] bArray = System.Text.Encoding.GetEncoding(1252).GetBytes(targetFile + "\0");
                // The result is what RemoteSendCmdBuf returned; the acknowledgement polled next
                // lands in aCmd, but its value is not returned.
                result = RemoteSendCmdBuf(268, bArray, bArray.Length);
                while (RemotePollCmdAck(ref aCmd) == MASTERREMOTE_NONE) ;
                rwlock.ReleaseWriterLock();
            }
            return result;
        }

        public override int Connect(string IPAddress, int IF, bool bRemoteIndicator)
        {
            int iResult = SelectIF(IF);
            // OR-ing the two results keeps the sign bit of either, so the combined value is
            // negative if either call failed: 0 | -1 = -1, while 0 | 3 = 3.
            iResult |= RemoteConnect(IPAddress);
            bConnected = (iResult >= 0) ? true : false;
            // Stored even when the connection failed; unlike ConnectTo this takes no lock and
            // leaves iConnectionType alone.
            ipAddress = IPAddress;

            return iResult;

        }

        public override int StartOSLoad(string filename, string ipAddress, int IF, binFileType typ)
        {

            int iResult = SelectIF(IF);
            // Same sign-bit combination as Connect, with no lock and no change to bConnected,
            // whereas LoadOS clears it.
            iResult |= RemoteLoadOS(filename, ipAddress);
            return iResult;

        }

        public override void SetConnectionTimeOut(int iSeconds)
        {
            if (bConnected)
            {
                rwlock.AcquireWriterLock(clTimeOutMilliSeconds);

                tUsrEvt pEvent;
                // The seconds go out as the command value, and SendRemoteMessage waits for an
                // EVT_CODE_PARAM event with the acknowledgement; the result is not returned to the
                // caller.
                SendRemoteMessage(REQ_CHANGE_BASE_PARAM, EVT_CODE_PARAM, iSeconds, EVT_CODE_PARAM, APP_ID_NULL, out pEvent, null);
                rwlock.ReleaseWriterLock();
            }
        }

        public override string[] Search()
        {
            string incoming;
            string achArg = ",";
            char[] arrCharArg = achArg.ToCharArray();
            string[] results = new string[10];
            System.Collections.ArrayList sout = new System.Collections.ArrayList();

            //Enable UDP client
            System.Net.Sockets.UdpClient udpClient = new System.Net.Sockets.UdpClient();

            // All four bytes of 0xFFFFFFFF are 0xFF in either byte order, so this is the all-ones
            // limited broadcast address.
            System.Net.IPAddress AddressFromInt = new System.Net.IPAddress(0xFFFFFFFF);
            // The setting MASTERREMOTE_SEARCH_ADDRESS, where set, sends the request there instead.
            string searchAddress = Environment.GetEnvironmentVariable("MASTERREMOTE_SEARCH_ADDRESS");
            if (!String.IsNullOrEmpty(searchAddress))
                AddressFromInt = System.Net.IPAddress.Parse(searchAddress);

            // The request goes to port 10777 from a temporary socket that is closed before
            // listening starts; replies are expected on port 10778.
            Byte[] sendBytes = System.Text.Encoding.ASCII.GetBytes("REQUEST_ID\0");
            udpClient.Connect(AddressFromInt, 10777);
            udpClient.Send(sendBytes, sendBytes.Length);
            udpClient.Close();

            //Listen back
            Byte[] data = new Byte[256];
            Char[] cdata = new Char[256];
            System.Net.IPEndPoint ep = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 10778);
            System.Net.EndPoint Remote = ep;

            System.Net.Sockets.Socket udpServer = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Dgram,
                System.Net.Sockets.ProtocolType.Udp);
            // Binds port 10778 on every local interface; the 3 s receive timeout is what ends the
            // loop once units stop answering.
            udpServer.Bind(ep);
            udpServer.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket,
                System.Net.Sockets.SocketOptionName.ReceiveTimeout, 3 * 1000);

            //Send ACK back since MX100 unit will reject a msg not ACKed back for up to 5 secs
            sendBytes = System.Text.Encoding.ASCII.GetBytes("ACK\0");

            // Starts at 1 only to enter the loop; each pass resets it to 0, so a zero-length
            // datagram ends the search as well.
            int received = 1;
            while (received > 0)
            {
                received = 0;
                try
                {
                    received = udpServer.ReceiveFrom(data, 256, 0, ref Remote);
                    System.Net.Sockets.UdpClient respUdpClient = new System.Net.Sockets.UdpClient();
                    string rem = Remote.ToString();
                    // An IPv4 endpoint prints as address:port, so the text before the first ':' is
                    // the sender, which gets the ACK on port 10777.
                    AddressFromInt = System.Net.IPAddress.Parse(rem.Substring(0, rem.IndexOf(':')));
                    respUdpClient.Connect(AddressFromInt, 10777);
                    respUdpClient.Send(sendBytes, sendBytes.Length);
                    respUdpClient.Close();
                }
                catch (System.Net.Sockets.SocketException ex)
                {
                    // Any SocketException ends the listen loop, whatever its code, the receive
                    // timeout included.
                    if (ex.ErrorCode == 10060)  //Err 10060 - Operation Timed out
                        break;
                    else
                        break;
                }

                for (int i = 0; i < received; i++)
                {
                    // Convert.ToChar maps each byte to the char with the same code, so the reply
                    // is read as Latin-1 text.
                    cdata[i] = Convert.ToChar(data[i]);
                }
                // Only this reply's characters, not what a longer earlier reply left in the buffer.
                incoming = new string(cdata, 0, received);

                //Search through the item if it is an E-Net, then the item will be returned
                results = incoming.Split(arrCharArg, 10);
                try
                {
                    // Field 0 is the address and field 3 the description: "ip,a,b,Name" gives
                    // "Name @ ip" and "ip,a,b," gives just "ip"; fewer than four fields throws
                    // IndexOutOfRangeException, which the empty catch swallows, skipping that
                    // reply.
                    string ip = results[0];
                    string desc = results[3];

                    if (desc.Length > 0)
                    {
                        desc = desc + " @ " + ip;
                    }
                    else
                    {
                        desc = ip;
                    }

                    // Identical entries are listed once, in order of arrival.
                    if (!sout.Contains(desc))
                    {
                        sout.Add(desc);
                    }
                }
                catch { }
            }//while
            udpServer.Close();
            // An empty array when no unit answered.
            return (string[])(sout.ToArray(typeof(string)));
        }

        public override int ConnectTo(string ipAddress, int iType)
        {
            int iResult = 0;

            rwlock.AcquireWriterLock(clTimeOutMilliSeconds);
            try
            {
                try
                {
                    // SelectIF's result is ignored; only RemoteConnect decides success.
                    SelectIF(iType);
                    iResult = RemoteConnect(ipAddress);
                }
                catch
                {
                    // Any exception from the dll calls, such as DllNotFoundException when
                    // MasterRemote.dll cannot be loaded, becomes -1.
                    iResult = (int)(REMOTE_ACK_FAILURE);
                }
                // A failed attempt leaves bConnected, ipAddress and iConnectionType as they were,
                // so an earlier connection still counts as open.
                if (iResult >= 0)
                {
                    this.ipAddress = ipAddress;
                    iConnectionType = iType;
                    bConnected = true;
                }
            }
            catch (System.Exception ex)
            {
                iResult = (int)(REMOTE_ACK_FAILURE);
                System.Console.WriteLine("{0} Exception caught.", ex);
            }
            rwlock.ReleaseWriterLock();
            return (iResult);
        }

        public override void Disconnect()
        {
            rwlock.AcquireWriterLock(clTimeOutMilliSeconds);
            try
            {
                dllClose();
            }
            catch { }
            finally
            {
                // Cleared even when dllClose throws, and that exception is dropped.
                bConnected = false;
            }
            rwlock.ReleaseWriterLock();
        }

        public override long CheckConnStatus()
        {
            //Check connection, By reading int serial number, retry 50 times
            tRemoteCmd outCmd;
            tRemoteCmd inCmd;
            outCmd = default(tRemoteCmd);
            inCmd = default(tRemoteCmd);

            int result;
            long retValue = REMOTE_ACK_FAILURE;
            if (bConnected)
            {
                // -1 waits for the lock without a time limit, unlike the 30 s of the other
                // methods.
                rwlock.AcquireWriterLock(-1);
                outCmd.xlValue = REMOTE_ACK_SUCCESS;
                outCmd.usReqType = REQ_COMMAND;
                outCmd.usCmd = CMD_GET_INT_SER_NUM;
                // The reply's value is never read; only whether an acknowledgement arrives
                // matters.
                result = RemoteSendCmd(ref outCmd);
                if (result < 0)
                {
                    bConnected = false;
                    rwlock.ReleaseWriterLock();
                    // The lock is released before Close on this path, while the timeout path below
                    // calls Close still holding it.
                    Close();
                    return (REMOTE_ACK_FAILURE);
                }

                // 50 polls, each empty one followed by a 100 ms sleep, allow about 5 seconds for
                // the acknowledgement.
                int i = 50;
                do
                {
                    result = RemotePollCmdAck(ref inCmd);
                    if (result == MASTERREMOTE_NONE)
                    {
                        Thread.Sleep(100);
                    }
                    i--;
                } while (result == MASTERREMOTE_NONE && i > 0);

                // A negative poll result counts as failure just like a timeout; either one marks
                // the connection closed and closes the dll side.
                if (result <= MASTERREMOTE_NONE)
                {
                    bConnected = false;
                    Close();
                    retValue = REMOTE_ACK_FAILURE;
                }
                else
                {
                    retValue = REMOTE_ACK_SUCCESS;
                }
                rwlock.ReleaseWriterLock();
            }
            return (retValue);
        }

        public override int GetAppMode()
        {
            rwlock.AcquireWriterLock(clTimeOutMilliSeconds);
            tUsrEvt pEvent;
            // The current-application parameter is read through the acknowledgement, since no
            // event is awaited; the long is truncated to int.
            long result = SendRemoteMessage(REQ_COMMAND, CMD_GET_PARAM_VAL, BASE_PARAM_CURRENT_APP, MASTERREMOTE_NONE, APP_ID_NULL, out pEvent, null);
            rwlock.ReleaseWriterLock();
            return (int)result;
        }

        public override long ChangeDirectory(string sDirectory)
        {
            rwlock.AcquireWriterLock(clTimeOutMilliSeconds);
            tUsrEvt pEvent;
            // The value sent is the text length plus one, which SendRemoteMessage uses as the byte
            // count, so "DATA" sends 5 bytes including the terminator; only -1 counts as failure,
            // any other answer returns REMOTE_ACK_SUCCESS, and sDirectory must not be null.
            if (SendRemoteMessage(REQ_COMMAND, CMD_CHANGE_DIR, sDirectory.Length + 1, EVT_CODE_FILE, APP_ID_NULL, out pEvent, sDirectory) == REMOTE_ACK_FAILURE)
            {
                rwlock.ReleaseWriterLock();
                return REMOTE_ACK_FAILURE;
            }
            rwlock.ReleaseWriterLock();
            return REMOTE_ACK_SUCCESS;
        }

        public override string GetDirectoryTree()
        {
            string result = "";
            rwlock.AcquireWriterLock(clTimeOutMilliSeconds);

            tUsrEvt pEvent;
            // Waits for an EVT_CODE_FILE event, then reads the text behind the Ptr of the event
            // SendRemoteMessage hands back; a negative result leaves "".
            if (SendRemoteMessage(REQ_COMMAND, CMD_GET_CURRENT_DIR, REMOTE_ACK_SUCCESS, EVT_CODE_FILE, APP_ID_NULL, out pEvent, null) >= REMOTE_ACK_SUCCESS)
            {
                // PtrToStringAnsi copies bytes up to the first zero into a managed string.
                result = Marshal.PtrToStringAnsi(pEvent.Ptr);
            }

            rwlock.ReleaseWriterLock();
            return result;
        }

        public override string GetUnitName()
        {
            string result = "";
            rwlock.AcquireWriterLock(clTimeOutMilliSeconds);
            tUsrEvt pEvent;

            // Same pattern as GetDirectoryTree, waiting for EVT_CODE_INFO instead.
            if (SendRemoteMessage(REQ_COMMAND, CMD_GET_UNIT_NAME, REMOTE_ACK_SUCCESS, EVT_CODE_INFO, APP_ID_NULL, out pEvent, null) >= REMOTE_ACK_SUCCESS)
            {
                result = Marshal.PtrToStringAnsi(pEvent.Ptr);
            }
            rwlock.ReleaseWriterLock();
            return result;
        }

        public override string GetBoardID()
        {
            string result = "";

            try
            {
                // With the lock taken inside the try, a lock timeout also lands in the catch,
                // where IsWriterLockHeld is false and nothing is released.
                rwlock.AcquireWriterLock(clTimeOutMilliSeconds);
                tUsrEvt pEvent;

                // CMD_GET_DEVICE_VERSION with value 3 is asked only if this acknowledgement is
                // negative; both answers are read the same way.
                if (SendRemoteMessage(REQ_COMMAND, CMD_GET_BRD_INFO, REMOTE_ACK_SUCCESS, EVT_CODE_NOTIFY, APP_ID_NULL, out pEvent, null) >= REMOTE_ACK_SUCCESS)
                {
                    byte[] bArray = new byte[8];
                    Marshal.Copy(pEvent.Ptr, bArray, 0, 8);
                    // Byte 4 of the first 8 bytes behind Ptr becomes the result in decimal, so
                    // 0x0C gives "12"; if both requests fail the result stays "".
                    result = bArray[4].ToString();
                }

                else if (SendRemoteMessage(REQ_COMMAND, CMD_GET_DEVICE_VERSION, 3, EVT_CODE_NOTIFY, APP_ID_NULL, out pEvent, null) >= REMOTE_ACK_SUCCESS)
                {
                    byte[] bArray = new byte[8];
                    Marshal.Copy(pEvent.Ptr, bArray, 0, 8);
                    result = bArray[4].ToString();
                }

                rwlock.ReleaseWriterLock();

                return result;
            }
            catch
            {
                // A reply that cannot be copied still gives the lock back to the other callers.
                if (rwlock.IsWriterLockHeld)
                    rwlock.ReleaseWriterLock();
            }
            // Reached only through the catch, so "0" marks an exception, whereas "" marks two
            // failed requests.
            return "0";
        }

        public override long SetOSLoadReady(int iInterface)
        {
            rwlock.AcquireWriterLock(clTimeOutMilliSeconds);
            tUsrEvt pEvent;

            // The interface number goes out as the command value, and the acknowledgement value is
            // returned whole.
            long result = SendRemoteMessage(REQ_COMMAND, CMD_START_UPDATE_OS, iInterface, MASTERREMOTE_NONE, APP_ID_NULL, out pEvent, null);

            rwlock.ReleaseWriterLock();
            return result;
        }

        public override int LoadOS(string LocalFileName, string IPAddress)
        {
            // Cleared before the load and not set again here, so Connect or ConnectTo is needed
            // afterwards.
            bConnected = false;
            rwlock.AcquireWriterLock(clTimeOutMilliSeconds);
            int result = RemoteLoadOS(LocalFileName, IPAddress);
            rwlock.ReleaseWriterLock();

            return result;
        }

        public override int BootStrapBoardID(string IPAddress)
        {
            // Goes straight to the dll with the address, with no lock and no bConnected check.
            return RemoteGetBootstrapBoardID(IPAddress);
        }

        public override int GetFile(string LocalFileName, string RemoteFileName)
        {
            int result;
            if (bConnected)
            {
                rwlock.AcquireWriterLock(clTimeOutMilliSeconds);
                // LocalFileName fills the host-file slot and RemoteFileName the target slot; -1
                // rather than FilePut's -2 when not connected.
                result = RemoteFileCmd(CMD_GET, LocalFileName, RemoteFileName);
                rwlock.ReleaseWriterLock();
            }
            else
                result = -1;

            return result;
        }

        public override int SaveCurrentMeasurement(string sName)
        {
            int result = -2;

            if (bConnected)
            {
                rwlock.AcquireWriterLock(clTimeOutMilliSeconds);
                // An application command code goes through the file-command entry point with sName
                // as the target name.
                result = RemoteFileCmd(APP_CMD_SAVE_DATA, null, sName);

                rwlock.ReleaseWriterLock();

            }

            return result;
        }

        public override long GetCommandResponse(int Command, int Param)
        {
            tUsrEvt pEvent;

            // Takes no rwlock, unlike the other SendRemoteMessage callers; Command is cast to
            // ushort and Param widens to long.
            return SendRemoteMessage(REQ_COMMAND, (ushort)Command, Param, MASTERREMOTE_NONE, APP_ID_NULL, out pEvent, null);
        }

        public override int SendFile(string LocalFileName, string RemoteFileName)
        {
            int result = -1;

            if (bConnected)
            {
                rwlock.AcquireWriterLock(clTimeOutMilliSeconds);
                // Same dll call as FilePut, but -1 instead of -2 when not connected.
                result = RemoteFileCmd(CMD_PUT, LocalFileName, RemoteFileName);
                rwlock.ReleaseWriterLock();
            }

            return result;
        }

        public override int SendKey2Unit(int c)
        {
            if (bConnected)
            {
                // Each key waits 100 ms first; the byte cast keeps the low byte only, so 0x141
                // sends 0x41, and 0 comes back when not connected.
                Thread.Sleep(100);
                return MasterRemoteSendKey((byte)c);
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Runs one exchange inside an event mask: arm the mask for usEventReturnType, send the
        /// request, wait for its acknowledgement together with the wanted event, disarm the mask,
        /// drain. Returns -1 when not connected, when any RemotePollEvt returns -1, or when arming
        /// is not acknowledged within about 5 s; otherwise the request's acknowledgement value.
        /// pEvent ends as the last event RemotePollEvt wrote, which is where callers read Ptr; only
        /// the arming wait is time-limited.
        /// </summary>
        private long SendRemoteMessage(ushort usRequestType, ushort usCmdParam, long xlValue, ushort usEventReturnType, int iAppMode, out tUsrEvt pEvent, string strData)
        {
            int nTimeOutCnt;

            tRemoteCmd aCmd;
            tRemoteCmd ackCmd = default(tRemoteCmd);
            tUsrEvt pAck2Event = default(tUsrEvt);
            tUsrEvt paEvent = default(tUsrEvt);
            long xlAckValue = REMOTE_ACK_SUCCESS;
            int iErrorCode;

            System.Text.ASCIIEncoding enc = new System.Text.ASCIIEncoding();
            // Null or empty strData selects the plain RemoteSendCmd path below; otherwise ASCII
            // encoding turns characters above 127 into '?'.
            byte[] byteArray = !String.IsNullOrEmpty(strData) ? enc.GetBytes(strData) : null;

            aCmd.usReqType = usRequestType;
            aCmd.usCmd = usCmdParam;

            // The app id goes in the upper 32 bits and the wanted event code in the lower, so
            // APP_ID_NULL with EVT_CODE_FILE gives 128.
            Int64 eventMask = (Int64)iAppMode << 32;
            eventMask |= usEventReturnType;

            //P
            //	Event message can cause a hang up.
            //	In order to avoid the hang up, set the event mask to MASTERREMOTE_NO_EVENT
            //-

            aCmd.usReqType = REQ_COMMAND;
            aCmd.usCmd = CMD_SET_USR_EVT_MASK;
            // The int cast keeps only the low 32 bits, so the app id half is not in this first
            // mask; the disarming command later sends the full 64-bit value.
            aCmd.xlValue = (int)(eventMask);

            // Checked after the command is built but before anything is sent; pEvent still has to
            // be assigned because it is an out parameter.
            if (!bConnected)
            {
                pEvent = new tUsrEvt();
                return REMOTE_ACK_FAILURE;
            }

            RemoteSendCmd(ref aCmd);

            //P
            //	Acknowledge the user event once
            //	If the acknowledge does not finish in 5 seconds, report the ack failure
            //	and return.
            //-
            nTimeOutCnt = 100;
            // Up to 100 passes with a 50 ms sleep after each pass without an acknowledgement;
            // every event seen meanwhile is acknowledged by its code.
            do
            {
                //P
                //	Check the poll event
                //-
                iErrorCode = RemotePollEvt(out pEvent);
                if (iErrorCode == -1)
                {
                    return (REMOTE_ACK_FAILURE);
                }

                //
                //if user code returned,
                //
                if (iErrorCode != 0)
                {
                    // Only the event code is copied; the struct's other fields stay zero.
                    pAck2Event.usUsrEvtCode = pEvent.usUsrEvtCode;
                    RemoteAckEvt(ref pAck2Event);
                }

                //P
                //	Check Poll messages
                //-
                iErrorCode = RemotePollCmdAck(ref ackCmd);
                if (iErrorCode == 0)
                {
                    Thread.Sleep(50);
                }
                nTimeOutCnt--;

            } while ((iErrorCode == 0) && (nTimeOutCnt > 0));

            // Timed out only when the last poll found no acknowledgement either.
            if (iErrorCode == 0)
            {
                return (REMOTE_ACK_FAILURE);
            }

            // At least one byte longer than the text, and new arrays are zero-filled, so the byte
            // after the copied text acts as a terminator.
            byte[] pbArray = new byte[Math.Max(aCmd.xlValue, byteArray != null ? byteArray.Length + 1 : 0)];
            if (byteArray != null)
            {
                // With text, xlValue becomes the byte count for RemoteSendCmdBuf, cast to int.
                aCmd.xlValue = (int)xlValue;
                byteArray.CopyTo(pbArray, 0);
            }
            else
            {
                pbArray = null;
                // Without text the full 64-bit value goes in the command.
                aCmd.xlValue = xlValue;
            }
            aCmd.usReqType = usRequestType;
            aCmd.usCmd = usCmdParam;

            //P
            //	only for the first interface of user interface program
            //-
            if (RemoteGetIF() != 0)
            {
                // Runs only when RemoteGetIF() is nonzero; when it returns 0 no request is sent,
                // and xlAckValue below is the arming command's acknowledgement.
                if (byteArray != null)
                {
                    RemoteSendCmdBuf(aCmd.usCmd, pbArray, (int)(aCmd.xlValue));
                }
                else
                {
                    RemoteSendCmd(ref aCmd);
                }

                //P
                //	If there is no acknowledges  message or no event message,
                //	continue to receive message loop until you get a message.
                //-
                do
                {
                    // Loops with no pass limit until one pass both sees an acknowledgement and, if
                    // usEventReturnType is nonzero, leaves pEvent with that event code.
                    iErrorCode = RemotePollEvt(out pEvent);
                    if (iErrorCode == -1)
                    {
                        return (REMOTE_ACK_FAILURE);
                    }
                    //
                    //if user code returned,
                    //
                    if (iErrorCode != 0)
                    {
                        paEvent.usUsrEvtCode = pEvent.usUsrEvtCode;
                        RemoteAckEvt(ref paEvent);
                    }

                    iErrorCode = RemotePollCmdAck(ref ackCmd);
                    if (iErrorCode == 0)
                    {
                        Thread.Sleep(100);
                    }

                } while ((iErrorCode == 0) || ((usEventReturnType != 0) && (usEventReturnType != pEvent.usUsrEvtCode)));
            }

            // ackCmd holds the latest acknowledgement polled, which is the request's reply, or the
            // arming reply when the request was skipped.
            xlAckValue = ackCmd.xlValue;
            // Clears the wanted event bits but keeps the app id half, because ~ of the ushort
            // sign-extends to ones above bit 15; 128 with APP_ID_NULL becomes 0.
            eventMask &= ~usEventReturnType;
            aCmd.usReqType = REQ_COMMAND;
            aCmd.usCmd = CMD_SET_USR_EVT_MASK;
            aCmd.xlValue = eventMask;

            // The disarm result is not checked; the loop below waits, without limit, for an
            // acknowledgement while still acknowledging events.
            RemoteSendCmd(ref aCmd);

            //P
            //	Acknowledge the user event.
            //-
            do
            {
                //P
                //	Check the user event by polling
                //-
                iErrorCode = RemotePollEvt(out pEvent);
                if (iErrorCode == -1)
                {
                    return (REMOTE_ACK_FAILURE);
                }

                //
                //if user code returned,
                //
                if (iErrorCode != 0)
                {
                    paEvent.usUsrEvtCode = pEvent.usUsrEvtCode;
                    RemoteAckEvt(ref paEvent);
                }

                //P
                //	Does not check poll return since already user event
                //	has acknowledges.
                //-
                iErrorCode = RemotePollCmdAck(ref ackCmd);
                if (iErrorCode == 0)
                {
                    Thread.Sleep(100);
                }
            } while (iErrorCode == 0);

            // The drain loop's acknowledgement is discarded; the value saved from the request is
            // returned.
            return (xlAckValue);
        }

        #endregion Interface implementation
    }
}
