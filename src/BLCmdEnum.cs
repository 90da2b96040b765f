namespace BootLoaderLib {
	/// <summary>
	/// Bootloader command bytes sent as the first byte of each frame.
	/// </summary>
	public enum BLCmdEnum {
		INIT = 0x7F, //stm
		GET = 0x00, //stm
		GV = 0x01, //stm
		GID = 0x02, //stm
		RM = 0x11,
		GO = 0x21, //stm
		WM = 0x31, //stm
		ER = 0x43,
		EER = 0x44,
		WP = 0x63, //stm
		WPUN = 0x73, //stm
		RP = 0x82, //stm
		RPUN = 0x92 //stm
	};
}
