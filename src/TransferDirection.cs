/*
 * Names the two directions a transfer can run between master and slave.
 */
namespace ValleTia.Transfer
{
	public enum TransferDirection
	{
		MasterToSlave,
		SlaveToMaster
	}
}
