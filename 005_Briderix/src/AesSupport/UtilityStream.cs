using System;
using System.IO;

namespace AesSupport
{
	/// <summary>
	/// Pass-through stream that computes the ZIP CRC-32 (polynomial 0xEDB88320) of all bytes written
	/// to or read from the inner stream.
	/// </summary>
	internal class UtilityStream : Stream
	{
		internal static readonly uint[] CrcTable = MakeCrcTable();

		private Stream innerStream;
		private bool leaveOpen;
		private uint crc;

		/// <summary>
		/// crc is the CRC to continue from, 0 for a new one. With leaveOpen the inner stream stays
		/// open when this stream is closed.
		/// </summary>
		internal UtilityStream(Stream inner, bool leaveOpen, long crc)
		{
			innerStream = inner;
			this.leaveOpen = leaveOpen;
			this.crc = ~(uint)crc;
		}

		internal long Crc
		{
			get { return ~crc; }
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			Update(buffer, offset, count);
			innerStream.Write(buffer, offset, count);
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			int read = innerStream.Read(buffer, offset, count);
			Update(buffer, offset, read);
			return read;
		}

		public override void Close()
		{
			if (!leaveOpen)
			{
				innerStream.Close();
			}
			base.Close();
		}

		public override void Flush()
		{
			innerStream.Flush();
		}

		public override bool CanRead
		{
			get { return innerStream.CanRead; }
		}

		public override bool CanWrite
		{
			get { return innerStream.CanWrite; }
		}

		public override bool CanSeek
		{
			get { return false; }
		}

		public override long Length
		{
			get { throw new NotSupportedException(); }
		}

		public override long Position
		{
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		private void Update(byte[] buffer, int offset, int count)
		{
			for (int i = offset; i < offset + count; i++)
			{
				crc = CrcTable[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
			}
		}

		private static uint[] MakeCrcTable()
		{
			uint[] table = new uint[256];
			for (uint n = 0; n < 256; n++)
			{
				uint c = n;
				for (int k = 0; k < 8; k++)
				{
					c = ((c & 1) != 0) ? (0xEDB88320 ^ (c >> 1)) : (c >> 1);
				}
				table[n] = c;
			}
			return table;
		}
	}
}
