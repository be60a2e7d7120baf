/*
 * SKELETON: reads and changes this computer's neighbor (ARP) table.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

namespace SolteRia.Lantronix
{
    internal static class ArpHelper
    {
        public static bool IsRunningAsAdmin() { throw new NotImplementedException(); }
        public static int GetInterfaceIndex(IPAddress target, IPAddress localIp) { throw new NotImplementedException(); }
        public static Dictionary<string, PhysicalAddress> GetPersistentEntries(int interfaceIndex) { throw new NotImplementedException(); }
        public static bool TryGetArpEntry(IPAddress ip, int interfaceIndex, out PhysicalAddress mac, out bool isStatic) { throw new NotImplementedException(); }
        public static bool IsDirectTarget(IPAddress target, IPAddress localIp, int interfaceIndex) { throw new NotImplementedException(); }
        public static PhysicalAddress ResolveNeighbor(IPAddress target, IPAddress localIp, int interfaceIndex) { throw new NotImplementedException(); }
        public static void DeleteNeighbor(IPAddress ip, int interfaceIndex, bool persistent) { throw new NotImplementedException(); }
        public static ArpResult AddStaticArpEntry(IPAddress ip, PhysicalAddress mac, int interfaceIndex) { throw new NotImplementedException(); }
        public static ArpResult AddStaticArpEntryElevated(IPAddress ip, PhysicalAddress mac, int interfaceIndex) { throw new NotImplementedException(); }
        public static ArpResult DeleteArpEntry(IPAddress ip, int interfaceIndex) { throw new NotImplementedException(); }
        public static ArpResult DeleteArpEntryElevated(IPAddress ip, int interfaceIndex, PhysicalAddress expectedMac) { throw new NotImplementedException(); }
    }
}
