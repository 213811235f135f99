/*
 * Reads and writes the binary headers of a ZIP archive: the local file header, the central
 * directory entry and the end-of-central-directory record, with Zip64, AES extra-field and UTF-8
 * name support. Setting HeaderType chooses which record the instance stands for and creates the
 * matching record object, so it must be set before Build, Load or HeaderSize. Build sizes one
 * buffer from HeaderSize, fills it field by field through ByteHelpers and writes it in a single
 * call. Load parses the same layouts back into the record objects and copies sizes, CRC, date,
 * name and attributes into the inherited item properties. Loading a local header reads the already
 * loaded central entry when a data descriptor follows the data.
 */
using System;
using System.IO;
using System.Text;
using Briderix.CalriTo.Zip;

namespace AesSupport
{
	/// <summary>
	/// One instance is reused across record types. The per-type record objects persist when
	/// HeaderType changes. The inherited item values (Name, Path, Size, CompressedSize, crc32,
	/// LastModified, FileAttribute) are what Build writes and what Load fills.
	/// </summary>
	internal class ZipHeader : ZipItem
	{
		/// <summary>
		/// Compared for equality, not as a flag set, to mark a volume-label entry. Build writes
		/// zero time and date and DOS attributes 40 for it, which is what Load later uses to
		/// recognize one.
		/// </summary>
		private const FileAttributes VolumeLabelAttributes = (FileAttributes)40;

		/// <summary>
		/// Decodes names and comments when an entry's 0x800 flag is clear. It also encodes the
		/// archive comment and the name whose CRC goes into Unicode path fields.
		/// </summary>
		protected Encoding TextEncoding;

		/// <summary>
		/// Selects the record that Build, Load and HeaderSize work on. Set it through HeaderType so
		/// the matching record object exists.
		/// </summary>
		protected HeaderType CurrentHeaderType;

		/// <summary>
		/// Per-entry comment written last in a central directory entry. Loading a central entry
		/// stores the read comment in CentralEntry.comment, not here.
		/// </summary>
		protected string Comment;

		/// <summary>
		/// Archive comment written at the end of the end record. Build reads its Length directly,
		/// so it must not be null there, although HeaderSize tolerates null.
		/// </summary>
		protected string ArchiveCommentText;

		/// <summary>
		/// Starts at -1 from the constructor; loading a central entry sets it to the entry's
		/// starting disk number.
		/// </summary>
		protected int VolumeIndex;

		/// <summary>
		/// The AES branches test the range Aes128Bit to Aes256Bit, so those enum members must stay
		/// contiguous and in that order.
		/// </summary>
		protected Encryption EncryptionMode;

		protected CentralDirEndRecord EndRecord;

		protected CentralDirFileEntry CentralEntry;

		protected LocalFileHeader LocalHeader;

		/// <summary>
		/// Created by the Encryption setter, or by Load when an AES extra field appears. Build
		/// dereferences it for any AES mode.
		/// </summary>
		protected AesInfo AesData;

		/// <summary>
		/// Set only by Load when a central entry looks like a volume label; otherwise it stays
		/// empty from the constructor.
		/// </summary>
		private string volumeLabel;

		public HeaderType HeaderType
		{
			get
			{
				return CurrentHeaderType;
			}
			set
			{
				CurrentHeaderType = value;
				// Creates the record object for the new type only when it is missing, so switching
				// types keeps data already loaded. The two Zip64 types have no object of their
				// own, and Local breaks out of the switch to create LocalHeader.
				switch (CurrentHeaderType)
				{
				default:
					return;
				case HeaderType.CentralDirEndRecord:
					if (EndRecord == null)
					{
						EndRecord = new CentralDirEndRecord();
					}
					return;
				case HeaderType.CentralDirEntry:
					if (CentralEntry == null)
					{
						CentralEntry = new CentralDirFileEntry();
					}
					return;
				case HeaderType.Zip64CentralDirEndRecord:
				case HeaderType.Zip64CentralDirLocator:
					return;
				case HeaderType.Local:
					break;
				}
				if (LocalHeader == null)
				{
					LocalHeader = new LocalFileHeader();
				}
			}
		}

		/// <summary>
		/// Byte count that Build allocates and writes for the current type, so each term here must
		/// match what Build emits. Name, Path and comment lengths are counted in characters. Types
		/// that Build does not write give 0.
		/// </summary>
		internal int HeaderSize
		{
			get
			{
				int extraLength = 0;
				switch (CurrentHeaderType)
				{
				case HeaderType.CentralDirEndRecord:
					if (ArchiveCommentText != null)
					{
						extraLength = ArchiveCommentText.Length;
					}
					// The end record is 22 fixed bytes plus the comment. When Zip64 is needed, 76
					// more bytes hold the Zip64 end record (56) and its locator (20), which Build
					// writes in front. Example: a 5-character comment with forceZip64 gives 22 + 5
					// + 76 = 103.
					if (CDEndRecord.centralDirOffset > uint.MaxValue || CDEndRecord.totalEntries >= 65536 || forceZip64)
					{
						extraLength += 76;
					}
					return 22 + extraLength;
				case HeaderType.CentralDirEntry:
				{
					if (Name != null)
					{
						extraLength = Name.Length;
					}
					if (Path != null)
					{
						extraLength += Path.Length;
					}
					if (Comment != null)
					{
						extraLength += Comment.Length;
					}
					// Each AES entry carries an 11-byte extra field: 4 bytes of id and size plus
					// the 7 data bytes that WriteAesExtraField writes.
					if (EncryptionMode >= Encryption.Aes128Bit && EncryptionMode <= Encryption.Aes256Bit)
					{
						extraLength += 11;
					}
					// The Unicode path field takes a 4-byte id and size, a 1-byte version and a
					// 4-byte CRC, then the UTF-8 name.
					if (writeUnicodePath)
					{
						int utf8Length = Encoding.UTF8.GetByteCount(Name + Path);
						extraLength += 9 + utf8Length;
					}
					// The Zip64 extra field takes 8 bytes per oversized value plus a 4-byte id and
					// size, and forceZip64 reserves all three values. Example: only
					// localHeaderOffset above uint.MaxValue gives 8 + 4 = 12 extra bytes.
					int zip64Length = 0;
					if (CentralEntry.uncompressedSize > uint.MaxValue)
					{
						zip64Length += 8;
					}
					if (CentralEntry.compressedSize > uint.MaxValue)
					{
						zip64Length += 8;
					}
					if (CentralEntry.localHeaderOffset > uint.MaxValue)
					{
						zip64Length += 8;
					}
					if (forceZip64)
					{
						zip64Length = 24;
					}
					if (zip64Length > 0)
					{
						extraLength += zip64Length + 4;
					}
					// Example: Path "docs/", Name "a.txt", no comment, AES-256, and neither a
					// Unicode path nor Zip64 gives 46 + 10 + 11 = 67.
					return 46 + extraLength;
				}
				case HeaderType.Local:
				{
					if (Name != null)
					{
						extraLength = Name.Length;
					}
					if (Path != null)
					{
						extraLength += Path.Length;
					}
					if (EncryptionMode >= Encryption.Aes128Bit && EncryptionMode <= Encryption.Aes256Bit)
					{
						extraLength += 11;
					}
					if (writeUnicodePath)
					{
						int utf8Length = Encoding.UTF8.GetByteCount(Name + Path);
						extraLength += 9 + utf8Length;
					}
					// The local Zip64 field holds both sizes at once: 4 header bytes plus two
					// 8-byte values, 20 in all, matching Build's local branch.
					if (Size > uint.MaxValue || CompressedSize > uint.MaxValue || forceZip64)
					{
						extraLength += 20;
					}
					// Example: Name "a", empty Path, forceZip64 and no AES give 1 + 20 + 30 = 51.
					return extraLength + 30;
				}
				default:
					return 0;
				}
			}
		}

		public string ItemComment
		{
			get
			{
				return Comment;
			}
			set
			{
				Comment = value;
			}
		}

		internal string ArchiveComment
		{
			get
			{
				return ArchiveCommentText;
			}
			set
			{
				ArchiveCommentText = value;
			}
		}

		public int VolumeNumber
		{
			get
			{
				return VolumeIndex;
			}
			set
			{
				VolumeIndex = value;
			}
		}

		internal Encryption Encryption
		{
			get
			{
				return EncryptionMode;
			}
			set
			{
				EncryptionMode = value;
				// Creates AesData for AES modes so that Build can set strength and method on it.
				// Switching back to another mode keeps the existing object.
				if (AesData == null && EncryptionMode >= Encryption.Aes128Bit && EncryptionMode <= Encryption.Aes256Bit)
				{
					AesData = new AesInfo();
				}
			}
		}

		/// <summary>
		/// Build, Load and IsSpannedArchive read end-record values through EndRecord. Assigning a
		/// record here replaces the one the HeaderType setter created.
		/// </summary>
		internal CentralDirEndRecord CDEndRecord
		{
			get
			{
				return EndRecord;
			}
			set
			{
				EndRecord = value;
			}
		}

		internal CentralDirFileEntry CurrCDEntry
		{
			get
			{
				return CentralEntry;
			}
			set
			{
				CentralEntry = value;
			}
		}

		internal LocalFileHeader CurrLocalHeader
		{
			get
			{
				return LocalHeader;
			}
			set
			{
				LocalHeader = value;
			}
		}

		internal AesInfo AESInfo
		{
			get
			{
				return AesData;
			}
			set
			{
				AesData = value;
			}
		}

		internal string VolumeLabel
		{
			get
			{
				return volumeLabel;
			}
			set
			{
				volumeLabel = value;
			}
		}

		/// <summary>
		/// Starts with no record objects, so HeaderType must be set before any Build, Load or
		/// HeaderSize call. Comments and the volume label start empty rather than null.
		/// </summary>
		internal ZipHeader(Encoding encoding)
		{
			LocalHeader = null;
			CentralEntry = null;
			EndRecord = null;
			Comment = "";
			ArchiveCommentText = "";
			crc32 = 0L;
			VolumeIndex = -1;
			EncryptionMode = Encryption.None;
			volumeLabel = "";
			AesData = null;
			TextEncoding = encoding;
		}

		/// <summary>
		/// Writes the record chosen by CurrentHeaderType as one buffer of exactly HeaderSize bytes;
		/// the other types write nothing. zip64 records whether any 32-bit field was replaced by
		/// the uint.MaxValue marker.
		/// </summary>
		public override void Build(Stream headerStream)
		{
			bool zip64 = false;
			switch (CurrentHeaderType)
			{
			default:
				return;
			case HeaderType.CentralDirEndRecord:
			{
				int size = HeaderSize;
				byte[] buffer = new byte[size];
				int offset = 0;
				// The Zip64 end record and locator go first. The record-size field holds 44, the
				// length of the 56-byte record after its 12 bytes of signature and size. The
				// locator points at centralDirOffset + centralDirSize, which is where this record
				// starts when it directly follows the central directory.
				if (CDEndRecord.centralDirOffset > uint.MaxValue || CDEndRecord.totalEntries >= 65536 || forceZip64)
				{
					zip64 = true;
					ByteHelpers.WriteUInt32(buffer, ref offset, 101075792L);
					ByteHelpers.WriteInt64(buffer, ref offset, 44L);
					ByteHelpers.WriteUInt16(buffer, ref offset, 10);
					ByteHelpers.WriteUInt16(buffer, ref offset, 10);
					ByteHelpers.WriteUInt32(buffer, ref offset, CDEndRecord.diskNumber);
					ByteHelpers.WriteUInt32(buffer, ref offset, CDEndRecord.centralDirStartDisk);
					ByteHelpers.WriteInt64(buffer, ref offset, CDEndRecord.entriesOnDisk);
					ByteHelpers.WriteInt64(buffer, ref offset, CDEndRecord.totalEntries);
					ByteHelpers.WriteInt64(buffer, ref offset, CDEndRecord.centralDirSize);
					ByteHelpers.WriteInt64(buffer, ref offset, CDEndRecord.centralDirOffset);
					ByteHelpers.WriteUInt32(buffer, ref offset, 117853008L);
					ByteHelpers.WriteUInt32(buffer, ref offset, CDEndRecord.centralDirStartDisk);
					ByteHelpers.WriteInt64(buffer, ref offset, CDEndRecord.centralDirOffset + CDEndRecord.centralDirSize);
					ByteHelpers.WriteUInt32(buffer, ref offset, CDEndRecord.diskNumber);
				}
				// The classic 22-byte record follows. The counts are cast to int and written as
				// 16-bit values.
				ByteHelpers.WriteUInt32(buffer, ref offset, 101010256L);
				ByteHelpers.WriteUInt16(buffer, ref offset, CDEndRecord.diskNumber);
				ByteHelpers.WriteUInt16(buffer, ref offset, CDEndRecord.centralDirStartDisk);
				ByteHelpers.WriteUInt16(buffer, ref offset, (int)CDEndRecord.entriesOnDisk);
				ByteHelpers.WriteUInt16(buffer, ref offset, (int)CDEndRecord.totalEntries);
				ByteHelpers.WriteUInt32(buffer, ref offset, CDEndRecord.centralDirSize);
				// With Zip64 the 32-bit offset is written as uint.MaxValue. Load takes exactly
				// that value as its cue to read the locator 20 bytes before the record.
				if (zip64)
				{
					ByteHelpers.WriteUInt32(buffer, ref offset, 4294967295L);
				}
				else
				{
					ByteHelpers.WriteUInt32(buffer, ref offset, CDEndRecord.centralDirOffset);
				}
				// The character count drives both the length field and the write, matching what
				// HeaderSize added.
				int commentLength = ArchiveCommentText.Length;
				ByteHelpers.WriteUInt16(buffer, ref offset, commentLength);
				if (commentLength > 0)
				{
					ByteHelpers.WriteString(buffer, ref offset, ArchiveCommentText, commentLength, TextEncoding);
				}
				headerStream.Write(buffer, 0, size);
				return;
			}
			case HeaderType.CentralDirEntry:
			{
				// AES strength code is 1 for 128-bit, 2 for 192-bit and 3 otherwise.
				// WriteAesExtraField writes it, and Load maps it back to a mode.
				bool isAes = EncryptionMode >= Encryption.Aes128Bit && EncryptionMode <= Encryption.Aes256Bit;
				if (isAes)
				{
					AesData.strength = ((EncryptionMode == Encryption.Aes128Bit) ? 1 : ((EncryptionMode == Encryption.Aes192Bit) ? 2 : 3));
				}
				int size = HeaderSize;
				byte[] buffer = new byte[size];
				int versionNeeded = 10;
				int versionMadeBy = 10;
				int offset = 0;
				ByteHelpers.WriteUInt32(buffer, ref offset, 33639248L);
				ByteHelpers.WriteUInt16(buffer, ref offset, versionMadeBy);
				ByteHelpers.WriteUInt16(buffer, ref offset, versionNeeded);
				// Flags start at 4 and drop to 0 for empty entries. Any encryption adds 1, setting
				// the bit that Load tests for standard encryption. Example: an encrypted non-empty
				// entry writes 5, and an encrypted empty entry writes 1.
				int flags = 4;
				if (CentralEntry.uncompressedSize == 0L)
				{
					flags = 0;
				}
				if (EncryptionMode != Encryption.None)
				{
					flags++;
				}
				ByteHelpers.WriteUInt16(buffer, ref offset, flags);
				// Empty entries are written with method 0. For AES, the real method moves into the
				// AES extra field and the header gets 99.
				int method = CentralEntry.compressionMethod;
				if (CentralEntry.uncompressedSize == 0L)
				{
					method = 0;
				}
				if (isAes)
				{
					AesData.compressionMethod = method;
					method = 99;
				}
				ByteHelpers.WriteUInt16(buffer, ref offset, method);
				int time = 0;
				int date = 0;
				// Volume-label entries get zero time and date; Load relies on that to tell them
				// apart from files.
				if (FileAttribute == VolumeLabelAttributes)
				{
					time = 0;
					date = 0;
				}
				else
				{
					ByteHelpers.ToDosDateTime(LastModified, ref date, ref time);
				}
				ByteHelpers.WriteUInt16(buffer, ref offset, time);
				ByteHelpers.WriteUInt16(buffer, ref offset, date);
				long crc = CentralEntry.crc32;
				if (isAes)
				{
					crc = 0L;
				}
				ByteHelpers.WriteUInt32(buffer, ref offset, crc);
				// Each oversized size is replaced by the uint.MaxValue marker, and its real value
				// goes into the Zip64 extra field below.
				if (CentralEntry.compressedSize > uint.MaxValue || forceZip64)
				{
					ByteHelpers.WriteUInt32(buffer, ref offset, 4294967295L);
					zip64 = true;
				}
				else
				{
					ByteHelpers.WriteUInt32(buffer, ref offset, CentralEntry.compressedSize);
				}
				if (CentralEntry.uncompressedSize > uint.MaxValue || forceZip64)
				{
					ByteHelpers.WriteUInt32(buffer, ref offset, 4294967295L);
					zip64 = true;
				}
				else
				{
					ByteHelpers.WriteUInt32(buffer, ref offset, CentralEntry.uncompressedSize);
				}
				// The name-length field counts the characters of Path plus Name, the same count
				// HeaderSize used.
				int length = Name.Length + Path.Length;
				ByteHelpers.WriteUInt16(buffer, ref offset, length);
				int extraLength = 0;
				if (isAes)
				{
					extraLength = 11;
				}
				if (writeUnicodePath)
				{
					int utf8Length = Encoding.UTF8.GetByteCount(Name + Path);
					extraLength += 9 + utf8Length;
				}
				// This must come out the same as HeaderSize's Zip64 term for this type, because
				// the buffer was sized from it.
				int zip64Length = 0;
				if (CentralEntry.localHeaderOffset > uint.MaxValue || forceZip64)
				{
					zip64Length += 8;
				}
				if (CentralEntry.compressedSize > uint.MaxValue || forceZip64)
				{
					zip64Length += 8;
				}
				if (CentralEntry.uncompressedSize > uint.MaxValue || forceZip64)
				{
					zip64Length += 8;
				}
				if (zip64Length != 0)
				{
					extraLength += zip64Length + 4;
				}
				ByteHelpers.WriteUInt16(buffer, ref offset, extraLength);
				ByteHelpers.WriteUInt16(buffer, ref offset, (Comment != null) ? Comment.Length : 0);
				ByteHelpers.WriteUInt16(buffer, ref offset, CentralEntry.diskNumberStart);
				ByteHelpers.WriteUInt16(buffer, ref offset, 0);
				// External attributes follow. The first 16 bits are DOS attributes, and the next
				// 16 are a Unix mode that starts at 33024 and adds 36 when read-only or 182
				// otherwise. Example: a read-only, hidden, archived file gives DOS 1 + 2 + 32 = 35
				// and mode 33060.
				int dosAttributes = 0;
				int unixMode = 33024;
				if ((FileAttribute & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
				{
					dosAttributes++;
					unixMode += 36;
				}
				else
				{
					unixMode += 182;
				}
				if ((FileAttribute & FileAttributes.Hidden) == FileAttributes.Hidden)
				{
					dosAttributes += 2;
				}
				if ((FileAttribute & FileAttributes.System) == FileAttributes.System)
				{
					dosAttributes += 4;
				}
				if ((FileAttribute & FileAttributes.Archive) == FileAttributes.Archive)
				{
					dosAttributes += 32;
				}
				// The directory and volume-label checks come last and replace the sums instead of
				// adding to them, with the Unix mode cleared.
				if ((FileAttribute & FileAttributes.Directory) == FileAttributes.Directory)
				{
					dosAttributes = 16;
					unixMode = 0;
				}
				if (FileAttribute == VolumeLabelAttributes)
				{
					dosAttributes = 40;
					unixMode = 0;
				}
				ByteHelpers.WriteUInt16(buffer, ref offset, dosAttributes);
				ByteHelpers.WriteUInt16(buffer, ref offset, unixMode);
				if (CentralEntry.localHeaderOffset > uint.MaxValue || forceZip64)
				{
					ByteHelpers.WriteUInt32(buffer, ref offset, 4294967295L);
					zip64 = true;
				}
				else
				{
					ByteHelpers.WriteUInt32(buffer, ref offset, CentralEntry.localHeaderOffset);
				}
				// The name bytes go in Path-then-name order. The extra fields follow in the order
				// AES, Unicode path, Zip64, and the comment comes last. extraLength above counted
				// the same fields.
				ByteHelpers.WriteString(buffer, ref offset, Path + name, length, TextEncoding);
				if (isAes)
				{
					WriteAesExtraField(buffer, ref offset);
				}
				// Unicode path field: version 1, then the CRC of the name as encoded with
				// TextEncoding, then the UTF-8 name. Load takes the UTF-8 name only when this CRC
				// matches the stored name, so a field that no longer fits the name is ignored.
				if (writeUnicodePath)
				{
					byte[] utf8Name = Encoding.UTF8.GetBytes(Path + name);
					byte[] encodedName = new byte[length];
					int encodedLength = 0;
					ByteHelpers.WriteString(encodedName, ref encodedLength, Path + name, length, TextEncoding);
					ByteHelpers.WriteUInt16(buffer, ref offset, 28789);
					ByteHelpers.WriteUInt16(buffer, ref offset, utf8Name.Length + 5);
					buffer[offset] = 1;
					offset++;
					MemoryStream memoryStream = new MemoryStream();
					UtilityStream utilityStream = new UtilityStream(memoryStream, true, 0L);
					utilityStream.Write(encodedName, 0, encodedLength);
					// The CRC is read from the UtilityStream after the encoded name has passed
					// through it; the MemoryStream only serves as its target.
					ByteHelpers.WriteUInt32(buffer, ref offset, utilityStream.Crc);
					for (int i = 0; i < utf8Name.Length; i++)
					{
						buffer[offset + i] = utf8Name[i];
					}
					offset += utf8Name.Length;
				}
				// Zip64 values appear in the fixed order uncompressed size, compressed size, local
				// header offset, each only when its 32-bit slot holds the marker. Load reads them
				// in the same order.
				if (zip64)
				{
					ByteHelpers.WriteUInt16(buffer, ref offset, 1);
					ByteHelpers.WriteUInt16(buffer, ref offset, zip64Length);
					if (CentralEntry.uncompressedSize > uint.MaxValue || forceZip64)
					{
						ByteHelpers.WriteInt64(buffer, ref offset, CentralEntry.uncompressedSize);
					}
					if (CentralEntry.compressedSize > uint.MaxValue || forceZip64)
					{
						ByteHelpers.WriteInt64(buffer, ref offset, CentralEntry.compressedSize);
					}
					if (CentralEntry.localHeaderOffset > uint.MaxValue || forceZip64)
					{
						ByteHelpers.WriteInt64(buffer, ref offset, CentralEntry.localHeaderOffset);
					}
				}
				if (Comment != null && Comment.Length > 0)
				{
					ByteHelpers.WriteString(buffer, ref offset, Comment, Comment.Length, TextEncoding);
				}
				headerStream.Write(buffer, 0, size);
				return;
			}
			case HeaderType.Local:
			{
				// The local header mirrors the central entry but takes its sizes and CRC from the
				// item properties and its method from LocalHeader. It always converts LastModified
				// and has no volume-label case.
				bool isAes = EncryptionMode >= Encryption.Aes128Bit && EncryptionMode <= Encryption.Aes256Bit;
				if (isAes)
				{
					AesData.strength = ((EncryptionMode == Encryption.Aes128Bit) ? 1 : ((EncryptionMode == Encryption.Aes192Bit) ? 2 : 3));
				}
				int size = HeaderSize;
				byte[] buffer = new byte[size];
				int versionNeeded = 10;
				int offset = 0;
				ByteHelpers.WriteUInt32(buffer, ref offset, 67324752L);
				ByteHelpers.WriteUInt16(buffer, ref offset, versionNeeded);
				// Same flag rule as the central entry, but tested on Size.
				int flags = 4;
				if (Size == 0L)
				{
					flags = 0;
				}
				if (EncryptionMode != Encryption.None)
				{
					flags++;
				}
				ByteHelpers.WriteUInt16(buffer, ref offset, flags);
				int method = LocalHeader.compressionMethod;
				if (Size == 0L)
				{
					method = 0;
				}
				if (isAes)
				{
					AesData.compressionMethod = method;
					method = 99;
				}
				ByteHelpers.WriteUInt16(buffer, ref offset, method);
				int time = 0;
				int date = 0;
				ByteHelpers.ToDosDateTime(LastModified, ref date, ref time);
				ByteHelpers.WriteUInt16(buffer, ref offset, time);
				ByteHelpers.WriteUInt16(buffer, ref offset, date);
				long crc = crc32;
				if (isAes)
				{
					crc = 0L;
				}
				ByteHelpers.WriteUInt32(buffer, ref offset, crc);
				if (CompressedSize > uint.MaxValue || forceZip64)
				{
					ByteHelpers.WriteUInt32(buffer, ref offset, 4294967295L);
					zip64 = true;
				}
				else
				{
					ByteHelpers.WriteUInt32(buffer, ref offset, CompressedSize);
				}
				if (Size > uint.MaxValue || forceZip64)
				{
					ByteHelpers.WriteUInt32(buffer, ref offset, 4294967295L);
					zip64 = true;
				}
				else
				{
					ByteHelpers.WriteUInt32(buffer, ref offset, Size);
				}
				int length = Name.Length + Path.Length;
				ByteHelpers.WriteUInt16(buffer, ref offset, length);
				int extraLength = 0;
				if (isAes)
				{
					extraLength = 11;
				}
				if (writeUnicodePath)
				{
					int utf8Length = Encoding.UTF8.GetByteCount(Name + Path);
					extraLength += 9 + utf8Length;
				}
				// Once either size is oversized, the local Zip64 field always carries both sizes,
				// unlike the central entry's per-value layout.
				if (zip64)
				{
					extraLength += 20;
				}
				ByteHelpers.WriteUInt16(buffer, ref offset, extraLength);
				ByteHelpers.WriteString(buffer, ref offset, Path + name, length, TextEncoding);
				if (isAes)
				{
					WriteAesExtraField(buffer, ref offset);
				}
				if (writeUnicodePath)
				{
					byte[] utf8Name = Encoding.UTF8.GetBytes(Path + name);
					byte[] encodedName = new byte[length];
					int encodedLength = 0;
					ByteHelpers.WriteString(encodedName, ref encodedLength, Path + name, length, TextEncoding);
					ByteHelpers.WriteUInt16(buffer, ref offset, 28789);
					ByteHelpers.WriteUInt16(buffer, ref offset, utf8Name.Length + 5);
					buffer[offset] = 1;
					offset++;
					MemoryStream memoryStream = new MemoryStream();
					UtilityStream utilityStream = new UtilityStream(memoryStream, true, 0L);
					utilityStream.Write(encodedName, 0, encodedName.Length);
					ByteHelpers.WriteUInt32(buffer, ref offset, utilityStream.Crc);
					for (int i = 0; i < utf8Name.Length; i++)
					{
						buffer[offset + i] = utf8Name[i];
					}
					offset += utf8Name.Length;
				}
				// The 16-byte payload holds the uncompressed size first, then the compressed size.
				if (zip64)
				{
					ByteHelpers.WriteUInt16(buffer, ref offset, 1);
					ByteHelpers.WriteUInt16(buffer, ref offset, 16);
					ByteHelpers.WriteInt64(buffer, ref offset, Size);
					ByteHelpers.WriteInt64(buffer, ref offset, CompressedSize);
				}
				headerStream.Write(buffer, 0, size);
				return;
			}
			}
		}

		/// <summary>
		/// Writes the 11-byte AES extra field and stores the same values in AesData: id 39169, data
		/// size 7, vendor version 2, the two vendor id bytes from AesConstants.VendorId, the
		/// strength byte and the real compression method. Strength and method must already be set
		/// on AesData, as Build does just before.
		/// </summary>
		private void WriteAesExtraField(byte[] buffer, ref int offset)
		{
			AesData.headerId = 39169;
			AesData.dataSize = 7;
			AesData.vendorVersion = 2;
			Array.Copy(AesConstants.VendorId, 0, AesData.vendorId, 0, 2);
			ByteHelpers.WriteUInt16(buffer, ref offset, AesData.headerId);
			ByteHelpers.WriteUInt16(buffer, ref offset, AesData.dataSize);
			ByteHelpers.WriteUInt16(buffer, ref offset, AesData.vendorVersion);
			Array.Copy(AesData.vendorId, 0, buffer, offset, 2);
			offset += 2;
			buffer[offset++] = (byte)AesData.strength;
			ByteHelpers.WriteUInt16(buffer, ref offset, AesData.compressionMethod);
		}

		/// <summary>
		/// Parses the record chosen by CurrentHeaderType from srcStream at its current position.
		/// The end record is the exception: it is searched for from the end of the stream. Returns
		/// true when the record's signature was found, and fields are filled only then. Other types
		/// return false.
		/// </summary>
		public override bool Load(Stream srcStream)
		{
			bool found = false;
			switch (CurrentHeaderType)
			{
			case HeaderType.CentralDirEndRecord:
			{
				// At most the last 65536 bytes are read to search for the end record; shorter
				// streams are read whole.
				long streamLength = srcStream.Length;
				long readLength = 65558L;
				if (streamLength < 65536)
				{
					srcStream.Position = 0L;
					readLength = streamLength;
				}
				else
				{
					srcStream.Position = streamLength - 65536;
				}
				byte[] buffer = new byte[readLength];
				srcStream.Read(buffer, 0, (int)readLength);
				// Scans backward from readLength - 18 for the signature, so the match closest to
				// the end wins. Example: a 1000-byte archive is read whole and the scan starts at
				// index 982. Fewer than 18 bytes give a negative start and no match.
				int offset = FindSignature(buffer, (int)(readLength - 22 + 4), 101010256);
				if (offset != -1)
				{
					int recordStart = offset;
					found = true;
					offset += 4;
					EndRecord.diskNumber = ByteHelpers.ReadUInt16(buffer, ref offset);
					EndRecord.centralDirStartDisk = ByteHelpers.ReadUInt16(buffer, ref offset);
					EndRecord.entriesOnDisk = ByteHelpers.ReadUInt16(buffer, ref offset);
					EndRecord.totalEntries = ByteHelpers.ReadUInt16(buffer, ref offset);
					EndRecord.centralDirSize = ByteHelpers.ReadUInt32(buffer, ref offset);
					EndRecord.centralDirOffset = ByteHelpers.ReadUInt32(buffer, ref offset);
					int commentLength = ByteHelpers.ReadUInt16(buffer, ref offset);
					if (commentLength > 0)
					{
						ArchiveCommentText = ByteHelpers.ReadString(buffer, ref offset, commentLength, TextEncoding);
					}
					// uint.MaxValue in the offset, as Build writes for Zip64, means the real
					// values are in the Zip64 end record. The locator is read from the 20 bytes
					// just before this record, and its 8-byte value is the absolute position of
					// that Zip64 record.
					if (EndRecord.centralDirOffset == uint.MaxValue)
					{
						offset = recordStart - 20;
						int signature = ByteHelpers.ReadInt32(buffer, ref offset);
						if (signature != 117853008)
						{
							throw new Exception("Proper Zip64 Central Directory Locator signature not found where it was expected.");
						}
						signature = ByteHelpers.ReadInt32(buffer, ref offset);
						long value = ByteHelpers.ReadInt64(buffer, ref offset);
						int field = ByteHelpers.ReadInt32(buffer, ref offset);
						srcStream.Position = value;
						// At the Zip64 record, 12 bytes give the signature and the 8-byte size of
						// the rest. That size must be at least 44 and must fit in what remains of
						// the stream before a buffer of that size is read.
						offset = 0;
						srcStream.Read(buffer, offset, 12);
						field = ByteHelpers.ReadInt32(buffer, ref offset);
						if (field != 101075792)
						{
							throw new Exception("Proper Zip64 Central Directory End signature not found where it was expected.");
						}
						value = ByteHelpers.ReadInt64(buffer, ref offset);
						if (value < 44 || value > srcStream.Length - srcStream.Position)
						{
							throw new Exception("Zip64 Central Directory End record size is not valid.");
						}
						buffer = new byte[value];
						srcStream.Read(buffer, 0, (int)value);
						offset = 0;
						// The two version fields are skipped. The wider Zip64 fields then replace
						// the 16- and 32-bit values read above.
						field = ByteHelpers.ReadUInt16(buffer, ref offset);
						field = ByteHelpers.ReadUInt16(buffer, ref offset);
						EndRecord.diskNumber = ByteHelpers.ReadInt32(buffer, ref offset);
						EndRecord.centralDirStartDisk = ByteHelpers.ReadInt32(buffer, ref offset);
						EndRecord.entriesOnDisk = ByteHelpers.ReadInt64(buffer, ref offset);
						EndRecord.totalEntries = ByteHelpers.ReadInt64(buffer, ref offset);
						EndRecord.centralDirSize = ByteHelpers.ReadInt64(buffer, ref offset);
						EndRecord.centralDirOffset = ByteHelpers.ReadInt64(buffer, ref offset);
					}
				}
				break;
			}
			case HeaderType.CentralDirEntry:
			{
				// Reads the 46-byte fixed part at the current position. On a signature mismatch
				// nothing is filled, but the stream has still advanced 46 bytes.
				byte[] buffer = new byte[46];
				srcStream.Read(buffer, 0, 46);
				int offset = 0;
				if (ByteHelpers.ReadInt32(buffer, ref offset) == 33639248)
				{
					found = true;
					CentralEntry.versionMadeBy = ByteHelpers.ReadUInt16(buffer, ref offset);
					CentralEntry.versionNeeded = ByteHelpers.ReadUInt16(buffer, ref offset);
					CentralEntry.flags = ByteHelpers.ReadUInt16(buffer, ref offset);
					CentralEntry.compressionMethod = ByteHelpers.ReadUInt16(buffer, ref offset);
					CentralEntry.dosTime = ByteHelpers.ReadUInt16(buffer, ref offset);
					CentralEntry.dosDate = ByteHelpers.ReadUInt16(buffer, ref offset);
					CentralEntry.crc32 = ByteHelpers.ReadUInt32(buffer, ref offset);
					CentralEntry.compressedSize = ByteHelpers.ReadUInt32(buffer, ref offset);
					CentralEntry.uncompressedSize = ByteHelpers.ReadUInt32(buffer, ref offset);
					CentralEntry.nameLength = ByteHelpers.ReadUInt16(buffer, ref offset);
					CentralEntry.extraLength = ByteHelpers.ReadUInt16(buffer, ref offset);
					CentralEntry.commentLength = ByteHelpers.ReadUInt16(buffer, ref offset);
					CentralEntry.diskNumberStart = ByteHelpers.ReadUInt16(buffer, ref offset);
					CentralEntry.internalAttributes = ByteHelpers.ReadUInt16(buffer, ref offset);
					CentralEntry.externalAttributes = ByteHelpers.ReadInt32(buffer, ref offset);
					// Only DOS bits 1, 2, 4 and 0x20 map back to attributes; directory status is
					// inferred further down instead.
					int externalAttributes = CentralEntry.externalAttributes;
					FileAttribute = 0;
					if ((externalAttributes & 1) != 0)
					{
						FileAttribute |= FileAttributes.ReadOnly;
					}
					if ((externalAttributes & 2) != 0)
					{
						FileAttribute |= FileAttributes.Hidden;
					}
					if ((externalAttributes & 0x20) != 0)
					{
						FileAttribute |= FileAttributes.Archive;
					}
					if ((externalAttributes & 4) != 0)
					{
						FileAttribute |= FileAttributes.System;
					}
					CentralEntry.localHeaderOffset = ByteHelpers.ReadUInt32(buffer, ref offset);
					// The name, extra field and comment follow as one block, leaving the stream at
					// the start of the next central entry.
					int variableLength = CentralEntry.nameLength + CentralEntry.extraLength + CentralEntry.commentLength;
					buffer = new byte[variableLength];
					srcStream.Read(buffer, 0, variableLength);
					offset = 0;
					// Flag 0x800 marks a UTF-8 name and comment; otherwise TextEncoding decodes
					// them.
					if ((CentralEntry.flags & 0x800) != 0)
					{
						CentralEntry.name = ByteHelpers.ReadString(buffer, ref offset, CentralEntry.nameLength, Encoding.UTF8);
					}
					else
					{
						CentralEntry.name = ByteHelpers.ReadString(buffer, ref offset, CentralEntry.nameLength, TextEncoding);
					}
					CentralEntry.extraField = new byte[CentralEntry.extraLength];
					Array.Copy(buffer, offset, CentralEntry.extraField, 0, CentralEntry.extraLength);
					offset += CentralEntry.extraLength;
					if ((CentralEntry.flags & 0x800) != 0)
					{
						CentralEntry.comment = ByteHelpers.ReadString(buffer, ref offset, CentralEntry.commentLength, Encoding.UTF8);
					}
					else
					{
						CentralEntry.comment = ByteHelpers.ReadString(buffer, ref offset, CentralEntry.commentLength, TextEncoding);
					}
					// Entries with bit 0x20 or 0x08 set in the external attributes and zero time
					// and date are taken as a volume label. The name goes to volumeLabel, and no
					// sizes, CRC, date or extra fields are applied. Build writes such an entry
					// with attributes 40 and zero date and time.
					if ((externalAttributes & 0x28) != 0 && CentralEntry.dosTime == 0 && CentralEntry.dosDate == 0)
					{
						volumeLabel = CentralEntry.name;
					}
					else
					{
						ByteHelpers.SplitPath(CentralEntry.name, ref name, ref path);
						// Flag bit 0 gives standard encryption unless an AES extra field below
						// overrides it.
						if ((CentralEntry.flags & 1) != 0)
						{
							EncryptionMode = Encryption.Standard;
						}
						int fieldLength;
						// Walks the extra fields as 4-byte id and size headers, each followed by
						// its data. A field claiming more bytes than remain stops the walk and
						// keeps the earlier results.
						for (int extraOffset = 0; extraOffset < CentralEntry.extraLength; extraOffset += fieldLength)
						{
							int fieldId = ByteHelpers.ReadUInt16(CentralEntry.extraField, ref extraOffset);
							fieldLength = ByteHelpers.ReadUInt16(CentralEntry.extraField, ref extraOffset);
							if (extraOffset + fieldLength > CentralEntry.extraLength)
							{
								break;
							}
							byte[] field = new byte[fieldLength];
							Array.Copy(CentralEntry.extraField, extraOffset, field, 0, fieldLength);
							int fieldOffset = 0;
							switch (fieldId)
							{
							case 39169:
								if (AesData == null)
								{
									AesData = new AesInfo();
								}
								ReadAesExtraField(field, fieldLength);
								// Strength 1 maps to 128-bit, 2 to 192-bit and anything else to
								// 256-bit; ReadAesExtraField has already rejected values outside 1
								// to 3.
								EncryptionMode = ((AesData.strength != 1) ? ((AesData.strength != 2) ? Encryption.Aes256Bit : Encryption.Aes192Bit) : Encryption.Aes128Bit);
								break;
							case 21838:
							{
								// This field's payload skips 4 bytes, then holds a 32-bit length
								// and a name read by ReadUnicodeString. That name replaces the
								// entry name and re-splits Name and Path.
								fieldOffset += 4;
								int nameLength = ByteHelpers.ReadInt32(field, ref fieldOffset);
								CentralEntry.name = ByteHelpers.ReadUnicodeString(field, ref fieldOffset, nameLength);
								ByteHelpers.SplitPath(CentralEntry.name, ref name, ref path);
								break;
							}
							case 28789:
							{
								// Skips the version byte, then compares the stored CRC with one
								// computed over the current name re-encoded with TextEncoding.
								// Only on a match is the UTF-8 name taken, which is the payload
								// minus its 5 leading bytes.
								fieldOffset++;
								long nameCrc = ByteHelpers.ReadUInt32(field, ref fieldOffset);
								byte[] nameBytes = TextEncoding.GetBytes(CentralEntry.name);
								MemoryStream memoryStream = new MemoryStream();
								UtilityStream utilityStream = new UtilityStream(memoryStream, true, 0L);
								utilityStream.Write(nameBytes, 0, nameBytes.Length);
								if (nameCrc == utilityStream.Crc)
								{
									CentralEntry.name = Encoding.UTF8.GetString(field, fieldOffset, fieldLength - 5);
									ByteHelpers.SplitPath(CentralEntry.name, ref name, ref path);
								}
								break;
							}
							// Zip64 values are taken in order for each 32-bit field that holds its
							// marker: uncompressed size, compressed size, local header offset. A
							// 32-bit start disk follows when the 16-bit one is ushort.MaxValue.
							case 1:
								if (CentralEntry.uncompressedSize == uint.MaxValue)
								{
									if (fieldLength == 0)
									{
										field = new byte[8];
										srcStream.Read(field, 0, 8);
									}
									CentralEntry.uncompressedSize = ByteHelpers.ReadInt64(field, ref fieldOffset);
								}
								if (CentralEntry.compressedSize == uint.MaxValue)
								{
									if (fieldLength == 8)
									{
										field = new byte[8];
										srcStream.Read(field, 0, 8);
										fieldOffset = 0;
									}
									CentralEntry.compressedSize = ByteHelpers.ReadInt64(field, ref fieldOffset);
								}
								if (CentralEntry.localHeaderOffset == uint.MaxValue)
								{
									CentralEntry.localHeaderOffset = ByteHelpers.ReadInt64(field, ref fieldOffset);
								}
								if (CentralEntry.diskNumberStart == ushort.MaxValue)
								{
									CentralEntry.diskNumberStart = ByteHelpers.ReadInt32(field, ref fieldOffset);
								}
								break;
							}
						}
						// Copies the record values into the item properties that callers and Build
						// use.
						base.Size = CentralEntry.uncompressedSize;
						CompressedSize = CentralEntry.compressedSize;
						crc32 = CentralEntry.crc32;
						VolumeIndex = CentralEntry.diskNumberStart;
						LastModified = ByteHelpers.FromDosDateTime(CentralEntry.dosDate, CentralEntry.dosTime);
						// An entry with an empty Name, zero size and zero CRC is marked as a
						// directory.
						if (Name.Length == 0 && base.Size == 0L && crc32 == 0L)
						{
							FileAttribute |= FileAttributes.Directory;
						}
					}
				}
				break;
			}
			case HeaderType.Local:
			{
				// Reads the 30-byte fixed part at the current position. A short read returns false
				// at once, as does a short read of the name and extra field.
				int count = 0;
				byte[] buffer = null;
				int fixedLength = 30;
				buffer = new byte[fixedLength];
				int bytesRead = srcStream.Read(buffer, 0, fixedLength);
				if (bytesRead != fixedLength)
				{
					return false;
				}
				if (ByteHelpers.ReadInt32(buffer, ref count) == 67324752)
				{
					found = true;
					LocalHeader.versionNeeded = ByteHelpers.ReadUInt16(buffer, ref count);
					LocalHeader.flags = ByteHelpers.ReadUInt16(buffer, ref count);
					LocalHeader.compressionMethod = ByteHelpers.ReadUInt16(buffer, ref count);
					LocalHeader.dosTime = ByteHelpers.ReadUInt16(buffer, ref count);
					LocalHeader.dosDate = ByteHelpers.ReadUInt16(buffer, ref count);
					LocalHeader.crc32 = ByteHelpers.ReadUInt32(buffer, ref count);
					LocalHeader.compressedSize = ByteHelpers.ReadUInt32(buffer, ref count);
					LocalHeader.uncompressedSize = ByteHelpers.ReadUInt32(buffer, ref count);
					LocalHeader.nameLength = ByteHelpers.ReadUInt16(buffer, ref count);
					LocalHeader.extraLength = ByteHelpers.ReadUInt16(buffer, ref count);
					int variableLength = LocalHeader.nameLength + LocalHeader.extraLength;
					buffer = new byte[variableLength];
					bytesRead = srcStream.Read(buffer, 0, variableLength);
					if (bytesRead != variableLength)
					{
						return false;
					}
					count = 0;
					if ((LocalHeader.flags & 0x800) != 0)
					{
						LocalHeader.name = ByteHelpers.ReadString(buffer, ref count, LocalHeader.nameLength, Encoding.UTF8);
					}
					else
					{
						LocalHeader.name = ByteHelpers.ReadString(buffer, ref count, LocalHeader.nameLength, TextEncoding);
					}
					LocalHeader.extraField = new byte[LocalHeader.extraLength];
					Array.Copy(buffer, count, LocalHeader.extraField, 0, LocalHeader.extraLength);
					count += LocalHeader.extraLength;
					// Name and Path come from the header name first; later extra fields may
					// replace them.
					ByteHelpers.SplitPath(LocalHeader.name, ref name, ref path);
					bool hasZip64 = false;
					int fieldLength;
					for (int extraOffset = 0; extraOffset < LocalHeader.extraLength; extraOffset += fieldLength)
					{
						int fieldId = ByteHelpers.ReadUInt16(LocalHeader.extraField, ref extraOffset);
						fieldLength = ByteHelpers.ReadUInt16(LocalHeader.extraField, ref extraOffset);
						if (extraOffset + fieldLength > LocalHeader.extraLength)
						{
							break;
						}
						byte[] field = new byte[fieldLength];
						Array.Copy(LocalHeader.extraField, extraOffset, field, 0, fieldLength);
						int fieldOffset = 0;
						switch (fieldId)
						{
						// Same field as in the central entry, but here the length after the 4
						// skipped bytes is read as 16 bits.
						case 21838:
						{
							fieldOffset += 4;
							int nameLength = ByteHelpers.ReadUInt16(field, ref fieldOffset);
							LocalHeader.name = ByteHelpers.ReadUnicodeString(field, ref fieldOffset, nameLength);
							ByteHelpers.SplitPath(LocalHeader.name, ref name, ref path);
							break;
						}
						case 1:
							// Marks that a data descriptor, if read below, uses 8-byte sizes. The
							// uncompressed size is taken when its slot holds uint.MaxValue. The
							// compressed size is taken when its slot holds uint.MaxValue or
							// 2147483647, and any exception while reading it keeps the 32-bit
							// value.
							hasZip64 = true;
							if (LocalHeader.uncompressedSize == uint.MaxValue)
							{
								LocalHeader.uncompressedSize = ByteHelpers.ReadInt64(field, ref fieldOffset);
							}
							if (LocalHeader.compressedSize != uint.MaxValue && LocalHeader.compressedSize != 2147483647L)
							{
								break;
							}
							try
							{
								LocalHeader.compressedSize = ByteHelpers.ReadInt64(field, ref fieldOffset);
							}
							catch
							{
							}
							break;
						case 28789:
						{
							// Unlike the central entry, this CRC is computed over the raw name
							// bytes at the start of buffer, not over a re-encoded string.
							fieldOffset++;
							long nameCrc = ByteHelpers.ReadUInt32(field, ref fieldOffset);
							MemoryStream memoryStream = new MemoryStream();
							UtilityStream utilityStream = new UtilityStream(memoryStream, true, 0L);
							utilityStream.Write(buffer, 0, LocalHeader.nameLength);
							if (nameCrc == utilityStream.Crc)
							{
								LocalHeader.name = Encoding.UTF8.GetString(field, fieldOffset, fieldLength - 5);
								ByteHelpers.SplitPath(LocalHeader.name, ref name, ref path);
							}
							break;
						}
						}
					}
					// With bit 8 set in the central entry's flags, the real CRC and sizes follow
					// the data. The stream skips the compressed size taken from CurrCDEntry plus 4
					// bytes and reads 12 bytes, or 20 if a Zip64 field was seen. It then returns
					// to just after the header, so the central entry for this same item must be
					// loaded first.
					if (CurrCDEntry != null && (CurrCDEntry.flags & 8) != 0)
					{
						byte[] descriptor = new byte[hasZip64 ? 20 : 12];
						long position = srcStream.Position;
						srcStream.Position += CurrCDEntry.compressedSize + 4;
						srcStream.Read(descriptor, 0, hasZip64 ? 20 : 12);
						srcStream.Position = position;
						int descriptorOffset = 0;
						LocalHeader.crc32 = ByteHelpers.ReadUInt32(descriptor, ref descriptorOffset);
						LocalHeader.compressedSize = (hasZip64 ? ByteHelpers.ReadInt64(descriptor, ref descriptorOffset) : ByteHelpers.ReadUInt32(descriptor, ref descriptorOffset));
						LocalHeader.uncompressedSize = (hasZip64 ? ByteHelpers.ReadInt64(descriptor, ref descriptorOffset) : ByteHelpers.ReadUInt32(descriptor, ref descriptorOffset));
					}
					base.Size = LocalHeader.uncompressedSize;
					CompressedSize = LocalHeader.compressedSize;
					crc32 = LocalHeader.crc32;
					LastModified = ByteHelpers.FromDosDateTime(LocalHeader.dosDate, LocalHeader.dosTime);
					if (Name.Length == 0 && base.Size == 0L && crc32 == 0L)
					{
						FileAttribute |= FileAttributes.Directory;
					}
				}
				break;
			}
			}
			return found;
		}

		/// <summary>
		/// Validates a 7-byte AES extra-field payload and reads it into AesData: vendor version 1
		/// or 2, a vendor id equal to AesConstants.VendorId, strength 1 to 3, then the real
		/// compression method. Any mismatch throws ZipException with InvalidWzAESEncryptionFormat.
		/// AesData must exist beforehand, and Load creates it.
		/// </summary>
		private void ReadAesExtraField(byte[] field, int length)
		{
			int offset = 0;
			AesData.headerId = 39169;
			AesData.dataSize = length;
			if (AesData.dataSize != 7)
			{
				throw new ZipException(ErrorCode.InvalidWzAESEncryptionFormat);
			}
			AesData.vendorVersion = ByteHelpers.ReadUInt16(field, ref offset);
			if (AesData.vendorVersion != 1 && AesData.vendorVersion != 2)
			{
				throw new ZipException(ErrorCode.InvalidWzAESEncryptionFormat);
			}
			Array.Copy(field, offset, AesData.vendorId, 0, 2);
			offset += 2;
			if (AesData.vendorId[0] != AesConstants.VendorId[0] || AesData.vendorId[1] != AesConstants.VendorId[1])
			{
				throw new ZipException(ErrorCode.InvalidWzAESEncryptionFormat);
			}
			AesData.strength = field[offset++];
			if (AesData.strength < 1 || AesData.strength > 3)
			{
				throw new ZipException(ErrorCode.InvalidWzAESEncryptionFormat);
			}
			AesData.compressionMethod = ByteHelpers.ReadUInt16(field, ref offset);
		}

		/// <summary>
		/// Patches an end record already written at the stream's current position. It skips the
		/// 4-byte signature and writes diskNumber, totalEntries and entriesOnDisk as three
		/// consecutive 16-bit values at bytes 4 to 9. It leaves bytes 10 to 15 and writes
		/// centralDirOffset as 32 bits at 16 to 19, ending 20 bytes past where it started.
		/// </summary>
		internal void WriteSplitHeaderFields(Stream stream, int diskNumber, int entriesOnDisk, int totalEntries, long centralDirOffset)
		{
			byte[] array = new byte[4];
			int offset = 0;
			stream.Position += 4L;
			ByteHelpers.WriteUInt16(array, ref offset, diskNumber);
			stream.Write(array, 0, 2);
			offset = 0;
			ByteHelpers.WriteUInt16(array, ref offset, totalEntries);
			stream.Write(array, 0, 2);
			offset = 0;
			ByteHelpers.WriteUInt16(array, ref offset, entriesOnDisk);
			stream.Write(array, 0, 2);
			offset = 0;
			stream.Position += 6L;
			ByteHelpers.WriteUInt32(array, ref offset, centralDirOffset);
			stream.Write(array, 0, 4);
		}

		/// <summary>
		/// Loads the end record if none is held, which also leaves HeaderType set to the end-record
		/// type; a nonzero disk number then answers true at once. Otherwise it reads the local
		/// header offset stored 42 bytes into the first central entry, steps back 4 bytes from that
		/// offset and checks for either of two signatures. The stream position is restored on that
		/// path.
		/// </summary>
		internal bool IsSpannedArchive(Stream stream)
		{
			bool result = false;
			long position = stream.Position;
			if (EndRecord == null)
			{
				HeaderType = HeaderType.CentralDirEndRecord;
				Load(stream);
			}
			int diskNumber = EndRecord.diskNumber;
			if (diskNumber > 0)
			{
				return true;
			}
			byte[] array = new byte[4];
			// Example: a first local header at offset 4 means bytes 0 to 3 are checked. An offset
			// of 0 leaves nothing before the header, and the result is false.
			stream.Position = EndRecord.centralDirOffset + 42;
			stream.Read(array, 0, 4);
			int offset = 0;
			stream.Position = ByteHelpers.ReadUInt32(array, ref offset);
			if (stream.Position >= 4)
			{
				stream.Position -= 4L;
				stream.Read(array, 0, 4);
				offset = 0;
				int signature = ByteHelpers.ReadInt32(array, ref offset);
				if (signature == 134695760 || signature == 808471376)
				{
					result = true;
				}
			}
			stream.Position = position;
			return result;
		}

		/// <summary>
		/// Returns the highest index at or below startIndex where the 4 bytes read there equal
		/// signature, or -1 if none do. startIndex + 4 must lie within buffer, and a negative
		/// startIndex returns -1 without reading.
		/// </summary>
		internal int FindSignature(byte[] buffer, int startIndex, int signature)
		{
			for (int i = startIndex; i >= 0; i--)
			{
				int offset = i;
				if (ByteHelpers.ReadInt32(buffer, ref offset) == signature)
				{
					return i;
				}
			}
			return -1;
		}
	}
}
