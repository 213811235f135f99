using Briderix.CalriTo.Zip;
using System.IO;

namespace AesSupport
{
	// Encapsulates a gzip (.gz) header structure, including the footer and the extra flags
	// read fromthe last eight (8) bytes in a gzip file.
	// References: http://www.gzip.org/zlib/rfc-gzip.html
	//             http://www.ietf.org/rfc/rfc1952.txt
	internal class GzipHeader : ZipItem
	{
		#region internal variables
		private bool isText;
		private bool hasHeaderCrc;
		private bool hasExtra;
		private bool hasName;
		private bool hasComment;

		#endregion
		#region protected variables
		protected int crcValue;
		protected string commentText;

		protected CompressionMethod method;

		#endregion

		#region public
		public int HeaderCRC
		{
			get
			{
				return crcValue;
			}
			set
			{
				crcValue = value;
			}
		}

		public string Comment
		{
			get
			{
				return commentText;
			}
			set
			{
				commentText = value;
			}
		}

		public CompressionMethod CompressionMethod
		{
			get
			{
				return method;
			}
			set
			{
				method = value;
			}
		}
		#endregion

		#region internal methods
		/// <summary>
		/// Defaults: an empty comment means the FCOMMENT flag is not set on write, and crc32 starts at
		/// 0 until a footer is read.
		/// </summary>
		internal GzipHeader() : base()
		{
			commentText = "";
			crcValue = 0;
			crc32 = 0;
		}

		public override void Build(Stream headerStream)
		{
			WriteHeader(ref headerStream);
		}

		private void WriteHeader(ref Stream output)
		{
			// magic byte
			output.WriteByte(31);

			// magic byte
			output.WriteByte(139);

			// CM 8 means its deflate
			output.WriteByte(8);

			// FLG (file flags)
			// bit values can be
			// FTEXT      0x1  The file is ASCII (text) file
			// FHCRC      0x2  A header CRC16 is present
			// FEXTRA     0x4  Extra fields are present
			// FNAME      0x8  Original file name is present
			// FCOMMENT  0x10  File comment is present
			int flags = 0;
			// Flag bits follow the table above: a name adds 8 (FNAME) and a comment adds 16
			// (FCOMMENT), so both give 24. FTEXT, FHCRC and FEXTRA are never set when writing.
			if (Name != "")
			{
				flags = flags + 8;
			}
			if (commentText != "")
			{
				flags = flags + 16;
			}

			output.WriteByte(System.Convert.ToByte(flags));

			// timestamp
			byte[] buffer = new byte[4];
			int index = 0;
			System.DateTime epoch = new System.DateTime(1970, 1, 1, 0, 0, 0);
			// Ticks are 100 ns units, so dividing by 10,000,000 gives whole seconds since 1970;
			// one day after the epoch gives 86400. Only 4 bytes are written, so only the low 32
			// bits are stored.
			long seconds = (LastModified.Ticks - epoch.Ticks) / 10000000;
			ByteHelpers.WriteUInt32(buffer, ref index, seconds);
			output.Write(buffer, 0, 4);

			// XFL
			output.WriteByte(0);

			// OS
			output.WriteByte(0);

			if (Name != "")
			{
				// filename
				buffer = new byte[path.Length + name.Length];
				// Code page 28591 (ISO-8859-1) maps each char to one byte, so the char count
				// equals the byte count written. The stored name is path followed by name.
				buffer = System.Text.Encoding.GetEncoding(28591).GetBytes(path + name);
				output.Write(buffer, 0, path.Length + name.Length);

				// null terminator as per the spec
				output.WriteByte(0);
			}

			if (commentText != "")
			{
				// comment
				buffer = new byte[commentText.Length];
				buffer = System.Text.Encoding.GetEncoding(28591).GetBytes(commentText);
				output.Write(buffer, 0, commentText.Length);

				// null terminator as per the spec
				output.WriteByte(0);
			}
		}

		/// <summary>
		/// The footer is read first because it sits in the last 8 bytes; ReadHeader then rewinds to
		/// 0. If either step fails, the result is false.
		/// </summary>
		public override bool Load(Stream srcStream)
		{
			if (!ReadFooter(srcStream))
			{
				return false;
			}

			if (!ReadHeader(srcStream))
			{
				return false;
			}

			return true;
		}

		private bool ReadHeader(Stream input)
		{
			try
			{
				// Rewind, because ReadFooter left the position at the end of the stream.
				input.Position = 0;

				if (input.ReadByte() != 31)
				{
					return false;
				}

				if (input.ReadByte() != 139)
				{
					return false;
				}

				if (input.ReadByte() != 8)
				{
					return false;
				}

				// Only compression method 8 gets past the check above, so the method is always
				// Deflate here.
				method = CompressionMethod.Deflate;

				// read the flags
				int flags = input.ReadByte();

				isText = System.Convert.ToBoolean(1 & flags);
				hasHeaderCrc = System.Convert.ToBoolean(2 & flags);
				hasExtra = System.Convert.ToBoolean(4 & flags);
				hasName = System.Convert.ToBoolean(8 & flags);
				hasComment = System.Convert.ToBoolean(16 & flags);

				// timestamp
				byte[] buffer = new byte[4];
				int index = 0;
				input.Read(buffer, 0, 4);
				long seconds = ByteHelpers.ReadUInt32(buffer, ref index);

				System.DateTime epoch = new System.DateTime(1970, 1, 1, 0, 0, 0);
				LastModified = new System.DateTime(epoch.Ticks + (seconds * 10000000));

				// Skip the XLF and OS bytes in the header
				input.Position = input.Position + 2;

				int extraLength;

				// read the extra field
				if (hasExtra)
				{
					// The extra field is a 2-byte length followed by that many bytes, which are
					// skipped without being read.
					buffer = new byte[2];
					index = 0;
					input.Read(buffer, 0, 2);
					extraLength = ByteHelpers.ReadUInt16(buffer, ref index);
					input.Position = input.Position + extraLength;
				}

				// read the original filename
				if (hasName)
				{
					// read the file name a byte at a time till we reach a 0
					string fileName = "";
					// Bytes are read up to and including the 0 terminator, which is then trimmed.
					// At end of stream ReadByte gives -1, Convert.ToChar throws, and the catch
					// returns false.
					int nextByte = -1;
					do
					{
						nextByte = input.ReadByte();
						fileName = fileName + System.Convert.ToChar(nextByte);
					} while (nextByte > 0);
					fileName = fileName.TrimEnd('\0');
					ByteHelpers.SplitPath(fileName, ref name, ref path);
				}
				else
				{
					// With no stored name, a FileStream's name between the last backslash and the
					// last dot is used. For example "C:\a\data.txt.gz" gives "data.txt".
					if (input.GetType() == typeof(FileStream))
					{
						int nameStart = ((FileStream)input).Name.LastIndexOf("\\") + 1;
						int nameLength = ((FileStream)input).Name.LastIndexOf('.') - nameStart;
						name = ((FileStream)input).Name.Substring(nameStart, nameLength);
					}
				}

				// read the comment
				if (hasComment)
				{
					// The comment is appended to commentText, so it starts from whatever value
					// commentText already holds.
					int commentByte = -1;
					do
					{
						commentByte = input.ReadByte();
						commentText = commentText + System.Convert.ToChar(commentByte);
					} while (commentByte > 0);
					commentText = commentText.TrimEnd('\0');
				}

				// read header CRC
				if (hasHeaderCrc)
				{
					buffer = new byte[2];
					index = 0;
					input.Read(buffer, 0, 2);
					crcValue = ByteHelpers.ReadUInt16(buffer, ref index);
				}

				// The compressed data runs from here up to the 8-byte footer.
				CompressedSize = input.Length - input.Position - 8;

				return true;
			}
			catch
			{
				return false;
			}
		}

		private bool ReadFooter(Stream input)
		{
			try
			{
				// The footer is 4 bytes read into crc32, then 4 bytes read into Size. A stream
				// shorter than 8 bytes throws on the Position set, and the method returns false.
				input.Position = input.Length - 8;
				byte[] buffer = new byte[8];
				int index = 0;
				input.Read(buffer, 0, 8);
				crc32 = ByteHelpers.ReadUInt32(buffer, ref index);
				Size = ByteHelpers.ReadUInt32(buffer, ref index);
				return true;
			}
			catch
			{
				return false;
			}
		}
		#endregion
	}

	internal class StoredEntry : ZipItem
	{
		public StoredEntry() : base()
		{ }
	}

	internal class EmptyItem : ZipItem
	{
		public EmptyItem() : base()
		{ }
	}

	/// <summary>
	/// Wraps the current volume's stream. When spanning, reads and writes go through spanConfig so
	/// they can cross volume boundaries.
	/// </summary>
	internal class SpanArchiveStream : Stream
	{
		#region internal variables
		internal Stream innerStream;
		private string fileName;
		private string seekMessage = "ZipArchiveStream does not support seeking.";
		private int currentVolume = -1;

		#endregion

		#region private variables
		private SpanConfiguration spanConfig;

		// the archive containing the stream
		private Archive ownerArchive;

		// indicates whether the archive is a spanning archive (one split across multiple volumes)
		private bool spanning;

		// MediaEvent Handler
		private DiskProgressCallback diskHandler;
		#endregion

		#region public
		public long BytesLeftOnCurrentVolume
		{
			get
			{
				return spanConfig.BytesLeft(innerStream, currentVolume);
			}
		}

		/// <summary>
		/// The handler is removed from the static event, so this stream is no longer referenced by
		/// it after Close.
		/// </summary>
		public override void Close()
		{
			if (innerStream != null)
			{
				innerStream.Close();
			}
			if (diskHandler != null)
			{
				SpanConfiguration.RaiseDiskEventEvent -= diskHandler;
			}
		}
		#endregion

		#region internal methods
		/// <summary>
		/// Writing constructor. AdvanceVolume moves currentVolume from -1 to 0 and opens the first
		/// volume, and the 4-byte span signature goes in before any data.
		/// </summary>
		public SpanArchiveStream(SpanConfiguration spanConfiguration, Archive archive, string name) : base()

		{
			if (spanConfiguration == null)
			{
				throw new System.InvalidOperationException("SpanConfiguration missing.");
			}
			else
			{
				spanning = true;
				spanConfig = spanConfiguration;

				// Create event handler
				diskHandler = new DiskProgressCallback(archive.RaiseDiskFromSender);
				SpanConfiguration.RaiseDiskEventEvent += diskHandler;

				// Set the archive
				ownerArchive = archive;
				fileName = name;

				// write the SPAN signature
				AdvanceVolume();
				byte[] buffer = new byte[4];
				int index = 0;
				ByteHelpers.WriteUInt32(buffer, ref index, 0x30304b50L); // write a span signature
				innerStream.Write(buffer, 0, 4);
			}
		}

		// Zip.Archive sets zipStrean to the FileStream when creating an archive from a file, and
		// a MemoryStream when creating an archive from a stream. The Load method changes the
		// stream to a span if the archive is indeed a split archive.
		// This constructor is used when extracting a self-extracting archive or a raw zip file. Its also
		// used when extracting a file from an archive (single or spanned).
		public SpanArchiveStream(Stream zipStream, string name, Archive archive) : base()

		{
			innerStream = zipStream;
			fileName = name;
			ownerArchive = archive;
			bool checkGzip = true;

			ZipHeader header = new ZipHeader(archive.Encoding);
			header.HeaderType = HeaderType.CentralDirEndRecord;
			// The end-of-central-directory record is tried first; only if it is not found is the
			// stream treated as gzip.
			if (header.Load(innerStream))
			{
				// This is a zip archive
				ownerArchive.format = Format.Zip;

				ownerArchive.Comment = header.ArchiveComment;
				int cdStartDisk = header.CDEndRecord.centralDirStartDisk; // disk number containing the CD
				currentVolume = header.CDEndRecord.diskNumber; // this disk number
				long cdOffset = header.CDEndRecord.centralDirOffset; // offset of the start of the Central Dir
				long cdSize = header.CDEndRecord.centralDirSize; // Size of the Central Dir

				// If the CDEndRecord.CDStartDiskNum is greater than zero, then the start of Central
				// Directory is not on the current stream. If CDEndRecord.DiskNumber is greater than zero,
				// then  CDEndRecord was not found on the current stream so the archive isspanned.
				if (cdStartDisk > 0 || currentVolume > 0)
				{
					spanning = true;
				}
				else
				{
					// Determine whether this is a true spanned archive. Only check contents if it is a file stream
					spanning = header.IsSpannedArchive(zipStream);
				}

				if (spanning)
				{
					// Open other stream if it is a split archive
					spanConfig = new SpanConfiguration(archive);

					// flash detection (C:\)
					if (zipStream is FileStream)
					{
						string path = ((FileStream)zipStream).Name;
						string drive = path.Substring(0, 1) + ":\\";
						spanConfig.IsRemovableMedia = spanConfig.IsRemovableDrive(drive);
					}

					diskHandler = new DiskProgressCallback(archive.RaiseDiskFromSender);
					spanConfig.RaiseDiskEventEvent += diskHandler;

					// We need to do this because the last volume is generally truncated, we need to
					// change to that volume before reading the Central Directory unless the Central
					// Directory only exists on the current volume and this is the last volume
					spanConfig.LastVolumeNum = currentVolume;

					// position the zip stream to the start of the Central Dir
					spanConfig.SeekVolume(this, cdStartDisk, (int)cdOffset, true);
					// After positioning, the volume that holds the central directory start is the
					// current one.
					currentVolume = cdStartDisk;
				}
				else
				{
					// this is not a spanned archive, so seek to the start of the Central Directory
					innerStream.Position = header.CDEndRecord.centralDirOffset;
				}

				// the central directory size must fit in a buffer and, for a single volume,
				// within the bytes that follow its start offset
				if (cdSize < 0 || cdSize > int.MaxValue ||
					(spanConfig == null && cdSize > innerStream.Length - innerStream.Position))
				{
					throw new ZipException(ErrorCode.CDEndRecordNotFound);
				}

				// read the central directory
				byte[] cdBuffer = new byte[cdSize];
				MemoryStream cdStream = new MemoryStream();

				if (spanConfig == null)
				{
					innerStream.Read(cdBuffer, 0, (int)cdSize);
				}
				else
				{
					spanConfig.Read(ref innerStream, ref currentVolume, cdBuffer, 0, (int)cdSize);
				}

				cdStream.Write(cdBuffer, 0, (int)cdSize);
				cdStream.Position = 0;
				bool loaded = true;

				// go through each central directory entry
				for (int index = 0; index < header.CDEndRecord.totalEntries; index++)
				{
					ZipHeader entryHeader = new ZipHeader(archive.Encoding);
					entryHeader.HeaderType = HeaderType.CentralDirEntry;
					loaded = entryHeader.Load(cdStream);
					if (loaded == false)
					{
						ownerArchive.ThrowError(ErrorCode.CDSignatureNotFound);
					}
					// An entry carrying a volume label sets the archive label and is not added as
					// an item.
					if (entryHeader.VolumeLabel.Length > 0)
					{
						ownerArchive.volumeLabel = entryHeader.VolumeLabel;
					}
					else
					{
						// Only add archives. Not directories inside archives.

						ArchiveItem item = new ArchiveItem(entryHeader, this, ownerArchive);
						ownerArchive.itemList.Add(item);
					}
				}
				// close util the last disk
				if (spanConfig != null)
				{
					// Move back to volume 0 once the directory has been read, so both branches
					// leave currentVolume at 0.
					spanConfig.SeekVolume(this, 0, 0, true);
				}
				currentVolume = 0;
			}
			else
			{
				// there is no zip central dir, so lets check for a gz header
				if (checkGzip)
				{
					GzipHeader gzipHeader = new GzipHeader();
					// If gzip loading also fails, the inner stream is closed and nulled before the
					// throw, so it is not left open.
					if (gzipHeader.Load(innerStream))
					{
						ownerArchive.format = Format.Gzip;
						ArchiveItem gzipItem = new ArchiveItem(gzipHeader, this, ownerArchive);
						gzipItem.sourceFileName = gzipHeader.Name;

						ownerArchive.itemList.Add(gzipItem);
					}
					else
					{
						// Clean up
						innerStream.Close();
						innerStream = null;
						throw new ZipException(ErrorCode.CDEndRecordNotFound);
					}
				}
			}
		}

		#endregion

		#region public
		public bool Spanning
		{
			get
			{
				return spanning;
			}
		}

		public SpanConfiguration SpanConfiguration
		{
			get
			{
				return spanConfig;
			}
		}

		public string Name
		{
			get
			{
				return fileName;
			}
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			if (spanning)
			{
				return spanConfig.Read(ref innerStream, ref currentVolume, buffer, offset, count);
			}
			else
			{
				return innerStream.Read(buffer, offset, count);
			}
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			// internally handle writing creating extra volumes for a spanning archive

			SpanConfiguration.Write(ref innerStream, ref currentVolume, buffer, offset, count);
		}

		public override void Flush()
		{
			innerStream.Close();

			// rename the file (add index numbers to the name, and extensions?)
			if (!SpanConfiguration.IsRemovableMedia)
			{
				try
				{
					File.Delete(fileName);
				}
				catch
				{
					// do nothing
				}
				File.Move(((FileStream)innerStream).Name, fileName);
			}
		}

		public override void SetLength(long value)
		{
			throw new System.NotSupportedException(seekMessage);
		}

		public override long Seek(long offset, System.IO.SeekOrigin origin)
		{
			throw new System.NotSupportedException(seekMessage);
		}

		public override bool CanRead
		{
			get
			{
				return true;
			}
		}

		public override bool CanSeek
		{
			get
			{
				return false;
			}
		}

		public override bool CanWrite
		{
			get
			{
				return true;
			}
		}

		public override long Length
		{
			get
			{
				return innerStream.Length;
			}
		}

		public override long Position
		{
			get
			{
				return innerStream.Position;
			}
			set
			{
				innerStream.Position = value;
			}
		}

		public int CurrentVolume
		{
			get
			{
				return currentVolume;
			}
			set
			{
				currentVolume = value;
			}
		}

		public long CurrentOffset
		{
			get
			{
				return innerStream.Position;
			}
		}
		#endregion

		#region privates
		/// <summary>
		/// Pre-increment: the first call, made with currentVolume at -1, creates volume 0.
		/// </summary>
		public long AdvanceVolume()
		{
			// try the next incremental volume

			// always set current volume before opening the archive
			int volume = currentVolume = currentVolume + 1;
			return CreateVolume(volume);
		}

		public long CreateVolume(int volume)
		{
			// Volume 0 becomes ".z01". From index 9 on, the ".z" prefix is used, so index 9 gives
			// ".z10" and index 10 gives ".z11".
			volume = volume + 1; // zip volumes start with .z01 but volume starts with 0
			long volumeSize = 0;

			// try the next incremental volume
			string baseName = "";

			// The base name is cut at the last ".z", ignoring case. This also matches ".zip", so
			// "Data.ZIP" gives "Data".
			int extensionIndex = fileName.ToLower().LastIndexOf(".z");

			if (extensionIndex == -1)
			{
				baseName = fileName;
			}
			else
			{
				baseName = fileName.Substring(0, extensionIndex);
			}
			if (spanConfig.IsRemovableMedia)
			{
				volumeSize = spanConfig.OpenRemovableVolume(ref innerStream, fileName, volume, false);
			}
			else
			{
				string volumeName = baseName;
				string extension = ".z0";
				if (volume > 9)
				{
					extension = ".z";
				}
				extension = extension + volume;
				volumeName = volumeName + extension;

				innerStream = ByteHelpers.OpenFile(volumeName, FileMode.Create, FileAccess.Write, FileShare.None);

				if (innerStream == null)
				{
					ownerArchive.ThrowError(ErrorCode.FileCreationFailed);
				}

				// The first-part size applies only to volume 0, and only when both sizes are
				// positive; every other case uses partSize.
				if (currentVolume == 0 && spanConfig.firstPartSize > 0 && spanConfig.partSize > 0)
				{
					volumeSize = spanConfig.firstPartSize;
				}
				else
				{
					volumeSize = spanConfig.partSize;
				}

				// A size of zero or less raises ImproperSpanSize.
				if (volumeSize <= 0)
				{
					ownerArchive.ThrowError(ErrorCode.ImproperSpanSize);
				}
			}
			return volumeSize;
		}
		#endregion
	}
}
