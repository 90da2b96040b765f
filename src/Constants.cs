/*
 * Enum of named numbers; NOT_SUPPORTED filters Get's version byte, MAX_PROGRAMS caps image count.
 */
namespace BootLoaderLib {
	public enum Constants {
		NOT_SUPPORTED = 0x00,
		AGITO = 201,
		MASTER = 209,
		BLANK = 1,
		APP_CHECK_ADDR = 0x8029200,
		DEV_CHECK_ADDR = 0x802A200,
		MST_APP_CHECK_ADDR = 0x8034200,
		MST_DEV_CHECK_ADDR = 0x8034280,
		MAX_PROGRAMS = 3,
		MST1 = 0x31,
		AGT1 = 0x22
	};
}
