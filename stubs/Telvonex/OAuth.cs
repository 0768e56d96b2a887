// Stand-in for the web sign-in library Telvonex.Web.OAuth (not served by any registry): the types
// that remote storage calls carry.
namespace Telvonex.Web.OAuth
{
    public class TokenCredentials
    {
        public string AccessToken { get; set; }
    }

    public class ClientData
    {
        public string Data { get; set; }
    }
}
