/*
 * Gives the deflater a pending-output buffer of 65536 bytes.
 */
namespace ICSharpCode.SharpZipLib.Zip.Compression 
{
	/// <summary>
	/// This class stores the pending output of the Deflater.
	/// </summary>
	public class DeflaterPending : PendingBuffer
	{
		public DeflaterPending() : base(DeflaterConstants.PENDING_BUF_SIZE)
		{
		}
	}
}
