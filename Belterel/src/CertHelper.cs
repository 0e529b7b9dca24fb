using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Belterel
{
    /// <summary>
    /// Helper class to manage X509 certificates identified by serial number or common name
    /// The serial number is the first attempt to find any certificate
    /// Then we try by common name
    /// In both attempts, the app will search accross Local Machine certs and Current User certs
    /// to return the first certificate
    /// if none match, null will be returned
    /// </summary>
    public static class CertHelper
    {
        /// <summary>
        /// First Try a serial number then common name
        /// Find certificates by serial number or common name
        /// </summary>
        /// <param name="nameOrSerial"></param>
        /// <returns></returns>
        public static X509Certificate2 Find(string nameOrSerial)
        {
            // Order of lookup: serial then name in LocalMachine, then name before serial in
            // CurrentUser. The first hit wins. The same text is tried both ways, so a name that
            // also matches a serial resolves by serial in LocalMachine.
            return FindBySerial(nameOrSerial, StoreLocation.LocalMachine) ??
                   FindByName(nameOrSerial, StoreLocation.LocalMachine) ??
                   FindByName(nameOrSerial, StoreLocation.CurrentUser) ??
                   FindBySerial(nameOrSerial, StoreLocation.CurrentUser);
        }

        /// <summary>
        /// Searchs the certs of the given store location
        /// </summary>
        /// <param name="serialNumber"></param>
        /// <returns></returns>
        private static X509Certificate2 FindBySerial(string serialNumber, StoreLocation location)
        {
            // This constructor opens the personal ("My") store of the location.
            using (var store = new X509Store(location))
            {
                // Without ReadOnly or ReadWrite the store opens read-only. OpenExistingOnly makes
                // a missing store throw instead of being created.
                store.Open(OpenFlags.OpenExistingOnly);
                // validOnly false lets expired or untrusted certificates match too.
                var serialCollection = store.Certificates.Find(X509FindType.FindBySerialNumber,
                    serialNumber, false);
                return serialCollection.OfType<X509Certificate2>().FirstOrDefault();
            }
        }

        /// <summary>
        /// Searchs the certs of the given store location
        /// </summary>
        /// <param name="commonName"></param>
        /// <returns></returns>
        private static X509Certificate2 FindByName(string commonName, StoreLocation location)
        {
            using (var store = new X509Store(location))
            {
                store.Open(OpenFlags.OpenExistingOnly);
                // FindBySubjectName matches any subject containing the text, so with several hits
                // only the first is returned.
                var nameCollection = store.Certificates.Find(X509FindType.FindBySubjectName,
                    commonName, false);

                return nameCollection.OfType<X509Certificate2>().FirstOrDefault();
            }
        }
    }
}
