/*
 * SKELETON: the network category of an interface.
 */
using System.Net.NetworkInformation;

namespace SolteRia
{
    public enum NetworkCategory
    {
        Unknown,
        Public,
        Private,
        DomainAuthenticated
    }

    internal static class NetworkCategoryHelper
    {
        public static NetworkCategory GetCategory(NetworkInterface networkInterface) { return NetworkCategory.Unknown; }
    }
}
