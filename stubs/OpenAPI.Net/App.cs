// Stand-in for Spotware's OpenAPI.Net: the trading application's credentials.
namespace OpenAPI.Net.Auth
{
    public class App
    {
        public App(string clientId, string secret, string redirectUri)
        {
            ClientId = clientId;
            Secret = secret;
        }

        public string ClientId { get; }

        public string Secret { get; }
    }
}
