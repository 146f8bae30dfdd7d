/*
 * Decrypts base64 ciphertext with AES, whose key and IV are kept RSA-encrypted in configuration
 * and unwrapped with a private key read from a PEM file. Each Decrypt call rereads the file and
 * unwraps key and IV again, so nothing is held between calls.
 */
using obvoVio.ReportingServices.Plugin.Abstractions;
using obvoVio.ReportingServices.Plugin.Configs;
using Microsoft.Extensions.Options;
using System.Security.Cryptography;

namespace obvoVio.ReportingServices.Plugin
{
    internal class Encrypter : IEncrypter
    {
        private readonly EncryptionConfig _config;

        public Encrypter(IOptions<EncryptionConfig> encryptionConfig)
        {
            // Missing options fail at construction instead of at the first decryption.
            _config = encryptionConfig?.Value ?? throw new ArgumentNullException(nameof(encryptionConfig));
        }

        /// <summary>
        /// Decrypts the specified encrypted.
        /// </summary>
        /// <param name="encrypted">The encrypted.</param>
        /// <returns></returns>
        public string Decrypt(string encrypted)
        {
            using (var rsa = RSA.Create())
            {
                // Load private key
                var pemText = File.ReadAllText(_config.PemPath);
                rsa.ImportFromPem(pemText);

                // Decrypt key and IV
                var key = rsa.Decrypt(Convert.FromBase64String(_config.EncrypterSymmetricKey), RSAEncryptionPadding.Pkcs1);
                // Both configured values must be base64 of data encrypted with the matching public
                // key under PKCS#1 v1.5 padding; the results are used directly as AES key and IV.
                var iv = rsa.Decrypt(Convert.FromBase64String(_config.EncrypterIV), RSAEncryptionPadding.Pkcs1);

                // decrypt ciphertext
                using (var aes = Aes.Create())
                {
                    // Aes.Create defaults to CBC mode with PKCS7 padding, so the ciphertext must
                    // have been produced with those settings.
                    var decryptor = aes.CreateDecryptor(key, iv);

                    var cipherText = Convert.FromBase64String(encrypted);

                    using (var ms = new MemoryStream(cipherText))
                    using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                    using (var sr = new StreamReader(cs))
                    {
                        // StreamReader turns the plaintext bytes into text, honouring a byte order
                        // mark and otherwise reading UTF-8.
                        return sr.ReadToEnd();
                    }
                }
            }
        }
    }
}
