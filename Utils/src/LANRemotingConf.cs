using System;

namespace Utils
{
    /// <summary>
    /// The remote network-configuration service LANMachine reaches through .NET Remoting
    /// (published as "LANRemotingConf"). Adapters are addressed by MAC.
    /// </summary>
    public abstract class LANRemotingConf : MarshalByRefObject
    {
        /// <summary>GetIPMode results.</summary>
        public const uint IP_MODE_UNKNOWN = 0;
        public const uint IP_MODE_STATIC = 1;
        public const uint IP_MODE_DHCP = 2;

        public abstract string GetDNSDomain(string MACAddress);
        public abstract string GetDNSHostName();
        public abstract bool GetDriverMode(string MACAddress);
        public abstract uint GetIPMode(string IPAddress);
        public abstract Client GetIPConfigByMAC(string MACAddress);
        public abstract bool SetStaticAddress(string MACAddress, string IPAddress, string SubnetMask);
        public abstract bool SetDHCP(string MACAddress);
        public abstract bool DhcpRenew();
        public abstract bool DhcpRelease();
    }

    /// <summary>
    /// IP configuration of one network adapter.
    /// </summary>
    [Serializable]
    public class Client
    {
        public string MACAddress;
        public string IPAddress;
        public string SubnetMask;
    }
}
