/*
 * Checks salted password hashing: a generated hash verifies only for the exact password, carries a
 * random salt and accepts a given salt length. Malformed byte arrays are rejected.
 */
using System.Security;
using Xunit;

namespace Telrovik.Utils.Tests
{
    public class CryptoUtilsTests
    {
        private static SecureString Secure(string value)
        {
            var secure = new SecureString();
            secure.SetString(value);
            return secure;
        }

        [Fact]
        public void HashIsVerifiedOnlyForTheRightPassword()
        {
            var hash = CryptoUtils.GenerateHash(Secure("Passwort"));

            // The default output is 52 bytes long.
            Assert.Equal(52, hash.Length);
            Assert.True(CryptoUtils.IsValid(hash));
            Assert.True(CryptoUtils.VerifyHash(Secure("Passwort"), hash));
            Assert.False(CryptoUtils.VerifyHash(Secure("passwort"), hash));
            // Hashing the same password twice gives different bytes because of the random salt.
            Assert.NotEqual(hash, CryptoUtils.GenerateHash(Secure("Passwort")));
        }

        [Fact]
        public void SaltsLongerThanTheHashAreUsed()
        {
            var hash = CryptoUtils.GenerateHash(Secure("Passwort"), CryptoUtils.Algorithm.SHA256, 40);

            // The byte at index 2 holds the requested salt length, 40 here.
            Assert.Equal(40, hash[2]);
            Assert.True(CryptoUtils.VerifyHash(Secure("Passwort"), hash));
        }

        [Fact]
        public void MalformedHashesAreRejected()
        {
            // Short or inconsistent byte arrays fail IsValid, and VerifyHash returns false for
            // them instead of throwing.
            Assert.False(CryptoUtils.IsValid(new byte[] { 1, 1, 16, 4 }));
            Assert.False(CryptoUtils.IsValid(new byte[] { 2, 1, 1, 4, 0 }));
            Assert.False(CryptoUtils.IsValid(new byte[] { 1, 1, 16, 4, 0 }));
            Assert.False(CryptoUtils.VerifyHash(Secure("x"), new byte[] { 1, 1, 0, 4, 0 }));
        }
    }
}
