/*
 * Checks that a set of server response fields was signed with the private key matching the
 * configured RSA public key. The method rebuilds the pipe-joined message with ts appended and
 * verifies it as RSA PKCS#1 v1.5 over SHA-256. It first rejects stale or future timestamps, empty
 * signatures and signatures that are not valid base64. The clock can be supplied through the
 * constructor and defaults to UTC Unix seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ElteDor.Core.License
{
    public class LicenseSignatureVerifier
    {
        private readonly RSAParameters _publicKey;
        private readonly Func<long> _nowUnixProvider;

        public LicenseSignatureVerifier(RSAParameters publicKey, Func<long> nowUnixProvider = null)
        {
            _publicKey = publicKey;
            _nowUnixProvider = nowUnixProvider ?? (() => DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        }

        /// <summary>
        /// Builds the pipe-joined message that is signed: the ordered values (null as empty) followed by ts,
        /// e.g. "result|domain|durationType|expiresAt|ts". ts is appended last here automatically.
        /// </summary>
        public static string BuildSigningMessage(IEnumerable<string> orderedValues, long ts)
        {
            // Example: the values "true", null, "m", "e" with ts 42 give "true||m|e|42". The order
            // of values must match the server's exactly.
            var parts = orderedValues.Select(v => v ?? "").ToList();
            parts.Add(ts.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return string.Join("|", parts);
        }

        public bool Verify(IEnumerable<string> orderedValues, long ts, string signatureBase64)
        {
            var now = _nowUnixProvider();
            // 25*3600 is 90000 seconds, and the limit applies in both directions from the current
            // clock.
            if (Math.Abs(now - ts) > 25 * 3600)
            {
                return false;
            }
            if (string.IsNullOrEmpty(signatureBase64))
            {
                return false;
            }
            byte[] signature;
            try
            {
                signature = Convert.FromBase64String(signatureBase64);
            }
            catch (FormatException)
            {
                return false;
            }

            var message = BuildSigningMessage(orderedValues, ts);
            var messageBytes = Encoding.UTF8.GetBytes(message);

            // A new RSA instance is created for each call and disposed afterwards. A
            // CryptographicException from a malformed signature is reported as false instead of
            // being thrown.
            using (var rsa = RSA.Create())
            {
                rsa.ImportParameters(_publicKey);
                try
                {
                    return rsa.VerifyData(messageBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
                catch (CryptographicException)
                {
                    return false;
                }
            }
        }
    }
}
