using System;
using System.IO;
using AesSupport;
using LicenseValidation;

namespace Briderix.CalriTo.Zip
{
    /// <summary>
    /// One item of an Archive: a file, folder or stream to be zipped, or an entry of an opened zip or
    /// gzip archive that can be unzipped, or zipped again as it is.
    /// </summary>
    public class ArchiveItem
    {
        // Signature of a local file header
        private const int LocalFileSignature = 0x04034B50;

        // Size of the buffers used for copying, compressing and encrypting
        private const int BufferSize = 32768;

        private Archive parentArchive;
        private string name = "";
        private string path = "";
        private long size;
        private FileAttributes attributes = FileAttributes.Archive;
        private Stream uncompressedData;
        private CompressionMethod compressionMethod = CompressionMethod.Deflate;
        private bool compressionMethodSet;
        private long reportedBytes;

        // Header and volume stream of an item read from an archive
        private ZipItem header;
        private SpanArchiveStream source;

        // State of Archive.Write, which hands the archive over in pieces
        private MemoryStream pushHeader;
        private Unpacker pushUnpacker;
        private FileStream pushFile;
        private long pushLeft;
        private bool pushDone;

        /// <summary>
        /// Name of the source file, as it was given.
        /// </summary>
        internal string sourceFileName;

        /// <summary>
        /// Absolute folder of the source file, with '/' and a trailing '/'.
        /// </summary>
        internal string sourceFolder;

        /// <summary>
        /// Password of this item; when empty the archive's Password is used.
        /// </summary>
        internal string ny;

        internal DateTime lastModified = DateTime.Now;

        #region Constructors

        internal ArchiveItem(Archive parent)
        {
            parentArchive = parent;
        }

        /// <summary>
        /// An item read from an archive: a ZipHeader of the central directory, or the GzipHeader.
        /// </summary>
        internal ArchiveItem(ZipItem header, SpanArchiveStream source, Archive archive) : this(archive)
        {
            string directory = "";
            this.header = header;
            this.source = source;
            // A gzip name may carry the folder of the file it came from; only its name is kept.
            ByteHelpers.SplitPath(header.Name, ref name, ref directory);
            path = header.Path;
            size = header.Size;
            lastModified = header.LastModified;
            attributes = header.FileAttribute;
        }

        /// <summary>
        /// An item for the given file or folder.
        /// </summary>
        public ArchiveItem(string fileName) : this((Archive)null)
        {
            string full = System.IO.Path.GetFullPath(fileName).Replace('\\', '/');
            ByteHelpers.SplitPath(full, ref sourceFileName, ref sourceFolder);
            name = sourceFileName;
            ReadFileInfo(fileName);
        }

        /// <summary>
        /// An item for the data of the stream, read from its start when the archive is zipped.
        /// </summary>
        public ArchiveItem(Stream stream) : this((Archive)null)
        {
            uncompressedData = stream;
            size = stream.Length;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the name of the item in the archive, without its folder.
        /// </summary>
        public string Name
        {
            get { return name; }
            set { name = (value != null) ? value : ""; }
        }

        /// <summary>
        /// Gets or sets the folder of the item in the archive: relative, with '/' and a trailing '/',
        /// or "".
        /// </summary>
        public string Path
        {
            get { return path; }
            set
            {
                string folder = (value != null) ? value.Replace('\\', '/') : "";
                while (folder.IndexOf("//") >= 0)
                {
                    folder = folder.Replace("//", "/");
                }
                if (folder.Length > 1 && folder[1] == ':')
                {
                    folder = folder.Substring(2);
                }
                while (folder.StartsWith("/") || folder.StartsWith("./"))
                {
                    folder = folder.Substring(folder.IndexOf('/') + 1);
                }
                path = (folder.Length > 0 && !folder.EndsWith("/")) ? folder + "/" : folder;
            }
        }

        /// <summary>
        /// Gets or sets the uncompressed size.
        /// </summary>
        public long Size
        {
            get { return size; }
            set { size = value; }
        }

        /// <summary>
        /// Sets the name of the source file, which the item takes as its name.
        /// </summary>
        public string SrcName
        {
            set { Name = value; }
        }

        /// <summary>
        /// Sets the stream whose data is zipped.
        /// </summary>
        public Stream UncompressedData
        {
            set { uncompressedData = value; }
        }

        public FileAttributes Attributes
        {
            get { return attributes; }
            set { attributes = value; }
        }

        /// <summary>
        /// Gets or sets the compression method; until it is set, the archive's DefaultCompressionMethod
        /// is used.
        /// </summary>
        public CompressionMethod CompressionMethod
        {
            get { return compressionMethodSet ? compressionMethod : parentArchive.DefaultCompressionMethod; }
            set
            {
                compressionMethod = value;
                compressionMethodSet = true;
            }
        }

        public Archive ParentArchive
        {
            get { return parentArchive; }
            set { parentArchive = value; }
        }

        private bool Aborting
        {
            get { return parentArchive != null && parentArchive.ThreadSafe.Aborting; }
        }

        /// <summary>
        /// Bytes handled at a time: at most ProgressSize kilobytes, so that Progress comes as often as set.
        /// </summary>
        private int ChunkSize
        {
            get { return (int)Math.Min(BufferSize, parentArchive.ProgressSize * 1024L); }
        }

        private string Password
        {
            get { return (ny != null && ny.Length > 0) ? ny : parentArchive.Password; }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Unzips the item into the destination stream.
        /// </summary>
        public void Unzip(Stream destination)
        {
            Unzip(parentArchive.PreservePath, parentArchive.Overwrite, destination);
        }

        #endregion

        #region Archive support

        /// <summary>
        /// Takes size, time and attributes of the source file or folder.
        /// </summary>
        internal void ReadFileInfo(string fileName)
        {
            if (Directory.Exists(fileName))
            {
                attributes = FileAttributes.Directory;
                size = 0;
                lastModified = Directory.GetLastWriteTime(fileName);
            }
            else
            {
                FileInfo info = new FileInfo(fileName);
                attributes = info.Attributes;
                size = info.Length;
                lastModified = info.LastWriteTime;
            }
        }

        /// <summary>
        /// Asks the running operation to stop.
        /// </summary>
        internal void Abort()
        {
            if (parentArchive != null)
            {
                parentArchive.ThreadSafe.Aborting = true;
            }
        }

        /// <summary>
        /// Lets go of the streams of the item.
        /// </summary>
        internal void ReleaseStreams()
        {
            if (pushFile != null)
            {
                pushFile.Close();
            }
            pushFile = null;
            pushUnpacker = null;
            pushHeader = null;
            uncompressedData = null;
            source = null;
        }

        /// <summary>
        /// Raises the Progress event of the archive.
        /// </summary>
        internal void RaiseProgress(ProgressEventArgs args)
        {
            if (parentArchive != null)
            {
                parentArchive.RaiseProgress(args);
            }
        }

        /// <summary>
        /// Writes the item at the position of destination: local header, then the compressed and
        /// encrypted data, and fills cdEntry for the central directory. The data is compressed first
        /// (into memory, or a temporary file when larger than MaxMemoryStreamSize), because the header
        /// carries its CRC and size. An item of an opened archive is copied as it is.
        /// </summary>
        internal ErrorCode Zip(Stream destination, ZipHeader cdEntry)
        {
            ZipHeader zipHeader = header as ZipHeader;
            bool copy = zipHeader != null && source != null && size > 0;
            Stream data = null;
            Stream pack = null;
            int method = 0;
            long crc = 0;
            long compressedSize = 0;
            Encryption encryption = Encryption.None;

            try
            {
                if (copy)
                {
                    SeekData(zipHeader);
                    method = (zipHeader.CurrCDEntry.compressionMethod == 99) ? zipHeader.AESInfo.compressionMethod : zipHeader.CurrCDEntry.compressionMethod;
                    crc = zipHeader.crc32;
                    compressedSize = zipHeader.CompressedSize;
                    encryption = zipHeader.Encryption;
                }
                else
                {
                    try
                    {
                        data = OpenData();
                    }
                    catch (Exception)
                    {
                        parentArchive.RaiseException(parentArchive.IndexOfItem(this), new ZipException(ErrorCode.FileNotFound));
                        return ErrorCode.FileNotFound;
                    }

                    bool deflate = CompressionMethod == CompressionMethod.Deflate;
                    pack = NewPackStream();
                    if (data != null && !Pack(data, pack, deflate, ref crc))
                    {
                        return ErrorCode.Abort;
                    }

                    // Empty items (folders, volume labels, empty files) are stored without encryption.
                    if (size > 0)
                    {
                        method = deflate ? 8 : 0;
                        encryption = parentArchive.DefaultEncryption;
                    }
                    if (encryption != Encryption.None && Password.Length == 0)
                    {
                        throw new ZipException(ErrorCode.PasswordEmpty);
                    }
                    compressedSize = pack.Length + Overhead(encryption);
                }

                ZipHeader local = new ZipHeader(parentArchive.Encoding);
                local.HeaderType = HeaderType.Local;
                Fill(local, method, encryption, crc, compressedSize);
                Fill(cdEntry, method, encryption, crc, compressedSize);

                SpanArchiveStream span = destination as SpanArchiveStream;
                if (span != null)
                {
                    // A local header is not split across volumes.
                    if (local.HeaderSize > span.BytesLeftOnCurrentVolume)
                    {
                        span.innerStream.Close();
                        span.AdvanceVolume();
                    }
                    cdEntry.CurrCDEntry.localHeaderOffset = span.Position;
                    cdEntry.CurrCDEntry.diskNumberStart = span.CurrentVolume;
                }

                local.Build(destination);
                if (copy)
                {
                    Copy(source, destination, compressedSize);
                }
                else
                {
                    WritePacked(pack, destination, encryption, crc);
                }
                RaiseProgress(new ProgressEventArgs(Status.Zipping, this, size));
                return ErrorCode.OK;
            }
            finally
            {
                if (pack != null)
                {
                    pack.Close();
                }
                if (data != null && data != uncompressedData)
                {
                    data.Close();
                }
            }
        }

        /// <summary>
        /// Unzips the item into destination, or, when it is null, into the DestinationDirectory of the
        /// archive (with the item's folder when preservePath is set), keeping or replacing a file
        /// that exists as overwrite says.
        /// </summary>
        internal void Unzip(bool preservePath, Overwrite overwrite, Stream destination)
        {
            if (header == null || source == null)
            {
                return;
            }
            if (destination != null)
            {
                Extract(destination);
                return;
            }

            FileStream file = CreateTarget(preservePath, overwrite);
            if (file == null)
            {
                return;
            }
            try
            {
                Extract(file);
            }
            catch
            {
                CloseTarget(file, true);
                throw;
            }
            CloseTarget(file, false);
        }

        /// <summary>
        /// Takes the next bytes that Archive.Write receives: the local header of this item, then its
        /// data, which is unzipped as it comes into the DestinationDirectory of the archive. Returns
        /// true once the item is complete.
        /// </summary>
        internal bool Push(byte[] buffer, ref int offset, ref int count)
        {
            if (pushDone)
            {
                return true;
            }

            while (pushUnpacker == null)
            {
                if (pushHeader == null)
                {
                    pushHeader = new MemoryStream();
                }
                byte[] bytes = pushHeader.GetBuffer();
                int have = (int)pushHeader.Length;
                int need = 30;
                int index = 0;
                if (have >= 4 && ByteHelpers.ReadInt32(bytes, ref index) != LocalFileSignature)
                {
                    EndOfItems();
                    offset += count;
                    count = 0;
                    return false;
                }
                if (have >= 30)
                {
                    index = 26;
                    need += ByteHelpers.ReadUInt16(bytes, ref index);
                    need += ByteHelpers.ReadUInt16(bytes, ref index);
                }
                if (have == need)
                {
                    StartPush();
                    break;
                }
                if (count == 0)
                {
                    return false;
                }
                int part = Math.Min(need - have, count);
                pushHeader.Write(buffer, offset, part);
                offset += part;
                count -= part;
            }

            try
            {
                int part = (int)Math.Min(count, pushLeft);
                pushUnpacker.Feed(buffer, offset, part);
                offset += part;
                count -= part;
                pushLeft -= part;
                if (pushLeft > 0)
                {
                    return false;
                }
                pushUnpacker.End();
                RaiseProgress(new ProgressEventArgs(Status.Unzipping, this, size));
            }
            catch
            {
                if (pushFile != null)
                {
                    CloseTarget(pushFile, true);
                    pushFile = null;
                }
                throw;
            }

            if (pushFile != null)
            {
                CloseTarget(pushFile, false);
                pushFile = null;
            }
            pushDone = true;
            return true;
        }

        #endregion

        #region Zipping

        private Stream OpenData()
        {
            if (uncompressedData != null)
            {
                if (uncompressedData.CanSeek)
                {
                    uncompressedData.Position = 0;
                }
                return uncompressedData;
            }
            if (sourceFileName == null || sourceFolder == null || (attributes & FileAttributes.Directory) == FileAttributes.Directory)
            {
                return null;
            }
            return new FileStream(sourceFolder + sourceFileName, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        private Stream NewPackStream()
        {
            if (size <= parentArchive.MaxMemoryStreamSize)
            {
                return new MemoryStream();
            }
            string directory = parentArchive.TempFileDirectory;
            if (directory.Length == 0)
            {
                directory = System.IO.Path.GetTempPath();
            }
            return new FileStream(System.IO.Path.Combine(directory, System.IO.Path.GetRandomFileName()),
                FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose);
        }

        /// <summary>
        /// Reads all data, computes its CRC, and writes it (deflated or stored) to pack. Sets the
        /// size to the bytes read. False when the operation was aborted.
        /// </summary>
        private bool Pack(Stream data, Stream pack, bool deflate, ref long crc)
        {
            UtilityStream reader = new UtilityStream(data, true, 0L);
            ZlibStream deflater = null;
            if (deflate)
            {
                CompressionLevel level = parentArchive.CompressionLevel;
                deflater = new ZlibStream();
                deflater.InitDeflate((level == CompressionLevel.Low) ? 1 : ((level == CompressionLevel.High) ? 9 : 6), -15);
            }

            byte[] buffer = new byte[ChunkSize];
            byte[] packed = new byte[BufferSize];
            long done = 0;
            int count;
            reportedBytes = 0;
            if (size > 0)
            {
                RaiseProgress(new ProgressEventArgs(Status.Zipping, this, 0));
            }
            while ((count = reader.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (Aborting)
                {
                    return false;
                }
                if (deflater == null)
                {
                    pack.Write(buffer, 0, count);
                }
                else
                {
                    Deflate(deflater, buffer, count, 0, pack, packed);
                }
                done += count;
                Progress(Status.Zipping, done);
            }
            if (deflater != null)
            {
                Deflate(deflater, buffer, 0, 4, pack, packed);
                deflater.EndDeflate();
            }

            size = done;
            crc = reader.Crc;
            if (done == 0)
            {
                pack.SetLength(0);
            }
            return true;
        }

        private static void Deflate(ZlibStream deflater, byte[] input, int count, int flush, Stream pack, byte[] packed)
        {
            deflater.NextIn = input;
            deflater.NextInIndex = 0;
            deflater.AvailableIn = count;
            do
            {
                deflater.NextOut = packed;
                deflater.NextOutIndex = 0;
                deflater.AvailableOut = packed.Length;
                if (deflater.Deflate(flush) < 0)
                {
                    throw new InvalidOperationException(deflater.Message);
                }
                pack.Write(packed, 0, packed.Length - deflater.AvailableOut);
            } while (deflater.AvailableOut == 0);
        }

        /// <summary>
        /// Writes the packed data to destination, encrypted: PKWARE with its 12-byte header, AES with
        /// salt and password verifier before and the authentication code after the data.
        /// </summary>
        private void WritePacked(Stream pack, Stream destination, Encryption encryption, long crc)
        {
            EncryptionBase cipher = null;
            if (encryption == Encryption.Standard)
            {
                byte[] encryptionHeader = new byte[12];
                cipher = new ZipCipher(Password, crc, encryptionHeader, true);
                destination.Write(encryptionHeader, 0, 12);
            }
            else if (encryption != Encryption.None)
            {
                byte[] salt = new byte[0];
                byte[] passwordVerifier = new byte[2];
                cipher = new AesEncryptor(Password, passwordVerifier, ref salt, true, encryption);
                destination.Write(salt, 0, salt.Length);
                destination.Write(passwordVerifier, 0, 2);
            }

            byte[] buffer = new byte[BufferSize];
            int count;
            pack.Position = 0;
            while ((count = pack.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (cipher != null)
                {
                    cipher.Encrypt(buffer, 0, count);
                }
                destination.Write(buffer, 0, count);
            }

            if (cipher is AesEncryptor)
            {
                byte[] authenticationCode = new byte[10];
                ((AesEncryptor)cipher).VerifyAuthCode(authenticationCode);
                destination.Write(authenticationCode, 0, 10);
            }
        }

        private void Fill(ZipHeader zipHeader, int method, Encryption encryption, long crc, long compressedSize)
        {
            zipHeader.name = name;
            zipHeader.path = path;
            // Names that the archive's encoding cannot hold also go into the Unicode path field.
            zipHeader.writeUnicodePath = parentArchive.Encoding.GetString(parentArchive.Encoding.GetBytes(path + name)) != path + name;
            zipHeader.Size = size;
            zipHeader.CompressedSize = compressedSize;
            zipHeader.crc32 = crc;
            zipHeader.LastModified = lastModified;
            zipHeader.FileAttribute = attributes;
            zipHeader.Encryption = encryption;
            if (zipHeader.CurrLocalHeader != null)
            {
                zipHeader.CurrLocalHeader.compressionMethod = method;
            }
            if (zipHeader.CurrCDEntry != null)
            {
                zipHeader.CurrCDEntry.compressionMethod = method;
                zipHeader.CurrCDEntry.crc32 = crc;
                zipHeader.CurrCDEntry.compressedSize = compressedSize;
                zipHeader.CurrCDEntry.uncompressedSize = size;
            }
        }

        /// <summary>
        /// Bytes that the encryption adds to the data.
        /// </summary>
        private static int Overhead(Encryption encryption)
        {
            switch (encryption)
            {
                case Encryption.None:
                    return 0;
                case Encryption.Standard:
                    return 12;
                default:
                    return SaltLength(encryption) + 2 + 10;
            }
        }

        private static int SaltLength(Encryption encryption)
        {
            return (encryption == Encryption.Aes128Bit) ? 8 : ((encryption == Encryption.Aes192Bit) ? 12 : 16);
        }

        private static void Copy(Stream from, Stream to, long count)
        {
            byte[] buffer = new byte[BufferSize];
            while (count > 0)
            {
                int read = from.Read(buffer, 0, (int)Math.Min(count, buffer.Length));
                if (read <= 0)
                {
                    throw new EndOfStreamException();
                }
                to.Write(buffer, 0, read);
                count -= read;
            }
        }

        #endregion

        #region Unzipping

        /// <summary>
        /// Positions the volume stream at the data of the item, behind its local header.
        /// </summary>
        private void SeekData(ZipHeader zipHeader)
        {
            if (source.Spanning)
            {
                source.SpanConfiguration.SeekVolume(source, zipHeader.CurrCDEntry.diskNumberStart, (int)zipHeader.CurrCDEntry.localHeaderOffset, true);
            }
            else
            {
                source.Position = zipHeader.CurrCDEntry.localHeaderOffset;
            }

            ZipHeader local = new ZipHeader(parentArchive.Encoding);
            local.HeaderType = HeaderType.Local;
            local.CurrCDEntry = zipHeader.CurrCDEntry;
            if (!local.Load(source))
            {
                throw new ZipException(ErrorCode.CDSignatureNotFound);
            }
        }

        private void Extract(Stream destination)
        {
            ZipHeader zipHeader = header as ZipHeader;
            int method = 8;
            Encryption encryption = Encryption.None;
            long check = header.crc32;
            long crc = header.crc32;

            if (zipHeader == null)
            {
                // gzip: the deflate data ends before the 8-byte footer.
                source.Position = source.Length - 8 - header.CompressedSize;
            }
            else
            {
                SeekData(zipHeader);
                method = zipHeader.CurrCDEntry.compressionMethod;
                encryption = zipHeader.Encryption;
                if (method == 99)
                {
                    method = zipHeader.AESInfo.compressionMethod;
                    if (zipHeader.AESInfo.vendorVersion == 2)
                    {
                        crc = -1;   // AE-2 stores no CRC
                    }
                }
                if ((zipHeader.CurrCDEntry.flags & 8) != 0)
                {
                    // With a data descriptor the PKWARE check byte is the high byte of the time.
                    check = (long)zipHeader.CurrCDEntry.dosTime << 16;
                }
            }

            Unpacker unpacker = new Unpacker(this, destination, method, encryption, check, crc, header.CompressedSize);
            if (size > 0)
            {
                RaiseProgress(new ProgressEventArgs(Status.Unzipping, this, 0));
            }
            byte[] buffer = new byte[BufferSize];
            for (long left = header.CompressedSize; left > 0; )
            {
                int read = source.Read(buffer, 0, (int)Math.Min(left, buffer.Length));
                if (read <= 0)
                {
                    throw new EndOfStreamException();
                }
                unpacker.Feed(buffer, 0, read);
                left -= read;
            }
            unpacker.End();
            RaiseProgress(new ProgressEventArgs(Status.Unzipping, this, size));
        }

        /// <summary>
        /// Reads the local header collected by Archive.Write and prepares the unzipping of the data.
        /// </summary>
        private void StartPush()
        {
            ZipHeader local = new ZipHeader(parentArchive.Encoding);
            local.HeaderType = HeaderType.Local;
            pushHeader.Position = 0;
            local.Load(pushHeader);

            LocalFileHeader fields = local.CurrLocalHeader;
            if ((fields.flags & 8) != 0)
            {
                throw new NotSupportedException("Items with a data descriptor cannot be unzipped while they are written.");
            }
            header = local;
            name = local.Name;
            path = local.Path;
            size = local.Size;
            lastModified = local.LastModified;
            attributes = local.FileAttribute;

            int method = fields.compressionMethod;
            Encryption encryption = ((fields.flags & 1) != 0) ? Encryption.Standard : Encryption.None;
            long crc = local.crc32;
            // The AES field of the local header: vendor version, "AE", strength, real method.
            for (int index = 0; method == 99 && index + 11 <= fields.extraLength; )
            {
                int fieldId = ByteHelpers.ReadUInt16(fields.extraField, ref index);
                int fieldLength = ByteHelpers.ReadUInt16(fields.extraField, ref index);
                if (fieldId == 39169)
                {
                    int version = ByteHelpers.ReadUInt16(fields.extraField, ref index);
                    encryption = (Encryption)(fields.extraField[index + 2] + 1);
                    index += 3;
                    method = ByteHelpers.ReadUInt16(fields.extraField, ref index);
                    if (version == 2)
                    {
                        crc = -1;
                    }
                    break;
                }
                index += fieldLength;
            }

            pushFile = CreateTarget(parentArchive.PreservePath, parentArchive.Overwrite);
            pushUnpacker = new Unpacker(this, (pushFile != null) ? (Stream)pushFile : Stream.Null, method, encryption, local.crc32, crc, local.CompressedSize);
            pushLeft = local.CompressedSize;
        }

        /// <summary>
        /// Archive.Write handed over the central directory instead of another item.
        /// </summary>
        private void EndOfItems()
        {
            parentArchive.itemList.Remove(this);
            parentArchive.archiveEnded = true;
            if (parentArchive.Count > 0)
            {
                ArchiveItem last = parentArchive[parentArchive.Count - 1];
                last.RaiseProgress(new ProgressEventArgs(Status.EndUnzip, last, last.Size));
            }
        }

        /// <summary>
        /// Creates the file of the item in the DestinationDirectory of the archive. Null for folders
        /// (which are created when the path is preserved) and for files that exist and must not be
        /// overwritten.
        /// </summary>
        private FileStream CreateTarget(bool preservePath, Overwrite overwrite)
        {
            string directory = parentArchive.DestinationDirectory;
            if (!ByteHelpers.EndsWithSeparator(directory))
            {
                directory += "/";
            }
            if (preservePath)
            {
                directory += path;
            }
            Directory.CreateDirectory(directory);

            string fileName = directory + name;
            if ((attributes & FileAttributes.Directory) == FileAttributes.Directory)
            {
                return null;
            }
            if (File.Exists(fileName))
            {
                if (overwrite == Overwrite.Never)
                {
                    return null;
                }
                File.SetAttributes(fileName, FileAttributes.Normal);
            }
            return new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None);
        }

        /// <summary>
        /// Closes the unzipped file, and deletes it when unzipping failed; otherwise it gets the time
        /// and attributes of the item.
        /// </summary>
        private void CloseTarget(FileStream file, bool failed)
        {
            file.Close();
            if (failed)
            {
                File.Delete(file.Name);
                return;
            }
            File.SetLastWriteTime(file.Name, lastModified);
            FileAttributes kept = attributes & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System | FileAttributes.Archive);
            if (kept != 0)
            {
                File.SetAttributes(file.Name, kept);
            }
        }

        /// <summary>
        /// Raises a Progress event every ProgressSize kilobytes; the last one of an item is raised by
        /// the caller.
        /// </summary>
        private void Progress(Status status, long done)
        {
            if (done < size && done - reportedBytes >= parentArchive.ProgressSize * 1024L)
            {
                reportedBytes = done;
                RaiseProgress(new ProgressEventArgs(status, this, done));
            }
        }

        /// <summary>
        /// Unzips the bytes of one item as they come: the encryption header (PKWARE 12 bytes, AES salt
        /// and password verifier), the data, and the 10-byte AES authentication code.
        /// </summary>
        private sealed class Unpacker
        {
            private ArchiveItem item;
            private UtilityStream output;
            private ZlibStream inflater;
            private EncryptionBase cipher;
            private Encryption encryption;
            private long check;
            private long crc;
            private byte[] encryptionHeader;
            private int encryptionHeaderCount;
            private long dataLeft;
            private byte[] authenticationCode;
            private int authenticationCodeCount;
            private byte[] work = new byte[BufferSize];
            private byte[] unpacked;
            private long done;

            /// <summary>
            /// check is the value whose high byte ends the PKWARE header, crc the CRC to compare with
            /// at the end (-1 for none).
            /// </summary>
            internal Unpacker(ArchiveItem item, Stream destination, int method, Encryption encryption, long check, long crc, long compressedSize)
            {
                this.item = item;
                this.encryption = encryption;
                this.check = check;
                this.crc = crc;
                bool aes = encryption >= Encryption.Aes128Bit;
                if (encryption != Encryption.None && item.Password.Length == 0)
                {
                    throw new ZipException(ErrorCode.PasswordRequired);
                }
                encryptionHeader = new byte[aes ? SaltLength(encryption) + 2 : ((encryption == Encryption.Standard) ? 12 : 0)];
                authenticationCode = new byte[aes ? 10 : 0];
                dataLeft = compressedSize - encryptionHeader.Length - authenticationCode.Length;
                if (method == 8)
                {
                    inflater = new ZlibStream();
                    inflater.InitInflate(-15);
                }
                else if (method != 0)
                {
                    throw new NotSupportedException("Compression method " + method + " is not supported.");
                }
                output = new UtilityStream(destination, true, 0L);
                unpacked = new byte[item.ChunkSize];
                item.reportedBytes = 0;
            }

            internal void Feed(byte[] buffer, int offset, int count)
            {
                while (count > 0)
                {
                    int part;
                    if (encryptionHeaderCount < encryptionHeader.Length)
                    {
                        part = Math.Min(count, encryptionHeader.Length - encryptionHeaderCount);
                        Array.Copy(buffer, offset, encryptionHeader, encryptionHeaderCount, part);
                        encryptionHeaderCount += part;
                        if (encryptionHeaderCount == encryptionHeader.Length)
                        {
                            StartCipher();
                        }
                    }
                    else if (dataLeft > 0)
                    {
                        part = (int)Math.Min(Math.Min(count, dataLeft), work.Length);
                        Array.Copy(buffer, offset, work, 0, part);
                        if (cipher != null)
                        {
                            cipher.Decrypt(work, 0, part);
                        }
                        dataLeft -= part;
                        Write(part, 0);
                    }
                    else
                    {
                        part = Math.Min(count, authenticationCode.Length - authenticationCodeCount);
                        if (part == 0)
                        {
                            return;
                        }
                        Array.Copy(buffer, offset, authenticationCode, authenticationCodeCount, part);
                        authenticationCodeCount += part;
                    }
                    offset += part;
                    count -= part;
                }
            }

            /// <summary>
            /// Finishes the data and checks the AES authentication code and the CRC.
            /// </summary>
            internal void End()
            {
                if (encryptionHeaderCount < encryptionHeader.Length || dataLeft > 0 || authenticationCodeCount < authenticationCode.Length)
                {
                    throw new EndOfStreamException();
                }
                if (inflater != null)
                {
                    Write(0, 4);
                    inflater.EndInflate();
                }
                if (authenticationCode.Length > 0)
                {
                    byte[] expected = new byte[10];
                    ((AesEncryptor)cipher).VerifyAuthCode(expected);
                    if (!ByteHelpers.BytesEqual(expected, authenticationCode))
                    {
                        throw new ZipException(ErrorCode.AESAuthenticationCodeMismatch);
                    }
                }
                if (crc >= 0 && output.Crc != crc)
                {
                    throw Damaged("The CRC of the unzipped data does not match.");
                }
                output.Flush();
            }

            private void StartCipher()
            {
                if (encryption == Encryption.Standard)
                {
                    ZipCipher zipCipher = new ZipCipher(item.Password, check, encryptionHeader, false);
                    if (zipCipher.PswdMightbeInvalid)
                    {
                        throw new ZipException(ErrorCode.InvalidPassword);
                    }
                    cipher = zipCipher;
                    return;
                }

                byte[] salt = new byte[encryptionHeader.Length - 2];
                byte[] passwordVerifier = new byte[2];
                Array.Copy(encryptionHeader, salt, salt.Length);
                cipher = new AesEncryptor(item.Password, passwordVerifier, ref salt, false, encryption);
                if (passwordVerifier[0] != encryptionHeader[salt.Length] || passwordVerifier[1] != encryptionHeader[salt.Length + 1])
                {
                    throw new ZipException(ErrorCode.InvalidPassword);
                }
            }

            /// <summary>
            /// Writes count bytes of work, inflated when the item is deflated.
            /// </summary>
            private void Write(int count, int flush)
            {
                if (inflater == null)
                {
                    Output(work, count);
                    return;
                }

                inflater.NextIn = work;
                inflater.NextInIndex = 0;
                inflater.AvailableIn = count;
                int result;
                do
                {
                    inflater.NextOut = unpacked;
                    inflater.NextOutIndex = 0;
                    inflater.AvailableOut = unpacked.Length;
                    result = inflater.Inflate(flush);
                    if (result < 0 && result != -5)
                    {
                        throw Damaged(inflater.Message);
                    }
                    Output(unpacked, unpacked.Length - inflater.AvailableOut);
                } while (inflater.AvailableOut == 0 && result != 1);
            }

            private void Output(byte[] buffer, int count)
            {
                if (item.Aborting)
                {
                    throw new ZipException(ErrorCode.Abort);
                }
                output.Write(buffer, 0, count);
                done += count;
                item.Progress(Status.Unzipping, done);
            }

            /// <summary>
            /// Damaged data of an encrypted item comes from a wrong password.
            /// </summary>
            private Exception Damaged(string message)
            {
                if (encryption != Encryption.None)
                {
                    return new ZipException(ErrorCode.InvalidPassword);
                }
                return new InvalidDataException(message);
            }
        }

        #endregion
    }
}
