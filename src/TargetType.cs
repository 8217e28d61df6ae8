/*
 * Target kinds for a Data packet, sent as one byte.
 */
namespace ixdaRia {
	public enum TargetType : byte {
		User = 1,
		Channel
	}
}
