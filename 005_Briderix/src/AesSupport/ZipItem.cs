using System;
using System.IO;

namespace AesSupport
{
	/// <summary>
	/// Common part of the headers read from or written to an archive: name and folder, sizes, CRC,
	/// time and attributes. ZipHeader and GzipHeader build and load the real records.
	/// </summary>
	internal abstract class ZipItem
	{
		/// <summary>
		/// File name without folder.
		/// </summary>
		internal string gc = "";

		/// <summary>
		/// Folder inside the archive, with a trailing '/', or "".
		/// </summary>
		internal string gd = "";

		/// <summary>
		/// CRC-32 of the uncompressed data.
		/// </summary>
		internal long gi;

		/// <summary>
		/// Writes the Info-ZIP Unicode path extra field (0x7075) beside the encoded name.
		/// </summary>
		internal bool ga;

		/// <summary>
		/// Writes the Zip64 fields even when the sizes and offsets fit in 32 bits.
		/// </summary>
		internal bool gb;

		public string Name
		{
			get { return gc; }
		}

		public string Path
		{
			get { return gd; }
		}

		public long Size { get; set; }

		public long CompressedSize { get; set; }

		public DateTime LastModified { get; set; }

		public FileAttributes FileAttribute { get; set; }

		public virtual void Build(Stream headerStream)
		{
		}

		public virtual bool Load(Stream srcStream)
		{
			return false;
		}
	}
}
