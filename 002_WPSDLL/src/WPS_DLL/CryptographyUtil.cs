/*
 * Encrypts strings to Base64 text and decrypts them back with AES, using one fixed key and IV
 * formed from the UTF-8 bytes of two constants. Each call builds its own Aes instance and stream
 * chain, so calls share no mutable state. Only the two methods used as a pair round-trip:
 * AesDecrypt(AesEncrypt(s)) returns s.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace WPS_DLL
{
	public static class CryptographyUtil
	{
		private const string _aesKey = "AES_KEY_PLACEHOLDER_0123456789AB";
		private const string _aesIv = "AES_IV_PLACEHLDR";

		/// <summary>
		/// AES対称暗号で、文字列を暗号化して、BASE64で返す
		/// </summary>
		/// <param name="plain_text">暗号化する平文</param>
		/// <returns>BASE64の暗号文字</returns>
		public static string AesEncrypt(string plain_text)
		{
			// 暗号アルゴリズムを作成
			using (Aes aes = Aes.Create())
			{
				// AESで暗号化する
				using (ICryptoTransform encryptor = aes
				.CreateEncryptor(Encoding.UTF8.GetBytes(_aesKey), Encoding.UTF8.GetBytes(_aesIv)))
				{
					using (var ms = new MemoryStream())
					{
						using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
						{
							using (var sw = new StreamWriter(cs))
							{
								sw.Write(plain_text);
							}
						}
						// ToArray is taken only after the CryptoStream has been disposed, because
						// disposal writes the final padded block; reading ms inside that using
						// would return truncated ciphertext.
						var cipherTextBinary = ms.ToArray();
						return Convert.ToBase64String(cipherTextBinary);
					}
				}
			}
		}
        /// <summary>
		/// AES対称暗号で、BASE64の暗号文字を復号して、平文で返す
		/// </summary>
		/// <param name="base64_text">BASE64の暗号文字</param>
		/// <returns>復号した平文</returns>
		public static string AesDecrypt(string base64_text)
        {
            // Throws FormatException when the input is not valid Base64; data encrypted with
            // another key or corrupted bytes surface as a CryptographicException while reading.
            var cipherTextBinary = Convert.FromBase64String(base64_text);
            using (Aes aes = Aes.Create())
            {
                using (ICryptoTransform decryptor = aes
                .CreateDecryptor(Encoding.UTF8.GetBytes(_aesKey), Encoding.UTF8.GetBytes(_aesIv)))
                {
                    using (var ms = new MemoryStream(cipherTextBinary))
                    {
                        using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                        {
                            using (var sr = new StreamReader(cs))
                            {
                                return sr.ReadToEnd();
                            }
                        }
                    }
                }
            }
        }

    }

}
