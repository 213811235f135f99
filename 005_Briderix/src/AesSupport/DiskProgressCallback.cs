/*
 * Declares the handler signature for reporting disk progress with DiskEventArgs.
 */
using System.Security.Cryptography;
using Briderix.CalriTo.Zip;

namespace AesSupport
{
    internal delegate void DiskProgressCallback(object sender, DiskEventArgs e);
}
