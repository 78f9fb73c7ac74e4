/*
 * Hash draws a random 16-byte salt and derives 32 bytes with PBKDF2-SHA256 over 100,000
 * iterations. It stores the count, salt and hash as three dot-separated parts. Verify splits that
 * string, re-derives the hash with the stored salt and iteration count, and compares in constant
 * time.
 */
using System;
using System.Security.Cryptography;

namespace ElteDor.Core.Services
{
    /// <summary>
    /// Hash mật khẩu bằng PBKDF2-SHA256 — .NET BCL built-in, không cần NuGet thêm.
    /// Định dạng lưu: "{iterations}.{base64Salt}.{base64Hash}".
    /// </summary>
    public static class PasswordHasher
    {
        private const int SaltSizeBytes = 16;
        private const int HashSizeBytes = 32;
        private const int Iterations = 100_000;

        public static string Hash(string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                throw new ArgumentException("Mật khẩu không được để trống.", nameof(password));
            }

            var salt = new byte[SaltSizeBytes];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(salt);
            }

            using var pbkdf2 = new Rfc2898DeriveBytes(password, salt, Iterations, HashAlgorithmName.SHA256);
            var hash = pbkdf2.GetBytes(HashSizeBytes);

            return $"{Iterations}.{Convert.ToBase64String(salt)}.{Convert.ToBase64String(hash)}";
        }

        public static bool Verify(string password, string storedHash)
        {
            if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(storedHash))
            {
                return false;
            }

            var parts = storedHash.Split('.');
            // Null or empty input, a part count other than three, or a non-numeric count all
            // return false. The count is read from the string, so hashes stored with another count
            // still verify.
            if (parts.Length != 3 || !int.TryParse(parts[0], out var iterations))
            {
                return false;
            }

            var salt = Convert.FromBase64String(parts[1]);
            var expectedHash = Convert.FromBase64String(parts[2]);

            using var pbkdf2 = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA256);
            // Asks for exactly the stored hash's length, since FixedTimeEquals returns false
            // whenever the lengths differ.
            var computedHash = pbkdf2.GetBytes(expectedHash.Length);

            return CryptographicOperations.FixedTimeEquals(computedHash, expectedHash);
        }
    }
}
