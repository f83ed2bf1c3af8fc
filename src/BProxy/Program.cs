using System.Threading;

namespace BProxy
{
    internal class Program
    {
        // Optional argument: the account number (1 or 2) whose token is asked of the token server
        private static void Main(string[] args)
        {
            var client = new Client();
            if (args.Length > 0)
            {
                client.AccountNumber = long.Parse(args[0]);
            }
            client.StartWebServer();
            while (client.isShutdown == false)
            {
                Thread.Sleep(1000);
            }
            client.StopWebServer();
        }
    }
}
