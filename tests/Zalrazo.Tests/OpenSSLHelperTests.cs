/*
 * Tests OpenSSLHelper and its CryptoHelper counterpart on files in a fresh temporary directory,
 * deleted in Dispose. Encrypted text must decrypt only under its key, and GetBookKey must read the
 * key stored after a GIF trailer. DecryptToNewFile must write plain output, also for a file passed
 * through Helper.EncryptFile, and answer false for a missing source. WriteEncrypted and
 * WriteSpacer also serve the resource handler tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using Zalrazo.Utilities;

namespace Zalrazo.Tests
{
    public class OpenSSLHelperTests : IDisposable
    {
        const string Key = "book-key-7";
        readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() => Directory.Delete(_dir, true);

        // A book file as the server packs it: the raw AES bytes of the text.
        internal static void WriteEncrypted(string path, string text, string key)
        {
            // OpenSSLEncrypt gives Base64, so it is decoded back to raw bytes before writing.
            File.WriteAllBytes(path, Convert.FromBase64String(OpenSSLHelper.OpenSSLEncrypt(text, key)));
        }

        // spacer8.gif: GIF bytes (with a 0x3B inside the image data) then the trailer 0x3B and the key.
        internal static void WriteSpacer(string path, string key)
        {
            // A reader stopping at the first 0x3B would take 0, 0x3B and the key; GetBookKey is
            // expected to give the key alone.
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes("GIF89a").Concat(new byte[] { 1, 0x3B, 0, 0x3B }).Concat(Encoding.UTF8.GetBytes(key)).ToArray());
        }

        [Fact]
        public void EncryptedTextReadsBackWithBothDecrypters()
        {
            string encrypted = OpenSSLHelper.OpenSSLEncrypt("uuid=0a1b2c&uid=42", Key);

            // CryptoHelper's result is checked only with StartsWith, so bytes trailing the text
            // are allowed there, while OpenSSLHelper must match exactly.
            Assert.StartsWith("uuid=0a1b2c&uid=42", CryptoHelper.OpenSSLDecrypt(encrypted, Key));
            Assert.Equal("uuid=0a1b2c&uid=42", OpenSSLHelper.OpenSSLDecrypt(encrypted, Key));
        }

        [Fact]
        public void WrongKeyDoesNotGiveTheText()
        {
            string encrypted = OpenSSLHelper.OpenSSLEncrypt("uuid=0a1b2c&uid=42", Key);

            Assert.DoesNotContain("uuid=0a1b2c", OpenSSLHelper.OpenSSLDecrypt(encrypted, "another-key"));
        }

        [Fact]
        public void GetBookKeyReadsTheTextAfterTheGifTrailer()
        {
            string spacer = Path.Combine(_dir, "spacer8.gif");
            WriteSpacer(spacer, Key);

            Assert.Equal(Key, OpenSSLHelper.GetBookKey(spacer));
        }

        [Fact]
        public void DecryptToNewFileWritesThePlainFile()
        {
            string src = Path.Combine(_dir, "doc.txt"), dest = Path.Combine(_dir, "plain.txt");
            WriteEncrypted(src, "<p>Bab 1</p>", Key);

            Assert.True(OpenSSLHelper.DecryptToNewFile(src, Key, dest));
            Assert.Equal("<p>Bab 1</p>", File.ReadAllText(dest));
        }

        [Fact]
        public void DecryptToNewFileUndoesTheMediaReversal()
        {
            string src = Path.Combine(_dir, "track.mp3"), dest = Path.Combine(_dir, "plain.mp3");
            WriteEncrypted(src, "ID3 audio", Key);
            // Helper.EncryptFile's output replaces the encrypted .mp3, so DecryptToNewFile must
            // undo that step as well as the AES layer.
            File.WriteAllBytes(src, Helper.EncryptFile(src));

            Assert.True(OpenSSLHelper.DecryptToNewFile(src, Key, dest));
            Assert.Equal("ID3 audio", File.ReadAllText(dest));
        }

        [Fact]
        public void DecryptToNewFileAnswersFalseForAMissingSource()
        {
            Assert.False(OpenSSLHelper.DecryptToNewFile(Path.Combine(_dir, "missing.txt"), Key, Path.Combine(_dir, "plain.txt")));
        }
    }
}
