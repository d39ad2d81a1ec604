/*
 * Encrypts and decrypts byte arrays, files and Base64 text with AES-256 in CBC mode under a
 * password, and separately decrypts Base64 input with a fixed key and IV. The file and text
 * methods hash the password to 32 bytes with SHA-256 and pass them to AES_Encrypt or AES_Decrypt.
 * Those two derive the real key and IV with PBKDF2 from a random per-message salt. AES_Encrypt
 * writes an 8-byte "Salted__" marker, the 8-byte salt, then the ciphertext, and AES_Decrypt reads
 * exactly that layout, so the two must change together. OpenSSLDecrypt and
 * DecryptStringFromBytesAes stand apart: they use no salt, no key derivation and no padding
 * removal.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Zalrazo.Utilities
{
    public static class CryptoHelper
    {
        #region AES Encryption Section
        /// <summary>
        /// Output is the 16-byte header plus ciphertext padded to whole 16-byte blocks by the
        /// default PKCS7 padding. For example, 20 input bytes give 32 ciphertext bytes and 48 in
        /// all, and 16 input bytes also give 48 because PKCS7 then adds a full padding block.
        /// </summary>
        public static byte[] AES_Encrypt(byte[] bytesToBeEncrypted, byte[] passwordBytes)
        {
            byte[] encryptedBytes = null;

            // Each encryption takes a new random salt, written after an 8-byte header where
            // AES_Decrypt reads it back.
            var saltBytes = new byte[8];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(saltBytes);

            using (MemoryStream ms = new MemoryStream())
            {
                ms.Write(Encoding.ASCII.GetBytes("Salted__"), 0, 8);
                ms.Write(saltBytes, 0, 8);
                using (RijndaelManaged AES = new RijndaelManaged())
                {
                    AES.KeySize = 256;
                    AES.BlockSize = 128;

                    // The key takes the first 32 derived bytes and the IV the next 16. This
                    // GetBytes order must match AES_Decrypt, or decryption gets a different key
                    // and IV.
                    var key = new Rfc2898DeriveBytes(passwordBytes, saltBytes, 1000);
                    AES.Key = key.GetBytes(AES.KeySize / 8);
                    AES.IV = key.GetBytes(AES.BlockSize / 8);

                    AES.Mode = CipherMode.CBC;

                    using (var cs = new CryptoStream(ms, AES.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(bytesToBeEncrypted, 0, bytesToBeEncrypted.Length);
                        // Closing flushes the final padded block into ms, so ToArray must come
                        // after it; MemoryStream.ToArray still works once the stream is closed.
                        cs.Close();
                    }

                    encryptedBytes = ms.ToArray();
                }
            }

            return encryptedBytes;
        }

        /// <summary>
        /// The salt is read from bytes 8 to 15 and the ciphertext starts at byte 16; the first 8
        /// bytes are skipped, not compared. Input shorter than 16 bytes makes Array.Copy throw. A
        /// wrong password usually shows up as a CryptographicException from the padding check when
        /// the stream closes.
        /// </summary>
        public static byte[] AES_Decrypt(byte[] bytesToBeDecrypted, byte[] passwordBytes)
        {
            byte[] decryptedBytes = null;

            var saltBytes = new byte[8];
            Array.Copy(bytesToBeDecrypted, 8, saltBytes, 0, 8);

            using (MemoryStream ms = new MemoryStream())
            {
                using (RijndaelManaged AES = new RijndaelManaged())
                {
                    AES.KeySize = 256;
                    AES.BlockSize = 128;

                    var key = new Rfc2898DeriveBytes(passwordBytes, saltBytes, 1000);
                    AES.Key = key.GetBytes(AES.KeySize / 8);
                    AES.IV = key.GetBytes(AES.BlockSize / 8);

                    AES.Mode = CipherMode.CBC;
                    AES.Padding = PaddingMode.PKCS7;

                    using (var cs = new CryptoStream(ms, AES.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(bytesToBeDecrypted, 8 + 8, bytesToBeDecrypted.Length - 16);
                        cs.Close();
                    }

                    decryptedBytes = ms.ToArray();
                }
            }

            return decryptedBytes;
        }

        /// <summary>
        /// The ciphertext is written to fileEncrypted only when writeToFile is true, and nothing is
        /// returned.
        /// </summary>
        public static void EncryptFile(string file, string fileEncrypted, string password, bool writeToFile = false)
        {
            byte[] bytesToBeEncrypted = File.ReadAllBytes(file);
            byte[] passwordBytes = Encoding.UTF8.GetBytes(password);

            // Hash the password with SHA256
            passwordBytes = SHA256.Create().ComputeHash(passwordBytes);

            byte[] bytesEncrypted = AES_Encrypt(bytesToBeEncrypted, passwordBytes);

            if (writeToFile)
                File.WriteAllBytes(fileEncrypted, bytesEncrypted);
        }

        /// <summary>
        /// fileEncrypted is the input and file is the plaintext destination, written only when
        /// writeToFile is true. The plaintext is returned in a MemoryStream in either case.
        /// </summary>
        public static MemoryStream DecryptFile(string file, string fileEncrypted, string password, bool writeToFile = false)
        {
            byte[] bytesToBeDecrypted = File.ReadAllBytes(fileEncrypted);
            byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
            passwordBytes = SHA256.Create().ComputeHash(passwordBytes);

            byte[] bytesDecrypted = AES_Decrypt(bytesToBeDecrypted, passwordBytes);

            if (writeToFile)
                File.WriteAllBytes(file, bytesDecrypted);

            return new MemoryStream(bytesDecrypted);
        }

        /// <summary>
        /// Because every call draws a new salt, the same text and password give a different Base64
        /// result each time, and DecryptText with that password reverses any of them.
        /// </summary>
        public static string EncryptText(string input, string password)
        {
            // Get the bytes of the string
            byte[] bytesToBeEncrypted = Encoding.UTF8.GetBytes(input);
            byte[] passwordBytes = Encoding.UTF8.GetBytes(password);

            // Hash the password with SHA256
            passwordBytes = SHA256.Create().ComputeHash(passwordBytes);

            byte[] bytesEncrypted = AES_Encrypt(bytesToBeEncrypted, passwordBytes);

            return Convert.ToBase64String(bytesEncrypted);
        }

        public static string DecryptText(string input, string password)
        {
            // Get the bytes of the string
            byte[] bytesToBeDecrypted = Convert.FromBase64String(input);
            byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
            passwordBytes = SHA256.Create().ComputeHash(passwordBytes);

            byte[] bytesDecrypted = AES_Decrypt(bytesToBeDecrypted, passwordBytes);

            return Encoding.UTF8.GetString(bytesDecrypted);
        }

        /// <summary>
        /// The UTF-8 passphrase bytes are used directly as the AES key, right-padded with zero
        /// bytes when shorter than 32; longer passphrases pass through unchanged. The IV is a newly
        /// allocated 16-byte array, so every call uses the same IV, and no header or salt is read
        /// from the input.
        /// </summary>
        public static string OpenSSLDecrypt(string encrypted, string passphrase)
        {
            byte[] key = Encoding.UTF8.GetBytes(passphrase);

            if (key.Length < 32)
            {
                byte[] tempKey = new byte[32];
                Buffer.BlockCopy(key, 0, tempKey, 0, key.Length);
                key = tempKey;
            }

            byte[] iv = new byte[16];


            byte[] base64 = Convert.FromBase64String(encrypted);
            return DecryptStringFromBytesAes(base64, key, iv);
        }

        /// <summary>
        /// With PaddingMode.None the ciphertext length must be a multiple of 16, and any padding
        /// bytes stay in the returned string. Empty arrays are rejected with ArgumentNullException,
        /// the same as nulls. The StreamReader decodes as UTF-8 unless a byte-order mark says
        /// otherwise.
        /// </summary>
        public static string DecryptStringFromBytesAes(byte[] cipherText, byte[] key, byte[] iv)
        {
            // Check arguments.
            if (cipherText == null || cipherText.Length == 0)
                throw new ArgumentNullException("cipherText");
            if (key == null || key.Length == 0)
                throw new ArgumentNullException("key");
            if (iv == null || iv.Length == 0)
                throw new ArgumentNullException("iv");

            // Declare the RijndaelManaged object
            // used to decrypt the data.
            RijndaelManaged aesAlg = null;

            // Declare the string used to hold
            // the decrypted text.
            string plaintext;

            // Create a RijndaelManaged object
            // with the specified key and IV.
            aesAlg = new RijndaelManaged
            {
                Mode = CipherMode.CBC,
                Padding = PaddingMode.None,
                KeySize = 256,
                BlockSize = 128,
                Key = key,
                IV = iv
            };

            // Create a decryptor to perform the stream transform.
            ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

            // Create the streams used for decryption.
            using (MemoryStream msDecrypt = new MemoryStream(cipherText))
            {
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                {
                    using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                    {
                        // Read the decrypted bytes from the decrypting stream
                        // and place them in a string.
                        plaintext = srDecrypt.ReadToEnd();
                        srDecrypt.Close();
                    }
                }
            }

            return plaintext;
        }
        #endregion

    }
}
