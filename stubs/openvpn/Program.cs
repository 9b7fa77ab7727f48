// Stand-in for the openvpn program that the Windows installer puts in OpenVPN\bin: this host has
// no VPN server and no Windows tunnel driver, so it reads the config, asks for the user name and
// password, resolves the remote host and then stays up as a running tunnel would.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace openvpn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int config = Array.IndexOf(args, "--config");
            if (config < 0 || config + 1 >= args.Length)
            {
                Console.WriteLine("Options error: --config <file> is required");
                return 1;
            }

            string[][] options = File.ReadAllLines(args[config + 1])
                .Select(l => l.Trim())
                .Where(l => l.Length > 0 && !l.StartsWith("#"))
                .Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                .ToArray();
            string[] remote = options.FirstOrDefault(o => o[0] == "remote");
            string[] verb = options.FirstOrDefault(o => o[0] == "verb");
            if (remote == null || remote.Length < 2)
            {
                Console.WriteLine("Options error: no remote host is given");
                return 1;
            }
            string port = remote.Length > 2 ? remote[2] : "1194";
            string proto = remote.Length > 3 ? remote[3] : "udp";

            Console.WriteLine("OpenVPN stand-in starting");
            Console.WriteLine("Reading configuration from " + args[config + 1]);
            if (verb != null && verb.Length > 1 && int.Parse(verb[1]) >= 1)
            {
                foreach (string[] option in options)
                    Console.WriteLine("  option: " + string.Join(" ", option));
            }

            if (options.Any(o => o[0] == "auth-user-pass"))
            {
                Console.WriteLine("Enter Auth Username:");
                string user = Console.ReadLine();
                Console.WriteLine("Enter Auth Password:");
                Console.ReadLine();
                if (string.IsNullOrEmpty(user))
                {
                    Console.WriteLine("AUTH: Received control message: AUTH_FAILED");
                    Console.WriteLine("SIGTERM[soft,auth-failure] received, process exiting");
                    return 1;
                }
            }

            IPAddress[] addresses;
            try
            {
                addresses = Dns.GetHostAddresses(remote[1]);
            }
            catch (SocketException ex)
            {
                Console.WriteLine("RESOLVE: Cannot resolve host address: " + remote[1] + ":" + port + " (" + ex.Message + ")");
                Console.WriteLine("Exiting due to fatal error");
                return 1;
            }
            Console.WriteLine("Remote " + remote[1] + " resolved to " + addresses[0] + ", port " + port + ", protocol " + proto);
            Console.WriteLine("Initialization Sequence Completed");

            // Stays up until it is ended, or until the program that started it has gone.
            while (Console.ReadLine() != null)
            {
            }
            return 0;
        }
    }
}
