using System;
using System.Linq;
using System.Security.Cryptography;

namespace ElteDor.Core.License
{
    /// <summary>
    /// Parses an SPKI (SubjectPublicKeyInfo) PEM public key into .NET RSAParameters. .NET Framework 4.8 has no
    /// RSAParameters constructor accepting an SPKI/X.509 DER blob directly (that only exists in .NET 5+ /
    /// RSA.ImportSubjectPublicKeyInfo).
    ///
    /// Layout of the outer SPKI blob (after PEM header/footer + base64 decode):
    ///   SEQUENCE {
    ///     SEQUENCE { OID rsaEncryption, NULL },                    &lt;- algorithm identifier, skipped
    ///     BIT STRING (wrapping one extra 0x00 padding byte) {
    ///       SEQUENCE {                                             &lt;- PKCS#1 RSAPublicKey
    ///         INTEGER modulus (n),
    ///         INTEGER publicExponent (e)
    ///       }
    ///     }
    ///   }
    /// </summary>
    public static class Pkcs1PublicKeyParser
    {
        /// <summary>
        /// One decoded DER element: its content bytes and the offset just past it.
        /// </summary>
        private struct TlvResult
        {
            public byte[] Content;
            public int NextOffset;
        }

        public static RSAParameters ParseSubjectPublicKeyInfoPem(string pem)
        {
            var der = DecodePemBody(pem);
            // Assumes the PEM holds one SPKI SEQUENCE; tags are never checked, so only position
            // decides which element is read.
            var outerSeq = ReadTlv(der, 0);
            var innerOffset = 0;
            // Read only to find where the BIT STRING starts.
            var algorithmId = ReadTlv(outerSeq.Content, innerOffset);
            innerOffset = algorithmId.NextOffset;
            var bitString = ReadTlv(outerSeq.Content, innerOffset);

            // First content byte of a BIT STRING is the "unused bits" count (0x00), not part of the DER itself.
            var pkcs1RsaPublicKeySeq = ReadTlv(bitString.Content.Skip(1).ToArray(), 0);
            var modulusTlv = ReadTlv(pkcs1RsaPublicKeySeq.Content, 0);
            var exponentTlv = ReadTlv(pkcs1RsaPublicKeySeq.Content, modulusTlv.NextOffset);

            return new RSAParameters
            {
                Modulus = StripLeadingZero(modulusTlv.Content),
                Exponent = StripLeadingZero(exponentTlv.Content),
            };
        }

        private static byte[] StripLeadingZero(byte[] bytes)
        {
            // A single 0x00 byte is kept so zero still has one byte.
            if (bytes.Length > 1 && bytes[0] == 0x00)
            {
                return bytes.Skip(1).ToArray();
            }
            return bytes;
        }

        private static byte[] DecodePemBody(string pem)
        {
            // Drops the BEGIN/END lines and joins the base64 body; any whitespace inside a line
            // would still make decoding fail.
            var base64 = string.Join("", pem
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(line => !line.StartsWith("-----")));
            return Convert.FromBase64String(base64);
        }

        private static TlvResult ReadTlv(byte[] buffer, int offset)
        {
            // offset+0 is the tag byte, offset+1 is the first length byte.
            var lengthByte = buffer[offset + 1];
            int contentLength;
            int contentStart;
            if ((lengthByte & 0x80) == 0)
            {
                contentLength = lengthByte;
                contentStart = offset + 2;
            }
            else
            {
                // Long form: low seven bits give the count of big-endian length bytes, e.g. 0x82
                // 0x01 0x0A means 266 content bytes.
                var numLengthBytes = lengthByte & 0x7F;
                contentLength = 0;
                for (var i = 0; i < numLengthBytes; i++)
                {
                    contentLength = (contentLength << 8) | buffer[offset + 2 + i];
                }
                contentStart = offset + 2 + numLengthBytes;
            }
            var content = new byte[contentLength];
            // A length past the buffer end throws here; there is no bounds check.
            Array.Copy(buffer, contentStart, content, 0, contentLength);
            return new TlvResult { Content = content, NextOffset = contentStart + contentLength };
        }
    }
}
