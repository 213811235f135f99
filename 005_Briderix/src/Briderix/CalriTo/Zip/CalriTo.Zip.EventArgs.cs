using System;

namespace Briderix.CalriTo.Zip
{
    /// <summary>
    /// Data of the Progress event.
    /// </summary>
    public class ProgressEventArgs : EventArgs
    {
        private Status status;
        private ArchiveItem item;
        private int itemIndex;
        private long processedItemBytes;
        private long processedTotalBytes;
        private long totalBytes;

        /// <summary>
        /// TotalBytes is taken from the archive of the item when the event is made.
        /// </summary>
        public ProgressEventArgs(Status status, ArchiveItem item, long processedItemBytes)
        {
            this.status = status;
            this.item = item;
            this.processedItemBytes = processedItemBytes;
            if (item != null && item.ParentArchive != null)
            {
                totalBytes = item.ParentArchive.Size;
            }
        }

        public Status Status { get { return status; } set { status = value; } }

        public ArchiveItem Item { get { return item; } }

        public int ItemIndex { get { return itemIndex; } set { itemIndex = value; } }

        public long ProcessedItemBytes { get { return processedItemBytes; } }

        public long ProcessedTotalBytes { get { return processedTotalBytes; } set { processedTotalBytes = value; } }

        public long TotalBytes { get { return totalBytes; } }
    }

    /// <summary>
    /// Data of the EndZip and EndUnzip events: the error that ended the operation (null when it
    /// succeeded) and the state passed to the Begin method.
    /// </summary>
    public class EndEventArgs : EventArgs
    {
        private ZipException error;
        private object state;

        public EndEventArgs(ZipException error, object state)
        {
            this.error = error;
            this.state = state;
        }

        public ZipException Error { get { return error; } }

        public object State { get { return state; } }
    }

    /// <summary>
    /// Data of the Exception event: a warning for one item, the operation goes on.
    /// </summary>
    public class ExceptionEventArgs : EventArgs
    {
        private int itemIndex;
        private Exception exception;

        public ExceptionEventArgs(int itemIndex, Exception exception)
        {
            this.itemIndex = itemIndex;
            this.exception = exception;
        }

        public int ItemIndex { get { return itemIndex; } }

        public Exception Exception { get { return exception; } }
    }

    /// <summary>
    /// Data of the Disk event: the removable medium of the given volume (1 for the first) is needed.
    /// </summary>
    public class DiskEventArgs : EventArgs
    {
        private int volumeNumber;
        private string fileName;

        internal DiskEventArgs(int volumeNumber, string fileName)
        {
            this.volumeNumber = volumeNumber;
            this.fileName = fileName;
        }

        public int VolumeNumber { get { return volumeNumber; } }

        public string FileName { get { return fileName; } }
    }

    /// <summary>
    /// Data of the obsolete SpanProgress event, which is no longer raised.
    /// </summary>
    public class SpanProgressEventArgs : EventArgs
    {
    }
}
