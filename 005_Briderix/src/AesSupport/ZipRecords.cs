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
		internal int fh;   // number of this disk
		internal int fi;   // disk where the central directory starts
		internal long fj;  // central directory entries on this disk
		internal long fk;  // central directory entries in total
		internal long fl;  // size of the central directory
		internal long fm;  // offset of the central directory, -1 while not known
	}

	/// <summary>
	/// Central directory file header (signature 0x02014B50).
	/// </summary>
	internal class CentralDirFileEntry
	{
		internal int ee;   // version made by
		internal int ef;   // version needed to extract
		internal int eg;   // general purpose flags
		internal int eh;   // compression method
		internal int ei;   // DOS time
		internal int ej;   // DOS date
		internal long ek;  // CRC-32
		internal long el;  // compressed size
		internal long em;  // uncompressed size
		internal int en;   // name length
		internal int eo;   // extra field length
		internal int ep;   // comment length
		internal int eq;   // disk where the item starts
		internal int a;    // internal attributes
		internal int A;    // external attributes
		internal long er;  // offset of the local header
		internal string es;  // name
		internal byte[] et;  // extra field
		internal string eu;  // comment
	}

	/// <summary>
	/// Local file header (signature 0x04034B50).
	/// </summary>
	internal class LocalFileHeader
	{
		internal int ev;   // version needed to extract
		internal int ew;   // general purpose flags
		internal int ex;   // compression method
		internal int ey;   // DOS time
		internal int ez;   // DOS date
		internal long fa;  // CRC-32
		internal long fb;  // compressed size
		internal long fc;  // uncompressed size
		internal int fd;   // name length
		internal int fe;   // extra field length
		internal string ff;  // name
		internal byte[] fg;  // extra field
	}

	/// <summary>
	/// WinZip AES extra field (0x9901).
	/// </summary>
	internal class AesInfo
	{
		internal int fn;   // header ID 0x9901
		internal int fo;   // data size, always 7
		internal int fp;   // vendor version, 1 = AE-1, 2 = AE-2 (no CRC)
		internal byte[] fq = new byte[2];  // vendor ID "AE"
		internal int fr;   // strength, 1/2/3 = 128/192/256 bit
		internal int fs;   // compression method of the data
	}

	internal static class AesConstants
	{
		internal static byte[] ed = { 0x41, 0x45 };
	}
}
