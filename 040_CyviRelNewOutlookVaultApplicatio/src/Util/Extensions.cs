using Microsoft.Graph.Models;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace CyviRel.NewOutlook.VaultApplication.Util
{
    /// <summary>
    /// Class containing extension methods.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Stream extension method to convert the stream to a byte array.
        /// Public for testing purposes.
        /// </summary>
        /// <param name="stream">Stream.</param>
        /// <returns>Byte array.</returns>
        public static byte[] ToByteArray(this Stream stream)
        {
            using (var memoryStream = new MemoryStream())
            {
                // Copies from the stream's current position onward; it does not rewind a seekable
                // stream first.
                stream.CopyTo(memoryStream);
                return memoryStream.ToArray();
            }
        }

        /// <summary>
        /// Check whether the certificate is valid or not.
        /// </summary>
        /// <param name="certificate">Certificate to check.</param>
        /// <returns>True if certificate is valid, false if not.</returns>
        public static bool IsValid(this X509Certificate2 certificate)
        {
            // Local time is compared with NotBefore and NotAfter, which X509Certificate2 also
            // reports in local time. The bounds are inclusive.
            var now = DateTime.Now;
            if (now < certificate.NotBefore || now > certificate.NotAfter)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Extension method to check if a value is one of multiple given values.
        /// </summary>
        /// <param name="enumeration">Value</param>
        /// <param name="enums">Value list to check</param>
        /// <typeparam name="T">Type of enum</typeparam>
        /// <returns></returns>
        public static bool IsOneOf<T>(this T enumeration, params T[] enums) where T : Enum
        {
            // Uses the default equality for the enum value; an empty list always returns false.
            return enums.Contains(enumeration);
        }

        /// <summary>
        /// Check if message contains Named property <see cref="VaultApplication.ObjIdExtendedPropertyIdentity"/>.
        /// </summary>
        /// <param name="message">Message to check.</param>
        /// <returns><c>True</c> if property found, otherwise <c>false</c>.</returns>
        public static bool ContainsObjectIdProperty(this Message message)
        {
            var messageProperties = message.SingleValueExtendedProperties;
            if (messageProperties == null) return false;

            // Extended property ids are compared ignoring case, since the same id may come back
            // with different casing.
            return messageProperties.Any(p => string.Equals(p.Id, VaultApplication.ObjIdExtendedPropertyIdentity, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Check if message contains <see cref="VaultApplication.SavedToMFilesCategory"/> category.
        /// </summary>
        /// <param name="message">Message to check.</param>
        /// <returns><c>true</c> if category found, otherwise <c>false</c>.</returns>
        public static bool ContainsCyvirelCategory(this Message message)
        {
            // Category matching here is an exact, case-sensitive string comparison; null
            // categories count as not found.
            return message.Categories?.Contains(VaultApplication.SavedToMFilesCategory) ?? false;
        }
    }
}
