/*
 * Supplies the Zip compression product's name, key prefix 3122 and licenses.licx line, and returns
 * its own type as the key under which its license is saved and found.
 */
namespace LicenseValidation
{
    using System;

    internal class ZipLicenseProvider : CalriToLicenseProvider
    {
        protected override string ProductName()
        {
            return "CalriTo Zip Compression for .NET";
        }

        protected override string ProductNumber()
        {
            return "3122";
        }

        protected override string LicXString()
        {
            return "'Briderix.CalriTo.Zip.Archive, Briderix.CalriTo.Zip'";
        }

        protected override Type GetLicenseClassType()
        {
            return typeof(ZipLicenseProvider);
        }
    }
}
