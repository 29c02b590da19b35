/*
 * Encrypts and decrypts strings with a password-based Rijndael cipher, packing everything needed
 * for decryption into one Base64 string. Encryption draws a fresh 32-byte salt and 32-byte IV,
 * derives a 32-byte key from the shared password field and that salt, and encrypts the UTF-8 bytes
 * in CBC mode. It then emits salt, IV and ciphertext joined together. Decryption slices the three
 * parts back out in the same order and repeats the key derivation.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Security.Cryptography;

namespace PelroTo {
    static public class EncryptAndDecryptString {

        /// <summary>
        /// Both methods derive their key from this public, writable field, so it must hold the same
        /// value at encryption and at decryption time.
        /// </summary>
        public static string m_passwordKey = "PASSWORD_KEY_PLACEHOLDER";
        /// <summary>
        /// Sets the key length in bytes (256 / 8 = 32), the block size, and the width of the salt
        /// and IV slices when decrypting. The random generator always yields 32 bytes, so these
        /// must stay in step.
        /// </summary>
        private const int m_keySize = 256;
        // This constant is used to determine the Iterations
        private const int m_totalIteration = 500;

        /// <summary>
        /// Encrypt Plain Text
        /// </summary>
        /// <param name="plainText">string</param>
        /// <returns>string</returns>
        static public string EncryptStrings(string plainText) {

            // Null or empty input gives null rather than ciphertext, so an empty string does not
            // round-trip to itself.
            if (string.IsNullOrEmpty(plainText)) {
                return null;
            }

            // Random Salt
            byte[] randSalt = generate256BitsCryptoGraphicRandomNumber();
            // Random Vector
            byte[] randVector = generate256BitsCryptoGraphicRandomNumber();
            // Plain text array
            byte[] plainTextArray = Encoding.UTF8.GetBytes(plainText);

            // PBKDF2 stretches the password with the per-message salt, so the same text encrypts
            // differently each call.
            using(var derivedKey = new Rfc2898DeriveBytes(m_passwordKey, randSalt, m_totalIteration)) {

                var key = derivedKey.GetBytes(m_keySize / 8);

                using(var rijndaelCipher = new RijndaelManaged()) {

                    // A 256-bit block needs a 32-byte IV, which is why the IV comes from the same
                    // 32-byte generator as the salt.
                    rijndaelCipher.BlockSize = m_keySize;
                    rijndaelCipher.Mode = CipherMode.CBC;
                    rijndaelCipher.Padding = PaddingMode.PKCS7;

                    using(ICryptoTransform encryptor = rijndaelCipher.CreateEncryptor(key, randVector))
                    {
                        using(var memoryStream = new MemoryStream())
                        {
                            using(var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                            {
                                cryptoStream.Write(plainTextArray, 0, plainTextArray.Length);
                                // Writes the final PKCS7-padded block. Without it memoryStream
                                // would lack the last block. For example, "hi" is 2 bytes, padded
                                // to one 32-byte block, giving 32 + 32 + 32 = 96 bytes, or 128
                                // Base64 characters.
                                cryptoStream.FlushFinalBlock();
                                //
                                var cipherTextArray = randSalt.Concat(randVector).Concat(memoryStream.ToArray()).ToArray();
                                //
                                memoryStream.Close();
                                cryptoStream.Close();
                                return Convert.ToBase64String(cipherTextArray);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Decrypt Cipher Text
        /// </summary>
        /// <param name="encryptedText">string</param>
        /// <returns>string</returns>
        static public string DecryptStrings(string encryptedText)
        {
            if (string.IsNullOrEmpty(encryptedText)) {
                return null;
            }

            // Input that is not valid Base64 throws FormatException here, before any slicing. The
            // layout is bytes 0–31 salt, 32–63 IV and 64 onward ciphertext.
            var cipherTextArray = Convert.FromBase64String(encryptedText);
            //Get the complete stream of bytes that represent:
            //Get the random Salt.
            var randSalt = cipherTextArray.Take(m_keySize / 8).ToArray();
            //Get the random Vector
            var randVector = cipherTextArray.Skip(m_keySize / 8).Take(m_keySize / 8).ToArray();
            //Get the actual cipher text.
            var actualCipherTextArray = cipherTextArray.Skip((m_keySize / 8) * 2).Take(cipherTextArray.Length - ((m_keySize / 8) * 2)).ToArray();

            using(var derivedKey = new Rfc2898DeriveBytes(m_passwordKey, randSalt, m_totalIteration)) {

                // Same salt, password and iteration count as encryption, so this reproduces the
                // original key.
                var key = derivedKey.GetBytes(m_keySize / 8);

                using(var rijndaelCipher = new RijndaelManaged())
                {
                    rijndaelCipher.BlockSize = m_keySize;
                    rijndaelCipher.Mode = CipherMode.CBC;
                    rijndaelCipher.Padding = PaddingMode.PKCS7;

                    using(var decryptor = rijndaelCipher.CreateDecryptor(key, randVector))
                    {
                        using(var memoryStream = new MemoryStream(actualCipherTextArray))
                        {
                            using(var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                            {
                                // The ciphertext length is an upper bound, since padding removal
                                // only shrinks the data. decryptedArrayCount trims the unused tail
                                // when the text is decoded.
                                var plainTextArray = new byte[actualCipherTextArray.Length];
                                int decryptedArrayCount = cryptoStream.Read(plainTextArray, 0, plainTextArray.Length);
                                //
                                memoryStream.Close();
                                cryptoStream.Close();
                                //
                                return Encoding.UTF8.GetString(plainTextArray, 0, decryptedArrayCount);
                            }
                        }
                    }
                }
            }
        }
        /*
         * Generate 256-bits of randomly generated data - crptographicly safe.
         */
        static private byte[] generate256BitsCryptoGraphicRandomNumber() {
            byte[] rand = new byte[32];
            using(var randomNumberGenerator = new RNGCryptoServiceProvider()) {
                randomNumberGenerator.GetBytes(rand);
            }
            return rand;
        }
    }
}
