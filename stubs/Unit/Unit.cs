// Stand-in for the measuring unit, a device these machines lack: a plain program, not its firmware.
// On loopback it serves SCPI over TCP in the VISA stand-in's framing (each message a 4-byte
// little-endian length, then its bytes), the Ethernet adapter's commands over TCP in the
// MasterRemote.dll stand-in's frames, and discovery on UDP. Its storage folder is its file system.
// Both transports go through one table of legacy command numbers (Table below).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace MasterRemoteUnit
{
	public class Unit : IDisposable
	{
		public const int ScpiPort = 5025, EnetPort = 10779, DiscoveryPort = 10777, DiscoveryReplyPort = 10778;

		// Identity values, by the legacy command number that reads them.
		static readonly Dictionary<int, long> Identity = new Dictionary<int, long> {
			[48] = 7,		// installed applications
			[50] = 51001,	// external serial number
			[52] = 20417,	// internal serial number
			[54] = 100,		// model
			[56] = 12400,	// power information
			[57] = 36,		// temperature
			[58] = 312,		// base version
			[59] = 205,		// application version
			[60] = 61,		// OS version
			[61] = 1046,	// package version
			[62] = 1023,	// options, first field
			[68] = 41,		// fan temperature
			[69] = 7,		// board id
			[79] = 3,		// device version
			[81] = 5,		// options, second field
			[113] = 0x000B5B0A0001,	// MAC address
		};

		// The SCPI queries that read a legacy command number, their parameter as its value.
		static readonly Dictionary<string, int> SenseCommands = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) {
			["SENSe:BASe:PARAMval?"] = 1, ["SENSe:BASe:APPS?"] = 48, ["SENSe:BASe:EXTserial?"] = 50,
			["SENSe:BASe:INTserial?"] = 52, ["SENSe:BASe:DEBug:MODel?"] = 54, ["SENSe:BASe:TIMe?"] = 55,
			["SENSe:BASe:POWerinfo?"] = 56, ["SENSe:BASe:TEMPerature?"] = 57, ["SENSe:BASe:DEBug:VERsion:BASe?"] = 58,
			["SENSe:BASe:DEBug:VERsion:APP?"] = 59, ["SENSe:BASe:DEBug:VERsion:OS?"] = 60,
			["SENSe:BASe:DEBug:VERsion:PACKage?"] = 61, ["SENSe:BASe:FANTEMP?"] = 68, ["SENSe:SPA:ID?"] = 69,
			["SENSe:BASe:DEBug:VERsion:DEVice?"] = 79, ["SENSe:BASe:IPaddress?"] = 112,
		};

		/// <summary>
		/// A legacy command's acknowledged value, the event it raises where the event mask lets it
		/// through, and the bytes it hands back.
		/// </summary>
		record Answer(long Value, ushort Event = 0, byte[] EventData = null, byte[] Data = null);

		static readonly Answer Done = new Answer(0), Failed = new Answer(-1);

		readonly string root;
		readonly IPAddress address = IPAddress.Loopback;
		readonly object gate = new object();
		readonly Dictionary<long, long> parameters = new Dictionary<long, long> { [2] = 30, [14] = 1 };	// 2: connection timeout (s), 14: current application
		readonly TcpListener scpi, enet;
		readonly UdpClient discovery;
		string current = "";	// the current folder, relative to root
		long eventMask;
		volatile bool discoveryAcknowledged;

		public string Name { get; }
		public bool Remote { get; private set; }
		public bool Measuring { get; private set; }
		public List<int> Keys { get; } = new List<int>();

		public Unit(string storage, string name)
		{
			root = Path.GetFullPath(storage).TrimEnd(Path.DirectorySeparatorChar);
			Directory.CreateDirectory(root);
			Name = name;
			scpi = new TcpListener(address, ScpiPort);
			enet = new TcpListener(address, EnetPort);
			discovery = new UdpClient(new IPEndPoint(address, DiscoveryPort));
		}

		public void Start()
		{
			scpi.Start();
			enet.Start();
			Log($"{Name}: storage {root}; SCPI on {address}:{ScpiPort}, Ethernet commands on {address}:{EnetPort}, discovery on UDP {address}:{DiscoveryPort}");
			_ = Accept(scpi, ServeScpi);
			_ = Accept(enet, ServeEnet);
			_ = Discover();
		}

		public void Dispose()
		{
			scpi.Stop();
			enet.Stop();
			discovery.Dispose();
		}

		#region Transports

		async Task Accept(TcpListener listener, Action<BinaryReader, BinaryWriter> serve)
		{
			while (true) {
				TcpClient client;
				try {
					client = await listener.AcceptTcpClientAsync();
				} catch (Exception e) when (e is SocketException || e is ObjectDisposedException) {
					return;
				}
				client.NoDelay = true;	// a reply's length and bytes are two writes
				_ = Task.Run(() => {
					using (client)
						try {
							serve(new BinaryReader(client.GetStream()), new BinaryWriter(client.GetStream()));
						} catch (IOException) {
							Log("connection closed");
						}
				});
			}
		}

		void ServeScpi(BinaryReader reader, BinaryWriter writer)
		{
			while (true) {
				string message = Encoding.Latin1.GetString(reader.ReadBytes(reader.ReadInt32()));
				int space = message.IndexOf(' ');
				string reply;
				Log($"SCPI {Shorten(message)}");
				lock (gate)
					reply = Scpi((space < 0 ? message : message.Substring(0, space)).Trim(), space < 0 ? "" : message.Substring(space + 1));
				if (reply != null) {
					Log($"  reply {Shorten(reply)}");
					writer.Write(reply.Length);
					writer.Write(Encoding.Latin1.GetBytes(reply));
				}
			}
		}

		/// <summary>
		/// Frames both ways: kind (1 byte), request type (2), command (2), value (8), data length (4),
		/// data. From the host: 'C' a command, 'K' a key, 'V' an event acknowledged; to it: 'E' an
		/// event, then 'A' the acknowledgement.
		/// </summary>
		void ServeEnet(BinaryReader reader, BinaryWriter writer)
		{
			while (true) {
				char kind = (char)reader.ReadByte();
				int req = reader.ReadUInt16(), cmd = reader.ReadUInt16();
				long value = reader.ReadInt64();
				byte[] data = reader.ReadBytes(reader.ReadInt32());
				lock (gate) {
					if (kind == 'K') {
						Key(value);
					} else if (kind == 'C') {
						Answer answer = Legacy(req, cmd, value, data.Length > 0 ? data : null);
						if ((eventMask & answer.Event) != 0)
							Send(writer, 'E', req, answer.Event, 0, answer.EventData);
						Send(writer, 'A', req, cmd, answer.Value, answer.Data);
					}
				}
			}
		}

		static void Send(BinaryWriter writer, char kind, int req, int cmd, long value, byte[] data)
		{
			data ??= new byte[0];
			writer.Write((byte)kind);
			writer.Write((ushort)req);
			writer.Write((ushort)cmd);
			writer.Write(value);
			writer.Write(data.Length);
			writer.Write(data);
		}

		async Task Discover()
		{
			while (true) {
				UdpReceiveResult request;
				try {
					request = await discovery.ReceiveAsync();
				} catch (SocketException) {
					continue;
				} catch (ObjectDisposedException) {
					return;
				}
				string text = Encoding.ASCII.GetString(request.Buffer).TrimEnd('\0');
				Log($"discovery {text} from {request.RemoteEndPoint}");
				if (text == "ACK")
					discoveryAcknowledged = true;
				else if (text == "REQUEST_ID")
					_ = Announce(new IPEndPoint(request.RemoteEndPoint.Address, DiscoveryReplyPort));
			}
		}

		// The reply is repeated until the searcher acknowledges it, for five seconds at most.
		async Task Announce(IPEndPoint searcher)
		{
			discoveryAcknowledged = false;
			byte[] reply = Encoding.ASCII.GetBytes($"{address},{Identity[50]},{Identity[54]},{Name},{Identity[60]}");
			for (int i = 0; i < 25 && !discoveryAcknowledged; i++) {
				await discovery.SendAsync(reply, reply.Length, searcher);
				await Task.Delay(200);
			}
		}

		#endregion

		#region Commands

		string Scpi(string header, string args)
		{
			string name = Quoted(args, out string rest);
			switch (header.ToUpperInvariant()) {
			case "LEGACY?":
				string[] fields = args.Split(',', 3);
				bool number = long.TryParse(fields[2], out long value);
				return "ACK:" + Legacy(int.Parse(fields[0]), int.Parse(fields[1]), value, number ? null : Text(fields[2].Trim())).Value;
			case "BASE:FILE:PUT":	// "name",total,offset,#<digits><length><data>
				string[] put = rest.Split(',', 3);
				return Legacy(1, 262, long.Parse(put[1]), Text(name + "\0" + Block(put[2]))).Value == 0 ? "1" : "0";
			case "BASE:FILE:GET":	// "name" (the whole file) or "name",offset,most bytes
				string[] get = rest.Split(',');
				int most = get.Length > 1 ? int.Parse(get[1]) : int.MaxValue;
				byte[] data = Legacy(1, 261, 0, Text(name)).Data ?? new byte[0];
				int offset = (int)Math.Min(get.Length > 1 ? long.Parse(get[0]) : 0, data.Length);
				int length = Math.Min(data.Length - offset, most);
				return "#" + length.ToString().Length + length + Encoding.Latin1.GetString(data, offset, length);
			case "BASE:FILE:DELETE":
				Legacy(1, 259, 0, Text(name));
				return null;
			case "BASE:FILE:EXIST?":
				return Legacy(1, 269, 0, Text(name)).Value.ToString();
			case "BASE:DIRECTORY:MAKE":
				Legacy(1, 260, 0, Text(name));
				return null;
			case "BASE:DIRECTORY:DELETE":
				Legacy(2, 268, 0, Text(name));
				return null;
			case "BASE:DIRECTORY:CHANGE":
				return Legacy(2, 246, 0, Text(name)).Value.ToString();
			case "BASE:DIRECTORY:TREE":
				return Encoding.Latin1.GetString(Legacy(1, 245, 0, null).EventData);
			case "BASE:DEBUG:OPTIONS:LICENSE":
				return Legacy(2, 21, 0, Text(args)).Value.ToString();
			case "INITIATE:BASE:STOPMEAS":
				Legacy(1, 4096, 0, null);
				return null;
			case "INITIATE:BASE:RESUMEMEAS":
				Legacy(1, 4097, 0, null);
				return null;
			case "MMEMORY:STORE:TRACE":
				Legacy(1, 4102, 0, Text(name));
				return null;
			case "MMEMORY:STORE:TRAC:FULL":
				Legacy(1, 4102, 0, Text("/" + name));
				return null;
			case "BASE:KEYPRESS":
				Key(long.Parse(args));
				return null;
			case "SENSE:BASE:UNITNAME?":
				return Name;
			case "SENSE:BASE:MACADDRESS?":
				return string.Join(":", BitConverter.GetBytes(Identity[113]).Take(6).Reverse().Select(b => b.ToString("X2")));
			case "SENSE:BASE:DEBUG:OPTIONS?":
				return Legacy(1, 62, 0, null).Value + "," + Legacy(1, 81, 0, null).Value;
			}
			if (SenseCommands.TryGetValue(header, out int command))
				return Legacy(1, command, long.TryParse(args, out long parameter) ? parameter : 0, null).Value.ToString();
			return header.EndsWith('?') ? "-113,\"Undefined header\"" : null;
		}

		/// <summary>
		/// The legacy command table that both transports use; data, where given, starts with a
		/// NUL-terminated file or folder name.
		/// </summary>
		Answer Legacy(int req, int cmd, long value, byte[] data)
		{
			string name = data == null ? null : Encoding.Latin1.GetString(data).Split('\0')[0];
			Answer answer;
			try {
				answer = Table(req, cmd, value, name, data);
			} catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException) {
				Log(e.Message);
				answer = Failed;
			}
			Log($"command {req},{cmd},{(name == null ? value.ToString() : "\"" + name + "\"")} -> {answer.Value}");
			return answer;
		}

		Answer Table(int req, int cmd, long value, string name, byte[] data)
		{
			if (req == 4096) {	// a base parameter changes
				parameters[cmd] = value;
				return new Answer(0, 2);
			}
			string path = name == null ? null : Resolve(name);
			switch (cmd) {
			case 1:
				return new Answer(parameters.TryGetValue(value, out long parameter) ? parameter : -1);
			case 21:
				Log("licence refused");
				return Failed;
			case 22:	// ready for a firmware load
				return Done;
			case 25:
				Remote = value != 0;
				return Done;
			case 55:
				return new Answer(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
			case 69:
				return new Answer(Identity[69], 32, new byte[] { 0, 0, 0, 0, (byte)Identity[69], 0, 0, 0 });
			case 75:
				return new Answer(0, 1024, Text(Name));
			case 112:
				return new Answer(BitConverter.ToUInt32(address.GetAddressBytes().Reverse().ToArray()));
			case 160:
				eventMask = value;
				return Done;
			case 245:
				return new Answer(0, 128, Text(Tree()));
			case 246:
				bool exists = Directory.Exists(path);
				if (exists)
					current = path == root ? "" : Path.GetRelativePath(root, path);
				return new Answer(exists ? 0 : -1, 128, Text("/" + current));
			case 259:
				if (!File.Exists(path))
					return Failed;
				File.Delete(path);
				return Done;
			case 260:
				Directory.CreateDirectory(path);
				return Done;
			case 261:
				return File.Exists(path) ? new Answer(0, Data: File.ReadAllBytes(path)) : Failed;
			case 262:	// value: where the bytes after the name go
				using (FileStream file = new FileStream(path, value == 0 ? FileMode.Create : FileMode.OpenOrCreate)) {
					file.Position = value;
					file.Write(data, name.Length + 1, data.Length - name.Length - 1);
				}
				return Done;
			case 268:
				if (path == root || !Directory.Exists(path))
					return Failed;
				Directory.Delete(path);
				return Done;
			case 269:
				return new Answer(File.Exists(path) ? 1 : Directory.Exists(path) ? 2 : 0);
			case 4096:
				Measuring = false;
				return Done;
			case 4097:
				Measuring = true;
				return Done;
			case 4102:
				File.WriteAllText(path, $"{Name} measurement, {(Measuring ? "running" : "stopped")}, {DateTime.UtcNow:O}\n");
				return Done;
			}
			return Identity.TryGetValue(cmd, out long identity) ? new Answer(identity) : Failed;
		}

		void Key(long key)
		{
			Keys.Add((int)key);
			Log($"key {key}");
		}

		#endregion

		#region Storage

		/// <summary>
		/// A caller's name inside storage: from the root where it starts with a slash, else from the
		/// current folder; null where it would lead outside.
		/// </summary>
		string Resolve(string name)
		{
			name = name.Replace('\\', '/');
			string path = Path.GetFullPath(name.StartsWith('/') ? root + "/" + name.TrimStart('/') : Path.Combine(root, current, name)).TrimEnd(Path.DirectorySeparatorChar);
			return path == root || path.StartsWith(root + Path.DirectorySeparatorChar) ? path : null;
		}

		// The current folder's tree: one line an entry, folders ending in '/'.
		string Tree()
		{
			string folder = Path.Combine(root, current);
			return string.Join("\n", Directory.EnumerateFileSystemEntries(folder, "*", SearchOption.AllDirectories)
				.Select(p => Path.GetRelativePath(folder, p).Replace('\\', '/') + (Directory.Exists(p) ? "/" : "")).Order(StringComparer.Ordinal));
		}

		#endregion

		static byte[] Text(string text)
		{
			return Encoding.Latin1.GetBytes(text);
		}

		// The name between the first pair of quotes (else the whole text); rest is what follows it.
		static string Quoted(string args, out string rest)
		{
			int open = args.IndexOf('"'), close = open < 0 ? -1 : args.IndexOf('"', open + 1);
			rest = close < 0 ? "" : args.Substring(close + 1).TrimStart(',');
			return close < 0 ? args.Trim() : args.Substring(open + 1, close - open - 1);
		}

		// The data of an IEEE 488.2 definite-length block: '#', the digit count, the length, the data.
		static string Block(string block)
		{
			int digits = block[1] - '0';
			return block.Substring(2 + digits, int.Parse(block.Substring(2, digits)));
		}

		static string Shorten(string text)
		{
			return new string(text.Take(100).Select(c => c < ' ' || c > '~' ? '.' : c).ToArray()) + (text.Length > 100 ? "..." : "");
		}

		static void Log(string text)
		{
			Console.WriteLine(text);
		}
	}
}
