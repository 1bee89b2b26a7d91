// Stand-in for the remote network-configuration service that Utils.LANMachine reaches through
// .NET Remoting. It configures no real adapter: it keeps the adapters it was told about in
// memory, per MAC address. Start: mono LanConfService.exe PORT (listens on 127.0.0.1:PORT and
// prints "ready" once the object is published as "LANRemotingConf").
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using Utils;

namespace LanConfService
{
    /// <summary>
    /// Rules: SetStaticAddress stores address and mask for a MAC (adding the adapter if new) and
    /// makes it static; SetDHCP makes a known adapter DHCP, its address becoming its lease;
    /// DhcpRelease clears the address of DHCP adapters, DhcpRenew gives their lease back (both
    /// false when no DHCP adapter is there). GetIPMode finds the adapter by address. An unknown
    /// MAC or address gets null, false or IP_MODE_UNKNOWN.
    /// </summary>
    public class LanConfServiceImpl : LANRemotingConf
    {
        private const string NO_ADDRESS = "0.0.0.0";

        private class Adapter
        {
            public Client Config;
            public bool Dhcp;
            public string Lease;
        }

        private readonly Dictionary<string, Adapter> _adapters = new Dictionary<string, Adapter>(StringComparer.OrdinalIgnoreCase);
        private readonly string _domain = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public override string GetDNSDomain(string MACAddress)
        {
            lock (_adapters) return _adapters.ContainsKey(MACAddress) ? _domain : null;
        }

        public override string GetDNSHostName()
        {
            return Dns.GetHostName();
        }

        /// <summary>
        /// True when the adapter is known (its driver is under the service's control).
        /// </summary>
        public override bool GetDriverMode(string MACAddress)
        {
            lock (_adapters) return _adapters.ContainsKey(MACAddress);
        }

        public override uint GetIPMode(string IPAddress)
        {
            lock (_adapters)
            {
                foreach (Adapter a in _adapters.Values)
                {
                    if (a.Config.IPAddress == IPAddress) return a.Dhcp ? IP_MODE_DHCP : IP_MODE_STATIC;
                }
                return IP_MODE_UNKNOWN;
            }
        }

        public override Client GetIPConfigByMAC(string MACAddress)
        {
            Adapter a;
            lock (_adapters) return _adapters.TryGetValue(MACAddress, out a) ? a.Config : null;
        }

        public override bool SetStaticAddress(string MACAddress, string IPAddress, string SubnetMask)
        {
            IPAddress ip, mask;
            if (!System.Net.IPAddress.TryParse(IPAddress, out ip) || !System.Net.IPAddress.TryParse(SubnetMask, out mask))
            {
                return false;
            }
            lock (_adapters)
            {
                _adapters[MACAddress] = new Adapter { Config = new Client { MACAddress = MACAddress, IPAddress = IPAddress, SubnetMask = SubnetMask } };
            }
            return true;
        }

        public override bool SetDHCP(string MACAddress)
        {
            Adapter a;
            lock (_adapters)
            {
                if (!_adapters.TryGetValue(MACAddress, out a)) return false;
                a.Dhcp = true;
                a.Lease = a.Config.IPAddress;
                return true;
            }
        }

        public override bool DhcpRenew()
        {
            return ForDhcp(a => a.Config.IPAddress = a.Lease);
        }

        public override bool DhcpRelease()
        {
            return ForDhcp(a => a.Config.IPAddress = NO_ADDRESS);
        }

        private bool ForDhcp(Action<Adapter> act)
        {
            bool any = false;
            lock (_adapters)
            {
                foreach (Adapter a in _adapters.Values)
                {
                    if (a.Dhcp)
                    {
                        act(a);
                        any = true;
                    }
                }
            }
            return any;
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length != 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: LanConfService.exe PORT");
                return 1;
            }
            IDictionary props = new Hashtable();
            props["port"] = port;
            props["bindTo"] = "127.0.0.1";
            props["machineName"] = "127.0.0.1";
            ChannelServices.RegisterChannel(new TcpChannel(props, null, null), false);
            RemotingServices.Marshal(new LanConfServiceImpl(), "LANRemotingConf");
            Console.WriteLine("ready");
            Console.Out.Flush();
            // Serves until the process is ended.
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            return 0;
        }
    }
}
