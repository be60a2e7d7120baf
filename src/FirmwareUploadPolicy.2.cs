using System;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SolteRia {
/// <summary>Firmware update rules that keep interface-specific outcomes isolated.</summary>
internal static class FirmwareUploadPolicy {

  internal const string NothingUploadedMessage =
    "Firmware is already up to date — nothing was uploaded.";

  internal static bool IsWifiDevice(string deviceInfo) =>
    !string.IsNullOrWhiteSpace(deviceInfo) && (
      deviceInfo.IndexOf("wifi", StringComparison.OrdinalIgnoreCase) >= 0 ||
      Regex.IsMatch(deviceInfo, @"\bwi[\s-]?fi\b", RegexOptions.IgnoreCase));

  internal static bool IsWifiResult(UploadResponse response) =>
    string.Equals(response?.DeviceType?.Trim(),
      "papago-wifi", StringComparison.OrdinalIgnoreCase);

  internal static FirmwareUploadWorkflow GetWorkflow(string metadata) {
    if (string.IsNullOrWhiteSpace(metadata)) {
      return FirmwareUploadWorkflow.Unknown;
    }

    try {
      using (var document = JsonDocument.Parse(metadata)) {
        var root = document.RootElement;
        if (root.TryGetProperty("format", out var format) &&
            format.ValueKind == JsonValueKind.String &&
            string.Equals(format.GetString()?.Trim(), "lxc",
              StringComparison.OrdinalIgnoreCase)) {
          return FirmwareUploadWorkflow.Ethernet;
        }

        var hasMspArtifact = false;
        if (root.TryGetProperty("contents", out var contents) &&
            contents.ValueKind == JsonValueKind.Object) {
          if (HasEntries(contents, "xpico")) {
            return FirmwareUploadWorkflow.Wifi;
          }
          hasMspArtifact = HasEntries(contents, "web_cobs") ||
            (contents.TryGetProperty("roms", out var roms) &&
             roms.ValueKind == JsonValueKind.Array &&
             roms.GetArrayLength() > 0) ||
            (contents.TryGetProperty("pipe_fw", out var pipeFirmware) &&
             pipeFirmware.ValueKind == JsonValueKind.True);
        }

        if (root.TryGetProperty("variants", out var variants) &&
            variants.ValueKind == JsonValueKind.Array) {
          foreach (var variant in variants.EnumerateArray()) {
            if (variant.ValueKind != JsonValueKind.String) {
              continue;
            }
            var name = variant.GetString()?.Trim();
            if (string.Equals(name, "WIFI",
                StringComparison.OrdinalIgnoreCase)) {
              return FirmwareUploadWorkflow.Wifi;
            }
            hasMspArtifact |= string.Equals(name, "ETH",
              StringComparison.OrdinalIgnoreCase);
          }
        }

        return hasMspArtifact
          ? FirmwareUploadWorkflow.Ethernet
          : FirmwareUploadWorkflow.Unknown;
      }
    } catch (JsonException) {
      return FirmwareUploadWorkflow.Unknown;
    } catch (InvalidOperationException) {
      return FirmwareUploadWorkflow.Unknown;
    }
  }

  private static bool HasEntries(JsonElement contents, string name) =>
    contents.TryGetProperty(name, out var entries) &&
    entries.ValueKind == JsonValueKind.Number &&
    entries.TryGetInt32(out var count) &&
    count > 0;

  internal static bool CanUseWifiOptions(
    string metadata,
    bool knownEthernetDevice,
    bool knownWifiDevice) {
    var workflow = GetWorkflow(metadata);
    return !knownEthernetDevice &&
      (workflow == FirmwareUploadWorkflow.Wifi ||
        (workflow == FirmwareUploadWorkflow.Unknown && knownWifiDevice));
  }

  internal static bool NothingUploaded(UploadResponse response) =>
    response != null &&
    response.Code == UploadResponseCode.Success &&
    IsWifiResult(response) &&
    response.XpicoUpdated == false &&
    response.MspUpdated == false;

  internal static string GetSuccessMessage(UploadResponse response) {
    if (NothingUploaded(response)) {
      return NothingUploadedMessage;
    }
    if (!IsWifiResult(response)) {
      return "Firmware update completed successfully!";
    }
    return "Firmware update completed: xPico " +
      GetComponentStatus(response.XpicoUpdated, response.XpicoBefore) +
      ", MSP " + GetComponentStatus(response.MspUpdated, response.MspBefore) + ".";
  }

  internal static string GetComponentStatus(
    bool? updated,
    string previousVersion) {
    var status = updated == true ? "updated" :
      updated == false ? "skipped" : "unknown";
    return string.IsNullOrWhiteSpace(previousVersion)
      ? status
      : status + " (was " + previousVersion + ")";
  }

  internal static string GetFlashErrorMessage(UploadResponse response) {
    switch (response.ErrorCode) {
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
          ? null
          : response.ErrorMessage;
    }
  }
}
}
