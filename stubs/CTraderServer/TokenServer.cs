// Stand-in for BProxy's token server, on http://127.0.0.1:8888/tokencommand/: one current access token for each of
// accounts 1 and 2, made at start. T<n> answers account n's token, N<n> replaces it first: "accesstoken:<token>;".
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace CTraderServer
{
    public class TokenServer
    {
        private const string Path = "/tokencommand/";
        private readonly string[] _tokens = { null, NewToken(), NewToken() };
        private readonly HttpListener _listener = new HttpListener { Prefixes = { "http://127.0.0.1:8888" + Path } };

        // The account (1 or 2) whose current token this is, else 0
        public int AccountOf(string token)
        {
            lock (_tokens)
            {
                return Math.Max(0, Array.IndexOf(_tokens, token));
            }
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (true)
            {
                var context = await _listener.GetContextAsync();
                var command = context.Request.Url.AbsolutePath.Substring(Path.Length);
                var response = context.Response;
                var account = (command.Length == 2 && "TN".Contains(command[0])) ? "12".IndexOf(command[1]) + 1 : 0;
                if (account == 0)
                {
                    response.StatusCode = 404;
                }
                else
                {
                    string token;
                    lock (_tokens)
                    {
                        if (command[0] == 'N')
                        {
                            _tokens[account] = NewToken();
                        }
                        token = _tokens[account];
                    }
                    response.OutputStream.Write(Encoding.UTF8.GetBytes("accesstoken:" + token + ";"));
                }
                response.Close();
            }
        }

        private static string NewToken()
        {
            return Guid.NewGuid().ToString("N");
        }
    }
}
