// Stand-in for Spotware's OpenAPI.Net: the Open API's hosts. The stand-in server runs on this machine for both modes.
namespace OpenAPI.Net.Helpers
{
    public enum Mode
    {
        Live,
        Demo
    }

    public static class ApiInfo
    {
        public static string GetHost(Mode mode)
        {
            return "localhost";
        }
    }
}
