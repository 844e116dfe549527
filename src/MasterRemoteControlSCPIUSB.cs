/*
 * Drives the instrument by sending SCPI text over a VISA message-based session. Each adapter
 * operation is either a native SCPI command or a legacy numeric command wrapped in a "LEGacy?"
 * query, whose reply carries the result after "ACK:". Connect opens mbSession and sets bConnected,
 * and nearly every other method uses that session, so Connect must succeed first. Close leaves
 * remote mode if it was entered, then disposes and clears the session. Uploads and downloads move
 * data as IEEE 488.2 definite-length blocks: '#', one digit giving how many digits the length has,
 * the length, then the bytes. StartOSLoad runs Connect, FilePut and Close on a background thread
 * that shares hostFile, targetFile, iPercent and bConnected with the caller.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Threading;
using System.Net;
using NationalInstruments;
using NationalInstruments.VisaNS;
using System.Text.RegularExpressions;

namespace MasterRemoteConnection
{
	#region SCPI USB remote connection

	class MasterRemoteControlSCPIUSB : MasterRemoteAdapter
	{
		/// <summary>
		/// 0x7FFFF is 524,287 bytes, the most GetFile asks for per read; a reply that fills it is
		/// taken to mean more of the file follows.
		/// </summary>
		const int MaxBuffer = 0x7FFFF;
		

		/// <summary>
		/// BootStrapBoardID goes through this native export with the address string and does not
		/// use mbSession.
		/// </summary>
		[DllImport(@"MasterRemote.dll", EntryPoint = "MasterRemoteGetBootstrapBoardID")]
		public static extern int RemoteGetBootstrapBoardID(
			string IPAddress);

		/// <summary>
		/// Null until Connect opens it and again after Close; Write uses it without any check.
		/// </summary>
		MessageBasedSession mbSession;
		/// <summary>
		/// The upload thread started by StartOSLoad; hostFile and targetFile are set before it
		/// starts and are read by sendFile.
		/// </summary>
		Thread		sendFileThread;
		string		hostFile;
		string		targetFile;
		/// <summary>
		/// Upload progress from 0 to 100, written by FilePut after each block and read by
		/// RemoteGetProgress from another thread.
		/// </summary>
		int			iPercent;
		/// <summary>
		/// True only after Command(25, 1) succeeded in Connect; Close then sends Command(25, 0)
		/// before disposing the session.
		/// </summary>
		bool		bRemoteIndicator;

		#region Query/Response Commands

		/// <summary>
		/// Any exception from the write, including an unopened session, gives -1; no reply is read,
		/// so 0 only means the command was sent.
		/// </summary>
		public override int StopMeas()
		{
			string cmd = "INITiate:BASe:STOPmeas";

			try {
				mbSession.Write(cmd);
			} catch (Exception) {
				return -1;
			}

			return 0;
		}

		public override int StartMeas()
		{
			string cmd = "INITiate:BASe:RESumemeas";
			try {
				mbSession.Write(cmd);
			} catch (Exception) {
				return -1;
			}

			return 0;
		}

		/// <summary>
		/// Casts the 64-bit result of the legacy query to int, so values outside the int range do
		/// not survive.
		/// </summary>
		public override int Command(int cmd, long xlValue)
		{
			return (int) xlCommand(cmd, xlValue);
		}

		/// <summary>
		/// Sends for example "LEGacy? 3, 7, 100" and parses the digits after "ACK:", so a reply of
		/// "ACK:5" gives 5. Up to five attempts are made while the session raises VisaException,
		/// and any other exception gives -1 at once. A reply that is not a number makes
		/// Convert.ToInt32 throw to the caller.
		/// </summary>
		public override int	SendCmdPkt(int	usReqType, int	usCmdParam, long xlValue)
		{
			string cmd = "LEGacy? " + usReqType.ToString () + ", " + usCmdParam.ToString () + ", " + xlValue.ToString();
			string response = null;
			for (int tries = 0; tries < 5; tries++ ) {
				try {
					response = mbSession.Query (cmd);
				} catch (NationalInstruments.VisaNS.VisaException) {
					continue;
				} catch (System.Exception) {
					return -1;
				}
				break;
			}
			
			int iAckStart = response.IndexOf ("ACK:") + 4;
			string respVal = response.Substring (iAckStart);

			return Convert.ToInt32 (respVal);
		}

		/// <summary>
		/// Command 21 is sent as a licence string; every other command sends the first iLength
		/// bytes of bArray as ASCII text in a "LEGacy? 2, cmd, text" query.
		/// </summary>
		public override int	VarLenCommand(ushort cmd, byte[]	bArray, int	iLength)
		{
			string strToUnit = null;

			if (cmd == 21)
			{
				try {
					byte[] bParam = new byte[iLength + 1];
					bParam = bArray;
					// All of bArray is decoded with code page 1252, so byte values above 127 map
					// to single characters rather than the '?' that ASCII decoding gives.
					strToUnit = System.Text.Encoding.GetEncoding(1252).GetString(bParam);
					int iLength2=strToUnit.Length;
					int iLength2length = iLength2.ToString().Length;
					// Wraps the text as a definite-length block: a 15-character string gives
					// "(#215" followed by the text and ")", where 2 is the digit count of 15.
					string strToUnitcmd = "BASe:DEBug:OPTions:LICense (#"+ iLength2length + iLength2 + strToUnit + ")";

					// If the reply is not an integer, or the query fails, the catch returns -1.
					return Convert.ToInt32(mbSession.Query (strToUnitcmd));
				} catch {
					return -1;
				}
			}

			string	cmdString = null;
			
			// Retried up to five times while VISA raises VisaException; other exceptions return
			// -1.
			for (int tries = 0; tries < 5; tries++) {
				try {
					strToUnit = System.Text.Encoding.ASCII.GetString(bArray, 0, iLength);
					cmdString = "LEGacy? 2, " + cmd.ToString() + ", " + strToUnit;
					cmdString = mbSession.Query(cmdString);
				} catch (NationalInstruments.VisaNS.VisaException) {
					continue;
				} catch (System.Exception) {
					return -1;
				}
				break;
			}
			// Reads the number after "ACK:"; as in SendCmdPkt, a remainder that is not a number
			// throws from Convert.ToInt32.
			int iAckStart = cmdString.IndexOf("ACK:") + 4;
			strToUnit = cmdString.Substring(iAckStart);

			return Convert.ToInt32(strToUnit);
		}

		/// <summary>
		/// Makes a single attempt, unlike the other legacy wrappers; the reply is parsed after
		/// "ACK:" and stops at an embedded NUL if there is one.
		/// </summary>
		public override long xlCommand(int cmd, long xlValue)
		{
			string cmdVal = "LEGacy? 1, " + cmd.ToString() + ", " + xlValue.ToString();
			string response = null;
			try {
				response = mbSession.Query (cmdVal);
			} catch (NationalInstruments.VisaNS.VisaException) {
				// Continue, silence is better!
			} catch (System.Exception) {
				return -1;
			}

			int iAckStart = response.IndexOf ("ACK:") + 4;
			int iAckEnd = response.IndexOf ("\0");
			// For "ACK:42\0" the NUL is at 6 and the start at 4, so Substring(4, 2) gives "42";
			// with no NUL, IndexOf returns -1 and the rest of the reply is used.
			string respVal = iAckEnd > 1 ? response.Substring (iAckStart, iAckEnd - iAckStart) : response.Substring (iAckStart);

			return Convert.ToInt64 (respVal);
		}

		#endregion

		#region File Transfer

		/*-------------------------------------------------------------------------
		-------------------------------------------------------------------------*/
		public override int FilePut(string hostFile, string targetFile)
		{
			// Sends the file in blocks of at most 8192 bytes. Each block goes in its own PUT query
			// naming the target, the total size and the block's offset, and each needs the
			// one-byte reply '1'.
			FileStream fStrm;
			try {
				fStrm = new FileStream(hostFile, FileMode.Open);
			} catch (System.Exception) {
				return -1;
			}
			int dataLen = (int)fStrm.Length;

			// A 20000-byte file goes as blocks of 8192, 8192 and 3616 bytes at offsets 0, 8192 and
			// 16384; an empty file skips the loop and returns 0 with nothing sent.
			int bytesLeft = dataLen;
			int tries = 0;

			while (bytesLeft != 0) {
				int dataBlockLen;
				if (bytesLeft < 8192) {
					dataBlockLen = bytesLeft;
				} else {
					dataBlockLen = 8192;
				}

				int seekPos = dataLen - bytesLeft;
				string dataBlockLenStr = dataBlockLen.ToString();
				// The header ends with '#', the digit count of the block length and the length
				// itself, for example "#48192"; the raw bytes are appended right after it in
				// cmdBuffer.
				string cmd = "BASe:FILe:PUT \"" + targetFile + "\"," + dataLen.ToString() + "," + seekPos.ToString() + ",#" + dataBlockLenStr.Length.ToString() + dataBlockLenStr;

				try {
					byte[] cmdBuffer = new byte[dataBlockLen + cmd.Length];
					int i;
					for (i = 0; i < cmd.Length; i++) {
						// Each character is cast to one byte, keeping only its low eight bits.
						cmdBuffer[i] = (byte)cmd[i];
					}

					// A successful read leaves the stream at the next block, so a seek is needed
					// only to re-read the same block after a failed attempt.
					if (tries != 0) {
						fStrm.Seek(seekPos, SeekOrigin.Begin);
					}

					fStrm.Read(cmdBuffer, i, dataBlockLen);

					byte[] ret = mbSession.Query(cmdBuffer);
					// Any reply other than the single byte '1' aborts the whole upload.
					if ((ret.Length != 1) || (ret[0] != (byte)'1')) {
						fStrm.Close();
						return -1;
					}
				} catch (NationalInstruments.VisaNS.VisaException) {
					// Up to five consecutive VISA failures are tolerated per block; tries resets
					// after each block that succeeds.
					++tries;
					if (tries < 5) {
						continue;
					} else {
						fStrm.Close();
						return -1;
					}
				} catch (System.Exception) {
					fStrm.Close();
					return -1;
				}

				bytesLeft -= dataBlockLen;
				// After the first block of the 20000-byte example: 8192*100/20000 = 40 with
				// integer division.
				iPercent = ((dataLen - bytesLeft) * 100) / dataLen;
				tries = 0;
			}

			fStrm.Close();

			return 0;
		}

		/*-------------------------------------------------------------------------
		-------------------------------------------------------------------------*/
		public override int FileDelete(string targetFile)
		{
			string quote = "\"";
			string	cmdString = "BASe:FILe:DELete " + quote + targetFile + quote;
			try {
				mbSession.Write(cmdString);
			} catch (System.Exception) {
				return -1;
			}

			return 0;
		}

		/*-------------------------------------------------------------------------
		-------------------------------------------------------------------------*/
		public override int MakeDir(string targetFile)
		{
			string quote = "\"";
			string	cmdString = "BASe:DIRectory:MAKe " + quote + targetFile + quote;
			try {
				mbSession.Write(cmdString);
			} catch (System.Exception) {
				return -1;
			}

			return 0;
		}

		/*-------------------------------------------------------------------------
		-------------------------------------------------------------------------*/
		public override int FileExist(string targetFile)
		{
			// Stays 0 if all five attempts raise VisaException.
			int result = 0;
			string quote = "\"";
			string	cmdString = "BASe:FILe:EXISt? " + quote + targetFile + quote;
			byte[] cmdBuffer = new byte[cmdString.Length];
			for (int i = 0; i < cmdString.Length; i++) {
				cmdBuffer[i] = (byte)cmdString[i];
			}

			for (int tries = 0; tries < 5; tries++) {
				try {
					byte[] ret = mbSession.Query(cmdBuffer);
					// Only the single digits '1' and '2' are accepted, and they are returned as 1
					// or 2; any other reply gives -1.
					if ((ret.Length != 1) || ((ret[0] != (byte)'2') && (ret[0] != (byte)'1'))) {
						result = -1;
					} else {
						result = ret[0] - (byte)'0';
					}
				} catch (NationalInstruments.VisaNS.VisaException) {
					// Continue, silence is better!
					continue;
				} catch (System.Exception) {
					return -1;
				}
				break;
			}

			return result;
		}

		/*-------------------------------------------------------------------------
		-------------------------------------------------------------------------*/
		public override int DelDir(string targetFile)
		{
			string quote = "\"";
			string	cmdString = "BASe:DIRectory:DELete " + quote + targetFile + quote;
			try {
				mbSession.Write(cmdString);
			} catch (System.Exception) {
				return -1;
			}

			return 0;
		}

		#endregion

		#region Connection methods

		/// <summary>
		/// An address containing "USB" is replaced by the first USB resource matching the pattern,
		/// and the original text is kept if none is found. Remote mode is not requested.
		/// </summary>
		public override int ConnectTo(string ipAddress, int iType)
		{
			if (ipAddress.Contains("USB")) {
				try {
					string[] resourceStrings = ResourceManager.GetLocalManager().FindResources("USB0::0x0B5B::?*");
					if (resourceStrings.Length >= 1 && resourceStrings[0] != "")
						ipAddress = resourceStrings[0];
				} catch (Exception) { return -1; }
			}

			return Connect(ipAddress, iType, false);
		}

		public override void Disconnect()
		{
			Close();
		}

		/*-------------------------------------------------------------------------
		-------------------------------------------------------------------------*/
		public override int	Connect(string IPAddress, int IF, bool bRemInd)
		{
			ipAddress = IPAddress;

			try {
				if (IPAddress.ToUpper().StartsWith("USB") || IPAddress.ToUpper().StartsWith("TCP"))
					mbSession = (MessageBasedSession)ResourceManager.GetLocalManager().Open(IPAddress);
				else {
					string[] resourceStrings = ResourceManager.GetLocalManager().FindResources("USB0::0x0B5B::?*");
					mbSession = (MessageBasedSession)ResourceManager.GetLocalManager().Open(resourceStrings[0]);
				}

				// A 30000 ms timeout, which SetConnectionTimeOut can change later.
				mbSession.Timeout = 30000;

				bConnected = true;
				bRemoteIndicator = bRemInd;
				if (bRemoteIndicator) {
					// Goes through the static controller, so it reaches whichever adapter
					// MasterRemoteControl currently has installed.
					int result = MasterRemoteControl.Command(25, 1);
					if (result < 0) {
						// Remote mode was not entered, so Close only drops the session.
						bRemoteIndicator = false;
						Close();
						throw new Exception("Enter Remote Command Failed");
					}
				}
			} catch (Exception) {
				return -1;
			}
			return 0;
		}

		/*-------------------------------------------------------------------------
		-------------------------------------------------------------------------*/
		public override void Close()
		{
			// If leaving remote mode fails, the exception is thrown before the session is
			// disposed, so bConnected and mbSession stay as they were.
			if (bRemoteIndicator) {
				int result = MasterRemoteControl.Command(25, 0);
				if (result < 0)
					throw new Exception("Leave Remote Command Failed");
			}

			if (mbSession != null)
				mbSession.Dispose();

			bConnected = false;
			bRemoteIndicator = false;
			mbSession = null;
		}

		/*-------------------------------------------------------------------------
		-------------------------------------------------------------------------*/
		public override int StartOSLoad(string filename, string ipAddress, int IF, binFileType typ)
		{
			// Maps the file type to the name it is stored under on the unit; any unlisted type
			// uploads as "vxWorks.bin".
			if (typ == binFileType.OS) {
				targetFile = "ipLoader.bin";
			} else if (typ == binFileType.SPL) {
				targetFile = "spLoader.bin";
			} else if (typ == binFileType.BOOT) {
				targetFile = "bootstrap.bin";
			} else if (typ == binFileType.AtaBoot) {
				targetFile = "ataBoot.bin";
			} else if (typ == binFileType.RendalorLogo) {
				targetFile = "RendalorLogo.bin";
			} else {
				targetFile = "vxWorks.bin";
			}
			hostFile = filename;
			iPercent = 0;
			try {
				// Cleared so that the wait below ends only when the thread's own Connect sets it;
				// the method then returns 0 while FilePut keeps running.
				bConnected = false;
				sendFileThread = new Thread(new ParameterizedThreadStart(this.sendFile));
				sendFileThread.Start(ipAddress);

				while (!bConnected) {
					Thread.Sleep(1);
					// If the thread ends first, for example because its Connect failed, -1 is
					// returned.
					if (false == sendFileThread.IsAlive)
						return -1;
				}
			} catch (System.Exception) {
				return -1;
			}
			return 0;
		}

		/*-------------------------------------------------------------------------
		-------------------------------------------------------------------------*/
		public override int RemoteGetProgress()
		{
			return iPercent;
		}

		/*-------------------------------------------------------------------------
		-------------------------------------------------------------------------*/
		private void sendFile(object data)
		{
			// An empty argument becomes "", which Connect treats as neither USB nor TCP, so it
			// opens the first matching USB resource; the thread connects on interface 3 without
			// remote mode and closes whatever the upload result was.
			string strIP = (string.IsNullOrEmpty(data.ToString())?"":data.ToString());
			if (Connect(strIP, 3, false) == 0) {
				FilePut(hostFile, targetFile);
				Close();
			}
		}

		/*-------------------------------------------------------------------------
		-------------------------------------------------------------------------*/
		public override string[] Search()
		{
			// If the resource search throws, a one-element array holding null is returned.
			string[] stringArray = new string[1];
			try {
				stringArray = ResourceManager.GetLocalManager().FindResources("USB0::0x0B5B::?*");
			} catch (System.Exception) {
				// Do nothing
			}

			return stringArray;
		}

		public override long	CheckConnStatus()
		{
			// QueryToInt gives -1 when the query fails or its reply is no number.
			return GetSerialNumber() >= 0 ? 0 : -1;
		}

		/*-------------------------------------------------------------------------
		-------------------------------------------------------------------------*/
		public long GetSerialNumber()
		{
			return QueryToInt("SENSe:BASe:INTserial?");
		}

		/*-------------------------------------------------------------------------
		-------------------------------------------------------------------------*/
		public override int GetAppMode()
		{
			return QueryToInt("SENSe:BASe:PARAMval? 14");
		}

		/*-------------------------------------------------------------------------
		-------------------------------------------------------------------------*/
		public override long ChangeDirectory(string sDirectory)
		{
			return QueryToInt("BASe:DIRectory:CHAnge ", sDirectory);
		}

		/*-------------------------------------------------------------------------
		-------------------------------------------------------------------------*/
		public override string GetDirectoryTree()
		{
			// Raised to 2,500,000 bytes for the large tree reply, then set to 500,000 afterwards
			// rather than back to its earlier value.
			mbSession.DefaultBufferSize = 2500000;
			string sDirTree = Query ("BASe:DIRectory:TREE");
			mbSession.DefaultBufferSize = 500000;

			return sDirTree;
		}

		/*-------------------------------------------------------------------------
		-------------------------------------------------------------------------*/
		public override string GetUnitName()
		{
			return Query("SENSe:BASe:UNITname?");
		}

		/*-------------------------------------------------------------------------
		-------------------------------------------------------------------------*/
		public override string GetBoardID()
		{
			return Query ("SENSe:SPA:ID?");
		}

		/*-------------------------------------------------------------------------
		-------------------------------------------------------------------------*/
		public override ulong GetOptions(int Command, int Param)
		{
			// Legacy commands 62 and 81 read the first and second fields of the same options
			// reply; any other command gives 0.
			switch (Command) {
				case 62:
				return QueryToULong("SENSe:BASe:DEBug:OPTions?", 0);
				case 81:
				return QueryToULong("SENSe:BASe:DEBug:OPTions?", 1);
			}
			return 0;
		}

		/*-------------------------------------------------------------------------
		-------------------------------------------------------------------------*/
		public override string GetMacAddress()
		{
			return Query("SENSe:BASe:MACaddress?");
		}

		/*-------------------------------------------------------------------------
		-------------------------------------------------------------------------*/
		public override string GetIpAddress()
		{
			long ip = QueryToLong("SENSe:BASe:IPaddress?", 0);
			string addr = "." + (ip & 0xFF);
			ip >>= 8;
			addr = "." + (ip & 0xFF) + addr;
			ip >>= 8;
			addr = "." + (ip & 0xFF) + addr;
			ip >>= 8;
			addr = "" + (ip & 0xFF) + addr;

			return addr;
		}

		public override ulong GetPowerInfo()
		{
			return QueryToULong("SENSe:BASe:POWerinfo?");
		}

		/*-------------------------------------------------------------------------
		-------------------------------------------------------------------------*/
		public override long GetCommandResponse(int Command, int Param)
		{
			// Translates legacy command numbers into SCPI queries; an unknown number gives -1, and
			// Param is appended only for 1, 59 and 79.
			long returnVal;

			try {
				switch (Command) {
					case 1:
					returnVal = QueryToInt("SENSe:BASe:PARAMval? ", Param);
					break;

					case 48:
					returnVal = QueryToInt("SENSe:BASe:APPS?");
					break;

					case 50:
					returnVal = QueryToInt("SENSe:BASe:EXTserial?");
					break;

					case 52:
					returnVal = QueryToInt("SENSe:BASe:INTserial?");
					break;

					case 54:
					returnVal = QueryToInt("SENSe:BASe:DEBug:MODel?");
					break;

					case 55:
					returnVal = QueryToInt("SENSe:BASe:TIMe?");
					break;

					case 56:
					returnVal = QueryToLong("SENSe:BASe:POWerinfo?", 0);
					break;

					case 57:
					returnVal = QueryToInt("SENSe:BASe:TEMPerature?");
					break;

					case 58:
					returnVal = QueryToInt("SENSe:BASe:DEBug:VERsion:BASe?");
					break;

					case 59:
					returnVal = QueryToInt("SENSe:BASe:DEBug:VERsion:APP?", Param);
					break;

					case 60:
					returnVal = QueryToInt("SENSe:BASe:DEBug:VERsion:OS?");
					break;

					case 61:
					returnVal = QueryToInt("SENSe:BASe:DEBug:VERsion:PACKage?");
					break;

					case 62:
					returnVal = QueryToLong("SENSe:BASe:DEBug:OPTions?", 0);
					break;

					case 68:
					returnVal = QueryToInt("SENSe:BASe:FANTEMP?");
					break;

					case 79:
					returnVal = QueryToInt("SENSe:BASe:DEBug:VERsion:DEVice?", Param);
					break;

					case 81:
					returnVal = QueryToLong("SENSe:BASe:DEBug:OPTions?", 1);
					break;

					case 112:
					returnVal = QueryToLong("SENSe:BASe:IPaddress?", 0);
					break;

					case 113:
					returnVal = QueryToInt("SENSe:BASe:MACaddress?");
					break;

					default:
					returnVal = -1;
					break;
				}
			} catch{
				returnVal = -1;
			}
			return returnVal;
		}

		/*-------------------------------------------------------------------------
		-------------------------------------------------------------------------*/
		public override long SetOSLoadReady(int iInterface)
		{
			// Sends legacy command 22 with value 3 through the static controller; iInterface is
			// not used.
			return MasterRemoteControl.Command (22, 3);
		}

		/*-------------------------------------------------------------------------
		-------------------------------------------------------------------------*/
		public override int	LoadOS(string LocalFileName, string IPAddress)
		{
			// Uses the same background upload as StartOSLoad, with interface 3 and the OS type, so
			// the file is stored as "ipLoader.bin".
			return StartOSLoad(LocalFileName, IPAddress, 3, binFileType.OS);
		}

		/*-------------------------------------------------------------------------
		-------------------------------------------------------------------------*/
		public override int	BootStrapBoardID(string IPAddress)
		{
			return RemoteGetBootstrapBoardID(IPAddress);
		}

		/*-------------------------------------------------------------------------
		-------------------------------------------------------------------------*/
		public override int	GetFile(string LocalFileName, string RemoteFileName)
		{
			// Downloads in chunks of up to MaxBuffer bytes. The first GET names only the file, and
			// later ones add the offset reached so far and MaxBuffer as the length. Each chunk's
			// block header is stripped before the data is appended.
			int iBlock = 0;
			int iByteBlock = 0;
			int iBlockLen = 0;

			try {
				this.Write("BASe:FILe:GET ", RemoteFileName);

				byte[]		retBytes = mbSession.ReadByteArray(MaxBuffer);
				// iBlock holds the offset to request next and iByteBlock the number of bytes in
				// the latest chunk.
				iBlock = iByteBlock = GetByteCount(retBytes, ref iBlockLen);
				// Clamps the declared length to the bytes actually received, so the next request
				// starts where this data ends.
				if(iByteBlock+iBlockLen > retBytes.Length)
					iBlock = iByteBlock = retBytes.Length-iBlockLen;

				// A missing or unparsable header gives -1.
				if(iBlockLen <= 0 || iBlock == 0)
					return -1;

				byte[] data = new byte[iByteBlock];
				Buffer.BlockCopy(retBytes, iBlockLen, data, 0, iByteBlock);
				// Continues while the last chunk filled the read buffer: with the 8-byte header
				// "#6524287", any chunk of 524,279 bytes or more asks for more.
				while(iByteBlock >= MaxBuffer-iBlockLen)
				{
					// Sends, for example, BASe:FILe:GET "f",524279,524287 with the offset first
					// and the requested length second.
					Write("BASe:FILe:GET",RemoteFileName,iBlock.ToString() + "," + MaxBuffer.ToString());
					retBytes = mbSession.ReadByteArray(MaxBuffer);
					iByteBlock = GetByteCount(retBytes, ref iBlockLen);
					if(iByteBlock+iBlockLen > retBytes.Length)
						iByteBlock = retBytes.Length-iBlockLen;
					Array.Resize(ref data, data.Length+iByteBlock);
					Buffer.BlockCopy(retBytes, iBlockLen, data, (data.Length - iByteBlock), iByteBlock);
					iBlock = iBlock + iByteBlock;
				}

				// A result of zero or one byte counts as a failure and writes no file.
				if(data.Length>1)
					File.WriteAllBytes(LocalFileName, data);
				return (data.Length>1)?0:-1;
			}catch{
				return -1;
			}
		}

		/// <summary>
		/// Parses a definite-length block header: bytes[1] is the digit count and the next that
		/// many bytes hold the length. For "#3512..." it returns 512 and sets blockLen to 5, the
		/// header size.
		/// </summary>
		protected int	GetByteCount(byte[] bytes, ref int blockLen)
		{
			int blockSz = 0;
			// A reply that is too short returns 0 and leaves blockLen unchanged.
			if(bytes == null || bytes.Length <= 2)
				return blockSz;

			blockLen = bytes[1] - (byte)'0';
			// If the digit count is not positive or the header is cut short, the length stays 0,
			// but blockLen is still set.
			if(blockLen > 0 && bytes.Length > blockLen+2)
			{
				string numStr = System.Text.Encoding.GetEncoding(1252).GetString(bytes, 2, blockLen);
				int.TryParse(numStr, out blockSz);
			}
			blockLen = blockLen + 2;
			return blockSz;
		}

		/*-------------------------------------------------------------------------
		-------------------------------------------------------------------------*/
		public override int	SaveCurrentMeasurementFullPath(string sName)
		{
			// Errors from Write reach the caller; otherwise 0 is returned without reading any
			// reply.
			Write("MMEMory:STORe:TRAC:FULL ", sName);
			return 0;
		}

		/*-------------------------------------------------------------------------
		-------------------------------------------------------------------------*/
		public override int	SaveCurrentMeasurement(string sName)
		{
			Write("MMEMory:STORe:TRACe 0,", sName);
			return 0;
		}

		/*-------------------------------------------------------------------------
		-------------------------------------------------------------------------*/
		public override void	SetConnectionTimeOut(int iSeconds)
		{
			// Seconds become VISA milliseconds, so 10 becomes 10000; the call is ignored while not
			// connected.
			if (bConnected == true && mbSession != null)
				mbSession.Timeout = iSeconds * 1000;
		}

		/*-------------------------------------------------------------------------
		-------------------------------------------------------------------------*/
		public override int SendKey2Unit(int c)
		{
			// The key code is sent as a bare number, not quoted like the file names.
			Write("BASe:keypress " + c.ToString());
			return 0;
		}

		#endregion

		#region Low level general commands

		public string Query(string cmd, string param)
		{
			// Quotes the parameter: ("BASe:FILe:GET", "a.txt") sends BASe:FILe:GET "a.txt".
			return Query (string.Format ("{0} \"{1}\"", cmd, param));
		}

		/// <summary>
		/// A failure is not thrown: as when not connected, the result is empty.
		/// </summary>
		public string Query(string cmd)
		{
			string response = "";
			string cleanCmd = "";

			if (bConnected == true) {
				try {
					// Turns the two-character sequences \n and \r written in the text into real
					// line-break characters before sending.
					cleanCmd = ReplaceCommonEscapeSequences (cmd);

					if (mbSession != null)
						response = mbSession.Query (cleanCmd);
				} catch (Exception) {
					response = "";
				}
			}

			return response;
		}

		public int QueryToInt(string cmd, int param)
		{
			return QueryToInt (string.Format ("{0} {1}", cmd, param));
		}

		public int QueryToInt(string cmd, string param)
		{
			return QueryToInt (string.Format ("{0} \"{1}\"", cmd, param));
		}

		/// <summary>
		/// Reads an integer respons and converts to int.
		/// Returns -1 if response could not be converted to int, as for a failed or unconnected query
		/// </summary>
		public int QueryToInt(string cmd)
		{
			int retVal;
			string ret = this.Query(cmd);
			if (!int.TryParse(ret, out retVal))
				retVal = -1;

			return retVal;
		}

		public ulong QueryToULong(string cmd)
		{
			ulong retVal;
			string ret = this.Query(cmd);
			// A failed query returns "", which parses as 0.
			ulong.TryParse(ret, out retVal);

			return retVal;
		}

		public ulong QueryToULong(string cmd, int positionInReturnString)
		{
			ulong retVal;
			string ret = this.Query(cmd);
			// Splits on commas, semicolons or '|' together with surrounding blanks, so "5, 7;9"
			// gives 5, 7 and 9; a position past the end uses the last field.
			String[] parts = Regex.Split(ret, "\\s*[,|;]\\s*");

			if (parts.Length > positionInReturnString)
				ulong.TryParse(parts[positionInReturnString], out retVal);
			else
				if (parts.Length > 0)
					ulong.TryParse(parts[parts.Length - 1], out retVal);
				else
					return 0;

			return retVal;
		}

		public long QueryToLong(string cmd, int positionInReturnString)
		{
			long retVal;
			String ret = this.Query(cmd);
			String[] parts = Regex.Split(ret, "\\s*[,|;]\\s*");

			// Splits like QueryToULong; an unparsable field, including the empty reply of a failed
			// query, gives 0 rather than -1.
			if (parts.Length > positionInReturnString)
				long.TryParse(parts[positionInReturnString], out retVal);
			else
				if (parts.Length > 0)
					long.TryParse(parts[parts.Length - 1], out retVal);
				else
					return -1;

			return retVal;
		}

		public void Write(string cmd, string param, string optional)
		{
			// Formats cmd "param",optional with no space before the optional part.
			Write (string.Format ("{0} \"{1}\",{2}", cmd, param, optional));
		}

		public void Write(string cmd, string param)
		{
			Write (string.Format ("{0} \"{1}\"", cmd, param));
		}

		public void Write(string cmd)
		{
			// Unlike Query, this has no connection check and no catch: a null session or a VISA
			// error throws to the caller.
			mbSession.Write (cmd);
		}

		private string ReplaceCommonEscapeSequences(string s)
		{
			return s.Replace("\\n", "\n").Replace("\\r", "\r");
		}

		#endregion
	}

	#endregion
}
