/*
 * Holds the input and output buffer cursors for one compression or decompression run, and forwards
 * each call to the InflateCodec or DeflateState that the matching Init method creates. Callers set
 * NextIn, NextInIndex and AvailableIn for input, and NextOut, NextOutIndex and AvailableOut for
 * output. The codecs receive this object, and the Total counters grow as bytes move. Calls made
 * before an Init method return -2, the value of StreamError, and the End methods discard the codec
 * so that later calls return -2 again.
 */
namespace LicenseValidation
{
	internal sealed class ZlibStream
	{

		#region Member variables

		private const int MaxWindowBits = 15;
		private const int NoFlush = 0;
		private const int PartialFlush = 1;
		private const int SyncFlush = 2;
		private const int FullFlush = 3;
		private const int Finish = 4;
		private const int MaxMemoryLevel = 9;
		private const int Ok = 0;
		private const int StreamEnd = 1;
		private const int NeedDictionary = 2;
		private const int ErrorNumber = -1;
		private const int StreamError = -2;
		private const int DataError = -3;
		private const int MemoryError = -4;
		private const int BufferError = -5;
		private const int VersionError = -6;
		private static readonly int DefaultWindowBits = 15;
		public byte[] NextIn;
		public int NextInIndex;
		public int AvailableIn;
		public long TotalIn;
		public byte[] NextOut;
		public int NextOutIndex;
		public int AvailableOut;
		public long TotalOut;
		public string Message;
		internal DeflateState DeflateWork;
		internal ChecksumCalculator Checksummer = new ChecksumCalculator();
		internal InflateCodec Inflater;
		internal int LastStatus;
		public long Checksum;

		#endregion

		#region public functions
		public int InitInflateDefault()
		{
			return InitInflate(DefaultWindowBits);
		}
		/// <summary>
		/// Creates a fresh InflateCodec on every call, replacing any earlier one, and returns its
		/// initialization result.
		/// </summary>
		public int InitInflate(int windowBits)
		{
			Inflater = new InflateCodec();
			return Inflater.ko(this, windowBits);
		}
		public int Inflate(int flush)
		{
			if (Inflater == null)
			{
				return -2;
			}
			return Inflater.kp(this, flush);
		}
		public int EndInflate()
		{
			if (Inflater == null)
			{
				return -2;
			}
			// Uses the single-argument kp overload, then clears Inflater so that Inflate,
			// SyncInflate and SetInflateDictionary return -2 until InitInflate runs again.
			int result = Inflater.kp(this);
			Inflater = null;
			return result;
		}
		public int SyncInflate()
		{
			if (Inflater == null)
			{
				return -2;
			}
			return Inflater.kq(this);
		}
		public int SetInflateDictionary(byte[] dictionary, int length)
		{
			if (Inflater == null)
			{
				return -2;
			}
			return Inflater.ko(this, dictionary, length);
		}
		/// <summary>
		/// Passes 15 as bits, the same value as MaxWindowBits.
		/// </summary>
		public int InitDeflateLevel(int level)
		{
			return InitDeflate(level, 15);
		}
		public int InitDeflate(int level, int bits)
		{
			DeflateWork = new DeflateState();
			return DeflateWork.sj(this, level, bits);
		}
		public int Deflate(int flush)
		{
			if (DeflateWork == null)
			{
				return -2;
			}
			return DeflateWork.sn(this, flush);
		}
		public int EndDeflate()
		{
			if (DeflateWork == null)
			{
				return -2;
			}
			int result = DeflateWork.sr();
			DeflateWork = null;
			return result;
		}
		public int SetDeflateParams(int level, int strategy)
		{
			if (DeflateWork == null)
			{
				return -2;
			}
			return DeflateWork.sk(this, level, strategy);
		}
		public int SetDeflateDictionary(byte[] dictionary, int length)
		{
			if (DeflateWork == null)
			{
				return -2;
			}
			return DeflateWork.sk(this, dictionary, length);
		}
		#endregion

		#region internal functions
		/// <summary>
		/// Copies bytes of DeflateWork.qn, starting at index DeflateWork.x, into NextOut, capped at
		/// AvailableOut. For example, DeflateWork.X of 300 with AvailableOut 100 copies 100 bytes,
		/// leaves X at 200 and advances x by 100; x returns to 0 only once X reaches zero.
		/// </summary>
		internal void FlushPending()
		{
			int length = DeflateWork.X;
			if (length > AvailableOut)
			{
				length = AvailableOut;
			}
			if (length == 0)
			{
				return;
			}
			System.Array.Copy(DeflateWork.qn, DeflateWork.x, NextOut, NextOutIndex, length);
			NextOutIndex += length;
			DeflateWork.x += length;
			TotalOut += length;
			AvailableOut -= length;
			DeflateWork.X -= length;
			if (DeflateWork.X == 0)
			{
				DeflateWork.x = 0;
			}
		}
		/// <summary>
		/// Moves at most size bytes of NextIn into buffer. With AvailableIn 100 and size 40 it
		/// copies 40 and leaves 60, and a zero result means nothing was taken. Checksum covers the
		/// copied bytes only while DeflateWork.y is 0, and it is computed before NextInIndex
		/// advances.
		/// </summary>
		internal int CopyInput(byte[] buffer, int start, int size)
		{
			int length = AvailableIn;
			if (length > size)
			{
				length = size;
			}
			if (length == 0)
			{
				return 0;
			}
			AvailableIn -= length;
			if (DeflateWork.y == 0)
			{
				Checksum = Checksummer.df(Checksum, NextIn, NextInIndex, length);
			}
			System.Array.Copy(NextIn, NextInIndex, buffer, start, length);
			NextInIndex += length;
			TotalIn += length;
			return length;
		}
		#endregion
		/// <summary>
		/// Drops the input, output, message and checksum references, so Checksummer is null
		/// afterwards.
		/// </summary>
		public void ReleaseBuffers()
		{
			NextIn = null;
			NextOut = null;
			Message = null;
			Checksummer = null;
		}
	}
}
