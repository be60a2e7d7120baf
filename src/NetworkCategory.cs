/*
 * The Windows network profile category (Public, Private, domain) of an interface, which decides
 * the firewall profile. GetCategory asks WMI's MSFT_NetConnectionProfile for the interface's IPv4
 * index and returns Unknown off Windows (e.g. under Mono), for an interface with no profile, or on
 * any failure.
 */
using System;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;

namespace SolteRia
{
    /// <summary>
    /// Names are shown as they are (InterfaceDetailsForm).
    /// </summary>
    public enum NetworkCategory
    {
        Unknown,
        Public,
        Private,
        DomainAuthenticated
    }

    internal static class NetworkCategoryHelper
    {
        /// <summary>
        /// Never throws; Unknown when the category can't be read.
        /// </summary>
        public static NetworkCategory GetCategory(NetworkInterface networkInterface)
        {
            if (networkInterface == null || Environment.OSVersion.Platform != PlatformID.Win32NT)
                return NetworkCategory.Unknown;
            try
            {
                return QueryCategory(networkInterface.GetIPProperties().GetIPv4Properties().Index);
            }
            catch (Exception)
            {
                return NetworkCategory.Unknown;
            }
        }

        /// <summary>
        /// Kept apart so System.Management is only loaded on Windows. MSFT_NetConnectionProfile's
        /// NetworkCategory is 0 Public, 1 Private, 2 DomainAuthenticated.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static NetworkCategory QueryCategory(int interfaceIndex)
        {
            using (var searcher = new ManagementObjectSearcher(@"root\StandardCimv2",
                "SELECT NetworkCategory FROM MSFT_NetConnectionProfile WHERE InterfaceIndex = " + interfaceIndex))
            using (ManagementObjectCollection profiles = searcher.Get())
            {
                foreach (ManagementBaseObject profile in profiles)
                {
                    switch (Convert.ToInt32(profile["NetworkCategory"]))
                    {
                        case 0: return NetworkCategory.Public;
                        case 1: return NetworkCategory.Private;
                        case 2: return NetworkCategory.DomainAuthenticated;
                    }
                }
            }
            return NetworkCategory.Unknown;
        }
    }
}
