/*
 * Checks that CryptoHelper text encryption reads back under the same password, and that encrypting
 * the same text twice gives different output.
 */
using Xunit;
using Zalrazo.Utilities;

namespace Zalrazo.Tests
{
    public class CryptoHelperTests
    {
        [Fact]
        public void EncryptedTextReadsBackAndEachEncryptionDiffers()
        {
            string first = CryptoHelper.EncryptText("Bab 1: Bilangan", "pass-9");

            Assert.Equal("Bab 1: Bilangan", CryptoHelper.DecryptText(first, "pass-9"));
            Assert.NotEqual(first, CryptoHelper.EncryptText("Bab 1: Bilangan", "pass-9"));
        }
    }
}
