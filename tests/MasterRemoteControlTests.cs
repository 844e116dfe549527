/*
 * Tests drive the static MasterRemoteControl calls against a Unit started in-process on loopback,
 * running most cases once for interface 2, the Ethernet adapter, and once for interface 3, SCPI.
 * The class fixture sets two environment variables, starts the Unit on a temporary storage folder
 * and makes a host folder for local files. Tests check results through the calls and also by
 * reading the Unit's properties and storage folder directly. Each test opens its own connection
 * through Open, and Dispose disconnects afterwards so the one static connection does not carry
 * into the next test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using MasterRemoteConnection;
using MasterRemoteUnit;
using Xunit;

// MasterRemoteControl holds one static adapter, and the unit stand-in listens on fixed ports.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MasterRemoteConnection.Tests
{
	/// <summary>
	/// The unit stand-in, started in-process on a temporary storage folder, and the two settings.
	/// </summary>
	public sealed class UnitFixture : IDisposable
	{
		/// <summary>
		/// UsbResource is the key written into VISA_RESOURCES, and the SCPI search is expected to
		/// return exactly this name.
		/// </summary>
		public const string Name = "TestUnit", UsbResource = "USB0::0x0B5B::0x0001::0001::INSTR";
		public readonly string Storage = Directory.CreateTempSubdirectory("unit").FullName;
		public readonly string Host = Directory.CreateTempSubdirectory("host").FullName;
		public readonly Unit Unit;

		public UnitFixture()
		{
			Environment.SetEnvironmentVariable("MASTERREMOTE_SEARCH_ADDRESS", "127.0.0.1");
			Environment.SetEnvironmentVariable("VISA_RESOURCES", UsbResource + "=127.0.0.1:" + Unit.ScpiPort);
			Unit = new Unit(Storage, Name);
			Unit.Start();
		}

		public void Dispose()
		{
			// The listeners stop and the discovery socket closes before both folders are deleted
			// recursively with whatever the tests left in them.
			Unit.Dispose();
			Directory.Delete(Storage, true);
			Directory.Delete(Host, true);
		}
	}

	public class MasterRemoteControlTests : IClassFixture<UnitFixture>, IDisposable
	{
		/// <summary>
		/// A TCPIP socket resource that the VISA layer opens directly at host and port, without
		/// looking it up in VISA_RESOURCES.
		/// </summary>
		const string ScpiSocket = "TCPIP0::127.0.0.1::5025::SOCKET";
		readonly UnitFixture fixture;

		public MasterRemoteControlTests(UnitFixture fixture)
		{
			this.fixture = fixture;
		}

		/// <summary>
		/// xUnit builds a new instance for every test and disposes it afterwards, so this runs even
		/// after a failed assertion; it disconnects only when a connection is still open.
		/// </summary>
		public void Dispose()
		{
			if (MasterRemoteControl.Connected)
				MasterRemoteControl.Disconnect();
		}

		static void Open(int iface)
		{
			MasterRemoteControl.SelectInterface(iface);
			// For interface 3 the address is "USB", and the connection test expects the connected
			// address to be UsbResource afterwards.
			Assert.Equal(0, MasterRemoteControl.ConnectTo(iface == 2 ? "127.0.0.1" : "USB", iface));
		}

		string HostFile(string name, byte[] content)
		{
			string path = Path.Combine(fixture.Host, name);
			File.WriteAllBytes(path, content);
			return path;
		}

		static byte[] RandomBytes(int length)
		{
			byte[] bytes = new byte[length];
			// Seeding with the length makes equal lengths give equal bytes, so each test's content
			// is reproducible.
			new Random(length).NextBytes(bytes);
			return bytes;
		}

		// What FileExist answers for an absent file: the unit's 0 over Ethernet; SCPI takes only 1 or 2.
		static int Absent(int iface)
		{
			return iface == 2 ? 0 : -1;
		}

		[Theory]
		[InlineData(1, true)]
		[InlineData(2, true)]
		[InlineData(3, false)]
		public void SelectInterface_takes_Ethernet_for_1_and_2_and_SCPI_otherwise(int iface, bool ethernet)
		{
			MasterRemoteControl.SelectInterface(iface);
			// Unconnected, the Ethernet adapter keeps the base class's zero address; SCPI queries nothing.
			Assert.Equal(ethernet ? "00:00:00:00:00:00" : "", MasterRemoteControl.GetMacAddress());
		}

		[Theory]
		[InlineData(2, UnitFixture.Name + " @ 127.0.0.1")]
		[InlineData(3, UnitFixture.UsbResource)]
		public void Search_finds_the_unit(int iface, string found)
		{
			MasterRemoteControl.SelectInterface(iface);
			Assert.Equal(new[] { found }, MasterRemoteControl.Search());
		}

		[Theory]
		[InlineData(2, "127.0.0.1")]
		[InlineData(3, UnitFixture.UsbResource)]
		public void Connection_opens_checks_and_closes(int iface, string address)
		{
			Open(iface);
			Assert.True(MasterRemoteControl.Connected);
			Assert.Equal(address, MasterRemoteControl.IPAddress);
			Assert.Equal("Connected to " + address, MasterRemoteControl.GetConnectedString());
			Assert.Equal(0, MasterRemoteControl.CheckConnStatus());
			// Only Ethernet reads it back: command 1 looks up a parameter by its value, and
			// parameter 2 starts at 30 in the Unit, so reading 7 shows the new timeout arrived.
			MasterRemoteControl.SetConnectionTimeOut(7);
			if (iface == 2)
				Assert.Equal(7, MasterRemoteControl.GetCommandResponse(1, 2));
			MasterRemoteControl.Disconnect();
			Assert.False(MasterRemoteControl.Connected);
			// CheckConnStatus is expected to give 0 while connected and -1 after Disconnect.
			Assert.Equal(-1, MasterRemoteControl.CheckConnStatus());
		}

		[Fact]
		public void Connect_with_the_remote_indicator_enters_remote_mode_until_Close()
		{
			MasterRemoteControl.SelectInterface(3);
			// Passing true for the remote indicator should set Unit.Remote, which the Unit changes
			// through legacy command 25; Close is expected to clear it and disconnect.
			Assert.Equal(0, MasterRemoteControl.Connect(ScpiSocket, 3, true));
			Assert.True(fixture.Unit.Remote);
			MasterRemoteControl.Close();
			Assert.False(fixture.Unit.Remote);
			Assert.False(MasterRemoteControl.Connected);
			MasterRemoteControl.Disconnect();	// nothing left to leave
		}

		[Theory]
		[InlineData(2, "127.0.0.2")]
		[InlineData(3, "TCPIP0::127.0.0.1::1::SOCKET")]
		public void Connect_to_a_wrong_address_fails(int iface, string address)
		{
			MasterRemoteControl.SelectInterface(iface);
			Assert.Equal(-1, MasterRemoteControl.Connect(address, iface, false));
			Assert.False(MasterRemoteControl.Connected);
		}

		[Theory]
		[InlineData(2)]
		[InlineData(3)]
		public void Unit_information_comes_from_the_unit(int iface)
		{
			Open(iface);
			bool scpi = iface == 3;
			Assert.Equal(UnitFixture.Name, MasterRemoteControl.GetUnitName());
			// These values come from the Unit's Identity table: board id 7 (command 69), internal
			// serial 20417 (52) and base version 312 (58); app mode 1 is parameter 14's starting
			// value, and parameter 99 does not exist, hence -1.
			Assert.Equal("7", MasterRemoteControl.GetBoardID());
			Assert.Equal(1, MasterRemoteControl.GetAppMode());
			Assert.Equal(20417, MasterRemoteControl.GetCommandResponse(52, 0));
			Assert.Equal(312, MasterRemoteControl.GetCommandResponse(58, 0));
			Assert.Equal(-1, MasterRemoteControl.GetCommandResponse(1, 99));
			Assert.Equal(7, MasterRemoteControl.BootStrapBoardID("127.0.0.1"));
			// The Ethernet adapter keeps the base class's answers for these.
			Assert.Equal(scpi ? 1023UL : 0UL, MasterRemoteControl.GetOptions(62, 0));
			Assert.Equal(scpi ? 5UL : 0UL, MasterRemoteControl.GetOptions(81, 0));
			Assert.Equal(scpi ? 12400UL : 0UL, MasterRemoteControl.GetPowerInfo());
			// The MAC 0x000B5B0A0001 in little-endian bytes is 01 00 0A 5B 0B 00; the Unit
			// reverses the first six to give 00:0B:5B:0A:00:01.
			Assert.Equal(scpi ? "00:0B:5B:0A:00:01" : "00:00:00:00:00:00", MasterRemoteControl.GetMacAddress());
			Assert.Equal(scpi ? "127.0.0.1" : "0.0.0.0", MasterRemoteControl.GetIpAddress());
		}

		[Theory]
		[InlineData(2)]
		[InlineData(3)]
		public void Raw_commands_reach_the_unit_and_the_licence_is_refused(int iface)
		{
			Open(iface);
			Assert.Equal(0, MasterRemoteControl.Command(25, 1));
			Assert.True(fixture.Unit.Remote);
			Assert.Equal(0, MasterRemoteControl.Command(25, 0));
			Assert.False(fixture.Unit.Remote);
			Assert.Equal(20417L, MasterRemoteControl.xlCommand(52, 0));
			// The expected 1 equals the Unit's starting value for parameter 14.
			Assert.Equal(1, MasterRemoteControl.SendCmdPkt(1, 1, 14));

			Directory.CreateDirectory(Path.Combine(fixture.Storage, "raw" + iface));
			byte[] folder = Encoding.ASCII.GetBytes("raw" + iface + "\0");
			// Data for a legacy command starts with a NUL-terminated name; command 268 removes a
			// folder non-recursively and refuses the storage root, so the test creates an empty
			// folder on disk first.
			Assert.Equal(0, MasterRemoteControl.VarLenCommand(268, folder, folder.Length));
			Assert.False(Directory.Exists(Path.Combine(fixture.Storage, "raw" + iface)));

			byte[] licence = Encoding.ASCII.GetBytes("ABCD-EFGH-IJKL");
			// The Unit answers command 21 with -1 whatever the licence text.
			Assert.Equal(-1, MasterRemoteControl.VarLenCommand(21, licence, licence.Length));
		}

		[Theory]
		[InlineData(2)]
		[InlineData(3)]
		public void Measurement_starts_stops_and_is_saved(int iface)
		{
			Open(iface);
			Assert.Equal(0, MasterRemoteControl.StartMeas());
			Assert.Equal(0, MasterRemoteControl.SaveCurrentMeasurement("meas" + iface + ".dat"));
			// A query's answer comes after the unit has done what SCPI only writes.
			Assert.Equal(1, MasterRemoteControl.FileExist("meas" + iface + ".dat"));
			Assert.True(fixture.Unit.Measuring);
			Assert.Contains("running", File.ReadAllText(Path.Combine(fixture.Storage, "meas" + iface + ".dat")));
			Assert.Equal(0, MasterRemoteControl.StopMeas());
			MasterRemoteControl.GetUnitName();
			Assert.False(fixture.Unit.Measuring);
			// Only the SCPI adapter saves under a full path.
			Assert.Equal(iface == 3 ? 0 : -1, MasterRemoteControl.SaveCurrentMeasurementFullPath("/full" + iface + ".dat"));
			// Over Ethernet the refused save writes nothing, so the file is absent.
			Assert.Equal(iface == 3 ? 1 : Absent(iface), MasterRemoteControl.FileExist("/full" + iface + ".dat"));
		}

		[Theory]
		[InlineData(2)]
		[InlineData(3)]
		public void Files_go_to_the_unit_and_come_back(int iface)
		{
			Open(iface);
			string folder = "files" + iface;
			// Larger than two GetFile reads (0x7FFFF): the unit declares more than each read holds.
			byte[] content = RandomBytes(2 * 0x7FFFF + 5000);
			string local = HostFile("big" + iface + ".bin", content), back = local + ".back";

			Assert.Equal(0, MasterRemoteControl.MakeDir(folder));
			Assert.Equal(0, MasterRemoteControl.FilePut(local, folder + "/big.bin"));
			Assert.Equal(1, MasterRemoteControl.FileExist(folder + "/big.bin"));
			// Command 269 answers 1 for a file and 2 for a folder.
			Assert.Equal(2, MasterRemoteControl.FileExist(folder));
			Assert.Equal(0, MasterRemoteControl.GetFile(back, folder + "/big.bin"));
			Assert.Equal(content, File.ReadAllBytes(back));

			Assert.Equal(0, MasterRemoteControl.ChangeDirectory(folder));
			Assert.Equal(0, MasterRemoteControl.SendFile(local, "copy.bin"));
			// After ChangeDirectory, names resolve from files{iface}; the tree lists the current
			// folder's entries sorted ordinally and joined by "\n".
			Assert.Equal("big.bin\ncopy.bin", MasterRemoteControl.GetDirectoryTree());
			// Returning to "/" makes the later relative paths resolve from the storage root again.
			Assert.Equal(0, MasterRemoteControl.ChangeDirectory("/"));

			Assert.Equal(0, MasterRemoteControl.FileDelete(folder + "/big.bin"));
			Assert.Equal(0, MasterRemoteControl.FileDelete(folder + "/copy.bin"));
			Assert.Equal(Absent(iface), MasterRemoteControl.FileExist(folder + "/big.bin"));
			// The folder can go only after both files are deleted, since the Unit deletes folders
			// non-recursively.
			Assert.Equal(0, MasterRemoteControl.DelDir(folder));
			Assert.Equal(Absent(iface), MasterRemoteControl.FileExist(folder));
		}

		[Theory]
		[InlineData(2)]
		[InlineData(3)]
		public void File_errors_are_reported(int iface)
		{
			Open(iface);
			string local = Path.Combine(fixture.Host, "absent" + iface + ".bin");
			Assert.Equal(-1, MasterRemoteControl.ChangeDirectory("missing"));
			// The Unit's Resolve returns null for a name leading outside storage, and
			// Directory.Exists then gives false, so the result is -1.
			Assert.Equal(-1, MasterRemoteControl.ChangeDirectory("../outside"));
			Assert.Equal(-1, MasterRemoteControl.GetFile(local, "absent.bin"));
			// A failed GetFile is expected to leave no local file behind.
			Assert.False(File.Exists(local));
			Assert.Equal(-1, MasterRemoteControl.FilePut(local, "absent.bin"));
			Assert.Equal(Absent(iface), MasterRemoteControl.FileExist("absent.bin"));
		}

		[Theory]
		[InlineData(2, -2)]
		[InlineData(3, -1)]
		public void File_calls_fail_when_not_connected(int iface, int failure)
		{
			MasterRemoteControl.SelectInterface(iface);
			// Unconnected, FilePut gives -2 over Ethernet and -1 over SCPI, and the file must not
			// appear in storage.
			Assert.Equal(failure, MasterRemoteControl.FilePut(HostFile("small.bin", RandomBytes(10)), "small.bin"));
			Assert.Equal("", MasterRemoteControl.GetUnitName());
			Assert.False(File.Exists(Path.Combine(fixture.Storage, "small.bin")));
		}

		[Theory]
		[InlineData(2, "127.0.0.1", "image.bin")]
		[InlineData(3, ScpiSocket, "ipLoader.bin")]
		public void Firmware_load_puts_the_image_on_the_unit(int iface, string target, string stored)
		{
			Open(iface);
			byte[] image = RandomBytes(200000);
			// The Unit acknowledges command 22, ready for a firmware load, with 0; each adapter
			// stores the image under its own name, given by stored.
			Assert.Equal(0, MasterRemoteControl.SetOSLoadReady(iface));
			Assert.Equal(0, MasterRemoteControl.LoadOS(HostFile("image.bin", image), target));
			// The SCPI adapter loads on a thread of its own and closes its session when done.
			Stopwatch watch = Stopwatch.StartNew();
			// Polls every 10 ms for up to 10 s, so a load that never finishes fails the assertions
			// below instead of hanging.
			while ((MasterRemoteControl.RemoteGetProgress() < 100 || MasterRemoteControl.Connected) && watch.ElapsedMilliseconds < 10000)
				Thread.Sleep(10);
			Assert.Equal(100, MasterRemoteControl.RemoteGetProgress());
			Assert.False(MasterRemoteControl.Connected);
			Assert.Equal(image, File.ReadAllBytes(Path.Combine(fixture.Storage, stored)));
		}

		[Theory]
		[InlineData(2)]
		[InlineData(3)]
		public void Keys_reach_the_unit(int iface)
		{
			Open(iface);
			// Key 62 or 63 differs per interface, so each run finds its own entry in Unit.Keys.
			Assert.Equal(0, MasterRemoteControl.SendKey2Unit(60 + iface));
			MasterRemoteControl.GetUnitName();	// answered after the key
			Assert.Contains(60 + iface, fixture.Unit.Keys);
		}

		[Theory]
		[InlineData(2)]
		[InlineData(3)]
		public void Raw_SCPI_goes_only_through_the_SCPI_adapter(int iface)
		{
			Open(iface);
			MasterRemoteControl.ScpiWrite("INITiate:BASe:RESumemeas");
			// Over Ethernet the raw query returns "" and the write has no effect, so Measuring
			// stays false.
			Assert.Equal(iface == 3 ? UnitFixture.Name : "", MasterRemoteControl.ScpiQuery("SENSe:BASe:UNITname?"));
			Assert.Equal(iface == 3, fixture.Unit.Measuring);
			MasterRemoteControl.StopMeas();
			MasterRemoteControl.GetUnitName();	// answered after the stop, before the next test starts
		}
	}
}
