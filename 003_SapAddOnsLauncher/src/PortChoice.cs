using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace SapAddOnsLauncher
{
    sealed class PortChoice
    {
        public int Port { get; private set; }

        // No port had been saved yet.
        public bool FirstRun { get; private set; }

        // The saved port when it was busy and another one had to be chosen.
        public int OldPort { get; private set; }
        /// <summary>
        /// A saved port that is still free is reused, so the address stays the same from run to
        /// run. The settings file is rewritten only when a new port is chosen.
        /// </summary>
        public static PortChoice Choose(LaunchPaths paths)
        {
            var c = new PortChoice();
            int saved = ReadSaved(paths.SettingsPath);
            if (saved > 0 && Free(saved)) { c.Port = saved; return c; }
            if (saved > 0) c.OldPort = saved; else c.FirstRun = true;

            // The first free port from 5361 to 5399.
            c.Port = Enumerable.Range(5361, 39).FirstOrDefault(Free);

            if (c.Port == 0)
            {
                // Every port from 5361 to 5399 is taken: let the system pick one.
                var any = new TcpListener(IPAddress.Loopback, 0);
                any.Start();
                c.Port = ((IPEndPoint)any.LocalEndpoint).Port;
                any.Stop();
            }

            // Other lines in the file are kept; any old port line is replaced by the new one.
            string[] lines = File.Exists(paths.SettingsPath) ? File.ReadAllLines(paths.SettingsPath) : new string[0];
            File.WriteAllLines(paths.SettingsPath,
                lines.Where(l => !l.StartsWith("port=", StringComparison.OrdinalIgnoreCase))
                     .Concat(new[] { "port=" + c.Port }));
            return c;
        }

        // The port from the first "port=" line, or 0 when there is no valid one.
        static int ReadSaved(string path)
        {
            if (!File.Exists(path)) return 0;
            string line = File.ReadAllLines(path)
                              .FirstOrDefault(l => l.StartsWith("port=", StringComparison.OrdinalIgnoreCase));
            int port;
            // Substring(5) skips "port=". For example "PORT= 5400" gives 5400. Values outside 1 to
            // 65535 count as none saved.
            return line != null && int.TryParse(line.Substring(5).Trim(), out port)
                && port > 0 && port < 65536 ? port : 0;
        }

        // Free when it can be bound on both loopback addresses; a machine
        // without IPv6 only needs the IPv4 one.
        static bool Free(int port)
        {
            foreach (IPAddress ip in new[] { IPAddress.Loopback, IPAddress.IPv6Loopback })
            {
                // The listener only tests the bind and is released at once.
                try { var l = new TcpListener(ip, port); l.Start(); l.Stop(); }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.AddressFamilyNotSupported) { }
                catch (SocketException) { return false; }
            }
            return true;
        }
    }
}
