/*
 * Encrypts and decrypts strings with Windows DPAPI at machine scope. It adds entropy taken from a
 * device identifier built from the motherboard serial number, so a value decrypts only on that
 * machine with that identifier. Ciphertext travels as Base64, and text uses the system default
 * encoding.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using DeviceId;

namespace Dravodor.VarastoStore.Model
{
    static class SecurityUtils
    {
        private static readonly byte[] entropy = Encoding.Default.GetBytes(new DeviceIdBuilder().OnWindows(ob => ob.AddMotherboardSerialNumber()).ToString());

        internal static string EncryptString(string input)
        {
            return Convert.ToBase64String(
                ProtectedData.Protect(
                    Encoding.Default.GetBytes(input),
                    entropy,
                    DataProtectionScope.LocalMachine));
        }

        internal static string DecryptString(string input, bool fOAEP = false)
        {
            var bytesDecrypted = ProtectedData.Unprotect(
                Convert.FromBase64String(input),
                entropy,
                DataProtectionScope.LocalMachine);

            return Encoding.Default.GetString(bytesDecrypted);
        }

    }
}
