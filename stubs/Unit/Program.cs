// Starts the measuring unit's stand-in: dotnet run --project stubs/Unit -- <storage folder> <unit name>
using System;
using System.Threading;

if (args.Length != 2) {
	Console.Error.WriteLine("usage: Unit <storage folder> <unit name>");
	return 2;
}
using var unit = new MasterRemoteUnit.Unit(args[0], args[1]);
unit.Start();
Thread.Sleep(Timeout.Infinite);
return 0;
