/*
 * One saved neighbor (ARP) entry that blocks a Set-IP to the requested IP, together with the
 * device's current IP. TargetArpRepairService carries it to the elevated helper as JSON.
 */
namespace SolteRia
{
    internal sealed class TargetArpRepairRequest
    {
        /// <summary>
        /// The device's current IP address, where it must still answer.
        /// </summary>
        public string SourceIp { get; set; }

        /// <summary>
        /// The entry to remove, for the requested IP address.
        /// </summary>
        public ArpRepairRequest Mapping { get; set; }
    }
}
