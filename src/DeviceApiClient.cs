/*
 * Wraps three device endpoints under one base URL. Activation by code returns the device identity
 * and credential, while the config fetch and the heartbeat authenticate with that credential as a
 * Bearer token. Requests and replies use default System.Text.Json options, so the nested model
 * classes use snake_case property names that match the JSON keys as written. Non-2xx replies
 * become exceptions, except 401 and 403 on heartbeat, which come back as an inactive result.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Velnevo.Windows
{
    /// <summary>
    /// API client for device activation and management endpoints.
    /// </summary>
    public class DeviceApiClient
    {
        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;

        public DeviceApiClient(string baseUrl)
        {
            _baseUrl = baseUrl.TrimEnd('/');
            // A request that exceeds 30 seconds is canceled and the resulting exception propagates
            // to the caller.
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(30)
            };
        }

        /// <summary>
        /// Activate device with activation code.
        /// </summary>
        public async Task<ActivationResponse> ActivateAsync(string code, string? deviceName = null)
        {
            // device_name stays null unless the caller passes one, and the reported app_version is
            // fixed at "1.0.0".
            var request = new ActivationRequest
            {
                code = code,
                device_name = deviceName,
                device_info = new DeviceInfo
                {
                    hostname = Environment.MachineName,
                    os_version = Environment.OSVersion.ToString(),
                    app_version = "1.0.0"
                }
            };

            var json = JsonSerializer.Serialize(request);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await _httpClient.PostAsync($"{_baseUrl}/api/devices/activate", content);
            var responseBody = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                // The error body is read as an ActivationResponse only to surface the server's
                // message; without one, the status code name is used instead.
                var error = JsonSerializer.Deserialize<ActivationResponse>(responseBody);
                throw new Exception(error?.message ?? $"Activation failed: {response.StatusCode}");
            }

            // A 2xx body of literal JSON null deserializes to null and is turned into an exception
            // here.
            return JsonSerializer.Deserialize<ActivationResponse>(responseBody)
                ?? throw new Exception("Invalid response from server");
        }

        /// <summary>
        /// Fetch device configuration using its credential (Bearer header).
        /// Useful for refreshing start_url, base_url, restaurant slug without re-activation.
        /// </summary>
        public async Task<ConfigResponse> GetConfigAsync(int deviceId, string credential)
        {
            // Headers live on the instance, so they are cleared first. Each call then carries only
            // the credential it was given, which remains on the client for later requests.
            _httpClient.DefaultRequestHeaders.Clear();
            _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {credential}");

            var response = await _httpClient.GetAsync($"{_baseUrl}/api/devices/{deviceId}/config");
            var body = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Failed to get config: {response.StatusCode}");
            }

            return JsonSerializer.Deserialize<ConfigResponse>(body)
                ?? throw new Exception("Invalid response from server");
        }

        /// <summary>
        /// Send keepalive heartbeat to maintain device online status.
        /// </summary>
        public async Task<HeartbeatResponse> SendHeartbeatAsync(int deviceId, string credential, string? appVersion = null)
        {
            _httpClient.DefaultRequestHeaders.Clear();
            _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {credential}");

            // uptime_seconds is system uptime, not app uptime: TickCount64 counts milliseconds
            // since Windows started, so 3,600,500 ms becomes 3600.
            var request = new HeartbeatRequest
            {
                app_version = appVersion,
                uptime_seconds = (int)(Environment.TickCount64 / 1000)
            };
            
            var json = JsonSerializer.Serialize(request);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await _httpClient.PostAsync(
                $"{_baseUrl}/api/devices/{deviceId}/heartbeat",
                content
            );

            var body = await response.Content.ReadAsStringAsync();

            // Treat 401/403 as "device not found or inactive" -> caller should prompt to reactivate.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
                response.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                // The response body is ignored here; callers get a non-throwing result they can
                // check through is_active.
                return new HeartbeatResponse { success = false, is_active = false, message = "Device access has been revoked." };
            }

            if (!response.IsSuccessStatusCode)
            {
                // Any other non-2xx status, such as 500, throws with only the status code; the
                // body is not used for a message.
                throw new Exception($"Heartbeat failed: {response.StatusCode}");
            }

            return JsonSerializer.Deserialize<HeartbeatResponse>(body)
                ?? throw new Exception("Invalid response from server");
        }

        // Request/Response Models

        public class ActivationRequest
        {
            public string code { get; set; } = "";
            public string? device_name { get; set; }
            public DeviceInfo? device_info { get; set; }
        }

        public class DeviceInfo
        {
            public string? hostname { get; set; }
            public string? os_version { get; set; }
            public string? app_version { get; set; }
        }

        public class ActivationResponse
        {
            public bool success { get; set; }
            public string? message { get; set; }
            public DeviceData? device { get; set; }
        }

        public class DeviceData
        {
            /// <summary>
            /// Ids are JSON numbers. ActivationForm copies id, restaurant_id, restaurant_slug and
            /// restaurant_name into DeviceConfig and passes credential to
            /// DeviceConfig.StoreCredential.
            /// </summary>
            public int id { get; set; }
            public int restaurant_id { get; set; }
            public string restaurant_slug { get; set; } = "";
            public string restaurant_name { get; set; } = "";
            public string name { get; set; } = "";
            public string type { get; set; } = "";
            public string credential { get; set; } = "";
            public string? activated_at { get; set; }
        }

        public class ConfigResponse
        {
            public bool success { get; set; }
            public DeviceConfigData? device { get; set; }
            public ConfigData? config { get; set; }
        }

        public class DeviceConfigData
        {
            public int id { get; set; }
            public string name { get; set; } = "";
            public string type { get; set; } = "";
            public string restaurant_slug { get; set; } = "";
            public string restaurant_name { get; set; } = "";
        }

        public class ConfigData
        {
            public string start_url { get; set; } = "";
            public string base_url { get; set; } = "";
            public string restaurant_slug { get; set; } = "";
        }

        public class HeartbeatRequest
        {
            public string? app_version { get; set; }
            public int? uptime_seconds { get; set; }
        }

        public class HeartbeatResponse
        {
            public bool success { get; set; }
            public bool is_active { get; set; }
            public string? message { get; set; }
        }
    }
}
