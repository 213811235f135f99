using System;
using System.IO;
using System.IO.Compression;

namespace LicenseValidation
{
	/// <summary>
	/// Deflate side of the zlib-style engine that ZlibStream drives. The compression itself is done
	/// by the framework's DeflateStream; this class keeps zlib's pending output (qn, x, X) and, for the
	/// zlib format (y == 0), adds the two-byte header and the Adler-32 trailer.
	/// </summary>
	internal sealed class DeflateState
	{
		/// <summary>
		/// Count of pending output bytes.
		/// </summary>
		internal int X;

		/// <summary>
		/// Pending output buffer.
		/// </summary>
		internal byte[] qn = new byte[0];

		/// <summary>
		/// Offset of the next pending byte in qn.
		/// </summary>
		internal int x;

		/// <summary>
		/// 0 for the zlib format (header, Adler-32 over the input), otherwise raw deflate.
		/// </summary>
		internal int y;

		private MemoryStream compressed;
		private DeflateStream deflater;
		private bool finished;

		/// <summary>
		/// deflateInit2: negative window bits give raw deflate, as in zlib. Levels 1 to 5 are
		/// compressed fast, 6 to 9 as small as possible, 0 is stored.
		/// </summary>
		internal int sj(ZlibStream z, int level, int bits)
		{
			y = (bits < 0) ? 1 : 0;
			z.Checksum = z.Checksummer.df(0L, null, 0, 0);
			compressed = new MemoryStream();
			deflater = NewDeflater(level);
			if (y == 0)
			{
				Pend(new byte[] { 0x78, 0x9C }, 2);
			}
			return 0;
		}

		/// <summary>
		/// deflate: takes all input offered and hands out as much compressed output as fits. With
		/// Finish (4) the stream is closed; StreamEnd (1) comes once all output is handed out.
		/// </summary>
		internal int sn(ZlibStream z, int flush)
		{
			if (finished && z.AvailableIn > 0)
			{
				return -2;
			}
			if (!finished)
			{
				byte[] input = new byte[z.AvailableIn];
				int count = z.CopyInput(input, 0, input.Length);
				deflater.Write(input, 0, count);
				if (flush == 4)
				{
					deflater.Close();
				}
				Pend(compressed.GetBuffer(), (int)compressed.Length);
				compressed.SetLength(0);
				if (flush == 4)
				{
					finished = true;
					if (y == 0)
					{
						long adler = z.Checksum;
						Pend(new byte[] { (byte)(adler >> 24), (byte)(adler >> 16), (byte)(adler >> 8), (byte)adler }, 4);
					}
				}
			}

			z.FlushPending();
			return (finished && X == 0) ? 1 : 0;
		}

		/// <summary>
		/// deflateEnd: DataError (-3) when the stream was not finished or output is left.
		/// </summary>
		internal int sr()
		{
			if (!finished)
			{
				deflater.Close();
			}
			return (finished && X == 0) ? 0 : -3;
		}

		/// <summary>
		/// deflateParams: the level can only change before the first input, because DeflateStream
		/// keeps its level. The strategy is left to DeflateStream.
		/// </summary>
		internal int sk(ZlibStream z, int level, int strategy)
		{
			if (z.TotalIn == 0 && !finished)
			{
				deflater.Close();
				compressed.SetLength(0);
				deflater = NewDeflater(level);
			}
			return 0;
		}

		/// <summary>
		/// deflateSetDictionary: DeflateStream has no preset dictionary, so this is a StreamError (-2).
		/// </summary>
		internal int sk(ZlibStream z, byte[] dictionary, int length)
		{
			return -2;
		}

		private DeflateStream NewDeflater(int level)
		{
			CompressionLevel compressionLevel = (level == 0) ? CompressionLevel.NoCompression
				: ((level < 6) ? CompressionLevel.Fastest : CompressionLevel.Optimal);
			return new DeflateStream(compressed, compressionLevel, true);
		}

		private void Pend(byte[] buffer, int count)
		{
			if (count == 0)
			{
				return;
			}
			byte[] pending = new byte[X + count];
			Array.Copy(qn, x, pending, 0, X);
			Array.Copy(buffer, 0, pending, X, count);
			qn = pending;
			x = 0;
			X += count;
		}
	}
}
