using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Shared
{
    /// <summary>What the service tests need around the service: free loopback ports and a settings profile.</summary>
    public static class TestEnvironment
    {
        public static int FreePort(bool udp = false)
        {
            using var socket = udp ? new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) : new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)socket.LocalEndPoint).Port;
        }

        /// <summary>
        /// Writes $HOME/.dradeza/configuration/{application}/ENVIRONMENT/{profile}.Profile.xml with only the
        /// given settings; the configuration library adds the others with their defaults. It needs the
        /// metadata line (a wrong hash is accepted). Gives the file's path.
        /// </summary>
        public static string WriteProfile(string home, string application, string profile, IDictionary<string, string> settings)
        {
            var path = Path.Combine(home, ".dradeza/configuration", application, "ENVIRONMENT", profile + ".Profile.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var items = string.Concat(settings.Select(s => $"<settingItem><comment>test</comment><name>{s.Key}</name><value>{s.Value}</value></settingItem>"));
            File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n"
                + $"<!--Parser Metadata:0;2000-01-01T00:00:00.0000000+00:00;{Guid.Empty};-->\n"
                + "<configurationProfile xmlns:i=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"http://schemas.example/Configuration/ConfigurationProfile.xsd\">"
                + $"<applicationName>{application}</applicationName><description i:nil=\"true\" /><schemaName>ENVIRONMENT</schemaName>"
                + $"<settingItems>{items}</settingItems><version>1.1</version></configurationProfile>");
            return path;
        }
    }
}
