// Drives BootLoaderCmds as a caller does, against the device stand-in of stubs/ on a pty of its own.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Stm32Bootloader;
using Xunit;

namespace BootLoaderLib.Tests {
	/// <summary>
	/// Each test gets its own temporary folder, library object and device, and Dispose closes the
	/// port, stops socat and deletes the folder.
	/// </summary>
	public class BootLoaderCmdsTests : IDisposable {
		static readonly string firmware = Path.Combine(AppContext.BaseDirectory, "firmware.bin");
		readonly string folder = Directory.CreateTempSubdirectory().FullName;
		readonly BootLoaderCmds bootLoader = new BootLoaderCmds();
		BootloaderDevice device;

		/// <summary>
		/// The device is built before Open because its constructor starts socat and waits up to 100
		/// × 50 ms for both pty links to appear. Without that wait, Open could find no port.
		/// </summary>
		void Connect(bool extendedErase = true) {
			bootLoader.vars.portName = Path.Combine(folder, "tty");
			device = new BootloaderDevice(bootLoader.vars.portName, extendedErase);
			bootLoader.Open();
			bootLoader.Init();
		}

		public void Dispose() {
			bootLoader.Close();
			device?.Dispose();
			Directory.Delete(folder, true);
		}

		/// <summary>
		/// Reads each image of the hex-record file back from flash at its 04 record's address.
		/// </summary>
		void AssertFlashHoldsFirmware() {
			// Splitting on the extended linear address record leaves pieces that start with the
			// upper four hex address digits, so "0800" gives 0x08000000.
			foreach (string image in File.ReadAllText(firmware).Split(":02000004", StringSplitOptions.RemoveEmptyEntries)) {
				uint address = uint.Parse(image[..4], NumberStyles.HexNumber) << 16;
				// Only 16-byte data records are kept, and l[9..^2] strips the colon, count,
				// address and type (nine characters) and the trailing checksum. The bytes of each
				// image are then joined as if the records were contiguous.
				byte[] expected = Convert.FromHexString(string.Concat(image.Split("\r\n").Where(l => l.StartsWith(":10")).Select(l => l[9..^2])));
				byte[] read = new byte[expected.Length];
				// Reads go in chunks of at most 256 bytes because the device takes the count as
				// one byte holding N − 1.
				for (int i = 0; i < read.Length; i += 256) {
					int length = Math.Min(256, read.Length - i);
					Assert.Equal(length, bootLoader.Read(address + (uint)i, read, i, length));
				}
				Assert.Equal(expected, read);
			}
		}

		[Fact]
		public void ConnectsOnlyToAPortWithAnAnsweringDevice() {
			// The object has no port name, so Open fails before any device is involved.
			BootLoaderCmds noPort = new BootLoaderCmds();
			noPort.Open();
			Assert.Equal("No Ports Available", noPort.Status);

			Connect();
			Assert.True(bootLoader.Connected);
			Assert.Equal("Port " + bootLoader.vars.portName + " found", bootLoader.Status);

			// A socat pair with nothing serving the other end, so Init gets no answer.
			string silent = Path.Combine(folder, "silent");
			using Process socat = Process.Start("socat", new[] { "pty,raw,echo=0,link=" + silent, "pty,raw,echo=0,link=" + silent + ".other" });
			for (int i = 0; i < 100 && !File.Exists(silent); i++) {
				Thread.Sleep(50);
			}
			BootLoaderCmds unanswered = new BootLoaderCmds();
			unanswered.vars.portName = silent;
			unanswered.Open();
			unanswered.Init();
			unanswered.Close();
			socat.Kill();
			Assert.False(unanswered.Connected);
			Assert.Equal("Connection Failed", unanswered.ConnText);
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void GetReportsVersionAndEraseKind(bool extendedErase) {
			Connect(extendedErase);
			bootLoader.Get();
			bootLoader.GetID();
			bootLoader.GetVersionReadProtect();
			Assert.Equal(BootloaderDevice.Version, bootLoader.vars.bootloaderVersion);
			Assert.Equal(extendedErase, bootLoader.vars.extendedErase);
			Assert.Equal("", bootLoader.vars.errorMessage);
		}

		[Fact]
		public void WrittenBytesReadBackAndOutsideFlashFails() {
			Connect();
			byte[] data = Enumerable.Range(0, 300).Select(i => (byte)(i * 7)).ToArray();
			byte[] read = new byte[300];
			// The write is split into 256 and 44 bytes because the device's block is one count
			// byte plus N + 1 bytes, which caps a block at 256.
			Assert.True(bootLoader.Write(0x08000100, data, 0, 256));
			Assert.True(bootLoader.Write(0x08000200, data, 256, 44));
			Assert.Equal(256, bootLoader.Read(0x08000100, read, 0, 256));
			Assert.Equal(44, bootLoader.Read(0x08000200, read, 256, 44));
			Assert.Equal(data, read);

			// 0x20000000 lies outside the device's 1 MB flash, so ReadAddress gives −1 and the
			// device answers NACK.
			Assert.False(bootLoader.Write(0x20000000, data, 0, 16));
			Assert.Equal("Write Failed.", bootLoader.Status);
			Assert.Equal(0, bootLoader.Read(0x20000000, read, 0, 16));
			Assert.Equal("Read Failed", bootLoader.vars.errorMessage);
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void EraseBlanksFlashWithTheDevicesEraseKind(bool extendedErase) {
			Connect(extendedErase);
			bootLoader.Get();
			byte[] data = { 1, 2, 3, 4 };
			Assert.True(bootLoader.Write(0x08000000, data, 0, 4));
			// The device accepts the standard erase command only when extended erase is off. With
			// extended erase on, it answers NACK, so the test erases again through ExtErase.
			bootLoader.Erase(1, 0x08000000);
			if (extendedErase) {
				Assert.Equal("Erase Failed", bootLoader.vars.errorMessage);
				bootLoader.ExtErase(1, 0);
			}
			bootLoader.Read(0x08000000, data, 0, 4);
			Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }, data);
			Assert.Throws<Exception>(() => bootLoader.Erase(0, 0x08000000));
		}

		[Fact]
		public void WriteProtectedSectorRefusesWritesUntilUnprotected() {
			Connect();
			byte[] data = { 1, 2, 3, 4 };
			// Sector 1 spans offsets 0x4000 to 0x7FFF, so a write at 0x08004000 touches it.
			// WriteUnprotect clears every sector's protection.
			bootLoader.WriteProtect(1);
			Assert.False(bootLoader.Write(0x08004000, data, 0, 4));
			bootLoader.WriteUnprotect();
			Assert.True(bootLoader.Write(0x08004000, data, 0, 4));
		}

		[Fact]
		public void GoJumpsInsideFlashAndDropsTheLinkOutside() {
			Connect();
			bootLoader.Go(0x08000000);
			Assert.Equal(0x08000000u, device.goAddress);
			// The device answers NACK to an address outside flash, and the library then throws and
			// drops the connection.
			Assert.Throws<Exception>(() => bootLoader.Go(0x20000000));
			Assert.False(bootLoader.Connected);
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void ProgramBinFileFlashesEverySectorTwiceOnOneConnection(bool extendedErase) {
			Connect(extendedErase);
			bootLoader.Get();
			bootLoader.vars.fileName = firmware;
			bootLoader.vars.programSize = (int)new FileInfo(firmware).Length;
			bootLoader.ReadBinFile(firmware);
			// The flash is still all 0xFF here, so verifying before programming must fail.
			Assert.False(bootLoader.Verify());
			Assert.Equal("Program Failed", bootLoader.Status);
			// The second round writes over flash the first round already filled, so it only passes
			// if programming erases first.
			for (int round = 0; round < 2; round++) {
				bootLoader.ReadBinFile(firmware);
				bootLoader.ProgramBinFile(firmware);
				Assert.True(bootLoader.Verify());
			}
			AssertFlashHoldsFirmware();
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void ProgramFromFileFlashesEveryProgramTwiceOnOneConnection(bool extendedErase) {
			Connect(extendedErase);
			bootLoader.Get();
			bootLoader.vars.fileName = firmware;
			for (int round = 0; round < 2; round++) {
				bootLoader.vars.programSize = (int)new FileInfo(firmware).Length;
				bootLoader.HexToBinary(firmware);
				bootLoader.ProgramFromFile(firmware);
				Assert.True(bootLoader.VerifyWrittenProgram());
			}
			AssertFlashHoldsFirmware();

			// A first program of under 128 bytes, then a block that the device refuses.
			string[] lines = File.ReadAllLines(firmware);
			bootLoader.vars.fileName = Path.Combine(folder, "small.bin");
			// Keeps the first five lines and drops the next sixteen.
			File.WriteAllText(bootLoader.vars.fileName, string.Join("\r\n", lines[..5].Concat(lines[21..])) + "\r\n");
			bootLoader.vars.programSize = (int)new FileInfo(bootLoader.vars.fileName).Length;
			bootLoader.HexToBinary(bootLoader.vars.fileName);
			bootLoader.ProgramFromFile(bootLoader.vars.fileName);
			Assert.True(bootLoader.VerifyWrittenProgram());
			// Sector 5 starts at SectorStart(5) = (5 − 4) × 0x20000, which is address 0x08020000.
			// Writes there are refused, so reprogramming fails.
			bootLoader.WriteProtect(5);
			bootLoader.ProgramFromFile(bootLoader.vars.fileName);
			Assert.Equal("Write Failed.", bootLoader.Status);
			Assert.False(bootLoader.VerifyWrittenProgram());

			bootLoader.vars.fileName = "firmware.hex";
			// The argument still names firmware.bin, yet the call throws, so the file-type check
			// follows vars.fileName.
			Assert.Equal("Invalid file type", Assert.Throws<Exception>(() => bootLoader.HexToBinary(firmware)).Message);
		}
	}
}
