// A caller of MasterRemoteControl: dotnet run --project example -- <interface: 2 or 3> <address or VISA resource>
using System;
using System.IO;
using MasterRemoteConnection;

// Exactly two arguments are required; otherwise a usage line goes to standard error and the
// program exits with code 2.
if (args.Length != 2) {
	Console.Error.WriteLine("usage: Example <interface: 2 or 3> <address or VISA resource>");
	return 2;
}
// int.Parse throws on a non-numeric first argument, and the same number both selects the interface
// and is passed again to ConnectTo.
int iface = int.Parse(args[0]);
MasterRemoteControl.SelectInterface(iface);
Console.WriteLine("Search: " + string.Join(", ", MasterRemoteControl.Search()));
Console.WriteLine("ConnectTo: " + MasterRemoteControl.ConnectTo(args[1], iface));
Console.WriteLine("Unit name: " + MasterRemoteControl.GetUnitName());
Console.WriteLine("Board id: " + MasterRemoteControl.GetBoardID());
Console.WriteLine("App mode: " + MasterRemoteControl.GetAppMode());

// The round trip writes a temporary file, puts it on the unit as example.txt, fetches it back into
// the ".back" file, and prints that copy's text only if it was created.
string local = Path.GetTempFileName(), back = local + ".back";
File.WriteAllText(local, "Hello from the example\n");
Console.WriteLine("FilePut: " + MasterRemoteControl.FilePut(local, "example.txt"));
Console.WriteLine("FileExist: " + MasterRemoteControl.FileExist("example.txt"));
Console.WriteLine("GetFile: " + MasterRemoteControl.GetFile(back, "example.txt") + (File.Exists(back) ? ", " + File.ReadAllText(back).Trim() : ""));
Console.WriteLine("Directory tree:\n" + MasterRemoteControl.GetDirectoryTree());
MasterRemoteControl.Disconnect();
// File.Delete does nothing when the file is absent, so a failed GetFile still ends cleanly.
File.Delete(local);
File.Delete(back);
return 0;
