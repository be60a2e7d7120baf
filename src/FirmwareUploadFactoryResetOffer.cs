/*
 * Offers a factory reset after an upload only when the response reports success with Telnet reset
 * both supported and available, and neither the caller, the response's device type nor the
 * firmware metadata marks the device as Wi-Fi. The dialog and the reset itself run through
 * delegates supplied by the caller, and GetDefaultButton decides which button starts out selected.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SolteRia
{
    public static class FirmwareUploadFactoryResetOffer
    {
        public const string Title = "Restore Factory Defaults";
        public const string Message = "Firmware upload completed successfully.\r\n\r\nDo you want to restore the device to factory defaults now?";

        /// <summary>
        /// Button1 is preselected only when the upload succeeded and FirmwareVersionChanged is
        /// explicitly true; a null response, a false flag or a null flag all select Button2.
        /// </summary>
        public static MessageBoxDefaultButton GetDefaultButton(UploadResponse uploadResponse)
        {
            return uploadResponse != null
                && uploadResponse.Code == UploadResponseCode.Ok
                && uploadResponse.FirmwareVersionChanged == true
                ? MessageBoxDefaultButton.Button1
                : MessageBoxDefaultButton.Button2;
        }

        public static async Task ShowAsync(
            UploadResponse uploadResponse,
            Func<MessageBoxDefaultButton, DialogResult> showConfirmation,
            Func<Task> resetWorkflow,
            string firmwareMetadata = null,
            bool knownWifiDevice = false)
        {
            // Every failed condition returns quietly before the delegate null checks, so an offer
            // that is skipped never throws for null delegates.
            if (uploadResponse == null
                || uploadResponse.Code != UploadResponseCode.Ok
                || uploadResponse.SupportsTelnetReset != true
                || uploadResponse.TelnetAvailable != true
                || knownWifiDevice
                || FirmwareUploadPolicy.IsWifiResult(uploadResponse)
                || FirmwareUploadPolicy.GetWorkflow(firmwareMetadata) == FirmwareUploadWorkflow.Wifi)
                return;

            if (showConfirmation == null)
                throw new ArgumentNullException(nameof(showConfirmation));
            if (resetWorkflow == null)
                throw new ArgumentNullException(nameof(resetWorkflow));

            // Only a Yes answer starts the reset; any other dialog result ends the call without
            // doing anything.
            if (showConfirmation(GetDefaultButton(uploadResponse)) == DialogResult.Yes)
                await resetWorkflow();
        }
    }
}
