/*
 * Keeps the activated device's identity as JSON and its credential as a DPAPI-encrypted blob, in
 * two separate files under the user's roaming AppData SolsaVik folder. ActivationForm fills the
 * properties, calls Save, then calls StoreCredential; Load and GetCredential read them back later.
 * Both readers turn a missing or unreadable file into an empty result rather than an exception.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Velnevo.Windows
{
    /// <summary>
    /// Device configuration stored locally after activation.
    /// </summary>
    public class DeviceConfig
    {
        private static readonly string DeviceConfigPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SolsaVik",
            "device.json"
        );

        private static readonly string CredentialPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SolsaVik",
            "device.credential"
        );

        public int? DeviceId { get; set; }
        public int? RestaurantId { get; set; }
        public string? RestaurantSlug { get; set; }
        public string? RestaurantName { get; set; }
        public DateTime? ActivatedAt { get; set; }

        /// <summary>
        /// Requires both an id and a non-empty slug. It does not look at the credential file, so a
        /// device can count as activated without one.
        /// </summary>
        public bool IsActivated => DeviceId.HasValue && !string.IsNullOrEmpty(RestaurantSlug);

        /// <summary>
        /// Load device configuration from disk.
        /// </summary>
        public static DeviceConfig Load()
        {
            if (!File.Exists(DeviceConfigPath))
            {
                return new DeviceConfig();
            }

            try
            {
                var json = File.ReadAllText(DeviceConfigPath);
                // A file holding JSON null also yields a fresh, empty config.
                return JsonSerializer.Deserialize<DeviceConfig>(json) ?? new DeviceConfig();
            }
            catch
            {
                // Any read or parse failure, such as a corrupt file, makes the device look
                // unactivated instead of throwing.
                return new DeviceConfig();
            }
        }

        /// <summary>
        /// Save device configuration to disk.
        /// </summary>
        public void Save()
        {
            var dir = Path.GetDirectoryName(DeviceConfigPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Default naming writes PascalCase keys such as DeviceId, unlike the snake_case
            // config.json.
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            File.WriteAllText(DeviceConfigPath, json);
        }

        /// <summary>
        /// Store device credential securely using Windows DPAPI.
        /// </summary>
        public static void StoreCredential(string credential)
        {
            var dir = Path.GetDirectoryName(CredentialPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var plaintext = Encoding.UTF8.GetBytes(credential);
            // CurrentUser scope ties decryption to this Windows user account; no extra entropy is
            // used.
            var encrypted = ProtectedData.Protect(plaintext, null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(CredentialPath, encrypted);
        }

        /// <summary>
        /// Retrieve stored device credential (decrypt via DPAPI).
        /// </summary>
        public static string? GetCredential()
        {
            if (!File.Exists(CredentialPath))
            {
                return null;
            }

            try
            {
                var encrypted = File.ReadAllBytes(CredentialPath);
                // Under another user account, or with a damaged file, Unprotect throws and the
                // catch returns null.
                var plaintext = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plaintext);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Check if credential exists.
        /// </summary>
        public static bool HasCredential()
        {
            // Only checks that the file is non-empty and does not decrypt it, so true does not
            // guarantee that GetCredential returns a value.
            return File.Exists(CredentialPath) && new FileInfo(CredentialPath).Length > 0;
        }
    }
}
