using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Zalrazo.Utilities
{
    /// <summary>
    /// AES-256-CBC as PHP's openssl_encrypt does it with a zero IV: the key is the UTF-8 passphrase
    /// NUL-padded to 32 bytes, the IV is 16 zero bytes, the padding PKCS7. CryptoHelper.OpenSSLDecrypt
    /// reads the same scheme.
    /// </summary>
    public static class OpenSSLHelper
    {
        // The extensions that Outpost.EncryptMediaFiles byte-reverses after a download.
        private static readonly string[] ReversedMediaExtensions = { ".mp3", ".aac", ".ogg", ".mp4", ".ogv", ".webm" };

        public static string OpenSSLEncrypt(string plainText, string passphrase)
        {
            using (var aes = CreateAes(passphrase, PaddingMode.PKCS7))
            using (var encryptor = aes.CreateEncryptor())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(plainText);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }

        /// <summary>
        /// Decrypts base64 text and drops its PKCS7 padding, or its NUL padding.
        /// </summary>
        public static string OpenSSLDecrypt(string encrypted, string key)
        {
            string text = CryptoHelper.OpenSSLDecrypt(encrypted, key);
            int pad = text.Length > 0 ? text[text.Length - 1] : 0;
            if (pad <= 16 && text.EndsWith(new string((char)pad, pad), StringComparison.Ordinal))
                text = text.Substring(0, text.Length - pad);
            return text.TrimEnd('\0');
        }

        /// <summary>
        /// The book's key is the text that follows the GIF trailer byte (0x3B, the last one in the
        /// file) at the end of the book's OEBPS\spacer8.gif.
        /// </summary>
        public static string GetBookKey(string spacerGifPath)
        {
            byte[] bytes = File.ReadAllBytes(spacerGifPath);
            int trailer = Array.LastIndexOf(bytes, (byte)0x3B);
            return Encoding.UTF8.GetString(bytes, trailer + 1, bytes.Length - trailer - 1);
        }

        public static void DecryptFile(string filePath, string key)
        {
            try
            {
                File.WriteAllBytes(filePath, DecryptFileBytes(filePath, key));
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Exception at DecryptFile() of OpenSSLHelper.cs in Utilities. filePath = " + filePath);
            }
        }

        public static bool DecryptToNewFile(string srcPath, string key, string destPath)
        {
            try
            {
                File.WriteAllBytes(destPath, DecryptFileBytes(srcPath, key));
                return true;
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Exception at DecryptToNewFile() of OpenSSLHelper.cs in Utilities. srcPath = " + srcPath + ", destPath = " + destPath);
                return false;
            }
        }

        /// <summary>
        /// Reads a book file and decrypts it. Media files are turned back first, as
        /// Outpost.EncryptMediaFiles byte-reversed them.
        /// </summary>
        public static byte[] DecryptFileBytes(string filePath, string key)
        {
            byte[] data = File.ReadAllBytes(filePath);
            if (ReversedMediaExtensions.Any(filePath.EndsWith))
                Array.Reverse(data);

            using (var aes = CreateAes(key, PaddingMode.None))
            using (var decryptor = aes.CreateDecryptor())
            {
                byte[] plain = decryptor.TransformFinalBlock(data, 0, data.Length);
                int pad = plain.Length > 0 ? plain[plain.Length - 1] : 0;
                if (pad >= 1 && pad <= 16 && plain.Skip(plain.Length - pad).All(b => b == pad))
                    Array.Resize(ref plain, plain.Length - pad);
                return plain;
            }
        }

        private static RijndaelManaged CreateAes(string passphrase, PaddingMode padding)
        {
            byte[] key = Encoding.UTF8.GetBytes(passphrase);
            Array.Resize(ref key, 32);

            return new RijndaelManaged
            {
                Mode = CipherMode.CBC,
                Padding = padding,
                KeySize = 256,
                BlockSize = 128,
                Key = key,
                IV = new byte[16]
            };
        }
    }
}
