namespace LicenseValidation
{
    using System.ComponentModel;

    /// <summary>
    /// The license handed to LicenseManager: it only holds the serial number it was made from.
    /// </summary>
    internal class SerialLicense : License
    {
        private string serialNumber;

        internal SerialLicense(string key)
        {
            serialNumber = key;
        }

        public override string LicenseKey
        {
            get { return serialNumber; }
        }

        public override void Dispose()
        {
        }
    }
}
