using System.IO;


namespace CommModHelpers
{
    /// <summary>
	/// Stream helpers
	/// </summary>
	internal class StreamHelper
	{
        internal const int DefaultBufferSize = 512;

		/// <summary>
		/// Private constructor to prevent instantiation.
		/// </summary>
		private StreamHelper()
		{
		}

		/// <summary>
		/// Copies the entire stream using the default buffer size
		/// </summary>
		/// <param name="from">The stream to copy from</param>
		/// <param name="to">The stream to copy to</param>
		internal static void BinaryCopy(Stream from, Stream to)
		{
			BinaryCopy(from, to, DefaultBufferSize);
		}

		/// <summary>
		/// Copies the entire stream
		/// </summary>
		/// <param name="from">The stream to copy from</param>
		/// <param name="to">The stream to copy to</param>
		/// <param name="bufferSize">The size of the buffer to use</param>
		internal static void BinaryCopy(Stream from, Stream to, int bufferSize)
		{
			// A zero bufferSize makes every Read return 0, so nothing is copied.
			byte [] bBuf = new byte[bufferSize];
			int numBytes;
			// Read may return fewer bytes than requested, so only numBytes are written. A return
			// of 0 means end of stream. Both streams are used from their current positions.
			while ((numBytes = from.Read(bBuf, 0 , bBuf.Length)) > 0)
			{
				to.Write(bBuf, 0 , numBytes);
			}
		}
	}

}
