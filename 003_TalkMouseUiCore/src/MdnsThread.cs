/*
 * Publishes this machine as a "_talkMouse._tcp" mDNS service so other devices can find it and
 * reach its TCP and health ports, then passes the final service profile to the tray to build a QR
 * code. ThreadProc is meant to run on its own thread; it starts a multicast service, probes for a
 * free instance name, then advertises and announces. The started ServiceDiscovery is kept in a
 * field that StopMdns and RestartMdns depend on, so RunMdns must have run before either is called.
 * GetIpAddress picks the address placed in the profile.
 */
using System;
using System.Linq;
using Makaretu.Dns;
using System.Net;
using System.Windows;

namespace TalkMouseUiCore
{
    public class MdnsThread
    {
        private string port;
        private string healthPort;
        private UiHandler uiRef;
        private ServiceDiscovery mdns;
        /// <summary>
        /// Loopback addresses that GetIpAddress skips, so that other devices are not given an
        /// address that points back to themselves.
        /// </summary>
        private static string[] BAD_IPS = new string[]
        {
            "127.0.0.1",
            "::1"
        };

        public MdnsThread(string port, string healthPort, ref UiHandler uiRef)
        {
            this.port = port;
            this.healthPort = healthPort;
            this.uiRef = uiRef;
            this.mdns = null;
        }

        public void ThreadProc()
        {
            RunMdns(port, healthPort);
        }

        private void RunMdns(string port, string healthPort)
        {
            // Assigning the field here makes IsMdnsReady true even while probing is still in
            // progress.
            mdns = InitMdns();
            ServiceProfile s = InitServiceProfile(port, healthPort);
            int attempt = 1;
            // Probe returns true while another responder already claims the name. The first
            // profile is named uuid+"0" and each retry bumps the suffix: uuid+"1", uuid+"2", and
            // so on.
            while (mdns.Probe(s))
            {
                s = InitServiceProfile(port, healthPort, attempt);
                attempt++;
            }
            mdns.Advertise(s);
            mdns.Announce(s);
            uiRef.trayRef.GenerateQrCode(s);
        }

        public void RestartMdns(string port, string healthPort)
        {
            // RunMdns starts a new multicast service, so the old one is stopped here.
            StopMdns();
            RunMdns(port, healthPort);
        }

        /// <summary>
        /// Throws if RunMdns has never run, because mdns is still null.
        /// </summary>
        public void StopMdns()
        {
            mdns.Unadvertise();
            mdns.Mdns.Dispose();
            mdns.Dispose();
        }

        public bool IsMdnsReady()
        {
            return (mdns != null);
        }

        private ServiceDiscovery InitMdns()
        {
            MulticastService mdnsService = new MulticastService();
            ServiceDiscovery sd = new ServiceDiscovery(mdnsService);
            mdnsService.Start();
            return sd;
        }

        private ServiceProfile InitServiceProfile(string tcpPort, string healthPort, int attempt = 0)
        {
            string uuid = PathHelper.GetWindowsUuid();
            string serviceName = "_talkMouse._tcp";
            // The SRV record always advertises 5174; the tcpPort argument only goes into the
            // "port" text property.
            int port = 5174;
            ServiceProfile serviceProfile = new ServiceProfile(uuid + attempt.ToString(), serviceName, (ushort)port);
            serviceProfile.AddProperty("version", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
            serviceProfile.AddProperty("uuid", uuid);
            serviceProfile.AddProperty("port", tcpPort);
            serviceProfile.AddProperty("healthPort", healthPort);
            serviceProfile.AddProperty("deviceName", Environment.MachineName);
            serviceProfile.AddProperty("ipAddress", GetIpAddress());
            serviceProfile.AddProperty("broadcastTimestamp", new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds().ToString());
            return serviceProfile;
        }

        public static string GetIpAddress()
        {
            string ip = "127.0.0.1";
            foreach (IPAddress address in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
            {
                string full_ip = address.ToString();
                if (!BAD_IPS.Contains(full_ip)) ip = full_ip;
            }
            return ip;
        }
    }
}
