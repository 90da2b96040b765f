// Stand-in for the device: an STM32 chip in its ROM (system-memory) bootloader, answering the
// serial protocol that BootLoaderLib speaks, on one end of a socat pseudo-terminal pair. It holds
// 1 MB of flash in memory; there is no timing, option bytes or flash physics.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Stm32Bootloader {
	public class BootloaderDevice : IDisposable {
		public const uint FlashStart = 0x08000000;
		public const byte Version = 0x31;
		const byte ACK = 0x79, NACK = 0x1F;

		readonly byte[] flash = new byte[0x100000];
		public uint? goAddress;
		readonly bool extendedErase;
		readonly bool[] protectedSectors = new bool[12];
		readonly Process socat;
		readonly FileStream port;

		/// <summary>
		/// Starts socat with links portName, for the library, and portName.device beside it, which
		/// this device opens and serves on a background thread.
		/// </summary>
		public BootloaderDevice(string portName, bool extendedErase) {
			this.extendedErase = extendedErase;
			Array.Fill(flash, (byte)0xFF);
			string devicePath = portName + ".device";
			socat = Process.Start("socat", new[] { "pty,raw,echo=0,link=" + portName, "pty,raw,echo=0,link=" + devicePath });
			for (int i = 0; i < 100 && !(File.Exists(portName) && File.Exists(devicePath)); i++) {
				Thread.Sleep(50);
			}
			port = new FileStream(devicePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 0);
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public static void Main(string[] args) {
			BootloaderDevice device = new BootloaderDevice(args[0], !args.Contains("--no-extended-erase"));
			using PosixSignalRegistration term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => device.Dispose());
			Console.WriteLine("Device stand-in serving: open " + args[0] + " as vars.portName. Ctrl+C stops it.");
			Thread.Sleep(Timeout.Infinite);
		}

		public void Dispose() {
			socat.Kill();
			port.Dispose();
		}

		void Serve() {
			try {
				while (true) {
					int cmd = port.ReadByte();
					if (cmd == 0x7F) {
						Send(ACK);
					} else if ((cmd ^ port.ReadByte()) != 0xFF) {
						Send(NACK);
					} else if (cmd == 0x00) {
						Send(ACK, 11, Version, 0x00, 0x01, 0x02, 0x11, 0x21, 0x31, (byte)(extendedErase ? 0x44 : 0x43), 0x63, 0x73, 0x82, 0x92, ACK);
					} else if (cmd == 0x01) {
						Send(ACK, Version, 0x00, 0x00, ACK);
					} else if (cmd == 0x02) {
						Send(ACK, 1, 0x04, 0x13, ACK);
					} else if (cmd == 0x11) {
						ReadMemory();
					} else if (cmd == 0x21) {
						Go();
					} else if (cmd == 0x31) {
						WriteMemory();
					} else if (cmd == 0x43 && !extendedErase) {
						Erase();
					} else if (cmd == 0x44 && extendedErase) {
						ExtendedErase();
					} else if (cmd == 0x63) {
						WriteProtect();
					} else if (cmd == 0x73) {
						Array.Clear(protectedSectors);
						Send(ACK, ACK);
					} else {
						Send(NACK);
					}
				}
			} catch (Exception) {
				// The port was closed: the device stops serving.
			}
		}

		void ReadMemory() {
			Send(ACK);
			int offset = ReadAddress();
			if (!Reply(offset >= 0)) {
				return;
			}
			byte[] count = Receive(2);
			if ((count[0] ^ count[1]) != 0xFF || offset + count[0] >= flash.Length) {
				Send(NACK);
				return;
			}
			Send([ACK, .. flash[offset..(offset + count[0] + 1)]]);
		}

		void Go() {
			Send(ACK);
			int offset = ReadAddress();
			if (offset >= 0) {
				goAddress = FlashStart + (uint)offset;
			}
			Reply(offset >= 0);
		}

		void WriteMemory() {
			Send(ACK);
			int offset = ReadAddress();
			if (!Reply(offset >= 0)) {
				return;
			}
			byte[] data = ReceiveBlock();
			bool ok = data != null && offset + data.Length <= flash.Length && !Touches(offset, data.Length);
			if (ok) {
				data.CopyTo(flash, offset);
			}
			Reply(ok);
		}

		/// <summary>
		/// Global mass erase only: 0xFF 0x00.
		/// </summary>
		void Erase() {
			Send(ACK);
			byte[] frame = Receive(2);
			bool ok = frame[0] == 0xFF && frame[1] == 0x00 && !protectedSectors.Contains(true);
			if (ok) {
				Array.Fill(flash, (byte)0xFF);
			}
			Reply(ok);
		}

		/// <summary>
		/// A 16-bit count minus one, that many 16-bit sector numbers, and the XOR of all of them.
		/// </summary>
		void ExtendedErase() {
			Send(ACK);
			byte[] count = Receive(2);
			byte[] frame = count.Concat(Receive(((count[0] << 8 | count[1]) + 1) * 2 + 1)).ToArray();
			int[] sectors = Enumerable.Range(0, frame.Length / 2 - 1).Select(i => frame[2 + i * 2] << 8 | frame[3 + i * 2]).ToArray();
			bool ok = Xor(frame, frame.Length - 1) == frame[^1] && sectors.All(s => s < 12 && !protectedSectors[s]);
			if (ok) {
				foreach (int s in sectors) {
					Array.Fill(flash, (byte)0xFF, SectorStart(s), SectorStart(s + 1) - SectorStart(s));
				}
			}
			Reply(ok);
		}

		void WriteProtect() {
			Send(ACK);
			byte[] sectors = ReceiveBlock();
			bool ok = sectors != null && sectors.All(s => s < 12);
			if (ok) {
				foreach (byte s in sectors) {
					protectedSectors[s] = true;
				}
			}
			Reply(ok);
		}

		/// <summary>
		/// Reads 4 address bytes and their XOR; the offset into flash, or -1 when the XOR is wrong or
		/// the address lies outside the flash.
		/// </summary>
		int ReadAddress() {
			byte[] frame = Receive(5);
			long offset = (long)((uint)frame[0] << 24 | (uint)frame[1] << 16 | (uint)frame[2] << 8 | frame[3]) - FlashStart;
			return Xor(frame, 4) == frame[4] && offset >= 0 && offset < flash.Length ? (int)offset : -1;
		}

		/// <summary>
		/// Reads a count byte N, N + 1 bytes and the XOR of N and those bytes; the bytes, or null
		/// when the XOR is wrong.
		/// </summary>
		byte[] ReceiveBlock() {
			int count = port.ReadByte();
			byte[] frame = Receive(count + 2);
			return (Xor(frame, count + 1) ^ count) == frame[count + 1] ? frame[..(count + 1)] : null;
		}

		/// <summary>
		/// Sectors 0 to 3 of 16 KB, 4 of 64 KB, 5 to 11 of 128 KB; SectorStart(12) is the end of
		/// flash.
		/// </summary>
		static int SectorStart(int sector) {
			return sector < 4 ? sector * 0x4000 : sector == 4 ? 0x10000 : (sector - 4) * 0x20000;
		}

		bool Touches(int offset, int length) {
			return Enumerable.Range(0, 12).Any(s => protectedSectors[s] && SectorStart(s) < offset + length && SectorStart(s + 1) > offset);
		}

		static byte Xor(byte[] bytes, int length) {
			byte sum = 0;
			for (int i = 0; i < length; i++) {
				sum ^= bytes[i];
			}
			return sum;
		}

		byte[] Receive(int length) {
			byte[] bytes = new byte[length];
			port.ReadExactly(bytes);
			return bytes;
		}

		bool Reply(bool ok) {
			Send(ok ? ACK : NACK);
			return ok;
		}

		void Send(params byte[] bytes) {
			port.Write(bytes);
		}
	}
}
