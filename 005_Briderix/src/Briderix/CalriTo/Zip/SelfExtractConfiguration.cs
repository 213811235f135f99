namespace Briderix.CalriTo.Zip
{
    /// <summary>
    /// Settings of a self-extracting archive. Zip writes them as text after the end record, where
    /// the self-extractor reads them.
    /// </summary>
    public class SelfExtractConfiguration
    {
        public SelfExtractConfiguration()
        {
            Caption = "";
            Path = "";
            EnablePath = true;
            Overwrite = Overwrite.Never;
            EnableOverwrite = true;
            PreservePath = true;
            EnablePreservePath = true;
            FileToExecute = "";
            CodePage = 437;
        }

        public string Caption { get; set; }

        public string Path { get; set; }

        public bool EnablePath { get; set; }

        public Overwrite Overwrite { get; set; }

        public bool EnableOverwrite { get; set; }

        public bool PreservePath { get; set; }

        public bool EnablePreservePath { get; set; }

        public string FileToExecute { get; set; }

        public int CodePage { get; set; }

        /// <summary>
        /// Behavior of the self-extractor, 0 for its dialog.
        /// </summary>
        public int Behavior { get; set; }
    }
}
