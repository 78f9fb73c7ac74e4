/*
 * Handles this device's license lifecycle: key activation, trial start, paid-order creation and
 * polling, and background re-verification, with results saved through the repository. The device
 * id from DeviceIdProvider is sent to the server as the "domain" on every call. Replies to
 * activation, trial and paid orders all go through HandleActivationLikeResponse, which checks the
 * server's RSA signature before it replaces the stored license. IsActivated reads only the local
 * record, so it works offline. RunPeriodicVerifyAsync keeps that record fresh: it moves
 * LastVerifiedAt forward on success and writes a non-active status when the server reports the
 * license is no longer valid.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ElteDor.Core.Data.Repositories;
using ElteDor.Core.Domain;

namespace ElteDor.Core.License
{
    public class LicenseService
    {
        private readonly LicenseApiClient _apiClient;
        private readonly LicenseRepository _repository;
        private readonly LicenseSignatureVerifier _verifier;
        private readonly DeviceIdProvider _deviceIdProvider;

        /// <summary>Offline grace period: if last_verified_at is older than this, app blocks until a successful verify.</summary>
        private const int GracePeriodSeconds = 7 * 24 * 3600;

        public LicenseService(LicenseApiClient apiClient, LicenseRepository repository, LicenseSignatureVerifier verifier, DeviceIdProvider deviceIdProvider)
        {
            _apiClient = apiClient;
            _repository = repository;
            _verifier = verifier;
            _deviceIdProvider = deviceIdProvider;
        }

        public string GetDeviceId()
        {
            return _deviceIdProvider.GetOrCreateDeviceId();
        }

        public LicenseInfo GetCurrentLicense()
        {
            return _repository.GetCurrent();
        }

        /// <summary>
        /// Returns true if the locally stored license is active and was verified recently enough (within the grace period).
        /// </summary>
        public bool IsActivated()
        {
            var info = _repository.GetCurrent();
            // A missing record, or any status other than exactly "active", counts as not
            // activated.
            if (info == null || info.Status != "active")
            {
                return false;
            }
            if (string.IsNullOrEmpty(info.LastVerifiedAt))
            {
                return false;
            }
            // A stored timestamp that cannot be parsed counts as never verified, so the user must
            // verify again.
            if (!DateTime.TryParse(info.LastVerifiedAt, out var verifiedAt))
            {
                return false;
            }
            // GracePeriodSeconds is 604800. A record verified 8 days ago gives 691200, which is
            // over the limit and returns false. A timestamp later than the local clock gives a
            // negative value and passes.
            var elapsedSeconds = (DateTime.Now - verifiedAt).TotalSeconds;
            return elapsedSeconds <= GracePeriodSeconds;
        }

        public async Task<LicenseActionResult> ActivateAsync(string rawLicenseKey)
        {
            var key = LicenseKeyValidator.Normalize(rawLicenseKey);
            // The key is normalized first so that the format check sees the cleaned-up form. A
            // badly formed key fails here without any server call.
            if (!LicenseKeyValidator.IsValidFormat(key))
            {
                return LicenseActionResult.Fail("Mã kích hoạt không đúng định dạng (dạng QLKD-XXXX-XXXX-XXXX-XXXX).");
            }
            var domain = GetDeviceId();
            var result = await _apiClient.ActivateAsync(key, domain).ConfigureAwait(false);
            return HandleActivationLikeResponse(result, domain, key);
        }

        public async Task<LicenseActionResult> StartTrialAsync()
        {
            var domain = GetDeviceId();
            var result = await _apiClient.TrialStartAsync(domain).ConfigureAwait(false);
            // Trial passes no override key, so the stored key comes from the response's
            // "license_key".
            return HandleActivationLikeResponse(result, domain, null);
        }

        public async Task<LicenseOrderResult> CreateOrderAsync(string durationType)
        {
            var domain = GetDeviceId();
            var result = await _apiClient.OrderCreateAsync(domain, durationType).ConfigureAwait(false);
            if (result.HttpError)
            {
                return LicenseOrderResult.Fail("Không kết nối được máy chủ, vui lòng kiểm tra Internet và thử lại.");
            }
            // This covers a missing body and an "ok" flag that is absent or false. If there is no
            // body, errorCode is null and is passed to GetMessage as is.
            if (result.Data == null || (bool?)result.Data["ok"] != true)
            {
                var errorCode = (string)result.Data?["error"];
                return LicenseOrderResult.Fail(LicenseErrorMessages.GetMessage(errorCode));
            }
            var orderToken = (string)result.Data["order_token"];
            return LicenseOrderResult.Ok(orderToken, result.Data);
        }

        public async Task<LicenseOrderStatusResult> PollOrderStatusAsync(string orderToken)
        {
            var domain = GetDeviceId();
            var poll = await _apiClient.OrderStatusAsync(orderToken, domain).ConfigureAwait(false);
            // Transport errors and replies without ok=true both map to NotYetAvailable, so the
            // caller can keep polling instead of treating them as failures.
            if (poll.HttpError)
            {
                return LicenseOrderStatusResult.NotYetAvailable();
            }
            if (poll.Data == null || (bool?)poll.Data["ok"] != true)
            {
                return LicenseOrderStatusResult.NotYetAvailable();
            }

            var status = (string)poll.Data["status"];
            if (status != "paid")
            {
                return LicenseOrderStatusResult.Pending(status);
            }

            var durationType = (string)poll.Data["duration_type"];
            var licenseKey = (string)poll.Data["license_key"];

            // The signed fields are "true", this device's id, duration_type and expires_at,
            // followed by ts. A missing ts becomes 0, which Verify rejects because it is far
            // outside the 25-hour window.
            if (!_verifier.Verify(new[] { "true", domain, durationType, (string)poll.Data["expires_at"] },
                ((long?)poll.Data["ts"]) ?? 0L, (string)poll.Data["signature"]))
            {
                // A payment that cannot be verified is reported as pending, and nothing is stored.
                return LicenseOrderStatusResult.Pending(status);
            }

            // The purchased key goes through the normal activation path, which stores it if that
            // path succeeds. The handler's result is not checked, so Paid reflects only the
            // verified payment.
            var activationResult = await _apiClient.ActivateAsync(licenseKey, domain).ConfigureAwait(false);
            HandleActivationLikeResponse(activationResult, domain, licenseKey);

            return LicenseOrderStatusResult.Paid();
        }

        /// <summary>
        /// Background task: verifies the cached license once. On success updates last_verified_at so the local
        /// status and grace period stay valid. If the server reports the license is no longer valid (revoked /
        /// expired / key removed), the local record is marked accordingly so the app blocks next launch.
        /// </summary>
        public async Task RunPeriodicVerifyAsync()
        {
            var current = _repository.GetCurrent();
            // Only an active record that has an activation token is re-verified. Any other record
            // is left as it is.
            if (current == null || current.Status != "active" || string.IsNullOrEmpty(current.ActivationToken))
            {
                return;
            }

            var result = await _apiClient.VerifyAsync(current.LicenseKey, current.DeviceId, current.ActivationToken).ConfigureAwait(false);
            if (result.HttpError)
            {
                // On a network failure the record stays unchanged, and the grace period in
                // IsActivated covers the time offline.
                return;
            }

            var status = (string)result.Data?["status"];
            if (string.IsNullOrEmpty(status))
            {
                // Server returned its error object instead of a status envelope (e.g. invalid_key).
                var errorCode = (string)result.Data?["error"];
                // Only these two error codes invalidate the local license. Any other error reply
                // leaves it untouched.
                if (errorCode == "invalid_key" || errorCode == "not_activated")
                {
                    _repository.UpdateStatus(current.Id, "invalid");
                }
                return;
            }

            // A missing "valid" field counts as false.
            var valid = (bool?)result.Data["valid"] == true;
            var serverExpiresAt = (string)result.Data["expires_at"];
            var ts = ((long?)result.Data["ts"]) ?? 0L;
            var signature = (string)result.Data["signature"];

            // Here the signed "domain" is taken only from the response, and the signed status is
            // the server's own status string.
            if (!_verifier.Verify(new[]
            {
                valid ? "true" : "false",
                status,
                (string)result.Data["domain"],
                serverExpiresAt,
            }, ts, signature))
            {
                return;
            }

            // Success refreshes the expiry and the last-verified time. Otherwise the server's
            // status is stored, and since it is not "active", IsActivated returns false from then
            // on.
            if (valid)
            {
                _repository.UpdateAfterVerifySuccess(current.Id, serverExpiresAt);
            }
            else
            {
                _repository.UpdateStatus(current.Id, status);
            }
        }

        private LicenseActionResult HandleActivationLikeResponse(LicenseApiResult result, string domain, string licenseKeyOverride)
        {
            if (result.HttpError)
            {
                return LicenseActionResult.Fail("Không kết nối được máy chủ, vui lòng kiểm tra Internet và thử lại.");
            }

            // If there is no body, valid is false and errorCode is null.
            var valid = (bool?)result.Data?["valid"] == true;
            if (!valid)
            {
                var errorCode = (string)result.Data?["error"];
                return LicenseActionResult.Fail(LicenseErrorMessages.GetMessage(errorCode));
            }

            // If the response has no domain, the device id is used. That fallback value is also
            // the one checked against the signature, so it must match what the server signed.
            var domainValue = (string)result.Data["domain"] ?? domain;
            var durationType = (string)result.Data["duration_type"];
            var expiresAt = (string)result.Data["expires_at"];
            var ts = ((long?)result.Data["ts"]) ?? 0L;
            var signature = (string)result.Data["signature"];
            var token = (string)result.Data["token"];
            // A key the caller supplied, typed in or from an order, takes priority over the key in
            // the response.
            var key = licenseKeyOverride ?? (string)result.Data["license_key"];

            var parts = new[] { "true", domainValue, durationType, expiresAt };
            if (!_verifier.Verify(parts, ts, signature))
            {
                return LicenseActionResult.Fail("Không xác thực được chữ ký từ máy chủ, vui lòng thử lại.");
            }

            // The local license is replaced only after the signature check passes, so an unsigned
            // or altered reply never overwrites stored state.
            _repository.ReplaceWithNew(key, token, domainValue, durationType, expiresAt);
            return LicenseActionResult.Ok();
        }
    }
}
