using System;
using System.Diagnostics;
using System.IO;
using Utils;
using Xunit;

namespace Tests
{
    public class LanConfServiceTests
    {
        [Fact]
        public void LanMachineConfiguresAdaptersThroughTheStandIn()
        {
            int port = SwtpmFixture.FreePortPair();
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LanConfService.exe");
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + port)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process service = Process.Start(psi))
            {
                try
                {
                    // If stdout ends before any line, the stderr text becomes the compared value,
                    // so a failed start shows its error in the assertion message.
                    Assert.Equal("ready", service.StandardOutput.ReadLine() ?? service.StandardError.ReadToEnd());
                    LANMachine lan = new LANMachine("127.0.0.1", port.ToString());
                    const string mac = "00-11-22-33-44-55";

                    Assert.True(lan.SetStaticAddress(mac, "10.1.2.3", "255.255.255.0"));
                    Client c = lan.GetIPConfigByMAC(mac);
                    Assert.Equal(new[] { mac, "10.1.2.3", "255.255.255.0" }, new[] { c.MACAddress, c.IPAddress, c.SubnetMask });
                    Assert.Equal(LANRemotingConf.IP_MODE_STATIC, lan.GetIPMode("10.1.2.3"));
                    Assert.True(lan.GetDriverMode(mac));

                    Assert.True(lan.SetDHCP(mac));
                    Assert.Equal(LANRemotingConf.IP_MODE_DHCP, lan.GetIPMode("10.1.2.3"));
                    Assert.True(lan.DhcpRelease());
                    // DhcpRelease sets every DHCP adapter's address to 0.0.0.0. DhcpRenew restores
                    // the lease SetDHCP recorded, here 10.1.2.3.
                    Assert.Equal("0.0.0.0", lan.GetIPConfigByMAC(mac).IPAddress);
                    Assert.True(lan.DhcpRenew());
                    Assert.Equal("10.1.2.3", lan.GetIPConfigByMAC(mac).IPAddress);

                    const string unknown = "66-77-88-99-AA-BB";
                    Assert.Null(lan.GetIPConfigByMAC(unknown));
                    // Only SetStaticAddress adds adapters, so SetDHCP on a MAC never set up
                    // returns false.
                    Assert.False(lan.SetDHCP(unknown));
                    Assert.False(lan.GetDriverMode(unknown));
                    Assert.Equal(LANRemotingConf.IP_MODE_UNKNOWN, lan.GetIPMode("10.9.9.9"));
                }
                finally
                {
                    // Checking HasExited first skips Kill when the service has already ended.
                    if (!service.HasExited) service.Kill();
                }
            }
        }
    }
}
