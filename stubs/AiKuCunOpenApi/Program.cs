// Stand-in for the AiKuCun open platform, for tests and tries on this machine.
using System;
using System.Linq;
using System.Threading;

namespace AiKuCunOpenApi
{
    public class Program
    {
        /// <summary>
        /// serve PREFIX APPID=SECRET …: answers until stopped. encrypt SECRET TEXT …: one
        /// ciphertext a line.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length >= 2 && args[0] == "serve")
            {
                new OpenApiServer(args[1], args.Skip(2).Select(a => a.Split('=', 2)).ToDictionary(p => p[0], p => p[1])).Start();
                Console.WriteLine("Listening on " + args[1]);
                Thread.Sleep(Timeout.Infinite);
            }
            if (args.Length >= 2 && args[0] == "encrypt")
            {
                foreach (string text in args.Skip(2))
                {
                    Console.WriteLine(OpenApiServer.Encrypt(args[1], text));
                }
                return 0;
            }
            Console.Error.WriteLine("usage: serve PREFIX APPID=SECRET … | encrypt SECRET TEXT …");
            return 2;
        }
    }
}
