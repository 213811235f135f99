namespace Briderix.CalriTo.Zip
{
    #region Public delegates

    /// <summary>
    /// Represents the method that handles the <see cref="ZipArchive.Progress"/> event. 
    /// </summary>
    public delegate void ProgressEventHandler(object sender,
        ProgressEventArgs e);

    /// <summary>
    /// Represents the method that handles the <see cref="ZipArchive.SpanProgress"/> event. 
    /// </summary>
    public delegate void SpanProgressEventHandler(object sender,
        SpanProgressEventArgs e);

    /// <summary>
    /// Represents the method that handles the <see cref="ZipArchive.End"/> event. 
    /// </summary>
    public delegate void EndEventHandler(object sender, EndEventArgs e);

    /// <summary>
    /// Represents the method that handles the <see cref="ZipArchive.Exception"/> event. 
    /// </summary>
    public delegate void ExceptionEventHandler(object sender,
        ExceptionEventArgs e);

    /// <summary>
    /// Represents the method that handles the <see cref="ZipArchive.Disk"/> event.
    /// </summary>
    public delegate void DiskEventHandler(object sender, DiskEventArgs e);

    #endregion

    /// <summary>
    /// Enumerate the compression methods that Briderix Zip component currently supports 
    /// </summary>
    [System.ComponentModel.Category("Enumeration")]
    [System.ComponentModel.Description(
        "Enumerate the compression methods that Briderix Zip component currently supports ")]
    public enum CompressionMethod
    {
        /// <summary>
        /// No compression
        /// </summary>
        [System.ComponentModel.Description("No compression")] Store = 0x0,

        /// <summary>
        /// Deflate method
        /// </summary>
        [System.ComponentModel.Description("Deflate method")] Deflate = 0x8
    }

    /// <summary>
    /// Enumerate the encryption methods that Briderix Zip component currently supports 
    /// </summary>
    [System.ComponentModel.Category("Enumeration")]
    [System.ComponentModel.Description(
        "Enumerate the encryption methods that Briderix Zip component currently supports ")]
    public enum Encryption
    {
        /// <summary>
        /// No encryption
        /// </summary>
        [System.ComponentModel.Description("No encryption")] None = 0,

        /// <summary>
        /// Standard encryption
        /// </summary>
        [System.ComponentModel.Description("Standard encryption")] Standard =
            1,

        /// <summary>
        /// AES weak encryption
        /// </summary>
        [System.ComponentModel.Description("AES weak encryption")] Aes128Bit
            = 2,

        /// <summary>
        /// AES strong encryption
        /// </summary>
        [System.ComponentModel.Description("AES strong encryption")] Aes192Bit
            = 3,

        /// <summary>
        /// AES maximum encryption
        /// </summary>
        [System.ComponentModel.Description("AES maximum encryption")] Aes256Bit
            = 4,

        /// <summary>
        /// AES strong encryption, the same as Aes192Bit
        /// </summary>
        Strong = Aes192Bit,

        /// <summary>
        /// AES maximum encryption, the same as Aes256Bit; the last value of the range
        /// </summary>
        AES256 = Aes256Bit
    }

    /// <summary>
    /// Enumerate the compression levels that Briderix Zip component currently supports 
    /// </summary>
    [System.ComponentModel.Category("Enumeration")]
    [System.ComponentModel.Description(
        "Enumerate the compression levels that Briderix Zip component currently supports ")
    ]
    public enum CompressionLevel
    {
        /// <summary>
        /// Low/Normal level compression
        /// </summary>
        [System.ComponentModel.Description("Low/Normal level compression")] Low
            = 0,

        /// <summary>
        /// Medium level compression
        /// </summary>
        [System.ComponentModel.Description("Medium level compression")] Medium
            = 1,

        /// <summary>
        /// High level compression, slow
        /// </summary>
        [System.ComponentModel.Description("High level compression, slow")]
        High = 2
    }
}
