namespace LicenseValidation
{
	/// <summary>
	/// Adler-32 checksum of the zlib format.
	/// </summary>
	internal sealed class ChecksumCalculator
	{
		private const int Base = 65521;

		// Largest count of bytes whose sums cannot overflow before the modulo is taken.
		private const int MaxBlock = 5552;

		/// <summary>
		/// Continues adler with len bytes of buf from index. A null buffer gives the start value 1.
		/// </summary>
		internal long df(long adler, byte[] buf, int index, int len)
		{
			if (buf == null)
			{
				return 1L;
			}
			long s1 = adler & 0xFFFF;
			long s2 = (adler >> 16) & 0xFFFF;
			while (len > 0)
			{
				int block = (len < MaxBlock) ? len : MaxBlock;
				len -= block;
				while (block-- > 0)
				{
					s1 += buf[index++];
					s2 += s1;
				}
				s1 %= Base;
				s2 %= Base;
			}
			return (s2 << 16) | s1;
		}
	}
}
