// Stand-in for the Brisaro card terminal (a device): the console program that runs it.
using System;
using System.Threading;

namespace BrisaroTerminal
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var udpPort = 5757;
            var printHost = "127.0.0.1";
            var printPort = 7711;
            for (var i = 0; i < args.Length; i += 2)
            {
                var value = i + 1 < args.Length ? args[i + 1] : null;
                switch (value == null ? null : args[i])
                {
                    case "--udp-port":
                        udpPort = int.Parse(value);
                        break;
                    case "--print-host":
                        printHost = value;
                        break;
                    case "--print-port":
                        printPort = int.Parse(value);
                        break;
                    default:
                        Console.Error.WriteLine("usage: BrisaroTerminal [--udp-port 5757] [--print-host 127.0.0.1] [--print-port 7711]");
                        return 2;
                }
            }

            using (new Terminal(udpPort, printHost, printPort, Console.Out))
            {
                Console.WriteLine($"Brisaro terminal stand-in on UDP 127.0.0.1:{udpPort}, slips to {printHost}:{printPort}. Ctrl+C or end of input stops it.");
                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stop.Set();
                };
                new Thread(() =>
                {
                    while (Console.In.ReadLine() != null)
                    {
                    }
                    stop.Set();
                }) { IsBackground = true }.Start();
                stop.Wait();
            }
            return 0;
        }
    }
}
