/*
 * Holds the state BootLoaderCmds methods share: port name, erase mode, parsed sector or image data
 * with sizes and addresses, expected checksum, progress step and last error text.
 */
namespace BootLoaderLib {
	public class Variables {
		public bool connected, extendedErase;
		public byte wpSector;
		public uint[] startAddress;
		public string fileName = "", firmwareString = "", errorMessage = "";
		public int programSize;
		public float progressStep;
		public int deviceType;
		public byte[] page = new byte[256];
		public int CRCValue;
		public byte[][] bin;
		public int[] binSize;
		public string portName;
		public int program;

		public uint[] sectorAddr;
		public byte[][] sectorData;
		public uint[] sectorSize;
		public int sectorCount;
		public byte[] sectorCRC;

		public byte bootloaderVersion;

	}
}
