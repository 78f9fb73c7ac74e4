using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ElteDor.Core.License
{
    /// <summary>
    /// HTTP client gọi API kích hoạt bản quyền QLKD.
    /// Mỗi method trả về <see cref="LicenseApiResult"/> — HttpError = true khi
    /// không tới được server (timeout/DNS/lỗi TLS); ngược lại Data chứa JSON
    /// server trả về kèm StatusCode — kể cả khi máy khách nhận mã HTTP lỗi.
    /// </summary>
    public class LicenseApiClient
    {
        private readonly HttpClient _httpClient;

        public LicenseApiClient(HttpMessageHandler handler = null)
        {
            // The protocol is set process-wide on ServicePointManager, so every HTTP connection in
            // the app made after this constructor runs is limited to TLS 1.2, not just this
            // client.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            _httpClient = handler != null ? new HttpClient(handler) : new HttpClient();
            // The trailing slash matters: relative paths like "api/activate" are resolved against
            // the base, and without the slash the last segment "license" would be replaced instead
            // of appended to. ELTEDOR_LICENSE_URL, when set, points the client at another server.
            _httpClient.BaseAddress = new Uri(Environment.GetEnvironmentVariable("ELTEDOR_LICENSE_URL") ?? LicenseConstants.BaseUrl);
            // HttpClient reports a timeout as TaskCanceledException, which PostAsync and GetAsync
            // turn into HttpError = true.
            _httpClient.Timeout = TimeSpan.FromSeconds(15);
            _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("ELTEDOR/1.0");
        }

        public Task<LicenseApiResult> ActivateAsync(string licenseKey, string domain)
        {
            JObject body = new JObject
            {
                ["license_key"] = licenseKey,
                ["domain"] = domain,
            };
            return PostAsync("api/activate", body);
        }

        public Task<LicenseApiResult> TrialStartAsync(string domain)
        {
            JObject body = new JObject
            {
                ["domain"] = domain,
            };
            return PostAsync("api/trial-start", body);
        }

        public Task<LicenseApiResult> OrderCreateAsync(string domain, string durationType)
        {
            JObject body = new JObject
            {
                ["domain"] = domain,
                ["duration_type"] = durationType,
            };
            return PostAsync("api/order/create", body);
        }

        public Task<LicenseApiResult> OrderStatusAsync(string orderToken, string domain)
        {
            // Both values are escaped so characters such as '&' or '=' in a token or domain cannot
            // split the query string; a null value throws ArgumentNullException here, outside the
            // catch.
            string path = "api/order/status?order_token="
                          + Uri.EscapeDataString(orderToken)
                          + "&domain="
                          + Uri.EscapeDataString(domain);
            return GetAsync(path);
        }

        public Task<LicenseApiResult> VerifyAsync(string licenseKey, string domain, string token)
        {
            JObject body = new JObject
            {
                ["license_key"] = licenseKey,
                ["domain"] = domain,
                ["token"] = token,
            };
            return PostAsync("api/verify", body);
        }

        private async Task<LicenseApiResult> PostAsync(string path, JObject body)
        {
            try
            {
                // The body is sent compact as UTF-8 JSON; a non-2xx response does not throw, so
                // its JSON body still reaches BuildResult with the real status code.
                using (StringContent content = new StringContent(
                           body.ToString(Newtonsoft.Json.Formatting.None),
                           Encoding.UTF8,
                           "application/json"))
                using (HttpResponseMessage response = await _httpClient.PostAsync(path, content).ConfigureAwait(false))
                {
                    string responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return BuildResult(response.StatusCode, responseBody);
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                return new LicenseApiResult { HttpError = true };
            }
        }

        private async Task<LicenseApiResult> GetAsync(string pathAndQuery)
        {
            try
            {
                using (HttpResponseMessage response = await _httpClient.GetAsync(pathAndQuery).ConfigureAwait(false))
                {
                    string responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return BuildResult(response.StatusCode, responseBody);
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                return new LicenseApiResult { HttpError = true };
            }
        }

        /// <summary>
        /// An error status with a JSON body yields HttpError = false, so callers must check
        /// StatusCode and Data themselves rather than relying on HttpError.
        /// </summary>
        private static LicenseApiResult BuildResult(HttpStatusCode statusCode, string body)
        {
            JObject data;
            try
            {
                // JObject.Parse throws for a JSON array or a scalar too, so only a top-level
                // object is accepted.
                data = JObject.Parse(body);
            }
            catch (Exception ex) when (ex is Newtonsoft.Json.JsonReaderException || ex is ArgumentException)
            {
                // Body không phải JSON object hợp lệ (vd: HTML error page của server)
                // → coi như lỗi giao tiếp.
                return new LicenseApiResult { HttpError = true };
            }

            // StatusCode is set only on this path; every HttpError result keeps the default 0.
            return new LicenseApiResult
            {
                HttpError = false,
                StatusCode = (int)statusCode,
                Data = data,
            };
        }
    }

    /// <summary>
    /// Kết quả một lần gọi API. HttpError = true nghĩa là không đọc được phản hồi
    /// thành JSON (mất mạng/timeout/DNS). StatusCode = 0 trong trường hợp đó.
    /// </summary>
    public class LicenseApiResult
    {
        public bool HttpError { get; set; }
        public int StatusCode { get; set; }
        public JObject Data { get; set; }
    }
}
