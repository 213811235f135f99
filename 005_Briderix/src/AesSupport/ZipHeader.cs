using System;
using System.IO;
using System.Text;
using Briderix.CalriTo.Zip;

namespace AesSupport
{
	internal class ZipHeader : ZipItem
	{
		private const FileAttributes VolumeLabelAttributes = (FileAttributes)40;

		protected Encoding TextEncoding;

		protected HeaderType CurrentHeaderType;

		protected string Comment;

		protected string ArchiveCommentText;

		protected int VolumeIndex;

		protected Encryption EncryptionMode;

		protected CentralDirEndRecord EndRecord;

		protected CentralDirFileEntry CentralEntry;

		protected LocalFileHeader LocalHeader;

		protected AesInfo AesData;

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
					if (CDEndRecord.fm > uint.MaxValue || CDEndRecord.fk >= 65536 || gb)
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
					if (EncryptionMode >= Encryption.Aes128Bit && EncryptionMode <= Encryption.Aes256Bit)
					{
						extraLength += 11;
					}
					if (ga)
					{
						int utf8Length = Encoding.UTF8.GetByteCount(Name + Path);
						extraLength += 9 + utf8Length;
					}
					int zip64Length = 0;
					if (CentralEntry.em > uint.MaxValue)
					{
						zip64Length += 8;
					}
					if (CentralEntry.el > uint.MaxValue)
					{
						zip64Length += 8;
					}
					if (CentralEntry.er > uint.MaxValue)
					{
						zip64Length += 8;
					}
					if (gb)
					{
						zip64Length = 24;
					}
					if (zip64Length > 0)
					{
						extraLength += zip64Length + 4;
					}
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
					if (ga)
					{
						int utf8Length = Encoding.UTF8.GetByteCount(Name + Path);
						extraLength += 9 + utf8Length;
					}
					if (Size > uint.MaxValue || CompressedSize > uint.MaxValue || gb)
					{
						extraLength += 20;
					}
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
				if (AesData == null && EncryptionMode >= Encryption.Aes128Bit && EncryptionMode <= Encryption.Aes256Bit)
				{
					AesData = new AesInfo();
				}
			}
		}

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

		internal ZipHeader(Encoding encoding)
		{
			LocalHeader = null;
			CentralEntry = null;
			EndRecord = null;
			Comment = "";
			ArchiveCommentText = "";
			gi = 0L;
			VolumeIndex = -1;
			EncryptionMode = Encryption.None;
			volumeLabel = "";
			AesData = null;
			TextEncoding = encoding;
		}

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
				if (CDEndRecord.fm > uint.MaxValue || CDEndRecord.fk >= 65536 || gb)
				{
					zip64 = true;
					ByteHelpers.ve(buffer, ref offset, 101075792L);
					ByteHelpers.vf(buffer, ref offset, 44L);
					ByteHelpers.ve(buffer, ref offset, 10);
					ByteHelpers.ve(buffer, ref offset, 10);
					ByteHelpers.ve(buffer, ref offset, (long)CDEndRecord.fh);
					ByteHelpers.ve(buffer, ref offset, (long)CDEndRecord.fi);
					ByteHelpers.vf(buffer, ref offset, CDEndRecord.fj);
					ByteHelpers.vf(buffer, ref offset, CDEndRecord.fk);
					ByteHelpers.vf(buffer, ref offset, CDEndRecord.fl);
					ByteHelpers.vf(buffer, ref offset, CDEndRecord.fm);
					ByteHelpers.ve(buffer, ref offset, 117853008L);
					ByteHelpers.ve(buffer, ref offset, (long)CDEndRecord.fi);
					ByteHelpers.vf(buffer, ref offset, CDEndRecord.fm + CDEndRecord.fl);
					ByteHelpers.ve(buffer, ref offset, (long)CDEndRecord.fh);
				}
				ByteHelpers.ve(buffer, ref offset, 101010256L);
				ByteHelpers.ve(buffer, ref offset, CDEndRecord.fh);
				ByteHelpers.ve(buffer, ref offset, CDEndRecord.fi);
				ByteHelpers.ve(buffer, ref offset, (int)CDEndRecord.fj);
				ByteHelpers.ve(buffer, ref offset, (int)CDEndRecord.fk);
				ByteHelpers.ve(buffer, ref offset, CDEndRecord.fl);
				if (zip64)
				{
					ByteHelpers.ve(buffer, ref offset, 4294967295L);
				}
				else
				{
					ByteHelpers.ve(buffer, ref offset, CDEndRecord.fm);
				}
				int commentLength = ArchiveCommentText.Length;
				ByteHelpers.ve(buffer, ref offset, commentLength);
				if (commentLength > 0)
				{
					ByteHelpers.ve(buffer, ref offset, ArchiveCommentText, commentLength, TextEncoding);
				}
				headerStream.Write(buffer, 0, size);
				return;
			}
			case HeaderType.CentralDirEntry:
			{
				bool isAes = EncryptionMode >= Encryption.Aes128Bit && EncryptionMode <= Encryption.Aes256Bit;
				if (isAes)
				{
					AesData.fr = ((EncryptionMode == Encryption.Aes128Bit) ? 1 : ((EncryptionMode == Encryption.Aes192Bit) ? 2 : 3));
				}
				int size = HeaderSize;
				byte[] buffer = new byte[size];
				int versionNeeded = 10;
				int versionMadeBy = 10;
				int offset = 0;
				ByteHelpers.ve(buffer, ref offset, 33639248L);
				ByteHelpers.ve(buffer, ref offset, versionMadeBy);
				ByteHelpers.ve(buffer, ref offset, versionNeeded);
				int flags = 4;
				if (CentralEntry.em == 0L)
				{
					flags = 0;
				}
				if (EncryptionMode != Encryption.None)
				{
					flags++;
				}
				ByteHelpers.ve(buffer, ref offset, flags);
				int method = CentralEntry.eh;
				if (CentralEntry.em == 0L)
				{
					method = 0;
				}
				if (isAes)
				{
					AesData.fs = method;
					method = 99;
				}
				ByteHelpers.ve(buffer, ref offset, method);
				int time = 0;
				int date = 0;
				if (FileAttribute == VolumeLabelAttributes)
				{
					time = 0;
					date = 0;
				}
				else
				{
					ByteHelpers.ve(LastModified, ref date, ref time);
				}
				ByteHelpers.ve(buffer, ref offset, time);
				ByteHelpers.ve(buffer, ref offset, date);
				long crc = CentralEntry.ek;
				if (isAes)
				{
					crc = 0L;
				}
				ByteHelpers.ve(buffer, ref offset, crc);
				if (CentralEntry.el > uint.MaxValue || gb)
				{
					ByteHelpers.ve(buffer, ref offset, 4294967295L);
					zip64 = true;
				}
				else
				{
					ByteHelpers.ve(buffer, ref offset, CentralEntry.el);
				}
				if (CentralEntry.em > uint.MaxValue || gb)
				{
					ByteHelpers.ve(buffer, ref offset, 4294967295L);
					zip64 = true;
				}
				else
				{
					ByteHelpers.ve(buffer, ref offset, CentralEntry.em);
				}
				int length = Name.Length + Path.Length;
				ByteHelpers.ve(buffer, ref offset, length);
				int extraLength = 0;
				if (isAes)
				{
					extraLength = 11;
				}
				if (ga)
				{
					int utf8Length = Encoding.UTF8.GetByteCount(Name + Path);
					extraLength += 9 + utf8Length;
				}
				int zip64Length = 0;
				if (CentralEntry.er > uint.MaxValue || gb)
				{
					zip64Length += 8;
				}
				if (CentralEntry.el > uint.MaxValue || gb)
				{
					zip64Length += 8;
				}
				if (CentralEntry.em > uint.MaxValue || gb)
				{
					zip64Length += 8;
				}
				if (zip64Length != 0)
				{
					extraLength += zip64Length + 4;
				}
				ByteHelpers.ve(buffer, ref offset, extraLength);
				ByteHelpers.ve(buffer, ref offset, (Comment != null) ? Comment.Length : 0);
				ByteHelpers.ve(buffer, ref offset, CentralEntry.eq);
				ByteHelpers.ve(buffer, ref offset, 0);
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
				ByteHelpers.ve(buffer, ref offset, dosAttributes);
				ByteHelpers.ve(buffer, ref offset, unixMode);
				if (CentralEntry.er > uint.MaxValue || gb)
				{
					ByteHelpers.ve(buffer, ref offset, 4294967295L);
					zip64 = true;
				}
				else
				{
					ByteHelpers.ve(buffer, ref offset, CentralEntry.er);
				}
				ByteHelpers.ve(buffer, ref offset, Path + gc, length, TextEncoding);
				if (isAes)
				{
					WriteAesExtraField(buffer, ref offset);
				}
				if (ga)
				{
					byte[] utf8Name = Encoding.UTF8.GetBytes(Path + gc);
					byte[] encodedName = new byte[length];
					int encodedLength = 0;
					ByteHelpers.ve(encodedName, ref encodedLength, Path + gc, length, TextEncoding);
					ByteHelpers.ve(buffer, ref offset, 28789);
					ByteHelpers.ve(buffer, ref offset, utf8Name.Length + 5);
					buffer[offset] = 1;
					offset++;
					MemoryStream memoryStream = new MemoryStream();
					UtilityStream utilityStream = new UtilityStream(memoryStream, true, 0L);
					utilityStream.Write(encodedName, 0, encodedLength);
					ByteHelpers.ve(buffer, ref offset, utilityStream.Crc);
					for (int i = 0; i < utf8Name.Length; i++)
					{
						buffer[offset + i] = utf8Name[i];
					}
					offset += utf8Name.Length;
				}
				if (zip64)
				{
					ByteHelpers.ve(buffer, ref offset, 1);
					ByteHelpers.ve(buffer, ref offset, zip64Length);
					if (CentralEntry.em > uint.MaxValue || gb)
					{
						ByteHelpers.vf(buffer, ref offset, CentralEntry.em);
					}
					if (CentralEntry.el > uint.MaxValue || gb)
					{
						ByteHelpers.vf(buffer, ref offset, CentralEntry.el);
					}
					if (CentralEntry.er > uint.MaxValue || gb)
					{
						ByteHelpers.vf(buffer, ref offset, CentralEntry.er);
					}
				}
				if (Comment != null && Comment.Length > 0)
				{
					ByteHelpers.ve(buffer, ref offset, Comment, Comment.Length, TextEncoding);
				}
				headerStream.Write(buffer, 0, size);
				return;
			}
			case HeaderType.Local:
			{
				bool isAes = EncryptionMode >= Encryption.Aes128Bit && EncryptionMode <= Encryption.Aes256Bit;
				if (isAes)
				{
					AesData.fr = ((EncryptionMode == Encryption.Aes128Bit) ? 1 : ((EncryptionMode == Encryption.Aes192Bit) ? 2 : 3));
				}
				int size = HeaderSize;
				byte[] buffer = new byte[size];
				int versionNeeded = 10;
				int offset = 0;
				ByteHelpers.ve(buffer, ref offset, 67324752L);
				ByteHelpers.ve(buffer, ref offset, versionNeeded);
				int flags = 4;
				if (Size == 0L)
				{
					flags = 0;
				}
				if (EncryptionMode != Encryption.None)
				{
					flags++;
				}
				ByteHelpers.ve(buffer, ref offset, flags);
				int method = LocalHeader.ex;
				if (Size == 0L)
				{
					method = 0;
				}
				if (isAes)
				{
					AesData.fs = method;
					method = 99;
				}
				ByteHelpers.ve(buffer, ref offset, method);
				int time = 0;
				int date = 0;
				ByteHelpers.ve(LastModified, ref date, ref time);
				ByteHelpers.ve(buffer, ref offset, time);
				ByteHelpers.ve(buffer, ref offset, date);
				long crc = gi;
				if (isAes)
				{
					crc = 0L;
				}
				ByteHelpers.ve(buffer, ref offset, crc);
				if (CompressedSize > uint.MaxValue || gb)
				{
					ByteHelpers.ve(buffer, ref offset, 4294967295L);
					zip64 = true;
				}
				else
				{
					ByteHelpers.ve(buffer, ref offset, CompressedSize);
				}
				if (Size > uint.MaxValue || gb)
				{
					ByteHelpers.ve(buffer, ref offset, 4294967295L);
					zip64 = true;
				}
				else
				{
					ByteHelpers.ve(buffer, ref offset, Size);
				}
				int length = Name.Length + Path.Length;
				ByteHelpers.ve(buffer, ref offset, length);
				int extraLength = 0;
				if (isAes)
				{
					extraLength = 11;
				}
				if (ga)
				{
					int utf8Length = Encoding.UTF8.GetByteCount(Name + Path);
					extraLength += 9 + utf8Length;
				}
				if (zip64)
				{
					extraLength += 20;
				}
				ByteHelpers.ve(buffer, ref offset, extraLength);
				ByteHelpers.ve(buffer, ref offset, Path + gc, length, TextEncoding);
				if (isAes)
				{
					WriteAesExtraField(buffer, ref offset);
				}
				if (ga)
				{
					byte[] utf8Name = Encoding.UTF8.GetBytes(Path + gc);
					byte[] encodedName = new byte[length];
					int encodedLength = 0;
					ByteHelpers.ve(encodedName, ref encodedLength, Path + gc, length, TextEncoding);
					ByteHelpers.ve(buffer, ref offset, 28789);
					ByteHelpers.ve(buffer, ref offset, utf8Name.Length + 5);
					buffer[offset] = 1;
					offset++;
					MemoryStream memoryStream = new MemoryStream();
					UtilityStream utilityStream = new UtilityStream(memoryStream, true, 0L);
					utilityStream.Write(encodedName, 0, encodedName.Length);
					ByteHelpers.ve(buffer, ref offset, utilityStream.Crc);
					for (int i = 0; i < utf8Name.Length; i++)
					{
						buffer[offset + i] = utf8Name[i];
					}
					offset += utf8Name.Length;
				}
				if (zip64)
				{
					ByteHelpers.ve(buffer, ref offset, 1);
					ByteHelpers.ve(buffer, ref offset, 16);
					ByteHelpers.vf(buffer, ref offset, Size);
					ByteHelpers.vf(buffer, ref offset, CompressedSize);
				}
				headerStream.Write(buffer, 0, size);
				return;
			}
			}
		}

		private void WriteAesExtraField(byte[] buffer, ref int offset)
		{
			AesData.fn = 39169;
			AesData.fo = 7;
			AesData.fp = 2;
			Array.Copy(AesConstants.ed, 0, AesData.fq, 0, 2);
			ByteHelpers.ve(buffer, ref offset, AesData.fn);
			ByteHelpers.ve(buffer, ref offset, AesData.fo);
			ByteHelpers.ve(buffer, ref offset, AesData.fp);
			Array.Copy(AesData.fq, 0, buffer, offset, 2);
			offset += 2;
			buffer[offset++] = (byte)AesData.fr;
			ByteHelpers.ve(buffer, ref offset, AesData.fs);
		}

		public override bool Load(Stream srcStream)
		{
			bool found = false;
			switch (CurrentHeaderType)
			{
			case HeaderType.CentralDirEndRecord:
			{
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
				int offset = FindSignature(buffer, (int)(readLength - 22 + 4), 101010256);
				if (offset != -1)
				{
					int recordStart = offset;
					found = true;
					offset += 4;
					EndRecord.fh = ByteHelpers.ve(buffer, ref offset);
					EndRecord.fi = ByteHelpers.ve(buffer, ref offset);
					EndRecord.fj = ByteHelpers.ve(buffer, ref offset);
					EndRecord.fk = ByteHelpers.ve(buffer, ref offset);
					EndRecord.fl = ByteHelpers.zc(buffer, ref offset);
					EndRecord.fm = ByteHelpers.zc(buffer, ref offset);
					int commentLength = ByteHelpers.ve(buffer, ref offset);
					if (commentLength > 0)
					{
						ArchiveCommentText = ByteHelpers.ve(buffer, ref offset, commentLength, TextEncoding);
					}
					if (EndRecord.fm == uint.MaxValue)
					{
						offset = recordStart - 20;
						int signature = ByteHelpers.vf(buffer, ref offset);
						if (signature != 117853008)
						{
							throw new Exception("Proper Zip64 Central Directory Locator signature not found where it was expected.");
						}
						signature = ByteHelpers.vf(buffer, ref offset);
						long value = ByteHelpers.zd(buffer, ref offset);
						int field = ByteHelpers.vf(buffer, ref offset);
						srcStream.Position = value;
						offset = 0;
						srcStream.Read(buffer, offset, 12);
						field = ByteHelpers.vf(buffer, ref offset);
						if (field != 101075792)
						{
							throw new Exception("Proper Zip64 Central Directory End signature not found where it was expected.");
						}
						value = ByteHelpers.zd(buffer, ref offset);
						if (value < 44 || value > srcStream.Length - srcStream.Position)
						{
							throw new Exception("Zip64 Central Directory End record size is not valid.");
						}
						buffer = new byte[value];
						srcStream.Read(buffer, 0, (int)value);
						offset = 0;
						field = ByteHelpers.ve(buffer, ref offset);
						field = ByteHelpers.ve(buffer, ref offset);
						EndRecord.fh = ByteHelpers.vf(buffer, ref offset);
						EndRecord.fi = ByteHelpers.vf(buffer, ref offset);
						EndRecord.fj = ByteHelpers.zd(buffer, ref offset);
						EndRecord.fk = ByteHelpers.zd(buffer, ref offset);
						EndRecord.fl = ByteHelpers.zd(buffer, ref offset);
						EndRecord.fm = ByteHelpers.zd(buffer, ref offset);
					}
				}
				break;
			}
			case HeaderType.CentralDirEntry:
			{
				byte[] buffer = new byte[46];
				srcStream.Read(buffer, 0, 46);
				int offset = 0;
				if (ByteHelpers.vf(buffer, ref offset) == 33639248)
				{
					found = true;
					CentralEntry.ee = ByteHelpers.ve(buffer, ref offset);
					CentralEntry.ef = ByteHelpers.ve(buffer, ref offset);
					CentralEntry.eg = ByteHelpers.ve(buffer, ref offset);
					CentralEntry.eh = ByteHelpers.ve(buffer, ref offset);
					CentralEntry.ei = ByteHelpers.ve(buffer, ref offset);
					CentralEntry.ej = ByteHelpers.ve(buffer, ref offset);
					CentralEntry.ek = ByteHelpers.zc(buffer, ref offset);
					CentralEntry.el = ByteHelpers.zc(buffer, ref offset);
					CentralEntry.em = ByteHelpers.zc(buffer, ref offset);
					CentralEntry.en = ByteHelpers.ve(buffer, ref offset);
					CentralEntry.eo = ByteHelpers.ve(buffer, ref offset);
					CentralEntry.ep = ByteHelpers.ve(buffer, ref offset);
					CentralEntry.eq = ByteHelpers.ve(buffer, ref offset);
					CentralEntry.a = ByteHelpers.ve(buffer, ref offset);
					CentralEntry.A = ByteHelpers.vf(buffer, ref offset);
					int externalAttributes = CentralEntry.A;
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
					CentralEntry.er = ByteHelpers.zc(buffer, ref offset);
					int variableLength = CentralEntry.en + CentralEntry.eo + CentralEntry.ep;
					buffer = new byte[variableLength];
					srcStream.Read(buffer, 0, variableLength);
					offset = 0;
					if ((CentralEntry.eg & 0x800) != 0)
					{
						CentralEntry.es = ByteHelpers.ve(buffer, ref offset, CentralEntry.en, Encoding.UTF8);
					}
					else
					{
						CentralEntry.es = ByteHelpers.ve(buffer, ref offset, CentralEntry.en, TextEncoding);
					}
					CentralEntry.et = new byte[CentralEntry.eo];
					Array.Copy(buffer, offset, CentralEntry.et, 0, CentralEntry.eo);
					offset += CentralEntry.eo;
					if ((CentralEntry.eg & 0x800) != 0)
					{
						CentralEntry.eu = ByteHelpers.ve(buffer, ref offset, CentralEntry.ep, Encoding.UTF8);
					}
					else
					{
						CentralEntry.eu = ByteHelpers.ve(buffer, ref offset, CentralEntry.ep, TextEncoding);
					}
					if ((externalAttributes & 0x28) != 0 && CentralEntry.ei == 0 && CentralEntry.ej == 0)
					{
						volumeLabel = CentralEntry.es;
					}
					else
					{
						ByteHelpers.ve(CentralEntry.es, ref gc, ref gd);
						if ((CentralEntry.eg & 1) != 0)
						{
							EncryptionMode = Encryption.Standard;
						}
						int fieldLength;
						for (int extraOffset = 0; extraOffset < CentralEntry.eo; extraOffset += fieldLength)
						{
							int fieldId = ByteHelpers.ve(CentralEntry.et, ref extraOffset);
							fieldLength = ByteHelpers.ve(CentralEntry.et, ref extraOffset);
							if (extraOffset + fieldLength > CentralEntry.eo)
							{
								break;
							}
							byte[] field = new byte[fieldLength];
							Array.Copy(CentralEntry.et, extraOffset, field, 0, fieldLength);
							int fieldOffset = 0;
							switch (fieldId)
							{
							case 39169:
								if (AesData == null)
								{
									AesData = new AesInfo();
								}
								ReadAesExtraField(field, fieldLength);
								EncryptionMode = ((AesData.fr != 1) ? ((AesData.fr != 2) ? Encryption.Aes256Bit : Encryption.Aes192Bit) : Encryption.Aes128Bit);
								break;
							case 21838:
							{
								fieldOffset += 4;
								int nameLength = ByteHelpers.vf(field, ref fieldOffset);
								CentralEntry.es = ByteHelpers.ze(field, ref fieldOffset, nameLength);
								ByteHelpers.ve(CentralEntry.es, ref gc, ref gd);
								break;
							}
							case 28789:
							{
								fieldOffset++;
								long nameCrc = ByteHelpers.zc(field, ref fieldOffset);
								byte[] nameBytes = TextEncoding.GetBytes(CentralEntry.es);
								MemoryStream memoryStream = new MemoryStream();
								UtilityStream utilityStream = new UtilityStream(memoryStream, true, 0L);
								utilityStream.Write(nameBytes, 0, nameBytes.Length);
								if (nameCrc == utilityStream.Crc)
								{
									CentralEntry.es = Encoding.UTF8.GetString(field, fieldOffset, fieldLength - 5);
									ByteHelpers.ve(CentralEntry.es, ref gc, ref gd);
								}
								break;
							}
							case 1:
								if (CentralEntry.em == uint.MaxValue)
								{
									if (fieldLength == 0)
									{
										field = new byte[8];
										srcStream.Read(field, 0, 8);
									}
									CentralEntry.em = ByteHelpers.zd(field, ref fieldOffset);
								}
								if (CentralEntry.el == uint.MaxValue)
								{
									if (fieldLength == 8)
									{
										field = new byte[8];
										srcStream.Read(field, 0, 8);
										fieldOffset = 0;
									}
									CentralEntry.el = ByteHelpers.zd(field, ref fieldOffset);
								}
								if (CentralEntry.er == uint.MaxValue)
								{
									CentralEntry.er = ByteHelpers.zd(field, ref fieldOffset);
								}
								if (CentralEntry.eq == ushort.MaxValue)
								{
									CentralEntry.eq = ByteHelpers.vf(field, ref fieldOffset);
								}
								break;
							}
						}
						base.Size = CentralEntry.em;
						CompressedSize = CentralEntry.el;
						gi = CentralEntry.ek;
						VolumeIndex = CentralEntry.eq;
						LastModified = ByteHelpers.ve(CentralEntry.ej, CentralEntry.ei);
						if (Name.Length == 0 && base.Size == 0L && gi == 0L)
						{
							FileAttribute |= FileAttributes.Directory;
						}
					}
				}
				break;
			}
			case HeaderType.Local:
			{
				int count = 0;
				byte[] buffer = null;
				int fixedLength = 30;
				buffer = new byte[fixedLength];
				int bytesRead = srcStream.Read(buffer, 0, fixedLength);
				if (bytesRead != fixedLength)
				{
					return false;
				}
				if (ByteHelpers.vf(buffer, ref count) == 67324752)
				{
					found = true;
					LocalHeader.ev = ByteHelpers.ve(buffer, ref count);
					LocalHeader.ew = ByteHelpers.ve(buffer, ref count);
					LocalHeader.ex = ByteHelpers.ve(buffer, ref count);
					LocalHeader.ey = ByteHelpers.ve(buffer, ref count);
					LocalHeader.ez = ByteHelpers.ve(buffer, ref count);
					LocalHeader.fa = ByteHelpers.zc(buffer, ref count);
					LocalHeader.fb = ByteHelpers.zc(buffer, ref count);
					LocalHeader.fc = ByteHelpers.zc(buffer, ref count);
					LocalHeader.fd = ByteHelpers.ve(buffer, ref count);
					LocalHeader.fe = ByteHelpers.ve(buffer, ref count);
					int variableLength = LocalHeader.fd + LocalHeader.fe;
					buffer = new byte[variableLength];
					bytesRead = srcStream.Read(buffer, 0, variableLength);
					if (bytesRead != variableLength)
					{
						return false;
					}
					count = 0;
					if ((LocalHeader.ew & 0x800) != 0)
					{
						LocalHeader.ff = ByteHelpers.ve(buffer, ref count, LocalHeader.fd, Encoding.UTF8);
					}
					else
					{
						LocalHeader.ff = ByteHelpers.ve(buffer, ref count, LocalHeader.fd, TextEncoding);
					}
					LocalHeader.fg = new byte[LocalHeader.fe];
					Array.Copy(buffer, count, LocalHeader.fg, 0, LocalHeader.fe);
					count += LocalHeader.fe;
					ByteHelpers.ve(LocalHeader.ff, ref gc, ref gd);
					bool hasZip64 = false;
					int fieldLength;
					for (int extraOffset = 0; extraOffset < LocalHeader.fe; extraOffset += fieldLength)
					{
						int fieldId = ByteHelpers.ve(LocalHeader.fg, ref extraOffset);
						fieldLength = ByteHelpers.ve(LocalHeader.fg, ref extraOffset);
						if (extraOffset + fieldLength > LocalHeader.fe)
						{
							break;
						}
						byte[] field = new byte[fieldLength];
						Array.Copy(LocalHeader.fg, extraOffset, field, 0, fieldLength);
						int fieldOffset = 0;
						switch (fieldId)
						{
						case 21838:
						{
							fieldOffset += 4;
							int nameLength = ByteHelpers.ve(field, ref fieldOffset);
							LocalHeader.ff = ByteHelpers.ze(field, ref fieldOffset, nameLength);
							ByteHelpers.ve(LocalHeader.ff, ref gc, ref gd);
							break;
						}
						case 1:
							hasZip64 = true;
							if (LocalHeader.fc == uint.MaxValue)
							{
								LocalHeader.fc = ByteHelpers.zd(field, ref fieldOffset);
							}
							if (LocalHeader.fb != uint.MaxValue && LocalHeader.fb != 2147483647L)
							{
								break;
							}
							try
							{
								LocalHeader.fb = ByteHelpers.zd(field, ref fieldOffset);
							}
							catch
							{
							}
							break;
						case 28789:
						{
							fieldOffset++;
							long nameCrc = ByteHelpers.zc(field, ref fieldOffset);
							MemoryStream memoryStream = new MemoryStream();
							UtilityStream utilityStream = new UtilityStream(memoryStream, true, 0L);
							utilityStream.Write(buffer, 0, LocalHeader.fd);
							if (nameCrc == utilityStream.Crc)
							{
								LocalHeader.ff = Encoding.UTF8.GetString(field, fieldOffset, fieldLength - 5);
								ByteHelpers.ve(LocalHeader.ff, ref gc, ref gd);
							}
							break;
						}
						}
					}
					if (CurrCDEntry != null && (CurrCDEntry.eg & 8) != 0)
					{
						byte[] descriptor = new byte[hasZip64 ? 20 : 12];
						long position = srcStream.Position;
						srcStream.Position += CurrCDEntry.el + 4;
						srcStream.Read(descriptor, 0, hasZip64 ? 20 : 12);
						srcStream.Position = position;
						int descriptorOffset = 0;
						LocalHeader.fa = ByteHelpers.zc(descriptor, ref descriptorOffset);
						LocalHeader.fb = (hasZip64 ? ByteHelpers.zd(descriptor, ref descriptorOffset) : ByteHelpers.zc(descriptor, ref descriptorOffset));
						LocalHeader.fc = (hasZip64 ? ByteHelpers.zd(descriptor, ref descriptorOffset) : ByteHelpers.zc(descriptor, ref descriptorOffset));
					}
					base.Size = LocalHeader.fc;
					CompressedSize = LocalHeader.fb;
					gi = LocalHeader.fa;
					LastModified = ByteHelpers.ve(LocalHeader.ez, LocalHeader.ey);
					if (Name.Length == 0 && base.Size == 0L && gi == 0L)
					{
						FileAttribute |= FileAttributes.Directory;
					}
				}
				break;
			}
			}
			return found;
		}

		private void ReadAesExtraField(byte[] field, int length)
		{
			int offset = 0;
			AesData.fn = 39169;
			AesData.fo = length;
			if (AesData.fo != 7)
			{
				throw new ZipException(ErrorCode.InvalidWzAESEncryptionFormat);
			}
			AesData.fp = ByteHelpers.ve(field, ref offset);
			if (AesData.fp != 1 && AesData.fp != 2)
			{
				throw new ZipException(ErrorCode.InvalidWzAESEncryptionFormat);
			}
			Array.Copy(field, offset, AesData.fq, 0, 2);
			offset += 2;
			if (AesData.fq[0] != AesConstants.ed[0] || AesData.fq[1] != AesConstants.ed[1])
			{
				throw new ZipException(ErrorCode.InvalidWzAESEncryptionFormat);
			}
			AesData.fr = field[offset++];
			if (AesData.fr < 1 || AesData.fr > 3)
			{
				throw new ZipException(ErrorCode.InvalidWzAESEncryptionFormat);
			}
			AesData.fs = ByteHelpers.ve(field, ref offset);
		}

		internal void WriteSplitHeaderFields(Stream stream, int diskNumber, int entriesOnDisk, int totalEntries, long centralDirOffset)
		{
			byte[] array = new byte[4];
			int offset = 0;
			stream.Position += 4L;
			ByteHelpers.ve(array, ref offset, diskNumber);
			stream.Write(array, 0, 2);
			offset = 0;
			ByteHelpers.ve(array, ref offset, totalEntries);
			stream.Write(array, 0, 2);
			offset = 0;
			ByteHelpers.ve(array, ref offset, entriesOnDisk);
			stream.Write(array, 0, 2);
			offset = 0;
			stream.Position += 6L;
			ByteHelpers.ve(array, ref offset, centralDirOffset);
			stream.Write(array, 0, 4);
		}

		internal bool IsSpannedArchive(Stream stream)
		{
			bool result = false;
			long position = stream.Position;
			if (EndRecord == null)
			{
				HeaderType = HeaderType.CentralDirEndRecord;
				Load(stream);
			}
			int diskNumber = EndRecord.fh;
			if (diskNumber > 0)
			{
				return true;
			}
			byte[] array = new byte[4];
			stream.Position = EndRecord.fm + 42;
			stream.Read(array, 0, 4);
			int offset = 0;
			stream.Position = ByteHelpers.zc(array, ref offset);
			if (stream.Position >= 4)
			{
				stream.Position -= 4L;
				stream.Read(array, 0, 4);
				offset = 0;
				int signature = ByteHelpers.vf(array, ref offset);
				if (signature == 134695760 || signature == 808471376)
				{
					result = true;
				}
			}
			stream.Position = position;
			return result;
		}

		internal int FindSignature(byte[] buffer, int startIndex, int signature)
		{
			for (int i = startIndex; i >= 0; i--)
			{
				int offset = i;
				if (ByteHelpers.vf(buffer, ref offset) == signature)
				{
					offset = i;
					return offset;
				}
			}
			return -1;
		}
	}
}
