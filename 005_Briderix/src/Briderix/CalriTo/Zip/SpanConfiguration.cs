using System;
using System.IO;
using AesSupport;

namespace Briderix.CalriTo.Zip
{
    /// <summary>
    /// Splits an archive over several volumes and reads it back. On a fixed disk the volumes are
    /// files named like the archive with ".z01", ".z02", ...; the last one gets the archive's own
    /// name. On removable media every volume has the archive's name, and the Disk event asks for the
    /// next medium.
    /// </summary>
    public class SpanConfiguration
    {
        private Archive parent;
        private bool isRemovableMedia;
        private int lastVolumeNum;

        // Name of the last volume (the archive's name) while reading.
        private string archiveName;

        // Free space of the current removable medium while writing.
        private long mediaSize;

        /// <summary>
        /// Size of the first volume, when it differs from the others.
        /// </summary>
        internal long firstPartSize;

        /// <summary>
        /// Size of a volume.
        /// </summary>
        internal long partSize;

        /// <summary>
        /// Raised when the medium of a volume is needed.
        /// </summary>
        internal event DiskProgressCallback RaiseDiskEventEvent;

        public SpanConfiguration()
        {
        }

        internal SpanConfiguration(Archive parent)
        {
            this.parent = parent;
        }

        public Archive Parent
        {
            get { return parent; }
            set { parent = value; }
        }

        public bool IsRemovableMedia
        {
            get { return isRemovableMedia; }
            set { isRemovableMedia = value; }
        }

        /// <summary>
        /// Sets the number of the last volume, the one with the archive's own name.
        /// </summary>
        public int LastVolumeNum
        {
            set { lastVolumeNum = value; }
        }

        /// <summary>
        /// Gets the bytes still free on the volume being written.
        /// </summary>
        internal long BytesLeft(Stream inner, int currentVolume)
        {
            long volumeSize = partSize;
            if (isRemovableMedia)
            {
                volumeSize = mediaSize;
            }
            else if (currentVolume == 0 && firstPartSize > 0 && partSize > 0)
            {
                volumeSize = firstPartSize;
            }
            return volumeSize - inner.Position;
        }

        /// <summary>
        /// Positions the reading stream at offset in the given volume.
        /// </summary>
        internal void SeekVolume(SpanArchiveStream stream, int volume, int offset, bool closeCurrent)
        {
            if (archiveName == null)
            {
                archiveName = stream.Name;
            }
            if (closeCurrent && stream.innerStream != null)
            {
                stream.innerStream.Close();
            }
            stream.innerStream = OpenVolume(volume);
            stream.innerStream.Position = offset;
            stream.CurrentVolume = volume;
        }

        /// <summary>
        /// Writes count bytes of buffer from offset, going on in a new volume when the current one is full.
        /// </summary>
        internal void Write(ref Stream inner, ref int currentVolume, byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                long left = BytesLeft(inner, currentVolume);
                if (left <= 0)
                {
                    string name = ((FileStream)inner).Name;
                    inner.Close();
                    currentVolume++;
                    if (isRemovableMedia)
                    {
                        mediaSize = OpenRemovableVolume(ref inner, name, currentVolume + 1, false);
                    }
                    else
                    {
                        inner = new FileStream(VolumeName(name, currentVolume), FileMode.Create, FileAccess.Write, FileShare.None);
                    }
                    continue;
                }

                int part = (int)Math.Min(left, count);
                inner.Write(buffer, offset, part);
                offset += part;
                count -= part;
            }

            // Archive.Zip may move on to a new volume itself, so nothing stays in a buffer.
            inner.Flush();
        }

        /// <summary>
        /// Asks for the removable medium of volume (1 for the first) and opens fileName on it, for
        /// writing or for reading. Returns the free space of the medium.
        /// </summary>
        internal long OpenRemovableVolume(ref Stream inner, string fileName, int volume, bool reading)
        {
            if (RaiseDiskEventEvent != null)
            {
                RaiseDiskEventEvent(this, new DiskEventArgs(volume, fileName));
            }

            if (reading)
            {
                inner = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                return 0;
            }

            inner = ByteHelpers.OpenFile(fileName, FileMode.Create, FileAccess.Write, FileShare.None);
            if (inner == null)
            {
                throw new ZipException(ErrorCode.FileCreationFailed);
            }
            mediaSize = new DriveInfo(System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(fileName))).AvailableFreeSpace;
            return mediaSize;
        }

        /// <summary>
        /// Reads up to count bytes into buffer from offset, going on in the next volume at the end of one.
        /// </summary>
        internal int Read(ref Stream inner, ref int currentVolume, byte[] buffer, int offset, int count)
        {
            int done = 0;
            while (done < count)
            {
                int read = inner.Read(buffer, offset + done, count - done);
                if (read > 0)
                {
                    done += read;
                    continue;
                }
                if (currentVolume >= lastVolumeNum)
                {
                    break;
                }
                inner.Close();
                currentVolume++;
                inner = OpenVolume(currentVolume);
            }
            return done;
        }

        /// <summary>
        /// Gets whether drive (such as "A:\") is a removable drive.
        /// </summary>
        internal bool IsRemovableDrive(string drive)
        {
            try
            {
                return new DriveInfo(drive).DriveType == DriveType.Removable;
            }
            catch
            {
                return false;
            }
        }

        private Stream OpenVolume(int volume)
        {
            Stream stream = null;
            if (isRemovableMedia)
            {
                OpenRemovableVolume(ref stream, archiveName, volume + 1, true);
            }
            else
            {
                string name = (volume == lastVolumeNum) ? archiveName : VolumeName(archiveName, volume);
                stream = new FileStream(name, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            return stream;
        }

        /// <summary>
        /// Name of a volume file: volume 0 of "data.zip" (or of "data.z03") is "data.z01".
        /// </summary>
        private static string VolumeName(string name, int volume)
        {
            int extensionIndex = name.ToLower().LastIndexOf(".z");
            if (extensionIndex >= 0)
            {
                name = name.Substring(0, extensionIndex);
            }
            volume++;
            return name + ((volume > 9) ? ".z" : ".z0") + volume;
        }
    }
}
