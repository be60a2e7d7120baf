using System;
using System.Net;

namespace SolteRia
{
    /// <summary>Subnet mask nebo CIDR prefix.</summary>
    public static class IPv4NetworkValidator
    {
        public const int MinimumSupportedPrefixLength = 0;
        public const int MaximumSupportedPrefixLength = 30;

        /// <summary>
        /// Prefixy /31 a /32 jsou záměrně odmítnuty, protože podporovaný scanner pokrývá
        /// pouze adresní rozsah network+1 až broadcast-1.
        /// </summary>
        public static bool TryParseSubnetMask(string value, out IPAddress mask, out int prefixLength)
        {
            mask = null;
            // mask is null on every false return, but prefixLength can keep the rejected value,
            // e.g. 31 after "/31".
            prefixLength = 0;
            if (string.IsNullOrWhiteSpace(value))
                return false;

            string text = value.Trim();
            if (text.StartsWith("/", StringComparison.Ordinal))
            {
                if (!int.TryParse(text.Substring(1), out prefixLength)
                    || prefixLength < MinimumSupportedPrefixLength
                    || prefixLength > MaximumSupportedPrefixLength)
                    return false;
                mask = CreateSubnetMask(prefixLength);
                return true;
            }

            IPAddress parsed;
            if (!IPAddress.TryParse(text, out parsed)
                || parsed.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork
                || !TryGetPrefixLength(parsed, out prefixLength)
                || prefixLength > MaximumSupportedPrefixLength)
                return false;

            mask = parsed;
            return true;
        }

        public static bool IsIPv4(IPAddress address)
        {
            return address != null
                && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;
        }

        private static IPAddress CreateSubnetMask(int prefixLength)
        {
            byte[] bytes = new byte[4];
            int remainingBits = prefixLength;
            for (int i = 0; i < bytes.Length; i++)
            {
                int bitsInThisOctet = Math.Min(remainingBits, 8);
                bytes[i] = bitsInThisOctet == 0 ? (byte)0 : (byte)(0xFF << (8 - bitsInThisOctet));
                remainingBits -= bitsInThisOctet;
            }

            return new IPAddress(bytes);
        }

        private static bool TryGetPrefixLength(IPAddress mask, out int prefixLength)
        {
            prefixLength = 0;
            bool zeroSeen = false;
            foreach (byte octet in mask.GetAddressBytes())
            {
                for (int i = 7; i >= 0; i--)
                {
                    bool bit = (octet & (1 << i)) != 0;
                    if (bit)
                    {
                        if (zeroSeen)
                            return false;
                        prefixLength++;
                    }
                    else
                    {
                        zeroSeen = true;
                    }
                }
            }

            return true;
        }
    }
}
