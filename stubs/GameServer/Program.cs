// Plain stand-in of the game's server: runs it on its own, on a loopback port (first argument, or a free one).
using System;
using System.Threading;

namespace GameServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using (var server = new Server().Start(args.Length > 0 ? int.Parse(args[0]) : 0))
            {
                Console.WriteLine("Game server stand-in at http://" + server.Address + "/gateway.php");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
