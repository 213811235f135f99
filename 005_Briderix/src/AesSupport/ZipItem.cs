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
		internal string name = "";

		/// <summary>
		/// Folder inside the archive, with a trailing '/', or "".
		/// </summary>
		internal string path = "";

		/// <summary>
		/// CRC-32 of the uncompressed data.
		/// </summary>
		internal long crc32;

		/// <summary>
		/// Writes the Info-ZIP Unicode path extra field (0x7075) beside the encoded name.
		/// </summary>
		internal bool writeUnicodePath;

		/// <summary>
		/// Writes the Zip64 fields even when the sizes and offsets fit in 32 bits.
		/// </summary>
		internal bool forceZip64;

		public string Name
		{
			get { return name; }
		}

		public string Path
		{
			get { return path; }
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
