/*
 * A static entry point forwards every remote-control call to one shared adapter, which is either
 * the legacy Ethernet implementation or the SCPI-over-USB one. SelectInterface picks the transport
 * and must run before Connect or ConnectTo, because the adapter it installs is the only object
 * later calls reach, and it starts unconnected. The abstract adapter declares the operations each
 * transport must implement. It gives the rest fallbacks that report failure with -1, 0, empty
 * strings or zeroed addresses. The SCPI adapter calls back into this controller's Command to enter
 * and leave remote mode, so those calls reach whichever adapter is installed.
 */
namespace MasterRemoteConnection
{
	#region Controller

	/// <summary>
	/// All state is static, so every caller in the process shares one adapter and one connection;
	/// the wrappers add no checks and return whatever the adapter returns.
	/// </summary>
	public class MasterRemoteControl
	{
		/// <summary>
		/// Starts as the legacy Ethernet adapter; SelectInterface swaps in a new instance, after
		/// which the previous adapter's address, connection flag and open session can no longer be
		/// reached through these wrappers.
		/// </summary>
		private static MasterRemoteAdapter adapter = new MasterRemoteControlLegacyEnet();
		/// <summary>
		/// Kept only here through the IType property; it is not passed to the adapter, whose own
		/// IType is a separate value.
		/// </summary>
		protected static int iType;
		public static long Model = 0;

		static MasterRemoteControl()
		{
			// Code page 1252 (DelDir, the licence command, GetFile's block header) needs this on .NET.
			System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
		}

		#region Wrapper methods

		public static void Close()
		{
			adapter.Close();
		}

		public static int RemoteGetProgress()
		{
			return adapter.RemoteGetProgress();
		}

		public static int StopMeas()
		{
			return adapter.StopMeas();
		}

		public static int StartMeas()
		{
			return adapter.StartMeas();
		}

		public static int Command(int cmd, long xlValue)
		{
			return adapter.Command(cmd, xlValue);
		}

		public static int SendCmdPkt(int	usReqType, int	usCmdParam, long xlValue)
		{
			return adapter.SendCmdPkt(usReqType, usCmdParam, xlValue);
		}

		public static int VarLenCommand(ushort cmd, byte[] bArray, int iLength)
		{
			return adapter.VarLenCommand(cmd, bArray, iLength);
		}

		public static long xlCommand(int cmd, long xlValue)
		{
			return adapter.xlCommand(cmd, xlValue);
		}

		public static int FilePut(string hostFile, string targetFile)
		{
			return adapter.FilePut(hostFile, targetFile);
		}

		public static int FileDelete(string targetFile)
		{
			return adapter.FileDelete(targetFile);
		}

		public static int MakeDir(string targetFile)
		{
			return adapter.MakeDir(targetFile);
		}

		public static int FileExist(string targetFile)
		{
			return adapter.FileExist(targetFile);
		}

		public static int DelDir(string targetFile)
		{
			return adapter.DelDir(targetFile);
		}

		/// <summary>
		/// Connect does not switch adapters, so the installed adapter decides what IF means; call
		/// SelectInterface with the same interface number first.
		/// </summary>
		public static int	Connect(string IPAddress, int IF, bool bRemoteIndicator)
		{
			return adapter.Connect(IPAddress, IF, bRemoteIndicator);
		}

		public static bool Connected
		{
			get { return adapter.Connected; }
		}

		/// <summary>
		/// Interfaces 1 and 2 install the legacy Ethernet adapter, and any other value, for example
		/// 3, installs the SCPI adapter; a fresh adapter is created on every call, even when the
		/// type stays the same.
		/// </summary>
		public static void SelectInterface(int IF)
		{
			if ((IF == 2) || (IF == 1)) {
				adapter = new MasterRemoteControlLegacyEnet();
			} else {
				adapter = new MasterRemoteControlSCPIUSB();
			}
		}

		/// <summary>
		/// On the SCPI adapter this returns once the upload thread has connected, while the
		/// transfer continues; RemoteGetProgress reports its percentage.
		/// </summary>
		public static int StartOSLoad(string filename, string ipAddress, int IF, binFileType typ)
		{
			return adapter.StartOSLoad(filename, ipAddress, IF, typ);
		}

		public static string[] Search()
		{
			return adapter.Search();
		}

		public static string IPAddress
		{
			get	{ return adapter.IPaddress; }
			set	{ adapter.IPaddress = value; }
		}

		public static int IType
		{
			get { return iType; }
			set { iType = value; }
		}

		/// <summary>
		/// The iType argument goes to the adapter and does not update the static IType property.
		/// </summary>
		public static int ConnectTo(string ipAddress, int iType)
		{
			return adapter.ConnectTo(ipAddress, iType);
		}

		public static void Disconnect()
		{
			adapter.Disconnect();
		}

		public static long CheckConnStatus()
		{
			return adapter.CheckConnStatus();
		}

		public static int GetAppMode()
		{
			return adapter.GetAppMode();
		}

		public static long ChangeDirectory(string sDirectory)
		{
			return adapter.ChangeDirectory(sDirectory);
		}

		public static string GetDirectoryTree()
		{
			return adapter.GetDirectoryTree();
		}

		public static string GetUnitName()
		{
			return adapter.GetUnitName();
		}

		public static string GetBoardID()
		{
			return adapter.GetBoardID();
		}

		public static long GetCommandResponse(int cmd, int param)
		{
			return adapter.GetCommandResponse(cmd, param);
		}

		public static ulong GetOptions(int cmd, int param)
		{
			return adapter.GetOptions(cmd, param);
		}

		public static ulong GetPowerInfo()
		{
			return adapter.GetPowerInfo();
		}

		public static string GetMacAddress()
		{
			return adapter.GetMacAddress();
		}

		public static string GetIpAddress()
		{
			return adapter.GetIpAddress();
		}

		public static long SetOSLoadReady(int iInterface)
		{
			return adapter.SetOSLoadReady(iInterface);
		}

		public static int LoadOS(string LocalFileName, string IPAddress)
		{
			return adapter.LoadOS(LocalFileName, IPAddress);
		}

		public static int BootStrapBoardID(string IPAddress)
		{
			return adapter.BootStrapBoardID(IPAddress);
		}

		/// <summary>
		/// Built from the stored address alone, without checking Connected, so it reads the same
		/// after a disconnect.
		/// </summary>
		public static string GetConnectedString()
		{
			return string.Format("Connected to {0}", adapter.IPaddress);
		}

		public static int GetFile(string LocalFileName, string RemoteFileName)
		{
			return adapter.GetFile(LocalFileName, RemoteFileName);
		}

		public static int SaveCurrentMeasurement(string sName)
		{
			return adapter.SaveCurrentMeasurement(sName);
		}

		public static int SaveCurrentMeasurementFullPath(string sName)
		{
			return adapter.SaveCurrentMeasurementFullPath(sName);
		}

		public static int SendKey2Unit(int c)
		{
			return adapter.SendKey2Unit(c);
		}

		public static void SetConnectionTimeOut(int iSeconds)
		{
			adapter.SetConnectionTimeOut(iSeconds);
		}

		public static int SendFile(string LocalFileName, string RemoteFileName)
		{
			return adapter.SendFile(LocalFileName, RemoteFileName);
		}

		#endregion

		/// <summary>
		/// Only the SCPI adapter can send raw text; with any other adapter nothing is sent and an
		/// empty string comes back, the same result a failed SCPI query gives.
		/// </summary>
		public static string ScpiQuery(string queryString)
		{
			if (adapter is MasterRemoteControlSCPIUSB)
				return ((MasterRemoteControlSCPIUSB)adapter).Query(queryString);
			else
				return "";
		}

		/// <summary>
		/// Does nothing at all when the legacy adapter is installed.
		/// </summary>
		public static void ScpiWrite(string command)
		{
			if (adapter is MasterRemoteControlSCPIUSB)
				((MasterRemoteControlSCPIUSB)adapter).Write(command);
		}
	}

	#endregion

	#region abstract master remote adapter

	/// <summary>
	/// Base for the transports: abstract members must be implemented by each one, while the virtual
	/// members return failure values so a transport overrides only what it supports.
	/// </summary>
	public abstract class MasterRemoteAdapter
	{
		#region Properties
		/*-------------------------------------------------------------------------
		-------------------------------------------------------------------------*/
		protected bool bConnected;
		/// <summary>
		/// Read-only to callers; implementations set bConnected themselves when a session opens or
		/// closes.
		/// </summary>
		public bool	Connected
		{
			get { return bConnected; }
		}

		/*-------------------------------------------------------------------------
		-------------------------------------------------------------------------*/
		protected string ipAddress;

		/// <summary>
		/// Setting it only stores the value; on the SCPI adapter Connect overwrites it with the
		/// address it was given.
		/// </summary>
		public string IPaddress
		{
			get { return ipAddress; }
			set { ipAddress = value; }
		}

		protected int iType;
		public int IType
		{
			get { return iType; }
		}
		#endregion

		#region Base Methods
		public abstract void Close();
		public abstract int RemoteGetProgress();
		public abstract int StopMeas();
		public abstract int StartMeas();
		public abstract int Command(int cmd, long xlValue);
		public abstract int SendCmdPkt(int usReqType, int usCmdParam, long xlValue);
		public abstract int VarLenCommand(ushort cmd, byte[] bArray, int iLength);
		public abstract long xlCommand(int cmd, long xlValue);
		public abstract int FilePut(string hostFile, string targetFile);
		public abstract int FileDelete(string targetFile);
		public abstract int MakeDir(string targetFile);
		public abstract int FileExist(string targetFile);
		public abstract int DelDir(string targetFile);
		public abstract int	Connect(string IPAddress, int IF, bool bRemoteIndicator);
		public abstract int StartOSLoad(string filename, string ipAddress, int IF, binFileType typ);
		public abstract string[] Search();
		#endregion

		#region Overrides
		/// <summary>
		/// These fallbacks return -1 for numeric results when a transport does not override them;
		/// the string and ulong fallbacks return empty text, zeroed addresses or 0 instead.
		/// </summary>
		public virtual int ConnectTo(string ipAddress, int iType)
		{
			return -1;
		}

		public virtual void Disconnect()
		{
		}

		public virtual long CheckConnStatus()
		{
			return -1;
		}

		public virtual int GetAppMode()
		{
			return -1;
		}

		public virtual long ChangeDirectory(string sDirectory)
		{
			return -1;
		}

		public virtual string GetDirectoryTree()
		{
			return "";
		}

		public virtual string GetUnitName()
		{
			return "";
		}

		public virtual string GetBoardID()
		{
			return "";
		}

		public virtual long GetCommandResponse(int Command, int Param)
		{
			return -1;
		}

		public virtual ulong GetOptions(int Command, int Param)
		{
			return 0;
		}

		public virtual ulong GetPowerInfo()
		{
			return 0;
		}

		public virtual string GetMacAddress()
		{
			return "00:00:00:00:00:00";
		}

		public virtual string GetIpAddress()
		{
			return "0.0.0.0";
		}

		public virtual long SetOSLoadReady(int iInterface)
		{
			return -1;
		}

		public virtual int LoadOS(string LocalFileName, string IPAddress)
		{
			return -1;
		}

		public virtual int BootStrapBoardID(string IPAddress)
		{
			return -1;
		}

		public virtual int GetFile(string LocalFileName, string RemoteFileName)
		{
			return -1;
		}

		public virtual int SaveCurrentMeasurement(string sName)
		{
			return -1;
		}

		public virtual int SaveCurrentMeasurementFullPath(string sName)
		{
			return -1;
		}

		public virtual int SendKey2Unit(int c)
		{
			return -1;
		}

		/// <summary>
		/// Unless overridden, sending a file is the same upload as FilePut, with the local file
		/// first and the remote name second.
		/// </summary>
		public virtual int	SendFile(string LocalFileName, string RemoteFileName)
		{
			return FilePut(LocalFileName, RemoteFileName);
		}

		public virtual void SetConnectionTimeOut(int iSeconds)
		{
		}

		#endregion
	}
	#endregion
}
