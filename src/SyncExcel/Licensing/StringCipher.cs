using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SyncExcel.Licensing
{
    /// <summary>
    /// Decrypts base64 text laid out as salt, IV and ciphertext, using a key derived from the
    /// passphrase.
    /// </summary>
    class StringCipher
    {
        // This constant is used to determine the keysize of the encryption algorithm.
        private const int Keysize = 256;
        // This constant determines the number of iterations for the password bytes generation function.
        private const int DerivationIterations = 1000;

        /// <summary>
        /// Input shorter than 64 bytes leaves the ciphertext empty. Invalid base64 throws
        /// FormatException, which the try below does not catch.
        /// </summary>
        public static string Decrypt(string cipherText, string passPhrase)
        {
            // Get the complete stream of bytes that represent:
            // [32 bytes of Salt] + [32 bytes of IV] + [n bytes of CipherText]
            var cipherTextBytesWithSaltAndIv = Convert.FromBase64String(cipherText);
            // Get the saltbytes by extracting the first 32 bytes from the supplied cipherText bytes.
            var saltStringBytes = cipherTextBytesWithSaltAndIv.Take(Keysize / 8).ToArray();
            // Get the IV bytes by extracting the next 32 bytes from the supplied cipherText bytes.
            var ivStringBytes = cipherTextBytesWithSaltAndIv.Skip(Keysize / 8).Take(Keysize / 8).ToArray();
            // Get the actual cipher text bytes by removing the first 64 bytes from the cipherText string.
            var cipherTextBytes = cipherTextBytesWithSaltAndIv.Skip((Keysize / 8) * 2).Take(cipherTextBytesWithSaltAndIv.Length - ((Keysize / 8) * 2)).ToArray();

            // PBKDF2 with the salt and 1000 iterations gives the same 32-byte key only for the
            // same passphrase and salt.
            using (var password = new Rfc2898DeriveBytes(passPhrase, saltStringBytes, DerivationIterations))
            {
                try
                {
                    var keyBytes = password.GetBytes(Keysize / 8);
                    using (var symmetricKey = new RijndaelManaged())
                    {
                        // The block size is also 256 bits, which is why the IV is 32 bytes. This
                        // is Rijndael, not AES, whose block is fixed at 128 bits.
                        symmetricKey.BlockSize = Keysize;
                        symmetricKey.Mode = CipherMode.CBC;
                        symmetricKey.Padding = PaddingMode.PKCS7;
                        using (var decryptor = symmetricKey.CreateDecryptor(keyBytes, ivStringBytes))
                        {
                            using (var memoryStream = new MemoryStream(cipherTextBytes))
                            {
                                using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                                {
                                    // PKCS7 plaintext is never longer than its ciphertext, so this
                                    // buffer is large enough; only the bytes actually read are
                                    // decoded.
                                    var plainTextBytes = new byte[cipherTextBytes.Length];
                                    var decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
                                    memoryStream.Close();
                                    cryptoStream.Close();
                                    return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // A wrong passphrase or damaged data usually fails padding removal, and any
                    // such failure returns null.
                    return null;
                }
            }
        }
        
    }
}
