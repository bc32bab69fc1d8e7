/*
 * Decrypts a Base64 string with an RSA key read as XML from a resource embedded in this assembly
 * and returns UTF-8 text; fOAEP chooses OAEP over PKCS#1 v1.5 padding. Each call reads the
 * resource and imports the key again. A missing resource or mismatched ciphertext throws to the
 * caller.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Dravodor.VarastoStore.Model
{
    static class SecurityUtilsOld
    {
        [Obsolete("Remove it (together with key) when all clients will be migrated")]
        internal static async Task<string> DecryptStringAsync(string input, bool fOAEP = false)
        {
            using var rsaKeys = new RSACryptoServiceProvider(4096);

            Assembly myAssembly = typeof(SecurityUtilsOld).Assembly;

            string key;
            using (Stream stream = myAssembly.GetManifestResourceStream("Dravodor.VarastoStore.Model.private.key")!)
            using (StreamReader reader = new StreamReader(stream))
            {
                key = await reader.ReadToEndAsync().ConfigureAwait(false);
            }

            rsaKeys.FromXmlString(key);
            var dataDecrypted = rsaKeys.Decrypt(Convert.FromBase64String(input), fOAEP);

            return Encoding.UTF8.GetString(dataDecrypted);
        }

    }
}
