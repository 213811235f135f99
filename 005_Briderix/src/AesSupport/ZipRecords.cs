namespace AesSupport
{
	internal enum HeaderType
	{
		Local,
		CentralDirEntry,
		CentralDirEndRecord,
		Zip64CentralDirEndRecord,
		Zip64CentralDirLocator
	}

	/// <summary>
	/// End of central directory record (signature 0x06054B50).
	/// </summary>
	internal class CentralDirEndRecord
	{
		internal int diskNumber;   // number of this disk
		internal int centralDirStartDisk;   // disk where the central directory starts
		internal long entriesOnDisk;  // central directory entries on this disk
		internal long totalEntries;  // central directory entries in total
		internal long centralDirSize;  // size of the central directory
		internal long centralDirOffset;  // offset of the central directory, -1 while not known
	}

	/// <summary>
	/// Central directory file header (signature 0x02014B50).
	/// </summary>
	internal class CentralDirFileEntry
	{
		internal int versionMadeBy;   // version made by
		internal int versionNeeded;   // version needed to extract
		internal int flags;   // general purpose flags
		internal int compressionMethod;   // compression method
		internal int dosTime;   // DOS time
		internal int dosDate;   // DOS date
		internal long crc32;  // CRC-32
		internal long compressedSize;  // compressed size
		internal long uncompressedSize;  // uncompressed size
		internal int nameLength;   // name length
		internal int extraLength;   // extra field length
		internal int commentLength;   // comment length
		internal int diskNumberStart;   // disk where the item starts
		internal int internalAttributes;    // internal attributes
		internal int externalAttributes;    // external attributes
		internal long localHeaderOffset;  // offset of the local header
		internal string name;  // name
		internal byte[] extraField;  // extra field
		internal string comment;  // comment
	}

	/// <summary>
	/// Local file header (signature 0x04034B50).
	/// </summary>
	internal class LocalFileHeader
	{
		internal int versionNeeded;   // version needed to extract
		internal int flags;   // general purpose flags
		internal int compressionMethod;   // compression method
		internal int dosTime;   // DOS time
		internal int dosDate;   // DOS date
		internal long crc32;  // CRC-32
		internal long compressedSize;  // compressed size
		internal long uncompressedSize;  // uncompressed size
		internal int nameLength;   // name length
		internal int extraLength;   // extra field length
		internal string name;  // name
		internal byte[] extraField;  // extra field
	}

	/// <summary>
	/// WinZip AES extra field (0x9901).
	/// </summary>
	internal class AesInfo
	{
		internal int headerId;   // header ID 0x9901
		internal int dataSize;   // data size, always 7
		internal int vendorVersion;   // vendor version, 1 = AE-1, 2 = AE-2 (no CRC)
		internal byte[] vendorId = new byte[2];  // vendor ID "AE"
		internal int strength;   // strength, 1/2/3 = 128/192/256 bit
		internal int compressionMethod;   // compression method of the data
	}

	internal static class AesConstants
	{
		internal static byte[] VendorId = { 0x41, 0x45 };
	}
}
