/*
 * Keeps a per-machine license record as JSON, encrypted with machine-scope DPAPI, in a file under
 * the common application data folder. Activation posts the key and a machine ID built from
 * hardware identifiers to a license server, and on success writes that record. Status checks read
 * the record back, require its stored machine ID to match a freshly computed one and the key to
 * pass the format pattern. They ask the server again once the last successful check is over seven
 * days old, and treat failures as valid until 30 days have passed. Deactivation tells the server
 * and deletes the file whatever the reply. All members are static and share one HttpClient, the
 * file path and GetMachineId, so the ID computed at activation must equal the one computed later
 * or the license reads as needing activation.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace VHDBuilder
{
    /// <summary>
    /// License Manager for VHD Builder
    /// Handles license activation, validation, and storage
    /// </summary>
    public partial class LicenseManager
    {
        /// <summary>
        /// Default endpoint for all three requests; each posts a JSON body whose action field
        /// selects activate, validate or deactivate at this single URL.
        /// </summary>
        private const string LICENSE_SERVER_URL = "https://license.example/api.php";

        // The environment variable VHDB_LICENSE_SERVER_URL, when set, points requests at another server
        private static string LicenseServerUrl => Environment.GetEnvironmentVariable("VHDB_LICENSE_SERVER_URL") ?? LICENSE_SERVER_URL;

        // Local license storage path
        private static readonly string LicenseFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "VHDBuilder",
            "license.lic"
        );

        // Static HttpClient for connection pooling and reuse
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        /// <summary>
        /// License information structure
        /// </summary>
        public class LicenseInfo
        {
            public string LicenseKey { get; set; }
            public string Email { get; set; }
            public string MachineId { get; set; }
            /// <summary>
            /// Stamped with local time by DateTime.Now at activation and only shown for display.
            /// </summary>
            public DateTime ActivationDate { get; set; }
            public string LicensedTo { get; set; }
            /// <summary>
            /// Drives the 7-day recheck and 30-day grace windows in GetLicenseStatus; it is only
            /// moved forward after a successful online check.
            /// </summary>
            public DateTime LastValidation { get; set; }
        }

        /// <summary>
        /// License validation status
        /// </summary>
        public enum LicenseStatus
        {
            Valid,
            /// <summary>
            /// Returned only when an online check fails and the last successful one is at least 30
            /// days old.
            /// </summary>
            Invalid,
            /// <summary>
            /// Covers a missing file, an undecryptable or unparsable file, a machine ID mismatch
            /// and a badly formed stored key.
            /// </summary>
            RequiresActivation
        }

        /// <summary>
        /// Check if the application is licensed
        /// Returns status and validates with server if needed
        /// </summary>
        public static LicenseStatus GetLicenseStatus()
        {
            // Any exception here, including a CryptographicException from Unprotect when the file
            // came from another machine or a failure thrown by SaveLicense, is reported as
            // RequiresActivation rather than Invalid.
            try
            {
                // Check if license file exists
                if (!File.Exists(LicenseFilePath))
                {
                    return LicenseStatus.RequiresActivation;
                }

                // Read and decrypt license file
                byte[] encryptedData = File.ReadAllBytes(LicenseFilePath);
                // LocalMachine scope means any account on this machine can decrypt the file, but a
                // copy moved to another machine cannot.
                byte[] decryptedData = ProtectedData.Unprotect(encryptedData, null, DataProtectionScope.LocalMachine);
                string licenseJson = Encoding.UTF8.GetString(decryptedData);

                // A file holding the JSON literal null yields a null license, which
                // ValidateLicenseLocally rejects.
                LicenseInfo license = JsonConvert.DeserializeObject<LicenseInfo>(licenseJson);

                // Validate machine ID
                if (ValidateLicenseLocally(license))
                {
                    // Perform periodic online validation (every 7 days)
                    if ((DateTime.Now - license.LastValidation).TotalDays > 7)
                    {
                        // Try online validation
                        var validationTask = ValidateLicenseOnlineAsync(license.LicenseKey);
                        // Blocks the caller for up to the client's 15-second timeout;
                        // ValidateLicenseOnlineAsync catches its own exceptions, so Result is a
                        // plain false rather than a faulted task.
                        validationTask.Wait(); // Synchronous wait (acceptable for this check)

                        // Example: last success 10 days ago and the check fails, so 10 < 30
                        // returns Valid; at 31 days it returns Invalid. LastValidation is not
                        // touched on failure, so every later call repeats the online attempt.
                        if (!validationTask.Result)
                        {
                            // Online validation failed, but allow offline use for 30 days
                            if ((DateTime.Now - license.LastValidation).TotalDays < 30)
                            {
                                return LicenseStatus.Valid; // Grace period
                            }
                            else
                            {
                                return LicenseStatus.Invalid;
                            }
                        }
                        else
                        {
                            // Update last validation time
                            license.LastValidation = DateTime.Now;
                            // Rewrites the whole encrypted file; if this throws, the outer catch
                            // turns an otherwise valid license into RequiresActivation.
                            SaveLicense(license);
                        }
                    }

                    // Reached when the last check is within 7 days (exactly 7.0 is not greater
                    // than 7) or the online check just succeeded.
                    return LicenseStatus.Valid;
                }

                return LicenseStatus.RequiresActivation;
            }
            catch
            {
                return LicenseStatus.RequiresActivation;
            }
        }

        /// <summary>
        /// Activate license with a license key
        /// </summary>
        public static async Task<(bool success, string message)> ActivateLicenseAsync(string licenseKey, string email, string name)
        {
            try
            {
                // Stored in the saved record, so later local validation compares against this
                // exact value.
                string machineId = GetMachineId();
                string machineName = Environment.MachineName;
                string osVersion = GetOSInfo();

                // Prepare activation request
                var requestData = new
                {
                    action = "activate",
                    license_key = licenseKey,
                    machine_id = machineId,
                    machine_name = machineName,
                    os_version = osVersion,
                    email = email,
                    name = name
                };

                var content = new StringContent(
                    JsonConvert.SerializeObject(requestData),
                    Encoding.UTF8,
                    "application/json"
                );

                // The HTTP status code is not checked; the body is parsed either way, and non-JSON
                // text makes JObject.Parse throw into the general catch below.
                var response = await _httpClient.PostAsync(LicenseServerUrl, content);
                var responseString = await response.Content.ReadAsStringAsync();
                var jsonResponse = JObject.Parse(responseString);

                // A missing or null success field gives null, which is not equal to true, so the
                // call counts as a failure.
                if (jsonResponse["success"]?.Value<bool>() == true)
                {
                    // Save local license
                    var licenseInfo = new LicenseInfo
                    {
                        LicenseKey = licenseKey,
                        Email = email,
                        MachineId = machineId,
                        ActivationDate = DateTime.Now,
                        LicensedTo = jsonResponse["licensed_to"]?.Value<string>() ?? "Licensed User",
                        LastValidation = DateTime.Now
                    };

                    // SaveLicense may throw here; its wrapped exception lands in the final catch
                    // and is reported as an activation error even though the server accepted the
                    // key.
                    SaveLicense(licenseInfo);

                    string message = jsonResponse["message"]?.Value<string>() ?? "License activated successfully!";
                    return (true, message);
                }
                else
                {
                    string error = jsonResponse["error"]?.Value<string>() ?? "Activation failed";
                    return (false, error);
                }
            }
            catch (HttpRequestException httpEx)
            {
                return (false, "Network error: Unable to connect to licensing server. Please check your internet connection.\n\n" + httpEx.Message);
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports its 15-second timeout as a TaskCanceledException, not an
                // HttpRequestException, hence the separate catch.
                return (false, "Activation request timed out. Please check your internet connection and try again.");
            }
            catch (Exception ex)
            {
                return (false, "Activation error: " + ex.Message);
            }
        }

        /// <summary>
        /// Validate license with online server
        /// </summary>
        private static async Task<bool> ValidateLicenseOnlineAsync(string licenseKey)
        {
            try
            {
                string machineId = GetMachineId();

                var requestData = new
                {
                    action = "validate",
                    license_key = licenseKey,
                    machine_id = machineId
                };

                var content = new StringContent(
                    JsonConvert.SerializeObject(requestData),
                    Encoding.UTF8,
                    "application/json"
                );

                // Uses the same shared client, so the 15-second timeout bounds how long
                // GetLicenseStatus can block.
                var response = await _httpClient.PostAsync(LicenseServerUrl, content);
                var responseString = await response.Content.ReadAsStringAsync();
                var jsonResponse = JObject.Parse(responseString);

                // Only an explicit true in the valid field passes; a missing field, HTTP error
                // body or any thrown exception all give false.
                return jsonResponse["valid"]?.Value<bool>() == true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Deactivate license (for transferring to another machine)
        /// </summary>
        public static async Task<(bool success, string message)> DeactivateLicenseAsync()
        {
            try
            {
                if (!File.Exists(LicenseFilePath))
                {
                    return (false, "No license found to deactivate");
                }

                // Read license
                byte[] encryptedData = File.ReadAllBytes(LicenseFilePath);
                // A decrypt or parse failure here also falls to the outer catch, which deletes the
                // file and reports success.
                byte[] decryptedData = ProtectedData.Unprotect(encryptedData, null, DataProtectionScope.LocalMachine);
                string licenseJson = Encoding.UTF8.GetString(decryptedData);

                LicenseInfo license = JsonConvert.DeserializeObject<LicenseInfo>(licenseJson);

                // Deactivate on server
                var requestData = new
                {
                    action = "deactivate",
                    license_key = license.LicenseKey,
                    machine_id = license.MachineId
                };

                var content = new StringContent(
                    JsonConvert.SerializeObject(requestData),
                    Encoding.UTF8,
                    "application/json"
                );

                var response = await _httpClient.PostAsync(LicenseServerUrl, content);
                var responseString = await response.Content.ReadAsStringAsync();
                var jsonResponse = JObject.Parse(responseString);

                // Delete local license file
                if (File.Exists(LicenseFilePath))
                {
                    // The local file is removed before the server reply is inspected, so both
                    // branches below return success.
                    File.Delete(LicenseFilePath);
                }

                if (jsonResponse["success"]?.Value<bool>() == true)
                {
                    return (true, "License deactivated successfully. You can now activate on another machine.");
                }
                else
                {
                    // Even if server deactivation fails, we've deleted local license
                    string error = jsonResponse["error"]?.Value<string>() ?? "Deactivation completed locally";
                    // Reports success with the server's error text, since local removal has
                    // already happened.
                    return (true, error);
                }
            }
            catch (Exception ex)
            {
                // If server communication fails, still delete local license
                try
                {
                    // Any exception from reading, decrypting, posting or parsing reaches this
                    // path; the method returns false only if deletion itself fails.
                    if (File.Exists(LicenseFilePath))
                    {
                        File.Delete(LicenseFilePath);
                    }
                    return (true, "License removed locally. Server deactivation may have failed due to network issues.");
                }
                catch
                {
                    return (false, "Error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Save license to local file (encrypted)
        /// </summary>
        private static void SaveLicense(LicenseInfo license)
        {
            try
            {
                // Ensure directory exists
                Directory.CreateDirectory(Path.GetDirectoryName(LicenseFilePath));

                string licenseJson = JsonConvert.SerializeObject(license, Formatting.Indented);
                byte[] plainData = Encoding.UTF8.GetBytes(licenseJson);
                // Must use the same LocalMachine scope and null entropy as the Unprotect calls, or
                // reading the file back fails.
                byte[] encryptedData = ProtectedData.Protect(plainData, null, DataProtectionScope.LocalMachine);

                File.WriteAllBytes(LicenseFilePath, encryptedData);
            }
            catch (Exception ex)
            {
                // Only the message is carried over; the original exception and its type are not
                // kept.
                throw new Exception("Failed to save license: " + ex.Message);
            }
        }

        /// <summary>
        /// Validate license locally (check machine ID and format)
        /// </summary>
        private static bool ValidateLicenseLocally(LicenseInfo license)
        {
            if (license == null)
                return false;

            // Verify machine ID matches
            string currentMachineId = GetMachineId();
            // Ordinal string comparison, so any change in the combined hardware identifiers
            // produces a different hash and fails this check.
            if (license.MachineId != currentMachineId)
                return false;

            // Verify license key format
            if (!ValidateLicenseKeyFormat(license.LicenseKey))
                return false;

            return true;
        }

        /// <summary>
        /// Validate license key format: VHDB-XXXX-XXXX-XXXX-XXXX
        /// </summary>
        public static bool ValidateLicenseKeyFormat(string licenseKey)
        {
            if (string.IsNullOrWhiteSpace(licenseKey))
                return false;

            // Normalizes only this local copy, so "vhdb-ab12 -cd34-ef56-gh78" passes while callers
            // still hold their own spelling of the key.
            licenseKey = licenseKey.Replace(" ", "").ToUpper();

            // Format: VHDB-XXXX-XXXX-XXXX-XXXX
            string pattern = @"^VHDB-[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}$";

            // Example: "VHDB-AB12-CD34-EF56-GH78" matches; "VHDB-AB12-CD34" or a five-character
            // group does not.
            return Regex.IsMatch(licenseKey, pattern);
        }

        /// <summary>
        /// Get unique machine identifier
        /// </summary>
        private static string GetMachineId()
        {
            try
            {
                // Get CPU ID
                string cpuId = GetCpuId();

                // Get first disk serial number
                string diskId = GetDiskId();

                // Get motherboard serial
                string motherboardId = GetMotherboardId();

                // Combine all identifiers
                string combined = $"{cpuId}-{diskId}-{motherboardId}";

                // Hash it to create a fixed-length identifier
                using (SHA256 sha256 = SHA256.Create())
                {
                    // Joins the three identifier strings from GetCpuId, GetDiskId and
                    // GetMotherboardId with hyphens before hashing, so the inputs' order matters.
                    byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(combined));
                    // A 32-byte hash encodes to 44 Base64 characters ending in one '=' pad; taking
                    // 43 drops only that pad.
                    return Convert.ToBase64String(hash).Substring(0, 43); // 43 chars = ~256 bits
                }
            }
            catch
            {
                // Fallback to machine name if other methods fail
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(Environment.MachineName))
                    .Substring(0, Math.Min(32, Environment.MachineName.Length));
            }
        }

        /// <summary>
        /// Get OS version info
        /// </summary>
        private static string GetOSInfo()
        {
            try
            {
                OperatingSystem os = Environment.OSVersion;
                // Example: Major 10, Minor 0, Build 19045 gives "Windows 10.0 Build 19045".
                return $"Windows {os.Version.Major}.{os.Version.Minor} Build {os.Version.Build}";
            }
            catch
            {
                return "Windows";
            }
        }

        /// <summary>
        /// Get license info for display
        /// </summary>
        public static string GetLicenseInfo()
        {
            // Runs the full status check, which may contact the server and rewrite the file,
            // before the file is read again below.
            if (GetLicenseStatus() == LicenseStatus.Valid)
            {
                try
                {
                    byte[] encryptedData = File.ReadAllBytes(LicenseFilePath);
                    byte[] decryptedData = ProtectedData.Unprotect(encryptedData, null, DataProtectionScope.LocalMachine);
                    string licenseJson = Encoding.UTF8.GetString(decryptedData);
                    LicenseInfo license = JsonConvert.DeserializeObject<LicenseInfo>(licenseJson);

                    // ActivationDate is formatted as year-month-day with no time part.
                    return $"Licensed to: {license.LicensedTo}\n" +
                           $"Activated: {license.ActivationDate:yyyy-MM-dd}\n" +
                           $"License Key: {license.LicenseKey}\n" +
                           $"Email: {license.Email}";
                }
                catch
                {
                    // Reached if the file becomes unreadable between the status check and this
                    // second read.
                    return "Licensed (details unavailable)";
                }
            }
            else
            {
                return "Unlicensed - Activation Required\n\nPurchase a license at: https://store.example";
            }
        }

        /// <summary>
        /// Whether the application still needs a valid license
        /// </summary>
        public static bool RequiresActivation()
        {
            // Both Invalid and RequiresActivation count as needing activation here.
            return GetLicenseStatus() != LicenseStatus.Valid;
        }
    }
}
