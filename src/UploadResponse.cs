/*
 * The options, results and log levels that LxcUploader exchanges with the LordeNia uploader.
 * Result properties carry the uploader's JSON fields in snake_case; a field the uploader left
 * out stays null.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace SolteRia
{
    /// <summary>
    /// Result codes; each value is the uploader's process exit code.
    /// </summary>
    public enum FwUploadResult
    {
        /// <summary>
        /// Ok is 0, so a default FwUploadResult reads as success.
        /// </summary>
        Ok = 0,
        ParsingError = 1,
        UploadError = 2,
        HttpUnavailable = 3,
        InvalidParameters = 4,
        NoEntriesForVariant = 5,
        FirmwareCompatibilityError = 6,
        PnMismatchHard = 7,
        DeviceTypeMismatch = 8,
        DeviceNotResponding = 9,
        PnCheckFailedUnknown = 10,
        /// <summary>
        /// The numbering skips 11. An exit code of 11 cast to this enum is a value with no name,
        /// and ToString prints it as "11".
        /// </summary>
        TftpUnavailable = 12
    }

    public static class UploadResponseCode
    {
        /// <summary>
        /// This is FwUploadResult.Ok under a second name, and it is usable wherever a constant is
        /// required, such as a switch case.
        /// </summary>
        public const FwUploadResult Ok = FwUploadResult.Ok;
    }

    public enum FwLogLevel
    {
        /// <summary>
        /// Debug is 0, the value a field of this type holds until something sets it.
        /// </summary>
        Debug,
        Info,
        Warning,
        Error,
        Success
    }

    public enum FirmwareUploadWorkflow
    {
        /// <summary>
        /// Unknown is 0 and so the default when no workflow has been set.
        /// </summary>
        Unknown,
        Ethernet,
        Wifi
    }

    public sealed class UploadOptions
    {
        /// <summary>
        /// All three options are false on a new UploadOptions.
        /// </summary>
        public bool ForceXpico { get; set; }
        public bool ForceMsp { get; set; }
        public bool SkipPnCheckWhenUnknown { get; set; }
    }

    public sealed class UploadResponse
    {
        /// <summary>
        /// Code is not nullable, so it cannot show absence: it reads as Ok until set. ResultCode
        /// and ExitCode can stay null.
        /// </summary>
        public FwUploadResult Code { get; set; }
        public string Message { get; set; }
        public int? ResultCode { get; set; }
        public int? ExitCode { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public bool? SupportsTelnetReset { get; set; }
        public bool? TftpAvailable { get; set; }
        public bool? TelnetAvailable { get; set; }
        public bool? PnUnknown { get; set; }
        public bool? Aborted { get; set; }
        public int? TcpReconnects { get; set; }
        public List<string> ExpectedProducts { get; set; }
        /// <summary>
        /// The identity stays an undecoded JSON element, so its members are read through
        /// JsonElement's methods.
        /// </summary>
        public JsonElement? DeviceIdentity { get; set; }
        public string FinalCheckState { get; set; }
        public string FinalCheckDetail { get; set; }
        public string MspRecoveryState { get; set; }
        public int? LinesSent { get; set; }
        public int? TotalLines { get; set; }
        public int? ProductNumber { get; set; }
        public bool? XpicoUpdated { get; set; }
        public bool? MspUpdated { get; set; }
        public string XpicoBefore { get; set; }
        public string MspBefore { get; set; }
        public bool? RecoveryAttempted { get; set; }
        public bool? RecoverySucceeded { get; set; }
        public string DeviceType { get; set; }
        public bool? FirmwareVersionChanged { get; set; }
        /// <summary>
        /// FailedStep and LastCompletedStep are separate nullable values, so either can be present
        /// without the other.
        /// </summary>
        public int? FailedStep { get; set; }
        public int? LastCompletedStep { get; set; }
        public int? FailedLine { get; set; }
        public int? FailedAttempts { get; set; }
        public string FailedAddress { get; set; }
        public string FailedReason { get; set; }
        public string HexName { get; set; }
        public int? HexDataBytes { get; set; }
        public string HexAddressMin { get; set; }
        public string HexAddressMax { get; set; }
    }

    public sealed class ProbeResult
    {
        /// <summary>
        /// Alive is not nullable, so a probe whose Alive was never set reads as not alive. The
        /// availability flags below are nullable and can stay unknown.
        /// </summary>
        public bool Alive { get; set; }
        public bool? TftpAvailable { get; set; }
        public bool? TelnetAvailable { get; set; }
        public bool? HttpAvailable { get; set; }
        public bool? SupportsTelnetReset { get; set; }
        public string TftpState { get; set; }
        public string TelnetState { get; set; }
        public string HttpState { get; set; }
        public string TftpDetail { get; set; }
        public string FirmwareType { get; set; }
        public JsonElement? DeviceIdentity { get; set; }
        public string Message { get; set; }
    }
}
