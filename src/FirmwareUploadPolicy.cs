/*
 * Decides whether and how a firmware upload may proceed, and how its outcome is worded. The OS
 * check reads the real version through RtlGetVersion and lets the upload go ahead when the query
 * fails. GetWorkflow classifies JSON metadata as Wifi, Ethernet or Unknown, and CanUseWifiOptions
 * combines that with what is already known about the device. The UploadResponse helpers build
 * success, MSP failure and flash error texts, with IsWifiResult separating the two-component Wi-Fi
 * report from the plain one.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SolteRia
{
    internal static class FirmwareUploadPolicy
    {
        internal const string NothingUploadedMessage =
            "Firmware is already up to date — nothing was uploaded.";
        internal const string UnsupportedOsMessage =
            "Firmware upload requires Windows 8.1 or newer (Windows Server 2012 R2 or newer).";

        /// <summary>
        /// The sequential Unicode layout has to match the native version structure that
        /// RtlGetVersion fills, and Size must be set before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OsVersionInfo
        {
            public int Size;
            public int Major;
            public int Minor;
            public int Build;
            public int PlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string CSDVersion;
        }

        [DllImport("ntdll.dll")]
        private static extern int RtlGetVersion(ref OsVersionInfo info);

        internal static bool IsUploaderSupportedOs(out string osVersion)
        {
            osVersion = "unknown";
            try
            {
                var info = new OsVersionInfo { Size = Marshal.SizeOf(typeof(OsVersionInfo)) };
                // A nonzero status means the query failed; osVersion stays "unknown" and the
                // upload is allowed.
                if (RtlGetVersion(ref info) != 0)
                    return true;

                osVersion = string.Format("{0}.{1}.{2}", info.Major, info.Minor, info.Build);
                return IsUploaderSupportedOs(info.Major, info.Minor);
            }
            catch (Exception)
            {
                return true; // never block the upload on a version-query failure
            }
        }

        /// <summary>
        /// Example: 6.3 passes, 6.2 fails, and 10.0 passes through the first test.
        /// </summary>
        internal static bool IsUploaderSupportedOs(int major, int minor)
        {
            if (major > 6) return true; // Windows 10 / 11 / Server 2016+
            return major == 6 && minor >= 3; // Windows 8.1 / Server 2012 R2
        }

        internal static string DescribeLoaderFailure(int exitCode)
        {
            // The signed exit code is reinterpreted bit for bit so that status values above
            // 0x7FFFFFFF can be matched; an exit code of -1073741515 becomes 0xC0000135.
            uint code = unchecked((uint)exitCode);
            switch (code)
            {
                case 0xC0000135: // STATUS_DLL_NOT_FOUND
                    return "The uploader could not start because a required DLL is missing. " + UnsupportedOsMessage;
                case 0xC000007B: // STATUS_INVALID_IMAGE_FORMAT (32/64-bit mismatch)
                    return "The uploader could not start because of an invalid executable or DLL (32/64-bit mismatch).";
                case 0xC0000142: // STATUS_DLL_INIT_FAILED
                    return "The uploader could not start because a DLL failed to initialize.";
                // Any other code yields null, meaning there is no loader-specific explanation for
                // it.
                default:
                    return null;
            }
        }

        internal static bool IsWifiDevice(string deviceInfo)
        {
            if (string.IsNullOrWhiteSpace(deviceInfo))
                return false;

            // The substring test finds "wifi" anywhere, even inside a longer word; the regex adds
            // separated spellings such as "Wi-Fi" or "wi fi" as whole words.
            return deviceInfo.IndexOf("wifi", StringComparison.OrdinalIgnoreCase) >= 0
                || Regex.IsMatch(deviceInfo, @"\bwi[\s-]?fi\b", RegexOptions.IgnoreCase);
        }

        internal static bool IsWifiResult(UploadResponse response)
        {
            // A null response or a null DeviceType counts as not Wi-Fi; surrounding whitespace and
            // letter case are ignored.
            return string.Equals(response?.DeviceType?.Trim(), "papago-wifi", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Precedence: a format of "lxc" returns Ethernet at once; otherwise a positive xpico count
        /// or a "WIFI" variant returns Wifi, even after Ethernet markers were seen; Ethernet
        /// markers alone give Ethernet. Example: {"contents":{"web_cobs":2},"variants":["WIFI"]}
        /// yields Wifi.
        /// </summary>
        internal static FirmwareUploadWorkflow GetWorkflow(string metadata)
        {
            if (string.IsNullOrWhiteSpace(metadata))
                return FirmwareUploadWorkflow.Unknown;

            // Malformed JSON gives Unknown, and so does a root that is not an object, such as
            // "[1,2]", because TryGetProperty throws InvalidOperationException there.
            try
            {
                using (var document = JsonDocument.Parse(metadata))
                {
                    var root = document.RootElement;
                    JsonElement format;
                    if (root.TryGetProperty("format", out format) &&
                        format.ValueKind == JsonValueKind.String &&
                        string.Equals(format.GetString()?.Trim(), "lxc", StringComparison.OrdinalIgnoreCase))
                    {
                        return FirmwareUploadWorkflow.Ethernet;
                    }

                    var ethernet = false;
                    JsonElement contents;
                    if (root.TryGetProperty("contents", out contents) && contents.ValueKind == JsonValueKind.Object)
                    {
                        if (HasEntries(contents, "xpico")) return FirmwareUploadWorkflow.Wifi;
                        // The Ethernet markers are a positive web_cobs count, a non-empty roms
                        // array, or pipe_fw as the literal true; the string "true" does not count.
                        ethernet = HasEntries(contents, "web_cobs")
                            || (contents.TryGetProperty("roms", out var roms) && roms.ValueKind == JsonValueKind.Array && roms.GetArrayLength() > 0)
                            || (contents.TryGetProperty("pipe_fw", out var pipe) && pipe.ValueKind == JsonValueKind.True);
                    }

                    JsonElement variants;
                    if (root.TryGetProperty("variants", out variants) && variants.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var item in variants.EnumerateArray())
                        {
                            if (item.ValueKind != JsonValueKind.String) continue;
                            var variant = item.GetString()?.Trim();
                            if (string.Equals(variant, "WIFI", StringComparison.OrdinalIgnoreCase)) return FirmwareUploadWorkflow.Wifi;
                            if (string.Equals(variant, "ETH", StringComparison.OrdinalIgnoreCase)) ethernet = true;
                        }
                    }
                    return ethernet ? FirmwareUploadWorkflow.Ethernet : FirmwareUploadWorkflow.Unknown;
                }
            }
            catch (JsonException)
            {
                return FirmwareUploadWorkflow.Unknown;
            }
            catch (InvalidOperationException)
            {
                return FirmwareUploadWorkflow.Unknown;
            }
        }

        /// <summary>
        /// A value counts only when it is a JSON number that fits in Int32 and is above zero; 0,
        /// 1.5 and the string "3" all fail.
        /// </summary>
        private static bool HasEntries(JsonElement contents, string name)
        {
            JsonElement value;
            int count;
            return contents.TryGetProperty(name, out value) && value.ValueKind == JsonValueKind.Number
                && value.TryGetInt32(out count) && count > 0;
        }

        /// <summary>
        /// A known Ethernet device always blocks the Wi-Fi options. Otherwise Wifi metadata enables
        /// them even with no knowledge of the device, Ethernet metadata disables them even for a
        /// known Wi-Fi device, and Unknown falls back to knownWifiDevice.
        /// </summary>
        internal static bool CanUseWifiOptions(string metadata, bool knownEthernetDevice, bool knownWifiDevice)
        {
            var workflow = GetWorkflow(metadata);
            return !knownEthernetDevice && (workflow == FirmwareUploadWorkflow.Wifi
                || (workflow == FirmwareUploadWorkflow.Unknown && knownWifiDevice));
        }

        /// <summary>
        /// Both components must be explicitly false; a null flag leaves the result not counted as
        /// "nothing uploaded".
        /// </summary>
        internal static bool NothingUploaded(UploadResponse response)
        {
            return response?.Code == UploadResponseCode.Ok
                && IsWifiResult(response)
                && response.XpicoUpdated == false
                && response.MspUpdated == false;
        }

        internal static string GetSuccessMessage(UploadResponse response)
        {
            if (NothingUploaded(response))
                return NothingUploadedMessage;

            if (!IsWifiResult(response))
                return "Firmware update completed successfully!";

            // Example: XpicoUpdated true and MspUpdated false with MspBefore "1.4" gives "Firmware
            // update completed: xPico updated, MSP skipped (was 1.4)."
            return "Firmware update completed: xPico " + GetComponentStatus(response.XpicoUpdated, response.XpicoBefore)
                + ", MSP " + GetComponentStatus(response.MspUpdated, response.MspBefore) + ".";
        }

        internal static string GetComponentStatus(bool? updated, string previousVersion)
        {
            var status = updated == true ? "updated" : (updated == false ? "skipped" : "unknown");
            return string.IsNullOrWhiteSpace(previousVersion)
                ? status
                : status + " (was " + previousVersion + ")";
        }

        /// <summary>
        /// The response must not be null. The guard ignores LastCompletedStep and the hex fields,
        /// so a response that sets only those yields null.
        /// </summary>
        internal static string GetMspFailureDetail(UploadResponse response)
        {
            if (!response.FailedStep.HasValue && !response.FailedLine.HasValue
                && string.IsNullOrWhiteSpace(response.FailedAddress) && string.IsNullOrWhiteSpace(response.FailedReason)
                && !response.FailedAttempts.HasValue)
                return null;

            var details = new List<string>();
            if (response.FailedStep.HasValue) details.Add(string.Format("step={0}", response.FailedStep));
            if (response.LastCompletedStep.HasValue) details.Add(string.Format("last_completed_step={0}", response.LastCompletedStep));
            if (response.FailedLine.HasValue) details.Add(string.Format("line={0}", response.FailedLine));
            if (!string.IsNullOrWhiteSpace(response.FailedAddress)) details.Add("address=" + response.FailedAddress);
            if (!string.IsNullOrWhiteSpace(response.FailedReason)) details.Add("reason=" + response.FailedReason);
            if (response.FailedAttempts.HasValue) details.Add(string.Format("attempts={0}", response.FailedAttempts));

            var hexDetails = new List<string>();
            if (response.HexDataBytes.HasValue) hexDetails.Add(string.Format("{0} data bytes", response.HexDataBytes));
            if (!string.IsNullOrWhiteSpace(response.HexAddressMin) || !string.IsNullOrWhiteSpace(response.HexAddressMax))
                hexDetails.Add((response.HexAddressMin ?? "?") + "-" + (response.HexAddressMax ?? "?"));
            // With no HexName but known data bytes this gives e.g. "hex=unknown (512 data bytes)";
            // a missing address bound prints as "?".
            if (!string.IsNullOrWhiteSpace(response.HexName) || hexDetails.Count > 0)
            {
                var hex = response.HexName ?? "unknown";
                if (hexDetails.Count > 0)
                    hex += " (" + string.Join(", ", hexDetails) + ")";
                details.Add("hex=" + hex);
            }
            return "MSP failure detail: " + string.Join(", ", details.ToArray());
        }

        internal static string GetFlashErrorMessage(UploadResponse response)
        {
            // The response must not be null. Codes match exactly and case-sensitively; an
            // unrecognised code falls back to ErrorMessage, or to null when that is blank.
            switch (response.ErrorCode)
            {
                case "global_timeout":
                    return "MSP flashing exceeded its time limit. Check the device and network connection.";
                case "reconnect_limit":
                    return "The TCP reconnect limit was exceeded. Check network stability before retrying.";
                case "connection_lost":
                    return "The connection was lost during MSP flashing. Check the network connection.";
                case "wrong_processor":
                    return "The firmware does not match the device processor.";
                case "user_aborted":
                    return "Firmware upload was cancelled.";
                case "flash_failed":
                    return "MSP flashing failed after all attempts. Check the firmware and device.";
                case "empty_hex":
                    return "The MSP firmware file is empty or invalid.";
                default:
                    return string.IsNullOrWhiteSpace(response.ErrorMessage)
                        ? null : response.ErrorMessage;
            }
        }
    }
}
