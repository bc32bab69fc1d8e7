/*
 * Opens a hybrid envelope: a base64 blob that starts with the ASCII marker "INV", then two 4-byte
 * Int32 lengths, the RSA-wrapped AES key, the IV, and AES ciphertext up to the end. Decrypt parses
 * and checks the layout, throwing InvalidOperationException with a numbered message at the first
 * short read, and DecryptPrivate unwraps the AES key with RSA-OAEP and decrypts the payload to
 * UTF-8 text. For a 4096-bit key the layout is 3 + 4 + 4 + 512 wrapped key bytes + 16 IV bytes,
 * then ciphertext.
 */
namespace Dravodor.AutoUpdater.VarastoStoreConfigModules
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;

    internal static class HybridDecryption
    {
        /// <summary>
        /// privateKey is a base64 CSP blob for ImportCspBlob, unlike the XML key used for the
        /// exe.config value; the AES mode and padding are the Aes.Create defaults, CBC and PKCS7.
        /// </summary>
        private static string DecryptPrivate(byte[] encryptedData, byte[] encryptedAesKey, byte[] iv, string privateKey)
        {
            byte[] aesKey;

            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(4096))
            {
                rsa.ImportCspBlob(Convert.FromBase64String(privateKey));
                aesKey = rsa.Decrypt(encryptedAesKey, true);
            }

            using (Aes aes = Aes.Create())
            {
                aes.Key = aesKey;
                aes.IV = iv;

                using (ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV))
                {
                    byte[] decryptedBytes = decryptor.TransformFinalBlock(encryptedData, 0, encryptedData.Length);
                    return Encoding.UTF8.GetString(decryptedBytes);
                }
            }
        }

        internal static string Decrypt(string encryptedBase64String, string privateKey)
        {
            using (var ms = new MemoryStream(Convert.FromBase64String(encryptedBase64String)))
            {
                byte[] marker = new byte[3];
                if (ms.Read(marker, 0, 3) != 3 || Encoding.UTF8.GetString(marker) != "INV")
                {
                    throw new InvalidOperationException("Incorrect format (1)");
                }
                byte[] keyLenBytes = new byte[4];
                byte[] ivLenBytes = new byte[4];

                if (ms.Read(keyLenBytes, 0, keyLenBytes.Length) != keyLenBytes.Length)
                {
                    throw new InvalidOperationException("Incorrect format (2)");
                }
                if (ms.Read(ivLenBytes, 0, ivLenBytes.Length) != ivLenBytes.Length)
                {
                    throw new InvalidOperationException("Incorrect format (3)");
                }

                // BitConverter uses the machine's byte order, little-endian on Windows; a negative
                // length makes the array allocation below throw, and an oversized one trips the
                // short-read checks.
                int keyLen = BitConverter.ToInt32(keyLenBytes, 0);
                int ivLen = BitConverter.ToInt32(ivLenBytes, 0);

                byte[] encryptedKey = new byte[keyLen];
                byte[] iv = new byte[ivLen];

                if (ms.Read(encryptedKey, 0, keyLen) != keyLen)
                {
                    throw new InvalidOperationException("Incorrect format (4)");
                }
                if (ms.Read(iv, 0, ivLen) != ivLen)
                {
                    throw new InvalidOperationException("Incorrect format (5)");
                }

                using (var encryptedData = new MemoryStream())
                {
                    byte[] buffer = new byte[4096];
                    int bytesRead;

                    // Copies everything after the IV in 4 KB chunks as the ciphertext.
                    while ((bytesRead = ms.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        encryptedData.Write(buffer, 0, bytesRead);
                    }

                    return DecryptPrivate(encryptedData.ToArray(), encryptedKey, iv, privateKey);
                }
            }
        }
    }
}
