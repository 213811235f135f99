namespace Briderix.CalriTo.Zip
{
    /// <summary>
    /// Enumerate the states that the Progress event reports
    /// </summary>
    public enum Status
    {
        BeginZip,
        Zipping,
        EndZip,
        BeginUnzip,
        Unzipping,
        EndUnzip
    }

    /// <summary>
    /// Enumerate the archive formats that Briderix Zip component reads
    /// </summary>
    public enum Format
    {
        Zip,
        Gzip
    }

    /// <summary>
    /// Enumerate what unzipping does with a file that already exists
    /// </summary>
    public enum Overwrite
    {
        /// <summary>
        /// The existing file is kept and the item is skipped
        /// </summary>
        Never,

        /// <summary>
        /// The existing file is replaced
        /// </summary>
        Always
    }
}
