/*
 * Reply bytes the device returns; command steps proceed only on ACK.
 */
namespace BootLoaderLib {
	public enum BLRespEnum {
		ACK = 0x79,
		NACK = 0x1F
	};
}
