using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Text;
using System.Runtime.CompilerServices;

using AesSupport;
using LicenseValidation;

namespace Briderix.CalriTo.Zip
{
    /// <summary>
    /// The Archive component implements a Zip archive with the encapsulated behavior to compress files, create archives, and
    /// decompress archives. It can operate on individual files or sets of files in a folder (directory) including its
    /// subfolders (subdirectories).  Archives can only be read or written to a sequential stream.
    /// </summary>
    [LicenseProvider(typeof(ZipLicenseProvider))]
    public class Archive : Component, ICollection, IEnumerable, IListSource, IDisposable
    {
	/// <summary>
	/// Gets a value indicating that the archive exposes a list of archive items.
	/// </summary>
	[Browsable(false)]
	public bool ContainsListCollection { get {return true; } }
	
	/// <summary>
	/// Returns the list of archive items.
	/// </summary>
	public IList GetList() { return itemList; }
	
        /// <summary>
        /// Gets or sets the maximum memory stream size.
        /// </summary>
        [DefaultValue(102400)]
        public int MaxMemoryStreamSize
        {
            get { return maxMemoryStreamSize; }
            set { maxMemoryStreamSize = value; }
        }
	
    /// <summary>
    /// The Dispose method removes the archive items and frees any resources associated with the archive.
    /// </summary>
    public void Dispose()
	{
        // Items are cleared and the open streams closed before the base component is disposed.
        Clear();
		base.Dispose();
        GC.SuppressFinalize(this);
	}


        private int maxMemoryStreamSize = 102400;
        private char delimiter = ',';
        private string destinationDirectory = ".";
        /// <summary>
        /// Code page 437 is the traditional ZIP encoding for names and comments.
        /// </summary>
        private Encoding encoding = System.Text.Encoding.GetEncoding(437);
        private object tag;

    /// <summary>
    /// Gets the number of archive items in the current collection.
    /// </summary>
    [Browsable(false)]
    public int Count			{ get { return itemList.Count; } }

    /// <summary>
    /// Gets or sets the archive item at the given index. 
    /// </summary>
    [Browsable(false)]
    public ArchiveItem this[int index]
    {
        get { return (ArchiveItem) itemList[index]; }
        set { itemList[index] = value; }
    }

    /// <summary>
    /// Gets the array list containing the archive items. 
    /// </summary>
    [Browsable(false)]
    public ArrayList Items		{ get { return itemList;	} }

    /// <summary>
    /// Gets the a value whether access to the Archive object is synchronized (thread-safe). 
    /// </summary>
    [Browsable(false)]
    public bool IsSynchronized	{ get { return itemList.IsSynchronized; } }
    
    /// <summary>
    /// Gets the an object that can be used to synchronize access to the Archive object. 
    /// </summary>
    [Browsable(false)]
    public object SyncRoot		{ get { return itemList.SyncRoot; } }

    /// <summary>
    /// Copies the archive items to an Array, starting at a particular index. 
    /// </summary>
    public void CopyTo(Array array, int index) 
	{
        itemList.CopyTo(array, index);
	}

    /// <summary>
    /// Returns an IEnumerator for the current collection.
    /// </summary>
    public IEnumerator GetEnumerator() 
	{
        return itemList.GetEnumerator();
    }


    /// <summary>
    /// Gets or sets the delimiter character used to separate the files specified with the Add method.
    /// </summary>
	[Description("Set or Get the Delimiter used when adding files to the archive.")]
    [Category("Archive"), Browsable(true), DefaultValue(',')]
    public char Delimiter { get { return delimiter; } set { delimiter = value; } }

    /// <summary>
    /// Gets a value indicating whether any of the asynchronous methods are currently in progress.
    /// </summary>
	[Browsable(false)]
	public bool Busy { get { return this.runner.Busy; } }

    /// <summary>
    /// Gets or sets a value that controls the processing of events during blocking method calls. 
    /// </summary>
	[Description("Gets or sets a value that controls the processing of events during blocking method calls.")]
    [DefaultValue(true), Category("Archive")]
    public bool DoEvents { get { return this.runner.DoEvents; } set { this.runner.DoEvents = value; } }

    /// <summary>
    /// Gets or sets an object reference that can be used to associate this instance with any other.
    /// </summary>
	[Description("Gets or sets an object reference that can be used to associate this instance with any other.")]
    [Browsable(false)]
    [DefaultValue(null)]
    public object Tag { get { return tag; } set { tag = value; } }

        /// <summary>
        /// Gets or sets the default compression method to use when zipping archive items.
        /// </summary>
        [Description("Sets the default compression method for zipping, if not set on the ArchiveItem.")]
        [Category("Archive"), DefaultValue(CompressionMethod.Deflate)]
        public CompressionMethod DefaultCompressionMethod
        {
            get { return defaultCompressionMethod;}
            set
            {
                // Only Store and Deflate are accepted. Any other value throws and leaves the
                // setting unchanged.
                switch (value)
                {
                    case CompressionMethod.Store:
                    case CompressionMethod.Deflate:
                        defaultCompressionMethod = value;
                        break;

                    default:
                        ThrowError(ErrorCode.PropertyValueOutOfRange);
                        break;
                }
            }
        }

        [Category("Archive"), Description("Sets the default compression method for zipping, if not set on the ArchiveItem."),
        DefaultValue(CompressionMethod.Deflate)]
        public string DestinationDirectory
        { 
            get { return destinationDirectory; }
            set 
            { 
                destinationDirectory = (value != null)? value: "."; 
            } 
        }

        /// <summary>
        /// Gets or sets the directory to use for temporary files.
        /// </summary>
        [Category("Archive"), Description("Specifies the directory used for storing any temporary files generated."),
        DefaultValue("The system temporary file directory")]
        public string TempFileDirectory
        {
            get { return tempFileDirectory; }
            set
            {
                // The value is emptied first, so an invalid directory leaves the default (the
                // system temp path) in place when the error is thrown.
                tempFileDirectory = "";
                if (value != null && value.Length > 0)
                {
                    string str = value.Trim();

                    if (!Directory.Exists(str))
                    {
                        ThrowError(ErrorCode.InvalidDirectory);
                    }

                    // A '/' is added on one branch so that GetTempFileName can append a file name
                    // directly.
                    if (!ByteHelpers.EndsWithSeparator(str))
                    {
                        tempFileDirectory = str + '/';
                    }
                    else
                    {
                        tempFileDirectory = str;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the CompressionLevel to use when zipping archive items.
        /// </summary>
        [Category("Archive"), DefaultValue(CompressionLevel.Medium), Description("Choose low, medium, or high compression.")]
        public CompressionLevel CompressionLevel 
        { 
            get { return compressionLevel;} 
            set 
            { 
                if (value < CompressionLevel.Low || value > CompressionLevel.High)
                { 
                    ThrowError(ErrorCode.PropertyValueOutOfRange);
                }

                // changed is raised only by a real change of level. ZipItems clears it when
                // finished.
                if (value != compressionLevel)
                {
                    changed = true;
                }

                compressionLevel = value; 
            }
        }

		/// <summary>
		/// Gets or sets the size of progress (in kilobytes) to report during zip and unzip operations.
		/// </summary>
		[Category("Archive"), DefaultValue(1024), Description("Specifies the frequency for raising the progress event, based on the number of kilobytes processed.")]
		public int ProgressSize
		{
			get { return progressSize;}
			set
			{
				// The value is in kilobytes, limited to 8 through 32768, which is 8 KB to 32 MB
				// between progress events.
				if (value < 8 || value > 32768)
				{
                    throw new ZipException(ErrorCode.PropertyValueOutOfRange);
				}

				progressSize = value;
			}
		}

        internal bool changed;

        private CompressionMethod defaultCompressionMethod = CompressionMethod.Deflate;
        private string tempFileDirectory = "";
        private CompressionLevel compressionLevel = CompressionLevel.Medium;
        private int progressSize = 1 * 1024;

        internal Format format = Format.Zip;
                /// <summary>
                /// Gets the data Format of the archive.
                /// </summary>
                [Browsable(false)]
                public Format Format { get { return format; } }

		private SpanConfiguration spanConfiguration = null;
        /// <summary>
        /// Gets or set the SpanConfiguration to use with the Archive. 
        /// </summary>
        [Browsable(false), ReadOnly(true)]
        public SpanConfiguration SpanConfiguration
        {
            // The getter creates a configuration on demand. Merely reading this property makes
            // spanning active for the next Zip and makes the SelfExtractConfiguration setter
            // throw.
            get
            {
                if (spanConfiguration == null)
                {
                    spanConfiguration = new SpanConfiguration();
                }

                // The parent is reassigned on every get, so a configuration shared between
                // archives points at whichever archive read it last.
                spanConfiguration.Parent = this;
                
                return spanConfiguration;
            }

            set
            {
                // Spanning and self-extraction exclude each other. The other one must be set to
                // null first.
                if (value != null && selfExtractConfiguration != null)
                {
                    throw new System.InvalidOperationException("Spanning cannot be used with self-extracting files: set SelfExtractionConfiguration to 'null'");
                }

                spanConfiguration = value;
                if (spanConfiguration != null)
                {
                    spanConfiguration.Parent = this;
                }
            }
        }

		private SelfExtractConfiguration selfExtractConfiguration = null;
        /// <summary>
        /// Gets or set the SelfExtractConfiguration to use with the Archive. 
        /// </summary>
        [Browsable(false), ReadOnly(true)]
        public SelfExtractConfiguration SelfExtractConfiguration
        {
            // As with SpanConfiguration, reading this property creates a configuration, which
            // turns on self-extraction in ZipItems and blocks assigning a span configuration.
            get
            {
                if (selfExtractConfiguration == null)
                {
                    selfExtractConfiguration = new SelfExtractConfiguration();
                }

                return selfExtractConfiguration;
            }

            set
            {
                if (value != null && spanConfiguration != null)
                {
                    throw new System.InvalidOperationException("Self-extraction cannot be used while spanning: set your SpanConfiguration to 'null'");
                }

                selfExtractConfiguration = value;
            }
        }

        /// <summary>
        /// Gets the data size of all the ArchiveItems in the Archive.
        /// </summary>
		[Description("The uncompressed data size of all ArchiveItems")]
        [Browsable(false)]		
        public long Size 
        { 
            get
            { 
                // 0 serves as "not computed". Any add, remove, open or reset sets it back to 0 so
                // the next call sums the item sizes again.
                if (size == 0 || writeStarted) 
                { 
                    size = 0;
                    
                    foreach (ArchiveItem item in this) 
                    { 
                        size += item.Size; 
                    } 
                } 
                return size; 
            } 
		} 
        private long size = 0;        // Size member

        private int readItemIndex;
        private int readPosition;
        private MemoryStream readBuffer;
        private ArrayList readHeaders = new ArrayList();

        /// <summary>
        /// Reads a number of bytes from the Archive object.
        /// </summary>
		public int Read(byte[] buffer, int offset, int count) 
		{
            // Read produces the archive in pieces. Each call with no buffer builds the next entry
            // into a memory stream, then the central directory plus end record once all items are
            // done. After that it returns 0.
            if (readBuffer == null) 
            {
                if (readItemIndex < this.Count) 
                {
                    if (readItemIndex == 0) 
                    {
                        readHeaders = new ArrayList();
                    }

                    ZipHeader item = new ZipHeader(Encoding);
                    item.HeaderType = HeaderType.CentralDirEntry;
                    // The entry's offset is the running count of bytes already handed to callers,
                    // so the central directory offsets match the produced stream.
                    item.CurrCDEntry.localHeaderOffset = readPosition;
                    item.CurrCDEntry.diskNumberStart = 0;
                    item.Encryption = Encryption.None;

                    readBuffer = new MemoryStream();
                    this[readItemIndex++].Zip(readBuffer, item);
                    readBuffer.Position = 0;

                    readHeaders.Add(item);
                }
                else if (readItemIndex == this.Count)
                {
                    readItemIndex++;     // contine to next central dir end record

                    // build the central directory end record

                    readBuffer = new MemoryStream();
                    ZipHeader cdEndRecord = new ZipHeader(Encoding);

                    cdEndRecord.HeaderType = HeaderType.CentralDirEndRecord;
                    // -1 marks that the central directory start is not yet known. It is set to
                    // readPosition when the first header is emitted.
                    cdEndRecord.CDEndRecord.centralDirOffset = -1;  // to get at first byte of cdfh's
                    cdEndRecord.ArchiveComment = comment;

                    foreach (ZipHeader item in readHeaders)
                    {
                        if(cdEndRecord.CDEndRecord.centralDirOffset == -1)
                        {
                            cdEndRecord.CDEndRecord.centralDirOffset = readPosition;
                        }

                        item.Build(readBuffer);

                        cdEndRecord.CDEndRecord.centralDirSize += item.HeaderSize;
                        cdEndRecord.CDEndRecord.entriesOnDisk++;
                        cdEndRecord.CDEndRecord.totalEntries++;
                    }

                    // write stuff to our reader

                    cdEndRecord.Build(readBuffer);  // last step is writing the record
                    readBuffer.Position = 0; // reset for reading

                    if (this.Count != 0)
                        this[this.Count-1].RaiseProgress(new ProgressEventArgs(Status.EndZip, this[this.Count-1], this[this.Count-1].Size));
                }
                else
                {
                    return 0;
                }
            }

            // read from inside memory streams
            int cnt = readBuffer.Read(buffer, offset, count);
            readPosition += cnt;
            // A short read means the current piece is used up. The rest of the request is filled
            // recursively from the next piece, and a return of 0 ends the recursion.
            if (cnt < count)
            {
                readBuffer = null;
                return cnt + this.Read(buffer, offset+cnt, count-cnt);
            }
            return cnt;
		}

        // Signature of a central directory file header
        private const int CentralDirSignature = 0x02014B50;

        /// <summary>
        /// Writes a number of bytes to the Archive object.
        /// </summary>
        public void Write(byte[] buffer, int offset, int count) 
		{
            // Once set, the Size getter recomputes its total on every call instead of using the
            // cached value.
            writeStarted = true;

            if (archiveEnded || count == 0)
            {
                return;
            }

            // Incoming bytes are fed to the last item. A new item is started whenever the current
            // one reports it is complete and more data follows.
            if (this.itemList.Count == 0)
            {
                this.itemList.Add(new ArchiveItem(this));
            }

            while (count > 0 && !archiveEnded)
            {
                ArchiveItem item = (ArchiveItem) this[this.itemList.Count-1];

                if(item.Push(buffer, ref offset, ref count))
                {
                    int test_offset = offset;
                    // The next four bytes are only peeked at, using a copy of the offset, when
                    // this call holds them. The value 0x02014B50 is the ZIP central directory header
                    // signature, and seeing it means all entries have been received.
                    archiveEnded = count >= 4 && ByteHelpers.ReadInt32(buffer, ref test_offset) == CentralDirSignature;

                    if (archiveEnded && this.Count > 0)
                    {
                        item.RaiseProgress(new ProgressEventArgs(Status.EndUnzip, item, item.Size));
                    }
                    else if (count > 0 && !archiveEnded)
                    {
                        this.itemList.Add(new ArchiveItem(this));
                    }
                }
            }
        }


		// Comment member

		/// <summary>
		/// The comment of the Zip archive. At most 65535 bytes.
		/// </summary>
		[Category("Archive"), Description("Set or Get archive comments."), DefaultValue(null)]
		public string Comment
		{
			get { return comment;}
			set
			{ 
				if (value == null)
				{
					comment = "";
					return;
				}

				if (value.Length > 65536)
				{
					throw new System.ArgumentException("A Zip file comment has a maximum lengt of 65535 bytes.");
				}

				comment = value;
			}
		}
		private string comment = "";


		// Password member

		/// <summary>
		/// Gets or sets the archive password to use when zipping or unzipping archive items.
		/// </summary>
		[Category("Archive"), Description("Sets the default Password for zipping or unzipping, if not set on the ArchiveItem."), DefaultValue("")]
		public string Password 
		{ 
			get { return password; } 
			set 
			{
				// The limit counts characters, not encoded bytes. A null value is stored as "".
				if (value != null && value.Length > 128)
				{
					throw new System.ArgumentException("Password must be no greater than 128 characters.");
				}
				password = (value != null)? value: ""; 
			}
		}
		private string password = "";


		// DefaultEncryption member

		/// <summary>
		/// Gets or sets the type of encryption to use when zipping archive items.
		/// </summary>
		[Category("Archive"), Description("Sets the default encryption for zipping, if not set on the ArchiveItem."), DefaultValue(Encryption.None)]
		public Encryption DefaultEncryption 
		{ 
			get { return defaultEncryption;} 
			set 
			{
				// The range check depends on the enum's declaration order, from None through
				// AES256.
				if (value < Encryption.None || value > Encryption.AES256)
				{
					ThrowError(ErrorCode.PropertyValueOutOfRange);
					return;
				}
				defaultEncryption = value; 
			}
		}
		private Encryption defaultEncryption = Encryption.None;



		// PreservePath member

		/// <summary>
		/// Gets or sets a value indicating whether to preserve the paths of archive items when zipping or unzipping archive items.
		/// </summary>
		[Category("Archive"), Description("Specifies whether to preserve paths during zipping and unzipping."), DefaultValue(false)]
		public bool PreservePath { get { return preservePath; } set { preservePath = value; } }
		private bool preservePath = false;


		// IncludeSubs

		/// <summary>
		/// Gets or sets a value indicating whether to include subdirectories when using wild-cards to zip or add files to an archive.
		/// </summary>
		[Category("Archive"), Description("Specifies whether sub-directories should be searched when wild-cards are used to specify the files to zip, add, or insert."), DefaultValue(false)]
		public bool IncludeSubs { get { return includeSubs; } set { includeSubs = value; } }
		private bool includeSubs = false;


		// Overwrite member

		/// <summary>
		/// Gets or sets the Overwrite mode for unzipping archive items.
		/// </summary>
		[Category("Archive"), Description("Specifies whether to overwrite files when unzipping."), DefaultValue(Overwrite.Never)]
		public Overwrite Overwrite 
		{ 
			get { return overwrite; } 
			set 
			{ 
				if (value < Overwrite.Never || value > Overwrite.Always)
				{
					ThrowError(ErrorCode.PropertyValueOutOfRange);
					return;
				}
				overwrite = value; 
			}
		}
		private Overwrite overwrite = Overwrite.Never;


		// ExcludePattern

		/// <summary>
		/// Gets or sets the a filename exclude pattern to be skipped during zip or add archive operations.
		/// </summary>
		[Category("Archive"), Description("Gets or sets the exclude pattern to use when wild-cards are used to specify the files to zip, add, or insert."), DefaultValue("")]
		public string ExcludePattern 
		{ 
			get { return excludePattern; }
			set { excludePattern = (value != null)? value.Trim(): ""; } 
		}
		private string excludePattern = "";


		// VolumeLabel member
		/// <summary>
		/// Gets or sets the volume label written as the first entry of a new archive.
		/// </summary>
		[Browsable(false)]
		public string VolumeLabel
		{
			get { return volumeLabel; }
			set { volumeLabel = (value != null)? value.Trim(): ""; }
		}
		internal string    volumeLabel = "";
		
		// SyncronizingObject member

		/// <summary>
		/// Gets or sets the object used to marshal event-handler calls when they are raised.
		/// </summary>
		[Description("Gets or sets the object used to marshal event-handler calls when they are raised."), Category("Archive"), DefaultValue(null)]
		public ISynchronizeInvoke SynchronizingObject
		{
			get { return this.runner.SynchronizingObject; }
			set { this.runner.SynchronizingObject = value; }
		}


		// Encoding member

        /// <summary>
        /// Gets or sets the text encoding used for item names and comments.
        /// </summary>
        public Encoding Encoding { get { return encoding; } set { encoding = value; } }

        /// <summary>
        /// Raised to report the progress of a zip or unzip operation.
        /// </summary>
		[Category("Progress"), Description("Raised to report the progress of a zip or unzip operation.")]
		public event ProgressEventHandler Progress { [MethodImpl(MethodImplOptions.Synchronized)] add { progressHandler += value; } [MethodImpl(MethodImplOptions.Synchronized)]remove { progressHandler -= value; } }
        private ProgressEventHandler progressHandler;
        private SpanProgressEventHandler spanProgressHandler;
        private DiskEventHandler diskHandler;
        private ExceptionEventHandler exceptionHandler;
        private EndEventHandler endZipHandler;
        private EndEventHandler endUnzipHandler;



        /// <summary> 
        /// Raised to report the progress of copying a spanned archive to removeable media.  (This event is obsolete.  The Progress event should be used instead.)
        /// </summary>
        [Category("Progress"), Description("Raised to report the progress of copying a spanned archive to removeable media.")]
		[Obsolete("SpanProgress is no longer used. The Progress event should be used instead.", false)]
		public event SpanProgressEventHandler SpanProgress 
		{ 
			[MethodImpl(MethodImplOptions.Synchronized)] 
			add	{ spanProgressHandler += value; }
			
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove	{ spanProgressHandler -= value; }
		}


		/// <summary>
		/// Raised by synchronous methods when a removable media is required for spanning disks.
		/// </summary>
		[Description("Raised when a removable media is required for spanning disks."), 
		Category("Progress")]
		public event DiskEventHandler Disk 
		{ 
			[MethodImpl(MethodImplOptions.Synchronized)] 
			add	{ diskHandler += value; }
			
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove	{ diskHandler -= value; }
		}


		/// <summary>
		/// Raised by synchronous methods when an non-fatal error (warning) is encountered.
		/// </summary>
		[Category("Progress"), Description("Raised when an non-fatal exception (warning) is encountered.")]
		public event ExceptionEventHandler Exception 
		{ 
			[MethodImpl(MethodImplOptions.Synchronized)] 
			add	{ exceptionHandler += value; }
			
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove	{ exceptionHandler -= value; }
		}


		/// <summary>
		/// Raised when the Busy property changes
		/// </summary>
		[Description("Raised when the Busy property changes."), Category("Progress")]
		public event EventHandler BusyChanged { add { runner.BusyChanged += value; } remove { runner.BusyChanged -= value; } }


		/// <summary>
		/// Raised when a BeginZip operation completes.
		/// </summary>
		[Category("Completion"), Description("Raised when a BeginZip operation completes.")]
		public event EndEventHandler EndZip 
		{ 
			[MethodImpl(MethodImplOptions.Synchronized)] 
			add	{ endZipHandler += value; }
			
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove	{ endZipHandler -= value; }
		}


		/// <summary>
		/// Raised when a BeginUnzip operation completes.
		/// </summary>
		[Category("Completion"), Description("Raised when a BeginUnzip operation completes.")]
		public event EndEventHandler EndUnzip 
		{ 
			[MethodImpl(MethodImplOptions.Synchronized)] 
			add	{ endUnzipHandler += value; }
			
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove	{ endUnzipHandler -= value; }
		}


		internal OperationRunner ThreadSafe { get { return runner; } }
		

        // Constructor

		/// <summary>
		/// Constructs a new instance of the Archive class.
		/// </summary>
        [Description("The Archive constructor")]
		public Archive() 
		{
			LicenseManager.Validate(typeof(Archive));

			// init the operation runner
			runner = new OperationRunner(this);

			// set all member variables to their default state including the ArrayList
			ResetMembers(true);
		}


        internal bool archiveEnded;   // archive end flag
        private bool writeStarted;    // write flag

        // Abort
		/// <summary>Cancels any asynchronous operation that is currently in progress.</summary>
        [Description("To abort the current on-going operation")]
		public void Abort()
		{
			for (int i = 0; i < Count; i++)
			{
				this[i].Abort();
			}
		}

		/// <summary>Synchronously zips the given source to the specified stream.</summary>
        [Description("To compress a given source, wildcard")]
		public void QuickZip(string source, Stream destination) { runner.Run(new ZipCallback(this.ZipItems), new object[] { source, "", destination }); }

		/// <summary>Asynchronously zips the given source to the specified stream.</summary>
        [Description("Begins an asynchronous Zip operation, zip a given source to a stream.")]
		public IAsyncResult BeginQuickZip(string source, Stream destination, object state) { if (this.endZipHandler == null) throw new InvalidOperationException("BeginZip() used without providing an event handler."); return runner.BeginRun(new ZipCallback(this.ZipItems), new EndZipCallback(this.RaiseEndZip), state, new object[] { source, "", destination }); }

		/// <summary>Synchronously zips the given source to the specified file.</summary>
        [Description("To compress a given source with wildcard to a file")]
		public void QuickZip(string source, string destination) { runner.Run(new ZipCallback(this.ZipItems), new object[] { source, destination, null }); }

		/// <summary>Asynchronously zips the given source to the specified file.</summary>
        [Description("Begins an asynchronous Zip operation, zip a given source to a file.")]
		public IAsyncResult BeginQuickZip(string source, string destination, object state) { if (this.endZipHandler == null) throw new InvalidOperationException("BeginZip() used without providing an event handler."); return runner.BeginRun(new ZipCallback(this.ZipItems), new EndZipCallback(this.RaiseEndZip), state, new object[] { source, destination, null }); }
		
		/// <summary>Synchronously zips the items in the current collection to the specified stream.</summary>
        [Description("To compress the current collection to a stream")]
		public void Zip(Stream destination) { runner.Run(new ZipCallback(this.ZipItems), new object[] { "", "", destination }); }

		/// <summary>Asynchronously zips the items in the current collection to the specified stream.</summary>
        [Description("Begins an asynchronous Zip operation.")]
		public IAsyncResult BeginZip(Stream destination, object state) { if (this.endZipHandler == null) throw new InvalidOperationException("BeginZip() used without providing an event handler."); return runner.BeginRun(new ZipCallback(this.ZipItems), new EndZipCallback(this.RaiseEndZip), state, new object[] { "", "", destination }); }

		/// <summary>Synchronously zips the items in the current collection to the specified file.</summary>
        [Description("To compress the current collection to a zip file")]
		public void Zip(string destination) { runner.Run(new ZipCallback(this.ZipItems), new object[] { "", destination, null }); }

		/// <summary>Asynchronously zips the items in the current collection to the specified file.</summary>
        [Description("Begins an asynchronous Zip operation, zip to a file.")]
		public IAsyncResult BeginZip(string destination, object state) { if (this.endZipHandler == null) throw new InvalidOperationException("BeginZip() used without providing an event handler."); return runner.BeginRun(new ZipCallback(this.ZipItems), new EndZipCallback(this.RaiseEndZip), state, new object[] { "", destination, null }); }

		/// <summary>Synchronously unzips the items in the specified zip file to the specified destination directory.</summary>
        [Description("To unzip a given zip file to a specified directory.")]
		public void QuickUnzip(string source, string destination) { DestinationDirectory = destination; runner.Run(new UnzipCallback(this.UnzipItems), new object[] { source, null }); }

		/// <summary>Asynchronously unzips the items in the specified zip file to the specified destination directory.</summary>
        [Description("Begins an asynchronous Unzip operation, to unzip a given zip file to a specified directory.")]
		public IAsyncResult BeginQuickUnzip(string source, string destination, object state) { if (this.endUnzipHandler == null) throw new InvalidOperationException("BeginUnzip() used without providing an event handler."); DestinationDirectory = destination; return runner.BeginRun(new UnzipCallback(this.UnzipItems), new EndUnzipCallback(this.RaiseEndUnzip), state, new object[] { source, null }); }

		/// <summary>Synchronously unzips the items in the specified stream to the specified destination directory.</summary>
        [Description("To load the source stream and decompress it")]
		public void QuickUnzip(Stream source, string destination) { DestinationDirectory = destination; runner.Run(new UnzipCallback(this.UnzipItems), new object[] { "", source }); }

		/// <summary>Asynchronously unzips the items in the specified stream to the specified destination directory.</summary>
        [Description("Begins an asynchronous Unzip operation.")]
		public IAsyncResult BeginQuickUnzip(Stream source, string destination, object state) { if (this.endUnzipHandler == null) throw new InvalidOperationException("BeginUnzip() used without providing an event handler."); DestinationDirectory = destination; return runner.BeginRun(new UnzipCallback(this.UnzipItems), new EndUnzipCallback(this.RaiseEndUnzip), state, new object[] { "", source }); }

		/// <summary>Synchronously unzips the items in the current collection to the specified destination directory.</summary>
        [Description("To decompress the items in the current collection to a destination directory")]
		public void Unzip(string destination) { DestinationDirectory = destination; runner.Run(new UnzipCallback(this.UnzipItems), new object[] { "", null }); }

		/// <summary>Asynchronously unzips the items in the current collection to the specified destination directory.</summary>
        [Description("Begins an asynchronous Unzip operation.")]
		public IAsyncResult BeginUnzip(string destination, object state) { if (this.endUnzipHandler == null) throw new InvalidOperationException("BeginUnzip() used without providing an event handler."); DestinationDirectory = destination; return runner.BeginRun(new UnzipCallback(this.UnzipItems), new EndUnzipCallback(this.RaiseEndUnzip), state, new object[] { "", null }); }

        // Clear

		/// <summary>
		/// Clears the items in the collection.
		/// It doesn't clear any Archive members such as Password, IncludeSubs, SpanConfiguration, etc.
		/// </summary>
        [Description("To clear the items in the current collection without resetting the other properties.")]
		public void Clear() 
		{ 
			// Each slot is nulled after ReleaseStreams is called and before the list itself is cleared.
			for (int i = 0; i < Count; i++)
			{
				this[i].ReleaseStreams();
				this[i] = null;
			}

			itemList.Clear();  // clear array list
			if (volumeStream != null)
			{
				volumeStream.Close();
			}
			if(scratchStream != null)
			{
				scratchStream.Close();
			}
			// Even with false, this resets the comment, the volume label and the format, and
			// closes the volume stream.
			ResetMembers(false);      // reset all variables except virtual ones
		}


		/// <summary>
		/// Clear the Archive collection and reset all properties to their defaults.
		/// </summary>
        [Description("To clear the current collection and reset all of the properties to the defaults.")]
		public void Reset() 
		{
			// Unlike Clear, this does not close the scratch stream. ResetMembers replaces it with
			// a new one.
			for (int i = 0; i < Count; i++)
			{
				this[i].ReleaseStreams();
			}

			itemList.Clear();    // clear the array list
			ResetMembers(true);  // set all variables including the virtual to their start values
		}
 

	    // Methods

		/// <summary>
		/// Loads the specified zip archive into the Archive collection for further manipulation.
		/// </summary>
		/// <param name="zipArchive">The zip archive file to load.</param>
        [Description("To load the given zip archive file to the collection for further manipulation.")]
		public void Open(string zipArchive) 
		{
			if (zipArchive == null)
			{
				ThrowError(ErrorCode.SourceEmpty);
			}
			runner.Run(new OpenArchiveCallback(this.OpenArchive), new object[] { zipArchive, null });
		}


		/// <summary>
		/// Loads the specified stream(archive) into the Archive collection for further manipulation.
		/// </summary>
		/// <param name="zipArchive">The stream(archive) to load.</param>
        [Description("To load the given source stream archive to the collection for further manipulation.")]
		public void Open(Stream zipArchive) 
		{ 
			if (zipArchive == null)
			{ 
				ThrowError(ErrorCode.SourceEmpty);
			}

			this.runner.Run(new OpenArchiveCallback(this.OpenArchive), new object[] { "", zipArchive });
		}

		private void OpenArchive(string zipArchiveName, Stream zipArchiveStream)
		{
			size = 0;

			zipArchiveName = (zipArchiveName != null)? zipArchiveName.Trim():"";

			// Opening always discards the current items before the new volume stream is attached.
			this.Clear(); // clear the previous settings

			if (zipArchiveName.Length > 0)
			{
				// The file is opened read-only but shared for reading. It stays open until Clear,
				// Reset or a later Open.
				this.volumeStream = new SpanArchiveStream(new FileStream(zipArchiveName, FileMode.Open, FileAccess.Read, FileShare.Read), zipArchiveName, this);
			}
			else
			{
				this.volumeStream = new SpanArchiveStream(zipArchiveStream, "stream", this);
			}
		}



		/// <summary>
		/// Add one or more items to Archive collection 
		/// </summary>
        [Description("To add one or more items to the collection. ")]
		public void Add(string source) 
		{ 
			AddSource(source, this.IncludeSubs, this.ExcludePattern, this.PreservePath);
		} 

		private void AddSource(string source, bool includeSubs, string excludePattern, bool preservePath)
		{
			if( source == null )
			{
				ThrowError(ErrorCode.SourceEmpty);
			}

            this.runner.Run(new AddItemsCallback(this.AddItems), new object[] { source, null, null, includeSubs,
                            excludePattern, preservePath, this.Count });
        }


        /// <summary>
        /// Add one stream item to Archive collection.
        /// </summary>
        [Description("To add one stream item to the collection with encryption specification. ")]
        public void Add(Stream source)
        {
            if (source == null)
            {
                ThrowError(ErrorCode.SourceEmpty);
            }

            this.runner.Run(new AddItemsCallback(this.AddItems), new object[] { "", source, null, false, "", false, Count });
        }


        /// <summary>
        /// Add an item to the Archive collection 
        /// </summary>
        [Description("To add an item to the collection. ")]
        public void Add(ArchiveItem value)
        {
            if (value == null)
            {
                ThrowError(ErrorCode.SourceEmpty);
            }

            this.runner.Run(new AddItemsCallback(this.AddItems), new object[] { "", null, value, false, "", false, this.Count });
        }

		private void AddItems(string source, Stream srcStream, ArchiveItem srcItem, bool includeSubs, string excludePattern, bool preservePath, int startIndex)
		{
			size = 0; // invalidate the size

			// Adding and removing items is allowed only for the Zip format.
			if (format != Format.Zip)
			{
				this.ThrowError(ErrorCode.GzipFormatCompressionNotSupported);
			}

			if (srcItem != null)
			{
				srcItem.ParentArchive = this;
				if (!this.PreservePath)
				{
					// The archive-level PreservePath is checked here, not the preservePath
					// argument.
					srcItem.Path = "";
				}
				itemList.Insert(startIndex, srcItem);
				return;
			}

			source = (source != null)? source.Trim():"";
			excludePattern = (excludePattern != null)? excludePattern.Trim(): "";

			if (srcStream != null)
			{
				AddStream(srcStream, ref startIndex);
				return;
			}

			// The source may list several specs separated by Delimiter. Empty pieces, such as
			// those from a trailing delimiter, are skipped.
			string[] sources = source.Split(delimiter);

			string directory = null;
			string filename_spec = null;
			foreach(string fn in sources)
			{
				if( runner.Aborting ) ThrowError( ErrorCode.Abort );
				if (fn == "") continue;
				try
				{
					if (System.IO.File.Exists( fn ) )
					{
						AddFile(fn, preservePath, includeSubs, source, ref startIndex);
						continue;
					}
					else
					{
						if( System.IO.Directory.Exists( fn ) )
						{
							directory = fn;
							// A bare existing directory is taken as all of its files ("*"), with a
							// trailing backslash added when needed.
							if(! ByteHelpers.EndsWithSeparator(fn) ) directory += "\\";
							filename_spec = "*";
						}
						else
						{
							ByteHelpers.SplitPath(fn, ref filename_spec, ref directory);
							if (filename_spec == null) filename_spec = "*";
							// A wildcard spec without a folder part is searched in the current
							// directory.
							if (directory.Length == 0)
							{
								directory = "./";
							}
						}
					}
				}
				catch
				{
					// If probing the path throws, the spec is split into folder and pattern
					// anyway. The directory check below then reports an invalid folder.
					ByteHelpers.SplitPath(fn, ref filename_spec, ref directory);
					if (filename_spec == null) filename_spec = "*";
				}

				if(! System.IO.Directory.Exists( directory ) )
				{
					ThrowError(ErrorCode.InvalidDirectory);
				}

				AddDirectory(directory, filename_spec, includeSubs, excludePattern, preservePath, source, ref startIndex );
			}
		} 


		private void AddDirectory(string filePath, string pattern, bool includeSubs, string excludePattern, bool preservePath, string path, ref int idx)
		{
			string[] files;
			try
			{
				files = System.IO.Directory.GetFiles(filePath, pattern);
			}
			catch
			{
				RaiseException(this.Count, new ZipException(ErrorCode.DirectoryNotAccessible));
				return;
			}

			// This placeholder matches no real file name, so nothing is skipped unless an exclude
			// pattern returns files.
			string[] excluded_files = new string[]{""};
			// An empty pattern is skipped: Mono's GetFiles rejects it where .NET returns no files.
			if (excludePattern != null && excludePattern.Length > 0)
			{
				excluded_files = System.IO.Directory.GetFiles(filePath, excludePattern);
			}

			bool skip = false;
			foreach(string filename in files)
			{
				if (runner.Aborting) ThrowError(ErrorCode.Abort);
				skip = false;

				foreach(string xfn in excluded_files)
				{
					// Exclusion is an exact full-path match against files found in the same folder
					// by the exclude pattern.
					if (filename == xfn)
					{
						skip = true;
						break;
					}
				}

				if (!skip)
				{
					AddFile(filename, preservePath, includeSubs, path, ref idx);
				}
			}

			if (includeSubs)
			{
				string[] subDirectories = System.IO.Directory.GetDirectories(filePath);
				foreach(string dirs in subDirectories)
				{
					string par = dirs;
					// Each subfolder is added as its own entry, with a trailing separator, before
					// its contents, so a directory entry always comes before its files.
					if(! ByteHelpers.EndsWithSeparator(par) ) par += "\\";
					AddFile(par, preservePath, includeSubs, path, ref idx);

					AddDirectory(dirs, pattern, includeSubs, excludePattern, preservePath, path, ref idx);   // recursively add all other directories      
				}
			}
		}


		// Archive.Add(string item) helper
		private void AddFile(string filename, bool preservePath, bool includeSubs, string path, ref int idx)
		{
			string fullpath = "";
			string newFilename = "";

			// get the filename and extend to include whole path
			ByteHelpers.SplitPath(filename, ref newFilename, ref fullpath);
			ArchiveItem item = new ArchiveItem(this);
			item.SrcName = item.sourceFileName = newFilename;

			// test the source path
			string tpath;
			int index;
			if (preservePath) // use full path
			{
				item.Path = fullpath;
			}
			else if (includeSubs)  // extract the direct parent path
			{
				// With IncludeSubs and no preserved path, the stored path is whatever follows the
				// source's own folder inside the file's full path. If that folder is not found,
				// the path stays unset.
				path = path.Replace('\\', '/');
				tpath = "";
				String tpath1 = "";
				ByteHelpers.SplitPath(path, ref tpath1, ref tpath);
				index = fullpath.IndexOf(tpath);
				if (index >= 0)
				{
					index += tpath.Length;
					item.Path = fullpath.Substring(index);
				}
			}

			// Set the absolute directory path

			if(fullpath == "")
			{
				item.sourceFolder = System.IO.Directory.GetCurrentDirectory() + "\\";
			}
			else
			{
				item.sourceFolder = System.IO.Path.GetFullPath(fullpath);
			}

			// Paths are kept with forward slashes.
			item.sourceFolder = item.sourceFolder.Replace('\\','/');

			try
			{
				// A name that vanished or cannot be probed becomes a warning raised through the
				// Exception event. Nothing is inserted in that case, and idx does not advance.
				if (!System.IO.File.Exists(filename) && !System.IO.Directory.Exists(filename))
				{
					RaiseException(this.Count, new ZipException(ErrorCode.FileNotFound));
					return;
				}
			}
			catch
			{
				RaiseException(this.Count, new ZipException(ErrorCode.FileNotFound));
				return;
			}

			item.ReadFileInfo(filename);
			// idx advances with each insertion, so a multi-file add keeps its files in order at
			// the requested position.
			itemList.Insert(idx++, item);
		}


		private void AddStream(Stream stream, ref  int idx)
		{
			ArchiveItem item = new ArchiveItem(this);
			item.UncompressedData = stream;
			// Stream.Length requires a seekable stream.
			item.Size = stream.Length;
			
			if (stream is FileStream)
			{
				item.Name = ((FileStream) stream).Name;
				item.lastModified = System.IO.File.GetLastWriteTime(((FileStream) stream).Name);
			}
			else
			{
				// Non-file streams have no timestamp, so the time of adding is used.
				item.lastModified = DateTime.Now;
			}

			itemList.Insert(idx++, item);
		}


		/////
		/// <summary> insert a list of items into the parent item (an Archive). </summary>
		/////
		public void Insert(int index, string source) 
		{ 
			InsertSource(index, source, IncludeSubs, ExcludePattern, PreservePath);
		} 
		private void InsertSource(int index, string source, bool includeSubs, string excludePattern, bool preservePath)
		{
			// An index equal to Count is allowed, which appends.
			if(index < 0 || index > Count)
			{
				ThrowError(ErrorCode.ItemIndexOutOfRange);
			}

			if (source == null)
			{
				ThrowError(ErrorCode.SourceEmpty);
			}

            this.runner.Run(new AddItemsCallback(this.AddItems), new object[] { source, null, null, includeSubs,
                            excludePattern, preservePath, index });
        }


        /// <summary> insert a stream item into Archive. </summary>
        public void Insert(int index, Stream source)
        {
            if (index < 0 || index > Count)
            {
                ThrowError(ErrorCode.ItemIndexOutOfRange);
            }

            if (source == null)
            {
                ThrowError(ErrorCode.SourceEmpty);
            }

            this.runner.Run(new AddItemsCallback(this.AddItems), new object[] { "", source, null, false, "", false, index });
        }


        /// <summary>
        /// Inserts an item to the Archive collection.
        /// </summary>
        [Description("To insert an item to the collection")]
        public void Insert(int index, ArchiveItem value)
        {
            if (index < 0 || index > Count)
            {
                ThrowError(ErrorCode.ItemIndexOutOfRange);
            }

            if (value == null)
            {
                ThrowError(ErrorCode.SourceEmpty);
            }

            this.runner.Run(new AddItemsCallback(this.AddItems), new object[] { "", null, value, false, "", false, index });
        }

		/////
		/// <summary> Remove the item of the given index from the Archives Item Collection. </summary>
		/////
        [Description("To remove an item from the collection at the given index. ")]
		public void RemoveAt(int index) 
		{ 
			RemoveRange(index, 1);
		} 

		/////
		/// <summary> remove a list of items from the parent (Archive) item. </summary>
		/////
        [Description("To remove some items from the collection at a given range of indices. ")]
		public void RemoveRange(int index, int count) 
		{ 
			// The last condition requires index + count - 1 to fall inside the list. For example,
			// with Count 5, RemoveRange(3, 2) is accepted and RemoveRange(3, 3) throws.
			if (index < 0 || index >= Count || index + count - 1 >= Count)
			{
				ThrowError(ErrorCode.ItemIndexOutOfRange);
			}

			runner.Run(new RemoveRangeCallback(this.RemoveItems), new object[] { index, count });
		} 

		private void RemoveItems(int index, int count)
		{
			size = 0; // invalidate the size

			if (format != Format.Zip)
			{
				this.ThrowError(ErrorCode.GzipFormatCompressionNotSupported);
			}

			itemList.RemoveRange(index, count);
		}


        // Archive list

        internal ArrayList itemList;          // The array list of archive items


        // Archive
        internal SpanArchiveStream volumeStream;             // Used for opening an archive for reading
        private OperationRunner runner;        // Used for threading 
        internal MemoryStream scratchStream;     // Used for Size recalculation

        // ArchiveItem
        private long processedBytes;            // Used for ProgressEvent computation


        // Archive private method
        #region Archive private method

        private void ResetMembers(bool setAllFlag) // reset ALL
        {
            // Main properties
            comment = "";
            volumeLabel = "";

            // INTERNAL PROPERTIES
            size = 0;     // invalidate the size
            processedBytes = 0;            // Used for ProgressEvent computation
            changed = false;

            // Archive
            if (setAllFlag) // reset non-virtual properties
            {
                tempFileDirectory = "";
                progressSize = 1 * 1024;
                defaultCompressionMethod = CompressionMethod.Deflate;
                compressionLevel = CompressionLevel.Medium;
                format = Format.Zip;
                preservePath = false;
                includeSubs = false;
                overwrite = Overwrite.Never;
                excludePattern = "";
                password = "";
                defaultEncryption = Encryption.None;
                spanConfiguration = null;
                selfExtractConfiguration = null;
                tag = null;
            }

            // The list is replaced, not emptied, so earlier references from Items or GetList no
            // longer reflect the archive.
            itemList = new ArrayList();
            format = Format.Zip;

            if (volumeStream != null)
            {
                volumeStream.Close();
            }
            volumeStream = null;

            // A fresh scratch stream is created on every reset, because ZipItems closes and nulls
            // it.
            scratchStream = new MemoryStream();
        }


        // Archive.Zip method helper class
        #region Archive.Zip method helper class

        // DOS volume label attribute
        private const FileAttributes VolumeLabelAttribute = (FileAttributes)0x08;

        /// <summary>
        /// The first argument is the source specification passed by QuickZip, and the second
        /// ("header") is the output file name. The items are written one after another, then the
        /// central directory, then its end record, and the whole sequence goes to either the
        /// caller's stream, a span stream or a temp file.
        /// </summary>
        private void ZipItems(string destination, string header, Stream destStream)
        {
            Stream work = null;
            ArchiveItem volEntry = null;

            try
            {
                if (this.format != Format.Zip) this.ThrowError(ErrorCode.GzipFormatCompressionNotSupported);

                destination = (destination != null) ? destination.Trim() : "";
                header      = (header != null)      ? header.Trim()      : "";

                // A self-extracting output always gets an ".exe" name, unless the name already
                // contains ".EXE" in any case.
                if (this.selfExtractConfiguration != null)
                {
                    string exeTest = header.ToUpper();
                    if (exeTest.LastIndexOf(".EXE") < 0)
                        header += ".exe";
                }

                // QuickZip replaces the current collection with the given source. The finally
                // block clears it again, so a QuickZip call leaves no items behind.
                if (destination.Length > 0)
                {
                    this.Clear();
                    AddItems(destination, null, null, IncludeSubs, ExcludePattern, PreservePath, this.Count);
                }

                if ((header.Length == 0) && (destStream == null))
                {
                    this.ThrowError(ErrorCode.DestinationEmpty);
                }

                if (destStream != null && !destStream.CanWrite)
                {
                    this.ThrowError(ErrorCode.DestinationNotWritable);
                }

                // Spanning writes its own volume files, so it cannot target a caller-supplied
                // stream.
                if (this.spanConfiguration != null && destStream != null)
                {
                    this.ThrowError(ErrorCode.DestStreamNotAllowedForZipWSpan);
                }

                try
                {
                    if (System.IO.File.Exists(header))
                    {
                        FileInfo info = new FileInfo(header);
                        header = info.FullName;
                    }
                }
                catch
                {
                    this.ThrowError(ErrorCode.InvalidFileName);
                }

                processedBytes = 0;

                // Only one of these branches applies: a span stream, the caller's stream, a temp
                // file named after the output, or a temp file labelled "stream".
                work = destStream;
                string temp_name = "";
                if (destStream == null && this.spanConfiguration != null && header.Length > 0)
                {
                    work = new SpanArchiveStream(this.spanConfiguration, this, header);
                }
                else if (destStream != null)
                {
                    work = destStream;
                }
                else if (header.Length > 0)
                {
                    temp_name = this.GetTempFileName(Path.GetFileName(header));
                    work = ByteHelpers.OpenFile(temp_name, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                }
                else
                {
                    work = ByteHelpers.OpenFile(this.GetTempFileName("stream"), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
                }

                // Add self-extracting executable to beginning of file.
                if (this.selfExtractConfiguration != null)
                    this.WriteSelfExtractor(destStream, work, temp_name);

                // Add volume entry at beginning of new archive
                if (this.volumeLabel.Length > 0)
                {
                    // The label entry is appended after the existing items, is stored
                    // uncompressed, and carries the DOS volume-label attribute (0x08). The
                    // finally block takes it out of the collection again.
                    volEntry = new ArchiveItem(this);
                    volEntry.Attributes = FileAttributes.Archive | VolumeLabelAttribute;
                    volEntry.Name = this.volumeLabel;
                    volEntry.CompressionMethod = CompressionMethod.Store;
                    this.itemList.Add(volEntry);
                }

                if (this.scratchStream == null)
                {
                    this.scratchStream = new MemoryStream();
                }
                else
                {
                    // The scratch stream is reused across calls. It is emptied here and closed and
                    // nulled in the finally block.
                    this.scratchStream.SetLength(0); // clear it up
                }

                ArrayList cdEntryHeaders = new ArrayList();
                ErrorCode result = ErrorCode.OK;

                for (int i = 0; i < this.Count; i++)
                {
                    ZipHeader cdEntry = new ZipHeader(Encoding);
                    cdEntry.HeaderType = HeaderType.CentralDirEntry;
                    // The entry's start position is recorded before it is written, so a failed
                    // item can be rolled back to it.
                    cdEntry.CurrCDEntry.localHeaderOffset = work.Position;
                    cdEntry.CurrCDEntry.diskNumberStart = 0;
                    cdEntry.Encryption = Encryption.None;

                    result = this[i].Zip(work, cdEntry);

                    // An abort ends the whole operation, while any other non-OK result only drops
                    // that one item.
                    if (result == ErrorCode.Abort)
                        throw new ZipException(ErrorCode.Abort);

                    if (result == ErrorCode.OK)
                    {
                        cdEntryHeaders.Add(cdEntry);
                    }
                    else
                    {
                        // Rewinding lets the next item overwrite the partial data of the failed
                        // one, and its header is not added to the central directory.
                        work.Position = cdEntry.CurrCDEntry.localHeaderOffset;
                    }
                }

                if (this.Count != 0)
                    this[this.Count - 1].RaiseProgress(new ProgressEventArgs(Status.EndZip, this[this.Count - 1], this[this.Count - 1].Size));

                ZipHeader cdEndRecord = new ZipHeader(Encoding);
                cdEndRecord.HeaderType = HeaderType.CentralDirEndRecord;

                // An empty archive places the central directory at offset 0. Otherwise -1 marks
                // that the start has not yet been recorded.
                if (cdEntryHeaders.Count == 0)
                {   // zero item archives
                    cdEndRecord.CDEndRecord.centralDirOffset = 0;
                }
                else
                {	// to get at first byte of cdfh's
                    cdEndRecord.CDEndRecord.centralDirOffset = -1;
                }

                cdEndRecord.ArchiveComment = this.comment;


                foreach (ZipHeader item in cdEntryHeaders)
                {	// foreach item added
                    if (work is SpanArchiveStream)
                    {   // if spanning...
                        SpanArchiveStream aStream = (SpanArchiveStream)work;
                        // A central directory header is not split across volumes. When it does not
                        // fit, writing moves to a new volume and entriesOnDisk restarts at 0.
                        if (item.HeaderSize > aStream.BytesLeftOnCurrentVolume)
                        {   // item won't fit on the current disk...start on a new disk
                            cdEndRecord.CDEndRecord.entriesOnDisk = 0;

                            // the next call will move to the next disk
                            aStream.AdvanceVolume();
                        }

                        // centralDirStartDisk is captured only once, for the volume holding the first central
                        // directory header.
                        if (cdEndRecord.CDEndRecord.centralDirOffset == -1)
                        {   // starting the central dir and central dir end records
                            cdEndRecord.CDEndRecord.centralDirStartDisk = aStream.CurrentVolume;
                        }
                    }

                    // write the central directory file header
                    if (cdEndRecord.CDEndRecord.centralDirOffset == -1)
                    {   // starting the central dir and central dir end records
                        // Set once, from the position just before the first header is written.
                        cdEndRecord.CDEndRecord.centralDirOffset = work.Position;
                    }

                    item.Build(work);

                    // increment the central directory end record values
                    cdEndRecord.CDEndRecord.centralDirSize += item.HeaderSize;
                    cdEndRecord.CDEndRecord.entriesOnDisk++;
                    cdEndRecord.CDEndRecord.totalEntries++;
                }

                if (work is SpanArchiveStream)
                {
                    SpanArchiveStream aStream = (SpanArchiveStream)work;
                    // The end record also must not straddle volumes. diskNumber ends up holding the volume
                    // it is written on.
                    if (cdEndRecord.HeaderSize > aStream.BytesLeftOnCurrentVolume)
                    {   // end record doesn't fit on the current disk...start on a 
                        // new disk
                        aStream.AdvanceVolume();
                    }

                    cdEndRecord.CDEndRecord.diskNumber = aStream.CurrentVolume;
                }

                // write the central directory end record
                cdEndRecord.Build(work);

                if (this.selfExtractConfiguration != null)
                {   // Write out the extraction parameters
                    // These settings go after the end record as UTF-16 text, one value per line,
                    // prefixed by "SelfExtractConfiguration:".
                    string text = "SelfExtractConfiguration:" +
                        this.SelfExtractConfiguration.Caption + '\n' +
                        this.SelfExtractConfiguration.Path + '\n' +
                        this.SelfExtractConfiguration.EnablePath.ToString() + '\n' +
                        this.SelfExtractConfiguration.Overwrite.ToString() + '\n' +
                        this.SelfExtractConfiguration.EnableOverwrite + '\n' +
                        this.SelfExtractConfiguration.PreservePath + '\n' +
                        this.SelfExtractConfiguration.EnablePreservePath + '\n' +
                        this.SelfExtractConfiguration.FileToExecute + '\n' +
                        this.SelfExtractConfiguration.CodePage.ToString() + '\n' +
                        this.SelfExtractConfiguration.Behavior.ToString() + '\n';

                    byte[] bytes = Encoding.Unicode.GetBytes(text);
                    work.Write(bytes, 0, bytes.Length);
                }
                work.Flush();

                bool isSpanWrite = false;

                // Detects zipping back over the file that is currently open for reading (names
                // compared case-insensitively). That file has to be closed before it can be
                // replaced.
                if (this.volumeStream != null && this.volumeStream.innerStream is FileStream && ((FileStream)this.volumeStream.innerStream).Name.ToLower() == header.ToLower())
                {
                    isSpanWrite = true;
                }
                {
                    // The temp-file route applies only without spanning and without a caller
                    // stream. The finished temp file is then moved onto the destination name.
                    if (this.spanConfiguration == null && destStream == null)
                    {
                        if (isSpanWrite) this.volumeStream.Close();

                        work.Close();
                        work = null;

                        try
                        {   // move the file to the destination directory
                            string directory = "";
                            string filename = "";
                            ByteHelpers.SplitPath(header, ref filename, ref directory);

                            // A missing destination folder is created. Otherwise any existing file
                            // of that name is deleted first, because File.Move does not overwrite.
                            if (directory.Length > 0 && !Directory.Exists(directory))
                            {
                                Directory.CreateDirectory(directory);
                            }
                            else if (File.Exists(header))
                            {
                                File.Delete(header);
                            }

                            File.Move(temp_name, header);
                        }
                        catch (Exception e)
                        {
                            // On a failed move the temp file is removed before the exception is
                            // rethrown.
                            File.Delete(temp_name);
                            throw e;
                        }

                        if (isSpanWrite)
                        {
                            // Each item's ny value is saved by position, the rewritten file is
                            // reopened, and the values are put back in the same order. This relies
                            // on the reopened archive listing the items in that same order.
                            ArrayList fileNames = new ArrayList();
                            foreach (ArchiveItem item in this)
                            {
                                fileNames.Add(item.ny);
                            }

                            this.OpenArchive(header, null);

                            int fileNameCount = 0;
                            foreach (ArchiveItem item in this)
                            {
                                item.ny = fileNames[fileNameCount++] as string;
                            }
                        }
                    }
                }
            }
            finally
            {
                // destination holds the QuickZip source here, so this undoes the temporary
                // collection built above.
                if (destination.Length > 0)
                {
                    this.Clear();
                }

                if (volEntry != null)
                {
                    this.itemList.Remove(volEntry);
                }

                // It's thread safe to set this here since this is the only other place that uses memory stream, and archive is busy.
                if (this.scratchStream != null)
                {
                    this.scratchStream.Close();
                }
                this.scratchStream = null;
                this.changed = false;

                // The span stream is closed also when zipping failed, so its last volume is released.
                if (work is SpanArchiveStream)
                {
                    work.Close();
                }

                //if we created a temp file...
                if (work != null && destStream == null && work is FileStream)
                {
                    work.Close();
                    File.Delete(((FileStream)work).Name);     // remove the temp_name file
                }
            }
        }


        /// <summary>
        /// Copies the embedded self-extractor resource into the output ahead of any archive entry.
        /// Every entry offset recorded later comes from work.Position, so those offsets already
        /// include the length of this stub.
        /// </summary>
        private void WriteSelfExtractor(Stream destStream, Stream work, string temp_name)
        {
            Stream selfExtractor = null;

            Assembly asm = Assembly.GetExecutingAssembly();
            selfExtractor = asm.GetManifestResourceStream("Briderix.CalriTo.Zip.BriderixAttach.bin");

            byte[] buff = new byte[8192];

            // Copies 8192-byte blocks until the resource returns 0.
            int bytesRead = selfExtractor.Read(buff, 0, buff.Length);
            while (bytesRead > 0)
            {
                work.Write(buff, 0, bytesRead);
                bytesRead = selfExtractor.Read(buff, 0, bytesRead);
            }
            selfExtractor.Close();
        }


        /// <summary>
        /// Builds a path of the form tempFileDirectory + label + "_" + four random characters. For
        /// example, label "out.zip" gives something like "out.zip_Qx7a" in the temp folder. When
        /// spanning, ".z01" is appended, and that name must not exist either.
        /// </summary>
        private string GetTempFileName(string label)
        {
            string tempFilename = "";
            Random random = new Random();
            byte[] salt = new byte[4];
            int loopCount = 0;

            while (true)
            {
                loopCount++;

                random.NextBytes(salt);
                // Four random bytes encode to eight Base64 characters, and only the first four are
                // kept.
                string part = Convert.ToBase64String(salt);
                part = part.Substring(0, 4);

                try
                {
                    // Base64 output can contain '/', so GetFileName may shorten the part or leave
                    // it empty. An empty part skips the rest of the loop without counting toward
                    // the 50-attempt limit.
                    part = Path.GetFileName(part);
                }
                catch
                {
                    continue;
                }

                if (part.Length != 0)
                {
                    // Gets the location in the Environment for TEMP files
                    if (this.tempFileDirectory == null || this.tempFileDirectory.Length == 0)
                    {
                        this.tempFileDirectory = Path.GetTempPath();
                    }

                    tempFilename = this.tempFileDirectory + label + "_" + part;

                    if (!File.Exists(tempFilename))
                    {
                        if (this.spanConfiguration != null)
                        {
                            tempFilename += ".z01";  // first span volume extension
                        }

                        if (!File.Exists(tempFilename))
                        {
                            break;        //Break out of while loop as we have found a unique file
                        }
                    }

                    //Break out with an exception if we've been here 50 times and can't find a suffix
                    if (loopCount == 50)
                    {
                        this.ThrowError(ErrorCode.TempFileNameError);
                    }
                }
            }
            return tempFilename;
        }

        #endregion ///// Archive.Zip method helper class


        // EndZip() wraper
        private void RaiseEndZip(object state, object call, ZipException error)
		{ this.runner.RaiseEvent(endZipHandler, new EndEventArgs(error, call), true); }


        // Archive.Unzip method helper class
        #region Archive.Unzip method helper class

        private void UnzipItems(string zipArchiveName, Stream zipArchiveStream)
        {
            // An empty name and a null stream unzip the items that are already loaded. In that
            // case the collection is kept afterwards instead of cleared.
            zipArchiveName = (zipArchiveName != null) ? zipArchiveName.Trim() : "";

            if (zipArchiveName.Length > 0)
            {
                this.OpenArchive(zipArchiveName, null);
            }
            else if (zipArchiveStream != null)
            {
                this.OpenArchive("", zipArchiveStream);
            }


            processedBytes = 0;

            for (int i = 0; i < Count; i++)
            {
                // A failure on one item is reported as a warning and extraction continues with the
                // next item.
                try
                {
                    this[i].Unzip(this.preservePath, this.overwrite, null);
                }
                catch (Exception e)
                {
                    this.RaiseException(i, e);
                }
            }

            if (Count != 0)
                this[Count - 1].RaiseProgress(new ProgressEventArgs(Status.EndUnzip, this[Count - 1], this[Count - 1].Size));

            if (zipArchiveName.Length > 0 || zipArchiveStream != null)
            {
                this.Clear();
            }
        }


        // EndUnzip() wraper
        internal void RaiseEndUnzip(object state, object call, ZipException error) 
        { this.runner.RaiseEvent(this.endUnzipHandler, new EndEventArgs(error, call), true); }

        #endregion ///// Archive.Unzip method helper class


        #endregion ///// Archive private method


        // Miscellaneous ThreadSafe Support Methods
		internal void RaiseProgress(ProgressEventArgs args)
		{
			// Set the item index
			args.ItemIndex = IndexOfItem(args.Item);

			// Change status if zipping/unzipping so we note the beginning of the file processing...
			if (args.Status == Status.Unzipping || args.Status == Status.Zipping)
			{
				// Add files current progress to total progress
				args.ProcessedTotalBytes = this.processedBytes + args.ProcessedItemBytes;

				// When processed bytes = item size the file is done so update the total position
				// This is necessary because if you use Offset, item count will not equal processed item bytes
				// so portions of files that are skipped are not populated in ProcessedTotalBytes.
				if (args.ProcessedItemBytes == args.Item.Size)
				{
					// The running total grows only when an item reports exactly its full size.
					this.processedBytes += args.Item.Size;
				}

				// Test for beginning to report progress
				if(args.ProcessedTotalBytes == 0)
				{
					if (args.Status == Status.Unzipping)
						args.Status = Status.BeginUnzip;
					else if (args.Status == Status.Zipping)
						args.Status = Status.BeginZip;
				}
			}

			// Change status if end of unzip to reset our counter
			if (args.Status == Status.EndUnzip || args.Status == Status.EndZip)
			{
				// Reset position counter
				processedBytes = 0;
				args.ProcessedTotalBytes = args.TotalBytes;
			}

			// The final argument is true only for the End statuses.
			this.runner.RaiseEvent(progressHandler, args, args.Status == Status.EndUnzip || args.Status == Status.EndZip);
		} 


        internal void RaiseDisk(DiskEventArgs args) { this.runner.RaiseEvent(diskHandler, args, true); }
        internal void RaiseException(int idx, System.Exception e) { runner.RaiseEvent(exceptionHandler, new ExceptionEventArgs(idx, e), true); }
        internal void RaiseDiskFromSender(object state, DiskEventArgs args) { this.RaiseDisk(args); }

        internal int IndexOfItem(ArchiveItem item)
		{
			for(int i=0; i<Count; i++)
			{
				if ( itemList[i] == item )
					return i;
			}
			return -1;
		}
		
		
		/// <exclude/>
		internal void ThrowError(ErrorCode code)
		{
			throw new ZipException(code);
		}

        internal void EnsureUnzipHandler()
        {
            if (endUnzipHandler == null)
            {
                throw new InvalidOperationException("BeginUnzip() used without providing an event handler.");
            }
        }


        /// <summary>
        /// Gets the index of the last archive item that's not a directory.
        /// </summary>
        internal int LastFileIndex() 
        { 
            // Directories at the end of the list are skipped. The result is -1 when the list is
            // empty or holds only directories.
            int lastValidIdx = Count-1;
    		
            while (lastValidIdx >= 0)
            {
                if ((this[lastValidIdx].Attributes & FileAttributes.Directory) != FileAttributes.Directory)
                    break;
    			
                --lastValidIdx;
            } 

            return lastValidIdx;
        }
		// end of Miscellaneous ThreadSafe Support Methods

        private delegate void OpenArchiveCallback(string zipArchiveName, Stream zipArchiveStream);
        private delegate void AddItemsCallback(string source, Stream srcStream, ArchiveItem srcItem, bool includeSubs, string excludePattern, bool preservePath, int startIndex);
        private delegate void RemoveRangeCallback(int index, int count);
        private delegate void ZipCallback(string source, string destArchiveName, Stream destStream);
        private delegate void EndZipCallback(object ignored, object state, ZipException currException);
        private delegate void UnzipCallback(string source, Stream srcStream);
        private delegate void EndUnzipCallback(object ignored, object state, ZipException currException);
    }
}
