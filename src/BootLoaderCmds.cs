/*
 * Drives a device bootloader over a serial port. Open creates the port at 115200 baud with even
 * parity, Init sends the INIT byte and sets Connected from the reply, and Get sets
 * vars.extendedErase, which decides whether programming uses Erase or ExtErase. Hex files take one
 * of two paths: ReadBinFile splits them into sectors for ProgramBinFile and Verify, while
 * HexToBinary splits them into up to MAX_PROGRAMS images for ProgramFromFile and
 * VerifyWrittenProgram. Command frames other than Init's start with a command byte and its
 * GetChecksum, and each step waits for an ACK byte. Progress, status and connection changes reach
 * callers through property setters that raise events.
 */
using System;
using System.IO;
using System.IO.Ports;

namespace BootLoaderLib {
	public class BootLoaderCmds {
		/// <summary>
		/// Null until Open creates it; each Open call replaces it with a new port.
		/// </summary>
		public SerialPort serialPort;
		/// <summary>
		/// Created by the constructor and shared with callers; every parse, program and verify step
		/// reads and writes it.
		/// </summary>
		public Variables vars;
		public Constants consts;

		public BootLoaderCmds() {
			vars = new Variables();
		}

		public event EventHandler ProgressUpdate;
		private float _progress;
		/// <summary>
		/// This and the four properties below share one pattern: the setter stores the value and
		/// raises its event with null EventArgs, even when the value is unchanged, so handlers run
		/// on the assigning thread and must read the property back.
		/// </summary>
		public float Progress {
			get {
				return _progress;
			}
			set {
				_progress = value;
				OnProgressUpdate(null);
			}
		}
		protected virtual void OnProgressUpdate(EventArgs e) {
			ProgressUpdate?.Invoke(this, e);
		}

		public event EventHandler StatusUpdate;
		private string _status;
		public string Status {
			get {
				return _status;
			}
			set {
				_status = value;
				OnStatusUpdate(null);
			}
		}
		protected virtual void OnStatusUpdate(EventArgs e) {
			StatusUpdate?.Invoke(this, e);
		}

		public event EventHandler FirmwareUpdate;
		private string _firmware;
		public string Firmware {
			get {
				return _firmware;
			}
			set {
				_firmware = value;
				OnFirmwareUpdate(null);
			}
		}
		protected virtual void OnFirmwareUpdate(EventArgs e) {
			FirmwareUpdate?.Invoke(this, e);
		}

		public event EventHandler ConnectionTextUpdate;
		private string _connText;
		public string ConnText {
			get {
				return _connText;
			}
			set {
				_connText = value;
				OnConnectionTextUpdate(null);
			}
		}

		public bool InvokeRequired { get; private set; }

		protected virtual void OnConnectionTextUpdate(EventArgs e) {
			ConnectionTextUpdate?.Invoke(this, e);
		}

		public event EventHandler ConnectedUpdate;
		private bool _conn;
		public bool Connected {
			get {
				return _conn;
			}
			set {
				_conn = value;
				OnConnectedUpdate(null);
			}
		}
		protected virtual void OnConnectedUpdate(EventArgs e) {
			ConnectedUpdate?.Invoke(this, e);
		}

		/// <summary>
		/// Sets Status only on success and ConnText only on failure; with no port name nothing is
		/// created and serialPort keeps its previous value.
		/// </summary>
		public void Open() {
			if (vars.portName == null) {
				this.Status = "No Ports Available";
				return;
			}
			serialPort = new SerialPort(vars.portName, 115200, Parity.Even, 8);
			// A read that gets no byte within 5000 ms throws TimeoutException, which the command
			// methods' catch blocks turn into their failure paths.
			serialPort.ReadTimeout = 5000;

			if (!serialPort.IsOpen) {
				try {
					serialPort.Open();
					if (!serialPort.IsOpen) {
						throw new Exception("Port not opened");
					}
					// Drops bytes queued before this session, so the first byte Init reads answers
					// its own command.
					serialPort.DiscardInBuffer();
					serialPort.DiscardOutBuffer();
					this.Status = "Port " + this.vars.portName + " found";
				} catch (Exception) {
					this.ConnText = "Connection Failed";
				}
			}
		}

		/// <summary>
		/// serialPort stays assigned after closing, and a later Open replaces it with a new port.
		/// </summary>
		public void Close() {
			if (serialPort != null) {
				serialPort.Close();
			}
		}
		
		private delegate void SetTextCallback(string text);

		/// <summary>
		/// Sends the single INIT byte with no checksum; Connected becomes true only on an ACK, and
		/// any failure, a timeout included, sets it false.
		/// </summary>
		public void Init() {
			byte[] command = new byte[1];
			byte[] response = new byte[1];

			command[0] = (byte)BLCmdEnum.INIT;

			try {
				serialPort.Write(command, 0, 1);

				serialPort.Read(response, 0, 1);
				if (response[0] != (byte)BLRespEnum.ACK) {
					throw new Exception("Command rejected.");
				}
				this.Connected = true;
			} catch (Exception) {
				this.Connected = false;
				this.ConnText = "Connection Failed";
			}
		}

		/// <summary>
		/// Must run after Init and before any erase, because it is the only method here that sets
		/// vars.extendedErase.
		/// </summary>
		public void Get() {
			byte[] command = new byte[2];
			byte[] response = new byte[1];
			byte[] data;
			byte size;

			command[0] = (byte)BLCmdEnum.GET;
			// GetChecksum is seeded with 255, so for one byte it returns that byte's complement:
			// GET 0x00 gives 0xFF.
			command[1] = GetChecksum(command, 0, 1);

			try {
				serialPort.Write(command, 0, 2);

				serialPort.Read(response, 0, 1);
				if (response[0] != (byte)BLRespEnum.ACK) {
					throw new Exception("Command rejected.");
				}
				serialPort.Read(response, 0, 1);
				// The device's count byte plus two must equal 13, so only a count of 11 is
				// accepted, and those 13 bytes are then read in one call.
				size = (byte)(response[0] + 2);
				if (size != 13) {
					throw new Exception("Return length is invalid.");
				}
				data = new byte[size];
				serialPort.Read(data, 0, data.Length);

				// A version byte of zero leaves vars.bootloaderVersion unchanged.
				if (data[0] != (byte)Constants.NOT_SUPPORTED) {
					vars.bootloaderVersion = data[0];
				}
				// Byte 7 of the list decides the erase mode: the EER code 0x44 there selects
				// ExtErase, anything else Erase.
				if (data[7] == (byte)BLCmdEnum.EER) {
					vars.extendedErase = true;
				}
				else {
					vars.extendedErase = false;
				}

			} catch (Exception) {
				// Errors are not thrown here; callers must inspect vars.errorMessage.
				vars.errorMessage = "Get Failed";
			}
		}

		/// <summary>
		/// Expects an ACK, then four more bytes, the last of which must be ACK; a failure only sets
		/// vars.errorMessage.
		/// </summary>
		public void GetVersionReadProtect() {
			byte[] command = new byte[2];
			byte[] response = new byte[5];
			byte[] data = new byte[2];

			command[0] = (byte)BLCmdEnum.GV;
			command[1] = GetChecksum(command, 0, 1);

			try {
				serialPort.Write(command, 0, 2);

				serialPort.Read(response, 0, 1);
				if (response[0] != (byte)BLRespEnum.ACK) {
					throw new Exception("Command rejected.");
				}

				// Reads the four bytes after the first ACK into slots 1 to 4; slot 4 holds the
				// closing ACK.
				serialPort.Read(response, 1, 4);
				if (response[4] != (byte)BLRespEnum.ACK) {
					throw new Exception("Read rejected.");
				}
				data[0] = response[2];
				data[1] = response[3];
			} catch (Exception) {
				vars.errorMessage = "GetVersion Failed";
			}
		}

		/// <summary>
		/// Accepts only a count byte of 1, which gives three bytes to read; a failure only sets
		/// vars.errorMessage.
		/// </summary>
		public void GetID() {
			byte[] command = new byte[2];
			byte[] response = new byte[1];
			byte[] data;
			byte size;

			byte[] pid = new byte[2];

			command[0] = (byte)BLCmdEnum.GID;
			command[1] = GetChecksum(command, 0, 1);

			try {
				serialPort.Write(command, 0, 2);

				serialPort.Read(response, 0, 1);
				if (response[0] != (byte)BLRespEnum.ACK) {
					throw new Exception("Command rejected.");
				}
				serialPort.Read(response, 0, 1);
				size = (byte)(response[0] + 2);
				if (size != 3) {
					throw new Exception("Return length is invalid.");
				}
				data = new byte[size];
				serialPort.Read(data, 0, data.Length);

				pid[0] = data[0];
				pid[1] = data[1];
			} catch (Exception) {
				vars.errorMessage = "GetID Failed";
			}
		}

		/// <summary>
		/// Reads up to length bytes of device memory into data at offset, in three acknowledged
		/// phases: command, address, then size. Returns what the final SerialPort.Read delivered,
		/// which can be fewer than length, or 0 when any phase fails.
		/// </summary>
		public int Read(uint addr, byte[] data, int offset, int length) {
			byte[] command = new byte[9];
			byte[] response = new byte[1];
			int i = 0;

			command[0] = (byte)BLCmdEnum.RM;
			command[1] = GetChecksum(command, 0, 1);
			command[2] = (byte)(addr >> 24);
			command[3] = (byte)(addr >> 16);
			command[4] = (byte)(addr >> 8);
			command[5] = (byte)addr;
			// Inverting the 255-seeded GetChecksum leaves the plain XOR of the four address bytes:
			// 0x08000000 gives 0x08.
			command[6] = (byte)~GetChecksum(command, 2, 4);
			// length must be 1 to 256; it travels as length minus one, so 256 is sent as 0xFF.
			command[7] = (byte)(length - 1);
			// The size byte is followed by its complement, for example 0xFF then 0x00.
			command[8] = GetChecksum(command, 7, 1);

			try {
				serialPort.Write(command, 0, 2);

				serialPort.Read(response, 0, 1);
				if (response[0] != (byte)BLRespEnum.ACK) {
					throw new Exception("Command rejected.");
				}
				serialPort.Write(command, 2, 5);

				serialPort.Read(response, 0, 1);
				if (response[0] != (byte)BLRespEnum.ACK) {
					throw new Exception("Address rejected.");
				}
				serialPort.Write(command, 7, 2);

				response[0] = (byte)serialPort.ReadByte();
				if (response[0] != (byte)BLRespEnum.ACK) {
					throw new Exception("Size rejected.");
				}

				// SerialPort.Read can return fewer bytes than requested, so callers compare the
				// result with length and fetch the rest themselves.
				i = serialPort.Read(data, offset, length);
			} catch (Exception) {
				vars.errorMessage = "Read Failed";
			}
			return i;
		}

		/// <summary>
		/// Unlike most commands here, a failure sets Connected false and rethrows to the caller.
		/// </summary>
		public void Go(uint address) {
			byte[] command = new byte[7];
			byte[] response = new byte[1];

			command[0] = (byte)BLCmdEnum.GO;
			command[1] = GetChecksum(command, 0, 1);
			command[2] = (byte)(address >> 24);
			command[3] = (byte)(address >> 16);
			command[4] = (byte)(address >> 8);
			command[5] = (byte)address;
			command[6] = (byte)~GetChecksum(command, 2, 4);

			try {
				serialPort.Write(command, 0, 2);

				serialPort.Read(response, 0, 1);
				if (response[0] != (byte)BLRespEnum.ACK) {
					throw new Exception("Command rejected.");
				}
				serialPort.Write(command, 2, 5);

				serialPort.Read(response, 0, 1);
				if (response[0] != (byte)BLRespEnum.ACK) {
					throw new Exception("Address rejected.");
				}

			} catch (Exception) {
				this.Connected = false;
				throw;
			}
		}

		/// <summary>
		/// Writes 1 to 256 bytes of data from offset to device address addr and returns whether the
		/// final ACK arrived; a failure sets Status instead of throwing.
		/// </summary>
		public bool Write(uint addr, byte[] data, int offset, short length) {
			byte[] command = new byte[9];
			byte[] response = new byte[1];
			bool success = false;

			command[0] = (byte)BLCmdEnum.WM;
			command[1] = GetChecksum(command, 0, 1);
			command[2] = (byte)(addr >> 24);
			command[3] = (byte)(addr >> 16);
			command[4] = (byte)(addr >> 8);
			command[5] = (byte)addr;
			command[6] = (byte)~GetChecksum(command, 2, 4);
			command[7] = (byte)(length - 1);
			// The check byte is the XOR of the size byte and every data byte, since ~GetChecksum
			// removes the 255 seed; for 256 bytes the size byte 0xFF is part of it.
			command[8] = (byte)(~GetChecksum(data, offset, length) ^ command[7]);

			try {
				serialPort.Write(command, 0, 2);

				serialPort.BaseStream.Read(response, 0, 1);
				if (response[0] != (byte)BLRespEnum.ACK) {
					throw new Exception("Command rejected.");
				}
				serialPort.Write(command, 2, 5);
				
				serialPort.BaseStream.Read(response, 0, 1);
				if (response[0] != (byte)BLRespEnum.ACK) {
					throw new Exception("Address rejected.");
				}
				// The size byte, the data and the check byte go out back to back with no ACK
				// between them; the device answers once after all of them.
				serialPort.Write(command, 7, 1);
				
				serialPort.Write(data, offset, length);
				serialPort.Write(command, 8, 1);
				
				serialPort.BaseStream.Read(response, 0, 1);
				if (response[0] != (byte)BLRespEnum.ACK) {
					throw new Exception("Data rejected.");
				}
				success = true;
			} catch (Exception) {
				success = false;
				this.Status = "Write Failed.";
			}
			return success;
		}

		/// <summary>
		/// A count of zero throws before anything is sent and reaches the caller. The mode check
		/// below throws inside try, so that failure only sets vars.errorMessage, which callers must
		/// check.
		/// </summary>
		public void Erase(byte count, int address) {
			if(count > 0) {
				count--;
			} else {
				throw new Exception("Invalid input: cannot erase zero sectors");
			}
			byte[] command = new byte[4];
			byte[] response = new byte[1];

			command[0] = (byte)BLCmdEnum.ER;
			// ~0x43 is 0xBC, the same value GetChecksum would give for this byte.
			command[1] = (byte)~command[0];
			// 255 is the global mass erase code and 0 its checksum, so count and address never
			// reach the device.
			command[2] = 255;
			command[3] = 0;

			try {
				if(vars.extendedErase) {
					throw new Exception("Erase type invalid, must use Extended Erase.");
				}
				serialPort.Write(command, 0, 2);

				serialPort.Read(response, 0, 1);
				if (response[0] != (byte)BLRespEnum.ACK) {
					throw new Exception("Command rejected.");
				}
				serialPort.Write(command, 2, 2);

				serialPort.Read(response, 0, 1);
				if (response[0] != (byte)BLRespEnum.ACK) {
					throw new Exception("Erase rejected.");
				}

			} catch (Exception) {
				vars.errorMessage = "Erase Failed";
			}
		}

		/// <summary>
		/// Erases count consecutive sector numbers starting from the one mapped from address: 0, 1,
		/// 2, 4 and 6 map to 0x00, 0x04, 0x05, 0x06 and 0x07, while 3, 5 and larger values return
		/// without sending anything.
		/// </summary>
		public void ExtErase(byte count, byte address) {
			// Two command bytes, a two-byte count, two bytes per sector and one check byte give 5
			// + 2 * count; count must be at least 1, since with 0 the write to index 5 throws
			// IndexOutOfRangeException outside the try.
			byte[] command = new byte[5 + (count * 2)];
			byte[] response = new byte[1];
			byte sector = 0x00;
			switch(address) {
				case 0:
					sector = 0x00;
					break;
				case 1:
					sector = 0x04;
					break;
				case 2:
					sector = 0x05;
					break;
				case 3:
					return;
				case 4:
					sector = 0x06;
					break;
				case 5:
					return;
				case 6:
					sector = 0x07;
					break;
				default:
					return;
			}

			command[0] = (byte)BLCmdEnum.EER;
			command[1] = GetChecksum(command, 0, 1);
			command[2] = 0;
			// The device receives the sector count minus one, high byte first.
			command[3] = (byte)(count - 1);
			command[4] = 0;
			command[5] = sector;
			// Sectors after the first are numbered upward from it: count 2 with address 1 yields
			// 0x0004 and then 0x0005.
			for(int i = 0; i < count - 1; ++i) {
				command[6 + (i * 2)] = 0;
				command[6 + (i * 2) + 1] = (byte)(command[5] + 1 + i);
			}
			// The check byte is the plain XOR of everything after the command pair; for the
			// example above, 00 01 00 04 00 05 gives 0x00.
			command[command.Length - 1] = (byte)~GetChecksum(command, 2, command.Length - 3);

			try {
				// The frame is built before this test, and a mode mismatch only sets
				// vars.errorMessage.
				if (!vars.extendedErase) {
					throw new Exception("Erase type invalid, must use Erase.");
				}
				serialPort.Write(command, 0, 2);

				serialPort.Read(response, 0, 1);
				if (response[0] != (byte)BLRespEnum.ACK) {
					throw new Exception("Command rejected.");
				}
				serialPort.Write(command, 2, command.Length - 2);

				serialPort.Read(response, 0, 1);
				if (response[0] != (byte)BLRespEnum.ACK) {
					throw new Exception("Erase rejected.");
				}

			} catch (Exception) {
				vars.errorMessage = "Erase Failed";
			}
		}

		/// <summary>
		/// Sends a 0 byte, the sector and their XOR, which equals the sector itself (sector 5 gives
		/// 00 05 05); any exception reaches the caller and Connected is left unchanged.
		/// </summary>
		public void WriteProtect(byte sector) {
			byte[] command = new byte[5];
			byte[] response = new byte[1];

			command[0] = (byte)BLCmdEnum.WP;
			command[1] = GetChecksum(command, 0, 1);
			command[2] = 0;
			command[3] = sector;
			command[4] = (byte)~GetChecksum(command, 2, 2);

			try {
				serialPort.Write(command, 0, 2);
				
				serialPort.Read(response, 0, 1);
				if (response[0] != (byte)BLRespEnum.ACK) {
					throw new Exception("Command rejected.");
				}
				serialPort.Write(command, 2, 1);
				serialPort.Write(command, 3, 1);
				serialPort.Write(command, 4, 1);

				serialPort.Read(response, 0, 1);
				if (response[0] != (byte)BLRespEnum.ACK) {
					throw new Exception("Write Protect rejected.");
				}
			} catch (Exception) {
				throw;
			}
		}

		/// <summary>
		/// Needs two ACKs, one for the command and a second one afterwards; on failure Connected
		/// becomes false and the exception is rethrown.
		/// </summary>
		public void WriteUnprotect() {
			byte[] command = new byte[2];
			byte[] response = new byte[1];

			command[0] = (byte)BLCmdEnum.WPUN;
			command[1] = GetChecksum(command, 0, 1);

			try {
				serialPort.Write(command, 0, 2);

				serialPort.Read(response, 0, 1);
				if (response[0] != (byte)BLRespEnum.ACK) {
					throw new Exception("Command rejected.");
				}

				serialPort.Read(response, 0, 1);
				if (response[0] != (byte)BLRespEnum.ACK) {
					throw new Exception("Write Unprotect rejected.");
				}

			} catch (Exception) {
				this.Connected = false;
				throw;
			}
		}

		/// <summary>
		/// Returns 255 XOR every byte in the range, which is the complement of their XOR: an empty
		/// range returns 255, and [0x01, 0x02] returns 0xFC.
		/// </summary>
		public byte GetChecksum(byte[] data, int offset, int length) {
			byte checksum = 255;
			for (int i = offset; i < (length + offset); i++) {
				checksum ^= data[i];
			}
			return checksum;
		}

		/// <summary>
		/// Parses uppercase Intel HEX text into sectors, with room for ten, each one started by a
		/// type 4 record. It stores each sector's bytes, size, upper address half and checksum, and
		/// puts the XOR of all sector checksums in vars.CRCValue for Verify. vars.programSize must
		/// already be at least the file length, because it sizes buff and bounds the read loop.
		/// </summary>
		public void ReadBinFile(string fileName) {
			vars.sectorAddr = new uint[10];
			vars.sectorData = new byte[10][];
			vars.sectorSize = new uint[10];
			vars.sectorCRC = new byte[10];
			vars.sectorCount = 0;
			vars.CRCValue = 0;

			byte[] buff = new byte[vars.programSize];

			this.Status = "Reading File...";

			// The test looks at vars.fileName, not the fileName argument; with any other extension
			// sectorCount stays 0 and Status stays Reading File....
			if (Path.GetExtension(vars.fileName) == ".bin") {
				// IndexOf maps '0'-'9' and 'A'-'F' to 0-15; lowercase digits give -1.
				string toBit = "0123456789ABCDEF";
				byte[] page = new byte[256];
				char[] c = new char[4];
				uint j = 0;
				int count = 0;
				int buffCount = 0;
				int increment = 0;
				using BinaryReader br = new BinaryReader(new FileStream(fileName, FileMode.Open));
				br.BaseStream.Position = 0;
				// Skips to the first ':' so that every later read starts just after a record's
				// colon.
				while (c[0] != ':') {
					br.Read(c, 0, 1);
				}
				while (br.BaseStream.Position < vars.programSize) {
					// page collects data characters, two per byte, and is flushed into buff once
					// it holds 255 or more, for example after eight 16-byte records (256
					// characters).
					while (count < 255) {
						//read one hex line
						br.Read(c, 0, 2);
						// The record length counts bytes, so doubling it gives the number of
						// characters to read: "10" yields 32.
						increment = ((byte)((toBit.IndexOf(c[0]) << 4) | toBit.IndexOf(c[1]))) * 2;
						// Skips the four address characters and the first type digit, so the next
						// read gets the type's second digit.
						br.BaseStream.Position += 5;
						br.Read(c, 2, 1);
						if (c[2] == '4') {
							br.Read(c, 0, 4);
							vars.sectorAddr[vars.sectorCount] = (uint)((toBit.IndexOf(c[0]) << 12)
								| (toBit.IndexOf(c[1]) << 8)
								| (toBit.IndexOf(c[2]) << 4)
								| toBit.IndexOf(c[3]));
							// Skipping 5 passes the two checksum characters, a two-character line
							// ending and the next ':', which requires CRLF line endings.
							br.BaseStream.Position += 5;
							if (count > 0) {
								buffCount = count;
								count = 0;
								for (; count < buffCount - 1; count += 2) {
									buff[j] = (byte)((toBit.IndexOf((char)page[count]) << 4)
										| toBit.IndexOf((char)page[count + 1]));
									j++;
								}
								count = 0;
							}
							// A type 4 record closes the previous sector: whatever buff gathered
							// since the last one becomes that sector's data.
							if (vars.sectorCount > 0) {
								vars.sectorData[vars.sectorCount - 1] = new byte[j];
								Array.Copy(buff, vars.sectorData[vars.sectorCount - 1], (int)j);
								vars.sectorSize[vars.sectorCount - 1] = j;
							}
							vars.sectorCount++;
							j = 0;
						} else if (c[2] == '0') {
							br.Read(page, count, increment);
							br.BaseStream.Position += 5;
							count += increment;
						} else if (c[2] == '5') {
							// A type 5 record's eight data characters plus its checksum, line
							// ending and colon make 13.
							br.BaseStream.Position += 13;
						} else {
							// Any other type, such as end-of-file record 1, moves the position to
							// programSize so that both loops end.
							br.BaseStream.Position = vars.programSize;
							break;
						}
					}
					//copy line to buffer
					buffCount = count;
					count = 0;
					for (; count < buffCount - 1; count += 2) {
						buff[j] = (byte)((toBit.IndexOf((char)page[count]) << 4)
							| toBit.IndexOf((char)page[count + 1]));
						j++;
					}
					count = 0;
				}
				// The last sector has no type 4 record after it, so it is stored here.
				if (vars.sectorData[vars.sectorCount - 1] == null) {
					vars.sectorData[vars.sectorCount - 1] = new byte[j];
					Array.Copy(buff, vars.sectorData[vars.sectorCount - 1], (int)j);
					vars.sectorSize[vars.sectorCount - 1] = j;
				}
				br.BaseStream.Close();
				this.Status = "Ready";

				// Verify rebuilds these sums from flash, one GetChecksum per sector, and compares
				// their XOR.
				for (int i = 0; i < vars.sectorCount; i++) {
					vars.sectorCRC[i] = GetChecksum(vars.sectorData[i], 0, (int)vars.sectorSize[i]);
					vars.CRCValue ^= vars.sectorCRC[i];
				}
			}
		}

		/// <summary>
		/// Parses the same record format into up to MAX_PROGRAMS images in vars.bin, with a type 5
		/// record closing each image. It then sets vars.program to the image count,
		/// vars.programSize to their total length and vars.CRCValue for VerifyWrittenProgram.
		/// Unlike ReadBinFile, it throws on a wrong extension.
		/// </summary>
		public void HexToBinary(string fileName) {
			// Has one slot more than MAX_PROGRAMS because the next image's buffer is allocated as
			// soon as a type 5 record closes the current one.
			vars.bin = new byte[4][];
			vars.binSize = new int[(int)Constants.MAX_PROGRAMS];
			// The file holds two hex characters per byte, so half of programSize bounds the first
			// image.
			vars.bin[0] = new byte[(vars.programSize) >> 1];
			vars.startAddress = new uint[(int)Constants.MAX_PROGRAMS];
			vars.program = 0;
			vars.CRCValue = 0;
			this.Status = "Reading File...";

			if (Path.GetExtension(vars.fileName) == ".bin") {
				// toBit is indexed by character code: '0'-'9' (48-57) map to 0-9 and 'A'-'F'
				// (65-70) to 10-15, so lowercase hex or any character above 'F' throws
				// IndexOutOfRangeException.
				byte[] toBit = new byte[71],
					page = new byte[256];
				char[] c = new char[4];
				int count = 0;
				int increment = 0;
				int i = 0;
				int j = 0;
				int k = 0;
				for (; i < 10; i++) {
					toBit[i + 48] = (byte)i;
				}
				for (; i < 16; i++) {
					toBit[i + 55] = (byte)i;
				}
				i = 0;
				using BinaryReader br = new BinaryReader(new FileStream(fileName, FileMode.Open));
				br.BaseStream.Position = 0;
				while (c[0] != ':') {
					br.Read(c, 0, 1);
				}
				while (br.BaseStream.Position < vars.programSize) {
					while (i < 255) {
						//read one hex line
						br.Read(c, 0, 2);
						increment = ((byte)((toBit[c[0]] << 4) | toBit[c[1]])) * 2;
						br.BaseStream.Position += 5;
						br.Read(c, 2, 1);
						// A type 5 record ends the current image: the remaining page characters
						// are converted, its size is stored, and k restarts for the next image.
						if (c[2] == '5') {
							//if its the end of the program 
							//loop line to buffer 
							while (j < i) {
								vars.bin[vars.program][k] = (byte)((toBit[page[j]] << 4)
									| toBit[page[j + 1]]);
								k++;
								j += 2;
							}
							// Setting j to i marks the page as consumed, so the copy after the
							// inner loop adds nothing for this block.
							j = i;
							if (vars.program < (int)Constants.MAX_PROGRAMS) {
								vars.binSize[vars.program] = k;
								k = 0;
								vars.program++;
								vars.bin[vars.program] = new byte[(vars.programSize) - (br.BaseStream.Position)];
							}
							br.BaseStream.Position += 13;
							break;
						} else if (c[2] == '4') {
							br.Read(c, 0, 4);
							// Only the first type 4 record of each image sets its start address:
							// "0802" becomes 0x08020000.
							if (vars.startAddress[vars.program] == 0) {
								vars.startAddress[vars.program] = ((uint)(toBit[c[0]] << 28))
									| ((uint)(toBit[c[1]] << 24))
									| ((uint)(toBit[c[2]] << 20))
									| ((uint)(toBit[c[3]] << 16));
							}
							br.BaseStream.Position += 5;
						} else if (c[2] == '0') {
							br.Read(page, i, increment);
							br.BaseStream.Position += 5;
							i += increment;
						} else {
							br.BaseStream.Position = vars.programSize;
							break;
						}
					}
					count = i;
					i = 0;
					//copy line to buffer
					for (; j < count - 1; j += 2) {
						if (vars.bin[vars.program] == null) {
							break;
						}
						vars.bin[vars.program][k] = ((byte)((toBit[page[j]] << 4)
							| toBit[page[j + 1]]));
						k++;
					}
					j = 0;
				}
				br.BaseStream.Close();
				// From here on programSize holds the total image length in bytes, which
				// ProgramFromFile and VerifyWrittenProgram use.
				vars.programSize = vars.binSize[0];
				k = 0;
				this.Status = "Ready";
				j = 0;
				int CRCSize = vars.binSize[0];
				// Each full block adds GetChecksum ^ 0xFF, its plain XOR, while the final part
				// keeps the 255 seed. An image therefore contributes the XOR of all its bytes with
				// 0xFF, whatever the block size, so VerifyWrittenProgram's 8192-byte blocks for
				// every image give the same value.
				while (CRCSize > 8192) {
					vars.CRCValue ^= GetChecksum(vars.bin[0], j, 8192);
					vars.CRCValue ^= 0xFF;
					j += 8192;
					CRCSize -= 8192;
				}
				vars.CRCValue ^= GetChecksum(vars.bin[0], j, CRCSize);
				if (vars.program > 1) {
					for (int z = 1; z < vars.program; z++) {
						j = 0;
						CRCSize = vars.binSize[z];
						while (CRCSize > 32768) {
							vars.CRCValue ^= GetChecksum(vars.bin[z], j, 32768);
							vars.CRCValue ^= 0xFF;
							j += 32768;
							CRCSize -= 32768;
						}
						vars.CRCValue ^= GetChecksum(vars.bin[z], j, CRCSize);
						vars.programSize += vars.binSize[z];
					}
				}
			} else {
				throw new Exception("Invalid file type");
			}
		}

		/// <summary>
		/// Programs the sectors from ReadBinFile; the sector loop runs only while Connected is
		/// true, and a failed erase or write sets it false, which stops every remaining loop.
		/// </summary>
		public void ProgramBinFile(string fileName) {
			int totalSize = 0;
			uint address;
			int writeSize;
			int buffCounter;

			for (int i = 0; i < vars.sectorCount; i++) {
				totalSize += (int)vars.sectorSize[i];
			}
			// Spreads 42 progress units over the 256-byte blocks: 12800 bytes make 50 blocks and a
			// step of 0.84.
			vars.progressStep = 42f / (totalSize / 256);
			if (!vars.extendedErase) {
				this.Erase(0xA0, 0x8000000);
				// Retried once after 20 ms; vars.errorMessage is cleared so the second check sees
				// only the retry's result.
				if (vars.errorMessage == "Erase Failed") {
					vars.errorMessage = "";
					System.Threading.Thread.Sleep(20);
					this.Erase(0xA0, 0x8000000);
					if (vars.errorMessage == "Erase Failed") {
						vars.errorMessage = "";
						this.Status = "Connection Error";
						this.Connected = false;
					}
				}
			}
			for (int i = 0; i < vars.sectorCount && this.Connected == true; i++) {
				// sectorAddr holds the upper 16 address bits, so 0x0800 becomes 0x08000000.
				address = vars.sectorAddr[i] << 16;
				writeSize = (int)vars.sectorSize[i];
				buffCounter = 0;
				this.Status = "Erasing...";
				if (vars.extendedErase) {
					// The low byte of the upper address picks the ExtErase case: 0x0801 passes 1,
					// which erases sector 0x04.
					this.ExtErase(1, (byte)(vars.sectorAddr[i] & 0xFF));
					if (vars.errorMessage == "Erase Failed") {
						vars.errorMessage = "";
						System.Threading.Thread.Sleep(20);
						this.ExtErase(1, (byte)(vars.sectorAddr[i] & 0xFF));
						if (vars.errorMessage == "Erase Failed") {
							vars.errorMessage = "";
							this.Status = "Connection Error";
							this.Connected = false;
						}
					}
				}
				this.Progress += 2;
				this.Status = "Programming...";
				// Full 256-byte writes continue while more than 256 bytes remain, leaving 1 to 256
				// bytes for the final write: 600 bytes go out as 256, 256 and 88.
				while (writeSize - buffCounter > 256 && this.Connected == true) {
					if (!this.Write(address, vars.sectorData[i], buffCounter, 256)) {
						this.Connected = false;
					}
					buffCounter += 256;
					address += 256;
					this.Progress = this.Progress + vars.progressStep;
				}
				writeSize -= buffCounter;

				if (this.Connected == true && !this.Write(address, vars.sectorData[i], buffCounter, (short)writeSize)) {
					this.Connected = false;
				}
			}
		}

		/// <summary>
		/// Programs the images from HexToBinary, each at an address taken from its seventh byte. An
		/// image whose byte is above 7, or whose address differs from its type 4 start address,
		/// raises an exception that reaches the caller before anything is erased for that image.
		/// </summary>
		public void ProgramFromFile(string fileName) {
			vars.progressStep = 50f / (vars.programSize / 256);
			int writeSize = 0;
			int buffCounter = 0;
			int i = 0;
			uint address;
			for (;i < vars.program && this.Connected == true; i++) {
				writeSize = vars.binSize[i];
				buffCounter = 0;
				// Byte 6 of the image selects a 64 KB block: 2 gives 0x08020000.
				address = 0x8000000 | (((uint)(vars.bin[i][6]) << 16));
				try {
					if(vars.bin[i][6] < 0 || vars.bin[i][6] > 7 || vars.startAddress[i] != address) {
						throw new Exception("Invalid write sector");
					}
				} catch (Exception) {
					throw;
				}
				this.Status = "Erasing...";
				if (vars.extendedErase) {
					// With extended erase, two sectors are erased per image; the global Erase runs
					// only for the first image.
					this.ExtErase(2, vars.bin[i][6]);
				}
				else if (i == 0) {
					this.Erase(0xA0, 0x8000000);
				}
				this.Progress += 2;
				this.Status = "Programming...";
				// Uses the same 256-byte chunking as ProgramBinFile.
				while (writeSize - buffCounter > 256 && this.Connected == true) {
					if (!this.Write(address, vars.bin[i], buffCounter, 256)) {
						this.Connected = false;
					}
					buffCounter += 256;
					address += 256;
					this.Progress = this.Progress + vars.progressStep;
				}
				writeSize -= buffCounter;
				if (this.Connected == true && !this.Write(address, vars.bin[i], buffCounter, (short)writeSize)) {
					this.Connected = false;
				}
				
			}
		}

		/// <summary>
		/// Reads every ReadBinFile sector back from flash and compares the XOR of the per-sector
		/// GetChecksum values with vars.CRCValue, setting Status to Ready or Program Failed. It
		/// reuses vars.progressStep from the programming pass and never sets Progress to 100.
		/// </summary>
		public bool Verify() {
			bool success = false;
			uint address;
			int count;
			int length = 256;
			byte CRC = 0;
			// Each sector's bytes are stored from index 0, so one sector can hold at most 131072
			// bytes.
			byte[] pgBuf = new byte[131072];
			byte[] flashCRCBuf = new byte[this.vars.sectorCount];
			float progInc = 0;
			this.Status = "Verifying...";
			for (int i = 0; i < this.vars.sectorCount && this.Connected == true; i++) {
				address = this.vars.sectorAddr[i] << 16;
				count = (int)this.vars.sectorSize[i];
				int readCount = 0;
				int offset = 0;
				while (count - offset > 0 && this.Connected == true) {
					if (count - offset < 256) {
						length = count - offset;
					} else {
						length = 256;
					}
					// offset and address advance by what Read returned, so after a short read the
					// next request starts where that call stopped.
					readCount = Read(address, pgBuf, offset, length);
					if (readCount != length) {
						System.Threading.Thread.Sleep(20);
						this.serialPort.Read(pgBuf, offset + readCount, length - readCount);
						System.Threading.Thread.Sleep(40);
					}
					// Drops unread bytes so that the next command's ACK is not mixed with leftover
					// data.
					this.serialPort.DiscardInBuffer();
					offset += readCount;
					address += (uint)readCount;
					if (this.Progress < 99) {
						progInc += vars.progressStep;

						// Progress moves only once more than one unit has built up; from 98 on it
						// is set to 99.
						if (progInc > 1 && this.Progress < 98) {
							this.Progress += progInc;
							progInc = 0;
						} else if (progInc > 1) {
							this.Progress = 99;
						}
					}
				}
				// Covers offset bytes, the amount actually read back for this sector.
				flashCRCBuf[i] = GetChecksum(pgBuf, 0, offset);
				CRC ^= flashCRCBuf[i];
			}
			if (CRC == this.vars.CRCValue) {
				success = true;
				this.Status = "Ready";
			} else {
				this.Status = "Program Failed";
			}
			return success;
		}

		/// <summary>
		/// Reads each HexToBinary image back from its start address and compares a checksum built
		/// the same way as in HexToBinary with vars.CRCValue.
		/// </summary>
		public bool VerifyWrittenProgram() {
			int count;
			// One buffer serves all images; each image is read from index 0, overwriting the one
			// before.
			byte[] pgBuf = new byte[vars.programSize];
			int offset = 0;
			int CRC = 0;
			uint address;
			bool retVal = false;
			int readCount = 0;
			int length = 256;
			float progInc = 0;

			// Spreads the progress left up to 100 over the 256-byte blocks: at Progress 52 with
			// 48000 bytes, 187 blocks give about 0.257 each.
			vars.progressStep = (100 - this.Progress) / (vars.programSize / length);

			this.Status = "Verifying...";

			for (int j = 0; j < this.vars.program && this.Connected == true; j++) {
				address = this.vars.startAddress[j];
				count = this.vars.binSize[j];
				while (count - offset > 0 && this.Connected == true) {
					if (count - offset < 256) {
						length = count - offset;
					} else {
						length = 256;
					}
					readCount = Read(
						address, 
						pgBuf, 
						offset, 
						length);
					if(readCount != length) {
						this.serialPort.Read(pgBuf, offset + readCount, length - readCount);
						System.Threading.Thread.Sleep(40);
					}
					this.serialPort.DiscardInBuffer();
					offset += readCount;
					address += (uint)readCount;
					progInc += vars.progressStep;

					if (progInc > 1 && this.Progress < 98) {
						this.Progress += progInc;
						progInc = 0;
					} else if(progInc > 1) {
						this.Progress = 99;
					}
				}
				// CRCStart keeps the running sum from before this image, so this image's part can
				// be rebuilt from it.
				int CRCStart = CRC;
				int CRCInc = 0;
				int CRCSize = vars.binSize[j];
				while (CRCSize > 8192) {
					CRC ^= GetChecksum(pgBuf, CRCInc, 8192);
					CRC ^= 0xFF;
					CRCInc += 8192;
					CRCSize -= 8192;
				}
				CRC ^= GetChecksum(pgBuf, CRCInc, CRCSize);
				offset = 0;
				if (CRC != this.vars.CRCValue) {
					CRC = CRCStart;
					CRCInc = 0;
					CRCSize = vars.binSize[j];
					while (CRCSize > 8192) {
						CRC ^= GetChecksum(pgBuf, CRCInc, 8192);
						CRC ^= 0xFF;
						CRCInc += 8192;
						CRCSize -= 8192;
					}
					CRC ^= GetChecksum(pgBuf, CRCInc, CRCSize);
				}
				if (CRC != this.vars.CRCValue) {
					CRC = CRCStart;
					CRCInc = 0;
					CRCSize = vars.binSize[j];
					while (CRCSize > 8192) {
						CRC ^= GetChecksum(pgBuf, CRCInc, 8192);
						CRC ^= 0xFF;
						CRCInc += 8192;
						CRCSize -= 8192;
					}
					CRC ^= GetChecksum(pgBuf, CRCInc, CRCSize);
				}
			}
			if (CRC == this.vars.CRCValue) {
				retVal = true;
				this.Status = "Ready";
			} else {
				this.Status = "Program Failed";
			}
			return retVal;
		}
	}
}
