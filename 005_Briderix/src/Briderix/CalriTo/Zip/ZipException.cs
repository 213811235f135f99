namespace Briderix.CalriTo.Zip
{
    using System;

    /// <summary>
    /// Enumerate the errors that Briderix Zip component reports through ZipException
    /// </summary>
    public enum ErrorCode
    {
        OK,
        Abort,
        PropertyValueOutOfRange,
        InvalidDirectory,
        SourceEmpty,
        GzipFormatCompressionNotSupported,
        DirectoryNotAccessible,
        FileNotFound,
        ItemIndexOutOfRange,
        DestinationEmpty,
        DestinationNotWritable,
        DestStreamNotAllowedForZipWSpan,
        InvalidFileName,
        TempFileNameError,
        CDEndRecordNotFound,
        CDSignatureNotFound,
        FileCreationFailed,
        ImproperSpanSize,
        InvalidPassword,
        InvalidWzAESEncryptionFormat,
        AESAuthenticationCodeMismatch,
        PasswordEmpty,
        PasswordRequired,
        AESEncryptionDllNotCreated,
        InvalidEncryptionParameter
    }

    /// <summary>
    /// The exception thrown (or reported through the Exception and End events) by the zip component.
    /// </summary>
    [Serializable]
    public class ZipException : ApplicationException
    {
        // One message per ErrorCode, in the order of the enumeration.
        private static readonly string[] messages =
        {
            "No error.",
            "The operation was aborted.",
            "The property value is out of range.",
            "The directory is not valid.",
            "No source was given.",
            "Gzip archives can only be unzipped.",
            "The directory cannot be accessed.",
            "The file was not found.",
            "The item index is out of range.",
            "No destination was given.",
            "The destination cannot be written to.",
            "A destination stream cannot be used when spanning.",
            "The file name is not valid.",
            "No free name for a temporary file was found.",
            "The end of the central directory was not found: this is no zip or gzip archive.",
            "A header signature was not found where it was expected.",
            "The file could not be created.",
            "The span size is not valid.",
            "The password is not valid.",
            "The WinZip AES data is not valid.",
            "The AES authentication code does not match: the data is damaged.",
            "A password is needed for encryption.",
            "A password is needed to unzip this item.",
            "The AES library could not be created.",
            "An encryption parameter is not valid."
        };

        private ErrorCode errorCode;

        public ZipException(ErrorCode code) : base(messages[(int)code])
        {
            errorCode = code;
        }

        /// <summary>
        /// Carries an exception that ended an asynchronous operation to the End event.
        /// </summary>
        internal ZipException(ErrorCode code, Exception e) : base(messages[(int)code] + " " + e.Message, e)
        {
            errorCode = code;
        }

        /// <summary>
        /// Gets the error code.
        /// </summary>
        public ErrorCode ErrorCode
        {
            get { return errorCode; }
        }
    }
}
