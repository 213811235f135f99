using System;
using System.IO;
using System.IO.Compression;

namespace LicenseValidation
{
	/// <summary>
	/// Inflate side of the zlib-style engine that ZlibStream drives. The decompression is done by the
	/// framework's DeflateStream, which reads the input queued here; it hands out what it can and
	/// continues when more input is queued.
	/// </summary>
	internal sealed class InflateCodec
	{
		private MemoryStream input;
		private DeflateStream inflater;

		/// <summary>
		/// Bytes of the zlib header still to drop before the deflate data.
		/// </summary>
		private int headerLeft;

		/// <summary>
		/// inflateInit2: negative window bits give raw deflate, otherwise the zlib header is skipped.
		/// </summary>
		internal int ko(ZlibStream z, int windowBits)
		{
			headerLeft = (windowBits < 0) ? 0 : 2;
			input = new MemoryStream();
			inflater = new DeflateStream(input, CompressionMode.Decompress, true);
			return 0;
		}

		/// <summary>
		/// inflate: queues all input offered and fills the output as far as possible. With Finish (4)
		/// no more input follows, so output that does not fill the buffer ends the stream
		/// (StreamEnd, 1). DataError (-3) for data that is not deflate, BufferError (-5) when there
		/// was nothing to do.
		/// </summary>
		internal int kp(ZlibStream z, int flush)
		{
			int count = z.AvailableIn;
			int skip = Math.Min(headerLeft, count);
			headerLeft -= skip;
			long position = input.Position;
			if (position == input.Length)
			{
				input.SetLength(0);
				position = 0;
			}
			input.Position = input.Length;
			input.Write(z.NextIn, z.NextInIndex + skip, count - skip);
			input.Position = position;
			z.NextInIndex += count;
			z.AvailableIn = 0;
			z.TotalIn += count;

			int produced = 0;
			try
			{
				int read;
				while (produced < z.AvailableOut
					&& (read = inflater.Read(z.NextOut, z.NextOutIndex + produced, z.AvailableOut - produced)) > 0)
				{
					produced += read;
				}
			}
			catch (InvalidDataException e)
			{
				z.Message = e.Message;
				return -3;
			}
			catch (IOException e)
			{
				z.Message = e.Message;
				return -3;
			}
			z.NextOutIndex += produced;
			z.AvailableOut -= produced;
			z.TotalOut += produced;

			if (flush == 4 && z.AvailableOut > 0)
			{
				return 1;
			}
			return (produced > 0 || count > 0) ? 0 : -5;
		}

		/// <summary>
		/// inflateEnd.
		/// </summary>
		internal int kp(ZlibStream z)
		{
			inflater.Close();
			return 0;
		}

		/// <summary>
		/// inflateSync: all input is always taken, so there is no sync point to search; StreamError (-2).
		/// </summary>
		internal int kq(ZlibStream z)
		{
			return -2;
		}

		/// <summary>
		/// inflateSetDictionary: DeflateStream has no preset dictionary, so this is a StreamError (-2).
		/// </summary>
		internal int ko(ZlibStream z, byte[] dictionary, int length)
		{
			return -2;
		}
	}
}
