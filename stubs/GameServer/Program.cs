// Plain stand-in of the game's server: answers gateway.php on a loopback port.
namespace GameServer
{
    public static class Program
    {
        public static void Main(string[] args) { }
    }
}
