/*
 * Gives local code a serializable handle to a LANRemotingConf service on another machine, reached
 * through .NET Remoting over TCP. The constructor builds a proxy once, and each public method
 * passes its arguments to that proxy and returns the answer unchanged, so every network setting is
 * read or changed on the remote side.
 */
using System;

namespace Utils
{
    // This class wraps the remote LANRemotingConf object. It's used to communicate with the remote service.
    [Serializable]
    [ThreadManager.ThreadSafeAttribute(ThreadManager.AllowedUsage.InstanceSafe)]
    public class LANMachine
    {
        private string _controlIP;
        private LANRemotingConf _localService;

        public LANMachine(string controlIP, string port)
        {
            _controlIP = controlIP;
            _localService = (LANRemotingConf)Activator.GetObject(typeof(LANRemotingConf), "tcp://" + controlIP + ":" + port + "/LANRemotingConf");
        }
        public string GetDNSDomain(string MACAddress)
        {
            return _localService.GetDNSDomain(MACAddress);
        }
        public string GetDNSHostName()
        {
            return _localService.GetDNSHostName();
        }
        public bool GetDriverMode(string MACAddress)
        {
            return _localService.GetDriverMode(MACAddress);
        }
        public uint GetIPMode(string IPAddress)
        {
            return _localService.GetIPMode(IPAddress);
        }
        public Client GetIPConfigByMAC(string MACAddress)
        {
            return _localService.GetIPConfigByMAC(MACAddress);
        }

        public bool SetStaticAddress(string MACAddress, string IPAddress, string SubnetMask)
        {
            return _localService.SetStaticAddress(MACAddress, IPAddress, SubnetMask);
        }
        public bool SetDHCP(string MACAddress)
        {
            return _localService.SetDHCP(MACAddress);
        }
        public bool DhcpRenew()
        {
            return _localService.DhcpRenew();
        }
        public bool DhcpRelease()
        {
            return _localService.DhcpRelease();
        }
        public string ControlIP
        {
            get
            {
                return _controlIP;
            }
            // Setting this changes only the stored string, and _localService keeps using the
            // endpoint built in the constructor.
            set
            {
                _controlIP = value;
            }
        }
    }
}
