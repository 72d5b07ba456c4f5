using System.Net.Http;
using System.Net.Security;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// Cookie-less handlers (the connection keeps its own session cookie) that accept a valid
    /// certificate or the self-signed one a meter serves.
    /// </summary>
    public class HttpClientFactory : IHttpClientFactory
    {
        public HttpMessageHandler GetHttpClientHandler() => new HttpClientHandler
        {
            UseCookies = false,
            ServerCertificateCustomValidationCallback = (request, cert, chain, errors) =>
                errors == SslPolicyErrors.None || (cert != null && cert.Subject == cert.Issuer)
        };
    }
}
