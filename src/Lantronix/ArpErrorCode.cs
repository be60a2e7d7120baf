/*
 * Why an ARP table change in ArpHelper failed, carried by ArpResult.
 */
namespace SolteRia.Lantronix
{
    public enum ArpErrorCode
    {
        None,
        Failed,
        AccessDenied,
        UserCancelled
    }
}
