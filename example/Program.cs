// The library's example: flashes FILE into the device on PORT, by programs or with --sectors by
// sectors, verifies it and starts the first program.
using System;
using System.IO;
using BootLoaderLib;

// Exits with 2 on a bad usage, 1 when no bootloader answers or verification fails, and 0 only
// after a verified image was started.
if (args.Length < 2) {
	Console.WriteLine("usage: PORT FILE [--sectors]");
	return 2;
}
BootLoaderCmds bootLoader = new BootLoaderCmds();
// The handlers ignore the event arguments and print the matching property of bootLoader, so each
// line shows the value as it stands when the event is raised.
bootLoader.StatusUpdate += (s, e) => Console.WriteLine("Status: " + bootLoader.Status);
bootLoader.ProgressUpdate += (s, e) => Console.WriteLine("Progress: " + bootLoader.Progress);
bootLoader.ConnectionTextUpdate += (s, e) => Console.WriteLine("Connection: " + bootLoader.ConnText);

bootLoader.vars.portName = args[0];
bootLoader.Open();
bootLoader.Init();
if (!bootLoader.Connected) {
	Console.WriteLine("Not connected to a bootloader on " + args[0]);
	bootLoader.Close();
	return 1;
}
bootLoader.Get();
bootLoader.GetID();
Console.WriteLine("Bootloader version 0x" + bootLoader.vars.bootloaderVersion.ToString("X2") + ", extended erase: " + bootLoader.vars.extendedErase);

bootLoader.vars.fileName = args[1];
// The size is the length of the whole file on disk, and it is set before either programming path
// runs.
bootLoader.vars.programSize = (int)new FileInfo(args[1]).Length;
bool verified;
uint start;
if (args.Length > 2 && args[2] == "--sectors") {
	bootLoader.ReadBinFile(args[1]);
	bootLoader.ProgramBinFile(args[1]);
	verified = bootLoader.Verify();
	// The first sector address holds the upper 16 address bits, so 0x0800 becomes the start
	// 0x08000000.
	start = bootLoader.vars.sectorAddr[0] << 16;
} else {
	bootLoader.HexToBinary(args[1]);
	bootLoader.ProgramFromFile(args[1]);
	verified = bootLoader.VerifyWrittenProgram();
	start = bootLoader.vars.startAddress[0];
}
Console.WriteLine("Verified: " + verified);
// Go is sent only when the read-back matched, so an image that failed to verify is never started.
if (verified) {
	bootLoader.Go(start);
	Console.WriteLine("Started at 0x" + start.ToString("X8"));
}
bootLoader.Close();
return verified ? 0 : 1;
