using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SolteRia {
public static class FirmwareUploadFactoryResetOffer {
    public const string Title = "Restore Factory Defaults";
    public const string Message = "Firmware upload completed successfully.\r\n\r\nDo you want to restore the device to factory defaults now?";

    public static MessageBoxDefaultButton GetDefaultButton(UploadResponse uploadResponse) =>
        uploadResponse != null &&
        uploadResponse.Code == UploadResponseCode.Success &&
        uploadResponse.FirmwareVersionChanged == true
            ? MessageBoxDefaultButton.Button1
            : MessageBoxDefaultButton.Button2;

    public static async Task ShowAsync(
        UploadResponse uploadResponse,
        Func<MessageBoxDefaultButton, DialogResult> showConfirmation,
        Func<Task> resetWorkflow,
        string firmwareMetadata = null,
        bool knownWifiDevice = false) {
        if (uploadResponse == null ||
            uploadResponse.Code != UploadResponseCode.Success ||
            uploadResponse.SupportsTelnetReset != true ||
            knownWifiDevice ||
            FirmwareUploadPolicy.IsWifiResult(uploadResponse) ||
            FirmwareUploadPolicy.GetWorkflow(firmwareMetadata) == FirmwareUploadWorkflow.Wifi) {
            return;
        }
        if (showConfirmation == null) {
            throw new ArgumentNullException(nameof(showConfirmation));
        }
        if (resetWorkflow == null) {
            throw new ArgumentNullException(nameof(resetWorkflow));
        }
        if (showConfirmation(GetDefaultButton(uploadResponse)) == DialogResult.Yes) {
            await resetWorkflow();
        }
    }
}
}
