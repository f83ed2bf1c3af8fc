// Stand-in for the two outside servers BProxy needs, on this machine only:
// the token server (http://127.0.0.1:8888/tokencommand/) and cTrader's Open API server (127.0.0.1:5035).
using System;
using System.Threading;

namespace CTraderServer
{
    public static class Program
    {
        public static void Main()
        {
            Start();
            Console.WriteLine("Token server on http://127.0.0.1:8888/tokencommand/, Open API on 127.0.0.1:5035");
            Thread.Sleep(Timeout.Infinite);
        }

        // Starts both servers; the tests start them in process
        public static void Start()
        {
            var tokenServer = new TokenServer();
            tokenServer.Start();
            new OpenApiServer(tokenServer).Start();
        }
    }
}
