/*
 * Produces and checks salted, iterated SHA-256 hashes of SecureString contents in a
 * self-describing byte layout: byte 0 is a header marker, byte 1 the algorithm, byte 2 the salt
 * length, byte 3 the iteration exponent, then the salt, then the digest. GenerateHash draws a
 * random salt and passes it to CreateSHA256Hash. VerifyHash reads the salt and exponent back
 * through TryGetHashInfo, recomputes with them and compares only the digest part. Example: a
 * 16-byte salt and SHA-256's 32-byte digest give a 52-byte result.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Telrovik.Utils
{
    public static class CryptoUtils
    {
        private const byte headerIdentifier = 1;
        private const byte defaultSaltLength = 16;
        /// <summary>
        /// Stored as a power of ten, so the default means 10^4 = 10,000 hash rounds.
        /// </summary>
        private const byte defaultIterations = 4;

        /// <summary>
        /// The value is written into byte 1 of every hash, so stored hashes depend on these numbers
        /// staying the same.
        /// </summary>
        public enum Algorithm : byte
        {
            Unknown,
            SHA256
        }

        public static byte[] GenerateHash(SecureString secureString, Algorithm algorithm = Algorithm.SHA256, byte saltLength = defaultSaltLength)
        {
            if (secureString == null)
                throw new ArgumentNullException("secureString");
            if (secureString.Length == 0)
                throw new ArgumentOutOfRangeException("secureString",
                    "Der angegebene SecureString muss mindestens ein Zeichen enthalten.");

            // A salt length of zero reaches CreateSHA256Hash and is rejected there with
            // ArgumentOutOfRangeException.
            var salt = new byte[saltLength];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(salt);

            if (algorithm == Algorithm.SHA256)
                return CreateSHA256Hash(secureString, salt, defaultIterations);

            throw new NotSupportedException("Der angegebene Hashalgorithmus wird nicht unterstützt.");
        }

        /// <summary>
        /// Hashes the UTF-16 bytes of the string followed by the salt, then rehashes digest plus
        /// salt until 10^iteration10 rounds have run in total. The plain text exists only in
        /// buffers that are zeroed in the finally block.
        /// </summary>
        private static unsafe byte[] CreateSHA256Hash(SecureString secureString, byte[] salt, byte iteration10)
        {
            if (salt.Length < 1)
                throw new ArgumentOutOfRangeException("salt", "Das Salt muss mindestens ein Byte enthalten.");
            int iterations = (int)Math.Pow(10, iteration10);

            byte[] hash;
            using (var algorithm = new SHA256CryptoServiceProvider())
            {
                var maxByteCount = UnicodeEncoding.Unicode.GetMaxByteCount(secureString.Length);
                var unmanagedString = IntPtr.Zero;
                var bstr = IntPtr.Zero;
                byte[] passwordBytes = new byte[0];
                try
                {
                    unmanagedString = Marshal.AllocHGlobal(maxByteCount);
                    bstr = Marshal.SecureStringToBSTR(secureString);

                    char* valuePtr = (char*)bstr.ToPointer();
                    byte* unmanagedPtr = (byte*)unmanagedString.ToPointer();
                    // Encoding into the unmanaged buffer supplies the byte count; the bytes copied
                    // into passwordBytes are then taken straight from the BSTR.
                    int byteCount = UnicodeEncoding.Unicode.GetBytes(valuePtr, secureString.Length, unmanagedPtr, maxByteCount);
                    passwordBytes = new byte[byteCount + salt.Length];
                    Marshal.Copy(bstr, passwordBytes, 0, byteCount);

                    Array.Copy(salt, 0, passwordBytes, byteCount, salt.Length);

                    hash = algorithm.ComputeHash(passwordBytes);

                    // Each further round hashes the previous hash followed by the salt.
                    for (int i = 1; i < iterations; i++)
                    {
                        var rehash = new byte[hash.Length + salt.Length];
                        Array.Copy(hash, rehash, hash.Length);

                        Array.Copy(salt, 0, rehash, hash.Length, salt.Length);

                        hash = algorithm.ComputeHash(rehash);
                    }
                }
                finally
                {
                    // Every plain-text copy is wiped here, whether hashing succeeded or threw: the
                    // managed array, the unmanaged buffer by overwriting it with zeros before
                    // freeing it, and the BSTR through ZeroFreeBSTR.
                    algorithm.Clear();
                    Array.Clear(passwordBytes, 0, passwordBytes.Length);
                    if (unmanagedString != IntPtr.Zero)
                        Marshal.Copy(new byte[maxByteCount], 0, unmanagedString, maxByteCount);
                    Marshal.FreeHGlobal(unmanagedString);
                    Marshal.ZeroFreeBSTR(bstr);
                }
            }

            // The header and salt are stored in front of the digest so that VerifyHash can rebuild
            // the same computation from the stored value alone.
            var fullHash = new byte[hash.Length + salt.Length + 4];
            fullHash[0] = headerIdentifier;
            fullHash[1] = (byte)Algorithm.SHA256;
            fullHash[2] = (byte)salt.Length;
            fullHash[3] = iteration10;
            Array.Copy(salt, 0, fullHash, 4, salt.Length);
            Array.Copy(hash, 0, fullHash, 4 + salt.Length, hash.Length);
            return fullHash;
        }

        public static bool VerifyHash(SecureString secureString, byte[] expectedHash)
        {
            if (secureString == null)
                throw new ArgumentNullException("secureString");
            if (secureString.Length == 0)
                throw new ArgumentOutOfRangeException("secureString", "Der angegebene SecureString muss mindestens ein Zeichen enthalten.");
            if (expectedHash == null)
                throw new ArgumentNullException("expectedHash");

            Algorithm algorithm;
            byte iteration10;
            byte[] salt;
            // A malformed header yields false rather than an exception; an unknown algorithm byte
            // in a well-formed header reaches the NotSupportedException below.
            if (!TryGetHashInfo(expectedHash, out algorithm, out iteration10, out salt))
                return false;

            if (algorithm == Algorithm.SHA256)
            {
                // An empty salt would make CreateSHA256Hash throw, so it counts as a mismatch
                // instead.
                if (salt.Length == 0)
                    return false;
                // Comparison starts after the header and salt, which the recomputed value takes
                // from the stored one anyway. A stored value of a different length, such as a
                // truncated digest, fails the length check.
                return ByteArraysEqual(CreateSHA256Hash(secureString, salt, iteration10), expectedHash,
                    salt.Length + 4);
            }

            throw new NotSupportedException("Der angegebene Hashalgorithmus wird nicht unterstützt.");
        }

        /// <summary>
        /// Checks only the structure of the header: at least five bytes, the marker byte and room
        /// for the declared salt. The algorithm and the digest length are not examined.
        /// </summary>
        public static bool IsValid(byte[] hash)
        {
            byte iteration10;
            byte[] salt;
            Algorithm algorithm;
            return TryGetHashInfo(hash, out algorithm, out iteration10, out salt);
        }

        private static bool TryGetHashInfo(byte[] hash, out Algorithm algorithm, out byte iteration10, out byte[] salt)
        {
            if (hash == null)
                throw new ArgumentNullException("hash");
            if (hash.Length < 5)
            {
                algorithm = Algorithm.Unknown;
                iteration10 = 0;
                salt = new byte[0];
                return false;
            }

            if (hash[0] != headerIdentifier)
            {
                algorithm = Algorithm.Unknown;
                iteration10 = 0;
                salt = new byte[0];
                return false;
            }

            algorithm = (Algorithm)hash[1];
            var saltLength = hash[2];
            // Example: a declared salt length of 16 needs at least 20 bytes, the four header bytes
            // plus the salt.
            if (hash.Length < saltLength + 4)
            {
                iteration10 = 0x44;
                salt = new byte[0];
                return false;
            }

            iteration10 = hash[3];
            salt = new byte[saltLength];
            Array.Copy(hash, 4, salt, 0, saltLength);

            return true;
        }

        /// <summary>
        /// Visits every byte from offset onward and folds the results with &amp;=, so the running
        /// time does not depend on where the first difference lies. NoInlining and NoOptimization
        /// keep the JIT from reshaping that loop. Two null arrays count as equal.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private static bool ByteArraysEqual(byte[] a, byte[] b, int offset)
        {
            if (a == null && b == null)
                return true;
            if (a == null || b == null || a.Length != b.Length)
                return false;
            var areSame = true;
            for (var i = offset; i < a.Length; i++)
                areSame &= a[i] == b[i];
            return areSame;
        }
    }
}
