/*
 * Checks licence activation against canned server answers instead of a network: a fake HTTP
 * handler returns one fixed JSON body and counts requests. A malformed key fails before any
 * request. A refused key maps the server's error code to its message. An answer that claims
 * validity with a forged signature is rejected, and no licence is stored.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ElteDor.Core.Data.Repositories;
using ElteDor.Core.License;
using Xunit;

namespace ElteDor.Tests
{
    public class LicenseTests
    {
        /// <summary>Answers every request with the same JSON body and counts the requests.</summary>
        private sealed class FixedAnswerHandler : HttpMessageHandler
        {
            private readonly string _json;
            /// <summary>
            /// Public so the test can assert how many calls reached the server.
            /// </summary>
            public int Requests;

            public FixedAnswerHandler(string json) { _json = json; }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                Requests++;
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(_json, Encoding.UTF8, "application/json") });
            }
        }

        [Fact]
        public async Task RefusedOrUnsignedAnswersStoreNoLicence()
        {
            using var db = new TestDatabase();
            // A unique temporary folder holds the device id file and is removed at the end.
            string devicePath = Path.Combine(Path.GetTempPath(), $"eltedor_device_{Guid.NewGuid():N}", "device.id");
            var repository = new LicenseRepository(db.Factory);
            // Each call builds a new service over the same repository and device file, so a
            // licence stored by one would be visible to the next.
            LicenseService Service(FixedAnswerHandler handler) => new LicenseService(
                new LicenseApiClient(handler), repository,
                new LicenseSignatureVerifier(Pkcs1PublicKeyParser.ParseSubjectPublicKeyInfoPem(LicenseConstants.PublicKeyPem), null),
                new DeviceIdProvider(devicePath));

            var refusing = new FixedAnswerHandler("{\"valid\":false,\"error\":\"invalid_key\"}");
            Assert.False(Service(refusing).IsActivated());
            var badFormat = await Service(refusing).ActivateAsync("QLKD-123");
            Assert.False(badFormat.Success);
            Assert.Equal(0, refusing.Requests);

            // Surrounding spaces and lower case don't stop the key from passing the format check
            // and being sent.
            var refused = await Service(refusing).ActivateAsync(" qlkd-aaaa-bbbb-cccc-dddd ");
            Assert.Equal(1, refusing.Requests);
            Assert.Equal(LicenseErrorMessages.GetMessage("invalid_key"), refused.ErrorMessage);

            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var forging = new FixedAnswerHandler("{\"valid\":true,\"duration_type\":\"lifetime\",\"expires_at\":null,\"token\":\"t\",\"ts\":" + now +
                                                 ",\"signature\":\"" + Convert.ToBase64String(new byte[256]) + "\"}");
            var forged = await Service(forging).ActivateAsync("QLKD-AAAA-BBBB-CCCC-DDDD");
            Assert.Equal(1, forging.Requests);
            Assert.Contains("chữ ký", forged.ErrorMessage);
            Assert.Null(repository.GetCurrent());
            Assert.False(Service(forging).IsActivated());

            Directory.Delete(Path.GetDirectoryName(devicePath), true);
        }
    }
}
