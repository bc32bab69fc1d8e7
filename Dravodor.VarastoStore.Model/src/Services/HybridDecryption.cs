/*
 * Decrypts a hybrid-encrypted payload, a base64 blob carrying an RSA-wrapped AES key, an IV and
 * AES-encrypted data. Decrypt parses the container and hands the pieces to DecryptPrivate.
 * DecryptPrivate unwraps the AES key with the RSA private key, decrypts the data and returns it as
 * UTF-8 text.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Dravodor.VarastoStore.Model.Services
{
    static class HybridDecryption
    {
        /// <summary>
        /// The caller passes the trailing ciphertext as the first argument and the RSA-wrapped key
        /// block as the second.
        /// </summary>
        private static string DecryptPrivate(
            byte[] encryptedData,
            byte[] encryptedAesKey,
            byte[] iv,
            string privateKey)
        {
            byte[] decryptedAesKey;
            using (var rsa = new RSACryptoServiceProvider(4096))
            {
                // The private key arrives as a base64 CSP blob; the true flag on Decrypt selects
                // OAEP padding, so the key must have been wrapped with OAEP.
                rsa.ImportCspBlob(Convert.FromBase64String(privateKey));
                decryptedAesKey = rsa.Decrypt(encryptedAesKey, true);
            }

            using (var aesCsp = Aes.Create())
            {

                // set parameters
                aesCsp.Key = decryptedAesKey;
                aesCsp.IV = iv;

                // decryption
                using (var decryptor = aesCsp.CreateDecryptor(aesCsp.Key, aesCsp.IV))
                {
                    byte[] textBytes = decryptor.TransformFinalBlock(encryptedData, 0, encryptedData.Length);
                    return Encoding.UTF8.GetString(textBytes);
                }
            }
        }

        /// <summary>
        /// Layout: 3 bytes spelling INV, a 4-byte length A, a 4-byte length B, A bytes of wrapped
        /// key, B bytes of IV, then everything left is the AES ciphertext. Lengths are read in the
        /// machine's byte order. For example, A = 512 and B = 16 put the ciphertext at offset
        /// 3+4+4+512+16 = 539.
        /// </summary>
        internal static string Decrypt(string encryptedBase64String, string privateKey)
        {
            using (var ms = new MemoryStream(Convert.FromBase64String(encryptedBase64String)))
            {
                var magicNumber = new byte[3];
                if (ms.Read(magicNumber, 0, 3) != 3 || Encoding.UTF8.GetString(magicNumber) != "INV")
                {
                    throw new InvalidOperationException("Incorrect format (1)");
                }

                var dataLengthBytes = new byte[4];
                var aesLengthBytes = new byte[4];
                if (ms.Read(dataLengthBytes, 0, 4) != dataLengthBytes.Length)
                {
                    throw new InvalidOperationException("Incorrect format (2)");
                }

                if (ms.Read(aesLengthBytes, 0, 4) != aesLengthBytes.Length)
                {
                    throw new InvalidOperationException("Incorrect format (3)");
                }

                // A negative length makes the array allocation throw, and a length beyond the
                // remaining bytes fails the read check that follows.
                int dataLength = BitConverter.ToInt32(dataLengthBytes, 0);
                int aesLength = BitConverter.ToInt32(aesLengthBytes, 0);

                var encryptedData = new byte[dataLength];
                var iv = new byte[aesLength];
                if (ms.Read(encryptedData, 0, dataLength) != dataLength)
                {
                    throw new InvalidOperationException("Incorrect format (4)");
                }

                if (ms.Read(iv, 0, aesLength) != aesLength)
                {
                    throw new InvalidOperationException("Incorrect format (5)");
                }

                // Copies every remaining byte as the ciphertext; an empty remainder still reaches
                // the decryptor.
                using (var aesStream = new MemoryStream())
                {
                    byte[] buffer = new byte[4096];
                    int read;
                    while ((read = ms.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        aesStream.Write(buffer, 0, read);
                    }

                    return DecryptPrivate(aesStream.ToArray(), encryptedData, iv, privateKey);
                }
            }
        }
    }
}
